using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities;

public partial class HeapAllocator
{
    // An allocator that can allocate new memory regions or return old memory regions (known as sub-allocation)

    private static readonly string ClassFullName = typeof(HeapAllocator).FullName;

    private readonly string _namePath;

    // The used alignment is never smaller than MinAlignment.
    public static int MinAlignment = 256;

    public readonly uint Size;
    public readonly int Alignment;
    public readonly string Name;

    private uint _minBlockSize;

    private Block _maxFreeMemoryBlock;

    private int    _usedBlocksCount;
    private int    _freeBlocksCount;
    private uint _totalUsedSize;

    private readonly ObjectPool<Block> _blockPool;


    private Block _allocatedMemoryBlocksBegin;
    private Block _freeMemoryBlocksBegin;

    private List<Block> _validateFreeMemoryBlocksList;
    private List<Block> _validateAllocatedMemoryBlockList;
    private HashSet<Block> _validateFreeMemoryBlocksSet;
    private HashSet<Block> _validateAllocatedMemoryBlockSet;
    private StringBuilder _validateReportStringBuilder;

    private Stopwatch _validateStopwatch;

    internal double ValidationMilliseconds;

    public uint MinBlockSize
    {
        get => _minBlockSize;

        set
        {
            // Don't allow lower values as Alignment
            if (value < Alignment)
                return;

            // Make sure new size is multiple of Alignment
            _minBlockSize = AlignUp(value);
        }
    }

    /// <summary>
    /// Read-only value that returns the largest free segment in the HeapAllocator.
    /// </summary>
    public uint MaxFreeBlockSize => _maxFreeMemoryBlock?.Size2 ?? 0;

    /// <summary>
    /// Read-only value that returns the number of currently used blocks.
    /// </summary>
    public int UsedBlocksCount => _usedBlocksCount;

    /// <summary>
    /// Read-only value that returns the number of currently free blocks.
    /// </summary>
    public int FreeBlocksCount => _freeBlocksCount;

    /// <summary>
    /// Read-only value that returns the total size of all currently used blocks.
    /// </summary>
    public uint TotalUsedSize => _totalUsedSize;


    public HeapAllocator(uint size, int alignment, string name = null) : this(size, alignment, 64, name)
    {
    }

    public HeapAllocator(uint size, int alignment, int initialBlockObjectPoolCapacity, string name = null)
    {
        if (size < alignment)
            throw new ArgumentOutOfRangeException(nameof(size));

        if (!MathUtils.IsPower2((uint)alignment))
            throw new ArgumentException("alignment is not power of 2");

        Size = size;
        Alignment = Math.Max(alignment, MinAlignment);

        Name = name;
        _namePath = string.IsNullOrEmpty(name) ? "HeapAllocator " : "HeapAllocator (" + name + ") ";

        _minBlockSize = (uint)alignment;
        
        _blockPool = new ObjectPool<Block>(initialBlockObjectPoolCapacity, null, false, true);

        var block = CreateBlock(0, size);
        AddBlockToFreeBlocksList(block);
    }

    /// <summary>
    /// Allocates memory, returns false if allocator does not have anymore memory to allocate.
    /// </summary>
    /// <param name="size">The size of the allocated memory block in bytes.</param>
    /// <param name="dataOffset">Returns the data offset of the allocated memory block.</param>
    /// <returns>Returns false if allocator does not have anymore memory to allocate.</returns>
    public bool Alloc(int size, out uint dataOffset)
    {
        return Alloc((uint)size, null, out dataOffset);
    }

    /// <summary>
    /// Allocates memory, returns false if allocator does not have anymore memory to allocate.
    /// </summary>
    /// <param name="size">The size of the allocated memory block in bytes.</param>
    /// <param name="name">Optional name.</param>
    /// <param name="dataOffset">Returns the data offset of the allocated memory block.</param>
    /// <returns>Returns false if allocator does not have anymore memory to allocate.</returns>
    public bool Alloc(int size, string name, out uint dataOffset)
    {
        return Alloc((uint)size, name, out dataOffset);
    }

    /// <summary>
    /// Allocates memory, returns false if allocator does not have anymore memory to allocate.
    /// </summary>
    /// <param name="size">The size of the allocated memory block in bytes.</param>
    /// <param name="dataOffset">Returns the data offset of the allocated memory block.</param>
    /// <returns>Returns false if allocator does not have anymore memory to allocate.</returns>
    public bool Alloc(uint size, out uint dataOffset)
    {
        return Alloc(size, null, out dataOffset);
    }

