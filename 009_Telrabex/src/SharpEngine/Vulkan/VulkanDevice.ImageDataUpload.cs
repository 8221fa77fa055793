/*
 * Uploads CPU pixel data to Vulkan images and records the layout transitions around each upload.
 * The byte-array overload puts the data into a staging buffer, the staging-buffer overloads open a
 * graphics command buffer and submit it with a wait, and the command-buffer overloads record the
 * steps themselves. Those steps are a barrier into TransferDstOptimal, a buffer-to-image copy,
 * optional mip generation by successive linear blits, and a final barrier into the requested
 * layout. Callers pass the image's current access mask, layout and stage so the first barrier
 * waits for earlier work, and the GpuImage overloads write the final state back to the GpuImage.
 * Further helpers add a full pipeline barrier, map a layout to an access and stage pair, and
 * record an image-to-image copy with transitions.
 */
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using Buffer = Telrabex.Vulkan.Buffer;

namespace Telrabex.SharpEngine.Vulkan;

/// <summary>
/// A logical device instance that represents a GPU.
/// </summary>
public partial class VulkanDevice : ComponentBase, IDisposable
{
    //
    // CopyDataToImage
    //
    public void CopyDataToGpuImage(GpuImage targetGpuImage,
                                   int width,
                                   int height,
                                   int mipLevels,
                                   DeviceMemory imageDeviceMemory,
                                   int imageMemorySize,
                                   byte[] data,
                                   ImageLayout targetImageLayout = ImageLayout.TransferSrcOptimal,
                                   AccessFlags targetImageAccessMask = AccessFlags.TransferRead,
                                   PipelineStageFlags targetImageStageMask = PipelineStageFlags.Transfer)
    {
        // The GpuImage's tracked access, layout and stage become the starting state of the first
        // barrier, so they must describe the image correctly before this call.
        CopyDataToGpuImage(targetGpuImage.Image,
                           width,
                           height,
                           mipLevels,
                           targetGpuImage.accessFlags,
                           targetGpuImage.imageLayout,
                           targetGpuImage.stageFlags,
                           imageDeviceMemory,
                           imageMemorySize,
                           data,
                           targetImageLayout,
                           targetImageAccessMask,
                           targetImageStageMask);

        // Because this was manual copy, force update of current Access info
        targetGpuImage.imageLayout = targetImageLayout;
        targetGpuImage.accessFlags = targetImageAccessMask;
        targetGpuImage.stageFlags = targetImageStageMask;
    }

