using System;
using System.Collections.Generic;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// GpuDynamicMemoryBlockPool is used to manage dynamic GPU memory block pool (managing 4MB restrictions)
/// </summary>
/// <typeparam name="T">T is type of item in dynamic memory block</typeparam>
public class GpuDynamicMemoryBlockPool<T> : ComponentBase, IGpuDynamicMemoryBlockPool where T : unmanaged
{
    /// <summary>
    /// Get or set minimum block size in bytes (data offset is always a multiple of this size)
    /// </summary>
    public int MinBlockSize
    {
        get => (int)(1 << _minBlockSizeLog2);
        set => _minBlockSizeLog2 = (int)BitOperations.Log2((uint)value);
    }
    private int _minBlockSizeLog2 = 12; // 4096
    
    private static readonly string LogName = $"{typeof(GpuDynamicMemoryBlockPool<T>).Namespace}.{typeof(GpuDynamicMemoryBlockPool<T>).Name}<{typeof(T).Name}>";

    /// <summary>
    /// Get or set maximum block size in bytes (size of each memory block is always a multiple of this size).
    /// </summary>
    public int MaxBlockSize
    {
        get => (int)(1 << _maxBlockSizeLog2);
        set => _maxBlockSizeLog2 = (int)BitOperations.Log2((uint)value);
    }
    private int _maxBlockSizeLog2 = 16; // 65536

    private readonly Scene _scene;
    private readonly VulkanDevice _vulkanDevice;
    private readonly int _itemSizeInBytes;

    /// <summary>
    /// Get number of memory blocks used by this instance
    /// </summary>
    public int MemoryBlocksCount { get => _dataBlocks?.Count ?? 0; }

    private readonly List<(GpuDynamicMemoryBlock<T> DynamicMemoryBlock, DisposeToken DisposeToken)> _dataBlocks;
    private int _gpuBuffersCount;

    private List<(int MemoryBlockIndex, int DataIndex)>? _itemsToFree;

    private bool _isDisposed;
    private int _blockNameIndex;

    /// <summary>
    /// When set, this action is called to create DescriptorSets for the GpuBuffers of each memory block.
    /// </summary>
    public Func<GpuBuffer[], DescriptorSet[]>? CreateDescriptorSetsAction;

    /// <summary>
    /// When set, this action is called to free the DescriptorSets of a released memory block.
    /// </summary>
    public Action<DescriptorSet[]>? FreeDescriptorSetsAction;

    /// <summary>
    /// Set to true to create memory block with DeviceLocal | HostVisible GPU memory type.
    /// If GPU does not have such memory type, the WARNING is written to ShaprEngine Log and
    /// the DeviceLocal will be used (same as UseDeviceLocalHostVisibleMemoryType = false) when uploading Gpu memory.
    /// Default value is true.
    /// </summary>
    public bool UseDeviceLocalHostVisibleMemoryType { get; set; } = true;

    /// <summary>
    /// When PreventZeroBlockIndex is set to true, the actual used MemoryBlock.BlockIndex will be offsetted by 1.
    /// This means that MemoryBlock 0 will have StartItemIndex 1, MemoryBlock 1 will have StartItemIndex StartItemIndex + ItemsCount + 1 and so on.
    /// Setting this property is useful when rendering 3D instances (with BasicShader where indices are shifted by GpuInstanceOffsetStep).
    /// </summary>
    public bool PreventZeroBlockIndex
    {
        get => _preventZeroBlockIndex;
        set
        {
            if (_preventZeroBlockIndex == value)
                return;

            if (_dataBlocks.Count > 0)
                throw new InvalidOperationException("PreventZeroBlockIndex can be changed only when MemoryBlockPool is empty.");

            _preventZeroBlockIndex = value;
        }
    }
    private bool _preventZeroBlockIndex;


    /// <summary>
    /// Create new GpuDynamicMemoryBlockPool
    /// </summary>
    /// <param name="scene"></param>
    /// <param name="itemSizeInBytes">Size of one item in bytes</param>
    /// <param name="gpuBuffersCount">Number of GpuBuffers used in one GpuDynamicMemoryBlock</param>
    /// <param name="name">Name used in SharpEngine Log and when debugging (when using Vulkan debug)</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    private GpuDynamicMemoryBlockPool(Scene scene, int itemSizeInBytes, int gpuBuffersCount, string? name = null) : base(name ?? "GpuMemoryBlockPool")
    {
        if (scene is null)
            throw new ArgumentNullException(nameof(scene));

        if (itemSizeInBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(itemSizeInBytes));

        if (gpuBuffersCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(gpuBuffersCount));

        scene.ValidateGpuDevice();

        _scene = scene;
        _vulkanDevice = scene.GpuDevice;
        _itemSizeInBytes = itemSizeInBytes;
        _gpuBuffersCount = gpuBuffersCount;

        _dataBlocks = new List<(GpuDynamicMemoryBlock<T> DynamicMemoryBlock, DisposeToken DisposeToken)>();
    }

