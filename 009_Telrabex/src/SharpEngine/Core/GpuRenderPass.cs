using System.Diagnostics.CodeAnalysis;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Core;

/// <summary>
/// Represents a Vulkan RenderPass and its Framebuffers
/// </summary>
public class GpuRenderPass : GpuDeviceComponent, IDisposable
{
    private static readonly string TraceSourceName = typeof(GpuRenderPass).FullName!;

    private RenderPass _renderPass;
    private Framebuffer[]? _frameBuffers;
    private GpuImage? __finalImage;
    private GpuSwapChain? __gpuSwapChain;
    private ImageLayout _finalImageLayout;
    private RenderingContext? _renderingContext;
    private int _attachmentsCount;
    private int _attachmentsWithClearValuesCount;

    private bool __renderPassAndFrameBufferCreated;

    /// <summary>
    /// Gets the Vulkan RenderPass handle/reference object
    /// </summary>
    public RenderPass RenderPass
    {
        get => _renderPass;
        private set => _renderPass = value;
    }

    /// <summary>
    /// Gets an array of Vulkan Framebuffer object handle/reference.
    /// <para>
    /// Framebuffers are recreated on swap chain init or recreate. When the swap chain has several images, there will be several framebuffers. Otherwise the array has just one element
    /// </para>
    /// </summary>
    public Framebuffer[]? FrameBuffers
    {
        get => _frameBuffers;
        private set => _frameBuffers = value;
    }

    /// <summary>
    /// Gets or sets the color that is used for clearing the color attachment (when ClearColorAttachment is true).
    /// <para>
    /// Default value is Black
    /// </para>
    /// </summary>
    public Color4 ClearColor { get; set; } = Color4.Black;

    /// <summary>
    /// Gets or sets the color that is used for clearing the MSAA color attachment (when the render pass has an MSAA color attachment and ClearColorAttachment is true).
    /// <para>
    /// Default value is Black
    /// </para>
    /// </summary>
    public Color4 ClearMSAAColor { get; set; } = Color4.Black;

    /// <summary>
    /// Gets or sets the depth value that is used for clearing the depth attachment (when the render pass has a depth attachment  and ClearColorAttachment is true).
    /// <para>
    /// Default value is 1.0f
    /// </para>
    /// </summary>
    public float ClearDepthValue { get; set; } = 1.0f;

    /// <summary>
    /// Gets or sets the stencil value that is used for clearing the stencil attachment (when the render pass has a depth stencil attachment  and ClearColorAttachment is true).
    /// <para>
    /// Default value is 0
    /// </para>
    /// </summary>
    public uint ClearStencilValue { get; set; }

    /// <summary>
    /// Gets or sets the custom render area.
    /// <para>
    /// In some cases when the render pass draws directly to the swap chain image (like PostProcessTextureShaderUsage render pass), this property can be used to set the render pass to filling only part of the image (a part that is visualized).
    /// </para>
    /// <para>
    /// Default value is a Rect2D with zero size that means to use the whole image (render pass has swap chain image size)
    /// </para>
    /// </summary>
    public Rect2D CustomRenderArea { get; set; } = new Rect2D(new Offset2D(0,0), Extent2D.Zero);

    /// <summary>
    /// Gets the final required image layout of the attachments
    /// </summary>
    public ImageLayout FinalImageLayout
    {
        get => _finalImageLayout;
        private set => _finalImageLayout = value;
    }

    #region Constructors and Initialization
    /// <summary>
    /// Initializes a new GpuRenderPass with existing RenderPass and its framebuffers
    /// </summary>
    /// <param name="gpuDevice">The VulkanDevice that was used to create the renderPass and frameBuffers</param>
    /// <param name="renderPass">Vulkan handle/reference object to a render pass</param>
    /// <param name="frameBuffers">Vulkna handle/reference objects to framebuffers</param>
    /// <param name="attachmentsCount">Number of attachments</param>
    /// <param name="name">Optional name</param>
    public GpuRenderPass(VulkanDevice gpuDevice, RenderPass renderPass, Framebuffer[] frameBuffers, int attachmentsCount, string? name = null)
        : base(gpuDevice, name)
    {
        RenderPass = renderPass;
        FrameBuffers = frameBuffers;
        _attachmentsCount = attachmentsCount;
        __renderPassAndFrameBufferCreated = false; // do not dispose this RenderPass or framebuffers (they were created somewhere else)
    }

