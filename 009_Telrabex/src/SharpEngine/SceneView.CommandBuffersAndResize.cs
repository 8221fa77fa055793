using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.RenderingSteps;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Buffer = System.Buffer;
using Result = Telrabex.Vulkan.Result;

namespace Telrabex.SharpEngine;

public partial class SceneView : SceneComponent, IDisposable
{
    private void CreateRenderPasses(VulkanDevice gpuDevice, GpuSwapChain gpuSwapChain)
    {
        var imagesUsedByShader = PostProcesses.Count;
        var mainRenderPassFinalImageLayout = GetPrimaryImageLayout(imagesUsedByShader);
        var ssaaResolveRenderPassFinalLayout = GetFinalImageLayout(mainRenderPassFinalImageLayout);

        var isDepthPrePassEnabled = this.Scene.IsDepthPrePassEnabled();

        if (MSAAImage != null)
        {
            if (SSAAImage != null)
            {
                // MSAA + SSAA + BackBuffer
                // First render to MSAA, resolve to SSAA, render filters, resolve to BackBuffer, and show on screen

                if (backgroundRenderPass == null)
                {
                    var renderPassName = string.IsNullOrEmpty(Name) ? "MSAA + SSAA + BackBuffer" : Name + "|MSAA + SSAA + BackBuffer";
                    backgroundRenderPass = new GpuRenderPass(gpuDevice, SSAAImage, MSAAImage, DepthStencilImage, ssaaResolveRenderPassFinalLayout, clearOnStart, clearColorAttachment: true, hasPresentToSurface: isDepthPrePassEnabled, name: renderPassName);
                }
                else
                {
                    backgroundRenderPass.RecreateFrameBuffers(SSAAImage, MSAAImage, DepthStencilImage);
                }

                MainRenderPass = backgroundRenderPass;


                if (SSAAResolveRenderPass == null)
                {
                    var renderPassName = string.IsNullOrEmpty(Name) ? "SSAA Resolve to BackBuffer" : Name + "|SSAA Resolve to BackBuffer";
                    SSAAResolveRenderPass = new GpuRenderPass(gpuDevice, gpuSwapChain, msaaColorAttachment: null, depthStencilAttachment: null, finalImageLayout: mainRenderPassFinalImageLayout, clearOnStart, clearColorAttachment: false, hasPresentToSurface: isDepthPrePassEnabled, name: renderPassName);
                }
                else
                {
                    SSAAResolveRenderPass.RecreateFrameBuffers(gpuSwapChain);
                }
            }
            else
            {
                // MSAA + BackBuffer
                // First render to MSAA, then resolve to BackBuffer, render filters, and show on screen

                if (msaaRenderPass == null)
                {
                    var renderPassName = string.IsNullOrEmpty(Name) ? "MSAA + BackBuffer" : Name + "|MSAA + BackBuffer";
                    msaaRenderPass = new GpuRenderPass(gpuDevice, gpuSwapChain, MSAAImage, DepthStencilImage, ssaaResolveRenderPassFinalLayout, clearOnStart, clearColorAttachment: true, hasPresentToSurface: isDepthPrePassEnabled, name: renderPassName);
                }
                else
                {
                    msaaRenderPass.RecreateFrameBuffers(gpuSwapChain, MSAAImage, DepthStencilImage);
                }

                MainRenderPass = msaaRenderPass;
            }
        }
        else
        {
            if (SSAAImage != null)
            {
                // SSAA + BackBuffer
                // First render to SSAA image, then render filters, then resolve to backbuffer and show on screen

                if (objectsRenderPass == null)
                {
                    var renderPassName = string.IsNullOrEmpty(Name) ? "SSAA + BackBuffer" : Name + "|SSAA + BackBuffer";
                    objectsRenderPass = new GpuRenderPass(gpuDevice, SSAAImage, msaaColorAttachment: null, DepthStencilImage, ssaaResolveRenderPassFinalLayout, clearOnStart, clearColorAttachment: true, hasPresentToSurface: isDepthPrePassEnabled, name: renderPassName);
                }
                else
                {
                    objectsRenderPass.RecreateFrameBuffers(SSAAImage, msaaColorAttachment: null, DepthStencilImage);
                }

                MainRenderPass = objectsRenderPass;

                if (SSAAResolveRenderPass == null)
                {
                    var renderPassName = string.IsNullOrEmpty(Name) ? "SSAA Resolve to BackBuffer" : Name + "|SSAA Resolve to BackBuffer";
                    SSAAResolveRenderPass = new GpuRenderPass(gpuDevice, gpuSwapChain, depthStencilAttachment: null, finalImageLayout: mainRenderPassFinalImageLayout, clearOnStart, clearColorAttachment: false, hasPresentToSurface: isDepthPrePassEnabled, name: renderPassName);
                }
                else
                {
                    SSAAResolveRenderPass.RecreateFrameBuffers(gpuSwapChain);
                }
            }
            else
            {
                // BackBuffer
                // Render directly to backbuffer and show on screen

                if (overlayRenderPass == null)
                {
                    var renderPassName = string.IsNullOrEmpty(Name) ? "BackBuffer" : Name + "|BackBuffer";
                    overlayRenderPass = new GpuRenderPass(gpuDevice, gpuSwapChain, DepthStencilImage, mainRenderPassFinalImageLayout, clearOnStart, clearColorAttachment: true, hasPresentToSurface: isDepthPrePassEnabled, name: renderPassName);
                }
                else
                {
                    overlayRenderPass.RecreateFrameBuffers(gpuSwapChain, msaaColorAttachment: null, DepthStencilImage);
                }

                MainRenderPass = overlayRenderPass;
            }
        }
    }

