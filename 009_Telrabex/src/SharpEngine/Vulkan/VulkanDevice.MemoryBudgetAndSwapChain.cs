using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using static Telrabex.SharpEngine.Utilities.Log;

namespace Telrabex.SharpEngine.Vulkan;

public partial class VulkanDevice : ComponentBase, IDisposable
{
    /// <summary>
    /// Get or create a DescriptorSetsCache for the specified DescriptorTypes and SharedStageFlags.
    /// DescriptorSetsCache is allocated on demand and then cached.
    /// </summary>
    /// <param name="descriptorTypes">The descriptor types (e.g. UniformBuffer, CombinedImageSampler, ...)</param>
    /// <param name="stageFlags">The shader stage flags (e.g. Vertex, Fragment, ...)</param>
    /// <param name="initialPoolCapacity"></param>
    /// <param name="maxPoolCapacity"></param>
    /// <param name="startBinding">Start binding number</param>
    /// <param name="name">The name of the DescriptorSetsCache</param>
    /// <returns>DescriptorSetsCache that can be used to allocate DescriptorSet for specific DescriptorTypes.</returns>
    public DescriptorSetsCache GetOrCreateDescriptorSetsCache(DescriptorType[] descriptorTypes, ShaderStageFlags stageFlags, int startBinding = 0, int initialPoolCapacity = 16, int maxPoolCapacity = 512, string? name = null)
    {
        if (stageFlags == ShaderStageFlags.Fragment &&
            startBinding == 0 &&
            descriptorTypes.Length == 2 &&
            descriptorTypes[0] == DescriptorType.StorageBuffer &&
            descriptorTypes[1] == DescriptorType.CombinedImageSampler)
        {
            if (frameDescriptorSets == null)
            {
                frameDescriptorSets = new DescriptorSetsCache(this, descriptorTypes, stageFlags, startBinding, initialPoolCapacity, maxPoolCapacity, name);
                frameDescriptorSets.Disposed += OnDescriptorSetsCacheDisposed;
            }

            return frameDescriptorSets;
        }

        if (stageFlags == (ShaderStageFlags.Vertex | ShaderStageFlags.Fragment) &&
            startBinding == 0 &&
            descriptorTypes.Length == 2 &&
            descriptorTypes[0] == DescriptorType.StorageBuffer &&
            descriptorTypes[1] == DescriptorType.CombinedImageSampler)
        {
            if (secondaryDescriptorCache == null)
            {
                secondaryDescriptorCache = new DescriptorSetsCache(this, descriptorTypes, stageFlags, startBinding, initialPoolCapacity, maxPoolCapacity, name);
                secondaryDescriptorCache.Disposed += OnDescriptorSetsCacheDisposed;
            }

            return secondaryDescriptorCache;
        }

        if (stageFlags == ShaderStageFlags.Fragment &&
            startBinding == 0 &&
            descriptorTypes.Length == 1 &&
            descriptorTypes[0] == DescriptorType.CombinedImageSampler)
        {
            if (fragmentSamplerCache == null)
            {
                fragmentSamplerCache = new DescriptorSetsCache(this, descriptorTypes, stageFlags, startBinding, initialPoolCapacity, maxPoolCapacity, name);
                fragmentSamplerCache.Disposed += OnDescriptorSetsCacheDisposed;
            }

            return fragmentSamplerCache;
        }


        // Others are taken or created from descriptorSetsCaches list
        DescriptorSetsCache? foundDescriptorSetsCache = null;

        if (descriptorSetsCaches != null)
        {
            foreach (var descriptorSetsCache in descriptorSetsCaches)
            {
                if (descriptorSetsCache.StageFlags == stageFlags && 
                    descriptorSetsCache.StartBinding == startBinding && 
                    descriptorSetsCache.DescriptorTypes.Length == descriptorTypes.Length && 
                    !descriptorSetsCache.IsDisposed)
                {
                    foundDescriptorSetsCache = descriptorSetsCache;

                    for (var i = 0; i < descriptorTypes.Length; i++)
                    {
                        if (descriptorSetsCache.DescriptorTypes[i] != descriptorTypes[i])
                        {
                            foundDescriptorSetsCache = null; // Not found
                            break;
                        }
                    }

                    if (foundDescriptorSetsCache != null)
                        break;
                }
            }
        }
        else
        {
            descriptorSetsCaches = new List<DescriptorSetsCache>();
        }

        if (foundDescriptorSetsCache == null)
        {
            foundDescriptorSetsCache = new DescriptorSetsCache(this, descriptorTypes, stageFlags, startBinding, initialPoolCapacity, maxPoolCapacity, name);
            foundDescriptorSetsCache.Disposed += OnDescriptorSetsCacheDisposed;

            descriptorSetsCaches.Add(foundDescriptorSetsCache);
        }

        return foundDescriptorSetsCache;
    }

