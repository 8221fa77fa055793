using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using CommonStatesManager = Telrabex.SharpEngine.Utilities.CommonStatesManager;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// The <see cref="PixelEffect"/> class apply a rendering for pixel rendering objects (<see cref="PixelsNode"/> and <see cref="ModelNode"/>).
/// <para>
/// Instead calling constructor directly, new instances of this class are provided by the <see cref="EffectsManager.DefaultPixelEffect"/> or by calling the static <see cref="GetDefault"/> or <see cref="CreateNew"/> methods.
/// </para>
/// <para>
/// One effect should always be used with a single Scene object (if a scene object is disposed, any SceneNode that is part of that scene should no longer be used -
/// and any effect from that scene should also no longer be used so it should also be disposed - in practice this does not have to be done and garbage collector will dispose the unused effect).
/// </para>
/// <para>
/// The created instances are registered to the <see cref="EffectsManager.RegisteredEffects"/> property. Instances that are not disposed and are not used for long time are automatically diposed when
/// the number of total registered effects is beyond the <see cref="EffectsManager.MaxRegisteredEffects"/>.
/// To turn this behavior off set the <see cref="EffectsManager.AutoDisposingAfter2500FrameNumbers"/> to false or call GetDefault method instead of CreateNew.
/// </para>
/// </summary>
public class PixelEffect : CommonEffect<StandardEffectTechnique>, IEffectConstructor<PixelEffect>
{
    private const string ShadersPathStart = "PixelShader.spv."; 

    private static readonly string StaticTypeFullName = typeof(PixelEffect).FullName!;

    private int _inFlightFramesCount;

    private DescriptorSetLayout _materialsDataGpuBufferDescriptorSetLayout;
    private GpuDynamicMemoryBlockPool<PixelBlockData>? _materialsDataBlockPool;
    private DisposeToken _materialsDataBlockPoolDisposeAction;
    private VulkanDescriptorSetFactory? _materialDescriptorSets;
    private DisposeToken _materialDescriptorSetsDisposeAction;

    private PipelineLayout _mainPipelineLayout;
    private PipelineLayout _mainWitTexturePipelineLayout;
    private StandardEffectTechnique? _effectTechnique;

    private VertexBufferDescription? _positionVertexBufferDescription;

    private readonly Dictionary<string, PipelineShaderStageCreateInfo> _vertexShaderStagesDictionary = new Dictionary<string, PipelineShaderStageCreateInfo>(5); // key is #define
    private PipelineShaderStageCreateInfo _pixelShaderStage;
    private bool _areLargePointsSupported;

    private PipelineShaderStageCreateInfo? _pixelShaderStageWithTexture;
    private PipelineShaderStageCreateInfo _squarePixelShaderStage;

    private bool _usePixelIndexColor;

    /// <summary>
    /// Gets or sets a Boolean value that indicates whether the effect would automatically assign a unique material (and pixel) color for each pixel.
    /// This is used with the picking mechanism to identify the picked objects.
    /// <para>Default value is false.</para>
    /// </summary>
    public bool UsePixelIndexColor
    {
        get => _usePixelIndexColor;
        set => _usePixelIndexColor = value;
    }

    private PixelEffect(Scene scene, string? uniqueEffectName)
        : base(scene, 42, uniqueEffectName)
    {
    }

    /// <summary>
    /// Returns the default instance of PixelEffect for the specified Scene (the instance is provided from the EffectsManager).
    /// </summary>
    /// <param name="scene">Scene</param>
    /// <returns>PixelEffect</returns>
    /// <exception cref="ArgumentNullException">Scene is null</exception>
    public static PixelEffect GetDefault(Scene scene)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        scene.ValidateGpuDevice();

