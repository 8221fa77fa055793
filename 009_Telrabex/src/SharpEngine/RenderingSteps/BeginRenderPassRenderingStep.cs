using System.Linq;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.RenderingSteps;

/// <summary>
/// BeginRenderPassRenderingStep begins recording the primary command buffer and starts a render pass in it.
/// A RenderingStep that ends a render pass must follow this rendering step.
/// </summary>
/// <remarks>
/// <para>
/// The render pass is started with SecondaryCommandBuffers subpass contents, so the rendering that is recorded
/// to SecondaryCommandBuffers is executed inside this render pass in the PrimaryCommandBuffer.
/// </para>
/// <para>
/// When CustomRenderPass and CustomFramebuffer are not set, the CustomGpuRenderPass or the main render pass is used.
/// </para>
/// </remarks>
public sealed class BeginRenderPassRenderingStep : RenderingStep
{
    private static readonly string s_className = typeof(BeginRenderPassRenderingStep).FullName!;

    private Color4? _customBackgroundColor;
    private bool _alphaPreMultiplyBackgroundColor = true;
    private float? _customDepthClearValue;
    private uint? _customStencilClearValue;
    private bool _automaticallyEndPreviouslyStartedRenderingPass;
    private GpuRenderPass? _customGpuRenderPass;
    private RenderPass _customRenderPass;
    private Framebuffer _customFramebuffer;


    /// <summary>
    /// Gets or sets a custom background color that is used to clear the newly started render pass.
    /// When null, the BackgroundColor of the SceneView is used.
    /// </summary>
    public Color4? CustomBackgroundColor
    {
        get { return _customBackgroundColor; }
        set { _customBackgroundColor = value; }
    }

    /// <summary>
    /// Gets or sets a value is BackgroundColor alpha should be pre multiplied to RGB values.
    /// </summary>
    public bool AlphaPreMultiplyBackgroundColor
    {
        get { return _alphaPreMultiplyBackgroundColor; }
        set { _alphaPreMultiplyBackgroundColor = value; }
    }

    /// <summary>
    /// Gets or sets a custom depth clear value for a newly started render pass
    /// </summary>
    public float? CustomDepthClearValue
    {
        get { return _customDepthClearValue; }
        set { _customDepthClearValue = value; }
    }

    /// <summary>
    /// Gets or sets a custom stencil clear value for a newly started render pass
    /// </summary>
    public uint? CustomStencilClearValue
    {
        get { return _customStencilClearValue; }
        set { _customStencilClearValue = value; }
    }

    /// <summary>
    /// Gets or sets whether there can be only one rendering pass active at a time.
    /// Starting another render pass, will then automatically end the currently started render pass.
    /// </summary>
    public bool AutomaticallyEndPreviouslyStartedRenderingPass
    {
        get { return _automaticallyEndPreviouslyStartedRenderingPass; }
        set { _automaticallyEndPreviouslyStartedRenderingPass = value; }
    }

    /// <summary>
    /// Gets or sets a custom GpuRenderPass that will be used to create a new render pass in a command buffer
    /// </summary>
    public GpuRenderPass? CustomGpuRenderPass
    {
        get { return _customGpuRenderPass; }
        set { _customGpuRenderPass = value; }
    }

    /// <summary>
    /// Gets or sets a custom RenderPass that will be used to create a new render pass in a command buffer.
    /// Also CustomFramebuffer must be set.
    /// </summary>
    /// <remarks>
    /// Note that CustomRenderPass (with CustomFramebuffer) has higher priority then CustomGpuRenderPass.
    /// </remarks>
    public RenderPass CustomRenderPass
    {
        get { return _customRenderPass; }
        set { _customRenderPass = value; }
    }

    /// <summary>
    /// Gets or sets a custom Framebuffer that is used together with CustomRenderPass.
    /// </summary>
    public Framebuffer CustomFramebuffer
    {
        get { return _customFramebuffer; }
        set { _customFramebuffer = value; }
    }