    /// <summary>
    /// Allocates memory, returns false if allocator does not have anymore memory to allocate.
    /// </summary>
    /// <param name="size">The size of the allocated memory block in bytes.</param>
    /// <param name="name">Optional name.</param>
    /// <param name="dataOffset">Returns the data offset of the allocated memory block.</param>
    /// <returns>Returns false if allocator does not have anymore memory to allocate.</returns>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public bool Alloc(uint size, string name, out uint dataOffset)
    {
        if (size == 0)
            throw new ArgumentOutOfRangeException(nameof(size));

        size = AlignUp(size);
        size = Math.Max(size, MinBlockSize);

        // Search for a free block that can hold the requested size
        var freeBlock = FindFreeBlock(size);
        if (freeBlock != null)
        {
            // Take the block out of the free list
            RemoveBlockFromList(freeBlock);
            _freeBlocksCount--;

            // Split the found block into two.
            //   - one that will be inserted into free list with size of unused remaining memory
            //   - one that will store allocated data with the requested size of memory
            SplitBlock(freeBlock, size);
                
                
            if (_freeMemoryBlocksBegin == freeBlock)
                _freeMemoryBlocksBegin = freeBlock.Next;

            // We might have changed the max free block
            if (_maxFreeMemoryBlock == freeBlock)
                UpdateMaxFreeBlockSize();

            // Add this block to the allocation list
            InsertBlockIntoMemoryBlockList(freeBlock);

            freeBlock.Name2 = name;

            _totalUsedSize += freeBlock.Size2;

            if (EngineRuntimeOptions.ValidateHeapAllocatorOnEachAllocation)
                ValidateAllocator();

            dataOffset = freeBlock.Offset;
            return true;
        }
            
        dataOffset = 0;
        return false;
    }

    internal void FreeVulkanBlock(VulkanMemoryInfo memoryInfo)
    {
        Block currentBlock = _allocatedMemoryBlocksBegin;
        while (currentBlock != null)
        {
            if (currentBlock.Offset == memoryInfo.MemoryOffset)
                break;

            currentBlock = currentBlock.Next;
        }

        if (currentBlock != null)
        {
            if (currentBlock.Size2 != memoryInfo.Size)
            {
                Log.Warn?.Write(ClassFullName, $"FreeAllocation from {memoryInfo.Name ?? ""} (offset = {memoryInfo.MemoryOffset}; size = {memoryInfo.Size}) has a different size than block {currentBlock.Name2 ?? ""} (offset = {currentBlock.Offset}; size = {currentBlock.Size2}");
            }

            FreeBlock(currentBlock);
        }
    }

    internal void FreeNamedBlock(uint blockOffset, string name)
    {
        Block currentBlock = _allocatedMemoryBlocksBegin;
        while (currentBlock != null)
        {
            if (currentBlock.Offset == blockOffset)
                break;

            currentBlock = currentBlock.Next;
        }

        if (currentBlock != null)
        {
            if (name != currentBlock.Name2)
            {
                Log.Warn?.Write(ClassFullName, $"FreeBlock for block with offset {currentBlock.Offset} that has a different name ('{currentBlock.Name2 ?? "null"}') than the specified name ('{name ?? "null"}').");
            }

            FreeBlock(currentBlock);
        }
    }

    /// <summary>
    /// Frees memory allocated with Alloc method.
    /// </summary>
    /// <param name="dataOffset">Data offset of the allocated memory.</param>
    public void Free(uint dataOffset)
    {
        Block currentBlock = _allocatedMemoryBlocksBegin;
        while (currentBlock != null)
        {
            if (currentBlock.Offset == dataOffset)
                break;

            currentBlock = currentBlock.Next;
        }

        if (currentBlock != null)
        {
            FreeBlock(currentBlock);
        }
    }
        
    private void FreeBlock(Block allocatedBlock)
    {
        RemoveBlockFromList(allocatedBlock);
        _usedBlocksCount--;

        _totalUsedSize -= allocatedBlock.Size2;

        AddBlockToFreeBlocksList(allocatedBlock, true);
        allocatedBlock.Name2 = null;

        if (EngineRuntimeOptions.ValidateHeapAllocatorOnEachAllocation)
            ValidateAllocator();
    }