    private ImageLayout GetPrimaryImageLayout(int imagesUsedByShader)
    {
        var hasPostProcessEffects = imagesUsedByShader > 0;

        var renderPassFinalImageLayout = hasPostProcessEffects
            ? (imagesUsedByShader % 2 == 1 ? ImageLayout.TransferSrcOptimal : ImageLayout.ShaderReadOnlyOptimal)
            : Surface.IsNull() ? ImageLayout.TransferSrcOptimal : ImageLayout.PresentSrc;

        return renderPassFinalImageLayout;
    }

    private ImageLayout GetFinalImageLayout(ImageLayout renderPassFinalImageLayout)
    {
        if (SSAAImage == null)
        {
            return renderPassFinalImageLayout;
        }

        return ImageLayout.ShaderReadOnlyOptimal;
    }

    private int GetCommandBufferIndex(int swapChainImageIndex, int inFlightFrameIndex)
    {
        if (this.Scene.IsSceneFrameCommandBufferSupported)
        {
            return inFlightFrameIndex * SwapChainImagesCount + swapChainImageIndex;
        }

        return swapChainImageIndex;
    }

    public CommandBuffer GetCurrentPrimaryCommandBuffer()
    {
        return GetPrimaryCommandBuffer(swapChainImageIndex: CurrentSwapChainImageIndex, inFlightFrameIndex: CurrentInFlightFrameIndex);
    }

    public CommandBuffer GetPrimaryCommandBuffer(int swapChainImageIndex, int inFlightFrameIndex)
    {
        if (commandBuffers == null)
        {
            return CommandBuffer.Null;
        }

        var imageIndex = GetCommandBufferIndex(swapChainImageIndex, inFlightFrameIndex);

        return commandBuffers[imageIndex];
    }

    public bool IsCurrentPrimaryCommandBufferDirty()
    {
        return IsPrimaryCommandBufferDirty(swapChainImageIndex: CurrentSwapChainImageIndex, inFlightFrameIndex: CurrentInFlightFrameIndex);
    }

    public bool IsPrimaryCommandBufferDirty(int swapChainImageIndex, int inFlightFrameIndex)
    {
        if (commandBuffersInUse == null)
        {
            return false;
        }

        var imageIndex = GetCommandBufferIndex(swapChainImageIndex, inFlightFrameIndex);

        return commandBuffersInUse[imageIndex];
    }

