/*
 * Draws each visible rendering item a second time as colored thick lines, so objects get a
 * wireframe overlay. The line settings are copied into one shared line material before each
 * rendering step. For each item, Render picks a line color and reuses or takes a material slot
 * from the thick line effect for that color. After a frame, OnAfterFrameRendering returns slots
 * that went unused since the previous sweep. Disposing returns every remaining slot to the effect.
 */
using System.Text;
using Telrabex.SharpEngine.SceneNodes;

namespace Telrabex.SharpEngine.Effects
{
    public partial class WireframeRenderingEffectTechnique : CustomEffectTechnique
    {
        /// <summary>
        /// When true, Render takes the line color from the item's own material where it can.
        /// Otherwise it uses LineColor.
        /// </summary>
        private bool _useLineColorFromDiffuseColor = true;
        public bool UseLineColorFromDiffuseColor {
            get
            {
                return _useLineColorFromDiffuseColor;
            }
            set
            {
                _useLineColorFromDiffuseColor = value;
            }
        }

        private Common.Color4 _lineColor = Common.Color4.Black;
        public Common.Color4 LineColor
        {
            get
            {
                return _lineColor;
            }
            set
            {
                _lineColor = value;
            }
        }

        private float _lineThickness = 1f;
        public float LineThickness
        {
            get
            {
                return _lineThickness;
            }
            set
            {
                _lineThickness = value;
            }
        }

        private float _depthBias;
        public float DepthBias
        {
            get
            {
                return _depthBias;
            }
            set
            {
                _depthBias = value;
            }
        }

        /// <summary>
        /// Copied to the line material as its LinePattern, together with LinePatternScale and
        /// LinePatternOffset.
        /// </summary>
        private ushort _linePattern;
        public ushort LinePattern
        {
            get
            {
                return _linePattern;
            }
            set
            {
                _linePattern = value;
            }
        }

        private float _linePatternScale = 1f;
        public float LinePatternScale
        {
            get
            {
                return _linePatternScale;
            }
            set
            {
                _linePatternScale = value;
            }
        }

        private float _linePatternOffset;
        public float LinePatternOffset
        {
            get
            {
                return _linePatternOffset;
            }
            set
            {
                _linePatternOffset = value;
            }
        }

        /// <summary>
        /// One material slot per distinct line color. Items with equal Color4 values share a slot;
        /// for example, ten red boxes use one slot, not ten. _keysToRemove is kept as a field so
        /// the sweep does not allocate a new list each frame.
        /// </summary>
        private Dictionary<Common.Color4, MaterialBlockSlot> _usedMaterials = new Dictionary<Common.Color4, MaterialBlockSlot>();
        private List<Common.Color4> _keysToRemove = new List<Common.Color4>();
        /// <summary>
        /// The thick line effect is the default one from the scene's effects manager, so it is
        /// shared with other users and is not disposed by this class.
        /// </summary>
        public WireframeRenderingEffectTechnique(Scene scene, string name = null) : base(scene, name)
        {
            _thickLineEffect = scene.EffectsManager.GetDefault<ThickLineEffect>();
            _lineMaterial = new Materials.LineMaterial(ResourceStringDecryptor.Decrypt("", 58545));
            _wireframeRenderingItem = new Core.RenderingItem();
        }

        /// <summary>
        /// Set in OnBeforeRunningRenderingStep and cleared in OnAfterFrameRendering. The sweep only
        /// runs for frames in which a rendering step actually ran.
        /// </summary>
        private bool _isUpdating;
        public override void OnAfterRunningRenderingStep(RenderingSteps.RenderingStep renderingStep, Core.RenderingContext renderingContext)
        {
            // Only when line rasterization does not use the geometry shader mode, the default
            // StandardEffect also gets OnEndUpdate after the step.
            if (renderingContext.Scene.LineRasterizationMode != Common.LineRasterizationModes.GeometryShader)
            {
                renderingContext.Scene.EffectsManager.GetDefault<StandardEffect>().OnEndUpdate(renderingContext);
            }

            base.OnAfterRunningRenderingStep(renderingStep, renderingContext);
        }

