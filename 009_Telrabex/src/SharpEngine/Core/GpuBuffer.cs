using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Exception = System.Exception;

namespace Telrabex.SharpEngine.Core;

/// <summary>
/// Represents a generic GPU buffer that lives in GPU memory.
/// </summary>
public unsafe class GpuBuffer : GpuDeviceComponent, IDisposable
{
    private static readonly string LogSource = typeof (GpuBuffer).FullName!;

    [Flags]
    protected enum GpuBufferFlags
    {
        None                    = 0,
        IsHostVisible           = 1 << 0,
        IsPersistentlyMapped    = 1 << 1,
        IsDedicatedAllocation   = 1 << 2,
        IsNonCoherentMemory     = 1 << 3,
        IsDataWritePostponed    = 1 << 4,
    }

    private Common.VulkanMemoryInfo _bufferMemory;
    private Telrabex.Vulkan.Buffer _buffer;
    private readonly uint _bufferSize;
    private readonly Type _itemType;
    private readonly int _itemsCount;
    private readonly QueueFlags _queueFamilies;
    private ulong _mappedMemoryOffset;
    private ulong _mappedMemorySize;
    private nint _mappedMemoryPtr;
    private GpuBufferFlags _flags;

    /// <summary>
    /// If true, then all buffers can be copied from another GPU buffer.
    /// This is used for testing purposes.
    /// </summary>
    public static bool AlwaysAllowCopyFromGpuBuffer = false;

    /// <summary>
    /// GPU memory information for the buffer
    /// </summary>
    public Common.VulkanMemoryInfo BufferMemory
    {
        get => _bufferMemory;
        private set => _bufferMemory = value;
    }

    public Telrabex.Vulkan.Buffer Buffer
    {
        get => _buffer;
        private set => _buffer = value;
    }

    public uint BufferSize => _bufferSize;

    /// <summary>
    /// Allocated GPU memory (this is often larger than <see cref="BufferSize"/> because of proper GPU memory alignment)
    /// </summary>
    public uint AllocatedMemorySize => BufferMemory.Size;

    /// <summary>
    /// Type of items that is stored in the buffer
    /// </summary>
    public Type ItemType => _itemType;

    /// <summary>
    /// How many items are stored in the buffer
    /// </summary>
    public int ItemsCount => _itemsCount;

    /// <summary>
    /// The queue families that are associated with the buffer.
    /// If the buffer is associated with both Graphics and Transfer queue families, then the buffer can be used
    /// for copying data from/to GPU and for rendering with this buffer at the same time.
    /// </summary>
    public QueueFlags QueueFamilies => _queueFamilies;

    public bool IsHostVisible       => (_flags & GpuBufferFlags.IsHostVisible) != 0;
    public bool IsPersistentlyMapped => (_flags & GpuBufferFlags.IsPersistentlyMapped) != 0;
    public bool IsDedicatedAllocation => (_flags & GpuBufferFlags.IsDedicatedAllocation) != 0;

    /// <summary>
    /// Indicates if the GPU memory has "type_host_non_coherent" property that means that we need to manually invalidate/flush the mapped memory range
    /// We check this manually because according to Vulkan spec, this should be handled manually for all memory ranges.
    /// </summary>
    public bool IsNonCoherentMemory  => (_flags & GpuBufferFlags.IsNonCoherentMemory) != 0;

    public bool IsDataWritePostponed 
    {
        get => (_flags & GpuBufferFlags.IsDataWritePostponed) != 0;
        internal set
        {
            if (value)
                _flags |= GpuBufferFlags.IsDataWritePostponed;
            else
                _flags &= ~GpuBufferFlags.IsDataWritePostponed;
        } 
    }

    public bool IsMapped => _mappedMemoryPtr != (nint)0;

    public GpuBuffer(VulkanDevice vulkanDevice, Telrabex.Vulkan.Buffer buffer, Common.VulkanMemoryInfo gpuMemory, uint bufferSize, Type itemType, int itemsCount, QueueFlags queueFamilies = QueueFlags.Graphics, bool isPersistentlyMapped = false, string? name = null)
                     : base(vulkanDevice, name)
    {
        if (gpuMemory == null)
            throw new ArgumentNullException(nameof(gpuMemory));

        if (buffer.IsNull())
            throw new ArgumentNullException(nameof(buffer));

        if (bufferSize == 0 || bufferSize > gpuMemory.Size)
            throw new ArgumentOutOfRangeException(nameof(bufferSize));

        if (gpuMemory.IsDisposed)
            throw new ArgumentException("GPU memory is already disposed");

        _bufferMemory = gpuMemory;
        _buffer       = buffer;

        _itemType     = itemType;
        _itemsCount   = itemsCount;
        _bufferSize   = bufferSize;
        _queueFamilies = queueFamilies;

        DetectMemoryFlags(isPersistentlyMapped);

        if (isPersistentlyMapped)
            GetMappedMemoryPtr();
    }

    public GpuBuffer(VulkanDevice vulkanDevice, BufferCreateInfo bufferCreateInfo, MemoryPropertyFlags memoryProperties, Type itemType, int itemsCount, bool isPersistentlyMapped = false, bool isDedicatedAllocation = false, string? name = null) 
                     : base(vulkanDevice, name)
    {
        if (vulkanDevice == null)
            throw new ArgumentNullException(nameof(vulkanDevice));

        if (bufferCreateInfo.Size == 0)
            throw new ArgumentException("bufferCreateInfo.Size must larger than 0");

        BufferMemory = CreateAndAllocateBuffer(in bufferCreateInfo, memoryProperties, isDedicatedAllocation);

        _itemType   = itemType;
        _itemsCount = itemsCount;
        _bufferSize = (uint)bufferCreateInfo.Size;

        var queueFamilyIndices = new Span<uint>(bufferCreateInfo.PQueueFamilyIndices, (int)bufferCreateInfo.QueueFamilyIndexCount);
        foreach (var queueFamilyIndex in queueFamilyIndices)
        {
            if (queueFamilyIndex == vulkanDevice.QueueFamilyIndices.GraphicsFamily)
                _queueFamilies |= QueueFlags.Graphics;
            else if (queueFamilyIndex == vulkanDevice.QueueFamilyIndices.TransferFamily)
                _queueFamilies |= QueueFlags.Transfer;
        }

        DetectMemoryFlags(isPersistentlyMapped);

        if (isPersistentlyMapped)
            GetMappedMemoryPtr();
    }

