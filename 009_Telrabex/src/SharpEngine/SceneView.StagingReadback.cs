using System;
using System.Collections.Generic;
using System.Linq;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Semaphore = Telrabex.Vulkan.Semaphore;

namespace Telrabex.SharpEngine;

//
// Functions to render scene to GpuImage or RawImageData
//
public partial class SceneView
{
    /// <summary>
    /// Renders a new frame to a GpuBuffer.
    /// The GpuBuffer that contains the rendered image is accessible in the <paramref name="stagingGpuImageReady"/> action.
    /// </summary>
    /// <param name="renderNewFrame">
    /// When true then a new frame will be rendered.
    /// When false then only the current image will be rendered to GPU without rendering a new frame.
    /// </param>
    /// <param name="preserveGpuImage">Specifies whether to preserve the GpuImage that contains the rendered image. The default value is true.</param>
    /// <param name="format">Specifies the format of the rendered image. When Undefined, the Format of this SceneView is used (or Bgra when that is also Undefined).</param>
    /// <param name="stagingGpuImageReady">An action that will be executed when the GpuBuffer with the rendered image data is ready (GPU is not rendering anymore and the GpuBuffer can be read). Parameters of the action are GpuBuffer and its Width and Height dimensions/</param>
    public void RenderToGpuBuffer(bool renderNewFrame = true, bool preserveGpuImage = true, StandardBitmapFormats format = StandardBitmapFormats.Undefined, Action<GpuBuffer, int, int>? stagingGpuImageReady = null)
    {
        isFirstFrame = preserveGpuImage;

        if (stagingGpuImageReady != null)
            RenderToStagingBuffer(renderNewFrame, format, preserveGpuImage, stagingGpuImageReady);
    }

    /// <summary>
    /// Renders the scene to a staging GpuBuffer and returns its data as RawImageData.
    /// </summary>
    private RawImageData GetRawImageFromBuffer(RawImageData? rawImageData, bool renderNewFrame, bool preserveGpuImage, StandardBitmapFormats format = StandardBitmapFormats.Undefined)
    {
        isFirstFrame = preserveGpuImage;

        RenderToStagingBuffer(renderNewFrame, format, preserveGpuImage, (gpuBuffer, width, height) =>
        {
            var readBytesCallback = Array.Empty<byte>();

            AsyncBeginReadGpuBuffer(gpuBuffer, snapshotGpuBuffer =>
            {
                var readGpuBuffer = TryReadGpuMemoryForGpuBuffer(snapshotGpuBuffer);

                if (readGpuBuffer != null)
                    readBytesCallback = readGpuBuffer;
            });

            // The bytes are in the format that RenderToStagingBuffer used (this.Format when format is Undefined, and Bgra when that is also Undefined).
            var bufferFormat = format == StandardBitmapFormats.Rgba || (format == StandardBitmapFormats.Undefined && this.Format == StandardBitmapFormats.Rgba) ? Telrabex.Vulkan.Format.R8G8B8A8Unorm : Telrabex.Vulkan.Format.B8G8R8A8Unorm;

            // A provided rawImageData is filled (and resized when needed); otherwise a new one is created.
            rawImageData = RawImageData.CreateOrResize(rawImageData, width, height, width * 4, bufferFormat);
            Array.Copy(readBytesCallback, rawImageData.Data, width * height * 4);
            rawImageData.CheckTransparency();
        });

        rawImageData ??= RawImageData.Empty;

        return rawImageData;
    }

