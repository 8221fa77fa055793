using System;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Materials;

/// <summary>
/// PixelMaterial is used to specify how pixels (or points) are rendered to the screen.
/// PixelMaterial can be used only in models that have defined positions - this is usually a PointMesh object.
/// </summary>
public class PixelMaterial : Material, IPixelMaterial, IVertexColorMaterial, ITransparentMaterial, IVertexScaleMaterial, IDiffuseTextureMaterial, IAlphaPreMultipliedMaterial
{
    /// <summary>
    /// Gets or sets the PixelColor (that the PixelMaterial will use to render the pixels).
    /// </summary>
    public Color4 PixelColor
    {
        get => _pixelColor;
        set
        {
            // Set before the equality check, so even assigning the current color marks it as
            // specified; after that, assigning PixelSizes or DiffuseTexture no longer replaces the
            // color with white.
            _isPixelColorSpecified = true;

            if (value == _pixelColor)
                return;

            _pixelColor = value;

            NotifyMaterialChange();
        }
    }

    /// <summary>
    /// Gets or sets the size (width and height) of the pixel.
    /// </summary>
    public float PixelSize
    {
        get => _pixelSize;
        set
        {
            if (value == _pixelSize)
                return;

            _pixelSize = value;

            NotifyMaterialChange();
        }
    }

    /// <summary>
    /// Gets or sets the individual colors for each pixel (when using this, define the PointMesh.Colors).
    /// </summary>
    public Color4[]? PixelColors
    {
        get => _pixelColors;
        set
        {
            // Reference comparison only. Assigning the same array after editing its elements does
            // nothing; call UpdatePixelColors to rebuild the buffer.
            if (_pixelColors == value)
                return;

            _pixelColors = value;

            // Without a Scene the buffer is created later, in OnInitializeSceneResources.
            if (Scene != null)
                UpdatePixelColors();
        }
    }

    /// <summary>
    /// Gets an optional vertex color buffer with per vertex color values that are used instead of the materials PixelColors
    /// </summary>
    public GpuBuffer VertexColorsBuffer
    {
        get => _vertexColorsBuffer;
        private set => _vertexColorsBuffer = value;
    }

    /// <summary>
    /// Gets or sets the boolean that determines whether the colors from the PixelColor or PixelColors
    /// should be considered as pre-multiplied alpha colors or not.
    /// The default value is <c>false</c> which means that the colors are not pre-multiplied.
    /// </summary>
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
    /// (of type bool) get or sets the boolean that indicates whether the rendered pixels can have transparent parts.
    /// It is not recommended to set this property if point base scene primitives (like PointMesh) are used. This is because transparent objects need to be sorted first and this is very performance consuming and it is even not guaranteed that they will be rendered correctly.
    /// </summary>
    public bool HasTransparency
    {
        get => _hasTransparency;
        set
        {
            // Set before the equality check, so any assignment counts as an explicit choice. From
            // then on, the texture and the per-pixel colors no longer derive transparency
            // automatically.
            _hasTransparencyWasChanged = true;

            if (value == _hasTransparency)
                return;

            _hasTransparency = value;

            NotifyMaterialComplexChange();
        }
    }

    /// <summary>
    /// Gets or sets the individual pixel sizes (when using this, define the PointMesh.CustomInstanceBuffer with first parameter of float with pixel size).
    /// </summary>
    public float[]? PixelSizes
    {
        get => _pixelsScales;
        set
        {
            // Reference comparison only; after editing the array in place, call UpdatePixelSizes.
            if (_pixelsScales == value)
                return;

            _pixelsScales = value;

            // Only a color that was never specified is turned white. It is stored without a change
            // notification.
            if (!_isPixelColorSpecified)
            {
                _pixelColor = Colors.White;
            }

            if (Scene != null)
                UpdatePixelSizes();
        }
    }

    /// <summary>
    /// Gets an optional vertex scale buffer with per vertex color values that are used instead of the materials PixelSizes.
    /// </summary>
    public GpuBuffer VertexScaleBuffer
    {
        get => _vertexScaleBuffer;
        private set => _vertexScaleBuffer = value;
    }

    /// <summary>
    /// Gets the source of the texture (if specified).
    /// </summary>
    public string? TextureSource
    {
        get
        {
            if (_diffuseTexture != null)
                return _diffuseTexture.Source;

            return null;
        }
    }

