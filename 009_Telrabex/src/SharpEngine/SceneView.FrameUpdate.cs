#pragma warning disable CS0067 // The event is never used

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.RenderingSteps;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Task2 = System.Threading.Tasks.Task;
using Semaphore = Telrabex.Vulkan.Semaphore;

namespace Telrabex.SharpEngine;

/// <summary>
/// SceneView class contains all the information needed to show part of a Scene. It contains settings that are no part of a Scene. 
/// Those are: rendering steps, camera, surface size, ...
/// You can create multiple SceneView objects from 1 Scene. This is especially usefull in virtual reality where you are rendering a part of the scene from different angle for both eyes.
/// </summary>
public partial class SceneView : SceneComponent, IDisposable
{
    #region Wait tasks
    private Semaphore SelectSemaphore(Semaphore[] semaphores, int[]? semaphoresOnSwapChainIndexes, int swapChainImageIndex, bool throwExceptionIfNotFound = true)
    {
        if (semaphores == null)
        {
            if (throwExceptionIfNotFound)
                throw new InvalidOperationException("semaphores are not defined");
            
            return Semaphore.Null;
        }

        if (semaphores.Length == 1)
        {
            if (semaphoresOnSwapChainIndexes != null && semaphoresOnSwapChainIndexes.Length > 0 && semaphoresOnSwapChainIndexes[0] != swapChainImageIndex)
                return Semaphore.Null;

            return semaphores[0];
        }

        if (semaphoresOnSwapChainIndexes == null)
            throw new InvalidOperationException("semaphoresOnSwapChainIndexes are not defined");

        var indexOfCommandBuffer = -1;
        if (swapChainImageIndex >= 0)
        {
            for (var i = 0; i < semaphoresOnSwapChainIndexes.Length; i++)
            {
                if (semaphoresOnSwapChainIndexes[i] == swapChainImageIndex)
                {
                    indexOfCommandBuffer = i;

                    break; // use the first index with the same swapChainImageIndex
                }
            }
        }

        if (indexOfCommandBuffer == -1)
        {
            if (throwExceptionIfNotFound)
                throw new InvalidOperationException($"Semaphore containing index: {swapChainImageIndex} not found");
            
            return Semaphore.Null;
        }

        return semaphores[indexOfCommandBuffer];
    }

    /// <summary>
    /// SetBeforeSubmitTask is used to specify a task that needs to be completed before rendering of a specified frame can be submitted to GPU.
    /// This can be used, for example, in Virtual Reality to wait to the OpenXR API on frame rendering.
    /// </summary>
    /// <param name="frameNumber">
    /// frame number to which the waitTask is associated. The rendering of the frame with the same frameNumber will wait for the task to finish before the frame is rendered to GPU.
    /// </param>
    /// <param name="waitTask">
    /// Task that needs to be completed before the frame is rendered to the GPU.
    /// If null, the task with specified frameNumber will be removed.
    /// </param>
    public void SetBeforeSubmitTask(int frameNumber, Task2? waitTask)
    {
        if (beforeSubmitTasks == null)
            beforeSubmitTasks = new List<(int, Task2)>();

        if (waitTask != null)
        {
            beforeSubmitTasks.Add((frameNumber, waitTask));
        }
        else
        {
            for (var i = 0; i < beforeSubmitTasks.Count; i++)
            {
                if (beforeSubmitTasks[i].Item1 == frameNumber)
                {
                    beforeSubmitTasks.RemoveAt(i);
                    break;
                }
            }
        }
    }

    internal Task2? TakeBeforeSubmitTask(int frameNumber, bool removeTask = false)
    {
        if (beforeSubmitTasks == null)
            return null;

        for (var i = 0; i < beforeSubmitTasks.Count; i++)
        {
            if (beforeSubmitTasks[i].Item1 == frameNumber)
            {
                var waitTask = beforeSubmitTasks[i].Item2;

                if (removeTask)
                    beforeSubmitTasks.RemoveAt(i);

                return waitTask;
            }
        }

        return null;
    }
    #endregion // Wait tasks

