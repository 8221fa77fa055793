using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using System.Runtime.InteropServices;
using Buffer = Telrabex.Vulkan.Buffer;
using DeviceMemory = Telrabex.Vulkan.DeviceMemory;
using Image = Telrabex.Vulkan.Image;
using Semaphore = Telrabex.Vulkan.Semaphore;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Holds information about allocated Vulkan memory
/// </summary>
public class VulkanMemoryInfo
{
    /// <summary>
    /// Gets the <see cref="IVulkanMemoryAllocator"/> used to allocate the memory or null when the memory is not allocated from IVulkanMemoryAllocator.
    /// </summary>
    public readonly IVulkanMemoryAllocator? MemoryAllocator;

    /// <summary>
    /// Gets the ID of the allocator's memory block
    /// </summary>
    public int MemoryBlockId { get; private set;}

    /// <summary>
    /// Gets the memory offset of the memory block
    /// </summary>
    public uint MemoryOffset { get; private set;}

    /// <summary>
    /// Gets the allocated memory
    /// </summary>
    public GpuMemory GpuMemory { get; private set; } = null!;

    /// <summary>
    /// Gets the memory type index that was used to allocate the memory
    /// </summary>
    public int MemoryTypeIndex{ get; private set;}

    /// <summary>
    /// Gets the size of the allocated memory
    /// </summary>
    public uint Size { get; private set;}

    /// <summary>
    /// Gets the custom name of this allocated memory block
    /// </summary>
    public string? Name { get; private set; }

    /// <summary>
    /// Gets a bool value that indicates if this allocation was released (disposed)
    /// </summary>
    public bool IsDisposed => MemoryBlockId < 0;

    /// <summary>
    /// Gets a native Vulkan DeviceMemory
    /// </summary>
    public Telrabex.Vulkan.DeviceMemory DeviceMemory
    {
        get
        {
            if (!IsDisposed)
                return this.GpuMemory!.DeviceMemory;

            return Telrabex.Vulkan.DeviceMemory.Null;
        }
    }

    /// <summary>
    /// Gets the memory properties of this memory
    /// </summary>
    public Telrabex.Vulkan.MemoryPropertyFlags GetMemoryProperties(PhysicalDeviceDetails physicalDeviceDetails)
    {
        if (!IsDisposed)
            return physicalDeviceDetails.MemoryTypes[MemoryTypeIndex].PropertyFlags;

        return MemoryPropertyFlags.None;
    }

    static readonly string Log_SrcPath = typeof(VulkanMemoryInfo).FullName!;


    /// <summary>
    /// Initializes a new VulkanMemoryInfo.
    /// </summary>
    /// <param name="memoryAllocator">Memory allocator that allocated the memory</param>
    /// <param name="memoryBlockId">Memory allocator's memory block id</param>
    /// <param name="gpuMemory">GpuMemory object the wraps the allocated memory</param>
    /// <param name="memoryOffset">Memory offset</param>
    /// <param name="size">Size of memory</param>
    /// <param name="memoryTypeIndex">The index of the MemoryType that was used to allocate the memory</param>
    /// <param name="name">Optional custom name of the allocated memory</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public VulkanMemoryInfo(IVulkanMemoryAllocator memoryAllocator, int memoryBlockId, GpuMemory gpuMemory, uint memoryOffset, uint size, int memoryTypeIndex, string? name = null)
    {
        if (memoryAllocator == null)
            throw new ArgumentNullException(nameof(memoryAllocator));

        if (gpuMemory == null)
            throw new ArgumentException("deviceMemory is null");

        if (size <= 0)
            throw new ArgumentOutOfRangeException(nameof(size));

        this.MemoryAllocator = memoryAllocator;
        this.MemoryBlockId = memoryBlockId;
        this.MemoryOffset = memoryOffset;
        this.GpuMemory = gpuMemory;
        this.MemoryTypeIndex = memoryTypeIndex;
        this.Size = size;
        this.Name = name;
    }


    /// <summary>
    /// Initializes a new VulkanMemoryInfo with memory that was allocated outside of memory allocator.
    /// </summary>
    /// <param name="gpuMemory">GpuMemory object the wraps the allocated memory</param>
    /// <param name="size">Size of memory</param>
    /// <param name="memoryTypeIndex">The index of the MemoryType that was used to allocate the memory</param>
    /// <param name="name">Optional custom name of the allocated memory</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public VulkanMemoryInfo(GpuMemory gpuMemory, uint size, int memoryTypeIndex, string? name = null)
    {
        if (gpuMemory == null)
            throw new ArgumentException("deviceMemory is null");

        if (size <= 0)
            throw new ArgumentOutOfRangeException(nameof(size));

        this.MemoryAllocator = null;
        this.MemoryBlockId = 0;
        this.MemoryOffset = 0;
        this.GpuMemory = gpuMemory;
        this.MemoryTypeIndex = memoryTypeIndex;
        this.Size = size;
        this.Name = name;
    }
    
    
    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        if (obj is not VulkanMemoryInfo memoryInfo)
            return false;

        return memoryInfo.DeviceMemory.Handle == this.DeviceMemory.Handle;
    }


    /// <inheritdoc />
    public override int GetHashCode()
    {
        return this.DeviceMemory.Handle.GetHashCode();
    }

    internal void MarkDisposed()
    {
        this.MemoryBlockId = -1;

        this.MemoryOffset = 0;
        this.MemoryTypeIndex = 0;
        this.Size = 0;
    }
}
