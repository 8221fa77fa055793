using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

// ReSharper disable once CheckNamespace
// ReSharper disable StringLiteralTypo
// ReSharper disable IdentifierTypo

using Telrabex.SharpEngine.Utilities;


/// <summary>
/// Helper class for working with unmanaged memory.
/// </summary>
/// <remarks>
/// Short description for the way to work with unmanaged memory:
/// <code><![CDATA[
/// using var memory = new UnmanagedMemoryPool();
/// IntPtr ptr = memory.AllocBlock<uint>(12);
/// memory.Free(ptr);
/// // or simply: memory.Dispose();
/// ]]></code>
/// </remarks>
internal class UnmanagedMemoryPool : IDisposable
{
    // Encoding tips:
    // https://www.dotnetperls.com/utf8-bytes
    // https://stackoverflow.com/questions/10247439/why-does-the-encoding-class-always-keep-the-bom-when-writing-to-file

    /// <summary>
    /// Allocate and copy a single structure
    /// </summary>
    public IntPtr AllocStructure<T>(T value, string name = null) where T : unmanaged
    {
        var ptr = AllocBlock<T>(1, zeroMemory: false, name);
        Marshal.StructureToPtr<T>(value, ptr, false);
        CheckGuards();

        return ptr;
    }

    /// <summary>
    /// Allocate and copy an array of structures
    /// </summary>
    public IntPtr AllocArray<T>(T[] arr, string name = null) where T : unmanaged
    {
        var ptr = AllocBlock<T>(arr.Length, zeroMemory: false, name);
        var sizeT = Marshal.SizeOf<T>();
        for (int i = 0; i < arr.Length; i++)
        {
            Marshal.StructureToPtr<T>(arr[i], ptr + (sizeT * i), false);
        }
        CheckGuards();

        return ptr;
    }

    /// <summary>
    /// Allocates unmanaged memory for the parameter type
    /// </summary>
    /// <param name="count">number of structures to alloc</param>
    /// <param name="zeroMemory">fill to zero</param>
    /// <returns>IntPrt to the written variable</returns>
    public IntPtr AllocBlock<T>(int count = 1, bool zeroMemory = true, string name = null)
    {
        CheckGuards();
        var bufferSize = Marshal.SizeOf<T>() * count;
        bufferSize += 4; // CheckGuards magic number
        IntPtr buffer;

        unsafe
        {
            if (zeroMemory)
            {
                buffer = new IntPtr(NativeMemory.AllocZeroed((nuint)bufferSize));
            }
            else
            {
                buffer = new IntPtr(NativeMemory.Alloc((nuint)bufferSize));
            }
        }

        lock (this)
        {
            var memInfo = new AllocationRecord()
            {
                Handle = buffer,
                Size = bufferSize,
                ElementType = typeof(T),
                Count = count,
                Name = name,
            };
            allocs.Add(memInfo);
        }

        Marshal.WriteInt32(buffer, bufferSize - 4, magicNumber);

        return buffer;
    }

    /// <summary>
    /// Allocates unmanaged memory for a const string value terminated with a '\0'
    /// </summary>
    /// <param name="value">string to allocate in memory</param>
    /// <returns>IntPrt to the written string</returns>
    public unsafe IntPtr InternAscii(string value)
    {
        if (string.IsNullOrEmpty(value))
            throw new ArgumentNullException(nameof(value));

        IntPtr buffer;

        lock (this)
        {
            if (!ptrCache.TryGetValue(value, out buffer))
            {
                var sizeInBytes = value.Length + 1;
                var dest = (byte*)NativeMemory.Alloc((UInt32)sizeInBytes);

                fixed (char* src = value)
                {
                    Encoding.ASCII.GetBytes(src, value.Length, dest, sizeInBytes - 1);
                }

                dest[sizeInBytes - 1] = 0;

                buffer = new IntPtr(dest);
                ptrCache.Add(value, buffer);
            }

            ptrUseCount[buffer] = ptrUseCount.GetValueOrDefault(buffer) + 1;
        }

        return buffer;
    }