    #region Update()
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void UpdateFrame(bool forceRecreateCommandBuffers = false)
    {
        EnsureDeviceReady();

        vulkanDevice!.CheckIsOnMainThread();


        if (isUpdatePending)
            throw new InvalidOperationException("Cannot start Update because the previous update has not finished yet");

        var renderingContext = RenderingContext;

        if (renderingContext == null)
            return;

        isUpdatePending = true;

        try
        {
            var oldSceneBoundingBox = scene.RootNode.WorldBoundingBox;

            // Update Camera data
            if (Camera != null)
            {
                Camera.Update(forceMatrixUpdate: false, triggerCameraChangedEvent: false); // call Update even the camera is not changed - there may be forced update

                UpdateCameraNearAndFarPlanes();
            }

            if (DirtyFlags.HasFlag(SceneViewDirtyFlags.RenderingStepsChanged))
            {
                if (customEffectTechniques == null)
                    customEffectTechniques = new List<CustomEffectTechnique>();
                else
                    customEffectTechniques.Clear();

                RenderingSteps.ForEach(CollectOverrideTechnique, customEffectTechniques, executeForAllChildrenLevels: true);

                if (customEffectTechniques.Count == 0)
                    customEffectTechniques = null;
            }

            if (DirtyFlags.HasFlag(SceneViewDirtyFlags.PostProcessChanged))
                UpdatePostProcessRenderPass();
         
            var effects = renderingContext.EffectsManager.Effects;

            for (var i = 0; i < effects.Count; i++)
            {
                effects[i].BeginUpdate(renderingContext);

                if (Scene.DirtyFlags.HasFlag(SceneDirtyFlags.PipelineRecreated))
                    effects[i].ResetPipelines();
                
                if (Scene.DirtyFlags.HasFlag(SceneDirtyFlags.EffectTechniquesRecreated))
                    effects[i].ResetEffectTechniques();
            }


            if (customEffectTechniques != null)
            {
                foreach (var effectTechnique in customEffectTechniques)
                    effectTechnique.OnUpdate(renderingContext);
            }


            var isSceneUpdated = scene.Update(forceUpdateAll: forceRecreateCommandBuffers);
            
            if (Camera == null)
            {
                EnsureDefaultCamera();
                renderingContext.UsedCamera = Camera;
            }


            // When Scene is updated boundingBoxes may have changed (when forceUpdate = true) - this can changed cameraNear and cameraFar. 
            // Call UpdateCameraNearAndFarPlanes to check that
            if (scene.RootNode.WorldBoundingBox != oldSceneBoundingBox)
                UpdateCameraNearAndFarPlanes();

            if (Scene.DirtyFlags.HasFlag(SceneDirtyFlags.PipelineRecreated) && SwapChain != null)
            {
                DisposeRenderPasses();
                CreateRenderPasses(vulkanDevice, SwapChain);
            }


            var hasCameraChanged = (DirtyFlags & (SceneViewDirtyFlags.CameraChanged | SceneViewDirtyFlags.ViewSizeChanged)) != 0 ||
                                   (sceneDirtyFlags & (SceneDirtyFlags.LightPropertiesChanged | SceneDirtyFlags.LightsCountChanged | SceneDirtyFlags.ShadowSettingsChanged)) != 0; // When viewport size change or camera changed, then update the cameraProperties dataBuffer.

            if (isSceneUpdated | forceRecreateCommandBuffers)
            {
                if (Scene.IsSceneFrameCommandBufferSupported)
                    Scene.AdvanceInFlightFrameIndex();
                else
                    Scene.SetInFlightFrameIndex(CurrentSwapChainImageIndex);
            }
            else
            {
                Scene.SetInFlightFrameIndex(CurrentSwapChainImageIndex);
            }

            for (var i = 0; i < effects.Count; i++)
                effects[i].EndUpdate(renderingContext);


            // Update sprite batches
            for (var i = 0; i < spriteBatches.Count; i++)
                spriteBatches[i].Update();


            // Make sure UsedCamera is set and other required flags are set
            renderingContext.UpdateDirtyFlags((sceneDirtyFlags | scene.DirtyFlags), DirtyFlags);
            
            if (renderingContext.IsRenderingLayersRecreateNeeded() || forceRecreateCommandBuffers)
            {
                // Need to recreate rendering layers
                scene.CollectAllRenderingItems(renderingContext);

                BackgroundSpritesRenderingLayer?.Clear();
                OverlaySpritesRenderingLayer?.Clear();

                for (var i = 0; i < spriteBatches.Count; i++)
                    spriteBatches[i].CollectRenderingItems(renderingContext);
                
                
                if (Statistics != null)
                    Statistics.RenderingLayersRecreateCount++;
            }

            // Check or create RenderBackgroundSpritesRenderingStep and RenderOverlaySpritesRenderingStep
            UpdateSpritesRenderingSteps();

            if (hasCameraChanged || forceRecreateCommandBuffers)
            {
                UpdateSceneUniforms(renderingContext);
                scene.UpdateSceneAndLightsData(renderingContext);
            }

            scene.UpdateGpuBuffers(renderingContext);

            UpdateUniformBuffer(renderingContext);

            vulkanDevice.FlushStagingCommandBuffers(waitUntilFinished: false);

            scene.SortRenderingLayers(renderingContext);


            renderingContext.UpdateDirtyFlags((sceneDirtyFlags | scene.DirtyFlags), DirtyFlags); // Make sure UsedCamera is set and other required flags are set

            if (renderingContext.IsCommandBuffersRecreateNeeded() || forceRecreateCommandBuffers)
            {
                MarkPrimaryCommandBuffersDirty();
                Scene.MarkCommandBuffersDirty();
            }

            scene.ResetDirtyFlags();

            sceneDirtyFlags = SceneDirtyFlags.None;
        }
        finally
        {
            isUpdatePending = false;
        }
    }

