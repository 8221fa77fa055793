/*
 * Holds the VulkanDevice's factory methods, main-thread checks, deferred release of Vulkan
 * handles, disposables and GPU memory, and GPU buffer creation. A release request is done at once,
 * queued in deferredReleaseQueue for a main-thread drain, or attached to currentFrame until its
 * fences are signaled. Which of these happens depends on the device's disposal state, the current
 * frame's AllFencesSignaled flag and the calling thread. AddSubmittedFrame makes each submitted
 * frame the new currentFrame in contexts, MarkFramesOutdated and MarkFrameCompleted set the
 * frames' signaled flags, and ProcessSubmittedFrames drains the deferred queue, completes signaled
 * frames and returns empty ones to a pool. Actions passed to ExecuteOnMainThread wait in
 * pendingActions under a lock until RunAllUpdateActions runs them on the main thread.
 */
using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Vulkan;

public partial class VulkanDevice : ComponentBase, IDisposable
{
    public static VulkanDevice Create(VulkanInstance vulkanInstance, PhysicalDevice vulkanPhysicalDevice, EngineCreateOptions createOptions, SurfaceKHR defaultSurface, string? deviceName = null)
    {
        // An empty device list is rejected before the device is constructed, so no VulkanDevice is
        // built when the instance reports no physical devices.
        var allPhysicalDeviceDetails = vulkanInstance.AllPhysicalDeviceDetails;
        if (allPhysicalDeviceDetails.Length == 0)
            throw new SharpEngineException("Cannot find any VulkanPhysicalDeviceDetails (VulkanPhysicalDevice)");

        var physicalDeviceDetails = new PhysicalDeviceDetails(vulkanInstance, vulkanPhysicalDevice);

        var vulkanDevice = new VulkanDevice(vulkanInstance, physicalDeviceDetails, defaultSurface, createOptions, deviceName);

        // The device counts as primary only when the given handle matches the first entry of the
        // instance's list; any later entry gives false.
        vulkanDevice.IsPrimarySystemDevice = allPhysicalDeviceDetails[0].PhysicalDevice == vulkanPhysicalDevice;

        return vulkanDevice;
    }

