/*
 * Maps Vulkan extension name strings to bit flags and back, and lists which extensions each core
 * API version absorbs. In each name table, position i pairs with flag 1 << i. ToEnum turns names
 * into flags by position, and the named properties read the table by the same index, so array
 * order must match the enums' bit layout. PromotedExtensions builds cumulative flag sets from an
 * API version. Vendor IDs are plain constants.
 */
namespace Telrabex.Vulkan
{
    #region VendorIds
    /// <summary>
    /// Only constants, kept as uint so they compare directly with uint vendor ID values.
    /// </summary>
    public class VendorIds
    {
        public const uint NVIDIA = 0x10DE;
        public const uint Amd = 0x1002;
        public const uint Intel = 0x8086;
        public const uint Arm = 0x13B5;
        public const uint Apple = 0x106B;
        public const uint Qualcomm = 0x5143;
    }
    #endregion

    #region SupportedInstanceExtensionNames
    public static class SupportedInstanceExtensionNames
    {
        /// <summary>
        /// Sixteen entries, so instance flags use bits 0 through 15. Index i stands for flag 1
        /// &lt;&lt; i, so inserting or reordering entries shifts every later flag.
        /// </summary>
        private static readonly string[] EnumToNameArray = new string[16]
        {
            "VK_KHR_surface",
            "VK_EXT_debug_report",
            "VK_EXT_debug_utils",
            "VK_KHR_display",
            "VK_KHR_win32_surface",
            "VK_KHR_android_surface",
            "VK_EXT_metal_surface",
            "VK_KHR_xcb_surface",
            "VK_KHR_xlib_surface",
            "VK_KHR_wayland_surface",
            "VK_EXT_directfb_surface",
            "VK_MVK_ios_surface",
            "VK_EXT_validation_features",
            "VK_KHR_get_physical_device_properties2",
            "VK_KHR_external_memory_capabilities",
            "VK_KHR_external_semaphore_capabilities"
        };

        /// <summary>
        /// Linear search with ordinal, case-sensitive equality that returns the first match's flag
        /// or None. For example, "VK_EXT_debug_utils" sits at index 2 and yields 4, while
        /// "vk_ext_debug_utils" yields None.
        /// </summary>
        public static SupportedInstanceExtensions ToEnum(string extensionName)
        {
            for (int i = 0; i < EnumToNameArray.Length; i++)
            {
                if (extensionName == EnumToNameArray[i])
                    return (SupportedInstanceExtensions)(1 << i);
            }

            return SupportedInstanceExtensions.None;
        }

        /// <summary>
        /// Combines every recognized name into one flag set. Null or empty input gives None,
        /// unknown names are skipped, and a name listed twice just sets the same bit again. For
        /// example, VK_KHR_surface and VK_KHR_display give 1 | 8 = 9.
        /// </summary>
        public static SupportedInstanceExtensions ToEnum(IList<string>? extensionNames)
        {
            var enumValue = SupportedInstanceExtensions.None;

            if (extensionNames != null)
            {
                // Outer loop over known names, inner loop over the input, so the cost is 16 times
                // the input count.
                for (int i = 0; i < EnumToNameArray.Length; i++)
                {
                    for (int j = 0; j < extensionNames.Count; j++)
                    {
                        if (extensionNames[j] == EnumToNameArray[i])
                        {
                            var arrayValue = (SupportedInstanceExtensions)(1 << i);
                            enumValue |= arrayValue;
                        }
                    }
                }
            }

            return enumValue;
        }

        /// <summary>
        /// Each index here must stay in step with the array order above; the property returns the
        /// shared array element.
        /// </summary>
        public static string KhrSurface => EnumToNameArray[0];

        public static string ExtDebugReport => EnumToNameArray[1];

        public static string ExtDebugUtils => EnumToNameArray[2];

        public static string KhrDisplay => EnumToNameArray[3];

        public static string KhrWin32Surface => EnumToNameArray[4];

