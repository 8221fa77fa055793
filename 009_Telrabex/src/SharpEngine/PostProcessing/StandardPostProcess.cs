/*
 * Draws a source image into the render pass that the rendering context supplies, as an abstract
 * base that derived post processes extend with their own fragment shader. Render begins that pass,
 * sets the viewport and scissor to the render area, and gets the pipeline layout (created on first
 * use) and a pipeline cached per render pass and full-screen flag. It then binds the scene
 * descriptor set as set 0 and a per-swap-chain-image input texture set as set 1, runs the
 * CustomBindAction hook, draws, and ends the pass. ChangeViewport switches between full-screen
 * drawing with three vertices and a quad mesh that covers only part of the target. Dispose hands
 * the Vulkan objects to the device, which destroys them after the frame has been rendered.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using CommandBuffer = Telrabex.Vulkan.CommandBuffer;
using DescriptorSet = Telrabex.Vulkan.DescriptorSet;
using PipelineLayout = Telrabex.Vulkan.PipelineLayout;
using SampleCountFlags = Telrabex.Vulkan.SampleCountFlags;
using StructureType = Telrabex.Vulkan.StructureType;
using RenderPass = Telrabex.Vulkan.RenderPass;


namespace Telrabex.SharpEngine.PostProcessing;

/// <summary>
/// Base class for post processes.
/// </summary>
public abstract partial class StandardPostProcess : PostProcessBase
{
    /// <summary>
    /// Dispose releases the RenderPass of each key in this list and then clears the list.
    /// </summary>
    private readonly List<AttachmentKey> _createdRenderPasses = new();
    /// <summary>
    /// A linear cache searched by GetOrCreatePipeline. The same render pass can have two entries,
    /// one for full-screen mode and one for viewport mode, because the two modes use different
    /// vertex shaders.
    /// </summary>
    private readonly List<(RenderPass RenderPass, bool IsFullScreenPostProcess, Pipeline GpuPipeline)> _createdPipelines = new();

    public const string FullScreenQuadMeshKey = "FullScreenQuadMesh";

    private CachedFramebuffer[]? _framebuffers;
    private DescriptorSetLayout _descriptorSetLayout;

    private VulkanDynamicDescriptorSetFactory? _inputTextureDescriptorSetFactory;
    private DisposeToken _inputTextureDisposeToken;

    /// <summary>
    /// Holds one descriptor set per swap chain image, allocated once from the factory and indexed
    /// by CurrentSwapChainImageIndex.
    /// </summary>
    private DescriptorSet[]? _inputTextureDescriptorSets;
    private int _inputTextureDescriptorSetIndex;


    /// <summary>
    /// For each swap chain image, the source image view last written into that image's descriptor
    /// set, so UpdateDescriptorSets runs only when the view changes.
    /// </summary>
    private ImageView[]? _lastSourceImageViews;

    /// <summary>
    /// Refreshed only when the input texture descriptor set is rewritten; derived classes can read
    /// it.
    /// </summary>
    protected IntSize sourceImageSize;


    private RenderPassBeginInfo _renderPassBeginInfo = new()
    {
        SType = StructureType.RenderPassBeginInfo,
        RenderArea = new Rect2D(new Offset2D(0, 0), new Extent2D(1, 1))
    };

    private TriangleMesh<PositionTextureVertex>? _quadMesh;
    /// <summary>
    /// Cleared only by EnsureQuadMesh after a quad has been created. If there is no SceneView or
    /// GpuDevice yet, the request stays pending and Render retries it.
    /// </summary>
    private bool _recreateQuadMesh;
    private PipelineLayout _pipelineLayout;

    protected const string ShaderResourcePrefix = "PostProcessing.spv.";

    public Vector2 ViewportOffset { get; private set; } = new Vector2(0f, 0f);

    public Vector2 ViewportSize { get; private set; } = new Vector2(1f, 1f);

    public bool IsFullScreenPostProcess { get; private set; } = false;

    /// <summary>
    /// Gets or sets a value indicating whether to clear target texture before rendering the post processe texture.
    /// If null (default value), then target texture will be cleared when IsFullScreenPostProcess is false (that is when post process will not cover whole screen).
    /// </summary>
    public bool? ClearTargetTexture { get; set; }

    /// <summary>
    /// Gets or sets the color that is used to clear the target texture.
    /// Default value is black
    /// </summary>
    public Color4 ClearColor { get; set; } = new Color4(0, 0, 0, 1);

    private static readonly string _debugInfoName = typeof(StandardPostProcess).FullName!;


    protected StandardPostProcess(string name)
        : base(name)
    {
    }

    /// <summary>
    /// Sets the rectangle that defines viewport where whole post process will be rendered.
    /// </summary>
    /// <param name="xOffset">X Offset in the target texture space</param>
    /// <param name="yOffset">Y Offset in the target texture space</param>
    /// <param name="width">Width</param>
    /// <param name="height">Height</param>
    public void ChangeViewport(float xOffset, float yOffset, float width, float height)
    {
        ViewportOffset = new Vector2(xOffset, yOffset);
        ViewportSize = new Vector2(width, height);

        // Uses exact float comparison, so only (0, 0, 1, 1) counts as full screen; a width of
        // 0.999 keeps viewport mode and its quad mesh.
        bool isFullScreenPostProcess = (xOffset == 0 && yOffset == 0 && width == 1 && height == 1);
        IsFullScreenPostProcess = isFullScreenPostProcess;

        // Existing pipelines are not rebuilt here; the pipeline cache is keyed by this flag, so
        // the next Render picks or creates the pipeline for the new mode.
        if (isFullScreenPostProcess)
        {
            // In full-screen mode the quad is dropped, and Render then draws three vertices from
            // the vertex shader. A mesh cached by the scene is only released from this field, not
            // disposed.
            if (_quadMesh != null)
            {
                if (!_quadMesh.IsSceneCached)
                    _quadMesh.Dispose();

                _quadMesh = null;
            }
        }
        else
        {
            // The quad is rebuilt now so that its vertices match the new offset and size.
            _recreateQuadMesh = true;
            EnsureQuadMesh();
        }

        // Marks the scene view as changed so that the new viewport is used when it renders again.
        SceneView?.NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
    }

    public override unsafe void Render(PostProcessRenderingContext postProcessRenderingContext)
    {
        CheckIfInitialized();

        if (_recreateQuadMesh)
            EnsureQuadMesh();

        RenderingContext? renderingContext = postProcessRenderingContext.RenderingContext;

        if (renderingContext == null)
            return;

        // Render depends on the GpuRenderPass for its render pass, for beginning and ending the
        // pass, and as the pipeline cache key; without one it logs a warning and draws nothing.
        if (postProcessRenderingContext.GpuRenderPass == null)
        {
            Log.Warn?.Write(_debugInfoName, $"Post processing ({Name}) must be rendering inside GpuRenderPass");
            return;
        }


        VulkanDevice gpuDevice     = renderingContext.GpuDevice;
        CommandBuffer vkCommandBuffer = postProcessRenderingContext.PostProcessCommandBuffer;
        var              vk            = gpuDevice.Vk;


        RenderPass renderPass = postProcessRenderingContext.GpuRenderPass.RenderPass;

        // Must call BeginRenderPass on GpuRenderPass
        postProcessRenderingContext.GpuRenderPass.BeginRenderPass(renderingContext);


        // The Vulkan viewport and scissor always cover the whole render area; in viewport mode the
        // part of the target that gets drawn comes from the quad's vertex positions.
        int targetSizeWidth = (int)postProcessRenderingContext.RenderArea.Extent.Width;
        int targetSizeHeight = (int)postProcessRenderingContext.RenderArea.Extent.Height;
        int targetOffsetX = postProcessRenderingContext.RenderArea.Offset.X;
        int targetOffsetY = postProcessRenderingContext.RenderArea.Offset.Y;

        // Viewport and ScissorRect for this post process
        var viewport = new Viewport(targetOffsetX, targetOffsetY, (float)targetSizeWidth, (float)targetSizeHeight, 0.0f, 1.0f);
        // The clip-space Y-axis check is requested only in viewport mode, where the quad mesh
        // supplies the vertex positions.
        gpuDevice.SetViewport(renderingContext, vkCommandBuffer, viewport, checkIsYAxisUpInClipSpace: !IsFullScreenPostProcess);

        var scissor = new Rect2D(new Offset2D(targetOffsetX, targetOffsetY), new Extent2D((uint)targetSizeWidth, (uint)targetSizeHeight));
        vk.CmdSetScissor(vkCommandBuffer, firstScissor: 0, scissorCount: 1, &scissor);


        PipelineLayout pipelineLayout = GetPipelineLayout(gpuDevice);
        var pipeline = GetOrCreatePipeline(gpuDevice, pipelineLayout, renderPass, targetSizeWidth, targetSizeHeight);

        // Binding is skipped when the context already has this pipeline bound;
        // PipelineChangesCount counts only the binds that actually happen.
        if (renderingContext.CurrentPipeline != pipeline)
        {
            vk.CmdBindPipeline(vkCommandBuffer, PipelineBindPoint.Graphics, pipeline);
            renderingContext.CurrentPipeline = pipeline;
            renderingContext.PipelineChangesCount++;
        }

        // GetPipelineLayout must run before this call, because the input texture descriptor set
        // factory is created from the _descriptorSetLayout that it builds.
        BindDescriptorSets(postProcessRenderingContext, pipelineLayout);

        // Runs after the descriptor sets are bound and before the draw, so a derived class can
        // push constants or bind more state using the same layout.
        CustomBindAction(renderingContext, vkCommandBuffer, pipelineLayout);


        // If IsFullScreenPostProcess is false, then we may need to recreate quad mesh also when post process size changes
        // To make sure that quad is created, we can call EnsureQuadMesh here
        if (!IsFullScreenPostProcess && _quadMesh == null)
        {
            _recreateQuadMesh = true;
            EnsureQuadMesh();
        }

        // With a quad, the draw is indexed using the quad's own IndexCount. In full-screen mode
        // _quadMesh is null, so the else branch draws one triangle of three vertices.
        if (_quadMesh != null && _quadMesh.VertexBuffer != null)
        {
            ulong offset = 0;
            var vertexBuffer = _quadMesh.VertexBuffer.Buffer;

            vk.CmdBindVertexBuffers(vkCommandBuffer, firstBinding: 0, bindingCount: 1, &vertexBuffer, &offset);

            if (_quadMesh.IndexBuffer != null)
                vk.CmdBindIndexBuffer(vkCommandBuffer, _quadMesh.IndexBuffer.Buffer, 0, _quadMesh.IndexBufferType);

            vk.CmdDrawIndexed(vkCommandBuffer, _quadMesh.IndexCount, 1, 0, 0, 0);
        }
        else
        {
            // If vertex buffer is null, then drawing is done from vertex shader using 3 vertices
            vk.CmdDraw(vkCommandBuffer, vertexCount: 3, instanceCount: 1, firstVertex: 0, firstInstance: 0);
        }

        // Call postProcessRenderingContext.GpuRenderPass.EndRenderPass instead of vk.CmdEndRenderPass and renderingContext.EndRenderPass
        if (postProcessRenderingContext.GpuRenderPass != null)
        {
            postProcessRenderingContext.GpuRenderPass.EndRenderPass(renderingContext);
        }
        else
        {
            vk.CmdEndRenderPass(vkCommandBuffer);
            renderingContext.EndRenderPass();
        }
    }

    /// <summary>
    /// Does nothing unless a rebuild was requested. It disposes the old quad unless the scene
    /// caches it, creates a new one through CreateQuad, and initializes its GPU resources if
    /// needed.
    /// </summary>
    private void EnsureQuadMesh()
    {
        if (!_recreateQuadMesh)
            return;

        if (SceneView == null || SceneView.GpuDevice == null)
            return;

        if (_quadMesh != null && !_quadMesh.IsSceneCached)
            _quadMesh.Dispose();

        _quadMesh = CreateQuad(SceneView.Scene);

        if (!_quadMesh.IsInitialized && SceneView.GpuDevice != null)
            _quadMesh.InitializeSceneResources(SceneView.Scene);

        _recreateQuadMesh = false;
    }

    /// <summary>
    /// Full-screen mode gets the scene's shared quad; viewport mode gets a new quad built from
    /// ViewportOffset and ViewportSize with counter-clockwise front faces. Derived classes may
    /// override this to supply other geometry.
    /// </summary>
    protected virtual TriangleMesh<PositionTextureVertex> CreateQuad(Scene scene)
    {
        if (IsFullScreenPostProcess)
            return MeshFactory.GetSharedFullScreenQuad(scene);
        else
            return MeshFactory.CreateViewportQuad(ViewportOffset, ViewportSize, isFrontCounterClockwise: true, name: null);
    }

    /// <summary>
    /// The target size is not part of the cache key because the pipeline's viewport and scissor are
    /// dynamic; a pipeline is reused whenever the render pass and full-screen flag both match.
    /// </summary>
    private Pipeline GetOrCreatePipeline(VulkanDevice gpuDevice, PipelineLayout pipelineLayout, RenderPass currentRenderPass, int targetWidth, int targetHeight)
    {
        bool isFullScreenPostProcess = IsFullScreenPostProcess;
        
        // Try to find cached pipeline
        foreach (var existingPipelineInfo in _createdPipelines)
        {
            var renderPass = existingPipelineInfo.RenderPass;
            var isFullScreenPostProcessParam = existingPipelineInfo.IsFullScreenPostProcess;
            var cachedPipeline = existingPipelineInfo.GpuPipeline;
            
            if (renderPass == currentRenderPass && isFullScreenPostProcessParam == isFullScreenPostProcess)
                return cachedPipeline;
        }
        
        var newPipeline = CreatePipeline(gpuDevice, pipelineLayout, currentRenderPass, targetWidth, targetHeight);
        // The entry records the full-screen flag as it was at creation, matching the vertex shader
        // that GetVertexShader picked for this pipeline.
        _createdPipelines.Add((currentRenderPass, isFullScreenPostProcess, newPipeline));
        
        return newPipeline;
    }

    // Creates the post process pipeline: full screen / viewport quad (PositionTexture vertices), no culling, no depth test,
    // opaque blending, dynamic viewport and scissor (set in Render), the vertex and fragment shaders of this post process.
    private Pipeline CreatePipeline(VulkanDevice gpuDevice, PipelineLayout pipelineLayout, RenderPass renderPass, int targetWidth, int targetHeight)
    {
        // Throws when the post process has not been added to a SceneView.
        var scene = SceneView?.Scene ?? throw new InvalidOperationException("Post process is not added to a SceneView");

        var technique = new Telrabex.SharpEngine.Effects.StandardEffectTechnique(scene, GetType().Name)
        {
            ShaderStages        = [GetVertexShader(gpuDevice), GetFragmentShader(gpuDevice)],
            VertexInputStatePtr = gpuDevice.VertexBufferDescriptionsManager.GetPositionTextureVertexBufferDescription().PipelineVertexInputStateCreateInfoPtr,
            RasterizationState  = CommonStatesManager.CullNone,
            DepthStencilState   = CommonStatesManager.DepthNone,
            PipelineLayout      = pipelineLayout,
        };

        // The technique is disposed as soon as the pipeline is created, whether creation succeeds
        // or throws. The returned pipeline is kept in _createdPipelines and released by
        // DisposeCreatedPipelines.
        try
        {
            // width and height 0: viewport and scissor are dynamic states
            return technique.CreatePipeline(renderPass, width: 0, height: 0, SampleCountFlags.SampleCount1, GetType().Name);
        }
        finally
        {
            technique.Dispose();
        }
    }

    /// <summary>
    /// Binds the scene set at set index 0 and this post process's input texture at index 1. Each
    /// bind is skipped when the context's CurrentBoundDescriptorSets already holds the same set.
    /// </summary>
    protected virtual unsafe void BindDescriptorSets(PostProcessRenderingContext postProcessRenderingContext, PipelineLayout pipelineLayout)
    {
        RenderingContext? renderingContext = postProcessRenderingContext.RenderingContext;

        if (renderingContext == null)
            return;

        var gpuDevice     = renderingContext.GpuDevice;
        var vk            = gpuDevice.Vk;
        CommandBuffer vkCommandBuffer = postProcessRenderingContext.PostProcessCommandBuffer;


        // 1. Bind scene dex set
        var currentBoundDescriptorSets = renderingContext.CurrentBoundDescriptorSets;
        DescriptorSet sceneDescriptorSet = renderingContext.SceneDescriptorSet;

        if (sceneDescriptorSet != currentBoundDescriptorSets[(int)BindDescriptorSetId.CameraAndLights]) // setIndex = 0
        {
            vk.CmdBindDescriptorSets(vkCommandBuffer, PipelineBindPoint.Graphics, pipelineLayout,
                firstSet: (uint)BindDescriptorSetId.CameraAndLights, descriptorSetCount: 1, &sceneDescriptorSet, dynamicOffsetCount: 0, null);

            // Recording the bound set lets later draws in the same command buffer skip this bind.
            currentBoundDescriptorSets[(int)BindDescriptorSetId.CameraAndLights] = sceneDescriptorSet;
        }


        // 2. Bind input texture
        if (_inputTextureDescriptorSetFactory == null)
        {
            var descriptorTypes = new[] { DescriptorType.CombinedImageSampler };

            (_inputTextureDescriptorSetFactory, _inputTextureDisposeToken) = VulkanDynamicDescriptorSetFactory.Create(gpuDevice, descriptorTypes, _descriptorSetLayout, initialPoolCapacity: 4, maxPoolCapacity: 512);
        }

        if (this._inputTextureDescriptorSets == null)
        {
            (DescriptorSet[]? inputTextureDescriptorSets, int inputTextureDescriptorSetIndex) = _inputTextureDescriptorSetFactory.GetDescriptorSets(renderingContext.SwapChainImagesCount, name: "PP Input texture");

            this._inputTextureDescriptorSets = inputTextureDescriptorSets;
            this._inputTextureDescriptorSetIndex = inputTextureDescriptorSetIndex;
        }


        // Reallocating the array when the swap chain image count changes empties every entry,
        // which forces each image's descriptor set to be rewritten.
        if (_lastSourceImageViews == null ||  _lastSourceImageViews.Length != renderingContext.SwapChainImagesCount)
            _lastSourceImageViews = new ImageView[renderingContext.SwapChainImagesCount];

        // Example: with three swap chain images, each set is written on the first frame that uses
        // its image. After that it is rewritten only when the source view changes or the back
        // buffers were recreated.
        if (_lastSourceImageViews[renderingContext.CurrentSwapChainImageIndex] != postProcessRenderingContext.SourceImageView || renderingContext.SceneViewDirtyFlags.HasFlag(SceneViewDirtyFlags.BackBuffersRecreated))
        {
            var sampler = GetInputTextureSampler(gpuDevice);

            // Update input texture descriptor set
            var inputTextureImageInfo = new DescriptorImageInfo
            {
                ImageView = postProcessRenderingContext.SourceImageView,
                Sampler = sampler,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
            };

            var writeInputTexture = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = _inputTextureDescriptorSets[renderingContext.CurrentSwapChainImageIndex],
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                DstBinding = 0,
                PImageInfo = &inputTextureImageInfo
            };

            gpuDevice.Vk.UpdateDescriptorSets(gpuDevice.Device, descriptorWriteCount: 1, &writeInputTexture, descriptorCopyCount: 0, null);

            _lastSourceImageViews[renderingContext.CurrentSwapChainImageIndex] = postProcessRenderingContext.SourceImageView;

            sourceImageSize = postProcessRenderingContext.SourceImageSize;
        }

        DescriptorSet inputTextureDescriptorSet = _inputTextureDescriptorSets[renderingContext.CurrentSwapChainImageIndex];

        // Binds only the set that belongs to the current swap chain image.
        if (inputTextureDescriptorSet != currentBoundDescriptorSets[(int)BindDescriptorSetId.InputTexture])
        {
            vk.CmdBindDescriptorSets(vkCommandBuffer, PipelineBindPoint.Graphics, pipelineLayout, // firstSet: 1 is currently used only by post processes (other shaders use only setIndex = 0)
                firstSet: (uint)BindDescriptorSetId.InputTexture, descriptorSetCount: 1, &inputTextureDescriptorSet, dynamicOffsetCount: 0, null);

            currentBoundDescriptorSets[(int)BindDescriptorSetId.InputTexture] = inputTextureDescriptorSet;
        }
    }

    protected virtual PipelineShaderStageCreateInfo GetVertexShader(VulkanDevice gpuDevice)
    {
        var shaderCode = IsFullScreenPostProcess ? "FullScreen.vert.spv" : "Viewport.vert.spv"; // Do not cache IsFullScreenPostProcess here as it can change WITHOUT destroying gpu resources (only recreating the post process will cache the shader correctly

        // Resolves to a resource name such as
        // "PostProcessing.spv.TexturePostProcess.FullScreen.vert.spv".
        return gpuDevice.ShadersManager.GetOrCreatePipelineShaderStage(ShaderResourcePrefix + "TexturePostProcess." + shaderCode, ShaderStageFlags.Vertex, "main");
    }

    /// <summary>
    /// Each derived post process supplies the fragment shader that samples the input texture at set
    /// 1, binding 0.
    /// </summary>
    protected abstract PipelineShaderStageCreateInfo GetFragmentShader(VulkanDevice gpuDevice);

    /// <summary>
    /// Read only when the pipeline layout is first created, so changing the return value later does
    /// not affect an existing layout.
    /// </summary>
    protected virtual int GetFragmentPushConstantsSize()
    {
        return 0;
    }

    protected virtual void CustomBindAction(RenderingContext renderingContext, CommandBuffer commandBuffer, PipelineLayout pipelineLayout)
    {
    }

    /// <summary>
    /// Creates both layouts once. The set layout has one combined image sampler at binding 0 for
    /// the fragment stage, and the pipeline layout lists the scene layout and then this layout,
    /// matching set indices 0 and 1. Without a SceneView, the pipeline layout stays null.
    /// </summary>
    protected virtual PipelineLayout GetPipelineLayout(VulkanDevice gpuDevice)
    {
        if (_descriptorSetLayout.IsNull())
        {
            var descriptorTypes = new DescriptorType[] { DescriptorType.CombinedImageSampler };

            _descriptorSetLayout = gpuDevice.CreateDescriptorSetLayout(descriptorTypes, ShaderStageFlags.Fragment, startBinding: 0, name: Name + "_DescriptorSetLayout");
        }

        if (_pipelineLayout.IsNull() && SceneView != null)
        {
            _pipelineLayout = gpuDevice.CreatePipelineLayout(new DescriptorSetLayout[] { SceneView.Scene.SceneDescriptorSetLayout, _descriptorSetLayout },
                0, GetFragmentPushConstantsSize(), -1, Name + "_PipelineLayout");
        }

        return _pipelineLayout;
    }

    /// <summary>
    /// Uses the device's shared post-process sampler; override this to sample the input texture
    /// with other filtering.
    /// </summary>
    protected virtual Sampler GetInputTextureSampler(VulkanDevice gpuDevice)
    {
        return gpuDevice.SamplerFactory.PostProcessInputTextureSampler.Sampler;
    }

    /// <summary>
    /// Builds a render pass with one color attachment and one subpass. It has two dependencies on
    /// external work, so that earlier shader reads of the target finish before it is written, and
    /// its writes are visible to later fragment shaders.
    /// </summary>
    protected virtual unsafe RenderPass CreateRenderPass(VulkanDevice gpuDevice, Format attachmentFormat, ImageLayout initialImageLayout, ImageLayout finalImageLayout)
    {
        var attachmentDescription = new AttachmentDescription
        {
            Format         = attachmentFormat,
            Samples        = SampleCountFlags.SampleCount1,
            LoadOp         = (ClearTargetTexture ?? IsFullScreenPostProcess == false) ? AttachmentLoadOp.Clear : AttachmentLoadOp.DontCare, // For non-full screen post processes, we need to clear the target texture
            StoreOp        = AttachmentStoreOp.Store,
            StencilLoadOp  = AttachmentLoadOp.DontCare,
            StencilStoreOp = AttachmentStoreOp.DontCare,
            InitialLayout  = initialImageLayout,
            FinalLayout    = finalImageLayout
        };

        var colorAttachmentRef = new AttachmentReference
        {
            Attachment = 0,
            Layout = ImageLayout.ColorAttachmentOptimal
        };

        var subpassDescription = new SubpassDescription
        {
            PipelineBindPoint    = PipelineBindPoint.Graphics,
            ColorAttachmentCount = 1,
            PColorAttachments    = &colorAttachmentRef,
            PDepthStencilAttachment = null
        };

        // EXTERNAL -> nonzero index in list of subpasss
        SubpassDependency * subpassDependencies = stackalloc SubpassDependency[2];

        // uint.MaxValue is VK_SUBPASS_EXTERNAL: fragment shader reads of this image from before
        // the pass must finish before subpass 0 writes its colors.
        subpassDependencies[0] = new SubpassDependency
        {
            SrcSubpass      = uint.MaxValue,
            DstSubpass      = 0, // Subpass where image is used
            SrcStageMask    = PipelineStageFlags.FragmentShader,
            DstStageMask    = PipelineStageFlags.ColorAttachmentOutput,
            SrcAccessMask   = AccessFlags.ShaderRead,
            DstAccessMask   = AccessFlags.ColorAttachmentWrite,
            DependencyFlags = DependencyFlags.ByRegion
        };

        // nonzero index in list of subpasss -> EXTERNAL
        subpassDependencies[1] = new SubpassDependency
        {
            SrcSubpass    = 0,
            DstSubpass    = uint.MaxValue,
            SrcStageMask  = PipelineStageFlags.ColorAttachmentOutput,
            DstStageMask  = PipelineStageFlags.FragmentShader,
            SrcAccessMask = AccessFlags.ColorAttachmentWrite,
            DstAccessMask = AccessFlags.ShaderRead,
            DependencyFlags = DependencyFlags.ByRegion
        };

        var renderPassInfo = new RenderPassCreateInfo
        {
            SType = StructureType.RenderPassCreateInfo,
            AttachmentCount = 1,
            PAttachments = &attachmentDescription,
            SubpassCount = 1,
            PSubpasses = &subpassDescription,
            DependencyCount = 2,
            PDependencies = subpassDependencies,
        };

        RenderPass newRenderPass;
        // The result of vkCreateRenderPass is logged and checked under this class's debug name.
        Log.LogInfoAndCheckResult(gpuDevice.Vk.CreateRenderPass(gpuDevice.Device, &renderPassInfo, null, &newRenderPass), _debugInfoName, "CreateRenderPass");

        newRenderPass.SetName(gpuDevice, Name + "_RP");

        return newRenderPass;
    }

    /// <summary>
    /// Defers destruction of each cached pipeline until the current frame has been rendered, then
    /// empties the cache so the next Render creates new pipelines. Without a SceneView or
    /// GpuDevice, the cache is left as it is.
    /// </summary>
    protected void DisposeCreatedPipelines()
    {
        if (SceneView == null)
            return;

        var gpuDevice = SceneView.GpuDevice;

        if (gpuDevice != null)
        {
            foreach (var createdPipelineInfo in _createdPipelines)
            {
                var gpuPipeline = createdPipelineInfo.GpuPipeline;
                gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(gpuPipeline.Handle, typeof(Pipeline));
            }

            _createdPipelines.Clear();
        }
    }

    /// <summary>
    /// Releases resources only when a SceneView with a live GpuDevice exists. Managed-side parts
    /// are released only when disposing is true, while the descriptor set factory and layout are
    /// released either way. Vulkan handles are destroyed after the frame is rendered, and any
    /// exception is swallowed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (SceneView == null)
            return;

        var gpuDevice = SceneView.GpuDevice;

        try
        {
            if (gpuDevice != null && !gpuDevice.IsDisposed)
            {
                if (disposing)
                {
                    if (SceneView != null)
                        SceneView.PostProcesses.Remove(this);

                    if (_quadMesh != null)
                    {
                        if (!_quadMesh.IsSceneCached)
                            _quadMesh.Dispose();

                        _quadMesh = null;
                    }

                    if (_pipelineLayout.IsNotNull())
                    {
                        gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_pipelineLayout.Handle, typeof(PipelineLayout));
                        _pipelineLayout = PipelineLayout.Null;
                    }

                    DisposeCreatedPipelines();
                }

                if (disposing && _framebuffers != null)
                {
                    foreach (var framebufferData in _framebuffers)
                    {
                        var currentFramebuffer = framebufferData.framebuffer;

                        if (currentFramebuffer.IsNotNull())
                            gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(currentFramebuffer.Handle, typeof(Framebuffer));
                    }

                    _framebuffers = null;
                }

                // The set array is dropped before the token frees the factory that allocated the
                // sets.
                if (_inputTextureDescriptorSetFactory != null)
                {
                    _inputTextureDescriptorSets = null;
                    _inputTextureDisposeToken.Dispose();
                    _inputTextureDescriptorSetFactory = null;
                }

                if (_descriptorSetLayout.IsNotNull())
                {
                    gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_descriptorSetLayout.Handle, typeof(DescriptorSetLayout));
                    _descriptorSetLayout = DescriptorSetLayout.Null;
                }

                if (disposing)
                {
                    foreach (var createdRenderPass in _createdRenderPasses)
                    {
                        gpuDevice?.DisposeVulkanResourceOnMainThreadAfterFrameRendered(createdRenderPass.RenderPass.Handle, typeof(RenderPass));
                    }

                    _createdRenderPasses.Clear();
                }
            }
        }
        catch { }
    }


    /// <summary>
    /// Keeps a framebuffer together with the create info and image view it was built from; Dispose
    /// destroys each non-null framebuffer in _framebuffers.
    /// </summary>
    private struct CachedFramebuffer
    {
        public FramebufferCreateInfo createInfo;
        public ImageView imageView;
        public Framebuffer framebuffer;

        public CachedFramebuffer(FramebufferCreateInfo createInfo, ImageView imageView, Framebuffer framebuffer)
        {
            this.createInfo = createInfo;
            this.imageView = imageView;
            this.framebuffer = framebuffer;
        }
    }
}
