/*
 * Declares the native entry points of the brinelor_manifold library through source-generated
 * LibraryImport bindings, and wraps its context and mesh handles in SafeHandle types. Contexts and
 * meshes cross the boundary as opaque nint values, and most calls return a PmStatus. The two
 * handle classes tie each nint to its matching release function, so it is called when the handle
 * is disposed or finalized.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TorviNia.Native.Manifold
{
    internal static unsafe partial class NativeMethods
    {
        /// <summary>
        /// The runtime resolves this bare name by probing for the platform's usual native library
        /// prefix and extension.
        /// </summary>
        private const string LibraryName = "brinelor_manifold";

        [LibraryImport(LibraryName)]
        internal static partial uint pm_abi_version();

        [LibraryImport(LibraryName)]
        internal static partial PmStatus pm_context_create(
            out nint context);

        [LibraryImport(LibraryName)]
        internal static partial void pm_context_request_cancel(
            nint context);

        [LibraryImport(LibraryName)]
        internal static partial double pm_context_progress(
            nint context);

        [LibraryImport(LibraryName)]
        internal static partial void pm_context_release(
            nint context);

        [LibraryImport(LibraryName)]
        internal static partial PmStatus pm_context_copy_error(
            nint context,
            byte* destination,
            ulong capacity,
            out ulong requiredLength);

        /// <summary>
        /// The raw pointers must stay pinned or stack-allocated for the duration of the call.
        /// </summary>
        [LibraryImport(LibraryName)]
        internal static partial PmStatus pm_mesh_create_f64(
            nint context,
            double* xyz,
            ulong vertexCount,
            uint* triangleIndices,
            ulong triangleCount,
            PmMeshIngestPolicy ingestPolicy,
            out PmMeshIngestResult ingestResult,
            out nint mesh);

        /// <summary>
        /// Operands are raw handle values, so any SafeHandles they came from must be kept alive
        /// until this call returns.
        /// </summary>
        [LibraryImport(LibraryName)]
        internal static partial PmStatus pm_boolean_many(
            nint context,
            PmBooleanOperation operation,
            nint* operands,
            ulong operandCount,
            out nint result);

        [LibraryImport(LibraryName)]
        internal static partial PmStatus pm_mesh_get_counts(
            nint mesh,
            out ulong vertexCount,
            out ulong triangleCount);

        [LibraryImport(LibraryName)]
        internal static partial PmStatus pm_mesh_copy_f64(
            nint mesh,
            double* xyz,
            ulong xyzCapacity,
            uint* triangleIndices,
            ulong indexCapacity);

        [LibraryImport(LibraryName)]
        internal static partial void pm_mesh_release(
            nint mesh);
    }

    internal sealed class ManifoldContextHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// With ownsHandle true, the handle is released on Dispose or finalization. A value of 0 or
        /// -1 counts as invalid, so it is never released.
        /// </summary>
        internal ManifoldContextHandle(nint value)
            : base(ownsHandle: true)
        {
            SetHandle(value);
        }

        protected override bool ReleaseHandle()
        {
            // Runs at most once, and only for a valid handle. The native release returns nothing,
            // so success is always reported.
            NativeMethods.pm_context_release(handle);
            return true;
        }
    }

    internal sealed class ManifoldMeshHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal ManifoldMeshHandle(nint value)
            : base(ownsHandle: true)
        {
            SetHandle(value);
        }

        protected override bool ReleaseHandle()
        {
            // Frees the mesh through its own release function, separately from any context.
            NativeMethods.pm_mesh_release(handle);
            return true;
        }
    }
}