    /// <summary>
    /// Initializes a new GpuRenderPass from GpuImage attachments
    /// <para>
    /// If only colorAttachment is set, then a render pass for a single image attachment will be created and framebuffers that work with the GpuImage. This can be used for post processing.
    /// </para>
    /// <para>
    /// If colorAttachment and depthStencilAttachment are set, than a render pass with standard pipeline with color and depth/stencil attachment will be created and framebuffers that work with the GpuImage-s
    /// </para>
    /// </summary>
    /// <param name="gpuDevice">The VulkanDevice that was used to create the renderPass and frameBuffers</param>
    /// <param name="colorAttachment">GpuRenderImage object</param>
    /// <param name="depthStencilAttachment">GpuRenderImage that has DepthStencilAttachment ImageUsageFlags</param>
    /// <param name="finalImageLayout">ImageLayout</param>
    /// <param name="hasStencilBuffer">hasStencilBuffer</param>
    /// <param name="clearColorAttachment">clearColorAttachment</param>
    /// <param name="hasPresentToSurface">hasPresentToSurface</param>
    /// <param name="name">Optional name</param>
    public GpuRenderPass(VulkanDevice gpuDevice, GpuImage colorAttachment, GpuImage? depthStencilAttachment, ImageLayout finalImageLayout, bool hasStencilBuffer, bool clearColorAttachment, bool hasPresentToSurface = false, string? name = null)
        : this(gpuDevice, colorAttachment, null, depthStencilAttachment, finalImageLayout, hasStencilBuffer, clearColorAttachment, hasPresentToSurface, name)
    {
    }

