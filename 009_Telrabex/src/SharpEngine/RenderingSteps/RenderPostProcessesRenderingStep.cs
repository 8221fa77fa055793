/*
 * Runs a chain of post-process effects by alternating between the current swap-chain image and one
 * intermediate GpuImage of the same size and format. OnRun ends any active render pass and creates
 * or resizes the intermediate image. Depending on whether the effect count is odd or even, it then
 * either copies the swap-chain image into that image or readies it as a color attachment, so the
 * last effect always reads the intermediate image and writes the swap chain through the final
 * render pass. Up to three render passes are cached and rebuilt when the swap chain, its first
 * image view, the intermediate image or the final layout changes.
 */
using System;
using System.Collections.Generic;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.PostProcessing;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.RenderingSteps;

/// <summary>
/// RenderPostProcessesRenderingStep executes PostProcessBase objects with their Render method.
/// <para>
/// By default, it uses PostProcesses defined on SceneView object, but it can also be used
/// with CustomPostProcesses to define post processings outside the default SceneView rendering.
/// </para>
/// </summary>
public class RenderPostProcessesRenderingStep : RenderingStep
{
    /// <summary>
    /// A non-null list replaces SceneView.PostProcesses even when empty, in which case OnRun
    /// returns without recording anything.
    /// </summary>
    public List<PostProcessBase>? CustomPostProcesses { get; set; }

    /// <summary>
    /// Intermediate image that effects alternately read (Sampled) and write (ColorAttachment), and
    /// that receives the swap-chain copy (TransferDst). It is kept across runs and recreated only
    /// when width, height or format change.
    /// </summary>
    private GpuImage? _previousPostProcessImage;
    /// <summary>
    /// _postProcessRenderPass1 renders into the intermediate image and _postProcessRenderPass2 into
    /// the swap chain. _finalPostProcessRenderPass also renders into the swap chain but ends in the
    /// layout chosen for presentation or offscreen use.
    /// </summary>
    private GpuRenderPass? _postProcessRenderPass1;
    private GpuRenderPass? _postProcessRenderPass2;
    private GpuRenderPass? _finalPostProcessRenderPass;

    /// <summary>
    /// Swap chain, its first image view and the final layout at the time the passes were last
    /// built, compared on each run to decide whether frame buffers or passes must be rebuilt.
    /// </summary>
    private GpuSwapChain? _previousSwapChain;
    private ImageView _previousSwapChainImageView;
    private ImageLayout _previousFinalPassImageLayout;

    /// <summary>
    /// A single context instance is reused for every effect and every run; its fields are
    /// overwritten before each Render call.
    /// </summary>
    private PostProcessRenderingContext _postProcessRenderingContext;


    private static readonly string ClassNameStr = typeof(RenderPostProcessesRenderingStep).FullName;


    public RenderPostProcessesRenderingStep(SceneView sceneView, string name = "RenderPostProcessesRenderingStep", string? description = null) 
        : base(sceneView, name, description)
    {
        // Create reusable objects
        _postProcessRenderingContext = new PostProcessRenderingContext();
    }

