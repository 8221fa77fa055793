using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Core;

/// <summary>
/// GpuDeviceComponent incorporates a VulkanDevice that is required to work with GpuBuffers and GpuImages.
/// </summary>
public abstract class GpuDeviceComponent : ComponentBase, IGpuDeviceComponent
{
    /// <summary>
    /// Gets the VulkanDevice that is a logical representation of the VulkanPhysicalDevice and is required to work with GPU buffers and images.
    /// </summary>
    public VulkanDevice GpuDevice { get; private set; }

    /// <summary>
    /// Initializes a new instance of the GpuDeviceComponent class.
    /// </summary>
    /// <param name="vulkanDevice">VulkanDevice</param>
    /// <param name="name">Component name (assigned to Name property)</param>
    public GpuDeviceComponent(VulkanDevice vulkanDevice, string? name = null) : base(name)
    {
        // The device is set only here; with a private setter and no other assignment, derived
        // components always see the same device for this component's lifetime.
        GpuDevice = vulkanDevice;
    }
}