    /// <summary>
    /// Initializes a new GpuRenderPass from GpuImage attachments
    /// <para>
    /// If only colorAttachment is set, then a render pass for a single image attachment will be created and framebuffers that work with the GpuImage. This can be used for post processing.
    /// </para>
    /// <para>
    /// If colorAttachment and depthStencilAttachment are set, than a render pass with standard pipeline with color and depth/stencil attachment will be created and framebuffers that work with the GpuImage-s
    /// </para>
    /// </summary>
    /// <param name="gpuDevice">The VulkanDevice that was used to create the renderPass and frameBuffers</param>
    /// <param name="finalColorAttachment">GpuImage object with ColorAttachment image usage flag and Samples of One; must be specified</param>
    /// <param name="msaaColorAttachment">GpuImage object with ColorAttachment image usage flag and Samples greater than One</param>
    /// <param name="depthStencilAttachment">GpuImage object with DepthStencilAttachment image usage flag</param>
    /// <param name="finalImageLayout">ImageLayout of the render pass</param>
    /// <param name="hasStencilBuffer">Specifies if the render pass should take the stencil buffer into consideration</param>
    /// <param name="clearColorAttachment">Specifies if the color attachment(s) should be cleared when the render pass starts</param>
    /// <param name="hasPresentToSurface">Specifies if the render pass will be presented to surface after the render pass</param>
    /// <param name="name">Optional name</param>
    /// <exception cref="InvalidOperationException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public GpuRenderPass(VulkanDevice gpuDevice, GpuImage finalColorAttachment, GpuImage? msaaColorAttachment, GpuImage? depthStencilAttachment, ImageLayout finalImageLayout, bool hasStencilBuffer, bool clearColorAttachment, bool hasPresentToSurface = false, string? name = null)
        : base(gpuDevice, name ?? "")
    {
        ArgumentNullException.ThrowIfNull(gpuDevice);
        ArgumentNullException.ThrowIfNull(finalColorAttachment);

        if (msaaColorAttachment != null && !msaaColorAttachment.ImageCreateInfo.Usage.HasFlag(ImageUsageFlags.ColorAttachment))
            throw new ArgumentException($"msaaColorAttachment.ImageCreateInfo.Usage ({msaaColorAttachment.ImageCreateInfo.Usage}) must contain Telrabex.Vulkan.ImageUsageFlags.ColorAttachment");

        if (depthStencilAttachment != null && !depthStencilAttachment.ImageCreateInfo.Usage.HasFlag(ImageUsageFlags.DepthStencilAttachment))
            throw new ArgumentException($"depthStencilAttachment.ImageCreateInfo.Usage ({depthStencilAttachment.ImageCreateInfo.Usage}) must contain Telrabex.Vulkan.ImageUsageFlags.DepthStencilAttachment");

        var depthStencilFormat = depthStencilAttachment != null ? depthStencilAttachment.ImageCreateInfo.Format : Format.Undefined; // when depthStencilAttachment is null, then set depthStencilFormat to Format.Undefined

        if (msaaColorAttachment == null)
        {
            RenderPass = gpuDevice.CreateStandardRenderPass(finalColorAttachment.ImageCreateInfo.Format, depthStencilFormat, hasStencilBuffer, finalImageLayout, clearColorAttachment, hasPresentToSurface, name);
        }
        else
        {
            RenderPass = gpuDevice.CreateMultiSampledRenderPass(msaaColorAttachment.ImageCreateInfo.Format, msaaColorAttachment.ImageCreateInfo.Samples, depthStencilFormat, hasStencilBuffer, finalImageLayout, hasPresentToSurface, name);
        }

        // Recreate framebuffers - if swapChain is null, then framebuffers are created for the render pass that uses images (and not swap chain images)
        RecreateFrameBuffers(finalColorAttachment, msaaColorAttachment, depthStencilAttachment);

        __finalImage   = finalColorAttachment;
        this.FinalImageLayout = finalImageLayout;

        _attachmentsCount = 1 + (msaaColorAttachment != null ? 1 : 0) + (depthStencilAttachment != null ? 1 : 0);
        _attachmentsWithClearValuesCount = _attachmentsCount; // finalColorAttachment always has the ClearColor

        __renderPassAndFrameBufferCreated = true;
    }

    /// <summary>
    /// Initializes a new GpuRenderPass from GpuImage attachment that is used as a color attachment for post processing shaders
    /// <para>
    /// If only colorAttachment is set, then a render pass for a single image attachment will be created and framebuffers that work with the GpuImage. This can be used for post processing.
    /// </para>
    /// </summary>
    /// <param name="gpuDevice">The VulkanDevice that was used to create the renderPass and frameBuffers</param>
    /// <param name="colorAttachment">GpuImage that has ColorAttachment ImageUsageFlags</param>
    /// <param name="finalImageLayout">ImageLayout</param>
    /// <param name="isForPostProcessing">Specifies if the render pass is created for post processing</param>
    /// <param name="hasPresentToSurface">hasPresentToSurface</param>
    /// <param name="name">Optional name</param>
    public GpuRenderPass(VulkanDevice gpuDevice, GpuImage colorAttachment, ImageLayout finalImageLayout, bool isForPostProcessing, bool hasPresentToSurface = false, string? name = null)
        : base(gpuDevice, name ?? "")
    {
        ArgumentNullException.ThrowIfNull(gpuDevice);
        ArgumentNullException.ThrowIfNull(colorAttachment);

        if (isForPostProcessing)
            RenderPass = gpuDevice.CreatePostProcessRenderPass(colorAttachment.ImageCreateInfo.Format, ImageLayout.Undefined, finalImageLayout, name);
        else
            RenderPass = gpuDevice.CreateStandardRenderPass(colorAttachment.ImageCreateInfo.Format, Format.Undefined, false, finalImageLayout, isForPostProcessing, hasPresentToSurface, name);

        // Recreate framebuffers - if swapChain is null, then framebuffers are created for the render pass that uses images (and not swap chain images)
        RecreateFrameBuffers(colorAttachment, null, null);

        __finalImage   = colorAttachment;

        _attachmentsCount = 1;
        _attachmentsWithClearValuesCount = isForPostProcessing ? 0 : 1; // finalColorAttachment always has the ClearColor, but only when isForPostProcessing == false

        this.FinalImageLayout = finalImageLayout;
        __renderPassAndFrameBufferCreated = true;
    }

