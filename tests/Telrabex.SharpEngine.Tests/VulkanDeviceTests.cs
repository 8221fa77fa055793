using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Tests;

public class VulkanDeviceTests
{
    [Fact] // the machine's Vulkan device: lavapipe (mesa-vulkan-drivers) on CI
    public void VulkanDevice_is_created_through_the_engines_loader()
    {
        using var device = VulkanDevice.Create();
        Assert.NotEqual(0, device.Device.Handle.ToInt64());
        Assert.False(string.IsNullOrEmpty(device.PhysicalDeviceDetails.DeviceName));
    }
}
