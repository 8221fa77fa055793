using System;
using Telrabex.SharpEngine.Animation;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Semaphore = Telrabex.Vulkan.Semaphore;

namespace Telrabex.SharpEngine;

public partial class SceneView : SceneComponent, IDisposable
{
    #region Render

    private unsafe bool AcquireFrame()
    {
        if (RenderingContext == null || vulkanDevice == null)
        {
            return false;
        }

        if (IsRecordingCurrentPrimaryCommandBuffer)
        {
            throw new InvalidOperationException("The previous call to render was ended with StopRenderToWithoutRendering - call the GoFurther method to finish rendering. Call the Clear method to not render the whole scene.");
        }

        int frameNumber = FrameNumber;
        if (frameNumber == int.MaxValue - 1)
        {
            frameNumber = 1;
            if (Log.Warn is { } warn)
            {
                warn.Write(logSourceName, Id, "Frame number overflow. Restart from 1.");
            }
        }
        else
        {
            frameNumber++;
        }

        FrameNumber = frameNumber;
        RenderingContext.StartNewFrame(frameNumber);
        RenderingContext.UsedCamera = Camera;
        Log.SetFrameNumber(frameNumber);

        int newInFlightFrameIndex;
        if (frameNumber == 1 || SwapChain == null)
        {
            // For the first frame, we use CurrentSwapChainImageIndex 0.
            newInFlightFrameIndex = 0;
        }
        else
        {
            newInFlightFrameIndex = (CurrentSwapChainImageIndex + 1) % SwapChainImagesCount;
        }

        WaitForImageFence(newInFlightFrameIndex, frameNumber);

        int acquiredImageIndex;
        bool outOfDate;
        if (SwapChain is { } swapChain && swapChain.SwapChain.IsNotNull())
        {
            Semaphore signalSemaphore = AcquireImageAvailableSemaphore(frameNumber);

            uint imageIndex = 0;
            var result = Log.LogResult(VulkanInstance.Vk.AcquireNextImage(device, swapChain.SwapChain, ulong.MaxValue, signalSemaphore, Fence.Null, &imageIndex), logSourceName, "AcquireNextImage");
            acquiredImageIndex = (int)imageIndex;

            if (result == Result.ErrorDeviceLost)
            {
                vulkanDevice.ReportDeviceFault("Vulkan device lost while acquiring the next swap chain image.");
            }

            outOfDate = HandleSurfaceResult(result);

            if (result != Result.Success && result != Result.ErrorOutOfDate && result != Result.NotReady)
            {
                throw new VulkanException(result, "Failed to acquire the next swap chain image.");
            }

            if (acquiredImageIndex != newInFlightFrameIndex)
            {
                // wait again for the acquired image
                WaitForImageFence(acquiredImageIndex, frameNumber);
            }

        }
        else
        {
            // when no SwapChain, use the same image as the newInFlightFrameIndex
            acquiredImageIndex = newInFlightFrameIndex;
            outOfDate = false;
        }

        CurrentSwapChainImageIndex = acquiredImageIndex;
        CurrentInFlightFrameIndex  = acquiredImageIndex;

        if (outOfDate)
        {
            Resize(Width, Height, false);
        }

        return true;
    }


    private void WaitForImageFence(int inFlightFrameIndex, int frameNumber)
    {
        if (fences == null || fenceFrameNumbers == null || inFlightFrameIndex >= fenceFrameNumbers.Length || vulkanDevice == null)
        {
            if (Log.Warn is {} warn)
            {
                warn.Write(logSourceName, Id, "WaitForInFlightFence: InFlightFrameNumbers is not initialized or inFlightFrameIndex is out of range: " + inFlightFrameIndex);
            }

            return;
        }

        Fence inFlightFence = fences[inFlightFrameIndex];

        // Wait for the rendering of the previous frame to finish (up to 3 seconds)
        vulkanDevice.WaitForFence(inFlightFence, 3000000000ul, false);

        // Set frameNumber for the image in the fenceFrameNumbers
        fenceFrameNumbers[inFlightFrameIndex] = frameNumber;
    }


