using System.Diagnostics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Semaphore = Telrabex.Vulkan.Semaphore;

namespace Telrabex.SharpEngine.RenderingSteps;

public sealed class CompleteRenderingStep : RenderingStep
{
    private static readonly string ClassName = typeof(CompleteRenderingStep).FullName;

    private bool _automaticallyEndPreviouslyStartedRenderingPass = true;
    private bool _isEndingCommandBuffer = true;
    private bool _isSubmittingCommandBuffer = true;
    private bool _isPresentingImage = true;

    private double _waitUntilRenderedTime;
    private double _stagingUsageTime;
    private double _frameCopyTime;
    private Stopwatch? _copyFrameStopwatch;
    

    private int _lastSubmittedFrameNumber = -1;
    private bool _isWaitingUntilRendered;
    
    public bool AutomaticallyEndPreviouslyStartedRenderingPass
    {
        get => _automaticallyEndPreviouslyStartedRenderingPass; 
        set => _automaticallyEndPreviouslyStartedRenderingPass = value;
    }

    public bool IsEndingCommandBuffer
    {
        get => _isEndingCommandBuffer;
        set => _isEndingCommandBuffer = value;
    }

    public bool IsSubmittingCommandBuffer
    {
        get => _isSubmittingCommandBuffer;
        set => _isSubmittingCommandBuffer = value;
    }

    public bool IsPresentingImage
    {
        get => _isPresentingImage;
        set => _isPresentingImage = value;
    }

    public bool IsWaitingUntilRendered
    {
        get => _isWaitingUntilRendered;
        set => _isWaitingUntilRendered = value;
    }

