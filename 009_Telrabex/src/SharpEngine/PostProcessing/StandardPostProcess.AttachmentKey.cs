/*
 * Wraps a color attachment format, its initial and final image layouts and a render pass into one
 * immutable key with value equality. Equals, the == and != operators and GetHashCode all compare
 * the runtime type (through EqualityContract) and then the four fields, so two keys built from the
 * same values are interchangeable. StandardPostProcess keeps these keys in a list and, when
 * disposed, releases the RenderPass held by each one. ToString and AppendFields build a readable
 * dump of the fields, Clone copies through the protected copy constructor, and Deconstruct splits
 * a key back into its four values.
 */
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Telrabex.Vulkan;
using RenderPass = Telrabex.Vulkan.RenderPass;

namespace Telrabex.SharpEngine.PostProcessing;

public partial class StandardPostProcess
{
    private class AttachmentKey : IEquatable<AttachmentKey>
    {
        private readonly Format _format;
        private readonly ImageLayout _initialLayout;
        private readonly ImageLayout _finalLayout;
        private readonly RenderPass _renderPass;


        public AttachmentKey(Format format, ImageLayout initialLayout, ImageLayout finalLayout, RenderPass renderPass)
        {
            _format        = format;
            _initialLayout = initialLayout;
            _finalLayout   = finalLayout;
            _renderPass    = renderPass;
        }

        /// <summary>
        /// Derived key types override this with their own type, so Equals and GetHashCode treat a
        /// derived key and a base key with equal fields as different.
        /// </summary>
        protected virtual Type EqualityContract => typeof(AttachmentKey);

        public Format Format
        {
            get => _format;
            // The init accessors let an object initializer replace the constructor's values, but
            // only while the object is being built, because the backing fields are readonly.
            init => _format = value;
        }

        public ImageLayout InitialLayout
        {
            get => _initialLayout;
            init => _initialLayout = value;
        }

        public ImageLayout FinalLayout
        {
            get => _finalLayout;
            init => _finalLayout = value;
        }

        public RenderPass RenderPass
        {
            get => _renderPass;
            init => _renderPass = value;
        }

        public override string ToString()
        {
            var printMembers = new StringBuilder();

            printMembers.Append("StandardPostProcessCreatedRenderPass");
            printMembers.Append(" {");

            // AppendFields always returns true, so a space is added before the closing brace,
            // giving text like "StandardPostProcessCreatedRenderPass { NewTextureFormat  = ...,
            // RenderPass = ... }".
            if (AppendFields(printMembers))
                printMembers.Append(' ');

            printMembers.Append('}');

            return printMembers.ToString();
        }

        protected virtual bool AppendFields(StringBuilder builder)
        {
            // This throws InsufficientExecutionStackException when the stack is nearly full,
            // instead of letting deeply nested ToString calls overflow it.
            RuntimeHelpers.EnsureSufficientExecutionStack();

            builder.Append(" NewTextureFormat  = ");
            builder.Append(Format.ToString());
            builder.Append(", InitialImageLayout = ");
            builder.Append(InitialLayout.ToString());
            builder.Append(", FinalImageLayout = ");
            builder.Append(FinalLayout.ToString());
            builder.Append(", RenderPass = ");
            builder.Append(RenderPass.ToString());

            return true;
        }

        public static bool operator !=(AttachmentKey? left, AttachmentKey? right)
        {
            return !(left == right);
        }

        public static bool operator ==(AttachmentKey? left, AttachmentKey? right)
        {
            // The object casts use reference comparison and avoid calling this operator again: two
            // nulls are equal, and a null left side is never equal to a non-null right side.
            return (object?)left == right || ((object?)left != null && left.Equals(right));
        }

        public override int GetHashCode()
        {
            // Mixes the type hash and the four field hashes in a fixed order with multiply-and-add
            // steps, so keys that are equal under Equals always get the same hash.
            return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<Format>.Default.GetHashCode(_format)) * -1521134295 + EqualityComparer<ImageLayout>.Default.GetHashCode(_initialLayout)) * -1521134295 + EqualityComparer<ImageLayout>.Default.GetHashCode(_finalLayout)) * -1521134295 + EqualityComparer<RenderPass>.Default.GetHashCode(_renderPass);
        }

        public override bool Equals(object? obj)
        {
            // An object of any other type becomes null here, so the typed Equals returns false for
            // it.
            return Equals(obj as AttachmentKey);
        }

        public virtual bool Equals(AttachmentKey? other)
        {
            // Checks identity first, then null, then that both sides have the same
            // EqualityContract, and only then compares the fields one by one.
            return (object)this == other || ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<Format>.Default.Equals(_format, other._format) && EqualityComparer<ImageLayout>.Default.Equals(_initialLayout, other._initialLayout) && EqualityComparer<ImageLayout>.Default.Equals(_finalLayout, other._finalLayout) && EqualityComparer<RenderPass>.Default.Equals(_renderPass, other._renderPass));
        }

        public virtual AttachmentKey Clone()
        {
            // The clone has the same four values and points to the same render pass; no new render
            // pass is created.
            return new AttachmentKey(this);
        }

        protected AttachmentKey(AttachmentKey original)
        {
            _format        = original._format;
            _initialLayout = original._initialLayout;
            _finalLayout   = original._finalLayout;
            _renderPass    = original._renderPass;
        }

        /// <summary>
        /// Supports positional deconstruction, e.g. var (format, initialLayout, finalLayout,
        /// renderPass) = key.
        /// </summary>
        public void Deconstruct(out Format format, out ImageLayout initialLayout, out ImageLayout finalLayout, out RenderPass renderPass)
        {
            format        = Format;
            initialLayout = InitialLayout;
            finalLayout   = FinalLayout;
            renderPass    = RenderPass;
        }
    }
}