    protected override bool OnRun(RenderingContext renderingContext)
    {
        if (!renderingContext.IsPrimaryCommandBufferDirty)
            return true;

        int postProcessesCount = CustomPostProcesses?.Count ?? SceneView.PostProcesses.Count;

        if (postProcessesCount == 0)
            return true;

        var device = renderingContext.GpuDevice;
        var vk = device.Vk;

        var width = renderingContext.Width;
        var height = renderingContext.Height;

        var swapChainFormat = renderingContext.SwapChainFormat;
        var swapChain = renderingContext.SwapChain!; // must not be null for 3D rendering

        int currentSwapChainImageIndex = renderingContext.CurrentSwapChainImageIndex;

        var primaryCommandBuffer = renderingContext.CurrentPrimaryCommandBuffer;

        // Odd counts start from a copy of the swap-chain image; even counts start by rendering
        // from the swap chain into the intermediate image. For example, with 3 effects: copy,
        // effect 0 reads intermediate and writes swap chain, effect 1 reads swap chain and writes
        // intermediate, effect 2 reads intermediate and writes swap chain.
        bool usePostProcessImage2AsFirstTarget = ((postProcessesCount % 2) == 1);
        
        // If the surface is null, then the rendering is done to some offscreen image (FrameBufferImage is used as render target)
        // Otherwise, we use SwapChain's images
        var finalSourceImageLayout = SceneView.Surface.IsNull()
                                         ? ImageLayout.TransferSrcOptimal
                                         : ImageLayout.PresentSrc;

        // The copy and layout barriers recorded below are issued outside a render pass, so an
        // active one is ended first.
        if (renderingContext.CurrentGpuRenderPass is not null)
            renderingContext.CurrentGpuRenderPass.EndRenderPass(renderingContext);


        if (_previousPostProcessImage is not null)
        {
            // For example, a window resized from 1920x1080 to 1280x720, or a change of swap-chain
            // format, disposes the old image so a new one is created below.
            if (_previousPostProcessImage.Width != width || _previousPostProcessImage.Height != height || _previousPostProcessImage.ImageCreateInfo.Format != swapChainFormat)
            {
                // Resize is needed
                _previousPostProcessImage.Dispose();
                _previousPostProcessImage = null;
            }
        }


        bool recreatedPostProcessImage;

        if (_previousPostProcessImage is null)
        {
            // Create _postProcessImage1 that will be used as target for PostProcesses rendering
            _previousPostProcessImage = new GpuImage(device, width, height, swapChainFormat,
                                                     ImageUsageFlags.TransferDst | ImageUsageFlags.Sampled | ImageUsageFlags.ColorAttachment,
                                                     MemoryPropertyFlags.DeviceLocal, mipsCount: 1)
            {
                IsPreMultipliedAlpha = true // We always use PreMultipliedAlpha
            };

            recreatedPostProcessImage = true;
        }
        else
        {
            recreatedPostProcessImage = false;
        }

        // Copy swap chain to _postProcessImage
        if (usePostProcessImage2AsFirstTarget)
        {
            // With an odd count the first effect samples the intermediate image, so it must first
            // hold the swap-chain contents.
            swapChain.CopySwapChain(primaryCommandBuffer, currentSwapChainImageIndex, _previousPostProcessImage);
        }
        else if (_previousPostProcessImage.imageLayout != ImageLayout.ColorAttachmentOptimal)
        {
            // With an even count the first effect writes into the intermediate image through
            // _postProcessRenderPass1, so it only needs the color attachment layout.
            device.InsertImageMemoryBarrier(primaryCommandBuffer, _previousPostProcessImage, ImageLayout.ColorAttachmentOptimal);
        }

        // Update PostProcessRenderingContext
        _postProcessRenderingContext.RenderingContext = renderingContext;
        _postProcessRenderingContext.PostProcessCommandBuffer = primaryCommandBuffer;
        _postProcessRenderingContext.RenderArea = new Rect2D(new Offset2D(0, 0), new Extent2D((uint)width, (uint)height));
        _postProcessRenderingContext.SourceImageSize = new IntSize(width, height);

        
        // Check if each of the GpuRenderPass needs to update its FrameBuffers
        if (_previousSwapChain != swapChain)
            DisposeRenderPasses();

        bool renderToPostProcessImage;

        // A single effect reads the copied image and writes through the final pass only, so both
        // intermediate passes are released.
        if (postProcessesCount == 1)
        {
            renderToPostProcessImage = false;

            if (_postProcessRenderPass1 is not null)
            {
                _postProcessRenderPass1.Dispose();
                _postProcessRenderPass1 = null;
            }

            if (_postProcessRenderPass2 is not null)
            {
                _postProcessRenderPass2.Dispose();
                _postProcessRenderPass2 = null;
            }
        }
        else
        {
            // True for even counts, so the first effect writes into the intermediate image; false
            // for odd counts, where the first effect already reads it.
            renderToPostProcessImage = (postProcessesCount % 2) == 0;

            if (_postProcessRenderPass1 is not null)
            {
                // This pass targets the intermediate image, so its frame buffers depend only on
                // whether that image was recreated in this run.
                if (recreatedPostProcessImage)
                    _postProcessRenderPass1.RecreateFrameBuffers(_previousPostProcessImage, null, null);
            }
            else
            {
                _postProcessRenderPass1 = new GpuRenderPass(device, _previousPostProcessImage, ImageLayout.ShaderReadOnlyOptimal, isForPostProcessing: true, hasPresentToSurface: false);
            }

            // We need second _postProcessRenderPass only when there are more than 2 post processes
            if (postProcessesCount > 2)
            {
                if (_postProcessRenderPass2 is not null)
                {
                    // These checks rely on _previousSwapChain and _previousSwapChainImageView
                    // still holding the old values; those are updated only later, in the final
                    // pass handling.
                    if (_previousSwapChain != swapChain || _previousSwapChainImageView != swapChain.ImageViews[0])
                        _postProcessRenderPass2.RecreateFrameBuffers(swapChain, null, null);
                }
                else
                {
                    _postProcessRenderPass2 = new GpuRenderPass(device, swapChain, ImageLayout.ShaderReadOnlyOptimal, isForPostProcessing: true, hasPresentToSurface: false);
                }
            }
            else if (_postProcessRenderPass2 is not null)
            {
                _postProcessRenderPass2.Dispose();
                _postProcessRenderPass2 = null;
            }
        }



        // First check if final _finalPostProcessRenderPass needs to be recreated because the last PostProcess ImageLayout has changed
        if (_finalPostProcessRenderPass is not null)
        {
            // RenderPass needs to be recreated when its final image layout is different than the target ImageLayout of the PostProcess RenderPasses
            if (_previousFinalPassImageLayout != finalSourceImageLayout)
            {
                _finalPostProcessRenderPass.Dispose();
                _finalPostProcessRenderPass = null;
            }
            else if (_previousSwapChain != swapChain || _previousSwapChainImageView != swapChain.ImageViews[0])
            {
                // With an unchanged final layout only the frame buffers are rebuilt when the swap
                // chain or its first image view differs.
                _finalPostProcessRenderPass.RecreateFrameBuffers(swapChain, null, null);

                // Update meta data
                _previousSwapChainImageView = swapChain.ImageViews[0];
                _previousSwapChain = swapChain;
            }
        }
        
        // Reached on the first run, after a final layout change, or after DisposeRenderPasses. The
        // metadata is stored only together with a newly built or rebuilt final pass.
        if (_finalPostProcessRenderPass is null)
        {            
            _finalPostProcessRenderPass = new GpuRenderPass(device, swapChain, finalSourceImageLayout, isForPostProcessing: true, hasPresentToSurface: false);

            // Update meta data
            _previousFinalPassImageLayout = finalSourceImageLayout;
            _previousSwapChainImageView = swapChain.ImageViews[0];
            _previousSwapChain = swapChain;
        }



        // Render all PostProcesses

        ImageView sourceImageView;
        GpuRenderPass gpuRenderPass;
        ImageLayout sourceImageNewLayout, sourceImageTargetLayout;

        for (int i = 0; i < postProcessesCount; i++)
        {
            // The last effect always samples the intermediate image and writes the swap chain, so
            // the swap-chain image becomes a color attachment and the intermediate image
            // shader-readable.
            if (i == postProcessesCount - 1)
            {
                sourceImageView = _previousPostProcessImage.ImageView;
                gpuRenderPass = _finalPostProcessRenderPass;
                sourceImageNewLayout = ImageLayout.ColorAttachmentOptimal;
                sourceImageTargetLayout = ImageLayout.ShaderReadOnlyOptimal;
            }
            else if (renderToPostProcessImage)
            {
                // The swap-chain image is sampled and the intermediate image becomes the target of
                // _postProcessRenderPass1.
                sourceImageView = swapChain.ImageViews[currentSwapChainImageIndex];
                gpuRenderPass = _postProcessRenderPass1!;
                sourceImageNewLayout = ImageLayout.ShaderReadOnlyOptimal;
                sourceImageTargetLayout = ImageLayout.ColorAttachmentOptimal;
            }
            else
            {
                sourceImageView = _previousPostProcessImage.ImageView;
                gpuRenderPass = _postProcessRenderPass2!;
                // Undefined marks that the swap-chain image keeps its current layout while it is
                // the target of _postProcessRenderPass2 and the intermediate image is sampled.
                sourceImageNewLayout = ImageLayout.Undefined;
                sourceImageTargetLayout = ImageLayout.ShaderReadOnlyOptimal;
            }

            if (sourceImageNewLayout != ImageLayout.Undefined)
                swapChain.InsertImageMemoryBarrier(primaryCommandBuffer, currentSwapChainImageIndex, sourceImageNewLayout);
            
            // A barrier is recorded only when the tracked layout of the intermediate image differs
            // from the one this effect needs.
            if (_previousPostProcessImage.imageLayout != sourceImageTargetLayout)
                device.InsertImageMemoryBarrier(primaryCommandBuffer, _previousPostProcessImage, sourceImageTargetLayout);

            _postProcessRenderingContext.SourceImageView = sourceImageView;
            _postProcessRenderingContext.GpuRenderPass = gpuRenderPass;

            var postProcess = CustomPostProcesses is not null
                                  ? CustomPostProcesses[i]
                                  : SceneView.PostProcesses[i];

            // A disposed effect aborts the whole run with ObjectDisposedException carrying its
            // Name.
            if (postProcess.IsDisposed)
                throw new ObjectDisposedException($"PostProcess {postProcess.Name} is disposed");


            // Finally call Render method of the PostProcess
            postProcess.Render(_postProcessRenderingContext);

            
            // Alternates source and target for the next effect; the last iteration takes its own
            // branch regardless of this flag.
            renderToPostProcessImage = !renderToPostProcessImage;
        }
        
        return true;
    }

