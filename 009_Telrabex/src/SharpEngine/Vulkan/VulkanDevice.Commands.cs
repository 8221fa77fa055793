/*
 * Records and submits Vulkan work for the device: uploading staging data into six-layer cube map
 * images, generating their mip chains by blitting, choosing mip counts from format blit support,
 * and inserting image memory barriers. Every InsertImageMemoryBarrier overload ends in one core
 * overload that emits a single barrier. The GpuImage overloads also read and update the image's
 * tracked access, layout and stage. Memory allocation is forwarded to MemoryAllocator, and shader
 * specialization info is built in, and released from, memory owned by memoryTracker. One shared
 * graphics command buffer is reused, and its calls must run in the order BeginGraphicsCommands,
 * record, EndGraphicsCommands.
 */
using Telrabex.Vulkan;
using System.Collections.Concurrent;
using Log = Telrabex.SharpEngine.Utilities.Log;
using Buffer = Telrabex.Vulkan.Buffer;
using System.Runtime.InteropServices;
using Telrabex.SharpEngine.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Common;
using Semaphore = Telrabex.Vulkan.Semaphore;

namespace Telrabex.SharpEngine.Vulkan
{
    public partial class VulkanDevice
    {
        /// <summary>
        /// Records into a command buffer the caller has already begun and submits nothing. The
        /// steps are: the upload of all six cube faces from the staging buffer, optional mip
        /// generation that blits each level from the one above it, and a final transition to the
        /// requested target state. Vulkan requires the staging buffer to stay alive until the
        /// command buffer has executed.
        /// </summary>
        public unsafe void CopyCubeMapDataToImage(CommandBuffer commandBuffer, Image targetVulkanImage, int width, int height, int mipLevels, GpuBuffer stagingBuffer, BufferImageCopy[] copyRegions,
            AccessFlags currentAccessMask, ImageLayout currentImageLayout, PipelineStageFlags currentStageMask, AccessFlags targetImageAccessMask, ImageLayout targetImageLayout, PipelineStageFlags targetImageStageMask,
            uint srcQueueFamilyIndex = uint.MaxValue, uint dstQueueFamilyIndex = uint.MaxValue)
        {
            // Only the staging buffer is checked for null before recording starts.
            if (stagingBuffer == null)
                throw new ArgumentNullException(nameof(stagingBuffer));

            // Moves the requested mip levels of all six layers from their current state into
            // TransferDstOptimal so the copy may write them; the current masks describe how the
            // image was last used.
            InsertImageMemoryBarrier(
                commandBuffer,
                targetVulkanImage,
                currentAccessMask,
                AccessFlags.TransferWrite,
                currentImageLayout,
                ImageLayout.TransferDstOptimal,
                currentStageMask,
                PipelineStageFlags.Transfer,
                new ImageSubresourceRange(ImageAspectFlags.Color, 0, (uint)mipLevels, 0, 6),
                uint.MaxValue, uint.MaxValue);

            // The copy regions decide which face and mip level each part of the staging buffer
            // goes to.
            var copyRegionsCount = copyRegions.Length;
            // fixed pins the managed array so its address can be passed to the native call for the
            // duration of the copy.
            fixed (BufferImageCopy* bufferCopyRegionsPtr = copyRegions)
                Vk.CmdCopyBufferToImage(commandBuffer, stagingBuffer.Buffer, targetVulkanImage, ImageLayout.TransferDstOptimal, (uint)copyRegionsCount, bufferCopyRegionsPtr);


            // A count of 0 or 1 is replaced by a full chain for the smaller side, so a
            // single-level upload still gets mips generated. For example, for 256x128, if Log2
            // yields 7 for 128, mipLevels becomes 8.
            if (mipLevels <= 1)
            {
                // Calculate the required mip levels count
                mipLevels = MathUtils.Log2(Math.Min(width, height)) + 1;
            }

            // Blitting is skipped only when the final count is 1, such as when the smaller side is
            // 1 and Log2 yields 0.
            var useBlit = mipLevels > 1;

            if (useBlit)
            {
                // Level 0 now holds the copied data, and this barrier waits for the copy's writes
                // before making level 0 the first blit source.
                InsertImageMemoryBarrier(
                    commandBuffer,
                    targetVulkanImage,
                    AccessFlags.TransferWrite,
                    AccessFlags.TransferRead,
                    ImageLayout.TransferDstOptimal,
                    ImageLayout.TransferSrcOptimal,
                    PipelineStageFlags.Transfer,
                    PipelineStageFlags.Transfer,
                    new ImageSubresourceRange(ImageAspectFlags.Color, 0, 1, 0, 6),
                    uint.MaxValue, uint.MaxValue);


                // Each pass turns level i into a destination, blits level i-1 into it at half
                // size, and then turns level i into a source, so the level above is always
                // readable when the next pass needs it.
                for (var i = 1; i < mipLevels; i++)
                {
                    // Level i is transitioned from the caller's original state, the state the
                    // image had before this upload.
                    InsertImageMemoryBarrier(
                        commandBuffer,
                        targetVulkanImage,
                        currentAccessMask,
                        AccessFlags.TransferWrite,
                        currentImageLayout,
                        ImageLayout.TransferDstOptimal,
                        currentStageMask,
                        PipelineStageFlags.Transfer,
                        new ImageSubresourceRange(ImageAspectFlags.Color, (uint)i, 1, 0, 6),
                        uint.MaxValue, uint.MaxValue);

                    // The Offsets_0 fields stay at zero, so each blit spans the whole extent of
                    // both levels. For example, with width 256 and i = 2, level 1 (128 wide) is
                    // scaled into level 2 (64 wide), and depth stays 1 because the faces are 2D.
                    var imageBlit = new ImageBlit
                    {
                        // src subresource
                        SrcSubresource = new ImageSubresourceLayers
                        {
                            AspectMask = ImageAspectFlags.Color,
                            LayerCount = 6, // all 6 cube sides
                            MipLevel = (uint)(i - 1),
                            BaseArrayLayer = 0,
                        },

                        // src offset
                        SrcOffsets_1 = new Offset3D(width  >> (i - 1), height >> (i - 1), 1),

                        // dst subresource
                        DstSubresource = new ImageSubresourceLayers
                        {
                            AspectMask = ImageAspectFlags.Color,
                            LayerCount = 6, // all 6 cube sides
                            MipLevel = (uint)i,
                            BaseArrayLayer = 0,
                        },

                        //dst offset
                        DstOffsets_1 = new Offset3D(width >> i, height >> i, 1),
                    };

                    // Using one image as both source and destination works because the two
                    // subresources are different mip levels in different layouts; linear filtering
                    // averages texels while downscaling.
                    Vk.CmdBlitImage(commandBuffer,
                        targetVulkanImage, ImageLayout.TransferSrcOptimal,
                        targetVulkanImage, ImageLayout.TransferDstOptimal,
                        1, &imageBlit, Filter.Linear);

                    // Prepare current mip level as image blit source for next level
                    InsertImageMemoryBarrier(
                        commandBuffer,
                        targetVulkanImage,
                        AccessFlags.TransferWrite,
                        AccessFlags.TransferRead,
                        ImageLayout.TransferDstOptimal,
                        ImageLayout.TransferSrcOptimal,
                        PipelineStageFlags.Transfer,
                        PipelineStageFlags.Transfer,
                        new ImageSubresourceRange(ImageAspectFlags.Color, (uint)i, 1, 0, 6),
                        uint.MaxValue, uint.MaxValue);
                }
            }

            // After blitting operations we need to select the final current values
            if (useBlit)
            {
                // The last loop barrier leaves every level, including the final one, in
                // TransferSrcOptimal after transfer reads, so the final transition starts from
                // that state.
                currentAccessMask = AccessFlags.TransferRead;
                currentImageLayout = ImageLayout.TransferSrcOptimal;
                currentStageMask = PipelineStageFlags.Transfer;
            }
            else
            {
                // Without blitting, only the copy ran, so the levels are still in
                // TransferDstOptimal with pending transfer writes.
                currentAccessMask = AccessFlags.TransferWrite;
                currentImageLayout = ImageLayout.TransferDstOptimal;
                currentStageMask = PipelineStageFlags.Transfer;
            }

            // The final barrier is skipped when the image already matches the target state and no
            // queue family ownership transfer is asked for; differing queue family indices always
            // force it.
            if (targetImageAccessMask != currentAccessMask || targetImageLayout != currentImageLayout || targetImageStageMask != currentStageMask || srcQueueFamilyIndex != dstQueueFamilyIndex)
            {
                // Covers the possibly recomputed mip count across all six layers and carries the
                // caller's queue family indices for any ownership transfer.
                InsertImageMemoryBarrier(commandBuffer,
                    targetVulkanImage,
                    currentAccessMask,
                    targetImageAccessMask,
                    currentImageLayout,
                    targetImageLayout,
                    currentStageMask,
                    targetImageStageMask,
                    new ImageSubresourceRange(ImageAspectFlags.Color, 0, (uint)mipLevels, 0, 6),
                    srcQueueFamilyIndex, dstQueueFamilyIndex);
            }
        }