    /// <summary>
    /// Gets information about a memory block (identified by a data offset).
    /// The returned ValueTuple contains the size and name of a block, when the block is not found 0 and null values are returned.
    /// </summary>
    /// <param name="dataOffset">Data offset of the allocated memory.</param>
    /// <returns>ValueTuple containing the size and name of a block, when the block is not found 0 and null values are returned.</returns>
    public (uint BlockSize, string Name) GetMemoryBlockInfo(uint dataOffset)
    {
        Block block = _allocatedMemoryBlocksBegin;

        while (block != null)
        {
            if (block.Offset == dataOffset)
                return (block.Size2, block.Name2);

            block = block.Next;
        }
        
        return (0, null);
    }




    Block CreateBlock(uint dataOffset, uint size)
    {
        var block = _blockPool.GetObject();
        block.Previous = null;
        block.Next = null;
        block.Size2 = size;
        block.Offset = dataOffset;
        return block;
    }

    void SplitBlock(Block block, uint firstNewSize)
    {
        var secondNewSize = block.Size2 - firstNewSize;

        // Split only if the remaining size is at least the min block size
        if (secondNewSize >= _minBlockSize)
        {
            var newBlock = CreateBlock(block.Offset + firstNewSize, secondNewSize);
            AddBlockToFreeBlocksList(newBlock, false);

            block.Size2 = firstNewSize;
        }
    }

    // Removes the block from the list of allocated blocks or from the list of free blocks
    void RemoveBlockFromList(Block block)
    {
        if (block.Previous != null)
            block.Previous.Next = block.Next;

        if (block.Next != null)
            block.Next.Previous = block.Previous;

        if (_allocatedMemoryBlocksBegin == block)
        {
            _allocatedMemoryBlocksBegin = block.Next;
        }
        else if (_freeMemoryBlocksBegin == block)
        {
            _freeMemoryBlocksBegin = block.Next;
        }

        block.Next = null;
        block.Previous = null;
    }

    void InsertBlockIntoMemoryBlockList(Block block)
    {
        if (_allocatedMemoryBlocksBegin != null)
        {
            _allocatedMemoryBlocksBegin.Previous = block;
            block.Next = _allocatedMemoryBlocksBegin;
        }

        _allocatedMemoryBlocksBegin = block;
        _usedBlocksCount++;
    }

    void AddBlockToFreeBlocksList(Block block, bool tryToMerge = false)
    {
        if (tryToMerge)
        {
            // Merge with adjacent free memory blocks if possible
            var blockStart = block.Offset;
            var blockEnd = blockStart + block.Size2;

            Block currentFreeBlock = _freeMemoryBlocksBegin;

            while (currentFreeBlock != null)
            {
                bool isContinuationFromNext = (currentFreeBlock.Offset == blockEnd);
                bool isContinuationFromPrev = (currentFreeBlock.Offset + currentFreeBlock.Size2 == blockStart);

                if (isContinuationFromNext || isContinuationFromPrev)
                {
                    block.Size2 += currentFreeBlock.Size2;

                    if (isContinuationFromPrev)
                    {
                        // Modify incoming block's data offset
                        block.Offset = currentFreeBlock.Offset;
                    }

                    // Remove redundant block
                    Block nextBlock = currentFreeBlock.Next;

                    RemoveBlockFromList(currentFreeBlock);
                    _freeBlocksCount--;
                    _blockPool.ReturnObject(currentFreeBlock);

                    currentFreeBlock = nextBlock;
                }
                else
                {
                    currentFreeBlock = currentFreeBlock.Next;
                }
            }
        }

        if (_freeMemoryBlocksBegin != null)
        {
            _freeMemoryBlocksBegin.Previous = block;
            block.Next = _freeMemoryBlocksBegin;
        }

        _freeMemoryBlocksBegin = block;

        if (_maxFreeMemoryBlock == null || _maxFreeMemoryBlock.Size2 < block.Size2)
            _maxFreeMemoryBlock = block;

        _freeBlocksCount++;
    }


    // Search methods