    private void RenderToStagingBuffer(bool renderNewFrame, StandardBitmapFormats format, bool preserveGpuImage, Action<GpuBuffer, int, int> stagingGpuImageReady)
    {
        EnsureDeviceReady();
        PrepareRendering(renderNewFrame);

        if (SwapChain == null || RenderingContext == null)
            throw new SharpEngineException("RenderingContext is null");

        if (format == StandardBitmapFormats.Undefined)
        {
            format = this.Format; // might be also StandardBitmapFormats.Undefined
            if (format == StandardBitmapFormats.Undefined)
                format = StandardBitmapFormats.Bgra;
        }

        GpuBuffer stagingGpuBuffer;
        if (RenderingContext.StagingGpuBuffer != null && RenderingContext.StagingBufferReadyCallbacks.Count > 0 &&
            RenderingContext.StagingGpuBufferWidth == SwapChain.Size.Width && RenderingContext.StagingGpuBufferHeight == SwapChain.Size.Height)
        {
            // Use already prepared StagingGpuBuffer from RenderingContext
            stagingGpuBuffer = RenderingContext.StagingGpuBuffer;
        }
        else
        {
            var vulkanFormat = VulkanDevice.GetVulkanFormat(format);
            stagingGpuBuffer = GetOrCreateStagingBuffer(SwapChain.Size.Width, SwapChain.Size.Height, RenderingContext);

            var cmdBuffer = vulkanDevice.BeginGraphicsCommands();

            CopySceneImageToSwapChain(RenderingContext,
                                      SwapChain,
                                      cmdBuffer,
                                      null,
                                      stagingGpuBuffer,
                                      vulkanFormat,
                                      allowFormatConversion: true,
                                      ref sampleTarget);

            var completeSemaphore = renderNewFrame ? Semaphore.Null : RenderFinishedSemaphoreForFrame(this.FrameNumber, false);
            vulkanDevice.EndGraphicsCommands(submit: true, waitIdle: true, completeSemaphore, Semaphore.Null);

            if (!preserveGpuImage && sampleTarget != null)
            {
                sampleTarget.Dispose();
                sampleTarget = null;
            }

            vulkanDevice.MarkFramesOutdated(this, FrameNumber);
        }

        if (stagingGpuBuffer != null)
            stagingGpuImageReady(stagingGpuBuffer, SwapChain.Size.Width, SwapChain.Size.Height);

        // Release staging GpuImage
        if (!preserveGpuImage)
        {
            DisposeStagingImage();
            RenderingContext.StagingGpuImage = null;
        }

        return;
    }

    /// <summary>
    /// Renders the scene to a staging GpuImage and returns its data as RawImageData.
    /// </summary>
    private RawImageData GetRawImageFromImage(RawImageData? rawImageData, bool renderNewFrame, bool preserveGpuImage, StandardBitmapFormats format)
    {
        isFirstFrame = preserveGpuImage;

        RenderToStagingImage(renderNewFrame, format, preserveGpuImage, (GpuImage stagingGpuImage) =>
        {
            AsyncBeginReadGpuImage(stagingGpuImage, readGpuImage =>
            {
                var readBytesData = TryReadGpuMemoryForGpuImage(readGpuImage);
                if (readBytesData == null)
                    readBytesData = Array.Empty<byte>();

                rawImageData = new RawImageData(readGpuImage.Width,
                    readGpuImage.Height,
                    readBytesData.Length / readGpuImage.Height,
                    VulkanDevice.GetStandardFormat(readGpuImage.ImageCreateInfo.Format),
                    readBytesData,
                    checkTransparency: true);

            });
        });

        rawImageData ??= new RawImageData(0, 0, 0, Telrabex.Vulkan.Format.Undefined, Array.Empty<byte>(), false);

        return rawImageData;
    }

    private void RenderToStagingImage(bool renderNewFrame, StandardBitmapFormats format, bool preserveGpuImage, Action<GpuImage> stagingGpuImageReady)
    {
        EnsureDeviceReady();
        PrepareRendering(renderNewFrame);

        if (SwapChain == null || RenderingContext == null)
            throw new SharpEngineException("RenderingContext is null");

        if (format == StandardBitmapFormats.Undefined)
        {
            format = this.Format; // might be also StandardBitmapFormats.Undefined
            if (format == StandardBitmapFormats.Undefined)
                format = StandardBitmapFormats.Bgra;
        }

        GpuImage stagingGpuImage;
        if (RenderingContext.StagingGpuImage != null)
        {
            // Use already prepared StagingGpuImage from RenderingContext
            stagingGpuImage = RenderingContext.StagingGpuImage;
        }
        else
        {
            var vulkanFormat = VulkanDevice.GetVulkanFormat(format);
            stagingGpuImage = GetOrCreateStagingImage(SwapChain, vulkanFormat, RenderingContext);

            var cmdBuffer = vulkanDevice.BeginGraphicsCommands();

            CopySceneImageToSwapChain(RenderingContext,
                SwapChain,
                cmdBuffer,
                stagingGpuImage,
                null,
                vulkanFormat,
                allowFormatConversion: true,
                ref sampleTarget);

            vulkanDevice.EndGraphicsCommands(submit: true, waitIdle: true);

            if (!preserveGpuImage && sampleTarget != null)
            {
                sampleTarget.Dispose();
                sampleTarget = null;
            }

            vulkanDevice.MarkFramesOutdated(this, FrameNumber);
        }

        if (stagingGpuImage != null)
            stagingGpuImageReady(stagingGpuImage);

        // Release staging GpuImage
        if (!preserveGpuImage)
        {
            DisposeStagingImage();
            RenderingContext.StagingGpuImage = null;
        }

        return;
    }