        private ThickLineEffect _thickLineEffect;
        private Materials.LineMaterial _lineMaterial;
        private Core.RenderingItem _wireframeRenderingItem;
        public override void Render(Telrabex.Vulkan.CommandBuffer commandBuffer, Core.RenderingItem renderingItem, Core.RenderingContext renderingContext)
        {
            if (!renderingItem.IsVisible)
            {
                return;
            }

            Common.Color4 lineColor;
            // Material lookup: a ModelNode uses Material, falling back to BackMaterial when that
            // is null. A LineBaseNode uses its Material. Any other node has no material and falls
            // through to LineColor.
            if (UseLineColorFromDiffuseColor)
            {
                Materials.Material material = null;
                if (renderingItem.ParentSceneNode is ModelNode modelNode)
                {
                    material = modelNode.Material ?? modelNode.BackMaterial;
                }
                else if (renderingItem.ParentSceneNode is LineBaseNode lineNode)
                {
                    material = lineNode.Material;
                }

                if (material is Materials.IDiffuseTextureMaterial diffuseTextureMaterial && diffuseTextureMaterial.DiffuseTexture != null)
                {
                    // When the material has DiffuseTexture, then we cannot show LineColor from this material
                    // So we use LineColor property
                    lineColor = LineColor;
                }
                else if (material is Materials.IDiffuseMaterial diffuseMaterial)
                {
                    // Diffuse color with Opacity as alpha. For example, opacity 0.5 gives
                    // half-transparent lines.
                    lineColor = diffuseMaterial.DiffuseColor.ToColor4(diffuseMaterial.Opacity);
                }
                else if (material is Materials.ILineMaterial lineMaterial)
                {
                    lineColor = lineMaterial.LineColor;
                }
                else
                {
                    lineColor = LineColor;
                }
            }
            else
            {
                lineColor = LineColor;
            }

            // Update line material
            _lineMaterial.LineColor = lineColor;
            // Note that other properties were already copied in the OnBeforeRunningRenderingStep

            Core.RenderingItem wireframeRenderingItem = _wireframeRenderingItem;
            // A single rendering item is reused and overwritten on every call, so no item is
            // allocated per draw. Its previous contents are replaced here.
            renderingItem.CloneTo(wireframeRenderingItem);

            int wireframeBufferOffset, wireframeMaterialIndex;
            // The existing slot for this color is marked in use, so the next sweep keeps it.
            if (_usedMaterials.TryGetValue(lineColor, out MaterialBlockSlot materialAndOffset))
            {
                wireframeBufferOffset = materialAndOffset.bufferOffset;
                wireframeMaterialIndex = materialAndOffset.materialIndex;

                materialAndOffset.isInUse = true;

                _lineMaterial.SetMaterialBlock(wireframeBufferOffset, wireframeMaterialIndex);
            }
            else
            {
                (wireframeBufferOffset, wireframeMaterialIndex) = _thickLineEffect.GetStipple();
                // A negative index means the effect has no free material slot left, and rendering
                // stops with an exception.
                if (wireframeMaterialIndex < 0)
                {
                    throw new Exception(ResourceStringDecryptor.Decrypt("", 59868));
                }

                // New slots start with isInUse set to true, so they survive the sweep of the frame
                // in which they were created.
                materialAndOffset = new MaterialBlockSlot(wireframeBufferOffset, wireframeMaterialIndex);
                _usedMaterials.Add(lineColor, materialAndOffset);

                _lineMaterial.SetMaterialBlock(wireframeBufferOffset, wireframeMaterialIndex);
                // Material data is written only when the slot is new. A reused slot already holds
                // this color, and the other line settings were copied before the step.
                _thickLineEffect.UpdateMaterial(_lineMaterial);
            }

            // The copy points at the wireframe slot instead of the item's original material.
            wireframeRenderingItem.MaterialIndex = wireframeMaterialIndex;
            _thickLineEffect.ApplyRenderingItemMaterial(wireframeRenderingItem, _lineMaterial, renderingContext);

            // Draws with whatever technique the copy carries after the material is applied. If
            // there is none, nothing is drawn.
            wireframeRenderingItem.EffectTechnique?.Render(commandBuffer, wireframeRenderingItem, renderingContext);
        }

        public override void OnUpdate(Core.RenderingContext renderingContext)
        {
            // A change of the material buffer is also reported to the scene as a complex material
            // change.
            if (renderingContext.Scene.DirtyFlags.HasFlag(Common.SceneDirtyFlags.MaterialBufferChanged))
            {
                renderingContext.Scene.NotifyChange(Common.SceneDirtyFlags.MaterialComplexChange);
            }

            base.OnUpdate(renderingContext);
        }

        /// <summary>
        /// Runs before the per-item Render calls. Every property except the color is set only here,
        /// so changes made during a step take effect at the next step.
        /// </summary>
        public override void OnBeforeRunningRenderingStep(RenderingSteps.RenderingStep renderingStep, Core.RenderingContext renderingContext)
        {
            _isUpdating = true;

            _lineMaterial.LineColor = LineColor;
            _lineMaterial.LineThickness = LineThickness;
            _lineMaterial.DepthBias = DepthBias;
            _lineMaterial.LinePattern = LinePattern;
            _lineMaterial.LinePatternScale = LinePatternScale;
            _lineMaterial.LinePatternOffset = LinePatternOffset;
        }

