/*
 * Creates and manages a Scene's per-frame GPU resources. Initialize binds the scene to a
 * VulkanDevice on the main thread and fixes the swap chain image and in-flight frame counts. It
 * then builds descriptor layouts, the descriptor pool and set factory, and the world matrix pool,
 * and only then initializes effects, nodes, shadows and scene views. EnsureFrameResources sizes
 * the per-frame arrays (image indices, fence lists, secondary command buffers and their dirty
 * flags) to InFlightFramesCount. BeginRecordingSceneCommandBuffer and
 * EndRecordingSceneCommandBuffer form a pair on the buffer of CurrentInFlightFrameIndex.
 * SetInFlightFramesCount rebuilds everything sized by that count when it grows.
 */
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Numerics;

namespace Telrabex.SharpEngine;

public partial class Scene : Core.ComponentBase, Common.ICacheProvider, IDisposable
{
    /// <summary>
    /// Binds the scene to vulkanDevice exactly once; a second call throws because GpuDevice is
    /// already set. The steps run in a fixed order: device fields and registration, frame counts,
    /// descriptor resources, matrix pool, then effects, nodes, shadows and scene views, and last
    /// OnSceneInitialized. The later steps size or bind their resources by InFlightFramesCount and
    /// the descriptor objects created earlier.
    /// </summary>
    internal void Initialize(VulkanDevice vulkanDevice)
    {
        ArgumentNullException.ThrowIfNull(vulkanDevice);

        if (GpuDevice != null)
            throw new InvalidOperationException("The scene is already initialized");

        vulkanDevice.CheckIsOnMainThread(exceptionText: null);


        // Execute the following code on main thread
        
        GpuDevice = vulkanDevice;
        device = vulkanDevice.Device;

        vulkanDevice.AddScene(this);

        // Starts from the device's adjusted preferred swap chain count and raises it to the
        // largest count any attached scene view uses; e.g. adjusted 3 with one view using 4 gives
        // MaxSwapChainImagesCount 4.
        int imagesCount = vulkanDevice.AdjustSwapChainImagesCount(vulkanDevice.CreateOptions.PreferredSwapChainImagesCount, vulkanDevice.DefaultSurfaceDetails);

        lock (sceneViews)
        {
            foreach (var sceneView in sceneViews)
                if (sceneView.SwapChainImagesCount > imagesCount)
                    imagesCount = sceneView.SwapChainImagesCount;
        }

        MaxSwapChainImagesCount = imagesCount;

        // Without scene frame command buffers there is one in-flight frame per swap chain image.
        // Otherwise the count is left for EnsureFrameResources to compute.
        if (!IsSceneFrameCommandBufferSupported)
            InFlightFramesCount = imagesCount;


        // Must come before CreateMatrixBlockPool: the pool's descriptor set callbacks go through
        // descriptorSetFactory, which is created here and yields nothing while null. Both objects
        // size themselves by InFlightFramesCount.
        CreateDescriptorResources(vulkanDevice);

        CreateMatrixBlockPool(vulkanDevice);
        

        EffectsManager.InitializeDeviceResources();

        RootNode.InitializeResources(this, false);

        // Shadow device resources are created only once; a provider that is already initialized is
        // left as it is.
        if (ShadowRenderingProvider != null && !ShadowRenderingProvider.IsInitialized)
            ShadowRenderingProvider.InitializeDeviceResources();


        // Check that the physical graphics device can support the selected rasterization mode and change it to allowed mode if needed.
        
        bool isGeometryShaderAvailable = (bool)vulkanDevice.PhysicalDeviceDetails.PossibleFeatures.GeometryShader;
        bool isWideLineAvailable = (bool)vulkanDevice.PhysicalDeviceDetails.PossibleFeatures.WideLines;
        // When GeometryShader mode is unavailable, the fallback prefers VulkanRectangular if wide
        // lines exist, else VulkanSinglePixelWideLines. Every other mode is checked only against
        // WideLines: when that is missing, the mode moves to GeometryShader if available,
        // otherwise to VulkanSinglePixelWideLines. Each change is logged as a warning.
        if (LineRasterizationMode == LineRasterizationModes.GeometryShader)
        {
            if (!isGeometryShaderAvailable)
            {
                if (isWideLineAvailable)
                    LineRasterizationMode = LineRasterizationModes.VulkanRectangular;
                else
                    LineRasterizationMode = LineRasterizationModes.VulkanSinglePixelWideLines;

                Utilities.Log.Warn?.Write(FullTypeName, Id, $"The current GPU device does not support GeometryShader feature that is needed for LineRasterizationMode.GeometryShader. The LineRasterizationMode is set to {LineRasterizationMode} instead.");
            }
        }
        else if (!isWideLineAvailable)
        {
            if (isGeometryShaderAvailable)
            {
                Utilities.Log.Warn?.Write(FullTypeName, Id, $"The current GPU device does not support WideLines feature that is needed for LineRasterizationMode.{LineRasterizationMode}. The LineRasterizationMode is set to GeometryShader instead.");
                LineRasterizationMode = LineRasterizationModes.GeometryShader;
            }
            else
            {
                Utilities.Log.Warn?.Write(FullTypeName, Id, $"The current GPU device does not support WideLines feature that is needed for LineRasterizationMode.{LineRasterizationMode}. GeometryShader feature is also not supported, so the LineRasterizationMode is set to VulkanSinglePixelWideLines instead.");
                LineRasterizationMode = LineRasterizationModes.VulkanSinglePixelWideLines;
            }
        }


        // Runs after the line mode is settled and the scene's descriptor resources exist, so every
        // view is initialized against the final settings.
        lock (sceneViews)
        {
            // Initialize device resources for each SceneView
            foreach (var sceneView in sceneViews)
            {
                sceneView.InitializeDeviceResources();
            }
        }

        OnSceneInitialized();
    }

