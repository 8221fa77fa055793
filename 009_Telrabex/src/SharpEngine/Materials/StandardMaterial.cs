using System;
using System.IO;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Materials;

/// <summary>
/// Encapsulates the StandardMaterialBase parameters and enables setting SpecularColor and SpecularPower that are used when rendering with LightModels that support Specular parameters (like the BlinnPhongLightModel).
/// </summary>
public class StandardMaterial : StandardMaterialBase, ISpecularMaterial, IEmissiveMaterial
{
    private float         _specularPower;
    private Color3        _emissiveColor;

    /// <summary>
    /// White by default. SpecularPower 0 still keeps specular lighting off.
    /// </summary>
    private Color3        _specularColor = Color3.White;


    /// <summary>
    /// Constructor that sets the default material values (SpecularPower is 0).
    /// </summary>
    /// <param name="name">Optional material name</param>
    public StandardMaterial(string? name = null)
        : base(name)
    {
        // Every constructor runs SetupDefaultValues first, so the assignments that follow override
        // the defaults.
        SetupDefaultValues(null);
    }

    /// <summary>
    /// Constructor that sets the DiffuseColor and default SpecularPower
    /// </summary>
    /// <param name="diffuseColor">Diffuse color</param>
    /// <param name="name">Optional material name</param>
    public StandardMaterial(Color3 diffuseColor, string? name = null)
        : this(diffuseColor, 1.0f, name)
    {
    }

    /// <summary>
    /// Constructor that sets the DiffuseColor, Opacity and default SpecularPower
    /// </summary>
    /// <param name="diffuseColor">Diffuse color</param>
    /// <param name="opacity">Opacity</param>
    /// <param name="name">Optional material name</param>
    public StandardMaterial(Color3 diffuseColor, float opacity, string? name = null)
        : base(name)
    {
        SetupDefaultValues(null);

        DiffuseColor = diffuseColor;
        Opacity      = opacity;
    }

    /// <summary>
    /// Constructor that sets the DiffuseColor, Opacity and SpecularPower
    /// </summary>
    /// <param name="diffuseColor">Diffuse color</param>
    /// <param name="opacity">Opacity</param>
    /// <param name="specularPower">Specular power</param>
    /// <param name="name">Optional material name</param>
    public StandardMaterial(Color3 diffuseColor, float opacity, float specularPower, string? name = null)
        : base(name)
    {
        SetupDefaultValues(null);

        DiffuseColor = diffuseColor;
        Opacity      = opacity;

        // Set explicitly, so a custom specularPower is always paired with White.
        SpecularColor = Color3.White;
        SpecularPower = specularPower;
    }

    /// <summary>
    /// Constructor that sets the DiffuseColor and Opacity from the diffuseColorWithAlpha and the default SpecularPower
    /// </summary>
    /// <param name="diffuseColorWithAlpha">DiffuseColorWithAlpha</param>
    /// <param name="name">Optional material name</param>
    public StandardMaterial(Color4 diffuseColorWithAlpha, string? name = null)
        : base(name)
    {
        SetupDefaultValues(null);

        DiffuseColor = new Color3(diffuseColorWithAlpha.Red, diffuseColorWithAlpha.Green, diffuseColorWithAlpha.Blue);
        Opacity      = diffuseColorWithAlpha.Alpha;
        
        // Only this constructor derives transparency from the alpha. For example, alpha 0.5 gives
        // true; the Color3 constructors leave it at the reset value.
        HasTransparency = Opacity < 1;
    }


    /// <summary>
    /// Constructor that sets the DiffuseTexture to the specified textureImage and the default SpecularPower
    /// </summary>
    /// <param name="textureImage">Diffuse texture image</param>
    /// <param name="samplerType">Sampler type</param>
    /// <param name="name">Optional material name</param>
    public StandardMaterial(GpuImage textureImage, CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror, string? name = null)
        : base(name)
    {
        SetupDefaultValues(null);
        
        DiffuseTexture = textureImage;
        DiffuseTextureSamplerType = samplerType;

        // Transparency follows the texture's own pixels.
        HasTransparency = textureImage.HasTransparentPixels;

        // White, so the texture colors are not tinted.
        SetWhiteDiffuseColor();
    }