    private static void CollectOverrideTechnique(RenderingStep renderingStep, object? state)
    {
        if (renderingStep is RenderObjectsRenderingStep renderObjectsRenderingStep && renderObjectsRenderingStep.OverrideEffectTechnique != null)
        {
            var customEffectTechniques = (List<CustomEffectTechnique>)state!;

            if (!customEffectTechniques.Contains(renderObjectsRenderingStep.OverrideEffectTechnique))
                customEffectTechniques.Add(renderObjectsRenderingStep.OverrideEffectTechnique);
        }
    }
    
    private void EnsureDefaultCamera()
    {
        var sceneBoundingBox = scene.RootNode.WorldBoundingBox;
        
        if (Camera == null && !cameraAutoCreated && GpuDevice != null && GpuDevice.CreateOptions.EnsureCameraOnInitialize && !sceneBoundingBox.IsUndefined && !sceneBoundingBox.IsZeroSize)
        {
            Camera = new TargetPositionCamera("AutoCamera")
            {
                TargetPosition = sceneBoundingBox.GetCenterPosition(),
                Heading        = 0f,
                Attitude       = 0f,
                Distance       = sceneBoundingBox.GetDiagonalLength() * 2f,
                ShowCameraLight = ShowCameraLightType.Auto,
            };

            Camera.Update(forceMatrixUpdate: false, triggerCameraChangedEvent: false);

            UpdateCameraNearAndFarPlanes();
        }
    }


