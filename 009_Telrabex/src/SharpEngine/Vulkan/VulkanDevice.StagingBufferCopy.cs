using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using Semaphore = Telrabex.Vulkan.Semaphore;
#if __ANDROID__
using Telrabex.Vulkan.Platform.Android;
#endif

#pragma warning disable 1591 // Ignore missing XML comments

namespace Telrabex.SharpEngine.Vulkan
{
    public partial class VulkanDevice : ComponentBase, IDisposable
    {
        #region Buffer helper methods

        /// <summary>
        /// CreateStagingBuffer
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dataItemsCount">dataItemsCount</param>
        /// <param name="isTransferSource">isTransferSource</param>
        /// <param name="queueFamilies"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public GpuBuffer CreateStagingBuffer<T>(int dataItemsCount, bool isTransferSource, QueueFlags queueFamilies = QueueFlags.Graphics, string name = "StagingBuffer")
            where T : unmanaged
        {
            var bufferSize = dataItemsCount * Unsafe.SizeOf<T>();

            var stagingBuffer = new GpuBuffer(this,
                                              bufferSize,
                                              usage: isTransferSource ? BufferUsageFlags.TransferSrc : BufferUsageFlags.TransferDst,
                                              queueFamilies: queueFamilies,
                                              memoryProperties: MemoryPropertyFlags.HostVisible | MemoryPropertyFlags.HostCoherent,
                                              itemType: typeof(T),
                                              itemsCount: dataItemsCount,
                                              isPersistentlyMapped: false,
                                              isDedicatedAllocation: false,
                                              name: name);

            return stagingBuffer;
        }