    Block FindFreeBlock(uint size)
    {
        // Find the smallest free block that is large enough
        Block bestFitBlock = null;

        Block currentFreeBlock = _freeMemoryBlocksBegin;
        while (currentFreeBlock != null)
        {
            // Proceed to the next block if the current one is not large enough
            if (currentFreeBlock.Size2 < size)
            {
                currentFreeBlock = currentFreeBlock.Next;
                continue;
            }

            // Reassign the best fit block if needed
            if (bestFitBlock == null ||
                currentFreeBlock.Size2 < bestFitBlock.Size2)
            {
                bestFitBlock = currentFreeBlock;
            }

            // proceed to next block
            currentFreeBlock = currentFreeBlock.Next;
        }

        return bestFitBlock;
    }

    void UpdateMaxFreeBlockSize()
    {
        uint maxBlockSize = 0;
        Block biggestblock = null;
        Block currentFreeBlock = _freeMemoryBlocksBegin;

        while (currentFreeBlock != null)
        {
            if (currentFreeBlock.Size2 > maxBlockSize)
            {
                maxBlockSize = currentFreeBlock.Size2;
                biggestblock = currentFreeBlock;
            }

            currentFreeBlock = currentFreeBlock.Next;
        }

        _maxFreeMemoryBlock = biggestblock;
    }

    uint AlignUp(uint value)
    {
        return (uint)((value + Alignment - 1) & ~(Alignment - 1));
    }

    Block FindResourceEntryInList(Block beginBlock, uint dataOffset)
    {
        Block block = beginBlock;
        while (block != null)
        {
            if (block.Offset == dataOffset)
                return block;

            block = block.Next;

            if (block == beginBlock)
                throw new Exception("Can not find resource entry in circular list.");
        }

        return null;
    }

    internal void ValidateMemoryInfo(VulkanMemoryInfo memoryInfo, Action<string> writeValidationError)
    {
        Block block = FindResourceEntryInList(_allocatedMemoryBlocksBegin, memoryInfo.MemoryOffset);

        // Verify block integrity
        if (block == null)
        {
            writeValidationError($"HeapAllocator block not found: '{memoryInfo.Name}' in Heap with MemoryTypeIndex {memoryInfo.MemoryTypeIndex} and MemoryBlockId {memoryInfo.MemoryBlockId} and MemoryOffset {memoryInfo.MemoryOffset}");
            return;
        }

        if (block.Size2 < memoryInfo.Size)
        {
            writeValidationError($"HeapAllocator block has too small size: '{memoryInfo.Name}' in Heap with MemoryTypeIndex {memoryInfo.MemoryTypeIndex} and MemoryBlockId {memoryInfo.MemoryBlockId} and MemoryOffset {memoryInfo.MemoryOffset}; block.Size={block.Size2} lower than memoryInfo.Size={memoryInfo.Size}");
        }

        if (block.Name2 != memoryInfo.Name)
        {
            writeValidationError($"HeapAllocator block has name '{block.Name2 ?? "null"}' while memoryInfo has '{memoryInfo.Name}' in Heap with MemoryTypeIndex {memoryInfo.MemoryTypeIndex} and MemoryBlockId {memoryInfo.MemoryBlockId} and MemoryOffset {memoryInfo.MemoryOffset}");
        }
    }

