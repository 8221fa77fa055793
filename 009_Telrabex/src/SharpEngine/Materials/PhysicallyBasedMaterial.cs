using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Materials;

/// <summary>
/// A PBR material that implements Cook-Torrance BRDF and supports Image-Based Lighting through diffuse irradiance map and specular environment map.
/// </summary>
public class PhysicallyBasedMaterial : Material, IPhysicallyBasedMaterial
{
    private Common.Color4 _baseColor = Common.Color4.White;
    private float         _metalness = 1.0f;
    private float         _roughness = 1.0f;
    private float         _ambientOcclusionFactor = 1.0f;

    private readonly List<TextureMapInfo>                    _textureMaps;
    private readonly ReadOnlyCollection<TextureMapInfo>      _readOnlyTextureMaps;

    private Common.Color3 _emissiveColor = Common.Color3.Black;

    private bool _hasTransparency;
    private bool _hasTransparencyWasSet;
    private bool _isTwoSided;
    private float _alphaClipThreshold;
    private PbrWorkflows _pbrWorkflow;
    private Common.Color4 _diffuseFactor        = Common.Color4.Black;
    private Common.Color4 _specularFactor       = Common.Color4.Black;
    private float         _emissiveStrength     = 1.0f;

    internal DescriptorSet[]? descriptorSets;

    /// <summary>
    /// Textures are loaded with straight, not premultiplied, alpha.
    /// </summary>
    private readonly BitmapLoadOptions _loadOptions = new ()
    {
        PremultiplyAlpha = false
    };


    /// <summary>
    /// PbrWorkflows enum defines the Physically Based Rendering (PBR) workflow of the PBR material.
    /// </summary>
    public enum PbrWorkflows
    {
        /// <summary>
        /// Metallic/Roughness workflow
        /// </summary>
        MetallicRoughness = 0,

        /// <summary>
        /// Specular/Glossiness workflow
        /// </summary>
        SpecularGlossiness = 1
    }


    /// <summary>
    /// Create a new instance of the PhysicallyBasedMaterial for creating a custom material.
    /// </summary>
    /// <param name="name">Material name</param>
    public PhysicallyBasedMaterial(string? name = null)
        : base(name)
    {
        _textureMaps = new List<TextureMapInfo>();
        // A read-only view over the same list, so replacing or removing entries shows up in
        // TextureMaps without rebuilding it.
        _readOnlyTextureMaps = new ReadOnlyCollection<TextureMapInfo>(_textureMaps);
    }

    /// <summary>
    /// Create a new instance of the PhysicallyBasedMaterial for creating a custom material.
    /// </summary>
    /// <param name="baseColor">Base color (COlor4 struct contains 4 float values for Red, Green, Blue and Alpha components)</param>
    /// <param name="metalness">metalness (0 = non metallic, 1 = metallic)</param>
    /// <param name="roughness">roughness (1 = rough surface, 0 = very smooth surface)</param>
    /// <param name="name">Material name</param>
    public PhysicallyBasedMaterial(Common.Color4 baseColor, float metalness = 1.0f, float roughness = 1.0f, string? name = null)
        : this(name)
    {
        // Set through the property so transparency is derived from the alpha. Metalness and
        // roughness go straight to the fields.
        BaseColor = baseColor;
        _metalness = metalness;
        _roughness = roughness;
    }


    /// <inheritdoc cref="IPhysicallyBasedMaterial.BaseColor"/>
    /// <remarks>
    /// <para>
    /// Default is 'Common.Color4.White'
    /// </para>
    /// </remarks>
    public Common.Color4 BaseColor
    {
        get => _baseColor;
        set
        {
            // Equal colours return early, so MaterialVersion is not bumped and no transparency
            // re-check runs.
            if (value == _baseColor) // Color4 is value type and supports comparing with == operator
                return;

            _baseColor = value;

            // Once HasTransparency has been assigned, even with its current value, transparency is
            // never derived from colour or maps again.
            if (!_hasTransparencyWasSet)
            {
                // We need to call SetHasTransparency if transparency changes.
                // Changing the transparency requires we render the material in the second render phase.

                bool hasTransparencyMap = false;

                // check if any texture map has transparent pixels
                for (int i = 0; i < _textureMaps.Count; i++)
                {
                    TextureMapInfo textureMapInfo = _textureMaps[i];

                    // Only DiffuseColor and BaseColor maps are checked here. A map that is still
                    // lazy loaded has no Texture yet and counts as opaque.
                    if (textureMapInfo.MapType == TextureMapTypes.DiffuseColor ||
                        textureMapInfo.MapType == TextureMapTypes.BaseColor)

                        hasTransparencyMap |= textureMapInfo.Texture?.HasTransparentPixels ?? false;
                }

                // For example, alpha 0.5 with no maps gives true, and alpha 1.0 with an opaque
                // BaseColor map gives false.
                bool hasTranparency = hasTransparencyMap || value.Alpha < 1.0f;

                if (hasTranparency != _hasTransparency)
                {
                    _hasTransparency = hasTranparency; // update only local _hasTransparency to not set _hasTransparencyWasSet
                    // A flip in transparency moves the material to another render phase, so it
                    // needs the complex-change notification and not only a version bump.
                    NotifyMaterialComplexChange();
                }
            }

            NotifyMaterialChange(); // increases this.MaterialVersion
        }
    }

