namespace Telrabex.Vulkan
{
    #region Handle interfaces
    /// <summary>
    /// A handle whose value is a pointer (VkInstance, VkPhysicalDevice, VkDevice, VkQueue, VkCommandBuffer).
    /// </summary>
    public interface IVulkanDispatchableHandle
    {
        IntPtr Handle { get; }
        bool IsNull();
        bool IsNotNull();
    }

    /// <summary>
    /// A handle whose value is always a 64-bit number.
    /// </summary>
    public interface IVulkanNonDispatchableHandle
    {
        ulong Handle { get; }
        bool IsNull();
        bool IsNotNull();
    }
    #endregion

    #region Version32
    /// <summary>
    /// A version packed as in VK_MAKE_API_VERSION: variant in bits 29-31, major in bits 22-28, minor in bits 12-21, patch in bits 0-11.
    /// </summary>
    public readonly struct Version32 : IEquatable<Version32>
    {
        public readonly uint Value;

        public Version32(uint value) => Value = value;

        public Version32(uint major, uint minor, uint patch)
            => Value = ((major & 0x7F) << 22) | ((minor & 0x3FF) << 12) | (patch & 0xFFF);

        public uint Major => (Value >> 22) & 0x7F;
        public uint Minor => (Value >> 12) & 0x3FF;
        public uint Patch => Value & 0xFFF;

        public static explicit operator Version32(uint value) => new Version32(value);
        public static implicit operator uint(Version32 version) => version.Value;
        public static implicit operator Version(Version32 version) => new Version((int)version.Major, (int)version.Minor, (int)version.Patch);

        public bool Equals(Version32 other) => Value == other.Value;
        public override bool Equals(object? obj) => obj is Version32 v && Equals(v);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => $"{Major}.{Minor}.{Patch}";
    }
    #endregion

    #region SupportedInstanceExtensions
    /// <summary>
    /// One bit per entry of <see cref="SupportedInstanceExtensionNames"/>: entry i is bit (1 &lt;&lt; i).
    /// </summary>
    [Flags]
    public enum SupportedInstanceExtensions
    {
        None = 0,
        KhrSurface = 1 << 0,
        ExtDebugReport = 1 << 1,
        ExtDebugUtils = 1 << 2,
        KhrDisplay = 1 << 3,
        KhrWin32Surface = 1 << 4,
        KhrAndroidSurface = 1 << 5,
        ExtMetalSurface = 1 << 6,
        KhrXcbSurface = 1 << 7,
        KhrXlibSurface = 1 << 8,
        KhrWaylandSurface = 1 << 9,
        ExtDirectfbSurface = 1 << 10,
        MvkIosSurface = 1 << 11,
        ExtValidationFeatures = 1 << 12,
        KhrGetPhysicalDeviceProperties2 = 1 << 13,
        KhrExternalMemoryCapabilities = 1 << 14,
        KhrExternalSemaphoreCapabilities = 1 << 15,
    }
    #endregion

    #region SupportedDeviceExtensions
    /// <summary>
    /// One bit per entry of <see cref="SupportedDeviceExtensionNames"/>: entry i is bit (1 &lt;&lt; i).
    /// </summary>
    [Flags]
    public enum SupportedDeviceExtensions
    {
        None = 0,
        KhrSwapchain = 1 << 0,
        ExtDebugMarker = 1 << 1,
        KhrMaintenance1 = 1 << 2,
        ExtMemoryBudget = 1 << 3,
        KhrShaderNonSemanticInfo = 1 << 4,
        ExtLineRasterization = 1 << 5,
        KhrLineRasterization = 1 << 6,
        KhrExternalMemoryWin32 = 1 << 7,
        KhrExternalMemoryFd = 1 << 8,
        ExtExternalMemoryHost = 1 << 9,
        KhrDisplaySwapchain = 1 << 10,
        ExtDeviceFault = 1 << 11,
        ExtPageableDeviceLocalMemory = 1 << 12,
        ExtMemoryPriority = 1 << 13,
        ExtCustomBorderColor = 1 << 14,
        KhrExternalSemaphore = 1 << 15,
        KhrExternalSemaphoreFd = 1 << 16,
        KhrExternalSemaphoreWin32 = 1 << 17,
    }
    #endregion

    #region KnownVkStrings
    /// <summary>
    /// Extension names the engine looks for by their C macro names. The EXT values are the
    /// *_EXTENSION_NAME strings of the Vulkan headers; the KHR debug utils name has no header
    /// macro and follows the same pattern.
    /// </summary>
    public static class KnownVkStrings
    {
        public const string VK_EXT_DEBUG_UTILS_EXTENSION_NAME = "VK_EXT_debug_utils";
        public const string VK_KHR_DEBUG_UTILS_EXTENSION_NAME = "VK_KHR_debug_utils";
        public const string VK_EXT_DEBUG_REPORT_EXTENSION_NAME = "VK_EXT_debug_report";
        public const string VK_EXT_DEBUG_MARKER_EXTENSION_NAME = "VK_EXT_debug_marker";
    }
    #endregion
}