    /// <summary>
    /// Allocate a string in memory and return a pointer to it.
    /// </summary>
    /// <param name="value">Target string</param>
    /// <returns>IntPtr to the unmanaged string</returns>
    public unsafe IntPtr InternUtf8(string value)
    {
        if (value == null)
            return IntPtr.Zero;

        IntPtr buffer;

        lock (this)
        {
            // We can reuse constant values stored in the cache
            if (!ptrCache.TryGetValue(value, out buffer))
            {
                int byteCount = Encoding.UTF8.GetByteCount(value) + 1;

                // Determine the size of the buffer to allocate for storing value.
                var dest = (byte*)NativeMemory.Alloc((uint)byteCount);

                fixed (char* src = value)
                {
                    // Copy the string into the buffer and pad it with the trailing zero byte.
                    Encoding.UTF8.GetBytes(src, value.Length, dest, byteCount - 1);
                }

                dest[byteCount - 1] = 0;

                buffer = new IntPtr(dest);
                ptrCache.Add(value, buffer);
            }

            ptrUseCount[buffer] = ptrUseCount.GetValueOrDefault(buffer) + 1;
        }

        return buffer;
    }

    /// <summary>
    /// Allocates unmanaged memory for an array of strings, terminated with a '\0'
    /// </summary>
    /// <param name="value">strings to allocate in memory</param>
    /// <returns>IntPrt to the first element of the array</returns>
    public IntPtr AllocStringList(List<string> value, string name = null)
    {
        return AllocStringArray(value.ToArray(), name);
    }

    /// <summary>
    /// Allocates unmanaged memory for an array of strings, terminated with a '\0'
    /// </summary>
    /// <param name="value">strings to allocate in memory</param>
    /// <returns>IntPrt to the first element of the array</returns>
    public unsafe IntPtr AllocStringArray(string[] value, string name = null)
    {
        if (value == null)
            throw new ArgumentNullException(nameof(value));

        var arraySize = value.Length;
        var pointersBuffer = AllocBlock<IntPtr>(arraySize, name: name);
        Span<IntPtr> pointersSpan = new Span<IntPtr>((void*)pointersBuffer, arraySize);

        for (int i = 0; i < arraySize; i++)
        {
            pointersSpan[i] = InternAscii(value[i]);
        }

        return pointersBuffer;
    }