    /// <inheritdoc cref="IPhysicallyBasedMaterial.Metalness"/>
    /// <remarks>
    /// <para>
    /// Default is '1.0f' (fully metalness)
    /// </para>
    /// </remarks>
    public float Metalness
    {
        get => _metalness;
        set
        {
            if (value == _metalness)
                return;

            _metalness = value;

            NotifyMaterialChange();
        }
    }

    /// <inheritdoc cref="IPhysicallyBasedMaterial.Roughness"/>
    /// <remarks>
    /// <para>
    /// Default is '1.0f' (fully rough)
    /// </para>
    /// </remarks>
    public float Roughness
    {
        get => _roughness;
        set
        {
            if (value == _roughness)
                return;

            _roughness = value;

            NotifyMaterialChange();
        }
    }

    /// <inheritdoc cref="IPhysicallyBasedMaterial.AmbientOcclusionFactor"/>
    /// <remarks>
    /// <para>
    /// Default is '1.0f' (fully ambient occlusion)
    /// </para>
    /// </remarks>
    public float AmbientOcclusionFactor
    {
        get => _ambientOcclusionFactor;
        set
        {
            if (value == _ambientOcclusionFactor)
                return;

            _ambientOcclusionFactor = value;

            NotifyMaterialChange();
        }
    }

    /// <inheritdoc cref="IPhysicallyBasedMaterial.TextureMaps"/>
    public ReadOnlyCollection<TextureMapInfo> TextureMaps => _readOnlyTextureMaps;


    /// <inheritdoc cref="IEmissiveMaterial.EmissiveColor"/>
    public Common.Color3 EmissiveColor
    { 
        get => _emissiveColor;
        set
        {
            if (value == _emissiveColor)
                return;

            _emissiveColor = value;

            NotifyMaterialChange();
        }
    }

    /// <inheritdoc cref="IEmissiveMaterial.HasOnlyEmissiveColor"/>
    public bool HasOnlyEmissiveColor => false;


    /// <inheritdoc cref="ITransparentMaterial.HasTransparency"/>
    public bool HasTransparency
    {
        get => _hasTransparency;
        set
        {
            // The flag is set before the equality check, so assigning the current value still
            // turns off automatic detection.
            _hasTransparencyWasSet = true;

            if (value == _hasTransparency)
                return;

            _hasTransparency = value;
            NotifyMaterialComplexChange();
        }
    }

    /// <inheritdoc cref="ITwoSidedMaterial.IsTwoSided"/>
    public bool IsTwoSided
    {
        get => _isTwoSided;
        set
        {
            if (value == _isTwoSided)
                return;

            _isTwoSided = value;
            NotifyMaterialChange();
        }
    }

    /// <inheritdoc cref="ITransparentMaterial.AlphaClipThreshold"/>
    public float AlphaClipThreshold
    {
        get => _alphaClipThreshold;
        set
        {
            if (value == _alphaClipThreshold)
                return;

            _alphaClipThreshold = value;
            // These values only reach the material buffer, so a buffer change is signalled instead
            // of a material change.
            NotifyMaterialBufferChange();
        }
    }

    /// <inheritdoc cref="IPhysicallyBasedMaterial.PbrWorkflow"/>
    public PbrWorkflows PbrWorkflow 
    { 
        get => _pbrWorkflow;
        set 
        { 
            if (value == _pbrWorkflow) 
                return; 
            _pbrWorkflow = value; 
            NotifyMaterialBufferChange(); 
        } 
    }