    /// <summary>
    /// Checks that the data fits the image memory, copies it into a temporary staging buffer
    /// created with TransferSrc usage, then records the upload, submits it and waits before
    /// disposing that buffer.
    /// </summary>
    public void CopyDataToGpuImage(Image targetVulkanImage,
                                   int width,
                                   int height,
                                   int mipLevels,
                                   AccessFlags currentAccessMask,
                                   ImageLayout currentImageLayout,
                                   PipelineStageFlags currentStageMask,
                                   DeviceMemory imageDeviceMemory,
                                   int imageMemorySize,
                                   byte[] data,
                                   ImageLayout targetImageLayout = ImageLayout.TransferSrcOptimal,
                                   AccessFlags targetImageAccessMask = AccessFlags.TransferRead,
                                   PipelineStageFlags targetImageStageMask = PipelineStageFlags.Transfer,
                                   int imageDepth = 1)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));

        // Only an upper bound is checked: data.Length must not exceed imageMemorySize.
        if (data.Length > imageMemorySize)
            throw new ArgumentException($"The size of image memory (size: {imageMemorySize}) is smaller than the size of loaded data ({data.Length}). It is likely that this image format is not supported.");
        
        // The staging buffer belongs to this call alone and is released once the upload has
        // finished.
        var stagingBuffer = CreateBuffer<byte>(data, BufferUsageFlags.TransferSrc, false, true, "CopyDataToGpuImage-StagingBuffer");

        CopyDataToImage(targetVulkanImage,
                        width,
                        height,
                        mipLevels,
                        currentAccessMask,
                        currentImageLayout,
                        currentStageMask,
                        stagingBuffer,
                        targetImageLayout,
                        targetImageAccessMask,
                        targetImageStageMask,
                        imageDepth);

        // Disposing at this point is allowed because CopyDataToImage has already waited for the
        // submitted commands to complete.
        stagingBuffer.Dispose();
    }

    /// <summary>
    /// Takes the width, height and tracked state from the GpuImage itself; the staging buffer stays
    /// owned by the caller and is not disposed here.
    /// </summary>
    public void CopyDataToGpuImage(GpuImage targetGpuImage,
                                   GpuBuffer sourceStagingBuffer,
                                   bool generateMipMaps,
                                   ImageLayout targetImageLayout = ImageLayout.TransferSrcOptimal,
                                   AccessFlags targetImageAccessMask = AccessFlags.TransferRead,
                                   PipelineStageFlags targetImageStageMask = PipelineStageFlags.Transfer)
    {
        // With generateMipMaps the level count comes from CalculateMipLevelsCount and the
        // multi-level path fills every level after 0 by blitting; otherwise only level 0 is
        // written.
        int mipLevels = generateMipMaps ? CalculateMipLevelsCount(targetGpuImage.Width, targetGpuImage.Height, targetGpuImage.ImageCreateInfo.Format) : 1;
        
        CopyDataToImage(targetGpuImage.Image,
                        targetGpuImage.Width,
                        targetGpuImage.Height,
                        mipLevels,
                        targetGpuImage.accessFlags,
                        targetGpuImage.imageLayout,
                        targetGpuImage.stageFlags,
                        sourceStagingBuffer,
                        targetImageLayout,
                        targetImageAccessMask,
                        targetImageStageMask);

        // The tracked state must match the last barrier that was recorded, or later transitions
        // will start from the wrong layout.
        targetGpuImage.imageLayout = targetImageLayout;
        targetGpuImage.accessFlags = targetImageAccessMask;
        targetGpuImage.stageFlags = targetImageStageMask;
    }

    // Copy the data from stagingBuffer to targetVulkanImage
    // The currentAccessMask, currentImageLayout and currentStageMask represents the current access to targetImage
    // The targetImageLayout, targetImageAccessMask and targetImageStageMask represents which access to targetImage will be used after this method.
    public void CopyDataToImage(Image targetVulkanImage,
                                int width,
                                int height,
                                int mipLevels,
                                AccessFlags currentAccessMask,
                                ImageLayout currentImageLayout,
                                PipelineStageFlags currentStageMask,
                                GpuBuffer stagingBuffer,
                                ImageLayout targetImageLayout = ImageLayout.TransferSrcOptimal,
                                AccessFlags targetImageAccessMask = AccessFlags.TransferRead,
                                PipelineStageFlags targetImageStageMask = PipelineStageFlags.Transfer,
                                int imageDepth = 1)
    {
        // BeginGraphicsCommands and EndGraphicsCommands must be paired; the recording overload
        // below only adds commands to the buffer opened here.
        var commandBuffer = BeginGraphicsCommands();

        CopyDataToImage(commandBuffer,
                        targetVulkanImage,
                        width,
                        height,
                        mipLevels,
                        currentAccessMask,
                        currentImageLayout,
                        currentStageMask,
                        stagingBuffer,
                        targetImageLayout,
                        targetImageAccessMask,
                        targetImageStageMask,
                        imageDepth: imageDepth);

        // Next normalize and submit the recorded commands. Then wait for the work to be complete before continuing.
        EndGraphicsCommands(submit: true, true);
    }

    /// <summary>
    /// Records commands only and submits nothing. Both queue family indices default to
    /// uint.MaxValue and compare equal, so unless a caller passes two different values no ownership
    /// transfer is added and the final barrier can be skipped.
    /// </summary>
    public unsafe void CopyDataToImage(CommandBuffer commandBuffer,
                                       Image targetVulkanImage,
                                       int width,
                                       int height,
                                       int mipLevels,
                                       AccessFlags currentAccessMask,
                                       ImageLayout currentImageLayout,
                                       PipelineStageFlags currentStageMask,
                                       GpuBuffer stagingBuffer,
                                       ImageLayout targetImageLayout,
                                       AccessFlags targetImageAccessMask,
                                       PipelineStageFlags targetImageStageMask,
                                       uint srcQueueFamilyIndex = uint.MaxValue,
                                       uint dstQueueFamilyIndex = uint.MaxValue,
                                       int imageDepth = 1)
    {
        if (stagingBuffer == null)
            throw new ArgumentNullException(nameof(stagingBuffer));
        
        // When depth and mips are both requested, a warning is logged and mipLevels drops to 1, so
        // only level 0 is written.
        if (imageDepth > 1 && mipLevels > 1)
        {
            Log.Warn?.Write(logCategory, Id, $"Calling {nameof(CopyDataToImage)} with imageDepth > 1 and mipLevels > 1 is not supported.");
            mipLevels = 1; // continue with only 1 mip level
        }

        // Image can have more than one mip levels
        if (mipLevels == 1)
        {
            // prepare image for receiving data with copy operation
            InsertImageMemoryBarrier(commandBuffer,
                                     targetVulkanImage,
                                     currentAccessMask,
                                     AccessFlags.TransferWrite,
                                     currentImageLayout, 
                                     ImageLayout.TransferDstOptimal,
                                     currentStageMask,
                                     PipelineStageFlags.Transfer,
                                     baseMipLevel: 0, levelCount: 1);

            // BufferRowLength and BufferImageHeight are left at 0, so Vulkan reads the buffer from
            // offset 0 as tightly packed width × height × depth texels into level 0, layer 0.
            var copyRegion = new BufferImageCopy
                             {
                                 ImageSubresource =
                                 {
                                     AspectMask = ImageAspectFlags.Color,
                                     MipLevel = 0,
                                     BaseArrayLayer = 0,
                                     LayerCount = 1,
                                 },
                                 ImageExtent =
                                 {
                                     Width = (uint)width,
                                     Height = (uint)height,
                                     Depth = (uint)imageDepth,
                                 },
                             };

            // Copy data to image
            Vk.CmdCopyBufferToImage(commandBuffer,
                                    stagingBuffer.Buffer,
                                    targetVulkanImage,
                                    ImageLayout.TransferDstOptimal,
                                    regionCount: 1,
                                    &copyRegion);

            // Tracks the layout after the copy, so the final barrier transitions from
            // TransferDstOptimal.
            currentImageLayout = ImageLayout.TransferDstOptimal;

            // prepare image for shader access
            if (targetImageAccessMask != AccessFlags.TransferWrite ||
                targetImageLayout != ImageLayout.TransferDstOptimal ||
                targetImageStageMask != PipelineStageFlags.Transfer || 
                srcQueueFamilyIndex != dstQueueFamilyIndex)
            {
                // Skipped only when the caller asks to leave the image exactly in the copy state
                // (TransferWrite, TransferDstOptimal, Transfer stage) with no queue ownership
                // change.
                InsertImageMemoryBarrier(commandBuffer,
                                         targetVulkanImage,
                                         AccessFlags.TransferWrite,
                                         targetImageAccessMask,
                                         currentImageLayout, 
                                         targetImageLayout,
                                         PipelineStageFlags.Transfer,
                                         targetImageStageMask,
                                         baseMipLevel: 0, levelCount: 1,
                                         srcQueueFamilyIndex,
                                         dstQueueFamilyIndex);
            }
        }
        else
        {
            //
            // Texture with multiple mip levels
            //

            // Transfer first mip level to transfer layout
            InsertImageMemoryBarrier(commandBuffer,
                                     targetVulkanImage,
                                     currentAccessMask,
                                     AccessFlags.TransferWrite,
                                     currentImageLayout, 
                                     ImageLayout.TransferDstOptimal,
                                     currentStageMask,
                                     PipelineStageFlags.Transfer,
                                     baseMipLevel: 0, levelCount: 1);


            // Level 0 receives the buffer data exactly as in the single-level path; every other
            // level is produced by a blit from the level above it.
            var copyRegion = new BufferImageCopy
                             {
                                 ImageSubresource =
                                 {
                                     AspectMask = ImageAspectFlags.Color,
                                     MipLevel = 0,
                                     BaseArrayLayer = 0,
                                     LayerCount = 1,
                                 },
                                 ImageExtent =
                                 {
                                     Width = (uint)width,
                                     Height = (uint)height,
                                     Depth = (uint)imageDepth,
                                 },
                             };

            Vk.CmdCopyBufferToImage(commandBuffer,
                                    stagingBuffer.Buffer,
                                    targetVulkanImage,
                                    ImageLayout.TransferDstOptimal,
                                    regionCount: 1,
                                    &copyRegion);


            // Transition first mip level to transfer source for read during blit
            InsertImageMemoryBarrier(commandBuffer,
                                     targetVulkanImage,
                                     AccessFlags.TransferWrite,
                                     AccessFlags.TransferRead,
                                     ImageLayout.TransferDstOptimal,
                                     ImageLayout.TransferSrcOptimal,
                                     PipelineStageFlags.Transfer,
                                     PipelineStageFlags.Transfer,
                                     baseMipLevel: 0, levelCount: 1);

            // Generate mip maps:
            // Because image is in TRANSFER_SRC_OPTIMAL layout, I can use it directly as source, and use it to blit to next mip level

            for (int i = 1; i < mipLevels; i++)
            {
                // Transition current mip level for writing - the previous level is already in ImageLayout.TransferSrcOptimal
                InsertImageMemoryBarrier(commandBuffer,
                                         targetVulkanImage,
                                         currentAccessMask,
                                         AccessFlags.TransferWrite,
                                         currentImageLayout, 
                                         ImageLayout.TransferDstOptimal,
                                         currentStageMask,
                                         PipelineStageFlags.Transfer,
                                         baseMipLevel: i,
                                         levelCount: 1);

                // Blit image
                var imageBlit = new ImageBlit
                                {
                                    SrcSubresource =
                                    {
                                        AspectMask = ImageAspectFlags.Color, 
                                        LayerCount = 1,
                                        MipLevel = (uint)(i - 1),
                                        BaseArrayLayer = 0,
                                    },
                                    SrcOffsets_1 = new Offset3D((width >> (i - 1)), (height >> (i - 1)), imageDepth),
                                    DstSubresource =
                                    {
                                        AspectMask = ImageAspectFlags.Color, 
                                        LayerCount = 1,
                                        MipLevel = (uint)i,
                                        BaseArrayLayer = 0,
                                    },
                                    DstOffsets_1 = new Offset3D(width >> i, height >> i, imageDepth),
                                };

                // Each blit shrinks the previous level by half with linear filtering; source and
                // destination are the same image at different mip levels in different layouts.
                // Example: a 256×128 image at i = 2 reads level 1 as 128×64 and writes level 2 as
                // 64×32.
                Vk.CmdBlitImage(commandBuffer,
                                targetVulkanImage,  // source image
                                ImageLayout.TransferSrcOptimal,  
                                targetVulkanImage,  // destination image
                                ImageLayout.TransferDstOptimal,  
                                regionCount: 1, 
                                &imageBlit,
                                Filter.Linear);

                // Transition current mip level to transfer source for read in next iteration
                InsertImageMemoryBarrier(commandBuffer,
                                         targetVulkanImage,
                                         AccessFlags.TransferWrite,
                                         AccessFlags.TransferRead,
                                         ImageLayout.TransferDstOptimal,
                                         ImageLayout.TransferSrcOptimal,
                                         PipelineStageFlags.Transfer,
                                         PipelineStageFlags.Transfer,
                                         baseMipLevel: i,
                                         levelCount: 1);
            }

            // prepare all levels for shader access
            if (targetImageAccessMask != AccessFlags.TransferRead ||
                targetImageLayout != ImageLayout.TransferSrcOptimal ||
                targetImageStageMask != PipelineStageFlags.Transfer || 
                srcQueueFamilyIndex != dstQueueFamilyIndex)
            {
                // After the loop every level is in TransferSrcOptimal with TransferRead access, so
                // one barrier covering all mipLevels moves them together; it is skipped when that
                // state is already the requested final one.
                InsertImageMemoryBarrier(commandBuffer,
                                         targetVulkanImage,
                                         AccessFlags.TransferRead,
                                         targetImageAccessMask,
                                         ImageLayout.TransferSrcOptimal, 
                                         targetImageLayout,
                                         PipelineStageFlags.Transfer,
                                         targetImageStageMask,
                                         baseMipLevel: 0,
                                         levelCount: mipLevels,
                                         srcQueueFamilyIndex,
                                         dstQueueFamilyIndex);
            }
        } 
    }

    /// <summary>
    /// Follows the single-level path of CopyDataToImage, but the extent uses depth, so a whole 3D
    /// volume is written to level 0 in one copy command.
    /// </summary>
    public unsafe void CopyDataToImage3D(CommandBuffer commandBuffer,
                                         Image targetVulkanImage,
                                         int width,
                                         int height,
                                         int depth,
                                         AccessFlags currentAccessMask,
                                         ImageLayout currentImageLayout,
                                         PipelineStageFlags currentStageMask,
                                         GpuBuffer stagingBuffer,
                                         ImageLayout targetImageLayout,
                                         AccessFlags targetImageAccessMask,
                                         PipelineStageFlags targetImageStageMask,
                                         uint srcQueueFamilyIndex = uint.MaxValue,
                                         uint dstQueueFamilyIndex = uint.MaxValue)
    {
        if (stagingBuffer == null)
            throw new ArgumentNullException(nameof(stagingBuffer));

        //
        // Prepare image and buffer
        //

        // prepare image for receiving data with copy operation
        InsertImageMemoryBarrier(commandBuffer,
                                 targetVulkanImage,
                                 currentAccessMask,
                                 AccessFlags.TransferWrite,
                                 currentImageLayout, 
                                 ImageLayout.TransferDstOptimal,
                                 currentStageMask,
                                 PipelineStageFlags.Transfer,
                                 baseMipLevel: 0, levelCount: 1);

        // With the row length and image height left at 0, the buffer must hold the slices one
        // after another, each tightly packed.
        var copyRegion = new BufferImageCopy
                         {
                             ImageSubresource =
                             {
                                 AspectMask = ImageAspectFlags.Color,
                                 MipLevel = 0,
                                 BaseArrayLayer = 0,
                                 LayerCount = 1,
                             },
                             ImageExtent =
                             {
                                 Width = (uint)width,
                                 Height = (uint)height,
                                 Depth = (uint)depth,
                             },
                         };

        // Copy data to image
        Vk.CmdCopyBufferToImage(commandBuffer,
                                stagingBuffer.Buffer,
                                targetVulkanImage,
                                ImageLayout.TransferDstOptimal,
                                regionCount: 1,
                                &copyRegion);

        // Tracks the layout after the copy so the closing barrier starts from TransferDstOptimal.
        currentImageLayout = ImageLayout.TransferDstOptimal;

        // prepare image for shader access
        if (targetImageAccessMask != AccessFlags.TransferWrite ||
            targetImageLayout != ImageLayout.TransferDstOptimal ||
            targetImageStageMask != PipelineStageFlags.Transfer || 
            srcQueueFamilyIndex != dstQueueFamilyIndex)
        {
            // As in CopyDataToImage, this is skipped only when the requested final state equals
            // the copy state and no queue ownership change is requested.
            InsertImageMemoryBarrier(commandBuffer,
                                     targetVulkanImage,
                                     AccessFlags.TransferWrite,
                                     targetImageAccessMask,
                                     currentImageLayout, 
                                     targetImageLayout,
                                     PipelineStageFlags.Transfer,
                                     targetImageStageMask,
                                     baseMipLevel: 0, levelCount: 1,
                                     srcQueueFamilyIndex,
                                     dstQueueFamilyIndex);
        }
    }

    /// <summary>
    /// Wraps the recording overload of the same name in its own graphics command buffer and waits
    /// for it; copyRegions are passed through unchanged. Unlike the other overloads, the target
    /// access mask comes before the target layout in this parameter list.
    /// </summary>
    public void CopyCubeMapDataToImage(Image targetVulkanImage,
                                       int width,
                                       int height,
                                       int mipLevels,
                                       GpuBuffer stagingBuffer,
                                       BufferImageCopy[] copyRegions,
                                       AccessFlags currentAccessMask,
                                       ImageLayout currentImageLayout,
                                       PipelineStageFlags currentStageMask,
                                       AccessFlags targetImageAccessMask = AccessFlags.TransferRead,
                                       ImageLayout targetImageLayout = ImageLayout.TransferSrcOptimal,
                                       PipelineStageFlags targetImageStageMask = PipelineStageFlags.Transfer)
    {
        var commandBuffer = BeginGraphicsCommands();

        CopyCubeMapDataToImage(commandBuffer,
                               targetVulkanImage,
                               width,
                               height,
                               mipLevels,
                               stagingBuffer,
                               copyRegions,
                               currentAccessMask,
                               currentImageLayout,
                               currentStageMask,
                               targetImageAccessMask,
                               targetImageLayout,
                               targetImageStageMask);

        // Next normalize and submit the recorded commands. Then wait for the work to be complete before continuing.
        EndGraphicsCommands(submit: true, true);
    }

    //
    // Manual PipelineBarriers
    //

    public unsafe void AddFullPipelineBarrier(CommandBuffer commandBuffer)
    {
        // Both sides cover all memory reads and writes, so together with the AllCommands stages
        // every earlier command must finish and flush its writes before any later command starts.
        var globalMemoryBarrier = new MemoryBarrier() // global memory barrier
                                  {
                                      SType = StructureType.MemoryBarrier,
                                      SrcAccessMask = AccessFlags.MemoryRead | AccessFlags.MemoryWrite,
                                      DstAccessMask = AccessFlags.MemoryRead | AccessFlags.MemoryWrite,
                                  };

        Vk.CmdPipelineBarrier(commandBuffer,
                              PipelineStageFlags.AllCommands,
                              PipelineStageFlags.AllCommands,
                              DependencyFlags.None,
                              memoryBarrierCount: 1, &globalMemoryBarrier,
                              bufferMemoryBarrierCount: 0, null,
                              imageMemoryBarrierCount: 0, null);
    }
    
    /// <summary>
    /// Gives the access mask and stage usually paired with a layout, for filling one side of a
    /// barrier when only the layout is known.
    /// </summary>
    internal (AccessFlags AccessFlags, PipelineStageFlags PipelineStageFlags) GetAccessAndStageForLayout(ImageLayout imageLayout)
    {
        AccessFlags accessMask;
        PipelineStageFlags pipelineStageFlags;
        
        switch (imageLayout)
        {
            case ImageLayout.ColorAttachmentOptimal:
                accessMask = AccessFlags.ColorAttachmentWrite;
                pipelineStageFlags = PipelineStageFlags.ColorAttachmentOutput;
                break;
            
            case ImageLayout.ShaderReadOnlyOptimal:
                accessMask = AccessFlags.ShaderRead;
                pipelineStageFlags = PipelineStageFlags.FragmentShader;
                break;

            case ImageLayout.TransferSrcOptimal:
                accessMask = AccessFlags.TransferRead;
                pipelineStageFlags = PipelineStageFlags.Transfer;
                break;

            case ImageLayout.TransferDstOptimal:
                accessMask = AccessFlags.TransferWrite;
                pipelineStageFlags = PipelineStageFlags.Transfer;
                break;
            
            // Presenting needs no access mask; ColorAttachmentOutput serves as the stage.
            case ImageLayout.PresentSrc:
                accessMask = AccessFlags.None;
                pipelineStageFlags = PipelineStageFlags.ColorAttachmentOutput;
                break;

            // Undefined has no earlier contents to protect, so no access is needed and TopOfPipe
            // is enough.
            case ImageLayout.Undefined:
                accessMask = AccessFlags.None;
                pipelineStageFlags = PipelineStageFlags.TopOfPipe;
                break;
            
            case ImageLayout.General:
                // General layout means "any other layout with support for Accesses specified in AccessFlags.
                // This is for example used for image that is used as Storage image
                accessMask = AccessFlags.MemoryRead;
                pipelineStageFlags = PipelineStageFlags.AllGraphics;
                break;

            // Layouts not listed above get the same broad pair as General.
            default:
                accessMask = AccessFlags.MemoryRead;
                pipelineStageFlags = PipelineStageFlags.AllGraphics;
                break;
        }
        
        return (accessMask, pipelineStageFlags);
    }

    // Should be called inside BeginGraphicsCommands / EndGraphicsCommands
    public unsafe void AddCopyImageCommands(CommandBuffer commandBuffer,
                                            Image sourceImage,
                                            ImageLayout sourceImageLayout,
                                            AccessFlags sourceImageAccessMask,
                                            PipelineStageFlags sourceImageStageMask,
                                            Image targetImage,
                                            ImageCopy sourceAndDestinationRegions,
                                            ImageLayout targetImageLayout = ImageLayout.Undefined,
                                            AccessFlags targetImageAccessMask = AccessFlags.None,
                                            PipelineStageFlags targetImageStageMask = PipelineStageFlags.Transfer,
                                            bool restoreSourceImageLayout = true,
                                            ImageLayout targetImageFinalLayout = ImageLayout.General,
                                            AccessFlags targetImageFinalAccessMask = AccessFlags.MemoryRead,  
                                            PipelineStageFlags targetImageFinalStageMask = PipelineStageFlags.Transfer)
    {
        // A null source or target handle makes the call a no-op that records nothing.
        if (sourceImage.IsNull() || targetImage.IsNull())
            return;

        // The source is transitioned unless it is already described as TransferSrcOptimal with
        // TransferWrite access at the Transfer stage; in every other case it moves to
        // TransferSrcOptimal for reading.
        if (sourceImageLayout != ImageLayout.TransferSrcOptimal || sourceImageAccessMask != AccessFlags.TransferWrite || sourceImageStageMask != PipelineStageFlags.Transfer)
        {
            InsertImageMemoryBarrier(commandBuffer,
                                     sourceImage,
                                     sourceImageAccessMask,
                                     AccessFlags.TransferRead,
                                     sourceImageLayout,
                                     ImageLayout.TransferSrcOptimal,
                                     sourceImageStageMask,
                                     PipelineStageFlags.Transfer);
        }

        // The target is transitioned unless it is already in TransferDstOptimal; with the default
        // Undefined layout its previous contents are discarded.
        if (targetImageLayout != ImageLayout.TransferDstOptimal)
        {
            InsertImageMemoryBarrier(commandBuffer,
                                     targetImage,
                                     targetImageAccessMask,
                                     AccessFlags.TransferWrite,
                                     targetImageLayout,
                                     ImageLayout.TransferDstOptimal,
                                     targetImageStageMask,
                                     PipelineStageFlags.Transfer);
        }

        // The region struct is a by-value parameter, so its address can be passed directly as the
        // single region.
        Vk.CmdCopyImage(commandBuffer,
                        sourceImage,
                        ImageLayout.TransferSrcOptimal,
                        targetImage,
                        ImageLayout.TransferDstOptimal,
                        regionCount: 1,
                        &sourceAndDestinationRegions);

        // optional: return image to original layout
        if (restoreSourceImageLayout && sourceImageLayout != ImageLayout.TransferSrcOptimal && sourceImageLayout != ImageLayout.Undefined)
        {
            // Restoring is skipped for Undefined, because an image cannot be transitioned into
            // Undefined, and for TransferSrcOptimal, because the layout would not change.
            InsertImageMemoryBarrier(commandBuffer,
                                     sourceImage,
                                     AccessFlags.TransferRead,
                                     sourceImageAccessMask,
                                     ImageLayout.TransferSrcOptimal,
                                     sourceImageLayout,
                                     PipelineStageFlags.Transfer,
                                     sourceImageStageMask);
        }

        // Transition target image to the final layout
        InsertImageMemoryBarrier(commandBuffer,
                                 targetImage,
                                 AccessFlags.TransferWrite,
                                 targetImageFinalAccessMask,
                                 ImageLayout.TransferDstOptimal,
                                 targetImageFinalLayout,
                                 PipelineStageFlags.Transfer,
                                 targetImageFinalStageMask);
    }
}