    public GpuBuffer(VulkanDevice vulkanDevice, long bufferSize, BufferUsageFlags usage, QueueFlags queueFamilies, MemoryPropertyFlags memoryProperties, Type itemType, int itemsCount, bool isPersistentlyMapped = false, bool isDedicatedAllocation = false, string? name = null)
                     : base(vulkanDevice, name)
    {
        if (vulkanDevice == null)
            throw new ArgumentNullException(nameof(vulkanDevice));

        if (bufferSize == 0)
            throw new ArgumentException("bufferSize must larger than 0");

        _itemType   = itemType;
        _itemsCount = itemsCount;
        _bufferSize = (uint)bufferSize;

        if (isPersistentlyMapped && !isDedicatedAllocation)
            throw new ArgumentException("Persistently mapped buffers require dedicated GPU allocation");


        if (memoryProperties.HasFlag(MemoryPropertyFlags.HostCached) && !vulkanDevice.PhysicalDeviceDetails.IsHostCachedMemoryTypeAvailable)
        {
            memoryProperties &= ~MemoryPropertyFlags.HostCached;
            memoryProperties |= MemoryPropertyFlags.HostCoherent;
        }

        if (memoryProperties.HasFlag(MemoryPropertyFlags.DeviceLocal | MemoryPropertyFlags.HostVisible) && !vulkanDevice.PhysicalDeviceDetails.IsDeviceLocalHostVisibleMemoryTypeAvailable)
        {
            memoryProperties &= ~MemoryPropertyFlags.DeviceLocal;
        }

        if (AlwaysAllowCopyFromGpuBuffer)
            usage |= BufferUsageFlags.TransferSrc;

        var bufferCreateInfo = new BufferCreateInfo()
        {
            SType = StructureType.BufferCreateInfo,
            Size  = (ulong)bufferSize,
            Usage = usage,
        };

        if ((queueFamilies & QueueFlags.Graphics) != 0 &&  vulkanDevice.QueueFamilyIndices.HasGraphicsFamily &&
            (queueFamilies & QueueFlags.Transfer) != 0 &&  vulkanDevice.HasTransferQueueFamily)
        {
            bufferCreateInfo.SharingMode = SharingMode.Concurrent;
            uint* pQueueFamilyIndices = stackalloc uint[2]
            {
                vulkanDevice.QueueFamilyIndices.TransferFamily,
                vulkanDevice.QueueFamilyIndices.GraphicsFamily
            };
            bufferCreateInfo.QueueFamilyIndexCount = 2;
            bufferCreateInfo.PQueueFamilyIndices = pQueueFamilyIndices;

            _queueFamilies = QueueFlags.Graphics | QueueFlags.Transfer;
        }
        else
        {
            bufferCreateInfo.SharingMode = SharingMode.Exclusive;
            uint graphicsFamilyIndex = vulkanDevice.QueueFamilyIndices.GraphicsFamily;
            uint* pQueueFamilyIndices = &graphicsFamilyIndex;

            bufferCreateInfo.QueueFamilyIndexCount = 1;
            bufferCreateInfo.PQueueFamilyIndices = pQueueFamilyIndices;

            _queueFamilies = QueueFlags.Graphics;
        }

        BufferMemory = CreateAndAllocateBuffer(in bufferCreateInfo, memoryProperties, isDedicatedAllocation);

        DetectMemoryFlags(isPersistentlyMapped);

        if (isPersistentlyMapped)
            GetMappedMemoryPtr();
    }

    /// <summary>
    /// Function called from CTOR that detects if the buffers is host visible (may be device local host visible).
    /// Here also store the IsNonCoherentMemory flag and if isPersistentlyMapped is true, we map the memory.
    /// </summary>
    /// <param name="isPersistentlyMapped"></param>
    private void DetectMemoryFlags(bool isPersistentlyMapped)
    {
        MemoryPropertyFlags memoryPropertyFlags = GpuDevice.PhysicalDeviceDetails.MemoryTypes[BufferMemory.MemoryTypeIndex].PropertyFlags;
        if (!memoryPropertyFlags.HasFlag(MemoryPropertyFlags.HostVisible))
            return;

        _flags |= GpuBufferFlags.IsHostVisible;

        // Check if non host coherent
        if (!memoryPropertyFlags.HasFlag(MemoryPropertyFlags.HostCoherent))
            _flags |= GpuBufferFlags.IsNonCoherentMemory;

        if (isPersistentlyMapped)
        {
            GetMappedMemoryPtr();
            _flags |= GpuBufferFlags.IsPersistentlyMapped;
        }
    }