    private void MarkPrimaryCommandBuffersDirty()
    {
        if (commandBuffersInUse == null)
        {
            return;
        }

        // Mark all primary command buffers as dirty
        for (var i = 0; i < commandBuffersInUse.Length; i++) 
        {
            commandBuffersInUse[i] = true;
        }
    }

    public unsafe void ExecuteSceneFrameCommandBuffer(RenderingContext renderingContext)
    {
        if (!renderingContext.IsRecordingPrimaryCommandBuffer)
        {
            throw new InvalidOperationException("Cannot ExecuteSecondaryCommandBuffer when primary command buffer is recording");
        }

        if (renderingContext.Scene.IsRecordingCurrentFrameCommandBuffer)
        {
            // In some situations we did not call EndRecordingSceneCommandBuffer before calling the EndRecordingPrimaryCommandBuffer
            renderingContext.Scene.EndRecordingSceneCommandBuffer(renderingContext);
        }

        var vkCore = renderingContext.GpuDevice.Vk;

        // The command buffer that is currently recording
        var primaryCommandBuffer = GetCurrentPrimaryCommandBuffer();

        var sceneFrameCommandBuffer = renderingContext.CurrentSceneFrameCommandBuffer;
        vkCore.CmdExecuteCommands(primaryCommandBuffer, 1, &sceneFrameCommandBuffer);
    }

    public unsafe void BeginRecordingPrimaryCommandBuffer(RenderingContext renderingContext)
    {
        if (IsRecordingCurrentPrimaryCommandBuffer)
        {
            throw new InvalidOperationException("Primary command buffer is already recording");
        }

        // Begin recording primary command buffer
        var commandBufferBeginInfo = new CommandBufferBeginInfo()
        {
            SType = StructureType.CommandBufferBeginInfo,
            Flags = CommandBufferUsageFlags.None
        };


        var vkCore = renderingContext.GpuDevice.Vk;

        var commandBuffer = GetCurrentPrimaryCommandBuffer();
        Log.LogAndCheckResult(vkCore.BeginCommandBuffer(commandBuffer, &commandBufferBeginInfo), logSourceName, "BeginRecordingPrimaryCommandBuffer -> vkCore.BeginCommandBuffer failed");

        IsRecordingCurrentPrimaryCommandBuffer = true;

        renderingContext.PrimaryCommandBufferRecordingStarted();
    }

    public void EndRecordingPrimaryCommandBuffer(RenderingContext renderingContext)
    {
        if (!IsRecordingCurrentPrimaryCommandBuffer)
        {
            throw new InvalidOperationException("Primary command buffer is not recoding");
        }

        var vkCore = renderingContext.GpuDevice.Vk;

        var imageIndex = GetCommandBufferIndex(CurrentSwapChainImageIndex, CurrentInFlightFrameIndex);

        var commandBuffer = commandBuffers[imageIndex];
        Log.LogInfoAndCheckResult(vkCore.EndCommandBuffer(commandBuffer), logSourceName, "EndRecordingPrimaryCommandBuffer failed");

        IsRecordingCurrentPrimaryCommandBuffer = false;

        // Mark as not dirty
        if (commandBuffersInUse != null)
            commandBuffersInUse[imageIndex] = false;
    }

    private void UpdateCameraAspectRatio()
    {
        if (Camera == null)
            return;

        float aspectRatio;
        if (OperatingSystem.IsAndroid())
        {
            aspectRatio = (float)Width / (float)Height;
        }
        else
        {
            if (ViewRotation == ViewRotationTypes.Rotate90Degrees || ViewRotation == ViewRotationTypes.Rotate270Degrees)
                aspectRatio = (float)Height / (float)Width;
            else
                aspectRatio = (float)Width / (float)Height;
        }

        if (aspectRatio != Camera.AspectRatio)
        {
            Camera.AspectRatio = aspectRatio;
            NotifyChange(SceneViewDirtyFlags.CameraChanged);
        }
    }

