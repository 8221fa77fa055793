using System;
using System.Runtime.InteropServices;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// <para>
/// DynamicMemoryBlock is a generic class that provides a way to allocate and free memory blocks of a specified type T.
/// </para>
/// </summary>
/// <typeparam name="T">must be unmanaged type like int, float, struct or fixed size array</typeparam>
public partial class DynamicMemoryBlock<T> : IDynamicMemoryBlock where T : unmanaged
{
#pragma warning disable 0162 // code marked as Disabled code is not reachable
    private const bool IS_DEBUG_PERFORMANCE = false;
    private static readonly String MemoryBlockTypeString = $"{typeof(DynamicMemoryBlock<T>).Namespace}.{typeof(DynamicMemoryBlock<T>).Name}<{typeof(T).Name}>";
#pragma warning restore 0162


    /// <summary>
    /// DynamicMemoryBlock allows giving the DynamicMemoryBlock a name.<br />
    /// Name is used in the Dump method to give the DynamicMemoryBlock object a name in the output.
    /// </summary>
    public string Name { get { return _name; } }

    private readonly string _name;

    /// <summary>
    /// Array that holds the items of the memory block.
    /// </summary>
    public readonly T[] Data;

    public int Capacity;
    private int _count;
    private int _lastIndex;
    private bool _isFull;
    public int EmptyForFramesCount;


    /// <summary>
    /// Bit flags that mark which indexes are used (one bit for each index).
    /// </summary>
    private readonly ulong[] _occupiedFlags;

    /// <summary>
    /// Index from which the search for the next free index starts
    /// </summary>
    private int _lastUsedIndex;

    /// <summary>
    /// Size of one item in bytes (used to calculate MemorySize)
    /// </summary>
    private readonly int _sizeOfT;

    /// <summary>
    /// If true then GetNextFreeIndex never returns index 0.
    /// </summary>
    private bool _preventZeroBlockIndex;

    public bool IsFull { get { return _isFull; } }

    public bool IsEmpty { get { return _count == 0; } }


    public bool PreventZeroBlockIndex
    {
        get { return _preventZeroBlockIndex; }
        set
        {
            if (_preventZeroBlockIndex == value)
                return; // nothing to change

            if (_count > 0)
                throw new InvalidOperationException("Cannot change PreventZeroBlockIndex when there are already items in the block");
            
            _preventZeroBlockIndex = value;
        }
    }

    /// <summary>
    /// Number of used elements in the memory block
    /// </summary>
    public int Count { get { return _count; } }

    /// <summary>
    /// Index of the last used element in the memory block
    /// </summary>
    public int LastUsedIndex { get { return _lastIndex; } }

    /// <summary>
    /// Total size of the memory block - memory allocated. Number of items * sizeof(unit)
    /// </summary>
    public int MemorySize { get { return _sizeOfT * Capacity; } }