    /// <summary>
    /// Constructor that loads the diffuse texture from the specified file name
    /// </summary>
    /// <param name="textureFileName">File name with the material diffuse texture</param>
    /// <param name="bitmapIO">Optional bitmap loader</param>
    /// <param name="samplerType">DiffuseTexture sampler type</param>
    /// <param name="alphaClipThreshold">Optional alpha cliping threshold</param>
    /// <param name="initialDiffuseColor">Optional initial diffuse color</param>
    /// <param name="loadInBackground">Boolean value to specify whether we load the texture in background thread</param>
    /// <param name="name">Optional material name</param>
    public StandardMaterial(string textureFileName, IBitmapIO? bitmapIO = null, CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror,
                            float alphaClipThreshold = 0f, Color4? initialDiffuseColor = null, bool loadInBackground = false, string? name = null)
        : base(name)
    {
        SetupDefaultValues(initialDiffuseColor);

        if (initialDiffuseColor != null)
        {
            SetDiffuseColorAndOpacity(initialDiffuseColor.Value.ToColor3(), initialDiffuseColor.Value.Alpha);
        }

        // Set before the texture load, so the load uses the requested sampler type.
        DiffuseTextureSamplerType = samplerType;

        // Set white DiffuseColor if initialDiffuseColor is not defined
        if (initialDiffuseColor == null)
            SetWhiteDiffuseColor();

        // With loadInBackground the texture may arrive after the constructor returns.
        LoadDiffuseTexture(textureFileName: textureFileName,
                           bitmapIO: bitmapIO,
                           samplerType: samplerType,
                           alphaClipThreshold: alphaClipThreshold,
                           useSceneCache: UseSceneCacheForTextures,
                           useGpuDeviceCache: UseGpuDeviceCacheForTextures,
                           loadInBackground: loadInBackground);

        // If name is not set, then use the file name as the material name
        if (name == null)
            Name = System.IO.Path.GetFileName(textureFileName);
    }

    /// <summary>
    /// Constructor that loads the diffuse texture from the specified stream
    /// </summary>
    /// <param name="fileStream">Stream from fiel name with the material diffuse texture</param>
    /// <param name="streamFileName">Original FileName (can be null)</param>
    /// <param name="bitmapIO">Optional bitmap loader</param>
    /// <param name="samplerType">DiffuseTexture sampler type</param>
    /// <param name="alphaClipThreshold">Optional alpha cliping threshold</param>
    /// <param name="name">Optional material name</param>
    public StandardMaterial(Stream fileStream, string? streamFileName, IBitmapIO? bitmapIO = null, CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror,
                            float alphaClipThreshold = 0f, string? name = null)
        : base(name)
    {
        SetupDefaultValues(null);

        DiffuseTextureSamplerType = samplerType;

        SetWhiteDiffuseColor();

        // Stream loads always run in the foreground.
        LoadDiffuseTexture(fileStream, streamFileName, bitmapIO, samplerType, alphaClipThreshold, UseSceneCacheForTextures, UseGpuDeviceCacheForTextures, loadInBackground: false);

        // If name is not set, then use the file name as the material name
        if (name == null && streamFileName != null)
            Name = System.IO.Path.GetFileName(streamFileName);
    }


    /// <summary>
    /// OnInitializeSceneResources is called when the material is used in a scene.<br/>
    /// It sets GpuDevice property and it also calls the CreateSharedResources method.
    /// </summary>
    /// <param name="scene">current Scene object</param>
    /// <param name="gpuDevice">current GPU device</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // Keeps a preassigned effect; otherwise the effects manager supplies its standard effect.
        if (Effect == null)
            Effect = scene.EffectsManager.GetStandardEffect();

