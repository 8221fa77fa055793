// Windows-only stand-in: the Direct3D 11 device interop that the D3D11 image pool and the swapchain
// image call. SharpEngineSceneView reaches it only on Windows with a Direct3D Avalonia backend;
// on Linux it is never reached (no device is ever created, so every handle stays Null).
using System.Runtime.InteropServices;

/// <summary>Native HRESULT code returned by the Direct3D and DXGI calls.</summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly struct HResult : IEquatable<HResult>
{
    public readonly int Code;

    public HResult(int code) => Code = code;

    public static HResult Ok => new(0);
    public static HResult OutOfMemory => new(unchecked((int)0x8007000E));

    public bool IsFailure => Code < 0;

    /// <summary>Throws the exception that matches a failed code.</summary>
    public void CheckError()
    {
        if (IsFailure)
            Marshal.ThrowExceptionForHR(Code);
    }

    public bool Equals(HResult other) => Code == other.Code;
    public override bool Equals(object? obj) => obj is HResult other && Equals(other);
    public override int GetHashCode() => Code;
    public static bool operator ==(HResult left, HResult right) => left.Code == right.Code;
    public static bool operator !=(HResult left, HResult right) => left.Code != right.Code;
    public override string ToString() => $"0x{Code:X8}";
}

internal unsafe partial struct ComObjectHandle
{
    /// <summary>IUnknown::Release (vtable slot 2).</summary>
    private uint Release() => ((delegate* unmanaged[Stdcall]<nint, uint>)GetMethodPtr(2))(_pointer);
}

/// <summary>A Direct3D 11 device (stand-in: never created off Windows).</summary>
internal struct D3D11Device : IDisposable
{
    private ComObjectHandle _handle;

    public bool IsNull => _handle.IsNull;
    public static D3D11Device Null => default;

    /// <summary>
    /// Creates a device on the adapter with the given LUID (0 = default adapter). The stand-in creates
    /// none and returns false, so the caller falls back to another presentation path.
    /// </summary>
    public static bool TryCreate(ulong adapterLuid, string? debugName, bool createDebugDevice, out D3D11Device device, out DirectXContext context)
    {
        device = Null;
        context = DirectXContext.Null;
        return false;
    }

    public void Dispose() => _handle.Dispose();
}

/// <summary>The immediate context of a <see cref="D3D11Device"/> (stand-in).</summary>
internal struct DirectXContext : IDisposable
{
    private ComObjectHandle _handle;

    public bool IsNull => _handle.IsNull;
    public static DirectXContext Null => default;

    public void ClearState() { }
    public void Flush() { }
    public void Dispose() => _handle.Dispose();
}

/// <summary>A set of Direct3D textures (stand-in).</summary>
internal struct DirectXTextureSet : IDisposable
{
    private ComObjectHandle _handle;

    public bool IsNull => _handle.IsNull;
    public static DirectXTextureSet Null => default;

    public void Dispose() => _handle.Dispose();
}

/// <summary>A Direct3D 11 texture shared with the compositor (stand-in).</summary>
internal struct SharedTexture : IDisposable
{
    private ComObjectHandle _handle;

    public bool IsNull => _handle.IsNull;
    public static SharedTexture Null => default;

    /// <summary>The stand-in has no Direct3D device to create a texture with: it fails with E_NOTIMPL.</summary>
    public static SharedTexture Create(D3D11Device device, int width, int height, ImageFormat format, SharedHandleType sharedHandleType, ResourceOptionFlags options, out HResult hr)
    {
        hr = new HResult(unchecked((int)0x80004001));
        return Null;
    }

    public static KeyedMutex CreateKeyedMutex(SharedTexture texture) => KeyedMutex.Null;
    public static nint GetNtSharedHandle(SharedTexture texture) => nint.Zero;
    public static nint GetSharedHandle(SharedTexture texture) => nint.Zero;

    public void Dispose() => _handle.Dispose();
}

/// <summary>The keyed mutex of a <see cref="SharedTexture"/> (stand-in).</summary>
internal struct KeyedMutex : IDisposable
{
    private ComObjectHandle _handle;

    public bool IsNull => _handle.IsNull;
    public static KeyedMutex Null => default;

    public void WaitForAccess(ulong key, int milliseconds) { }
    public void ReleaseAccess(ulong key) { }
    public void Dispose() => _handle.Dispose();
}