    /// <summary>
    /// Updates all animations that are added with <see cref="AddAnimation"/> (this includes updating the current <see cref="Camera"/>).
    /// <para>
    /// This method should only be called when IsAnimationEnabled = true.
    /// </para>
    /// </summary>
    public void UpdateAnimations()
    {
        if (!IsAnimationEnabled)
            return;


        // First call UpdateAnimations on the scene
        this.Scene.UpdateAnimations();


        // Update all animations that are added with AddAnimation
        int count = animationReferences.Count;
        if (count > 0)
        {
            if (animations == null || animations.Length < animationReferences.Count)
                animations = new IAnimation[count];

            int insertionIndex = 0;
            for (int i = 0; i < animationReferences.Count; i++)
            {
                if (animationReferences[i].TryGetTarget(out IAnimation? target))
                {
                    animations[insertionIndex] = target;
                    insertionIndex++;
                }
                else
                {
                    // Weak reference was garbage collected - remove it from the list.
                    animationReferences.RemoveAt(i);
                    i--;
                }
            }

            count = insertionIndex;

            for (int i = 0; i < count; i++)
            {
                animations[i]?.Update();
                animations[i] = null;  // allow GC to collect the object if nothing else references it
            }
        }

        // Then call UpdateAnimations on Camera (this must be called after updating animations)
        if (Camera != null)
            Camera.UpdateAnimations();
    }

    #endregion

    #region CreateBackgroundSpriteBatch, CreateOverlaySpriteBatch, RemoveSpriteBatch, RemoveAllSpriteBatches

    /// <summary>
    /// Creates a SpriteBatch that is rendered as a background of all 3D scene. Created SpriteBatch is automatically added to the sprite batches of this SceneView.
    /// <para>
    /// The created SpriteBatch has a BackgroundSpritesLayer set as RenderingLayer. This can also be retrieved from the <see cref="BackgroundSpritesRenderingLayer"/>.
    /// </para>
    /// </summary>
    /// <param name="name">text identificator of created SpriteBatch (useful for debugging)</param>
    /// <returns>new SpriteBatch</returns>
    public SpriteBatch CreateBackgroundSpriteBatch(string? name = null)
    {
        if (BackgroundSpritesRenderingLayer == null)
            BackgroundSpritesRenderingLayer = new RenderingLayer("BackgroundSpritesLayer", false, true, typeof(SpriteEffect));

        if (name == null)
            name = "BackgroundSpriteBatch for SceneView " + Name;

        var backgroundSpriteBatch = new SpriteBatch(this, BackgroundSpritesRenderingLayer, name);
        spriteBatches.Add(backgroundSpriteBatch);

        return backgroundSpriteBatch;
    }

    /// <summary>
    /// Creates a SpriteBatch that is rendered as an overlay of all 3D scene. Created SpriteBatch is automatically added to the sprite batches of this SceneView.
    /// <para>
    /// The created SpriteBatch has a OverlaySpritesLayer set as RenderingLayer. This can also be retrieved from the <see cref="OverlaySpritesRenderingLayer"/>.
    /// </para>
    /// </summary>
    /// <param name="name">text identificator of created SpriteBatch (useful for debugging)</param>
    /// <returns>new SpriteBatch</returns>
    public SpriteBatch CreateOverlaySpriteBatch(string? name = null)
    {
        if (OverlaySpritesRenderingLayer == null)
            OverlaySpritesRenderingLayer = new RenderingLayer("OverlaySpritesLayer", false, true, typeof(SpriteEffect));

        if (name == null)
            name = "OverlaySpriteBatch for SceneView " + Name;

        var overlaySpriteBatch = new SpriteBatch(this, OverlaySpritesRenderingLayer, name);
        spriteBatches.Add(overlaySpriteBatch);

        return overlaySpriteBatch;
    }