    public int LastSubmittedFrameNumber
    {
        get => _lastSubmittedFrameNumber;
        private set => _lastSubmittedFrameNumber = value;
    }

    
    public CompleteRenderingStep(SceneView sceneView, string name = "CompleteRenderingStep", string? description = null)
        : base(sceneView, name, description)
    {
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override unsafe bool OnRun(RenderingContext renderingContext) // return true to continue rendering or false to abort rendering
    {
        _waitUntilRenderedTime = 0;

        VkCore            context         = renderingContext.GpuDevice.Vk;
        SceneView         sceneView       = renderingContext.SceneView;
        VulkanDevice      vulkanDevice    = renderingContext.GpuDevice;
        GpuSwapChain      gpuSwapChain    = renderingContext.SwapChain;
        SwapchainKHR      swapChain       = gpuSwapChain.SwapChain;

        int                 frameNumber             = renderingContext.FrameNumber;
        int                 currentBackImageIndex   = renderingContext.CurrentSwapChainImageIndex;
        CommandBuffer       commandBuffer           = renderingContext.CurrentPrimaryCommandBuffer;

        if (renderingContext.SceneView.customEffectTechniques != null)
        {
            // Inform custom effects that frame rendering is ended
            foreach (var customEffectTechnique in renderingContext.SceneView.customEffectTechniques)
            {
                // CustomEffectTechnique can inherit EffectTechnique and override OnAfterFrameRendering method that is called at the end of every rendered frame
                customEffectTechnique.OnAfterFrameRendering(renderingContext); 
            }
        }

        // Compute rendering statistics
        UpdateRenderingStatistics(renderingContext);


        vulkanDevice.WaitForStagingCommandBuffers();

        // End the rendering ...
        if (AutomaticallyEndPreviouslyStartedRenderingPass && renderingContext.IsRenderPassRenderingStarted)
        {
            if (renderingContext.IsRecordingFrameCommandBuffer)
                sceneView.ExecuteSceneFrameCommandBuffer(renderingContext);

            // When STORE is not set for rendering pass STORE_OP and layout will change to VK_IMAGE_LAYOUT_UNDEFINED and data stored to image will be lost.
            // Avoid this by setting renderPass.StoreDepthStencilAttachments and/or renderPass.DoNotResetColorStoreImageLayout to true.
            if (renderingContext.CurrentGpuRenderPass != null)
            {
                renderingContext.CurrentGpuRenderPass.EndRenderPass(renderingContext);
            }
            else
            {
                context.CmdEndRenderPass(commandBuffer);
                renderingContext.EndRenderPass();
            }
        }


        // Prepare for copying rendererd frame image to staging image or to staging buffer
        bool isStagingImageOrBufferUsed = false;
        if (renderingContext.StagingImageReadyCallbacks.Count > 0)
        {
            sceneView.GetOrCreateStagingImage(gpuSwapChain, renderingContext.SwapChainFormat, renderingContext);
            isStagingImageOrBufferUsed = true;
        }
        if (renderingContext.StagingBufferReadyCallbacks.Count > 0)
        {
            sceneView.GetOrCreateStagingBuffer(gpuSwapChain.Size.Width, gpuSwapChain.Size.Height, renderingContext);
            isStagingImageOrBufferUsed = true;
        }

        CommandBuffer copyCommandBuffer = CommandBuffer.Null;
        

        // Copy frame image to staging image (or to staging buffer) if AllowFrameImageCopy was called
        if (isStagingImageOrBufferUsed)
        {
            CommandBuffer currentCommandBuffer;
            if (renderingContext.IsRecordingPrimaryCommandBuffer)
            {
                currentCommandBuffer = commandBuffer;
            }
            else
            {
                copyCommandBuffer = vulkanDevice.BeginGraphicsCommands();
                currentCommandBuffer = copyCommandBuffer;
            }

            GpuImage? stencilImageToRestoreLayout = null;
            sceneView.CopySceneImageToSwapChain(renderingContext, 
                                                gpuSwapChain, 
                                                currentCommandBuffer, 
                                                renderingContext.StagingGpuImage, 
                                                renderingContext.StagingGpuBuffer, 
                                                renderingContext.SwapChainFormat, 
                                                false, 
                                                ref stencilImageToRestoreLayout);


            if (copyCommandBuffer.IsNotNull()) // command buffer was started locally
                vulkanDevice.EndGraphicsCommands(submit: false, waitIdle: false);
        }

        if (!sceneView.isFirstFrame)
        {
            // Reset staging GpuImages if they were used to copy image, but there are no callbacks that are triggered when image is copied
            if (renderingContext.StagingGpuImage != null && renderingContext.StagingImageReadyCallbacks.Count == 0)
                sceneView.ResetStagingImage(renderingContext);

            // Reset staging GpuBuffers if they were used to copy buffer, but there are no callbacks that are triggered when buffer is copied
            if (renderingContext.StagingGpuBuffer != null && renderingContext.StagingBufferReadyCallbacks.Count == 0)
                sceneView.ResetStagingBuffer(renderingContext);
        }


        // Stop command buffer recording before submit
        if (IsEndingCommandBuffer && renderingContext.IsRecordingPrimaryCommandBuffer)
            sceneView.EndRecordingPrimaryCommandBuffer(renderingContext);
        
        
        Semaphore imageReadyToPresentSemaphore;
        if ((IsPresentingImage || sceneView.ExternalSemaphoreHandleType != 0) && !IsWaitingUntilRendered)
        {
            sceneView.SetRenderFinishedFrameNumber(currentBackImageIndex, frameNumber);

            imageReadyToPresentSemaphore = sceneView.RenderFinishedSemaphoreForFrame(frameNumber, true);
        }
        else
        {
            imageReadyToPresentSemaphore = Semaphore.Null;
        }


        if (IsSubmittingCommandBuffer || renderingContext.StagingGpuImage != null || renderingContext.StagingGpuBuffer != null) // Always submit if we need to copy rendered image
        {
            Fence inFlightFence = sceneView.GetFenceForCurrentFrame(renderingContext);

            // ----- Submit Command ----
            var resetFence = inFlightFence;
            Result result = context.ResetFences(vulkanDevice.Device, 1, &resetFence);
            result.CheckResult();

            var waiteStageMask = PipelineStageFlags.ColorAttachmentOutput;

            var submitInfo = new SubmitInfo { SType = StructureType.SubmitInfo };

            bool hasShadowDepthCommands = renderingContext.ShadowDepthRenderingCommandBuffer.IsNotNull();
            bool hasCopyCommands = copyCommandBuffer.IsNotNull();
            int commandBuffersCount = 1 + (hasShadowDepthCommands ? 1 : 0) + (hasCopyCommands ? 1 : 0);

            CommandBuffer* pCommandBuffers = stackalloc CommandBuffer[commandBuffersCount];
            int commandBufferIndex = 0;
            if (hasShadowDepthCommands)
            {
                pCommandBuffers[0] = renderingContext.ShadowDepthRenderingCommandBuffer;
                commandBufferIndex++;
            }

            pCommandBuffers[commandBufferIndex] = commandBuffer; // Command to process all 3D objects
            commandBufferIndex++;

            if (hasCopyCommands)
                pCommandBuffers[commandBufferIndex] = copyCommandBuffer;

            submitInfo.CommandBufferCount = (uint)commandBuffersCount;
            submitInfo.PCommandBuffers = pCommandBuffers;


            if (imageReadyToPresentSemaphore.IsNotNull())
            {
                submitInfo.SignalSemaphoreCount = 1;
                submitInfo.PSignalSemaphores = &imageReadyToPresentSemaphore;
            }


            Semaphore waitSemaphore;
            if (swapChain.IsNotNull())
            {
                // Since the Vulkan 1.0 API, color attachment writes (swap-chain image writes) are implicitly synchronized at the semaphore we're waiting on
                // https://computergraphics.stackexchange.com/questions/8736/vulkan-implicit-synchronization
                waitSemaphore = sceneView.ImageAvailableSemaphoreForFrame(frameNumber, true);
            }
            else
            {
                // Use semaphores sceneView.NumberOfInFlightFrames before current frame for wait semaphore - ensures that we do not overwrite resources that are still in use
                int previousFrameIndex = frameNumber - renderingContext.InFlightFramesCount;

                Task? previousFrameWaiting = sceneView.TakeBeforeSubmitTask(previousFrameIndex, true);
                if (previousFrameWaiting is not null && !previousFrameWaiting.IsCompleted && !previousFrameWaiting.IsFaulted)
                {
                    previousFrameWaiting.Wait(TimeSpan.FromMilliseconds(500));

                    if (!previousFrameWaiting.IsCompleted && !previousFrameWaiting.IsFaulted)
                        Log.Warn?.Write(ClassName, Id, $"WaitTask for frame {previousFrameIndex} is not completed!");
                }

                waitSemaphore = sceneView.ImageAvailableSemaphoreForFrame(previousFrameIndex, false);
            }

            if (waitSemaphore.IsNotNull())
            {
                submitInfo.WaitSemaphoreCount = 1;
                submitInfo.PWaitSemaphores = &waitSemaphore;
                submitInfo.PWaitDstStageMask = &waiteStageMask;
            }

            result = context.QueueSubmit(vulkanDevice.GraphicsQueue, 1, &submitInfo, inFlightFence);

            if (Telrabex.SharpEngine.Utilities.Log.IsInfo)
            {
                string submittedMessageRelatedToImagePresent;

                if (swapChain.IsNotNull())
                    submittedMessageRelatedToImagePresent = $"(image #{sceneView.CurrentInFlightFrameIndex}" + (IsPresentingImage ? $", presented #{sceneView.CurrentInFlightFrameIndex})" : "");
                else
                    submittedMessageRelatedToImagePresent = "";
            }


            // Related to VK_EXT_device_fault
            if (result == Result.ErrorDeviceLost)
                vulkanDevice.ReportDeviceFault("A Vulkan queue submit operation was not completed in time, "
                                             + "and the execution of that operation has timed out. "
                                             + "Access the AbVkGpuDevice.GpuInfo to get more information.");


            result.CheckResult();

            if (!IsWaitingUntilRendered)
                renderingContext.Scene.AddFrameFence(renderingContext.CurrentInFlightFrameIndex, inFlightFence);


            LastSubmittedFrameNumber = frameNumber;
        }


        if (_isWaitingUntilRendered || isStagingImageOrBufferUsed)
        {
            // wait to ensure that command buffer is executed before starting to record next frame

            // Wait for fence is faster if it is called close to WaitForFences on next OnPreRender
            // (because CPU is spending its time in thread sleep)
            sceneView.WaitForFrameRendering(out _waitUntilRenderedTime);
        }


        if (isStagingImageOrBufferUsed)
        {
            // If we copied the image synchronously (fence was used), then call StagingImageReadyCallbacks here.
            // These callbacks are waiting for image data to be copied to CPU memory and image to save the frame bitmap.
            // It is not safe to use data from renderingContext after callbacks - some of it might be changed by this time.

            // Also calculate the staging usage time.

            if (_copyFrameStopwatch == null)
                _copyFrameStopwatch = Stopwatch.StartNew();
            else
                _copyFrameStopwatch.Restart();


            var beforeFrameCopyTime = sceneView.Statistics != null ? sceneView.Statistics.FrameCopyTimeMs : 0;
            

            if (renderingContext.StagingGpuImage != null)
            {
                foreach (var callback in renderingContext.StagingImageReadyCallbacks)
                {
                    try
                    {
                        callback(renderingContext.StagingGpuImage);
                    }
                    catch (Exception e)
                    {
                        Telrabex.SharpEngine.Utilities.Log.Error?.Write(ClassName, Id, "Error in StagingImageReadyCallbacks", e);
                    }
                }
            }

            if (renderingContext.StagingGpuBuffer != null)
            {
                foreach (var callback in renderingContext.StagingBufferReadyCallbacks)
                {
                    try
                    {
                        callback(renderingContext.StagingGpuBuffer, renderingContext.StagingGpuBufferWidth, renderingContext.StagingGpuBufferHeight);
                    }
                    catch (Exception e)
                    {
                        Telrabex.SharpEngine.Utilities.Log.Error?.Write(ClassName, Id, "Error in StagingBufferReadyCallbacks", e);
                    }
                }
            }


            _copyFrameStopwatch.Stop();
            _stagingUsageTime  = _copyFrameStopwatch.Elapsed.TotalMilliseconds;

            if (sceneView.Statistics != null)
            {
                // Get time to copy frame image to staging (from CopySceneImageToSwapChain method)
                // We get this time from Statistics that measured the time in CopySceneImageToSwapChain
                // Using Statistics.FrameCopyTimeMs is more accurate because copy command might be submitted in a different step so _copyFrameStopwatch includes time for IssuePipelineBarrier and QueueSubmit

                var copyTime = sceneView.Statistics.FrameCopyTimeMs - beforeFrameCopyTime;
                _stagingUsageTime -= copyTime; // Subtract copy time from staging time
                _frameCopyTime     = copyTime;
            }
            else
            {
                _frameCopyTime = 0;
            }

        }

        // Should we show the rendered image on the screen?
        if (IsPresentingImage)
        {
            // Finally present the rendered image on the screen (send it to swap chain)
            Queue presentQueue = vulkanDevice.GraphicsQueue; // In theory for presenting we should use queue = vulkanDevice.PresentQueue; (but we currently use graphicsQueue for present queue - see comment in the VulkanDevice.Create method)

            if (swapChain.IsNotNull())
            {
                uint imageIndex = (uint)currentBackImageIndex;

                Result result;

                var res = Result.Success;

                PresentInfoKHR presentInfo = new PresentInfoKHR
                                             {
                                                 SType = StructureType.PresentInfoKhr,

                                                 WaitSemaphoreCount = 1,
                                                 PWaitSemaphores = &imageReadyToPresentSemaphore,

                                                 SwapchainCount = 1,
                                                 PSwapchains = &swapChain,
                                                 PImageIndices = &imageIndex,
                                                 PResults = &res
                                             };

                result = VulkanInstance.Vk.QueuePresent(presentQueue, &presentInfo);

                Log.LogInfoResult(result, ClassName, "Vulkan.QueuePresentKHR");

                if (!sceneView.HandleSurfaceResult(result) && sceneView.HandleSurfaceResult(res))
                {

                }
            }
            else
            {
                Log.Warn?.Write(ClassName, Id, "VkQueuePresent is disabled - this was done to synchronize update on Windows in WPF.");
            }
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void UpdateRenderingStatistics(RenderingContext renderingContext)
    {
        RenderingStatistics? renderingStatistics = renderingContext.RenderingStatistics;
        if (renderingStatistics == null)
            return;


        renderingStatistics.ReportDrawCalls(
            renderingContext.DrawCallsCount,
            renderingContext.DrawnIndicesCount,
            renderingContext.DrawnVerticesCount,
            renderingContext.VertexBuffersChangesCount,
            renderingContext.IndexBuffersChangesCount,
            renderingContext.DescriptorSetChangesCount,
            renderingContext.PushConstantsChangesCount);

        renderingStatistics.ReportPipelineChanges(renderingContext.PipelineChangesCount);
    }
    
    public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
    {
        renderingStatistics.CompleteRenderTimeMs += stepExecutionTimeInMilliseconds - _waitUntilRenderedTime - _stagingUsageTime - _frameCopyTime;
        renderingStatistics.WaitUntilRenderedTimeMs += _waitUntilRenderedTime;
        renderingStatistics.StagingUsageTimeMs += _stagingUsageTime;
    }
}