    private void UpdateSpritesRenderingSteps()
    {
        // this is called in UpdateFrame

        if ((Scene.BackgroundSpritesRenderingLayer != null && Scene.BackgroundSpritesRenderingLayer.Count > 0) ||
            (BackgroundSpritesRenderingLayer != null && BackgroundSpritesRenderingLayer.Count > 0))
        {
            if (RenderBackgroundSpritesRenderingStep == null)
            {
                // We need to add RenderBackgroundSpritesRenderingStep 
                if (DefaultRenderObjectsRenderingStep != null)
                {
                    // Add RenderSpritesRenderingStep
                    RenderBackgroundSpritesRenderingStep = new RenderSpritesRenderingStep(this, "Background sprites", null)
                    {
                        RenderBackgroundSprites = true,
                        RenderOverlaySprites    = false,
                    };
                    
                    RenderingSteps.AddBefore(DefaultRenderObjectsRenderingStep, RenderBackgroundSpritesRenderingStep);

                    NotifyChange(SceneViewDirtyFlags.SpritesChanged);
                }
                else
                {
                    Log.Warn?.Write(logSourceName, Id, "DefaultRenderObjectsRenderingStep (RenderObjectsRenderingStep) not found - RenderBackgroundSpritesRenderingStep not added.");
                }
            }
        }
        else if (RenderBackgroundSpritesRenderingStep != null) // Remove RenderBackgroundSpritesRenderingStep
        {
            RenderingSteps.Remove(RenderBackgroundSpritesRenderingStep);
            RenderBackgroundSpritesRenderingStep.Dispose();
            RenderBackgroundSpritesRenderingStep = null;
        }

        if ((Scene.OverlaySpritesRenderingLayer != null && Scene.OverlaySpritesRenderingLayer.Count > 0) ||
            (OverlaySpritesRenderingLayer != null && OverlaySpritesRenderingLayer.Count > 0))
        {
            if (RenderOverlaySpritesRenderingStep == null)
            {
                // We need to add RenderOverlaySpritesRenderingStep 
                if (DefaultRenderObjectsRenderingStep != null)
                {
                    // Add RenderSpritesRenderingStep
                    RenderOverlaySpritesRenderingStep = new RenderSpritesRenderingStep(this, "Overlay sprites", null)
                    {
                        RenderBackgroundSprites = false,
                        RenderOverlaySprites    = true,
                    };
                    
                    RenderingSteps.AddAfter(DefaultRenderObjectsRenderingStep, RenderOverlaySpritesRenderingStep);

                    NotifyChange(SceneViewDirtyFlags.SpritesChanged);
                }
                else
                {
                    Log.Warn?.Write(logSourceName, Id, "DefaultRenderObjectsRenderingStep (RenderObjectsRenderingStep) not found - RenderBackgroundSpritesRenderingStep not added.");
                }
            }
        }
        else if (RenderOverlaySpritesRenderingStep != null)
        {
            RenderingSteps.Remove(RenderOverlaySpritesRenderingStep);
            RenderOverlaySpritesRenderingStep = null;
        }

        if (overlaySpriteBatch != null && RenderOverlaySpritesRenderingStep != null)
            RenderOverlaySpritesRenderingStep.FilterSpritesFunction = IsNotLogoItem;
    }
    #endregion

    #region ChooseSwapSurfaceFormat, ChooseDepthStencilFormat, ChooseSwapPresentMode, GetCurrentSurfaceSize
    protected virtual SurfaceFormatKHR ChooseSwapSurfaceFormat(SurfaceDetails? surfaceDetails)
    {
        return ChooseSwapSurfaceFormat(surfaceDetails?.Formats);
    }

    protected virtual SurfaceFormatKHR ChooseSwapSurfaceFormat(SurfaceFormatKHR[]? availableFormats)
    {
        var preferredColorFormat = VulkanDevice.GetVulkanFormat(Format);
        
        if (availableFormats == null || availableFormats.Length == 0 || (availableFormats.Length == 1 && availableFormats[0].Format == Telrabex.Vulkan.Format.Undefined))
        {
            return new SurfaceFormatKHR
            {
                Format     = preferredColorFormat,
                ColorSpace = ColorSpaceKHR.SrgbNonlinear
            };
        }

        foreach (var availableFormat in availableFormats)
        {
            if (availableFormat.Format == preferredColorFormat && availableFormat.ColorSpace == ColorSpaceKHR.SrgbNonlinear)
                return availableFormat;
        }

        return availableFormats[0];
    }