    /// <summary>
    /// Gets or sets the DiffuseTexture that is used in shader to multiply with the Final pixel color.
    /// </summary>
    public GpuImage? DiffuseTexture
    {
        get
        {
            if (_diffuseTexture != null)
                return _diffuseTexture;

            return null;
        }
        set
        {
            // Same instance: returning here avoids subscribing the Disposing handler a second
            // time.
            if (ReferenceEquals(_diffuseTexture, value))
                return;

            // always remove the old assigned GpuImage
            if (_diffuseTexture != null)
                _diffuseTexture.Disposing -= OnDiffuseTextureDisposing;

            _diffuseTexture = value;

            if (value != null)
            {
                // The field is cleared before throwing. After this exception the material has no
                // texture, and the previous one is already unsubscribed.
                if (value.IsDisposed)
                {
                    _diffuseTexture = null; // undo _diffuseTexture assignment to prevent setting property that is already disposed

                    throw new ObjectDisposedException($"Cannot assign a disposed {nameof(GpuImage)} ({value}).");
                }

                // to make sure the GpuImage is created with the same GpuDevice as this Material
                if (Scene != null && Scene.GpuDevice != null)
                {
                    if (!ReferenceEquals(Scene.GpuDevice, value.GpuDevice))
                    {
                        _diffuseTexture = null; // undo _diffuseTexture assignment

                        throw new ArgumentException($"Cannot use {nameof(GpuImage)} because it was created by a different GpuDevice that is used by this Material.");
                    }

                    if (Scene != null && Scene.GpuDevice != null)
                        Scene.GpuDevice.CheckIsOnMainThread("DiffuseTexture must not be assigned from the background thread. Use Async methods in the TextureLoader to load the texture in the background thread and then assign the loaded GpuImage in the UI thread.");
                }

                // Raises a diagnostic warning if this image is disposed while it is still
                // assigned.
                value.Disposing += OnDiffuseTextureDisposing;

                // "|=" can only turn transparency on, never off. Assigning through the property
                // also sets _hasTransparencyWasChanged, so only the first texture assigned this
                // way can switch it on.
                if (!_hasTransparencyWasChanged)
                    HasTransparency |= value.HasTransparentPixels;
            }

            // White leaves the multiplied texture colors unchanged. A color given through
            // PixelColor or a single-color constructor is kept.
            if (!_isPixelColorSpecified)
            {
                _pixelColor = Color4.White;
            }

            // Raised also when the texture is set to null, because the texture binding changes
            // either way.
            NotifyMaterialComplexChange();
        }
    }

    /// <summary>
    /// Gets the GpuSampler that is used to get the pixels from the DiffuseTexture.
    /// <para>
    /// You can also define a new GpuSampler and then assign it with the SetDiffuseTextureSampler method.
    /// </para>
    /// </summary>
    public GpuSampler? DiffuseTextureSampler
    {
        get => _diffuseTextureSampler;
        private set => _diffuseTextureSampler = value;
    }

    /// <summary>
    /// Gets or sets the CommonSamplerTypes that is used to specify a sampler that will be used when sampling colors from the DiffuseTexture assigned to this PixelMaterial.
    /// The default value is CommonSamplerTypes.ClampNoInterpolation
    /// </summary>
    public CommonSamplerTypes DiffuseTextureSamplerType
    {
        get => _diffuseTextureSamplerType;
        set
        {
            if (_diffuseTextureSamplerType == value)
                return;

            _diffuseTextureSamplerType = value;

            // Other has no factory sampler; it is set only by SetDiffuseTextureSampler. Without a
            // scene only the type is stored and no sampler is fetched.
            if ((Scene != null) && (Scene.GpuDevice != null) && (value != CommonSamplerTypes.Other))
            {
                DiffuseTextureSampler = Scene.GpuDevice.SamplerFactory.GetSampler(value);
                NotifyMaterialComplexChange();
            }
        }
    }

    /// <summary>
    /// Gets or sets the AlphaTestThreshold value that is used to determine whether a pixel is rendered if DiffuseTexture is used. 
    /// Default value is 0.5 - all pixels with alpha value above 0.5 are rendered.
    /// </summary>
    public float AlphaClipThreshold
    {
        get => _alphaClipThreshold;
        set
        {
            if (value == _alphaClipThreshold)
                return;

            _alphaClipThreshold = value;

            NotifyMaterialBufferChange();
        }
    }