    private Common.VulkanMemoryInfo CreateAndAllocateBuffer(in BufferCreateInfo bufferCreateInfo, MemoryPropertyFlags memoryProperties, bool isDedicatedAllocation)
    {
        Telrabex.Vulkan.Buffer buffer;
        Log.LogAndCheckResult(GpuDevice.Vk.CreateBuffer(GpuDevice.Device, in bufferCreateInfo, (AllocationCallbacks*)null, &buffer), LogSource, "Vk.CreateBuffer");

        if (!string.IsNullOrEmpty(Name))
            Extensions.SetName(buffer, GpuDevice, Name);

        Buffer = buffer;

        var vulkanMemoryInfo = GpuDevice.AllocateMemory(buffer, memoryProperties, isDedicatedAllocation, Name);
        vulkanMemoryInfo.GpuMemory.BindBufferMemory(buffer, vulkanMemoryInfo.MemoryOffset);


        if (isDedicatedAllocation)
        {
            if (vulkanMemoryInfo.GpuMemory.DeviceMemory.IsNotNull())
                _flags |= GpuBufferFlags.IsDedicatedAllocation;
        }

        return vulkanMemoryInfo;
    }

    /// <summary>
    /// If the Buffer was created with MemoryProperties with HostVisible flag set, then this methods map the buffer memory and returns pointer to this memory.
    /// Access to the memory is available only between MapMemory and UnmapMemory,
    /// so after using the mapped memory pointer, UnmapMemory must be called to unmap the GPU memory.
    /// </summary>
    /// <returns>IntPtr to the mapped memory.</returns>
    public nint GetMappedMemoryPtr()
    {
        CheckIfDisposed();

        if (!IsHostVisible)
            throw new InvalidOperationException($"GetMappedMemoryPtr can only be called on HostVisible memory. Memory flags are: {BufferMemory.GetMemoryProperties(GpuDevice.PhysicalDeviceDetails)}");

        ulong mappedRangeOffset = BufferMemory.MemoryOffset; // in most cases this will be 0 because we have dedicated allocation or we use GpuMemoryAllocator (in this case mappedRangeOffset will be the same as BufferMemory.MemoryOffset)
        ulong mappedRangeSize   = BufferSize;

        int mappedMemoryOffsetFix;
        if (IsNonCoherentMemory && !IsDedicatedAllocation)
        {
            var originalMappedRangeOffset = mappedRangeOffset;

            // According to documentation, the offset and size of the mapped memory range must be a multiple of the nonCoherentAtomSize;
            // Because of this, we need to increase the allocated range (offset is lower and size is higher) so we get multiple of nonCoherentAtomSize
            // More info: https://vkguide.dev/docs/extra-chapter/multithreading/
            FixNonCoherentMemoryRange(ref mappedRangeOffset, ref mappedRangeSize);

            // Since the offset is now lower, we need to offset the returned pointer
            mappedMemoryOffsetFix = (int)(originalMappedRangeOffset - mappedRangeOffset);
        }
        else
        {
            mappedMemoryOffsetFix = 0;
        }


        if (_mappedMemoryPtr != (nint)0)
        {
            // if size and offset did not change, use the old pointer
            if (mappedRangeSize == _mappedMemorySize && mappedRangeOffset == _mappedMemoryOffset)
                return _mappedMemoryPtr;

            // This can happen if we have GPU allocated larger memory block then the used buffer size.
            // In this case we need to unmap the old memory area and map a new one
            UnmapMemory();
        }

        var mappedMemoryPtr = BufferMemory.GpuMemory.MapMemory(mappedRangeOffset, mappedRangeSize);
        _mappedMemoryPtr   = (nint)mappedMemoryPtr + mappedMemoryOffsetFix;
        _mappedMemoryOffset = mappedRangeOffset;
        _mappedMemorySize   = mappedRangeSize;

        return _mappedMemoryPtr;
    }

    /// <summary>
    /// If the Buffer was created with MemoryProperties with HostVisible flag set, then this methods map the buffer memory and returns pointer to this memory.
    /// Access to the memory is available only between MapMemory and UnmapMemory,
    /// so after using the mapped memory pointer, UnmapMemory must be called to unmap the GPU memory.
    /// </summary>
    /// <returns>IntPtr to the mapped memory.</returns>
    public nint GetMappedMemoryPtr(long offset, long size)
    {
        CheckIfDisposed();

        if (size < 0 || size > (long)BufferMemory.Size)
            throw new ArgumentOutOfRangeException(nameof(size), $"Requested size ({size}) is larger than the available memory ({BufferMemory.Size})");

        if (offset < 0 || offset + size > (long)BufferMemory.Size)
            throw new ArgumentOutOfRangeException(nameof(offset), $"Requested offset ({offset}) + size ({size}) than the available memory ({BufferMemory.Size})");

        if (BufferMemory.Size < BufferSize)
            throw new InvalidOperationException("The buffer's allocated BufferMemory size is smaller than the buffer's size. This is not allowed when mapping a range of the memory buffer");

        if (!IsHostVisible)
            throw new InvalidOperationException($"GetMappedMemoryPtr can only be called on HostVisible memory. Memory flags are: {BufferMemory.GetMemoryProperties(GpuDevice.PhysicalDeviceDetails)}");
        
        ulong mappedRangeOffset = (ulong)offset + BufferMemory.MemoryOffset;
        ulong mappedRangeSize   = (ulong)size;
        
        if (_mappedMemoryPtr != (nint)0)
        {
            if (IsPersistentlyMapped)
            {
                // If IsPersistentlyMapped then we map the memory only on CTOR and always return the pointer from the created mapped memory

                if (offset != 0)
                    throw new ArgumentOutOfRangeException(nameof(offset), "When using GetMappedMemoryPtr(offset, size) on a buffer is is persistently mapped, then the complete buffers mapped memory must be used (offset must be 0 and size must be equal to the size of the complete buffer.");

                if (mappedRangeSize != _mappedMemorySize)
                    throw new ArgumentOutOfRangeException(nameof(size), "When using GetMappedMemoryPtr(offset, size) on a buffer is is persistently mapped, then the complete buffers mapped memory must be used (offset must be 0 and size must be equal to the size of the complete buffer.");
            }

            // if size and offset did not change, use the old pointer
            if (mappedRangeSize == _mappedMemorySize && mappedRangeOffset == _mappedMemoryOffset)
                return _mappedMemoryPtr;


            // This can happen if we have GPU allocated larger memory block then the used buffer size.
            // In this case we need to unmap the old memory area and map a new one
            UnmapMemory();
        }

        int mappedMemoryOffsetFix;
        if (IsNonCoherentMemory)
        {
            ulong originalMappedRangeOffset = mappedRangeOffset;

            // According to documentation, the offset and size of the mapped memory range must be a multiple of the nonCoherentAtomSize;
            // Because of this, we need to increase the allocated range (offset is lower and size is higher) so we get multiple of nonCoherentAtomSize
            // More info: https://vkguide.dev/docs/extra-chapter/multithreading/
            FixNonCoherentMemoryRange(ref mappedRangeOffset, ref mappedRangeSize);

            // Since the offset is now lower, we need to offset the returned pointer
            mappedMemoryOffsetFix = (int)(originalMappedRangeOffset - mappedRangeOffset);
        }
        else
        {
            mappedMemoryOffsetFix = 0;
        }

        var mappedMemoryPtr = BufferMemory.GpuMemory.MapMemory(mappedRangeOffset, mappedRangeSize);
        _mappedMemoryPtr   = (nint)mappedMemoryPtr + mappedMemoryOffsetFix;
        _mappedMemoryOffset = mappedRangeOffset;
        _mappedMemorySize   = mappedRangeSize;

        return _mappedMemoryPtr;
    }

