using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Vulkan;

public partial class VulkanDevice : ComponentBase, IDisposable
{
    private static readonly string logCategory = typeof(VulkanDevice).FullName!;

    /// <summary>
    /// An array of depth formats that are supported by the SharpEngine and could be chosen by the device.
    /// <para>
    /// If the device does not support any of the PossibleDepthStencilFormats, the stencil part is not used.
    /// </para>
    /// </summary>
    public static readonly Format[] PossibleDepthStencilFormats = [
        Format.D32SfloatS8Uint, // most preferred
        Format.D24UnormS8Uint,
        Format.D16UnormS8Uint // less preferred
    ];

    /// <summary>
    /// An array of depth formats that are supported by the SharpEngine and could be chosen by the device if the preferred format is not supported
    /// by the actual device.
    /// <para>
    /// If the device does not support any of the PossibleDepthStencilFormats, the stencil part is not used.
    /// </para>
    /// </summary>
    public static readonly Format[] PossibleDepthFormats = [
        Format.D32Sfloat,     // most preferred
        Format.D16Unorm       // less preferred
    ];

    /// <summary>
    /// An array of graphics pipeline dynamic states that will be supported by all pipelines.
    /// <para>
    /// Default dynamic states are [Viewport, Scissor]
    /// </para>
    /// </summary>
    /// <example>
    /// <code lang="C#">
    /// <![CDATA[
    /// VulkanDevice.GlobalDynamicStates = new DynamicState[]
    /// {
    ///     DynamicState.Viewport,
    ///     DynamicState.Scissor,
    ///     DynamicState.LineWidth
    /// };
    /// ]]>
    /// </code>
    /// </example>
    public static DynamicState[] GlobalDynamicStates = [DynamicState.Viewport, DynamicState.Scissor];

    private static object _disposeLock = new object();

    private static readonly string[] optionalDeviceExtensionNames = [
        SupportedDeviceExtensionNames.ExtMemoryBudget,
        SupportedDeviceExtensionNames.ExtDeviceFault
    ];


    public unsafe PipelineLayout CreatePipelineLayout(DescriptorSetLayout[] descriptorSetLayout, PushConstantRange[] pushConstantRanges, string? name = null)
    {
        var setLayoutsCount = descriptorSetLayout.Length;

        // A pointer must be provided regardless if there are 0 elements (length).
        var ppSetLayouts = stackalloc DescriptorSetLayout[setLayoutsCount];

        for (int i = 0; i < setLayoutsCount; i++)
            ppSetLayouts[i] = descriptorSetLayout[i];

        PipelineLayout pipelineLayout;

        var pipelineLayoutCreateInfo = new PipelineLayoutCreateInfo()
        {
            SType = StructureType.PipelineLayoutCreateInfo,
            SetLayoutCount = (uint)setLayoutsCount,
            PSetLayouts = ppSetLayouts,
            Flags = PipelineLayoutCreateFlags.None
        };

        if (pushConstantRanges is { Length: not 0 })
        {
            fixed (PushConstantRange* pPushConstantRanges = &pushConstantRanges[0])
            {
                pipelineLayoutCreateInfo.PushConstantRangeCount = (uint)pushConstantRanges.Length;
                pipelineLayoutCreateInfo.PPushConstantRanges = pPushConstantRanges;

                Log.LogAndCheckResult(Vk.CreatePipelineLayout(device, &pipelineLayoutCreateInfo, null, &pipelineLayout),
                    logCategory, "Error creating PipelineLayout");
            }
        }
        else
        {
            Log.LogAndCheckResult(Vk.CreatePipelineLayout(device, &pipelineLayoutCreateInfo, null, &pipelineLayout),
                logCategory, "Error creating PipelineLayout");
        }

        if (name != null)
            pipelineLayout.SetName(this, name);

        return pipelineLayout;
    }