    private Color4 _pixelColor;
    private bool _isPixelColorSpecified;
    private float _pixelSize;
    private Color4[]? _pixelColors;
    private GpuBuffer? _vertexColorsBuffer;

    private bool _isPreMultipliedAlphaColor;

    private bool _hasTransparency;
    private bool _hasTransparencyWasChanged;

    private float[]? _pixelsScales;
    private GpuBuffer? _vertexScaleBuffer;

    private GpuImage? _diffuseTexture;
    private GpuSampler? _diffuseTextureSampler;

    private CommonSamplerTypes _diffuseTextureSamplerType = CommonSamplerTypes.ClampNoInterpolation;
    private float _alphaClipThreshold = 0.5f;


    private static readonly string _className = typeof(PixelMaterial).FullName;


    /// <summary>
    /// Sets a custom GpuSampler that is used to get the pixels from the DiffuseTexture.
    /// When null is specified, then the DiffuseTextureSamplerType is set to Mirror.
    /// </summary>
    /// <param name="gpuSampler">GpuSampler or null</param>
    public void SetDiffuseTextureSampler(GpuSampler? gpuSampler)
    {
        // With null, only the Mirror type is recorded and DiffuseTextureSampler becomes null; no
        // factory sampler is fetched here.
        if (gpuSampler == null)
        {
            _diffuseTextureSamplerType = CommonSamplerTypes.Mirror;
        }
        else
        {
            // The device match is checked only when the scene already has a device.
            if (Scene != null && Scene.GpuDevice != null && !ReferenceEquals(Scene.GpuDevice, gpuSampler.GpuDevice))
                throw new ArgumentException("Cannot use the specified gpuSampler because it was created by a different GpuDevice that is used by this Material.", nameof(gpuSampler));

            _diffuseTextureSamplerType = CommonSamplerTypes.Other;
        }

        DiffuseTextureSampler = gpuSampler;

        NotifyMaterialComplexChange();
    }

    /// <summary>
    /// Called when the assigned DiffuseTexture is being disposed.
    /// </summary>
    /// <param name="sender">GpuImage that is being disposed</param>
    /// <param name="disposing">Indicates that the Dispose method were called directly and not by a finalizer</param>
    protected virtual void OnDiffuseTextureDisposing(object? sender, bool disposing)
    {
        // On the finalizer path this material is not touched.
        if (!disposing)
            return;

        var gpuImage = sender as GpuImage;

        // Warns only when the image being disposed is still the assigned texture.
        if (gpuImage != null && ReferenceEquals(gpuImage, _diffuseTexture))
        {
            string finalizerText = disposing ? "" : "from finalizer ";

            DisposeDiagnostics.HandleWarning($"Disposing {finalizerText}GpuImage (id: {gpuImage.Id}; name: '{gpuImage.Name ?? "<null>"}') that is still assigned to {GetType().Name} (id: {Id}; name: '{Name ?? "<null>"}'). It is highly recommended to unassigned the GpuTexture from all used materials before it is disposed.",
                                             EngineRuntimeOptions.DisposingAssignedMaterial,
                                             "DisposingAssignedMaterial",
                                             gpuImage.Id,
                                             null);

            // Only the handler is removed; the _diffuseTexture field still refers to the image.
            gpuImage.Disposing -= OnDiffuseTextureDisposing;

            NotifyMaterialComplexChange();
        }
    }


    /// <summary>
    /// Constructor that sets the Black color with pixel size 1
    /// </summary>
    /// <param name="name">Optional name</param>
    public PixelMaterial(string? name = null)
        : this(Color4.Black, 1f, name)
    {
    }

    /// <summary>
    /// Constructor that sets the specified color and pixelSize
    /// </summary>
    /// <param name="pixelColor">Pixel color</param>
    /// <param name="pixelSize">Pixel size - the value defines the width and height of the pixel - the default value is 1 (which means that 1 pixel will be rendered as 1x1 pixel)</param>
    /// <param name="name">Optional name</param>
    public PixelMaterial(Color4 pixelColor, float pixelSize = 1f, string? name = null)
        : base(name)
    {
        _pixelColor      = pixelColor;
        _pixelSize       = pixelSize;
        // Marks the color as specified, even the Black from the parameterless constructor. Later
        // PixelSizes or DiffuseTexture assignments therefore keep it.
        _isPixelColorSpecified = true;
    }