    protected virtual Format ChooseDepthStencilFormat(SampleCountFlags multiSampleCount, bool use32BitDepthFormat, bool requireStencilSupport = false)
    {
        EnsureDeviceReady();

        return vulkanDevice!.GetSupportedDepthStencilFormat(multiSampleCount, requireStencilSupport, use32BitDepthFormat);
    }

    protected virtual Common.IntSize GetCurrentSurfaceSize(bool updateSurfaceCapabilities, int fallbackWidth = 0, int fallbackHeight = 0)
    {
        if (SurfaceDetails == null)
            throw new InvalidOperationException("Cannot get SurfaceDetails value");

        if (updateSurfaceCapabilities)
            SurfaceDetails.UpdateSurfaceCapabilities();
        
        var surfaceCapabilities = SurfaceDetails.SurfaceCapabilities;

        if (surfaceCapabilities.CurrentExtent.Width != uint.MaxValue)
        {
            // surface defines CurrentExtent - return it
            return new Common.IntSize((int)surfaceCapabilities.CurrentExtent.Width, (int)surfaceCapabilities.CurrentExtent.Height);
        }

        // surface does not define CurrentExtent (MAX_UINT_32)
        // use provided fallback values or the current size
        // or use the max image extent

        var windowWidth  = fallbackWidth > 0 ? fallbackWidth : Width;
        var windowHeight = fallbackHeight > 0 ? fallbackHeight : Height;

        if (windowWidth == 0)
        {
            windowWidth = (int)surfaceCapabilities.MaxImageExtent.Width;
            if (GpuDevice != null && windowWidth > GpuDevice.PhysicalDeviceDetails.MaxImageDimension) // make sure window does not exceed MaxImageDimension
                windowWidth = GpuDevice.PhysicalDeviceDetails.MaxImageDimension;
        }

        if (windowHeight == 0)
        {
            windowHeight = (int)surfaceCapabilities.MaxImageExtent.Height;
            if (GpuDevice != null && windowHeight > GpuDevice.PhysicalDeviceDetails.MaxImageDimension) // make sure window does not exceed MaxImageDimension
                windowHeight = GpuDevice.PhysicalDeviceDetails.MaxImageDimension;
        }

        return new Common.IntSize(Math.Max((int)surfaceCapabilities.MinImageExtent.Width, Math.Min((int)surfaceCapabilities.MaxImageExtent.Width, windowWidth)),
                                  Math.Max((int)surfaceCapabilities.MinImageExtent.Height, Math.Min((int)surfaceCapabilities.MaxImageExtent.Height, windowHeight)));
    }

    protected virtual PresentModeKHR ChooseSwapPresentMode(PresentModeKHR[]? availablePresentModes, bool isMobilePlatform)
    {
        PresentModeKHR presentMode;

        // VSync
        if (WaitForVSync)
        {
            if (SurfaceDetails != null && SurfaceDetails.PresentModes.Contains(PresentModeKHR.Mailbox) && !isMobilePlatform)
            {
                // Mailbox is supposed to be VSync without blocking
                presentMode = PresentModeKHR.Mailbox;
            }
            else
            {
                presentMode = PresentModeKHR.Fifo;
            }

        }
        else if (availablePresentModes != null && availablePresentModes.Contains(PresentModeKHR.Immediate))
        {
            presentMode = PresentModeKHR.Immediate;
        }
        else
        {
            Log.Warn?.Write(logSourceName, Id, "Immediate is not supported - use per default Fifo that does not wait for VSync, but does not generate tearing");

            presentMode = PresentModeKHR.Fifo;
        }

        return presentMode;
    }
    #endregion // ChooseSwapSurfaceFormat, ChooseDepthStencilFormat, ChooseSwapPresentMode,