    public unsafe Sampler CreateSampler(int textureMipsCount,
        SamplerAddressMode addressMode = SamplerAddressMode.MirroredRepeat,
        Filter filter = Filter.Linear,
        SamplerMipmapMode mipmapMode = SamplerMipmapMode.Linear,
        float maxAnisotropy = float.MaxValue,
        BorderColor borderColor = BorderColor.FloatOpaqueWhite)
    {
        var samplerCreateInfo = new SamplerCreateInfo()
        {
            SType = StructureType.SamplerCreateInfo,

            // filters used for oversampling and undersampling
            MagFilter = filter,
            MinFilter = filter,

            MipmapMode = mipmapMode,

            // tiling options (for xy and z axes)
            AddressModeU = addressMode,
            AddressModeV = addressMode,
            AddressModeW = addressMode,
            MipLodBias = 0.0f,

            // we will not compare pixels to comparison value (that is only for percentage-closer filtering for shadowmapping).
            CompareEnable = false,
            CompareOp = CompareOp.Never,

            // min and max for LOD levels
            MinLod = 0.0f,
            MaxLod = 1000f,

            BorderColor = borderColor,

            Flags = SamplerCreateFlags.None,

            // if UnnormalizedCoordinates is set to false (Texcoords from 0 to 1) | if this is true (Texcoord from 0 to width/height)
            UnnormalizedCoordinates = false
        };

        if (maxAnisotropy > 1 && PhysicalDeviceDetails.PossibleFeatures.SamplerAnisotropy)
        {
            samplerCreateInfo.MaxAnisotropy = Math.Min(maxAnisotropy, PhysicalDeviceDetails.DeviceProperties.Limits.MaxSamplerAnisotropy);
            samplerCreateInfo.AnisotropyEnable = true;
        }
        else
        {
            samplerCreateInfo.MaxAnisotropy = 0.0f;
            samplerCreateInfo.AnisotropyEnable = false;
        }

        Sampler sampler;

        Log.LogAndCheckResult(Vk.CreateSampler(device, &samplerCreateInfo, null, &sampler), logCategory,
            "Error creating Sampler");

        return sampler;
    }


    /// <summary>
    /// Wait until the Vulkan device is idle.
    /// <para>
    /// This method uses vkDeviceWaitIdle Vulkan function to wait until all submitted commands have finished execution.
    /// </para>
    /// </summary>
    public void WaitUntilIdle()
    {
        if (gpuResourceSet.HasPendingUploads)
            gpuResourceSet.WaitForUploads(false);

        var result = Vk.DeviceWaitIdle(device);
        if (result == Result.ErrorDeviceLost)
            ReportDeviceFault("Received Error: VK_ERROR_DEVICE_LOST from vkDeviceWaitIdle");

        if (result != Result.Success)
            Log.Warn?.Write(logCategory, Id, "Received result code from vkDeviceWaitIdle: " + result.ToString());

        for (int i = 0; i < contexts.Count; i++)
            contexts[i].AllFencesSignaled = true;
    }

    #region CacheObject, RemoveCachedObject, GetCachedObject
    /// <summary>
    /// Caches the objectToCache for repeated use with the specified key.
    /// If another object is already cached under this key, it is replaced by the new object.
    /// If the cached object is disposeable then it will automatically dispose it if the device is being dispose.
    /// </summary>
    /// <param name="key">Key to identify cached object.</param>
    /// <param name="objectToCache">Object to cache</param>
    /// <exception cref="ArgumentNullException"></exception>
    public void CacheObject(string key, object objectToCache)
    {
        if (key == null)
            throw new ArgumentNullException(nameof(key));

        if (objectToCache == null)
        {
            RemoveCachedObject(key);
            return;
        }

        if (objectToCache is SceneComponent || objectToCache is InitializedSceneComponent)
            throw new InvalidOperationException("Cannot cache a SceneComponent because it is Disposable. Implement a custom IDisposable class if caching is needed for a SceneComponent. SceneComponent type is: " + objectToCache.GetType().Name + ".");

        var objectToCacheAsGpuImage = objectToCache as GpuImage;
        if (objectToCacheAsGpuImage != null)
        {
            if (objectToCacheAsGpuImage.GpuDevice is not null && !ReferenceEquals(objectToCacheAsGpuImage.GpuDevice, this))
                throw new InvalidOperationException("Object to cache belongs to a different device. Cache key: " + key + ".");
               
            objectToCacheAsGpuImage.SetGpuDeviceCached();
        }

        lock (cachedObjects)
        {
            cachedObjects[key] = objectToCache;
        }
    }