    public static VulkanDevice Create(VulkanInstance vulkanInstance, PhysicalDeviceDetails physicalDeviceDetails, EngineCreateOptions createOptions, SurfaceKHR defaultSurface, string? deviceName = null)
    {
        // Unlike the handle-based overload, this one builds the device first and reports an empty
        // device list as not primary instead of throwing.
        var vulkanDevice = new VulkanDevice(vulkanInstance, physicalDeviceDetails, defaultSurface, createOptions, deviceName);

        bool IsPrimarySystemDevice;
        var allPhysicalDeviceDetails = vulkanInstance.AllPhysicalDeviceDetails;
        if (allPhysicalDeviceDetails.Length == 0)
            IsPrimarySystemDevice = false;
        else
            IsPrimarySystemDevice = allPhysicalDeviceDetails[0] == physicalDeviceDetails;

        vulkanDevice.IsPrimarySystemDevice = IsPrimarySystemDevice;

        return vulkanDevice;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsOnMainThread()
    {        
        // mainThreadId is set elsewhere in the class; the check compares managed thread ids, so it
        // does not depend on any synchronization context.
        return Environment.CurrentManagedThreadId == mainThreadId;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void CheckIsOnMainThread(string? exceptionText = null)
    {        
        // Used as a guard at the start of main-thread-only operations; the default message is used
        // when the caller supplies none.
        if (Environment.CurrentManagedThreadId != mainThreadId)
            throw new InvalidOperationException(exceptionText ?? "VulkanDevice.CheckIsOnMainThread failed ");
    }

    public void ExecuteOnMainThread(Action action)
    {
        // isInitialized is used here as a flag that an inline action is already running, and
        // ExecuteOnMainThreadAfterFrameRendered shares it. If this method is called again from
        // inside the action, the nested call is queued instead of running recursively.
        if (IsOnMainThread() && !isInitialized)
        {
            isInitialized = true;

            try
            {
                action();
            }
            finally
            {
                // Resetting in finally keeps the flag from staying set after a throwing action;
                // the exception itself still reaches the caller.
                isInitialized = false;
            }
        }
        else
        {
            // Calls from other threads, and nested calls on the main thread, queue under the same
            // lock that RunAllUpdateActions holds. They wait until the next RunAllUpdateActions
            // call.
            lock (this)
            {
                pendingActions.Add(action);
            }
        }
    }

    public void ExecuteOnMainThreadAfterFrameRendered(Action action)
    {
        if (isInitialized == false)
        {
            // The action runs at once in three cases: the device is already disposed, it is
            // disposing outside garbage collection, or the current frame's fences are signaled and
            // the caller is on the main thread. In every other case it is attached to
            // currentFrame.
            if (IsDisposed || (IsDisposing && collectingGarbage == false) || (currentFrame.AllFencesSignaled && IsOnMainThread()))
            {
                try
                {
                    // Setting the flag before the call makes a nested call from inside the action
                    // fall through to currentFrame.AddAction.
                    isInitialized = true; // make sure that we will not call more then one action at the time

                    action();
                }
                catch // just ignore any exceptios when this is used in Dispose methods
                {
                }
                finally
                {
                    isInitialized = false;
                }

                return;
            }
        }

        // Also reached whenever the flag is already set, so while one action runs every further
        // action is attached to the frame.
        currentFrame.AddAction(action);
    }

    // the safe way to dispose vulkan handles is to do it on next frame update
    // but frame update is called only if SceneView scene is rendered
    public void DisposeVulkanResourceOnMainThreadAfterFrameRendered(ulong vulkanHandle, Type vulkanType)
    {
        // A zero handle is treated as nothing to release.
        if (vulkanHandle == 0)
            return;

        // During disposal outside garbage collection, or after disposal, no further frames will be
        // processed, so the handle is released at once even off the main thread.
        if (IsDisposed || (IsDisposing && (collectingGarbage == false)))
        {
            ImmediateReleaser.ReleaseHandle(vulkanHandle, vulkanType);
            return;
        }

        if (currentFrame.AllFencesSignaled)
        {
            // When GPU work is finished but the caller is off the main thread, the handle goes to
            // deferredReleaseQueue. ProcessSubmittedFrames releases that queue at its start.
            if (IsOnMainThread())
                ImmediateReleaser.ReleaseHandle(vulkanHandle, vulkanType);
            else
                deferredReleaseQueue.AddHandle(vulkanHandle, vulkanType);

            return;
        }

        // Otherwise the handle stays with the current frame and is released with that frame's
        // resources once its fences are known to be signaled.
        currentFrame.AddHandle(vulkanHandle, vulkanType);
    }

    internal void DisposeAfterFrameRendered(IDisposable? disposable)
    {
        // A null filter is passed, so the object is disposed with no extra condition.
        DisposeAfterFrameRenderedWithFilter(disposable, null);
    }

    /// <summary>
    /// Follows the same three routes as DisposeVulkanResourceOnMainThreadAfterFrameRendered. The
    /// disposeCondition is only handed to the deferred queue or frame, never checked on the
    /// immediate path.
    /// </summary>
    internal void DisposeAfterFrameRenderedWithFilter(IDisposable? disposable, Predicate<IDisposable>? disposeCondition)
    {
        if (disposable == null)
            return;

        if (IsDisposed || (IsDisposing && (collectingGarbage == false)))
        {
            disposable.Dispose();
            return;
        }

        if (currentFrame.AllFencesSignaled)
        {
            if (IsOnMainThread())
                disposable.Dispose();
            else
                deferredReleaseQueue.AddDisposable(disposable, disposeCondition);

            return;
        }

        currentFrame.AddDisposable(disposable, disposeCondition);
    }

    /// <summary>
    /// Marks the frame of sceneView with the given index as signaled, and also any frame of that
    /// view more than MaxConcurrentlySubmittedFrames + 1 indexes older. Example: with
    /// MaxConcurrentlySubmittedFrames 2 and frameIndex 10, ViewIndex 6 gives 9 &lt; 10 and is
    /// marked, while ViewIndex 7 gives 10 and is not.
    /// </summary>
    internal void MarkFramesOutdated(SceneView sceneView, int frameIndex)
    {
        for (var i = 0; i < contexts.Count; i++)
        {
            var frame = contexts[i];
            if (frame.View == sceneView)
            {
                if (frame.ViewIndex == frameIndex || (frame.ViewIndex + sceneView.MaxConcurrentlySubmittedFrames + 1) < frameIndex) // just to be sure that no frame is waited for more then sceneView.MaxConcurrentlySubmittedFrames + 1
                {
                    frame.AllFencesSignaled = true;

                    // Signaled status then spreads forward to the later frames of the same view in
                    // contexts. It stops at the first of them that MarkFrameCompleted has not yet
                    // flagged as pending.
                    for (var j = i + 1; j < contexts.Count; j++)
                    {
                        if (contexts[j].View == sceneView)
                        {
                            if (contexts[j].IsPending == false)
                                break;

                            contexts[j].AllFencesSignaled = true;
                        }
                    }
                }
            }
        }
    }

    internal void MarkFrameCompleted(SceneView sceneView, int frameIndex)
    {
        for (var i = 0; i < contexts.Count; i++)
        {
            var frame = contexts[i];
            if (frame.View == sceneView && frame.ViewIndex == frameIndex)
            {
                // IsPending lets MarkFramesOutdated's forward pass carry the signaled state into
                // this frame.
                frame.IsPending = true;

                // A frame inherits the signaled flag from the entry just before it in contexts,
                // whatever view that entry belongs to; the first entry never inherits.
                if (i > 0 && contexts[i - 1].AllFencesSignaled)
                    frame.AllFencesSignaled = true;
            }
        }
    }

    internal void ProcessSubmittedFrames()
    {
        // The deferred queue is drained first, on the thread that calls this method. That queue
        // holds items that were ready to release but requested off the main thread.
        deferredReleaseQueue.ReleaseAll();

        var frames = contexts;
        if (frames == null)
            return;

        // Each tracked frame gets a chance to complete itself if its fences are signaled.
        for (var i = 0; i < frames.Count; i++)
            frames[i].CompleteIfSignaled();

        // While disposing, frames stay in contexts and are not returned to the pool.
        if (IsDisposing == false)
        {
            // Walking backwards lets RemoveAt shrink the list without shifting entries still to be
            // visited. currentFrame is never pooled, so new requests always have a frame to attach
            // to.
            for (var i = frames.Count - 1; i >= 0; i--)
            {
                if (frames[i] != currentFrame && frames[i].ResourceCount == 0)
                {
                    ReturnFrameToPool(frames[i]);
                    frames.RemoveAt(i);
                }
            }
        }
    }

    internal void AddSubmittedFrame(SceneView sceneView, int frameIndex, Fence frameFence)
    {
        // A pooled tracker is reused when one is available, which avoids a new FrameFenceTracker
        // per submitted frame.
        var newFrame = TakeFrameFromPool(sceneView, frameIndex, frameFence);

        // Before the new frame becomes current, same-view frames more than
        // MaxConcurrentlySubmittedFrames + 1 indexes older are forced to signaled, as in
        // MarkFramesOutdated.
        foreach (var oldFrame in contexts)
            if (oldFrame.View == sceneView && (oldFrame.ViewIndex + sceneView.MaxConcurrentlySubmittedFrames + 1) < frameIndex) // just to be sure that no frame is waited for more then MaxConcurrentlySubmittedFrames + 1
                oldFrame.AllFencesSignaled = true;

        var previousFrame = currentFrame;
        currentFrame = newFrame;
        contexts.Add(newFrame);

        // The frame that was current until now is released right away if it already holds
        // resources and is signaled, instead of waiting for ProcessSubmittedFrames.
        if (previousFrame != null && previousFrame.ResourceCount > 0 && previousFrame.AllFencesSignaled)
            previousFrame.ReleaseAll();
    }

    private FrameFenceTracker TakeFrameFromPool(SceneView sceneView, int frameIndex, Fence frameFence)
    {
        FrameFenceTracker? frame;

        // disposalBag serves as the frame pool: TryTake reuses a tracker returned by
        // ReturnFrameToPool, and a new one is created only when it is empty.
        if (!disposalBag.TryTake(out frame))
            frame = FrameFenceTracker.Create(this);

        frame.Init(sceneView, frameIndex, frameFence);

        return frame;
    }

    private void ReturnFrameToPool(FrameFenceTracker frame)
    {
        // Only trackers with no remaining resources may be pooled; ProcessSubmittedFrames only
        // calls this after checking ResourceCount is zero.
        if (frame.ResourceCount > 0)
            throw new InvalidOperationException();

        // The signaled flag is reset so a reused tracker starts unsignaled after Init.
        frame.AllFencesSignaled = false;

        frame.Clear();

        disposalBag.Add(frame);
    }

    public void FreeMemoryBlockOnMainThreadAfterFrameRendered(IDynamicMemoryBlock memoryBlock, int index)
    {
        if (memoryBlock == null)
            return;

        // Unlike handle and disposable release, a disposed device still defers the free to
        // deferredReleaseQueue when called off the main thread; only the main thread frees at
        // once.
        if (IsDisposed || (IsDisposing && (collectingGarbage == false)) || (currentFrame.AllFencesSignaled))
        {
            if (IsOnMainThread())
            {
                try
                {
                    // Exceptions from FreeIndex are swallowed so a failing free does not break a
                    // Dispose chain.
                    memoryBlock.FreeIndex(index);
                }
                catch // just ignore any exceptions when this is used in Dispose methods
                {
                }
            }
            else
            {
                deferredReleaseQueue.AddMemoryBlock(memoryBlock, index);
                return;
            }
        }
        else
            currentFrame.AddMemoryBlock(memoryBlock, index);
    }

    /// <summary>
    /// A null info or one without an allocator is ignored. Otherwise the allocator, block id,
    /// offset and name are passed to the same routes as FreeMemoryAllocationAfterFrameRendered.
    /// </summary>
    public void FreeMemoryBlockOnMainThreadAfterFrameRendered(VulkanMemoryInfo? gpuMemory)
    {
        if (gpuMemory == null || gpuMemory.MemoryAllocator == null)
            return;

        if (IsDisposed || (IsDisposing && (collectingGarbage == false)) || (currentFrame.AllFencesSignaled))
        {
            if (IsOnMainThread())
            {
                try
                {
                    gpuMemory.MemoryAllocator.FreeMemory(gpuMemory.MemoryBlockId, gpuMemory.MemoryOffset, gpuMemory.Name);
                }
                catch // just ignore any exceptions when this is used in Dispose methods
                {
                }
            }
            else
            {
                deferredReleaseQueue.AddMemoryAllocation(gpuMemory.MemoryAllocator, gpuMemory.MemoryBlockId, gpuMemory.MemoryOffset, gpuMemory.Name);
                return;
            }
        }
        else
            currentFrame.AddMemoryAllocation(gpuMemory.MemoryAllocator, gpuMemory.MemoryBlockId, gpuMemory.MemoryOffset, gpuMemory.Name);
    }

    internal void FreeMemoryAllocationAfterFrameRendered(IVulkanMemoryAllocator? memoryAllocator, int memoryBlockId, uint memoryOffset, string name)
    {
        if (memoryAllocator == null)
            return;

        // Same routing as the memory-block overload: free at once on the main thread, defer off
        // it, or attach to the current frame while its fences are pending.
        if (IsDisposed || (IsDisposing && (collectingGarbage == false)) || (currentFrame.AllFencesSignaled))
        {
            if (IsOnMainThread())
            {
                try
                {
                    memoryAllocator.FreeMemory(memoryBlockId, memoryOffset, name);
                }
                catch // just ignore any exceptions when this is used in Dispose methods
                {
                }
            }
            else
            {
                deferredReleaseQueue.AddMemoryAllocation(memoryAllocator, memoryBlockId, memoryOffset, name);
                return;
            }
        }
        else
            currentFrame.AddMemoryAllocation(memoryAllocator, memoryBlockId, memoryOffset, name);
    }

    public void RunAllUpdateActions()
    {
        // Enforced with an exception here rather than CheckIsOnMainThread, so the message names
        // this method.
        if (IsOnMainThread() == false)
            throw new InvalidOperationException("RunAllUpdateActions can only be called on main thread");

        // Holding the lock while actions run makes producers on other threads block in
        // ExecuteOnMainThread until the batch finishes. The lock is reentrant, so an action on
        // this thread can still add to the list.
        lock (this)
        {
            var queuedActions = pendingActions;

            // Only the count captured here is run; actions appended during the loop wait for the
            // next call.
            var count = queuedActions.Count;
            for (var i = 0; i < count; i++)
            {
                try
                {
                    queuedActions[i]();
                }
                catch (Exception ex)
                {
                    // A failing action is logged and the loop goes on, so one exception does not
                    // stop the remaining actions.
                    Log.Error?.Write(logCategory, Id, "Error running VulkanDevice's UpdateAction", ex);
                }
            }

            // check if queded actions were not modified during execution
            if (queuedActions.Count == count)
            {
                // All actions are executed - just clear the collection
                queuedActions.Clear();
            }
            else
            {
                // remove just those that were already executed
                queuedActions.RemoveRange(0, count);
            }
        }
    }

    /// <summary>
    /// Returns the StandardBitmapFormats for the Vulkan format (Undefined for formats other than B8G8R8A8Unorm and R8G8B8A8Unorm).
    /// </summary>
    public static StandardBitmapFormats GetStandardFormat(Format format)
    {
        // Only these two 8-bit four-channel formats map to a StandardBitmapFormats value.
        return format switch
        {
            Format.B8G8R8A8Unorm => StandardBitmapFormats.Bgra,
            Format.R8G8B8A8Unorm => StandardBitmapFormats.Rgba,
            _ => StandardBitmapFormats.Undefined
        };
    }

    /// <summary>
    /// Reverse of GetStandardFormat except for the default: Undefined or any other value becomes
    /// B8G8R8A8Unorm. So GetStandardFormat(GetVulkanFormat(Undefined)) returns Bgra, not Undefined.
    /// </summary>
    public static Format GetVulkanFormat(StandardBitmapFormats format)
    {
        Format vulkanFormat;
        switch (format)
        {
            case StandardBitmapFormats.Bgra:
                vulkanFormat = Format.B8G8R8A8Unorm;
                break;
            case StandardBitmapFormats.Rgba:
                vulkanFormat = Format.R8G8B8A8Unorm;
                break;
            default:
                vulkanFormat = Format.B8G8R8A8Unorm; // use Bgra by default
                break;
        }

        return vulkanFormat;
    }

    /// <summary>
    /// Forwards to the full array overload with data.Length items and device-local host-visible
    /// memory disabled.
    /// </summary>
    public GpuBuffer CreateBuffer<T>(T[] data, BufferUsageFlags usage, bool isDeviceLocal = true, bool canUseBatchStagingDataUpload = true, string? name = null) where T : unmanaged
    {
        return CreateBuffer(data, data.Length, usage, isDeviceLocal, canUseDeviceLocalHostVisibleMemory: false, canUseBatchStagingDataUpload, name);
    }

    public GpuBuffer CreateBuffer<T>(T[] data, int dataItemsCount, BufferUsageFlags usage, bool isDeviceLocal = true, bool canUseBatchStagingDataUpload = true, string? name = null) where T : unmanaged
    {
        return CreateBuffer(data, dataItemsCount, usage, isDeviceLocal, canUseDeviceLocalHostVisibleMemory: false, canUseBatchStagingDataUpload, name);
    }

    public GpuBuffer CreateBuffer<T>(T[] data, BufferUsageFlags usage, bool isDeviceLocal, bool canUseDeviceLocalHostVisibleMemory, bool canUseBatchStagingDataUpload = true, string? name = null) where T : unmanaged
    {
        return CreateBuffer(data, data.Length, usage, isDeviceLocal, canUseDeviceLocalHostVisibleMemory, canUseBatchStagingDataUpload, name);
    }

    /// <summary>
    /// Selects host-visible memory when device-local memory is not requested, or the GPU has
    /// unified memory, or the caller allows device-local host-visible memory and both the device
    /// and CreateOptions support it. Otherwise the buffer is device-local and filled through a
    /// staging buffer.
    /// </summary>
    public GpuBuffer CreateBuffer<T>(T[] data, int dataItemsCount, BufferUsageFlags usage, bool isDeviceLocal, bool canUseDeviceLocalHostVisibleMemory, bool canUseBatchStagingDataUpload = true, string? name = null) where T : unmanaged
    {
        if (dataItemsCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(dataItemsCount));

        // The size is in bytes: for example, 100 items of a 16-byte struct such as Vector4 give
        // 1600.
        var bufferSize = dataItemsCount * Unsafe.SizeOf<T>();

        GpuBuffer gpuBuffer;
        if (isDeviceLocal == false || PhysicalDeviceDetails.IsUnifiedMemory || (canUseDeviceLocalHostVisibleMemory && PhysicalDeviceDetails.IsDeviceLocalHostVisibleMemoryTypeAvailable && CreateOptions.UseDeviceLocalHostVisibleMemoryType))
        {
           var memoryProperties = MemoryPropertyFlags.HostVisible | MemoryPropertyFlags.HostCoherent;
            // On the host-visible path DeviceLocal is still added when requested, so unified or
            // device-local host-visible memory types can be chosen.
            if (isDeviceLocal)
                memoryProperties |= MemoryPropertyFlags.DeviceLocal;

            gpuBuffer = new GpuBuffer(this, bufferSize, usage, QueueFlags.Graphics,
                                    memoryProperties,
                                    itemType: typeof(T), dataItemsCount, isPersistentlyMapped: false, isDedicatedAllocation: false, name: name);

            gpuBuffer.WriteToBuffer(data, dataItemsCount);

            // The counters use Interlocked because CreateBufferAsync runs this method on
            // thread-pool threads.
            Interlocked.Increment(ref HostVisibleBufferCount);
            Interlocked.Add(ref HostVisibleBufferBytes, bufferSize);
        }
        else
        {
            // TransferDst is added to the caller's usage because the data arrives through a buffer
            // copy, never by mapping.
            gpuBuffer = new GpuBuffer(this, bufferSize, BufferUsageFlags.TransferDst | usage, QueueFlags.Graphics | QueueFlags.Transfer,
                                  MemoryPropertyFlags.DeviceLocal,
                                  itemType: typeof(T), dataItemsCount, isPersistentlyMapped: false, isDedicatedAllocation: false, name: name);

            // The shared StagingGpuBuffer is skipped when batching is disallowed, when it does not
            // exist, or when the data is larger than its whole size. Example: 1600 bytes against a
            // 1024-byte staging buffer takes the temporary-buffer path.
            if (canUseBatchStagingDataUpload == false || StagingGpuBuffer == null || (ulong)bufferSize > StagingGpuBuffer.BufferSize)
            {
                // Cannot fit into StagingGpuBuffer - we need to create a new staging buffer
                var stagingBuffer = CreateStagingBuffer<T>(dataItemsCount, true, QueueFlags.Graphics | QueueFlags.Transfer, "Temporary staging buffer for GpuBuffer");
                // If the temporary staging buffer got no Vulkan buffer, the failure is logged and
                // the destination GpuBuffer is disposed.
                if (stagingBuffer.Buffer.IsNull())
                {
                    Log.Error?.Write(logCategory, $"Cannot create a BufferDeviceLocal (GpuBuffer id: {gpuBuffer.Id}) {gpuBuffer.Name ?? ""} with size {bufferSize} because temporary staging buffer could not be allocated.");
                    gpuBuffer.Dispose();
                }
                else
                {
                    stagingBuffer.WriteToBuffer(data, dataItemsCount);

                    // The copy is issued before the temporary staging buffer is disposed on the
                    // next line.
                    CopyBuffer(stagingBuffer, gpuBuffer, bufferSize);

                    stagingBuffer.Dispose();
                }
            }
            else
            {
                // Add data into staging buffer and copy it to the final buffer before next rendering
                StagingGpuBuffer.AddData(data, dataItemsCount, gpuBuffer);
            }
        }

        return gpuBuffer;
    }

    /// <summary>
    /// Allocates without initial data. On the device-local path the Transfer queue family is added
    /// only when a transfer queue exists, so a later copy can come from it.
    /// </summary>
    public GpuBuffer CreateBuffer<T>(int dataItemsCount, BufferUsageFlags usage, bool isDeviceLocal, bool canUseDeviceLocalHostVisibleMemory, bool canUseBatchStagingDataUpload = true, string? name = null) where T : unmanaged
    {
        if (dataItemsCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(dataItemsCount));

        var bufferSize = dataItemsCount * Unsafe.SizeOf<T>();

        GpuBuffer gpuBuffer;
        if (isDeviceLocal == false || PhysicalDeviceDetails.IsUnifiedMemory || (canUseDeviceLocalHostVisibleMemory && PhysicalDeviceDetails.IsDeviceLocalHostVisibleMemoryTypeAvailable && CreateOptions.UseDeviceLocalHostVisibleMemoryType))
        {
            // On UMA systems we always allocate HOST_VISIBLE
            var memoryProperties = MemoryPropertyFlags.HostVisible | MemoryPropertyFlags.HostCoherent;
            if (isDeviceLocal)
                memoryProperties |= MemoryPropertyFlags.DeviceLocal;

            gpuBuffer = new GpuBuffer(this, bufferSize, usage, QueueFlags.Graphics,
                                    memoryProperties,
                                    itemType: typeof(T), dataItemsCount, isPersistentlyMapped: false, isDedicatedAllocation: false, name: name);
        }
        else
        {
            var queueFamilies = QueueFlags.Graphics;
            if (BackgroundTransferQueue.IsNotNull() || TransferQueue.IsNotNull())
                queueFamilies |= QueueFlags.Transfer;

            gpuBuffer = new GpuBuffer(this, bufferSize, BufferUsageFlags.TransferDst | usage, queueFamilies,
                                  MemoryPropertyFlags.DeviceLocal,
                                  itemType: typeof(T), dataItemsCount, isPersistentlyMapped: false, isDedicatedAllocation: false, name: name);
        }

        return gpuBuffer;
    }

    public GpuBuffer CreateBuffer<T>(T[] data, BufferUsageFlags usage, QueueFlags queueFamilies, MemoryPropertyFlags memoryProperties, string? name = null) where T : unmanaged
    {
        // Uses the caller's usage, queue families and memory flags exactly and writes the data
        // directly, with no staging upload and no host-visible counters.
        var bufferSize = Unsafe.SizeOf<T>() * data.Length;

        var gpuBuffer = new GpuBuffer(this, bufferSize, usage, queueFamilies, memoryProperties, itemType: typeof(T), itemsCount: data.Length, isPersistentlyMapped: false, isDedicatedAllocation: false, name: name);

        gpuBuffer.WriteToBuffer(data);

        return gpuBuffer;
    }

    public GpuBuffer CreateBuffer<T>(T[] data, int dataItemsCount, BufferUsageFlags usage, QueueFlags queueFamilies, MemoryPropertyFlags memoryProperties, string? name = null) where T : unmanaged
    {
        // Only the first dataItemsCount items are sized and written, so data may be longer than
        // the buffer.
        var bufferSize = dataItemsCount * Unsafe.SizeOf<T>();

        var gpuBuffer = new GpuBuffer(this, bufferSize, usage, queueFamilies, memoryProperties, itemType: typeof(T), itemsCount: dataItemsCount, isPersistentlyMapped: false, isDedicatedAllocation: false, name: name);

        gpuBuffer.WriteToBuffer(data, dataItemsCount);

        return gpuBuffer;
    }

    public GpuBuffer CreateBuffer<T>(Span<T> data, BufferUsageFlags usage, bool isDeviceLocal, bool canUseBatchStagingDataUpload = true, string? name = null) where T : unmanaged
    {
        // Span overloads convert to ReadOnlySpan so one implementation serves both.
        return CreateBuffer((ReadOnlySpan<T>)data, usage, isDeviceLocal, canUseBatchStagingDataUpload, name);
    }

    public GpuBuffer CreateBuffer<T>(ReadOnlySpan<T> data, BufferUsageFlags usage, bool isDeviceLocal, bool canUseBatchStagingDataUpload = true, string? name = null) where T : unmanaged
    {
        // Device-local host-visible memory is disabled for this overload, as in the array version.
        return CreateBuffer(data, usage, isDeviceLocal, canUseDeviceLocalHostVisibleMemory: false, canUseBatchStagingDataUpload, name);
    }

    public GpuBuffer CreateBuffer<T>(Span<T> data, BufferUsageFlags usage, bool isDeviceLocal, bool canUseDeviceLocalHostVisibleMemory, bool canUseBatchStagingDataUpload = true, string? name = null) where T : unmanaged
    {
        return CreateBuffer((ReadOnlySpan<T>)data, usage, isDeviceLocal, canUseDeviceLocalHostVisibleMemory, canUseBatchStagingDataUpload, name);
    }

    public GpuBuffer CreateBuffer<T>(ReadOnlySpan<T> data, BufferUsageFlags usage, bool isDeviceLocal, bool canUseDeviceLocalHostVisibleMemory, bool canUseBatchStagingDataUpload = true, string? name = null) where T : unmanaged
    {
        // Same memory selection as the array overload, but the size comes from the whole span.
        var bufferSize = Unsafe.SizeOf<T>() * data.Length;

        GpuBuffer gpuBuffer;
        if (isDeviceLocal == false || PhysicalDeviceDetails.IsUnifiedMemory || (canUseDeviceLocalHostVisibleMemory && PhysicalDeviceDetails.IsDeviceLocalHostVisibleMemoryTypeAvailable && CreateOptions.UseDeviceLocalHostVisibleMemoryType))
        {
            var memoryProperties = MemoryPropertyFlags.HostVisible | MemoryPropertyFlags.HostCoherent;
            if (isDeviceLocal)
                memoryProperties |= MemoryPropertyFlags.DeviceLocal;

            gpuBuffer = new GpuBuffer(this, bufferSize, usage, QueueFlags.Graphics,
                       memoryProperties,
                       itemType: typeof(T), data.Length, isPersistentlyMapped: false, isDedicatedAllocation: false, name: name);

            gpuBuffer.WriteToBuffer(data);

            Interlocked.Increment(ref HostVisibleBufferCount);
            Interlocked.Add(ref HostVisibleBufferBytes, bufferSize);
        }
        else
        {
            // The Transfer family is added only when the device reports a transfer queue family.
            var queueFamilies = HasTransferQueueFamily ? QueueFlags.Graphics | QueueFlags.Transfer : QueueFlags.Graphics;

            gpuBuffer = new GpuBuffer(this, bufferSize, BufferUsageFlags.TransferDst | usage, queueFamilies,
                       MemoryPropertyFlags.DeviceLocal,
                       itemType: typeof(T), data.Length, isPersistentlyMapped: false, isDedicatedAllocation: false, name: name);

            if (canUseBatchStagingDataUpload == false || StagingGpuBuffer == null || (ulong)bufferSize > StagingGpuBuffer.BufferSize)
            {
                // The using declaration disposes the temporary staging buffer at the end of this
                // block, after CopyBuffer has been issued.
                using var stagingBuffer = CreateStagingBuffer<T>(data.Length, true, queueFamilies, "Temporary staging buffer for GpuBuffer");
                stagingBuffer.WriteToBuffer(data);
                CopyBuffer(stagingBuffer, gpuBuffer, bufferSize);
            }
            else
            {
                // Add data into staging buffer and copy it to the final buffer before next rendering
                StagingGpuBuffer.AddData(data, gpuBuffer);
            }
        }

        return gpuBuffer;
    }

    public GpuBuffer CreateBuffer<T>(Span<T> data, BufferCreateInfo bufferCreateInfo, MemoryPropertyFlags memoryProperties, string? name = null) where T : unmanaged
    {
        // The caller's BufferCreateInfo sets size, usage and sharing; only the item type and count
        // come from the span.
        var gpuBuffer = new GpuBuffer(this, bufferCreateInfo, memoryProperties, itemType: typeof(T), itemsCount: data.Length, isPersistentlyMapped: false, isDedicatedAllocation: false, name: name);
        gpuBuffer.WriteToBuffer(data);
        return gpuBuffer;
    }

    public GpuBuffer CreateBuffer<T>(ReadOnlySpan<T> data, BufferCreateInfo bufferCreateInfo, MemoryPropertyFlags memoryProperties, string? name = null) where T : unmanaged
    {
        var gpuBuffer = new GpuBuffer(this, bufferCreateInfo, memoryProperties, itemType: typeof(T), itemsCount: data.Length, isPersistentlyMapped: false, isDedicatedAllocation: false, name: name);
        gpuBuffer.WriteToBuffer(data);
        return gpuBuffer;
    }

    public Task<GpuBuffer> CreateBufferAsync<T>(T[] data, BufferUsageFlags usage, bool isDeviceLocal = true, bool canUseDeviceLocalHostVisibleMemory = true, string? name = null) where T : unmanaged
    {
        // Runs on the thread pool, so this call is off the main thread and the buffer's own
        // release requests take the deferred paths. Here device-local host-visible memory is
        // allowed by default, while the synchronous array overloads disable it.
        return Task.Run(() => CreateBuffer(data, usage, isDeviceLocal, canUseDeviceLocalHostVisibleMemory, name: name));
    }

    public Task<GpuBuffer> CreateBufferAsync<T>(T[] data, int dataItemsCount, BufferUsageFlags usage, bool isDeviceLocal = true, bool canUseDeviceLocalHostVisibleMemory = true, string? name = null) where T : unmanaged
    {
        // Same as the overload above, but only the first dataItemsCount items are used.
        return Task.Run(() => CreateBuffer(data, dataItemsCount, usage, isDeviceLocal, canUseDeviceLocalHostVisibleMemory, name: name));
    }

    public GpuBuffer CreateStagingBuffer(int buffeSize, bool isTransferSource, QueueFlags queueFamilies = QueueFlags.Graphics, string name = "StagingBuffer")
    {
        // A byte-typed staging buffer, so the size argument is a byte count.
        return CreateStagingBuffer<byte>(buffeSize, isTransferSource, queueFamilies, name);
    }
}