    private void OnDescriptorSetsCacheDisposed(object? sender, bool isDisposed)
    {
        if (IsDisposed || IsDisposing)
            return;

        if (!isDisposed)
            return;

        if (sender is not DescriptorSetsCache)
            return;

        // It is not expected that any of the default descriptor sets caches will be disposed
        if (ReferenceEquals(sender, frameDescriptorSets) ||
            ReferenceEquals(sender, secondaryDescriptorCache) ||
            ReferenceEquals(sender, fragmentSamplerCache))
        {
            throw new InvalidOperationException("Default _xxxDescriptorSetsCache is disposed");
        }

        // Other descriptor sets caches were allocated on demand and should be removed from the descriptorSetsCaches list
        if (descriptorSetsCaches != null)
        {
            for (var i = 0; i < descriptorSetsCaches.Count; i++)
            {
                if (ReferenceEquals(descriptorSetsCaches[i], sender))
                {
                    descriptorSetsCaches.RemoveAt(i);
                    break;
                }
            }
        }
    }


    /// <summary>
    /// Gets the current memory budget and usage for GPU heaps.
    /// </summary>
    /// <returns></returns>
    public List<MemoryHeapBudget> GetMemoryBudget()
    {
        var memoryHeapBudgets = new List<MemoryHeapBudget>();

        if (!IsMemoryBudgetInfoAvailable)
            return memoryHeapBudgets;

        var physicalDeviceMemoryBudgetPropertiesExt = GetMemoryBudgetProperties();

        var budgets = GetMemoryBudget(in physicalDeviceMemoryBudgetPropertiesExt, memoryHeapBudgets);

        return budgets;
    }

    /// <summary>
    /// Gets the current memory budget and usage for a Device Local GPU Memory.
    /// This is the main memory that is on the GPU and usually not visible directly from the CPU.
    /// </summary>
    /// <returns>MemoryHeapBudget</returns>
    public MemoryHeapBudget GetDeviceLocalMemoryBudget()
    {
        return GetHeapBudget(isDeviceLocalOnly: true);
    }

    /// <summary>
    /// Gets the current memory budget and usage for a Host Visible GPU Memory.
    /// This is a memory that can be accessed from the CPU.
    /// </summary>
    /// <returns>MemoryHeapBudget</returns>
    public MemoryHeapBudget GetHostVisibleMemoryBudget()
    {
        return GetHeapBudget(isDeviceLocalOnly: false);
    }

    internal unsafe PhysicalDeviceMemoryBudgetPropertiesEXT GetMemoryBudgetProperties()
    {
        var physicalDeviceMemoryBudgetPropertiesExt = new PhysicalDeviceMemoryBudgetPropertiesEXT
                                                  {
                                                      SType = StructureType.PhysicalDeviceMemoryBudgetPropertiesExt,
                                                  };

        if (IsMemoryBudgetInfoAvailable)
        {
            var memoryProperties = new PhysicalDeviceMemoryProperties2
                               {
                                   SType = StructureType.PhysicalDeviceMemoryProperties2Khr,
                                   PNext = &physicalDeviceMemoryBudgetPropertiesExt,
                               };
            
            Telrabex.SharpEngine.Vulkan.VulkanInstance.Vk.GetPhysicalDeviceMemoryProperties2(PhysicalDevice, &memoryProperties);
        }
        else
        {
            physicalDeviceMemoryBudgetPropertiesExt = default;
        }

        return physicalDeviceMemoryBudgetPropertiesExt;
    }