    /// <summary>
    /// Removes the object associated with the given key (which was previously cached by calling <see cref="CacheObject"/> method).
    /// </summary>
    /// <param name="key">Key to identify cached object.</param>
    /// <returns>True if the objectToCache was cached; false otherwise.</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public bool RemoveCachedObject(string key)
    {
        if (key == null)
            throw new ArgumentNullException(nameof(key));

        bool removed;
        
        lock (cachedObjects)
        {
            removed = cachedObjects.Remove(key, out var cachedObject);

            if (cachedObject is GpuImage cachedGpuImage)
                cachedGpuImage.ClearGpuDeviceCached();
        }
        
        return removed;
    }

    /// <summary>
    /// Gets an object that was previously cached by calling <see cref="CacheObject"/> method.
    /// The method checks only the type of the objectToCache - not whether the objectToCache is still alive (was previously disposed).
    /// </summary>
    /// <param name="key">Key to identify cached object.</param>
    /// <typeparam name="T">Type of the object to cache</typeparam>
    /// <returns>Cached object or null if the object is missing or not of type T.</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public T? GetCachedObject<T>(string key)
    {
        if (key == null)
            throw new ArgumentNullException(nameof(key));

        object? cachedObject;
        lock (cachedObjects)
        {
            if (!cachedObjects.TryGetValue(key, out cachedObject))
                cachedObject = null;
        }

        if (cachedObject is T)
            return (T)cachedObject;

        return default;
    }


    internal void ReleaseCachedObjects(bool callDispose)
    {
        try
        {
            lock (cachedObjects)
            {
                foreach (var cachedObject in cachedObjects.Values)
                {
                    if (cachedObject is GpuImage { IsDisposed: false } cachedGpuImage)
                        cachedGpuImage.ReleaseAllCaches();

                    if (callDispose)
                    {
                        if (cachedObject is IDisposable cachedDisposable)
                        {
                            if (cachedDisposable is not IComponentBase cachedComponentBase || !cachedComponentBase.IsDisposed)
                                cachedDisposable.Dispose();
                        }
                    }
                }

                cachedObjects.Clear();
            }
        }
        catch { } // continue when exception happens
    }
    #endregion


    #region Dump memory usage and resources
    public void DumpMemoryReport(bool dumpAllActiveAllocations = true)
    {
        DebugLogger.WriteDebugLine(GetMemoryReportString(dumpAllActiveAllocations));
    }


    public void DumpResources(bool showFullTypeName = true, bool groupByTypeName = false, bool groupByIsDisposed = false)
    {
        DebugLogger.WriteDebugLine(GetResourcesReportString(showFullTypeName, groupByTypeName, groupByIsDisposed));
    }

    public void DumpResourcesForDelayedDisposal()
    {
        DebugLogger.WriteDebugLine(GetResourcesForDelayedDisposalString());
    }

    public string GetMemoryReportString(bool dumpAllActiveAllocations = true)
    {
        var sb = new StringBuilder();

        sb.AppendLine(MemoryAllocator.GetReportString(dumpAllActiveAllocations, true, true));
        sb.AppendLine();

        sb.Append(memoryTracker.Describe(dumpAllActiveAllocations));
        sb.AppendLine();

        if (frameDescriptorSets != null)
            sb.Append(frameDescriptorSets.GetReportString());

        if (secondaryDescriptorCache != null)
            sb.Append(secondaryDescriptorCache.GetReportString());

        if (fragmentSamplerCache != null)
            sb.Append(fragmentSamplerCache.GetReportString());

        return sb.ToString();
    }

