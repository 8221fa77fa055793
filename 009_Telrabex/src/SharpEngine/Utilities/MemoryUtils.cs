using System;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Provides utility methods for memory allocation and manipulation, including support for 32-byte aligned memory
/// operations and optimized copying using advanced instruction sets when available.
/// </summary>
/// <remarks>
/// MemoryUtils is useful for applications that require high-performance memory operations, such as graphics
/// processing, numerical computing, or interop with native code that expects aligned memory buffers. The class
/// automatically detects if advanced memory copy instructions (AVX2) are supported by the hardware, and uses them when copying memory.
/// </remarks>
public static class MemoryUtils
{
    private static bool? _isCopyMemoryNonTemporalSupported; // null = not tested, true = supported (Avx2 is available), false = not supported (Avx2 is not available)


    /// <summary>
    /// Gets a value indicating whether the current CPU supports advanced instructions that optimize non-temporal
    /// memory operations (Avx2 instructions).
    /// </summary>
    public static bool IsCopyMemoryNonTemporalSupported
    {
        get
        {
            if (_isCopyMemoryNonTemporalSupported == null)
                _isCopyMemoryNonTemporalSupported = Avx2.IsSupported;

            return _isCopyMemoryNonTemporalSupported.Value;
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether advanced memory copy instructions are used when copying memory.
    /// </summary>
    /// <remarks>
    /// When value is true, AVX2 non-temporal instructions may be used to accelerate copying of large memory blocks.
    /// If false, standard memory copying methods are used instead. The value can be changed at any time.
    /// <para />
    /// This value is null when it is not yet tested if advanced instructions are faster. It is tested when a large memory block
    /// that is aligned to 32 bytes is copied. When the test is complete, a true or false value is set.
    /// <para />
    /// The test copies one half of the memory by using advanced instructions and the other half by using a standard memory copy.
    /// Both times are measured and the value is set to true only when copying with advanced instructions is at least 20% faster, otherwise false is used.
    /// 
    /// Typically, advanced memory copy instructions are faster than the standard instructions but
    /// depending on the used platform (CPU and memory system design) this is not always the case.
    /// </remarks>
    public static bool? UseAdvancedMemoryCopyInstructions
    {
        get;
        set;
    }

    /// <summary>
    /// Copies the specified number of bytes from the source memory location to the destination memory location, using
    /// the fastest available copy method.
    /// </summary>
    /// <remarks>
    /// This method chooses the optimal copy strategy based on the value of UseAdvancedMemoryCopyInstructions, memory alignment, block size and CPU capabilities. It can be more efficient than a standard Unsafe.CopyBlock
    /// call for large memory blocks. For small blocks, the difference in performance is negligible.
    /// </remarks>
    /// <param name="source">A pointer to the first byte of the memory to copy from. Must not be null.</param>
    /// <param name="destination">A pointer to the first byte of the memory to copy to. Must not be null and must not overlap with the source range.</param>
    /// <param name="size">The number of bytes to copy from the source to the destination. Must be a non-negative value.</param>
    /// <returns>true if non-temporal instruction were used for copying, otherwise false.</returns>
    public static bool Copy(IntPtr source, IntPtr destination, int size)
    {
        byte[] localByteBuffer = null;
        return Copy(source, destination, size, ref localByteBuffer, tryAllowTempBuffer: false);
    }

    /// <summary>
    /// Copies the specified number of bytes from the source memory location to the destination memory location, using
    /// the fastest available copy method.
    /// </summary>
    /// <remarks>
    /// This method chooses the optimal copy strategy based on the value of UseAdvancedMemoryCopyInstructions, memory alignment, block size and CPU capabilities. It can be more efficient than a standard Unsafe.CopyBlock
    /// call for large memory blocks. For small blocks, the difference in performance is negligible.
    /// </remarks>
    /// <param name="source">A pointer to the first byte of the memory to copy from. Must not be null.</param>
    /// <param name="destination">A pointer to the first byte of the memory to copy to. Must not be null and must not overlap with the source range.</param>
    /// <param name="size">The number of bytes to copy from the source to the destination. Must be a non-negative value.</param>
    /// <param name="tempByteArray">A temporary byte array that is optionally used (allocated). This byte array is reused when the method is called repeatedly and different byte arrays are not needed. Can be passed as empty reference that will be allocated inside the method.
    /// In some cases, a temporary managed array is required - this happens when non-temporal instruction are allowed and source memory is aligned to 32 bytes and destination is not.</param>
    /// <returns>true if non-temporal instruction were used for copying, otherwise false.</returns>
    public static bool Copy(IntPtr source, IntPtr destination, int size, ref byte[] tempByteArray)
    {
        return Copy(source, destination, size, ref tempByteArray, tryAllowTempBuffer: true);
    }

    private static unsafe bool Copy(IntPtr source, IntPtr destination, int size, ref byte[] tempByteArray, bool tryAllowTempBuffer)
    {
        if (UseAdvancedMemoryCopyInstructions == null)
            return CopyMemoryWithAdvancedMemoryInstructionsMeasured(source, destination, size, ref tempByteArray, tryAllowTempBuffer); // This will also change the UseAdvancedMemoryCopyInstructions value


        if (size <= 100_000) // Small blocks use standard copy
        {
            Unsafe.CopyBlock((void*)destination, (void*)source, (uint)size);
            return false;
        }

        if (UseAdvancedMemoryCopyInstructions == true && IsCopyMemoryNonTemporalSupported)
        {
            try
            {
                bool isSourceAlignedTo32 = IsAlignedTo32(source);
                bool isDestinationAlignedTo32 = IsAlignedTo32(destination);

                if (isSourceAlignedTo32 && isDestinationAlignedTo32)
                {
                    // Most optimal: copy from aligned to aligned
                    // This is for creation of geometry buffers
                    CopyMemoryNonTemporalAvx(source, destination, size);
                    return true;
                }

                if (tryAllowTempBuffer && isSourceAlignedTo32)
                {
                    // This is for update of geometry buffers when the destination geometry buffer is copied to byte array, updated, and then copied back to the geometry buffer
                    CopyToArray(source, ref tempByteArray, size, out var arrayOffset);

                    if (tempByteArray != null)
                        Marshal.Copy(tempByteArray, arrayOffset, destination, size);

                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error?.Write(typeof(MemoryUtils).FullName, "Error in AdvancedMemoryInstructions", ex);
                UseAdvancedMemoryCopyInstructions = false;
            }
        }

        // If not already copied by non-temporal memory instructions, copy by using standard memory copy instructions
        Unsafe.CopyBlock((void*)destination, (void*)source, (uint)size);

        return false;
    }

    private static unsafe bool CopyMemoryWithAdvancedMemoryInstructionsMeasured(nint source, nint destination, int size, ref byte[] tempByteArray, bool tryAllowTempBuffer)
    {
        bool usedNonTemporalCopy = false;

        if (!IsCopyMemoryNonTemporalSupported)
        {
            UseAdvancedMemoryCopyInstructions = false;
        }

        else if (IsAlignedTo32(source) && size > 100_000)
        {
            bool isDestinationAlignedTo32 = IsAlignedTo32(destination);

            // First, measure advanced instructions
            int advanceCopySize = size / 2;

            IntPtr remainingSource = source + advanceCopySize;
            IntPtr remainingDestination = destination + advanceCopySize;


            var sw = new Stopwatch();
            sw.Start();

            double nonTemporalWithCpyTime;
            double standardCopyTime;

            if (isDestinationAlignedTo32)
            {
                CopyMemoryNonTemporalAvx(source, destination, advanceCopySize);
                nonTemporalWithCpyTime = sw.Elapsed.TotalSeconds;

                // Copy remaining with standard copy
                Unsafe.CopyBlock((void*)remainingDestination, (void*)remainingSource, (uint)(size - advanceCopySize));
                standardCopyTime = sw.Elapsed.TotalSeconds - nonTemporalWithCpyTime;

                usedNonTemporalCopy = true;
            }
            else
            {
                if (tryAllowTempBuffer)
                {
                    CopyToArray(source, ref tempByteArray, advanceCopySize, out var arrayOffset);

                    nonTemporalWithCpyTime = sw.Elapsed.TotalSeconds;
                    sw.Stop();

                    if (tempByteArray != null)
                        Marshal.Copy(tempByteArray, arrayOffset, destination, advanceCopySize);

                    sw.Restart();
                    Unsafe.CopyBlock((void*)remainingDestination, (void*)remainingSource, (uint)(size - advanceCopySize));
                    standardCopyTime = sw.Elapsed.TotalSeconds;

                    usedNonTemporalCopy = true;
                }
                else
                {
                    nonTemporalWithCpyTime = standardCopyTime = 0;
                }
            }

            sw.Stop();

            if (usedNonTemporalCopy)
            {
                UseAdvancedMemoryCopyInstructions = nonTemporalWithCpyTime * 1.2 < standardCopyTime; // Use advanced instructions only when they are at least 20% faster
            }
        }


        if (!usedNonTemporalCopy)
            Unsafe.CopyBlock((void*)destination, (void*)source, (uint)size);


        return usedNonTemporalCopy;
    }

    /// <summary>
    /// Copies a block of memory from the specified source pointer into a managed byte array. The method chooses the most efficient copy strategy depending on memory alignment, size, and CPU capabilities.
    /// </summary>
    /// <remarks>
    /// The method automatically selects between non-temporal AVX copy and block copy depending on
    /// alignment and size. If source memory is not aligned to a 32 byte boundary or advanced memory copy instructions are disabled, a standard copy method is used.
    /// The destination managed array may be resized if it is too small. If a standard copy method is used,
    /// the data in the destination array starts at offset 0 and is not 32-byte aligned.
    /// </remarks>
    /// <param name="source">A pointer to the source memory to copy from. The pointer must reference a valid memory region containing at least
    /// the specified number of bytes.</param>
    /// <param name="destinationArray">A managed byte array to receive the copied data.  If the array is null or its length is smaller than <paramref
    /// name="size"/> + 32, a new array is allocated. The method may return a different array instance.</param>
    /// <param name="size">The number of bytes to copy from the source memory. Must be a non-negative value and cannot exceed the size of
    /// the source memory block or available memory.</param>
    /// <param name="destinationArrayOffset">When the method returns, contains the aligned offset for the destination array.</param>
    /// <returns>true if non-temporal instructions were used for copying; otherwise, false.</returns>
    public static unsafe bool CopyToArray(IntPtr source, ref byte[] destinationArray, int size, out int destinationArrayOffset)
    {
        if (!IsAlignedTo32(source) || UseAdvancedMemoryCopyInstructions == false)
        {
            CopyDataToArray(source, size, ref destinationArray);

            destinationArrayOffset = 0;
            return false;
        }

        if (destinationArray == null || destinationArray.Length < size + 32)
            destinationArray = new byte[size + 32];

        fixed (byte* destinationPtr = &destinationArray[0])
        {
            var alignedDestinationPtr = AlignPtrTo32(destinationPtr, out destinationArrayOffset);
            byte[] localByteBuffer = null;

            return Copy(source, new IntPtr(alignedDestinationPtr), size, ref localByteBuffer, tryAllowTempBuffer: false);
        }
    }

    /// <summary>
    /// Copies a block of memory from the specified source to the destination using non-temporal AVX instructions for
    /// AVX aligned memory.
    /// </summary>
    /// <remarks>
    /// This method is optimized for large, aligned memory blocks and can improve performance when copying
    /// memory that does not need to be cached by the processor. If either the source or destination is not aligned to
    /// 32 bytes, the method falls back to a standard memory copy operation. The caller is responsible for ensuring that
    /// both memory regions are valid and do not overlap. Use of non-temporal instructions is supported only on
    /// hardware that provides AVX instruction set support.
    /// </remarks>
    /// <param name="source">A reference to the starting address of the source memory block to copy from. Must not be null.</param>
    /// <param name="destination">A reference to the starting address of the destination memory block to copy to. Must not be null.</param>
    /// <param name="size">The number of bytes to copy from the source to the destination. Must be a non-negative value.</param>
    /// <returns>true if both the source and destination were 32 bytes aligned so that non-temporal instructions were used for copying the memory, otherwise false</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe bool CopyMemoryNonTemporalAvx(nint source, nint destination, int size)
    {
        if (!IsAlignedTo32(source) || !IsAlignedTo32(destination))
        {
            // Fallback to standard copy
            Unsafe.CopyBlock((void*)destination, (void*)source, (uint)size);
            return false;
        }

        // Aligned case: use non-temporal loads/stores
        byte* pSrc = (byte*)source;
        byte* pDst = (byte*)destination;
        byte* pEnd = pSrc + size;

        int vcount = size >> 7;

        for (int i = 0; i < vcount; i++)
        {
            var v0 = Avx2.LoadAlignedVector256NonTemporal(pSrc + 0);
            var v1 = Avx2.LoadAlignedVector256NonTemporal(pSrc + 32);
            var v2 = Avx2.LoadAlignedVector256NonTemporal(pSrc + 64);
            var v3 = Avx2.LoadAlignedVector256NonTemporal(pSrc + 96);

            Avx.StoreAlignedNonTemporal(pDst + 0, v0);
            Avx.StoreAlignedNonTemporal(pDst + 32, v1);
            Avx.StoreAlignedNonTemporal(pDst + 64, v2);
            Avx.StoreAlignedNonTemporal(pDst + 96, v3);

            pSrc += 128;
            pDst += 128;
        }


        // copy rest
        if (pSrc < pEnd)
        {
            // Copy remaining 32-byte blocks
            while (pSrc + 31 < pEnd)
            {
                var v = Avx2.LoadAlignedVector256NonTemporal(pSrc);
                Avx.StoreAlignedNonTemporal(pDst, v);
                pSrc += 32;
                pDst += 32;
            }

            // finish tail by standard copy
            while (pSrc < pEnd)
            {
                *pDst = *pSrc;
                pSrc++;
                pDst++;
            }
        }

        Sse.StoreFence(); // Ensure all non-temporal stores are flushed

        return true;
    }

    private static unsafe void CopyDataToArray(IntPtr intPtr, int size, ref byte[] destinationArray)
    {
        if (destinationArray == null || destinationArray.Length < size)
            destinationArray = new byte[size];

        fixed (byte* pDest = &destinationArray[0])
        {
            Unsafe.CopyBlock(pDest, (void*)intPtr, (uint)size);
        }
    }

    /// <summary>
    /// Aligns the specified pointer to a 32-byte boundary and returns the aligned pointer along with the number of
    /// bytes adjusted during alignment.
    /// </summary>
    /// <param name="ptr">A pointer to a byte array that needs to be aligned to a 32-byte boundary.</param>
    /// <param name="addressOffset">When the method returns, contains the number of bytes the pointer was adjusted
    /// forward to achieve 32-byte alignment. If the original pointer is already 32-byte aligned, this value is
    /// zero.</param>
    /// <returns>A pointer to the memory location within the input array that is aligned to a 32-byte boundary.</returns>
    public static unsafe byte* AlignPtrTo32(byte* ptr, out int addressOffset)
    {
        long value = (long)ptr;
        addressOffset = (int)(value & 0x1F);

        if (addressOffset > 0)
        {
            addressOffset = 32 - addressOffset;
            ptr += addressOffset;
        }

        return ptr;
    }

    /// <summary>
    /// Aligns the specified value to the nearest upper boundary of 32 and returns the aligned value and the alignment offset.
    /// </summary>
    /// <param name="unalignedValue">The value to align. Can be any integer value.</param>
    /// <param name="valueOffset">When this method returns, contains the difference between the original value and the aligned value.
    /// This will be 0 if the original value was already aligned.</param>
    /// <returns>The smallest value greater than or equal to <paramref name="unalignedValue"/> that is aligned to 32.</returns>
    public static int AlignValueTo32(int unalignedValue, out int valueOffset)
    {
        valueOffset = (int)(unalignedValue & 0x1F);

        if (valueOffset > 0)
        {
            valueOffset = 32 - valueOffset;
            unalignedValue += valueOffset;
        }

        return unalignedValue;
    }

    /// <summary>
    /// Determines whether the specified pointer is aligned to a 32-byte boundary.
    /// </summary>
    /// <param name="ptr">The memory address to check for 32-byte alignment. Must not be a null pointer.</param>
    /// <returns>true if the specified pointer is aligned to a 32-byte boundary; otherwise, false</returns>
    public static bool IsAlignedTo32(nint ptr)
    {
        return (ptr & 0x1F) == 0;
    }
}