    /// <summary>
    /// Removes a SpriteBatch from <see cref="spriteBatches"/> collection and optionally also disposes SpriteBatch.
    /// </summary>
    /// <param name="spriteBatch">SpriteBatch</param>
    /// <param name="disposeSpriteBatch">set to true (default) to also dispose SpriteBatch</param>
    public void RemoveSpriteBatch(SpriteBatch spriteBatch, bool disposeSpriteBatch = true)
    {
        if (spriteBatch == null)
            return;

        if (backgroundSpriteBatch != null && spriteBatch == backgroundSpriteBatch)
            throw new InvalidOperationException("Cannot remove SpriteBatch that is used for background sprites layer.");

        if (overlaySpriteBatch != null && spriteBatch == overlaySpriteBatch)
            throw new InvalidOperationException("Cannot remove SpriteBatch that is used for overlay sprites layer.");

        if (disposeSpriteBatch)
            spriteBatch.Dispose();

        spriteBatches.Remove(spriteBatch);

        NotifyChange(SceneViewDirtyFlags.SpritesChanged);
    }
    
    /// <summary>
    /// Removes all SpriteBatches in <see cref="spriteBatches"/> collection except the SpriteBatch that are used for background and overlay RenderingLayer.
    /// Optionally they are also disposed.
    /// </summary>
    /// <param name="disposeSpriteBatches">set to true (default) to also dispose all SpriteBatches</param>
    public void RemoveAllSpriteBatches(bool disposeSpriteBatches = true)
    {
        if (disposeSpriteBatches)
        {
            // First dispose all
            foreach (var spriteBatch in spriteBatches)
            {
                if (backgroundSpriteBatch != null && spriteBatch == backgroundSpriteBatch)
                    continue;

                if (overlaySpriteBatch != null && spriteBatch == overlaySpriteBatch)
                    continue;

                spriteBatch.Dispose();
            }
        }

        if (backgroundSpriteBatch != null)
        {
            // We have to keep the backgroundSpriteBatch and overlaySpriteBatch in spriteBatches collection
            for (int i = spriteBatches.Count - 1; i >= 0; i--)
            {
                var spriteBatch = spriteBatches[i];
                if (backgroundSpriteBatch != null && spriteBatch == backgroundSpriteBatch)
                    continue;

                if (overlaySpriteBatch != null && spriteBatch == overlaySpriteBatch)
                    continue;

                spriteBatches.RemoveAt(i);
            }
        }
        else
        {
            spriteBatches.Clear();
        }

        NotifyChange(SceneViewDirtyFlags.SpritesChanged);
    }

    #endregion

    #region AddAnimation, RemoveAnimation

    /// <summary>
    /// Adds an object that implements IAnimation interface to the animations list
    /// </summary>
    public void AddAnimation(IAnimation animation)
    {
        if (animation == null)
            return;

        // Do not add the same animation again
        int index = IndexOfAnimation(animation);
        if (index != -1) // The animation already exist in the list - don't add it again
            return;

        animationReferences.Add(new WeakReference<IAnimation>(animation));
    }

    /// <summary>
    /// Removes the animation that was previously added with AddAnimation method.
    /// </summary>
    public void RemoveAnimation(IAnimation animation)
    {
        if (animation == null)
            return;

        int index = IndexOfAnimation(animation);
        if (index != -1)
            animationReferences.RemoveAt(index);
    }

    private int IndexOfAnimation(IAnimation animationToFind, bool removeGarbageCollected = true)
    {
        for (int i = 0; i < animationReferences.Count; i++)
        {
            if (animationReferences[i].TryGetTarget(out IAnimation? target))
            {
                if (animationToFind == target)
                    return i;
            }
            else if (removeGarbageCollected)
            {
                // Weak reference was garbage collected - remove it from the list.
                animationReferences.RemoveAt(i);
                i--;
            }
        }

        return -1;
    }

    #endregion

    #region WaitUntilRendered, WaitForFence, CurrentXxx semaphores and fences

