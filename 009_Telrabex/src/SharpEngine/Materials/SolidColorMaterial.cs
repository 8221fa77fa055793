using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Materials;

/// <summary>
/// Encapsulates the StandardMaterialBase parameters that are relevant for SolidColorEffect (all parameters that are needed for colored materials, but do not need lights to render the material).
/// <para>
/// Used to specify flat colors for 3D objects.
/// </para>
/// </summary>
public class SolidColorMaterial : StandardMaterialBase,
                                  ISolidColorMaterial
{
    /// <summary>
    /// Gets a boolean value that tells the renderer whether a material can be rendered as a solid color.
    /// SolidColorMaterial return true for this property.
    /// </summary>
    public bool IsSolidColor => true;
    

    /// <summary>
    /// Constructor that sets the default material values.
    /// </summary>
    /// <param name="name">Optional material name</param>
    public SolidColorMaterial(string? name = null)
        : base(name)
    {
        // Every constructor resets the base values first, so the assignments that follow override
        // the defaults.
        ResetMaterialBase();
    }

    /// <summary>
    /// Constructor that sets the DiffuseColor
    /// </summary>
    /// <param name="diffuseColor">Diffuse color</param>
    /// <param name="name">Optional material name</param>
    public SolidColorMaterial(Color3 diffuseColor, string? name = null)
        : this(diffuseColor, 1.0f, name)
    {
    }

    /// <summary>
    /// Constructor that sets the DiffuseColor and Opacity
    /// </summary>
    /// <param name="diffuseColor">Diffuse color</param>
    /// <param name="opacity">Opacity</param>
    /// <param name="name">Optional material name</param>
    public SolidColorMaterial(Color3 diffuseColor, float opacity, string? name = null)
        : base(name)
    {
        ResetMaterialBase();

        DiffuseColor = diffuseColor;
        Opacity      = opacity;
    }

    /// <summary>
    /// Constructor that sets the DiffuseColor and Opacity from the diffuseColorWithAlpha
    /// </summary>
    /// <param name="diffuseColorWithAlpha">DiffuseColorWithAlpha</param>
    /// <param name="name">Optional material name</param>
    public SolidColorMaterial(Color4 diffuseColorWithAlpha, string? name = null)
        : base(name)
    {
        ResetMaterialBase();

        DiffuseColor = new Color3(diffuseColorWithAlpha.Red, diffuseColorWithAlpha.Green, diffuseColorWithAlpha.Blue);
        Opacity      = diffuseColorWithAlpha.Alpha;
        // Only this constructor derives transparency from the alpha. For example, alpha 0.5 gives
        // true and 1 gives false; the Color3 constructors leave it at the reset value.
        HasTransparency = Opacity < 1f;
    }


    /// <summary>
    /// Constructor that sets the DiffuseTexture to the specified textureImage
    /// </summary>
    /// <param name="textureImage">Diffuse texture image</param>
    /// <param name="samplerType">Sampler type</param>
    /// <param name="name">Optional material name</param>
    public SolidColorMaterial(GpuImage textureImage, CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror, string? name = null)
        : base(name)
    {
        ResetMaterialBase();
        
        DiffuseTexture = textureImage;
        // Set after the texture is assigned; samplerType defaults to Mirror.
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
    public SolidColorMaterial(string textureFileName, IBitmapIO? bitmapIO = null, CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror,
                              float alphaClipThreshold = 0f, Color4? initialDiffuseColor = null, bool loadInBackground = false, string? name = null)
        : base(name)
    {
        ResetMaterialBase();
        
        // Set before loading, so the load uses the requested sampler type.
        DiffuseTextureSamplerType = samplerType;

        // Set white DiffuseColor if initialDiffuseColor is not defined
        if (initialDiffuseColor != null)
            SetDiffuseColorAndOpacity(initialDiffuseColor.Value.ToColor3(), initialDiffuseColor.Value.Alpha);
        else
            SetWhiteDiffuseColor();

        // With loadInBackground the texture may arrive after the constructor returns. Until then
        // only the diffuse color set above applies.
        LoadDiffuseTexture(textureFileName, bitmapIO, samplerType, alphaClipThreshold, UseSceneCacheForTextures, UseGpuDeviceCacheForTextures, loadInBackground);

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
    public SolidColorMaterial(System.IO.Stream fileStream, string? streamFileName, IBitmapIO? bitmapIO = null, CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror,
                              float alphaClipThreshold = 0f, string? name = null)
        : base(name)
    {
        ResetMaterialBase();

        DiffuseTextureSamplerType = samplerType;

        SetWhiteDiffuseColor();

        // Stream loads always run in the foreground.
        LoadDiffuseTexture(fileStream, streamFileName, bitmapIO, samplerType, alphaClipThreshold, UseSceneCacheForTextures, UseGpuDeviceCacheForTextures, loadInBackground: false);

        // If name is not set, then use the file name as the material name
        if (name == null && streamFileName != null)
            Name = System.IO.Path.GetFileName(streamFileName);
    }



    /// <summary>
    /// OnInitializeSceneResources is called when the material is used in a scene.
    /// It sets GpuDevice property and it also calls the CreateSharedResources method.
    /// </summary>
    /// <param name="scene">current Scene object</param>
    /// <param name="gpuDevice">current GPU device</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // Keeps an effect that was assigned before the material joined a scene.
        if (Effect == null)
            Effect = scene.EffectsManager.GetDefault<Effects.SolidColorEffect>();
        
        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    /// <inheritdoc cref="Material.CreateClone" />
    protected override ComponentBase CreateClone()
    {
        return (SolidColorMaterial)base.CreateClone(); // keep this in a separate line - we need to break the execution to the derived classes before InitializeSceneResources method is called
    }
}