    /// <summary>
    /// BeginRenderPassRenderingStep constructor
    /// </summary>
    /// <param name="sceneView">SceneView</param>
    /// <param name="name">Rendering step name</param>
    /// <param name="description">Optional description</param>
    public BeginRenderPassRenderingStep(SceneView sceneView, string name = "BeginRenderPassRenderingStep", string? description = null)
        : base(sceneView, name, description)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    protected override unsafe bool OnRun(RenderingContext renderingContext)
    {
        var currentCommandBuffer = renderingContext.CurrentPrimaryCommandBuffer;
        var vkApi = renderingContext.GpuDevice.Vk;

        if (!renderingContext.IsPrimaryCommandBufferDirty)
        {
            // If PrimaryCommandBuffer is not dirty (if it is used from cache, do nothing and return true to run next step)
            return true;
        }

        // End previously started render pass
        if (AutomaticallyEndPreviouslyStartedRenderingPass && renderingContext.IsRenderPassRenderingStarted)
        {
            if (renderingContext.CurrentGpuRenderPass != null)
            {
                renderingContext.CurrentGpuRenderPass.EndRenderPass(renderingContext);
            }
            else
            {
                vkApi.CmdEndRenderPass(currentCommandBuffer);
                renderingContext.EndRenderPass();
            }
        }

        // Begin recording the PrimaryCommandBuffer
        renderingContext.SceneView.BeginRecordingPrimaryCommandBuffer(renderingContext);

        // Begin recording the SceneFrameCommandBuffer?
        if (renderingContext.IsSceneFrameCommandBufferSupported && renderingContext.IsFrameCommandBufferDirty)
        {
            renderingContext.Scene.BeginRecordingSceneCommandBuffer(renderingContext);
        }
        
        // Start new render passes in the newly started CommandBuffer
        var backgroundColor = CustomBackgroundColor ?? renderingContext.SceneView.BackgroundColor;

        // We need to pre-multiply the color with alpha
        // If we do this in BlendingCompositeEffect, then we would get artifacts
        var alphaPreMultiplyFactor = AlphaPreMultiplyBackgroundColor 
                                       ? backgroundColor.Alpha 
                                       : 1f;

        backgroundColor = new Color4(backgroundColor.Red   * alphaPreMultiplyFactor,
                                     backgroundColor.Green * alphaPreMultiplyFactor,
                                     backgroundColor.Blue  * alphaPreMultiplyFactor,
                                     backgroundColor.Alpha);

        int width;
        int height;

        if (CustomRenderPass != RenderPass.Null && CustomFramebuffer != Framebuffer.Null)
        {
            // Custom render pass (and custom frame buffer)
            bool isMultiSampling = renderingContext.MultisampleCount > SampleCountFlags.SampleCount1;

            var clearPixelAttachmentsCount = isMultiSampling ? 3 : 2;
            var clearValues = stackalloc ClearValue[clearPixelAttachmentsCount];
            clearValues[0].Color        = new ClearColorValue(backgroundColor.Red, backgroundColor.Green, backgroundColor.Blue, backgroundColor.Alpha);
            clearValues[1].DepthStencil = new ClearDepthStencilValue(CustomDepthClearValue ?? 1, CustomStencilClearValue ?? 0);

            if (isMultiSampling)
                clearValues[2].Color = new ClearColorValue(0f, 0f, 0f, 1f);
            
            width = renderingContext.Width;
            height = renderingContext.Height;

            var renderPassBeginInfo = new RenderPassBeginInfo()
            {
                SType           = StructureType.RenderPassBeginInfo,
                Framebuffer     = CustomFramebuffer,
                RenderPass      = CustomRenderPass,
                ClearValueCount = (uint)clearPixelAttachmentsCount,
                PClearValues    = clearValues,

                RenderArea      = new Rect2D(new Offset2D(0, 0),
                                             new Extent2D((uint)width, (uint)height))
            };

            vkApi.CmdBeginRenderPass(currentCommandBuffer, &renderPassBeginInfo, SubpassContents.SecondaryCommandBuffers);


            // Set CustomRenderPass and CustomFramebuffer, so these values are available to the following rendering steps
            renderingContext.BeginRenderPass(CustomRenderPass, CustomFramebuffer, renderingContext.Width, renderingContext.Height);
        }
        else
        {
            var gpuRenderPassToUse = CustomGpuRenderPass ?? renderingContext.MainRenderPass;

            if (gpuRenderPassToUse != null)
            {
                gpuRenderPassToUse.ClearColor        = backgroundColor;
                gpuRenderPassToUse.ClearDepthValue   = CustomDepthClearValue ?? 1;
                gpuRenderPassToUse.ClearStencilValue = CustomStencilClearValue ?? 0;

                gpuRenderPassToUse.BeginRenderPass(renderingContext);

                var renderArea = gpuRenderPassToUse.GetRenderArea(renderingContext);

                width  = (int)renderArea.Extent.Width;
                height = (int)renderArea.Extent.Height;
            }
            else
            {
                width  = 0;
                height = 0;
            }
        }


        if (width > 0 && height > 0)
        {
            // Set the Viewport to the current command buffer
            var vp = new Viewport(0f, 0f, width, height, 0f, 1f);
            renderingContext.GpuDevice.SetViewport(renderingContext, currentCommandBuffer, vp, true);  // resetOffsetOrigin = true

            // Set the Scissor to the current command buffer
            var scissor = new Rect2D(new Offset2D(0, 0), new Extent2D((uint)width, (uint)height));
            vkApi.CmdSetScissor(currentCommandBuffer, 0, 1, &scissor);
        }
        else
        {
            Log.Warn?.Write(s_className, ApplicationStrings.RenderingStep_RenderRssAreZero);
        }

        return true; // run next rendering step
    }

    public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
    {
        renderingStatistics.PrepareRenderTimeMs += stepExecutionTimeInMilliseconds;
    }
}
