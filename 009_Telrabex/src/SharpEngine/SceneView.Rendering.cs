/*
 * Renders one frame of the view and manages the overlays and frame capture around it. Render
 * checks device, scene and view state, applies any pending resize, and updates overlays and
 * animations. It skips the frame when nothing is dirty; otherwise it acquires a frame, updates the
 * scene, runs the rendering steps and records statistics. isDrawPending blocks re-entry while a
 * frame is in progress and is cleared in finally. UpdateOverlays keeps two sprite batches,
 * backgroundSpriteBatch for a text panel and overlaySpriteBatch for an image, whose lifetimes
 * follow Toast's expiry and start times. CaptureNextFrame sets captureRequested, so the next drawn
 * frame is wrapped in start and stop capture calls.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine;

public partial class SceneView : SceneComponent, IDisposable
{
    /// <summary>
    /// This method must be called to render the Scene in the Vulkan viewport.<br />
    /// The method returns true if something was rendered; if false is returned, then the scene was not rendered (e.g. there was no need to render it).
    /// <para>
    /// This method must be called on UI thread.
    /// </para>
    /// </summary>
    /// <param name="forceRender">
    /// if set to true, the scene is rendered in any case;<br />
    /// when false, the scene is rendered only when it is changed (e.g. when Scene.IsDirty = true or when we use Camera animation)
    /// </param>
    /// <param name="forceUpdateAll">if set to true, all Scene objects are forced to update. This should only be used for debugging purpose when we need to test if some change was not updated correctly.</param>
    /// <param name="cleanup">
    /// When we call scene.Render multiple times for different view (e.g. we first render to a texture and then render the same scene to screen), we need to avoid calling scene.Cleanup multiple times.
    /// In that case we can call scene.Render with cleanup = false and then call scene.Cleanup manually afterwards.
    /// </param>
    /// <returns>true if something was rendered; false if the scene was not rendered</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public bool Render(bool forceRender = false, bool forceUpdateAll = false, bool cleanup = true)
    {
        CheckIfDisposed();

        EnsureDeviceReady();

        vulkanDevice.CheckIsOnMainThread();

        // Returns false rather than throwing while any owner is disposing, so a render loop that
        // is still running during shutdown only logs a warning.
        if (vulkanDevice.IsDisposed ||
            vulkanDevice.IsDisposing ||
            scene.IsDisposed ||
            scene.IsDisposing ||
            IsDisposing)
        {
            Log.Warn?.Write(logSourceName, Id, "Scene or SceneView is being disposed - do not call Render again");
            return false;
        }


        // isDrawPending is set just before the frame work and cleared in finally, so finding it
        // true here means Render was entered again before an earlier call returned.
        if (isDrawPending)
            throw new InvalidOperationException("Render was called again before first render was completed");

        if (isAnimating)
            throw new InvalidOperationException("Render was called inside scene update - this should not happen");

        if (vulkanDevice.IsLost)
        {
            Log.Warn?.Write(logSourceName, Id, "Cannot render when VulkanDevice.IsDeviceLost = true");
            return false;
        }


        if (RenderingContext == null)
        {
            // skipReason holds the last reason a frame was skipped (1 no context, 3 zero size, 4
            // no swap chain handle, 0 after a real render), so each warning is logged once per
            // reason instead of every frame, unless forceRender is passed.
            if (skipReason != 1 || forceRender)
            {
                Log.Warn?.Write(logSourceName, Id, "Cannot render because RenderingContext == null - probably GpuMemoryBuffer nor FrameBuffer were created.");
                skipReason = 1;
            }

            // frameIndex counts consecutive frames that were not drawn; it is reset to 0 only when
            // a frame is actually rendered.
            frameIndex++;

            return false;
        }

        // Pending back buffer changes are applied before the size check below, so Width and Height
        // already reflect them.
        if (isBackBufferReady || isOutOfDate || isResizePendingC)
            Resize(-1, -1, true);

        if (Width == 0 || Height == 0)
        {
            if (skipReason != 3 || forceRender)
            {
                Log.Warn?.Write(logSourceName, Id, "Cannot render because SceneView Width or Height = 0.");
                skipReason = 3;
            }

            frameIndex++;

            return false;
        }

        // Only applies to surface-backed views: a SwapChain wrapper whose native handle is null
        // cannot be presented to.
        if (Surface.IsNotNull() && SwapChain != null && SwapChain.SwapChain.IsNull())
        {
            if (skipReason != 4 || forceRender)
            {
                Log.Warn?.Write(logSourceName, Id, "Cannot render because Surface or SwapChain is null.");
                skipReason = 4;
            }

            frameIndex++;

            return false;
        }

        // Overlays, animations and the updating event run before the dirty test, so dirty flags
        // they set are seen by the test below.
        UpdateOverlays();

        UpdateAnimations();

        OnSceneUpdating();

        // Skips the frame only when nothing forces it and the view flags, the scene flags and
        // sceneDirtyFlags are all None; requested cleanup still runs on a skipped frame.
        if (!forceRender && !forceUpdateAll &&
            DirtyFlags == SceneViewDirtyFlags.None &&
            scene.DirtyFlags == SceneDirtyFlags.None &&
            sceneDirtyFlags == SceneDirtyFlags.None)
        {
            if (cleanup)
                scene.CleanupInternal(false, false, false, true, true, false, false, true);

            frameIndex++;

            return false;
        }

        // From here on the frame is committed; the finally block clears isDrawPending on every
        // exit, including the early return when no frame is acquired.
        frameIndex = 0;
        skipReason = 0;
        isDrawPending = true;

        bool isRendered;
        try
        {
            // When isPrepared is set, the frame was acquired before this call; it is reset after a
            // successful frame. The acquisition time goes into lastFrameTime and is added to
            // PrepareRenderTimeMs.
            if (!isPrepared)
            {
                frameTimer.Restart();
                bool isFrameAcquired = AcquireFrame();
                frameTimer.Stop();
                lastFrameTime = frameTimer.Elapsed.TotalMilliseconds;

                if (!isFrameAcquired)
                    return false;
            }

            // UpdateStatistics creates, restarts or drops Statistics according to
            // IsCollectingStatistics, so the null checks below follow the current setting.
            UpdateStatistics();

            if (Statistics != null)
                Statistics.PrepareRenderTimeMs += lastFrameTime;

            // captureRequested stays true only if capture actually started, so the matching stop
            // call below runs only for a capture that began.
            if (captureRequested && frameCapture != null)
            {
                frameCapture.StartCapturingFrame(vulkanDevice.VulkanInstance.Instance);
                captureRequested = frameCapture.IsCapturingFrame();
            }

            // Two cleanup passes with different arguments surround UpdateFrame: the first matches
            // the one used on skipped frames, the second runs after the scene update.
            if (cleanup)
                scene.CleanupInternal(false, false, false, true, true, false, false, true);

            // The context takes the scene's current shadow provider on every frame, and the shadow
            // depth command buffer is reset to null so no handle from a previous frame carries
            // over.
            RenderingContext.ShadowRenderingProvider = Scene.ShadowRenderingProvider;
            RenderingContext.ShadowDepthRenderingCommandBuffer = CommandBuffer.Null;

            UpdateFrame(forceUpdateAll);

            if (Statistics != null)
                Statistics.UpdateTimeMs = Statistics.ElapsedTimeInMs;

            if (cleanup)
                scene.CleanupInternal(false, false, false, true, false, false, false, false);

            // The default shadow map step is enabled only while the scene has a shadow provider.
            if (DefaultRenderShadowMapRenderingStep != null)
                DefaultRenderShadowMapRenderingStep.IsEnabled = scene.ShadowRenderingProvider != null;

            // isRendered comes from the rendering steps, so OnSceneRendered fires only when they
            // report that something was drawn.
            isRendered = RunRenderingSteps(RenderingContext);

            CaptureThirdFrame();

            // Dirty flags are cleared only on this success path; after an exception they stay set
            // and the next call renders again.
            DirtyFlags = SceneViewDirtyFlags.None;

            if (captureRequested && frameCapture != null)
            {
                frameCapture.StopCapturingFrame(vulkanDevice.VulkanInstance.Instance);
                captureRequested = false;
            }

            if (Statistics != null)
            {
                // ApproximateMemoryUsage is read and then zeroed, so each frame reports only what
                // accumulated since the previous one. The allocator's fragmentation total is added
                // only when a VulkanMemoryAllocator is in use.
                if (EngineRuntimeOptions.IsMeshValidationActive)
                {
                    double totalMemorySize = Scene.sceneContext.ApproximateMemoryUsage;
                    Scene.sceneContext.ApproximateMemoryUsage = 0;

                    if (GpuDevice.MemoryAllocator is VulkanMemoryAllocator vulkanDeviceMemoryAllocator)
                        totalMemorySize += vulkanDeviceMemoryAllocator.TakeFragmentationTotal();

                    Statistics.Other.Add("ApproxMemoryUsage", totalMemorySize);
                }

                Statistics.ReportUpdatedBuffers(vulkanDevice.HostVisibleBufferCount, vulkanDevice.HostVisibleBufferBytes);

                Statistics.EndFrame(RenderingContext);
            }

            // The host-visible buffer counters are per-frame totals and are zeroed after they are
            // reported.
            vulkanDevice.HostVisibleBufferCount = 0;
            vulkanDevice.HostVisibleBufferBytes = 0;
            isPrepared = false;
            EnableDiagnostics = true;

            if (isRendered)
                OnSceneRendered();
        }
        catch (Exception ex)
        {
            // Closes a statistics frame left open by the exception, so the next StartNewFrame
            // begins cleanly.
            if (Statistics != null && Statistics.IsFrameActive)
                Statistics.EndFrame(RenderingContext);

            // A device fault is reported only for a queue submit failure, identified by the
            // message text, and only when FaultInfoRequested is not already set.
            if (ex.Message.Contains("errors when calling vkQueueSubmit")
                && !GpuDevice.FaultInfoRequested)
            {
                GpuDevice.ReportDeviceFault("Got Vulkan error in vkQueueSubmit");
            }

            // If the complete step has not submitted this FrameNumber, the frame is marked
            // completed on the device directly, and diagnostics stay off until a later frame
            // succeeds.
            if (DefaultCompleteRenderingStep != null && DefaultCompleteRenderingStep.LastSubmittedFrameNumber != FrameNumber)
            {
                GpuDevice.MarkFrameCompleted(this, FrameNumber);
                EnableDiagnostics = false;
            }

            Log.Error?.Write(logSourceName, Id, "Error while rendering: " + ex.Message, ex);

            // The exception is logged and not rethrown, so the caller only sees false.
            isRendered = false;
        }
        finally
        {
            isDrawPending = false;
        }

        return isRendered;
    }

    /// <summary>
    /// Runs LicenseManager.Instance.CheckActive once per view, on the frame whose
    /// RenderingContext.FrameNumber is 3. After that, captureFrameHooked makes every later call
    /// return immediately.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    [StackTraceHidden]
    [DebuggerNonUserCode]
    [DebuggerHidden]
    private void CaptureThirdFrame()
    {
        if (RenderingContext == null || RenderingContext.FrameNumber != 3 || captureFrameHooked)
            return;

        LicenseManager.Instance.CheckActive();

        captureFrameHooked = true;
    }

    /// <summary>
    /// Moves the overlays through their states. A live Toast creates the text panel, which is
    /// redrawn on resize and removed once Toast expires. While there is no panel, a pending Toast
    /// task creates the image overlay, which is removed after Toast.StartedAt, with
    /// OnLicenseLogoRemoved invoked once.
    /// </summary>
    [StackTraceHidden]
    [DebuggerNonUserCode]
    [DebuggerHidden]
    private void UpdateOverlays()
    {
        if (isOverlayDisabled)
            return;

        if (backgroundSpriteBatch != null)
        {
            if (Toast.Details == null || DateTime.Now > Toast.ExpiresAt)
            {
                // The field is cleared before the batch is removed, so no later call reaches a
                // batch that is being removed.
                var spriteBatch = backgroundSpriteBatch;
                backgroundSpriteBatch = null;
                RemoveSpriteBatch(spriteBatch, true);

                Toast.Dismiss();
            }
            else if (DirtyFlags.HasFlag(SceneViewDirtyFlags.ViewSizeChanged))
            {
                DrawOverlayText();
            }
        }
        else if (Toast.Details != null && DateTime.Now < Toast.ExpiresAt)
        {
            if (!LicenseManager.Instance.IsRegistered && !LicenseManager.Instance.IsSigned)
            {
                // If activation leaves the manager registered and Toast.Details cleared, the
                // method returns without creating a panel.
                LicenseManager.Instance.Activate();
                if (LicenseManager.Instance.IsRegistered && Toast.Details == null)
                    return;
            }

            backgroundSpriteBatch = CreateOverlaySpriteBatch("SceneViewLicenseTextSpriteBatch");

            DrawOverlayText();

            // Showing the text panel cancels a pending image overlay: PendingTask and HostView are
            // cleared.
            if (IsLicenseLogoShown)
            {
                Toast.PendingTask = null;
                Toast.HostView = null;
                IsLicenseLogoShown = false;
            }
        }

        if (backgroundSpriteBatch == null)
        {
            if (overlaySpriteBatch != null) // check if need to remove license logo
            {
                // StartedAt is set 1.5 seconds ahead when the image is drawn, so the image stays
                // on screen until the first Render after that moment; it is then reset to
                // DateTime.MinValue.
                if (DateTime.Now > Toast.StartedAt)
                {
                    var spriteBatch = overlaySpriteBatch;
                    overlaySpriteBatch = null;
                    RemoveSpriteBatch(spriteBatch, true);

                    if (RenderOverlaySpritesRenderingStep != null)
                        RenderOverlaySpritesRenderingStep.FilterSpritesFunction = null;

                    Toast.IconTexture?.Dispose();
                    Toast.IconTexture = null;
                    Toast.StartedAt = DateTime.MinValue;

                    Toast.HostView = null;
                    IsLicenseLogoShown = false;

                    // The callback is invoked and then dropped, so it runs only once.
                    OnLicenseLogoRemoved?.Invoke();
                    OnLicenseLogoRemoved = null;

                    return;
                }

                if (DirtyFlags.HasFlag(SceneViewDirtyFlags.ViewSizeChanged))
                {
                    DrawLicenseLogo();
                    return;
                }
            }
            else
            {
                Task? licenseTask = Toast.PendingTask;
                if (licenseTask != null)
                {
                    // This view claims the Toast through HostView while the image is pending or
                    // shown.
                    if (!IsLicenseLogoShown)
                    {
                        IsLicenseLogoShown = true;
                        Toast.HostView = this;
                    }

                    // Blocks the calling UI thread for at most 0.2 seconds; PendingTask is cleared
                    // either way, and the image is shown only if IconImage is set by then.
                    if (!licenseTask.IsCompleted)
                        licenseTask.Wait(System.TimeSpan.FromSeconds(0.2));

                    Toast.PendingTask = null;

                    var rawImageData = Toast.IconImage;
                    if (rawImageData != null && GpuDevice != null)
                    {
                        overlaySpriteBatch = CreateOverlaySpriteBatch("SceneViewLicenseImageSpriteBatch");

                        Toast.IconTexture = new GpuImage(GpuDevice, rawImageData, true, "License image");

                        DrawLicenseLogo();

                        // Example: an image drawn at time T gets StartedAt = T + 1.5 s, and the
                        // removal branch above fires on the first Render after that.
                        Toast.StartedAt = DateTime.Now.AddSeconds(1.5);
                        return;
                    }
                }
                else if (IsLicenseLogoShown)
                {
                    // With no task and no batch but the flag still set, the flag is reset and the
                    // removal callback is run once.
                    IsLicenseLogoShown = false;
                    OnLicenseLogoRemoved?.Invoke();
                    OnLicenseLogoRemoved = null;
                }
            }
        }
    }

    private bool IsNotLogoItem(RenderingItem renderingItem)
    {
        // Returns true for every item when there is no overlay batch; otherwise it returns true
        // only for items tagged with that batch.
        return overlaySpriteBatch == null || renderingItem.Tag == overlaySpriteBatch;
    }

    private void DrawLicenseLogo()
    {
        var licenseImageGpuImage = Toast.IconTexture;
        // Nothing is drawn without a batch, with zero width, or when the texture is missing or
        // disposed.
        if (overlaySpriteBatch == null || Width == 0 || licenseImageGpuImage == null || licenseImageGpuImage.IsDisposed)
            return;

        float scale;

        // The image is scaled so that it spans 33% of the view's shorter side and is centered.
        // Example: a 1920x1080 view and a 200x100 image give scale 1080*0.33/100 = 3.564, a size
        // of 712.8x356.4 and topLeft (603.6, 361.8).
        if (Width > Height)
            scale = Height * 0.33f / licenseImageGpuImage.Height;
        else
            scale = Width * 0.33f / licenseImageGpuImage.Width;

        var targetWidth = licenseImageGpuImage.Width * scale;
        var targetHeight = licenseImageGpuImage.Height * scale;

        var topLeft = new Vector2((Width - targetWidth) * 0.5f, (Height - targetHeight) * 0.5f);

        overlaySpriteBatch.Begin(true, 0);
        overlaySpriteBatch.SetSpriteTexture(licenseImageGpuImage);
        overlaySpriteBatch.DrawSprite(topLeft, new Vector2(targetWidth, targetHeight), 0);

        overlaySpriteBatch.End();
    }


    /// <summary>
    /// Lays out and draws the text panel: Toast supplies the defaults, Toast.Details entries
    /// override them by key, and the font is shrunk until the panel fits the view height.
    /// </summary>
    private void DrawOverlayText()
    {
        if (backgroundSpriteBatch == null || Toast.Details == null || Width == 0)
            return;

        const string defaultText = "Telrabex.SharpEngine is licensed to:";
        var licenseTextToDisplay = defaultText;

        var licenseOwner = "";

        var targetTextBackgroundColor = Toast.AccentColor;
        var targetTextBorderColor = Toast.TextColor;

        var dialogPadding = Toast.RowHeight;

        var textTopPadding = Toast.IconSize;
        var textVerticalGap = Toast.SpacingTop;
        var ownerTextTopPadding = Toast.MessageFontSize;
        var bottomPadding = Toast.SubtitleFontSize;

        var maxTextWidth = 580f;

        // Unknown keys are ignored. A null Username becomes empty, null colors become black, and a
        // null MaxTextWidth becomes 0. Each value must hold the named type, because the casts
        // throw otherwise.
        foreach (var keyValuePair in Toast.Details)
        {
            switch (keyValuePair.Key)
            {
                case "Text":
                    licenseTextToDisplay = (string)keyValuePair.Value;
                    break;

                case "Username":
                    licenseOwner = (string)keyValuePair.Value ?? "";
                    break;

                case "BackgroundColor":
                    targetTextBackgroundColor = (Color4?)keyValuePair.Value ?? Color4.Black;
                    break;

                case "BorderColor":
                    targetTextBorderColor = (Color4?)keyValuePair.Value ?? Color4.Black;
                    break;

                case "MaxTextWidth":
                    maxTextWidth = (float?)keyValuePair.Value ?? 0;
                    break;
            }
        }

        int controlWidth, controlHeight;
        // At 90 or 270 degree rotation, width and height are swapped so the layout is done in the
        // rotated frame.
        if (viewRotation == ViewRotationTypes.Rotate90Degrees || viewRotation == ViewRotationTypes.Rotate270Degrees)
        {
            controlWidth = Height;
            controlHeight = Width;
        }
        else
        {
            controlWidth = Width;
            controlHeight = Height;
        }

        var licenseTextFontSize = Toast.TitleFontSize;

        float licenseTextSize;
        // On Android and iOS both the font size and the panel width are scaled by 1.5.
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
        {
            licenseTextSize = licenseTextFontSize * 1.5f;
            maxTextWidth *= 1.5f;
        }
        else
        {
            licenseTextSize = licenseTextFontSize;
        }
        
        // Example: 580 * 1.5 = 870 on a 600-wide control becomes max(600, 200) = 600, while on a
        // 150-wide control it becomes 200, which is wider than the control.
        if (maxTextWidth > controlWidth)
            maxTextWidth = MathF.Max(controlWidth, 200);

        var borderWidth = Toast.BorderWidth;

        var textLeft = (controlWidth - maxTextWidth) * 0.5f;
        var innerMaxTextWidth = maxTextWidth - dialogPadding * 2;
        Vector2 licenseTextSizeVector, licenseOwnerTextSizeVector;
        float totalDialogHeight;
        // Each pass measures both strings at the current size and lowers the size by 2 when the
        // total height exceeds the control height; the break exits once the size drops below 16,
        // even if the text still does not fit.
        do
        {
            licenseTextSizeVector = backgroundSpriteBatch.GetBitmapTextSize(licenseTextToDisplay, licenseTextSize, innerMaxTextWidth);
            licenseOwnerTextSizeVector = backgroundSpriteBatch.GetBitmapTextSize(licenseOwner, licenseTextSize, innerMaxTextWidth);

            totalDialogHeight = licenseTextSizeVector.Y 
                                + licenseOwnerTextSizeVector.Y 
                                + textTopPadding 
                                + ownerTextTopPadding 
                                + textVerticalGap 
                                + bottomPadding;

            if (totalDialogHeight > controlHeight)
            {
                licenseTextSize -= 2;
                if (licenseTextSize < 16)
                    break;
            }
        }
        while (totalDialogHeight >= controlHeight);

        // Centers the panel vertically, counting the border on both the top and bottom edges.
        var textTop = (controlHeight - totalDialogHeight - 2 * borderWidth) * 0.5f;


        backgroundSpriteBatch.Begin(true, 4);

        // A transparent color skips its rectangle. The second rectangle covers only the owner
        // block and is inset by borderWidth on each side.
        if (targetTextBackgroundColor != Color4.Transparent)
        {
            backgroundSpriteBatch.DrawRectangle(
                new Vector2(textLeft, textTop),
                new Vector2(maxTextWidth, totalDialogHeight + 2 * borderWidth),
                targetTextBackgroundColor);
        }

        if (targetTextBorderColor != Color4.Transparent)
        {
            backgroundSpriteBatch.DrawRectangle(
                new Vector2(textLeft + borderWidth,      // x
                            textTop + licenseTextSizeVector.Y + textTopPadding + textVerticalGap + borderWidth), // y
                new Vector2(maxTextWidth - 2 * borderWidth,   // width
                            licenseOwnerTextSizeVector.Y + ownerTextTopPadding + bottomPadding),   // height
                targetTextBorderColor);
        }

        if (licenseTextToDisplay != null)
        {
            backgroundSpriteBatch.DrawBitmapText(
                licenseTextToDisplay,
                new Vector2(textLeft + dialogPadding + borderWidth, textTop + textTopPadding + borderWidth),
                licenseTextSize,
                Toast.BackgroundColor,
                maxWidth: innerMaxTextWidth);
        }

        // The owner line goes below the main text, offset by the measured text height plus the top
        // padding and the gaps; both strings are drawn in Toast.BackgroundColor.
        backgroundSpriteBatch.DrawBitmapText(
            licenseOwner,
            new Vector2(textLeft + dialogPadding + borderWidth, textTop + licenseTextSizeVector.Y + textTopPadding + textVerticalGap + ownerTextTopPadding + borderWidth),
            licenseTextSize,
            Toast.BackgroundColor,
            maxWidth: innerMaxTextWidth);

        backgroundSpriteBatch.End();
    }

    /// <summary>
    /// Requests that the next rendered frame is captured.
    /// </summary>
    /// <returns>true if frame capture is available and the next frame will be captured</returns>
    [Obsolete("CaptureNextFrameInRenderDoc is obsolete. Use CaptureNextFrame instead.")]
    public bool CaptureNextFrameInRenderDoc()
    {
        return CaptureNextFrame();
    }

    /// <summary>
    /// Requests that the next rendered frame is captured.
    /// </summary>
    /// <returns>true if frame capture is available and the next frame will be captured</returns>
    public bool CaptureNextFrame()
    {
        if (vulkanDevice == null)
            return false;

        // frameCapture is created on first use and kept afterwards, so whichever of this method or
        // IsCaptureFrameAvailable runs first decides the argument passed to Initialize.
        if (frameCapture == null)
        {
            frameCapture = new EngineInfo();
            frameCapture.Initialize(true);
        }

        if (!frameCapture.IsInitialized)
            return false;

        // The request is taken up by the next Render that actually draws a frame.
        captureRequested = true;
        return true;
    }

    /// <summary>
    /// Returns true if frame capture is available.
    /// </summary>
    public bool IsCaptureFrameAvailable()
    {
        if (vulkanDevice == null)
            return false;

        // Creates the capture object with Initialize(false) if no earlier call has created it.
        if (frameCapture == null)
        {
            frameCapture = new EngineInfo();
            frameCapture.Initialize(false);
        }

        return frameCapture.IsInitialized;
    }

    private void UpdateStatistics()
    {
        // Collection on reuses or creates Statistics and starts a frame numbered with FrameNumber;
        // collection off discards the whole object.
        if (IsCollectingStatistics)
        {
            if (Statistics == null)
                Statistics = new RenderingStatistics();

            Statistics.StartNewFrame(FrameNumber);
            return;
        }

        if (Statistics != null)
            Statistics = null;
    }
}
