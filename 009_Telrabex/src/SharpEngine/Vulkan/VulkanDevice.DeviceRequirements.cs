using System;
using System.Collections.Generic;
using System.Linq;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using System.Runtime.InteropServices;
using System.Text;

namespace Telrabex.SharpEngine.Vulkan;

public partial class VulkanDevice : ComponentBase, IDisposable
{
    /// <summary>
    /// Creates a new Vulkan command buffer
    /// </summary>
    /// <param name="commandPool">A command pool from which the command buffers are allocated</param>
    /// <param name="name">Name of the command buffer in Vulkan</param>
    /// <param name="commandBufferLevel">indicates whether the command buffers are primary or secondary command buffers</param>
    /// <returns>Created commandBuffer</returns>
    public unsafe CommandBuffer CreateCommandBuffer(CommandPool commandPool, string name, CommandBufferLevel commandBufferLevel = CommandBufferLevel.Primary)
    {
        var commandBufferAllocateInfo = new CommandBufferAllocateInfo()
        {
            SType = StructureType.CommandBufferAllocateInfo,
            CommandPool = commandPool,
            CommandBufferCount = 1,
            Level = commandBufferLevel,
        };

        CommandBuffer vkCommandBuffer;
        Log.LogAndCheckResult(Vk.AllocateCommandBuffers(device, &commandBufferAllocateInfo, &vkCommandBuffer), logCategory, "Cannot allocate Vulkan CommandBuffer");

        vkCommandBuffer.SetName(this, name);

        return vkCommandBuffer;
    }

    /// <summary>
    /// Checks if physicalDevice supports all the VulkanDevice requirements and returns info whether a physical device is suitable or not.
    /// </summary>
    /// <param name="vulkanInstance">Vulkan instance</param>
    /// <param name="physicalDevice">a physical device to check</param>
    /// <param name="throwNotSupportedException">
    /// If true, then this method throws SharpEngineException when the device is not suitable.<br />
    /// This is by default set to false.
    /// </param>
    /// <returns>True if properties, features, queue families and extensions are suitable and supported. If not, False is returned if exception wasn't set to be thrown </returns>
    /// <exception cref="SharpEngineException">
    ///     Vulkan PhysicalDevice is not suitable (throws out only if throwNotSupportedException is set to true).
    /// </exception>
    public static bool CheckDeviceMinimumRequirements(VulkanInstance vulkanInstance, PhysicalDevice physicalDevice, bool throwNotSupportedException = false)
    {
        return CheckDeviceMinimumRequirements(vulkanInstance, physicalDevice, vulkanSurface: default, isSurfaceSupportRequired: false, throwNotSupportedException);
    }

    /// <summary>
    /// Checks if physicalDevice supports all the VulkanDevice requirements and returns info whether a physical device is suitable or not.
    /// </summary>
    /// <param name="vulkanInstance">Vulkan instance</param>
    /// <param name="physicalDevice">a physical device to check</param>
    /// <param name="vulkanSurface">the surface that the device must support</param>
    /// <param name="isSurfaceSupportRequired">specifies whether the device must support the surface</param>
    /// <param name="throwNotSupportedException">
    /// If true, then this method throws SharpEngineException when the device is not suitable.<br />
    /// This is by default set to false.
    /// </param>
    /// <returns>True if properties, features, queue families and extensions are suitable and supported. If not, False is returned if exception wasn't set to be thrown </returns>
    /// <exception cref="SharpEngineException">
    ///     Vulkan PhysicalDevice is not suitable (throws out only if throwNotSupportedException is set to true).
    /// </exception>
    public static bool CheckDeviceMinimumRequirements(VulkanInstance vulkanInstance, PhysicalDevice physicalDevice, SurfaceKHR vulkanSurface, bool isSurfaceSupportRequired, bool throwNotSupportedException = false)
    {
        if (physicalDevice.IsNull())
            throw new ArgumentNullException(nameof(physicalDevice));

        var physicalDeviceDetails = new PhysicalDeviceDetails(vulkanInstance, physicalDevice);
        var surfaceDetails = vulkanSurface.IsNull() ? null : new SurfaceDetails(physicalDevice, vulkanSurface);

        return CheckDeviceMinimumRequirements(physicalDeviceDetails, surfaceDetails, isSurfaceSupportRequired, throwNotSupportedException);
    }