        /// <summary>
        /// Returns the full chain length for the smaller side, or 1 when the format cannot be both
        /// blit source and blit destination with optimal tiling, because mips are generated by
        /// blitting. For example, for 512x512, if Log2 yields 9, the result is 10 when blits are
        /// supported.
        /// </summary>
        public int CalculateMipLevelsCount(int width, int height, Format format)
        {
            var requiredMipLevels = MathUtils.Log2(Math.Min(width, height)) + 1;
            // Single-level results return before the format properties are queried.
            if (requiredMipLevels <= 1)
                return requiredMipLevels;

            var formatProperties = this.PhysicalDeviceDetails.GetFormatProperties(format);

            // Both blit features must be present; a format with only one of them counts as
            // unsupported.
            if ((formatProperties.OptimalTilingFeatures & (FormatFeatureFlags.BlitSrc | FormatFeatureFlags.BlitDst)) != (FormatFeatureFlags.BlitSrc | FormatFeatureFlags.BlitDst))
            {
                Log.Warn?.Write(logCategory, Id, "Image format {0} used in {1} does not support BlitSrc and BlitDst feature - mip maps will not be generated. Set MipMapsCount to 1.", new object[] { format, Name ?? "" });
                return 1;
            }

            return requiredMipLevels;
        }



        /// <summary>
        /// Records and submits a one-off transition of the given mip range to ShaderReadOnlyOptimal
        /// for fragment shader reads. It blocks until the graphics queue is idle, because
        /// EndGraphicsCommands waits by default. It throws if a BeginGraphicsCommands call is still
        /// open.
        /// </summary>
        public void TransitionImageToShaderReadOnlyOptimalLayout(GpuImage image, int baseMipLevel, int levelCount)
        {
            if (image == null)
                throw new ArgumentNullException(nameof(image));

            var graphicsCommandBuffer = BeginGraphicsCommands();

            // This overload takes the source state from the image's tracked fields and stores the
            // new state back on the image.
            InsertImageMemoryBarrier(
                graphicsCommandBuffer,
                image,
                AccessFlags.ShaderRead,
                ImageLayout.ShaderReadOnlyOptimal,
                PipelineStageFlags.FragmentShader,
                baseMipLevel,
                levelCount);

            EndGraphicsCommands(true);
        }