    /// <summary>
    /// Create new GpuDynamicMemoryBlockPool
    /// </summary>
    /// <param name="scene"></param>
    /// <param name="itemSizeInBytes">Size of one item in bytes</param>
    /// <param name="gpuBuffersCount">Number of GpuBuffers used in one GpuDynamicMemoryBlock</param>
    /// <param name="name">Name used in SharpEngine Log and when debugging (when using Vulkan debug)</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static (GpuDynamicMemoryBlockPool<T> GpuMemoryBlockPool, DisposeToken DisposeToken) Create(Scene scene, int itemSizeInBytes, int gpuBuffersCount, string? name = null)
    {
        var memoryBlock = new GpuDynamicMemoryBlockPool<T>(scene, itemSizeInBytes, gpuBuffersCount, name);
        var disposeToken = new DisposeToken(memoryBlock.DisposeByToken);
        return (memoryBlock, disposeToken);
    }
    
    /// <summary>
    /// Update the number of GpuBuffers used in one GpuDynamicMemoryBlock.
    /// When newGpuBuffersCount is higher than previous value, new GPU Buffers will be added to all existing GpuDynamicMemoryBlocks.
    /// </summary>
    /// <param name="newGpuBuffersCount"></param>
    public void IncreaseGpuBuffersCount(int newGpuBuffersCount)
    {
        var gpuBuffersToAdd = newGpuBuffersCount - _gpuBuffersCount;

        foreach (var dataBlock in _dataBlocks)
        {
            if (!dataBlock.DynamicMemoryBlock.IsDisposed)
            {
                for (var i = 0; i < gpuBuffersToAdd; i++)
                {
                    dataBlock.DynamicMemoryBlock.AddNewGpuBuffer();
                    MemoryBlock_Created(dataBlock.DynamicMemoryBlock, dataBlock.DynamicMemoryBlock.Name); // Create descriptor sets for the new GpuBuffer
                }
            }
        }

        _gpuBuffersCount = newGpuBuffersCount;
    }

    private void DisposeByToken()
    {
        CheckAndDispose(true);
    }

    private void MemoryBlock_Created(GpuDynamicMemoryBlock<T> gpuDynamicMemoryBlock, string name)
    {
        if (CreateDescriptorSetsAction != null)
        {
            var newDescriptorSets = CreateDescriptorSetsAction(gpuDynamicMemoryBlock.GpuBuffers);
            gpuDynamicMemoryBlock.DescriptorSets = newDescriptorSets;
        }
    }

    /// <summary>
    /// Appends the number of memory blocks and the report of each block (with its usage table when dumpBlockUsageTable is true) to the StringBuilder.
    /// </summary>
    public void AddMemoryBlocksInfo(System.Text.StringBuilder sb, bool dumpBlockUsageTable)
    {
        sb.AppendLine($"{GetType().Name} '{Name}': {MemoryBlocksCount} memory blocks");

        for (int i = 0; i < MemoryBlocksCount; i++)
        {
            var dataBlock = _dataBlocks[i].DynamicMemoryBlock;
            sb.Append($"[{i}] ");
            if (dataBlock.IsDisposed)
                sb.AppendLine("disposed");
            else
                sb.Append(dataBlock.MemoryBlock.GetReportString(dumpBlockUsageTable, false));
        }
    }

    /// <summary>
    /// Get next free memory block slot (a memory block index and an offset inside the block)
    /// </summary>
    /// <returns></returns>
    public (int BufferIndex, int ItemIndex) GetNextFreeIndex()
    {
        var freeMemoryBlockIndex = GetFreeMemoryBlockIndex();
        var dataBlock = _dataBlocks[freeMemoryBlockIndex].DynamicMemoryBlock;
        CheckMemoryBlock(dataBlock, freeMemoryBlockIndex);

        var freeDataIndex = dataBlock.MemoryBlock.GetNextFreeIndex();

        var indexInBuffer = (BufferIndex: freeMemoryBlockIndex, ItemIndex: freeDataIndex);

        return indexInBuffer;
    }

