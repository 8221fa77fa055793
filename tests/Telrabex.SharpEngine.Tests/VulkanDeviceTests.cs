/*
 * Checks a Vulkan device end to end: creating it, rendering a box scene to an RGBA image, and
 * reading a buffer into a shorter array. It also has two staging buffers record their copies into
 * one command buffer that the caller begins and ends.
 */
using System.Numerics;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Tests;

[Collection("Vulkan device")] // one device at a time: the test classes that create one run one after another
public class VulkanDeviceTests
{
    [Fact] // the machine's Vulkan device: lavapipe (mesa-vulkan-drivers) on CI
    public void VulkanDevice_is_created_through_the_engines_loader()
    {
        using var device = VulkanDevice.Create();
        // A zero handle would mean no logical device was created.
        Assert.NotEqual(0, device.Device.Handle.ToInt64());
        Assert.False(string.IsNullOrEmpty(device.PhysicalDeviceDetails.DeviceName));
    }

    [Fact] // builds the StandardEffect pipeline from the embedded shaders; scene objects are drawn only under a licence (LicenseManager), the background always
    public void Scene_with_a_box_renders_to_an_image()
    {
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view");
        view.Initialize(device, 32, 32);
        view.BackgroundColor = new Color4(0.2f, 0.4f, 0.6f, 1f);
        scene.RootNode.Add(new BoxModelNode(Vector3.Zero, new Vector3(10, 10, 10), "box") { Material = StandardMaterials.Red });
        view.Camera = new TargetPositionCamera { TargetPosition = Vector3.Zero, Distance = 50, Heading = 30, Attitude = -20 };

        var image = view.RenderToRawImageData(format: StandardBitmapFormats.Rgba);

        Assert.Equal((32, 32), (image.Width, image.Height));
        // 0.2, 0.4 and 0.6 of 255 are 51, 102 and 153, that is 0x33, 0x66 and 0x99, and alpha 1
        // gives 0xFF.
        Assert.Equal(new byte[] { 0x33, 0x66, 0x99, 0xFF }, image.Data[..4]); // top-left pixel: the background
    }

    [Fact]
    public void Buffer_is_read_into_an_array_a_few_bytes_shorter_than_the_buffer()
    {
        using var device = VulkanDevice.Create();
        using var buffer = new GpuBuffer(device, 64, BufferUsageFlags.TransferDst, QueueFlags.Graphics, MemoryPropertyFlags.HostVisible | MemoryPropertyFlags.HostCoherent, typeof(byte), 64);
        buffer.WriteToBuffer(Enumerable.Range(0, 64).Select(i => (byte)i).ToArray());

        // 60 bytes against the buffer's 64: the read must fill the array and stop, giving bytes 0
        // to 59.
        var data = new byte[60];
        buffer.ReadFromBuffer(data);

        Assert.Equal(Enumerable.Range(0, 60).Select(i => (byte)i), data);
    }

    [Fact]
    public void Staging_buffers_add_their_copies_to_the_callers_begun_command_buffer()
    {
        using var device = VulkanDevice.Create();
        using var target = new GpuBuffer(device, 8, BufferUsageFlags.TransferDst, QueueFlags.Graphics, MemoryPropertyFlags.HostVisible | MemoryPropertyFlags.HostCoherent, typeof(int), 2);
        // The command buffer is begun here and ended by EndGraphicsCommands, and both staging
        // buffers record into it.
        var commandBuffer = device.BeginGraphicsCommands();
        using var first = new GpuStagingBuffer(device, commandBuffer, 256);
        using var second = new GpuStagingBuffer(device, commandBuffer, 256);
        int firstValue = 7, secondValue = 9;

        first.AddData(ref firstValue, target);
        // With beginEndCommandBuffer false the copy stays in the caller's command buffer, which is
        // not ended yet at this point.
        first.WriteToGpu(waitUntilFinished: false, beginEndCommandBuffer: false);
        // Offset 4 bytes puts 9 into the target's second int, after the 7 at offset 0.
        second.AddData(ref secondValue, target, destinationOffset: 4);
        second.WriteToGpu(beginEndCommandBuffer: false);
        device.EndGraphicsCommands();

        var data = new int[2];
        // Read after the commands are ended, expecting each staging buffer's value in its own
        // slot.
        target.ReadFromBuffer(data);
        Assert.Equal(new[] { 7, 9 }, data);
    }
}