    /// <summary>
    /// Resizes every per-frame array to the current in-flight count, and does nothing when scene
    /// frame command buffers are unsupported. Arrays whose length already matches are kept. A
    /// replaced fences array starts with all lists null, so fences recorded before the resize are
    /// no longer waited on.
    /// </summary>
    internal void EnsureFrameResources(VulkanDevice vulkanDevice)
    {
        if (!IsSceneFrameCommandBufferSupported)
            return;

        InFlightFramesCount = GetInFlightFramesCountForImages(gpuDevice: vulkanDevice, maxSwapChainImagesCount: MaxSwapChainImagesCount);


        if (imageIndices == null || imageIndices.Length != InFlightFramesCount)
            imageIndices = new int[InFlightFramesCount];

        if (fences == null || fences.Length != InFlightFramesCount)
            fences = new List<Fence>[InFlightFramesCount];


        // Secondary command buffers of the wrong count are freed back to the graphics pool before
        // their array is replaced.
        if (commandBuffers != null && commandBuffers.Length != InFlightFramesCount)
        {
            FreeGraphicsCommandBuffers();
            commandBuffers = null;
        }

        if (commandBuffers == null)
        {
            commandBuffers = new CommandBuffer[InFlightFramesCount];
            // isPrimary false creates secondary buffers, which Vulkan runs from a primary buffer;
            // this matches the RenderPassContinue usage in BeginRecordingSceneCommandBuffer.
            GpuDevice.CreateCommandBuffers(GpuDevice.GraphicsCommandPool, commandBuffers, isPrimary: false, "SharpEngine Scene frame command buffer");
            commandBufferDirtyFlags = new bool[InFlightFramesCount];
        }

        // Every frame's buffer must be re-recorded after this call, including buffers that were
        // kept because their count already matched.
        MarkCommandBuffersDirty();

        // Resize scene views
        lock (sceneViews)
        {
            foreach (var sceneView in sceneViews)
            {
                // Only views holding fewer in-flight frames than the scene are resized, and no
                // frame is rendered right after the resize.
                if (sceneView.InFlightFrameCount < InFlightFramesCount)
                    sceneView.Resize(renderNextFrameAfterResize: false);
            }
        }
    }

