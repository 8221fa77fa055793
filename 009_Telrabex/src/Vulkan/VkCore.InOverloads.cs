/*
 * Each overload pins a struct passed by readonly reference and forwards its address to the
 * same-named pointer overload, returning that call's Result unchanged.
 */
using System;

namespace Telrabex.Vulkan
{
    // Overloads that take the create info / memory range by 'in' reference (the engine calls these forms).
    public unsafe partial class VkCore
    {
        public Result CreateBuffer(Device device, in BufferCreateInfo createInfo, AllocationCallbacks* pAllocator, Buffer* pBuffer)
        {
            fixed (BufferCreateInfo* pCreateInfo = &createInfo)
                return CreateBuffer(device, pCreateInfo, pAllocator, pBuffer);
        }

        /// <summary>
        /// A count above 1 needs memoryRanges to be the first of that many contiguous ranges,
        /// because only its address is passed; the pin lasts only for the call.
        /// </summary>
        public Result FlushMappedMemoryRanges(Device device, uint memoryRangeCount, in MappedMemoryRange memoryRanges)
        {
            fixed (MappedMemoryRange* pMemoryRanges = &memoryRanges)
                return FlushMappedMemoryRanges(device, memoryRangeCount, pMemoryRanges);
        }

        public Result InvalidateMappedMemoryRanges(Device device, uint memoryRangeCount, in MappedMemoryRange memoryRanges)
        {
            fixed (MappedMemoryRange* pMemoryRanges = &memoryRanges)
                return InvalidateMappedMemoryRanges(device, memoryRangeCount, pMemoryRanges);
        }
    }
}
