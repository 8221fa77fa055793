using System;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Materials;

/// <summary>
/// Defines a base class that is used for displaying the meshes with a built-in standard shader.
/// </summary>
/// <remarks>
/// Use the following methods for setting the texture:<br />
/// - CreateDiffuseTexture method creates the GpuImage from raw image data<br />
/// - LoadDiffuseTexture method loads the texture from the file<br />
/// You can set the CommonSamplerTypes in the constructors or you can set it directly on the DiffuseTextureSamplerType property.
/// </remarks>
public abstract class StandardMaterialBase : Material, ITransparentMaterial, IDiffuseMaterial, IDiffuseTextureMaterial, ITwoSidedMaterial
{
    private static readonly string _nameForLog = typeof(StandardMaterialBase).FullName!;

    #region Fields and Constructor

    // _isDiffuseTextureCreatedByMaterial is set to true in CreateDiffuseTexture and LoadDiffuseTexture or in loading _lazyLoadedTextureInfo
    // When true, then the texture is disposed in the Dispose method.
    // When a GpuImage is set manually to DiffuseTexture, then _isDiffuseTextureCreatedByMaterial is set to false
    // and the materials will not automatically dispose the assigned GpuImage.
    private bool _isDiffuseTextureCreatedByMaterial = false;

    /// <summary>
    /// Holds a texture request made before the Scene had a GpuDevice. It is consumed in
    /// OnInitializeSceneResources and cancelled by any direct DiffuseTexture assignment or by a
    /// create call that runs with a device.
    /// </summary>
    internal LazyLoadedTextureInfo? _lazyLoadedTextureInfo;

    /// <summary>
    /// Each *Set flag records an explicit user assignment, which texture loading must not override.
    /// </summary>
    private bool _hasTransparency;
    private bool _isHasTransparencySet;

    private float _opacity;
    private bool _isOpacitySet;

    private Color3 _diffuseColor;
    private bool _isDiffuseColorSet;

    private bool _isPreMultipliedAlphaColor;

    private GpuImage? _diffuseTexture;
 
    /// <summary>
    /// Mirror is the default, and for it DiffuseTextureSampler stays null unless a sampler is
    /// fetched or set explicitly.
    /// </summary>
    private CommonSamplerTypes _diffuseTextureSamplerType = CommonSamplerTypes.Mirror;
    private GpuSampler? _diffuseTextureSampler;

    private float _alphaClipThreshold;

    private bool _isTwoSided = false;


    /// <summary>
    /// Gets or sets a value that determines whether UseSceneCache=true should be used when loading textures with this material.
    /// Default value is false.
    /// </summary>
    /// <remarks>
    /// UseSceneCache supports sharing GpuImages between Scenes and SceneViews, but cannot cache materials when LoadInBackground is true (because the LoadDiffuseTexture method is called multiple times until the image is loaded).
    /// </remarks>
    public static bool UseSceneCacheForTextures = false;

    /// <summary>
    /// Gets or sets a value that determines whether UseGpuDeviceCache=true should be used when loading textures with this material.
    /// Default value is true.
    /// </summary>
    /// <remarks>
    /// UseGpuDeviceCache supports sharing textures between different Scenes and SceneViews. 
    /// It supports caching loaded textures in the background thread (for example when LoadInBackground is true).
    /// </remarks>
    public static bool UseGpuDeviceCacheForTextures = true;


    protected StandardMaterialBase(string? name = null)
        : base(name)
    {
    }

    #endregion
    
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // A texture requested before the Scene had a GpuDevice is created now. Raw image data
        // takes precedence over a file name or stream.
        if (_lazyLoadedTextureInfo is not null)
        {
            if (_lazyLoadedTextureInfo.RawImageData is not null)
                CreateDiffuseTexture(_lazyLoadedTextureInfo.RawImageData, DiffuseTextureSamplerType, _lazyLoadedTextureInfo.TextureFileName, AlphaClipThreshold);
            else
                LoadDiffuseTextureSync(scene, gpuDevice, _lazyLoadedTextureInfo.TextureFileName, _lazyLoadedTextureInfo.FileStream,
                    _lazyLoadedTextureInfo.BitmapIO, DiffuseTextureSamplerType, AlphaClipThreshold,
                    _lazyLoadedTextureInfo.UseSceneCache, _lazyLoadedTextureInfo.UseGpuDeviceCache, _lazyLoadedTextureInfo.LoadInBackground);
        }
        
        // These checks catch textures and samplers that were assigned while no GpuDevice was known
        // to the material.
        if (DiffuseTexture is not null)
        {
            if (!ReferenceEquals(gpuDevice, DiffuseTexture.GpuDevice))
                throw new InvalidOperationException("Cannot use GpuImage that was assigned to the DiffuseTexture because it was created by a different GpuDevice that is used by this Material.");

            if (DiffuseTextureSampler is null)
            {
                // Mirror is left as a null sampler here, so nothing is fetched for it.
                if (DiffuseTextureSamplerType != CommonSamplerTypes.Mirror)
                    DiffuseTextureSampler = gpuDevice.SamplerFactory.GetSampler(DiffuseTextureSamplerType);
            }
            else
            {
                if (!ReferenceEquals(gpuDevice, DiffuseTextureSampler.GpuDevice))
                    throw new InvalidOperationException("Cannot use the GpuSampler that was set by the SetDiffuseTextureSampler method because it was created by a different GpuDevice that is used by this Material.");
            }
        }

        // The base call runs last, after the texture and sampler for this device are in place.
        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    /// <summary>
    /// Called by the derived classes to reset opacity, diffuse color, and possibly other properties (like emissive properties).
    /// </summary>
    /// <remarks>
    /// This is helper method used by the derived classes.<br />
    /// This method does not call NotifyMaterialBufferChange() or NotifyMaterialChange().
    /// </remarks>
    protected void ResetMaterialBase()
    {
        // Transparency flags are cleared before Opacity is set, so the Opacity setter derives
        // HasTransparency = false for the value 1.
        _hasTransparency = false;
        _isHasTransparencySet = false;
        Opacity = 1f; // Use Opacity so that _isOpacitySet is set to true
        _diffuseColor = Color3.Black; // when setting DiffuseTexture, then _diffuseColor default value is White
        _isDiffuseColorSet = false;

        // Cleared after the Opacity setter has run, so a texture loaded later may still reset
        // opacity to 1 in FreezeParametersIfLoadedSynchronously.
        _isOpacitySet = false;
    }

