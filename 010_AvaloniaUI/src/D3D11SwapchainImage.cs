/*
 * Wraps one DirectX 11 texture that the engine renders into through an imported Vulkan image and
 * that Avalonia composition shows through an imported platform handle. The constructor picks a
 * handle type from those the interop reports, creates the texture and its keyed mutex, and exports
 * the handle. GetOrCreateVulkanImage imports that same handle into Vulkan on first use. Each
 * frame, BeginDraw must come before rendering and Present after it, because the keyed mutex passes
 * the texture between renderer and compositor. DisposeAsync waits for the last presentation,
 * disposes the composition import, then ReleaseResources frees the Vulkan and DirectX objects.
 */
using System.Numerics;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using SkiaSharp;

internal class D3D11SwapchainImage : ISwapchainImage, IAsyncDisposable
{
    /// <summary>
    /// Log entries are written under the scene view's type name, not this class's name.
    /// </summary>
    private static readonly string LogSrc = typeof(SharpEngineSceneView).FullName;

    private readonly PixelSize _size;
    public PixelSize Size => _size;

    public Task? PresentTask2 { get; private set; } = null;
    /// <summary>
    /// The interface's PresentTask is implemented explicitly and forwards to PresentTask2, which
    /// Present sets and DisposeAsync awaits.
    /// </summary>
    Task? ISwapchainImage.PresentTask => PresentTask2;

    private readonly ICompositionGpuInterop _interop;
    private readonly CompositionDrawingSurface _drawingSurface;

    /// <summary>
    /// GetOrCreateVulkanImage and ReleaseResources test the NtHandle bit of this value, so it keeps
    /// the kind chosen in the constructor until ReleaseResources resets it.
    /// </summary>
    private SharedHandleType _usedSharedTextureFlags;
    private PlatformHandle? _platformHandle = null;
    private nint _sharedPointer = nint.Zero;
    private PlatformGraphicsExternalImageProperties _imageProperties;

    private ICompositionImportedGpuImage? _importedImage = null;

    private VulkanDevice? _vulkWan = null;
    public Telrabex.Vulkan.Image VulkanImage => _image;
    private Telrabex.Vulkan.Image _image;
    private GpuMemory? _gpuMemory;

    private SharedTexture _dx11Texture;
    private KeyedMutex _dx11KeyedMutex;

