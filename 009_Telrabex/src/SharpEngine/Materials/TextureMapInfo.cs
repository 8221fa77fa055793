using System;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Materials;

/// <summary>
/// TextureMapInfo stores information about texture for a specific MapType (like Diffuse map, EmissiveMap, RoughnessMap, ...)
/// </summary>
public class TextureMapInfo
{
    /// <summary>
    /// Gets MapType for this texture info
    /// </summary>
    public TextureMapTypes MapType { get; }

    /// <summary>
    /// Non-null only until AssignTexture runs. While it is set, IsLazyLoaded is true and
    /// TextureSource reports its file name instead of Texture.Source.
    /// </summary>
    private LazyLoadedTextureInfo? _lazyLoadedTextureInfo;

    /// <summary>
    /// Only AssignTexture sets this. A texture passed to a public constructor therefore stays
    /// caller-owned and is disposed by ReleaseTexture only when disposing is requested.
    /// </summary>
    private bool _ownsTexture;

    /// <summary>
    /// Texture
    /// </summary>
    public GpuImage? Texture
    {
        get => field;
        private set;
    }

    /// <summary>
    /// TextureSampler or null when TextureSamplerType is not CommonSampler.Other
    /// </summary>
    public GpuSampler? TextureSampler
    {
        get => field;
        private set;
    }
        

    /// <summary>
    /// Gets or sets the type of the texture sampler to use for the specules and mirror level map.
    /// </summary>
    public CommonSamplerTypes TextureSamplerType { get; private set; }
        
    /// <summary>
    /// Gets a flag if the texture is lazy loaded.
    /// This is true when the texture is created from a file or a stream and the file is only actually loaded on the first rendering.
    /// </summary>
    public bool IsLazyLoaded => _lazyLoadedTextureInfo != null;

    /// <summary>
    /// Returns a TextureSource of the Texture or in case of LazyLoaded is set, then the TextureSourceForLazyLoad is returned.
    /// </summary>
    public string? TextureSource
    {
        get
        {
            // The lazy-load file name wins over the image source. AssignTexture clears the lazy
            // info, and from then on the loaded image's Source is reported.
            if (_lazyLoadedTextureInfo != null)
                return _lazyLoadedTextureInfo.TextureFileName;

            return Texture?.Source;
        }
    }

    /// <summary>
    /// Constructor with LazyLoadedTextureInfo.
    /// </summary>
    /// <param name="mapType">texture map type</param>
    /// <param name="textureSamplerType">texture sampler type</param>
    /// <param name="lazyLoadedTextureInfo">LazyLoadedTextureInfo</param>
    internal TextureMapInfo(TextureMapTypes mapType, CommonSamplerTypes textureSamplerType, LazyLoadedTextureInfo lazyLoadedTextureInfo)
    {
        MapType = mapType;
        TextureSamplerType = textureSamplerType;
        _lazyLoadedTextureInfo = lazyLoadedTextureInfo;
    }

    /// <summary>
    /// Creates a new TextureMapInfo instance where TextureSampler is defined.
    /// </summary>
    /// <param name="mapType">texture map type</param>
    /// <param name="texture">GpuImage that stores the texture. To create a GpuImage use the GpuDevice.CreateImage* methods.</param>
    /// <param name="textureSampler">custom GpuSampler to be used for sampling the texture (the default sampler is defined when textureSampler is null).</param>
    /// <exception cref="System.ArgumentNullException"></exception>
    public TextureMapInfo(TextureMapTypes mapType, GpuImage texture, GpuSampler? textureSampler)
    {
        if (texture == null)
            throw new ArgumentNullException(nameof(texture));

        MapType = mapType;
        Texture = texture;
            
        // With no custom sampler, the Mirror common sampler is used and TextureSampler stays null.
        // A custom sampler switches the type to Other so that sampler is used.
        if (textureSampler == null)
        {
            TextureSamplerType = CommonSamplerTypes.Mirror;
        }
        else
        {
            TextureSampler = textureSampler;
            TextureSamplerType = CommonSamplerTypes.Other;
        }
    }
        
    /// <summary>
    /// Creates a new TextureMapInfo instance
    /// </summary>
    /// <param name="mapType">texture map type</param>
    /// <param name="texture">GpuImage that stores the texture. To create a GpuImage use the GpuDevice.CreateImage* methods.</param>
    /// <param name="textureSamplerType">optional texture sampler type that defines the sampler to be used for sampling the texture (default is TextureSampler.Mirror defined at Scene.TextureSamplerManager class). When set to TextureSampler.Other, the TextureSampler property must be assigned before the rendering.</param>
    /// <exception cref="System.ArgumentNullException"></exception>
    public TextureMapInfo(TextureMapTypes mapType, GpuImage texture, CommonSamplerTypes textureSamplerType = CommonSamplerTypes.Mirror)
    {
        if (texture == null)
            throw new ArgumentNullException(nameof(texture));

        MapType = mapType;
        Texture = texture;
        // TextureSampler is left null here for every sampler type, including Other.
        TextureSamplerType = textureSamplerType;
    }

    /// <summary>
    /// Sets the texture with all properties and ownsTexture.
    /// </summary>
    /// <param name="texture">GpuImage</param>
    /// <param name="textureSampler">GpuSampler</param>
    /// <param name="ownsTexture">flag should the TextureMapInfo own the texture</param>
    internal void AssignTexture(GpuImage texture, GpuSampler textureSampler, bool ownsTexture)
    {
        // This overwrites any previous Texture without releasing it. Clearing the lazy info below
        // makes IsLazyLoaded false and TextureSource read from the image.
        Texture = texture;
        TextureSampler = textureSampler;
        TextureSamplerType = CommonSamplerTypes.Other;

        _ownsTexture = ownsTexture;

        _lazyLoadedTextureInfo = null;
    }

    /// <summary>
    /// Returns a LazyLoadedTextureInfo instance with information about the lazy loaded texture.
    /// LazyLoadedTextureInfo is defined when IsLazyLoaded is true.
    /// </summary>
    /// <returns>LazyLoadedTextureInfo instance or null</returns>
    internal LazyLoadedTextureInfo? GetLazyLoadedTextureInfo()
    {
        return _lazyLoadedTextureInfo;
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        return $"TextureMapInfo: {MapType}: '{TextureSource ?? "<null>"}'";
    }

    /// <summary>
    /// Texture and TextureSampler are always cleared. With disposing true, even a texture this
    /// instance does not own is disposed.
    /// </summary>
    internal void ReleaseTexture(bool disposing = false)
    {
        if (Texture != null)
        {
            // Dispose the GpuImage only when it is owned by the TextureMapInfo (or when disposing is requested)
            if (_ownsTexture || disposing)
            {
                // Images cached by the scene or the GpuDevice are left to their cache even when
                // owned. Images already disposed or disposing are skipped so Dispose is not called
                // twice.
                if (!Texture.IsDisposed && !Texture.IsDisposing && !Texture.IsSceneCached && !Texture.IsGpuDeviceCached)
                    Texture.Dispose();
            }

            Texture = null;
            _ownsTexture = false;
        }

        TextureSampler = null;
    }
}