    /// <summary>
    /// This method is similar to ResetMaterialBase but only initializes diffuse color to White
    /// </summary>
    /// <remarks>
    /// This method is called from derived classes that set _lazyLoadedTextureInfo or DiffuseTexture
    /// <br />
    /// This method needs to be called after the Opacity is set, so that Opacity is not overriden by the texture Opacity.
    /// </remarks>
    protected void SetWhiteDiffuseColor()
    {
        _diffuseColor = Color3.White;
    }

    /// <summary>
    /// This method allows to set diffuse color and opacity without notifying any changes.
    /// </summary>
    /// <param name="diffuseColor"></param>
    /// <param name="opacity"></param>
    internal void SetDiffuseColorAndOpacity(Color3 diffuseColor, float opacity = 1f)
    {
        // No "is set" flags are touched. A later texture load can therefore still replace the
        // color with White and the opacity with 1.
        _diffuseColor = diffuseColor;
        _opacity = opacity;
        // Overwrites HasTransparency even if it was set explicitly. For example, 0.5 gives true
        // and 1 gives false.
        _hasTransparency = opacity < 1;
    }


    #region IDiffuseMaterial implemented in this class

    /// <summary>
    /// Gets or sets a value that determines whether this material has transparency.
    /// </summary>
    /// <remarks>
    /// HasTransparency is automatically set to true when a diffuse texture with transparency is set.<br />
    /// Use this value when you need to manually update the material's tranparency value. For example when you need to
    /// change only the alpha channel of DiffuseColor alpha component.
    /// </remarks>
    public bool HasTransparency
    {
        get => _hasTransparency;
        set
        {
            // The flag is set even when the value is unchanged. Any explicit assignment pins
            // HasTransparency against later Opacity and texture updates.
            _isHasTransparencySet = true; // User directly set HasTransparency - do not override this value
            if (_hasTransparency == value)
                return;

            _hasTransparency = value;
            // Transparency changes are raised as a complex change. Plain value setters such as
            // DiffuseColor only raise a buffer change.
            NotifyMaterialComplexChange();
        }
    }

    /// <summary>
    /// Gets or sets the opacity value for this material.
    /// Default value is 1 (which means no transparency).
    /// </summary>
    public float Opacity
    {
        get => _opacity;
        set
        {
            if (_opacity == value)
                return;

            _opacity = value;
            _isOpacitySet = true; // Opacity was set by the user, do not use Opacity from DiffuseTexture

            // HasTransparency can be changed when Opacity is changed
            bool newHasTransparency;
            // For example, 0.5 always gives true. Going back to 1 gives false, unless
            // HasTransparency was set explicitly, in which case that value is kept.
            if (value < 1)
                newHasTransparency = true;
            else if (_isHasTransparencySet)
                newHasTransparency = _hasTransparency;
            else
                newHasTransparency = false; // set to false only if user did not set _isHasTransparencySet to true

            if (newHasTransparency != _hasTransparency)
            {
                _hasTransparency = newHasTransparency;
                NotifyMaterialComplexChange();
            }
            else
            {
                NotifyMaterialBufferChange();
            }
        }
    }

    #endregion

    #region IDiffuseTextureMaterial implemented in this class

    /// <summary>
    /// Gets or sets the diffuse color of the material.
    /// The value of this property can be used to specify a diffuse color tint for the diffuse texture.
    /// </summary>
    public Color3 DiffuseColor
    {
        get => _diffuseColor;
        set
        {
            // Set before the equality check, so assigning even the current color (for example
            // Black) keeps texture assignment from switching it to White.
            _isDiffuseColorSet = true; // Do not override _diffuseColor when setting DiffuseTexture

            if (value == _diffuseColor)
                return;

            _diffuseColor = value;
            NotifyMaterialBufferChange();
        }
    }

    /// <summary>
    /// Gets a value indicating whether the color specified in the DiffuseColor is a Pre-Mutiplied-Alpha color.
    /// In this case the color's alpha value must present a Pre-Mutiplied color value (r = r * a; g = g * a; b = b * a).
    /// This setting is used for GaussianBlur transparency.
    /// Default is false.
    /// </summary>
    /// <remarks>
    /// When GaussianBlur transparency technique is used and if DiffuseColor is not completely transparent (alpha = 1),
    /// then objects with the same material and same DiffuseColor (but different opacity set in the DiffuseColor)
    /// overlap from the background for an additional DiffuseColor alpha value:
    /// {r = r + a * backgroundColorR; g = g + a * backgroundColorG; b = b + a * backgroundColorB}<br />
    /// To avoid this behavior, we should set a Pre-Mutiplied Alpha Color. In this mode instead of using Pre-Mutiplied color
    /// (like: { r = 0.7f * 0.7f; g = 0.5f * 0.7f; b = 0.3f * 0.7f; a = 0.7f }) we can set the IsPreMultipliedAlphaColor to true
    /// and we can specify { r = 0.7f; g = 0.5f; b = 0.3f; a = 0.7f }.
    /// </remarks>
    public bool IsPreMultipliedAlphaColor
    {
        get => _isPreMultipliedAlphaColor;
        set
        {
            if (_isPreMultipliedAlphaColor == value)
                return;

            _isPreMultipliedAlphaColor = value;
            NotifyMaterialBufferChange();
        }
    }

    /// <summary>
    /// Gets the image source string (this is usually a path to an image file).
    /// </summary>
    public string? TextureSource
    {
        get
        {
            // Pending lazy loads are not reflected here. Until the texture exists this returns
            // null.
            if (_diffuseTexture is not null)
                return _diffuseTexture.Source;

            return null;
        }
    }

