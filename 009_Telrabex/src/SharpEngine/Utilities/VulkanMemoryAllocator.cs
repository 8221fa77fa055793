using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Allocates memory objects.
/// </summary>
/// <remarks>
/// <para>
/// Allocation and deallocation of DeviceMemory objects (vkAllocateMemory/vkFreeMemory) is an expensive operation that
/// should be avoided especially when frequent, short-lived allocations are required as when some per-frame resources are being
/// updated. This is where it becomes important to suballocate memory.
/// </para>
/// <para>
/// The allocator keeps a list of currently allocated memory blocks for each memory type from which the desired
/// ranges are suballocated. When a DeviceMemory block becomes empty, it is not immediately
/// freed but can be kept for a number of frames, so that allocations and deallocations are amortized
/// over longer periods.
/// </para>
/// </remarks>
public partial class VulkanMemoryAllocator : Core.GpuDeviceComponent, IVulkanMemoryAllocator
{
    private int _initialBufferMemoryBlockSize;
    private int _initialImageMemoryBlockSize;
    private int _maxAllocatedMemoryBlockSize;

    private long _totalAllocatedMemory;
    private long _peakAllocatedMemory;
    private int _totalAllocationsCount;
    private uint _maxVulkanMemoryAllocationsCount;
    private bool _storeDisposedAllocationsData;

    [ThreadStatic]
    private static bool gNeedToFreeMemoryInBackgroundThread;
    private int  _sharedMemoryBlocksCount;
    private int  _dedicatedMemoryBlocksCount;

    private static readonly string SourceName = typeof(VulkanMemoryAllocator).FullName;
    private readonly List<MemoryBlockEntry?> _dedicatedMemoryBlockDatas;
    private readonly List<MemoryBlockEntry?> _sharedMemoryBlockDatas;
    private readonly Device       _device;
    private readonly Vulkan.PhysicalDeviceDetails _physicalDeviceDetails;
    private          OutOfMemoryEventArgs?        _outOfMemoryEventArgs;
    const            int                          HeapKeyOrderOfMagnitude = 10000;

    /// <summary>
    /// The allocator allocates new DeviceMemory blocks of this size using vkAllocateMemory.
    /// Allocator will initially try to allocate blocks with this size and it will try to allocate increasingly larger block sizes until allocation is successful.
    /// It will increase InitialMemoryBlockSize x 2, then x 4, and until InitialMemoryBlockSize x 2^n until maximum memory block size is reached (MaxAllocatedMemoryBlockSize).
    /// When image is allocated that requires more memory, the size will be 'aligned' to the InitialMemoryBlockSize.
    /// </summary>
    public int InitialBufferMemoryBlockSize
    {
        get => _initialBufferMemoryBlockSize;
        set => _initialBufferMemoryBlockSize = value;
    }

    /// <summary>
    /// The allocator allocates new DeviceMemory-Image blocks of this size using vkAllocateMemory.
    /// Allocator will initially try to allocate blocks with this size and it will try to allocate increasingly larger block sizes until allocation is successful.
    /// It will increase InitialMemoryBlockSize x 2, then x 4, and until InitialMemoryBlockSize x 2^n until maximum memory block size is reached (MaxAllocatedMemoryBlockSize).
    /// When image is allocated that requires more memory, the size will be 'aligned' to the InitialMemoryBlockSize.
    /// </summary>
    public int InitialImageMemoryBlockSize
    {
        get => _initialImageMemoryBlockSize;
        set => _initialImageMemoryBlockSize = value;
    }

    /// <summary>
    /// The maximum block size allocated using vkAllocateMemory.
    /// <para>If a new allocations is larger than the requested block size then a dedicated memory is created for the allocation.</para>
    /// </summary>
    public int MaxAllocatedMemoryBlockSize
    {
        get => _maxAllocatedMemoryBlockSize;
        set => _maxAllocatedMemoryBlockSize = value;
    }

    /// <summary>
    /// Gets the total allocated memory.
    /// </summary>
    public long TotalAllocatedMemory
    {
        get => _totalAllocatedMemory;
        private set => _totalAllocatedMemory = value;
    }

    /// <summary>
    /// Gets the peak allocated memory (the memory size that was at one point the highest)
    /// </summary>
    public long PeakAllocatedMemory
    {
        get => _peakAllocatedMemory;
        private set => _peakAllocatedMemory = value;
    }

    /// <summary>
    /// Gets the total allocations count.
    /// </summary>
    public int TotalAllocationsCount
    {
        get => _totalAllocationsCount;
        private set => _totalAllocationsCount = value;
    }

    /// <summary>
    /// Gets the maximum vulkan memory allocations count that is set on the current GPU device.
    /// </summary>
    /// <remarks>
    /// When TotalAllocationsCount reaches MaxVulkanMemoryAllocationsCount, the AllocateMemory methods throw an exception.
    /// </remarks>
    public uint MaxVulkanMemoryAllocationsCount
    {
        get => _maxVulkanMemoryAllocationsCount;
        private set => _maxVulkanMemoryAllocationsCount = value;
    }

    /// <summary>
    /// Gets or sets a bool that define if disposed memory objects are stored.
    /// <para>This can be useful when debugging the code.</para>
    /// </summary>
    public bool StoreDisposedAllocationsData
    {
        get => _storeDisposedAllocationsData;
        set => _storeDisposedAllocationsData = value;
    }

    #region Constructor
    private VulkanMemoryAllocator(Vulkan.VulkanDevice vulkanDevice)
        : base(vulkanDevice, null)
    {
        if (vulkanDevice.Device.IsNull())
            throw new ArgumentException(Texts.GpuWidthNullVulkanDeviceErrorMessage);
        if (vulkanDevice.PhysicalDeviceDetails == null)
            throw new ArgumentException(Texts.GpuWidthNullVulkanPhysicalDeviceErrorMessage);

        _device = vulkanDevice.Device;
        _physicalDeviceDetails = vulkanDevice.PhysicalDeviceDetails;

        MaxVulkanMemoryAllocationsCount = _physicalDeviceDetails.DeviceProperties.Limits.MaxMemoryAllocationCount;

        _dedicatedMemoryBlockDatas = [];
        _sharedMemoryBlockDatas = [];

        InitialBufferMemoryBlockSize = EngineRuntimeOptions.InitialBufferMemoryBlockSize;
        InitialImageMemoryBlockSize  = EngineRuntimeOptions.InitialImageMemoryBlockSize;
        MaxAllocatedMemoryBlockSize  = EngineRuntimeOptions.MaxAllocatedMemoryBlockSize;
    }

    /// <summary>
    /// Factory method for VulkanMemoryAllocator
    /// </summary>
    /// <param name="vulkanDevice"></param>
    /// <returns></returns>
    public static (VulkanMemoryAllocator, DisposeToken) Create(Vulkan.VulkanDevice vulkanDevice)
    {
        var x = new VulkanMemoryAllocator(vulkanDevice);
        return (x, new DisposeToken(x.DisposeWrapper));
    }