    /// <summary>
    /// Initializes a new GpuRenderPass from GpuSwapChain
    /// </summary>
    /// <param name="gpuDevice">The VulkanDevice that was used to create the renderPass and frameBuffers</param>
    /// <param name="gpuSwapChain">GpuSwapChain object that is used to create swap chain image views and frame buffers</param>
    /// <param name="finalImageLayout">ImageLayout</param>
    /// <param name="isForPostProcessing">isForPostProcessing</param>
    /// <param name="hasPresentToSurface">hasPresentToSurface</param>
    /// <param name="name">Optional name</param>
    public GpuRenderPass(VulkanDevice gpuDevice, GpuSwapChain gpuSwapChain, ImageLayout finalImageLayout, bool isForPostProcessing, bool hasPresentToSurface = false, string? name = null)
        : base(gpuDevice, name ?? "")
    {
        ArgumentNullException.ThrowIfNull(gpuDevice);
        ArgumentNullException.ThrowIfNull(gpuSwapChain);

        if (isForPostProcessing)
            RenderPass = gpuDevice.CreatePostProcessRenderPass(gpuSwapChain.ImageFormat, ImageLayout.Undefined, finalImageLayout, name);
        else
            RenderPass = gpuDevice.CreateStandardRenderPass(gpuSwapChain.ImageFormat, Format.Undefined, false, finalImageLayout, isForPostProcessing, hasPresentToSurface, name);

        // Recreate framebuffers - if swapChain is null, then framebuffers are created for the render pass that uses images (and not swap chain images)
        RecreateFrameBuffers(gpuSwapChain, null, null);

        __gpuSwapChain = gpuSwapChain;

        FinalImageLayout = finalImageLayout;
        _attachmentsCount = 1;
        _attachmentsWithClearValuesCount = isForPostProcessing ? 0 : 1; // finalColorAttachment always has the ClearColor, but only when isForPostProcessing == false
        __renderPassAndFrameBufferCreated = true;
    }

    /// <summary>
    /// Initializes a new GpuRenderPass and the required framebuffers and render pass
    /// </summary>
    /// <param name="gpuDevice">The VulkanDevice that was used to create the renderPass and frameBuffers</param>
    /// <param name="gpuSwapChain">GpuSwapChain object that is used to create swap chain image views and frame buffers</param>
    /// <param name="depthStencilAttachment">GpuImage</param>
    /// <param name="finalImageLayout">ImageLayout of the render pass</param>
    /// <param name="hasStencilBuffer">Specifies if the render pass should take the stencil buffer into consideration</param>
    /// <param name="clearColorAttachment">Specifies if the color attachment(s) should be cleared when the render pass starts</param>
    /// <param name="hasPresentToSurface">Specifies if the render pass will be presented to surface after the render pass</param>
    /// <param name="name">Optional name</param>
    public GpuRenderPass(VulkanDevice gpuDevice, GpuSwapChain gpuSwapChain, GpuImage depthStencilAttachment, ImageLayout finalImageLayout, bool hasStencilBuffer, bool clearColorAttachment, bool hasPresentToSurface = false, string? name = null)
        : this(gpuDevice, gpuSwapChain, null, depthStencilAttachment, finalImageLayout, hasStencilBuffer, clearColorAttachment, hasPresentToSurface, name)
    {
    }