    /// <summary>
    /// Creates a new memory block by allocating memory.
    /// This should only be done during the loading and never during the run-time. <br />
    /// Generic type T must be an unmanaged type: int, float, struct, or fixed size array.
    /// </summary>
    /// <param name="capacity">Number of items to allocate</param>
    /// <param name="name">Name of the memory block (for development)</param>
    public DynamicMemoryBlock(int capacity, string name = null)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity));

        _name = name;

        Data = new T[capacity];
        Capacity = capacity;

        int length = capacity >> 6; // divide by 64
        int remainder = capacity % 64;
        if (remainder > 0)
            length += 1; // add 1 more if remainder is > 0

        _occupiedFlags = new ulong[length];

        // mark the bits after the last valid index as occupied so they are never returned as free

        if (remainder > 0)
        {
            ulong mask = UInt64.MaxValue;
            mask >>= remainder; // move UInt64.MaxValue bits to right and set zeros from left
            mask <<= remainder; // move UInt64.MaxValue bits back to left and set zeros from right

            _occupiedFlags[_occupiedFlags.Length - 1] = mask;
        }

        //init
        _sizeOfT = Marshal.SizeOf<T>();
        _count = 0;
        _lastUsedIndex = 0;
        _lastIndex = -1;
    }

    /// <summary>
    /// Marks the next free index as used and returns it.
    /// </summary>
    /// <returns>the index that is now used or -1 when the memory block is full</returns>
    public int GetNextFreeIndex()
    {
        if (_isFull)
            return -1;

        int position = _lastUsedIndex;

        int bit = position >> 6; // equal to position / 64

        int wordNumber = position & 63; // position modulo 64: keeps last 6 bits (gets # 0 - 63)

        ulong flags = _occupiedFlags[bit] | (1UL << wordNumber);

        _occupiedFlags[bit] = flags;

        _lastIndex = Math.Max(_lastIndex, _count);
        _count++;

        if (_count == Capacity)
        {
            // we just added the last available spot
            _isFull = true;
            _lastUsedIndex = int.MaxValue;
            return position;
        }

        // No need to search for the next free spot if the next bit is 0
        if (wordNumber < 63 && ((1UL << (wordNumber + 1)) & flags) == 0)
            _lastUsedIndex++;
        else
        {
            if (flags == UInt64.MaxValue)
            {
                while (_occupiedFlags[bit] == UInt64.MaxValue)
                    bit++; //move ahead

                wordNumber = 0;
            }
            else
                wordNumber++;

            ulong row = 1UL << wordNumber;

            for (int i = wordNumber; i < 64; i++)
            {
                var v = _occupiedFlags[bit] & row;

                if (v == 0)
                {
                    _lastUsedIndex = (bit << 6) + i;
                    break;
                }

                row <<= 1;
            }
        }

        if (_preventZeroBlockIndex)
        {
            if (position == 0)
                position = GetNextFreeIndex();
        }

        if (EmptyForFramesCount > 0)
            EmptyForFramesCount = 0; // reset the EmptyForFramesCount counter

        return position;
    }

    public void FreeIndex(int index)
    {
        if (index < 0)
            throw new ArgumentOutOfRangeException(nameof(index));

        if (index >= Capacity)
            throw new ArgumentOutOfRangeException(nameof(index));

        int flagIndex = index >> 6;
        int bit = index & 63; // keeps 6 bits; index modulo 64
        if ((_occupiedFlags[flagIndex] & (1UL << bit)) == 0)
            return; // item was not marked as used

        _occupiedFlags[flagIndex] &= ~(1UL << bit); // clear the bit
        _count--;
        _isFull = false; // make sure, the IsFullFlag is set to false

        if (index == _lastIndex)
        {
            _lastIndex--;
            if (_lastIndex >= 0 && IsIndexFree(_lastIndex))
                _lastIndex = FindLastUsedIndex();
        }

        if (index < _lastUsedIndex)
            _lastUsedIndex = index; // next search for a free index starts at the freed index

        if (_preventZeroBlockIndex && _count == 1 && _lastUsedIndex == 1)
        {
            // In this case, ZERO index is still occupied; because we have PreventZeroBlockIndex = true
            FreeIndex(0);
        }
    }

    public bool IsIndexFree(int index)
    {
        //find index bit
        if (index < 0)
            throw new ArgumentOutOfRangeException(nameof(index));

        if (index >= Capacity)
            throw new ArgumentOutOfRangeException(nameof(index));

        int row = index >> 6;
        int bit = index & 63;
        return ((_occupiedFlags[row] & (1UL << bit)) == 0);
    }


    private int FindLastUsedIndex()
    {
        int row = _occupiedFlags.Length;

        ulong flags;
        // Search from last to start
        do
        {
            row -= 1;
            flags = _occupiedFlags[row];

            if (row == _occupiedFlags.Length - 1 && (Capacity & 63) != 0)
                flags &= ~(UInt64.MaxValue << (Capacity & 63)); // skip the bits after the last valid index (they are marked as occupied)
        } while (flags == 0UL && row > 0);

        var b = 1UL << 63; // bit 63

        for (int bit = 0; bit < 64; bit++)
        {
            if ((flags & b) != 0)
            {
                int index = row * 64 + (63 - bit);

                if (index >= Capacity)
                    index = -1; // also returns -1 if _occupiedFlags array has too big capacity

                return index;
            }

            b >>= 1;
        }

        return -1;
    }

    /// <summary>
    /// Clears all used indexes in the memory block.
    /// </summary>
    public void ClearAll()
    {
        for (int i = 0; i < _occupiedFlags.Length; i++)
        {
            _occupiedFlags[i] = 0;
        }

        _count = 0;
        _isFull = false;
        _lastIndex = 0;
        _lastUsedIndex = 0;
        EmptyForFramesCount = 0;
    }

    public void Dump()
    {
        DebugLogger.WriteDebugLine(GetReportString(true, true));
    }
}