    /// <inheritdoc cref="IPhysicallyBasedMaterial.DiffuseFactor"/>
    public Common.Color4 DiffuseFactor 
    { 
        get => _diffuseFactor; 
        set 
        { 
            if (value == _diffuseFactor) 
                return; 
            _diffuseFactor = value; 
            NotifyMaterialBufferChange(); 
        } 
    }

    /// <inheritdoc cref="IPhysicallyBasedMaterial.SpecularFactor"/>
    public Common.Color4 SpecularFactor
    {
        get => _specularFactor;
        set
        {
            if (value == _specularFactor)
                return;
            _specularFactor = value;
            NotifyMaterialBufferChange();
        }
    }

    /// <inheritdoc cref="IPhysicallyBasedMaterial.EmissiveStrength"/>
    public float EmissiveStrength
    {
        get => _emissiveStrength;
        set
        {
            if (value == _emissiveStrength)
                return;
            _emissiveStrength = value;
            NotifyMaterialBufferChange();
        }
    }



    /// <inheritdoc cref="IPhysicallyBasedMaterial.HasTextureMap(TextureMapTypes,bool)"/>
    public bool HasTextureMap(TextureMapTypes mapType, bool getLazyInitializedTextures = true)
    {
        int count = _textureMaps.Count;
        for (int i = 0; i < count; i++)
        {
            TextureMapInfo textureMapInfo = _textureMaps[i];

            if (textureMapInfo.MapType != mapType)
                continue;

            // The first entry of the type decides. With getLazyInitializedTextures false, a map
            // that is still lazy loaded counts as absent.
            return getLazyInitializedTextures || textureMapInfo.Texture != null;
        }
        
        return false;
    }

    #region SetTextureMap

    /// <inheritdoc cref="IPhysicallyBasedMaterial.SetTextureMap(TextureMapTypes,string,IBitmapIO?,CommonSamplerTypes,bool,bool)"/>
    public void SetTextureMap(TextureMapTypes mapType, string textureFileName,
        IBitmapIO? bitmapIO = null,
        CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror, 
        bool useSceneCache = false, bool useGpuDeviceCache = true, bool loadInBackground = false)
    {
        // Without a scene or device no GpuImage can be created, so only the source is stored and
        // OnInitializeSceneResources loads it.
        if (Scene == null || Scene.GpuDevice == null)
        {
            // We cannot use use Texture right now because the material is not attached to a scene
            // Store the texture information and when Scene and GpuDevice will be available (in OnInitializeSceneResources method) the material will load this texture
            var lazyLoadedTextureInfo = new LazyLoadedTextureInfo(textureFileName, null, null, bitmapIO, useSceneCache, useGpuDeviceCache, loadInBackground);

            SetTextureMap(mapType, samplerType, lazyLoadedTextureInfo);
            return;
        }

        GpuImage? texture = LoadTextureFromFile(Scene, Scene.GpuDevice, textureFileName, null, bitmapIO, useSceneCache, useGpuDeviceCache, _loadOptions);
        // When loading gives null, any existing map of this type stays as it was.
        if (texture != null)
            SetTextureMap(mapType, texture, samplerType);
    }

    /// <inheritdoc cref="IPhysicallyBasedMaterial.SetTextureMap(TextureMapTypes,Stream,string,IBitmapIO?,CommonSamplerTypes,bool,bool)"/>
    public void SetTextureMap(TextureMapTypes mapType, Stream fileStream, string streamFileName, 
        IBitmapIO? bitmapIO = null,
        CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror, bool useSceneCache = false, bool useGpuDeviceCache = true, bool loadInBackground = false)
    {
        if (Scene == null || Scene.GpuDevice == null)
        {
            // We cannot use use Texture right now because the material is not attached to a scene
            // Store the texture information and when Scene and GpuDevice will be available (in OnInitializeSceneResources method) the material will load this texture
            var lazyLoadedTextureInfo = new LazyLoadedTextureInfo(streamFileName, null, fileStream, bitmapIO, useSceneCache, useGpuDeviceCache, loadInBackground);

            SetTextureMap(mapType, samplerType, lazyLoadedTextureInfo);
            return;
        }

        GpuImage? texture = LoadTextureFromFile(Scene, Scene.GpuDevice, streamFileName, fileStream, bitmapIO, useSceneCache, useGpuDeviceCache, _loadOptions);
        if (texture != null)
            SetTextureMap(mapType, texture, samplerType);
    }
    