    /// <summary>
    /// Adds the specified change flags to the DirtyFlags of this SceneView.
    /// </summary>
    /// <param name="changeType">The type of dirty change</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void NotifyChange(SceneViewDirtyFlags changeType)
    {
        DirtyFlags |= changeType;
    }

    /// <summary>
    /// Calling Resize method will force the recreation of all GPU resource that depend on the size of the view.
    /// </summary>
    /// <param name="renderNextFrameAfterResize">
    /// renderNextFrameAfterResize parameter tells the view whether it should render frame after the size is changed.
    /// </param>
    /// <returns>
    /// true when the size and other GPU or rendering settings have really changed; returns false when the values are the same as current.
    /// </returns>
    public bool Resize(bool renderNextFrameAfterResize = true)
    {
        return Resize(-1, -1, renderNextFrameAfterResize);
    }

    /// <summary>
    /// Calling Resize method will force the recreation of all GPU resource that depend on the size of the view.
    /// </summary>
    /// <param name="newWidth">The new width of the view</param>
    /// <param name="newHeight">The new height of the view</param>
    /// <param name="renderNextFrameAfterResize">
    /// renderNextFrameAfterResize parameter tells the view whether it should render frame after the size is changed.
    /// </param>
    /// <returns>
    /// true when the size and other GPU or rendering settings have really changed; returns false when the values are the same as current.
    /// </returns>
    public bool Resize(int newWidth = -1, int newHeight = -1, bool renderNextFrameAfterResize = true)
    {
        var currentSharedHandleType = SwapChain != null ? SwapChain.SharedHandleType : ExternalMemoryHandleTypeFlags.None;

        return Resize(newWidth, newHeight, -1, -1, (SurfaceTransformFlagsKHR)Int32.MaxValue, currentSharedHandleType, renderNextFrameAfterResize);
    }

    /// <summary>
    /// Calling Resize method will force the recreation of all GPU resource that depend on the size of the view.
    /// </summary>
    /// <param name="newWidth">The new width of the view</param>
    /// <param name="newHeight">The new height of the view</param>
    /// <param name="newMultisampleCount">new newMultisampleCount to use; set to -1 for current MultisampleCount</param>
    /// <param name="newSupersamplingCount">new supersampling count to use; set to -1 for current SupersamplingCount</param>
    /// <param name="preTransform">The SurfaceTransformFlagsKHR to use</param>
    /// <param name="backBufferSharedHandleType">For off-screen rendering, pass the handle type that is supported by the other Vulkan device</param>
    /// <param name="renderNextFrameAfterResize">
    /// renderNextFrameAfterResize parameter tells the view whether it should render frame after the size is changed.
    /// </param>
    /// <returns>
    /// true when the size and other GPU or rendering settings have really changed; returns false when the values are the same as current.
    /// </returns>
    public bool Resize(int newWidth = -1, int newHeight = -1, int newMultisampleCount = -1, float newSupersamplingCount = -1, SurfaceTransformFlagsKHR preTransform = (SurfaceTransformFlagsKHR)Int32.MaxValue, ExternalMemoryHandleTypeFlags backBufferSharedHandleType = ExternalMemoryHandleTypeFlags.None, bool renderNextFrameAfterResize = true)
    {
        if (!isInitialized)
        {
            return false;
        }

        // When new width or height are not set, use current values
        if (newWidth < 0)
            newWidth = Width;

        if (newHeight < 0)
            newHeight = Height;

        if (isResizePendingC)
        {
            if (surfaceProvider != null)
            {
                if (Surface.IsNotNull() && vulkanDevice != null)
                {
                    vulkanDevice.WaitUntilIdle();

                    // release the back buffer resources and dispose the surface
                    ReleaseBackBufferResources(false, false, false, true, false);

                    // The vulkan surface was lost
                    surfaceProvider.DisposeSurface();
                    Surface = SurfaceKHR.Null;

                    // recreate the surface
                    Surface = surfaceProvider.GetVulkanSurface(vulkanDevice.VulkanInstance.Instance);
                    if (Surface.IsNull())
                    {
                        Log.Warn?.Write(logSourceName, Id, $"View.Resize:: recreate Vulkan surface failed, probably because the applicating was shut down or suspended on Android and ChrashInsteadOfLooseGpuResources was false");
                    }
                    else
                    {
                        surfaceDetails = vulkanDevice.VulkanInstance.GetOrCreateSurfaceDetails(vulkanDevice.PhysicalDevice, Surface);
                    }
                }
            }
            else
            {
                Log.Warn?.Write(logSourceName, Id, $"View.Resize:: Surface was lost but _vulkanSurfaceProvider is not set");
            }

            isOutOfDate = true;
            isResizePendingC = false;
        }

        if (Surface.IsNull())
            return ApplyResize(newWidth, newHeight, newMultisampleCount, newSupersamplingCount, preTransform, backBufferSharedHandleType, renderNextFrameAfterResize);

        var surfaceSize = GetCurrentSurfaceSize(true, newWidth, newHeight);

        if (preTransform == (SurfaceTransformFlagsKHR)Int32.MaxValue)
        {
            if (SurfaceDetails != null)
                preTransform = VulkanDevice.GetPreTransform(SurfaceDetails);
            else
                preTransform = SwapChain != null ? SwapChain.SwapChainPreTransform : SurfaceTransformFlagsKHR.None;
        }

        var result = ApplyResize(surfaceSize.Width, surfaceSize.Height, newMultisampleCount, newSupersamplingCount, preTransform, backBufferSharedHandleType, renderNextFrameAfterResize);
        return result;
    }

