/*
 * Fills the per-frame rendering context from the scene view and its scene. When
 * IsInitializingFromSceneView is true, it first copies the swap chain, render pass, depth, MSAA
 * and SSAA images, sizes and sample counts into the context, then picks the scene and scene-view
 * command buffers with their dirty flags. In both modes it then selects the descriptor sets for
 * the current in-flight frame, resets counters, and registers the frame and its fence with the GPU
 * device. Last, it lets custom effect techniques react before the frame renders, and its run time
 * is added to the prepare-render statistic.
 */
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.RenderingSteps;

public class InitializeRenderingStep : RenderingStep
{
    private static readonly string? LogSource = typeof(InitializeRenderingStep).FullName;

    /// <summary>
    /// When false, the swap chain and command buffer setup is skipped and the context keeps what it
    /// already held; descriptor sets, counters, fence registration and the technique callbacks
    /// still run.
    /// </summary>
    public bool IsInitializingFromSceneView { get; set; } = true;

    public InitializeRenderingStep(SceneView sceneView, string name = "InitializeRenderingStep", string? description = null)
        : base(sceneView, name, description)
    {
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override bool OnRun(RenderingContext renderingContext)
    {
        var sceneView = renderingContext.SceneView;
        // The scene is needed in both modes, because the lights descriptor sets and their
        // in-flight index come from it.
        var scene = sceneView.Scene ?? throw new SharpEngineException("Scene in sceneView is null");

        if (IsInitializingFromSceneView)
        {
            // All three must exist; the message names only the swap chain, but a missing render
            // pass or depth image throws it too.
            if (sceneView.SwapChain == null || sceneView.MainRenderPass == null || sceneView.DepthStencilImage == null)
                throw new SharpEngineException("SwapChain in sceneView is not initialized");

            // The render size from RenderWidth and RenderHeight is passed before the view size
            // from Width and Height, together with the sampling settings and images.
            renderingContext.UpdateSwapChain(sceneView.SwapChain, sceneView.DepthStencilImage, sceneView.MainRenderPass,
                                             new IntSize(sceneView.RenderWidth, sceneView.RenderHeight),
                                             new IntSize(sceneView.Width, sceneView.Height),
                                             sceneView.MultisampleCountFlags,
                                             sceneView.SupersamplingCount,
                                             sceneView.MSAAImage,
                                             sceneView.SSAAImage);


            // Get scene commandBuffer
            CommandBuffer sceneCommandBuffer;
            bool isSceneCommandBufferDirty;
            // Without per-frame scene command buffers, a null handle is paired with a false dirty
            // flag, so the context still gets a defined value for both.
            if (scene.IsSceneFrameCommandBufferSupported)
            {
                sceneCommandBuffer = scene.GetCurrentFrameCommandBuffer();
                isSceneCommandBufferDirty = scene.IsCurrentCommandBufferDirty();
            }
            else
            {
                sceneCommandBuffer = CommandBuffer.Null;
                isSceneCommandBufferDirty = false;
            }

            // Get commandBuffer of current SceneView
            var sceneViewCommandBuffer     = sceneView.GetCurrentPrimaryCommandBuffer();
            var isSceneViewCommandBufferDirty = sceneView.IsCurrentPrimaryCommandBufferDirty();

            renderingContext.UpdateCommandBuffers(sceneViewCommandBuffer, isSceneViewCommandBufferDirty, sceneCommandBuffer, isSceneCommandBufferDirty);
        }

        // Get descriptorSet for current frame from sceneView
        var sceneDescriptorSets = sceneView.SceneDescriptorSets;

        // The scene view's in-flight index picks this set, while the lights set uses the scene's
        // own CurrentInFlightFrameIndex at the next block; the two indexes are read separately.
        if (sceneDescriptorSets != null)
            renderingContext.SceneDescriptorSet = sceneDescriptorSets[sceneView.CurrentInFlightFrameIndex];
        else
            renderingContext.SceneDescriptorSet = DescriptorSet.Null;
    
        var lightsDescriptorSets = scene.AllLightsDescriptorSets;
        if (lightsDescriptorSets != null)
            renderingContext.AllLightsDescriptorSet = lightsDescriptorSets[scene.CurrentInFlightFrameIndex];
        else
            renderingContext.AllLightsDescriptorSet = DescriptorSet.Null;

        renderingContext.ResetCounters();



        var frameNumber = renderingContext.FrameNumber;
        // The same frame number is stored on the scene view, used to get the fence, and registered
        // with that fence on the GPU device.
        sceneView.LastSubmittedFrameNumber = frameNumber;

        // Get fence for frame
        var fence = sceneView.GetFenceForFrame(frameNumber);
        renderingContext.GpuDevice.AddSubmittedFrame(sceneView, frameNumber, fence);

        // The technique collection may be null; each technique is called only after the context
        // holds this frame's descriptor sets and counters.
        if (renderingContext.SceneView.customEffectTechniques != null)
        {
            foreach (var customEffectTechnique in renderingContext.SceneView.customEffectTechniques)
                customEffectTechnique.OnBeforeFrameRendering(renderingContext);
        }


        // The step only stops the loop by throwing; its return value is always true.
        return true; // It is safe to continue the rendering loop (run next rendering step)
    }

    public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
    {
        // Adds to the total rather than assigning it, so several steps reporting here in one frame
        // sum their times.
        renderingStatistics.PrepareRenderTimeMs += stepExecutionTimeInMilliseconds;
    }
}