    private void DisposeWrapper()
        => CheckAndDispose(true);
    #endregion

    #region AllocateMemory methods

    /// <summary>
    /// Allocate memory for the specified image that is already created (vkCreateImage called), but does not have any memory allocated yet (vkAllocateMemory was not called).
    /// </summary>
    /// <param name="image">valid image that does not have allocated memory (is in created state)</param>
    /// <param name="memoryProperties">memory properties</param>
    /// <param name="isDedicatedAllocation">true to allocate the image in a dedicated memory (just for the specified image)</param>
    /// <param name="name">optional name that is used in logs</param>
    /// <returns></returns>
    public VulkanMemoryInfo AllocateMemory(Image image, MemoryPropertyFlags memoryProperties, bool isDedicatedAllocation = false, string? name = null)
    {
        MemoryRequirements imageMemoryRequirements;
        unsafe
        {
            GpuDevice.Vk.GetImageMemoryRequirements(_device, image, &imageMemoryRequirements);
        }

        if (imageMemoryRequirements.Size > EngineRuntimeOptions.ImageDedicatedMemoryAllocationThreshold)
            return AllocateMemory(image, memoryProperties, true, ExternalMemoryHandleTypeFlags.None, name: name);

        return AllocateMemory(imageMemoryRequirements, memoryProperties, true, isDedicatedAllocation, name);
    }

    /// <summary>
    /// Allocate memory for the specified buffer that is already created (vkCreateBuffer called), but does not have any memory allocated yet (vkAllocateMemory was not called).
    /// </summary>
    /// <param name="buffer">valid buffer that does not have allocated memory (is in created state)</param>
    /// <param name="memoryProperties">memory</param>
    /// <param name="isDedicatedAllocation">true to allocate the buffer in a dedicated memory (just for the specified buffer)</param>
    /// <param name="name">optional name that is used in logs</param>
    /// <returns></returns>
    public VulkanMemoryInfo AllocateMemory(Telrabex.Vulkan.Buffer buffer, MemoryPropertyFlags memoryProperties, bool isDedicatedAllocation = false, string? name = null)
    {
        MemoryRequirements bufferMemoryRequirements;
        unsafe
        {
            GpuDevice.Vk.GetBufferMemoryRequirements(_device, buffer, &bufferMemoryRequirements);
        }

        return AllocateMemory(bufferMemoryRequirements, memoryProperties, false, isDedicatedAllocation, name);
    }

    /// <summary>
    /// AllocateMemory method that is called from AllocateMemory methods that allocate memory for buffers or images.
    /// </summary>
    /// <param name="memoryRequirements">memory requirements of the buffer or image that is created before calling AllocateMemory</param>
    /// <param name="memoryProperties">memory properties</param>
    /// <param name="isImage">True if memoryRequirements are from image</param>
    /// <param name="isDedicatedAllocation">Use True to allocate a dedicated memory for the specified buffer or image</param>
    /// <param name="name">optional name that can be used for debugging</param>
    /// <returns></returns>
    public VulkanMemoryInfo AllocateMemory(MemoryRequirements memoryRequirements, MemoryPropertyFlags memoryProperties, bool isImage, bool isDedicatedAllocation = false, string? name = null)
    {
        // calculate allocationSize and alignment
        var allocationSize   = (uint)memoryRequirements.Size;
        var memoryTypeBits   = memoryRequirements.MemoryTypeBits;
        var resMemoryTypeIdx = getMemoryTypeIndex(memoryTypeBits, memoryProperties, ref allocationSize);

        return AllocateMemory(allocationSize,
                              (uint)resMemoryTypeIdx,
                              (int)memoryRequirements.Alignment,
                              memoryProperties,
                              isImage: isImage,
                              isDedicatedAllocation: isDedicatedAllocation,
                              memoryTypeBits: memoryTypeBits,
                              name: name);
    }