    public D3D11SwapchainImage(D3D11Device d3d11Device, PixelSize size, ICompositionGpuInterop interop, CompositionDrawingSurface drawingSurface)
    {
        _size = size;
        _interop = interop;
        _drawingSurface = drawingSurface;
        Log.Info?.Write(LogSrc, $"Creating D3D11SwapchainImage ({size.Width} x {size.Height})");

        // Find supported handle type
        _usedSharedTextureFlags = 0;
        // A global handle is taken only if nothing was chosen yet, while the NT handle type
        // overrides any earlier choice, so the order of the list does not matter. A list with both
        // types gives NtHandle|GlobalSharedHandle, and a list with only the global type gives
        // GlobalSharedHandle.
        foreach (var supportedImageHandleType in interop.SupportedImageHandleTypes)
        {
            if (_usedSharedTextureFlags == 0 && supportedImageHandleType == "D3D11TextureGlobalSharedHandle")
                _usedSharedTextureFlags = SharedHandleType.GlobalSharedHandle;  // Obsolete but still supported on Windows 10
            else if (supportedImageHandleType == KnownPlatformGraphicsExternalImageHandleTypes.D3D11TextureNtHandle)
                _usedSharedTextureFlags = SharedHandleType.NtHandle | SharedHandleType.GlobalSharedHandle;  // Try to use the latest supported automatically
        }

        // With no usable type the constructor returns early and creates no texture, mutex or
        // platform handle, so Present imports and updates nothing for this image.
        if (_usedSharedTextureFlags == 0)
        {
            Log.Warn?.Write(LogSrc, "CompositionGpuInterop does not support any DirectX 11 SharedHandle");
            return;
        }

        var sharedTextureFlags = _usedSharedTextureFlags.HasFlag(SharedHandleType.NtHandle)
            ? SharedHandleType.NtHandle | SharedHandleType.GlobalSharedHandle
            : SharedHandleType.GlobalSharedHandle;

        _dx11Texture = SharedTexture.Create(
            d3d11Device, size.Width, size.Height, ImageFormat.Bgra8Unorm, sharedTextureFlags,
            ResourceOptionFlags.Flag8 | ResourceOptionFlags.Flag32, out var hr);

        if (hr == HResult.OutOfMemory && _vulkWan != null)
        {
            Log.Error?.Write(LogSrc, "ErrorOutOfDeviceMemory occured when trying to allocate memory for Shared DirectX 11 texture. Triggering GpuDevice.OutOfMemoryOccured event where user can try to free some memory (set e.IsMemoryFreed to true after that) before trying to allocate again.");

            var outOfMemoryEventArgs = new OutOfMemoryEventArgs(0, (uint)(size.Width * size.Height * 4), 0, true, true, 0, "SharedDirectX11Texture");
            _vulkWan.InvokeOutOfMemoryOccured(outOfMemoryEventArgs);

            if (outOfMemoryEventArgs.IsMemoryFreed)
            {
                Log.Info?.Write(LogSrc, "OutOfMemoryOccured event handler reported to freed some memory - trying to allocate again.");

                _dx11Texture = SharedTexture.Create(
                    d3d11Device, size.Width, size.Height, ImageFormat.Bgra8Unorm, sharedTextureFlags,
                    ResourceOptionFlags.Flag8 | ResourceOptionFlags.Flag32, out hr);
            }
        }

        hr.CheckError();

        // Both possible values of sharedTextureFlags include GlobalSharedHandle, so every created
        // texture also gets a keyed mutex, including in the NT-handle case.
        if (sharedTextureFlags.HasFlag(SharedHandleType.GlobalSharedHandle))
        {
            // Keyed mutex based sharing
            _dx11KeyedMutex = SharedTexture.CreateKeyedMutex(_dx11Texture);
        }

        // The exported handle follows the chosen kind. If the export returns zero, _platformHandle
        // stays null and Present never imports the image into composition.
        if (sharedTextureFlags.HasFlag(SharedHandleType.NtHandle))
        {
            _sharedPointer = SharedTexture.GetNtSharedHandle(_dx11Texture);
            if (_sharedPointer != nint.Zero)
                _platformHandle = new PlatformHandle(_sharedPointer, KnownPlatformGraphicsExternalImageHandleTypes.D3D11TextureNtHandle);
        }
        else
        {
            _sharedPointer = SharedTexture.GetSharedHandle(_dx11Texture);
            if (_sharedPointer != nint.Zero)
                _platformHandle = new PlatformHandle(_sharedPointer, KnownPlatformGraphicsExternalImageHandleTypes.D3D11TextureGlobalSharedHandle);
        }

        // MemorySize assumes a tightly packed 4-byte BGRA surface: 800 x 600 gives 800 * 4 * 600 =
        // 1,920,000 bytes.
        if (_platformHandle != null)
        {
            // Avalonia is told BGRA, matching the Bgra8Unorm texture; the Vulkan
            // import below also uses B8G8R8A8, so the two sides agree on BGRA.
            _imageProperties = new PlatformGraphicsExternalImageProperties
            {
                Width = size.Width,
                Height = size.Height,
                Format = PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,
                MemorySize = (ulong)(size.Width * 4 * size.Height),
                MemoryOffset = 0,
                TopLeftOrigin = true
            };

            Log.Trace?.Write(LogSrc, $"DX11 shared texture PlatformHandle created with {_platformHandle.HandleDescriptor} (0x{_sharedPointer}) shared handle");
        }
    }

    public void BeginDraw()
    {
        Log.Trace?.Write(LogSrc, "BeginDraw");

        // Key 0 means it is the renderer's turn. This blocks until the compositor releases the
        // mutex with key 0, waiting up to int.MaxValue milliseconds. Calling BeginDraw twice
        // without Present would wait on a key nobody releases.
        if (!_dx11KeyedMutex.IsNull)
            _dx11KeyedMutex.WaitForAccess(0, int.MaxValue); // wait for access
    }

    public void Present()
    {
        Log.Trace?.Write(LogSrc, "Present");


        // Releasing with key 1 hands the texture to composition. UpdateWithKeyedMutexAsync below
        // acquires key 1 and releases key 0, which is what lets the next BeginDraw proceed.
        if (!_dx11KeyedMutex.IsNull)
            _dx11KeyedMutex.ReleaseAccess(1); // set that texture can be acquired again

        if (_platformHandle != null)
        {
            // The composition import is done once and reused every frame, because the texture and
            // its handle stay the same for the life of this image.
            if (_importedImage == null)
                _importedImage = _interop.ImportImage(_platformHandle, _imageProperties);

            // Even though this call does some synchronization, we still need the explicit synchronization above
            // Composition can still be using texture from the previous frame when we are drawing, 
            // so we need to run updates after they are done

            if (!_dx11KeyedMutex.IsNull)
                PresentTask2 = _drawingSurface.UpdateWithKeyedMutexAsync(_importedImage, 1, 0);
            else
                PresentTask2 = _drawingSurface.UpdateAsync(_importedImage);
        }
    }