    /// <summary>
    /// Gets or sets a DiffuseTexture.
    /// A texture can be set manually or via the LoadDiffuseTexture or CreateDiffuseTexture method.
    /// </summary>
    /// <remarks>
    /// If a material with DiffuseTexture is assigned to more than one SceneNode, then the DiffuseTexture is never disposed - even when the
    /// GpuImage was not set manually, but was created or loaded via the material's LoadDiffuseTexture or CreateDiffuseTexture methods.<br />
    /// Also the DiffuseTexture is never disposed when the texture was set manually (not via the LoadDiffuseTexture or CreateDiffuseTexture method).<br />
    /// In all these cases the program should handle the disposing of the texture. 
    /// For example, when the texture is loaded with some kind of a cache (for example loaded in the SceneView's WpfModelFactory.ModelCache),
    /// then the Scene.Dispose is called before the SceneView and WpfModelFactory.ModelCache are disposed (this is handled automatically in case the Scene and SceneView are created in the same component).
    /// </remarks>
    public GpuImage? DiffuseTexture
    {
        get => _diffuseTexture;
        set
        {
            if (_diffuseTexture == value)
                return;


            // Detaches the previous texture without disposing it. This unsubscribes its Disposing
            // handler, nulls _diffuseTexture and clears _isDiffuseTextureCreatedByMaterial. Any
            // assignment through this setter therefore drops ownership, so the create/load paths
            // must set the flag again after assigning.
            DisposeDiffuseTextureIfCreatedWithMaterial(disposeTexture: false); // Do not dispose previous texture

            _lazyLoadedTextureInfo = null; // cancel lazy load
            _diffuseTexture = value;

            if (value is not null)
            {
                // The previous texture is already detached at this point. A rejected value
                // therefore leaves DiffuseTexture null and any pending lazy load cancelled, not
                // the old texture.
                if (value.IsDisposed)
                {
                    _diffuseTexture = null;
                    throw new ObjectDisposedException($"Cannot assign a disposed GpuImage ({value}).");
                }

                // Device and thread checks run only when the Scene already has a GpuDevice.
                // Otherwise the device match is checked later in OnInitializeSceneResources.
                if (this.Scene is not null && this.Scene.GpuDevice is not null)
                {
                    if (!ReferenceEquals(this.Scene.GpuDevice, value.GpuDevice))
                    {
                        _diffuseTexture = null;
                        throw new ArgumentException("Cannot use GpuImage because it was created by a different GpuDevice that is used by this Material.");
                    }

                    this.Scene.GpuDevice.CheckIsOnMainThread("DiffuseTexture must not be assigned from the background thread. Use Async methods in the TextureLoader to load the texture in the background thread and then assign the loaded GpuImage in the UI thread.");

                    // Set DiffuseTextureSampler only if it is not already set - because we can set a custom sampler (by calling SetDiffuseTextureSampler with "other" gpu sampler)
                    // This possibility was added in v24.1 when we need to configure the texture sampler before Scene or GpuDevice is intialized
                    if (DiffuseTextureSampler is null && DiffuseTextureSamplerType != CommonSamplerTypes.Mirror)
                        DiffuseTextureSampler = this.Scene.GpuDevice.SamplerFactory.GetSampler(_diffuseTextureSamplerType);
                }

                // Lets the material drop this image if someone else disposes it while it is still
                // assigned.
                value.Disposing += OnDiffuseTextureDisposing;

                if (!_isHasTransparencySet)
                    OrHasTransparencyFromTexture(value.HasTransparentPixels); // HasTransparency from texture can be changed when Opacity was set explicitly; the helper does not set _isHasTransparencySet to true
            }

            // Unless DiffuseColor was set explicitly, White is used so the texture is not tinted.
            // This also runs when the texture is cleared.
            if (!_isDiffuseColorSet)
                _diffuseColor = Color3.White;

            // Adding or removing a texture is always raised as a complex change.
            NotifyMaterialComplexChange();
        }
    }

    /// <summary>
    /// Gets the GpuSampler that is used with the DiffuseTexture.
    /// You can set this value indirectly by setting the DiffuseTextureSamplerType.
    /// </summary>
    public GpuSampler? DiffuseTextureSampler
    {
        get => _diffuseTextureSampler;
        private set => _diffuseTextureSampler = value;
    }

    /// <summary>
    /// Gets or sets the samler type that is used for the DiffuseTextureSampler.
    /// This can be set only in the constructor or before the create texture methods are called.
    /// Default value is Mirror (so that DiffuseTextureSampler is null).
    /// </summary>
    public CommonSamplerTypes DiffuseTextureSamplerType
    {
        get => _diffuseTextureSamplerType;
        set
        {
            if (_diffuseTextureSamplerType == value)
                return;

            _diffuseTextureSamplerType = value;

            // When Scene.GpuDevice is available, then change the DiffuseTextureSampler immediately,
            // otherwise it is set later when scene resources are created
            if (this.Scene?.GpuDevice is not null && value != CommonSamplerTypes.Mirror)
            {
                DiffuseTextureSampler = this.Scene.GpuDevice.SamplerFactory.GetSampler(value);
                NotifyMaterialComplexChange();
            }
        }
    }

    /// <summary>
    /// Sets the GpuSampler that is used with the DiffuseTexture.
    /// The gpuSampler can be null. In this case the DiffuseTextureSampler is set to null and the DiffuseTextureSamplerType to Mirror.
    /// </summary>
    /// <param name="gpuSampler">GpuSampler that will be used for the DiffuseTexture</param>
    public void SetDiffuseTextureSampler(GpuSampler? gpuSampler)
    {
        if (gpuSampler is null)
        {
            _diffuseTextureSamplerType = CommonSamplerTypes.Mirror;
        }
        else
        {
            // Without a Scene GpuDevice the device match cannot be checked yet.
            // OnInitializeSceneResources checks it later.
            if (this.Scene?.GpuDevice is not null && !ReferenceEquals(this.Scene.GpuDevice, gpuSampler.GpuDevice))
                throw new ArgumentException("Cannot use the specified gpuSampler because it was created by a different GpuDevice that is used by this Material.", nameof(gpuSampler));

            _diffuseTextureSamplerType = CommonSamplerTypes.Other;
        }

        // Writes the sampler directly. No sampler lookup happens here.
        DiffuseTextureSampler = gpuSampler;

        NotifyMaterialComplexChange();
    }