    internal void ValidateAllocator()
    {
        if (_validateStopwatch == null)
            _validateStopwatch = new Stopwatch();

        _validateStopwatch.Restart();

        if (_validateFreeMemoryBlocksSet == null)
            _validateFreeMemoryBlocksSet = new HashSet<Block>(_freeBlocksCount);
        else
            _validateFreeMemoryBlocksSet.Clear();

        if (_validateAllocatedMemoryBlockSet == null)
            _validateAllocatedMemoryBlockSet = new HashSet<Block>(_usedBlocksCount);
        else
            _validateAllocatedMemoryBlockSet.Clear();

        if (_validateFreeMemoryBlocksList == null)
            _validateFreeMemoryBlocksList = new List<Block>(_freeBlocksCount);
        else
            _validateFreeMemoryBlocksList.Clear();

        if (_validateAllocatedMemoryBlockList == null)
            _validateAllocatedMemoryBlockList = new List<Block>(_usedBlocksCount);
        else
            _validateAllocatedMemoryBlockList.Clear();

        if (_validateReportStringBuilder == null)
            _validateReportStringBuilder = new StringBuilder();
        else
            _validateReportStringBuilder.Clear();

        var sb = _validateReportStringBuilder;

        uint freeMemorySize = 0;
        uint maxFreeBlockSize = 0;
        
        // Check freeMemoryBlocksBegin
        ValidateBlockCircularDoublyLinkedList(_freeMemoryBlocksBegin, sb);

        // Check usedMemoryBlocksBegin
        ValidateBlockCircularDoublyLinkedList(_allocatedMemoryBlocksBegin, sb);


        // Collect data about free blocks
        var freeMemoryBlock = _freeMemoryBlocksBegin;
        while (freeMemoryBlock != null)
        {
            // Check free blocks integrity
            if (_validateFreeMemoryBlocksSet.Contains(freeMemoryBlock))
            {
                sb.AppendLine("Free blocks duplication.");
            }

            _validateFreeMemoryBlocksSet.Add(freeMemoryBlock);
            _validateFreeMemoryBlocksList.Add(freeMemoryBlock);

            freeMemorySize += freeMemoryBlock.Size2;

            // Find the max free block size
            if (maxFreeBlockSize < freeMemoryBlock.Size2)
                maxFreeBlockSize = freeMemoryBlock.Size2;

            // Iterate to the next
            freeMemoryBlock = freeMemoryBlock.Next;
        }


        // Collect data about used blocks
        uint allocatedMemorySize = 0;
        Block allocatedMemoryBlock = _allocatedMemoryBlocksBegin;
        while (allocatedMemoryBlock != null)
        {
            // Check used blocks integrity
            if (_validateAllocatedMemoryBlockSet.Contains(allocatedMemoryBlock))
            {
                sb.AppendLine("Used blocks duplication.");
            }
            if (_validateFreeMemoryBlocksSet.Contains(allocatedMemoryBlock))
            {
                sb.AppendLine("Required blocks duplication.");
            }

            _validateAllocatedMemoryBlockSet.Add(allocatedMemoryBlock);
            _validateAllocatedMemoryBlockList.Add(allocatedMemoryBlock);

            allocatedMemorySize += allocatedMemoryBlock.Size2;

            // Iterate to the next
            allocatedMemoryBlock = allocatedMemoryBlock.Next;
        }

        // Check that both lists are fully populated
        if (_validateFreeMemoryBlocksSet.Count != _freeBlocksCount)
        {
            sb.AppendLine("List is broken for free blocks.");
        }

        if (_validateAllocatedMemoryBlockSet.Count != _usedBlocksCount)
        {
            sb.AppendLine("List is broken for used blocks.");
        }

        // Check if stats numbers are correct
        if (maxFreeBlockSize != MaxFreeBlockSize)
        {
            sb.AppendLine("Max free block size is not computed correctly.");
        }

        if (freeMemorySize + allocatedMemorySize != Size)
        {
            sb.AppendLine("Free and allocated sizes dont equal.");
        }

        if (allocatedMemorySize != TotalUsedSize)
        {
            sb.AppendLine("Total used size is not computed correctly.");
        }

        if (_validateFreeMemoryBlocksSet.Count + _validateAllocatedMemoryBlockSet.Count != _blockPool.AliveObjectsCount)
        {
            sb.AppendLine("Pool is not in the correct state. There are dangling blocks.");
        }

        // Sort both lists by address
        _validateFreeMemoryBlocksList.Sort(Block.OffsetComparison);
        _validateAllocatedMemoryBlockList.Sort(Block.OffsetComparison);

        int freeBlockArrayIndex = 0;
        int usedBlockArrayIndex = 0;

        Block freeBlock = _validateFreeMemoryBlocksSet.Count > 0 ? _validateFreeMemoryBlocksList[0] : null;
        Block usedBlock = _validateAllocatedMemoryBlockSet.Count > 0 ? _validateAllocatedMemoryBlockList[0] : null;

        uint prevData = 0;
        while (freeBlock != null || usedBlock != null)
        {
            if (freeBlock != null && usedBlock != null)
            {
                if (freeBlock.Offset == usedBlock.Offset)
                {
                    sb.AppendLine("Pool free and used blocks at same address!");
                }
            }

            if (freeBlock != null && freeBlock.Offset == prevData)
            {
                ++freeBlockArrayIndex;
                prevData += freeBlock.Size2;

                // Get next
                if (freeBlockArrayIndex < _validateFreeMemoryBlocksSet.Count)
                    freeBlock = _validateFreeMemoryBlocksList[freeBlockArrayIndex];
                else
                    freeBlock = null;
            }
            else if (usedBlock != null && usedBlock.Offset == prevData)
            {
                ++usedBlockArrayIndex;
                prevData += usedBlock.Size2;

                if (usedBlockArrayIndex < _validateAllocatedMemoryBlockSet.Count)
                    usedBlock = _validateAllocatedMemoryBlockList[usedBlockArrayIndex];
                else
                    usedBlock = null;
            }
            else
            {
                sb.AppendLine($"{prevData} - pool overlapping blocks at this data offset.");
                break;
            }
        }

        if (sb.Length > 0)
        {
            string errorMessage = $"HeapAllocator Validation error.\nSize = {Size}; alignment = {Alignment}; name = {Name ?? "null"}\nErrors: " + sb.ToString();
            if (EngineRuntimeOptions.WriteLogErrorOnValidationError)
                Log.Error?.Write(ClassFullName, errorMessage);

            if (EngineRuntimeOptions.ThrowExceptionOnValidationError)
                throw new SharpEngineValidationException(errorMessage);
        }

        _validateStopwatch.Stop();
        ValidationMilliseconds += _validateStopwatch.Elapsed.TotalMilliseconds;

    }

