/*
 * Wraps one Vulkan device memory allocation and the map, unmap, bind and free calls made on it.
 * The public TryAllocate overloads all funnel into one private method that calls vkAllocateMemory
 * and returns a wrapper on success or null on failure. When the device supports background buffer
 * or image uploads, mapping and binding share a one-slot semaphore. A successful MapMemory keeps
 * that slot until UnmapMemory, so binds on the same memory wait for any open mapping to be closed.
 * Disposal hands the handle to the device for release on the main thread after a frame renders,
 * while FreeMemory releases it at once.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Core;

public partial class GpuMemory : GpuDeviceComponent, IDisposable
{
    private static readonly string _logSource = typeof(GpuMemory).FullName;

    public Telrabex.Vulkan.DeviceMemory DeviceMemory { get; private set; }
    public MemoryAllocateInfo MemoryAllocateInfo { get; private set; }

    /// <summary>
    /// Count 1 and maximum 1, so it works as a mutex whose ownership can span separate MapMemory
    /// and UnmapMemory calls; it is not reentrant.
    /// </summary>
    private readonly SemaphoreSlim _mapMemoryLimiter = new SemaphoreSlim(1, 1);
    private readonly bool _limitMapMemoryAccess;

    /// <summary>
    /// Records that a limited map currently holds the semaphore, so UnmapMemory releases it only
    /// once per map. An extra Release on a full SemaphoreSlim would throw.
    /// </summary>
    private volatile bool _isMapped;

    private GpuMemory(VulkanDevice gpuDevice, Telrabex.Vulkan.DeviceMemory vkDeviceMemory, MemoryAllocateInfo newMemoryAllocateInfo, string name = null)
        : base(gpuDevice, name)
    {
        DeviceMemory = vkDeviceMemory;
        MemoryAllocateInfo = newMemoryAllocateInfo;
            
        // Decided once per instance; when false, no call here touches the semaphore or the mapped
        // flag.
        _limitMapMemoryAccess = gpuDevice.IsBackgroundBufferUploadSupported || gpuDevice.IsBackgroundImageUploadSupported;
    }

    public static GpuMemory TryAllocate(VulkanDevice gpuDevice, in MemoryAllocateInfo memoryAllocateInfo, string name = null)
    {
        return TryAllocate(gpuDevice, in memoryAllocateInfo, isMemoryTypeBitsIncludeDisable: false, memoryProperties: MemoryPropertyFlags.None, isImage: false, isDedicatedAllocation: false, memoryTypeBits: 0, name: name, out _);
    }

    public static GpuMemory TryAllocate(VulkanDevice gpuDevice, in MemoryAllocateInfo memoryAllocateInfo, string name, out Result result)
    {
        return TryAllocate(gpuDevice, in memoryAllocateInfo, isMemoryTypeBitsIncludeDisable: false, memoryProperties: MemoryPropertyFlags.None, isImage: false, isDedicatedAllocation: false, memoryTypeBits: 0, name: name, out result);
    }

    public static GpuMemory TryAllocate(VulkanDevice gpuDevice, in MemoryAllocateInfo memoryAllocateInfo, MemoryPropertyFlags memoryProperties, bool isImage, bool isDedicatedAllocation, uint memoryTypeBits, string name = null)
    {
        return TryAllocate(gpuDevice, in memoryAllocateInfo, isMemoryTypeBitsIncludeDisable: true, memoryProperties, isImage, isDedicatedAllocation, memoryTypeBits, name, out _);
    }

    public static GpuMemory TryAllocate(VulkanDevice gpuDevice, in MemoryAllocateInfo memoryAllocateInfo, MemoryPropertyFlags memoryProperties, bool isImage, bool isDedicatedAllocation, uint memoryTypeBits, string name, out Result result)
    {
        return TryAllocate(gpuDevice, in memoryAllocateInfo, isMemoryTypeBitsIncludeDisable: true, memoryProperties, isImage, isDedicatedAllocation, memoryTypeBits, name, out result);
    }

    private static unsafe GpuMemory TryAllocate(VulkanDevice gpuDevice, in MemoryAllocateInfo memoryAllocateInfo, bool isMemoryTypeBitsIncludeDisable, MemoryPropertyFlags memoryProperties,
                                                bool isImage, bool isDedicatedAllocation, uint memoryTypeBits, string name, out Result result)
    {
        // The local copy supplies an address for the native call and is also the value stored in
        // the new wrapper. Only this copy and the device are used for the allocation.
        var allocateInfo = memoryAllocateInfo;
        Telrabex.Vulkan.DeviceMemory vkDeviceMemory;
        // The result is logged, and on failure the out result carries the Vulkan code while the
        // method returns null.
        result = gpuDevice.Vk.AllocateMemory(gpuDevice.Device, &allocateInfo, null, &vkDeviceMemory).LogResult(_logSource);

        return result == Result.Success ? new GpuMemory(gpuDevice, vkDeviceMemory, allocateInfo, name) : null;
    }

    public unsafe void* MapMemory(ulong offset, ulong size)
    {
        // On this path the semaphore is taken here and deliberately left held on success.
        if (_limitMapMemoryAccess)
        {
            _mapMemoryLimiter.Wait();
                
            try
            {
                var mappedPointer = DoMapMemory(offset, size);

                _isMapped = true;
                    
                // NOTE: MapMemory is not released here. The code which calls MapMemory must release the MapMemory using UnmapMemory

                    
                return mappedPointer;
            }
            catch
            {
                // Only a failed map gives the slot back here, so later callers are not blocked;
                // _isMapped stays false.
                _mapMemoryLimiter.Release();
                throw;
            }
        }
            
        // Unlimited devices map directly and leave _isMapped untouched.
        return DoMapMemory(offset, size);
    }
        
    private unsafe void* DoMapMemory(ulong offset, ulong size)
    {
        CheckIfDisposed();

        void* mappedPointer;
        GpuDevice.Vk.MapMemory(GpuDevice.Device, DeviceMemory, offset, size, MemoryMapFlags.None, &mappedPointer).CheckResult();

        return mappedPointer;
    }

    public unsafe Span<T> MapMemory<T>(uint offset, uint bufferSize) where T : unmanaged
    {
        var mappedPointer = MapMemory(offset, bufferSize);
        // Length counts whole T elements, e.g. bufferSize 100 with an 8-byte T gives 12, and the
        // last 4 bytes are not exposed. The span is only valid until UnmapMemory.
        var arrayLength = (int)bufferSize / Unsafe.SizeOf<T>();

        return new Span<T>(mappedPointer, arrayLength);
    }
        
    public void UnmapMemory()
    {
        // If no limited map is outstanding, control goes to the else branch and unmaps without
        // releasing the semaphore.
        if (_limitMapMemoryAccess && _isMapped)
        {
            try
            {
                DoUnmapMemory();
            }
            finally
            {
                // Runs even if DoUnmapMemory throws, such as after disposal, so the slot is never
                // left taken.
                _isMapped = false;
                _mapMemoryLimiter.Release();
            }
        }
        else
        {
            DoUnmapMemory();
        }
    }
        
    private void DoUnmapMemory()
    {
        CheckIfDisposed();

        GpuDevice.Vk.UnmapMemory(GpuDevice.Device, DeviceMemory);
    }
        
    public Result BindImageMemory(Image vkImage, ulong memoryOffset, bool isDedicatedMemoryOnly = false)
    {
        Result result;
            
        if (_limitMapMemoryAccess)
        {
            // Blocks until any open mapping is unmapped. A thread that still holds its own mapping
            // would wait forever here, so it must unmap before binding.
            _mapMemoryLimiter.Wait();

            try
            {
                result = DoBindImageMemory(vkImage, memoryOffset, isDedicatedMemoryOnly);
            }
            finally
            {
                _mapMemoryLimiter.Release();
            }
        }
        else
        {
            result = DoBindImageMemory(vkImage, memoryOffset, isDedicatedMemoryOnly);
        }

        return result;
    }
        
    private unsafe Result DoBindImageMemory(Image vkImage, ulong memoryOffset, bool isDedicatedMemoryOnly = false)
    {
        Result result;

        // The BindImageMemory2 path needs API 1.1 and always binds at offset 0, ignoring
        // memoryOffset. All other cases use the classic call with the given offset.
        if (isDedicatedMemoryOnly && GpuDevice.PhysicalDeviceDetails.IsDeviceApiVersion_1_1)
        {
            var bindImageMemoryInfo = new BindImageMemoryInfo()
            {
                SType = StructureType.BindImageMemoryInfo,
                Image = vkImage,
                Memory = DeviceMemory,
                MemoryOffset = 0
            };

            result = GpuDevice.Vk.BindImageMemory2(GpuDevice.Device, bindInfoCount: 1, &bindImageMemoryInfo).LogResult(_logSource);
        }
        else
        {
            result = GpuDevice.Vk.BindImageMemory(GpuDevice.Device, vkImage, DeviceMemory, memoryOffset).LogResult(_logSource);
        }

        return result;
    }

    public Result BindBufferMemory(Telrabex.Vulkan.Buffer vkBuffer, ulong memoryOffset)
    {
        Result result;
            
        if (_limitMapMemoryAccess)
        {
            _mapMemoryLimiter.Wait();

            try
            {
                result = DoBindBufferMemory(vkBuffer, memoryOffset);
            }
            finally
            {
                _mapMemoryLimiter.Release();
            }
        }
        else
        {
            result = DoBindBufferMemory(vkBuffer, memoryOffset);
        }

        return result;
    }
        
    private Result DoBindBufferMemory(Telrabex.Vulkan.Buffer vkBuffer, ulong memoryOffset)
    {
        return GpuDevice.Vk.BindBufferMemory(GpuDevice.Device, vkBuffer, DeviceMemory, memoryOffset).LogResult(_logSource);
    }

    public unsafe void FreeMemory()
    {
        // Frees immediately, unlike Dispose, which defers the release until a frame has rendered.
        GpuDevice.Vk.FreeMemory(GpuDevice.Device, DeviceMemory, null);

        // Clearing the handle makes the Dispose call below skip its deferred release, so the
        // memory is not freed twice.
        DeviceMemory = Telrabex.Vulkan.DeviceMemory.Null;

        Dispose(); // when FreeMemory is called, this instance should not be used anymore
    }


    protected override void Dispose(bool disposing)
    {            
        // A null handle means the memory was already freed or handed off, so repeated disposal
        // does nothing.
        if (DeviceMemory.IsNotNull())
        {
            // The device releases the raw handle later on the main thread, so work still in flight
            // can finish using this memory.
            GpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(DeviceMemory.Handle, typeof(Telrabex.Vulkan.DeviceMemory));
            DeviceMemory = Telrabex.Vulkan.DeviceMemory.Null;
        }
    }

    public void Dispose()
    {
        CheckAndDispose(disposing: true);
    }
}