        /// <summary>
        /// Covers the color aspect of layer 0 only, from mip 0 through all remaining levels
        /// (uint.MaxValue is VK_REMAINING_MIP_LEVELS). Queue families default to
        /// VK_QUEUE_FAMILY_IGNORED, which means no ownership transfer.
        /// </summary>
        public void InsertImageMemoryBarrier(CommandBuffer commandBuffer, Image image, AccessFlags srcAccessMask, AccessFlags dstAccessMask, ImageLayout oldImageLayout, ImageLayout newImageLayout,
            PipelineStageFlags srcStageMask, PipelineStageFlags dstStageMask,
            uint srcQueueFamilyIndex = uint.MaxValue, uint dstQueueFamilyIndex = uint.MaxValue)
        {
            InsertImageMemoryBarrier(commandBuffer, image,
                srcAccessMask, dstAccessMask,
                oldImageLayout, newImageLayout,
                srcStageMask, dstStageMask,
                new ImageSubresourceRange(ImageAspectFlags.Color, 0, uint.MaxValue, 0, 1),
                srcQueueFamilyIndex, dstQueueFamilyIndex);
        }

        /// <summary>
        /// Same as the previous overload, but with an explicit mip range; it still covers only
        /// array layer 0.
        /// </summary>
        public void InsertImageMemoryBarrier(CommandBuffer commandBuffer, Image image, AccessFlags srcAccessMask, AccessFlags dstAccessMask, ImageLayout oldImageLayout, ImageLayout newImageLayout,
            PipelineStageFlags srcStageMask, PipelineStageFlags dstStageMask, int baseMipLevel, int levelCount,
            uint srcQueueFamilyIndex = uint.MaxValue, uint dstQueueFamilyIndex = uint.MaxValue)
        {
            InsertImageMemoryBarrier(commandBuffer, image,
                srcAccessMask, dstAccessMask,
                oldImageLayout, newImageLayout,
                srcStageMask, dstStageMask,
                new ImageSubresourceRange(ImageAspectFlags.Color, (uint)baseMipLevel, (uint)levelCount, 0, 1),
                srcQueueFamilyIndex, dstQueueFamilyIndex);
        }