    private void ValidateBlockCircularDoublyLinkedList(Block beginBlock, StringBuilder sb)
    {
        var block = beginBlock;
        if (beginBlock != null && beginBlock.Previous != null)
        {
            sb.AppendLine("List begin has prev pointer.");
        }

        while (block != null)
        {
            if (block.Offset % Alignment != 0)
            {
                sb.AppendLine("Block offset of allocation is incorrectly aligned, block start ptr = {block}." );
            }

            if (block.Size2 % Alignment != 0)
            {
                sb.AppendLine("Block size of allocation is incorrectly aligned, block start ptr = {block}." );
            }

            if (block.Next == block || block.Previous == block)
            {
                sb.AppendLine("Pool corrupted. Memory block points to itself.");
                break;
            }

            if (block.Next != null && block.Next.Previous != block)
            {
                sb.AppendLine("Pool corrupted. Memory block and previous do not agree with each other, it's porter to nextm_BlockAnnotation andand neither are nullptr.");
            }

            if (block.Previous != null && block.Previous.Next != block)
            {
                sb.AppendLine("Pool corrupted. Memory block and next do not agree with each other.");
            }

            // Iterate to the next
            block = block.Next;

            if (block == beginBlock)
            {
                sb.AppendLine("Pool corrupted. Iteration hit the head of the queue again.");
                break;
            }
        }
    }

    /// <summary>
    /// Returns a string containing the names of all used blocks in HeapAllocator. The names are joined by the ", " string.
    /// </summary>
    /// <param name="showUnNamedBlocks">if true (default value), then currently unnamed blocks will be shown as empty strings</param>
    /// <param name="showBlockSize">if true, then the block size will be shown in brackets for each block name.</param>
    /// <param name="separator">Optional separator string (default value is ", ").</param>
    /// <returns></returns>
    public string GetUsedBlockNames(bool showUnNamedBlocks = true, bool showBlockSize= false, string separator = ", ")
    {
        if (UsedBlocksCount == 0)
            return "";

        StringBuilder sb = new StringBuilder();

        Block currentBlock = _allocatedMemoryBlocksBegin;
        while (currentBlock != null)
        {
            string blockName = currentBlock.Name2;
            if (blockName == null && showUnNamedBlocks)
                blockName = "";

            if (blockName != null)
            {
                if (sb.Length > 0)
                    sb.Append(separator);

                sb.Append(blockName);
                if (showBlockSize)
                    sb.Append(" (").Append(currentBlock.Size2).Append(')');
            }

            currentBlock = currentBlock.Next;
        }

        return sb.ToString();
    }


    uint FindClosestAddressAfter(Block block, uint address)
    {
        uint closest = uint.MaxValue;
        while (block.Next != null)
        {
            if (block.Offset > address && block.Offset < closest)
            {
                closest = block.Offset;
            }
                
            block = block.Next;
        }

        return closest;
    }