    /// <inheritdoc cref="IMultiMapMaterial.SetTextureMap(TextureMapTypes,RawImageData,CommonSamplerTypes,string?)"/>
    public void SetTextureMap(TextureMapTypes mapType, RawImageData rawImageData, 
        CommonSamplerTypes samplerType = CommonSamplerTypes.Mirror, string? textureResourceName = null)
    {
        if (Scene == null || Scene.GpuDevice == null)
        {
            // We cannot use use Texture right now because the material is not attached to a scene
            // Store the texture information and when Scene and GpuDevice will be available (in OnInitializeSceneResources method) the material will load this texture
            var lazyLoadedTextureInfo = new LazyLoadedTextureInfo(textureResourceName, rawImageData, null, null, false, false, false);

            SetTextureMap(mapType, samplerType, lazyLoadedTextureInfo);
            return;
        }

        // Create a new GpuImage from the loaded bitmap
        var texture = new GpuImage(Scene.GpuDevice, rawImageData, generateMipMaps: true, imageSource: textureResourceName);
        SetTextureMap(mapType, texture, samplerType);
    }


    /// <inheritdoc cref="IMultiMapMaterial.SetTextureMap(TextureMapTypes,GpuImage,CommonSamplerTypes)"/>
    public void SetTextureMap(TextureMapTypes mapType, GpuImage? newTexture, CommonSamplerTypes samplerType)
    {
        SetTextureMap(mapType, newTexture, newTextureSampler: null, samplerType);
    }

    /// <inheritdoc cref="IMultiMapMaterial.SetTextureMap(TextureMapTypes,GpuImage?)"/>
    public void SetTextureMap(TextureMapTypes mapType, GpuImage? newTexture)
    {
        // Mirror is the sampler type used when none is given.
        SetTextureMap(mapType, newTexture, CommonSamplerTypes.Mirror);
    }


    /// <inheritdoc cref="IMultiMapMaterial.SetTextureMap(TextureMapTypes,GpuImage?,GpuSampler?)"/>
    public void SetTextureMap(TextureMapTypes mapType, GpuImage? newTexture, GpuSampler? newTextureSampler)
    {
        // CommonSamplerTypes.Other marks that an explicit sampler object was supplied rather than
        // a shared sampler type.
        SetTextureMap(mapType, newTexture, newTextureSampler, samplerType: CommonSamplerTypes.Other);
    }

    private void SetTextureMap(TextureMapTypes mapType, GpuImage? newTexture,
        GpuSampler? newTextureSampler, CommonSamplerTypes samplerType)
    {
        // A null texture removes the map of this type instead of storing an empty entry.
        if (newTexture == null)
        {
            RemoveTextureMap(mapType);
            return;
        }

        List<TextureMapInfo> textureMaps = _textureMaps;
        int count = textureMaps.Count;
        bool found = false;

        for (int i = 0; i < count; i++)
        {
            TextureMapInfo textureMapInfo = textureMaps[i];

            if (textureMapInfo.MapType != mapType)
                continue;

            // When the same texture is set again, the entry is kept as is. A sampler passed with
            // it is then not applied.
            if (!ReferenceEquals(textureMapInfo.Texture, newTexture))
            {
                // Release the old texture (this also releases the sampler)
                textureMapInfo.ReleaseTexture(false);

                // Setup a new texture map info
                GpuSampler? textureSamperToUse = newTextureSampler ?? textureMapInfo.TextureSampler;

                TextureMapInfo newTextureMapInfo;
                // A passed sampler wins, then the sampler held by the replaced entry. If neither
                // exists and samplerType is Other, the replaced entry's sampler type is kept.
                if (textureSamperToUse != null)
                {
                    newTextureMapInfo = new TextureMapInfo(mapType, newTexture, textureSamperToUse);
                }
                else if (samplerType == CommonSamplerTypes.Other)
                {
                    newTextureMapInfo = new TextureMapInfo(mapType, newTexture, textureMapInfo.TextureSamplerType);
                }
                else
                {
                    newTextureMapInfo = new TextureMapInfo(mapType, newTexture, samplerType);
                }

                textureMaps[i] = newTextureMapInfo; // Replace old texture map info with the new one (we only need to update textureMaps, since we use its Items collection in this._readOnlyTextureMaps Items collection)
            }

            found = true;
            break;
        }

        // Every path replaces the first entry of a type or appends one, so each map type appears
        // at most once in the list.
        if (!found)
        {
            TextureMapInfo newTextureMapInfo;

            if (newTextureSampler != null)
                newTextureMapInfo = new TextureMapInfo(mapType, newTexture, newTextureSampler);
            else 
                newTextureMapInfo = new TextureMapInfo(mapType, newTexture, samplerType);

            textureMaps.Add(newTextureMapInfo);
        }

        // Albedo counts as a diffuse map here, besides DiffuseColor and BaseColor.
        bool isDiffuseMap = 
            mapType == TextureMapTypes.DiffuseColor ||
            mapType == TextureMapTypes.Albedo ||
            mapType == TextureMapTypes.BaseColor;

        // We need to call SetHasTransparency only on transparent chnages.
        // Most texture maps do not contain transparent pixels so we can skip that call.
        // WHen transparency changes, SetHasTransparency can also call NotifyMaterialChange.
        if (!_hasTransparencyWasSet & isDiffuseMap)
        {
            // We need to call SetHasTransparency if transparency changes.
            // Changing the transparency requires we render the material in the second render phase.
            bool hasTranparency = newTexture.HasTransparentPixels || BaseColor.Alpha < 1.0f;

            // Only the new texture and the BaseColor alpha are considered here, not other maps.
            if (hasTranparency != _hasTransparency)
            {
                _hasTransparency = hasTranparency; // update only local _hasTransparency to not set _hasTransparencyWasSet
                NotifyMaterialComplexChange();
            }
        }

        // Sent even when the same texture was set again.
        NotifyMaterialChange();
    }