    /// <summary>
    /// Checks if physicalDevice supports all the VulkanDevice requirements and returns info whether a physical device is suitable or not.
    /// </summary>
    /// <param name="physicalDeviceDetails">additional information about physial device</param>
    /// <param name="surfaceDetails">surface details</param>
    /// <param name="isSurfaceSupportRequired">specifies whether the device must support the surface</param>
    /// <param name="throwNotSupportedException">
    /// If true, then this method throws SharpEngineException when the device is not suitable.<br />
    /// This is by default set to false.
    /// </param>
    /// <returns>True if properties, features, queue families and extensions are suitable and supported. If not, False is returned if exception wasn't set to be thrown </returns>
    /// <exception cref="SharpEngineException">
    ///     Vulkan PhysicalDevice is not suitable (throws out only if throwNotSupportedException is set to true).
    /// </exception>
    public static bool CheckDeviceMinimumRequirements(PhysicalDeviceDetails physicalDeviceDetails, SurfaceDetails surfaceDetails, bool isSurfaceSupportRequired, bool throwNotSupportedException = false)
    {
        if (physicalDeviceDetails == null)
            throw new ArgumentNullException(nameof(physicalDeviceDetails));


        var hasGraphicsFamily = false;

        var isSurfaceSupported = false;
        var hasPresentModes    = false;
        var hasFormats         = false;

        if (surfaceDetails != null)
        {
            hasGraphicsFamily = surfaceDetails.QueueFamilyIndices.HasGraphicsFamily;

            isSurfaceSupported = surfaceDetails.IsSurfaceSupported;

            if (isSurfaceSupported)
            {
                hasPresentModes = surfaceDetails.PresentModes.Length > 0;
                hasFormats = surfaceDetails.Formats.Length > 0;
            }
            else
            {
                hasPresentModes = false;
                hasFormats = false;
            }
        }
        else
        {
            hasGraphicsFamily = true; // if we don't need surface then set hasGraphicsFamily to true

            // if we don't need surface than set the following to false
            isSurfaceSupported = false;
            hasPresentModes    = false;
            hasFormats         = false;
        }

        var requiredExtensionNames = VulkanInstance.GetRequiredInstanceExtensionNames(isSurfaceSupportRequired);

        var neededExtensionsCount = 0;
        var foundNeededExtensionsCount = 0;

        if (requiredExtensionNames is { Count: > 0 })
        {
            var instanceExtensions = VulkanInstance.AllInstanceExtensions;
            if (instanceExtensions != null)
            {
                foreach (var requiredExtensionName in requiredExtensionNames)
                {
                    if (instanceExtensions.Any(instanceExtensionProperties => instanceExtensionProperties.GetExtensionName() == requiredExtensionName))
                        foundNeededExtensionsCount++;
                }
            }

            neededExtensionsCount = requiredExtensionNames.Count;
        }

        var allDeviceExtensionNames = physicalDeviceDetails.AllDeviceExtensionNames;
        var deviceRequestedExtensions = new List<string>();

        AddRequiredDeviceExtensions(physicalDeviceDetails, isSurfaceSupportRequired, false, false, false, null, deviceRequestedExtensions);

        if (deviceRequestedExtensions is { Count: > 0 })
        {
            neededExtensionsCount += deviceRequestedExtensions.Count;

            for (var i = 0; i < deviceRequestedExtensions.Count; i++)
            {
                if (allDeviceExtensionNames.Any(deviceExtName => string.Equals(deviceExtName, deviceRequestedExtensions[i], StringComparison.OrdinalIgnoreCase)))
                    foundNeededExtensionsCount++;
            }
        }

        var allRequiredExtensionsAvailable = neededExtensionsCount == foundNeededExtensionsCount;

        var isSuitableForRequirements = hasGraphicsFamily && allRequiredExtensionsAvailable;

        if (isSurfaceSupportRequired && surfaceDetails != null)
            isSuitableForRequirements &= hasFormats && hasPresentModes && isSurfaceSupported;


        if (!isSuitableForRequirements)
        {
            var exceptionMessage = "";

            if (!hasGraphicsFamily)
                exceptionMessage += "doesn't have graphics queue family; ";

            if (!allRequiredExtensionsAvailable)
            {
                exceptionMessage += "doesn't have all the required extensions [";

                if (deviceRequestedExtensions != null)
                    exceptionMessage += string.Join(", ", deviceRequestedExtensions);

                exceptionMessage += "]; ";
            }

            if (isSurfaceSupportRequired && surfaceDetails != null)
            {
                if (!hasPresentModes)
                    exceptionMessage += "doesn't have necessary present modes; ";

                if (!hasFormats)
                    exceptionMessage += "doesn't have necessary formats; ";

                if (!isSurfaceSupported)
                    exceptionMessage += "the surface is not supported; ";
            }

            var errorMessage = "Physical device '" + physicalDeviceDetails.DeviceName + "' is not suitable: " + exceptionMessage;

            Log.Warn?.Write(logCategory, errorMessage);

            if (throwNotSupportedException)
                throw new SharpEngineException(errorMessage);
        }

        return isSuitableForRequirements;
    }