    private void DisposeDiffuseTextureIfCreatedWithMaterial(bool disposeTexture)
    {
        var oldTexture = _diffuseTexture;

        if (oldTexture is not null)
        {
            // Unsubscribe before disposing, so the Dispose call below does not re-enter
            // OnDiffuseTextureDisposing for this same image.
            oldTexture.Disposing -= OnDiffuseTextureDisposing;

            // Already disposed or disposing images are skipped so Dispose is not called twice.
            if (disposeTexture && !oldTexture.IsDisposed && !oldTexture.IsDisposing)
            {
                oldTexture.Dispose();

                // If texture is disposed, then also dipose the uniform buffer in effect's DescriptorSetForTexture
                if (DiffuseTextureSampler is not null)
                {
                    if (Effect is StandardEffect standardEffect)
                        standardEffect.DisposeDescriptorSetForTexture(MaterialBlockIndex, oldTexture, DiffuseTextureSampler);
                    else if (Effect is SolidColorEffect solidColorEffect)
                        solidColorEffect.DisposeDescriptorSetForTexture(MaterialBlockIndex, oldTexture, DiffuseTextureSampler);
                }
            }

            // Field and ownership flag are always cleared, whether or not the image was disposed.
            _diffuseTexture = null;
            _isDiffuseTextureCreatedByMaterial = false;
        }
    }

    private void OrHasTransparencyFromTexture(bool hasTransparentPixels)
    {
        if (!hasTransparentPixels || _hasTransparency)
            return;

        _hasTransparency = true;
        NotifyMaterialComplexChange();
    }

    protected virtual void OnDiffuseTextureDisposing(object? sender, bool disposing)
    {
        var disposedObject = sender as GpuImage;
        // Events from an image that is no longer the current texture are ignored.
        if (disposedObject is null || !ReferenceEquals(disposedObject, _diffuseTexture))
            return;


        // A warning is issued only when the image is disposed explicitly while this material is
        // still alive. During the material's own disposal the image going away is expected.
        if (disposing && !this.IsDisposing)
        {
            var fromString = disposing ? "" : "from finalizer ";

            DisposeDiagnostics.HandleWarning(
                $"Disposing {fromString}GpuImage (id: {disposedObject.Id}; name: '{disposedObject.Name ?? "<null>"}') that is still assigned to {GetType().Name} (id: {Id}; name: '{this.Name ?? "<null>"}'). " +
                 "It is highly recommended to unassigned the GpuTexture from all used materials before it is disposed.",
                EngineRuntimeOptions.DisposingAssignedMaterial, "DisposingAssignedMaterial",
                disposedObject.Id, null);
        }

        // The image is already being disposed, so it is only detached here.
        DisposeDiffuseTextureIfCreatedWithMaterial(disposeTexture: false);

        // On the finalizer path (disposing == false) no material change is raised.
        if (disposing) // notify material change only when called from Dispose (when userJustDispose is true)
            NotifyMaterialComplexChange();
    }

    #endregion

    #region Create Texture methods

    /// <summary>
    /// Creates a diffuse texture from the specified raw image data and assigns it to the DiffuseTexture.
    /// </summary>
    /// <remarks>
    /// If a material with DiffuseTexture is assigned to more than one SceneNode, then the DiffuseTexture is never disposed - even when the
    /// GpuImage was not set manually, but was created or loaded via the material's LoadDiffuseTexture or CreateDiffuseTexture method.<br />
    /// Also the DiffuseTexture is never disposed when the texture was set manually (not via the LoadDiffuseTexture or CreateDiffuseTexture method).<br />
    /// In all these cases the program should handle the disposing of the texture. For example when the texture is created with some kind of a cache, then the cache should dispose the texture - when it is disposed.
    /// </remarks>
    /// <param name="rawImageData">raw image data</param>
    /// <param name="samplerType">image sampler type - default value is Mirror</param>
    /// <param name="imageSource">Source (usually a file path) of the image</param>
    /// <param name="alphaClipThreshold">threshold value at which the pixels will not be drawn</param>
    public void CreateDiffuseTexture(RawImageData rawImageData, CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror, string? imageSource = null, float alphaClipThreshold = 0)
    {
        if (this.Scene is null || this.Scene.GpuDevice is null)
        {
            // A new pending request replaces any earlier one, so only the last create/load call
            // before initialization takes effect.
            _lazyLoadedTextureInfo = new LazyLoadedTextureInfo(null, rawImageData, null, null, false, false, false);

            // No GpuDevice exists yet, so this only records the type.
            DiffuseTextureSamplerType = samplerType;
            _alphaClipThreshold = alphaClipThreshold;
            return;
        }

        CreateDiffuseTexture(this.Scene.GpuDevice, rawImageData, samplerType, imageSource, alphaClipThreshold);
    }