    /// <summary>
    /// Explicitly free allocated memory
    /// </summary>
    /// <param name="ptr"></param>
    public unsafe void Free(IntPtr ptr)
    {
        if (ptr == IntPtr.Zero)
            return;

        lock (this)
        {
            var index = -1;
            for (var i = 0; i < allocs.Count; i++)
            {
                if (allocs[i].Handle == ptr)
                {
                    index = i;
                    break;
                }
            }

            if (index != -1)
            {
                var memInfo = allocs[index];

                var arrayCount = memInfo.Count;

                // For IntPtr arrays we also need to free memory of individual elements
                // (we expect that those elements are cached strings allocated with the AllocStringArray method)
                if (arrayCount > 1 && memInfo.ElementType == typeof(IntPtr))
                {
                    Span<IntPtr> ptrsSpan = new Span<IntPtr>((void*)ptr, arrayCount);

                    for (var a = 0; a < arrayCount; a++)
                    {
                        FreeInternedString(ptrsSpan[a]);
                    }
                }

                NativeMemory.Free((void*)ptr);

                allocs.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Explicitly free allocated memory.<br />
    /// Do not use this method. Use Free instead. Use this method only for manually allocated IntPrt.
    /// </summary>
    /// <param name="ptr"></param>
    /// <remarks>
    /// This method is used for IntPtr that were allocated with UnmanagedMemoryPool. Only a string or an array of strings was allocated with this function.
    /// To free memory that was allocated using the AllocBlock&lt;T&gt; method, use the Free method.
    /// </remarks>
    public unsafe void FreeInternedString(IntPtr ptr)
    {
        if (ptr == IntPtr.Zero)
            return;

        lock (this)
        {
            foreach (var pair in ptrCache)
            {
                // A cached string is shared by all who interned it, so it is freed only by its last user
                if (pair.Value == ptr && --ptrUseCount[ptr] == 0)
                {
                    NativeMemory.Free((void*)ptr);
                    ptrCache.Remove(pair.Key);
                    ptrUseCount.Remove(ptr);
                }
            }
        }
    }

    /// <summary>
    /// Free a string value and remove it from UnmanagedMemoryPool collection.<br />
    /// Do not use this method. Use Free instead.
    /// </summary>
    /// <param name="value">string that was allocated with UnmanagedMemoryPool</param>
    /// <remarks>
    /// This method is used for IntPtr that were allocated with UnmanagedMemoryPool. Only a string was allocated with this function.
    /// To free memory that was allocated using the AllocBlock&lt;T&gt; method, use the Free method.
    /// </remarks>
    public unsafe void FreeString(string value)
    {
        lock (this)
        {
            if (ptrCache.TryGetValue(value, out var ptr))
            {
                NativeMemory.Free((void*)ptr);
                ptrCache.Remove(value);
                ptrUseCount.Remove(ptr);
            }
        }
    }

    /// <summary>
    /// Reads a zero terminated UTF8 string from the pointer (reading at most maxLength bytes).
    /// </summary>
    public static unsafe string PtrToUtf8String(byte* ptr, uint maxLength = 4096)
    {
        if (ptr == null)
            return null;

        int length = 0;
        while (length < (int)maxLength && ptr[length] != 0)
            length++;

        if (length == 0)
            return "";

        return Encoding.UTF8.GetString(ptr, length);
    }

    /// <summary>
    /// Reads a zero terminated ASCII string from the pointer (reading at most maxLength bytes).
    /// </summary>
    public static unsafe string PtrToAsciiString(byte* ptr, uint maxLength = 4096)
    {
        if (ptr == null)
            return null;

        int length = 0;
        while (length < (int)maxLength && ptr[length] != 0)
            length++;

        if (length == 0)
            return "";

        return Encoding.ASCII.GetString(ptr, length);
    }

    /// <summary>
    /// Gets all the allocated memory in a user-friendly way.<br />
    /// Very useful for debugging.
    /// </summary>
    public string Describe(bool includeDetails = true)
    {
        var stringBuilder = new StringBuilder();

        long totalAllocated = allocs.Sum(m => m.Size);

        stringBuilder.AppendLine($"{allocs.Count} allocations | {totalAllocated} bytes");

        if (includeDetails)
        {
            for (var i = 0; i < allocs.Count; ++i)
            {
                var alloc = allocs[i];
                stringBuilder.AppendLine($"{i,2}  {alloc.Handle:X}  {MatrixFormatter.ByteValueToString((long)alloc.Size, true, 0)}  {alloc.Name ?? ""}");
            }
        }

        stringBuilder.AppendFormat(" - constant string pointers: {0}", ptrCache.Count).AppendLine();
        if (includeDetails)
        {
            int i = 0;
            foreach (var pair in ptrCache)
            {
                stringBuilder.AppendLine($"{i,2}  {pair.Value:X}   {pair.Key}");

                i++;
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Writes memory info to the debug output (mostly used for debugging).
    /// </summary>
    public void LogReport()
    {
        DebugLogger.WriteDebugLine(Describe(true));
    }


    /// <summary>
    /// Checks whether the guard value after any allocation was overwritten (memory overflow).
    /// </summary>
    public void CheckGuards()
    {
        lock (this)
        {
            for (var index = 0; index < allocs.Count; index++)
            {
                var pAddress = allocs[index].Handle;
                var size = allocs[index].Size;

                unsafe
                {
                    var readed = (UInt32)Marshal.ReadInt32(pAddress, size - 4);

                    if (readed != magicNumber)
                    {
                        Log.Fatal?.Write(errorSource, new Exception($"Overflow! - memory allocation at index {index} was overwritten; guard value: {readed:X}"));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Frees all memory at once
    /// </summary>
    public unsafe void Dispose()
    {
        lock (this)
        {
            foreach (var ptr in ptrCache.Values)
                NativeMemory.Free((void*)ptr);

            ptrCache.Clear();
            ptrUseCount.Clear();

            foreach (var memInfo in allocs)
                NativeMemory.Free((void*)memInfo.Handle);

            allocs.Clear();
        }
    }

    private const int magicNumber = 0x3D3D3D3D;

    private readonly Dictionary<string, IntPtr> ptrCache = new Dictionary<string, IntPtr>();
    private readonly Dictionary<IntPtr, int> ptrUseCount = new Dictionary<IntPtr, int>();
    private readonly List<AllocationRecord> allocs = new List<AllocationRecord>();

    private static readonly string errorSource = typeof(UnmanagedMemoryPool).FullName;

    private struct AllocationRecord
    {
        public IntPtr Handle;
        public int Size;
        public Type ElementType;
        public int Count;
        public string Name;
    }
}
