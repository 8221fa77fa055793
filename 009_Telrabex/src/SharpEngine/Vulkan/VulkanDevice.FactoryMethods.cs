using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Vulkan;

public partial class VulkanDevice : ComponentBase, IDisposable
{
    /// <summary>
    /// Passes the work item to the background uploader. When background image or buffer uploads are not supported,
    /// a warning is logged and the image or buffer is uploaded synchronously.
    /// </summary>
    internal void UploadBackgroundResource(SyncContextWorkItem task)
    {
        if (!IsBackgroundImageUploadSupported && (task as ImageTransferOperation) is { } imageTask)
        {
            if (Log.IsWarn)
            {
                var gpuImage = imageTask.targetImage;
                string description = gpuImage != null
                    ? $" (Id: {gpuImage.Id}, Name: {gpuImage.Name})"
                    : "";
                Log.Warn?.Write(logCategory, Id, $"Background GpuImage uploads are not supported (called for a GpuImage{description})");
            }

            gpuResourceSet.UploadImage(imageTask, true);
            return;
        }

        if (!IsBackgroundBufferUploadSupported && (task as BufferUploadOperation) is { } bufferTask)
        {
            var buffer = bufferTask.targetBuffer;
            Log.Warn?.Write(logCategory, Id, $"Background GpuBuffer uploads are not supported (called for a GpuBuffer (Id: {buffer.Id}, Name: {buffer.Name})");

            gpuResourceSet.UploadBuffer(bufferTask, true);
            return;
        }

        gpuResourceSet.Upload(task);
    }

    public void DisableBackgroundUpload()
    {
        backgroundUploadDisabled = true;
    }

    public void EnableBackgroundUpload()
    {
        backgroundUploadDisabled = false;
    }

    /// <summary>
    /// Creates VulkanDevice and initializes everything that is needed for SharpEngine to start using Vulkan. After the device is created, the <see cref="Instance"/>, <see cref="PhysicalDevice"/> and the <see cref="Device"/> are set in the VulkanDeviceInfo class.
    /// </summary>
    /// <param name="createOptions">
    /// Engine creation options that include Vulkan creation options (<see cref="EngineCreateOptions.VulkanCreateOptions" />).
    /// </param>
    /// <param name="deviceName">
    /// Optional device name for the physical device.
    /// </param>
    /// <returns>
    /// new VulkanDevice instance.
    /// </returns>
    public static VulkanDevice Create(EngineCreateOptions? createOptions = null, string? deviceName = null)
    {
        return CreateVulkanDevice(createOptions, null, SurfaceKHR.Null, deviceName);
    }

    /// <summary>
    /// Creates VulkanDevice and initializes everything that is needed for SharpEngine to start using Vulkan. After the device is created, the <see cref="Instance"/>, <see cref="PhysicalDevice"/> and the <see cref="Device"/> are set in the VulkanDeviceInfo class.
    /// </summary>
    /// <param name="defaultSurfaceProvider">
    /// Optional surface provider that is used to check that the VulkanDevice will be able to render to surfaces created by the specified surface provider.
    /// </param>
    /// <param name="createOptions">
    /// Engine creation options that include Vulkan creation options (<see cref="EngineCreateOptions.VulkanCreateOptions" />).
    /// </param>
    /// <param name="deviceName">
    /// Optional device name for the physical device.
    /// </param>
    /// <returns>
    /// new VulkanDevice instance.
    /// </returns>
    public static VulkanDevice Create(VulkanSurfaceProvider defaultSurfaceProvider, EngineCreateOptions? createOptions = null, string? deviceName = null)
    {
        var newDevice = CreateVulkanDevice(createOptions, defaultSurfaceProvider, SurfaceKHR.Null, deviceName);

        return newDevice;
    }