    /// <summary>
    /// Initializes a new GpuRenderPass and the required framebuffers and render pass
    /// </summary>
    /// <param name="gpuDevice">The VulkanDevice that was used to create the renderPass and frameBuffers</param>
    /// <param name="gpuSwapChain">GpuSwapChain object that is used to create swap chain image views and frame buffers</param>
    /// <param name="msaaColorAttachment">GpuImage with ColorAttachment usage flag (this GpuImage must be a multisampled image)</param>
    /// <param name="depthStencilAttachment">GpuImage with DepthStencilAttachment usage flag</param>
    /// <param name="finalImageLayout">ImageLayout of the render pass</param>
    /// <param name="hasStencilBuffer">Specifies if the render pass should take the stencil buffer into consideration</param>
    /// <param name="clearColorAttachment">Specifies if the color attachment(s) should be cleared when the render pass starts</param>
    /// <param name="hasPresentToSurface">Specifies if the render pass will be presented to surface after the render pass</param>
    /// <param name="name">Optional name</param>
    /// <exception cref="InvalidOperationException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public GpuRenderPass(VulkanDevice gpuDevice, GpuSwapChain gpuSwapChain, GpuImage? msaaColorAttachment, GpuImage? depthStencilAttachment, ImageLayout finalImageLayout, bool hasStencilBuffer, bool clearColorAttachment, bool hasPresentToSurface = false, string? name = null)
        : base(gpuDevice, name ?? "")
    {
        ArgumentNullException.ThrowIfNull(gpuDevice);
        ArgumentNullException.ThrowIfNull(gpuSwapChain);

        if (msaaColorAttachment != null && !msaaColorAttachment.ImageCreateInfo.Usage.HasFlag(ImageUsageFlags.ColorAttachment))
            throw new ArgumentException($"msaaColorAttachment.ImageCreateInfo.Usage ({msaaColorAttachment.ImageCreateInfo.Usage}) must contain Telrabex.Vulkan.ImageUsageFlags.ColorAttachment");

        if (depthStencilAttachment != null && !depthStencilAttachment.ImageCreateInfo.Usage.HasFlag(ImageUsageFlags.DepthStencilAttachment))
            throw new ArgumentException($"depthStencilAttachment.ImageCreateInfo.Usage ({depthStencilAttachment.ImageCreateInfo.Usage}) must contain Telrabex.Vulkan.ImageUsageFlags.DepthStencilAttachment");

        var depthStencilFormat = depthStencilAttachment != null ? depthStencilAttachment.ImageCreateInfo.Format : Format.Undefined; // when depthStencilAttachment is null, then set depthStencilFormat to Format.Undefined

        if (msaaColorAttachment == null)
        {
            RenderPass = gpuDevice.CreateStandardRenderPass(gpuSwapChain.ImageFormat, depthStencilFormat, hasStencilBuffer, finalImageLayout, clearColorAttachment, hasPresentToSurface, name);
        }
        else
        {
            RenderPass = gpuDevice.CreateMultiSampledRenderPass(gpuSwapChain.ImageFormat, msaaColorAttachment.ImageCreateInfo.Samples, depthStencilFormat, hasStencilBuffer, finalImageLayout, hasPresentToSurface, name);
        }

        // Recreate framebuffers - if swapChain is null, then framebuffers are created for the render pass that uses images (and not swap chain images)
        RecreateFrameBuffers(gpuSwapChain, msaaColorAttachment, depthStencilAttachment);

        __gpuSwapChain = gpuSwapChain;
        this.FinalImageLayout = finalImageLayout;

        _attachmentsCount = 1 + (msaaColorAttachment != null ? 1 : 0) + (depthStencilAttachment != null ? 1 : 0);
        _attachmentsWithClearValuesCount = clearColorAttachment ? _attachmentsCount : 0;

        __renderPassAndFrameBufferCreated = true;
    }
    #endregion