        /// <summary>
        /// Source access, layout and stage come from the GpuImage's tracked fields, so the caller
        /// supplies only the destination. A negative levelCount means the mip count from the
        /// image's create info.
        /// </summary>
        public void InsertImageMemoryBarrier(CommandBuffer commandBuffer, GpuImage gpuImage, AccessFlags dstAccessMask, ImageLayout newImageLayout,
            PipelineStageFlags dstStageMask, int baseMipLevel = 0, int levelCount = -1,
            uint srcQueueFamilyIndex = uint.MaxValue, uint dstQueueFamilyIndex = uint.MaxValue)
        {
            if (levelCount < 0)
                levelCount = (int)gpuImage.ImageCreateInfo.MipLevels;

            InsertImageMemoryBarrier(commandBuffer, gpuImage.Image,
                gpuImage.accessFlags, dstAccessMask,
                gpuImage.imageLayout, newImageLayout,
                gpuImage.stageFlags, dstStageMask,
                new ImageSubresourceRange(ImageAspectFlags.Color, (uint)baseMipLevel, (uint)levelCount, 0, 1),
                srcQueueFamilyIndex, dstQueueFamilyIndex);

            // Stores the new state so the next barrier on this image starts from it. The fields
            // describe recorded commands, not executed ones, so barriers must be recorded in the
            // order they will run on the GPU.
            gpuImage.accessFlags = dstAccessMask;
            gpuImage.imageLayout = newImageLayout;
            gpuImage.stageFlags = dstStageMask;
        }

        // Simplified version that infers the parameters.
        public void InsertImageMemoryBarrier(CommandBuffer commandBuffer, GpuImage gpuImage, ImageLayout newImageLayout)
        {
            (AccessFlags dstAccessMask, PipelineStageFlags dstStageMask) = GetAccessAndStageForLayout(newImageLayout);

            // Spans every mip level from the create info on layer 0 with no ownership transfer,
            // then updates the tracked state like the overload above.
            InsertImageMemoryBarrier(commandBuffer, gpuImage.Image,
                gpuImage.accessFlags, dstAccessMask,
                gpuImage.imageLayout, newImageLayout,
                gpuImage.stageFlags, dstStageMask,
                new ImageSubresourceRange(ImageAspectFlags.Color, 0, gpuImage.ImageCreateInfo.MipLevels, 0, 1),
                uint.MaxValue, uint.MaxValue);

            gpuImage.accessFlags = dstAccessMask;
            gpuImage.imageLayout = newImageLayout;
            gpuImage.stageFlags = dstStageMask;
        }