    /// <summary>
    /// Computes the in-flight count the scene would get on gpuDevice from the device's adjusted
    /// preferred swap chain count alone, ignoring any scene views.
    /// </summary>
    internal int GetDefaultInFlightFramesCount(VulkanDevice gpuDevice)
    {
        int maxSwapChainImagesCount = gpuDevice.AdjustSwapChainImagesCount(gpuDevice.CreateOptions.PreferredSwapChainImagesCount, gpuDevice.DefaultSurfaceDetails);
        return GetInFlightFramesCountForImages(gpuDevice, maxSwapChainImagesCount);
    }

    /// <summary>
    /// With more than two swap chain images, the result is 3 when PreferredInFlightFramesCount is
    /// at least 3 and 2 otherwise. With two or fewer images there is one frame per image. E.g. 4
    /// images and preference 2 give 2, 4 images and preference 5 give 3, and 1 image gives 1.
    /// </summary>
    internal int GetInFlightFramesCountForImages(VulkanDevice gpuDevice, int maxSwapChainImagesCount)
    {
        if (maxSwapChainImagesCount > 2)
        {
            if (gpuDevice.CreateOptions.PreferredInFlightFramesCount >= 3)
                return 3;
            else
                return 2;
        }
        
        return maxSwapChainImagesCount;
    }

    /// Gets currently used command buffer. This can be used only when IsSceneFrameCommandBufferSupported is true.
    ///   CommandBuffer of VkCommandBuffer that can be null of the current frame's command buffer is not created.
    public CommandBuffer GetCurrentFrameCommandBuffer()
    {
        // Before EnsureFrameResources has created the buffers, this returns CommandBuffer.Null
        // instead of throwing.
        if (commandBuffers == null)
            return CommandBuffer.Null;

        return commandBuffers[CurrentInFlightFrameIndex];
    }

    /// Gets a value indicating whether the current command buffer is dirty.
    public bool IsCurrentCommandBufferDirty()
    {
        // With no flags array, which means no buffers have been created yet, the buffer reports
        // clean.
        if (commandBufferDirtyFlags == null)
            return false;

        return commandBufferDirtyFlags[CurrentInFlightFrameIndex];
    }


    /// Mark command buffers as dirty - this means that they need to be re-recorded
    internal void MarkCommandBuffersDirty()
    {
        // No-op until EnsureFrameResources has created the flags.
        if (commandBufferDirtyFlags == null)
            return;

        for (int i = 0; i < commandBufferDirtyFlags.Length; i++)
            commandBufferDirtyFlags[i] = true;
    }

    /// Starts recording scene frame's command buffer.
    ///
    /// This method must be called from the render method before calling any method that records commands to command buffer
    /// (for example calling BeginRenderPass or drawing commands like BindVertexBuffer, BindIndexBuffer and DrawIndexed).
    public unsafe void BeginRecordingSceneCommandBuffer(RenderingContext renderingContext)
    {
        if (!IsSceneFrameCommandBufferSupported)
            throw new InvalidOperationException("SceneFrameCommandBuffer is not supported. This Vulkan driver or CreateOptions.ExecuteSceneOnSeparateThread does not support recording command buffers on a separate thread");

        // A second Begin without a matching End throws; only EndRecordingSceneCommandBuffer clears
        // this flag.
        if (IsRecordingCurrentFrameCommandBuffer)
            throw new InvalidOperationException($"Scene deferred command buffer is already recoding");

        var vk = renderingContext.GpuDevice.Vk;

        CommandBuffer cmd = GetCurrentFrameCommandBuffer();

        // The inheritance info ties the secondary buffer to the render pass it will run in. It
        // uses the context's current render pass when set, else the main render pass, else Null,
        // and always subpass 0.
        CommandBufferInheritanceInfo info = new CommandBufferInheritanceInfo()
        {
            SType = StructureType.CommandBufferInheritanceInfo,
            RenderPass= renderingContext.CurrentRenderPass.IsNotNull() ? renderingContext.CurrentRenderPass : (renderingContext.MainRenderPass?.RenderPass ?? RenderPass.Null),
            Subpass=0,
        };

        // With several swap chain images or several views the framebuffer differs between uses. It
        // is then left unset, which Vulkan allows for secondary buffers.
        if (renderingContext.SwapChainImagesCount == 1 && !HasMultipleSceneViews)
        {
            // If single swap chain image and a single SceneView, then we can supply the current framebuffer
            info.Framebuffer = renderingContext.CurrentFrameBuffer;
        }

        // RenderPassContinue declares that the buffer runs entirely inside a render pass, which is
        // why the inheritance info above must name one.
        var beginInfo = new CommandBufferBeginInfo()
        {
            SType = StructureType.CommandBufferBeginInfo,
            Flags = CommandBufferUsageFlags.RenderPassContinue,
            PInheritanceInfo = &info
        };

        Utilities.Log.LogAndCheckResult(vk.BeginCommandBuffer(cmd, &beginInfo), FullTypeName, "Failed to begin recoding of scene command buffer");

        IsRecordingCurrentFrameCommandBuffer = true;
        renderingContext.FrameCommandBufferRecordingStarted();
    }