    #region BeginRenderPass, EndRenderPass
    /// <summary>
    /// Begins the RenderPass for the RenderingContext.
    /// </summary>
    /// <remarks>
    /// The render pass is ended by calling EndRenderPass method with the same RenderingContext.
    /// </remarks>
    /// <param name="renderingContext">RenderingContext</param>
    /// <exception cref="InvalidOperationException">
    /// The method was called while another render pass was already started for the passed RenderingContext object
    /// </exception>
    /// <exception cref="ArgumentNullException">renderingContext is null</exception>
    public unsafe void BeginRenderPass(RenderingContext renderingContext)
    {
        ArgumentNullException.ThrowIfNull(renderingContext);

        if (_renderingContext != null)
            throw new InvalidOperationException("Cannot begin a render pass because this render pass was already started and not ended");

        if (renderingContext.CurrentRenderPass != RenderPass.Null)
            throw new InvalidOperationException($"Cannot begin a render pass because the previous render pass was not ended (previous render pass: {renderingContext.CurrentRenderPass.Handle})");

        // Check if renderingContext.GpuDevice and this.GpuDevice are the same
        if (!ReferenceEquals(renderingContext.GpuDevice, GpuDevice))
            throw new InvalidOperationException("Cannot start render pass from renderingContext that was created for a different Vulkan device");
        

        var commandBuffer = renderingContext.CurrentPrimaryCommandBuffer;
        var vk = renderingContext.GpuDevice.Vk;

        bool sampleCountMoreThanOne = renderingContext.MultisampleCount > SampleCountFlags.SampleCount1;

        ClearValue* clearValues = stackalloc ClearValue[Math.Max(1, _attachmentsWithClearValuesCount)];
        clearValues[0].Color = new ClearColorValue(ClearColor.Red, ClearColor.Green, ClearColor.Blue, ClearColor.Alpha);

        if (_attachmentsWithClearValuesCount == 2)
        {
            // final color attachment + MSAA color attachment or DepthStencil attachment
            if (sampleCountMoreThanOne) // then the render pass has two attachments: 1. final color attachemnt, 2. MSAA attachment
            {
                clearValues[1].Color = new ClearColorValue(ClearMSAAColor.Red, ClearMSAAColor.Green, ClearMSAAColor.Blue, ClearMSAAColor.Alpha);
            }
            else // then the render pass has two attachments: 1. final color attachemnt, 2. depth stencil attachment
            {
                clearValues[1].DepthStencil = new ClearDepthStencilValue(ClearDepthValue, ClearStencilValue);
            }
        }
        else if (_attachmentsWithClearValuesCount == 3)
        {
            // final color attachment + DepthStencil attachment + MSAA color attachment
            clearValues[1].DepthStencil = new ClearDepthStencilValue(ClearDepthValue, ClearStencilValue);
            clearValues[2].Color = new ClearColorValue(ClearMSAAColor.Red, ClearMSAAColor.Green, ClearMSAAColor.Blue, ClearMSAAColor.Alpha);
        }


        Framebuffer frameBuffer;
        if (FrameBuffers!.Length > 1)
        {
            if (renderingContext.CurrentSwapChainImageIndex >= FrameBuffers.Length) Log.Fatal?.Write(TraceSourceName, $"SwapChain: renderingContext.CurrentSwapChainImageIndex ({renderingContext.CurrentSwapChainImageIndex}) >= frameBuffers.Length ({FrameBuffers.Length})");
            frameBuffer = FrameBuffers![renderingContext.CurrentSwapChainImageIndex];
        }
        else
        {
            frameBuffer = FrameBuffers![0];
        }

        var renderPassBeginInfo = new RenderPassBeginInfo()
        {
            SType = StructureType.RenderPassBeginInfo,
            Framebuffer = frameBuffer,
            RenderPass = RenderPass,
            ClearValueCount = (uint)_attachmentsWithClearValuesCount,
            PClearValues = clearValues,
            RenderArea = this.GetRenderArea(renderingContext),
        };

        var commandBufferStartMode = renderingContext.IsRecordingFrameCommandBuffer ? SubpassContents.SecondaryCommandBuffers : SubpassContents.Inline;
        vk.CmdBeginRenderPass(commandBuffer, &renderPassBeginInfo, commandBufferStartMode);

        renderingContext.BeginRenderPass(this);
        _renderingContext = renderingContext;
    }