    internal (int BufferIndex, int ItemIndex) ReserveContiguousIndexRange()
    {
        _itemsToFree ??= new List<(int MemoryBlockIndex, int DataIndex)>(); // Add to _itemsToFree all skipped indexes

        var (gpuBufferIndex, itemIndex) = GetNextFreeIndex();

        int nfi_buffer, nfi_item;

        // Get next free indexes until two of them follow each other in the same memory block
        while (true)
        {
            var (nextFreeBufferIndex, nextFreeItemIndex) = GetNextFreeIndex();
            nfi_buffer = nextFreeBufferIndex;
            nfi_item = nextFreeItemIndex;

            if (gpuBufferIndex == nfi_buffer && nfi_item == itemIndex + 1)
            {
                break; // found solution => break out of the cycle
            }
            else
            {
                // the previous index cannot be used - remember it so it is freed later
                _itemsToFree.Add((gpuBufferIndex, itemIndex));

                gpuBufferIndex = nfi_buffer;
                itemIndex = nfi_item;
            }
        }

        if (_itemsToFree.Count > 0)
        {
            // Free all indexes that were skipped

            for (var i = _itemsToFree.Count - 1; i >= 0; i--)
            {
                var dataIndex = _itemsToFree[i];
                var memoryBlock = GetMemoryBlock(dataIndex.MemoryBlockIndex, dataIndex.DataIndex);

                memoryBlock.MemoryBlock.FreeIndex(dataIndex.DataIndex);
            }

            _itemsToFree.Clear();
        }

        return (gpuBufferIndex, itemIndex);
    }

    /// <summary>
    /// Get a memoryBlock index with a free slot. If such block is not found, a new GpuDynamicMemoryBlock is created and allocated.
    /// </summary>
    /// <returns>A valid memory block index</returns>
    public int GetFreeMemoryBlockIndex()
    {
        // Find already created memory block that has free data block

        for (var i = 0; i < _dataBlocks.Count; i++)
        {
            var dataBlock = _dataBlocks[i].DynamicMemoryBlock;

            if (!dataBlock.IsFull && !dataBlock.IsDisposed)
                return i;
        }

        // A new GpuDynamicMemoryBlock is needed

        return AddNewMemoryBlock();
    }

    /// <summary>
    /// Add a new GpuDynamicMemoryBlock (and DisposeToken) to _dataBlocks collection. This method is usually called from GetFreeMemoryBlockIndex.
    /// </summary>
    /// <returns>A valid memory block index</returns>
    public int AddNewMemoryBlock()
    {
        var minBlockSizeInBytesLog2 = _minBlockSizeLog2 + _dataBlocks.Count;
        minBlockSizeInBytesLog2 = Math.Min(minBlockSizeInBytesLog2, _maxBlockSizeLog2);

        var itemsCount = (int)(1 << minBlockSizeInBytesLog2) / _itemSizeInBytes;

        var memoryBlockName = (Name ?? "GpuDynamicMemoryBlockPool") + " - " + _blockNameIndex;
        _blockNameIndex++;

        var (newDynamicMemoryBlock, disposeToken) = GpuDynamicMemoryBlock<T>.Create(_vulkanDevice, itemsCount, _gpuBuffersCount, UseDeviceLocalHostVisibleMemoryType, memoryBlockName);
        newDynamicMemoryBlock.MemoryBlock.PreventZeroBlockIndex = _preventZeroBlockIndex;

        MemoryBlock_Created(newDynamicMemoryBlock, memoryBlockName);

        // Find a place to store new created dynamic memory block - either reuse a disposed GpuDynamicMemoryBlock or add it to the end of _dataBlocks
        var newBlockIndex = -1;
        for (var i = 0; i < _dataBlocks.Count; i++)
        {
            if (_dataBlocks[i].DynamicMemoryBlock.IsDisposed)
            {
                _dataBlocks[i] = (newDynamicMemoryBlock, disposeToken);
                newBlockIndex = i;
                break; // found it; break out of the for loop; newBlockIndex is not -1
            }
        }

        if (newBlockIndex == -1)
        {
            _dataBlocks.Add((newDynamicMemoryBlock, disposeToken));
            newBlockIndex = _dataBlocks.Count - 1;
        }

        return newBlockIndex;
    }