    /// <summary>
    /// Creates a diffuse texture from the specified raw image data and assigns it to the DiffuseTexture.
    /// </summary>
    /// <remarks>
    /// If a material with DiffuseTexture is assigned to more than one SceneNode, then the DiffuseTexture is never disposed - even when the
    /// GpuImage was not set manually, but was created or loaded via the material's LoadDiffuseTexture or CreateDiffuseTexture method.<br />
    /// Also the DiffuseTexture is never disposed when the texture was set manually (not via the LoadDiffuseTexture or CreateDiffuseTexture method).<br />
    /// In all these cases the program should handle the disposing of the texture. For example when the texture is created with some kind of a cache, then the cache should dispose the texture - when it is disposed.
    /// </remarks>
    /// <param name="gpuDevice">VulkanDevice instance</param>
    /// <param name="rawImageData">raw image data</param>
    /// <param name="samplerType">image sampler type - default value is Mirror</param>
    /// <param name="imageSource">Source (usually a file path) of the image</param>
    /// <param name="alphaClipThreshold">threshold value at which the pixels will not be drawn</param>
    /// <returns>new GpuImage</returns>
    public GpuImage CreateDiffuseTexture(VulkanDevice gpuDevice, RawImageData rawImageData, CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror, string? imageSource = null, float alphaClipThreshold = 0)
    {
        ArgumentNullException.ThrowIfNull(gpuDevice);
        
        // The setter validates the image and clears ownership. Ownership is restored at the end of
        // this method.
        var newTexture = new GpuImage(gpuDevice, rawImageData, true, imageSource);

        if (_isDiffuseTextureCreatedByMaterial && _diffuseTexture is not null && !_diffuseTexture.IsSceneCached && !_diffuseTexture.IsGpuDeviceCached)
            DisposeDiffuseTextureIfCreatedWithMaterial(disposeTexture: true);

        DiffuseTexture = newTexture;

        DiffuseTextureSamplerType = samplerType;
        // Fetches a sampler for every type, including Mirror, even when the material has no Scene
        // yet.
        DiffuseTextureSampler = gpuDevice.SamplerFactory.GetSampler(_diffuseTextureSamplerType); // set even when Scene (and Scene.GpuDevice) are not initialized

        // Transparent pixels can only turn HasTransparency on here, never off.
        OrHasTransparencyFromTexture(rawImageData.HasTransparentPixels ?? false); // HasTransparency from texture can be changed when Opacity was set explicitly; the helper does not set _isHasTransparencySet to true

        _alphaClipThreshold = alphaClipThreshold;
        _lazyLoadedTextureInfo = null; // cancel lazy load

        // Must come after the DiffuseTexture assignment above, because the setter resets this flag
        // to false.
        _isDiffuseTextureCreatedByMaterial = true; // Dispose diffuse texture when this material is disposed

        return DiffuseTexture;

    }
    #endregion

    #region Load Texture methods
    /// <summary>
    /// Loads a texture from the specified file and assigns it to the DiffuseTexture
    /// </summary>
    /// <param name="textureFileName">file name of the image</param>
    /// <param name="bitmapIO">IBitmapIO instance that is used to load the image (if not set, then the Scene.GpuDevice.DefaultBitmapIO is used)</param>
    /// <param name="samplerType">image sampler type</param>
    /// <param name="alphaClipThreshold">threshold value at which the pixels will not be drawn</param>
    /// <param name="useSceneCache">specifies whether [use scene cache]; otherwise, [use gpu device (application) cache]</param>
    /// <param name="useGpuDeviceCache">specifies whether [use gpu device cache]</param>
    /// <param name="loadInBackground">specifies whether the image should be loaded in the background</param>
    public void LoadDiffuseTexture(string textureFileName, IBitmapIO? bitmapIO = null, CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror, float alphaClipThreshold = 0f, bool useSceneCache = false, bool useGpuDeviceCache = true, bool loadInBackground = false)
    {
        // Without a Scene GpuDevice the request is stored and carried out in
        // OnInitializeSceneResources.
        if (this.Scene is null || this.Scene.GpuDevice is null)
        {
            _lazyLoadedTextureInfo = new LazyLoadedTextureInfo(textureFileName, null, null, bitmapIO, useSceneCache, useGpuDeviceCache, loadInBackground);

            DiffuseTextureSamplerType = samplerType;
            _alphaClipThreshold = alphaClipThreshold;
            return;
        }

        LoadDiffuseTextureSync(this.Scene, this.Scene.GpuDevice, textureFileName, null, bitmapIO, samplerType, alphaClipThreshold, useSceneCache, useGpuDeviceCache, loadInBackground);
    }

    /// <summary>
    /// Loads the diffuse texture with the specified texture file name using the specified Scene.
    /// </summary>
    /// <param name="scene">the Scene that will be used for texture creation</param>
    /// <param name="textureFileName">file name of the image</param>
    /// <param name="bitmapIO">IBitmapIO instance that is used to load the image (if not set, then the Scene.GpuDevice.DefaultBitmapIO is used)</param>
    /// <param name="samplerType">image sampler type - default value is Mirror</param>
    /// <param name="alphaClipThreshold">threshold value at which the pixels will not be drawn</param>
    /// <param name="useSceneCache">UseSceneCache=true supports sharing GpuImages between Scenes and SceneViews, but cannot cache materials when LoadInBackground is true (because the LoadDiffuseTexture method is called multiple times until the image is loaded)</param>
    /// <param name="useGpuDeviceCache">UseGpuDeviceCache=true supports sharing textures between different Scenes and SceneViews</param>
    /// <returns>GpuImage instance or null if image cannot be loaded</returns>
    public GpuImage? LoadDiffuseTexture(Scene scene, string textureFileName, IBitmapIO? bitmapIO = null, CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror, float alphaClipThreshold = 0f, bool useSceneCache = false, bool useGpuDeviceCache = true)
    {
        ArgumentNullException.ThrowIfNull(scene);

        // This overload never loads in the background.
        if (scene.GpuDevice is null)
            throw new ArgumentException("LoadDiffuseTexture with Scene can be called only after the Scene.GpuDevice has been initialized");

        return LoadDiffuseTextureSync(scene, scene.GpuDevice, textureFileName, null, bitmapIO, samplerType, alphaClipThreshold, useSceneCache, useGpuDeviceCache, false);
    }