    /// <summary>
    /// Returns a string that represents the memory budget for GPU heaps.
    /// </summary>
    /// <param name="useMultipleLines">If set to true, then each GPU heap is written in a separate line (default is true).</param>
    /// <param name="writeMemoryProperties">If set to true, then memory properties (such as DeviceLocal, HostVisible, ...) are written also (default is true).</param>
    /// <returns></returns>
    public string GetMemoryBudgetInfo(bool useMultipleLines = true, bool writeMemoryProperties = true)
    {
        if (!PhysicalDeviceDetails.IsDeviceApiVersion_1_1)
            return "Memory budget info is not available (device API < 1.1)";

        if (((EnabledDeviceExtensions & SupportedDeviceExtensions.ExtMemoryBudget) == 0))
            return "Memory budget info is not available (VK_EXT_MEMORY_BUDGET extension not supported)";


        var physicalDeviceMemoryBudgetPropertiesExt = GetMemoryBudgetProperties();

        var memoryBudgetInfo = FormatMemoryBudgetInfo(in physicalDeviceMemoryBudgetPropertiesExt,
                                                      useMultipleLines,
                                                      writeMemoryProperties);

        return memoryBudgetInfo;
    }

    private string FormatMemoryBudgetInfo(in PhysicalDeviceMemoryBudgetPropertiesEXT physicalDeviceMemoryBudgetProperties, bool useMultipleLines, bool writeMemoryProperties)
    {
        var memoryHeapBudgets = new List<MemoryHeapBudget>();

        List<MemoryHeapBudget> budgets;
        try
        {
            budgets = GetMemoryBudget(in physicalDeviceMemoryBudgetProperties, memoryHeapBudgets);
        }
        catch (Exception ex)
        {
            return "MemoryHeapBudget info is not available (Error during executing GetMemoryBudgetInfo method: " + ex.Message;
        }

        return BuildMemoryBudgetText(budgets, useMultipleLines, writeMemoryProperties);
    }

    private string BuildMemoryBudgetText(List<MemoryHeapBudget> memoryHeapBudgets, bool useMultipleLines, bool writeMemoryProperties)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("Memory budget info: ");

        if (useMultipleLines)
            sb.AppendLine();
        else
            sb.Append(' ');

        var spacesCount = useMultipleLines ? 9 : 0;

        for (var i = 0; i < memoryHeapBudgets.Count; i++)
        {
            sb.Append($"Heap[{i}]: budget: {MatrixFormatter.ByteValueToString(memoryHeapBudgets[i].Budget, false, spacesCount)}, used: {MatrixFormatter.ByteValueToString(memoryHeapBudgets[i].Used, false, spacesCount)}, free: {MatrixFormatter.ByteValueToString(memoryHeapBudgets[i].Available, false, spacesCount)}");

            if (writeMemoryProperties)
            {
                var memoryHeapMemoryPropertyFlags = memoryHeapBudgets[i].PropertyFlags &
                                                    (MemoryPropertyFlags.DeviceLocal |
                                                     MemoryPropertyFlags.HostVisible |
                                                     MemoryPropertyFlags.HostCoherent |
                                                     MemoryPropertyFlags.HostCached |
                                                     MemoryPropertyFlags.LazilyAllocated);

                sb.Append($"   (GPU Heap memory properties: {memoryHeapMemoryPropertyFlags}");
            }

            if (useMultipleLines)
                sb.AppendLine();
            else
                sb.Append(' ');
        }

