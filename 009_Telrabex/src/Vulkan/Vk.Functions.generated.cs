/*
 * Adds Vulkan constants and the instance-level side of function-pointer loading to the class built
 * on VkCore. It keeps the parent instance and the loaded extension sets. It loads extension entry
 * points only for the instance it already belongs to, resolving names through GetInstanceProcAddr.
 * Calls that need an extension use a small inlinable zero check, which hands off to a separate
 * throwing method that names the missing extension. AreFunctionsLoaded here also counts a parent
 * instance, where VkCore counts only a device.
 */
using System.Diagnostics.CodeAnalysis;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.Vulkan
{
    public sealed unsafe partial class Vk : VkCore
    {
        #region Constants
        public const uint VulkanHeaderVersion = 290;
        public const uint VulkanApiMajorVersion = 1;
        public const uint VulkanApiMinorVersion = 3;
        public const uint MaxPhysicalDeviceNameSize = 256;
        public const uint UuidSize = 16;
        public const uint LuidSize = 8;
        public const uint LuidSizeKhr = 8;
        public const uint MaxExtensionNameSize = 256;
        public const uint MaxDescriptionSize = 256;
        public const uint MaxMemoryTypes = 32;
        public const uint MaxMemoryHeaps = 16;
        public const float LodClampNone = 1000.0f;
        /// <summary>
        /// RemainingMipLevels and the other 4294967295 values equal uint.MaxValue, and WholeSize
        /// equals ulong.MaxValue. These are the all-ones sentinels Vulkan uses for "the rest" or
        /// "unused"; QueueFamilyExternal and QueueFamilyForeignExt sit one and two below
        /// uint.MaxValue.
        /// </summary>
        public const uint RemainingMipLevels = 4294967295;
        public const uint RemainingArrayLayers = 4294967295;
        public const uint Remaining3DSlicesExt = 4294967295;
        public const ulong WholeSize = 18446744073709551615;
        public const uint AttachmentUnused = 4294967295;
        /// <summary>
        /// Plain uint forms of VkBool32 values; Bool32.True and Bool32.False in VkStructs are the
        /// typed equivalents.
        /// </summary>
        public const uint True = 1;
        public const uint False = 0;
        public const uint QueueFamilyIgnored = 4294967295;
        public const uint QueueFamilyExternal = 4294967294;
        public const uint QueueFamilyExternalKhr = 4294967294;
        public const uint QueueFamilyForeignExt = 4294967293;
        public const uint SubpassExternal = 4294967295;
        public const uint MaxDeviceGroupSize = 32;
        public const uint MaxDeviceGroupSizeKhr = 32;
        public const uint MaxDriverNameSize = 256;
        public const uint MaxDriverNameSizeKhr = 256;
        public const uint MaxDriverInfoSize = 256;
        public const uint MaxDriverInfoSizeKhr = 256;
        public const uint ShaderUnusedKhr = 4294967295;
        public const uint ShaderUnusedNv = 4294967295;
        public const uint MaxGlobalPrioritySizeKhr = 16;
        public const uint MaxGlobalPrioritySizeExt = 16;
        public const uint MaxShaderModuleIdentifierSizeExt = 32;
        public const uint MaxVideoAv1ReferencesPerFrameKhr = 7;
        public const uint ShaderIndexUnusedAmdx = 4294967295;
        #endregion
        
        #region Static

        /// <summary>
        /// Static, so it reflects process-wide loading of the instance proc-address entry point,
        /// not whether this object has an instance or a device.
        /// </summary>
        public static bool IsInitialized => (nint)VkGetInstanceProcAddrPtr != IntPtr.Zero;

        /// <summary>
        /// Vk's own log area name, separate from the private one VkCore keeps under its own type
        /// name.
        /// </summary>
        private static readonly string LogAreaName = typeof(Vk).FullName!;

        #endregion
        
        #region Non-Static
        public Instance ParentInstance { get; private set; }

        public SupportedInstanceExtensions LoadedInstanceExtensions { get; private set; }

        public SupportedDeviceExtensions LoadedDeviceExtensions { get; private set; }

        /// <summary>
        /// Widens the base check: either a parent instance or a parent device is enough to count as
        /// loaded.
        /// </summary>
        public override bool AreFunctionsLoaded => ParentInstance.IsNotNull() || ParentDevice.IsNotNull();

        public void LoadInstanceExtensionsFunctionPointers(Instance instance, 
                                                           SupportedInstanceExtensions enabledInstanceExtensions)
        {
            // Checked before the instance match, so asking for no extensions returns quietly even
            // when a different instance is passed.
            if (enabledInstanceExtensions == SupportedInstanceExtensions.None)
                return;

            // Instance-level entry points are tied to the instance they were queried from, so only
            // ParentInstance is accepted.
            if (ParentInstance != instance)
                throw new Telrabex.SharpEngine.Common.SharpEngineException("Cannot load function pointers for a different instance");

            // GetInstanceProcAddr is handed over as the lookup callback, so the enabled
            // extensions' entry points are resolved against this instance's handle.
            LoadInstanceExtensionLevelFunctionPointers(instance.Handle, GetInstanceProcAddr, 
                enabledInstanceExtensions);
        }

        internal bool IsDeviceQueueProcAddrShared(Device device)
        {
            // Looks up vkGetDeviceQueue twice, once through the instance and once through the
            // device, and reports whether both give the same address. If both lookups return zero,
            // the result is also true.
            IntPtr instanceGetDeviceQueuePtr = (nint)GetInstanceProcAddr(ParentInstance.Handle, "vkGetDeviceQueue");
            IntPtr deviceGetDeviceQueuePtr = (nint)base.GetDeviceProcAddr(device.Handle, "vkGetDeviceQueue");

            return instanceGetDeviceQueuePtr == deviceGetDeviceQueuePtr;
        }
        
        /// <summary>
        /// Kept tiny and inlined, so a loaded pointer costs only a zero test; the throw lives in a
        /// separate method.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static void CheckFunctionPointerChecked(IntPtr functionPtr, string functionName, string requiredExtensionName)
        {
            if (functionPtr == IntPtr.Zero)
                ThrowFunctionPointerChecked(functionName, requiredExtensionName);
        }

        /// <summary>
        /// NoInlining keeps the exception-building code out of callers, and DoesNotReturn tells
        /// flow analysis that nothing after the call runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Diagnostics.CodeAnalysis.DoesNotReturn]
        private static void ThrowFunctionPointerChecked(string functionName, string requiredExtensionName)
        {
            throw new VulkanException($"Cannot call {functionName} because its Vulkan function pointer was not loaded, probably because the required extension '{requiredExtensionName}' was not enabled when creating the Vulkan device or Vulkan instance!");
        }

        /// <summary>
        /// Same lookup as GetInstanceProcAddr below, returned as an IntPtr for code that cannot
        /// hold a function pointer type.
        /// </summary>
        public IntPtr GetInstanceProcAddrPtr(Instance instance, string name)
        {
            return new IntPtr(GetInstanceProcAddr(instance.Handle, name));
        }

        /// <summary>
        /// Unwraps the Instance and passes its raw handle on; the pointer comes back unchanged,
        /// zero included.
        /// </summary>
        public delegate*unmanaged[Stdcall]<void> GetInstanceProcAddr(Instance instance, string name)
        {
            return GetInstanceProcAddr(instance.Handle, name);
        }

        #endregion
    }
}