    /// <summary>
    /// Constructor that sets the individual pixel colors
    /// </summary>
    /// <param name="pixelColors">Pixel colors</param>
    /// <param name="hasTransparentColors">Indicates whether the pixelColors array has some transparent colors in it</param>
    /// <param name="pixelSize">Pixel size - the value defines the width and height of the pixel - the default value is 1 (which means that 1 pixel will be rendered as 1x1 pixel)</param>
    /// <param name="name">Optional name</param>
    public PixelMaterial(Color4[] pixelColors, bool hasTransparentColors, float pixelSize = 1f, string? name = null)
        : base(name)
    {
        // _isPixelColorSpecified stays false, so White remains the base color that the per-pixel
        // colors replace.
        _pixelColor = Color4.White;
        _pixelSize = pixelSize;
        _pixelColors = pixelColors;

        _hasTransparency = hasTransparentColors;
        // The caller's transparency flag wins; CreateVertexColorsGpuBuffer will not recompute it
        // from the colors.
        _hasTransparencyWasChanged = true;
    }


    /// <summary>
    /// Constructor that sets the individual pixels sizes and optional pixel colors
    /// </summary>
    /// <param name="pixelColors">Pixel colors</param>
    /// <param name="pixelSizes">Pixel sizes</param>
    /// <param name="hasTransparentColors">Indicates whether the pixelColors array has some transparent colors in it</param>
    /// <param name="name">Optional name</param>
    public PixelMaterial(Color4[] pixelColors, float[] pixelSizes, bool hasTransparentColors, string? name = null)
        : base(name)
    {
        _pixelColor = Color4.White;
        _pixelSize = 1; // default value
        _pixelsScales = pixelSizes;
        _pixelColors = pixelColors;

        _hasTransparency = hasTransparentColors;
        _hasTransparencyWasChanged = true;
    }


    /// <summary>
    /// OnInitializeSceneResources is called when the material is used in a scene.
    /// It sets GpuDevice property and it also calls the CreateSharedResources method.
    /// </summary>
    /// <param name="scene">current Scene object</param>
    /// <param name="gpuDevice">current gpu device</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // Keeps an effect that was assigned before the material joined a scene.
        if (Effect == null)
            Effect = scene.EffectsManager.GetDefault<PixelEffect>();

        // GPU buffers are created only for arrays that were given. Null arrays leave the buffer
        // properties null.
        if (_pixelColors != null)
            CreateVertexColorsGpuBuffer();


        if (_pixelsScales != null)
            CreateVertexScaleGpuBuffer();