    /// <summary>
    /// Function that returns Span for mapped memory.
    /// </summary>
    /// <typeparam name="T">Type of the span items</typeparam>
    /// <returns>Span</returns>
    public Span<T> GetMappedMemorySpan<T>()
        where T: unmanaged
    {
        nint mappedMemoryPtr = GetMappedMemoryPtr();

        int itemsCount = (int)_mappedMemorySize / Unsafe.SizeOf<T>();

        return new Span<T>(mappedMemoryPtr.ToPointer(), itemsCount);
    }

    /// <summary>
    /// Function that returns Span for mapped memory. This function is considered as a low-level function and should be used with caution!
    /// The requested offset and size MUST be in range of BufferMemory.Size (since the offset and size can be adjusted to be multiple of software's nonCoherentAtomSize),
    /// This is unlike GetMappedMemory() where the requested range must be in range of the actual buffer.
    /// </summary>
    /// <typeparam name="T">Type of the span items</typeparam>
    /// <returns>Span</returns>
    public Span<T> GetMappedMemorySpan<T>(long offset, long size)
        where T: unmanaged 
    {
        nint mappedMemoryPtr;

        if (IsPersistentlyMapped)
        {
            if (size < 0 || size > (long)BufferMemory.Size)
                throw new ArgumentOutOfRangeException(nameof(size), $"Requested size ({size}) is larger than the available memory ({BufferMemory.Size})");

            if (offset < 0 || offset + size > (long)BufferMemory.Size)
                throw new ArgumentOutOfRangeException(nameof(offset), $"Requested offset ({offset}) + size ({size}) than the available memory ({BufferMemory.Size})");

            mappedMemoryPtr = IntPtr.Add(GetMappedMemoryPtr(), (int)offset);
        }
        else
        {
            mappedMemoryPtr = GetMappedMemoryPtr(offset, size);
        }

        int itemSize = Unsafe.SizeOf<T>();
        int itemsCount = (int)(size  / itemSize);

        return new Span<T>(mappedMemoryPtr.ToPointer(), itemsCount);
    }

    /// <summary>
    /// Unmaps the Gpu memory mapped with GetMappedMemoryPtr function
    /// </summary>
    public void UnmapMemory()
    {
        if (_mappedMemoryPtr == (nint)0)
            return;

        CheckIfDisposed();

        if (IsPersistentlyMapped)
            throw new InvalidOperationException($"Cannot call UnmapMemory when IsPersistentlyMapped is set to true");

        if (GpuDevice != null && GpuDevice.Device.IsNotNull() && BufferMemory.DeviceMemory.IsNotNull())
            BufferMemory.GpuMemory.UnmapMemory();

        _mappedMemoryPtr    = (nint)0;
        _mappedMemorySize   = 0;
        _mappedMemoryOffset = 0;
    }


    /// <summary>
    /// Writes the items from the data array to the CPU mapped GpuBuffer as specified number of its items.  
    /// </summary>
    /// <typeparam name="T">unmanged type of the provided array's items</typeparam>
    public void WriteToBuffer<T>(T[] data)
        where T: unmanaged
    {
        if (data == null || data.Length == 0)
            return;

        int dataSize = Unsafe.SizeOf<T>() * data.Length;
        WriteToBufferInternal<T>(data, dataSize);
    }

    /// <summary>
    /// Writes the items from the data array to the CPU mapped GpuBuffer as specified number of its items.  
    /// </summary>
    /// <typeparam name="T">unmanged type of the provided array's items</typeparam>
    /// <param name="data">array of items to write to the buffer.</param>
    /// <param name="dataItemsCount">number of items in the data array that will be written to the buffer; this number can be lower than the number of items in the data array.</param>
    /// <param name="bufferDataOffset">offset of the buffer's data (in bytes) that defines the starting location in the buffer.</param>
    public void WriteToBuffer<T>(T[] data, int dataItemsCount, int bufferDataOffset = 0)
        where T : unmanaged
    {
        if (data == null || data.Length == 0)
            return;

        if (bufferDataOffset < 0)
            throw new ArgumentOutOfRangeException(nameof(bufferDataOffset));

        if (dataItemsCount < 0)
            throw new ArgumentOutOfRangeException(nameof(dataItemsCount));

        if (dataItemsCount > data.Length)
            throw new ArgumentOutOfRangeException(nameof(dataItemsCount));


        var dataOnlySize = Unsafe.SizeOf<T>() * dataItemsCount;
        if (bufferDataOffset + dataOnlySize > BufferSize)
            throw new ArgumentOutOfRangeException(nameof(dataItemsCount), "dataItemsCount is too large (larger than bufferSize - bufferDataOffset)");


        var span = new Span<T>(data);

        if (dataItemsCount < data.Length)
            span = span.Slice(start: 0, length: dataItemsCount);
        
        var gpuBufferSpan = GetMappedMemorySpan<T>(bufferDataOffset, dataOnlySize);

        try
        {
            span.CopyTo(gpuBufferSpan);

            if (IsNonCoherentMemory)
                FlushNonCoherentMemory();
        }
        finally
        {
            // UnmapMemory is required if we do not use IsPersistentlyMapped
            if (!IsPersistentlyMapped)
                UnmapMemory();
        }

        Interlocked.Increment(ref GpuDevice.HostVisibleBufferCount);
        Interlocked.Add(ref GpuDevice.HostVisibleBufferBytes, dataOnlySize);
    }