    private static void AddRequiredDeviceExtensions(PhysicalDeviceDetails physicalDeviceDetails, bool isSurfaceSupportRequired, bool isShaderDebugPrintfRequired, bool isLineRasterizationRequired, bool isCustomBorderColorRequired, List<string> otherDeviceExtensions, List<string> outputDeviceExtensions)
    {
        if (isSurfaceSupportRequired)
        {
            outputDeviceExtensions.Add(SupportedDeviceExtensionNames.KhrSwapchain);
        }

        var deviceApiVersion = physicalDeviceDetails.DeviceProperties.GetApiVersion();
        if (deviceApiVersion.Major == 1 && deviceApiVersion.Minor == 0)
        {
            // Negativ viewport height support (this allows that Vulkan uses the same projection matrix as OpenGL)
            outputDeviceExtensions.Add(SupportedDeviceExtensionNames.KhrMaintenance1);
        }

        if (isLineRasterizationRequired && physicalDeviceDetails.IsLineRasterizationExtensionSupported)
        {
            // Line rasterization extensions
            if (physicalDeviceDetails.AllDeviceExtensionNames.Contains(SupportedDeviceExtensionNames.KhrLineRasterization))
                outputDeviceExtensions.Add(SupportedDeviceExtensionNames.KhrLineRasterization);
            else
                outputDeviceExtensions.Add(SupportedDeviceExtensionNames.ExtLineRasterization);
        }

        if (isShaderDebugPrintfRequired && physicalDeviceDetails.IsShaderDebugPrintfExtensionSupported)
        {
            // GLSL Debug Printf Extension
            outputDeviceExtensions.Add(SupportedDeviceExtensionNames.KhrShaderNonSemanticInfo);
        }

        if (physicalDeviceDetails.AllDeviceExtensionNames.Contains(SupportedDeviceExtensionNames.ExtDeviceFault))
        {
            outputDeviceExtensions.Add(SupportedDeviceExtensionNames.ExtDeviceFault);
        }

        if (physicalDeviceDetails.AllDeviceExtensionNames.Contains(SupportedDeviceExtensionNames.ExtMemoryPriority))
        {
            // VK_EXT_memory_priority
            outputDeviceExtensions.Add(SupportedDeviceExtensionNames.ExtMemoryPriority);
        }

        if (physicalDeviceDetails.AllDeviceExtensionNames.Contains(SupportedDeviceExtensionNames.ExtPageableDeviceLocalMemory))
        {
            outputDeviceExtensions.Add(SupportedDeviceExtensionNames.ExtPageableDeviceLocalMemory);
        }

        if (isCustomBorderColorRequired && physicalDeviceDetails.AllDeviceExtensionNames.Contains(SupportedDeviceExtensionNames.ExtCustomBorderColor))
        {
            outputDeviceExtensions.Add(SupportedDeviceExtensionNames.ExtCustomBorderColor);
        }

        if (otherDeviceExtensions != null)
        {
            // add otherDeviceExtensions (that are needed by other objects - this is used by external 3D engines)
            for (var i = 0; i < otherDeviceExtensions.Count; i++)
            {
                if (!outputDeviceExtensions.Contains(otherDeviceExtensions[i]))
                    outputDeviceExtensions.Add(otherDeviceExtensions[i]);
            }
        }
    }