    public override string ToString()
    {
        // GetType().Name reports a derived class name when subclassed. For example, effects A and
        // B on a disabled step append ": post processes = A, B [not enabled]".
        string baseStr = $"{GetType().Name}, Name=\"{Name}\"";

        int postProcessesCount = CustomPostProcesses?.Count ?? SceneView.PostProcesses.Count;

        if (postProcessesCount > 0)
        {
            baseStr += ": post processes = ";
            for (int i = 0; i < postProcessesCount; i++)
            {
                if (i > 0)
                    baseStr += ", ";

                if (CustomPostProcesses is not null)
                    baseStr += CustomPostProcesses[i].Name;
                else
                    baseStr += SceneView.PostProcesses[i].Name;
            }
        }

        if (!IsEnabled)
            baseStr += " [not enabled]";

        return baseStr;
    }

    /// <summary>
    /// Releases the cached render passes only; the intermediate image and the swap-chain metadata
    /// are left as they are.
    /// </summary>
    private void DisposeRenderPasses()
    {
        if (_postProcessRenderPass2 is not null)
        {
            _postProcessRenderPass2.Dispose();
            _postProcessRenderPass2 = null;
        }

        if (_postProcessRenderPass1 is not null)
        {
            _postProcessRenderPass1.Dispose();
            _postProcessRenderPass1 = null;
        }

        if (_finalPostProcessRenderPass is not null)
        {
            _finalPostProcessRenderPass.Dispose();
            _finalPostProcessRenderPass = null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        DisposeRenderPasses();

        if (_previousPostProcessImage is not null)
        {
            _previousPostProcessImage.Dispose();
            _previousPostProcessImage = null;
        }
            

        // The swap chain is not disposed here; only the reference is dropped.
        _previousSwapChain = null;

        base.Dispose(disposing);
    }
}
