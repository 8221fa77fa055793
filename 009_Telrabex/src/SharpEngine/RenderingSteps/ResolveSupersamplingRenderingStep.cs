/*
 * Resolves supersampling by downsampling the SSAA intermediate image into the final-size render
 * area through a DownSamplePostProcess. The post process is created on the first run that gets
 * past all checks, using the current FilterType, and is disposed whenever FilterType changes so
 * that the next run rebuilds it with the new filter. Each run ends the active render pass, fills a
 * reused PostProcessRenderingContext with the command buffer, source image and SSAA resolve render
 * pass, then records the downsample.
 */
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.PostProcessing;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.RenderingSteps;

public class ResolveSupersamplingRenderingStep : RenderingStep
{
    private static readonly string _logCategoryName = typeof(ResolveSupersamplingRenderingStep).FullName;

    private DownSamplePostProcess? _supersamplingResolvingDownSamplePostProcess;

    private SupersamplingResolveFilterType _filterType = SupersamplingResolveFilterType.RotatedFilterSize5;

    public SupersamplingResolveFilterType FilterType
    {
        get => _filterType;
        set
        {
            // Returning on an equal value keeps the existing post process instead of disposing and
            // rebuilding it for no change.
            if (_filterType == value)
                return;

            _filterType = value;

            // Only disposal happens here; OnRun sees the null field and creates a new post process
            // with the new filter.
            if (_supersamplingResolvingDownSamplePostProcess != null)
            {
                _supersamplingResolvingDownSamplePostProcess.Dispose();
                _supersamplingResolvingDownSamplePostProcess = null;
            }
        }
    }

    /// <summary>
    /// Created once and reused on every run, with all its fields overwritten before each Render
    /// call.
    /// </summary>
    private readonly PostProcessRenderingContext _postProcessRenderingContext;

    public ResolveSupersamplingRenderingStep(SceneView sceneView, string name = "ResolveSupersamplingRenderingStep", string description = "")
        : base(sceneView, name, description)
    {
        _postProcessRenderingContext = new PostProcessRenderingContext();
    }

    protected override bool OnRun(RenderingContext renderingContext)
    {
        var usedSSAARenderPass = renderingContext.SceneView.SSAAResolveRenderPass;
        // This is the only exit that returns false; every other early exit returns true so
        // rendering continues with the next step.
        if (usedSSAARenderPass == null)
        {
            if (Log.Warn != null) Log.Warn.Write(_logCategoryName, "SSAA RenderPass is not created.");
            // SSAA RenderPass is not created
            return false;
        }

        if (!renderingContext.IsPrimaryCommandBufferDirty)
            return true; // nothing changed - we can continue with next rendering step

        // A SupersamplingCount of 0 or 1 leaves nothing to resolve, so no commands are recorded.
        if (renderingContext.SupersamplingCount <= 1)
            return true; // no supersampling - nothing to resolve

        if (renderingContext.SSAAImage == null || renderingContext.SSAAImage.ImageView.IsNull())
        {
            Log.Warn?.Write(_logCategoryName, Id, "SSAAImage intermediate image is not created."); // intermediate SSAA image is not created
            return true; // continue with rendering (but image will not be rendered)
        }

        var vkCore = renderingContext.GpuDevice.Vk;

        // First create SamplingResolvingDownSamplePostProcess

        if (_supersamplingResolvingDownSamplePostProcess == null)
        {
            // Creation happens only after every check has passed, so the post process is never
            // built for a run that records nothing.
            _supersamplingResolvingDownSamplePostProcess = new DownSamplePostProcess(FilterType);
            _supersamplingResolvingDownSamplePostProcess.InitializeResources(SceneView);
        }

        var renderCommandBuffer = renderingContext.CurrentPrimaryCommandBuffer;

        // End any active render passes (for example, when previous rendering step already rendred objects in forward rendering mode)
        if (renderingContext.CurrentGpuRenderPass != null)
            renderingContext.CurrentGpuRenderPass.EndRenderPass(renderingContext);
        else
        {
            // When no GpuRenderPass object tracks the open pass, the Vulkan end command is
            // recorded directly and the context is told that the pass has ended.
            vkCore.CmdEndRenderPass(renderCommandBuffer);
            renderingContext.EndRenderPass();
        }

        _postProcessRenderingContext.RenderingContext = renderingContext;
        _postProcessRenderingContext.PostProcessCommandBuffer = renderCommandBuffer;

        // No FrameBuffer - render to main back buffer
        _postProcessRenderingContext.RenderArea = new Rect2D(new Offset2D(0, 0), new Extent2D((uint)renderingContext.FinalWidth, (uint)renderingContext.FinalHeight));

        _postProcessRenderingContext.SourceImageView = renderingContext.SSAAImage.ImageView;
        // The source keeps the SSAA image size while the render area uses FinalWidth and
        // FinalHeight; the downsample maps the larger image onto the smaller area.
        _postProcessRenderingContext.SourceImageSize = new(renderingContext.SSAAImage.Width, renderingContext.SSAAImage.Height); // The size of resized SSAA intermediate image

        _postProcessRenderingContext.GpuRenderPass = usedSSAARenderPass;

        _supersamplingResolvingDownSamplePostProcess.Render(_postProcessRenderingContext);

        return true;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        // The post process is released only on explicit disposal, not from a finalizer path.
        if (disposing && _supersamplingResolvingDownSamplePostProcess != null)
        {
            _supersamplingResolvingDownSamplePostProcess.Dispose();
            _supersamplingResolvingDownSamplePostProcess = null;
        }
    }
}