    private void EnsureSyncObjects(bool needsSwapChainSemaphore, bool needsRenderFinishedSemaphore, bool needsInFlightFence)
    {
        EnsureDeviceReady();

        int framesInFlightCount = InFlightFrameCount;
        int swapChainImagesCount = SwapChainImagesCount;

        if (needsSwapChainSemaphore)
        {
            // image available semaphores and their frame numbers are per frame in flight
            if (imageAvailableSemaphores != null && imageAvailableSemaphores.Length != framesInFlightCount)
            {
                DisposeSemaphores(disposeImageAvailableSemaphores: true, disposeRenderFinishedSemaphores: false);
            }

            if (imageAvailableSemaphores == null)
            {
                imageAvailableSemaphores = new Semaphore[framesInFlightCount];
                imageAvailableSemaphoreIndices = new int[framesInFlightCount];
                ExternalSemaphoreHandleType = externalSemaphoreHandleType == ExternalSemaphoreHandleTypeFlags.None ? vulkanDevice.CreateOptions.SemaphoresExportableType : externalSemaphoreHandleType;

                for (int i = 0; i < framesInFlightCount; i++)
                {
                    imageAvailableSemaphores[i]                  = vulkanDevice.CreateSemaphore("ImageAvailableSemaphoreFrame" + i, ExternalSemaphoreHandleType);
                    imageAvailableSemaphoreIndices[i] = -1;
                }
            }
        }

        if (needsRenderFinishedSemaphore)
        {
            if (renderFinishedSemaphores != null && renderFinishedSemaphores.Length != swapChainImagesCount)   // one semaphore per swapchain image
            {
                DisposeSemaphores(disposeImageAvailableSemaphores: false, disposeRenderFinishedSemaphores: true);
            }

            if (renderFinishedSemaphores == null)
            {
                renderFinishedSemaphores = new Semaphore[swapChainImagesCount];  // one semaphore per swapchain image
                renderFinishedSemaphoreIndices        = new int[swapChainImagesCount];

                for (int i = 0; i < swapChainImagesCount; i++)
                {
                    renderFinishedSemaphores[i]           = vulkanDevice.CreateSemaphore("RenderFinishedSemaphoreFrame" + i, ExternalSemaphoreHandleType);
                    renderFinishedSemaphoreIndices[i] = -1;
                }
            }
        }

        if (needsInFlightFence)
        {
                if (fences != null && fences.Length != framesInFlightCount)
                    DestroyFences();

                if (fences == null)
                {
                    fences            = new Fence[framesInFlightCount];
                    fenceFrameNumbers = new int[framesInFlightCount];

                    for (int i = 0; i < framesInFlightCount; i++)
                    {
                        fences[i]           = vulkanDevice.CreateFence(FenceCreateFlags.Signaled, "InFlightFrameFence" + i); // Start with signaled = true (if not the first call to vkWaitForFences will wait "forever")
                        fenceFrameNumbers[i] = -1;
                    }
                }
        }
    }
    
    /// <summary>
    /// Returns true when the scene is already rendered into the frame buffer that was created for the specified frame number.
    /// </summary>
    /// <param name="frameNumber">frame number</param>
    /// <returns>true when the scene is already rendered or false if the rendering is still in progress</returns>
    public bool IsFrameRenderingFinished(int frameNumber)
    {
        if (frameNumber < 1)
            throw new ArgumentOutOfRangeException(nameof(frameNumber), "frameNumber must be greater than 0");

        if (frameNumber > LastSubmittedFrameNumber || fences == null)
            return false;

        // If frameNumber is older than fences.Length then we can assume that it is already rendered
        if (frameNumber <= LastSubmittedFrameNumber - fences.Length)
            return true;


        if (vulkanDevice == null)
            return false;

        Fence inFlightFence = GetFenceForFrame(frameNumber);

        if (inFlightFence.IsNull())
            return true;

        bool isFinished = vulkanDevice.Vk.GetFenceStatus(device, inFlightFence) == Result.Success;

        if (isFinished)
            vulkanDevice.MarkFramesOutdated(this, frameNumber);

        return isFinished;
    }