    public Telrabex.Vulkan.Image GetOrCreateVulkanImage(VulkanDevice device)
    {
        // The import happens once per image, and later calls return the cached image even if a
        // different device is passed.
        if (_image.IsNotNull())
            return _image;

        // An NT handle is imported as a D3D11 texture handle, and a global handle as its KMT form.
        var importFlags = _usedSharedTextureFlags.HasFlag(SharedHandleType.NtHandle) ? ExternalMemoryHandleTypeFlags.D3D11Texture : ExternalMemoryHandleTypeFlags.D3D11TextureKmt;

        // The same shared pointer exported for composition is imported here. B8G8R8A8 matches the
        // texture's Bgra8Unorm, and the usage flags allow rendering, copying and sampling.
        if (VulkanSharedTextureHelper.CreateVulkanTextureFromSharedHandle(device, Size.Width, Size.Height, Telrabex.Vulkan.Format.B8G8R8A8Unorm, 
            ImageTiling.Optimal, ImageUsageFlags.ColorAttachment | ImageUsageFlags.TransferSrc | ImageUsageFlags.TransferDst | ImageUsageFlags.Sampled, importFlags, true, 
            _sharedPointer, out _image, out _gpuMemory))
        {
            Log.Trace?.Write(LogSrc, "Created Vulkan Image from shared DX11 texture");
        }
        else
        {
            Log.Error?.Write(LogSrc, "Failed to create Vulkan Image from shared DX11 texture");
        }

        // We are keeping track of the clientVulkanDevice to be able to release the created Vulkan resources).
        _vulkWan = device;

        return _image;
    }

    public void ReleaseResources()
    {
        // All releasing depends on a recorded Vulkan device, so an image never passed to
        // GetOrCreateVulkanImage keeps its DirectX objects here. The finally block clears the
        // device, so a second call does nothing.
        if (_vulkWan != null)
        {
            if (_image.IsNotNull())
            {
                // The Vulkan image goes to the device for disposal after the current frame, while
                // its memory is freed immediately.
                _vulkWan.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_image.Handle, typeof(Telrabex.Vulkan.Image));
                _image = Telrabex.Vulkan.Image.Null;
            }

            if (_gpuMemory != null)
            {
                _gpuMemory.FreeMemory();
                _gpuMemory = null;
            }

            // Teardown order is mutex, then NT handle, then texture. Exceptions are swallowed, and
            // the finally block still clears the handle kind, platform handle and device.
            try
            {
                if (!_dx11KeyedMutex.IsNull)
                {
                    _dx11KeyedMutex.Dispose();
                    _dx11KeyedMutex = KeyedMutex.Null;
                }

                // Only the NT handle from GetNtSharedHandle is passed to CloseHandle; a
                // global handle from GetSharedHandle is not closed.
                if (_sharedPointer != nint.Zero)
                {
                    if (_usedSharedTextureFlags.HasFlag(SharedHandleType.NtHandle))
                        NativeMethods.CloseHandleChecked(_sharedPointer);
                    _sharedPointer = nint.Zero;
                }

                if (!_dx11Texture.IsNull)
                {
                    _dx11Texture.Dispose();
                    _dx11Texture = SharedTexture.Null;
                }
            }
            catch { } // Avoid exceptions while disposing
            finally
            {
                _usedSharedTextureFlags = 0;
                _platformHandle = null;
                _vulkWan = null;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        Log.Trace?.Write(LogSrc, "DisposeAsync");

        // Wait for Present to complete before disposing shared resources
        if (PresentTask2 != null)
        {
            try
            {
                await PresentTask2;
                // PresentTask2 is cleared only when the await succeeds. A faulted task leaves it
                // set, but disposal continues.
                PresentTask2 = null;
            }
            catch {}
        }
        
        if (_importedImage != null)
        {
            try
            {
                // The composition import is disposed before ReleaseResources destroys the texture
                // and handle it refers to.
                await _importedImage.DisposeAsync();
                _importedImage = null;
            }
            catch { }
        }

        ReleaseResources();
    }
}
