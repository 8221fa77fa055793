/*
 * Turns image files or streams into sampled GPU textures (GpuImage) on a VulkanDevice, optionally
 * going through a Scene, with synchronous, awaitable and callback-based entry points. The public
 * overloads check their arguments and hand off to one of three private paths. The callback path
 * runs the work synchronously, or starts the async path and posts the result back to the captured
 * SynchronizationContext. The async path decodes on the thread pool when a context exists and
 * awaits the GPU upload, while the synchronous path does everything on the calling thread. The
 * async and synchronous paths first look in the scene cache, then the device cache, keyed by file
 * name, and store a newly loaded image afterwards; BackgoundTaskCount tracks async loads in
 * flight.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

#nullable enable

namespace Telrabex.SharpEngine.Utilities;

public static class TextureLoader
{
    /// <summary>
    /// Category string passed to every Log write in this class.
    /// </summary>
    private static readonly string Log_Category = typeof(TextureLoader).FullName!;
    /// <summary>
    /// Incremented by CreateTextureAsyncInner only after both cache checks miss, and decremented by
    /// its DisposeToken when that method exits by return or by exception, so cache hits are never
    /// counted.
    /// </summary>
    private static int BackgoundTaskCount = 0;
    /// <summary>
    /// True while at least one async load is between its increment and its end; for example, two
    /// overlapping loads give a count of 2 and true.
    /// </summary>
    public static bool IsAnyBackgroundTaskRunning => BackgoundTaskCount > 0;
    
    /// <summary>
    /// Each obsolete overload forwards to the callback-based CreateTextureInner exactly as the
    /// matching CreateTexture overload does, except that it always passes null BitmapLoadOptions.
    /// </summary>
    [Obsolete($"{nameof(CreateTextureAsync)} method that use callback and is not awaitable was renamed to {nameof(CreateTexture)}. Use {nameof(CreateTextureAsync)} with await, or use {nameof(CreateTexture)} when you need a callback action.")]
    public static void CreateTextureAsync(string fileName, VulkanDevice gpuDevice, Action<GpuImage> textureCreatedCallback, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useGpuDeviceCache = false, Action<Exception>? textureCreationFailedCallback = null)
    {
        CreateTextureInner(null, fileName, gpuDevice, null, textureCreatedCallback, bitmapIO, generateMipMaps, useGpuDeviceCache, textureCreationFailedCallback, bitmapLoadOptions: null);
    }

    [Obsolete($"{nameof(CreateTextureAsync)} method that use callback and is not awaitable was renamed to {nameof(CreateTexture)}. Use {nameof(CreateTextureAsync)} with await, or use {nameof(CreateTexture)} when you need a callback action.")]
    public static void CreateTextureAsync(Stream fileStream, string? streamFileName, VulkanDevice gpuDevice, Action<GpuImage> textureCreatedCallback, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useGpuDeviceCache = false, Action<Exception>? textureCreationFailedCallback = null)
    {
        CreateTextureInner(fileStream, streamFileName, gpuDevice, null, textureCreatedCallback, bitmapIO, generateMipMaps, useGpuDeviceCache, textureCreationFailedCallback, bitmapLoadOptions: null);
    }

    [Obsolete($"{nameof(CreateTextureAsync)} method that use callback and is not awaitable was renamed to {nameof(CreateTexture)}. Use {nameof(CreateTextureAsync)} with await, or use {nameof(CreateTexture)} when you need a callback action.")]
    public static void CreateTextureAsync(string fileName, Scene scene, Action<GpuImage> textureCreatedCallback, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useSceneCache = false, Action<Exception>? textureCreationFailedCallback = null)
    {
        CreateTextureInner(null, fileName, null, scene, textureCreatedCallback, bitmapIO, generateMipMaps, useSceneCache, textureCreationFailedCallback, bitmapLoadOptions: null);
    }

    [Obsolete($"{nameof(CreateTextureAsync)} method that use callback and is not awaitable was renamed to {nameof(CreateTexture)}. Use {nameof(CreateTextureAsync)} with await, or use {nameof(CreateTexture)} when you need a callback action.")]
    public static void CreateTextureAsync(Stream fileStream, string? streamFileName, Scene scene, Action<GpuImage> textureCreatedCallback, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useSceneCache = false, Action<Exception>? textureCreationFailedCallback = null)
    {
        CreateTextureInner(fileStream, streamFileName, null, scene, textureCreatedCallback, bitmapIO, generateMipMaps, useSceneCache, textureCreationFailedCallback, bitmapLoadOptions: null);
    }

    /// <summary>
    /// The four callback overloads differ only in source (file name or Stream) and target (device
    /// or Scene); each passes null for the unused target so CreateTextureInner can tell which one
    /// was meant.
    /// </summary>
    public static void CreateTexture(string fileName, VulkanDevice gpuDevice, Action<GpuImage> textureCreatedCallback, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useGpuDeviceCache = false, Action<Exception>? textureCreationFailedCallback = null, BitmapLoadOptions? bitmapLoadOptions = null)
    {
        CreateTextureInner(null, fileName, gpuDevice, null, textureCreatedCallback, bitmapIO, generateMipMaps, useGpuDeviceCache, textureCreationFailedCallback, bitmapLoadOptions);
    }

    public static void CreateTexture(Stream fileStream, string? streamFileName, VulkanDevice gpuDevice, Action<GpuImage> textureCreatedCallback, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useGpuDeviceCache = false, Action<Exception>? textureCreationFailedCallback = null, BitmapLoadOptions? bitmapLoadOptions = null)
    {
        CreateTextureInner(fileStream, streamFileName, gpuDevice, null, textureCreatedCallback, bitmapIO, generateMipMaps, useGpuDeviceCache, textureCreationFailedCallback, bitmapLoadOptions);
    }

    public static void CreateTexture(string fileName, Scene scene, Action<GpuImage> textureCreatedCallback, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useSceneCache = false, Action<Exception>? textureCreationFailedCallback = null, BitmapLoadOptions? bitmapLoadOptions = null)
    {
        CreateTextureInner(null, fileName, null, scene, textureCreatedCallback, bitmapIO, generateMipMaps, useSceneCache, textureCreationFailedCallback, bitmapLoadOptions);
    }

    public static void CreateTexture(Stream fileStream, string? streamFileName, Scene scene, Action<GpuImage> textureCreatedCallback, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useSceneCache = false, Action<Exception>? textureCreationFailedCallback = null, BitmapLoadOptions? bitmapLoadOptions = null)
    {
        CreateTextureInner(fileStream, streamFileName, null, scene, textureCreatedCallback, bitmapIO, generateMipMaps, useSceneCache, textureCreationFailedCallback, bitmapLoadOptions);
    }

    /// <summary>
    /// Delivers the texture through callbacks instead of returning it. A null success callback
    /// throws at once, but a missing device returns without calling either callback.
    /// </summary>
    private static void CreateTextureInner(Stream? fileStream, string? fileName, VulkanDevice? gpuDevice, Scene? scene, Action<GpuImage> textureCreatedCallback, IBitmapIO? bitmapIO, bool generateMipMaps, bool useCache, Action<Exception>? textureCreationFailedCallback, BitmapLoadOptions? bitmapLoadOptions)
    {
        ArgumentNullException.ThrowIfNull(textureCreatedCallback);

        // A Scene replaces the device argument, which the Scene overloads always pass as null.
        if (scene != null) 
            gpuDevice = scene.GpuDevice;

        // For example, a Scene whose GpuDevice is null ends here silently, with no success or
        // failure callback.
        if (gpuDevice == null)
            return;

        // Looking up the cache first lets a hit invoke the callback immediately on the calling
        // thread. Both caches are tried under the one useCache flag, scene first and then device,
        // and a mip map mismatch may clear useCache, which is then passed on so the fresh image is
        // not cached.
        if (useCache)
        {
            var cachedImage = scene != null ? CheckForCachedTexture(fileName, scene, generateMipMaps, ref useCache) : null;

            if (cachedImage == null)
                cachedImage = CheckForCachedTexture(fileName, gpuDevice, generateMipMaps, ref useCache);

            if (cachedImage != null)
            {
                textureCreatedCallback(cachedImage);
                return;
            }
        }

        // The continuation below is scheduled with
        // TaskScheduler.FromCurrentSynchronizationContext, which throws InvalidOperationException
        // when there is no current context, so without one, or without background upload support,
        // the texture is made synchronously instead.
        if (!gpuDevice.IsBackgroundImageUploadSupported || // if loading from background thread is not supported
            System.Threading.SynchronizationContext.Current == null) // if not executed on a thread with SyncronizationContext (out of WPF or WindowsForms)
        {
            // Create the texture synchronously and call the callbacks
            GpuImage? gpuImage;
            // Load errors go to the failure callback and are not rethrown; if no failure callback
            // is given they are swallowed. An exception from the success callback below is outside
            // this try and reaches the caller.
            try
            {
                // A Stream takes precedence, and fileName then only supplies the extension and
                // cache key; with neither a stream nor a name, gpuImage stays null and no callback
                // runs.
                if (fileStream != null)
                {
                    if (scene != null)
                        gpuImage = CreateTexture(fileStream, fileName, scene, bitmapIO, generateMipMaps, useCache, bitmapLoadOptions);
                    else
                        gpuImage = CreateTexture(fileStream, fileName, gpuDevice, bitmapIO, generateMipMaps, useCache, bitmapLoadOptions);
                }
                else if (fileName != null)
                {
                    if (scene != null)
                        gpuImage = CreateTexture(fileName, scene, bitmapIO, generateMipMaps, useCache, bitmapLoadOptions);
                    else
                        gpuImage = CreateTexture(fileName, gpuDevice, bitmapIO, generateMipMaps, useCache, bitmapLoadOptions);
                }
                else
                    gpuImage = null;
            }
            catch (Exception exc)
            {
                gpuImage = null;
                textureCreationFailedCallback?.Invoke(exc);
            }

            if (gpuImage != null)
                textureCreatedCallback(gpuImage);

            return;
        }

        // Otherwise use CreateTexturreAsync and use ContinueWith to call the textureCreatedCallback when it is completed
        Task<GpuImage> createTextureTask;
        // The same source dispatch as above, using the async overloads. Each call runs on this
        // thread up to its first await, and any exception it throws, argument checks included, is
        // stored in the returned task rather than thrown here.
        if (fileStream != null)
        {
            if (scene != null)
                createTextureTask = CreateTextureAsync(fileStream, fileName, scene, bitmapIO, generateMipMaps, useCache, bitmapLoadOptions);
            else
                createTextureTask = CreateTextureAsync(fileStream, fileName, gpuDevice, bitmapIO, generateMipMaps, useCache, bitmapLoadOptions);
        }
        else if (fileName != null)
        {
            if (scene != null)
                createTextureTask = CreateTextureAsync(fileName, scene, bitmapIO, generateMipMaps, useCache, bitmapLoadOptions);
            else
                createTextureTask = CreateTextureAsync(fileName, gpuDevice, bitmapIO, generateMipMaps, useCache, bitmapLoadOptions);
        }
        else
            return;

        // Runs on the captured context, usually the UI thread, so both callbacks may touch UI
        // objects. A canceled task has IsCompletedSuccessfully false and Exception null, so
        // neither callback runs.
        createTextureTask.ContinueWith(t =>
        {
            // If sucessfully created gpuImage call the textureCreationCompletedCallback
            if (t.IsCompletedSuccessfully)
            {
                try
                {
                    // The result can be null when the device was disposed during loading, because
                    // CreateTextureAsyncInner then returns null. Exceptions here are only logged,
                    // since nothing observes the continuation task.
                    textureCreatedCallback(t.Result);
                }
                catch (Exception exc)
                {
                    Log.Error?.Write(Log_Category, "Exception in textureCreatedCallback", exc);
                }
            }
            else if (t.Exception != null && textureCreationFailedCallback != null)
            {
                // t.Exception is an AggregateException wrapping the original error, not the error
                // itself.
                textureCreationFailedCallback(t.Exception);
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());

        // Start async task by calling Task.Run. This will run the async task and call the ContinueWith method which will
        // use FromCurrentSynchronizationContext to continue on the Dispatcher/UI thread
        Task.Run(() => createTextureTask);
    }

    /// <summary>
    /// The Scene overloads pass only the scene cache flag, so along this path a Scene texture is
    /// never looked up in or stored into the device cache.
    /// </summary>
    public static async Task<GpuImage> CreateTextureAsync(string fileName, Scene scene, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useSceneCache = false, BitmapLoadOptions? bitmapLoadOptions = null)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        ArgumentNullException.ThrowIfNull(scene);

        if (scene.GpuDevice == null)
            throw new ArgumentException("Cannot create texture because the specified Scene does not defined GpuDevice");

        return await CreateTextureAsyncInner(fileName, null, scene.GpuDevice, scene, bitmapIO, generateMipMaps, useSceneCache, bitmapLoadOptions: bitmapLoadOptions);
    }


    /// <summary>
    /// streamFileName may be null; it only supplies the extension and cache key, and without it
    /// caching is turned off.
    /// </summary>
    public static async Task<GpuImage> CreateTextureAsync(Stream fileStream, string? streamFileName, Scene scene, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useSceneCache = false, BitmapLoadOptions? bitmapLoadOptions = null)
    {
        ArgumentNullException.ThrowIfNull(fileStream);
        ArgumentNullException.ThrowIfNull(scene);

        if (scene.GpuDevice == null)
            throw new ArgumentException("Cannot create texture because the specified Scene does not defined GpuDevice");

        return await CreateTextureAsyncInner(streamFileName, fileStream, scene.GpuDevice, scene, bitmapIO, generateMipMaps, useSceneCache, bitmapLoadOptions: bitmapLoadOptions);
    }

    /// <summary>
    /// The device overloads pass useSceneCache false with a null scene, and the caller's flag as
    /// useGpuDeviceCache, so every public overload enables at most one cache.
    /// </summary>
    public static async Task<GpuImage> CreateTextureAsync(string fileName, VulkanDevice gpuDevice, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useGpuDeviceCache = false, BitmapLoadOptions? bitmapLoadOptions = null)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        ArgumentNullException.ThrowIfNull(gpuDevice);

        return await CreateTextureAsyncInner(fileName, null, gpuDevice, null, bitmapIO, generateMipMaps, false, useGpuDeviceCache, bitmapLoadOptions);
    }

    public static async Task<GpuImage> CreateTextureAsync(Stream fileStream, string? streamFileName, VulkanDevice gpuDevice, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useGpuDeviceCache = false, BitmapLoadOptions? bitmapLoadOptions = null)
    {
        ArgumentNullException.ThrowIfNull(fileStream);
        ArgumentNullException.ThrowIfNull(gpuDevice);

        return await CreateTextureAsyncInner(streamFileName, fileStream, gpuDevice, null, bitmapIO, generateMipMaps, false, useGpuDeviceCache, bitmapLoadOptions);
    }

    // Internal async method that loads the image and uploads it to the GPU
    private static async Task<GpuImage> CreateTextureAsyncInner(string? fileName, Stream? fileStream, VulkanDevice gpuDevice, Scene? scene, IBitmapIO? bitmapIO, bool generateMipMaps, bool useSceneCache, bool useGpuDeviceCache = false, BitmapLoadOptions? bitmapLoadOptions = null)
    {
        // Order of steps: cache flags checked, cache lookups, BitmapIO chosen, decode,
        // device-disposed check, GpuImage created, data upload awaited, second disposed check,
        // then caching.
        ArgumentNullException.ThrowIfNull(gpuDevice);

        // Has to start on the device's main thread. After each awaited Task.Run the method resumes
        // on the captured context, so GpuImage creation and caching happen back on that thread.
        gpuDevice.CheckIsOnMainThread(nameof(CreateTextureAsync));

        // Without a file name there is no cache key, so both flags are forced off with a warning;
        // a Stream with no name is therefore always loaded fresh.
        if (String.IsNullOrEmpty(fileName))
        {
            if (useSceneCache)
            {
                Log.Warn?.Write(Log_Category, "UseSceneCache = true cannot be used when fileName is not set - setting useSceneCache to false");
                useSceneCache = false;
            }

            if (useGpuDeviceCache)
            {
                Log.Warn?.Write(Log_Category, "useGpuDeviceCache = true cannot be used when fileName is not set - setting useGpuDeviceCache to false");
                useGpuDeviceCache = false;
            }
        }

        // A hit returns the cached image before any loading; a mip map mismatch returns null and
        // clears the flag, so the new image will not replace the existing entry.
        if (useSceneCache && scene != null)
        {
            var cachedImage = CheckForCachedTexture(fileName, scene, generateMipMaps, ref useSceneCache);
            if (cachedImage != null)
                return cachedImage;
        }

        if (useGpuDeviceCache)
        {
            var cachedImage = CheckForCachedTexture(fileName, gpuDevice, generateMipMaps, ref useGpuDeviceCache);
            if (cachedImage != null)
                return cachedImage;
        }

        // A caller's BitmapIO takes precedence over the device default; with neither set, the
        // method throws before any loading.
        if (bitmapIO == null)
        {
            bitmapIO = gpuDevice.DefaultBitmapIO;
            if (bitmapIO == null)
                throw new ArgumentNullException("bitmapIO is null and GpuDevice.DefaultBitmapIO is null", "bitmapIO");
        }

        RawImageData? imageData = null;

        // The using declaration runs the decrement when the method leaves, on every exit including
        // the exceptions thrown below.
        BackgoundTaskCount++;
        using var backgroundTaskCountToken = new DisposeToken(() => BackgoundTaskCount--); // also decrements when loading fails

        // When there is a SynchronizationContext, the image is loaded on a background thread
        bool hasSynchronizationContext = System.Threading.SynchronizationContext.Current != null;

        // The stream is handed to LoadBitmap as given, position included; with a
        // SynchronizationContext it is read on a thread pool thread.
        if (fileStream != null)
        {
            string extension;

            // Checked before reading anything, so an unsupported BitmapIO leaves the stream
            // untouched.
            if (!bitmapIO.IsStreamSupported())
                throw new NotSupportedException($"The specified {bitmapIO.GetType()} does not support loading images from Stream");

            // BitmapIO only supports streams, so we need to find out the image extesion from the file name
            if (!String.IsNullOrEmpty(fileName))
                extension = Path.GetExtension(fileName); // extension is returned with "."
            else
                extension = ".png";

            // With a context, decoding moves to the thread pool so the UI thread stays responsive;
            // without one, decoding blocks the caller and the method continues on the same thread.
            if (hasSynchronizationContext)
            {
                await Task.Run(() =>
                {
                    imageData = bitmapIO.LoadBitmap(fileStream, extension, bitmapLoadOptions);
                });
            }
            else
            {
                imageData = bitmapIO.LoadBitmap(fileStream, extension, bitmapLoadOptions);
            }
        }
        else if (fileName != null)
        {
            // Relative file names that are not found are resolved from the application's base directory
            if (!File.Exists(fileName) && !Path.IsPathRooted(fileName))
            {
                // For example, "Textures/wall.png" missing from the current directory is tried
                // under the application's base directory. A rooted path that is missing is passed
                // to LoadBitmap unchanged. The resolved path then becomes the image name and
                // Source.
                string fullFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                if (!File.Exists(fullFileName))
                    throw new FileNotFoundException("Texture file not found: " + fileName, fileName);

                fileName = fullFileName;
            }

            if (hasSynchronizationContext)
            {
                await Task.Run(() =>
                {
                    imageData = bitmapIO.LoadBitmap(fileName, bitmapLoadOptions);
                });
            }
            else
            {
                imageData = bitmapIO.LoadBitmap(fileName, bitmapLoadOptions);
            }
        }
        else
            throw new InvalidOperationException();

        // The device can be disposed while decoding is awaited; the method then returns null
        // despite its non-null return type.
        if (gpuDevice.IsDisposed)
        {
            return null!; // can happen when called from CreateTextureAsync with ContinueWith
        }                

        // A null result or zero bytes of data counts as failure; in this async method the
        // exception ends up in the returned task.
        if (imageData == null || imageData.Data.Length == 0)
            throw new InvalidOperationException("Loading image failed");

        // Built with explicit settings so that the upload can be awaited below. With mipmaps,
        // mipsCount 0 lets the level count come from the size, TransferSrc is added and the layout
        // starts Preinitialized; without them there is one level and an Undefined layout. The name
        // drops the directory, so "C:\tex\wall.png" gives "wall.png" while Source keeps the full
        // path.
        var newGpuImage = new GpuImage(gpuDevice, imageData.Width, imageData.Height, imageData.Format, // use the format from the imageData because it might be changed from BitmapIO
            usage: ImageUsageFlags.Sampled | ImageUsageFlags.TransferDst | (generateMipMaps ? ImageUsageFlags.TransferSrc : 0),
            memoryProperties: MemoryPropertyFlags.DeviceLocal,
            mipsCount: generateMipMaps ? 0 : 1, // 0 marks mipMapLevels to be computed from size
            sampleCount: SampleCountFlags.SampleCount1, tiling: ImageTiling.Optimal,
            initialImageLayout: generateMipMaps ? ImageLayout.Preinitialized : ImageLayout.Undefined, // must be Undefined or Preinitialized
            aspectMask: ImageAspectFlags.None,
            memorySizeAlignment: 0, isDedicatedAllocation: false, imageDepth: 1, isCubeMap: false, name: String.IsNullOrEmpty(fileName) ? "" : Path.GetFileName(fileName)) { Source = fileName };

        // When the decoder leaves either flag unknown (null), it is treated as false.
        newGpuImage.HasTransparentPixels = imageData.HasTransparentPixels ?? false;
        newGpuImage.IsPreMultipliedAlpha = imageData.IsPreMultipliedAlpha ?? false;

        // Copies the pixels and leaves the image in ShaderReadOnlyOptimal, ready to be sampled by
        // fragment shaders.
        await newGpuImage.CopyDataToImageAsync(imageData, ImageLayout.ShaderReadOnlyOptimal, AccessFlags.ShaderRead, PipelineStageFlags.FragmentShader);
        
        // The device may be disposed during the upload; the image is then disposed, returned
        // anyway, and not cached.
        if (gpuDevice.IsDisposed)
        {
            // can happen when gpuDevice is disposed
            newGpuImage.Dispose();
            return newGpuImage;
        }

        // Cache gpu image:
        if (useSceneCache && scene != null)
            scene.CacheObject(fileName!, newGpuImage);

        // The key is the file name after any base directory resolution above. Since each public
        // overload enables at most one cache, only one of these two stores runs.
        if (useGpuDeviceCache)
            gpuDevice.CacheObject(fileName!, newGpuImage);

        return newGpuImage;
    }

    /// <summary>
    /// Returns the texture that is cached in the gpuDevice for the fileName,
    /// or null when it is not cached, was disposed or uses a different mip maps setting.
    /// </summary>
    private static GpuImage? CheckForCachedTexture(string? fileName, VulkanDevice gpuDevice, bool usesMipMaps, ref bool useCache)
    {
        // Used only on the caching paths, which already need a file name; the ! only silences the
        // nullable warning.
        var cachedTexture = gpuDevice.GetCachedObject<GpuImage>(fileName!);

        // A disposed entry is removed under its Source, the path stored when that image was
        // created, and then treated as a miss so the caller reloads.
        if (cachedTexture != null && cachedTexture.IsDisposed)
        {
            Log.Warn?.Write(Log_Category, "Last cached texture was disposed - remove it from cache and reload texture");
                
            if (cachedTexture.Source != null)
                gpuDevice.RemoveCachedObject(cachedTexture.Source);


            cachedTexture = null;
        }

        // An image counts as mipmapped when it has more than one level. For example, a cached
        // single-level image requested with mipmaps true gives (false) != true, a miss, and
        // useCache is cleared so the fresh image is not cached.
        if (cachedTexture != null && (cachedTexture.ImageCreateInfo.MipLevels > 1) != usesMipMaps)
        {
            cachedTexture = null;

            // when we have two or more images with the same fileName (but with different generateMipMaps flag)
            // then using cache would always decline the second image load resulting in issues with rendering
            // useSceneCache = false declines caching and loads a new image
            useCache = false;
        }

        return cachedTexture;
    }

    /// <summary>
    /// Returns the texture that is cached in the scene for the fileName,
    /// or null when it is not cached, was disposed or uses a different mip maps setting.
    /// </summary>
    private static GpuImage? CheckForCachedTexture(string? fileName, Scene scene, bool usesMipMaps, ref bool useCache)
    {
        // Same rules as the device overload, applied to the scene's cache; removal also goes
        // through the entry's Source.
        var cachedTexture = scene.GetCachedObject<GpuImage>(fileName!);

        if (cachedTexture != null && cachedTexture.IsDisposed)
        {
            Log.Warn?.Write(Log_Category, "Last cached texture was disposed - remove it from cache and reload texture");
                
            if (cachedTexture.Source != null)
                scene.RemoveCachedObject(cachedTexture.Source);
            
            cachedTexture = null;
        }
            
        // A mismatch clears useCache, which also stops the caller from storing the new image under
        // this name.
        if (cachedTexture != null && (cachedTexture.ImageCreateInfo.MipLevels > 1) != usesMipMaps)
        {
            cachedTexture = null;

            // when we have two or more images with the same fileName (but with different generateMipMaps flag)
            // then using cache would always decline the second image load resulting in issues with rendering
            // useSceneCache = false declines caching and loads a new image
            useCache = false;
        }

        return cachedTexture;
    }


    /// <summary>
    /// The synchronous overloads mirror the async ones: Scene versions use only the scene cache,
    /// device versions only the device cache, and all work runs on the calling thread.
    /// </summary>
    public static GpuImage CreateTexture(string fileName, Scene scene, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useSceneCache = false, BitmapLoadOptions? bitmapLoadOptions = null)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        ArgumentNullException.ThrowIfNull(scene);

        if (scene.GpuDevice == null)
            throw new ArgumentException("Cannot create texture because the specified Scene does not defined GpuDevice");

        return CreateTextureInner(fileName, null, scene.GpuDevice, scene, bitmapIO, generateMipMaps, useSceneCache, false, bitmapLoadOptions);
    }

    /// <summary>
    /// The stream is read on the calling thread; streamFileName may be null, which turns caching
    /// off.
    /// </summary>
    public static GpuImage CreateTexture(Stream fileStream, string? streamFileName, Scene scene, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useSceneCache = false, BitmapLoadOptions? bitmapLoadOptions = null)
    {
        ArgumentNullException.ThrowIfNull(fileStream);
        ArgumentNullException.ThrowIfNull(scene);

        if (scene.GpuDevice == null)
            throw new ArgumentException("Cannot create texture because the specified Scene does not defined GpuDevice");

        return CreateTextureInner(streamFileName, fileStream, scene.GpuDevice, scene, bitmapIO, generateMipMaps, useSceneCache, false, bitmapLoadOptions);
    }


    /// <summary>
    /// useSceneCache is always false here, and the scene argument passed on is null.
    /// </summary>
    public static GpuImage CreateTexture(string fileName, VulkanDevice gpuDevice, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useGpuDeviceCache = false, BitmapLoadOptions? bitmapLoadOptions = null)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        ArgumentNullException.ThrowIfNull(gpuDevice);

        return CreateTextureInner(fileName, null, gpuDevice, null, bitmapIO, generateMipMaps, false, useGpuDeviceCache, bitmapLoadOptions);
    }

    public static GpuImage CreateTexture(Stream fileStream, string? streamFileName, VulkanDevice gpuDevice, IBitmapIO? bitmapIO = null, bool generateMipMaps = true, bool useGpuDeviceCache = false, BitmapLoadOptions? bitmapLoadOptions = null)
    {
        ArgumentNullException.ThrowIfNull(fileStream);
        ArgumentNullException.ThrowIfNull(gpuDevice);

        return CreateTextureInner(streamFileName, fileStream, gpuDevice, null, bitmapIO, generateMipMaps, false, useGpuDeviceCache, bitmapLoadOptions);
    }

    // Internal method that loads the image and creates the GpuImage synchronously
    private static GpuImage CreateTextureInner(string? fileName, Stream? fileStream, VulkanDevice gpuDevice, Scene? scene, IBitmapIO? bitmapIO, bool generateMipMaps, bool useSceneCache, bool useGpuDeviceCache, BitmapLoadOptions? bitmapLoadOptions)
    {
        // Differs from the async path: no main-thread check, no lookup of relative paths under the
        // base directory, no BackgoundTaskCount change, and the GpuImage is built and filled in
        // one constructor call.
        ArgumentNullException.ThrowIfNull(gpuDevice);

        if (String.IsNullOrEmpty(fileName))
        {
            if (useSceneCache)
            {
                Log.Warn?.Write(Log_Category, "UseSceneCache = true cannot be used when fileName is not set - setting useSceneCache to false");
                useSceneCache = false;
            }

            if (useGpuDeviceCache)
            {
                Log.Warn?.Write(Log_Category, "useGpuDeviceCache = true cannot be used when fileName is not set - setting useGpuDeviceCache to false");
                useGpuDeviceCache = false;
            }
        }

        // Scene cache first, then device cache; a disposed or mip-mismatched entry counts as a
        // miss.
        if (useSceneCache && scene != null)
        {
            var cachedImage = CheckForCachedTexture(fileName, scene, generateMipMaps, ref useSceneCache);
            if (cachedImage != null)
                return cachedImage;
        }

        if (useGpuDeviceCache)
        {
            var cachedImage = CheckForCachedTexture(fileName, gpuDevice, generateMipMaps, ref useGpuDeviceCache);
            if (cachedImage != null)
                return cachedImage;
        }

        // Falls back to the device default; if that is also null, the exception is thrown before
        // any input is read.
        if (bitmapIO == null)
        {
            bitmapIO = gpuDevice.DefaultBitmapIO;
            if (bitmapIO == null)
                throw new ArgumentNullException("bitmapIO is null and GpuDevice.DefaultBitmapIO is null", "bitmapIO");
        }

        RawImageData? imageData;

        // As on the async path, a Stream takes precedence and fileName only supplies the
        // extension, with ".png" assumed when it is null or empty.
        if (fileStream != null)
        {
            string extension;

            if (!bitmapIO.IsStreamSupported())
                throw new NotSupportedException($"The specified {bitmapIO.GetType()} does not support loading images from Stream");

            // BitmapIO only supports streams, so we need to find out the image extesion from the file name
            if (!String.IsNullOrEmpty(fileName))
                extension = Path.GetExtension(fileName); // extension is returned with "."
            else
                extension = ".png";

            // Decoding blocks the calling thread whatever the SynchronizationContext.
            imageData = bitmapIO.LoadBitmap(fileStream, extension, bitmapLoadOptions);
        }
        else if (fileName != null)
        {
            // The name is passed to LoadBitmap exactly as given, relative paths included.
            imageData = bitmapIO.LoadBitmap(fileName, bitmapLoadOptions);
        }
        else
            throw new InvalidOperationException();

        // A null result or empty data is reported as failure before any GPU resource is made.
        if (imageData == null || imageData.Data.Length == 0)
            throw new InvalidOperationException("Loading image failed");

        // fileName is passed unchanged and may be null for a nameless stream.
        var newGpuImage = new GpuImage(gpuDevice, imageData, generateMipMaps, fileName);

        // Cache gpu image:
        if (useSceneCache && scene != null)
            scene.CacheObject(fileName!, newGpuImage);

        // Like the async path, only one cache flag can be set by the public overloads.
        if (useGpuDeviceCache)
            gpuDevice.CacheObject(fileName!, newGpuImage);

        return newGpuImage;
    }


    /// <summary>
    /// Uploads pixels the caller already decoded: no BitmapIO, no cache, no task counter. A null
    /// device, then null or empty data, then the main-thread check are tested in that order, and
    /// since this is an async method each exception lands in the returned task.
    /// </summary>
    public static async Task<GpuImage> CreateTextureAsync(RawImageData imageData, VulkanDevice gpuDevice, bool generateMipMaps = true, string? name = null)
    {
        ArgumentNullException.ThrowIfNull(gpuDevice);

        if (imageData == null || imageData.Data.Length == 0)
            throw new InvalidOperationException("Cannot create texture because imageData is not set");

        gpuDevice.CheckIsOnMainThread(nameof(CreateTextureAsync));

        // Same image settings as the file-based async path, but the name comes from the argument,
        // may be null, and no Source is set.
        var newGpuImage = new GpuImage(gpuDevice, imageData.Width, imageData.Height, imageData.Format, // use the format from the imageData because it might be changed from BitmapIO
            usage: ImageUsageFlags.Sampled | ImageUsageFlags.TransferDst | (generateMipMaps ? ImageUsageFlags.TransferSrc : 0),
            memoryProperties: MemoryPropertyFlags.DeviceLocal,
            mipsCount: generateMipMaps ? 0 : 1, // 0 marks mipMapLevels to be computed from size
            sampleCount: SampleCountFlags.SampleCount1, tiling: ImageTiling.Optimal,
            initialImageLayout: generateMipMaps ? ImageLayout.Preinitialized : ImageLayout.Undefined, // must be Undefined or Preinitialized
            aspectMask: ImageAspectFlags.None,
            memorySizeAlignment: 0, isDedicatedAllocation: false, imageDepth: 1, isCubeMap: false, name: name);

        newGpuImage.HasTransparentPixels = imageData.HasTransparentPixels ?? false;
        newGpuImage.IsPreMultipliedAlpha = imageData.IsPreMultipliedAlpha ?? false;


        // Awaits the upload and then returns without checking whether the device was disposed
        // during it.
        await newGpuImage.CopyDataToImageAsync(imageData, ImageLayout.ShaderReadOnlyOptimal, AccessFlags.ShaderRead, PipelineStageFlags.FragmentShader);
        return newGpuImage;
    }


    /// <summary>
    /// Conditional means that calls to this method, argument evaluation included, are left out
    /// unless the ADVANCED_TIME_MEASUREMENT symbol is defined.
    /// </summary>
    [Conditional("ADVANCED_TIME_MEASUREMENT")]
    static void LogTime(string message)
    {
    }

    /// <summary>
    /// Public, but under the same Conditional rule, so calls to it disappear when the symbol is not
    /// defined.
    /// </summary>
    [Conditional("ADVANCED_TIME_MEASUREMENT")]
    public static void ClearTimeLog()
    {
    }

    /// <summary>
    /// Under the same Conditional rule; when the symbol is not defined the call is skipped and the
    /// ref string keeps its value.
    /// </summary>
    [Conditional("ADVANCED_TIME_MEASUREMENT")]
    public static void GetTimeLog(ref string message)
    {
    }
}