        return sb.ToString();
    }

    protected virtual void SetupRequestedDeviceFeatures(ref PhysicalDeviceFeatures requestedDeviceFeatures)
    {
        if (CreateOptions.EnableStandardValidation && VulkanInstance.IsStandardValidationEnabled && CreateOptions.EnableRobustBufferAccess)
        {
            requestedDeviceFeatures.RobustBufferAccess = deviceDetails.PossibleFeatures.RobustBufferAccess;
        }

        requestedDeviceFeatures.SamplerAnisotropy = deviceDetails.PossibleFeatures.SamplerAnisotropy;
        requestedDeviceFeatures.TextureCompressionBC = deviceDetails.PossibleFeatures.TextureCompressionBC;
        requestedDeviceFeatures.AlphaToOne = deviceDetails.PossibleFeatures.AlphaToOne;
        requestedDeviceFeatures.GeometryShader = deviceDetails.PossibleFeatures.GeometryShader;
        requestedDeviceFeatures.LargePoints = deviceDetails.PossibleFeatures.LargePoints;
        requestedDeviceFeatures.FillModeNonSolid = deviceDetails.PossibleFeatures.FillModeNonSolid;
        requestedDeviceFeatures.WideLines = (Bool32)(CreateOptions.EnableVulkanLineRasterization && (bool)deviceDetails.PossibleFeatures.WideLines);


        // Call SetupRequestedDeviceFeatures method from EngineCreateOptions if SetupRequestedDeviceFeatures is defined
        if (CreateOptions.SetupRequestedDeviceFeatures != null)
            requestedDeviceFeatures = CreateOptions.SetupRequestedDeviceFeatures(deviceDetails, requestedDeviceFeatures);
    }

    /// <summary>
    /// Creates multiple uniform buffers where the item size is aligned to the minimum uniform buffer offset alignment.
    /// It is recommended that the number of buffers is the same as the number of the back buffers of the swap chain.
    /// </summary>
    /// <param name="itemSize"></param>
    /// <param name="itemsCount"></param>
    /// <param name="buffersCount"></param>
    /// <param name="uniformBufferType"></param>
    /// <param name="alignedItemSize">on return holds the aligned item size</param>
    /// <param name="name"></param>
    /// <returns></returns>
    public GpuBuffer[] CreateDynamicUniformBuffers(int itemSize, int itemsCount, int buffersCount, Type uniformBufferType, out int alignedItemSize, string? name = null)
    {
        var minUniformBufferOffsetAlignment = (int)PhysicalDeviceDetails.DeviceProperties.Limits.MinUniformBufferOffsetAlignment;

        alignedItemSize = itemSize;
        
        if (minUniformBufferOffsetAlignment > 0)
        {
            // Align the item size to the minimum uniform buffer offset alignment
            // so that alignedItemSize * itemIndex can be used as a dynamic offset.
            alignedItemSize = (alignedItemSize + minUniformBufferOffsetAlignment - 1) & ~(minUniformBufferOffsetAlignment - 1);
        }

        var bufferSize = alignedItemSize * itemsCount;

        var gpuBuffers = CreateUniformBuffers(bufferSize, buffersCount, uniformBufferType, name);
        
        return gpuBuffers;
    }

    /// <summary>
    /// See CreateBuffers(int bufferSize, int buffersCount, BufferUsageFlags bufferUsage, Type itemType, int itemsCount, bool canUseDeviceLocalHostVisibleMemory)
    /// </summary>
    public GpuBuffer[] CreateUniformBuffers(int bufferSize, int buffersCount, Type uniformBufferType, string? name = null)
    {
        return CreateBuffers(bufferSize, 
                             buffersCount, 
                             BufferUsageFlags.UniformBuffer, 
                             itemType: uniformBufferType,
                             itemsCount: 1,
                             canUseDeviceLocalHostVisibleMemory: true,
                             name);
    }

    /// <summary>
    /// See CreateBuffers(int bufferSize, int buffersCount, BufferUsageFlags bufferUsage, Type? itemType, int itemsCount)
    /// </summary>
    public GpuBuffer[] CreateBuffers(int bufferSize, int buffersCount, BufferUsageFlags bufferUsage, Type itemType, int itemsCount, string? name = null)
    {
        return CreateBuffers(bufferSize, buffersCount, bufferUsage, itemType, itemsCount, canUseDeviceLocalHostVisibleMemory: false, name);
    }

    /// <summary>
    /// Creates multiple buffers with the specified size and usage.
    /// It is recommended that the number of buffers is the same as the number of the back buffers of the swap chain.
    /// Each GpuBuffer owns its internal Buffer and DeviceMemory as there might be different number of items in these buffers.
    /// The memory for these buffers is allocated from HOST_VISIBLE device memory.
    /// Providing itemType and itemCount will verify the values agains limits but is not required.
    /// </summary>
    public unsafe GpuBuffer[] CreateBuffers(int bufferSize, int buffersCount, BufferUsageFlags bufferUsage, Type itemType, int itemsCount, bool canUseDeviceLocalHostVisibleMemory, string? name = null)
    {
        var graphicsQueueFamilyIndex = this.QueueFamilyIndices.GraphicsFamily;

        var bufferInfo = new BufferCreateInfo
                         {
                             SType = StructureType.BufferCreateInfo,
                             Size = (ulong)bufferSize,
                             Usage = bufferUsage,
                             SharingMode = SharingMode.Exclusive,
                             QueueFamilyIndexCount = 1,
                             PQueueFamilyIndices = &graphicsQueueFamilyIndex
                         };

        var gpuBuffers = new GpuBuffer[buffersCount];

        var memoryPropertiesFlags = MemoryPropertyFlags.HostVisible | MemoryPropertyFlags.HostCoherent;


        if (PhysicalDeviceDetails.IsUnifiedMemory ||
            (canUseDeviceLocalHostVisibleMemory && PhysicalDeviceDetails.IsDeviceLocalHostVisibleMemoryTypeAvailable && CreateOptions.UseDeviceLocalHostVisibleMemoryType))
        {
            // Memory that is visible to CPU and GPU can be used
            memoryPropertiesFlags |= MemoryPropertyFlags.DeviceLocal;
        }

        // Create buffers
        for (var i = 0; i < buffersCount; i++)
        {
            var bufferName = name == null ? null : $"{name}_{i}";

            // Create an uninitialized GpuBuffer
            var vulkanBuffer = new GpuBuffer(this,
                                             bufferInfo,
                                             memoryPropertiesFlags,
                                             itemType,
                                             itemsCount,
                                             isPersistentlyMapped: false,
                                             isDedicatedAllocation: false,
                                             name: bufferName);

            gpuBuffers[i] = vulkanBuffer;
        }

        return gpuBuffers;
    }

    public unsafe Format GetSupportedDepthStencilFormat(SampleCountFlags multiSampleCount, bool requireStencilSupport = false, bool use32BitDepthFormat = false)
    {
        // if requireStencilSupport is true, then we search only the possibleStencilFormats
        // otherwise we search in the possibleDepthFormats
        var possibleFormats = requireStencilSupport ? PossibleDepthStencilFormats : PossibleDepthFormats;
        
        foreach (var depthFormat in possibleFormats)
        {
            if (!use32BitDepthFormat && (depthFormat == Format.D32Sfloat || depthFormat == Format.D32SfloatS8Uint))
            {
                // 32 bit depth formats are skipped when use32BitDepthFormat is false
                continue;
            }


            if ((deviceDetails.GetFormatProperties(depthFormat).OptimalTilingFeatures & FormatFeatureFlags.DepthStencilAttachment) != 0)
            {
                if ((int)multiSampleCount > 1)
                {
                    // We also need to make sure that the format supports the specified multiSampleCount
                    ImageFormatProperties imageFormatProperties;

                    var result = VulkanInstance.Vk.GetPhysicalDeviceImageFormatProperties(PhysicalDevice, 
                                                                                          depthFormat, 
                                                                                          ImageType.ImageType2D, 
                                                                                          ImageTiling.Optimal, 
                                                                                          ImageUsageFlags.DepthStencilAttachment, 
                                                                                          ImageCreateFlags.None, 
                                                                                          &imageFormatProperties);

                    if (result != Result.Success || imageFormatProperties.SampleCounts >= multiSampleCount)
                    {
                        return depthFormat;
                    }
                }
                else
                {
                    return depthFormat;
                }
            }

        }

        return Format.Undefined;
    }

    public bool IsFormatFilterable(Format format, ImageTiling tiling)
    {
        var formatProperties = deviceDetails.GetFormatProperties(format);

        if (tiling == ImageTiling.Optimal)
        {
            return formatProperties.OptimalTilingFeatures.HasFlag(FormatFeatureFlags.SampledImageFilterLinear);
        }
        else if (tiling == ImageTiling.Linear)
        {
            return formatProperties.LinearTilingFeatures.HasFlag(FormatFeatureFlags.SampledImageFilterLinear);
        }

        // We should never arrive here as ImageTiling has only 2 options: Optimal and Linear
        return false;
    }
    #region CreateSwapChain

    internal int AdjustSwapChainImagesCount(int swapChainImagesCount, SurfaceDetails? surfaceDetails)
    {
        if (surfaceDetails != null)
        {
            var surfaceCapabilities = surfaceDetails.SurfaceCapabilities;

            if (surfaceDetails.ActuallyCreatedSwapChainImagesCount > swapChainImagesCount)
            {
                // Use the same swap chain images count as was actually created by the last CreateSwapChain method call.
                swapChainImagesCount = surfaceDetails.ActuallyCreatedSwapChainImagesCount;
            }
            else
            {
                if (swapChainImagesCount < surfaceCapabilities.MinImageCount)
                    swapChainImagesCount = (int)surfaceCapabilities.MinImageCount;

                // maxImageCount == 0 means that we only have the minImageCount limit
                if (surfaceCapabilities.MaxImageCount > 0 && swapChainImagesCount > surfaceCapabilities.MaxImageCount)
                    swapChainImagesCount = (int)surfaceCapabilities.MaxImageCount;
            }
        }
        else
        {
            if (swapChainImagesCount < 3 && OperatingSystem.IsAndroid())  // triple buffering is used on Android
                swapChainImagesCount = 3;
            if (swapChainImagesCount < 1)
                swapChainImagesCount = 1;
        }

        return swapChainImagesCount;
    }

    public static SurfaceTransformFlagsKHR GetPreTransform(SurfaceDetails? surfaceDetails)
    {
        SurfaceTransformFlagsKHR preTransform;

        if (surfaceDetails != null)
        {
            var surfaceCapabilities = surfaceDetails.SurfaceCapabilities;

#pragma warning disable CA1416 // Validate platform compatibility
            if (OperatingSystem.IsAndroid())
            {
                preTransform = surfaceCapabilities.CurrentTransform;
            }
            else
            {
                preTransform = (surfaceCapabilities.SupportedTransforms & SurfaceTransformFlagsKHR.Inherit) != 0 ? SurfaceTransformFlagsKHR.Inherit : SurfaceTransformFlagsKHR.Identity;
            }
#pragma warning restore CA1416 // Validate platform compatibility
        }
        else
        {
            preTransform = SurfaceTransformFlagsKHR.Identity;
        }

        return preTransform;
    }


    public unsafe SwapchainKHR CreateSwapChain(uint imagesCount, IntSize swapChainSize, SurfaceFormatKHR surfaceFormat, PresentModeKHR presentMode, SurfaceDetails? surfaceDetails, SurfaceTransformFlagsKHR preTransform, SwapchainKHR oldSwapChain, string? name = null)
    {
        SurfaceKHR surface;
        CompositeAlphaFlagsKHR compositeAlphaFlags;

        bool enableBlitSrc;
        if (surfaceDetails != null)
        {
            var surfaceCapabilities = surfaceDetails.SurfaceCapabilities;

            // Find a supported composite alpha mode - not all devices support alpha opaque
            compositeAlphaFlags = surfaceCapabilities.SupportedCompositeAlpha.HasFlag(CompositeAlphaFlagsKHR.Inherit)
                                      ? CompositeAlphaFlagsKHR.Inherit
                                      : CompositeAlphaFlagsKHR.Opaque;

            enableBlitSrc = (surfaceCapabilities.SupportedUsageFlags & ImageUsageFlags.TransferSrc) != 0;
            surface = surfaceDetails.Surface;
        }
        else
        {
            compositeAlphaFlags = CompositeAlphaFlagsKHR.Opaque;
            enableBlitSrc = true;
            surface = DefaultSurface;
        }

        if (surface.IsNull())
            throw new SharpEngineException("CreateSwapChain failed because Surface is invalid (zero); if using WPF, verify that the Microsoft.VCRTFORWIN_X*.DLL can be found");


        var swapChainCreateInfo =
            new SwapchainCreateInfoKHR
            {
                SType = StructureType.SwapchainCreateInfoKhr,
                Surface = surface,
                MinImageCount = imagesCount,
                ImageFormat = surfaceFormat.Format,
                ImageColorSpace = surfaceFormat.ColorSpace,
                ImageExtent = new Extent2D((uint)swapChainSize.Width, (uint)swapChainSize.Height),
                ImageUsage = ImageUsageFlags.Sampled | ImageUsageFlags.ColorAttachment,
                PreTransform = preTransform,
                ImageArrayLayers = 1,
                PresentMode = presentMode,
                OldSwapchain = oldSwapChain,

                // Setting clipped to VK_TRUE allows the implementation to discard rendering outside of the surface area
                // VK_TRUE means that we may not be allowed to read rendered pixels
                Clipped = true,
                CompositeAlpha = compositeAlphaFlags,
            };


        // Enable transfer source on swap chain images if supported
        if (enableBlitSrc)
            swapChainCreateInfo.ImageUsage |= ImageUsageFlags.TransferSrc;


        swapChainCreateInfo.ImageSharingMode = SharingMode.Exclusive;
        swapChainCreateInfo.QueueFamilyIndexCount = 0;

        SwapchainKHR newSwapChain;
        Result result;

        result = VulkanInstance.Vk.CreateSwapchain(Device, &swapChainCreateInfo, null, &newSwapChain);


        var createDescription = $"vkCreateSwapchainKHR (size: {swapChainSize.Width}x{swapChainSize.Height}, format: {surfaceFormat.Format}, presentMode: {presentMode}, imagesCount: {imagesCount})";

        Log.LogInfoAndCheckResult(result, logCategory, createDescription);

        if (name != null)
            newSwapChain.SetName(this, name);

        return newSwapChain;
    }

    /// <summary>
    /// CreateSwapChainImages
    /// </summary>
    /// <param name="swapChain">swapChain to use</param>
    /// <param name="name">Optional name</param>
    /// <returns>VkImage[]</returns>
    public Image[] CreateSwapChainImages(SwapchainKHR swapChain, string? name = null)
    {
        return GetSwapChainImages(swapChain, null, name);
    }

    public void CreateSwapChainImages(SwapchainKHR swapChain, Image[] imagesToFill, string? name = null)
    {
        if (imagesToFill == null)
            throw new ArgumentNullException(nameof(imagesToFill));

        GetSwapChainImages(swapChain, imagesToFill, name);
    }
    #endregion


    /// <summary>
    /// Creates an array of VkImageView for the specified images.
    /// </summary>
    /// <param name="images">array of VkImage</param>
    /// <param name="format">ImageFormat</param>
    /// <param name="aspectMask">ImageAspectFlags</param>
    /// <param name="name">Optional name</param>
    /// <returns>Image views array that has the same length as the images array</returns>
    public ImageView[] CreateImageViews(Image[] images, Format format, ImageAspectFlags aspectMask = ImageAspectFlags.Color, string? name = null)
    {
        var imageViews = new ImageView[images.Length];

        CreateImageViews(images, format, imageViews, aspectMask, name);

        return imageViews;
    }
}