    /// <summary>
    /// The lazy entry always replaces an existing entry of this type, even one holding a loaded
    /// texture, and that texture is released first.
    /// </summary>
    private void SetTextureMap(TextureMapTypes newTextureMapType, CommonSamplerTypes samplerType, LazyLoadedTextureInfo lazyLoadedTextureInfo)
    {
        List<TextureMapInfo> textureMaps = _textureMaps;
        int count                        = textureMaps.Count;

        // Create new Texture info that must be lazy loaded
        var newTextureMapInfo = new TextureMapInfo(newTextureMapType, samplerType, lazyLoadedTextureInfo);

        bool found = false;

        for (int i = 0; i < count; i++)
        {
            TextureMapInfo textureMapInfo = textureMaps[i];

            if (textureMapInfo.MapType != newTextureMapType)
                continue;

            // release any lazy loaded info or texture
            textureMapInfo.ReleaseTexture(false); // This also releases any lazy loaded texture and any sampler

            textureMaps[i] = newTextureMapInfo; // Replace old texture map info with the new one (we only need to update textureMaps, since we use its Items collection in this._readOnlyTextureMaps Items collection)
            found = true;
            break;
        }

        if (!found)
            textureMaps.Add(newTextureMapInfo);

        NotifyMaterialChange();
    }

    #endregion

    /// <inheritdoc cref="IMultiMapMaterial.RemoveTextureMap"/>
    public bool RemoveTextureMap(TextureMapTypes mapType)
    {
        int count = _textureMaps.Count;
        for (int i = 0; i < count; i++)
        {
            TextureMapInfo textureMapInfo = _textureMaps[i];

            if (textureMapInfo.MapType != mapType)
                continue;

            // we need to remove texture map texture and sampler only if they are not used elsewhere
            textureMapInfo.ReleaseTexture(false); // This also releases any sampler
            // Removal happens inside the loop, but the method returns right after it, so the
            // shifted indices are never used.
            _textureMaps.RemoveAt(i);

            NotifyMaterialChange();
            return true;
        }

        // When no map of this type exists, nothing is released and no change is signalled.
        return false;
    }


    /// <inheritdoc cref="IMultiMapMaterial.GetTextureMap(TextureMapTypes,out SharpEngine.Core.GpuSampler?)"/>
    public Core.GpuImage? GetTextureMap(TextureMapTypes mapType, out Core.GpuSampler? gpuSampler)
    {
        int count = _textureMaps.Count;
        for (int i = 0; i < count; i++)
        {
            TextureMapInfo textureMapInfo = _textureMaps[i];

            if (textureMapInfo.MapType != mapType)
                continue;

            // A map that is still lazy loaded returns a null texture here, together with its
            // sampler, until scene initialization assigns one.
            gpuSampler = textureMapInfo.TextureSampler;
            return textureMapInfo.Texture;
        }

        gpuSampler = null;

        return null;
    }

    /// <inheritdoc cref="IMultiMapMaterial.GetTextureMap(Telrabex.SharpEngine.Materials.TextureMapTypes)"/>
    public Core.GpuImage? GetTextureMap(TextureMapTypes mapType)
    {
        return GetTextureMap(mapType, out _);
    }