    /// <summary>
    /// Gets the list of cached objects (resources).
    /// <para>
    /// Cached objects are objects that were cached by calling the VulkanDevice. <see cref="CacheObject"/> method.
    /// </para>
    /// <para>
    /// Each cached object is listed with its key and the string returned by its ToString method.
    /// </para>
    /// </summary>
    /// <returns>String with info about cached objects</returns>
    public string GetCachedObjectsReportString()
    {
        lock (this)
        {
            if (cachedObjects.Count == 0)
                return "";
            
            var sb = new StringBuilder();
            sb.AppendLine("Cached objects (resources):");

            foreach (var kp in cachedObjects)
            {
                sb.Append(kp.Key).Append(" : ");

                if (kp.Value == null)
                    sb.AppendLine("Null object");
                else
                    sb.AppendLine(kp.Value.ToString());
            }

            return sb.ToString();
        }
    }

    public string GetResourcesReportString(bool showFullTypeName = true, bool groupByTypeName = false, bool groupByIsDisposed = false)
    {
        if (!ResourceTracker.IsTrackingResources)
            return "Tracking creation of all disposable resources is disabled. Enable ResourceTracker.IsTrackingResources property to start tracking.";

        return ResourceTracker.GetTrackedResourcesReport(showFullTypeName, groupByTypeName, groupByIsDisposed);
    }

    public string GetResourcesForDelayedDisposalString()
    {
        var sb = new StringBuilder();

        for (var index = 0; index < contexts.Count; index++)
        {
            var frameFenceTracker = contexts[index];

            if (((VulkanResourceTracker)frameFenceTracker).ResourceCount > 0)
            {
                sb.AppendLine($"Resources: {frameFenceTracker.GetContextName()}:");
                frameFenceTracker.AppendReport(sb, "\t");
            }

            if (index < contexts.Count - 1 && sb.Length > 0)
                sb.AppendLine();
        }

        return sb.ToString();
    }
    #endregion

    internal void AddScene(Scene scene)
    {
        lock (this)
        {
            scenes.Add(scene);
        }
    }