        public static string KhrAndroidSurface => EnumToNameArray[5];

        public static string ExtMetalSurface => EnumToNameArray[6];

        public static string KhrXcbSurface => EnumToNameArray[7];

        public static string KhrXlibSurface => EnumToNameArray[8];

        public static string KhrWaylandSurface => EnumToNameArray[9];

        public static string ExtDirectfbSurface => EnumToNameArray[10];

        public static string MvkIosSurface => EnumToNameArray[11];

        public static string ExtValidationFeatures => EnumToNameArray[12];

        public static string KhrGetPhysicalDeviceProperties2 => EnumToNameArray[13];

        public static string KhrExternalMemoryCapabilities => EnumToNameArray[14];

        public static string KhrExternalSemaphoreCapabilities => EnumToNameArray[15];
    }
    #endregion

    #region SupportedDeviceExtensionNames
    public static class SupportedDeviceExtensionNames
    {
        /// <summary>
        /// Eighteen entries, so device flags use bits 0 through 17, with the same index-to-bit
        /// pairing.
        /// </summary>
        private static readonly string[] EnumToNameArray = new string[18]
        {
            "VK_KHR_swapchain",
            "VK_EXT_debug_marker",
            "VK_KHR_maintenance1",
            "VK_EXT_memory_budget",
            "VK_KHR_shader_non_semantic_info",
            "VK_EXT_line_rasterization",
            "VK_KHR_line_rasterization",
            "VK_KHR_external_memory_win32",
            "VK_KHR_external_memory_fd",
            "VK_EXT_external_memory_host",
            "VK_KHR_display_swapchain",
            "VK_EXT_device_fault",
            "VK_EXT_pageable_device_local_memory",
            "VK_EXT_memory_priority",
            "VK_EXT_custom_border_color",
            "VK_KHR_external_semaphore",
            "VK_KHR_external_semaphore_fd",
            "VK_KHR_external_semaphore_win32"
        };

        /// <summary>
        /// Same search as the instance version. "VK_KHR_maintenance1" at index 2 yields 4, and
        /// "VK_KHR_external_semaphore_win32" at index 17 yields 131072.
        /// </summary>
        public static SupportedDeviceExtensions ToEnum(string extensionName)
        {
            for (int i = 0; i < EnumToNameArray.Length; i++)
            {
                if (extensionName == EnumToNameArray[i])
                    return (SupportedDeviceExtensions)(1 << i);
            }

            return SupportedDeviceExtensions.None;
        }

        /// <summary>
        /// Null input gives None, and unmatched names are ignored, so the result can hold fewer
        /// extensions than the list has names.
        /// </summary>
        public static SupportedDeviceExtensions ToEnum(IList<string>? extensionNames)
        {
            var enumValue = SupportedDeviceExtensions.None;

            if (extensionNames != null)
            {
                for (int i = 0; i < EnumToNameArray.Length; i++)
                {
                    for (int j = 0; j < extensionNames.Count; j++)
                    {
                        if (extensionNames[j] == EnumToNameArray[i])
                        {
                            var arrayValue = (SupportedDeviceExtensions)(1 << i);
                            enumValue |= arrayValue;
                        }
                    }
                }
            }

            return enumValue;
        }

        /// <summary>
        /// Index must match the position in the device name array above.
        /// </summary>
        public static string KhrSwapchain => EnumToNameArray[0];

        public static string ExtDebugMarker => EnumToNameArray[1];

        public static string KhrMaintenance1 => EnumToNameArray[2];

        public static string ExtMemoryBudget => EnumToNameArray[3];

        public static string KhrShaderNonSemanticInfo => EnumToNameArray[4];

        public static string ExtLineRasterization => EnumToNameArray[5];

        public static string KhrLineRasterization => EnumToNameArray[6];

        public static string KhrExternalMemoryWin32 => EnumToNameArray[7];

        public static string KhrExternalMemoryFd => EnumToNameArray[8];

        public static string ExtExternalMemoryHost => EnumToNameArray[9];