        /// <summary>
        /// Every other overload ends here. It emits exactly one image barrier through
        /// vkCmdPipelineBarrier with no global or buffer barriers, and the barrier struct on the
        /// stack only has to stay valid for the call.
        /// </summary>
        public unsafe void InsertImageMemoryBarrier(CommandBuffer commandBuffer, Image image, AccessFlags sourceAccessMask, AccessFlags destinationAccessMask, ImageLayout oldLayout, ImageLayout destinationImageLayout,
            PipelineStageFlags sourceStageMask, PipelineStageFlags destinationStageMask, ImageSubresourceRange subResourceRange,
            uint srcQueueFamilyIndex = uint.MaxValue, uint dstQueueFamilyIndex = uint.MaxValue)
        {
            var imageMemoryBarrier = new ImageMemoryBarrier
            {
                SType = StructureType.ImageMemoryBarrier,
                SrcQueueFamilyIndex = srcQueueFamilyIndex,
                DstQueueFamilyIndex = dstQueueFamilyIndex,
                SrcAccessMask = sourceAccessMask,
                DstAccessMask = destinationAccessMask,
                OldLayout = oldLayout,
                NewLayout = destinationImageLayout,
                Image = image,
                SubresourceRange = subResourceRange
            };

            // The source stage and access masks name the earlier work that must finish and the
            // writes to make available; the destination masks name the later work that waits for
            // them.
            Vk.CmdPipelineBarrier(commandBuffer,
                sourceStageMask,
                destinationStageMask,
                DependencyFlags.None,
                0, null,
                0, null,
                1, &imageMemoryBarrier);
        }

        /// <summary>
        /// Each AllocateMemory overload forwards its arguments unchanged to MemoryAllocator; this
        /// class adds no logic of its own.
        /// </summary>
        public VulkanMemoryInfo AllocateMemory(Buffer buffer, MemoryPropertyFlags memoryProperties, bool isDedicatedAllocation = false, string name = null)
        {
            return MemoryAllocator.AllocateMemory(buffer, memoryProperties, isDedicatedAllocation, name);
        }
        public VulkanMemoryInfo AllocateMemory(Image image, MemoryPropertyFlags memoryProperties, bool isDedicatedAllocation = false, string name = null)
        {
            return MemoryAllocator.AllocateMemory(image, memoryProperties, isDedicatedAllocation, name);
        }

        public VulkanMemoryInfo AllocateMemory(MemoryRequirements memoryRequirements, MemoryPropertyFlags memoryProperties, bool isImage, bool isDedicatedAllocation = false, string name = null)
        {
            return MemoryAllocator.AllocateMemory(memoryRequirements, memoryProperties, isImage, isDedicatedAllocation, name);
        }
        public VulkanMemoryInfo AllocateMemory(uint allocationSize, uint memoryTypeIndex, int alignment, MemoryPropertyFlags memoryProperties, bool isImage, bool isDedicatedAllocation = false, string name = null)
        {
            return MemoryAllocator.AllocateMemory(allocationSize, memoryTypeIndex, alignment, memoryProperties, isImage, isDedicatedAllocation, name);
        }

        /// <summary>
        /// Variant that also passes an external memory handle type to export and an optional size
        /// alignment.
        /// </summary>
        public VulkanMemoryInfo AllocateMemory(Image image, MemoryPropertyFlags memoryProperties, bool isDedicatedAllocation, ExternalMemoryHandleTypeFlags exportMemoryHandleType, int memorySizeAlignment = 0, string name = null)
        {
            return MemoryAllocator.AllocateMemory(image, memoryProperties, isDedicatedAllocation, exportMemoryHandleType, memorySizeAlignment, name);
        }

        /// <summary>
        /// Memory must be returned to the same allocator that created it.
        /// </summary>
        public void FreeMemory(VulkanMemoryInfo gpuMemory)
        {
            MemoryAllocator.FreeMemory(gpuMemory);
        }

