/*
 * Exposes the Vulkan device-level core commands as instance methods that forward to unmanaged
 * function pointers. Each command has a private pointer field and a public method.
 * LoadDeviceLevelFunctionPointers fills the fields from a lookup the caller supplies. The methods
 * unwrap the typed handle structs into the raw values the native signature expects: IntPtr for
 * devices, queues and command buffers, and ulong for every other handle. The loader must run
 * before any method is used, because until then every field holds its default null. Only the two
 * later-core commands are loaded according to the API version and checked for null before use; all
 * others are called without a check.
 */
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.Vulkan
{
    public unsafe partial class VkCore
    {
        /// <summary>
        /// This field stays null until the loader assigns it, as it does without condition. The
        /// unmanaged[Stdcall] convention matches how Vulkan entry points are called on 32-bit
        /// Windows and has no effect on 64-bit targets. The parameter list mirrors the native
        /// signature: the device goes in as IntPtr, the info and output array as raw pointers, and
        /// the native Result comes back.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, CommandBufferAllocateInfo*, CommandBuffer*, Result> vkAllocateCommandBuffersPtr;

        /// <summary>
        /// Calls <c>vkAllocateCommandBuffers</c>.
        /// </summary>
        public Result AllocateCommandBuffers(Device device, CommandBufferAllocateInfo* pAllocateInfo, CommandBuffer* pCommandBuffers)
        {
            // The Device struct is reduced to its IntPtr handle. pCommandBuffers must have room
            // for as many CommandBuffer values as the allocate info requests, because the native
            // side writes that many handles into it. Nothing here checks the pointer field, so
            // this relies on the loader having run.
            return vkAllocateCommandBuffersPtr(device.Handle, pAllocateInfo, pCommandBuffers);
        }

        /// <summary>
        /// Same shape as command buffer allocation: device as IntPtr, then an info pointer and an
        /// output array of wrapper structs.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, DescriptorSetAllocateInfo*, DescriptorSet*, Result> vkAllocateDescriptorSetsPtr;

        /// <summary>
        /// Calls <c>vkAllocateDescriptorSets</c>.
        /// </summary>
        public Result AllocateDescriptorSets(Device device, DescriptorSetAllocateInfo* pAllocateInfo, DescriptorSet* pDescriptorSets)
        {
            // The Result is returned unchanged, so the caller must check it before reading any
            // DescriptorSet from the output array. There is one entry per set layout listed in the
            // allocate info.
            return vkAllocateDescriptorSetsPtr(device.Handle, pAllocateInfo, pDescriptorSets);
        }

        /// <summary>
        /// Create and allocate methods give the allocator pointer no default value, so callers pass
        /// it explicitly, null included. The Destroy and Free methods below default it to null.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, MemoryAllocateInfo*, AllocationCallbacks*, DeviceMemory*, Result> vkAllocateMemoryPtr;

        /// <summary>
        /// Calls <c>vkAllocateMemory</c>.
        /// </summary>
        public Result AllocateMemory(Device device, MemoryAllocateInfo* pAllocateInfo, AllocationCallbacks* pAllocator, DeviceMemory* pMemory)
        {
            // Check the Result before using the handle written to pMemory. The memory is later
            // attached with BindBufferMemory or BindImageMemory and released with FreeMemory, and
            // all of these take the same Device.
            return vkAllocateMemoryPtr(device.Handle, pAllocateInfo, pAllocator, pMemory);
        }

        /// <summary>
        /// Command buffers are dispatchable handles, so this slot is IntPtr like the device, not
        /// ulong.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, CommandBufferBeginInfo*, Result> vkBeginCommandBufferPtr;

        /// <summary>
        /// Calls <c>vkBeginCommandBuffer</c>.
        /// </summary>
        public Result BeginCommandBuffer(CommandBuffer commandBuffer, CommandBufferBeginInfo* pBeginInfo)
        {
            // BeginCommandBuffer and EndCommandBuffer bracket recording. Every Cmd method below
            // must be called on a buffer between the two. Both return their native Result without
            // any check here.
            return vkBeginCommandBufferPtr(commandBuffer.Handle, pBeginInfo);
        }

        /// <summary>
        /// Three ulong slots: the buffer and memory are 64-bit non-dispatchable handles, and the
        /// last value is a byte offset into the memory.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, ulong, ulong, ulong, Result> vkBindBufferMemoryPtr;

        /// <summary>
        /// Calls <c>vkBindBufferMemory</c>.
        /// </summary>
        public Result BindBufferMemory(Device device, Buffer buffer, DeviceMemory memory, ulong memoryOffset)
        {
            // memoryOffset counts bytes from the start of the allocation. For example, with a
            // 1024-byte allocation and a buffer whose requirements report size 256 and alignment
            // 256, offset 512 places the buffer at bytes 512..767. Offset 500 would break the
            // alignment rule. Query the requirements with GetBufferMemoryRequirements before
            // binding.
            return vkBindBufferMemoryPtr(device.Handle, buffer.Handle, memory.Handle, memoryOffset);
        }

        /// <summary>
        /// Same three-ulong slot layout as buffer binding, with an Image handle in place of the
        /// Buffer.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, ulong, ulong, ulong, Result> vkBindImageMemoryPtr;

        /// <summary>
        /// Calls <c>vkBindImageMemory</c>.
        /// </summary>
        public Result BindImageMemory(Device device, Image image, DeviceMemory memory, ulong memoryOffset)
        {
            // Same offset and alignment rule as BindBufferMemory. The size and alignment come from
            // GetImageMemoryRequirements, or from GetImageMemoryRequirements2 on 1.1 and later.
            return vkBindImageMemoryPtr(device.Handle, image.Handle, memory.Handle, memoryOffset);
        }

        /// <summary>
        /// Unlike the fields above, this one is assigned only when the loader's apiVersion is 1.1
        /// or newer, so it may still be null after loading.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, uint, BindImageMemoryInfo*, Result> vkBindImageMemory2Ptr;

        /// <summary>
        /// Calls <c>vkBindImageMemory2</c>.
        /// </summary>
        public Result BindImageMemory2(Device device, uint bindInfoCount, BindImageMemoryInfo* pBindInfos)
        {
            // The null check runs before the call. On a 1.0 device the call therefore goes to the
            // helper, which receives this method's name and the version text "1.1", and never
            // reaches an unassigned pointer.
            if (vkBindImageMemory2Ptr == null) ThrowApiVersionFunctionPointerNullException(nameof(BindImageMemory2), "1.1");
            // One call binds bindInfoCount images at once, and pBindInfos must point at that many
            // BindImageMemoryInfo entries.
            return vkBindImageMemory2Ptr(device.Handle, bindInfoCount, pBindInfos);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, RenderPassBeginInfo*, SubpassContents, void> vkCmdBeginRenderPassPtr;

        /// <summary>
        /// Calls <c>vkCmdBeginRenderPass</c>.
        /// </summary>
        public void CmdBeginRenderPass(CommandBuffer commandBuffer, RenderPassBeginInfo* pRenderPassBegin, SubpassContents contents)
        {
            // Starts a render pass on a recording buffer. Each CmdBeginRenderPass must be matched
            // by CmdEndRenderPass on the same buffer before EndCommandBuffer.
            vkCmdBeginRenderPassPtr(commandBuffer.Handle, pRenderPassBegin, contents);
        }

        /// <summary>
        /// The layout goes in as ulong because PipelineLayout is non-dispatchable. Each of the two
        /// counts comes right before the array it sizes.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, PipelineBindPoint, ulong, uint, uint, DescriptorSet*, uint, uint*, void> vkCmdBindDescriptorSetsPtr;

        /// <summary>
        /// Calls <c>vkCmdBindDescriptorSets</c>.
        /// </summary>
        public void CmdBindDescriptorSets(CommandBuffer commandBuffer, PipelineBindPoint pipelineBindPoint, PipelineLayout layout, uint firstSet, uint descriptorSetCount, DescriptorSet* pDescriptorSets, uint dynamicOffsetCount, uint* pDynamicOffsets)
        {
            // firstSet is the set number that the first entry of pDescriptorSets is bound to. For
            // example, firstSet 1 with descriptorSetCount 2 binds sets 1 and 2 and leaves set 0 as
            // it was. dynamicOffsetCount must equal the number of dynamic descriptors in those
            // sets, and pDynamicOffsets holds that many uint values in binding order.
            vkCmdBindDescriptorSetsPtr(commandBuffer.Handle, pipelineBindPoint, layout.Handle, firstSet, descriptorSetCount, pDescriptorSets, dynamicOffsetCount, pDynamicOffsets);
        }

        /// <summary>
        /// The buffer handle and its byte offset are both ulong, followed by the IndexType.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, ulong, ulong, IndexType, void> vkCmdBindIndexBufferPtr;

        /// <summary>
        /// Calls <c>vkCmdBindIndexBuffer</c>.
        /// </summary>
        public void CmdBindIndexBuffer(CommandBuffer commandBuffer, Buffer buffer, ulong offset, IndexType indexType)
        {
            // offset is a byte position in buffer, and indexType sets the element width. For
            // example, with 16-bit indices an offset of 64 starts reading at index 32.
            vkCmdBindIndexBufferPtr(commandBuffer.Handle, buffer.Handle, offset, indexType);
        }

        /// <summary>
        /// Only the bind point and the pipeline handle follow the command buffer.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, PipelineBindPoint, ulong, void> vkCmdBindPipelinePtr;

        /// <summary>
        /// Calls <c>vkCmdBindPipeline</c>.
        /// </summary>
        public void CmdBindPipeline(CommandBuffer commandBuffer, PipelineBindPoint pipelineBindPoint, Pipeline pipeline)
        {
            // The bound pipeline affects only later commands of the matching bind point in this
            // same buffer.
            vkCmdBindPipelinePtr(commandBuffer.Handle, pipelineBindPoint, pipeline.Handle);
        }

        /// <summary>
        /// Buffer* is an array of the Buffer wrapper structs passed directly to native code, so
        /// native code reads each element as a raw buffer handle.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, uint, uint, Buffer*, ulong*, void> vkCmdBindVertexBuffersPtr;

        /// <summary>
        /// Calls <c>vkCmdBindVertexBuffers</c>.
        /// </summary>
        public void CmdBindVertexBuffers(CommandBuffer commandBuffer, uint firstBinding, uint bindingCount, Buffer* pBuffers, ulong* pOffsets)
        {
            // pBuffers and pOffsets are parallel arrays of bindingCount entries. For example,
            // firstBinding 2 with bindingCount 2 sets bindings 2 and 3, and pOffsets[0] applies to
            // pBuffers[0] at binding 2.
            vkCmdBindVertexBuffersPtr(commandBuffer.Handle, firstBinding, bindingCount, pBuffers, pOffsets);
        }

        /// <summary>
        /// Both image handles go in as ulong, each followed by its layout, and the filter comes
        /// last.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, ulong, ImageLayout, ulong, ImageLayout, uint, ImageBlit*, Filter, void> vkCmdBlitImagePtr;

        /// <summary>
        /// Calls <c>vkCmdBlitImage</c>.
        /// </summary>
        public void CmdBlitImage(CommandBuffer commandBuffer, Image srcImage, ImageLayout srcImageLayout, Image dstImage, ImageLayout dstImageLayout, uint regionCount, ImageBlit* pRegions, Filter filter)
        {
            // The two layouts must be the ones the images are in when the command executes,
            // usually set earlier with CmdPipelineBarrier. A blit can scale between different
            // region sizes, and filter chooses how samples are combined when they do.
            vkCmdBlitImagePtr(commandBuffer.Handle, srcImage.Handle, srcImageLayout, dstImage.Handle, dstImageLayout, regionCount, pRegions, filter);
        }

        /// <summary>
        /// Two independent arrays, each with its own count before it.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, uint, ClearAttachment*, uint, ClearRect*, void> vkCmdClearAttachmentsPtr;

        /// <summary>
        /// Calls <c>vkCmdClearAttachments</c>.
        /// </summary>
        public void CmdClearAttachments(CommandBuffer commandBuffer, uint attachmentCount, ClearAttachment* pAttachments, uint rectCount, ClearRect* pRects)
        {
            // Clears parts of the current render pass's attachments, so it is only valid between
            // CmdBeginRenderPass and CmdEndRenderPass. Every rect in pRects is applied to every
            // attachment in pAttachments.
            vkCmdClearAttachmentsPtr(commandBuffer.Handle, attachmentCount, pAttachments, rectCount, pRects);
        }

        /// <summary>
        /// Source and destination buffers are both ulong handles, followed by a region count and
        /// array.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, ulong, ulong, uint, BufferCopy*, void> vkCmdCopyBufferPtr;

        /// <summary>
        /// Calls <c>vkCmdCopyBuffer</c>.
        /// </summary>
        public void CmdCopyBuffer(CommandBuffer commandBuffer, Buffer srcBuffer, Buffer dstBuffer, uint regionCount, BufferCopy* pRegions)
        {
            // Each Vulkan buffer-copy region gives a source offset, a destination offset and a
            // size, all in bytes. For example, srcOffset 0, dstOffset 256 and size 128 copies
            // bytes 0..127 of srcBuffer into bytes 256..383 of dstBuffer.
            vkCmdCopyBufferPtr(commandBuffer.Handle, srcBuffer.Handle, dstBuffer.Handle, regionCount, pRegions);
        }

        /// <summary>
        /// The slot order is buffer, image, destination layout, then the regions.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, ulong, ulong, ImageLayout, uint, BufferImageCopy*, void> vkCmdCopyBufferToImagePtr;

        /// <summary>
        /// Calls <c>vkCmdCopyBufferToImage</c>.
        /// </summary>
        public void CmdCopyBufferToImage(CommandBuffer commandBuffer, Buffer srcBuffer, Image dstImage, ImageLayout dstImageLayout, uint regionCount, BufferImageCopy* pRegions)
        {
            // Usual upload path: write pixels into a host-visible staging buffer through
            // MapMemory, move the image into a transfer-destination layout with
            // CmdPipelineBarrier, then copy here. dstImageLayout must name that layout.
            vkCmdCopyBufferToImagePtr(commandBuffer.Handle, srcBuffer.Handle, dstImage.Handle, dstImageLayout, regionCount, pRegions);
        }

        /// <summary>
        /// Same slot layout as the blit pointer except that there is no trailing filter.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, ulong, ImageLayout, ulong, ImageLayout, uint, ImageCopy*, void> vkCmdCopyImagePtr;

        /// <summary>
        /// Calls <c>vkCmdCopyImage</c>.
        /// </summary>
        public void CmdCopyImage(CommandBuffer commandBuffer, Image srcImage, ImageLayout srcImageLayout, Image dstImage, ImageLayout dstImageLayout, uint regionCount, ImageCopy* pRegions)
        {
            // Unlike CmdBlitImage, the copy keeps region extents unchanged and does no filtering,
            // so source and destination regions have the same size.
            vkCmdCopyImagePtr(commandBuffer.Handle, srcImage.Handle, srcImageLayout, dstImage.Handle, dstImageLayout, regionCount, pRegions);
        }

        /// <summary>
        /// Here the source layout comes before the destination buffer handle, the mirror of the
        /// buffer-to-image order.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, ulong, ImageLayout, ulong, uint, BufferImageCopy*, void> vkCmdCopyImageToBufferPtr;

        /// <summary>
        /// Calls <c>vkCmdCopyImageToBuffer</c>.
        /// </summary>
        public void CmdCopyImageToBuffer(CommandBuffer commandBuffer, Image srcImage, ImageLayout srcImageLayout, Buffer dstBuffer, uint regionCount, BufferImageCopy* pRegions)
        {
            // The reverse of CmdCopyBufferToImage, using the same BufferImageCopy region type.
            // srcImage must be in srcImageLayout when the command runs.
            vkCmdCopyImageToBufferPtr(commandBuffer.Handle, srcImage.Handle, srcImageLayout, dstBuffer.Handle, regionCount, pRegions);
        }

        /// <summary>
        /// Four uint slots, in the order vertexCount, instanceCount, firstVertex, firstInstance.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, uint, uint, uint, uint, void> vkCmdDrawPtr;

        /// <summary>
        /// Calls <c>vkCmdDraw</c>.
        /// </summary>
        public void CmdDraw(CommandBuffer commandBuffer, uint vertexCount, uint instanceCount, uint firstVertex, uint firstInstance)
        {
            // For example, vertexCount 3, instanceCount 1 and firstVertex 6 draws one triangle
            // from vertices 6, 7 and 8. An instanceCount of 0 records a draw that produces
            // nothing.
            vkCmdDrawPtr(commandBuffer.Handle, vertexCount, instanceCount, firstVertex, firstInstance);
        }

        /// <summary>
        /// vertexOffset is the only signed argument of the indexed draw, matching the native int
        /// parameter.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, uint, uint, uint, int, uint, void> vkCmdDrawIndexedPtr;

        /// <summary>
        /// Calls <c>vkCmdDrawIndexed</c>.
        /// </summary>
        public void CmdDrawIndexed(CommandBuffer commandBuffer, uint indexCount, uint instanceCount, uint firstIndex, int vertexOffset, uint firstInstance)
        {
            // vertexOffset is added to each fetched index before the vertex is read. For example,
            // firstIndex 10 starts at the eleventh index in the bound index buffer, and an index
            // value of 5 with vertexOffset -2 reads vertex 3. The index buffer comes from
            // CmdBindIndexBuffer.
            vkCmdDrawIndexedPtr(commandBuffer.Handle, indexCount, instanceCount, firstIndex, vertexOffset, firstInstance);
        }

        /// <summary>
        /// The shortest signature in the file: only the command buffer.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, void> vkCmdEndRenderPassPtr;

        /// <summary>
        /// Calls <c>vkCmdEndRenderPass</c>.
        /// </summary>
        public void CmdEndRenderPass(CommandBuffer commandBuffer)
        {
            // Closes the render pass that CmdBeginRenderPass opened on the same buffer, which must
            // happen before EndCommandBuffer.
            vkCmdEndRenderPassPtr(commandBuffer.Handle);
        }

        /// <summary>
        /// The array is of CommandBuffer wrapper structs, which native code reads as raw handles.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, uint, CommandBuffer*, void> vkCmdExecuteCommandsPtr;

        /// <summary>
        /// Calls <c>vkCmdExecuteCommands</c>.
        /// </summary>
        public void CmdExecuteCommands(CommandBuffer commandBuffer, uint commandBufferCount, CommandBuffer* pCommandBuffers)
        {
            // Records the execution of commandBufferCount secondary command buffers inside this
            // primary one. Those buffers must already have finished recording.
            vkCmdExecuteCommandsPtr(commandBuffer.Handle, commandBufferCount, pCommandBuffers);
        }

        /// <summary>
        /// The widest signature in the file: two stage masks and the dependency flags, then three
        /// barrier arrays, each after its own count.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, PipelineStageFlags, PipelineStageFlags, DependencyFlags, uint, MemoryBarrier*, uint, BufferMemoryBarrier*, uint, ImageMemoryBarrier*, void> vkCmdPipelineBarrierPtr;

        /// <summary>
        /// Calls <c>vkCmdPipelineBarrier</c>.
        /// </summary>
        public void CmdPipelineBarrier(CommandBuffer commandBuffer, PipelineStageFlags srcStageMask, PipelineStageFlags dstStageMask, DependencyFlags dependencyFlags, uint memoryBarrierCount, MemoryBarrier* pMemoryBarriers, uint bufferMemoryBarrierCount, BufferMemoryBarrier* pBufferMemoryBarriers, uint imageMemoryBarrierCount, ImageMemoryBarrier* pImageMemoryBarriers)
        {
            // Commands in srcStageMask must reach those stages before commands in dstStageMask
            // proceed. Image layout changes needed by copies and blits are expressed as
            // ImageMemoryBarrier entries here. A count may be 0, and its array is then not read.
            vkCmdPipelineBarrierPtr(commandBuffer.Handle, srcStageMask, dstStageMask, dependencyFlags, memoryBarrierCount, pMemoryBarriers, bufferMemoryBarrierCount, pBufferMemoryBarriers, imageMemoryBarrierCount, pImageMemoryBarriers);
        }

        /// <summary>
        /// The layout handle is ulong, and the data pointer is untyped void* with size giving its
        /// byte length.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, ulong, ShaderStageFlags, uint, uint, void*, void> vkCmdPushConstantsPtr;

        /// <summary>
        /// Calls <c>vkCmdPushConstants</c>.
        /// </summary>
        public void CmdPushConstants(CommandBuffer commandBuffer, PipelineLayout layout, ShaderStageFlags stageFlags, uint offset, uint size, void* pValues)
        {
            // offset and size are bytes within a push-constant range that layout declares for
            // stageFlags. For example, offset 16 and size 64 update bytes 16..79 from the 64 bytes
            // at pValues. Both values must be multiples of 4.
            vkCmdPushConstantsPtr(commandBuffer.Handle, layout.Handle, stageFlags, offset, size, pValues);
        }

        /// <summary>
        /// A single float after the command buffer.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, float, void> vkCmdSetLineWidthPtr;

        /// <summary>
        /// Calls <c>vkCmdSetLineWidth</c>.
        /// </summary>
        public void CmdSetLineWidth(CommandBuffer commandBuffer, float lineWidth)
        {
            // This only matters when the bound pipeline declares line width as dynamic state.
            // Widths other than 1.0 need the wide-lines device feature.
            vkCmdSetLineWidthPtr(commandBuffer.Handle, lineWidth);
        }

        /// <summary>
        /// Scissors are passed as a first index, a count, and a Rect2D array of that count.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, uint, uint, Rect2D*, void> vkCmdSetScissorPtr;

        /// <summary>
        /// Calls <c>vkCmdSetScissor</c>.
        /// </summary>
        public void CmdSetScissor(CommandBuffer commandBuffer, uint firstScissor, uint scissorCount, Rect2D* pScissors)
        {
            // For example, firstScissor 0 with scissorCount 1 reads one Rect2D from pScissors into
            // scissor slot 0. Scissors are only used when the bound pipeline declares them
            // dynamic.
            vkCmdSetScissorPtr(commandBuffer.Handle, firstScissor, scissorCount, pScissors);
        }

        /// <summary>
        /// Same first-index and count scheme as the scissor pointer, with Viewport elements.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, uint, uint, Viewport*, void> vkCmdSetViewportPtr;

        /// <summary>
        /// Calls <c>vkCmdSetViewport</c>.
        /// </summary>
        public void CmdSetViewport(CommandBuffer commandBuffer, uint firstViewport, uint viewportCount, Viewport* pViewports)
        {
            // firstViewport plus viewportCount must stay within the viewport count the bound
            // pipeline was created with.
            vkCmdSetViewportPtr(commandBuffer.Handle, firstViewport, viewportCount, pViewports);
        }

        /// <summary>
        /// Every Create field has one shape: device, create info, allocator, a pointer for the new
        /// handle, and a Result.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, BufferCreateInfo*, AllocationCallbacks*, Buffer*, Result> vkCreateBufferPtr;

        /// <summary>
        /// Calls <c>vkCreateBuffer</c>.
        /// </summary>
        public Result CreateBuffer(Device device, BufferCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, Buffer* pBuffer)
        {
            // pBuffer receives the new handle. The buffer has no backing memory until
            // BindBufferMemory is called on it, and DestroyBuffer releases it.
            return vkCreateBufferPtr(device.Handle, pCreateInfo, pAllocator, pBuffer);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, CommandPoolCreateInfo*, AllocationCallbacks*, CommandPool*, Result> vkCreateCommandPoolPtr;

        /// <summary>
        /// Calls <c>vkCreateCommandPool</c>.
        /// </summary>
        public Result CreateCommandPool(Device device, CommandPoolCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, CommandPool* pCommandPool)
        {
            // Command buffers allocated from this pool go back through FreeCommandBuffers, or all
            // together when DestroyCommandPool destroys the pool.
            return vkCreateCommandPoolPtr(device.Handle, pCreateInfo, pAllocator, pCommandPool);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, DescriptorPoolCreateInfo*, AllocationCallbacks*, DescriptorPool*, Result> vkCreateDescriptorPoolPtr;

        /// <summary>
        /// Calls <c>vkCreateDescriptorPool</c>.
        /// </summary>
        public Result CreateDescriptorPool(Device device, DescriptorPoolCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, DescriptorPool* pDescriptorPool)
        {
            // Sets allocated from the pool go back through FreeDescriptorSets, or all together
            // when DestroyDescriptorPool runs.
            return vkCreateDescriptorPoolPtr(device.Handle, pCreateInfo, pAllocator, pDescriptorPool);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, DescriptorSetLayoutCreateInfo*, AllocationCallbacks*, DescriptorSetLayout*, Result> vkCreateDescriptorSetLayoutPtr;

        /// <summary>
        /// Calls <c>vkCreateDescriptorSetLayout</c>.
        /// </summary>
        public Result CreateDescriptorSetLayout(Device device, DescriptorSetLayoutCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, DescriptorSetLayout* pSetLayout)
        {
            // The resulting layout is used both when allocating descriptor sets and when creating
            // pipeline layouts.
            return vkCreateDescriptorSetLayoutPtr(device.Handle, pCreateInfo, pAllocator, pSetLayout);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, FenceCreateInfo*, AllocationCallbacks*, Fence*, Result> vkCreateFencePtr;

        /// <summary>
        /// Calls <c>vkCreateFence</c>.
        /// </summary>
        public Result CreateFence(Device device, FenceCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, Fence* pFence)
        {
            // The fence created here can be passed to QueueSubmit, waited on with WaitForFences,
            // polled with GetFenceStatus and cleared with ResetFences.
            return vkCreateFencePtr(device.Handle, pCreateInfo, pAllocator, pFence);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, FramebufferCreateInfo*, AllocationCallbacks*, Framebuffer*, Result> vkCreateFramebufferPtr;

        /// <summary>
        /// Calls <c>vkCreateFramebuffer</c>.
        /// </summary>
        public Result CreateFramebuffer(Device device, FramebufferCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, Framebuffer* pFramebuffer)
        {
            // A framebuffer refers to ImageView attachments and a compatible render pass, so those
            // views must stay alive while it is in use.
            return vkCreateFramebufferPtr(device.Handle, pCreateInfo, pAllocator, pFramebuffer);
        }

        /// <summary>
        /// The pipeline cache handle goes in as ulong, between the device and the create-info
        /// count.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, ulong, uint, GraphicsPipelineCreateInfo*, AllocationCallbacks*, Pipeline*, Result> vkCreateGraphicsPipelinesPtr;

        /// <summary>
        /// Calls <c>vkCreateGraphicsPipelines</c>.
        /// </summary>
        public Result CreateGraphicsPipelines(Device device, PipelineCache pipelineCache, uint createInfoCount, GraphicsPipelineCreateInfo* pCreateInfos, AllocationCallbacks* pAllocator, Pipeline* pPipelines)
        {
            // Creates createInfoCount pipelines in one call. pPipelines must have room for that
            // many handles, and entry i matches pCreateInfos[i].
            return vkCreateGraphicsPipelinesPtr(device.Handle, pipelineCache.Handle, createInfoCount, pCreateInfos, pAllocator, pPipelines);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ImageCreateInfo*, AllocationCallbacks*, Image*, Result> vkCreateImagePtr;

        /// <summary>
        /// Calls <c>vkCreateImage</c>.
        /// </summary>
        public Result CreateImage(Device device, ImageCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, Image* pImage)
        {
            // Like a buffer, the new image has no memory until BindImageMemory.
            // GetImageMemoryRequirements gives the size and alignment to reserve.
            return vkCreateImagePtr(device.Handle, pCreateInfo, pAllocator, pImage);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ImageViewCreateInfo*, AllocationCallbacks*, ImageView*, Result> vkCreateImageViewPtr;

        /// <summary>
        /// Calls <c>vkCreateImageView</c>.
        /// </summary>
        public Result CreateImageView(Device device, ImageViewCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, ImageView* pView)
        {
            // The view refers to an existing image and must be destroyed with DestroyImageView
            // before that image.
            return vkCreateImageViewPtr(device.Handle, pCreateInfo, pAllocator, pView);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, PipelineCacheCreateInfo*, AllocationCallbacks*, PipelineCache*, Result> vkCreatePipelineCachePtr;

        /// <summary>
        /// Calls <c>vkCreatePipelineCache</c>.
        /// </summary>
        public Result CreatePipelineCache(Device device, PipelineCacheCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, PipelineCache* pPipelineCache)
        {
            // The cache handle made here can be passed to CreateGraphicsPipelines so that compiled
            // state is reused across calls.
            return vkCreatePipelineCachePtr(device.Handle, pCreateInfo, pAllocator, pPipelineCache);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, PipelineLayoutCreateInfo*, AllocationCallbacks*, PipelineLayout*, Result> vkCreatePipelineLayoutPtr;

        /// <summary>
        /// Calls <c>vkCreatePipelineLayout</c>.
        /// </summary>
        public Result CreatePipelineLayout(Device device, PipelineLayoutCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, PipelineLayout* pPipelineLayout)
        {
            // The pipeline layout combines descriptor set layouts and push-constant ranges. It is
            // the layout that CmdBindDescriptorSets and CmdPushConstants expect.
            return vkCreatePipelineLayoutPtr(device.Handle, pCreateInfo, pAllocator, pPipelineLayout);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, RenderPassCreateInfo*, AllocationCallbacks*, RenderPass*, Result> vkCreateRenderPassPtr;

        /// <summary>
        /// Calls <c>vkCreateRenderPass</c>.
        /// </summary>
        public Result CreateRenderPass(Device device, RenderPassCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, RenderPass* pRenderPass)
        {
            return vkCreateRenderPassPtr(device.Handle, pCreateInfo, pAllocator, pRenderPass);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, SamplerCreateInfo*, AllocationCallbacks*, Sampler*, Result> vkCreateSamplerPtr;

        /// <summary>
        /// Calls <c>vkCreateSampler</c>.
        /// </summary>
        public Result CreateSampler(Device device, SamplerCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, Sampler* pSampler)
        {
            return vkCreateSamplerPtr(device.Handle, pCreateInfo, pAllocator, pSampler);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, SemaphoreCreateInfo*, AllocationCallbacks*, Semaphore*, Result> vkCreateSemaphorePtr;

        /// <summary>
        /// Calls <c>vkCreateSemaphore</c>.
        /// </summary>
        public Result CreateSemaphore(Device device, SemaphoreCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, Semaphore* pSemaphore)
        {
            // Semaphores are listed in SubmitInfo to order work between queue submissions on the
            // device. Fences are the objects the host waits on.
            return vkCreateSemaphorePtr(device.Handle, pCreateInfo, pAllocator, pSemaphore);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ShaderModuleCreateInfo*, AllocationCallbacks*, ShaderModule*, Result> vkCreateShaderModulePtr;

        /// <summary>
        /// Calls <c>vkCreateShaderModule</c>.
        /// </summary>
        public Result CreateShaderModule(Device device, ShaderModuleCreateInfo* pCreateInfo, AllocationCallbacks* pAllocator, ShaderModule* pShaderModule)
        {
            // A shader module is only needed while pipelines are created from it, so it can be
            // destroyed once CreateGraphicsPipelines returns.
            return vkCreateShaderModulePtr(device.Handle, pCreateInfo, pAllocator, pShaderModule);
        }

        /// <summary>
        /// Every Destroy field takes the device, the object's ulong handle and an allocator
        /// pointer, and returns nothing.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroyBufferPtr;

        /// <summary>
        /// Calls <c>vkDestroyBuffer</c>.
        /// </summary>
        public void DestroyBuffer(Device device, Buffer buffer, AllocationCallbacks* pAllocator = null)
        {
            // pAllocator defaults to null, so objects created without an allocator can be
            // destroyed without passing one. Otherwise, pass the allocator used at creation.
            vkDestroyBufferPtr(device.Handle, buffer.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroyCommandPoolPtr;

        /// <summary>
        /// Calls <c>vkDestroyCommandPool</c>.
        /// </summary>
        public void DestroyCommandPool(Device device, CommandPool commandPool, AllocationCallbacks* pAllocator = null)
        {
            // Destroying a pool also frees every command buffer allocated from it, so those
            // handles must not be used afterwards.
            vkDestroyCommandPoolPtr(device.Handle, commandPool.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroyDescriptorPoolPtr;

        /// <summary>
        /// Calls <c>vkDestroyDescriptorPool</c>.
        /// </summary>
        public void DestroyDescriptorPool(Device device, DescriptorPool descriptorPool, AllocationCallbacks* pAllocator = null)
        {
            // Destroying the pool releases every descriptor set allocated from it, without
            // FreeDescriptorSets.
            vkDestroyDescriptorPoolPtr(device.Handle, descriptorPool.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroyDescriptorSetLayoutPtr;

        /// <summary>
        /// Calls <c>vkDestroyDescriptorSetLayout</c>.
        /// </summary>
        public void DestroyDescriptorSetLayout(Device device, DescriptorSetLayout descriptorSetLayout, AllocationCallbacks* pAllocator = null)
        {
            vkDestroyDescriptorSetLayoutPtr(device.Handle, descriptorSetLayout.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, AllocationCallbacks*, void> vkDestroyDevicePtr;

        /// <summary>
        /// Calls <c>vkDestroyDevice</c>.
        /// </summary>
        public void DestroyDevice(Device device, AllocationCallbacks* pAllocator = null)
        {
            // Objects created through the methods above all take this device as their first
            // argument, so they should be destroyed before it.
            vkDestroyDevicePtr(device.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroyFencePtr;

        /// <summary>
        /// Calls <c>vkDestroyFence</c>.
        /// </summary>
        public void DestroyFence(Device device, Fence fence, AllocationCallbacks* pAllocator = null)
        {
            vkDestroyFencePtr(device.Handle, fence.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroyFramebufferPtr;

        /// <summary>
        /// Calls <c>vkDestroyFramebuffer</c>.
        /// </summary>
        public void DestroyFramebuffer(Device device, Framebuffer framebuffer, AllocationCallbacks* pAllocator = null)
        {
            vkDestroyFramebufferPtr(device.Handle, framebuffer.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroyImagePtr;

        /// <summary>
        /// Calls <c>vkDestroyImage</c>.
        /// </summary>
        public void DestroyImage(Device device, Image image, AllocationCallbacks* pAllocator = null)
        {
            vkDestroyImagePtr(device.Handle, image.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroyImageViewPtr;

        /// <summary>
        /// Calls <c>vkDestroyImageView</c>.
        /// </summary>
        public void DestroyImageView(Device device, ImageView imageView, AllocationCallbacks* pAllocator = null)
        {
            vkDestroyImageViewPtr(device.Handle, imageView.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroyPipelinePtr;

        /// <summary>
        /// Calls <c>vkDestroyPipeline</c>.
        /// </summary>
        public void DestroyPipeline(Device device, Pipeline pipeline, AllocationCallbacks* pAllocator = null)
        {
            // A pipeline still referenced by a pending command buffer must not be destroyed until
            // that work has finished.
            vkDestroyPipelinePtr(device.Handle, pipeline.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroyPipelineCachePtr;

        /// <summary>
        /// Calls <c>vkDestroyPipelineCache</c>.
        /// </summary>
        public void DestroyPipelineCache(Device device, PipelineCache pipelineCache, AllocationCallbacks* pAllocator = null)
        {
            vkDestroyPipelineCachePtr(device.Handle, pipelineCache.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroyPipelineLayoutPtr;

        /// <summary>
        /// Calls <c>vkDestroyPipelineLayout</c>.
        /// </summary>
        public void DestroyPipelineLayout(Device device, PipelineLayout pipelineLayout, AllocationCallbacks* pAllocator = null)
        {
            vkDestroyPipelineLayoutPtr(device.Handle, pipelineLayout.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroyRenderPassPtr;

        /// <summary>
        /// Calls <c>vkDestroyRenderPass</c>.
        /// </summary>
        public void DestroyRenderPass(Device device, RenderPass renderPass, AllocationCallbacks* pAllocator = null)
        {
            vkDestroyRenderPassPtr(device.Handle, renderPass.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroySamplerPtr;

        /// <summary>
        /// Calls <c>vkDestroySampler</c>.
        /// </summary>
        public void DestroySampler(Device device, Sampler sampler, AllocationCallbacks* pAllocator = null)
        {
            vkDestroySamplerPtr(device.Handle, sampler.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroySemaphorePtr;

        /// <summary>
        /// Calls <c>vkDestroySemaphore</c>.
        /// </summary>
        public void DestroySemaphore(Device device, Semaphore semaphore, AllocationCallbacks* pAllocator = null)
        {
            vkDestroySemaphorePtr(device.Handle, semaphore.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkDestroyShaderModulePtr;

        /// <summary>
        /// Calls <c>vkDestroyShaderModule</c>.
        /// </summary>
        public void DestroyShaderModule(Device device, ShaderModule shaderModule, AllocationCallbacks* pAllocator = null)
        {
            vkDestroyShaderModulePtr(device.Handle, shaderModule.Handle, pAllocator);
        }

        /// <summary>
        /// A single dispatchable handle in and a Result out, the same shape as the
        /// vkEndCommandBuffer and vkQueueWaitIdle fields.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, Result> vkDeviceWaitIdlePtr;

        /// <summary>
        /// Calls <c>vkDeviceWaitIdle</c>.
        /// </summary>
        public Result DeviceWaitIdle(Device device)
        {
            // Blocks until every queue of the device is idle. This makes it a fitting step before
            // destroying objects the device might still be using.
            return vkDeviceWaitIdlePtr(device.Handle);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, Result> vkEndCommandBufferPtr;

        /// <summary>
        /// Calls <c>vkEndCommandBuffer</c>.
        /// </summary>
        public Result EndCommandBuffer(CommandBuffer commandBuffer)
        {
            // Ends recording. Errors from the recorded commands can surface in this Result, so
            // check it before the buffer is handed to QueueSubmit.
            return vkEndCommandBufferPtr(commandBuffer.Handle);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, uint, MappedMemoryRange*, Result> vkFlushMappedMemoryRangesPtr;

        /// <summary>
        /// Calls <c>vkFlushMappedMemoryRanges</c>.
        /// </summary>
        public Result FlushMappedMemoryRanges(Device device, uint memoryRangeCount, MappedMemoryRange* pMemoryRanges)
        {
            // Needed for memory that is mapped but not host-coherent: host writes through the
            // pointer from MapMemory are visible to the device only after the written ranges are
            // flushed.
            return vkFlushMappedMemoryRangesPtr(device.Handle, memoryRangeCount, pMemoryRanges);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, uint, CommandBuffer*, void> vkFreeCommandBuffersPtr;

        /// <summary>
        /// Calls <c>vkFreeCommandBuffers</c>.
        /// </summary>
        public void FreeCommandBuffers(Device device, CommandPool commandPool, uint commandBufferCount, CommandBuffer* pCommandBuffers)
        {
            // The native function returns void, so this method has no way to report failure.
            vkFreeCommandBuffersPtr(device.Handle, commandPool.Handle, commandBufferCount, pCommandBuffers);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, uint, DescriptorSet*, Result> vkFreeDescriptorSetsPtr;

        /// <summary>
        /// Calls <c>vkFreeDescriptorSets</c>.
        /// </summary>
        public Result FreeDescriptorSets(Device device, DescriptorPool descriptorPool, uint descriptorSetCount, DescriptorSet* pDescriptorSets)
        {
            // Unlike FreeCommandBuffers, this call returns a Result. Freeing individual sets
            // requires a pool created with the free-descriptor-set flag.
            return vkFreeDescriptorSetsPtr(device.Handle, descriptorPool.Handle, descriptorSetCount, pDescriptorSets);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void> vkFreeMemoryPtr;

        /// <summary>
        /// Calls <c>vkFreeMemory</c>.
        /// </summary>
        public void FreeMemory(Device device, DeviceMemory memory, AllocationCallbacks* pAllocator = null)
        {
            // Unmap the memory first, and stop using any buffer or image bound to it. The
            // allocator rule is the same as for the Destroy methods.
            vkFreeMemoryPtr(device.Handle, memory.Handle, pAllocator);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, MemoryRequirements*, void> vkGetBufferMemoryRequirementsPtr;

        /// <summary>
        /// Calls <c>vkGetBufferMemoryRequirements</c>.
        /// </summary>
        public void GetBufferMemoryRequirements(Device device, Buffer buffer, MemoryRequirements* pMemoryRequirements)
        {
            // Fills in size, alignment and allowed memory type bits. For example, size 1000 with
            // alignment 256 means a bind offset must be a multiple of 256, such as 0 or 512, and
            // 1000 bytes must fit after it.
            vkGetBufferMemoryRequirementsPtr(device.Handle, buffer.Handle, pMemoryRequirements);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, uint, uint, Queue*, void> vkGetDeviceQueuePtr;

        /// <summary>
        /// Calls <c>vkGetDeviceQueue</c>.
        /// </summary>
        public void GetDeviceQueue(Device device, uint queueFamilyIndex, uint queueIndex, Queue* pQueue)
        {
            // queueIndex must be below the queue count requested for queueFamilyIndex when the
            // device was created. The handle is written through pQueue.
            vkGetDeviceQueuePtr(device.Handle, queueFamilyIndex, queueIndex, pQueue);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, Result> vkGetFenceStatusPtr;

        /// <summary>
        /// Calls <c>vkGetFenceStatus</c>.
        /// </summary>
        public Result GetFenceStatus(Device device, Fence fence)
        {
            // Reports the fence's current state as a Result without blocking, unlike
            // WaitForFences.
            return vkGetFenceStatusPtr(device.Handle, fence.Handle);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, MemoryRequirements*, void> vkGetImageMemoryRequirementsPtr;

        /// <summary>
        /// Calls <c>vkGetImageMemoryRequirements</c>.
        /// </summary>
        public void GetImageMemoryRequirements(Device device, Image image, MemoryRequirements* pMemoryRequirements)
        {
            // Same output shape as the buffer query. The alignment it reports applies to the
            // memoryOffset passed to BindImageMemory.
            vkGetImageMemoryRequirementsPtr(device.Handle, image.Handle, pMemoryRequirements);
        }

        /// <summary>
        /// Gated on the API version in the same way as vkBindImageMemory2Ptr.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, ImageMemoryRequirementsInfo2*, MemoryRequirements2*, void> vkGetImageMemoryRequirements2Ptr;

        /// <summary>
        /// Calls <c>vkGetImageMemoryRequirements2</c>.
        /// </summary>
        public void GetImageMemoryRequirements2(Device device, ImageMemoryRequirementsInfo2* pInfo, MemoryRequirements2* pMemoryRequirements)
        {
            // Same guard as in BindImageMemory2, naming this method and "1.1" for the helper.
            if (vkGetImageMemoryRequirements2Ptr == null) ThrowApiVersionFunctionPointerNullException(nameof(GetImageMemoryRequirements2), "1.1");
            // The 2-variant reads an ImageMemoryRequirementsInfo2 and fills a MemoryRequirements2.
            // Its extension chain can carry data that the 1.0 query cannot.
            vkGetImageMemoryRequirements2Ptr(device.Handle, pInfo, pMemoryRequirements);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, ImageSubresource*, SubresourceLayout*, void> vkGetImageSubresourceLayoutPtr;

        /// <summary>
        /// Calls <c>vkGetImageSubresourceLayout</c>.
        /// </summary>
        public void GetImageSubresourceLayout(Device device, Image image, ImageSubresource* pSubresource, SubresourceLayout* pLayout)
        {
            // Only meaningful for images created with linear tiling. It writes the offset, size
            // and row pitch of the chosen subresource, which are needed to address its texels
            // through a mapped pointer.
            vkGetImageSubresourceLayoutPtr(device.Handle, image.Handle, pSubresource, pLayout);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, uint, MappedMemoryRange*, Result> vkInvalidateMappedMemoryRangesPtr;

        /// <summary>
        /// Calls <c>vkInvalidateMappedMemoryRanges</c>.
        /// </summary>
        public Result InvalidateMappedMemoryRanges(Device device, uint memoryRangeCount, MappedMemoryRange* pMemoryRanges)
        {
            // The counterpart of FlushMappedMemoryRanges: on non-coherent memory, device writes
            // become visible to host reads only after these ranges are invalidated.
            return vkInvalidateMappedMemoryRangesPtr(device.Handle, memoryRangeCount, pMemoryRanges);
        }

        /// <summary>
        /// ppData is a pointer to a pointer because the native function stores the mapped host
        /// address through it.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, ulong, ulong, ulong, MemoryMapFlags, void**, Result> vkMapMemoryPtr;

        /// <summary>
        /// Calls <c>vkMapMemory</c>.
        /// </summary>
        public Result MapMemory(Device device, DeviceMemory memory, ulong offset, ulong size, MemoryMapFlags flags, void** ppData)
        {
            // For example, offset 256 and size 512 map bytes 256..767 of memory, and *ppData then
            // points at byte 256. The memory stays mapped until UnmapMemory and must not be mapped
            // again before that.
            return vkMapMemoryPtr(device.Handle, memory.Handle, offset, size, flags, ppData);
        }

        /// <summary>
        /// The queue is an IntPtr slot and the fence a ulong slot, matching dispatchable and
        /// non-dispatchable handles.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, uint, SubmitInfo*, ulong, Result> vkQueueSubmitPtr;

        /// <summary>
        /// Calls <c>vkQueueSubmit</c>.
        /// </summary>
        public Result QueueSubmit(Queue queue, uint submitCount, SubmitInfo* pSubmits, Fence fence)
        {
            // Submits submitCount batches. fence.Handle is passed straight through, and that fence
            // is signaled when all the batches finish, which is how WaitForFences learns of
            // completion.
            return vkQueueSubmitPtr(queue.Handle, submitCount, pSubmits, fence.Handle);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, Result> vkQueueWaitIdlePtr;

        /// <summary>
        /// Calls <c>vkQueueWaitIdle</c>.
        /// </summary>
        public Result QueueWaitIdle(Queue queue)
        {
            // Blocks until the work on this one queue is done, a narrower wait than
            // DeviceWaitIdle.
            return vkQueueWaitIdlePtr(queue.Handle);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, uint, Fence*, Result> vkResetFencesPtr;

        /// <summary>
        /// Calls <c>vkResetFences</c>.
        /// </summary>
        public Result ResetFences(Device device, uint fenceCount, Fence* pFences)
        {
            // Returns the fences to the unsignaled state. A fence must be reset before it is
            // passed to QueueSubmit again.
            return vkResetFencesPtr(device.Handle, fenceCount, pFences);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, ulong, void> vkUnmapMemoryPtr;

        /// <summary>
        /// Calls <c>vkUnmapMemory</c>.
        /// </summary>
        public void UnmapMemory(Device device, DeviceMemory memory)
        {
            // The host pointer that MapMemory produced must not be used after this call.
            vkUnmapMemoryPtr(device.Handle, memory.Handle);
        }

        private delegate* unmanaged[Stdcall]<IntPtr, uint, WriteDescriptorSet*, uint, CopyDescriptorSet*, void> vkUpdateDescriptorSetsPtr;

        /// <summary>
        /// Calls <c>vkUpdateDescriptorSets</c>.
        /// </summary>
        public void UpdateDescriptorSets(Device device, uint descriptorWriteCount, WriteDescriptorSet* pDescriptorWrites, uint descriptorCopyCount, CopyDescriptorSet* pDescriptorCopies)
        {
            // The writes are applied first, then the copies. Both arrays are read during the call,
            // so they only need to live until it returns.
            vkUpdateDescriptorSetsPtr(device.Handle, descriptorWriteCount, pDescriptorWrites, descriptorCopyCount, pDescriptorCopies);
        }

        /// <summary>
        /// The waitAll slot is a plain uint rather than Bool32.
        /// </summary>
        private delegate* unmanaged[Stdcall]<IntPtr, uint, Fence*, uint, ulong, Result> vkWaitForFencesPtr;

        /// <summary>
        /// Calls <c>vkWaitForFences</c>.
        /// </summary>
        public Result WaitForFences(Device device, uint fenceCount, Fence* pFences, Bool32 waitAll, ulong timeout)
        {
            // waitAll.Value fills the uint slot. timeout is in nanoseconds: for example,
            // 1000000000 waits up to one second, and 0 only tests the fences. With waitAll false
            // the call returns as soon as one fence is signaled. The Result separates success from
            // timeout.
            return vkWaitForFencesPtr(device.Handle, fenceCount, pFences, waitAll.Value, timeout);
        }

        /// <summary>
        /// Loads the device-level core functions. Functions of a newer core version than apiVersion stay
        /// null, and calling them throws.
        /// </summary>
        protected void LoadDeviceLevelFunctionPointers(IntPtr device, LoadFunctionDelegate loadFunction, Version32 apiVersion)
        {
            // Each name is looked up through loadFunction with the same device handle, and the
            // result is cast to the field's exact signature. The cast does not check the native
            // signature, so every cast type must stay identical to its field declaration.
            vkAllocateCommandBuffersPtr = (delegate* unmanaged[Stdcall]<IntPtr, CommandBufferAllocateInfo*, CommandBuffer*, Result>)loadFunction(device, "vkAllocateCommandBuffers");
            vkAllocateDescriptorSetsPtr = (delegate* unmanaged[Stdcall]<IntPtr, DescriptorSetAllocateInfo*, DescriptorSet*, Result>)loadFunction(device, "vkAllocateDescriptorSets");
            vkBeginCommandBufferPtr = (delegate* unmanaged[Stdcall]<IntPtr, CommandBufferBeginInfo*, Result>)loadFunction(device, "vkBeginCommandBuffer");
            vkBindBufferMemoryPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, ulong, ulong, Result>)loadFunction(device, "vkBindBufferMemory");
            vkBindImageMemoryPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, ulong, ulong, Result>)loadFunction(device, "vkBindImageMemory");
            // The condition accepts any major version above 1, or any minor version of 1 or more.
            // For example, 1.0 skips the lookup and leaves the field null, 1.1 and 1.3 load it,
            // and 2.0 loads it through the Major test.
            if (apiVersion.Major > 1 || apiVersion.Minor >= 1) vkBindImageMemory2Ptr = (delegate* unmanaged[Stdcall]<IntPtr, uint, BindImageMemoryInfo*, Result>)loadFunction(device, "vkBindImageMemory2");
            vkCmdBeginRenderPassPtr = (delegate* unmanaged[Stdcall]<IntPtr, RenderPassBeginInfo*, SubpassContents, void>)loadFunction(device, "vkCmdBeginRenderPass");
            vkCmdBindDescriptorSetsPtr = (delegate* unmanaged[Stdcall]<IntPtr, PipelineBindPoint, ulong, uint, uint, DescriptorSet*, uint, uint*, void>)loadFunction(device, "vkCmdBindDescriptorSets");
            vkCmdBindIndexBufferPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, ulong, IndexType, void>)loadFunction(device, "vkCmdBindIndexBuffer");
            vkCmdBindPipelinePtr = (delegate* unmanaged[Stdcall]<IntPtr, PipelineBindPoint, ulong, void>)loadFunction(device, "vkCmdBindPipeline");
            vkCmdBindVertexBuffersPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, uint, Buffer*, ulong*, void>)loadFunction(device, "vkCmdBindVertexBuffers");
            vkCmdBlitImagePtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, ImageLayout, ulong, ImageLayout, uint, ImageBlit*, Filter, void>)loadFunction(device, "vkCmdBlitImage");
            vkCmdClearAttachmentsPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, ClearAttachment*, uint, ClearRect*, void>)loadFunction(device, "vkCmdClearAttachments");
            vkCmdCopyBufferPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, ulong, uint, BufferCopy*, void>)loadFunction(device, "vkCmdCopyBuffer");
            vkCmdCopyBufferToImagePtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, ulong, ImageLayout, uint, BufferImageCopy*, void>)loadFunction(device, "vkCmdCopyBufferToImage");
            vkCmdCopyImagePtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, ImageLayout, ulong, ImageLayout, uint, ImageCopy*, void>)loadFunction(device, "vkCmdCopyImage");
            vkCmdCopyImageToBufferPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, ImageLayout, ulong, uint, BufferImageCopy*, void>)loadFunction(device, "vkCmdCopyImageToBuffer");
            vkCmdDrawPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, uint, uint, uint, void>)loadFunction(device, "vkCmdDraw");
            vkCmdDrawIndexedPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, uint, uint, int, uint, void>)loadFunction(device, "vkCmdDrawIndexed");
            vkCmdEndRenderPassPtr = (delegate* unmanaged[Stdcall]<IntPtr, void>)loadFunction(device, "vkCmdEndRenderPass");
            vkCmdExecuteCommandsPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, CommandBuffer*, void>)loadFunction(device, "vkCmdExecuteCommands");
            // The longest cast in the loader. Its ten slots must match vkCmdPipelineBarrierPtr's
            // declaration one for one, in order.
            vkCmdPipelineBarrierPtr = (delegate* unmanaged[Stdcall]<IntPtr, PipelineStageFlags, PipelineStageFlags, DependencyFlags, uint, MemoryBarrier*, uint, BufferMemoryBarrier*, uint, ImageMemoryBarrier*, void>)loadFunction(device, "vkCmdPipelineBarrier");
            vkCmdPushConstantsPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, ShaderStageFlags, uint, uint, void*, void>)loadFunction(device, "vkCmdPushConstants");
            vkCmdSetLineWidthPtr = (delegate* unmanaged[Stdcall]<IntPtr, float, void>)loadFunction(device, "vkCmdSetLineWidth");
            vkCmdSetScissorPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, uint, Rect2D*, void>)loadFunction(device, "vkCmdSetScissor");
            vkCmdSetViewportPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, uint, Viewport*, void>)loadFunction(device, "vkCmdSetViewport");
            vkCreateBufferPtr = (delegate* unmanaged[Stdcall]<IntPtr, BufferCreateInfo*, AllocationCallbacks*, Buffer*, Result>)loadFunction(device, "vkCreateBuffer");
            vkCreateCommandPoolPtr = (delegate* unmanaged[Stdcall]<IntPtr, CommandPoolCreateInfo*, AllocationCallbacks*, CommandPool*, Result>)loadFunction(device, "vkCreateCommandPool");
            vkCreateDescriptorPoolPtr = (delegate* unmanaged[Stdcall]<IntPtr, DescriptorPoolCreateInfo*, AllocationCallbacks*, DescriptorPool*, Result>)loadFunction(device, "vkCreateDescriptorPool");
            vkCreateDescriptorSetLayoutPtr = (delegate* unmanaged[Stdcall]<IntPtr, DescriptorSetLayoutCreateInfo*, AllocationCallbacks*, DescriptorSetLayout*, Result>)loadFunction(device, "vkCreateDescriptorSetLayout");
            vkCreateFencePtr = (delegate* unmanaged[Stdcall]<IntPtr, FenceCreateInfo*, AllocationCallbacks*, Fence*, Result>)loadFunction(device, "vkCreateFence");
            vkCreateFramebufferPtr = (delegate* unmanaged[Stdcall]<IntPtr, FramebufferCreateInfo*, AllocationCallbacks*, Framebuffer*, Result>)loadFunction(device, "vkCreateFramebuffer");
            vkCreateGraphicsPipelinesPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, uint, GraphicsPipelineCreateInfo*, AllocationCallbacks*, Pipeline*, Result>)loadFunction(device, "vkCreateGraphicsPipelines");
            vkCreateImagePtr = (delegate* unmanaged[Stdcall]<IntPtr, ImageCreateInfo*, AllocationCallbacks*, Image*, Result>)loadFunction(device, "vkCreateImage");
            vkCreateImageViewPtr = (delegate* unmanaged[Stdcall]<IntPtr, ImageViewCreateInfo*, AllocationCallbacks*, ImageView*, Result>)loadFunction(device, "vkCreateImageView");
            vkCreatePipelineCachePtr = (delegate* unmanaged[Stdcall]<IntPtr, PipelineCacheCreateInfo*, AllocationCallbacks*, PipelineCache*, Result>)loadFunction(device, "vkCreatePipelineCache");
            vkCreatePipelineLayoutPtr = (delegate* unmanaged[Stdcall]<IntPtr, PipelineLayoutCreateInfo*, AllocationCallbacks*, PipelineLayout*, Result>)loadFunction(device, "vkCreatePipelineLayout");
            vkCreateRenderPassPtr = (delegate* unmanaged[Stdcall]<IntPtr, RenderPassCreateInfo*, AllocationCallbacks*, RenderPass*, Result>)loadFunction(device, "vkCreateRenderPass");
            vkCreateSamplerPtr = (delegate* unmanaged[Stdcall]<IntPtr, SamplerCreateInfo*, AllocationCallbacks*, Sampler*, Result>)loadFunction(device, "vkCreateSampler");
            vkCreateSemaphorePtr = (delegate* unmanaged[Stdcall]<IntPtr, SemaphoreCreateInfo*, AllocationCallbacks*, Semaphore*, Result>)loadFunction(device, "vkCreateSemaphore");
            vkCreateShaderModulePtr = (delegate* unmanaged[Stdcall]<IntPtr, ShaderModuleCreateInfo*, AllocationCallbacks*, ShaderModule*, Result>)loadFunction(device, "vkCreateShaderModule");
            vkDestroyBufferPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkDestroyBuffer");
            vkDestroyCommandPoolPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkDestroyCommandPool");
            vkDestroyDescriptorPoolPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkDestroyDescriptorPool");
            vkDestroyDescriptorSetLayoutPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkDestroyDescriptorSetLayout");
            vkDestroyDevicePtr = (delegate* unmanaged[Stdcall]<IntPtr, AllocationCallbacks*, void>)loadFunction(device, "vkDestroyDevice");
            vkDestroyFencePtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkDestroyFence");
            vkDestroyFramebufferPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkDestroyFramebuffer");
            vkDestroyImagePtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkDestroyImage");
            vkDestroyImageViewPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkDestroyImageView");
            vkDestroyPipelinePtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkDestroyPipeline");
            vkDestroyPipelineCachePtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkDestroyPipelineCache");
            vkDestroyPipelineLayoutPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkDestroyPipelineLayout");
            vkDestroyRenderPassPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkDestroyRenderPass");
            vkDestroySamplerPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkDestroySampler");
            vkDestroySemaphorePtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkDestroySemaphore");
            vkDestroyShaderModulePtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkDestroyShaderModule");
            vkDeviceWaitIdlePtr = (delegate* unmanaged[Stdcall]<IntPtr, Result>)loadFunction(device, "vkDeviceWaitIdle");
            vkEndCommandBufferPtr = (delegate* unmanaged[Stdcall]<IntPtr, Result>)loadFunction(device, "vkEndCommandBuffer");
            vkFlushMappedMemoryRangesPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, MappedMemoryRange*, Result>)loadFunction(device, "vkFlushMappedMemoryRanges");
            vkFreeCommandBuffersPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, uint, CommandBuffer*, void>)loadFunction(device, "vkFreeCommandBuffers");
            vkFreeDescriptorSetsPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, uint, DescriptorSet*, Result>)loadFunction(device, "vkFreeDescriptorSets");
            // The assignments do not depend on one another, so loading vkAllocateMemory at this
            // point rather than earlier makes no difference.
            vkAllocateMemoryPtr = (delegate* unmanaged[Stdcall]<IntPtr, MemoryAllocateInfo*, AllocationCallbacks*, DeviceMemory*, Result>)loadFunction(device, "vkAllocateMemory");
            vkFreeMemoryPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, AllocationCallbacks*, void>)loadFunction(device, "vkFreeMemory");
            vkGetBufferMemoryRequirementsPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, MemoryRequirements*, void>)loadFunction(device, "vkGetBufferMemoryRequirements");
            vkGetDeviceQueuePtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, uint, Queue*, void>)loadFunction(device, "vkGetDeviceQueue");
            vkGetFenceStatusPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, Result>)loadFunction(device, "vkGetFenceStatus");
            vkGetImageMemoryRequirementsPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, MemoryRequirements*, void>)loadFunction(device, "vkGetImageMemoryRequirements");
            // Same version gate as vkBindImageMemory2. GetImageMemoryRequirements2 checks this
            // field for null before calling it.
            if (apiVersion.Major > 1 || apiVersion.Minor >= 1) vkGetImageMemoryRequirements2Ptr = (delegate* unmanaged[Stdcall]<IntPtr, ImageMemoryRequirementsInfo2*, MemoryRequirements2*, void>)loadFunction(device, "vkGetImageMemoryRequirements2");
            vkGetImageSubresourceLayoutPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, ImageSubresource*, SubresourceLayout*, void>)loadFunction(device, "vkGetImageSubresourceLayout");
            vkInvalidateMappedMemoryRangesPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, MappedMemoryRange*, Result>)loadFunction(device, "vkInvalidateMappedMemoryRanges");
            vkMapMemoryPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, ulong, ulong, MemoryMapFlags, void**, Result>)loadFunction(device, "vkMapMemory");
            vkQueueSubmitPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, SubmitInfo*, ulong, Result>)loadFunction(device, "vkQueueSubmit");
            vkQueueWaitIdlePtr = (delegate* unmanaged[Stdcall]<IntPtr, Result>)loadFunction(device, "vkQueueWaitIdle");
            vkResetFencesPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, Fence*, Result>)loadFunction(device, "vkResetFences");
            vkUnmapMemoryPtr = (delegate* unmanaged[Stdcall]<IntPtr, ulong, void>)loadFunction(device, "vkUnmapMemory");
            vkUpdateDescriptorSetsPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, WriteDescriptorSet*, uint, CopyDescriptorSet*, void>)loadFunction(device, "vkUpdateDescriptorSets");
            // Every field without a gate is overwritten on each call, so calling the loader again
            // rebinds those methods to whatever loadFunction returns for the new device handle.
            vkWaitForFencesPtr = (delegate* unmanaged[Stdcall]<IntPtr, uint, Fence*, uint, ulong, Result>)loadFunction(device, "vkWaitForFences");
        }
    }
}