    internal unsafe void ReportDeviceFault(string errorMessage)
    {
        IsLost = true;  // all child objects should check if parent is lost and stop any image rendering

        Log.Error?.Write(logCategory, this.Id, errorMessage);

        var additionalInformationBuilder = new StringBuilder();

        try
        {
            if (!PhysicalDeviceDetails.IsDeviceFaultSupported)
                return;

            if (!IsDeviceFaultInfoEnabled)
            {
                Log.Warn?.Write(logCategory, this.Id, "VK_EXT_device_fault is available but SharpEngine doesn't query it when VK_ERROR_DEVICE_LOST occurs.");
                return;
            }

            // query fault info
            FaultInfoRequested = true;

            var faultCounts = new DeviceFaultCountsEXT()
            {
                SType = StructureType.DeviceFaultCountsExt
            };

            try
            {
                // Query the number of address infos, vendor infos and the size of vendor binary data
                Log.LogAndCheckResult(VulkanInstance.Vk.GetDeviceFaultInfo(Device, &faultCounts, null), logCategory, "vkGetDeviceFaultInfoEXT");
            }
            catch (Exception ex)
            {
                Log.Error?.Write(logCategory, this.Id, "GetDeviceFaultInfo ERROR: " + ex.Message, ex);
                return;
            }

            if (faultCounts.AddressInfoCount == 0 && faultCounts.VendorInfoCount == 0 && faultCounts.VendorBinarySize == 0)
            {
                Log.Warn?.Write(logCategory, this.Id, "VK_EXT_device_fault query didn't return any information about the fault.");
                return;
            }


            // Query the list of all AddressInfo, VendorInfo and VendorBinary arrays
            var addresesInfos = faultCounts.AddressInfoCount > 0 ? new DeviceFaultAddressInfoEXT[faultCounts.AddressInfoCount] : null;
            var vendorInfos   = faultCounts.VendorInfoCount > 0 ? new DeviceFaultVendorInfoEXT[faultCounts.VendorInfoCount] : null;
            var vendorBinary  = new byte[(int)faultCounts.VendorBinarySize];

            GCHandle addressInfoPtr = default;
            GCHandle vendorInfoPtr = default;
            GCHandle vendorBinaryPtr = default;

            try
            {
                nint faultInfoAddressInfoData;

                if (faultCounts.AddressInfoCount > 0)
                {
                    addressInfoPtr = GCHandle.Alloc(addresesInfos, GCHandleType.Pinned);
                    faultInfoAddressInfoData = addressInfoPtr.AddrOfPinnedObject();
                }
                else
                {
                    faultInfoAddressInfoData = nint.Zero;
                }

                nint faultInfoVendorInfoData;

                if (faultCounts.VendorInfoCount > 0)
                {
                    vendorInfoPtr = GCHandle.Alloc(vendorInfos, GCHandleType.Pinned);
                    faultInfoVendorInfoData = vendorInfoPtr.AddrOfPinnedObject();
                }
                else
                {
                    faultInfoVendorInfoData = nint.Zero;
                }

                nint faultInfoVendorBinaryData;

                if (faultCounts.VendorBinarySize > 0)
                {
                    vendorBinaryPtr = GCHandle.Alloc(vendorBinary, GCHandleType.Pinned);
                    faultInfoVendorBinaryData = vendorBinaryPtr.AddrOfPinnedObject();
                }
                else
                {
                    faultInfoVendorBinaryData = nint.Zero;
                }

                var faultInfo = new DeviceFaultInfoEXT()
                {
                    SType = StructureType.DeviceFaultInfoExt,
                    PAddressInfos  = (DeviceFaultAddressInfoEXT*)faultInfoAddressInfoData,
                    PVendorInfos   = (DeviceFaultVendorInfoEXT*)faultInfoVendorInfoData,
                    PVendorBinaryData = (void*)faultInfoVendorBinaryData
                };

                Log.LogAndCheckResult(VulkanInstance.Vk.GetDeviceFaultInfo(Device, &faultCounts, &faultInfo), logCategory, "vkGetDeviceFaultInfoEXT");

                // get fault description from fixed element string buffer
                var faultDescription = UnmanagedMemoryPool.PtrToUtf8String(faultInfo.Description, 256);

                if (!string.IsNullOrEmpty(faultDescription))
                    additionalInformationBuilder.AppendLine("Description: " + faultDescription + ".");


                if (vendorInfos != null)
                {
                    for (var i = 0; i < vendorInfos.Length; i++)
                    {
                        // get VendorInfo description from fixed element string buffer
                        var vendorInfo = vendorInfos[i];
                        var faultVendorDescription = UnmanagedMemoryPool.PtrToUtf8String(vendorInfo.Description, 256);

                        additionalInformationBuilder
                            .Append("Vendor fault info [")
                            .Append(i)
                            .Append("]: '")
                            .Append(faultVendorDescription ?? "")
                            .Append("' Vendor Fault Code: ")
                            .Append(vendorInfos[i].VendorFaultCode)
                            .Append(", Vendor Fault Data: ")
                            .Append(vendorInfos[i].VendorFaultData)
                            .AppendLine(".");
                    }
                }

                if (addresesInfos != null)
                {
                    for (var i = 0; i < addresesInfos.Length; i++)
                    {
                        additionalInformationBuilder
                            .Append("Address info [")
                            .Append(i)
                            .Append("]: Address: 0x")
                            .Append(addresesInfos[i].ReportedAddress.ToString("X8"))
                            .Append(", Address Type: ")
                            .Append(addresesInfos[i].AddressType)
                            .AppendLine(".");
                    }
                }

                if (additionalInformationBuilder.Length > 0)
                    additionalInformationBuilder.Insert(0, "Additional information:\r\n");

                Log.Error?.Write(logCategory, this.Id, additionalInformationBuilder.ToString());
            }
            catch (Exception ex)
            {
                Log.Error?.Write(logCategory, this.Id, "OnDeviceLost ERROR: " + ex.Message, ex);
            }
            finally
            {
                if (addressInfoPtr.IsAllocated)
                    addressInfoPtr.Free();

                if (vendorInfoPtr.IsAllocated)
                    vendorInfoPtr.Free();

                if (vendorBinaryPtr.IsAllocated)
                    vendorBinaryPtr.Free();
            }
        }
        finally
        {
            if (deviceLostHandler != null)
            {
                var lostMessage = errorMessage;
                if (additionalInformationBuilder.Length > 0)
                    lostMessage += " " + additionalInformationBuilder;

                deviceLostHandler(this, new DeviceLostEventArgs(lostMessage));
            }
        }
    }

    private static void AppendEnabledFeatures(in PhysicalDeviceFeatures physicalDeviceFeatures, StringBuilder stringBuilder)
    {
        var first = false;

        var structType = typeof(PhysicalDeviceFeatures);
        foreach (var field in structType.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (field.FieldType == typeof(Bool32) && (bool)(Bool32)field.GetValue(physicalDeviceFeatures)!)
            {
                if (first)
                    stringBuilder.Append(", ");

                stringBuilder.Append(field.Name);

                first = true;
            }
        }

        if (!first)
            stringBuilder.Append("-none requested-");
    }

    private static void AppendEnabledLineRasterizationFeatures(in PhysicalDeviceLineRasterizationFeaturesEXT physicalDeviceFeatures, StringBuilder stringBuilder)
    {
        var first = false;

        var structType = typeof(PhysicalDeviceLineRasterizationFeaturesEXT);
        foreach (var field in structType.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (field.FieldType == typeof(Bool32) &&  (bool)(Bool32)field.GetValue(physicalDeviceFeatures)!)
            {
                if (first)
                    stringBuilder.Append(", ");

                stringBuilder.Append(field.Name);

                first = true;
            }
        }

        if (!first)
            stringBuilder.Append("-none requested-");
    }
}
