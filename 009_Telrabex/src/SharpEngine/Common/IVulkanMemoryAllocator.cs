/*
 * Declares the GPU memory allocation contract. Each AllocateMemory overload takes one of these
 * inputs: an image, a buffer, precomputed memory requirements, or an explicit size, memory type
 * index and alignment. Every overload returns a VulkanMemoryInfo, which FreeMemory takes back
 * later.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Defines the interface for allocating GPU memory used by 3D objects
/// </summary>
public interface IVulkanMemoryAllocator
{
    VulkanMemoryInfo AllocateMemory(Image image, Telrabex.Vulkan.MemoryPropertyFlags memoryProperties, bool isDedicatedAllocation = false, string? name = null);
    VulkanMemoryInfo AllocateMemory(Telrabex.Vulkan.Buffer buffer, Telrabex.Vulkan.MemoryPropertyFlags memoryProperties, bool isDedicatedAllocation = false, string? name = null);
    VulkanMemoryInfo AllocateMemory(MemoryRequirements memoryRequirements, Telrabex.Vulkan.MemoryPropertyFlags memoryProperties, bool isImage, bool isDedicatedAllocation = false, string? name = null);
    VulkanMemoryInfo AllocateMemory(uint allocationSize, uint memoryTypeIndex, int alignment, Telrabex.Vulkan.MemoryPropertyFlags memoryProperties, bool isImage, bool isDedicatedAllocation = false, string? name = null);
    
    /// <summary>
    /// This image overload has no default for the dedicated flag and adds an external memory handle
    /// type and a size alignment, for memory that is to be exported.
    /// </summary>
    VulkanMemoryInfo AllocateMemory(Image image, MemoryPropertyFlags memoryProperties, bool isDedicatedAllocation, ExternalMemoryHandleTypeFlags exportMemoryHandleType, int memorySizeAlignment = 0, string? name = null);

    void FreeMemory(VulkanMemoryInfo gpuMemory);
    /// <summary>
    /// Frees memory by its block id and offset instead of by a VulkanMemoryInfo; the block name is
    /// passed along with them.
    /// </summary>
    void FreeMemory(int memoryBlockId, uint memoryOffset, string blockName);
    void Cleanup(bool increaseFrameNumber, bool freeEmptyMemoryBlocks);

    string GetReportString(bool dumpAllActiveAllocations, bool dumpBlockUsageTable = true, bool listIndividualAllocations = true);
}