    /// <summary>
    /// Waits for the rendering to be finished.
    /// This can be used to make sure that the CPU did not start submit rendering commands for too many frames in advance.
    /// </summary>
    public void WaitUntilRendered()
    {
        WaitForFrameRendering(out double waitTime);

        if (Statistics != null)
            Statistics.WaitUntilRenderedTimeMs += waitTime;
    }


    internal void WaitForFrameRendering(out double waitTime)
    {
        EnsureDeviceReady();

        int frameNumber = FrameNumber;
        
        if (IsFrameRenderingFinished(frameNumber))
        {
            waitTime = 0;
        }
        else
        {
            Fence inFlightFence = GetFenceForFrame(frameNumber);
            if (inFlightFence.IsNull())
            {
                waitTime = 0;
                return;
            }

            frameTimer.Restart();

            // Wait for the rendering to be finished (up to 3 seconds)
            bool result = vulkanDevice.WaitForFence(inFlightFence, 3000000000ul, false);

            frameTimer.Stop();
            if (result)
                waitTime = frameTimer.Elapsed.TotalMilliseconds;
            else
                waitTime = 0;
        }

        vulkanDevice.MarkFramesOutdated(this, frameNumber);
    }

    #endregion


    #region ImageAvailableSemaphore, RenderFinishedSemaphore

    /// <summary>
    /// Get semaphore that will be signaled after acquiring next swapChain image (after VkAcquireNextImageKHR) - available just for frame buffers created from SwapChain images
    /// </summary>
    public Semaphore GetImageAvailableSemaphore()
    {
        return ImageAvailableSemaphoreForFrame(FrameNumber);
    }

    /// <summary>
    /// Get semaphore that will be signaled when the frame rendering is finished
    /// </summary>
    public Semaphore GetRenderFinishedSemaphore()
    {
        return RenderFinishedSemaphoreForFrame(FrameNumber);
    }

    /// <summary>
    /// AcquireImageAvailableSemaphore takes the next semaphore in the list (cycling through all semaphores)
    /// and sets the passed frameNumber for that semaphore.
    /// <para>
    /// If we would try to call AcquireImageAvailableSemaphore for multiple frameNumbers while the rendering of the previous frame was not yet finished,
    /// then the semaphores would be overwritten and wrong frame would signal it was done with rendering.
    /// </para>
    /// </summary>
    internal Semaphore AcquireImageAvailableSemaphore(int frameNumber)
    {
        Semaphore signalSemaphore;

        if (imageAvailableSemaphores != null)
        {
            semaphoreCursor = (semaphoreCursor + 1) % imageAvailableSemaphores.Length;
            signalSemaphore = imageAvailableSemaphores[semaphoreCursor];

            if (imageAvailableSemaphoreIndices != null)
                imageAvailableSemaphoreIndices[semaphoreCursor] = frameNumber;
        }
        else
            signalSemaphore = Semaphore.Null;

        return signalSemaphore;
    }

    /// <summary>
    /// Sets the frame number for currently used received semaphore (at currentInFlightFrameIndex index).
    /// Passed frame index must be between 0 and InFlightFrameCount - 1.
    /// </summary>
    /// <param name="currentInFlightFrameIndex">index of the in-flight frame</param>
    /// <param name="frameNumber">frame number</param>
    public void SetImageAvailableSemaphoreFrameNumber(int currentInFlightFrameIndex, int frameNumber)
    {
        if (imageAvailableSemaphoreIndices == null)
        {
            EnsureSyncObjects(needsSwapChainSemaphore: true, needsRenderFinishedSemaphore: false, needsInFlightFence: false);
        }


        imageAvailableSemaphoreIndices[currentInFlightFrameIndex] = frameNumber;
    }

    /// <summary>
    /// There is no method that gets a new render finished semaphore - because we want to use exactly one semaphore per swap chain image.
    /// </summary>
    internal void SetRenderFinishedFrameNumber(int swapChainImageIndex, int frameNumber)
    {
        if (renderFinishedSemaphoreIndices == null)
        {
            EnsureSyncObjects(needsSwapChainSemaphore: false, needsRenderFinishedSemaphore: true, needsInFlightFence: false);
        }

        renderFinishedSemaphoreIndices[swapChainImageIndex] = frameNumber;
    }