        return scene.EffectsManager.GetDefault <PixelEffect>();
    }


    /// <summary>
    /// Creates a new instance of PixelEffect for the specified Scene.
    /// <para>
    /// NOTE:
    /// One effect should always be used with a single Scene object (if a scene object is disposed, any SceneNode that is part of that scene should no longer be used -
    /// and any effect from that scene should also no longer be used so it should also be disposed - in practice this does not have to be done and garbage collector will dispose the unused effect).
    /// </para>
    /// <para>
    /// The created instance is registered to the EffectsManager's RegisteredEffects property.
    /// EffectsManager will remember several instances (MaxRegisteredEffects set to 1000 by default) and can automatically dispose not-used instances.
    /// To turn this off set AutoDisposingAfter2500FrameNumbers to false.
    /// </para>
    /// </summary>
    /// <param name="scene">Scene</param>
    /// <param name="uniqueEffectName">Unique name of the effect or null</param>
    /// <returns>PixelEffect</returns>
    /// <exception cref="ArgumentNullException">Scene is null</exception>
    public static (PixelEffect PixelEffect, DisposeToken DisposeToken) CreateNew(Scene scene, string? uniqueEffectName = null)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));
        
        var newEffect = new PixelEffect(scene, uniqueEffectName);
        scene.EffectsManager.RegisterEffect(newEffect);
        var disposeAction = new DisposeToken(() => newEffect.CheckAndDispose(true));

        return (newEffect, disposeAction);
    }


    #region Initialize and Update Resources

    //
    // Initialize and Update Resources
    //

    protected override void OnInitializeDeviceResources(VulkanDevice gpuDevice)
    {
        _inFlightFramesCount = Scene.InFlightFramesCount;


        // Create material descriptor set layout
        _materialsDataGpuBufferDescriptorSetLayout = gpuDevice.CreateDescriptorSetLayout(descriptorType: DescriptorType.StorageBuffer, stageFlags: ShaderStageFlags.Vertex, "PixelEffect StorageBuffer DescriptorSetLayout");


        // Create DescriptorSetsFactory
        int descriptorSetsToAllocatePerPool = Math.Max(16, 8*_inFlightFramesCount); // 8 is the minimum number of objects to allocate per frame
        (_materialDescriptorSets, _materialDescriptorSetsDisposeAction) = VulkanDescriptorSetFactory.Create(gpuDevice,
            descriptorType: DescriptorType.StorageBuffer,
            _materialsDataGpuBufferDescriptorSetLayout,
            poolCapacity: descriptorSetsToAllocatePerPool,
            "PixelEffect DescriptorSetFactory");


        // Create vertex buffer description
        _positionVertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionVertexBufferDescription();


        _mainPipelineLayout = gpuDevice.CreatePipelineLayout(
        [
            Scene.SceneDescriptorSetLayout, // 0: SceneBuffer
            Scene.AllLightsDescriptorSetLayout, // 1: AllLights
            Scene.AllWorldMatricesDescriptorSetLayout, // 2: All world matrices
            _materialsDataGpuBufferDescriptorSetLayout // 3: _materialsDataGpuBufferDescriptorSet
        ],
        vertexPushConstantsSize: 8, // RenderTechniqueIndex (int) and renderOrder (int)
        sizeof(float), // material index (as float) (we need this to get MaterialsData in fragment shader)
        fragmentPushConstantsOffset: -1, // set later
        "PointEffect PipelineLayout");


        _pixelShaderStage = gpuDevice.ShadersManager.GetOrCreatePipelineShaderStage("PixelShader", ShaderStageFlags.Vertex, "main"); // We need to pass Vertex as vertex shader stage!
        _vertexShaderStagesDictionary.Add("", _pixelShaderStage); // When no #defines are set


        _squarePixelShaderStage = gpuDevice.ShadersManager.GetOrCreatePipelineShaderStage("SquarePixelShader", ShaderStageFlags.Fragment, "main");


        _areLargePointsSupported = gpuDevice.PhysicalDeviceDetails.AreLargePointsSupported;

        if (!_areLargePointsSupported)
            Log.Warn?.Write(StaticTypeFullName, Id, "Large point size is not supported; varying pixel size will not be applied.");

        base.OnInitializeDeviceResources(gpuDevice);
    }

    // Initialize pipeline layout for textures when first used with texture
    private void InitializePixelShaderWithTexture()
    {
        if (_mainWitTexturePipelineLayout.IsNotNull())
            return;

        CheckIfInitialized();

        var gpuDevice = Scene.GpuDevice;

        if (gpuDevice.secondaryDescriptorCache == null)
            gpuDevice.secondaryDescriptorCache = new DescriptorSetsCache(gpuDevice,
                descriptorTypes: [DescriptorType.StorageBuffer, DescriptorType.CombinedImageSampler],
                ShaderStageFlags.Vertex | ShaderStageFlags.Fragment, 0,
                64, maxPoolCapacity: 512, "DescriptorSetsWithImages for PixelEffect");

        _mainWitTexturePipelineLayout = gpuDevice.CreatePipelineLayout(
        [
            Scene.SceneDescriptorSetLayout, // 0: SceneBuffer
            Scene.AllLightsDescriptorSetLayout, // 1: AllLights
            Scene.AllWorldMatricesDescriptorSetLayout, // 2: All world matrices
            gpuDevice.secondaryDescriptorCache.DescriptorSetLayout // 3: _materialsDataGpuBuffer + _diffuseTexture + _diffuseTextureSampler
        ],
        vertexPushConstantsSize: 8, // RenderTechniqueIndex (int) and renderOrder (int)
        sizeof(float), // material index (as float) (we need this to get MaterialsData in fragment shader)
        fragmentPushConstantsOffset: -1, // set later
        "PointEffect PipelineLayout with Texture");
    }

    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [MemberNotNull(nameof(_materialsDataBlockPool))]
    private void InitializeMaterialsArray()
    {
        if (_materialsDataBlockPool != null) 
            return;

        if (Scene == null)
            throw new SharpEngineException($"Scene is null; PointEffect must be created with a Scene object");

        (_materialsDataBlockPool, _materialsDataBlockPoolDisposeAction) = GpuDynamicMemoryBlockPool<PixelBlockData>.Create(Scene, itemSizeInBytes: 32, _inFlightFramesCount, "PointEffect GpuMemoryBlockPool<PointEffectMemoryBlockData>");
        _materialsDataBlockPool.CreateDescriptorSetsAction = CreateDescriptorSets;
        _materialsDataBlockPool.FreeDescriptorSetsAction = FreeDescriptorSets;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public override void InitializeMaterial(Material material)
    {
        CheckIfInitialized();

        if (!material.IsInitialized)
            material.InitializeSceneResources(Scene);

        InitializeMaterialsArray();

        var (memoryBlockIndex, memoryBlockDataItemIndex) = _materialsDataBlockPool!.GetNextFreeIndex();
        if (memoryBlockDataItemIndex < 0)
            throw new Exception("memoryBlockIndex is -1");

        material.SetMaterialBlock(memoryBlockIndex, memoryBlockDataItemIndex);

        UpdateMaterialData(material);
    }

    
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public override void UpdateMaterial(Material material)
    {
        CheckIfInitialized();

        UpdateMaterialData(material);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void UpdateMaterialData(Material material)
    {
        var memoryBlockIndex = material.MaterialBlockIndex;
        var materialIndex = material.MaterialIndex;
        if (memoryBlockIndex < 0 || materialIndex < 0)
        {
            Log.Warn?.Write(StaticTypeFullName, Id, $"Material {material.Name ?? ""} ({material.Id}) is not initialized; memoryBlockIndex: {memoryBlockIndex}, materialIndex: {materialIndex}");
            return;
        }

        InitializeMaterialsArray();
        var gpuMemoryBlock = _materialsDataBlockPool.GetMemoryBlock(memoryBlockIndex, materialIndex);

        Color4 color;
        float pixelSize;
        bool isPreMultipliedAlpha;

        if (material is PixelMaterial pointMaterial)
        {
            color = pointMaterial.PixelColor; // NOTE: We should not directly change the PixelColor in material because this can be used for different rendering also

            isPreMultipliedAlpha = pointMaterial.IsPreMultipliedAlphaColor;
            pixelSize = _areLargePointsSupported
                ? pointMaterial.PixelSize
                : 1;
        }
        else if (material is IDiffuseMaterial diffuseMaterial)
        {
            color = new Color4(diffuseMaterial.DiffuseColor, diffuseMaterial.Opacity); // NOTE: We should not directly change the PixelColor in material because this can be used for different rendering also

            isPreMultipliedAlpha = diffuseMaterial.IsPreMultipliedAlphaColor;

            pixelSize = 1;
        }
        else
        {
            color = Color4.Black;
            isPreMultipliedAlpha = true;

            pixelSize = 1;
        }


        if (!isPreMultipliedAlpha)
            color.Premultiply(); // pre-multiplied alpha colors can use GL_ONE blend option for source blend;

        var pixelsMemoryBlock = gpuMemoryBlock.MemoryBlock.Data;

        pixelsMemoryBlock[materialIndex].color = color;
        pixelsMemoryBlock[materialIndex].pixelSize = pixelSize;

        gpuMemoryBlock.MarkDataChanged(); // We will call UpdateDataBlocks later in OnRender method
    }

    
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public override void ApplyRenderingItemMaterial(RenderingItem renderingItem, Material? material, RenderingContext renderingContext)
    {
        CheckIfInitialized();

        if (renderingItem == null)
            throw new ArgumentNullException(nameof(renderingItem));

        var gpuDevice = Scene.GpuDevice;

        if (!ReferenceEquals(gpuDevice, renderingContext.GpuDevice))
            throw new InvalidOperationException($"{nameof(renderingContext)}.{nameof(RenderingContext.GpuDevice)} is different from the scene's GpuDevice;\r\nTo use this effect for this rendering item, the effect must be created for the renderingContext's scene (which you get via RenderingContext.Scene property).");

        CheckIfDisposed();

        GpuBuffer? vertexColorsBuffer = null;
        GpuBuffer? vertexSizeBuffer = null;
        bool? vertexColorsNeedAlpha = null;
        var diffuseTextureIncludesAlpha = false;

        Mesh? mesh = null;
        if (renderingItem.ParentSceneNode is ModelNode modelNode)
        {
            mesh = modelNode.GetMesh();
        }
        else if (renderingItem.ParentSceneNode is PixelsNode pointsNode)
        {
            mesh = pointsNode.GetMesh();
        }

        if (mesh != null)
        {
            vertexColorsBuffer = VertexColorEffect.GetOrCreateVertexColorsBuffer(mesh, gpuDevice, out vertexColorsNeedAlpha);
            vertexSizeBuffer = GetPixelSizesBuffer(mesh, gpuDevice);
        }


        var isTrianglePrimitiveTopology = (renderingItem.PrimitiveTopology == PrimitiveTopology.TriangleList) ||
                                          (renderingItem.PrimitiveTopology == PrimitiveTopology.TriangleStrip) ||
                                          (renderingItem.PrimitiveTopology == PrimitiveTopology.TriangleFan);

        GpuImage? diffuseTexture = null;
        GpuSampler? diffuseTextureSampler = null;
        var isMaterialColorPreMultiplied = true;
        var alphaClipThreshold = 0.0f;

        if (material is PixelMaterial pointMaterial)
        {
            if (!pointMaterial.IsInitialized)
                pointMaterial.InitializeSceneResources(renderingContext.Scene);

            vertexColorsBuffer ??= pointMaterial.VertexColorsBuffer;
            vertexSizeBuffer ??= pointMaterial.VertexScaleBuffer;

            // Take alpha from material if we have no colors buffer or if the color has alpha
            vertexColorsNeedAlpha = (pointMaterial.PixelColor.Alpha < 1) || pointMaterial.HasTransparency ? true : vertexColorsNeedAlpha;

            vertexColorsNeedAlpha ??= vertexColorsBuffer != null ? pointMaterial.HasTransparency : (pointMaterial.PixelColor.Alpha < 1); // no colors buffer => no alpha channel


            // If we have a DiffuseTexture, we need to get its sampler and change the used technique
            diffuseTexture = pointMaterial.DiffuseTexture;
            if (diffuseTexture != null)
            {
                diffuseTextureSampler = pointMaterial.DiffuseTextureSampler;

                // If no TextureSampler is set on the material, try to get sampler by using TextureSamplerType
                if (diffuseTextureSampler == null && pointMaterial.DiffuseTextureSamplerType != CommonSamplerTypes.Other)
                    diffuseTextureSampler = gpuDevice.SamplerFactory.GetSampler(pointMaterial.DiffuseTextureSamplerType);

                alphaClipThreshold = pointMaterial.AlphaClipThreshold;

                diffuseTextureIncludesAlpha = true;
                vertexColorsNeedAlpha = diffuseTexture.HasTransparentPixels ? true : vertexColorsNeedAlpha; // If the texture contains some transparent pixels

                isMaterialColorPreMultiplied = diffuseTexture.IsPreMultipliedAlpha;
            }
            else
            {
                // If we do not have a diffuseTexture, we should check material color
                isMaterialColorPreMultiplied = (vertexColorsBuffer == null) || pointMaterial.IsPreMultipliedAlphaColor;
            }
        }
        else if (material is IDiffuseMaterial diffuseMaterial)
        {
            isMaterialColorPreMultiplied = diffuseMaterial.IsPreMultipliedAlphaColor;
        }
        else
        {
            isMaterialColorPreMultiplied = false;
        }

        // If UsePixelIndexColor, set renderingItem properties back to defaults (we only want to use position and color vertex input state) and set needed properties
        if (UsePixelIndexColor)
        {
            isTrianglePrimitiveTopology = false;
            vertexColorsBuffer = null;
            diffuseTexture = null;
            diffuseTextureIncludesAlpha = false;
            isMaterialColorPreMultiplied = false;
            vertexColorsNeedAlpha = false;

            alphaClipThreshold = -1; // No alpha clip
        }


        // Set alphaClipThreshold as pushConstant
        var alphaClipThresholdBytes = BitConverter.GetBytes(alphaClipThreshold);
        renderingItem.PushConstantsBytes = alphaClipThresholdBytes;

        if (vertexColorsBuffer != null && vertexColorsBuffer.ItemsCount < renderingItem.VertexCount)
            Log.Warn?.Write(StaticTypeFullName, "Length of vertexColors buffer ({0}) is smaller than number of vertex buffer items ({1}); use UpdateVertexColors to set the correct vertex colors. RenderingItem's parent node: {2}",
                            vertexColorsBuffer.ItemsCount, renderingItem.VertexCount, renderingItem.ParentSceneNode?.Id.ToString() ?? "null");

        if (vertexSizeBuffer != null && vertexSizeBuffer.ItemsCount < renderingItem.VertexCount)
            Log.Warn?.Write(StaticTypeFullName, "Length of vertexSizeBuffer ({0}) is smaller than number of vertex buffer items ({1}); use UpdateVertexSizes to set the correct vertex sizes. RenderingItem's parent node: {2}",
                            vertexSizeBuffer.ItemsCount, renderingItem.VertexCount, renderingItem.ParentSceneNode?.Id.ToString() ?? "null");



        var hasVertexColors = vertexColorsBuffer != null;
        var hasVertexSize = vertexSizeBuffer != null;
        if (hasVertexColors && hasVertexSize)
            renderingItem.AdditionalVertexBuffers = [vertexColorsBuffer!.Buffer, vertexSizeBuffer!.Buffer]; // because we do check !-null, we can ignore the warning
        else if (hasVertexColors)
            renderingItem.AdditionalVertexBuffers = [vertexColorsBuffer!.Buffer];
        else if (hasVertexSize)
            renderingItem.AdditionalVertexBuffers = [vertexSizeBuffer!.Buffer];
        else
            renderingItem.AdditionalVertexBuffers = null;


        var selectedEffectTechnique = GetStandardEffectTechnique(isTrianglePrimitiveTopology, vertexColorsNeedAlpha.GetValueOrDefault(), hasVertexColors, hasVertexSize, diffuseTextureIncludesAlpha, isMaterialColorPreMultiplied, UsePixelIndexColor, renderingContext, out _ /* techniqueIndex */);
        if (selectedEffectTechnique == null)
        {
            Log.Warn?.Write(StaticTypeFullName, Id, "Selected effect technique for material type {0} (material {1}/{2}) was null; using default effect technique", material.GetType().Name, material.Id, material.ToString());

            InitializePipeline(renderingContext);
            selectedEffectTechnique = _effectTechnique;
        }


        var memoryBlockIndex = material.MaterialBlockIndex;
        var memoryBlockDataItemIndex = material.MaterialIndex;

        InitializeMaterialsArray();
        var gpuMemoryBlock = _materialsDataBlockPool.GetMemoryBlockOrDefault(memoryBlockIndex, memoryBlockDataItemIndex);

        DescriptorSet[]? materialDescriptorSets;

        // If any texture is set on the material, we need to also set the descriptor sets for this texture
        if (diffuseTexture != null && diffuseTextureSampler != null)
        {
            materialDescriptorSets = GetMaterialDescriptorSets(memoryBlockIndex, diffuseTexture, diffuseTextureSampler);
        }
        else if (gpuMemoryBlock != null)
        {
            materialDescriptorSets = gpuMemoryBlock.DescriptorSets;
        }
        else
        {
            materialDescriptorSets = null;
        }

        renderingItem.EffectTechnique = selectedEffectTechnique;
        renderingItem.MaterialDescriptorSets = materialDescriptorSets;


        // We use Id shifted to left by 8 bits (we leave 8 bits for id the render order set on draw batches)
        // For example, if first effect has Id 256, its value would be 256*256 = 65536; second effect would have value 131072, ...
        var stateSortValue = ((uint)Id) << 8;

        renderingItem.StateSortValue = stateSortValue;

        // Set VertexBufferDescription if not set on Item
        // NOTE: renderingItem.VertexBufferDescription might be null if this effect is not added to a MaterialModifier (because then the material's effect is used for rendering of such objects)
        //       In that case we could just return (because it is not our responsibility to set renderingItem.VertexBufferDescription)
        //       but we still continue because we might still get some warning about missing vertexColorsBuffer or vertexSizeBuffer
        if (renderingItem.VertexBufferDescription == null && !renderingItem.Flags.HasFlag(RenderingItemFlags.NoVertexBuffer))
        {
            renderingItem.VertexBufferDescription = _positionVertexBufferDescription;
            Log.Warn?.Write(StaticTypeFullName, Id, "renderingItem.VertexBufferDescription was not set; using VertexPosition VertexBufferDescriptions.");
        }
    }

    internal static GpuBuffer? GetPixelSizesBuffer(Mesh mesh, VulkanDevice gpuDevice)
    {
        var vertexSizeBuffer = mesh.GetDataChannelGpuBuffer(MeshDataChannelTypes.PixelSizes);
        if (vertexSizeBuffer == null)
        {
            var vertexSizes = mesh.GetDataChannel(MeshDataChannelTypes.PixelSizes);
            if (vertexSizes != null)
            {
                if (vertexSizes is float[] vertexSizes2)
                {
                    vertexSizeBuffer = gpuDevice.CreateBuffer(vertexSizes2, BufferUsageFlags.VertexBuffer, isDeviceLocal: true, canUseBatchStagingDataUpload: true);
                    mesh.SetDataChannelGpuBuffer(MeshDataChannelTypes.PixelSizes, vertexSizeBuffer);
                }
                else
                {
                    Log.Warn?.Write(StaticTypeFullName, "Vertex sizes (which currently must be defined as float[]) are defined but are not of type float[] - instead, they are defined as type " + vertexSizes.GetType().Name + "; this is currently not supported.");
                }
            }
        }

        return vertexSizeBuffer;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private void InitializePipeline(RenderingContext renderingContext)
    {
        if (_effectTechnique != null && _effectTechnique.Pipeline.IsNotNull() || _positionVertexBufferDescription == null) 
            return;


        // Create main Pipeline
        if (_effectTechnique == null)
        {
            var tmpShaderStages = new PipelineShaderStageCreateInfo[] { _pixelShaderStage, _squarePixelShaderStage };
            _effectTechnique = new StandardEffectTechnique(Scene, "PixelEffect pipeline: " + currentSampleCountText + ", position + index")
            {
                VertexInputStatePtr = _positionVertexBufferDescription.PipelineVertexInputStateCreateInfoPtr,
                MaterialPushConstantShaderStages = ShaderStageFlags.Vertex, // We use material index that is set as push constant - we need to set this in the vertex shader instead of fragment shader
                InputAssemblyState = CommonStatesManager.GetInputAssemblyStateCreateInfo(PrimitiveTopology.PointList),
                ShaderStages = tmpShaderStages,
                PipelineLayout = _mainPipelineLayout,

                RasterizationState = CommonStatesManager.CullNone,
                ColorBlendAttachmentState = Scene.DefaultBlendState,
                DepthStencilState = Scene.DefaultOpaqueDepthStencilState
            };

            effectTechniques[0] = _effectTechnique;
            standardSampleCount = renderingContext.MultisampleCount;
        }

        _effectTechnique.CreatePipeline(renderingContext, PipelineCreateFlags.AllowDerivatives, _effectTechnique.Name);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private EffectTechnique? GetStandardEffectTechnique(bool isTrianglePrimitiveTopology, bool vertexColorsNeedAlpha, bool hasVertexColors, bool hasVertexSize, bool diffuseTextureIncludesAlpha, bool isMaterialColorPreMultiplied, bool usePixelIndexColor, RenderingContext renderingContext, out int techniqueIndex)
    {
        if (_positionVertexBufferDescription == null)
        {
            if (_positionVertexBufferDescription == null)
                Log.Warn?.Write(StaticTypeFullName, Id, "PixelEffect was not correctly initialized. This can be done by calling InitializeResources or OnRender method.");
            
            techniqueIndex = 0;
            return null;
        }


        InitializePipeline(renderingContext);

        techniqueIndex = GetTechniqueIndex(isTrianglePrimitiveTopology, vertexColorsNeedAlpha, hasVertexColors, hasVertexSize, diffuseTextureIncludesAlpha, isMaterialColorPreMultiplied, usePixelIndexColor);

        var selectedPointTechnique = effectTechniques[techniqueIndex];
        if (selectedPointTechnique == null)
        {
            // We don't have to worry about default effect technique with techniqueIndex 0 and renderingContext.MultisampleCount != sampleCount
            if (techniqueIndex == 0 && renderingContext.MultisampleCount == standardSampleCount)
            {
                // Use default effect technique
                selectedPointTechnique = _effectTechnique;
            }
            else
            {
                // We need to create a new effect technique
                var textureQualifier = (isTrianglePrimitiveTopology ? "T" : "");
                var customPropertiesQualifier = ((isMaterialColorPreMultiplied && hasVertexColors) ? "M1R2" : "");
                var recolorIndexQualifier = ((hasVertexColors) ? "R1" : "");
                var vertexSizeQualifier = (hasVertexSize) ? "S" : "";
                var indexColorQualifier = (usePixelIndexColor ? "I" : "" );
                var vertexColorsBufferDoesNotContainAlphaQualifier = (vertexColorsNeedAlpha) ? "A" : "";
                var diffuseTextureQualifier = (diffuseTextureIncludesAlpha) ? "D" : "";

                var fullQualifierName = textureQualifier + customPropertiesQualifier + recolorIndexQualifier + vertexSizeQualifier + indexColorQualifier;
                var techniqueName = vertexColorsBufferDoesNotContainAlphaQualifier + diffuseTextureQualifier + fullQualifierName + ", " + currentSampleCountText;

                nint vertexInputStatePtr;
                PipelineShaderStageCreateInfo pixelShaderStage;
                PipelineColorBlendAttachmentState blendAttachmentState;
                PipelineDepthStencilStateCreateInfo depthStencilState;
                
                if (vertexColorsNeedAlpha)
                {
                    blendAttachmentState = (!diffuseTextureIncludesAlpha || isMaterialColorPreMultiplied) ? CommonStatesManager.PremultipliedAlphaBlendAttachmentState : CommonStatesManager.NonPremultipliedAlphaBlendAttachmentState;
                    depthStencilState = Scene.DefaultTransparentDepthStencilState;
                }
                else
                {
                    blendAttachmentState = CommonStatesManager.OpaqueAttachmentState;
                    depthStencilState = Scene.DefaultOpaqueDepthStencilState;
                }



                if (isTrianglePrimitiveTopology)
                {
                    vertexInputStatePtr = renderingContext.GpuDevice.VertexBufferDescriptionsManager.GetPositionNormalTextureVertexBufferDescription().PipelineVertexInputStateCreateInfoPtr; // contains position, normal and texCoord

                    if (hasVertexColors)
                        Log.Warn?.Write("Using diffuse texture and vertex colors for point rendering, but color from texture is ignored..");

                    if (hasVertexSize)
                        Log.Warn?.Write("Using diffuse texture and pixel size for point rendering, but pixel size from texture is ignored..");
                }
                else if (!hasVertexColors && !hasVertexSize)
                {
                    vertexInputStatePtr = _positionVertexBufferDescription.PipelineVertexInputStateCreateInfoPtr; // only position
                }
                else
                {
                    if (hasVertexColors && hasVertexSize)
                        vertexInputStatePtr = renderingContext.GpuDevice.VertexBufferDescriptionsManager.GetPosition0Color1Size2VertexBufferDescription().PipelineVertexInputStateCreateInfoPtr; // position + vertexColor + vertexSize
                    else if (hasVertexColors)
                        vertexInputStatePtr = renderingContext.GpuDevice.VertexBufferDescriptionsManager.GetPosition0Color1VertexBufferDescription().PipelineVertexInputStateCreateInfoPtr; // position + vertexColor
                    else if (hasVertexSize)
                        vertexInputStatePtr = renderingContext.GpuDevice.VertexBufferDescriptionsManager.GetPosition0Size1VertexBufferDescription().PipelineVertexInputStateCreateInfoPtr; // position + vertexSize
                    else
                        vertexInputStatePtr = IntPtr.Zero; // will not happen because we checked for two possible values already: !pointsNode.HasVertexColors && !pointsNode.HasVertexSize
                }


                // assign custom vertex shader if needed
                if (fullQualifierName.Length == 0)
                {
                    pixelShaderStage = _pixelShaderStage;
                }
                else
                {
                    var vertexShaderStageKey = fullQualifierName + "_VS";
                    
                    if (!_vertexShaderStagesDictionary.TryGetValue(vertexShaderStageKey, out pixelShaderStage))
                    {
                        pixelShaderStage = renderingContext.GpuDevice.ShadersManager.GetOrCreatePipelineShaderStage("PixelShader_" + fullQualifierName, ShaderStageFlags.Vertex, "main");
                        _vertexShaderStagesDictionary.Add(vertexShaderStageKey, pixelShaderStage);
                    }
                }

                PipelineShaderStageCreateInfo shaderStage2;
                PipelineLayout pipelineLayout;
                if (diffuseTextureIncludesAlpha)
                {
                    InitializePixelShaderWithTexture();


                    if (_pixelShaderStageWithTexture == null)
                    {
                        _pixelShaderStageWithTexture = renderingContext.GpuDevice.ShadersManager.GetOrCreatePipelineShaderStage("PixelShader_WithTexture", ShaderStageFlags.Fragment, "main");
                    }

                    shaderStage2 = _pixelShaderStageWithTexture.Value;

                    pipelineLayout = _mainWitTexturePipelineLayout;
                }
                else
                {
                    shaderStage2 = _squarePixelShaderStage;

                    pipelineLayout = _mainPipelineLayout;
                }


                var shaderStages = new PipelineShaderStageCreateInfo[] {pixelShaderStage, shaderStage2};


                selectedPointTechnique = new StandardEffectTechnique(Scene, "PixelEffect pipeline variant " + techniqueName)
                {
                    VertexInputStatePtr = vertexInputStatePtr,
                    MaterialPushConstantShaderStages = ShaderStageFlags.Vertex, // We use material index that is set as push constant - we need to set this in the vertex shader instead of fragment shader
                    InputAssemblyState = CommonStatesManager.GetInputAssemblyStateCreateInfo(PrimitiveTopology.PointList),
                    ShaderStages = shaderStages,
                    PipelineLayout = pipelineLayout,
                    ColorBlendAttachmentState = blendAttachmentState,
                    RasterizationState = CommonStatesManager.CullNone,
                    DepthStencilState = depthStencilState,
                };

                effectTechniques[techniqueIndex] = selectedPointTechnique;
            }
        }


        if (selectedPointTechnique.Pipeline.IsNull())
            selectedPointTechnique.CreateDerivativePipeline(renderingContext, PipelineCreateFlags.Derivative, _effectTechnique!.Pipeline, selectedPointTechnique.Name);


        return selectedPointTechnique;
    }

    // ReSharper disable once FlagArgument
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int GetTechniqueIndex(bool isTrianglePrimitiveTopology, bool vertexColorsNeedAlpha, bool hasVertexColors, bool hasVertexSize, bool diffuseTextureIncludesAlpha, bool isMaterialColorPreMultiplied, bool usePixelIndexColor)
    {
        if (isTrianglePrimitiveTopology)
            return 32 + (vertexColorsNeedAlpha ? 1 : 0) + (diffuseTextureIncludesAlpha ? 2 : 0) + (isMaterialColorPreMultiplied ? 4 : 0);

        if (usePixelIndexColor)
            return 40 + (hasVertexSize ? 1 : 0);

        return (vertexColorsNeedAlpha ? 1 : 0) + (hasVertexColors ? 2 : 0) + (hasVertexSize ? 4 : 0) + (diffuseTextureIncludesAlpha ? 8 : 0) + (isMaterialColorPreMultiplied ? 16 : 0);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal DescriptorSet[]? GetMaterialDescriptorSets(int materialBlockIndex, GpuImage diffuseTexture , GpuSampler diffuseTextureSampler)
    {
        CheckIfInitialized();

        InitializeMaterialsArray();
        InitializePixelShaderWithTexture();


        var gpuMemoryBlock = _materialsDataBlockPool.GetMemoryBlockOrDefault(materialBlockIndex);
        if (gpuMemoryBlock == null)
        {
            Log.Warn?.Write(StaticTypeFullName, Id, $"GpuMemoryBlock for materialBlockIndex {materialBlockIndex} is not set (no material is added where the the memory block would be set)");
            return null;
        }


        return Scene.GpuDevice.secondaryDescriptorCache!.GetDescriptorSets(gpuMemoryBlock.GpuBuffers, diffuseTexture, diffuseTextureSampler);
    }

    public void DisposeDescriptorSetForTexture(int materialBlockIndex, GpuImage diffuseTexture, GpuSampler diffuseTextureSampler)
    {
        if (_materialsDataBlockPool == null || Scene.GpuDevice == null!)
            return;

        var descriptorSetsCache = Scene.GpuDevice.secondaryDescriptorCache;
        if (descriptorSetsCache == null)
            return;

        var gpuMemoryBlock = _materialsDataBlockPool.GetMemoryBlockOrDefault(materialBlockIndex);
        if (gpuMemoryBlock != null)
            descriptorSetsCache.FreeDescriptorSets(gpuMemoryBlock.GpuBuffers, diffuseTexture, diffuseTextureSampler);
    }

    /// <summary>
    /// This method should be called for this effect at the end of each frame rendering
    /// </summary>
    /// <param name="renderingContext">RenderingContext</param>
    public override void OnEndUpdate(RenderingContext renderingContext)
    {
        InitializeMaterialsArray();

        _materialsDataBlockPool.UpdateDataBlocks(renderingContext.CurrentInFlightFrameIndex);
    }

    /// <summary>
    /// Returns a string with the information about current memory allocations for this effect
    /// </summary>
    /// <param name="dumpBlockUsageTable"></param>
    /// <returns></returns>
    public override string GetMemoryInfo(bool dumpBlockUsageTable = true)
    {
        var sb = new StringBuilder();

        InitializeMaterialsArray();
        _materialsDataBlockPool.AddMemoryBlocksInfo(sb, dumpBlockUsageTable);

        return sb.ToString();
    }


    /// <summary>
    /// This method should be internaly called from FrameRendersQueue
    /// </summary>
    /// <param name="increaseFrameNumber"></param>
    /// <param name="freeEmptyMemoryBlocks"></param>
    public override void Cleanup(bool increaseFrameNumber, bool freeEmptyMemoryBlocks)
    {
        InitializeMaterialsArray();
        _materialsDataBlockPool.Cleanup(increaseFrameNumber, freeEmptyMemoryBlocks, FreeDescriptorSetsForDataBuffer);
    }

    /// <summary>
    /// Frees the DescriptorSets that were created for the specified data buffers
    /// </summary>
    /// <param name="memoryBlockIndex"></param>
    /// <param name="gpuBuffers"></param>
    private void FreeDescriptorSetsForDataBuffer(int memoryBlockIndex, GpuBuffer[] gpuBuffers)
    {
        var gpuDevice = Scene.GpuDevice;
        if (gpuDevice == null!)
            return;

        var descriptorSetsCache = gpuDevice.secondaryDescriptorCache;

        descriptorSetsCache?.FreeDescriptorSetsForDataBuffers(gpuBuffers);
    }

    protected internal override void OnInFlightFramesCountChanged(int newInFlightFramesCount)
    {
        var gpuDevice = Scene.GpuDevice;
        if (gpuDevice == null! || newInFlightFramesCount <= _inFlightFramesCount)
            return;

        // If number of in flight frames is increased we need to create additional descriptor sets
        if (_materialsDataBlockPool != null)
        {
            var gpuDescriptorSetCache = gpuDevice.secondaryDescriptorCache;
            if (gpuDescriptorSetCache != null)
            {
                var totalMemoryBlocksCount = _materialsDataBlockPool.MemoryBlocksCount;
                for (var i = 0; i < totalMemoryBlocksCount; i++)
                {
                    var memoryBlock = _materialsDataBlockPool.GetMemoryBlock(i);
                    gpuDescriptorSetCache.FreeDescriptorSetsForDataBuffers(memoryBlock.GpuBuffers);
                }
            }

            _materialsDataBlockPool.IncreaseGpuBuffersCount(newInFlightFramesCount);
        }

        _inFlightFramesCount = newInFlightFramesCount;
    }

    public override void DisposeMaterial(Material material)
    {
        DisposeMaterial(material, _materialsDataBlockPool!, Scene.GpuDevice?.secondaryDescriptorCache);
    }

    private DescriptorSet[]? CreateDescriptorSets(GpuBuffer[] gpuBuffers)
    {
        return _materialDescriptorSets?.CreateDescriptorSets(gpuBuffers);
    }

    private void FreeDescriptorSets(DescriptorSet[] descriptorSets)
    {
        _materialDescriptorSets?.FreeDescriptorSets(descriptorSets);
    }


    #endregion

    public override void ResetPipelines()
    {
        ResetPipelines(effectTechniques);
    }

    public override void ResetEffectTechniques()
    {
        DisposeEffectTechniques();
        _effectTechnique = null; // EffectTechnique is disposed by DisposeEffectTechniques
    }


    /// <summary>
    /// Overrides the base CommonEffect.Dispose method
    /// </summary>
    /// <param name="disposing">True if we are disposing the object manually (via Dispose method); false if disposing via finalizer</param>
    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;

        if (Scene == null)
            return;

        var gpuDevice = Scene.GpuDevice;
        if (gpuDevice != null && !gpuDevice.IsDisposed)
        {
            // Destroy objects in reverses order to how they were created.
            ResetPipelines();

            if (disposing && _materialsDataBlockPool != null)
            {
                _materialsDataBlockPoolDisposeAction.Dispose();
                _materialsDataBlockPool = null;
            }

            _positionVertexBufferDescription = null;

            // dispose pipeline layouts
            if (_mainWitTexturePipelineLayout.IsNotNull())
            {
                gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_mainWitTexturePipelineLayout.Handle, typeof(PipelineLayout));
                _mainWitTexturePipelineLayout = PipelineLayout.Null;
            }

            if (_mainPipelineLayout.IsNotNull())
            {
                gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_mainPipelineLayout.Handle, typeof(PipelineLayout));
                _mainPipelineLayout = PipelineLayout.Null;
            }

            if (_materialsDataGpuBufferDescriptorSetLayout.IsNotNull())
            {
                gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_materialsDataGpuBufferDescriptorSetLayout.Handle, typeof(DescriptorSetLayout));
                _materialsDataGpuBufferDescriptorSetLayout = DescriptorSetLayout.Null;
            }


            if (disposing && _materialDescriptorSets != null)
            {
                _materialDescriptorSetsDisposeAction.Dispose();
                _materialDescriptorSets = null;
            }


            if (disposing)
                DisposeEffectTechniques();

            _effectTechnique = null;
        }
        else
        {
            _effectTechnique = null; // always remove disposed objects
        }

        base.Dispose(disposing);
    }

    [StructLayout(LayoutKind.Explicit, Size = 32)] // NOTE1: This is single struct size and is used to calculate the offset of next item in array (the size must be multiple of 8!)
    internal unsafe struct PixelBlockData
    {
        public const int StructSize = 32;  // StructSize needs to be the same size as real sizeof(PixelBlockData)

        [FieldOffset(0)] public Color4 color;  // Vulkan offset: 0, size: 16
        [FieldOffset(16)] public float pixelSize;  // Vulkan offset: 16, size: 4
        // The following 12 bytes are unused (they pad the structure to 32 bytes)
        [FieldOffset(20)] private float unused20;
        [FieldOffset(24)] private float unused24;
        [FieldOffset(28)] private float unused28;
    }
}