        /// <summary>
        /// Frees the three blocks created by AllocateShaderSpecializationInfo; a zero pointer is a
        /// no-op, so callers can pass it for pipelines without specialization.
        /// </summary>
        public unsafe void ReleaseShaderSpecializationInfo(IntPtr shaderSpecializationInfoPtr)
        {
            if (shaderSpecializationInfoPtr == IntPtr.Zero)
                return;

            // A one-element span views the native struct in place so its two inner pointers can be
            // read.
            var specializationInfos = new Span<SpecializationInfo>(shaderSpecializationInfoPtr.ToPointer(), 1);

            // The data and map-entry blocks are freed before the outer struct because their
            // addresses are read from it; freeing the outer block first would leave these reads
            // touching freed memory.
            memoryTracker.Free((IntPtr)specializationInfos[0].PData);
            memoryTracker.Free((IntPtr)specializationInfos[0].PMapEntries);

            memoryTracker.Free(shaderSpecializationInfoPtr);
        }

        /// <summary>
        /// AllocateShaderSpecializationInfo takes as an input an instance of an unmanaged structure and a specification of the structure's fields
        /// and it returns an instance of <see cref="SpecializationInfo"/>.
        /// <para>
        /// If the structure only has a single field, then the second method overload can be used by providing the specialization data field's size.
        /// </para>
        /// <para>
        /// The function uses Marshal.SizeOf&lt;T&gt; which might not return fully correct result for structures with fields that are not blittable.
        /// In this call the result of Marshal.SizeOf&lt;T&gt; is used as DataSize.
        /// </para>
        /// <para>
        /// Note that the returned value - the result of the function - is a pointer to (unmanaged) memory and that memory needs to be released
        /// when the pipeline is disposed - usually the created specialization info should be released with vulkanDevice.ReleaseShaderSpecializationInfo
        /// (this is when pipeline info is disposed).
        /// </para>
        /// </summary>
        /// <typeparam name="T">type of structure containing the specialization data</typeparam>
        /// <param name="specializationData">specialization data - the function uses Marshal.SizeOf&lt;T&gt; on the specialization data to determine DataSize</param>
        /// <param name="singleDataFieldsSize">size of single field composing the specialization data structure</param>
        /// <param name="name">debug name - should not be null (used for logging in case that something goes wrong)</param>
        /// <returns>(unmanaged) pointer to the allocated SpecializationInfo</returns>
        public nint AllocateShaderSpecializationInfo<T>(T specializationData, int singleDataFieldsSize, string name) where T : unmanaged
        {
            // Wraps the single size in an array, producing one map entry with ConstantID 0 at
            // offset 0.
            return AllocateShaderSpecializationInfo<T>(specializationData, new int[] { singleDataFieldsSize }, name);
        }

        /// <summary>
        /// Map entries get consecutive constant IDs equal to their array index, and their offsets
        /// are running sums of the sizes. For example, sizes {4, 4, 8} give IDs 0, 1, 2 at offsets
        /// 0, 4, 8. The sizes must match the field layout of T, because offsets are never read from
        /// T itself.
        /// </summary>
        public unsafe nint AllocateShaderSpecializationInfo<T>(T specializationData, int[] dataFieldsSizes, string name) where T : unmanaged
        {
            if (dataFieldsSizes == null)
                throw new ArgumentNullException(nameof(dataFieldsSizes));

            var mapEntriesCount = dataFieldsSizes.Length;

            // Each block carries a debug name built from name and is allocated through
            // memoryTracker, which is also what ReleaseShaderSpecializationInfo frees through.
            var specializationMapEntriesPtr = memoryTracker.AllocBlock<SpecializationMapEntry>(mapEntriesCount, true, "Map entries for " + name);

            var mapEntriesSpan = new Span<SpecializationMapEntry>(specializationMapEntriesPtr.ToPointer(), mapEntriesCount);

            var currentOffset = 0;

            for (var i = 0; i < mapEntriesCount; i++)
            {
                // The shader matches these IDs against its constant_id values, so field order in T
                // determines which constant receives which value.
                mapEntriesSpan[i].ConstantID = (uint)i;

                mapEntriesSpan[i].Offset = (uint)currentOffset;
                mapEntriesSpan[i].Size = (nuint)dataFieldsSizes[i];

                currentOffset += dataFieldsSizes[i];
            }

            // Specialization data
            var specializationDataSize = (nuint)Marshal.SizeOf<T>();

            var specializationDataPtr = memoryTracker.AllocStructure<T>(specializationData, "Data for " + name);

            // Specialization Info
            var specializationInfoPtr = memoryTracker.AllocBlock<SpecializationInfo>(1, true, "Specialization info for " + name);
            var specializationInfos = new Span<SpecializationInfo>(specializationInfoPtr.ToPointer(), 1);

            specializationInfos[0].DataSize = specializationDataSize;
            specializationInfos[0].MapEntryCount = (uint)mapEntriesCount;
            specializationInfos[0].PData = specializationDataPtr.ToPointer();
            // The returned pointer is the only handle to all three blocks; it must be passed to
            // ReleaseShaderSpecializationInfo to free them.
            specializationInfos[0].PMapEntries = (SpecializationMapEntry*)specializationMapEntriesPtr;

            return specializationInfoPtr;
        }