    /// <summary>
    /// Get ImageAvailableSemaphore for the passed frameNumber.
    /// <para>Internally semaphores are stored in an array of semaphores.</para>
    /// </summary>
    internal Semaphore ImageAvailableSemaphoreForFrame(int frameNumber, bool assignIfNotFound = true)
    {
        if (imageAvailableSemaphores == null || imageAvailableSemaphoreIndices == null)
        {
            EnsureSyncObjects(needsSwapChainSemaphore: true, needsRenderFinishedSemaphore: false, needsInFlightFence: false);
        }

        return SelectSemaphore(imageAvailableSemaphores, imageAvailableSemaphoreIndices, frameNumber, assignIfNotFound);
    }

    internal Semaphore RenderFinishedSemaphoreForFrame(int frameNumber, bool assignIfNotFound = true)
    {
        if (renderFinishedSemaphores == null || renderFinishedSemaphoreIndices == null)
        {
            EnsureSyncObjects(needsSwapChainSemaphore: false, needsRenderFinishedSemaphore: true, needsInFlightFence: false);
        }

        return SelectSemaphore(renderFinishedSemaphores, renderFinishedSemaphoreIndices, frameNumber, assignIfNotFound);
    }

    #endregion

    #region InFlight fences

    internal Fence GetFenceForCurrentFrame(RenderingContext renderingContext)
    {
        if (fences == null || CurrentInFlightFrameIndex < 0 || CurrentInFlightFrameIndex >= fences.Length)
            throw new InvalidOperationException("Cannot get InFlightFence. InFlightFences are null or CurrentInFlightFrameIndex is wrong. Check if renderingContext.StartNewFrame was called before rendering (in parent's RenderContext method).");

        return fences[CurrentInFlightFrameIndex];
    }

    internal Fence GetFenceForFrame(int frameNumber)
    {
        if (frameNumber < 1)
            throw new ArgumentOutOfRangeException(nameof(frameNumber), "frameNumber must be greater than 0");


        if (fences == null || fenceFrameNumbers == null)
            throw new InvalidOperationException("InFlightFences and InFlightFrameNumbers are null");
        

        if (fences.Length == 1)
            // Just one frame buffer for all frames
            return fences[0];


        // Make sure the passed frameNumber have the in-flight frame information 
        if (frameNumber > LastSubmittedFrameNumber + 1 || frameNumber <= LastSubmittedFrameNumber - fences.Length)
        {
            if (EnableDiagnostics)
            {
                string str = $"GetInFlightFenceForFrame: frameNumber {frameNumber} was not yet because LastSubmittedFrameNumber+1 is {LastSubmittedFrameNumber + 1} or LastSubmittedFrameNumber - InFlightFrameNumbers.Length + 1 is {LastSubmittedFrameNumber - fences.Length + 1} - SceneView: {Name ?? ""} - LastSubmittedFrameNumber: {LastSubmittedFrameNumber} - InFlightFrameNumbers.Length: {fences.Length} - SceneDirtyFlags: {RenderingContext?.SceneDirtyFlags ?? SceneDirtyFlags.None} - SceneViewDirtyFlags: {RenderingContext?.SceneViewDirtyFlags ?? SceneViewDirtyFlags.None}";
                str = str + " - Used FrameNumber " + (LastSubmittedFrameNumber + 1) + " instead of " + frameNumber;

                if (Log.Error is { } error)
                    error.Write(logSourceName, Id, str);

                frameNumber = LastSubmittedFrameNumber + 1;
            }
        }

        // Find the index where a frameBuffer was rendered with frameNumber
        int frameBufferIndex = -1;
        for (int i = 0; i < fenceFrameNumbers.Length; i++)
        {
            if (fenceFrameNumbers[i] == frameNumber)
            {
                frameBufferIndex = i;
                break;
            }
        }

        if (frameBufferIndex == -1)
            // The frame was not yet rendered
            return Fence.Null;

        return fences[frameBufferIndex];
    }

    #endregion
}