    private void PrepareRendering(bool renderNewFrame)
    {
        // Set CompleteRenderingStep.IsPresentingImage to false to make sure we always render a new frame
        bool oldIsPresentingImage = DefaultCompleteRenderingStep != null ? DefaultCompleteRenderingStep.IsPresentingImage : false;
        bool oldPresentCurrentFrame = true;
        if (oldIsPresentingImage == true)
        {
            renderNewFrame = true;
            oldPresentCurrentFrame = false;
        }

        if (renderNewFrame)
        {
            bool oldIsRendering;
            if (DefaultCompleteRenderingStep != null)
            {
                DefaultCompleteRenderingStep.IsPresentingImage = false;

                oldIsRendering = DefaultCompleteRenderingStep.IsWaitingUntilRendered;
                DefaultCompleteRenderingStep.IsWaitingUntilRendered = true;
            }
            else
                oldIsRendering = false;

            Render(forceRender: true, forceUpdateAll: oldPresentCurrentFrame, cleanup: true);

            if (DefaultCompleteRenderingStep != null)
            {
                DefaultCompleteRenderingStep.IsPresentingImage = oldIsPresentingImage;
                DefaultCompleteRenderingStep.IsWaitingUntilRendered = oldIsRendering;
            }
        }
        else
        {
            vulkanDevice?.CheckIsOnMainThread(null);
        }
    }

    internal GpuImage? GetOrCreateStagingImage(GpuSwapChain swapChain, Format surfaceFormat, RenderingContext renderingContext)
    {
        EnsureDeviceReady();

        var blitSupportInfo        = GetBlitSupport(swapChain, surfaceFormat);
        var supportsOptimalBlit    = blitSupportInfo.supportsOptimalBlit;
        var supportsLinearBlit     = blitSupportInfo.supportsLinearBlit;

        if (!supportsOptimalBlit && !supportsLinearBlit)
            surfaceFormat = swapChain.SurfaceFormat.Format;

        if (stagingGpuImage != null && 
            (stagingGpuImage.Width != swapChain.Size.Width || stagingGpuImage.Height != swapChain.Size.Height || stagingGpuImage.ImageCreateInfo.Format != surfaceFormat))
        {
            // When staging image is not null but is different from swap chain size, then dispose the image and it will be recreated bellow
            ResetStagingImage(renderingContext);
        }

        if (stagingGpuImage == null && swapChain.Size.Width > 0 && swapChain.Size.Height > 0)
        {
            // Create new readbackStagingGpuImage with image memory that is set to HostVisible to provide direct access for reading CPU
            stagingGpuImage = new GpuImage(this.vulkanDevice,
                                           swapChain.Size.Width,
                                           swapChain.Size.Height,
                                           surfaceFormat,
                                           ImageUsageFlags.TransferDst,
                                           MemoryPropertyFlags.HostVisible | MemoryPropertyFlags.HostCached, 
                                           1,
                                           SampleCountFlags.SampleCount1, 
                                           ImageTiling.Linear,
                                           ImageLayout.Undefined, 
                                           ImageAspectFlags.None, false, 0,
                                           isDedicatedAllocation: true,
                                           1, false,
                                           $"{GetType().Name} readback image")
                                           {
                                               IsPreMultipliedAlpha = true
                                           };

            renderingContext.StagingGpuImage = stagingGpuImage;
        }

        return stagingGpuImage;
    }

    internal GpuBuffer? GetOrCreateStagingBuffer(int width, int height, RenderingContext renderingContext)
    {
        EnsureDeviceReady();

        if (width == 0 || height == 0)
            return null;

        var requiredByteSize = width * height * 4; // currently always return BGRA values - 4 bytes per pixel

        if (spriteBuffer != null && frameTimestamp < requiredByteSize)
            ResetStagingBuffer(renderingContext);

        if (spriteBuffer == null)
        {
            // Create new staging buffer
            spriteBuffer = new GpuBuffer(this.vulkanDevice,
                                             requiredByteSize,
                                             BufferUsageFlags.TransferDst,
                                             QueueFlags.Graphics,
                                             MemoryPropertyFlags.HostVisible | MemoryPropertyFlags.HostCached,
                                             itemType: typeof(uint),
                                             itemsCount: width * height,
                                             isPersistentlyMapped: false,
                                             isDedicatedAllocation: true,
                                             name: $"{GetType().Name} readback buffer");

            frameTimestamp   = requiredByteSize;
            renderingContext.StagingGpuBuffer          = spriteBuffer;
            renderingContext.StagingGpuBufferWidth     = width;
            renderingContext.StagingGpuBufferHeight    = height;
        }

        return spriteBuffer;
    }