    /// Ends recording current scene frame's command buffer.
    /// RenderingContext
    public void EndRecordingSceneCommandBuffer(RenderingContext renderingContext)
    {
        if (!IsRecordingCurrentFrameCommandBuffer)
            throw new InvalidOperationException($"Scene deferred command buffer is not recording");

        var vk = renderingContext.GpuDevice.Vk;

        // CurrentInFlightFrameIndex cannot change while recording, because
        // AdvanceInFlightFrameIndex throws then, so this is the same buffer that Begin started.
        var currentFrameIndex = CurrentInFlightFrameIndex;
        var cmd = commandBuffers[currentFrameIndex];
        Utilities.Log.LogInfoAndCheckResult(vk.EndCommandBuffer(cmd), FullTypeName, "Failed to end recoding of scene command buffer");

        IsRecordingCurrentFrameCommandBuffer = false;

        // Only this frame's flag is cleared; the other frames stay dirty until each of them is
        // recorded in turn.
        if (commandBufferDirtyFlags != null)
            commandBufferDirtyFlags[currentFrameIndex] = false;

        // Counts completed recordings of any frame's buffer.
        SceneCommandBufferVersion++;
    }

    /// <summary>
    /// Creates the world matrix pool with one copy per in-flight frame and reserves the default
    /// slot at block 0, index 0, which every identity node shares.
    /// </summary>
    private unsafe void CreateMatrixBlockPool(VulkanDevice vulkanDevice)
    {
        (matrixBlockPool, matrixBlockPoolToken) = GpuDynamicMemoryBlockPool<Matrix4x4>.Create(this, 64, InFlightFramesCount, "Scene.WorldMatricesBuffer");

        // The pool creates and frees its descriptor sets through the scene, which forwards the
        // calls to descriptorSetFactory.
        matrixBlockPool.CreateDescriptorSetsAction = CreatePoolDescriptorSets;
        matrixBlockPool.FreeDescriptorSetsAction = FreePoolDescriptorSets;

        
        // We need to allocate the first memory block with index 0 - this is the default block
        _ = matrixBlockPool.GetNextFreeIndex();

        // Get the first block and set the first items to Identity matrix.
        // This way the default (first) world matrix is Identity.
        GpuDynamicMemoryBlock<Matrix4x4> defaultBlock = matrixBlockPool.GetMemoryBlock(dataBlockIndex: 0, dataIndex: 0);
        // Reserves a second entry in block 0 so the default slot spans two entries, like every
        // node slot: the world matrix and its inverse-transpose. Both are identity here, since
        // identity inverted and transposed is still identity.
        defaultBlock.MemoryBlock.GetNextFreeIndex();
        defaultBlock.MemoryBlock.Data[0] = Matrix4x4.Identity;
        defaultBlock.MemoryBlock.Data[1] = Matrix4x4.Identity; // Create two items - second item is used for rendering bounding boxes
    }