    /// <summary>
    /// Free all memory blocks that belong to the specified material
    /// </summary>
    /// <param name="material">Material</param>
    public void FreeMaterialMemoryBlocks(Material material)
    {
        var materialBlockIndex = material.MaterialBlockIndex;
        var materialIndex = material.MaterialIndex;

        var memoryBlock = GetMemoryBlockOrDefault(materialBlockIndex, materialIndex);

        if (materialIndex >= 0 && memoryBlock != null)
        {
            // Release the memory on the graphics card when all frames are rendered (to make sure that we do not free memory that is still used for rendering)
            _vulkanDevice.FreeMemoryBlockOnMainThreadAfterFrameRendered(memoryBlock.MemoryBlock, materialIndex);
            material.SetMaterialBlock(-1, -1);
        }
    }



    /// <summary>
    /// Get the GpuDynamicMemoryBlock object for the specifed index.
    /// </summary>
    /// <param name="dataBlockIndex">An index of a wanted GpuDynamicMemoryBlock object</param>
    /// <returns>A GpuDynamicMemoryBlock object</returns>
    /// <exception cref="Exception"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    /// <exception cref="IndexOutOfRangeException"></exception>
    public GpuDynamicMemoryBlock<T> GetMemoryBlock(int dataBlockIndex)
    {
        return GetMemoryBlockInternal(dataBlockIndex, 0, throwErros: true)!;
    }

    /// <summary>
    /// Get the GpuDynamicMemoryBlock object for the specifed index.
    /// </summary>
    /// <param name="dataBlockIndex">An index of a wanted GpuDynamicMemoryBlock object</param>
    /// <returns>A GpuDynamicMemoryBlock object or null</returns>
    public GpuDynamicMemoryBlock<T>? GetMemoryBlockOrDefault(int dataBlockIndex)
    {
        return GetMemoryBlockInternal(dataBlockIndex, 0, throwErros: false);
    }

    /// <summary>
    /// Get the GpuDynamicMemoryBlock object for the specifed index.
    /// This method also checks the dataIndex and throws if the dataIndex is not in range of the block ItemsCapacity.
    /// </summary>
    /// <param name="dataBlockIndex">An index of a wanted GpuDynamicMemoryBlock object</param>
    /// <param name="dataIndex">An item index in the memory block</param>
    /// <returns>A GpuDynamicMemoryBlock object</returns>
    /// <exception cref="Exception"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    /// <exception cref="IndexOutOfRangeException"></exception>
    public GpuDynamicMemoryBlock<T> GetMemoryBlock(int dataBlockIndex, int dataIndex)
    {
        return GetMemoryBlockInternal(dataBlockIndex, dataIndex, throwErros: true)!;
    }

    /// <summary>
    /// Get the GpuDynamicMemoryBlock object for the specifed index.
    /// </summary>
    /// <param name="dataBlockIndex">An index of a wanted GpuDynamicMemoryBlock object</param>
    /// <param name="dataIndex">An item index in the memory block</param>
    /// <returns>A GpuDynamicMemoryBlock object or null</returns>
    public GpuDynamicMemoryBlock<T>? GetMemoryBlockOrDefault(int dataBlockIndex, int dataIndex)
    {
        return GetMemoryBlockInternal(dataBlockIndex, dataIndex, throwErros: false);
    }


    /// <summary>
    /// Get the IGpuDynamicMemoryBlock object for the specifed index.
    /// </summary>
    /// <param name="dataBlockIndex">An index of a wanted GpuDynamicMemoryBlock object</param>
    /// <param name="dataIndex">An item index in the memory block</param>
    /// <returns>A GpuDynamicMemoryBlock object or null</returns>
    public IGpuDynamicMemoryBlock? GetDynamicMemoryBlockOrDefault(int dataBlockIndex, int dataIndex)
    {
        return GetMemoryBlockInternal(dataBlockIndex, dataIndex, throwErros: false);
    }

    private GpuDynamicMemoryBlock<T>? GetMemoryBlockInternal(int dataBlockIndex, int dataIndex, bool throwErros)
    {
        if (dataBlockIndex < 0)
        {
            if (throwErros)
                Log.Warn?.Write(LogName, Id, "GetMemoryBlockInternal: dataBlockIndex is negative");

            return null;
        }

        if (dataBlockIndex >= _dataBlocks.Count)
        {
            if (throwErros)
                Log.Warn?.Write(LogName, Id, "GetMemoryBlockInternal: dataBlockIndex is greater than the number of blocks");

            return null;
        }

        var dataBlock = _dataBlocks[dataBlockIndex].DynamicMemoryBlock;

        if (throwErros)
        {
            CheckMemoryBlock(dataBlock, dataBlockIndex);

            if (dataBlock == null)
                throw new Exception("The _dataBlocks DynamicMemoryBlock is null");

            if (dataIndex < 0 || dataIndex >= dataBlock.ItemsCapacity)
                throw new ArgumentOutOfRangeException("dataIndex", "dataIndex (" + dataIndex + ") is out of range in block " + (Name ?? "") + " with ItemsCapacity: " + dataBlock.ItemsCapacity);
        }
        else if (dataBlock.IsDisposed)
        {
            dataBlock = null;
        }

        return dataBlock;
    }