    #region Register/Unregister callbacks
    /// <summary>
    /// Registers handler that will be called when a gpu rendered image is copied to the staging image.
    /// The callback is added to RenderingContext.StagingImageReadyCallbacks (when RenderingContext is not yet created, it is stored until then).
    /// </summary>
    /// <param name="onStagingGpuImageReady">Callback that is called with the staging GpuImage</param>
    public void RegisterStagingGpuImageReadyCallback(Action<GpuImage> onStagingGpuImageReady)
    {
        if (onStagingGpuImageReady == null)
            throw new ArgumentNullException(nameof(onStagingGpuImageReady));

        if (RenderingContext != null)
        {
            if (!RenderingContext.StagingImageReadyCallbacks.Contains(onStagingGpuImageReady))
                RenderingContext.StagingImageReadyCallbacks.Add(onStagingGpuImageReady);
        }
        else
        {
            imageChangedCallbacks ??= new List<Action<GpuImage>>();

            if (!imageChangedCallbacks.Contains(onStagingGpuImageReady))
                imageChangedCallbacks.Add(onStagingGpuImageReady);
        }

        NotifyChange(SceneViewDirtyFlags.TargetBufferChanged);
    }

    /// <summary>
    /// Unregisters handler that was registered with RegisterStagingGpuImageReadyCallback.
    /// Along with this, the provided callback will be removed from RenderingContext.StagingImageReadyCallbacks.
    /// </summary>
    /// <param name="onStagingGpuImageReady">Callback to remove</param>
    public void UnregisterStagingGpuImageReadyCallback(Action<GpuImage> onStagingGpuImageReady)
    {
        if (onStagingGpuImageReady == null)
            return;

        if (RenderingContext != null)
            RenderingContext.StagingImageReadyCallbacks.Remove(onStagingGpuImageReady);

        
        if (imageChangedCallbacks != null)
            imageChangedCallbacks.Remove(onStagingGpuImageReady);

            
        NotifyChange(SceneViewDirtyFlags.TargetBufferChanged);
    }

    /// <summary>
    /// Registers handler that will be called when a gpu rendered image is copied to the staging buffer.
    /// The callback is added to RenderingContext.StagingBufferReadyCallbacks (when RenderingContext is not yet created, it is stored until then).
    /// </summary>
    /// <param name="onStagingGpuBufferReady">Callback that is called with the staging GpuBuffer</param>
    public void RegisterStagingGpuBufferReadyCallback(Action<GpuBuffer, int, int> onStagingGpuBufferReady)
    {
        if (onStagingGpuBufferReady == null)
            throw new ArgumentNullException(nameof(onStagingGpuBufferReady));

        if (RenderingContext != null)
        {
            if (!RenderingContext.StagingBufferReadyCallbacks.Contains(onStagingGpuBufferReady))
                RenderingContext.StagingBufferReadyCallbacks.Add(onStagingGpuBufferReady);
        }
        else
        {
            bufferChangedCallbacks ??= new List<Action<GpuBuffer, int, int>>();

            if (!bufferChangedCallbacks.Contains(onStagingGpuBufferReady))
                bufferChangedCallbacks.Add(onStagingGpuBufferReady);
        }
        
        NotifyChange(SceneViewDirtyFlags.TargetBufferChanged);
    }

    /// <summary>
    /// Unregisters handler that was registered with RegisterStagingGpuBufferReadyCallback.
    /// Along with this, the provided callback will be removed from RenderingContext.StagingBufferReadyCallbacks.
    /// </summary>
    /// <param name="onStagingGpuBufferReady">Callback to remove</param>
    public void UnregisterStagingGpuBufferReadyCallback(Action<GpuBuffer, int, int> onStagingGpuBufferReady)
    {
        if (onStagingGpuBufferReady == null)
            return;

        if (RenderingContext != null)
            RenderingContext.StagingBufferReadyCallbacks.Remove(onStagingGpuBufferReady);

        
        if (bufferChangedCallbacks != null)
            bufferChangedCallbacks.Remove(onStagingGpuBufferReady);
            
        
        NotifyChange(SceneViewDirtyFlags.TargetBufferChanged);
    }
    #endregion // Register/Unregister callbacks