    /// <summary>
    /// Writes the items from the data ReadOnlySpan to the CPU mapped GpuBuffer as specified number of its items.  
    /// </summary>
    /// <typeparam name="T">unmanged type of the provided array's items</typeparam>
    public void WriteToBuffer<T>(ReadOnlySpan<T> data)
        where T : unmanaged
    {
        if (data.Length == 0)
            return;

        int dataSize = Unsafe.SizeOf<T>() * data.Length;
        WriteToBufferInternal(data, dataSize);
    }

    /// <summary>
    /// Writes the items from the data Span buffer to the CPU mapped GpuBuffer buffer as specified number of its items.  
    /// </summary>
    /// <typeparam name="T">unmanged type of the provided array's items</typeparam>
    /// <param name="data">array of items to write to the buffer.</param>
    /// <param name="bufferDataOffset">offset of the buffer's data (in bytes) that defines the starting location in the buffer.</param>
    public void WriteToBuffer<T>(Span<T> data, int bufferDataOffset)
        where T: unmanaged
    {
        WriteToBuffer((ReadOnlySpan<T>)data, bufferDataOffset);
    }

    /// <summary>
    /// Writes the items from the data Span buffer to the CPU mapped GpuBuffer buffer as specified number of its items.  
    /// </summary>
    /// <typeparam name="T">unmanged type of the provided array's items</typeparam>
    public void WriteToBuffer<T>(Span<T> data)
        where T: unmanaged
    {
        if (data.Length == 0)
            return;

        int dataSize = Unsafe.SizeOf<T>() * data.Length;
        WriteToBufferInternal<T>(data, dataSize);
    }

    /// <summary>
    /// Writes the items from the data ReadOnlySpan to the CPU mapped GpuBuffer as specified number of its items.  
    /// </summary>
    /// <typeparam name="T">unmanged type of the provided array's items</typeparam>
    /// <param name="data">array of items to write to the buffer.</param>
    /// <param name="bufferDataOffset">offset of the buffer's data (in bytes) that defines the starting location in the buffer.</param>
    public void WriteToBuffer<T>(ReadOnlySpan<T> data, int bufferDataOffset)
        where T : unmanaged
    {
        if (data.IsEmpty || data.Length == 0)
            return;

        if (bufferDataOffset < 0)
            throw new ArgumentOutOfRangeException(nameof(bufferDataOffset));

        var dataSize = Unsafe.SizeOf<T>() * data.Length;
        if (dataSize > BufferSize)
            throw new SharpEngineException($"Data to write to the buffer is too large: {BufferSize} (max allowed size is {dataSize})");


        if (bufferDataOffset + dataSize > BufferSize)
            throw new ArgumentOutOfRangeException(nameof(bufferDataOffset), "bufferDataOffset + data size is too large (larger than bufferSize)");


        var gpuBufferSpan = GetMappedMemorySpan<T>(bufferDataOffset, dataSize);

        try
        {
            data.CopyTo(gpuBufferSpan);

            if (IsNonCoherentMemory)
                FlushNonCoherentMemory();
        }
        finally
        {
            // UnmapMemory is required if we do not use IsPersistentlyMapped
            if (!IsPersistentlyMapped)
                UnmapMemory();
        }

        Interlocked.Increment(ref GpuDevice.HostVisibleBufferCount);
        Interlocked.Add(ref GpuDevice.HostVisibleBufferBytes, dataSize);
    }

    /// <summary>
    /// Writes the items from the SimpleBuffer to the CPU mapped GpuBuffer as specified number of its items.  
    /// </summary>
    /// <typeparam name="T">unmanged type of the provided array's items</typeparam>
    public void WriteToBuffer<T>(scoped ref T data)
        where T : unmanaged
    {
        var dataSize = Unsafe.SizeOf<T>(); 
        if (dataSize > BufferSize)
            throw new SharpEngineException($"Data to write to the buffer is too large: {BufferSize} (max allowed size is {dataSize})");

        Span<T> gpuBufferSpan;

        // If there is enough space, then instead of unmapping and mapping GPU memory, we keep it mapped and just enlarge the length of the span
        if (dataSize + 16 < BufferSize)
            gpuBufferSpan = GetMappedMemorySpan<T>(offset: 0, size: dataSize);
        else
            gpuBufferSpan = GetMappedMemorySpan<T>(); // Get complete mapped memory

        try
        {
            gpuBufferSpan[0] = data;

            if (IsNonCoherentMemory)
                FlushNonCoherentMemory();
        }
        finally
        {
            // UnmapMemory is required if we do not use IsPersistentlyMapped
            if (!IsPersistentlyMapped)
                UnmapMemory();
        }

        Interlocked.Increment(ref GpuDevice.HostVisibleBufferCount);
        Interlocked.Add(ref GpuDevice.HostVisibleBufferBytes, dataSize);
    }