        /// <summary>
        /// A single shared command buffer is used. commandsRecorded enforces strict Begin/End
        /// pairing, so a nested call throws instead of beginning a buffer that is still recording.
        /// </summary>
        public CommandBuffer BeginGraphicsCommands()
        {
            if (commandsRecorded)
                throw new InvalidOperationException("BeginGraphicsCommands was already called. First call EndGraphicsCommands method.");

            // The buffer is created on first use and reused by every later call.
            if (graphicsCommandBuffer.IsNull())
            {
                graphicsCommandBuffer = CreateGraphicsCommandBuffer();
            }

            // Begins with OneTimeSubmit, matching the one submission EndGraphicsCommands makes per
            // recording.
            BeginCommandsBuffer(graphicsCommandBuffer, CommandBufferUsageFlags.OneTimeSubmit);

            commandsRecorded = true;

            return graphicsCommandBuffer;
        }

        /// <summary>
        /// Begins recording on any command buffer. OneTimeSubmit, the default, tells the driver the
        /// buffer will be submitted once before it is recorded again.
        /// </summary>
        public unsafe void BeginCommandsBuffer(CommandBuffer commandBuffer, CommandBufferUsageFlags flags = CommandBufferUsageFlags.OneTimeSubmit)
        {
            // Begin recording of command buffer
            var bufferBeginInfo = new CommandBufferBeginInfo()
            {
                SType = StructureType.CommandBufferBeginInfo,
                Flags = flags,
            };

            Log.LogAndCheckResult(Vk.BeginCommandBuffer(commandBuffer, &bufferBeginInfo), logCategory, "Vk.BeginCommandBuffer for graphics command buffer");
        }



        /// <param name="submit">Set to true if the commands in started command buffer should be submitted before returning from the method</param>
        /// <param name="waitIdle">When submit is set to true, the method will wait until the commands are processed by device</param>
        public void EndGraphicsCommands(bool submit = true, bool waitIdle = true)
        {
            // With the defaults, the call submits the buffer and blocks until the GPU has finished
            // it.
            EndGraphicsCommands(submit, waitIdle, Semaphore.Null, Semaphore.Null);
        }

        /// <summary>
        /// Submits without waiting on the CPU, so ordering with other GPU work depends on the
        /// semaphores. Vulkan forbids beginning the buffer again until that work has completed.
        /// </summary>
        public void EndGraphicsCommands(Semaphore waitSemaphore, Semaphore signalSemaphore)
        {
            EndGraphicsCommands(submit: true, waitIdle: false, waitSemaphore, signalSemaphore);
        }

        public void EndGraphicsCommands(bool submit, bool waitIdle, Semaphore waitSemaphore, Semaphore signalSemaphore)
        {
            if (!commandsRecorded)
                throw new InvalidOperationException("BeginGraphicsCommands was not called. First call BeginGraphicsCommands before calling this method.");

            // Ends the shared buffer and submits it on GraphicsQueue; clearing the flag afterwards
            // allows the next BeginGraphicsCommands.
            EndCommandBuffer(graphicsCommandBuffer, GraphicsQueue, submit, waitIdle, waitSemaphore, signalSemaphore);
            commandsRecorded = false;
        }

