/*
 * Moves CPU-side buffer and image data into GPU memory, either on the calling thread or on a
 * background worker whose results are handed back to the captured synchronization context. Upload
 * is the entry point: it sizes the shared staging buffers under _lock and enqueues the item, so
 * ProcessBufferCopy hands it to UploadBuffer or UploadImage on the worker; without background
 * support it calls those methods directly. Each upload writes into a staging buffer, records a
 * copy in a one-time command buffer from InternalCreateCommandBuffer, submits it and waits idle.
 * It then either invokes the completion delegate or queues the item in _waitingBufferInfos and
 * posts OnMainThread, which finishes image layout transitions and releases staging buffers.
 * _bufferToDispose marks the staging buffer the worker is reading, and every disposing path skips
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

using ApiAllocationCallbacks = Telrabex.Vulkan.AllocationCallbacks;

using CommandBuffer = Telrabex.Vulkan.CommandBuffer;
using Queue = Telrabex.Vulkan.Queue;
using QueueFlags = Telrabex.Vulkan.QueueFlags;
using CommandPool = Telrabex.Vulkan.CommandPool;
using CommandPoolCreateFlags = Telrabex.Vulkan.CommandPoolCreateFlags;
using CommandBufferLevel = Telrabex.Vulkan.CommandBufferLevel;
using CommandBufferUsageFlags = Telrabex.Vulkan.CommandBufferUsageFlags;
using ImageLayout = Telrabex.Vulkan.ImageLayout;
using AccessFlags = Telrabex.Vulkan.AccessFlags;
using PipelineStageFlags = Telrabex.Vulkan.PipelineStageFlags;
using BufferCopy = Telrabex.Vulkan.BufferCopy;

internal unsafe class BackgroundUploader : GpuDeviceComponent
{
    /// <summary>
    /// Full type name, used as the log tag and as a prefix for command buffer debug names.
    /// </summary>
    private static readonly string LogTag = typeof(BackgroundUploader).FullName!;

    #region Fields
    /// <summary>
    /// Pools are created lazily by InternalCreateCommandBuffer; the first two serve calls from the
    /// main thread and the one-time pair serves the worker, so the two threads never record into
    /// the same pool.
    /// </summary>
    private CommandPool _graphicsCommandPool;
    private CommandPool _transferCommandPool;
    private CommandPool _oneTimeGraphicsCommandPool;
    private CommandPool _oneTimeTransferCommandPool;

    /// <summary>
    /// _stagingBuffer feeds copies on a graphics queue and _stagingBufferForTransfer feeds copies
    /// on the background transfer queue; Upload creates them, the worker borrows them, and
    /// OnMainThread or Dispose releases them.
    /// </summary>
    private GpuBuffer? _stagingBuffer;
    private GpuBuffer? _stagingBufferForTransfer;
    /// <summary>
    /// Staging buffer the worker is currently copying from; it is set and cleared under _lock
    /// around each submit.
    /// </summary>
    private GpuBuffer? _bufferToDispose;
    /// <summary>
    /// Replaced staging buffers that could not be disposed yet because the worker held them;
    /// emptied at the next Upload or in OnMainThread.
    /// </summary>
    private List<GpuBuffer>? _buffersToDispose; // a list of buffers that need to be disposed later
    /// <summary>
    /// Only used to give each newly created shared staging buffer a distinct debug name.
    /// </summary>
    private int _stagingBufferCount;

    /// <summary>
    /// True only when the device supports background image or buffer upload and a synchronization
    /// context existed at construction.
    /// </summary>
    private readonly bool _isBackgroundUploadSupported;

    /// <summary>
    /// Worker completions are posted here, so completion callbacks run on the constructing thread.
    /// </summary>
    private readonly SynchronizationContext? _synchronizationContext;
    
    /// <summary>
    /// Finished items waiting for OnMainThread; both upload methods add to it whenever they do not
    /// invoke the completion delegate directly.
    /// </summary>
    private readonly ConcurrentQueue<SyncContextWorkItem> _waitingBufferInfos = new ();

    /// <summary>
    /// Images copied on the transfer queue that still need their final layout transition on the
    /// graphics queue; only OnMainThread touches this list.
    /// </summary>
    private List<ImageTransferOperation> _imagesForPipelineBarrier = new ();

    /// <summary>
    /// Guards the staging buffer fields, _bufferToDispose and the deferred-dispose list between the
    /// caller thread and the worker.
    /// </summary>
    private readonly object _lock = new ();

    /// <summary>
    /// Worker queue that runs ProcessBufferCopy for each item; null when background upload is
    /// disabled.
    /// </summary>
    private readonly BackgroundQueue<SyncContextWorkItem>? _pollThreadWaitHandle;

    
    /// <summary>
    /// Returns true if background data upload is supported.
    /// </summary>
    public bool IsBackgroundUploadEnabled => _isBackgroundUploadSupported;

    /// <summary>
    /// True while the worker runs and still has queued items; WaitForUploads spins on it.
    /// </summary>
    public bool HasPendingUploads => _pollThreadWaitHandle is { IsRunning: true, PendingCount: > 0 };

    #endregion

    #region Constructors and Destructor
    /// <summary>
    /// Private, so instances come only from Create, which pairs each one with a dispose token.
    /// </summary>
    private BackgroundUploader(VulkanDevice device, string? name = null)
        : base(device, name)
    {
        ArgumentNullException.ThrowIfNull(device, ResourceStringDecryptor.Decrypt("", 58296));

        // Must run on the thread that should later receive completion posts, because that thread's
        // context is captured here.
        var synchronizationContext = SynchronizationContext.Current; // get synchronization context on the main thread

        // _isBackgroundUploadSupported is false when there is only a single queue or when the backgroung queues are not created by the app
        _isBackgroundUploadSupported = (device.IsBackgroundImageUploadSupported || device.IsBackgroundBufferUploadSupported) &&
                                       synchronizationContext != null;

        if (_isBackgroundUploadSupported)
        {
            _synchronizationContext = synchronizationContext;

            // The worker calls ProcessBufferCopy for each enqueued item and OnQueueIdle when it
            // runs out of work.
            _pollThreadWaitHandle = new BackgroundQueue<SyncContextWorkItem>(ProcessBufferCopy, null, OnQueueIdle, false, 0, ResourceStringDecryptor.Decrypt("", 58569));
        }
    }
    
    /// <summary>
    /// The returned DisposeToken calls CheckAndDispose(true), so whoever holds the token controls
    /// when the uploader is torn down.
    /// </summary>
    public static (BackgroundUploader UploadManager, DisposeToken DisposeToken) Create(VulkanDevice device, string? name = null)
    {
        var resourceUploader = new BackgroundUploader(device, name);

        var disposeToken = new DisposeToken(resourceUploader.DisposeAction);

        return (resourceUploader, disposeToken);
    }

    private void DisposeAction()
    {
        CheckAndDispose(true); 
    }
    #endregion


    /// <summary>
    /// With background upload enabled, the item is queued and this returns at once; otherwise the
    /// upload runs synchronously on the caller, which receives the completion delegate inline when
    /// one is set.
    /// </summary>
    internal void Upload(SyncContextWorkItem bufferInfo)
    {
        // Releases staging buffers that an earlier replacement deferred; DisposeBufferToDispose
        // still skips the one the worker is using.
        if (_buffersToDispose is { Count: > 0 })
            DisposeBufferToDispose(_buffersToDispose);
            

        if (IsBackgroundUploadEnabled)
        {
            // create staging buffers futures so we will not need to create it when copying is started
            GetSatingBufferSizes(bufferInfo, out var stagingBufferSize, out var stagingBufferForTransferSize);

            if (stagingBufferSize > 0 || stagingBufferForTransferSize > 0)
            {
                lock (_lock)
                {
                    if (stagingBufferSize > 0)
                    {
                        // A large enough existing buffer is reused and a smaller one is replaced.
                        // Example: a 1 MB buffer serves a 512 KB request unchanged, but a 2 MB
                        // request replaces it.
                        if (_stagingBuffer != null && _stagingBuffer.BufferSize < stagingBufferSize)
                        {
                            // Disposing the buffer the worker is copying from would free memory
                            // used by a submitted copy, so that buffer is deferred to
                            // _buffersToDispose instead.
                            if (_bufferToDispose is null || !ReferenceEquals(_bufferToDispose, _stagingBuffer))
                                _stagingBuffer.Dispose();
                            else
                            {
                                _buffersToDispose ??= new ();
                                _buffersToDispose.Add(_stagingBuffer);
                            }
                            
                            _stagingBuffer = null;
                        }
                        
                        // Also reached after OnMainThread has released the shared buffer, so a new
                        // one is created on demand.
                        if (_stagingBuffer == null)
                        {
                            _stagingBufferCount++;
                            _stagingBuffer = GpuDevice.CreateStagingBuffer<byte>(stagingBufferSize, isTransferSource: true, queueFamilies: QueueFlags.Graphics, name: "Staging Buffer " + _stagingBufferCount);
                        }
                    }
                    else
                    {
                        if (_stagingBufferForTransfer != null && _stagingBufferForTransfer.BufferSize < stagingBufferForTransferSize)
                        {
                            if (_bufferToDispose is null || !ReferenceEquals(_bufferToDispose, _stagingBufferForTransfer))
                                _stagingBufferForTransfer.Dispose();
                            else
                            {
                                _buffersToDispose ??= new ();
                                _buffersToDispose.Add(_stagingBufferForTransfer);
                            }
                            
                            _stagingBufferForTransfer = null;
                        }

                        if (_stagingBufferForTransfer == null)
                        {
                            _stagingBufferCount++;
                            _stagingBufferForTransfer = GpuDevice.CreateStagingBuffer<byte>(stagingBufferForTransferSize, isTransferSource: true, queueFamilies: QueueFlags.Transfer, name: "Staging Buffer For Transfer " + _stagingBufferCount);
                        }
                    }
                }
            }
    
            // The worker checks the size again under _lock and falls back to a private staging
            // buffer if the shared one is missing or too small.
            _pollThreadWaitHandle?.Enqueue(bufferInfo); // start copy on pool thread which will - if needed - create the StagingBuffer and upload it
            return;
        }

        // Synchronous fallback: a warning is logged for missing device support or a missing
        // synchronization context, then the copy runs on the caller's thread.
        if (bufferInfo is BufferUploadOperation bufferInfoForCopy)
        {
            if (!GpuDevice.IsBackgroundBufferUploadSupported)
                Log.Warn?.Write(LogTag, Id, ResourceStringDecryptor.Decrypt("", 58650));
            else if (SynchronizationContext.Current == null)
                Log.Warn?.Write(LogTag, Id, ResourceStringDecryptor.Decrypt("", 59158));

            UploadBuffer(bufferInfoForCopy, isCalledFromMainThread: true);
            return;
        }

        if (bufferInfo is ImageTransferOperation imageInfo)
        {
            if (!GpuDevice.IsBackgroundImageUploadSupported)
                Log.Warn?.Write(LogTag, Id, ResourceStringDecryptor.Decrypt("", 59186));
            else if (SynchronizationContext.Current == null)
                Log.Warn?.Write(LogTag, Id, ResourceStringDecryptor.Decrypt("", 63620));

            UploadImage(imageInfo, isCalledFromMainThread: true);
        }
    }

    /// <summary>
    /// Returns immediately when no worker exists or it is idle. With canSleep set, it sleeps 1 ms
    /// whenever Thread.Yield finds no other thread to run, so it spins less and uses less CPU.
    /// </summary>
    public void WaitForUploads(bool canSleep = false)
    {
        if (HasPendingUploads)
        {
            while (HasPendingUploads)
            {
                var isDoingSomething = Thread.Yield(); // we probably have wait very small bit of time - so we only yield

                if (canSleep && !isDoingSomething)
                    Thread.Sleep(1);
            }
        }
    }

    /// <summary>
    /// Mirrors the queue choice of UploadBuffer and UploadImage, so Upload pre-creates exactly the
    /// staging buffer the worker will look for.
    /// </summary>
    private void GetSatingBufferSizes(SyncContextWorkItem bufferInfo, out int stagingBufferSize, out int stagingBufferForTransferSize)
    {
        stagingBufferSize = 0;
        stagingBufferForTransferSize = 0;

        if (bufferInfo is ImageTransferOperation imageInfo)
        {
            if (imageInfo.targetImage == null || imageInfo.sourceImage == null || imageInfo.sourceImage.Data == null || imageInfo.sourceImage.Data.Length == 0)
                return; // should not happen - but to be sure

            // Images with several mip levels always go through the graphics-queue staging buffer;
            // single-mip images use the transfer queue when one exists.
            if (GpuDevice.IsBackgroundImageUploadSupported && imageInfo.targetImage.ImageCreateInfo.MipLevels <= 1)
            {
                if (GpuDevice.BackgroundTransferQueue.IsNull())
                    stagingBufferSize = imageInfo.sourceImage.Data.Length; // copy image on graphics queue with stagingBuffer
                else
                    stagingBufferForTransferSize = imageInfo.sourceImage.Data.Length; // copy image on transfer queue with stagingBufferForTransfer
            }
            else
            {
                stagingBufferSize = imageInfo.sourceImage.Data.Length; // copy image on graphics queue with stagingBuffer
            }
        }
        else if (bufferInfo is BufferUploadOperation bufferInfoForCopy)
        {
            var bufferToCopy = bufferInfoForCopy.targetBuffer;
            
            // For device-local buffers that match neither branch below, both sizes stay 0, and
            // UploadBuffer records no copy for them either.
            if (bufferToCopy.IsHostVisible)
                return; // for host visible buffers no staging buffer is needed

            var isTransferFlagSet = bufferToCopy.QueueFamilies.HasFlag(QueueFlags.Transfer);
            if (isTransferFlagSet && GpuDevice.BackgroundTransferQueue.IsNotNull())
                stagingBufferForTransferSize = bufferInfoForCopy.byteCount;
            else if (bufferToCopy.QueueFamilies.HasFlag(QueueFlags.Graphics) && GpuDevice.GraphicsQueuesCount > 1)
                stagingBufferSize = bufferInfoForCopy.byteCount; // copy buffer on graphics queue with stagingBuffer
        }
    }

    /// <summary>
    /// Worker-thread handler; passing isCalledFromMainThread false makes the upload methods borrow
    /// shared staging buffers and use the one-time pools.
    /// </summary>
    private void ProcessBufferCopy(SyncContextWorkItem bufferInfo)
    {
        if (bufferInfo is BufferUploadOperation bufferInfoForCopy)
        {
            UploadBuffer(bufferInfoForCopy, isCalledFromMainThread: false);
            return;
        }

        if (bufferInfo is ImageTransferOperation imageInfo)
            UploadImage(imageInfo, isCalledFromMainThread: false);
    }

    private void OnQueueIdle()
    {
    }

    /// <summary>
    /// Takes the source from dataPointer or else the pinned handle. Host-visible targets are
    /// written directly; other targets go through a staging buffer and a submitted copy, after
    /// which completion is delivered inline or through the context.
    /// </summary>
    internal void UploadBuffer(BufferUploadOperation bufferInfoForCopy, bool isCalledFromMainThread = false)
    {
        var bufferToCopy = bufferInfoForCopy.targetBuffer;
        var vulkanDevice = GpuDevice; // store in local variable to speed up cached access

        IntPtr sourcePointer;
        // With neither a raw pointer nor a pinned object, it returns without posting anything or
        // invoking the completion delegate.
        if (bufferInfoForCopy.dataPointer != IntPtr.Zero)
            sourcePointer = bufferInfoForCopy.dataPointer;
        else if (bufferInfoForCopy.pinnedHandle.Target != null)
            sourcePointer = bufferInfoForCopy.pinnedHandle.AddrOfPinnedObject();
        else
            return;

        int size = bufferInfoForCopy.byteCount;
        
        // The span covers byteCount bytes of unmanaged memory starting at the source pointer.
        Span<byte> dataBytes = new Span<byte>(sourcePointer.ToPointer(), size);
        
        if (bufferToCopy.IsHostVisible)
        {
            // No need for staging buffer on host visible memory          
            bufferToCopy.WriteToBuffer(dataBytes);

            // Device-wide statistics are updated with Interlocked because both the caller thread
            // and the worker reach this branch.
            Interlocked.Increment(ref vulkanDevice.HostVisibleBufferCount);
            Interlocked.Add(ref vulkanDevice.HostVisibleBufferBytes, size);
        }
        else
        {
            // Example: a buffer flagged Transfer with a background transfer queue uses the
            // transfer queue. A Graphics-only buffer uses a graphics queue when there are two
            // graphics queues, but with one graphics queue no copy is recorded here.
            var isTransferFlagSet = bufferToCopy.QueueFamilies.HasFlag(QueueFlags.Transfer);
            var copyOnTransferQueue = isTransferFlagSet && !vulkanDevice.BackgroundTransferQueue.IsNull();
            var copyOnGraphicsQueue = !copyOnTransferQueue && bufferToCopy.QueueFamilies.HasFlag(QueueFlags.Graphics) && vulkanDevice.GraphicsQueuesCount > 1;
            if (copyOnTransferQueue || copyOnGraphicsQueue)
            {
                GpuBuffer? stagingBuffer = null;
                var stagingBufferIsLocal = false;

                // Only the worker borrows the shared staging buffers; the synchronous path never
                // had them created by Upload.
                if (!isCalledFromMainThread)
                {
                    lock (_lock)
                    {
                        if (copyOnGraphicsQueue)
                        {
                            if (_stagingBuffer != null && _stagingBuffer.BufferSize >= size)
                            {
                                stagingBuffer = _stagingBuffer;
                                // Marks the borrowed buffer so that Upload and OnMainThread leave
                                // it alone until the copy finishes.
                                _bufferToDispose = stagingBuffer;
                            }
                        }
                        else if (_stagingBufferForTransfer != null && _stagingBufferForTransfer.BufferSize >= size)
                        {
                            stagingBuffer = _stagingBufferForTransfer;
                            _bufferToDispose = stagingBuffer;
                        }
                    }
                }

                // The assignment records whether this call created the staging buffer and so must
                // dispose it afterwards.
                if (stagingBufferIsLocal = stagingBuffer == null)
                {
                    stagingBuffer = vulkanDevice.CreateStagingBuffer<byte>(size, isTransferSource: true, queueFamilies: copyOnTransferQueue ? QueueFlags.Transfer : QueueFlags.Graphics, name: "Staging Upload Buffer");
                }

                stagingBuffer!.WriteToBuffer(dataBytes);

                // Copy data from staging buffer to device local buffer
                var (commandBuffer, tempCommandPool) = InternalCreateCommandBuffer(vulkanDevice, useGraphicsQueue: !copyOnTransferQueue, isCalledFromBackgroundThread: !isCalledFromMainThread);

                // One region copies byteCount bytes from offset 0 of the staging buffer to offset
                // 0 of the target.
                var bufferCopy = new BufferCopy()
                {
                    DstOffset = 0,
                    SrcOffset = 0,
                    Size = (uint)size
                };

                vulkanDevice.Vk.CmdCopyBuffer(commandBuffer, stagingBuffer.Buffer, bufferToCopy.Buffer, 1, &bufferCopy);

                // Both choices are background queues, including on the synchronous path.
                var queueToCopyOn = copyOnTransferQueue ? GpuDevice.BackgroundTransferQueue : GpuDevice.BackgroundGraphicsQueue;

                // Waiting idle ensures the copy is complete before the staging buffer is released
                // and the pinned source is freed below.
                GpuDevice.EndCommandBuffer(commandBuffer, queueToCopyOn, submit: true, waitIdle: true);

                bufferToCopy.IsDataWritePostponed = false;

                lock (_lock)
                {
                    _bufferToDispose = null;
                }

                if (stagingBufferIsLocal)
                    stagingBuffer.Dispose();

                GpuDevice.Vk.FreeCommandBuffers(GpuDevice.Device, tempCommandPool, 1, &commandBuffer);
            }
        }
            
        // Source data has been copied by now, so the pin can be released.
        if (bufferInfoForCopy.pinnedHandle.Target != null)
            bufferInfoForCopy.pinnedHandle.Free();
            
        // An item with a caller-supplied callback is posted to that callback instead of
        // OnMainThread. If no context was captured, the item stays queued and nothing is posted.
        if (isCalledFromMainThread && bufferInfoForCopy.bufferCompleted is not null)
        {
            bufferInfoForCopy.bufferCompleted(bufferToCopy);
        }
        else
        {
            var sendOrPostCallback = bufferInfoForCopy.callback ?? OnMainThread;

            _waitingBufferInfos.Enqueue(bufferInfoForCopy);
            // OnMainThread drains the whole queue, so one post can finish several items and a
            // later post may find the queue empty.
            _synchronizationContext?.Post(d: sendOrPostCallback, state: bufferInfoForCopy); // will execute OnMainThread
        }
    }

    /// <summary>
    /// Uses the same staging-buffer borrowing as UploadBuffer. It throws ArgumentException when the
    /// data is larger than the image's memory, and returns silently when the image or data is
    /// missing.
    /// </summary>
    internal void UploadImage(ImageTransferOperation imageInfo, bool isCalledFromMainThread = false)
    {
        var cpuImageData = imageInfo.sourceImage;
        var gpuImage = imageInfo.targetImage;
        
        var vulkanDevice = GpuDevice; // store in local variable to speed up cached access
        if (gpuImage == null || cpuImageData == null || cpuImageData.Data == null || cpuImageData.Data.Length == 0)
            return; // should not happen - but to be sure

        if (cpuImageData.Data.Length > gpuImage.ImageMemory.Size)
            throw new ArgumentException($"GpuImage allocated memory block is too small to copy image data in the buffer of {gpuImage.ImageMemory.Size}. To allocated image memory is: {cpuImageData.Data.Length}");
        
        // The transfer queue is used only for single-mip images when background image upload is
        // supported and the queue exists; every other case uses a graphics queue.
        bool copyOnTransferQueue = vulkanDevice.IsBackgroundImageUploadSupported && gpuImage.ImageCreateInfo.MipLevels <= 1 && vulkanDevice.BackgroundTransferQueue.IsNotNull();

        bool stagingBufferIsLocal = false;
        GpuBuffer? stagingBuffer = null;
                
        if (!isCalledFromMainThread)
        {
            lock (_lock)
            {
                if (copyOnTransferQueue)
                {
                    if (_stagingBufferForTransfer != null && _stagingBufferForTransfer.BufferSize >= cpuImageData.Data.Length)
                    {
                        stagingBuffer = _stagingBufferForTransfer;
                        _bufferToDispose = stagingBuffer;
                    }
                }
                else
                {
                    if (_stagingBuffer != null && _stagingBuffer.BufferSize >= cpuImageData.Data.Length)
                    {
                        stagingBuffer = _stagingBuffer;
                        _bufferToDispose = stagingBuffer;
                    }
                }
            }
        }

        if (stagingBufferIsLocal = stagingBuffer == null)
        {
            stagingBuffer = GpuDevice.CreateStagingBuffer<byte>(cpuImageData.Data.Length, isTransferSource: true, queueFamilies: copyOnTransferQueue ? QueueFlags.Transfer : QueueFlags.Graphics,
                                                                name: "Staging Upload Buffer");
        }

        stagingBuffer!.WriteToBuffer(data: cpuImageData.Data, dataItemsCount: cpuImageData.Data.Length, bufferDataOffset: 0);

        CommandBuffer commandBuffer;
        CommandPool tempCommandPool;
        Queue queueToCopyOn;

        if (!copyOnTransferQueue)
        {
            // Copy data from staging buffer to device local buffer
            (commandBuffer, tempCommandPool) = InternalCreateCommandBuffer(vulkanDevice, useGraphicsQueue: true, isCalledFromBackgroundThread: !isCalledFromMainThread);

            // On the graphics path the image goes straight to the requested layout; uint.MaxValue
            // equals Vulkan's VK_QUEUE_FAMILY_IGNORED, so no ownership transfer is recorded.
            gpuImage.CopyDataToImage(commandBuffer, stagingBuffer, cpuImageData.Data,
                                     imageInfo.targetLayout,
                                     imageInfo.targetAccess,
                                     imageInfo.targetStages,
                                     srcQueueFamilyIndex: uint.MaxValue, dstQueueFamilyIndex: uint.MaxValue);

            // A synchronous call submits on the main graphics queue and the worker submits on the
            // background graphics queue.
            queueToCopyOn = isCalledFromMainThread ? GpuDevice.GraphicsQueue : GpuDevice.BackgroundGraphicsQueue;
        }
        else
        {
            // Copy data from staging buffer to device local buffer
            (commandBuffer, tempCommandPool) = InternalCreateCommandBuffer(vulkanDevice, useGraphicsQueue: false, isCalledFromBackgroundThread: !isCalledFromMainThread);

            // The transfer path leaves the image in TransferDstOptimal and hands ownership from
            // the transfer family to the graphics family; setting isCompleted routes it to the
            // barrier batch in OnMainThread.
            gpuImage.CopyDataToImage(commandBuffer, stagingBuffer, cpuImageData.Data, ImageLayout.TransferDstOptimal, AccessFlags.TransferWrite, PipelineStageFlags.Transfer,
                                     srcQueueFamilyIndex: vulkanDevice.QueueFamilyIndices.TransferFamily, dstQueueFamilyIndex: vulkanDevice.QueueFamilyIndices.GraphicsFamily);

            // the final layout transition is done on the graphics queue in OnMainThread
            imageInfo.isCompleted = true;

            queueToCopyOn = GpuDevice.BackgroundTransferQueue;
        }

        // Waiting idle here keeps the staging buffer valid until the GPU has read it.
        GpuDevice.EndCommandBuffer(commandBuffer, queueToCopyOn, submit: true, waitIdle: true);

        lock (_lock)
        {
            _bufferToDispose = null;
        }
        
        gpuImage.IsDataWritePostponed = false;
        
        if (stagingBufferIsLocal)
            stagingBuffer.Dispose();

        GpuDevice.Vk.FreeCommandBuffers(GpuDevice.Device, tempCommandPool, 1, &commandBuffer);
        
        // Delivery follows the same rule as buffers: inline on the synchronous path when a
        // delegate exists, otherwise queued and posted.
        if (isCalledFromMainThread && imageInfo.imageCompleted is not null)
        {
            imageInfo.imageCompleted(gpuImage);
        }
        else
        {
            _waitingBufferInfos.Enqueue(imageInfo);

            var sendOrPostCallback = imageInfo.callback ?? OnMainThread;
            _synchronizationContext?.Post(d: sendOrPostCallback, state: imageInfo);
        }
    }

    /// <summary>
    /// Returns a begun primary command buffer with its pool; the caller ends, submits and frees it.
    /// Each pool is created on first use and kept until Dispose.
    /// </summary>
    private (CommandBuffer commandBuffer, CommandPool tempCommandPool) InternalCreateCommandBuffer(VulkanDevice device, bool useGraphicsQueue, bool isCalledFromBackgroundThread)
    {
        string queueTypeName;
        uint queueFamilyIndex;
        CommandPool poolToUse;

        if (useGraphicsQueue)
        {
            queueTypeName = "transfer queue";
            queueFamilyIndex = device.QueueFamilyIndices.GraphicsFamily;
            poolToUse = isCalledFromBackgroundThread ? _oneTimeGraphicsCommandPool : _graphicsCommandPool;
        }
        else
        {
            queueTypeName = "graphics queue";
            // Without a background transfer queue, the non-graphics pool is created on the
            // graphics family.
            queueFamilyIndex = device.BackgroundTransferQueue.IsNull() ? device.QueueFamilyIndices.GraphicsFamily : device.QueueFamilyIndices.TransferFamily;
            poolToUse = isCalledFromBackgroundThread ? _oneTimeTransferCommandPool : _transferCommandPool;
        }

        if (poolToUse.IsNull())
        {
            if (isCalledFromBackgroundThread)
            {
                // The Transient and ResetCommandBuffer flags fit short-lived buffers that are
                // allocated and freed per upload.
                poolToUse = device.CreateCommandPool(queueFamilyIndex, "AsyncResourceUploader temporary command pool for '" + queueTypeName + "'", CommandPoolCreateFlags.Transient | CommandPoolCreateFlags.ResetCommandBuffer);

                if (useGraphicsQueue)
                    _oneTimeGraphicsCommandPool = poolToUse;
                else
                    _oneTimeTransferCommandPool = poolToUse;
            }
            else
            {
                poolToUse = GpuDevice.CreateCommandPool(queueFamilyIndex, "AsyncResourceUploader command pool for '" + queueTypeName + "'", CommandPoolCreateFlags.Transient | CommandPoolCreateFlags.ResetCommandBuffer);

                if (useGraphicsQueue)
                    _graphicsCommandPool = poolToUse;
                else
                    _transferCommandPool = poolToUse;
            }
        }

        var commandBuffer = device.CreateCommandBuffer(poolToUse, "AsyncResourceUploader temporary command buffer for '" + queueTypeName + "'", CommandBufferLevel.Primary);

        // OneTimeSubmit: each buffer is recorded once, submitted once and then freed by the
        // caller.
        device.BeginCommandsBuffer(commandBuffer, CommandBufferUsageFlags.OneTimeSubmit);

        return (commandBuffer, poolToUse);
    }
    
    [Conditional("ADVANCED_TIME_MEASUREMENT")]
    static void StartMeasureTime(string name)
    {
    }

    [Conditional("ADVANCED_TIME_MEASUREMENT")]
    public static void ResetTimeMeasures()
    {
    }

    [Conditional("ADVANCED_TIME_MEASUREMENT")]
    public static void EndTimeMeasure(ref string text)
    {
    }

    /// <summary>
    /// Runs on the captured context. If the device is disposed or disposing it returns early,
    /// leaving queued items unprocessed.
    /// </summary>
    private void OnMainThread(object? state)
    {
        if (GpuDevice.IsDisposed || GpuDevice.IsDisposing)
            return;

        while (_waitingBufferInfos.TryDequeue(out var bufferInfo))
        {
            if (bufferInfo is ImageTransferOperation imageInfo && imageInfo.targetImage != null)
            {
                // Transfer-queue images are batched so that all their final transitions share one
                // graphics command buffer. Other items get their completion delegate and Run here;
                // an item without a delegate is dequeued without Run.
                if (imageInfo.isCompleted)
                {
                    _imagesForPipelineBarrier.Add(imageInfo);
                }
                else if (imageInfo.imageCompleted != null)
                {
                    imageInfo.imageCompleted(imageInfo.targetImage);
                    imageInfo.Run();
                }
            }
            else if (bufferInfo is BufferUploadOperation bufferInfoForCopy && bufferInfoForCopy.targetBuffer != null)
            {
                if (bufferInfoForCopy.bufferCompleted != null)
                {
                    bufferInfoForCopy.bufferCompleted(bufferInfoForCopy.targetBuffer);
                    bufferInfoForCopy.Run();
                }
            }
        }

        if (_imagesForPipelineBarrier.Count > 0)
        {
            if (_graphicsCommandPool.IsNull())
                _graphicsCommandPool = GpuDevice.CreateCommandPool(GpuDevice.QueueFamilyIndices.GraphicsFamily, "AsyncResourceUploader ", CommandPoolCreateFlags.Transient | CommandPoolCreateFlags.ResetCommandBuffer);

            var transferImagePipelineBarrierCommandBuffer = GpuDevice.CreateCommandBuffer(_graphicsCommandPool, $"{LogTag} transferImagePipelineBarrierCommandBuffer", CommandBufferLevel.Primary);

            GpuDevice.BeginCommandsBuffer(transferImagePipelineBarrierCommandBuffer, CommandBufferUsageFlags.OneTimeSubmit);

            foreach (var bufferInfo in _imagesForPipelineBarrier)
            {
                var gpuImage = bufferInfo.targetImage;

                // Images already in their target layout need no barrier; the barrier ignores queue
                // family indices.
                if (gpuImage != null && gpuImage.imageLayout != bufferInfo.targetLayout)
                {
                    GpuDevice.InsertImageMemoryBarrier(transferImagePipelineBarrierCommandBuffer,
                        gpuImage,
                        bufferInfo.targetAccess,
                        bufferInfo.targetLayout,
                        bufferInfo.targetStages,
                        0, 1, uint.MaxValue, uint.MaxValue);
                }
            }

            // Submitted on the main graphics queue and waited on, so the completion delegates
            // below see each image in its final layout.
            GpuDevice.EndCommandBuffer(transferImagePipelineBarrierCommandBuffer, GpuDevice.GraphicsQueue, submit: true, waitIdle: true);

            GpuDevice.Vk.FreeCommandBuffers(GpuDevice.Device, _graphicsCommandPool, 1, &transferImagePipelineBarrierCommandBuffer);


            // Delegates and Run are called only after the barrier submit, in the order the images
            // were batched.
            foreach (var bufferInfo in _imagesForPipelineBarrier)
            {
                if (bufferInfo.targetImage != null && bufferInfo.imageCompleted != null)
                    bufferInfo.imageCompleted(bufferInfo.targetImage);

                bufferInfo.Run();
            }

            _imagesForPipelineBarrier.Clear();
        }

        // Shared staging buffers are released only when the worker has nothing queued, and the one
        // marked in _bufferToDispose is kept. When no worker exists, the pattern fails and nothing
        // is released here.
        if (_pollThreadWaitHandle is { PendingCount: 0 })
        {
            // Queue needs to be empty to dispose resources
            lock (_lock)
            {
                if (_stagingBuffer != null && !ReferenceEquals(_stagingBuffer, _bufferToDispose))
                {
                    _stagingBuffer.Dispose();
                    _stagingBuffer = null;
                }

                if (_stagingBufferForTransfer != null && !ReferenceEquals(_stagingBufferForTransfer, _bufferToDispose))
                {
                    _stagingBufferForTransfer.Dispose();
                    _stagingBufferForTransfer = null;
                }
            }

            if (_buffersToDispose is { Count: > 0 })
                DisposeBufferToDispose(_buffersToDispose);
        }
    }

    /// <summary>
    /// Under _lock, disposes every listed buffer that is not in use by the worker and not already
    /// disposed, then empties the list.
    /// </summary>
    private void DisposeBufferToDispose(object? buffersObj)
    {
        var buffers = (List<GpuBuffer>?)buffersObj;

        if (buffers != null)
        {
            lock (_lock)
            {
                for (var i = 0; i < buffers.Count; i++)
                {
                    if (!ReferenceEquals(_bufferToDispose, buffers[i]) && !buffers[i].IsDisposed)
                        buffers[i].Dispose();
                }

                buffers.Clear();
            }
        }
    }

    /// <summary>
    /// Does nothing when the device is null or already disposed. _bufferToDispose is cleared first,
    /// so the deferred list is disposed without exception; then both staging buffers and all four
    /// command pools are destroyed and reset to null handles.
    /// </summary>
    protected override unsafe void Dispose(bool disposing)
    {
        if (GpuDevice == null || GpuDevice.IsDisposed)
            return;

        _bufferToDispose = null;
        
        DisposeBufferToDispose(_buffersToDispose);
        
        if (_stagingBuffer != null)
        {
            _stagingBuffer.Dispose();
            _stagingBuffer = null;
        }

        if (_stagingBufferForTransfer != null)
        {
            _stagingBufferForTransfer.Dispose();
            _stagingBufferForTransfer = null;
        }

        if(_oneTimeTransferCommandPool.IsNotNull())
        {
            GpuDevice.Vk.DestroyCommandPool(GpuDevice.Device, _oneTimeTransferCommandPool, (ApiAllocationCallbacks*)null);
            _oneTimeTransferCommandPool = CommandPool.Null;
        }

        if (_oneTimeGraphicsCommandPool.IsNotNull())
        {
            GpuDevice.Vk.DestroyCommandPool(GpuDevice.Device, _oneTimeGraphicsCommandPool, (ApiAllocationCallbacks*)null);
            _oneTimeGraphicsCommandPool = CommandPool.Null;
        }

        if (_transferCommandPool.IsNotNull())
        {
            GpuDevice.Vk.DestroyCommandPool(GpuDevice.Device, _transferCommandPool, (ApiAllocationCallbacks*)null);
            _transferCommandPool = CommandPool.Null;
        }
        
        if (_graphicsCommandPool.IsNotNull())
        {
            GpuDevice.Vk.DestroyCommandPool(GpuDevice.Device, _graphicsCommandPool, (ApiAllocationCallbacks*)null);
            _graphicsCommandPool = CommandPool.Null;
        }
    }
}