    /// <summary>
    /// Allocates memory for a buffer or an image.
    /// </summary>
    /// <param name="allocationSize"></param>
    /// <param name="memoryTypeIndex"></param>
    /// <param name="alignment"></param>
    /// <param name="memoryProperties"></param>
    /// <param name="isImage"></param>
    /// <param name="isDedicatedAllocation"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    public VulkanMemoryInfo AllocateMemory(uint allocationSize, uint memoryTypeIndex, int alignment, MemoryPropertyFlags memoryProperties,
                                           bool isImage, bool isDedicatedAllocation = false, string? name = null)
    {
        return AllocateMemory(allocationSize, memoryTypeIndex, alignment, memoryProperties,
                              isImage: isImage,
                              isDedicatedAllocation: isDedicatedAllocation,
                              memoryTypeBits: 0,
                              name: name);
    }

    /// <summary>
    /// Allocates memory for a buffer or an image.
    /// </summary>
    /// <param name="allocationSize"></param>
    /// <param name="memoryTypeIndex"></param>
    /// <param name="alignment"></param>
    /// <param name="memoryProperties"></param>
    /// <param name="isImage"></param>
    /// <param name="isDedicatedAllocation"></param>
    /// <param name="memoryTypeBits"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    public VulkanMemoryInfo AllocateMemory(uint allocationSize, uint memoryTypeIndex, int alignment, MemoryPropertyFlags memoryProperties,
                                           bool isImage, bool isDedicatedAllocation, uint memoryTypeBits, string? name = null)
    {
        return allocateMemory(allocationSize, memoryTypeIndex, alignment, memoryProperties,
                              isImage: isImage,
                              isDedicatedAllocation: isDedicatedAllocation,
                              memoryTypeBits: memoryTypeBits,
                              image: Image.Null,
                              exportMemoryHandleType: ExternalMemoryHandleTypeFlags.None,
                              name: name);
    }

    // This allocateMemory method is called by all AllocateMemory methods
    // - for buffers from AllocateMemory(Buffer buffer, ...)
    // - for images from AllocateMemory(Image image, ...)
    private VulkanMemoryInfo allocateMemory(uint allocationSize, uint memoryTypeIndex, int alignment, MemoryPropertyFlags memoryProperties,
                                            bool isImage, bool isDedicatedAllocation, uint memoryTypeBits, Image image,
                                            ExternalMemoryHandleTypeFlags exportMemoryHandleType,
                                            string? name = null)
    {
        VulkanMemoryInfo vulkanMemoryInfo;
        lock (this)
        {
            if (TotalAllocationsCount >= MaxVulkanMemoryAllocationsCount)
                throw new SharpEngineException($"Vulkan's maximum memory allocation count ({MaxVulkanMemoryAllocationsCount}) reached. Global memory manager must be improved to handle a smaller number of memory allocations.");


            // Ensure MinAlignment is set
            alignment = Math.Max(alignment, HeapAllocator.MinAlignment);


            (MemoryBlockEntry memoryBlockDatasList, int memoryBlockDatasListIndex) = findOrCreateMemoryBlockDatasList(memoryTypeIndex, allocationSize, alignment, memoryProperties,
                                                                                                                     isImage, isDedicatedAllocation, memoryTypeBits, image, exportMemoryHandleType, name);

            // Reset frames count from last time the memory block was unused
            // This ensures that we will not release memory that we want to use in the next frame
            if (memoryBlockDatasList.UnusedFrames > 0)
                memoryBlockDatasList.UnusedFrames = 0;


            if (memoryBlockDatasList.Allocator == null) // dedicated memory allocation
            {
                vulkanMemoryInfo = new VulkanMemoryInfo(this, memoryBlockDatasListIndex, memoryBlockDatasList.Memory, memoryOffset: 0,
                                                        size: memoryBlockDatasList.Size, memoryTypeIndex: (int)memoryTypeIndex, name);
            }
            else // suballocatd memory
            {
                var allocResult = memoryBlockDatasList.Allocator.Alloc(allocationSize, name, out var allocOffset);

                if (!allocResult)
                    throw new SharpEngineException("Could not sub-allocate memory in the HeapAllocator. This should never happen as HeapAllocator is not limited by the allocation size.");

                vulkanMemoryInfo = new VulkanMemoryInfo(this, memoryBlockDatasListIndex, memoryBlockDatasList.Memory,
                                                        allocOffset, size: allocationSize, (int)memoryTypeIndex, name);
            }
        }

        return vulkanMemoryInfo;
    }

    /// <summary>
    /// Allocate memory for the specified image that is already created (vkCreateImage called), but does not have any memory allocated yet (vkAllocateMemory was not called).
    /// <para>When the device supports Vulkan 1.1, the image memory requirements also define if a dedicated allocation is preferred or required.</para>
    /// </summary>
    /// <param name="image">valid image that does not have allocated memory (is in created state)</param>
    /// <param name="memoryProperties">memory properties</param>
    /// <param name="isDedicatedAllocation">true to allocate the image in a dedicated memory (just for the specified image)</param>
    /// <param name="exportMemoryHandleType">type of the external memory handle that can be exported from the allocated memory</param>
    /// <param name="memorySizeAlignment">when bigger than 0, the allocation size is aligned to this value</param>
    /// <param name="name">optional name that is used in logs</param>
    /// <returns></returns>
    public VulkanMemoryInfo AllocateMemory(Image image, MemoryPropertyFlags memoryProperties, bool isDedicatedAllocation, ExternalMemoryHandleTypeFlags exportMemoryHandleType, int memorySizeAlignment = 0, string? name = null)
    {
        MemoryRequirements imageMemoryRequirements;
        unsafe
        {
            if (GpuDevice.PhysicalDeviceDetails.IsDeviceApiVersion_1_1)
            {
                var dedicatedRequirements = new MemoryDedicatedRequirements()
                {
                    SType = StructureType.MemoryDedicatedRequirements
                };

                var memoryRequirements2 = new MemoryRequirements2()
                {
                    SType = StructureType.MemoryRequirements2
                };

                var imageRequirementsInfo = new ImageMemoryRequirementsInfo2()
                {
                    SType = StructureType.ImageMemoryRequirementsInfo2,
                    Image = image
                };

                // When dedicated allocation is not requested, check if the driver prefers or requires it
                if (!isDedicatedAllocation)
                    memoryRequirements2.PNext = &dedicatedRequirements;

                GpuDevice.Vk.GetImageMemoryRequirements2(GpuDevice.Device, &imageRequirementsInfo, &memoryRequirements2);
                imageMemoryRequirements = memoryRequirements2.MemoryRequirements;

                if (!isDedicatedAllocation)
                    isDedicatedAllocation = dedicatedRequirements.PrefersDedicatedAllocation || dedicatedRequirements.RequiresDedicatedAllocation;
            }
            else
            {
                GpuDevice.Vk.GetImageMemoryRequirements(GpuDevice.Device, image, &imageMemoryRequirements);
            }
        }

        var allocationSize = (uint)imageMemoryRequirements.Size;
        var memoryTypeBits = imageMemoryRequirements.MemoryTypeBits;

        if (memorySizeAlignment > 0)
            allocationSize = (uint)MathUtils.Align(allocationSize, memorySizeAlignment);

        var resMemoryTypeIdx = getMemoryTypeIndex(memoryTypeBits, memoryProperties, ref allocationSize);

        return allocateMemory(allocationSize,
                              (uint)resMemoryTypeIdx,
                              (int)imageMemoryRequirements.Alignment,
                              memoryProperties,
                              isImage: true,
                              isDedicatedAllocation: isDedicatedAllocation,
                              memoryTypeBits: memoryTypeBits,
                              image: image,
                              exportMemoryHandleType: exportMemoryHandleType,
                              name: name);
    }

    /// <summary>
    /// Find already allocated memory block that is large enough to allocate the specified memory or create a new memory block and allocate Vulkan memory.
    /// <para>Also return index of the memory block.</para>
    /// </summary>
    /// <remarks>
    /// The index of dedicated memory blocks starts at HeapIndexOrderOfMagnitude (10000).
    /// </remarks>
    private unsafe (MemoryBlockEntry, int) findOrCreateMemoryBlockDatasList(uint memoryTypeIndex, uint allocationSize, int alignment, MemoryPropertyFlags memoryProperties,
                                                                            bool isImage, bool isDedicatedAllocation, uint memoryTypeBits, Image image,
                                                                            ExternalMemoryHandleTypeFlags exportMemoryHandleType, string? name)
    {
        // Try to find a memory block with enough space - but do this only if we are not already trying to create a dedicated memory
        if (!isDedicatedAllocation)
        {
            for (var i = 0; i < _sharedMemoryBlockDatas.Count; i++)
            {
                var existingMemoryBlockDatasList = _sharedMemoryBlockDatas[i];
                if (existingMemoryBlockDatasList == null)
                    continue;

                // Check memory type
                if (existingMemoryBlockDatasList.MemoryTypeIndex != memoryTypeIndex)
                    continue;

                // Check IsImage
                if (existingMemoryBlockDatasList.IsDedicated != isImage)
                    continue;

                // Check if the memoryBlockDatasList block alignment (page size) is matching allocation alignment
                var heapAllocator = existingMemoryBlockDatasList.Allocator;
                if (heapAllocator == null || heapAllocator.Alignment != alignment)
                    continue;

                //  Check if the memoryBlockDatasList has enough space.
                //  NOTE: this value is the maximum free space that can be allocated from one place -
                //        the free space might be fragmented in smaller blocks, but large allocations are still possible.
                if (heapAllocator.MaxFreeBlockSize >= allocationSize)
                {
                    // return already allocated memory block
                    return (existingMemoryBlockDatasList, i);
                }
            }
        }

        // Calculate new memory blocks size
        uint newMemoryBlockSize;
        if (isDedicatedAllocation)
        {
            // Create dedicated memory - so we set newMemoryBlockSize = allocationSize
            newMemoryBlockSize = allocationSize;
        }
        else
        {
            // count existing memory blocks for this type
            var allocatedMemoryBlocksCountForThisMemoryType = 0;
            for (var i = 0; i < _sharedMemoryBlockDatas.Count; i++)
            {
                var existingMemoryBlockDatasList = _sharedMemoryBlockDatas[i];
                if (existingMemoryBlockDatasList == null)
                    continue;

                if (existingMemoryBlockDatasList.MemoryTypeIndex == memoryTypeIndex && existingMemoryBlockDatasList.IsDedicated == isImage)
                    allocatedMemoryBlocksCountForThisMemoryType++;
            }

            newMemoryBlockSize = GetNewMemoryBlockSize(memoryTypeIndex, allocationSize, alignment, allocatedMemoryBlocksCountForThisMemoryType, isImage);
        }

        // create a new memory block if needed
        isDedicatedAllocation |= allocationSize >= newMemoryBlockSize;

        if (isDedicatedAllocation && name == null)
        {
            name = $"Created new dedicated memory block for memory type {memoryTypeIndex}. The total allocated dedicated memory blocks count = {_dedicatedMemoryBlocksCount}";
        }
        else if (!isDedicatedAllocation)
        {
            name = $"Created new memory block for memory type {memoryTypeIndex}. The total allocated memory blocks count = {_sharedMemoryBlocksCount}";
        }

        var allocateInfo = new MemoryAllocateInfo()
        {
            SType           = StructureType.MemoryAllocateInfo,
            AllocationSize  = newMemoryBlockSize,
            MemoryTypeIndex = memoryTypeIndex
        };

        var dedicatedAllocateInfo = new MemoryDedicatedAllocateInfo()
        {
            SType = StructureType.MemoryDedicatedAllocateInfo,
            Image = image
        };

        var priorityAllocateInfo = new MemoryPriorityAllocateInfoEXT()
        {
            SType    = StructureType.MemoryPriorityAllocateInfoExt,
            Priority = isDedicatedAllocation ? 1.0f : 0.5f
        };

        var exportAllocateInfo = new ExportMemoryAllocateInfo()
        {
            SType = StructureType.ExportMemoryAllocateInfo,
            HandleTypes = exportMemoryHandleType
        };

        // call pNext methods if needed
        if (isDedicatedAllocation && image.IsNotNull() && GpuDevice.PhysicalDeviceDetails.IsDeviceApiVersion_1_1)
        {
            allocateInfo.PNext = &dedicatedAllocateInfo;
        }

        if (GpuDevice.IsMemoryPrioritiesFeatureEnabled)
        {
            priorityAllocateInfo.PNext = allocateInfo.PNext;
            allocateInfo.PNext         = &priorityAllocateInfo;
        }

        if (exportMemoryHandleType != ExternalMemoryHandleTypeFlags.None)
        {
            exportAllocateInfo.PNext = allocateInfo.PNext;
            allocateInfo.PNext       = &exportAllocateInfo;
        }

        var vulkanMemory = AllocateVulkanMemory(allocateInfo, memoryProperties, isImage, isDedicatedAllocation, memoryTypeBits,
                                                name,
                                                out var result);

        if (vulkanMemory == null && result == Result.ErrorOutOfDeviceMemory && memoryTypeBits > 0)
        {
            // We reached out of memory -> so if this is device memory, lets try to fallback to host memory
            var properties = GpuDevice.PhysicalDeviceDetails.MemoryTypes[(int)allocateInfo.MemoryTypeIndex].PropertyFlags;

            if ((properties & MemoryPropertyFlags.DeviceLocal) != 0)
            {
                // Try to fall back to host memory
                var fallbackIndex = GpuDevice.PhysicalDeviceDetails.FindMemoryTypeIndex(
                                                                                         memoryTypeBits, // avaliableMemoryType:
                                                                                         MemoryPropertyFlags.HostVisible | MemoryPropertyFlags.HostCoherent, // desiredProperties:
                                                                                         requireExactMemoryType: false,
                                                                                         throwExceptionWhenNotFound: false // isRequiredPropertiesRequired
                                                                                        );

                if (fallbackIndex != -1)
                    properties = GpuDevice.PhysicalDeviceDetails.MemoryTypes[fallbackIndex].PropertyFlags;


                if (fallbackIndex == -1 || (properties & MemoryPropertyFlags.DeviceLocal) != 0)
                {
                    // We could not find matching fallback host memory or we already tried falling back and it did not work -> raise OutOfMemory event

                    if (GpuDevice.HasOutOfMemoryHandlers() && _outOfMemoryEventArgs == null)
                    {
                        _outOfMemoryEventArgs = new OutOfMemoryEventArgs(memoryTypeIndex, newMemoryBlockSize, memoryProperties, isImage,
                                                                         isDedicatedAllocation, memoryTypeBits, name);
                        GpuDevice.InvokeOutOfMemoryOccured(_outOfMemoryEventArgs);

                        if (_outOfMemoryEventArgs.IsMemoryFreed)
                        {
                            // call findOrCreateMemoryBlockDatasList with the same injected values
                            return findOrCreateMemoryBlockDatasList(memoryTypeIndex, allocationSize, alignment, memoryProperties,
                                                                    isImage, isDedicatedAllocation, memoryTypeBits, image, exportMemoryHandleType, name);
                        }
                    }

                    var vkException = result;
                    throw new VulkanException(vkException, $"Failed to allocate {allocateInfo.AllocationSize:N0} bytes for memory type index: {allocateInfo.MemoryTypeIndex}");
                }

                Log.Warn?.Write(SourceName, Id, $"Failed to allocate device memory, falling back to host memory type {fallbackIndex} for memory type {memoryTypeIndex}");
                return findOrCreateMemoryBlockDatasList((uint)fallbackIndex, allocationSize, alignment, properties, isImage, isDedicatedAllocation, memoryTypeBits, image, exportMemoryHandleType, name);
            }
        }
        _outOfMemoryEventArgs = null;

        if (vulkanMemory == null)
        {
            var vkException = result;
            throw new VulkanException(vkException, $"Failed to allocate memory ({result}): {allocateInfo.AllocationSize:N0} bytes for memory type index: {allocateInfo.MemoryTypeIndex}");
        }

        // update internal variables when memory is allocated
        if (isDedicatedAllocation)
        {
            _dedicatedMemoryBlocksCount++;
        }
        else
        {
            _sharedMemoryBlocksCount++;
        }

        TotalAllocationsCount++;
        TotalAllocatedMemory += newMemoryBlockSize;
        if (TotalAllocatedMemory > PeakAllocatedMemory)
            PeakAllocatedMemory = TotalAllocatedMemory;

        // add the memoryBlockDatasList
        var memoryBlockDatasList = new MemoryBlockEntry()
        {
            Name             = name,
            Memory           = vulkanMemory,
            MemoryTypeIndex  = memoryTypeIndex,
            Size             = newMemoryBlockSize,
            IsDedicated      = isImage
        };

        if (isDedicatedAllocation)
        {
            // dedicated memory
            _dedicatedMemoryBlockDatas.Add(memoryBlockDatasList);
            return (memoryBlockDatasList, HeapKeyOrderOfMagnitude + _dedicatedMemoryBlockDatas.Count - 1);
        }

        // shared memory

        memoryBlockDatasList.Allocator = new HeapAllocator(newMemoryBlockSize, alignment, name);

        // Find free slot for new memory block datas list
        var foundMemoryBlockDatasListIndex = -1;
        if (EngineRuntimeOptions.ReuseDisposedMemoryBlockIndexes)
        {
            for (var i = 0; i < _sharedMemoryBlockDatas.Count; i++)
            {
                if (_sharedMemoryBlockDatas[i] == null)
                {
                    _sharedMemoryBlockDatas[i] = memoryBlockDatasList;
                    foundMemoryBlockDatasListIndex   = i;
                    break;
                }
            }
        }

        if (foundMemoryBlockDatasListIndex == -1)
        {
            _sharedMemoryBlockDatas.Add(memoryBlockDatasList);
            foundMemoryBlockDatasListIndex = _sharedMemoryBlockDatas.Count - 1;
        }

        return (memoryBlockDatasList, foundMemoryBlockDatasListIndex);
    }

    /// <summary>
    /// Helper that finds memory type and adjust allocation for non coherent memory.
    /// </summary>
    private int getMemoryTypeIndex(uint memoryTypeBits, MemoryPropertyFlags memoryProperties, ref uint allocationSize)
    {
        var memTypeIndex = _physicalDeviceDetails.FindMemoryTypeIndex(memoryTypeBits, memoryProperties, requireExactMemoryType: false, throwExceptionWhenNotFound: true);

        if (memTypeIndex >= 0)
        {
            var properties = GpuDevice.PhysicalDeviceDetails.MemoryTypes[memTypeIndex].PropertyFlags;
            if (!properties.HasFlag(MemoryPropertyFlags.HostCoherent))
            {
                // For non-coherent memory, we need to align the atom size to the device limit. Otherwise, we'll error out on allocation.
                var atomSize = (uint)GpuDevice.PhysicalDeviceDetails.DeviceProperties.Limits.NonCoherentAtomSize;
                var newSize = allocationSize % atomSize;
                            
                if (newSize > 0)
                    allocationSize += atomSize - newSize;
            }
        }

        return memTypeIndex;
    }
    #endregion

    /// <summary>
    /// Free the memory that was previously allocated with AllocateMemory methods.
    /// </summary>
    /// <param name="vulkanMemory"></param>
    public void FreeMemory(VulkanMemoryInfo vulkanMemory)
    {
        if (vulkanMemory.IsDisposed ||
            vulkanMemory.DeviceMemory.IsNull() ||
            GpuDevice.IsDisposed)
            return;

        if (GpuDevice.IsOnMainThread() || gNeedToFreeMemoryInBackgroundThread)
        {
            // Normal execution
            FreeVulkanMemoryOnTheSameThread(vulkanMemory);
        }
        else
        {
            // Not on the main thread - the memory is freed after the frame is rendered
            gNeedToFreeMemoryInBackgroundThread = true;
            GpuDevice.FreeMemoryAllocationAfterFrameRendered(this, vulkanMemory.MemoryBlockId, vulkanMemory.MemoryOffset, vulkanMemory.Name);
            gNeedToFreeMemoryInBackgroundThread = false;
        }

        // Mark the memory as disposed
        vulkanMemory.MarkDisposed();
    }

    /// <summary>
    /// Free the specified memory
    /// <para>
    /// This method should be used internally (in functionality that is being disposed)
    /// </para>
    /// </summary>
    /// <param name="memoryBlockId"></param>
    /// <param name="memoryOffset"></param>
    /// <param name="blockName"></param>
    public void FreeMemory(int memoryBlockId, uint memoryOffset, string? blockName)
    {
        if (GpuDevice.IsDisposed)
            return;

        if (GpuDevice.IsOnMainThread() || gNeedToFreeMemoryInBackgroundThread)
        {
            // Normal execution
            FreeMemoryBlockById(memoryBlockId, memoryOffset, blockName);
            return;
        }

        // Not on the main thread - the memory is freed after the frame is rendered
        gNeedToFreeMemoryInBackgroundThread = true;
        GpuDevice.FreeMemoryAllocationAfterFrameRendered(this, memoryBlockId, memoryOffset, blockName);
        gNeedToFreeMemoryInBackgroundThread = false;
    }

    internal void FreeMemoryBlockById(int memoryBlockId, uint memoryOffset, string? blockName)
    {
        if (IsDisposed)
            return;

        lock (this)
        {
            if (memoryBlockId >= HeapKeyOrderOfMagnitude)
            {
                // Dedicated memory
                var dedicatedMemoryBlockId = memoryBlockId - HeapKeyOrderOfMagnitude;
                var memoryBlockDatasList = _dedicatedMemoryBlockDatas[dedicatedMemoryBlockId];
                if (memoryBlockDatasList != null)
                {
                    // When allocating dedicated allocation, we set memoryInfo.MemoryBlockId to HeapKeyOrderOfMagnitude + DeviceMemorys.Count - 1
                    // So in this case, we just need to free the Vulkan memory
                    if (memoryBlockDatasList.Memory != null)
                    {
                        FreeVulkanMemory(memoryBlockDatasList.Memory);

                        TotalAllocationsCount --;
                        TotalAllocatedMemory -= memoryBlockDatasList.Size;
                    }

                    _dedicatedMemoryBlockDatas[dedicatedMemoryBlockId] = null;
                }

                return;
            }

            // shared memory block
            var mainMemoryBlockDatasList = _sharedMemoryBlockDatas[memoryBlockId];
            if (mainMemoryBlockDatasList != null)
            {
                var heapAllocator = mainMemoryBlockDatasList.Allocator;
                if (heapAllocator != null)
                {
                    heapAllocator.FreeNamedBlock(memoryOffset, blockName);
                    return;
                }
            }

            Log.Error?.Write(SourceName, Id, "Failed to free memory from MemoryBlockDatasList. Memory offset not defined (that probably means that memory was allocated as dedicated memory).");
        }
    }

    private void FreeVulkanMemoryOnTheSameThread(VulkanMemoryInfo vulkanMemory)
    {
        if (vulkanMemory.IsDisposed)
            return;

        lock (this)
        {
            if (vulkanMemory.MemoryBlockId >= HeapKeyOrderOfMagnitude)
            {
                // When this is true, then memory was allocated as dedicated memory (for the whole memory object)

                var dedicatedMemoryBlockId = vulkanMemory.MemoryBlockId - HeapKeyOrderOfMagnitude;
                var memoryBlockDatasList     = _dedicatedMemoryBlockDatas[dedicatedMemoryBlockId];
                if (memoryBlockDatasList != null)
                {
                    // When allocating dedicated allocation, vulkanMemory.MemoryBlockId was set to HeapKeyOrderOfMagnitude + DeviceMemorys.Count -1
                    // So in this case, we just need to free the Vulkan memory

                    if (memoryBlockDatasList.Memory != null)
                    {
                        FreeVulkanMemory(memoryBlockDatasList.Memory);

                        TotalAllocationsCount --;
                        TotalAllocatedMemory -= vulkanMemory.Size;
                        vulkanMemory.MarkDisposed();
                    }

                    _dedicatedMemoryBlockDatas[dedicatedMemoryBlockId] = null;
                }

                return;
            }

            // shared memory block
            var mainMemoryBlockDatasList = _sharedMemoryBlockDatas[vulkanMemory.MemoryBlockId];
            if (mainMemoryBlockDatasList != null)
            {
                var heapAllocator = mainMemoryBlockDatasList.Allocator;
                if (heapAllocator != null)
                {
                    heapAllocator.FreeVulkanBlock(vulkanMemory);
                    vulkanMemory.MarkDisposed();
                    return;
                }
            }

            Log.Error?.Write(SourceName, Id, "Failed to free memory from MemoryBlockDatasList. Memory offset not defined (that probably means that memory was allocated as dedicated memory).");
        }
    }

    /// <summary>
    /// Must be called at the end of the frame
    /// <para>Increases the unused frames count of empty memory blocks and frees empty memory blocks when requested or when they were unused for EngineRuntimeOptions.FramesCountToReleaseEmptyMemoryBlock frames.</para>
    /// </summary>
    /// <param name="increaseFrameNumber">Use true to increase the unused frame number for each not used memory block</param>
    /// <param name="freeEmptyMemoryBlocks">Use true to release memory from Vulkan buffers that are empty - not used.</param>
    public void Cleanup(bool increaseFrameNumber, bool freeEmptyMemoryBlocks)
    {
        if (!increaseFrameNumber && !freeEmptyMemoryBlocks) 
            return;

        lock (this)
        {
            for (var i = _sharedMemoryBlockDatas.Count - 1; i >= 0; i--)
            {
                var memoryBlockDatasList = _sharedMemoryBlockDatas[i];
                if (memoryBlockDatasList != null && memoryBlockDatasList.Allocator != null)
                {
                    if (memoryBlockDatasList.Allocator.UsedBlocksCount == 0) // memory is not used
                    {
                        // This memory block is unused - count the frames since it became unused
                        if (increaseFrameNumber)
                        {
                            memoryBlockDatasList.UnusedFrames++;
                        }

                        if (freeEmptyMemoryBlocks || 
                            (EngineRuntimeOptions.FramesCountToReleaseEmptyMemoryBlock > 0 && memoryBlockDatasList.UnusedFrames >= EngineRuntimeOptions.FramesCountToReleaseEmptyMemoryBlock))
                        {
                            // Free memory
                            if (memoryBlockDatasList.Memory != null)
                            {
                                FreeVulkanMemory(memoryBlockDatasList.Memory);

                                TotalAllocationsCount --;
                                TotalAllocatedMemory -= memoryBlockDatasList.Size;
                                memoryBlockDatasList.Memory = null;
                                memoryBlockDatasList.Size = 0;

                                memoryBlockDatasList.Allocator = null;

                                if (i == (_sharedMemoryBlockDatas.Count - 1))
                                    _sharedMemoryBlockDatas.RemoveAt(i); // we can remove last item from _memory
                                else
                                    _sharedMemoryBlockDatas[i] = null;
                            }
                        }
                    }
                    else // memory is used
                    {
                        // By default we do not run Validate on every frame because this can slow down performance
                        if (EngineRuntimeOptions.ValidateHeapAllocatorOnEachFrame)
                            memoryBlockDatasList.Allocator.ValidateAllocator();
                    }
                }
            }
        }
    }


    #region Abstract/Virtual methods
    /// <summary>
    /// GetNewMemoryBlockSize is called from AlocateMemory when new memory block needs to be allocated.
    /// This method returns size that will be allocated.
    /// <para>
    /// The allocator allocates new memory blocks of larger and larger size (multiple of InitialMemoryBlockSize). See InitialMemoryBlockSize for more information.
    /// <br />One the allocator reaches the MaxMemoryBlockSize, a dedecated memory allocation is made
    /// </para>
    /// </summary>
    protected virtual uint GetNewMemoryBlockSize(uint memoryTypeIndex, uint requestedSize, int alignment, int allocatedMemoryBlocksForThisMemoryType, bool isImage)
    {
        var preferedMemoryBlockSize = (uint)(isImage ? InitialImageMemoryBlockSize : InitialBufferMemoryBlockSize);

        // Iteratively increase prefered block size
        var n = 1;
        var newMemoryBlocksSize = preferedMemoryBlockSize;
        for (var i = 0; i < allocatedMemoryBlocksForThisMemoryType; i++)
        {
            n <<= 1;
            newMemoryBlocksSize = preferedMemoryBlockSize * (uint)n;

            if (newMemoryBlocksSize > MaxAllocatedMemoryBlockSize)
            {
                newMemoryBlocksSize = (uint)MaxAllocatedMemoryBlockSize;
                break;
            }
        }

        if (requestedSize > newMemoryBlocksSize)
        {
            // Increase bestBlockSize. Make it aligned (to InitialBufferMemoryBlockSize).
            newMemoryBlocksSize = (uint)MathUtils.Align(requestedSize, InitialBufferMemoryBlockSize);

            if (newMemoryBlocksSize > MaxAllocatedMemoryBlockSize)
                newMemoryBlocksSize = requestedSize; // We reached MaxAllocatedMemoryBlockSize - so make the memory block size equal to allocated size
        }

        return newMemoryBlocksSize;
    }

    /// <summary>
    /// Allocate Vulkan memory - this method can be overriden to allocate non-Vulkan memory that is handled by Vulkan memory allocator
    /// <para>The derived class can override this method to provide different implementation of DeviceMemory (GpuMemory)</para>
    /// </summary>
    protected virtual GpuMemory? AllocateVulkanMemory(MemoryAllocateInfo memoryAllocateInfo, MemoryPropertyFlags memoryProperties, bool isImage,
                                                      bool isDedicatedAllocation, uint memoryTypeBits, string? name, out Result result)
    {
        return GpuMemory.TryAllocate(GpuDevice, memoryAllocateInfo, memoryProperties, isImage, isDedicatedAllocation, memoryTypeBits: memoryTypeBits, name, out result);
    }

    /// <summary>
    /// Free Vulkan GpuMemory - this method can be overriden to handle disposal of Vulkan memory and to allow some custom memory freeing.
    /// </summary>
    protected virtual void FreeVulkanMemory(GpuMemory gpuMemory)
    {
        gpuMemory.FreeMemory();
    }
    #endregion

    #region Other internal/private methods

    internal void ValidateMemoryInfo(VulkanMemoryInfo vulkanMemory, Action<string?> message)
    {
        if (IsDisposed || vulkanMemory.IsDisposed)
            return;

        if (IsDisposed)
            return;

        lock (this)
        {
            if (vulkanMemory.MemoryBlockId >= HeapKeyOrderOfMagnitude)
            {
                var dedicatedMemoryBlockId = vulkanMemory.MemoryBlockId - HeapKeyOrderOfMagnitude;

                var memoryBlockDatasList = _dedicatedMemoryBlockDatas[dedicatedMemoryBlockId];
                if (memoryBlockDatasList == null)
                {
                    message($"Error in freeing already disposed dedicated memory for {vulkanMemory.Name}. MemoryBlockId = {vulkanMemory.MemoryBlockId}");
                    return;
                }

                if (memoryBlockDatasList.Size != vulkanMemory.Size)
                {
                    message($"Wrong allocated size in freeing memory for {vulkanMemory.Name}. MemoryBlockId = {vulkanMemory.MemoryBlockId}, dedicated memory block Size = {memoryBlockDatasList.Size}, VulkanMemoryInfo Size = {vulkanMemory.Size}");
                }
            }
            else
            {
                HeapAllocator? heapAllocator = null;
                var mainMemoryBlockDatasList = _sharedMemoryBlockDatas[vulkanMemory.MemoryBlockId];
                if (mainMemoryBlockDatasList != null)
                {
                    heapAllocator = mainMemoryBlockDatasList.Allocator;
                }

                if (heapAllocator != null)
                {
                    heapAllocator.ValidateMemoryInfo(vulkanMemory, message);
                    return;
                }

                message($"Error in freeing memory for {vulkanMemory.Name}: no HeapAllocator for MemoryTypeIndex = {vulkanMemory.MemoryTypeIndex}, MemoryBlockId = {vulkanMemory.MemoryBlockId}");
            }
        }
    }

    internal double TakeFragmentationTotal()
    {
        var totalFragmentedSize = 0.0;

        lock (this)
        {
            foreach (var mainMemoryBlockDatasList in _sharedMemoryBlockDatas)
            {
                if (mainMemoryBlockDatasList != null && mainMemoryBlockDatasList.Allocator != null)
                {
                    totalFragmentedSize += mainMemoryBlockDatasList.Allocator.ValidationMilliseconds;
                    mainMemoryBlockDatasList.Allocator.ValidationMilliseconds = 0;
                }
            }

            foreach (var mainMemoryBlockDatasList in _dedicatedMemoryBlockDatas)
            {
                if (mainMemoryBlockDatasList != null && mainMemoryBlockDatasList.Allocator != null)
                {
                    totalFragmentedSize += mainMemoryBlockDatasList.Allocator.ValidationMilliseconds;
                    mainMemoryBlockDatasList.Allocator.ValidationMilliseconds = 0;
                }
            }
        }

        return totalFragmentedSize;
    }

    private void dumpMemoryAllocations(StringBuilder sb, List<MemoryBlockEntry?> memoryBlockDatasLists)
    {
        // Get the maximum size of the memory type name - to align all the strings
        var maxNameLength = 0;
        var maxSizeLength = 0;
        var maxUsedSizePercentLength = 0;
        for (var i = 0; i < memoryBlockDatasLists.Count; i++)
        {
            var memory = memoryBlockDatasLists[i];
            if (memory == null)
                continue;

            var nameLength = memory.Name?.Length ?? 0;
            if (nameLength > maxNameLength)
                maxNameLength = nameLength;

            var sizeString = ValueFormatter.FormatValue(memory.Size, true, 0);
            if (sizeString.Length > maxSizeLength)
                maxSizeLength = sizeString.Length;

            if (memory.Allocator != null)
            {
                var usedSizePercent = memory.Allocator.TotalUsedSize * 100 / memory.Size;
                var usedSizePercentString = usedSizePercent.ToString();
                if (usedSizePercentString.Length > maxUsedSizePercentLength)
                    maxUsedSizePercentLength = usedSizePercentString.Length;
            }
        }

        var indexPadding = memoryBlockDatasLists.Count > 9 ? 2 : 1;

        for (var i = 0; i < memoryBlockDatasLists.Count; i++)
        {
            var memory = memoryBlockDatasLists[i];
            if (memory == null)
                continue;

            dumpMemoryInfo(sb, i, memory, indexPadding, maxNameLength, maxSizeLength, maxUsedSizePercentLength);
            sb.AppendLine();
        }
    }

    private string dumpMemoryInfo(int index, MemoryBlockEntry memoryBlockDatasList)
    {
        var sb = new StringBuilder();
        dumpMemoryInfo(sb, index, memoryBlockDatasList);
        return sb.ToString();
    }

    private void dumpMemoryInfo(StringBuilder sb, int index, MemoryBlockEntry memoryBlockDatasList,
                                int indexPadding = 0, int nameLength = 0, int sizeLength = 0, int usedSizePercentLength = 0)
    {
        var indexString = index.ToString();
        if (indexPadding > 0)
            indexString = indexString.PadLeft(indexPadding);

        sb.Append("#").Append(indexString).Append(": ");

        var name = $"\"{memoryBlockDatasList.Name}\"";
        if (nameLength > 0)
            name = name.PadRight(nameLength + 2); // + 2 for "

        sb.Append(name).Append(", ");

        var size = ValueFormatter.FormatValue(memoryBlockDatasList.Size, true, 0);
        if (sizeLength > 0)
            size = size.PadLeft(sizeLength);

        sb.Append(size).Append(", ");

        if (memoryBlockDatasList.Allocator != null)
        {
            var usedSizePercent = memoryBlockDatasList.Allocator.TotalUsedSize * 100 / memoryBlockDatasList.Size;
            var usedSizePercentString = usedSizePercent.ToString();
            if (usedSizePercentLength > 0)
                usedSizePercentString = usedSizePercentString.PadLeft(usedSizePercentLength);

            sb.Append($"used: {usedSizePercentString}% ");
        }

        sb.AppendFormat("Type: {0} (Heap: {1}) ({2})",
                        memoryBlockDatasList.MemoryTypeIndex,
                        _physicalDeviceDetails.MemoryTypes[(int)memoryBlockDatasList.MemoryTypeIndex].HeapIndex,
                        _physicalDeviceDetails.MemoryTypes[(int)memoryBlockDatasList.MemoryTypeIndex].PropertyFlags);

        if (memoryBlockDatasList.IsDedicated)
            sb.Append(" (IS IMAGE)");

        if (memoryBlockDatasList.UnusedFrames > 0)
            sb.Append($" (unused for {memoryBlockDatasList.UnusedFrames} frames)");

        sb.AppendFormat(" handle: {0:X}", memoryBlockDatasList.DeviceMemoryHandle.Handle);
    }

    /// <summary>
    /// Returns a report of the allocated memory blocks (dedicated and shared) and optionally of the allocations in each block.
    /// </summary>
    public string GetReportString(bool dumpAllActiveAllocations, bool dumpBlockUsageTable = true, bool listIndividualAllocations = true)
    {
        var sb = new StringBuilder();

        sb.AppendLine($"VulkanMemoryAllocator: total allocated: {ValueFormatter.FormatValue(_totalAllocatedMemory, true, 0)}, peak: {ValueFormatter.FormatValue(_peakAllocatedMemory, true, 0)}, allocations: {_totalAllocationsCount}, shared blocks: {_sharedMemoryBlocksCount}, dedicated blocks: {_dedicatedMemoryBlocksCount}");

        lock (this)
        {
            sb.AppendLine("Shared memory blocks:");
            dumpMemoryAllocations(sb, _sharedMemoryBlockDatas);

            if (dumpAllActiveAllocations)
            {
                for (var i = 0; i < _sharedMemoryBlockDatas.Count; i++)
                {
                    var memoryBlock = _sharedMemoryBlockDatas[i];
                    if (memoryBlock?.Allocator == null)
                        continue;

                    if (dumpBlockUsageTable)
                        sb.Append('#').Append(i).Append(": ").Append(memoryBlock.Allocator.TotalUsedSize).Append(" of ").Append(memoryBlock.Size).AppendLine(" bytes used");

                    if (listIndividualAllocations)
                        sb.Append('#').Append(i).Append(" allocations: ").AppendLine(memoryBlock.Allocator.GetUsedBlockNames(showUnNamedBlocks: true, showBlockSize: true));
                }
            }

            sb.AppendLine("Dedicated memory blocks:");
            dumpMemoryAllocations(sb, _dedicatedMemoryBlockDatas);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Dump the memory allocations to the standard log output
    /// </summary>
    /// <param name="dumpAllActiveAllocations"></param>
    /// <param name="dumpBlockUsageTable"></param>
    /// <param name="listIndividualAllocations"></param>
    public void DumpMemoryAllocations(bool dumpAllActiveAllocations = true,
                                      bool dumpBlockUsageTable = true,
                                      bool listIndividualAllocations = true)
    {
        DebugLogger.WriteDebugLine(GetReportString(dumpAllActiveAllocations, dumpBlockUsageTable, listIndividualAllocations));
    }
    #endregion

    #region Dispose

    /// <summary>
    /// Frees all memory blocks that were not freed yet and writes warnings about them to the log.
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
        lock (this)
        {
            if (_dedicatedMemoryBlockDatas != null)
            {
                for (var i = 0; i < _dedicatedMemoryBlockDatas.Count; i++)
                {
                    var dedicatedMemoryBlockData = _dedicatedMemoryBlockDatas[i];
                    if (dedicatedMemoryBlockData == null || dedicatedMemoryBlockData.DeviceMemoryHandle.IsNull())
                        continue;

                    Log.Warn?.Write(SourceName, Id, $"Found not freed dedicated memory allocation: \"{dedicatedMemoryBlockData.Name}\"" + (disposing ? "" : " when disposing VulkanMemoryAllocator"));
                    if (dedicatedMemoryBlockData.Memory != null)
                    {
                        FreeVulkanMemory(dedicatedMemoryBlockData.Memory);
                        dedicatedMemoryBlockData.Memory = null;
                    }

                    dedicatedMemoryBlockData.Allocator = null;

                    TotalAllocationsCount--;
                    TotalAllocatedMemory -= dedicatedMemoryBlockData.Size;
                    _dedicatedMemoryBlockDatas[i] = null;
                }
            }

            if (_sharedMemoryBlockDatas != null)
            {
                for (var i = 0; i < _sharedMemoryBlockDatas.Count; i++)
                {
                    var memoryBlockDatasList = _sharedMemoryBlockDatas[i];
                    if (memoryBlockDatasList == null || memoryBlockDatasList.Allocator == null)
                        continue;

                    if (memoryBlockDatasList.DeviceMemoryHandle.IsNull())
                        continue;

                    if (memoryBlockDatasList.Allocator.UsedBlocksCount > 0)
                    {
                        var message = $"Found not freed allocation \"{memoryBlockDatasList.Name ?? ""}\" - there are still {memoryBlockDatasList.Allocator.UsedBlocksCount} used memory blocks.";
                        if (memoryBlockDatasList.Allocator.UsedBlocksCount < 10)
                            message += ": " + memoryBlockDatasList.Allocator.GetUsedBlockNames(showUnNamedBlocks: true, showBlockSize: false);

                        Log.Warn?.Write(SourceName, Id, message);
                    }

                    if (memoryBlockDatasList.Memory != null)
                    {
                        FreeVulkanMemory(memoryBlockDatasList.Memory);
                        memoryBlockDatasList.Memory = null;
                    }

                    memoryBlockDatasList.Allocator = null;

                    TotalAllocationsCount--;
                    TotalAllocatedMemory -= memoryBlockDatasList.Size;
                }
            }


            if (disposing)
            {
                if (TotalAllocationsCount != 0)
                    Log.Warn?.Write(SourceName, Id, $"Vulkan memory allocator total allocations count = {TotalAllocationsCount} when disposing VulkanMemoryAllocator");

                if (TotalAllocatedMemory != 0)
                    Log.Warn?.Write(SourceName, Id, $"Vulkan memory allocator total allocated memory = {TotalAllocatedMemory:N0} when disposing VulkanMemoryAllocator");
            }
        }
    }
    #endregion

    /// <summary>
    /// Structure to encapsulates the raw Vulkan memory allocation (and it provides memory suballocation too)
    /// </summary>
    private class MemoryBlockEntry
    {
        public string?            Name;
        public GpuMemory?         Memory;
        public uint               MemoryTypeIndex;
        public uint               Size;
        public bool               IsDedicated;
        public HeapAllocator?     Allocator;
        public int                UnusedFrames;

        public DeviceMemory DeviceMemoryHandle => Memory?.DeviceMemory ?? DeviceMemory.Null;
    }
}