    /// <summary>
    /// Ends the RenderPass that is set on the passed RenderingContext object
    /// </summary>
    /// <param name="renderingContext"></param>
    /// <exception cref="ArgumentException"></exception>
    public void EndRenderPass(RenderingContext renderingContext)
    {
        if (_renderingContext is null)
            return;

        if (!ReferenceEquals(renderingContext, _renderingContext))
            throw new ArgumentException($"The passed renderingContext does not have this render pass started (_renderingContext != null && renderPath != _renderingContext");

        renderingContext.GpuDevice.Vk.CmdEndRenderPass(renderingContext.CurrentPrimaryCommandBuffer);

        // Set FinalImageLayout only if it is not ImageLayout.Undefined
        if (FinalImageLayout != ImageLayout.Undefined)
        {
            var (imageAccess, pipelineStageFlags) = GpuDevice!.GetAccessAndStageForLayout(FinalImageLayout);

            if (__finalImage != null)
            {
                __finalImage.ReportRenderPassFinished(FinalImageLayout, imageAccess, pipelineStageFlags);
            }
            else if (__gpuSwapChain != null)
            {
                // When the RenderPass was created with gpuSwapChain, then we also have gpuSwapChain.ImageViews
                var swapChainImageIndex = _renderingContext.CurrentSwapChainImageIndex;

                __gpuSwapChain.ReportRenderPassFinished(FinalImageLayout, swapChainImageIndex, imageAccess, pipelineStageFlags);
            }
        }
        _renderingContext.EndRenderPass();
        _renderingContext = null;
    }
    #endregion


    #region GetRenderArea
    /// <summary>
    /// Gets the render area that will be used to begin the render pass. Default value is to use the whole image size.
    /// Custom area can be set by setting the CustomRenderArea property
    /// </summary>
    /// <param name="renderingContext">RenderingContext object</param>
    /// <returns>Rect2D struct that specifies the draw area</returns>
    public Rect2D GetRenderArea(RenderingContext renderingContext)
    {
        Rect2D renderArea;
        if (CustomRenderArea.Extent.Width == 0 || CustomRenderArea.Extent.Height == 0)
            renderArea = new Rect2D(new Offset2D(0, 0), new Extent2D((uint)renderingContext.Width, (uint)renderingContext.Height));
        else
            renderArea = CustomRenderArea;

        return renderArea;
    }
    #endregion
    
    
    #region RecreateFrameBuffers and Dispose
    /// <summary>
    /// Creates a new framebuffers that has the same width and height as the swap chain image size
    /// </summary>
    /// <param name="gpuSwapChain">GpuSwapChain object that is used to create swap chain image views and frame buffers</param>
    /// <param name="msaaColorAttachment">GpuImage with ColorAttachment usage flag (this GpuImage must be a multisampled image)</param>
    /// <param name="depthStencilAttachment">GpuImage with DepthStencilAttachment usage flag</param>
    [MemberNotNull(nameof(FrameBuffers))]
    public void RecreateFrameBuffers(GpuSwapChain gpuSwapChain, GpuImage? msaaColorAttachment = null, GpuImage? depthStencilAttachment = null)
    {
        CheckIfDisposed();

        DisposeFrameBuffers();

        var framebuffersCount = gpuSwapChain.ImagesCount;
        var vulkanDevice = GpuDevice!;
        var depthStencilImageView = depthStencilAttachment?.ImageView ?? ImageView.Null;
        var frameBufferName = Name?.Replace("RenderPass", "FrameBuffer");

        if (FrameBuffers == null || FrameBuffers.Length != framebuffersCount)
            FrameBuffers = new Framebuffer[framebuffersCount];

        if (msaaColorAttachment == null)
            vulkanDevice.CreateFrameBuffers(gpuSwapChain.ImageViews, depthStencilImageView, gpuSwapChain.Size.Width, gpuSwapChain.Size.Height, RenderPass, FrameBuffers!, frameBufferName);
        else
            vulkanDevice.CreateMultiSampledFrameBuffers(gpuSwapChain.ImageViews, msaaColorAttachment.ImageView, depthStencilImageView, gpuSwapChain.Size.Width, gpuSwapChain.Size.Height, RenderPass, FrameBuffers!, frameBufferName);

        __gpuSwapChain = gpuSwapChain;
        __finalImage = null;
    }