    /// <summary>
    /// Creates VulkanDevice and initializes everything that is needed for SharpEngine to start using Vulkan. After the device is created, the <see cref="Instance"/>, <see cref="PhysicalDevice"/> and the <see cref="Device"/> are set in the VulkanDeviceInfo class.
    /// </summary>
    /// <param name="defaultSurface">
    /// Optional Vulkan surface that is used to check that the VulkanDevice will be able to render to surfaces created by the specified surface provider.
    /// </param>
    /// <param name="createOptions">
    /// Engine creation options that include Vulkan creation options (<see cref="EngineCreateOptions.VulkanCreateOptions" />).
    /// </param>
    /// <param name="deviceName">
    /// Optional device name for the physical device.
    /// </param>
    /// <returns>
    /// new VulkanDevice instance.
    /// </returns>
    public static VulkanDevice Create(SurfaceKHR defaultSurface, EngineCreateOptions? createOptions = null, string? deviceName = null)
    {
        return CreateVulkanDevice(createOptions, null, defaultSurface, deviceName);
    }

    /// <summary>
    /// Creates VulkanDevice and initializes everything that is needed for SharpEngine to start using Vulkan. After the device is created, the <see cref="Instance"/>, <see cref="PhysicalDevice"/> and the <see cref="Device"/> are set in the VulkanDeviceInfo class.
    /// </summary>
    /// <param name="configure">
    /// Action method to set the options used for the VulkanDevice initialization.
    /// </param>
    /// <param name="deviceName">
    /// Optional device name for the physical device.
    /// </param>
    /// <returns>
    /// new VulkanDevice instance.
    /// </returns>
    public static VulkanDevice Create(Action<EngineCreateOptions>? configure, string? deviceName = null)
    {
        var createOptions = new EngineCreateOptions();
        configure?.Invoke(createOptions);

        return CreateVulkanDevice(createOptions, null, SurfaceKHR.Null, deviceName);
    }

    /// <summary>
    /// Creates VulkanDevice and initializes everything that is needed for SharpEngine to start using Vulkan. After the device is created, the <see cref="Instance"/>, <see cref="PhysicalDevice"/> and the <see cref="Device"/> are set in the VulkanDeviceInfo class.
    /// </summary>
    /// <param name="defaultSurfaceProvider">
    /// Surface provider that is used to check that the VulkanDevice will be able to render to surfaces created by the specified surface provider.
    /// </param>
    /// <param name="configure">
    /// Action method to set the options used for the VulkanDevice initialization.
    /// </param>
    /// <param name="deviceName">
    /// Optional device name for the physical device.
    /// </param>
    /// <returns>
    /// new VulkanDevice instance.
    /// </returns>
    public static VulkanDevice Create(VulkanSurfaceProvider defaultSurfaceProvider, Action<EngineCreateOptions>? configure, string? deviceName = null)
    {
        var createOptions = new EngineCreateOptions();
        configure?.Invoke(createOptions);

        var newDevice = CreateVulkanDevice(createOptions, defaultSurfaceProvider, SurfaceKHR.Null, deviceName);

        return newDevice;
    }

    /// <summary>
    /// Creates VulkanDevice and initializes everything that is needed for SharpEngine to start using Vulkan. After the device is created, the <see cref="Instance"/>, <see cref="PhysicalDevice"/> and the <see cref="Device"/> are set in the VulkanDeviceInfo class.
    /// </summary>
    /// <param name="defaultSurface">
    /// Optional Vulkan surface that is used to check that the VulkanDevice will be able to render to surfaces created by the specified surface provider.
    /// </param>
    /// <param name="configure">
    /// Action method to set the options used for the VulkanDevice initialization.
    /// </param>
    /// <param name="deviceName">
    /// Optional device name for the physical device.
    /// </param>
    /// <returns>
    /// new VulkanDevice instance.
    /// </returns>
    public static VulkanDevice Create(SurfaceKHR defaultSurface, Action<EngineCreateOptions>? configure, string? deviceName = null)
    {
        var createOptions = new EngineCreateOptions();
        configure?.Invoke(createOptions);

        return CreateVulkanDevice(createOptions, null, defaultSurface, deviceName);
    }
}