    /// <summary>
    /// Recreates all GPU resource that depend on the size of the view when the size or other rendering settings have changed.
    /// </summary>
    /// <param name="newWidth">The new width of the view</param>
    /// <param name="newHeight">The new height of the view</param>
    /// <param name="newMultisampleCount">new newMultisampleCount to use; set to -1 for current MultisampleCount</param>
    /// <param name="newSupersamplingCount">new supersampling count to use; set to -1 for current SupersamplingCount</param>
    /// <param name="preTransform">The SurfaceTransformFlagsKHR to use</param>
    /// <param name="backBufferSharedHandleType">The handle type for the shared back buffer</param>
    /// <param name="renderNextFrameAfterResize">
    /// renderNextFrameAfterResize parameter tells the view whether it should render frame after the size is changed.
    /// </param>
    /// <returns>
    /// true when the size and other GPU or rendering settings have really changed; returns false when the values are the same as current.
    /// </returns>
    private bool ApplyResize(int newWidth, int newHeight, int newMultisampleCount, float newSupersamplingCount, SurfaceTransformFlagsKHR preTransform, ExternalMemoryHandleTypeFlags backBufferSharedHandleType, bool renderNextFrameAfterResize)
    {
        if (vulkanDevice == null) // Device is null before Run is called
        {
            return false;
        }

        // If renderingContext is null than InitializeEmptyView was not called -> we cannot resize the view
        if (RenderingContext == null)
        {
            Log.Warn?.Write(logSourceName, Id, $"View.Resize: cannot resize the rendering context because it was not previously initialized by calling InitializeEmptyView");
            return false;
        }

        vulkanDevice.CheckIsOnMainThread();

        if (float.IsNaN(newWidth) || newWidth < 0)
            newWidth = 0;

        if (float.IsNaN(newHeight) || newHeight < 0)
            newHeight = 0;

        if (newMultisampleCount < 0)
            newMultisampleCount = MultisampleCount;
        else if (newMultisampleCount == 0)
            newMultisampleCount = 1;

        if (newSupersamplingCount < 0)
            newSupersamplingCount = SupersamplingCount;
        else if (newSupersamplingCount == 0)
            newSupersamplingCount = 1;

        if (!isBackBufferReady &&
            !isOutOfDate &&
            newWidth == Width && newHeight == Height && newMultisampleCount == (int)MultisampleCountFlags && newSupersamplingCount == SupersamplingCount
            )
        {
            // when the new size is the same as the size used by the created resources, no need to recreate swap chains
            if (SwapChain == null || preTransform == (SurfaceTransformFlagsKHR)Int32.MaxValue || SwapChain.SwapChainPreTransform == preTransform)
            {
                return false;
            }
        }

        vulkanDevice.WaitUntilIdle();

        ApplyBackBufferSize(newWidth, newHeight, newMultisampleCount, newSupersamplingCount, preTransform, backBufferSharedHandleType);

        OnViewResized(newWidth: newWidth, newHeight: newHeight);


        if (renderNextFrameAfterResize)
        {
            // Render a new frame so that the image is correct for the new size
            Render(forceRender: true, forceUpdateAll: false, cleanup: true);
        }

        return true;
    }