    internal void RemoveScene(Scene scene)
    {
        lock (this)
        {
            for (var i = scenes.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(scenes[i], scene))
                    scenes.RemoveAt(i);
            }
        }
    }

    #region PostponeDeviceDisposal & AllowDeviceDisposal
    internal void PostponeDeviceDisposal()
    {
        Interlocked.Increment(ref pendingOperations);
    }

    internal void AllowDeviceDisposal()
    {
        var newCount = Interlocked.Decrement(ref pendingOperations);
         
        if (newCount == 0 && completedOperations > 0)
            Dispose();
    }
    #endregion


    public void Dispose()
    {
        if (pendingOperations > 0)
        {
            Interlocked.Increment(ref completedOperations);
            return;
        }
            
        CheckAndDispose(true);
    }


    protected override unsafe void Dispose(bool disposing)
    {
        try
        {
            try
            {
                if (scenes != null)
                {
                    for (var i = scenes.Count - 1; i >= 0; i--)
                    {
                        var scene = scenes[i];
                        if (!scene.IsDisposed)
                            scene.DisposeChecked(disposing);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error?.Write(logCategory, Id, "Error disposing scenes list in SharpEngine Device: " + ex.Message, ex);
            }

            try
            {
                VulkanInstance?.UnregisterDevice(this);

                ReleaseCachedObjects(true);

                if (disposing)
                {
                    collectingGarbage = true;
                    GC.Collect();

                    try
                    {
                        GC.WaitForFullGCComplete();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                    }
                    catch (NotImplementedException)
                    {
                        // CATALYST does not have WaitForFullGCComplete and WaitForPendingFinalizers - if exception occurs continue without it
                    }

                    collectingGarbage = false;
                }

                frameDescriptorSets?.Dispose();
                secondaryDescriptorCache?.Dispose();
                fragmentSamplerCache?.Dispose();

                if (disposing && descriptorSetsCaches != null)
                {
                    foreach (var descriptorSetsCache in descriptorSetsCaches)
                        descriptorSetsCache.Dispose();

                    descriptorSetsCaches = null;
                }

                ProcessSubmittedFrames();

                deviceDetails.Dispose();

                if (!VertexBufferDescriptionsManager.IsDisposed)
                    vertexBufferDisposeToken.Dispose();

                if (device.Handle != IntPtr.Zero)
                {
                    CommandBuffer localCommandBuffer;

                    localCommandBuffer = graphicsCommandBuffer;
                    if (localCommandBuffer.IsNotNull())
                    {
                        Vk.FreeCommandBuffers(device, GraphicsCommandPool, 1, &localCommandBuffer);
                        graphicsCommandBuffer = CommandBuffer.Null;
                    }

                    localCommandBuffer = transferCommandBuffer;
                    if (localCommandBuffer.IsNotNull())
                    {
                        Vk.FreeCommandBuffers(device, TransferCommandPool, 1, &localCommandBuffer);
                        transferCommandBuffer = CommandBuffer.Null;
                    }

                    localCommandBuffer = graphicsCommandBuffer2;
                    if (localCommandBuffer.IsNotNull())
                    {
                        Vk.FreeCommandBuffers(device, GraphicsCommandPool, 1, &localCommandBuffer);
                        graphicsCommandBuffer2 = CommandBuffer.Null;
                    }

                    if (StagingGpuBuffer != null)
                    {
                        StagingGpuBuffer.Dispose();
                        StagingGpuBuffer = null;
                    }

                    bool isTransferAndGraphicsCommandPoolTheSame = TransferCommandPool.Handle == GraphicsCommandPool.Handle;


                    if (GraphicsCommandPool.Handle != 0)
                    {
                        Vk.DestroyCommandPool(device, GraphicsCommandPool, null);
                        GraphicsCommandPool = CommandPool.Null;
                    }

                    if (TransferCommandPool.Handle != 0)
                    {
                        if (!isTransferAndGraphicsCommandPoolTheSame)
                            Vk.DestroyCommandPool(device, TransferCommandPool, null);

                        TransferCommandPool = CommandPool.Null;
                    }

                    if (pipelineCache.Handle != 0)
                    {
                        Vk.DestroyPipelineCache(device, pipelineCache, null);
                        pipelineCache = PipelineCache.Null;
                    }
                }

                if (scratchBuffer != null)
                {
                    scratchBuffer.Dispose();
                    scratchBuffer = null;
                }

                secondDisposeToken.Dispose();
                firstDisposeToken.Dispose();
                samplerCacheDisposeToken.Dispose();
                fourthDisposeToken.Dispose();
                memoryTracker.Dispose();

                if (disposing)
                {
                    disposalBag.Clear();
                    objectPool.TrimToSize(0);
                }

                GraphicsQueue = Queue.Null;
                TransferQueue = Queue.Null;
                BackgroundGraphicsQueue = Queue.Null;
                BackgroundTransferQueue = Queue.Null;
            }
            catch (Exception ex)
            {
                Log.Error?.Write(logCategory, Id, "Error disposing SharpEngine Device: " + ex.Message, ex);
            }

            if (device.Handle != IntPtr.Zero)
                Vk.DestroyDevice(device, null);

            if (AutomaticallyDisposeSurface)
            {
                if (surfaceProvider != null)
                {
                    surfaceProvider.Dispose();
                    surfaceProvider = null;
                }

                if (surface.IsNotNull() && VulkanInstance is not null)
                {
                    VulkanInstance.KhrSurfaceExt.DestroySurface(VulkanInstance.Instance, surface, null);
                    surface = SurfaceKHR.Null;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error?.Write(logCategory, Id, "Error disposing VulkanDevice: " + ex.Message, ex);
        }
        finally
        {
            device = Device.Null;
        }
    }
}