        base.OnInitializeSceneResources(scene, gpuDevice);
    }


    /// <summary>
    /// Forces to recreate the VertextColorBuffer with current PixelColors (that are still the same object).
    /// </summary>
    public void UpdatePixelColors()
    {
        // Rebuilds from the current array contents. Use this after editing the elements of the
        // same array in place.
        CreateVertexColorsGpuBuffer();

        NotifyMaterialComplexChange();

        base.Update();
    }


    /// <summary>
    /// When PixelSizes are used, then we need to recreate the VertexScaleBuffer with the new generated SIMD values.
    /// Only if the vertex scale has changed (not the pixel color or texture), then only this method needs to be called.
    /// </summary>
    public void UpdatePixelSizes()
    {
        CreateVertexScaleGpuBuffer();

        NotifyMaterialComplexChange();

        base.Update();
    }

    /// <summary>
    /// Loops through all colors and determines whether any of them has alpha transparency
    /// </summary>
    public void UpdatePixelColorsTransparency()
    {
        // A null or empty array gives false. The result is written to the field directly: no
        // change notification is raised, and _hasTransparencyWasChanged is left unchanged.
        bool hasTransparency = false;

        if (_pixelColors != null)
        {
            for (var i = 0; i < _pixelColors.Length; i++)
            {
                // Any alpha below 1 counts. For example, alpha 0.99 makes the material
                // transparent.
                if (_pixelColors[i].Alpha < 1)
                {
                    hasTransparency = true;
                    break;
                }
            }
        }

        _hasTransparency = hasTransparency;
    }


    private void CreateVertexColorsGpuBuffer()
    {
        // Requires scene resources; both callers reach this only once a Scene exists.
        CheckIfInitialized();

        // The old buffer is disposed first, so a null or empty array leaves VertexColorsBuffer
        // null.
        DisposeVertexColorsBuffer();


        // Transparency is derived from the colors only until HasTransparency has been assigned or
        // a constructor set it.
        if (!_hasTransparencyWasChanged)
        {
            UpdatePixelColorsTransparency();
        }


        if (_pixelColors == null || _pixelColors.Length == 0 || Scene!.GpuDevice == null)
            return;
        
        // One Color4 per point.
        VertexColorsBuffer = Scene.GpuDevice.CreateBuffer<Color4>(_pixelColors, BufferUsageFlags.VertexBuffer, isDeviceLocal: true, canUseBatchStagingDataUpload: true,
                                                                  "PixelMaterial-VertexColorsBuffer");
    }

    private void CreateVertexScaleGpuBuffer()
    {
        CheckIfInitialized();

        DisposeVertexScaleBuffer();

        // Null, empty or no device: no buffer is created, so VertexScaleBuffer stays null.
        if (_pixelsScales == null || _pixelsScales.Length == 0 || Scene!.GpuDevice == null)
            return;

        // One float size per point.
        VertexScaleBuffer = Scene.GpuDevice.CreateBuffer<float>(_pixelsScales, BufferUsageFlags.VertexBuffer, isDeviceLocal: true, canUseBatchStagingDataUpload: true,
                                                                "PixelMaterial-VertexSizesBuffer");
    }

    /// <summary>
    /// A method that can be overriden by the derived class to modify the effect change behavior
    /// </summary>
    /// <param name="oldEffect">Previous effect</param>
    /// <param name="newEffect">Newly assigned effect</param>
    /// <returns>Returns true if the effect change should proceed, false otherwise</returns>
    protected override bool OnEffectChanged(Effect oldEffect, Effect newEffect)
    {
        // Returning false keeps the previous effect; only PixelEffect can render this material.
        if (newEffect is PixelEffect)
            return true;

        // A null newEffect also ends up here and is logged as "<null>".
        Log.Warn?.Write(_className, this.Id, $"PixelMaterial's effect change prevented because only {nameof(PixelEffect)} can be used to render {nameof(PixelMaterial)}, but {newEffect?.GetType().Name ?? "<null>"} was used.");
        return false;
    }

    /// <inheritdoc cref="Material.ToString" />
    public override string ToString()
    {
        return $"{nameof(PixelMaterial)} ({Id}) '{Name ?? ""}': PixelColor: {PixelColor.ToKnownColorString()}, PixelSize: {PixelSize}" +
              (_pixelColors is {Length: > 0} ? " with PixelColors" : "") +
              (_pixelsScales is {Length: > 0} ? " with PixelSizes" : "");
    }

    private void DisposeVertexColorsBuffer()
    {
        if (VertexColorsBuffer != null)
        {
            // Skips a buffer that was already disposed elsewhere, so Dispose is never called
            // twice.
            if (!VertexColorsBuffer.IsDisposed && !VertexColorsBuffer.IsDisposing)
                VertexColorsBuffer.Dispose();

            // The reference is cleared even when the buffer was already disposed.
            VertexColorsBuffer = null;
        }
    }

    private void DisposeVertexScaleBuffer()
    {
        if (VertexScaleBuffer != null)
        {
            if (!VertexScaleBuffer.IsDisposed && !VertexScaleBuffer.IsDisposing)
                VertexScaleBuffer.Dispose();

            VertexScaleBuffer = null;
        }
    }


    /// <summary>
    /// Dispose GPU resources
    /// </summary>
    /// <param name="disposing">Indicates that the Dispose method were called directly and not by a finalizer</param>
    protected override void Dispose(bool disposing)
    {
        // Base resources are released first. On the finalizer path the vertex buffers are left
        // untouched.
        base.Dispose(disposing);

        if (disposing)
        {
            DisposeVertexColorsBuffer();
            DisposeVertexScaleBuffer();
        }
    }
}