        /// <summary>
        /// CopyBuffer
        /// </summary>
        /// <param name="sourceBuffer">sourceBuffer</param>
        /// <param name="destinationBuffer">destinationBuffer</param>
        /// <param name="size">size</param>
        /// <param name="sourceOffset">sourceOffset</param>
        /// <param name="destinationOffset">destinationOffset</param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public unsafe void CopyBuffer(GpuBuffer sourceBuffer,
                               GpuBuffer destinationBuffer,
                               int size = 0,
                               int sourceOffset = 0,
                               int destinationOffset = 0)
        {
            if (sourceBuffer.Buffer.IsNull())
                throw new ArgumentNullException(nameof(sourceBuffer), "sourceBuffer is not set");

            if (destinationBuffer.Buffer.IsNull())
                throw new ArgumentNullException(nameof(destinationBuffer), "destinationBuffer is not set");

            if (sourceOffset >= (long)sourceBuffer.BufferSize)
                throw new ArgumentOutOfRangeException("sourceOffset is bigger than source buffer size");

            if (destinationOffset >= (long)destinationBuffer.BufferSize)
                throw new ArgumentOutOfRangeException("destinationOffset is bigger than destination buffer size");


            if (size == 0)
            {
                size = (int)Math.Min(sourceBuffer.BufferSize - (ulong)sourceOffset, destinationBuffer.BufferSize - (ulong)destinationOffset);
            }
            else
            {
                if (sourceOffset + size > (long)sourceBuffer.BufferSize)
                    throw new ArgumentOutOfRangeException(nameof(size), "sourceOffset + size is bigger than source buffer size");

                if (destinationOffset + size > (long)destinationBuffer.BufferSize)
                    throw new ArgumentOutOfRangeException(nameof(size), "destinationOffset + size is bigger than destination buffer size");
            }


            // check whether we can use transfer queue - this is the case when both buffers support transfer
            Queue queue;
            CommandBuffer commandBuffer;

            if (TransferQueue.IsNotNull() &&
                sourceBuffer.QueueFamilies.HasFlag(QueueFlags.Transfer) &&
                destinationBuffer.QueueFamilies.HasFlag(QueueFlags.Transfer))
            {
                queue = TransferQueue;

                if (transferCommandBuffer.IsNull())
                    transferCommandBuffer = CreateCommandBuffer(TransferCommandPool, "TransferCommandPool#Buffer", CommandBufferLevel.Primary);

                commandBuffer = transferCommandBuffer;
            }
            else
            {
                if (!sourceBuffer.QueueFamilies.HasFlag(QueueFlags.Graphics))
                    Log.Error?.Write(logCategory, Id, "Source buffer does not support copy operation");

                if (!destinationBuffer.QueueFamilies.HasFlag(QueueFlags.Graphics))
                    Log.Error?.Write(logCategory, Id, "Destination buffer does not support copy operation");

                queue = GraphicsQueue;

                if (graphicsCommandBuffer2.IsNull())
                    graphicsCommandBuffer2 = CreateCommandBuffer(GraphicsCommandPool, "GraphicsCommandPool#Buffer", CommandBufferLevel.Primary);

                commandBuffer = graphicsCommandBuffer2;
            }


            var commandBufferBeginInfo = new CommandBufferBeginInfo
            {
                SType = StructureType.CommandBufferBeginInfo,
                Flags = CommandBufferUsageFlags.OneTimeSubmit
            };

            Log.LogAndCheckResult(Vk.BeginCommandBuffer(commandBuffer, &commandBufferBeginInfo), logCategory, "Vk.BeginCommandBuffer (CopyBuffer)");

            var bufferCopy = new BufferCopy
            {
                DstOffset = (ulong)destinationOffset,
                SrcOffset = (ulong)sourceOffset,
                Size = (ulong)size
            };

            Vk.CmdCopyBuffer(commandBuffer, sourceBuffer.Buffer, destinationBuffer.Buffer, regionCount: 1, &bufferCopy);

            Log.LogAndCheckResult(Vk.EndCommandBuffer(commandBuffer), logCategory, "Vk.EndCommandBuffer (CopyBuffer)");


            var submitInfo = new SubmitInfo
            {
                SType = StructureType.SubmitInfo,
                CommandBufferCount = 1,
                PCommandBuffers = &commandBuffer
            };

            var result = Log.LogResult(Vk.QueueSubmit(queue, submitCount: 1, &submitInfo, Fence.Null), logCategory, "Vk.QueueSubmit (CopyBuffer)");
            if (result == Result.ErrorDeviceLost)
            {
                ReportDeviceFault("Vk.QueueSubmit");
            }
            result.CheckResult();

            result = Log.LogResult(Vk.QueueWaitIdle(queue), logCategory, "Vk.QueueWaitIdle (CopyBuffer)");
            if (result == Result.ErrorDeviceLost)
            {
                ReportDeviceFault("Vk.QueueWaitIdle");
            }
            result.CheckResult();

            // Statistics
            Interlocked.Increment(ref HostVisibleBufferCount);
            Interlocked.Add(ref HostVisibleBufferBytes, size);
        }

        internal void WriteArrayToGpuBuffer<T>(T[] data, // T is unmanaged
                                              GpuBuffer destinationBuffer, GpuBuffer stagingBuffer)
            where T : unmanaged
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            if (data.Length == 0)
                throw new ArgumentException("Data array is empty", nameof(data));

            int dataTypeSize = Unsafe.SizeOf<T>();

            var requiredBufferSize = data.Length * dataTypeSize;