    /// <summary>
    /// Loads the diffuse texture with the specified texture file name using the specified VulkanDevice.
    /// </summary>
    /// <param name="gpuDevice">VulkanDevice instance</param>
    /// <param name="textureFileName">file name of the image</param>
    /// <param name="bitmapIO">IBitmapIO instance that is used to load the image (if not set, then the gpuDevice.DefaultBitmapIO is used)</param> 
    /// <param name="samplerType">image sampler type - default value is Mirror</param>
    /// <param name="alphaClipThreshold">threshold value at which the pixels will not be drawn</param>
    /// <param name="useGpuDeviceCache">UseGpuDeviceCache=true supports sharing textures between different Scenes and SceneViews</param>
    /// <returns>GpuImage instance or null if image cannot be loaded</returns>
    public GpuImage? LoadDiffuseTexture(VulkanDevice gpuDevice, string textureFileName, IBitmapIO? bitmapIO = null, CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror, float alphaClipThreshold = 0f, bool useGpuDeviceCache = true)
    {
        ArgumentNullException.ThrowIfNull(gpuDevice);

        // Without a Scene the scene cache is never used.
        return LoadDiffuseTextureSync(null, gpuDevice, textureFileName, null, bitmapIO, samplerType, alphaClipThreshold, false, useGpuDeviceCache, false);
    }
        
    /// <summary>
    /// Loads a texture from the specified stream and assigns it to the DiffuseTexture
    /// </summary>
    /// <param name="fileStream">file stream that contains the image data</param>
    /// <param name="streamFileName">file name of the image (this is only used for caching and not for loading the image data)</param>
    /// <param name="bitmapIO">IBitmapIO instance that is used to load the image (if not set, then the Scene.GpuDevice.DefaultBitmapIO is used)</param>
    /// <param name="samplerType">image sampler type - default value is Mirror</param>
    /// <param name="alphaClipThreshold">threshold value at which the pixels will not be drawn</param>
    /// <param name="useSceneCache">UseSceneCache=true supports sharing GpuImages between Scenes and SceneViews, but cannot cache materials when LoadInBackground is true (because the LoadDiffuseTexture method is called multiple times until the image is loaded)</param>
    /// <param name="useGpuDeviceCache">UseGpuDeviceCache=true supports sharing textures between different Scenes and SceneViews</param>
    /// <param name="loadInBackground">specifies whether the file should be loaded in the background</param>
    public void LoadDiffuseTexture(System.IO.Stream fileStream, string streamFileName, IBitmapIO? bitmapIO = null, CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror, float alphaClipThreshold = 0f, bool useSceneCache = false, bool useGpuDeviceCache = true, bool loadInBackground = false)
    {
        // The stream is kept until OnInitializeSceneResources reads it.
        if (this.Scene is null || this.Scene.GpuDevice is null)
        {
            _lazyLoadedTextureInfo = new LazyLoadedTextureInfo(streamFileName, null, fileStream, bitmapIO, useSceneCache, useGpuDeviceCache, loadInBackground);

            DiffuseTextureSamplerType = samplerType;
            _alphaClipThreshold = alphaClipThreshold;
            return;
        }

        LoadDiffuseTextureSync(this.Scene, this.Scene.GpuDevice, streamFileName, fileStream, bitmapIO, samplerType, alphaClipThreshold, useSceneCache, useGpuDeviceCache, loadInBackground);
    }

    /// <summary>
    /// Loads the diffuse texture from the specified file stream, usign the specified Scene.
    /// </summary>
    /// <param name="scene">the Scene that will be used for texture creation</param>
    /// <param name="fileStream">file stream that contains the image data</param>
    /// <param name="streamFileName">file name of the image (this is only used for caching and not for loading the image data)</param>
    /// <param name="bitmapIO">IBitmapIO instance that is used to load the image (if not set, then the Scene.GpuDevice.DefaultBitmapIO is used)</param>
    /// <param name="samplerType">image sampler type - default value is Mirror</param>
    /// <param name="alphaClipThreshold">threshold value at which the pixels will not be drawn</param>
    /// <param name="useSceneCache">UseSceneCache=true supports sharing GpuImages between Scenes and SceneViews, but cannot cache materials when LoadInBackground is true (because the LoadDiffuseTexture method is called multiple times until the image is loaded)</param>
    /// <param name="useGpuDeviceCache">UseGpuDeviceCache=true supports sharing textures between different Scenes and SceneViews</param>
    /// <returns>GpuImage instance or null if image cannot be loaded</returns>
    public GpuImage? LoadDiffuseTexture(Scene scene, System.IO.Stream fileStream, string streamFileName, IBitmapIO? bitmapIO = null, CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror, float alphaClipThreshold = 0f, bool useSceneCache = false, bool useGpuDeviceCache = true)
    {
        ArgumentNullException.ThrowIfNull(scene);

        if (scene.GpuDevice is null)
            throw new ArgumentException("LoadDiffuseTexture with Scene can be called only after the Scene.GpuDevice has been initialized");

        return LoadDiffuseTextureSync(scene, scene.GpuDevice, streamFileName, fileStream, bitmapIO, samplerType, alphaClipThreshold, useSceneCache, useGpuDeviceCache, false);
    }

    /// <summary>
    /// Loads the diffuse texture from the specified file stream, using the specified VulkanDevice.
    /// </summary>
    /// <param name="gpuDevice">VulkanDevice instance</param>
    /// <param name="fileStream">file stream that contains the image data</param>
    /// <param name="streamFileName">file name of the image (this is only used for caching and not for loading the image data)</param>
    /// <param name="bitmapIO">IBitmapIO instance that is used to load the image (if not set, then the gpuDevice.DefaultBitmapIO is used)</param>
    /// <param name="samplerType">image sampler type - default value is Mirror</param>
    /// <param name="alphaClipThreshold">threshold value at which the pixels will not be drawn</param>
    /// <param name="useGpuDeviceCache">UseGpuDeviceCache=true supports sharing textures between different Scenes and SceneViews</param>
    /// <returns>GpuImage instance or null if image cannot be loaded</returns>
    public GpuImage? LoadDiffuseTexture(VulkanDevice gpuDevice, System.IO.Stream fileStream, string streamFileName, IBitmapIO? bitmapIO = null, CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror, float alphaClipThreshold = 0f, bool useGpuDeviceCache = true)
    {
        ArgumentNullException.ThrowIfNull(gpuDevice);

        return LoadDiffuseTextureSync(null, gpuDevice, streamFileName, fileStream, bitmapIO, samplerType, alphaClipThreshold, false, useGpuDeviceCache, false);
    }

