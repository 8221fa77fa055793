/*
 * Records Vulkan commands that read the current swap chain image and deliver it to a
 * caller-supplied GpuImage, GpuBuffer or both. When the pixel format differs and the device
 * supports it, CmdBlitImage converts the format, and the caller keeps a helper image across calls
 * through a ref parameter. Every copy is bracketed by image barriers that move images between
 * PresentSrc, shader, transfer and General layouts, and a real swap chain image ends in PresentSrc
 * again. The same partial class raises the view's events, each guarded so a throwing subscriber is
 * only logged. It also validates or recalculates the camera's near and far plane distances and
 * reports whether they changed.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine;

public unsafe partial class SceneView : SceneComponent, IDisposable
{
  /// <summary>
  /// Used internally to render SceneView to a dedicated SwapChain
  /// </summary>
  /// <param name="renderingContext"></param>
  /// <param name="gpuSwapChain"></param>
  /// <param name="commandBuffer"></param>
  /// <param name="gpuImage"></param>
  /// <param name="gpuBuffer"></param>
  /// <param name="format"></param>
  /// <param name="allowFormatConversion"></param>
  /// <param name="helperGpuImage"></param>
  internal void CopySceneImageToSwapChain(RenderingContext renderingContext, GpuSwapChain gpuSwapChain, CommandBuffer commandBuffer, GpuImage? gpuImage, GpuBuffer? gpuBuffer, Format format, bool allowFormatConversion, ref GpuImage? helperGpuImage)
  {
    EnsureDeviceReady();

    // With neither target there is nothing to copy into, so the method returns without recording
    // any command.
    if (gpuImage == null && gpuBuffer == null)
      return;

    #region Assert
    // A target object without its Vulkan handle is rejected with ArgumentException before any
    // barrier is recorded.
    if (gpuImage != null && gpuImage.Image.IsNull())
      throw new ArgumentException("gpuImage does not have image set");
    if (gpuBuffer != null && gpuBuffer.Buffer.IsNull())
      throw new ArgumentException("gpuBuffer does not have buffer set");
    #endregion

    // Conversion is needed only when the requested format differs from the surface format. When it
    // is not allowed, or GetBlitSupport reports neither blit kind, both flags stay false: only a
    // warning is logged and the copies below read the swap chain image in its own format.
    bool needsFormatConversion = format != gpuSwapChain.SurfaceFormat.Format;
    bool isBlitConversion      = false;
    bool isBltConversion       = false;
    if (needsFormatConversion)
    {
      if ( allowFormatConversion )
      {
        (isBlitConversion, isBltConversion) = GetBlitSupport(gpuSwapChain, format);
        if (!isBlitConversion && !isBltConversion)
        {
          Log.Warn?.Write(logSourceName, Id, $"Format conversion from {gpuSwapChain.SurfaceFormat.Format} to {format} is rejected because blit is not supported on the GPU for these formats. Check GpuDevice.IsBlitWithDifferentFormatsSupported.");
        }
      }
      else
      {
        Log.Warn?.Write(logSourceName, Id, $"Format conversion from {gpuSwapChain.SurfaceFormat.Format} to {format} is rejected because allowFormatConversion = false");
      }
    }

    // The image for this frame is picked by CurrentSwapChainImageIndex; the same index selects the
    // matching GpuImages entry when there is no real swap chain handle.
    Image srcImage = gpuSwapChain.Images[renderingContext.CurrentSwapChainImageIndex];

    // Moving gpuImage from Undefined to TransferDstOptimal lets CmdBlitImage or CmdCopyImage write
    // into it; with Undefined as the old layout its previous contents are not kept.
    if (gpuImage != null)
      this.vulkanDevice.InsertImageMemoryBarrier(
        commandBuffer: commandBuffer,
        image: gpuImage.Image,
        sourceAccessMask: AccessFlags.None,
        destinationAccessMask: AccessFlags.TransferWrite,
        oldLayout: ImageLayout.Undefined,
        destinationImageLayout: ImageLayout.TransferDstOptimal,
        sourceStageMask: PipelineStageFlags.Transfer,
        destinationStageMask: PipelineStageFlags.Transfer,
        subResourceRange: new ImageSubresourceRange() { AspectMask = ImageAspectFlags.Color, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1 });

    // Transition swap chain & source image layout
    if (!gpuSwapChain.SwapChain.IsNull())
    {
      // Prepare src image for copying from SwapChain image
      this.vulkanDevice.InsertImageMemoryBarrier(
        commandBuffer: commandBuffer,
        image: srcImage,
        sourceAccessMask: AccessFlags.MemoryRead,
        destinationAccessMask: AccessFlags.TransferRead,
        oldLayout: ImageLayout.PresentSrc,
        destinationImageLayout: ImageLayout.TransferSrcOptimal,
        sourceStageMask: PipelineStageFlags.Transfer,
        destinationStageMask: PipelineStageFlags.Transfer,
        subResourceRange: new ImageSubresourceRange { AspectMask = ImageAspectFlags.Color, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1 });
    }
    else if (gpuSwapChain.GpuImages != null)
    {
      // When swap chain is not used, than the images array contains only GpuImages
      var existingGpuImage = gpuSwapChain.GpuImages[renderingContext.CurrentSwapChainImageIndex];
      // Only an image whose recorded stageFlags is FragmentShader gets a barrier, from its
      // recorded layout to TransferSrcOptimal; for any other stage no transition is recorded here.
      if (existingGpuImage.stageFlags == PipelineStageFlags.FragmentShader)
        this.vulkanDevice.InsertImageMemoryBarrier(
          commandBuffer: commandBuffer,
          image: srcImage,
          sourceAccessMask: AccessFlags.ShaderRead,
          destinationAccessMask: AccessFlags.TransferRead,
          oldLayout: existingGpuImage.imageLayout,
          destinationImageLayout: ImageLayout.TransferSrcOptimal,
          sourceStageMask: PipelineStageFlags.FragmentShader,
          destinationStageMask: PipelineStageFlags.Transfer,
          subResourceRange: new ImageSubresourceRange { AspectMask = ImageAspectFlags.Color, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1 });
    }

    // Starts as the swap chain image and becomes the blit target after a conversion, so the image
    // copy and the buffer copy below both read from whichever image holds the final pixels.
    Image copySrcImage = srcImage;

    // Prepare dst image for copying image or to blit image
    if (isBlitConversion || isBltConversion)
    {
      // Perform blit
      var helperTargetImageOffset3D = new Offset3D()
      {
        X = gpuSwapChain.Size.Width,
        Y = gpuSwapChain.Size.Height,
        Z = 1
      };

      // SrcOffsets_0 and DstOffsets_0 keep their default zero, so both regions span the whole
      // image from (0,0,0) to (width,height,1); for an 800x600 swap chain the corners are (0,0,0)
      // and (800,600,1). Equal source and destination extents mean no scaling, only the format
      // change, which is why Filter.Nearest is used.
      ImageBlit imageBlit = new ImageBlit()
      {
        SrcSubresource =
              {
                AspectMask = ImageAspectFlags.Color,
                LayerCount = 1
              },
        SrcOffsets_1 = helperTargetImageOffset3D,

        DstSubresource =
              {
                AspectMask = ImageAspectFlags.Color,
                LayerCount = 1
              },
        DstOffsets_1 = helperTargetImageOffset3D
      };

      Image helpDstImage;
      // When isBltConversion is set and only an image was requested, the blit writes straight into
      // gpuImage; copySrcImage then equals gpuImage.Image and the extra image copy below is
      // skipped.
      if (isBltConversion && gpuImage != null && gpuBuffer == null)
      {
        helpDstImage = gpuImage.Image;
      }
      else
      {
        // The helper survives between calls through the ref parameter and is reused while size and
        // format match; a resized swap chain, say 800x600 to 1024x768, or a new format disposes it
        // here so that a matching one is created below.
        if (helperGpuImage != null)
        {
          // Check if existing helperTargetImage can be reused with new size and format
          if (helperGpuImage.Width  != gpuSwapChain.Size.Width ||
              helperGpuImage.Height != gpuSwapChain.Size.Height ||
              helperGpuImage.ImageCreateInfo.Format != format)
          {
            helperGpuImage.Dispose();
            helperGpuImage = null; // will be created below
          }
        }

        if (helperGpuImage == null)
        {
          // The helper is both the blit destination and the source of the following copies, hence
          // TransferSrc and TransferDst usage; the barrier after it runs only on creation, moving
          // it out of Undefined into the layout CmdBlitImage writes to.
          helperGpuImage = new GpuImage(vulkanDevice, gpuSwapChain.Size.Width, gpuSwapChain.Size.Height, format,
                                        ImageUsageFlags.TransferSrc | ImageUsageFlags.TransferDst,
                                        MemoryPropertyFlags.DeviceLocal,
                                        1,
                                        SampleCountFlags.SampleCount1,
                                        ImageTiling.Optimal,
                                        ImageLayout.Undefined,
                                        ImageAspectFlags.None,
                                        false,
                                        0,
                                        true,
                                        1,
                                        false,
                                        "FormatConversionHelperImage")
          {
            IsPreMultipliedAlpha = true
          };

          // Transitiion helperGpuImage to TransferDstOptimal layout
          this.vulkanDevice.InsertImageMemoryBarrier(
            commandBuffer: commandBuffer,
            image: helperGpuImage.Image,
            sourceAccessMask: AccessFlags.None,
            destinationAccessMask: AccessFlags.TransferWrite,
            oldLayout: ImageLayout.Undefined,
            destinationImageLayout: ImageLayout.TransferDstOptimal,
            sourceStageMask: PipelineStageFlags.Transfer,
            destinationStageMask: PipelineStageFlags.Transfer,
            subResourceRange: new ImageSubresourceRange { AspectMask = ImageAspectFlags.Color, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1 });
        }

        helpDstImage = helperGpuImage.Image;
      }

      // This blit is where the format conversion happens: the swap chain image is read in
      // TransferSrcOptimal and written to the destination in TransferDstOptimal.
      this.vulkanDevice.Vk.CmdBlitImage(commandBuffer,
        srcImage: srcImage,
        srcImageLayout: ImageLayout.TransferSrcOptimal,
        dstImage: helpDstImage,
        dstImageLayout: ImageLayout.TransferDstOptimal,
        regionCount: 1,
        pRegions: &imageBlit,
        filter: Filter.Nearest);

      // CmdCopyImage and CmdCopyImageToBuffer below both read copySrcImage in TransferSrcOptimal,
      // so the blit result is moved into that layout after its transfer writes finish.
      if (helperGpuImage != null && helperGpuImage.imageLayout != ImageLayout.TransferSrcOptimal)
      {
        // Transition dst image to transfer src optimal
        this.vulkanDevice.InsertImageMemoryBarrier(
            commandBuffer: commandBuffer,
            image: helpDstImage,
            sourceAccessMask: AccessFlags.TransferWrite,
            destinationAccessMask: AccessFlags.TransferRead,
            oldLayout: ImageLayout.TransferDstOptimal,
            destinationImageLayout: ImageLayout.TransferSrcOptimal,
            sourceStageMask: PipelineStageFlags.Transfer,
            destinationStageMask: PipelineStageFlags.Transfer,
            subResourceRange: new ImageSubresourceRange { AspectMask = ImageAspectFlags.Color, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1 });
      }

      copySrcImage = helpDstImage;
    }

    // This copy runs as a plain copy from the swap chain image when no blit ran, or from the
    // helper after a conversion; afterwards gpuImage goes to General with HostRead at the Host
    // stage so the CPU can read it once the command buffer has completed.
    if (gpuImage != null && copySrcImage != gpuImage.Image) // if srcImage was converted (different then swap chain surface format, we need to copy it to immediate image
    {
      // The region copies the full swap chain size from offset zero, so gpuImage must be at least
      // that large.
      ImageCopy imageCopyRegion = new ImageCopy()
      {
        SrcSubresource =
                {
                  AspectMask = ImageAspectFlags.Color,
                  LayerCount = 1
                },
        DstSubresource =
                {
                  AspectMask = ImageAspectFlags.Color,
                  LayerCount = 1
                },
        Extent =
                {
                  Width = (uint)gpuSwapChain.Size.Width,
                  Height = (uint)gpuSwapChain.Size.Height,
                  Depth = 1
                }
      };
      this.vulkanDevice.Vk.CmdCopyImage(commandBuffer,
          copySrcImage,
          ImageLayout.TransferSrcOptimal,
          gpuImage.Image,
          ImageLayout.TransferDstOptimal,
          1,
          &imageCopyRegion);

      // Transition dst (gpuImage) layout back to general
      this.vulkanDevice.InsertImageMemoryBarrier(
        commandBuffer: commandBuffer,
        image: gpuImage.Image,
        sourceAccessMask: AccessFlags.TransferWrite,
        destinationAccessMask: AccessFlags.HostRead,
        oldLayout: ImageLayout.TransferDstOptimal,
        destinationImageLayout: ImageLayout.General,
        sourceStageMask: PipelineStageFlags.Transfer,
        destinationStageMask: PipelineStageFlags.Host,
        subResourceRange: new ImageSubresourceRange { AspectMask = ImageAspectFlags.Color, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1 });
    }

    // Copy to buffer if it is provided
    if (gpuBuffer != null)
    {
      // BufferRowLength and BufferImageHeight equal the image size, so rows are tightly packed:
      // for an 800x600 image in a 4-byte format each row is 3200 bytes and the buffer needs
      // 1,920,000 bytes from offset 0.
      var bufferImageCopy = new BufferImageCopy()
      {
        BufferOffset = 0,
        BufferRowLength = (uint)gpuSwapChain.Size.Width,
        BufferImageHeight = (uint)gpuSwapChain.Size.Height,
        ImageSubresource = new ImageSubresourceLayers()
        {
          AspectMask = ImageAspectFlags.Color,
          BaseArrayLayer = 0,
          LayerCount = 1,
          MipLevel = 0
        },
        ImageOffset = new Offset3D(x: 0, y: 0, z: 0),
        ImageExtent = new Extent3D(width: (uint)gpuSwapChain.Size.Width,
                                   height: (uint)gpuSwapChain.Size.Height,
                                   depth: 1)
      };

      // Reads the blit result when a conversion ran and the swap chain image otherwise; the
      // direct-into-gpuImage blit case never reaches here because it requires gpuBuffer to be
      // null.
      this.vulkanDevice.Vk.CmdCopyImageToBuffer(commandBuffer,
          copySrcImage,
          ImageLayout.TransferSrcOptimal,
          gpuBuffer.Buffer,
          1,
          &bufferImageCopy);

      // uint.MaxValue for both queue family indices is VK_QUEUE_FAMILY_IGNORED and ulong.MaxValue
      // for Size is VK_WHOLE_SIZE, so the barrier covers the whole buffer without an ownership
      // transfer and orders this copy's writes before later transfer-stage writes to the buffer.
      var bufferMemoryBarrier = new BufferMemoryBarrier()
      {
        SType = StructureType.BufferMemoryBarrier,
        SrcQueueFamilyIndex = uint.MaxValue,
        DstQueueFamilyIndex = uint.MaxValue,
        SrcAccessMask = AccessFlags.TransferWrite,
        DstAccessMask = AccessFlags.TransferWrite,
        Buffer = gpuBuffer.Buffer,
        Offset = 0,
        Size = ulong.MaxValue
      };

      this.vulkanDevice.Vk.CmdPipelineBarrier(commandBuffer,
                                         PipelineStageFlags.Transfer, PipelineStageFlags.Transfer,
                                         DependencyFlags.None,
                                         0, null,
                                         1, &bufferMemoryBarrier,
                                         0, null);
    }

    // Transition to state where it can be presented
    if (!gpuSwapChain.SwapChain.IsNull())
    {
      // Only a real swap chain image is returned to PresentSrc; in the GpuImages case the image is
      // left in TransferSrcOptimal when this method returns.
      this.vulkanDevice.InsertImageMemoryBarrier(
          commandBuffer: commandBuffer,
          image: srcImage,
          sourceAccessMask: AccessFlags.TransferRead,
          destinationAccessMask: AccessFlags.MemoryRead,
          oldLayout: ImageLayout.TransferSrcOptimal,
          destinationImageLayout: ImageLayout.PresentSrc,
          sourceStageMask: PipelineStageFlags.Transfer,
          destinationStageMask: PipelineStageFlags.Transfer,
          subResourceRange: new ImageSubresourceRange { AspectMask = ImageAspectFlags.Color, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1 });
    }
  }

  #region OnXxx Events: OnBackBuffersCreated, OnSceneUpdating, OnSceneRendered
  /// <summary>
  /// OnBackBuffersCreated is called before the first frame is rendered.
  /// <para>
  /// You can use this method to extend back-buffers, for example call <see cref="GpuSwapChain.EnsureStencilBuffer(int)"/>.
  /// </para>
  /// </summary>
  protected void OnBackBuffersCreated()
  {
    if (this.backBuffersCreatedHandler == null)
      return;

    // Exceptions from subscribers are logged and swallowed, so a failing handler never propagates
    // into the code that raised the event; the other On methods below follow the same pattern.
    try
    {
      this.backBuffersCreatedHandler(this, EventArgs.Empty);
    }
    catch (Exception ex)
    {
      Log.Error?.Write(logSourceName, Id, "Error in OnBackBuffersCreated: " + ex.Message, ex);
    }
  }

  protected void OnSceneUpdating()
  {
    if (this.sceneUpdatingHandler == null)
      return;

    // isAnimating is true only while the handlers run; the finally block resets it even when a
    // handler throws.
    this.isAnimating = true;
    try
    {
      this.sceneUpdatingHandler(this, EventArgs.Empty);
    }
    catch (Exception ex)
    {
      Log.Error?.Write(logSourceName, Id, "Error in OnSceneUpdating: " + ex.Message, ex);
    }
    finally
    {
      this.isAnimating = false;
    }
  }

  protected void OnSceneRendered()
  {
    // The first-frame handler runs only when FrameNumber is 1 and is cleared after it returns
    // normally; the regular rendered handler still runs on that same frame.
    if (FrameNumber == 1 && this.firstFrameRenderedHandler != null)
    {
      try
      {
        this.firstFrameRenderedHandler(this, EventArgs.Empty);
        this.firstFrameRenderedHandler = null; // call first frame rendered only once (dispose all subscribers
      }
      catch (Exception ex)
      {
        Log.Error?.Write(logSourceName, Id, "Error in OnSceneRendered: " + ex.Message, ex);
      }
    }

    if (this.sceneRenderedHandler == null)
      return;

    try
    {
      this.sceneRenderedHandler(this, EventArgs.Empty);
    }
    catch (Exception ex)
    {
      Log.Error?.Write(logSourceName, Id, "Error in  OnSceneRendered: " + ex.Message, ex);
    }
  }

  protected void OnViewResized(int newWidth, int newHeight)
  {
    if (this.viewResizedHandler == null)
      return;

    try
    {
      // viewSize is the pixel size divided by the DPI scale: 1920x1080 pixels at a scale of 1.5
      // gives 1280x720, while viewPixelSize keeps 1920x1080.
      this.viewResizedHandler(this, new ViewSizeChangedEventArgs(viewSize: new System.Numerics.Vector2(newWidth / this.DpiScaleX, newHeight / this.DpiScaleY),
                                                                 viewPixelSize: new IntSize(newWidth, newHeight)));
    }
    catch (Exception ex)
    {
      Log.Error?.Write(logSourceName, Id, "Error in OnViewResized: " + ex.Message, ex);
    }
  }
  #endregion

  private void HandleCameraChanged(object? sender, EventArgs e)
  {
    NotifyCameraChanged();
  }

  /// <summary>
  /// Sets the pending flag and the CameraChanged dirty flag together; HandleCameraChanged routes
  /// camera events here so both paths mark the view the same way.
  /// </summary>
  internal void NotifyCameraChanged()
  {
    this.cameraChangePending = true;

    this.NotifyChange(SceneViewDirtyFlags.CameraChanged);
  }

  /// <summary>
  /// Call UpdateCameraNearAndFarPlanes to automatically set camera near and far plane.
  /// <para>
  /// Returns if CamraNearPlane or CameraFarPlane have been changed.
  /// </para>
  /// </summary>
  /// <returns></returns>
  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  public bool UpdateCameraNearAndFarPlanes()
  {
    // Without a camera or with an undefined scene bounding box no distances can be derived, so
    // nothing is changed and false is returned.
    if (this.Camera == null || this.scene.RootNode.WorldBoundingBox.IsUndefined)
      return false;

    // Stays true unless the automatic calculation succeeds; while true, the camera's current
    // values are only validated and repaired below.
    bool useCurrentPlaneDistances = true;

    // we save Camera.NearPlaneDistance and Camera.FarPlaneDistance to variables
    // to check at the end if any of the values have been changed.
    float currentNearPlaneDistance = this.Camera.NearPlaneDistance;
    float currentFarPlaneDistance  = this.Camera.FarPlaneDistance;

    // The cast is null for cameras without automatic planes. Recalculation below runs only for a
    // camera with at least one automatic plane flag, and only when the bounding box is dirty in
    // the scene or this view or the camera changed; otherwise the validation path is used.
    var autoCamera = this.Camera as IAutomaticNearFarPlaneCamera;

    // - Check if Camera is IAutomaticNearFarPlaneCamera with Automatic calculation
    // - Check if the bounding box needs to be recalculated or if the camera has changed
    if (autoCamera != null && (autoCamera.IsAutomaticNearPlaneDistanceCalculation || autoCamera.IsAutomaticFarPlaneDistanceCalculation) &&
        ( (this.scene.DirtyFlags | this.sceneDirtyFlags).HasFlag(SceneDirtyFlags.RecalculateBoundingBox) || this.DirtyFlags.HasFlag(SceneViewDirtyFlags.CameraChanged) ) )
    {
      if (this.CalculateCameraPlanes(this.Camera, out var minCameraDistnace, out var maxCameraDistance))
      {
        // Worked example: calculated distances 0.5 and 200 with MinNearPlaneDistance 1 and
        // MaxFarPlaneDistance 500 become 1 and 500; NaN limits are ignored, and a maximum not
        // greater than the near value is not applied.
        if (!float.IsNaN(autoCamera.MinNearPlaneDistance) && autoCamera.MinNearPlaneDistance > minCameraDistnace)
          minCameraDistnace = autoCamera.MinNearPlaneDistance; // If minNearPlaneDistance is larger than calculated distance, then set minDist to minNearPlaneDistance

        if (!float.IsNaN(autoCamera.MaxFarPlaneDistance) && autoCamera.MaxFarPlaneDistance > maxCameraDistance && autoCamera.MaxFarPlaneDistance > minCameraDistnace)
          maxCameraDistance = autoCamera.MaxFarPlaneDistance; // If maxFarPlaneDistance is larger than calculated distance, then set maxDist to maxFarPlaneDistance

        // Only the planes marked automatic take the calculated values; a manual plane keeps the
        // camera's current distance.
        if (autoCamera.IsAutomaticNearPlaneDistanceCalculation)
          currentNearPlaneDistance = minCameraDistnace;

        if (autoCamera.IsAutomaticFarPlaneDistanceCalculation)
          currentFarPlaneDistance = maxCameraDistance;

        useCurrentPlaneDistances = false;
      }
      else
      {
        // Unknown camera - try to get camera position
        try
        {
          // The warning is skipped only when FrameNumber is 0 and the camera sits at the origin;
          // exceptions from GetCameraPosition are ignored, and the validation path below still
          // runs.
          var cameraPosition = this.Camera.GetCameraPosition();
          if (this.FrameNumber > 0 ||
              !MathUtils.IsZero(cameraPosition.X) || !MathUtils.IsZero(cameraPosition.Y) || !MathUtils.IsZero(cameraPosition.Z))
            Log.Warn?.Write(logSourceName, Id, "CalculateCameraRange failed in UpdateCameraNearAndFarPlanes method. For ICamera implementations (non SharpEngine cameras) UpdateCameraNearAndFarPlanes method must be overriden.", [minCameraDistnace, maxCameraDistance, cameraPosition, this.scene.RootNode.WorldBoundingBox]);
        }
        catch
        {
          // ignore
        }
      }
    }

    if (useCurrentPlaneDistances)
    {
      // Check for invalid camera NearPlaneDistance
      currentNearPlaneDistance = this.Camera.NearPlaneDistance;
      // Worked example: a near distance of 0 or NaN, or a negative one on a perspective camera,
      // becomes 0.125; a negative near distance on any other projection type is kept.
      if (currentNearPlaneDistance == 0 || float.IsNaN(currentNearPlaneDistance))
      {
        // Invalid NearPlaneDistance - setup a default value
        currentNearPlaneDistance = 0.125f;
      }
      else if (this.Camera.ProjectionType == ProjectionTypes.Perspective && currentNearPlaneDistance < 0)
      {
        // Invalid NearPlaneDistance - setup a default value
        currentNearPlaneDistance = 0.125f;
      }

      // Check FarPlaneDistance
      currentFarPlaneDistance = this.Camera.FarPlaneDistance;
      // Far is compared with the camera's original near distance, not the repaired one: with near
      // 0 and far -5, near becomes 0.125 and far becomes 0 + 10000 = 10000; a far distance of 0 or
      // NaN also becomes 10000.
      if (currentFarPlaneDistance == 0 || float.IsNaN(currentFarPlaneDistance)) // invalid FarPlaneDistance
      {
        currentFarPlaneDistance = 10000f;
      }
      else if (currentFarPlaneDistance < this.Camera.NearPlaneDistance)
      {
        currentFarPlaneDistance = this.Camera.NearPlaneDistance + 10000f;
      }
    }

    // Returns true only when a value differs from the camera's. Automatic-plane cameras receive
    // both values through SetPlaneDistances marked as automatically calculated; other cameras get
    // the two properties set directly.
    if (currentNearPlaneDistance != this.Camera.NearPlaneDistance || currentFarPlaneDistance != this.Camera.FarPlaneDistance)
    {
      if (autoCamera != null)
      {
        autoCamera.SetPlaneDistances(currentNearPlaneDistance, currentFarPlaneDistance, isAutomaticallyCalculated: true);

        this.NotifyChange(SceneViewDirtyFlags.CameraChanged); // notify scene view that the camera has changed - this is required when Scene is rendered on-demand and this method is called in a camera animation where Scene.Change is not called
      }
      else
      {
        this.Camera.NearPlaneDistance = currentNearPlaneDistance;
        this.Camera.FarPlaneDistance  = currentFarPlaneDistance;
      }

      return true;
    }

    return false;
  }
}