            if ((ulong)requiredBufferSize > stagingBuffer.BufferSize)
            {
                // Upload buffer is too small, create a bigger one
                stagingBuffer = new GpuBuffer(this,
                                              requiredBufferSize,
                                              BufferUsageFlags.TransferSrc,
                                              QueueFlags.Graphics,
                                              memoryProperties: MemoryPropertyFlags.HostVisible | MemoryPropertyFlags.HostCoherent,
                                              itemType: typeof(T),
                                              itemsCount: data.Length,
                                              isPersistentlyMapped: false,
                                              isDedicatedAllocation: false,
                                              name: "VulkanDevice#TmpStagingBuffer");

                stagingBuffer.WriteToBuffer<T>(data);

                CopyBuffer(stagingBuffer, destinationBuffer, size: requiredBufferSize);

                stagingBuffer.Dispose(); // Dispose the buffer because it is created here job is done
            }
            else
            {
                stagingBuffer.WriteToBuffer<T>(data);

                this.CopyBuffer(stagingBuffer, destinationBuffer, size: requiredBufferSize);
            }
        }

        internal void ReadArrayFromGpuBuffer<T>(T[] data, // T is unmanaged
                                        GpuBuffer sourceBuffer, GpuBuffer stagingBuffer)
            where T : unmanaged
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            if (data.Length == 0)
                throw new ArgumentException("Data array is empty", nameof(data));

            int dataTypeSize = Unsafe.SizeOf<T>();

            var requiredBufferSize = data.Length * dataTypeSize;
            var isTmpBuffer = false;

            if ((ulong)requiredBufferSize > stagingBuffer.BufferSize)
            {
                // Download buffer is too small, create a bigger one
                stagingBuffer = new GpuBuffer(this,
                                              requiredBufferSize,
                                              BufferUsageFlags.TransferDst,
                                              QueueFlags.Graphics,
                                              memoryProperties: MemoryPropertyFlags.HostVisible | MemoryPropertyFlags.HostCached, // HostCached for reading
                                              itemType: typeof(T),
                                              itemsCount: data.Length,
                                              isPersistentlyMapped: false,
                                              isDedicatedAllocation: false,
                                              name: "VulkanDevice#TmpStagingBuffer");

                isTmpBuffer = true;
            }

            CopyBuffer(sourceBuffer, stagingBuffer, size: requiredBufferSize);

            stagingBuffer.ReadFromBuffer<T>(data);

            if (isTmpBuffer)
                stagingBuffer.Dispose(); // Dispose the buffer because it is created here job is done
        }
        #endregion

        #region FlushStagingBuffer, WaitForStagingCommandBuffers
        /// <summary>
        /// FlushStagingCommandBuffers
        /// </summary>
        /// <param name="waitUntilFinished">waitUntilFinished</param>
        public void FlushStagingCommandBuffers(bool waitUntilFinished)
        {
            StagingGpuBuffer?.WriteToGpu(waitUntilFinished, beginEndCommandBuffer: true);
        }

        /// <summary>
        /// WaitForStagingCommandBuffers
        /// </summary>
        public void WaitForStagingCommandBuffers()
        {
            StagingGpuBuffer?.WaitUntilAllDataWritten();
        }
        #endregion

        #region CopyGpuImage
        /// <summary>
        /// CopyGpuImage
        /// </summary>
        /// <param name="sourceGpuImage">sourceGpuImage</param>
        /// <param name="targetGpuImage">targetGpuImage</param>
        /// <param name="restoreSourceImageLayout">restoreSourceImageLayout</param>
        /// <param name="targetImageFinalLayout">targetImageFinalLayout</param>
        /// <param name="layersCount">layersCount</param>
        /// <param name="waitSemaphore">waitSemaphore</param>
        /// <param name="signalSemaphore">signalSemaphore</param>
        public void CopyGpuImage(GpuImage sourceGpuImage, GpuImage targetGpuImage,
                                 bool restoreSourceImageLayout = true,
                                 ImageLayout targetImageFinalLayout = ImageLayout.ShaderReadOnlyOptimal,
                                 int layersCount = 1,
                                 Semaphore? waitSemaphore = null, Semaphore? signalSemaphore = null)
        {
            var width = Math.Min(sourceGpuImage.Width, targetGpuImage.Width);
            var height = Math.Min(sourceGpuImage.Height, targetGpuImage.Height);

            CopyImage(sourceImage: sourceGpuImage.Image, sourceGpuImage.imageLayout, sourceGpuImage.accessFlags, sourceGpuImage.stageFlags,
                      targetGpuImage.Image, width, height, targetGpuImage.accessFlags, targetGpuImage.imageLayout, targetGpuImage.stageFlags,
                      restoreSourceImageLayout, targetImageFinalLayout, layersCount, waitSemaphore, signalSemaphore);

            (AccessFlags accessFlags, PipelineStageFlags stageFlags) = GetAccessAndStageForLayout(targetImageFinalLayout);

            targetGpuImage.imageLayout = targetImageFinalLayout;
            targetGpuImage.accessFlags = accessFlags;
            targetGpuImage.stageFlags = stageFlags;

            if (!restoreSourceImageLayout)
            {
                sourceGpuImage.imageLayout = ImageLayout.TransferSrcOptimal;
                sourceGpuImage.accessFlags = AccessFlags.TransferRead;
                sourceGpuImage.stageFlags = PipelineStageFlags.Transfer;
            }
        }

        /// <summary>
        /// CopyToGpuImage
        /// </summary>
        /// <param name="sourceImage">sourceImage</param>
        /// <param name="sourceImageLayout">sourceImageLayout</param>
        /// <param name="sourceImageAccessMask">sourceImageAccessMask</param>
        /// <param name="sourceImageStageMask">sourceImageStageMask</param>
        /// <param name="targetGpuImage">targetGpuImage</param>
        /// <param name="restoreSourceImageLayout">restoreSourceImageLayout</param>
        /// <param name="targetImageFinalLayout">targetImageFinalLayout</param>
        /// <param name="layersCount">layersCount</param>
        /// <param name="waitSemaphore">waitSemaphore</param>
        /// <param name="signalSemaphore">signalSemaphore</param>
        public void CopyToGpuImage(Image sourceImage, ImageLayout sourceImageLayout, AccessFlags sourceImageAccessMask, PipelineStageFlags sourceImageStageMask,
                                   GpuImage targetGpuImage,
                                   bool restoreSourceImageLayout = true,
                                   ImageLayout targetImageFinalLayout = ImageLayout.ShaderReadOnlyOptimal,
                                   int layersCount = 1,
                                   Semaphore? waitSemaphore = null, Semaphore? signalSemaphore = null)
        {
            CopyImage(sourceImage: sourceImage, sourceImageLayout, sourceImageAccessMask, sourceImageStageMask,
                      targetGpuImage.Image, targetGpuImage.Width, targetGpuImage.Height,
                      targetGpuImage.accessFlags, targetGpuImage.imageLayout, targetGpuImage.stageFlags,
                      restoreSourceImageLayout, targetImageFinalLayout, layersCount,
                      waitSemaphore, signalSemaphore);

            (AccessFlags accessFlags, PipelineStageFlags stageFlags) = GetAccessAndStageForLayout(targetImageFinalLayout);

            targetGpuImage.imageLayout = targetImageFinalLayout;
            targetGpuImage.accessFlags = accessFlags;
            targetGpuImage.stageFlags = stageFlags;
        }

        ImageCopy CreateImageCopyRegion(int width, int height, int layersCount = 1)
        {
            return new ImageCopy
            {
                Extent = new Extent3D((uint)width, (uint)height, 1),
                SrcSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.Color,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = (uint)layersCount
                },
                SrcOffset = new Offset3D(0, 0, 0),
                DstSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.Color,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = (uint)layersCount
                },
                DstOffset = new Offset3D(0, 0, 0)
            };
        }

        /// <summary>
        /// CopyImage
        /// </summary>
        /// <param name="sourceImage">sourceImage</param>
        /// <param name="sourceImageLayout">sourceImageLayout</param>
        /// <param name="sourceImageAccessMask">sourceImageAccessMask</param>
        /// <param name="sourceImageStageMask">sourceImageStageMask</param>
        /// <param name="targetImage">targetImage</param>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="targetImageAccessMask">targetImageAccessMask</param>
        /// <param name="targetImageLayout">targetImageLayout</param>
        /// <param name="targetImageStageMask">targetImageStageMask</param>
        /// <param name="restoreSourceImageLayout">restoreSourceImageLayout</param>
        /// <param name="targetImageFinalLayout">targetImageFinalLayout</param>
        /// <param name="layersCount">layersCount</param>
        /// <param name="waitSemaphore">waitSemaphore</param>
        /// <param name="signalSemaphore">signalSemaphore</param>
        public void CopyImage(Image sourceImage, ImageLayout sourceImageLayout, AccessFlags sourceImageAccessMask, PipelineStageFlags sourceImageStageMask,
                              Image targetImage, int width, int height,
                              AccessFlags targetImageAccessMask = AccessFlags.None, ImageLayout targetImageLayout = ImageLayout.Undefined, PipelineStageFlags targetImageStageMask = PipelineStageFlags.Transfer,
                              bool restoreSourceImageLayout = true,
                              ImageLayout targetImageFinalLayout = ImageLayout.General, int layersCount = 1,
                              Semaphore? waitSemaphore = null, Semaphore? signalSemaphore = null)
        {
            var imageCopy = CreateImageCopyRegion(width, height, layersCount);

            (AccessFlags targetAccessMask, PipelineStageFlags targetStageFlags) = GetAccessAndStageForLayout(targetImageFinalLayout);

            CopyImage(sourceImage, sourceImageLayout, sourceImageAccessMask, sourceImageStageMask,
                      targetImage, imageCopy,
                      targetImageLayout, targetImageAccessMask, targetImageStageMask,
                      restoreSourceImageLayout, targetImageFinalLayout, targetAccessMask, targetStageFlags,
                      waitSemaphore, signalSemaphore);
        }

        /// <summary>
        /// CopyImage
        /// </summary>
        /// <param name="sourceImage">sourceImage</param>
        /// <param name="sourceImageLayout">sourceImageLayout</param>
        /// <param name="sourceImageAccessMask">sourceImageAccessMask</param>
        /// <param name="sourceImageStageMask">sourceImageStageMask</param>
        /// <param name="targetImage">targetImage</param>
        /// <param name="sourceAndDestinationRegions">sourceAndDestinationRegions</param>
        /// <param name="targetImageLayout">targetImageLayout</param>
        /// <param name="targetImageAccessMask">targetImageAccessMask</param>
        /// <param name="targetImageStageMask">targetImageStageMask</param>
        /// <param name="restoreSourceImageLayout">restoreSourceImageLayout</param>
        /// <param name="targetImageFinalLayout">targetImageFinalLayout</param>
        /// <param name="targetImageFinalAccessMask">targetImageFinalAccessMask</param>
        /// <param name="targetImageFinalStageMask">targetImageFinalStageMask</param>
        /// <param name="waitSemaphore">waitSemaphore</param>
        /// <param name="signalSemaphore">signalSemaphore</param>
        public void CopyImage(Image sourceImage, ImageLayout sourceImageLayout, AccessFlags sourceImageAccessMask, PipelineStageFlags sourceImageStageMask,
                              Image targetImage, ImageCopy sourceAndDestinationRegions,
                              ImageLayout targetImageLayout = ImageLayout.Undefined, AccessFlags targetImageAccessMask = AccessFlags.None, PipelineStageFlags targetImageStageMask = PipelineStageFlags.Transfer,
                              bool restoreSourceImageLayout = true,
                              ImageLayout targetImageFinalLayout = ImageLayout.General,
                              AccessFlags targetImageFinalAccessMask = AccessFlags.MemoryRead, PipelineStageFlags targetImageFinalStageMask = PipelineStageFlags.Transfer,
                              Semaphore? waitSemaphore = null, Semaphore? signalSemaphore = null)
        {
            if (sourceImage.IsNull() ||
                targetImage.IsNull())
                return;

            var commandBuffer = this.BeginGraphicsCommands();

            AddCopyImageCommands(commandBuffer, sourceImage, sourceImageLayout, sourceImageAccessMask, sourceImageStageMask,
                                 targetImage, sourceAndDestinationRegions,
                                 targetImageLayout, targetImageAccessMask, targetImageStageMask,
                                 restoreSourceImageLayout, targetImageFinalLayout, targetImageFinalAccessMask, targetImageFinalStageMask);

            if (waitSemaphore.HasValue || signalSemaphore.HasValue)
            {
                this.EndGraphicsCommands(waitSemaphore ?? Semaphore.Null, signalSemaphore ?? Semaphore.Null);
            }
            else
            {
                this.EndGraphicsCommands(true, true);
            }
        }

        // non-blocking methods

        /// <summary>
        /// AddCopyImageCommands
        /// </summary>
        /// <param name="commandBuffer">commandBuffer</param>
        /// <param name="sourceGpuImage">sourceGpuImage</param>
        /// <param name="targetGpuImage">targetGpuImage</param>
        /// <param name="restoreSourceImageLayout">restoreSourceImageLayout</param>
        /// <param name="targetImageFinalLayout">targetImageFinalLayout</param>
        /// <param name="layersCount">layersCount</param>
        public void AddCopyImageCommands(CommandBuffer commandBuffer, GpuImage sourceGpuImage, GpuImage targetGpuImage,
                                         bool restoreSourceImageLayout = true,
                                         ImageLayout targetImageFinalLayout = ImageLayout.ShaderReadOnlyOptimal,
                                         int layersCount = 1)
        {
            var width = Math.Min(sourceGpuImage.Width, targetGpuImage.Width);
            var height = Math.Min(sourceGpuImage.Height, targetGpuImage.Height);

            AddCopyImageCommands(commandBuffer, sourceGpuImage.Image, sourceGpuImage.imageLayout, sourceGpuImage.accessFlags, sourceGpuImage.stageFlags,
                                 targetGpuImage.Image, width, height, targetGpuImage.accessFlags, targetGpuImage.imageLayout, targetGpuImage.stageFlags,
                                 restoreSourceImageLayout, targetImageFinalLayout, layersCount);

            (AccessFlags accessFlags, PipelineStageFlags stageFlags) = GetAccessAndStageForLayout(targetImageFinalLayout);

            targetGpuImage.imageLayout = targetImageFinalLayout;
            targetGpuImage.accessFlags = accessFlags;
            targetGpuImage.stageFlags = stageFlags;

            if (!restoreSourceImageLayout)
            {
                sourceGpuImage.imageLayout = ImageLayout.TransferSrcOptimal;
                sourceGpuImage.accessFlags = AccessFlags.TransferRead;
                sourceGpuImage.stageFlags = PipelineStageFlags.Transfer;
            }
        }

        /// <summary>
        /// AddCopyImageCommands
        /// </summary>
        /// <param name="commandBuffer">commandBuffer</param>
        /// <param name="sourceImage">sourceImage</param>
        /// <param name="sourceImageLayout">sourceImageLayout</param>
        /// <param name="sourceImageAccessMask">sourceImageAccessMask</param>
        /// <param name="sourceImageStageMask">sourceImageStageMask</param>
        /// <param name="targetImage">targetImage</param>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="targetImageAccessMask">targetImageAccessMask</param>
        /// <param name="targetImageLayout">targetImageLayout</param>
        /// <param name="targetImageStageMask">targetImageStageMask</param>
        /// <param name="restoreSourceImageLayout">restoreSourceImageLayout</param>
        /// <param name="targetImageFinalLayout">targetImageFinalLayout</param>
        /// <param name="layersCount">layersCount</param>
        public void AddCopyImageCommands(CommandBuffer commandBuffer, Image sourceImage, ImageLayout sourceImageLayout, AccessFlags sourceImageAccessMask, PipelineStageFlags sourceImageStageMask,
                                         Image targetImage, int width, int height,
                                         AccessFlags targetImageAccessMask = AccessFlags.None, ImageLayout targetImageLayout = ImageLayout.Undefined, PipelineStageFlags targetImageStageMask = PipelineStageFlags.Transfer,
                                         bool restoreSourceImageLayout = true, ImageLayout targetImageFinalLayout = ImageLayout.General, int layersCount = 1)
        {
            var imageCopy = CreateImageCopyRegion(width, height, layersCount);

            (AccessFlags targetAccessMask, PipelineStageFlags targetStageFlags) = GetAccessAndStageForLayout(targetImageFinalLayout);

            AddCopyImageCommands(commandBuffer, sourceImage, sourceImageLayout, sourceImageAccessMask, sourceImageStageMask,
                                 targetImage, imageCopy,
                                 targetImageLayout, targetImageAccessMask, targetImageStageMask,
                                 restoreSourceImageLayout, targetImageFinalLayout, targetAccessMask, targetStageFlags);
        }
        #endregion
    }
}