    // Load MetalnessRoughness from Metalness and Roughness textures
    private void CreateMetalnessRoughnessTexture(VulkanDevice gpuDevice)
    {
        int metalnessIndex = -1;
        int roughnessIndex = -1;

        int count = _textureMaps.Count;
        for (int i = 0; i < count; i++)
        {
            TextureMapTypes mapType = _textureMaps[i].MapType;
            // An explicit MetalnessRoughness map takes precedence, so separate Metalness and
            // Roughness maps are then left untouched.
            if (mapType == TextureMapTypes.MetalnessRoughness)
                return; // MetalnessRoughness texture is already defined

            if (mapType == TextureMapTypes.Metalness)
                metalnessIndex = i;

            if (mapType == TextureMapTypes.Roughness)
                roughnessIndex = i;
        }

        if (metalnessIndex == -1 || roughnessIndex == -1)
            return; // Both Metalness and Roughness textures must be defined (maybe this is a MetallicRoughness)

        TextureMapInfo metalnessInfo = _textureMaps[metalnessIndex];
        TextureMapInfo roughnessInfo = _textureMaps[roughnessIndex];

        RawImageData? metalnessImageData = null;
        RawImageData? roughnessImageData = null;

        // A map that is still lazy loaded is decoded from its source on the CPU. A loaded map is
        // copied back from its GpuImage.
        if (metalnessInfo.IsLazyLoaded)
        {
            metalnessImageData = RawImageData.LoadTextureImage(metalnessInfo.GetLazyLoadedTextureInfo(), gpuDevice.DefaultBitmapIO);
        }
        else if (metalnessInfo.Texture != null)
        {
            metalnessImageData = metalnessInfo.Texture.CopyDataFromImage();
        }

        // Roughness data is only fetched when metalness data exists. If either is missing, the
        // list is left unchanged.
        if (metalnessImageData != null)
        {
            if (roughnessInfo.IsLazyLoaded)
            {
                roughnessImageData = RawImageData.LoadTextureImage(roughnessInfo.GetLazyLoadedTextureInfo(), gpuDevice.DefaultBitmapIO);
            }
            else if (roughnessInfo.Texture != null)
            {
                roughnessImageData = roughnessInfo.Texture.CopyDataFromImage();
            }

            if (roughnessImageData != null)
            {
                // We have all information to create the MetalnessRoughness texture
                RawImageData metalnessRoughnessImageData = CreateMetalnessRoughnessImage(metalnessImageData, roughnessImageData);

                // The merged image gets mip maps and is left in shader-read layout for the
                // fragment shader.
                var metalnessRoughnessTexture = new Core.GpuImage(gpuDevice, metalnessRoughnessImageData, generateMipMaps: true, createImageView: true, ImageUsageFlags.TransferSrc | ImageUsageFlags.TransferDst | ImageUsageFlags.Sampled, AccessFlags.ShaderRead, ImageLayout.ShaderReadOnlyOptimal, PipelineStageFlags.FragmentShader, imageSource: "MetalnessRoughness");

                // Remove both Metalness and Roughness texture maps
                if (metalnessIndex > roughnessIndex)
                {
                    // The higher index is removed first so the lower index still points at the
                    // right entry. For example, metalness at 3 and roughness at 1: removing 3
                    // first leaves index 1 valid.
                    _textureMaps.RemoveAt(metalnessIndex);
                    _textureMaps.RemoveAt(roughnessIndex);
                }
                else
                {
                    _textureMaps.RemoveAt(roughnessIndex);
                    _textureMaps.RemoveAt(metalnessIndex);
                }

                // Add a new MetalnessRoughness  texture map
                SetTextureMap(TextureMapTypes.MetalnessRoughness, metalnessRoughnessTexture);
            }
        }
    }

    /// <inheritdoc cref="Material.OnInitializeSceneResources"/>
    // Note: this.Scene is already set to the scene for which this initialization is called,
    // but Effect and EffectPass is not yet defined for this material
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // This must run before the lazy-load loop. The Metalness and Roughness entries are then
        // already replaced by one loaded MetalnessRoughness entry, which the loop skips.
        CreateMetalnessRoughnessTexture(gpuDevice);