    /// <summary>
    /// Writes the items from the SimpleBuffer to the CPU mapped GpuBuffer as specified number of its items.  
    /// </summary>
    /// <typeparam name="T">unmanged type of the provided array's items</typeparam>
    /// <param name="data">array of items to write to the buffer.</param>
    /// <param name="bufferDataOffset">offset of the buffer's data (in bytes) that defines the starting location in the buffer.</param>
    public void WriteToBuffer<T>(scoped ref T data, int bufferDataOffset)
        where T : unmanaged
    {
        var dataSize = Unsafe.SizeOf<T>();
        if (dataSize > BufferSize)
            throw new SharpEngineException($"Data to write to the buffer is too large: {BufferSize} (max allowed size is {dataSize})");

        if (bufferDataOffset + dataSize > BufferSize)
            throw new ArgumentOutOfRangeException(nameof(bufferDataOffset), "bufferDataOffset + data size is too large (larger than bufferSize)");

        var gpuBufferSpan = GetMappedMemorySpan<T>(bufferDataOffset, dataSize);

        try
        {
            gpuBufferSpan[0] = data;

            if (IsNonCoherentMemory)
                FlushNonCoherentMemory();
        }
        finally
        {
            // UnmapMemory is required if we do not use IsPersistentlyMapped
            if (!IsPersistentlyMapped)
                UnmapMemory();
        }

        Interlocked.Increment(ref GpuDevice.HostVisibleBufferCount);
        Interlocked.Add(ref GpuDevice.HostVisibleBufferBytes, dataSize);
    }

    /// <summary>
    /// Writes the items from the data array to the CPU mapped GpuBuffer.
    /// </summary>
    public Task<GpuBuffer> WriteToBufferAsync<T>(T[] data)
        where T: unmanaged
    {
        var tcsCompletion = new TaskCompletionSource<GpuBuffer>();
        
        WriteToBufferAsync(data, bufferDataUploadedCallback: gpuBuffer =>
        {
            tcsCompletion.SetResult(gpuBuffer);
        });

        return tcsCompletion.Task;
    }

    /// <summary>
    /// Writes the items from the data array to the CPU mapped GpuBuffer.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="bufferDataUploadedCallback">Action to call when the data were actually uploaded to the GPU</param>
    public void WriteToBufferAsync<T>(T[] data, Action<GpuBuffer>? bufferDataUploadedCallback)
        where T: unmanaged
    {
        CheckIfDisposed();

        ArgumentNullException.ThrowIfNull(data);

        if (data.Length == 0)
            throw new ArgumentException("data.Length must be larger than 0", nameof(data));

        var dataSize = data.Length * Unsafe.SizeOf<T>();

        if (dataSize > BufferSize)
            throw new ArgumentException($"Data size to write to the buffer is larger (larger than bufferSize)\nData size: {dataSize}\nBuffer size: {BufferSize}");


        GpuDevice.CheckIsOnMainThread();

        var gpuBufferAddDataAction = new BufferUploadOperation(GCHandle.Alloc(data, GCHandleType.Pinned), dataSize, this, null, bufferDataUploadedCallback);
        IsDataWritePostponed = true;
        GpuDevice.UploadBackgroundResource(gpuBufferAddDataAction);
    }

    /// <summary>
    /// Copies the data from the current host visible GpuBuffer to the specified destinationBuffer buffer. Optionally, a size can be specified to copy only a portion of the data.
    /// </summary>
    /// <param name="destinationBuffer">The destination buffer to which the data will be copied.</param>
    /// <param name="size">The number of bytes to copy. If this parameter is 0, the entire data from the current buffer will be copied. The default value is 0.</param>
    /// <remarks>
    /// This function performs an immediate copy command to transfer data between GPU buffers.
    /// </remarks>
    public void CopyToBuffer(GpuBuffer destinationBuffer, int size = 0)
    {
        GpuDevice.CopyBuffer(this, destinationBuffer, size);
    }

    private void WriteToBufferInternal<T0>(ReadOnlySpan<T0> data, int dataSize)
        where T0 : unmanaged
    {
        if (data.IsEmpty)
            return;

        if (dataSize > BufferSize)
            throw new SharpEngineException($"Data to write to the buffer is too large: {BufferSize} (max allowed size is {dataSize})");

        Span<T0> gpuBufferSpan;

        // If there is enough space, then instead of unmapping and mapping GPU memory, we keep it mapped and just enlarge the length of the span
        if (dataSize + 16 < BufferSize)
            gpuBufferSpan = GetMappedMemorySpan<T0>(offset: 0, size: dataSize);
        else
            gpuBufferSpan = GetMappedMemorySpan<T0>(); // Get complete mapped memory
        
        try
        {
            data.CopyTo(gpuBufferSpan);

            if (IsNonCoherentMemory)
                FlushNonCoherentMemory();
        }
        finally
        {
            // UnmapMemory is required if we do not use IsPersistentlyMapped
            if (!IsPersistentlyMapped)
                UnmapMemory();
        }

        Interlocked.Increment(ref GpuDevice.HostVisibleBufferCount);
        Interlocked.Add(ref GpuDevice.HostVisibleBufferBytes, dataSize);
    }