    /// <summary>
    /// Creates a new framebuffers that has the same width and height as finalColorAttachment
    /// </summary>
    /// <param name="finalColorAttachment">GpuImgae that has ColorAttachment ImageUsageFlags</param>
    /// <param name="msaaColorAttachment">GpuImage with ColorAttachment usage flag (this GpuImage must be a multisampled image)</param>
    /// <param name="depthStencilAttachment">GpuImage with DepthStencilAttachment usage flag</param>
    [MemberNotNull(nameof(FrameBuffers))]
    public void RecreateFrameBuffers(GpuImage finalColorAttachment, GpuImage? msaaColorAttachment, GpuImage? depthStencilAttachment)
    {
        CheckIfDisposed();

        DisposeFrameBuffers();

        var vulkanDevice = GpuDevice!;
        var depthStencilImageView = depthStencilAttachment?.ImageView ?? ImageView.Null;
        var frameBufferName = Name?.Replace("RenderPass", "FrameBuffer");

        if (FrameBuffers == null || FrameBuffers.Length != 1)
            FrameBuffers = new Framebuffer[1];

        var colorImageViews = new ImageView[] { finalColorAttachment.ImageView };
        if (msaaColorAttachment == null)
            vulkanDevice.CreateFrameBuffers(colorImageViews, depthStencilImageView, finalColorAttachment.Width, finalColorAttachment.Height, RenderPass, FrameBuffers!, frameBufferName);
        else
            vulkanDevice.CreateMultiSampledFrameBuffers(colorImageViews, msaaColorAttachment.ImageView, depthStencilImageView, finalColorAttachment.Width, finalColorAttachment.Height, RenderPass, FrameBuffers!, frameBufferName);

        __finalImage = finalColorAttachment;
        __gpuSwapChain = null;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var text = "GpuRenderPass";
        
        if (!string.IsNullOrEmpty(Name))
            text += " (" + Name + ")";

        if (__gpuSwapChain != null)
            text += " with gpuSwapChain " + (__gpuSwapChain.Name ?? "") + " (id: " + __gpuSwapChain.Id + ")";

        text += " FinalImageLayout: " + FinalImageLayout.ToString();
        
        if (IsDisposed) 
            text += " (disposed)";

        text += ")";

        return text;
    }


    /// <summary>
    /// Disposes framebuffers that were created by this GpuRenderPass class
    /// </summary>
    public void DisposeFrameBuffers()
    {
        var frameBuffers = FrameBuffers;

        if (frameBuffers == null)
            return;

        var gpuDevice = GpuDevice;
        for (var i = 0; i < frameBuffers.Length; i++)
        {
            if (frameBuffers[i].IsNotNull())
            {
                gpuDevice?.DisposeVulkanResourceOnMainThreadAfterFrameRendered(frameBuffers[i].Handle, typeof(Framebuffer));
                frameBuffers[i] = Framebuffer.Null;
            }
        }
    }


    /// <summary>
    /// Dispose RenderPass and framebuffers that were created by this GpuRenderPass class
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
        try
        {
            var gpuDevice = GpuDevice;
            if (__renderPassAndFrameBufferCreated && gpuDevice != null)
            {
                // when RenderPass and framebuffers were not created here, then RenderPass or framebuffers will not be disposed
                if (gpuDevice.Device.IsNotNull() && !gpuDevice.IsDisposed)
                {
                    DisposeFrameBuffers();

                    if (RenderPass != RenderPass.Null)
                    {
                        gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(RenderPass.Handle, typeof(RenderPass));
                        RenderPass = RenderPass.Null;
                    }

                    __renderPassAndFrameBufferCreated = false;
                }
            }
        
            if (disposing)
            {
                __finalImage = null;
                __gpuSwapChain = null;
                _renderingContext = null;
            }
        }
        catch
        {
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        CheckAndDispose(true);
    }
    #endregion
}