    /// <summary>
    /// RenderToRawImageData renders SceneView to RawImageData object that is returned as the function result.
    /// </summary>
    /// <param name="renderNewFrame">If false, no new rendering will be done - the current rendered image will be used.</param>
    /// <param name="preserveGpuBuffer">
    /// If false, the gpu Vulkan buffer will not be fetched - this is faster but the following calls to this method or rendering of the scene to a file
    /// would redraw the full image.
    /// This parameter is usually false when creating one rendered image that will not be used later.
    /// </param>
    /// <param name="format">Specifies the bitmap format of the returned RawImageData. If not specified (or set to Undefined), then RGBA (ColorsRGB32) format will be used.</param>
    /// <returns></returns>
    public RawImageData RenderToRawImageData(bool renderNewFrame = true, bool preserveGpuBuffer = false, StandardBitmapFormats format = StandardBitmapFormats.Undefined)
    {
        return GetRawImageFromBuffer(null, renderNewFrame, preserveGpuBuffer, format)!; // we surely return RawImageData, so we can use !
    }

    /// <summary>
    /// RenderToRawImageData renders SceneView to RawImageData object that is returned as the function result.
    /// The provided RawImageData is filled with the rendered image (its size, stride and format are changed when they do not match the rendered image).
    /// </summary>
    /// <param name="rawImageData">Existing RawImageData object to render to it.</param>
    /// <param name="renderNewFrame">If false, no new rendering will be done - the current rendered image will be used.</param>
    /// <param name="preserveGpuBuffer">Specifies whether to keep the GPU buffer. When set to false, the GPU buffer will not be retrieved.
    /// This improves performance, but subsequent rendering calls, such as when saving the scene to a file, will force a full redraw of the image.
    /// This parameter is typically set to false when generating a single image that will not be reused.</param>
    /// <param name="format">Specifies the bitmap format of the rawImageData. If rawImageData is specified but the format does not match the specified format value, the value from rawImageData.Format is used. If rawImageData is not specified, the default value is RGBA (ColorsRGB32).</param>
    public void RenderToRawImageData(RawImageData rawImageData, bool renderNewFrame = true, bool preserveGpuBuffer = false, StandardBitmapFormats format = StandardBitmapFormats.Undefined)
    {
        if (format == StandardBitmapFormats.Undefined)
            format = rawImageData.Format == Telrabex.Vulkan.Format.R8G8B8A8Unorm ? StandardBitmapFormats.Rgba : StandardBitmapFormats.Bgra; // by default use RGBA

        GetRawImageFromBuffer(rawImageData, renderNewFrame, preserveGpuBuffer, format);
    }
    
    /// <summary>
    /// Renders Scene to GpuImage that is provided to the stagingGpuImageReady callback.
    /// NOTE: The provided GpuImage is used as a staging image - it means that dimensions of the stagingGpuImage
    /// must comply with the size of the rendered image. If the stagingGpuImage is null a new GpuImage with correct size and format is created.
    /// <para>
    /// Stored image should not be used inside the provided callback except for passing the to GpuDevice.CreateImage method.
    /// </para>
    /// </summary>
    /// <param name="renderNewFrame">If false, no new rendering will be done - the current rendered image will be used.</param>
    /// <param name="preserveGpuImage">If true, the GPU image is kept for subsequent renders. If false, the GPU image is recreated for each render operation, which consumes more memory. Typically, this is set to false when a single image is created and preserved if new images are generated.</param>
    /// <param name="format">Specifies the bitmap format of the returned GpuImage. If not specified (or set to Undefined), then RGBA (ColorsRGB32) format will be used.</param>
    /// <param name="stagingGpuImageReady">stagingGpuImageReady callback that is called when rendered image is prepared. A GpuImage is provided as the parameter.</param>
    public void RenderToGpuImage(bool renderNewFrame = true, bool preserveGpuImage = true, StandardBitmapFormats format = StandardBitmapFormats.Undefined, Action<GpuImage>? stagingGpuImageReady = null)
    {
        if (stagingGpuImageReady == null)
            return;

        RenderToStagingImage(renderNewFrame, format, preserveGpuImage, stagingGpuImageReady);
    }
}