        public static string KhrDisplaySwapchain => EnumToNameArray[10];

        public static string ExtDeviceFault => EnumToNameArray[11];

        public static string ExtPageableDeviceLocalMemory => EnumToNameArray[12];

        public static string ExtMemoryPriority => EnumToNameArray[13];

        public static string ExtCustomBorderColor => EnumToNameArray[14];

        public static string KhrExternalSemaphore => EnumToNameArray[15];

        public static string KhrExternalSemaphoreFd => EnumToNameArray[16];

        public static string KhrExternalSemaphoreWin32 => EnumToNameArray[17];
    }
    #endregion

    #region PromotedExtensions
    public static class PromotedExtensions
    {
        /// <summary>
        /// Adds each version's set once the minor version reaches it, so the sets accumulate.
        /// Version 1.0 gives None, 1.1 and 1.2 give the three 1.1 instance flags, and 1.3 adds the
        /// empty 1.3 set. Every test also requires major version 1.
        /// </summary>
        public static SupportedInstanceExtensions GetPromotedInstanceExtensions(Version32 apiVersion)
        {
            var promotedExtensions = SupportedInstanceExtensions.None;

            if (apiVersion.Major == 1 && apiVersion.Minor >= 1)
                promotedExtensions |= InstanceExtensionsPromotedTo_1_1;
            if (apiVersion.Major == 1 && apiVersion.Minor >= 2)
                promotedExtensions |= InstanceExtensionsPromotedTo_1_2;
            if (apiVersion.Major == 1 && apiVersion.Minor >= 3)
                promotedExtensions |= InstanceExtensionsPromotedTo_1_3;

            return promotedExtensions;
        }

        /// <summary>
        /// Same accumulation for device extensions; for 1.3 the result is KhrMaintenance1 |
        /// KhrExternalSemaphore | KhrShaderNonSemanticInfo.
        /// </summary>
        public static SupportedDeviceExtensions GetPromotedDeviceExtensions(Version32 apiVersion)
        {
            var promotedExtensions = SupportedDeviceExtensions.None;

            if (apiVersion.Major == 1 && apiVersion.Minor >= 1)
                promotedExtensions |= DeviceExtensionsPromotedTo_1_1;
            if (apiVersion.Major == 1 && apiVersion.Minor >= 2)
                promotedExtensions |= DeviceExtensionsPromotedTo_1_2;
            if (apiVersion.Major == 1 && apiVersion.Minor >= 3)
                promotedExtensions |= DeviceExtensionsPromotedTo_1_3;

            return promotedExtensions;
        }
        
        /// <summary>
        /// Recomputed from enum constants on each access.
        /// </summary>
        public static SupportedInstanceExtensions InstanceExtensionsPromotedTo_1_1 => 
            SupportedInstanceExtensions.KhrGetPhysicalDeviceProperties2 |
            SupportedInstanceExtensions.KhrExternalMemoryCapabilities |
            SupportedInstanceExtensions.KhrExternalSemaphoreCapabilities;

        public static SupportedDeviceExtensions DeviceExtensionsPromotedTo_1_1 => 
            SupportedDeviceExtensions.KhrMaintenance1 |
            SupportedDeviceExtensions.KhrExternalSemaphore;

        /// <summary>
        /// Empty set, so OR-ing it in the version checks above leaves the result unchanged.
        /// </summary>
        public static SupportedInstanceExtensions InstanceExtensionsPromotedTo_1_2 => SupportedInstanceExtensions.None;

        public static SupportedDeviceExtensions DeviceExtensionsPromotedTo_1_2 => SupportedDeviceExtensions.None;

        public static SupportedInstanceExtensions InstanceExtensionsPromotedTo_1_3 => SupportedInstanceExtensions.None;

        public static SupportedDeviceExtensions DeviceExtensionsPromotedTo_1_3 => 
            SupportedDeviceExtensions.KhrShaderNonSemanticInfo;
    }
    #endregion
}