        // Load any LazyLoaded textures and update the HasTransparency property
        foreach (TextureMapInfo textureMapInfo in _textureMaps)
        {
            // The list must not gain or lose entries in this loop, because enumerating a List<T>
            // throws after a modification.
            if (!textureMapInfo.IsLazyLoaded)
                continue;

            LazyLoadedTextureInfo? lazyLoadedTextureInfo = textureMapInfo.GetLazyLoadedTextureInfo();
            if (lazyLoadedTextureInfo == null)
                continue;

            bool isDiffuseMap = textureMapInfo.MapType == TextureMapTypes.DiffuseColor || textureMapInfo.MapType == TextureMapTypes.BaseColor;

            GpuImage? texture;

            if (lazyLoadedTextureInfo.RawImageData != null)
            {
                texture = new GpuImage(gpuDevice, lazyLoadedTextureInfo.RawImageData, generateMipMaps: true, imageSource: lazyLoadedTextureInfo.TextureFileName);

                if (!_hasTransparencyWasSet && isDiffuseMap)
                    HasTransparency |= texture.HasTransparentPixels;
            }
            else if (lazyLoadedTextureInfo.TextureFileName != null || lazyLoadedTextureInfo.FileStream != null)
            {
                texture = LoadTextureFromFile(scene, gpuDevice,
                                                textureFileNameWithPath: lazyLoadedTextureInfo.TextureFileName,
                                                textureFileStream: lazyLoadedTextureInfo.FileStream,
                                                lazyLoadedTextureInfo.BitmapIO,
                                                lazyLoadedTextureInfo.UseSceneCache,
                                                lazyLoadedTextureInfo.UseGpuDeviceCache,
                                                _loadOptions);

                if (!_hasTransparencyWasSet && isDiffuseMap && texture != null)
                    HasTransparency |= texture.HasTransparentPixels;
            }
            else
            {
                texture = null;
            }

            if (texture != null)
            {
                // The sampler comes from the device factory using the sampler type stored with the
                // lazy entry.
                GpuSampler gpuSampler = gpuDevice.SamplerFactory.GetSampler(textureMapInfo.TextureSamplerType);

                // Replace LazyLoaded texture info with texture and sampler
                textureMapInfo.AssignTexture(texture, gpuSampler, true);
            }
        }

        // An Effect assigned earlier is kept. Otherwise the default PBR effect is used.
        Effect ??= scene.EffectsManager.GetDefault<PhysicallyBasedRenderingEffect>();

