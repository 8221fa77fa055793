namespace Telrabex.SharpEngine.Common;

/// <summary>
/// What a material needs to create its diffuse texture later, when the Scene has a GPU device: raw image data, or a file name or stream with the bitmap IO to read it.
/// </summary>
internal sealed class LazyLoadedTextureInfo
{
    public readonly string? TextureFileName;
    public readonly RawImageData? RawImageData;
    public Stream? FileStream;
    public readonly IBitmapIO? BitmapIO;
    public readonly bool UseSceneCache;
    public readonly bool UseGpuDeviceCache;
    public readonly bool LoadInBackground;

    public LazyLoadedTextureInfo(string? textureFileName, RawImageData? rawImageData, Stream? fileStream, IBitmapIO? bitmapIO, bool useSceneCache, bool useGpuDeviceCache, bool loadInBackground)
    {
        TextureFileName = textureFileName;
        RawImageData = rawImageData;
        FileStream = fileStream;
        BitmapIO = bitmapIO;
        UseSceneCache = useSceneCache;
        UseGpuDeviceCache = useGpuDeviceCache;
        LoadInBackground = loadInBackground;
    }
}