        public void EndCommandBuffer(CommandBuffer commandBuffer, Queue queue, bool submit, bool waitIdle)
        {
            EndCommandBuffer(commandBuffer, queue, submit, waitIdle, Semaphore.Null, Semaphore.Null);
        }

        public void EndCommandBuffer(CommandBuffer commandBuffer, Queue queue, bool submit, bool waitIdle, Semaphore waitSemaphore, Semaphore signalSemaphore)
        {
            EndCommandBuffer(commandBuffer, queue, submit, waitIdle, waitSemaphore, signalSemaphore, Fence.Null);
        }

        /// <summary>
        /// Always ends recording. With submit false, the buffer is left executable but unsubmitted,
        /// and waitIdle has an effect only when submit is true.
        /// </summary>
        public unsafe void EndCommandBuffer(CommandBuffer commandBuffer, Queue queue, bool submit, bool waitIdle, Semaphore waitSemaphore, Semaphore signalSemaphore, Fence fence)
        {
            Log.LogAndCheckResult(Vk.EndCommandBuffer(commandBuffer), logCategory, "Vk.EndCommandBuffer");

            if (submit)
            {
                // SubmitInfo holds addresses of this method's parameters and locals, which stay
                // valid because vkQueueSubmit is called before the method returns.
                var submitInfo = new SubmitInfo
                {
                    SType = StructureType.SubmitInfo,
                    CommandBufferCount = 1,
                    PCommandBuffers = &commandBuffer
                };

                // Declared outside the if so its address is still valid when the submit info is
                // used.
                PipelineStageFlags waitDstStageMask;
                if (waitSemaphore.IsNotNull())
                {
                    // The wait covers all graphics stages, so nothing in this buffer starts
                    // graphics work before the semaphore is signaled.
                    waitDstStageMask = PipelineStageFlags.AllGraphics;
                    submitInfo.PWaitSemaphores = &waitSemaphore;
                    submitInfo.PWaitDstStageMask = &waitDstStageMask;
                    submitInfo.WaitSemaphoreCount = 1;
                }

                if (signalSemaphore.IsNotNull())
                {
                    submitInfo.PSignalSemaphores = &signalSemaphore;
                    submitInfo.SignalSemaphoreCount = 1;
                }

                // The result is logged first rather than checked, so a lost device can be reported
                // through ReportDeviceFault before CheckResult handles the failure.
                var result = Log.LogResult(Vk.QueueSubmit(queue, 1, &submitInfo, fence), logCategory, "QueueSubmit");
                if (result == Result.ErrorDeviceLost)
                    ReportDeviceFault("Error during commands submission.");

                result.CheckResult();

                if (waitIdle)
                {
                    // The fence wait has no timeout because ulong.MaxValue is used, while
                    // QueueWaitIdle waits for everything on the queue, not only this buffer.
                    if (fence.IsNotNull())
                    {
                        // When using the fence, call WaitForFences to wait until the fence is signaled
                        result = Log.LogResult(Vk.WaitForFences(device, 1, &fence, true, ulong.MaxValue), logCategory, "WaitForFences for Vk.QueueSubmit");
                    }
                    else
                    {
                        // Without using fence wait for the queue to finish
                        result = Log.LogResult(Vk.QueueWaitIdle(queue), logCategory, "QueueWaitIdle for Vk.QueueSubmit");
                    }

                    if (result == Result.ErrorDeviceLost)
                        ReportDeviceFault("QueueWaitIdle for Vk.QueueSubmit failed.");

                    result.CheckResult();
                }
            }
        }

        /// <summary>
        /// Allocates a primary buffer from GraphicsCommandPool so it can be submitted directly to
        /// the graphics queue.
        /// </summary>
        private CommandBuffer CreateGraphicsCommandBuffer()
        {
            return CreateCommandBuffer(GraphicsCommandPool, "graphics command", CommandBufferLevel.Primary);
        }
    }
}