    private GpuImage? LoadDiffuseTextureSync(Scene? scene, VulkanDevice? gpuDevice, string? textureFileName, System.IO.Stream? fileStream, IBitmapIO? bitmapIO,
        CommonSamplerTypes samplerType,
        float alphaClipThreshold,
        bool useSceneCache,
        bool useGpuDeviceCache,
        bool loadInBackground)
    {
        if (bitmapIO is null)
        {
            if (gpuDevice is not null)
                bitmapIO = gpuDevice.DefaultBitmapIO;
            else if(scene is not null && scene.GpuDevice is not null)
                bitmapIO = scene.GpuDevice.DefaultBitmapIO;
        }

        // Thrown outside the try block, so a missing bitmapIO reaches the caller instead of being
        // logged and turned into a null texture.
        if (bitmapIO is null)
            throw new ArgumentNullException(nameof(bitmapIO), "Cannot load texture because bitmapIO was not specified when calling LoadDiffuseTexture method and is not set to GpuDevice.DefaultBitmapIO property.");

        // Set before loading, so the DiffuseTexture setter picks up the new sampler type when it
        // fetches a sampler.
        DiffuseTextureSamplerType = samplerType;
        _alphaClipThreshold = alphaClipThreshold;

        try
        {
            if (fileStream is not null)
            {
                // The file name is the cache key. Without one, both caches are turned off for
                // stream loads.
                if (string.IsNullOrEmpty(textureFileName))
                {
                    useSceneCache = false;
                    useGpuDeviceCache = false;
                }

                // In background mode nothing is assigned here. LoadTextureAction assigns the image
                // once it is ready, so the value returned now is whatever texture was already set.
                if (loadInBackground)
                {
                    // The scene cache is used only when a Scene is passed. On that path the device
                    // cache is also requested.
                    if (useSceneCache && scene is not null)
                    {
                        TextureLoader.CreateTexture(fileStream, textureFileName!, scene, LoadTextureAction, bitmapIO, true, true, null, null);
                    }
                    else if (gpuDevice is not null)
                    {
                        TextureLoader.CreateTexture(fileStream, textureFileName!, gpuDevice, LoadTextureAction, bitmapIO, true, useGpuDeviceCache, null, null);
                    }
                }
                else
                {
                    if (useSceneCache && scene is not null)
                        DiffuseTexture = TextureLoader.CreateTexture(fileStream, textureFileName!, scene, bitmapIO, true, true, null);
                    else if (gpuDevice is not null)
                        DiffuseTexture = TextureLoader.CreateTexture(fileStream, textureFileName!, gpuDevice, bitmapIO, true, useGpuDeviceCache, null);
                }
            }
            else if (textureFileName is not null)
            {
                if (loadInBackground)
                {
                    if (useSceneCache && scene is not null)
                    {
                        TextureLoader.CreateTexture(textureFileName, scene, LoadTextureAction, bitmapIO, true, true, null, null);
                    }
                    else if (gpuDevice is not null)
                    {
                        TextureLoader.CreateTexture(textureFileName, gpuDevice, LoadTextureAction, bitmapIO, true, useGpuDeviceCache, null, null);
                    }
                }
                else
                {
                    if (useSceneCache && scene is not null)
                        DiffuseTexture = TextureLoader.CreateTexture(textureFileName, scene, bitmapIO, true, true, null);
                    else if (gpuDevice is not null)
                        DiffuseTexture = TextureLoader.CreateTexture(textureFileName, gpuDevice, bitmapIO, true, useGpuDeviceCache, null);
                }
            }
            else
            {
                // Neither a stream nor a file name was given, so the current texture is removed.
                DiffuseTexture = null;
            }
        }
        catch (Exception exc)
        {
            var logFullTypeName = this.GetType().FullName!;

            Log.Error?.Write(logFullTypeName, this.Id, $"Error loading diffuse texture: {exc.Message}", exc);

            DiffuseTexture = null;
        }

        // Applies texture defaults only when a texture is now assigned. For a background load this
        // is done in LoadTextureAction once the texture is ready.
        if (!loadInBackground)
            FreezeParametersIfLoadedSynchronously();

        return DiffuseTexture;
    }

    private void LoadTextureAction(GpuImage? gpuImage)
    {
        // A null image means the background load failed, and the current texture is kept.
        if (gpuImage is null)
            return;

        DiffuseTexture = gpuImage;

        FreezeParametersIfLoadedSynchronously();
    }

    // If diffuse texture is loaded synchronously (not in background), then all parameters are set immediately and can be overriden by the set values and bool values
    // On the other hand, if the texture was loaded in background, then the parameters are set after the texture is created and the upates are done in the LoadTextureAction method.
    private void FreezeParametersIfLoadedSynchronously()
    {
        // Without a texture there are no texture defaults to apply.
        if (DiffuseTexture is null)
            return;

        if (!_isDiffuseColorSet)
            _diffuseColor = Color3.White;

        // Written to the field directly, so no change notification or HasTransparency update is
        // raised for this reset.
        if (!_isOpacitySet)
            _opacity = 1f;

        if (!_isHasTransparencySet)
            OrHasTransparencyFromTexture(DiffuseTexture.HasTransparentPixels); // HasTransparency from texture can be changed when Opacity was set explicitly; the helper does not set _isHasTransparencySet to true


        // Runs after the DiffuseTexture setter has cleared ownership, so the loaded image is again
        // disposed with the material. Dispose still skips images that are scene- or device-cached.
        _isDiffuseTextureCreatedByMaterial = true; // Dispose diffuse texture when this material is disposed
    }


    #endregion


    #region AlphaClipThreshold
    /// <summary>
    /// Gets or sets the alpha clip threshold (value between 0 and 1) at which the pixels will not be drawn.
    /// This is used only when DiffuseTexture is set to a texture that has an alpha channel.
    /// <br />
    /// Default value is 0.
    /// </summary>
    public float AlphaClipThreshold
    {
        get => _alphaClipThreshold;
        set
        {
            if (_alphaClipThreshold == value)
                return;

            // Create and load methods write _alphaClipThreshold directly, so only this setter
            // raises a buffer change.
            _alphaClipThreshold = value;
            NotifyMaterialBufferChange();
        }
    }


