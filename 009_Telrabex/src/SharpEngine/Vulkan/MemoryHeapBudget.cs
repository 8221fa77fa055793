using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Vulkan;

/// <summary>
/// The memory budget and usage of one GPU memory heap (from VK_EXT_memory_budget).
/// </summary>
public readonly struct MemoryHeapBudget
{
    /// <summary>Index of the memory heap.</summary>
    public readonly int HeapIndex;
    /// <summary>How much memory (in bytes) the process can use from this heap.</summary>
    public readonly long Budget;
    /// <summary>How much memory (in bytes) the process uses from this heap.</summary>
    public readonly long Used;
    /// <summary>Memory property flags of the memory types in this heap.</summary>
    public readonly MemoryPropertyFlags PropertyFlags;

    /// <summary>Memory (in bytes) that is still available in the budget.</summary>
    public long Available => Budget > Used ? Budget - Used : 0;

    public MemoryHeapBudget(int heapIndex, ulong budget, ulong used, MemoryPropertyFlags propertyFlags)
    {
        HeapIndex = heapIndex;
        Budget = (long)budget;
        Used = (long)used;
        PropertyFlags = propertyFlags;
    }

    public override string ToString() => $"Heap[{HeapIndex}]: budget: {Budget}, used: {Used}, flags: {PropertyFlags}";
}
