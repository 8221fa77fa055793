/*
 * Declares the native interop layer: P/Invoke entry points into d3d11, dxgi and kernel32, a COM
 * pointer wrapper that reaches methods through the object's vtable, sequential structs whose field
 * order matches native layouts, and flag and value enums passed through to those calls. The
 * structs hold only blittable fields apart from the managed AdapterDescription, which ReadFrom
 * fills from its raw counterpart.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

#region NativeMethods
internal static partial class NativeMethods
{
    /// <summary>
    /// All pointers are raw. featureLevels points to an array of featureLevelCount entries, and
    /// device, featureLevel and immediateContext receive values written by the native call, so
    /// callers pass addresses of locals.
    /// </summary>
    [LibraryImport("d3d11.dll")]
    [UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvStdcall) })]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial HResult D3D11CreateDevice(
        nint adapter,
        DriverType driverType,
        nint software,
        DeviceCreateFlags flags,
        FeatureLevel* featureLevels,
        uint featureLevelCount,
        uint sdkVersion,
        nint* device,
        FeatureLevel* featureLevel,
        nint* immediateContext);

    /// <summary>
    /// riid points to the GUID of the requested interface, and factory receives the created
    /// interface pointer.
    /// </summary>
    [LibraryImport("dxgi.dll", EntryPoint = "CreateDXGIFactory2")]
    [UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvStdcall) })]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial HResult CreateDXGIFactory2(int flags, void* riid, nint* factory);

    /// <summary>
    /// lpBuffer is passed by ref so the native side can write a buffer address into it. The return
    /// value is the number of characters written, with 0 meaning failure.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "FormatMessageW")]
    [SuppressUnmanagedCodeSecurity]
    public static partial uint FormatMessage(
        int dwFlags,
        nint lpSource,
        int dwMessageId,
        int dwLanguageId,
        ref nint lpBuffer,
        int nSize,
        nint argumentsLists);

    /// <summary>
    /// SetLastError makes the Win32 error readable through Marshal.GetLastPInvokeError after a
    /// call. The int result is a Win32 BOOL, where nonzero means the handle was closed.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static partial int CloseHandleChecked(nint hObject);
}
#endregion

#region COM
internal unsafe partial struct ComObjectHandle : IDisposable
{
    /// <summary>
    /// Raw COM interface pointer. Zero means no object, and IsNull, Null and Dispose all test or
    /// produce that value.
    /// </summary>
    private nint _pointer;

    public static Guid InterfaceId => new("30961379-4609-4a41-998e-54fe567ee0c1");

    public nint Pointer => _pointer;

    public bool IsNull => _pointer == nint.Zero;
    public static ComObjectHandle Null => new(nint.Zero);

    public ComObjectHandle(nint pointer)
    {
        _pointer = pointer;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private void* GetMethodPtr(int index)
    {
        var ptr = *(nint*)_pointer;
        ptr += index * sizeof(nint);
        return (void*)*(nint*)ptr;
    }

    /// <summary>
    /// Repeated calls are harmless because the pointer is zeroed after Release. Since this is a
    /// struct, only the instance Dispose is called on is zeroed.
    /// </summary>
    public void Dispose()
    {
        if (_pointer == nint.Zero)
            return;

        Release();
        _pointer = nint.Zero;
    }
}
#endregion

#region Structures
/// <summary>
/// Two sequential ints used as an offset or extent inside TextureCreateInfo, ExtendedImageInfo and
/// ImageFormatInfo.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct NativePoint
{
    public int X;
    public int Y;

    public NativePoint(int x, int y)
    {
        X = x;
        Y = y;
    }
}

/// <summary>
/// Managed copy of an adapter description. The string replaces the inline character buffer of
/// RawAdapterDescription, and every other field is copied unchanged.
/// </summary>
internal struct AdapterDescription
{
    public string Description;
    public int VendorId;
    public int DeviceId;
    public int SubSystemId;
    public int Revision;
    public nint DedicatedVideoMemory;
    public nint DedicatedSystemMemory;
    public nint SharedSystemMemory;
    public ulong AdapterLuid;

    internal unsafe void ReadFrom(ref RawAdapterDescription raw)
    {
        // fixed pins raw so the address of the first character stays valid while PtrToStringUni
        // reads UTF-16 characters up to the first null.
        fixed (void* descriptionPtr = &raw.DescriptionChar0)
        {
            string? description = Marshal.PtrToStringUni((nint)descriptionPtr);
            // The result is trimmed to at most 127 characters, and a null result becomes an empty
            // string, so Description is never null after ReadFrom.
            if (description != null && description.Length > 127)
                description = description.Substring(0, 127);

            Description = description ?? "";
        }

        VendorId = raw.VendorId;
        DeviceId = raw.DeviceId;
        SubSystemId = raw.SubSystemId;
        Revision = raw.Revision;
        DedicatedVideoMemory = raw.DedicatedVideoMemory;
        DedicatedSystemMemory = raw.DedicatedSystemMemory;
        SharedSystemMemory = raw.SharedSystemMemory;
        AdapterLuid = raw.AdapterLuid;
    }

    /// <summary>
    /// The 128 consecutive char fields form one inline UTF-16 buffer of 256 bytes. Pack = 4 caps
    /// field alignment at 4 bytes: on a 32-bit process AdapterLuid starts at offset 256 + 16 + 12 =
    /// 284 rather than being padded to 288, while on 64-bit it lands at 296 either way.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
    internal struct RawAdapterDescription
    {
        public char DescriptionChar0;
        public char DescriptionChar1;
        public char DescriptionChar2;
        public char DescriptionChar3;
        public char DescriptionChar4;
        public char DescriptionChar5;
        public char DescriptionChar6;
        public char DescriptionChar7;
        public char DescriptionChar8;
        public char DescriptionChar9;
        public char DescriptionChar10;
        public char DescriptionChar11;
        public char DescriptionChar12;
        public char DescriptionChar13;
        public char DescriptionChar14;
        public char DescriptionChar15;
        public char DescriptionChar16;
        public char DescriptionChar17;
        public char DescriptionChar18;
        public char DescriptionChar19;
        public char DescriptionChar20;
        public char DescriptionChar21;
        public char DescriptionChar22;
        public char DescriptionChar23;
        public char DescriptionChar24;
        public char DescriptionChar25;
        public char DescriptionChar26;
        public char DescriptionChar27;
        public char DescriptionChar28;
        public char DescriptionChar29;
        public char DescriptionChar30;
        public char DescriptionChar31;
        public char DescriptionChar32;
        public char DescriptionChar33;
        public char DescriptionChar34;
        public char DescriptionChar35;
        public char DescriptionChar36;
        public char DescriptionChar37;
        public char DescriptionChar38;
        public char DescriptionChar39;
        public char DescriptionChar40;
        public char DescriptionChar41;
        public char DescriptionChar42;
        public char DescriptionChar43;
        public char DescriptionChar44;
        public char DescriptionChar45;
        public char DescriptionChar46;
        public char DescriptionChar47;
        public char DescriptionChar48;
        public char DescriptionChar49;
        public char DescriptionChar50;
        public char DescriptionChar51;
        public char DescriptionChar52;
        public char DescriptionChar53;
        public char DescriptionChar54;
        public char DescriptionChar55;
        public char DescriptionChar56;
        public char DescriptionChar57;
        public char DescriptionChar58;
        public char DescriptionChar59;
        public char DescriptionChar60;
        public char DescriptionChar61;
        public char DescriptionChar62;
        public char DescriptionChar63;
        public char DescriptionChar64;
        public char DescriptionChar65;
        public char DescriptionChar66;
        public char DescriptionChar67;
        public char DescriptionChar68;
        public char DescriptionChar69;
        public char DescriptionChar70;
        public char DescriptionChar71;
        public char DescriptionChar72;
        public char DescriptionChar73;
        public char DescriptionChar74;
        public char DescriptionChar75;
        public char DescriptionChar76;
        public char DescriptionChar77;
        public char DescriptionChar78;
        public char DescriptionChar79;
        public char DescriptionChar80;
        public char DescriptionChar81;
        public char DescriptionChar82;
        public char DescriptionChar83;
        public char DescriptionChar84;
        public char DescriptionChar85;
        public char DescriptionChar86;
        public char DescriptionChar87;
        public char DescriptionChar88;
        public char DescriptionChar89;
        public char DescriptionChar90;
        public char DescriptionChar91;
        public char DescriptionChar92;
        public char DescriptionChar93;
        public char DescriptionChar94;
        public char DescriptionChar95;
        public char DescriptionChar96;
        public char DescriptionChar97;
        public char DescriptionChar98;
        public char DescriptionChar99;
        public char DescriptionChar100;
        public char DescriptionChar101;
        public char DescriptionChar102;
        public char DescriptionChar103;
        public char DescriptionChar104;
        public char DescriptionChar105;
        public char DescriptionChar106;
        public char DescriptionChar107;
        public char DescriptionChar108;
        public char DescriptionChar109;
        public char DescriptionChar110;
        public char DescriptionChar111;
        public char DescriptionChar112;
        public char DescriptionChar113;
        public char DescriptionChar114;
        public char DescriptionChar115;
        public char DescriptionChar116;
        public char DescriptionChar117;
        public char DescriptionChar118;
        public char DescriptionChar119;
        public char DescriptionChar120;
        public char DescriptionChar121;
        public char DescriptionChar122;
        public char DescriptionChar123;
        public char DescriptionChar124;
        public char DescriptionChar125;
        public char DescriptionChar126;
        public char DescriptionChar127;
        /// <summary>
        /// The numeric fields follow directly after the 256-byte buffer, at offset 256 on every
        /// process size.
        /// </summary>
        public int VendorId;
        public int DeviceId;
        public int SubSystemId;
        public int Revision;
        public nint DedicatedVideoMemory;
        public nint DedicatedSystemMemory;
        public nint SharedSystemMemory;
        public ulong AdapterLuid;
    }
}

/// <summary>
/// Four sequential ints with at most 4-byte packing.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct NativeRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;

    public NativeRect(int left, int top, int right, int bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    /// <summary>
    /// Empty means all four edges are zero, not zero width or height. For example (5, 5, 5, 5) has
    /// no area but IsEmpty is false, while (0, 0, 0, 0) is empty.
    /// </summary>
    public bool IsEmpty => Left == 0 && Top == 0 && Right == 0 && Bottom == 0;
}

/// <summary>
/// Plain width and height pair with no explicit layout attribute. C# structs default to sequential
/// layout, so field order is still kept.
/// </summary>
internal struct NativeSize
{
    public int Width;
    public int Height;

    public NativeSize(int width, int height)
    {
        Width = width;
        Height = height;
    }
}

/// <summary>
/// Sequential kind, handle and flags. The nint field gives this struct a different size on 32-bit
/// and 64-bit processes.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct HandleDescriptor
{
    public int Kind;
    public nint Handle;
    public int Flags;
}

/// <summary>
/// Options and MiscFlags carry ResourceOptionFlags and SharedHandleType values. Both enums are
/// int-based, so they occupy 4 bytes each, like the surrounding ints.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct TextureCreateInfo
{
    public int Width;
    public int Height;
    public int MipLevels;
    public int ArraySize;
    public int Format;
    public NativePoint Offset;
    public int SampleCount;
    public ResourceOptionFlags Options;
    public int CpuAccess;
    public SharedHandleType MiscFlags;
}

/// <summary>
/// Has no StructLayout attribute, so the default sequential layout applies. Width, Extent and
/// Height keep exactly this declared order in memory.
/// </summary>
internal struct ExtendedImageInfo
{
    public int StructureType;
    public int Flags;
    public ImageFormat Format;
    public int Width;
    public NativePoint Extent;
    public int Height;
    public int Depth;
    public int MipLevels;
    public int ArraySize;
    public int SampleCount;
    public int Usage;
}

/// <summary>
/// Sequential kind, flags, format and extent. The NativePoint extent is embedded inline as two
/// ints.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct ImageFormatInfo
{
    public int Kind;
    public int Flags;
    public ImageFormat Format;
    public NativePoint Extent;
}
#endregion

#region Enums
/// <summary>
/// Bit flags whose names give their bit values. The shared texture in D3D11SwapchainImage is
/// created with Flag8 | Flag32.
/// </summary>
[Flags]
internal enum ResourceOptionFlags : int
{
    None = 0,
    Flag1 = 1,
    Flag2 = 2,
    Flag4 = 4,
    Flag8 = 8,
    Flag16 = 16,
    Flag32 = 32,
    Flag64 = 64,
    Flag128 = 128,
    Flag512 = 512,
    Flag1024 = 1024,
}

/// <summary>
/// Declared as uint to match the flags parameter of D3D11CreateDevice.
/// </summary>
[Flags]
internal enum DeviceCreateFlags : uint
{
    None = 0,
    Flag1 = 1,
    Flag2 = 2,
    Flag4 = 4,
    Flag8 = 8,
    Flag32 = 32,
    Flag64 = 64,
    Flag128 = 128,
    Flag256 = 256,
    Flag2048 = 2048,
}

/// <summary>
/// Passed as the driverType argument of D3D11CreateDevice, where its int value goes through
/// unchanged.
/// </summary>
internal enum DriverType : int
{
    Unknown = 0,
    Hardware = 1,
    Reference = 2,
    Null = 3,
    Software = 4,
    Warp = 5,
}

/// <summary>
/// Only two formats are declared. Bgra8Unorm is the one used for shared textures, matching the
/// B8G8R8A8 formats given to Avalonia and Vulkan.
/// </summary>
internal enum ImageFormat : int
{
    Rgba8Unorm = 28,
    Bgra8Unorm = 87,
}

/// <summary>
/// Values are passed by pointer to D3D11CreateDevice, both as the requested array and as the level
/// reported back.
/// </summary>
internal enum FeatureLevel : int
{
    Level1_0Core = 4096,
    Level9_1 = 37120,
    Level9_2 = 37376,
    Level9_3 = 37632,
    Level10_0 = 40960,
    Level10_1 = 41216,
    Level11_0 = 45056,
    Level11_1 = 45312,
    Level12_0 = 49152,
    Level12_1 = 49408,
    Level12_2 = 49664,
}

/// <summary>
/// HighBit equals int.MinValue, the sign bit, so a value containing it is negative as an int but
/// still combines with | and tests with HasFlag like any other flag.
/// </summary>
[Flags]
internal enum InternalFlags : int
{
    None = 0,
    HighBit = int.MinValue,
    Flag1 = 1,
}

/// <summary>
/// None is declared last, but enum member order has no effect on values, and HasFlag(None) is
/// always true.
/// </summary>
[Flags]
internal enum BufferFlags : int
{
    Flag1 = 1,
    Flag2 = 2,
    Flag4 = 4,
    Flag8 = 8,
    Flag16 = 16,
    Flag32 = 32,
    Flag64 = 64,
    Flag256 = 256,
    Flag512 = 512,
    None = 0,
}
#endregion
