/*
 * Destroys Vulkan objects given as raw 64-bit handles, picking the Vulkan destroy or free call
 * from the handle's wrapper type. The constructor fills a table from Type to action,
 * RegisterDestroyAction adds more entries, and ReleaseHandle looks up the type and calls the
 * matching action. Requests made after the owning device is disposed are logged and ignored.
 */
using System;
using System.Collections.Generic;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Buffer = Telrabex.Vulkan.Buffer;
using Device = Telrabex.Vulkan.Device;
using Image = Telrabex.Vulkan.Image;

internal class ResourceDestroyer
{
    public unsafe ResourceDestroyer(VulkanDevice vulkanDevice)
    {
        this.vulkanDevice = vulkanDevice;
        // The device is read once here and captured by every local destroyer below, so later calls
        // keep using this handle.
        var device = vulkanDevice.Device;
        if (device.Handle == IntPtr.Zero)
            throw new ArgumentNullException("device is not yet defined. CreateLayoutAndSwapChain() needs be called to set the device field properly.");

        // Each action rebuilds the typed handle from the ulong and passes null allocation
        // callbacks, so Vulkan uses its default allocator.
        this.disposeFuncs = new Dictionary<Type, Action<ulong>>
        {
            { typeof(Buffer), DestroyBuffer },
            { typeof(Image), DestroyImage },
            { typeof(Telrabex.Vulkan.ImageView), DestroyImageView },
            { typeof(Telrabex.Vulkan.Pipeline), DestroyPipeline },
            { typeof(Telrabex.Vulkan.PipelineLayout), DestroyPipelineLayout },
            { typeof(Telrabex.Vulkan.DescriptorSetLayout), DestroyDescriptorSetLayout },
            { typeof(Telrabex.Vulkan.DescriptorPool), DestroyDescriptorPool },
            { typeof(Telrabex.Vulkan.Sampler), DestroySampler },
            { typeof(Telrabex.Vulkan.RenderPass), DestroyRenderPass },
            { typeof(Telrabex.Vulkan.Framebuffer), DestroyFramebuffer },
            { typeof(Telrabex.Vulkan.DeviceMemory), FreeDeviceMemory },
            { typeof(Telrabex.Vulkan.SwapchainKHR), DestroySwapchain }
        };

        void DestroyBuffer(ulong handle) =>
            vulkanDevice.Vk.DestroyBuffer(device, new Buffer(handle), null);

        void DestroyImage(ulong handle) =>
            vulkanDevice.Vk.DestroyImage(device, new Image(handle), null);

        void DestroyImageView(ulong handle) =>
            vulkanDevice.Vk.DestroyImageView(device, new Telrabex.Vulkan.ImageView(handle), null);

        void DestroyPipeline(ulong handle) =>
            vulkanDevice.Vk.DestroyPipeline(device, new Telrabex.Vulkan.Pipeline(handle), null);

        void DestroyPipelineLayout(ulong handle) =>
            vulkanDevice.Vk.DestroyPipelineLayout(device, new Telrabex.Vulkan.PipelineLayout(handle), null);

        void DestroyDescriptorSetLayout(ulong handle) =>
            vulkanDevice.Vk.DestroyDescriptorSetLayout(device, new Telrabex.Vulkan.DescriptorSetLayout(handle), null);

        void DestroyDescriptorPool(ulong handle) =>
            vulkanDevice.Vk.DestroyDescriptorPool(device, new Telrabex.Vulkan.DescriptorPool(handle), null);

        void DestroySampler(ulong handle) =>
            vulkanDevice.Vk.DestroySampler(device, new Telrabex.Vulkan.Sampler(handle), null);

        void DestroyRenderPass(ulong handle) =>
            vulkanDevice.Vk.DestroyRenderPass(device, new Telrabex.Vulkan.RenderPass(handle), null);

        void DestroyFramebuffer(ulong handle) =>
            vulkanDevice.Vk.DestroyFramebuffer(device, new Telrabex.Vulkan.Framebuffer(handle), null);

        void FreeDeviceMemory(ulong handle) =>
            vulkanDevice.Vk.FreeMemory(device, new Telrabex.Vulkan.DeviceMemory(handle), null);

        // The swapchain is destroyed through the static VulkanInstance.Vk, while the other actions
        // use vulkanDevice.Vk.
        void DestroySwapchain(ulong handle) =>
            VulkanInstance.Vk.DestroySwapchain(device, new Telrabex.Vulkan.SwapchainKHR(handle), null);
    }

    /// <summary>
    /// Dictionary.Add throws ArgumentException for a type that is already present, so this can add
    /// types but cannot replace any of the twelve built-in actions.
    /// </summary>
    public void RegisterDestroyAction(Type type, Action<ulong> dispose)
    {
        this.disposeFuncs.Add(type, dispose);
    }


    private static readonly string TypeFullName = typeof(ResourceDestroyer).FullName;
    private readonly VulkanDevice vulkanDevice;

    private Dictionary<Type, Action<ulong>> disposeFuncs;

    /// <summary>
    /// The lookup matches the exact Type passed in, and a derived type does not fall back to its
    /// base type's action.
    /// </summary>
    public void ReleaseHandle(ulong vulkanObjectHandle, Type vulkanType)
    {
        // The handle is left untouched, and a warning is written only when a Warn writer exists.
        if (vulkanDevice.IsDisposed)
        {
            Log.Warn?.Write(TypeFullName,
                $"Dispose {vulkanType.Name} on disposed vulkanDevice");
            return;
        }

        if (this.disposeFuncs.TryGetValue(vulkanType, out var disposer))
        {
            disposer(vulkanObjectHandle);
        }
        else
        {
            // A type with no registered action throws instead of being skipped.
            throw new NotSupportedException(
                $"Dispose not defined for type {vulkanType.Name} in ResourceDestroyer.ReleaseHandle");
        }
    }
}