    private void CheckMemoryBlock(GpuDynamicMemoryBlock<T> gpuDynamicMemoryBlock, int dataBlockIndex)
    {
        if (gpuDynamicMemoryBlock.IsDisposed)
            throw new ObjectDisposedException("GpuDynamicMemoryBlock for memory block index " + dataBlockIndex + " with name " + gpuDynamicMemoryBlock.Name + " is disposed");
    }

    /// <summary>
    /// Upload changed data to GPU
    /// </summary>
    /// <param name="gpuBufferIndex">GpuBufferIndex</param>
    public void UpdateDataBlocks(int gpuBufferIndex)
    {
        for (var i = 0; i < _dataBlocks.Count; i++)
        {
            var dynamicMemoryBlock = _dataBlocks[i].DynamicMemoryBlock;

            if (!dynamicMemoryBlock.IsDisposed)
                dynamicMemoryBlock.Update(gpuBufferIndex);
        }
    }

    public bool IsAnyDataBlockDirty(int gpuBufferIndex)
    {
        for (var i = 0; i < _dataBlocks.Count; i++)
        {
            var dynamicMemoryBlock = _dataBlocks[i].DynamicMemoryBlock;

            if (!dynamicMemoryBlock.IsDisposed && dynamicMemoryBlock.IsIndexDirty(gpuBufferIndex))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Cleanup is used to free memory blocks that are not used.
    /// This method is usually called from RenderingCleanup methiod in a dereived class (like BasicMaterialsDynamicMemoryBlockPool).
    /// </summary>
    public void Cleanup(bool increaseFrameNumber, bool freeEmptyMemoryBlocks, Action<int, GpuBuffer[]>? memoryBlockDisposedCallback = null)
    {
        for (var i = _dataBlocks.Count - 1; i >= 0; i--)
        {
            var memoryBlock = _dataBlocks[i].DynamicMemoryBlock;
            if (memoryBlock.IsEmpty && !memoryBlock.IsDisposed)
            {
                if (increaseFrameNumber)
                    memoryBlock.MemoryBlock.EmptyForFramesCount++;
                
                var emptyForFramesCount = memoryBlock.MemoryBlock.EmptyForFramesCount;
                if (freeEmptyMemoryBlocks ||
                        Telrabex.SharpEngine.Common.EngineRuntimeOptions.FramesCountToReleaseEmptyMemoryBlock > 0 && 
                        emptyForFramesCount >= Telrabex.SharpEngine.Common.EngineRuntimeOptions.FramesCountToReleaseEmptyMemoryBlock)
                {
                    // memoryBlock is empty - release the memory associated with it
                    var sharpGpuBuffers = _dataBlocks[i].DynamicMemoryBlock.GpuBuffers;

                    var data = _dataBlocks[i];
                    data.DisposeToken.Dispose();

                    if (i == _dataBlocks.Count - 1)
                    {
                        // We can remove this memory block instance from the list if it is at the end of the list
                        _dataBlocks.RemoveAt(i);
                    }

                    if (memoryBlockDisposedCallback != null)
                        memoryBlockDisposedCallback(i, sharpGpuBuffers);

                    if (memoryBlock.DescriptorSets != null)
                    {
                        FreeDescriptorSetsAction?.Invoke(memoryBlock.DescriptorSets);
                        memoryBlock.DescriptorSets = null;
                    }
                }
            }
        }
    }

    private void DisposeMemoryBlocks()
    {
        try {
            var dataBlocks = _dataBlocks;
            if (dataBlocks != null)
            {
                for (var i = 0; i < dataBlocks.Count; i++)
                {
                    if (!dataBlocks[i].DynamicMemoryBlock.IsDisposed)
                    {
                        var data = dataBlocks[i];
                        data.DisposeToken.Dispose();
                    }
                }

                dataBlocks.Clear();
            }
        } catch { }
    }

    /// <summary>
    /// Dispose is called from ComponentBase base class when this component is disposed
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
        if (_isDisposed)
            return;

        if (disposing)
        {
            DisposeMemoryBlocks();

            _isDisposed = true;
        }
    }
}