    /// <summary>
    /// Layouts are created only when null, so they survive SetInFlightFramesCount, which destroys
    /// the pool and factory but keeps the layouts. The pool holds InFlightFramesCount * 2 storage
    /// buffer sets and allows freeing single sets. The light sets come from it, and
    /// UpdateSceneAndLightsData allocates new ones before the old ones are freed after the frame.
    /// </summary>
    private void CreateDescriptorResources(VulkanDevice vulkanDevice)
    {
        if (SceneDescriptorSetLayout.IsNull())
            SceneDescriptorSetLayout = CreateSceneDescriptorSetLayout();

        if (AllLightsDescriptorSetLayout.IsNull())
            AllLightsDescriptorSetLayout = CreateAllLightsDescriptorSetLayout();

        if (AllWorldMatricesDescriptorSetLayout.IsNull())
            AllWorldMatricesDescriptorSetLayout = CreateWorldMatricesDescriptorSetLayout();

        // Create descriptor pool for main descriptor sets
        descriptorPool = vulkanDevice.CreateDescriptorPool(DescriptorType.StorageBuffer, InFlightFramesCount * 2, allowFreeDescriptorSet: true, name: "Scene.DescriptorPool");

        // Initial factory capacity is at least 16 and grows with the frame count: 2 frames give
        // 16, 3 frames give 24.
        int allWorldMatricesDescriptorSetInitialCount = Math.Max(16, 8 * InFlightFramesCount);
        (descriptorSetFactory, descriptorSetDisposeToken) = VulkanDescriptorSetFactory.Create(vulkanDevice, DescriptorType.StorageBuffer, AllWorldMatricesDescriptorSetLayout, allWorldMatricesDescriptorSetInitialCount, name: "Scene.AllWorldMatricesSetsPool");
    }

    /// <summary>
    /// Returns Undefined when no scene view is attached.
    /// </summary>
    internal StandardBitmapFormats GetFirstSceneViewFormat()
    {
        lock (sceneViews)
        {
            if (sceneViews.Count > 0)
                return sceneViews[0].Format; // use the format of the first SceneView as Scene's format
            else
                return StandardBitmapFormats.Undefined;
        }
    }


    /// <summary>
    /// Creates one uniform buffer and one descriptor set per in-flight frame, using
    /// SceneDescriptorSetLayout, and binds each set to its buffer. The scene keeps no reference to
    /// the returned pool, sets or buffers, so the caller must release them. The pool does not allow
    /// freeing single sets, and a null name leaves all three unnamed.
    /// </summary>
    public (DescriptorSet[] DescriptorSets, DescriptorPool DescriptorPool, GpuBuffer[] UniformBuffers) CreateCustomSceneDescriptorSets(string name)
    {
        ValidateGpuDevice();

        var descriptorPool = GpuDevice.CreateDescriptorPool(DescriptorType.UniformBuffer, InFlightFramesCount, allowFreeDescriptorSet: false, name: name != null ? $"{name} pool" : null);
        var customDescriptorSets = GpuDevice.CreateDescriptorSets(SceneDescriptorSetLayout, descriptorPool, InFlightFramesCount, name: name != null ? $"{name} sets" : null);

        var uniformBuffers = GpuDevice.CreateUniformBuffers(304, InFlightFramesCount, typeof(ObjectConstants), name: name != null ? $"{name} buffers" : null);
        GpuDevice.UpdateDescriptorSets(customDescriptorSets, uniformBuffers, DescriptorType.UniformBuffer);

        return (customDescriptorSets, descriptorPool, uniformBuffers);
    }

    /// <summary>
    /// Returns the descriptor sets of default block 0, the ones that identity nodes bind.
    /// </summary>
    internal DescriptorSet[] GetMemoryBlockDescriptorSets()
    {
        ValidateGpuDevice();

        return matrixBlockPool.GetMemoryBlock(dataBlockIndex: 0, dataIndex: 0).DescriptorSets;
    }