        base.OnInitializeSceneResources(scene, gpuDevice);
    }


    /// <summary>
    /// Resets the base first so that everything set below starts from the defaults.
    /// </summary>
    private void SetupDefaultValues(Color4? initialDiffuseColor)
    {
        ResetMaterialBase();

        if (initialDiffuseColor != null)
        {
            SetDiffuseColorAndOpacity(initialDiffuseColor.Value.ToColor3(), initialDiffuseColor.Value.Alpha);
        }

        SpecularColor = Color3.White;
        // Power 0 makes HasSpecularColor false, so a new material has no specular lighting until a
        // power above 0 is set.
        SpecularPower = 0;

        // Black means no emissive contribution and hides it in GetDetailsText.
        EmissiveColor = Color3.Black;
    }


    /// <summary>
    /// Gets a boolean value indicating whether we need to calculate Specular lighting for the material or not.
    /// This propery returns true if SpecularColor is set and the SpecularPower is not 0.
    /// </summary>
    public bool HasSpecularColor => SpecularPower > 0 && SpecularColor != Color3.Black;

    /// <summary>
    /// Gets or sets the SpecularColor that is used in the Standard lighting model.
    /// </summary>
    public Color3 SpecularColor
    {
        get => _specularColor;
        set
        {
            if (value == _specularColor) 
                return;

            _specularColor = value;
            // Specular values only change material buffer data, so the lighter buffer notification
            // is raised.
            NotifyMaterialBufferChange();
        }
    }

    /// <summary>
    /// Gets or sets the SpecularPower that is used in the Standard lighting model.
    /// </summary>
    public float SpecularPower
    {
        get => _specularPower;
        set
        {
            if (value == _specularPower) 
                return;

            _specularPower = value;
            NotifyMaterialBufferChange();
        }
    }

    /// <summary>
    /// Gets or sets the EmissiveColor (usually this is not used and it is set to Black)
    /// </summary>
    public Color3 EmissiveColor
    {
        get => _emissiveColor;
        set
        {
            if (value == _emissiveColor) 
                return;

            NotifyMaterialBufferChange();
            _emissiveColor = value;
        }
    }

    /// <summary>
    /// Sets the SpecularColor and SpecularPower to the specified values and returns this
    /// </summary>
    /// <param name="specularColor">Specular color</param>
    /// <param name="specularPower">Specular power</param>
    /// <returns>Returns this StandardMaterial</returns>
    public StandardMaterial SetSpecular(Color3 specularColor, float specularPower)
    {
        // Returns this so that calls can be chained after a constructor.
        SpecularColor = specularColor;
        SpecularPower = specularPower;
        return this;
    }

    /// <summary>
    /// Sets the SpecularColor to White and new SpecularPower and returns this
    /// </summary>
    /// <param name="specularPower">Specular power</param>
    /// <returns>Returns this StandardMaterial</returns>
    public StandardMaterial SetSpecular(float specularPower)
    {
        SpecularColor = Color3.White;
        SpecularPower = specularPower;
        return this;
    }

    /// <summary>
    /// Sets the Opacity and returns this
    /// </summary>
    /// <param name="opacity">Opacity</param>
    /// <returns>Returns this StandardMaterial</returns>
    public StandardMaterial SetOpacity(float opacity)
    {
        Opacity = opacity;
        return this;
    }

    /// <inheritdoc cref="Material.GetDetailsText" />
    public override void GetDetailsText(StringBuilder sb, bool showDirtyFlags = true, bool showVersion = true, bool showGpuHandles = false)
    {
        base.GetDetailsText(sb, showDirtyFlags, showVersion, showGpuHandles);

        // The same test as HasSpecularColor, so specular values are listed only when they take
        // effect.
        if (SpecularColor != Color3.Black && SpecularPower > 0)
            sb.AppendFormat(" Specular: {0}, Power: {1:0.0}", SpecularColor.ToKnownColorString(), SpecularPower);

        // Black, the default, is omitted from the details text.
        if (EmissiveColor != Color3.Black)
            sb.AppendFormat(" EmissiveColor: {0}", EmissiveColor.ToKnownColorString());
    }
}