    public void DumpReport(int tableRowsCount = 8, int tableColumnsCount = 64, bool dumpUsageTable=true, bool dumpBlocksCountTable= true, bool dumpAllBlocks = true, bool writeOffsetForEachBlock = false)
    {
        string reportString = GetReportString(tableRowsCount, tableColumnsCount, dumpUsageTable, dumpBlocksCountTable, dumpAllBlocks, writeOffsetForEachBlock, 0);

        DebugLogger.WriteDebugLine(reportString);
    }

    /// <summary>
    /// Returns a text with the allocator's counts and sizes; with dumpUsageTable a table (tableRowsCount x tableColumnsCount cells
    /// over the whole size, '#' used, '.' free); with dumpAllBlocks the list of used blocks (with their offsets when writeOffsetForEachBlock).
    /// </summary>
    public string GetReportString(int tableRowsCount, int tableColumnsCount, bool dumpUsageTable, bool dumpBlocksCountTable, bool dumpAllBlocks, bool writeOffsetForEachBlock, int indent)
    {
        var indentText = new string(' ', indent);
        var sb = new StringBuilder();

        sb.AppendLine($"{indentText}HeapAllocator '{_namePath}': used: {_totalUsedSize} bytes in {_usedBlocksCount} blocks, free blocks: {_freeBlocksCount}, max free block: {MaxFreeBlockSize} bytes");

        var usedBlocks = new List<Block>();
        for (var block = _allocatedMemoryBlocksBegin; block != null && usedBlocks.Count <= _usedBlocksCount; block = block.Next)
            usedBlocks.Add(block);

        uint totalSize = 0;
        foreach (var block in usedBlocks)
            totalSize = Math.Max(totalSize, block.Offset + block.Size2);
        for (var block = _freeMemoryBlocksBegin; block != null; block = block.Next)
            totalSize = Math.Max(totalSize, block.Offset + block.Size2);

        if ((dumpUsageTable || dumpBlocksCountTable) && tableRowsCount > 0 && tableColumnsCount > 0 && totalSize > 0)
        {
            var cellsCount = tableRowsCount * tableColumnsCount;
            var cellSize = Math.Max(1.0, (double)totalSize / cellsCount);
            var blocksInCell = new int[cellsCount];

            foreach (var block in usedBlocks)
            {
                var first = (int)(block.Offset / cellSize);
                var last = (int)((block.Offset + Math.Max(1, block.Size2) - 1) / cellSize);
                for (int i = first; i <= last && i < cellsCount; i++)
                    blocksInCell[i]++;
            }

            for (int row = 0; row < tableRowsCount; row++)
            {
                sb.Append(indentText);
                for (int column = 0; column < tableColumnsCount; column++)
                {
                    var count = blocksInCell[row * tableColumnsCount + column];
                    if (dumpBlocksCountTable)
                        sb.Append(count == 0 ? '.' : count < 10 ? (char)('0' + count) : '+');
                    else
                        sb.Append(count == 0 ? '.' : '#');
                }
                sb.AppendLine();
            }
        }

        if (dumpAllBlocks)
        {
            foreach (var block in usedBlocks)
            {
                sb.Append(indentText).Append("  ");
                if (writeOffsetForEachBlock)
                    sb.Append(block.Offset).Append(": ");
                sb.Append(block.Size2).Append(" bytes");
                if (!string.IsNullOrEmpty(block.Name2))
                    sb.Append(" (").Append(block.Name2).Append(')');
                sb.AppendLine();
            }
        }

        return sb.ToString();
    }


    private class Block
    {
        internal Block Previous; // In list of allocated blocks or free blocks
        internal Block Next;     // In list of allocated blocks or free blocks
        
        internal uint Size2;
        internal uint Offset;
        internal string Name2;

        public bool ContainsOffsetIn(List<Block> blocks)
        {
            if (blocks == null)
                return false;

            var dataOffset = Offset;
            for (var i = 0; i < blocks.Count; i++)
            {
                if (blocks[i].Offset == dataOffset)
                    return true;
            }

            return false;
        }

        internal static readonly Comparison<Block> OffsetComparison = (a, b) => a.Offset.CompareTo(b.Offset);

        protected bool HasSameOffset(Block other)
        {
            return Offset == other.Offset;
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;

            return HasSameOffset((Block) obj);
        }

        public override int GetHashCode()
        {
            return (int)Offset;
        }

        public override string ToString()
        {
            return $"offset = {Offset}, size = {Size2}";
        }
    }
}