    /// <summary>
    /// Checks the Vulkan result of drawing or presenting a frame.
    /// </summary>
    /// <param name="result">Vulkan result</param>
    /// <returns>true when the result is not success and was handled (suboptimal, out of date, surface lost or not ready); otherwise false</returns>
    internal bool HandleSurfaceResult(Result result)
    {
        if (result == Result.Success)
        {
            // we are OK and we can continue with rendering
            return false;
        }

        if (result == Result.Suboptimal)
        {
            // Swap chain is no longer optimized 
            isBackBufferReady = true;
            return true;
        }

        if (result == Result.ErrorOutOfDate)
        {
            // Swap chain can no longer be used -> we need to recreate it
            isOutOfDate = true;
            return true;
        }


        if (result == Result.ErrorSurfaceLost)
        {
            isResizePendingC = true;
            return true;
        }

        if (result == Result.NotReady)
        {
            return true;
        }

        Extensions.CheckResult(result);

        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private bool RunRenderingSteps(RenderingContext renderingContext)
    {
        RenderingStep renderingStep = this.RenderingSteps.FirstRenderingStep;

        var elapsedTimeInMs = 0.0;
        var renderingStatistics = renderingContext.SceneView.Statistics;

        if (renderingStepStack == null)
            renderingStepStack = new Stack<RenderingStep>();
        else
            renderingStepStack.Clear();

        while (true)
        {
            // A loop, so that a group that ends as the last child of its parent group also ends the parent
            while (renderingStep == null)
            {
                if (renderingStepStack.Count == 0)
                    break; // no more rendering steps to run

                renderingStep = renderingStepStack.Pop();
                if (renderingStep is RenderingStepsGroup popedStepsGroup)
                {
                    popedStepsGroup.RaiseAfterRunningStep(renderingContext);
                }

                renderingStep = renderingStep.NextRenderingStep;
            }

            if (renderingStep == null)
                break;

            // When the license logo is shown, the RenderObjectsRenderingStep is skipped
            if (IsLicenseLogoShown && overlaySpriteBatch != null && renderingStep is RenderObjectsRenderingStep)
            {
                renderingStep = renderingStep.NextRenderingStep;
                continue;
            }


            if (renderingStep.IsEnabled)
            {
                if (renderingStep is RenderingStepsGroup stepsGroup)
                {
                    // When a rendering steps group is being run, change the rendering step pointer to the first step in the group
                    // and push the RenderingStepsGroup class to the stack
                    // When the group is finished (all its steps are processed) we will pop the RenderingStepsGroup from the stack
                    // and continue with its NextRenderingStep

                    stepsGroup.RaiseBeforeRunningStep(renderingContext);

                    renderingStepStack.Push(stepsGroup);

                    renderingStep = stepsGroup.Children.FirstRenderingStep;
                    if (renderingStep == null)
                        continue; // empty group: it is popped at the top of the loop

                    continue;
                }

                if (renderingStatistics != null)
                    elapsedTimeInMs = renderingStatistics.ElapsedTimeInMs;

                // When Run returns false, we need to stop running RenderingStep objects
                if (!renderingStep.Run(renderingContext))
                    return false;

                if (renderingStatistics != null)
                    renderingStep.SaveExecutionTimeStatistics(renderingStatistics.ElapsedTimeInMs - elapsedTimeInMs, renderingStatistics);
            }

            renderingStep = renderingStep.NextRenderingStep;
        }

        return true;
    }
}