    #endregion
    

    public bool IsTwoSided
    {
        get => _isTwoSided;
        set
        {
            if (_isTwoSided == value)
                return;

            _isTwoSided = value;
            // A change of two-sided drawing is raised as a complex change.
            NotifyMaterialComplexChange();
        }
    }

    #region Clone, GetDetailsText and Dispose
    /// <summary>
    /// Clone all data that is keps only in this class (this method is used in the Clone method).
    /// </summary>
    /// <remarks>
    /// This method is called by derived classes when Clone is called.
    /// </remarks>
    /// <returns>The cloned <see cref="StandardMaterialBase"/>.</returns>
    protected override ComponentBase CreateClone()
    {

        var clonedMaterial = (Material)base.CreateClone()!;

        // Only pending loads from a stream are affected. Clearing it on the clone leaves the
        // pending stream load with this material alone.
        if (_lazyLoadedTextureInfo is not null && _lazyLoadedTextureInfo.FileStream is not null)
        {
            Log.Warn?.Write(_nameForLog, this.Id, $"When cloning material with lazy loaded texture from a stream, the cloned material will not get the texture. To preserve the texture, initialize the material with GpuDevice so that the texture is fully created and then clone the material.");

            // We need to clear the _lazyLoadedTextureInfo
            // so that orginal material keeps the _lazyLoadedTextureInfo.
            // This will enable the cloned material that will be attached to a scene node and later in the scene the FileStream will be found.
            ((StandardMaterialBase)clonedMaterial)._lazyLoadedTextureInfo = null;
        }

        ((StandardMaterialBase)clonedMaterial)._isDiffuseTextureCreatedByMaterial = false; // the cloned material does not own the texture - so it is not allowed to dispose it
        return clonedMaterial;
    }


    public override void GetDetailsText(StringBuilder sb, bool showDirtyFlags = true, bool showVersion = true, bool showGpuHandles = false)
    {
        base.GetDetailsText(sb, showDirtyFlags, showVersion, showGpuHandles);

        // Color and opacity are printed when there is no texture or when they differ from the
        // texture defaults (White, opacity 1).
        if (DiffuseTexture is null || DiffuseColor != Color3.White || !MathUtils.IsOne(Opacity))
        {
            sb.Append($" Diffuse: {DiffuseColor.ToKnownColorString()}");

            if (!MathUtils.IsOne(Opacity) || HasTransparency)
                sb.Append($" Opacity: {Opacity} HasTransparency: {HasTransparency}");
        }

        if (DiffuseTexture is not null)
        {
            sb.Append($" DiffuseTexture: {DiffuseTexture.Width} x {DiffuseTexture.Height}");

            if (showGpuHandles)
            {
                // Native handles are printed as hexadecimal.
                sb.Append($" Image.Handle: {DiffuseTexture.Image.Handle:X}");
                sb.Append($" ImageView.Handle: {DiffuseTexture.ImageView.Handle:X}");
            }

            if (HasTransparency)
                sb.Append($" HasTransparency: true");

            // Falls back from Name to Source. The result is null when both are empty.
            var textureName = !string.IsNullOrEmpty(DiffuseTexture.Name)
                ? DiffuseTexture.Name
                : !string.IsNullOrEmpty(DiffuseTexture.Name)
                    ? DiffuseTexture.Name
                    : !string.IsNullOrEmpty(DiffuseTexture.Source)
                        ? DiffuseTexture.Source
                        : null;

            // A texture name equal to the material name is not repeated.
            if (textureName is not null && textureName != this.Name)
                sb.Append($" '{textureName}'"); // write quotes around so that full texture path can be read

            sb.Append($" SamplerType: {DiffuseTextureSamplerType}");
        }
        else if (_lazyLoadedTextureInfo is not null)
        {
            sb.Append($" DiffuseTexture to load: ");

            if (_lazyLoadedTextureInfo.TextureFileName is not null)
                sb.Append(_lazyLoadedTextureInfo.TextureFileName);
            else if (_lazyLoadedTextureInfo.RawImageData is not null)
                sb.Append($" RawImageData {_lazyLoadedTextureInfo.RawImageData.Width} x {_lazyLoadedTextureInfo.RawImageData.Height}");

            if (_lazyLoadedTextureInfo.FileStream is not null)
                sb.Append(" (from stream)");
        }
    }

    #endregion

    
    /// <summary>
    /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // Nothing is released once the Scene or its GpuDevice is disposed. This return also skips
        // base.Dispose.
        if (this.Scene is not null && (this.Scene.IsDisposed || (this.Scene.GpuDevice is not null && this.Scene.GpuDevice.IsDisposed)))
            return;

        var diffuseTexture = _diffuseTexture;
        if (diffuseTexture is not null)
        {
            // Note that also DiffuseTexture could have been set with create/load*Texture methods
            // but _isDiffuseTextureCreatedByMaterial was set to false at that moment if GpuImage was not created with load*Texture methods
            if (disposing && _isDiffuseTextureCreatedByMaterial && !diffuseTexture.IsDisposed && !diffuseTexture.IsDisposing && !diffuseTexture.IsSceneCached && !diffuseTexture.IsGpuDeviceCached)
            {
                diffuseTexture.Dispose(); // DiffuseTexture is set to null - through variable reference
                _isDiffuseTextureCreatedByMaterial = false;
            }
        }


        _diffuseTexture = null;

        _lazyLoadedTextureInfo = null;

        base.Dispose(disposing);
    }

    /// <summary>
    /// DisposeWithTexture method sets _isDiffuseTextureCreatedByMaterial to true and calls Dispose()
    /// </summary>
    public void DisposeWithTexture()
    {
        // Forces ownership, so even a manually assigned texture is disposed with the material,
        // unless it is cached or already disposed.
        _isDiffuseTextureCreatedByMaterial = true;

        CheckAndDispose(true);
    }
}