    /// <summary>
    /// Only grows the count: a value not above the current one, or an uninitialized scene, is
    /// ignored. It disposes the light buffers, the descriptor pool and factory (layouts are kept)
    /// and the matrix pool, then sets the new count before recreating, since creation reads it.
    /// Afterwards it notifies the effects, forces pipeline rebuilds, clears node slots and runs a
    /// full update.
    /// </summary>
    internal void SetInFlightFramesCount(int newInFlightFrameCount)
    {
        if (newInFlightFrameCount <= InFlightFramesCount || GpuDevice == null)
            return;

        DisposeLightBuffers(true, true);

        DestroyDescriptorObjects(false);

        matrixBlockPoolToken.Dispose(); // Dispose (free) the matrix block pool to allow increasing InFlightFramesCount
        
        InFlightFramesCount = newInFlightFrameCount;
        CreateDescriptorResources(GpuDevice);
        CreateMatrixBlockPool(GpuDevice);

        // Recreate the effects for the new in-flight frames count
        EffectsManager.NotifyInFlightFramesCountChanged(newInFlightFrameCount);

        // This will forces recreating pipelines after this
        NotifyChange(SceneDirtyFlags.MaterialComplexChange);

        // Reset all child nodes
        RootNode.ForEachChild(node => node.ClearModelMemoryBlock());

        // Force re-update all the objects
        Update(forceUpdateAll: true);
    }

    /// <summary>
    /// Creates the layout the world matrix sets use: a single storage buffer read in the vertex
    /// stage.
    /// </summary>
    private DescriptorSetLayout CreateWorldMatricesDescriptorSetLayout()
    {
        // All world matrices pool is stored as a storage buffer that can be accessed in the vertex shader
        var descriptorSetLayout = GpuDevice.CreateDescriptorSetLayout(DescriptorType.StorageBuffer, ShaderStageFlags.Vertex, name: "Scene.AllWorldMatricesDescriptorSetLayout");

        return descriptorSetLayout;
    }

    /// <summary>
    /// Creates the layout the light sets use: a single storage buffer read in the fragment stage.
    /// </summary>
    private DescriptorSetLayout CreateAllLightsDescriptorSetLayout()
    {
        // All lights pool is stored as a storage buffer that can be accessed in the fragment shader
        var descriptorSetLayout = GpuDevice.CreateDescriptorSetLayout(DescriptorType.StorageBuffer, ShaderStageFlags.Fragment, name: "Scene.AllLightsDescriptorSetLayout");

        return descriptorSetLayout;
    }

    private DescriptorSetLayout CreateSceneDescriptorSetLayout()
    {
        // One uniform buffer visible to the vertex, geometry and fragment stages;
        // CreateCustomSceneDescriptorSets allocates its sets with this layout.
        var descriptorSetLayout = GpuDevice.CreateDescriptorSetLayout(DescriptorType.UniformBuffer,
            ShaderStageFlags.Vertex | ShaderStageFlags.Geometry | ShaderStageFlags.Fragment,
            "Scene.SetupDescriptor");

        return descriptorSetLayout;
    }

    /// <summary>
    /// Returns a node's matrix slot to the pool, and is ignored while the scene is disposing or
    /// disposed. Nodes on the shared default slot (block 0, index 0) or not yet registered (block
    /// -1, index 0) own nothing and are left unchanged.
    /// </summary>
    internal void FreeNodeMemoryBlocks(SceneNodes.SceneNode node)
    {
        if (IsDisposed || IsDisposing)
            return;

        var matrixBlockIndex = node.MatrixBlockIndex;
        var matrixIndex = node.MatrixIndex;
        
        if (matrixIndex != 0 || matrixBlockIndex > 0)
        {
            if (matrixBlockPool != null && GpuDevice != null)
            {
                var memoryBlock = matrixBlockPool.GetMemoryBlockOrDefault(matrixBlockIndex, matrixIndex);
                if (memoryBlock != null)
                {
                    // Both entries of the slot are freed, and only after the frame is rendered,
                    // since GPU work in flight may still read them.
                    GpuDevice.FreeMemoryBlockOnMainThreadAfterFrameRendered(memoryBlock.MemoryBlock, matrixIndex);
                    GpuDevice.FreeMemoryBlockOnMainThreadAfterFrameRendered(memoryBlock.MemoryBlock, matrixIndex + 1); // free also bounding box block
                }
            }

            // Resets the node to the unregistered state (block -1), which
            // UpdateSceneNodeWorldMatrixData treats as a new node.
            node.MatrixIndex = 0;
            node.MatrixBlockIndex = -1;
            node.DescriptorSets = null;
        }
    }
}