        public override void OnAfterFrameRendering(Core.RenderingContext renderingContext)
        {
            if (!_isUpdating)
            {
                return;
            }

            // Two-phase marking: each sweep clears isInUse, and Render sets it again. A slot whose
            // flag is still false was not drawn since the last sweep. For example, red is created
            // in frame 1, cleared in sweep 1, not drawn in frame 2, and released in sweep 2.
            foreach (KeyValuePair<Common.Color4, MaterialBlockSlot> kvp in _usedMaterials)
            {
                MaterialBlockSlot materialAndOffset = kvp.Value;

                if (!materialAndOffset.isInUse) // not rendered in last frame
                {
                    _keysToRemove.Add(kvp.Key);

                    // Returns the slot to the thick line effect so that GetStipple can hand it out
                    // again.
                    _thickLineEffect.SetStipple(materialAndOffset.bufferOffset, materialAndOffset.materialIndex);
                }
                else
                {
                    materialAndOffset.isInUse = false;
                }
            }

            // Keys are removed after the loop because a Dictionary cannot be changed while it is
            // being enumerated.
            if (_keysToRemove.Count > 0)
            {
                foreach (Common.Color4 key in _keysToRemove)
                {
                    _usedMaterials.Remove(key);
                }

                _keysToRemove.Clear();
            }

            // Runs after released slots are returned, closing this frame's update of the effect.
            _thickLineEffect.EndUpdate(renderingContext);

            _isUpdating = false;
        }

        protected override void Dispose(bool disposing)
        {
            // Slots are returned only on explicit disposal and only while the shared effect still
            // exists. On the finalizer path, the dictionary is left as it is.
            if (disposing && !_thickLineEffect.IsDisposed)
            {
                foreach (var kvp in _usedMaterials)
                {
                    MaterialBlockSlot materialAndOffset = kvp.Value;
                    _thickLineEffect.SetStipple(materialAndOffset.bufferOffset, materialAndOffset.materialIndex);
                }

                _usedMaterials.Clear();

                // NOTE: _thickLineEffect is get from effects manager so it is not disposed here
            }
        }

        private partial class MaterialBlockSlot : IEquatable<MaterialBlockSlot> // materialBufferOffset combined with materialIndex
        {
            public readonly int bufferOffset;
            public readonly int materialIndex;
            public bool isInUse;

            /// <summary>
            /// Part of both Equals and GetHashCode, so instances that report different types never
            /// compare equal.
            /// </summary>
            protected virtual Type EqualityType
            {
                get
                {
                    return typeof(WireframeRenderingEffectTechnique.MaterialBlockSlot);
                }
            }

            public MaterialBlockSlot(int wireframeBufferOffset, int wireframeMaterialIndex)
            {
                bufferOffset = wireframeBufferOffset;
                materialIndex = wireframeMaterialIndex;
                isInUse = true;
            }

            /// <summary>
            /// Writes each field as name and value. It returns true, so ToString adds a space
            /// before the closing brace.
            /// </summary>
            protected virtual bool PrintMembers(StringBuilder builder)
            {
                builder.Append("bufferOffset = ").Append(bufferOffset);
                builder.Append(", materialIndex = ").Append(materialIndex);
                builder.Append(", isInUse = ").Append(isInUse);
                return true;
            }

            public override string ToString()
            {
                var builder = new StringBuilder();
                builder.Append(ResourceStringDecryptor.Decrypt("", 61420));
                builder.Append(ResourceStringDecryptor.Decrypt("", 61326));
                if (PrintMembers(builder))
                {
                    builder.Append(' ');
                }

                builder.Append('}');
                return builder.ToString();
            }

            public static bool operator !=(MaterialBlockSlot left, MaterialBlockSlot right)
            {
                return !(left == right);
            }

            public static bool operator ==(MaterialBlockSlot left, MaterialBlockSlot right)
            {
                // Reference check first, so two nulls are equal. A null left side with a non-null
                // right side is not equal.
                return object.ReferenceEquals(left, right) || (left is not null && left.Equals(right));
            }

            public override int GetHashCode()
            {
                // Combines the type and all three fields, matching Equals. The hash therefore
                // changes whenever isInUse changes.
                return ((EqualityComparer<Type>.Default.GetHashCode(EqualityType) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(bufferOffset)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(materialIndex)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(isInUse);
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as MaterialBlockSlot);
            }

            public virtual bool Equals(MaterialBlockSlot other)
            {
                return object.ReferenceEquals(this, other) || (other is not null && EqualityType == other.EqualityType && EqualityComparer<int>.Default.Equals(bufferOffset, other.bufferOffset) && EqualityComparer<int>.Default.Equals(materialIndex, other.materialIndex) && EqualityComparer<bool>.Default.Equals(isInUse, other.isInUse));
            }

            /// <summary>
            /// A member-wise copy through the protected copy constructor, including the current
            /// isInUse value.
            /// </summary>
            public virtual MaterialBlockSlot Clone()
            {
                return new MaterialBlockSlot(this);
            }

            protected MaterialBlockSlot(MaterialBlockSlot original)
            {
                bufferOffset = original.bufferOffset;
                materialIndex = original.materialIndex;
                isInUse = original.isInUse;
            }
        }
    }
}