        // The base call comes last, after textures are loaded and an Effect is chosen.
        base.OnInitializeSceneResources(scene, gpuDevice);            
    }

    private static GpuImage? LoadTextureFromFile(Scene scene, VulkanDevice gpuDevice, string? textureFileNameWithPath, Stream? textureFileStream,
        IBitmapIO? bitmapIO, bool useSceneCache, bool useGpuDeviceCache, BitmapLoadOptions loadOptions)
    {
        // A missing bitmapIO falls back to the device default. When both are null, an
        // ArgumentNullException is thrown.
        if (bitmapIO == null)
        {
            bitmapIO = gpuDevice.DefaultBitmapIO;

            if (bitmapIO == null)
                throw new ArgumentNullException("bitmapIO", "Cannot load texture because bitmapIO was not specified when calling LoadDiffuseTexture method and is not set to GpuDevice.DefaultBitmapIO property.");
        }

        GpuImage? texture;
        
        // A stream takes precedence over the file name. The name is still passed along with the
        // stream.
        if (textureFileStream != null)
        {
            // The scene cache is used only when requested and a scene exists. Otherwise the device
            // path is used, with the device cache as chosen.
            if (useSceneCache && scene != null)
            {
                // Uses bitmapIO to load the Bitmap instead of default textureLoader
                texture = TextureLoader.CreateTexture(textureFileStream, textureFileNameWithPath, scene, bitmapIO, generateMipMaps: true, useSceneCache: true, loadOptions);
            }
            else
            {
                texture = TextureLoader.CreateTexture(textureFileStream, textureFileNameWithPath, gpuDevice, bitmapIO, generateMipMaps: true, useGpuDeviceCache: useGpuDeviceCache, loadOptions);
            }
        }
        else if (textureFileNameWithPath != null)
        {
            if (useSceneCache && scene != null)
                texture = TextureLoader.CreateTexture(textureFileNameWithPath, scene, bitmapIO, generateMipMaps: true, useSceneCache: true, loadOptions);
            else
                texture = TextureLoader.CreateTexture(textureFileNameWithPath, gpuDevice, bitmapIO, generateMipMaps: true, useGpuDeviceCache: useGpuDeviceCache, loadOptions);
        }
        else
        {
            // With neither a stream nor a file name, null is returned and callers keep the current
            // map.
            texture = null;
        }

        return texture;
    }

    /// <summary>
    /// Merge RawImageData of metalness and roughness into single metalness-roughness instance.
    /// </summary>
    /// <param name="metalnessImage">Metalness RawImageData</param>
    /// <param name="roughnessImage">Roughness RawImageData</param>
    /// <returns><see cref="RawImageData"/></returns>
    public static RawImageData CreateMetalnessRoughnessImage(RawImageData metalnessImage, RawImageData roughnessImage)
    {
        // Both images must match in size, stride, format and data length, otherwise
        // ArgumentException is thrown. No resampling or conversion is done.
        if (metalnessImage.Width    != roughnessImage.Width ||
            metalnessImage.Height   != roughnessImage.Height ||
            metalnessImage.Stride   != roughnessImage.Stride ||
            metalnessImage.Format   != roughnessImage.Format || 
            metalnessImage.Data.Length != roughnessImage.Data.Length)
        {
            throw new ArgumentException("Metalness and roughness images must have the same dimensions or format.");
        }

        int length = metalnessImage.Data.Length;
        byte[] metalnessRoughnessImageData = new byte[length];

        // only read red channel from metalness and roughness
        for (int i = 0; i < length; i += 4)
        {
            metalnessRoughnessImageData[i]   = metalnessImage.Data[i];
            metalnessRoughnessImageData[i+1] = roughnessImage.Data[i];
        }

        // The result takes width, height, stride and format from the metalness image.
        return new RawImageData(metalnessImage.Width, metalnessImage.Height, metalnessImage.Stride, metalnessImage.Format, metalnessRoughnessImageData, checkTransparency: false);
    }


    /// <inheritdoc cref="Material.GetDetailsText"/>
    public override void GetDetailsText(StringBuilder sb, bool showDirtyFlags = true, bool showVersion = true, bool showGpuHandles = false)
    {
        sb.AppendFormat("PhysicallyBasedMaterial ({0})", Id);

        if (!string.IsNullOrEmpty(Name))
            sb.Append(" '").Append(Name).Append('\'');

        sb.AppendFormat(CultureInfo.CurrentCulture, " BaseColor: {0}, Metalness: {1}, Roughness: {2}", BaseColor.ToKnownColorString(),
                        Metalness, Roughness);

        // AmbientOcclusionFactor is printed only when it differs from the default 1.
        if (!MathUtils.IsOne(AmbientOcclusionFactor))
            sb.AppendFormat(", AmbientOcclusionFactor: {0:0.0}", AmbientOcclusionFactor);

        if (EmissiveColor != Common.Color3.Black)
            sb.Append(", EmissiveColor: ").Append(EmissiveColor.ToKnownColorString());

        if (HasTransparency)
            sb.Append(", HasTransparency: true");

        sb.Append(" TextureMaps: ");

        for (var i = 0; i < _textureMaps.Count; i++)
        {
            // Entries without a TextureSource print as an empty name.
            sb.AppendFormat("[{0}] {1};  ", i, _textureMaps[i].TextureSource ?? "");
        }
    }


    private void DisposeTextureMaps(bool disposeTextures)
    {
        for (int i = 0; i < _textureMaps.Count; i++)
        {
            _textureMaps[i].ReleaseTexture(disposeTextures);
        }

        // The list is cleared so that a later Dispose finds no entries and releases nothing twice.
        _textureMaps.Clear();
    }

    /// <inheritdoc />
    /// <remarks>
    /// <para>
    /// When disposing PhysicallyBasedMaterial with this method, the <see cref="GpuImage">GpuImages</see> that are the source
    /// of <see cref="TextureMaps"/> are not disposed. To dispose them too, use the <see cref="DisposeWithTextures" /> method.
    /// </para>
    /// </remarks>
    protected override void Dispose(bool disposing)
    {
        // A plain Dispose releases the maps but never disposes their GpuImages.
        if (disposing)
            DisposeTextureMaps(disposeTextures: false);

        base.Dispose(disposing);
    }

    /// <summary>
    /// Disposes this material and also the <see cref="GpuImage">GpuImages</see> that are the source of <see cref="TextureMaps"/>.
    /// If some of these <see cref="GpuImage">GpuImages</see> are used by other materials, scene objects etc, then use the Dispose method instead.
    /// </summary>
    public void DisposeWithTextures()
    {
        // Textures are disposed first. The Dispose that follows then finds an empty list.
        DisposeTextureMaps(disposeTextures: true);
        Dispose();
    }
}