    internal void ResetStagingBuffer(RenderingContext renderingContext)
    {
        if (spriteBuffer == null)
            return;

        spriteBuffer.Dispose();
        spriteBuffer    = null;
        frameTimestamp    = 0;
        renderingContext.StagingGpuBuffer         = null;
        renderingContext.StagingGpuBufferWidth    = 0;
        renderingContext.StagingGpuBufferHeight   = 0;
    }

    internal void ResetStagingImage(RenderingContext renderingContext)
    {
        if (stagingGpuImage == null)
            return;

        stagingGpuImage.Dispose();
        stagingGpuImage = null;
        renderingContext.StagingGpuImage = null;
    }

    internal (bool supportsOptimalBlit, bool supportsLinearBlit) GetBlitSupport(GpuSwapChain swapChain, Format format)
    {
        if (formatChanges == null)
            formatChanges = new List<(Format surfaceFormat, Format destinationFormat, bool supportsOptimalBlit, bool supportsLinearBlit)>();

        var surfaceFormat = swapChain.SurfaceFormat.Format;

        foreach (var vulkanSurfaceFormat in formatChanges)
        {
            if (vulkanSurfaceFormat.Item1 == surfaceFormat && vulkanSurfaceFormat.Item2 == format)
                return (vulkanSurfaceFormat.Item3, vulkanSurfaceFormat.Item4);
        }

        // Check if Optimal blit is supported
        var swapChainFormatProperties = swapChain.GetPhysicalDeviceFormatProperties();
        var supportsOptimalBlitSrc = (swapChainFormatProperties.OptimalTilingFeatures & FormatFeatureFlags.BlitSrc) != 0;

        bool supportsOptimalBlit;
        bool supportsLinearBlit;

        if (!supportsOptimalBlitSrc)
        {
            supportsOptimalBlit = false;
            supportsLinearBlit = false;
        }
        else
        {
            FormatProperties formatProperties;
            if (swapChain.SurfaceFormat.Format == format)
                formatProperties = swapChainFormatProperties;
            else
                formatProperties = swapChain.GpuDevice.PhysicalDeviceDetails.GetFormatProperties(format);
            supportsOptimalBlit = (formatProperties.OptimalTilingFeatures & FormatFeatureFlags.BlitDst) != 0;
            supportsLinearBlit  = (formatProperties.LinearTilingFeatures & FormatFeatureFlags.BlitDst) != 0;
        }

        formatChanges.Add((surfaceFormat, format, supportsOptimalBlit, supportsLinearBlit));

        return (supportsOptimalBlit, supportsLinearBlit);
    }

    /// <summary>
    /// DisposeStagingImage releases GPU image that is used for readback after the rendered image will not be needed again.
    /// </summary>
    private void DisposeStagingImage()
    {
        if (stagingGpuImage != null)
        {
            stagingGpuImage.Dispose();
            stagingGpuImage = null;
        }
    }


    /// <summary>
    /// DisposeStagingBuffer releases GPU buffer that is used for readback after the rendered image will not be needed again.
    /// </summary>
    private void DisposeStagingBuffer()
    {
        if (spriteBuffer != null)
        {
            spriteBuffer.Dispose();
            spriteBuffer = null;
        }
    }

    // The staging buffer and image are filled by a submit that waits until the device is idle
    // (EndGraphicsCommands with waitIdle: true), so they can be read at once.
    private static void AsyncBeginReadGpuBuffer(GpuBuffer gpuBuffer, Action<GpuBuffer> readAction) => readAction(gpuBuffer);

    private static void AsyncBeginReadGpuImage(GpuImage gpuImage, Action<GpuImage> readAction) => readAction(gpuImage);

    // Reads the whole staging buffer; null when it cannot be read (for example when it was disposed).
    private static byte[]? TryReadGpuMemoryForGpuBuffer(GpuBuffer gpuBuffer)
    {
        try
        {
            var data = new byte[gpuBuffer.BufferSize];
            gpuBuffer.ReadFromBuffer(data);
            return data;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException)
        {
            return null;
        }
    }

    // Reads the pixels of the staging image; null when the image cannot be read.
    private static byte[]? TryReadGpuMemoryForGpuImage(GpuImage gpuImage)
    {
        try
        {
            return gpuImage.CopyDataFromImage()?.Data;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException)
        {
            return null;
        }
    }
}