    /// <summary>
    /// Reads the data from the CPU mapped GpuBuffer buffer into the provided array.
    /// The number of items to read is provided by the amount of items in the data array.
    /// </summary>
    public void ReadFromBuffer<T>(T[] data)
        where T: unmanaged
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));
        
        var dataSize = Unsafe.SizeOf<T>() * data.Length;
        Span<T> gpuBufferSpan;

        // If there is enough space, then instead of unmapping and mapping GPU memory, we keep it mapped and just enlarge the length of the span
        if (dataSize + 16 < BufferSize)
            gpuBufferSpan = GetMappedMemorySpan<T>(offset: 0, size: dataSize);
        else
            gpuBufferSpan = GetMappedMemorySpan<T>(); // Get complete mapped memory

        
        try
        {
            if (IsNonCoherentMemory)
                InvalidateNonCoherentMemory();

            gpuBufferSpan.Slice(0, Math.Min(gpuBufferSpan.Length, data.Length)).CopyTo(data);
        }
        finally
        {
            // UnmapMemory is required if we do not use IsPersistentlyMapped
            if (!IsPersistentlyMapped)
                UnmapMemory();
        }
    }

    /// <summary>
    /// Reads the data from the CPU mapped GpuBuffer buffer into the provided Span.
    /// The number of items to read is provided by the length of the data Span.
    /// </summary>
    public void ReadFromBuffer<T>(Span<T> data)
        where T: unmanaged
    {
        var dataSize = Unsafe.SizeOf<T>() * data.Length;
        Span<T> gpuBufferSpan;

        // If there is enough space, then instead of unmapping and mapping GPU memory, we keep it mapped and just enlarge the length of the span
        if (dataSize + 16 < BufferSize)
            gpuBufferSpan = GetMappedMemorySpan<T>(offset: 0, size: dataSize);
        else
            gpuBufferSpan = GetMappedMemorySpan<T>(); // Get complete mapped memory

        
        try
        {
            if (IsNonCoherentMemory)
                InvalidateNonCoherentMemory();

            gpuBufferSpan.Slice(0, Math.Min(gpuBufferSpan.Length, data.Length)).CopyTo(data);
        }
        finally
        {
            // UnmapMemory is required if we do not use IsPersistentlyMapped
            if (!IsPersistentlyMapped)
                UnmapMemory();
        }
    }

    /// <summary>
    /// Reads the specified number of items from the CPU mapped GpuBuffer buffer into the provided array. 
    /// </summary>
    /// <typeparam name="T">Unmanaged data type contained in both buffers.</typeparam>
    /// <param name="data">Data array that will receive the read bytes.</param>
    /// <param name="dataItemsCount">Number of items read from the buffer; this value also defines the number of items written in the data array.</param>
    /// <param name="bufferDataOffset">Offset of the buffer's data (in bytes) that defines the starting location of the read operation in the buffer.</param>
    public void ReadFromBuffer<T>(T[] data, int dataItemsCount, int bufferDataOffset = 0)
        where T: unmanaged
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));
        
        if (bufferDataOffset < 0)
            throw new ArgumentOutOfRangeException(nameof(bufferDataOffset));
        
        if (dataItemsCount < 0)
            throw new ArgumentOutOfRangeException(nameof(dataItemsCount));

        if (data.Length < dataItemsCount)
            throw new ArgumentOutOfRangeException(nameof(dataItemsCount));

        var dataOnlySize = Unsafe.SizeOf<T>() * dataItemsCount;

        if (bufferDataOffset + dataOnlySize > BufferSize)
            throw new ArgumentOutOfRangeException(nameof(dataItemsCount), "bufferDataOffset + data size is too large (larger than bufferSize)");

        var gpuBufferSpan = GetMappedMemorySpan<T>(bufferDataOffset, dataOnlySize);
        
        try
        {
            if (IsNonCoherentMemory)
                InvalidateNonCoherentMemory();

            gpuBufferSpan.CopyTo(data);
        }
        finally
        {
            // UnmapMemory is required if we do not use IsPersistentlyMapped
            if (!IsPersistentlyMapped)
                UnmapMemory();
        }
    }

    /// <summary>
    /// Reads the items from the specified location in the CPU mapped GpuBuffer buffer into the provided Span. 
    /// </summary>
    /// <typeparam name="T">Unmanaged data type contained in both buffers.</typeparam>
    /// <param name="data">Span that will receive the read items; its length defines the number of items read.</param>
    /// <param name="bufferDataOffset">Offset of the buffer's data (in bytes) that defines the starting location of the read operation in the buffer.</param>
    public void ReadFromBuffer<T>(Span<T> data, int bufferDataOffset)
        where T: unmanaged
    {
        if (data.IsEmpty)
            throw new ArgumentNullException(nameof(data));
        
        if (bufferDataOffset < 0)
            throw new ArgumentOutOfRangeException(nameof(bufferDataOffset));

        var dataOnlySize = Unsafe.SizeOf<T>() * data.Length;

        if (bufferDataOffset + dataOnlySize > BufferSize)
            throw new ArgumentOutOfRangeException(nameof(bufferDataOffset), "bufferDataOffset + data size is too large (larger than bufferSize)");

        var gpuBufferSpan = GetMappedMemorySpan<T>(bufferDataOffset, dataOnlySize);
        
        try
        {
            if (IsNonCoherentMemory)
                InvalidateNonCoherentMemory();

            gpuBufferSpan.CopyTo(data);
        }
        finally
        {
            // UnmapMemory is required if we do not use IsPersistentlyMapped
            if (!IsPersistentlyMapped)
                UnmapMemory();
        }
    }
    
    /// <summary>
    /// Reads a single items of the provided type from the CPU mapped GpuBuffer buffer.
    /// </summary>
    /// <typeparam name="T">Unmanaged data type contained in the buffer.</typeparam>
    public T ReadFromBuffer<T>()
        where T: unmanaged
    {
        T value;

        try
        {
            int dataSize = Unsafe.SizeOf<T>();
            Span<T> gpuBufferSpan;

            // If there is enough space, then instead of unmapping and mapping GPU memory, we keep it mapped and just enlarge the length of the span
            if (dataSize + 16 < BufferSize)
                gpuBufferSpan = GetMappedMemorySpan<T>(offset: 0, size: dataSize);
            else
                gpuBufferSpan = GetMappedMemorySpan<T>(); // Get complete mapped memory

            if (IsNonCoherentMemory)
                InvalidateNonCoherentMemory();

            value = gpuBufferSpan[0];
        }
        finally
        {
            // UnmapMemory is required if we do not use IsPersistentlyMapped
            if (!IsPersistentlyMapped)
                UnmapMemory();
        }

        return value;
    }

    /// <summary>
    /// Reads a single items of the provided type from the specified location in the CPU mapped GpuBuffer buffer.
    /// </summary>
    /// <typeparam name="T">Unmanaged data type contained in the buffer.</typeparam>
    public T ReadFromBuffer<T>(int bufferDataOffset)
        where T: unmanaged
    {
        if (bufferDataOffset < 0)
            throw new ArgumentOutOfRangeException(nameof(bufferDataOffset));

        T value;

        int dataSize = Unsafe.SizeOf<T>();

        if (bufferDataOffset + dataSize > BufferSize)
            throw new ArgumentOutOfRangeException(nameof(bufferDataOffset), "bufferDataOffset + data size is too large (larger than bufferSize)");

        var gpuBufferSpan = GetMappedMemorySpan<T>(bufferDataOffset, dataSize);

        try
        {
            if (IsNonCoherentMemory)
                InvalidateNonCoherentMemory();

            value = gpuBufferSpan[0];
        }
        finally
        {
            // UnmapMemory is required if we do not use IsPersistentlyMapped
            if (!IsPersistentlyMapped)
                UnmapMemory();
        }

        return value;
    }



    /// <summary>
    /// Flushes non-coherent memory.
    /// </summary>
    public void FlushNonCoherentMemory()
    {
        if (_mappedMemorySize == 0)
            throw new InvalidOperationException("FlushNonCoherentMemory can be called only when the memory is mapped memory (after calling GetMappedMemoryPtr)");

        var mappedMemoryRange = new MappedMemoryRange()
        {
            SType  = StructureType.MappedMemoryRange,
            Memory = BufferMemory.DeviceMemory,
            Offset = _mappedMemoryOffset, // If the buffer is created by using GpuMemoryAllocator and isDedicatedAllocation is false, then the _mappedMemoryOffset will be in global range
            Size   = _mappedMemorySize,
        };

        Log.LogAndCheckResult(GpuDevice.Vk.FlushMappedMemoryRanges(GpuDevice.Device, 1, in mappedMemoryRange), LogSource, "Vk.FlushMappedMemoryRanges");
    }

    /// <summary>
    /// Invalidates non-coherent memory.
    /// </summary>
    public void InvalidateNonCoherentMemory()
    {
        if (_mappedMemorySize == 0)
            throw new InvalidOperationException("InvalidateNonCoherentMemory can be called only when the memory is mapped memory (after calling GetMappedMemoryPtr)");

        var mappedMemoryRange = new MappedMemoryRange()
        {
            SType  = StructureType.MappedMemoryRange,
            Memory = BufferMemory.DeviceMemory,
            Offset = _mappedMemoryOffset,
            Size   = _mappedMemorySize
        };

        Log.LogAndCheckResult(GpuDevice.Vk.InvalidateMappedMemoryRanges(GpuDevice.Device, 1, in mappedMemoryRange), LogSource, "Vk.InvalidateMappedMemoryRanges");
    }

    /// <summary>
    /// Per spec: "Non-Coherent memory areas must be a multiple of nonCoherentAtomSize"
    /// We increase offset and size so we get multiple of nonCoherentAtomSize
    /// More info: https://vkguide.dev/docs/extra-chapter/multithreading/
    /// </summary>
    /// <param name="offset"></param>
    /// <param name="size"></param>
    private void FixNonCoherentMemoryRange(ref ulong offset, ref ulong size)
    {
        var nonCoherentAtomSize = GpuDevice.PhysicalDeviceDetails.DeviceProperties.Limits.NonCoherentAtomSize;

        var remainder = offset % nonCoherentAtomSize;
        if (remainder > 0)
        {
            offset -= remainder;
            size   += remainder; // It will be offseted on GetMappedMemoryPtr
        }

        remainder = size % nonCoherentAtomSize;
        if (remainder > 0)
            size += nonCoherentAtomSize - remainder;
    }

    public override string ToString()
    {
        var disposedText = IsDisposed ? " **Disposed**" : "";
        return string.Create(CultureInfo.InvariantCulture, $"GpuBuffer (Id: {Id}, Name: \"{Name ?? ""}\"){disposedText} with {ItemsCount:## ### ##0} items of {ItemType.Name} type, BufferSize: {BufferSize:## ### ##0}, Buffer Handle: 0x{Buffer.Handle:X8}");
    }


    protected override void Dispose(bool disposing)
    {
        try
        {
            var vulkanDevice = GpuDevice;
            if (vulkanDevice == null || vulkanDevice.Device.IsNull() || vulkanDevice.IsDisposed)
            {
                // If the device was already disposed, just exit
                // When the whole GpuDevice is disposed it will call FreeAllocatedMemoryBlocks at the end of the DeviceWaitIdle call
                return;
            }

            var buffer = Buffer;
            var gpuMemory = BufferMemory;


            // Dispose buffer
            if (buffer.Handle != 0)
            {
                vulkanDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(buffer.Handle, typeof(Telrabex.Vulkan.Buffer));
                Buffer = Telrabex.Vulkan.Buffer.Null;
            }


            // Free memory
            if (!gpuMemory.IsDisposed)
            {
                if (gpuMemory.DeviceMemory.IsNotNull()) // null or offset should not be possible here
                {
                    vulkanDevice.FreeMemoryBlockOnMainThreadAfterFrameRendered(gpuMemory);
                    gpuMemory.MarkDisposed();
                }
            }
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        CheckAndDispose(true);
    }
}
