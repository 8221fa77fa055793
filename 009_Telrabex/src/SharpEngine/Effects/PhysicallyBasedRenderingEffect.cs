/*
 * Renders physically based materials with Vulkan. OnInitializeDeviceResources must run first: it
 * builds a fragment-stage descriptor set layout (one storage buffer, seven combined image
 * samplers), a pipeline layout that puts it after the scene, lights and world-matrix layouts, and
 * white 1x1 default textures. Each initialized material gets a slot in a per-frame GPU block pool
 * holding a 128-byte MaterialData record, and OnEndUpdate uploads changed records for the current
 * frame. At draw time ApplyRenderingItemMaterial picks one of eight lazily built pipelines,
 * derived from a base standard pipeline, by culling, blending and topology. It then rewrites the
 * material's descriptor sets, one per in-flight frame, which come from a nested pool that reuses
 * sets returned by disposed materials.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Effects;

public class PhysicallyBasedRenderingEffect : CommonEffect<StandardEffectTechnique>, IEffectConstructor<PhysicallyBasedRenderingEffect>
{
    /// <summary>
    /// Copied into the Gamma2 field of a material's record each time that record is written, so a
    /// new value reaches only materials initialized or updated after the change.
    /// </summary>
    public float Gamma = 2.2f;

    /// <summary>
    /// Prepended to the vertex and fragment shader names to form the resource ids passed to the
    /// shaders manager.
    /// </summary>
    private const string ShadersResourceIdPrefix = "PhysicallyBasedRendering.spv.";
    private static readonly string LogSourceName = typeof(PhysicallyBasedRenderingEffect).FullName!;

    /// <summary>
    /// Sets how many descriptor sets each material gets and how many GPU buffers the material block
    /// pool holds. OnInFlightFramesCountChanged raises it but never lowers it.
    /// </summary>
    private int _inFlightFramesCount;

    private GpuImage? _defaultColorMapTexture;
    private GpuImage? _defaultEnvironmentCubeMapTexture;
    private GpuSampler? _defaultSampler;

    private GpuDynamicMemoryBlockPool<MaterialData>? _materialsDataBlockPool;
    private DisposeToken _materialsDataBlockPoolDisposeToken;

    /// <summary>
    /// Descriptor sets for materials that are not PhysicallyBasedMaterial, keyed by instance.
    /// PhysicallyBasedMaterial keeps its own array in its descriptorSets field instead.
    /// </summary>
    private readonly Dictionary<Material, DescriptorSet[]> _materialDescriptorSetArrayByMaterial = new();

    private DescriptorSetPool? _pbrDescriptorSetPoolManager;
    private DisposeToken _pbrDescriptorSetPoolManagerDisposeToken;

    private DescriptorType[]? _pbrDescriptorSetTypes;


    private DescriptorSetLayout _pbrDescriptorSetLayout;

    private StandardEffectTechnique? _baseStandardTechnique;

    private PipelineShaderStageCreateInfo[]? _pipelineShaderStages;
    private PipelineLayout _pipelineLayout;

    private VertexBufferDescription? _vertexBufferDescription;

    /// <summary>
    /// Private, so instances come only from GetDefault or CreateNew, which register them with the
    /// scene's effects manager.
    /// </summary>
    private PhysicallyBasedRenderingEffect(Scene scene, string? uniqueEffectName)
        : base(scene, 8, uniqueEffectName)
    {
    }

    /// <summary>
    /// Validates the scene's GPU device before asking the effects manager for the shared instance
    /// of this effect type.
    /// </summary>
    public static PhysicallyBasedRenderingEffect GetDefault(Scene scene)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        scene.ValidateGpuDevice();

        return scene.EffectsManager.GetDefault<PhysicallyBasedRenderingEffect>();
    }

    /// <summary>
    /// The effect is registered before it is returned. Disposing the returned token runs
    /// InternalDispose, which disposes the effect.
    /// </summary>
    public static (PhysicallyBasedRenderingEffect Effect, DisposeToken DisposeToken) CreateNew(Scene scene, string? uniqueEffectName)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        var effect = new PhysicallyBasedRenderingEffect(scene, uniqueEffectName);
        scene.EffectsManager.RegisterEffect(effect);

        var disposeToken = new DisposeToken(effect.InternalDispose);
        return (effect, disposeToken);
    }

    private void InternalDispose()
    {
        CheckAndDispose(true);
    }

    /// <summary>
    /// The name is built from topology, sample-count text and the enum member name. For example,
    /// DoubleSided, a triangle list and sample text "s" give
    /// "PhysicallyBasedRenderingEffectTriangleList_s_DoubleSidedTechnique".
    /// </summary>
    private static string GetTechniqueName(TechniqueType techniqueType, bool isTriangleStrip, string sampleCountText)
    {
        string techniqueTypeName = Enum.GetName(typeof(TechniqueType), techniqueType);

        return "PhysicallyBasedRenderingEffect" + (isTriangleStrip ? "TriangleStrip" : "TriangleList") + "_" + sampleCountText + "_" + techniqueTypeName + "Technique";
    }

    protected override void OnInitializeDeviceResources(VulkanDevice gpuDevice)
    {
        _inFlightFramesCount = Scene.InFlightFramesCount;

        const int startMaxDescriptorSets = 128;
        // Each material takes one set per in-flight frame. With 3 frames, Math.Max(128, 24) gives
        // 128 sets per descriptor pool, which is enough for 42 materials before Allocate opens
        // another pool. With 20 frames the size grows to 160.
        int maxDescriptorSets = Math.Max(startMaxDescriptorSets, 8 * _inFlightFramesCount);

        // See: https://learnopengl.com/PBR/Lighting
        // PBR Metallic/roughness workflow uses the following texture maps:
        // 1. BaseColor (Albedo)
        // 2. MetalnessRoughness
        // 3. Normal
        // 4. AmbientOcclusion (AO)
        // 5. Environment 
        // 6. Emissive
        //
        // PBR Diffuse/specular workflow uses the following texture maps:
        // 1. BaseColor (with alpha)
        // 2. SpecularColor
        // 3. Normal
        // 4. AmbientOcclusion (AO)
        // 5. Environment 
        // 6. Emissive
        //
        // Both workflows use the same number and types of texture maps (only the base maps have different names)

        // NOTE: the order of descriptors must match the order used in the shader!
        _pbrDescriptorSetTypes = new[]
        {
            DescriptorType.StorageBuffer,        // binding = 0, PbrMaterialBuffer

            DescriptorType.CombinedImageSampler, // binding = 1, BaseColorTexture
            DescriptorType.CombinedImageSampler, // binding = 2, MetalnessRoughnessTexture
            DescriptorType.CombinedImageSampler, // binding = 3, NormalTexture
            DescriptorType.CombinedImageSampler, // binding = 4, AmbientOcclusionTexture
            DescriptorType.CombinedImageSampler, // binding = 5, EmissiveTexture
            DescriptorType.CombinedImageSampler, // binding = 6, EnvironmentCubeMap
            DescriptorType.CombinedImageSampler, // binding = 7, ShadowTexture
        };

        // The array position of each type becomes its binding number, so index 0 is the material
        // storage buffer and 1 to 7 are the texture bindings written in
        // ApplyRenderingItemMaterial.
        _pbrDescriptorSetLayout = gpuDevice.CreateDescriptorSetLayout(_pbrDescriptorSetTypes, ShaderStageFlags.Fragment, name: "- SubMaterial");

        (_pbrDescriptorSetPoolManager, _pbrDescriptorSetPoolManagerDisposeToken) = DescriptorSetPool.Create(gpuDevice, _pbrDescriptorSetTypes, _pbrDescriptorSetLayout,
                                                                                                           maxDescriptorSets, "PBR DescriptorSetPool");

        // ShadersManager take care of dispose of shader modules
        var shadersManager = gpuDevice.ShadersManager;
        var vertexShaderStage   = shadersManager.GetOrCreatePipelineShaderStage(ShadersResourceIdPrefix + "PhysicallyBasedRendering.vert", ShaderStageFlags.Vertex, "main");
        var fragmentShaderStage = shadersManager.GetOrCreatePipelineShaderStage(ShadersResourceIdPrefix + "PhysicallyBasedRendering.frag", ShaderStageFlags.Fragment, "main");

        _pipelineShaderStages = new PipelineShaderStageCreateInfo[] { vertexShaderStage, fragmentShaderStage };

        // A layout's position in this array is its set number: scene 0, lights 1, world matrices
        // 2, and the PBR material set 3.
        _pipelineLayout = gpuDevice.CreatePipelineLayout(
            new DescriptorSetLayout[]
            {
                Scene.SceneDescriptorSetLayout,
                Scene.AllLightsDescriptorSetLayout,
                Scene.AllWorldMatricesDescriptorSetLayout,
                _pbrDescriptorSetLayout
            },
            4, 4, -1, "PBR");


        // Every technique uses this position/normal/texture-coordinate vertex input description.
        _vertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionNormalTextureVertexBufferDescription();


        // One white pixel serves as the 2D default texture and as all six faces of the default
        // cube map.
        RawImageData defaultRawImageData = TextureFactory.Create1x1RawImageData(Color4.White);

        // Used in every texture binding that a material does not fill, so each binding in a
        // written set always points to a valid image.
        _defaultColorMapTexture = new GpuImage(gpuDevice, defaultRawImageData, false, "PBR EffectDefaultColorMapTexture") { IsPreMultipliedAlpha = true };

        _defaultEnvironmentCubeMapTexture = CubeMapLoader.LoadCubeMap(defaultRawImageData, defaultRawImageData, defaultRawImageData,
                                                                      defaultRawImageData, defaultRawImageData, defaultRawImageData,
                                                                      gpuDevice, "PBR EffectDefaultEnvironmentCubeMapTexture");

        _defaultSampler = gpuDevice.SamplerFactory.DefaultSampler;

        // Runs after all fields above are set, so the base class sees the finished resources.
        base.OnInitializeDeviceResources(gpuDevice);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization | MethodImplOptions.AggressiveInlining)]
    private void CreateStandardPipeline(RenderingContext renderingContext)
    {
        // Returns early only when the base pipeline exists. After ResetPipelines the technique
        // object is kept and only its pipeline is rebuilt below.
        if (_baseStandardTechnique != null && _baseStandardTechnique.Pipeline.IsNotNull())
            return;
        
        // Create base standard technique
        if (_baseStandardTechnique == null)
        {
            // The base technique is a triangle-strip Standard technique, matching slot 0 in the
            // index scheme of CreateTechniquePipeline.
            string techniqueName = GetTechniqueName(TechniqueType.Standard, isTriangleStrip: true, currentSampleCountText);

            _baseStandardTechnique = new StandardEffectTechnique(Scene, techniqueName)
            {
                VertexInputStatePtr      = _vertexBufferDescription!.PipelineVertexInputStateCreateInfoPtr,
                InputAssemblyState       = CommonStatesManager.TriangleStripInputAssemblyState,
                ShaderStages             = _pipelineShaderStages!,
                PipelineLayout           = _pipelineLayout,
                RasterizationState       = CommonStatesManager.CullClockwise,
                ColorBlendAttachmentState = Scene.DefaultBlendState,
                DepthStencilState        = Scene.DefaultOpaqueDepthStencilState,
                UseNegativeMaterialIndexForBackFaceMaterial = true, // for two sided materials
            };

            effectTechniques[0] = _baseStandardTechnique;
            // Records the sample count the base pipeline was built for. CreateTechniquePipeline
            // reuses the base technique for slot 0 only while the current count equals this value.
            standardSampleCount = renderingContext.MultisampleCount; // use the same MultisampleCount for the CommonEffect.EffectTechniques[0] technique
        }

        // AllowDerivatives lets every other technique create its pipeline as a derivative of this
        // one.
        _ = _baseStandardTechnique.CreatePipeline(renderingContext, PipelineCreateFlags.AllowDerivatives, _baseStandardTechnique.Name);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private EffectTechnique CreateTechniquePipeline(RenderingContext renderingContext, TechniqueType techniqueType, bool isTriangleStrip)
    {
        // Ensures the base pipeline exists, because every non-base pipeline below is derived from
        // it.
        CreateStandardPipeline(renderingContext);

        // The enum value gives 0 to 3, and list topology adds 4, so slots range from 0 to 7. For
        // example, AlphaBlending with a triangle list gives 3 + 4 = 7, and FrontFaceCulling with a
        // strip gives 1.
        int techniqueIndex = (int)techniqueType + (isTriangleStrip ? 0 : 4);

        var newTechnique = effectTechniques[techniqueIndex];
        if (newTechnique == null)
        {
            // If slot 0 is empty and the sample count matches the base technique, the base
            // technique is reused. Otherwise a separate technique with its own pipeline is built,
            // even for Standard.
            if (techniqueIndex == 0 && renderingContext.MultisampleCount == standardSampleCount)
            {
                newTechnique = _baseStandardTechnique; // reuse standard technique
            }
            else
            {
                string techniqueName = GetTechniqueName(techniqueType, isTriangleStrip, currentSampleCountText);

                PipelineRasterizationStateCreateInfo rasterizationState;

                switch (techniqueType)
                {
                    case TechniqueType.Standard:            rasterizationState = CommonStatesManager.CullClockwise;        break;
                    case TechniqueType.FrontFaceCulling:    rasterizationState = CommonStatesManager.CullCounterClockwise; break;
                    case TechniqueType.DoubleSided:
                    case TechniqueType.AlphaBlending:
                        rasterizationState = CommonStatesManager.CullNone;
                        break;

                    default: throw new ArgumentOutOfRangeException(nameof(techniqueType), techniqueType, null);
                }

                // Only AlphaBlending blends (non-premultiplied alpha). The other three types write
                // opaque color. All new techniques use depth read/write.
                var colorBlendAttachmentState = techniqueType == TechniqueType.AlphaBlending ? CommonStatesManager.NonPremultipliedAlphaBlendAttachmentState : CommonStatesManager.OpaqueAttachmentState;

                newTechnique = new StandardEffectTechnique(Scene, techniqueName)
                {
                    VertexInputStatePtr      = _vertexBufferDescription!.PipelineVertexInputStateCreateInfoPtr,
                    InputAssemblyState       = isTriangleStrip ? CommonStatesManager.TriangleStripInputAssemblyState : CommonStatesManager.TriangleListInputAssemblyState,
                    ShaderStages             = _pipelineShaderStages!,
                    PipelineLayout           = _pipelineLayout,
                    RasterizationState       = rasterizationState,
                    ColorBlendAttachmentState = colorBlendAttachmentState,
                    DepthStencilState        = CommonStatesManager.DepthReadWrite,
                    UseNegativeMaterialIndexForBackFaceMaterial = true
                };

                // Caching the technique means the switch above runs once per slot until the
                // techniques are disposed.
                effectTechniques[techniqueIndex] = newTechnique;
            }
        }

        // The pipeline is null for a newly built technique or after ResetPipelines. In both cases
        // it is derived from the base pipeline built at the top of this method.
        if (newTechnique!.Pipeline.IsNull())
        {
            // Create a derivative for standard technique 
            _ = newTechnique.CreateDerivativePipeline(renderingContext, PipelineCreateFlags.Derivative, _baseStandardTechnique!.Pipeline, newTechnique.Name);
        }

        return newTechnique;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [MemberNotNull(nameof(_materialsDataBlockPool))]
    private void CheckOrCreateMaterialDataBlockPool()
    {
        // Creates the pool on first use. MemberNotNull lets callers use the field without a null
        // check afterwards.
        if (_materialsDataBlockPool != null)
            return;

        if (Scene == null)
            throw new SharpEngineException("BlinnPhongEffect.Scene is not set");

        (_materialsDataBlockPool, _materialsDataBlockPoolDisposeToken) = GpuDynamicMemoryBlockPool<MaterialData>.Create(Scene, 128, _inFlightFramesCount, "PBR MaterialsDataBlockPool");
        // Keeping index 0 free matters because negating 0 gives 0, which would make a back-face
        // index equal the front-face index.
        _materialsDataBlockPool.PreventZeroBlockIndex = true; // When UseNegativeMaterialIndexForBackFaceMaterial is true then the material index of back face materials will be negative
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization | MethodImplOptions.AggressiveInlining)]
    public override void InitializeMaterial(Material material)
    {
        // The effect must be initialized, because the block pool is created with the frame count
        // stored at initialization.
        CheckIfInitialized();

        if (!material.IsInitialized)
            material.InitializeSceneResources(Scene);

        CheckOrCreateMaterialDataBlockPool();

        // A negative material index means the pool has no free slot left, and the material is
        // rejected.
        var (blockIndex, materialIndex) = _materialsDataBlockPool.GetNextFreeIndex();
        if (materialIndex < 0)
            throw new Exception("Reached max materials");

        // The slot is stored on the material so that updates, rendering and DisposeMaterial can
        // find its record again.
        material.SetMaterialBlock(blockIndex, materialIndex);

        UpdatePbrMaterialShaderData(material);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization | MethodImplOptions.AggressiveInlining)]
    public override void UpdateMaterial(Material material)
    {
        CheckIfInitialized();

        UpdatePbrMaterialShaderData(material);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void UpdatePbrMaterialShaderData(Material material)
    {
        int materialBlockIndex = material.MaterialBlockIndex;
        int materialIndex      = material.MaterialIndex;

        // Negative indices mean this effect never initialized the material. The update is skipped
        // with a warning instead of writing outside the block.
        if (materialBlockIndex < 0 || materialIndex < 0)
        {
            Log.Warn?.Write(LogSourceName, Id, $"PhysicallyBasedRenderingEffect.UpdatePbrMaterialShaderData: Material {material.Name}/{material.Id} not initialized; materialBlockIndex: {materialBlockIndex}; materialIndex: {materialIndex}");
            return;
        }

        CheckOrCreateMaterialDataBlockPool();

        var materialBlockData = _materialsDataBlockPool.GetMemoryBlock(materialBlockIndex, materialIndex);

        // These defaults stay in place for any property the material's interfaces do not supply. A
        // material without IPhysicallyBasedMaterial is written as black, fully metallic and fully
        // rough, with no maps.
        var pbrWorkflow         = PhysicallyBasedMaterial.PbrWorkflows.MetallicRoughness;
        var baseColor           = Color4.Black;
        var emissiveColor       = Color4.Black;
        float metalness         = 1;
        float roughness         = 1;
        float ambientOcclusionFactor = 1;
        var diffuseFactor       = Color4.Black;
        var specularFactor      = Color4.Black;
        int hasBaseColorMap     = 0;
        int hasMetalnessRoughnessOrSpecularMap = 0;
        int hasNormalMap        = 0;
        int hasAmbientOcclusionMap = 0;
        int hasEmissiveMap      = 0;
        bool hasEnvironmentMap  = false;
        bool isTwoSided         = false;

        float alphaClipThreshold = 0;
        float emissiveStrength = 1;

        if (material is IPhysicallyBasedMaterial physicallyBasedMaterial)
        {
            baseColor              = physicallyBasedMaterial.BaseColor;
            metalness              = physicallyBasedMaterial.Metalness;
            roughness              = physicallyBasedMaterial.Roughness;
            ambientOcclusionFactor = physicallyBasedMaterial.AmbientOcclusionFactor;
        }

        if (material is IEmissiveMaterial emissiveMaterial)
        {
            // The emissive RGB is stored with alpha set to 0.
            emissiveColor = new Color4(emissiveMaterial.EmissiveColor, 0);
        }

        if (material is ITwoSidedMaterial twoSidedMaterial)
        {
            isTwoSided = twoSidedMaterial.IsTwoSided;
        }

        // Only the concrete PhysicallyBasedMaterial supplies the workflow, texture-map flags,
        // alpha clip and emissive strength. Other IPhysicallyBasedMaterial types keep every
        // has-map flag at 0.
        if (material is PhysicallyBasedMaterial pbrMaterial)
        {
            pbrWorkflow = pbrMaterial.PbrWorkflow;

            if (pbrMaterial.PbrWorkflow == PhysicallyBasedMaterial.PbrWorkflows.MetallicRoughness)
            {
                // HasSecondaryColorMap has one meaning per workflow: a MetalnessRoughness map
                // here, or a SpecularColor map in the diffuse/specular branch.
                hasBaseColorMap = pbrMaterial.HasTextureMap(TextureMapTypes.BaseColor)  ? 1 : 0;
                hasMetalnessRoughnessOrSpecularMap = pbrMaterial.HasTextureMap(TextureMapTypes.MetalnessRoughness)  ? 1 : 0;
            }
            else
            {
                hasBaseColorMap = pbrMaterial.HasTextureMap(TextureMapTypes.DiffuseColor)  ? 1 : 0;
                hasMetalnessRoughnessOrSpecularMap = pbrMaterial.HasTextureMap(TextureMapTypes.SpecularColor)  ? 1 : 0;
                // Diffuse and specular factors are read only for the diffuse/specular workflow.
                // Metallic-roughness materials keep them black.
                diffuseFactor  = pbrMaterial.DiffuseFactor;
                specularFactor = pbrMaterial.SpecularFactor;
            }

            hasNormalMap        = pbrMaterial.HasTextureMap(TextureMapTypes.NormalMap)            ? 1 : 0;
            hasAmbientOcclusionMap = pbrMaterial.HasTextureMap(TextureMapTypes.AmbientOcclusion) ? 1 : 0;
            hasEmissiveMap      = pbrMaterial.HasTextureMap(TextureMapTypes.Emissive) ? 1 : 0;

            alphaClipThreshold  = pbrMaterial.AlphaClipThreshold;
            emissiveStrength  = pbrMaterial.EmissiveStrength;
            
            // Unlike the other flags, this one is a bool and is converted to 1 or 0 when the
            // record is written.
            hasEnvironmentMap   = pbrMaterial.HasTextureMap(TextureMapTypes.EnvironmentCubeMap);
        }

        // The block's span holds several MaterialData records, and materialIndex selects this
        // material's record within it.
        var materialDataSpan = materialBlockData.MemoryBlock.Data;

        // NOTE: when only ref if used then the shader data is not correctly initialized > at least some parts;
        //       so we set all fields to values individually.

        materialDataSpan[materialIndex].HasColorMap                 = hasBaseColorMap;
        materialDataSpan[materialIndex].BaseColor                   = baseColor;
        materialDataSpan[materialIndex].EmissiveColor               = emissiveColor;
        materialDataSpan[materialIndex].DiffuseFactor               = diffuseFactor;
        materialDataSpan[materialIndex].SpecularFactor              = specularFactor;

        // The enum is stored as an int so the shader record carries the numeric workflow value.
        materialDataSpan[materialIndex].PbrWorkflow                 = (int)pbrWorkflow;

        materialDataSpan[materialIndex].HasColorMap                 = hasBaseColorMap;
        materialDataSpan[materialIndex].HasSecondaryColorMap        = hasMetalnessRoughnessOrSpecularMap;
        materialDataSpan[materialIndex].HasNormalMap                = hasNormalMap;
        materialDataSpan[materialIndex].HasAmbientOcclusionMap      = hasAmbientOcclusionMap;
        materialDataSpan[materialIndex].HasEmissiveMap              = hasEmissiveMap;

        materialDataSpan[materialIndex].Metalness                   = metalness;
        materialDataSpan[materialIndex].Roughness                   = roughness;
        materialDataSpan[materialIndex].AmbientOcclusionFactor      = ambientOcclusionFactor;

        materialDataSpan[materialIndex].AlphaClipThreshold          = alphaClipThreshold;
        materialDataSpan[materialIndex].EmissiveStrength            = emissiveStrength;

        materialDataSpan[materialIndex].Gamma2                      = Gamma;
        materialDataSpan[materialIndex].IsTwoSided                  = isTwoSided ? 1 : 0;

        materialDataSpan[materialIndex].HasEnvironmentMap           = hasEnvironmentMap ? 1 : 0;

        // This only flags the block. The data reaches the GPU buffer for a frame when OnEndUpdate
        // calls UpdateDataBlocks with that frame's index.
        materialBlockData.MarkDataChanged();
    }

    /// <summary>
    /// Passes the block pool to the base overload, then returns the material's descriptor sets to
    /// the pool's free stack so a later material can reuse them.
    /// </summary>
    public override void DisposeMaterial(Material material)
    {
        DisposeMaterial(material, _materialsDataBlockPool, textureDescriptorSetsCache: null);

        DescriptorSet[]? materialDescriptorSets = null;

        if (material is PhysicallyBasedMaterial pbrMaterial)
            materialDescriptorSets = pbrMaterial.descriptorSets;
        else
            _materialDescriptorSetArrayByMaterial?.Remove(material, out materialDescriptorSets);

        // The sets go back only while the pool exists. After a pool rebuild in
        // OnInFlightFramesCountChanged, dictionary entries have already been cleared.
        if (materialDescriptorSets != null && _pbrDescriptorSetPoolManager != null)
        {
            _pbrDescriptorSetPoolManager.ReturnSets(materialDescriptorSets);
        }
    }

    /// <summary>
    /// Picks or builds the pipeline for the item, ensures the material has descriptor sets, and
    /// rewrites all of them with the material buffer, the texture maps (defaults where missing) and
    /// the shadow map. The technique and sets are then stored on the item.
    /// </summary>
    public override unsafe void ApplyRenderingItemMaterial(RenderingItem renderingItem, Material material, RenderingContext renderingContext)
    {
        CheckIfInitialized();

        if (renderingItem == null)
            throw new ArgumentNullException(nameof(renderingItem));

        if (material is not IPhysicallyBasedMaterial)
        {
            Log.Warn?.Write(LogSourceName, Id, "PhysicallyBasedRenderingEffect only supports IPhysicallyBasedMaterial materials; the material is not supported.");
            return;
        }

        var gpuDevice = Scene.GpuDevice!;
        // Pipelines, descriptor sets and buffers all belong to the scene's device, so a context on
        // another device cannot use them.
        if (gpuDevice != renderingContext.GpuDevice)
            throw new InvalidOperationException("The GpuDevice of the scene where the effect is initialized is not the same as the GpuDevice in the renderingContext");

        CheckIfDisposed();

        bool isTriangleStrip;

        var primitiveTopology = renderingItem.PrimitiveTopology;
        if (primitiveTopology == PrimitiveTopology.TriangleList)
        {
            isTriangleStrip = false;
        }
        else if (primitiveTopology == PrimitiveTopology.TriangleStrip)
        {
            isTriangleStrip = true;
        }
        else
        {
            // For an unsupported topology, a non-indexed item (IndexCount 0) is drawn as a strip
            // and an indexed item as a list.
            isTriangleStrip = renderingItem.IndexCount == 0;
            Log.Warn?.Write(LogSourceName, Id, $"PhysicallyBasedRenderingEffect does not support {renderingItem.PrimitiveTopology} PrimitiveTopology; using {(isTriangleStrip ? "TriangleStrip" : "TriangleList")} instead.");
        }

        var techniqueType = TechniqueType.Standard;

        // Transparency takes precedence over two-sidedness, which takes precedence over back-face
        // handling. A transparent two-sided material therefore gets AlphaBlending, which also
        // disables culling.
        if (material is ITransparentMaterial { HasTransparency: true })
        {
            techniqueType = TechniqueType.AlphaBlending;
        }
        else if (material is ITwoSidedMaterial { IsTwoSided: true })
        {
            techniqueType = TechniqueType.DoubleSided;
        }
        else
        {
            // The back-face flag is inverted when the scene is not right-handed. In a left-handed
            // scene, an item without the flag uses FrontFaceCulling, and a flagged item uses
            // Standard.
            bool isBackMaterial = renderingItem.Flags.HasFlag(RenderingItemFlags.IsBackFaceMaterial);
            if (!renderingContext.Scene.IsRightHandedCoordinateSystem)
                isBackMaterial = !isBackMaterial;

            if (isBackMaterial)
                techniqueType = TechniqueType.FrontFaceCulling; // for standardTechnique we need to use FrontFaceCulling
        }

        var effectTechnique = CreateTechniquePipeline(renderingContext, techniqueType, isTriangleStrip);
        renderingItem.EffectTechnique = effectTechnique;

        int materialBlockIndex = material.MaterialBlockIndex;
        int materialIndex      = material.MaterialIndex;

        CheckOrCreateMaterialDataBlockPool();

        // The record's block supplies the per-frame GPU buffers bound at binding 0 below.
        var materialDataBlock = _materialsDataBlockPool.GetMemoryBlockOrDefault(materialBlockIndex, materialIndex);
        
        // Check material descriptor set
        DescriptorSet[]? materialDescriptorSet;

        var pbrMaterial = material as PhysicallyBasedMaterial;

        if (pbrMaterial != null)
        {
            // New sets are allocated when none exist or when the in-flight frame count has grown,
            // for example from 2 to 3, since the old array has one set too few.
            if (pbrMaterial.descriptorSets == null || pbrMaterial.descriptorSets.Length < _inFlightFramesCount)
                pbrMaterial.descriptorSets = _pbrDescriptorSetPoolManager!.Allocate(_inFlightFramesCount, "PBR - " + material.Name);

            materialDescriptorSet = pbrMaterial.descriptorSets;
        }
        else if (!_materialDescriptorSetArrayByMaterial.TryGetValue(material, out materialDescriptorSet))
        {
            // Sets are cached per material instance, so later calls for the same material rewrite
            // the same sets.
            materialDescriptorSet = _pbrDescriptorSetPoolManager!.Allocate(_inFlightFramesCount, "PBR - " + material.Name);
            _materialDescriptorSetArrayByMaterial.Add(material, materialDescriptorSet);
        }

        // https://registry.khronos.org/vulkan/specs/1.3-extensions/man/html/VkDescriptorBufferInfo.html
        var bufferMaterialDescriptorBufferInfo = new DescriptorBufferInfo()
        {
            Buffer = materialDataBlock.GpuBuffers[renderingContext.CurrentInFlightFrameIndex].Buffer,
            Offset = 0,
            Range  = ulong.MaxValue
        };

        // Base color map
        var defaultImageDescriptor = new DescriptorImageInfo()
        {
            ImageView   = _defaultColorMapTexture!.ImageView,
            Sampler     = _defaultSampler!.Sampler,
            ImageLayout = _defaultColorMapTexture.imageLayout
        };

        // The environment binding needs a cube-map view, so a 2D default cannot stand in for it.
        var defaultEnvironmentCubeMapDescriptorInfo = new DescriptorImageInfo()
        {
            ImageView   = _defaultEnvironmentCubeMapTexture!.ImageView,
            Sampler     = _defaultSampler!.Sampler,
            ImageLayout = _defaultEnvironmentCubeMapTexture.imageLayout
        };

        // NOTE: indices of textures must match the order in the shader
        var textureDescriptors = stackalloc DescriptorImageInfo[7];
        // Slot i in this array feeds binding i + 1: 0 base/diffuse color, 1
        // metalness-roughness/specular, 2 normal, 3 AO, 4 emissive, 5 environment cube, 6 shadow.
        textureDescriptors[0] = defaultImageDescriptor;
        textureDescriptors[1] = defaultImageDescriptor;
        textureDescriptors[2] = defaultImageDescriptor;
        textureDescriptors[3] = defaultImageDescriptor;
        textureDescriptors[4] = defaultImageDescriptor;
        textureDescriptors[5] = defaultEnvironmentCubeMapDescriptorInfo;
        textureDescriptors[6] = defaultImageDescriptor;

        if (material is PhysicallyBasedMaterial)
        {
            bool isMetallicRoughnessWorkflow = ((PhysicallyBasedMaterial)material).PbrWorkflow == PhysicallyBasedMaterial.PbrWorkflows.MetallicRoughness;

            bool hasMetalnessRoughnessMap = false;
            bool hasMetalnessOrRoughnessMap = false;

            foreach (var texture in ((PhysicallyBasedMaterial)material).TextureMaps)
            {
                // Null and disposed textures are skipped, so their bindings keep the default
                // image.
                if (texture.Texture == null)
                    continue;

                if (texture.Texture.IsDisposed)
                {
                    Log.Error?.Write(LogSourceName, Id, $"Texture disposed: {texture.Texture.Id}");
                    continue;
                }

                // A map that belongs to the other workflow gets -1, as do unknown map types. For
                // example, a DiffuseColor map on a metallic-roughness material is ignored.
                int index = texture.MapType switch
                {
                    TextureMapTypes.BaseColor        => isMetallicRoughnessWorkflow ? 0 : -1,
                    TextureMapTypes.DiffuseColor     => isMetallicRoughnessWorkflow ? -1 : 0,
                    TextureMapTypes.MetalnessRoughness => isMetallicRoughnessWorkflow ? 1 : -1,
                    TextureMapTypes.SpecularColor    => isMetallicRoughnessWorkflow ? -1 : 1,
                    TextureMapTypes.NormalMap        => 2,
                    TextureMapTypes.AmbientOcclusion => 3,
                    TextureMapTypes.Emissive         => 4,
                    TextureMapTypes.EnvironmentCubeMap => 5,
                    _                                => -1
                };

                if (index < 0)
                {
                    // Separate Metalness or Roughness maps have no binding. They are only tracked
                    // so the warning below can report them.
                    if (texture.MapType == TextureMapTypes.Metalness || texture.MapType == TextureMapTypes.Roughness)
                        hasMetalnessOrRoughnessMap = true;

                    continue;
                }

                var sampler = texture.TextureSampler;
                if (sampler == null)
                {
                    // A texture with no sampler object and sampler type Other has no sampler to
                    // use, so it is skipped and its binding keeps the default.
                    if (texture.TextureSamplerType == CommonSamplerTypes.Other)
                        continue;

                    sampler = gpuDevice.SamplerFactory.GetSampler(texture.TextureSamplerType);
                }
                textureDescriptors[index] = new DescriptorImageInfo()
                {
                    ImageView   = texture.Texture.ImageView,
                    Sampler     = sampler.Sampler,
                    ImageLayout = texture.Texture.imageLayout,
                };

                // Records only combined maps that were actually bound. A combined map skipped
                // above therefore does not suppress the warning.
                hasMetalnessRoughnessMap |= texture.MapType == TextureMapTypes.MetalnessRoughness;
            }

            // The warning appears only when separate metalness or roughness maps exist and no
            // combined map was bound.
            if (!hasMetalnessRoughnessMap && hasMetalnessOrRoughnessMap)
                Log.Warn?.Write(LogSourceName, Id, $"PhysicallyBasedRenderingEffect: the Material {material.Id}/{material.Name} contains Metalness or Roughness map but does not contain MetalnessRoughness map required for the PBR effect. The Metalness and Roughness data other is not used.");
        }

        // Shadow
        var softShadowRenderingProvider = renderingContext.ShadowRenderingProvider;
        // The shadow image replaces the default in binding 7 only when both an image and a sampler
        // are available.
        if (softShadowRenderingProvider is { ShadowDepthImage: not null, ShadowDepthSampler: not null })
        {
            textureDescriptors[6] = new DescriptorImageInfo()
            {
                ImageView   = softShadowRenderingProvider.ShadowDepthImage.ImageView,
                Sampler     = softShadowRenderingProvider.ShadowDepthSampler.Sampler,
                ImageLayout = softShadowRenderingProvider.ShadowDepthImage.imageLayout,
            };
        }

        // Eight writes per set: binding 0 for the buffer and bindings 1 to 7 for textures,
        // matching the layout order.
        var writeDescriptorSetsArray = stackalloc WriteDescriptorSet[8]; // 1 for StorageBuffer and 7 for texture maps

        // Every set in the array, one per in-flight frame, is rewritten on each call, and all of
        // them get the current frame's buffer. A Range of ulong.MaxValue is VK_WHOLE_SIZE, so the
        // buffer is bound from offset 0 to its end.
        foreach (var pbrMaterialDescriptorSet in materialDescriptorSet!)
        {
            // https://registry.khronos.org/vulkan/specs/1.3-extensions/man/html/VkWriteDescriptorSet.html
            // Set Buffer in each materialDescriptorSet
            writeDescriptorSetsArray[0] = new WriteDescriptorSet()
            {
                SType           = StructureType.WriteDescriptorSet,
                DstSet          = pbrMaterialDescriptorSet,
                DescriptorType  = DescriptorType.StorageBuffer,
                DescriptorCount = 1,
                DstBinding      = 0,
                PBufferInfo     = &bufferMaterialDescriptorBufferInfo
            };

            // Set textures
            for (uint i = 0; i < 7; i++)
            {
                // Write i targets binding 1 + i and points at textureDescriptors[i]. The stack
                // memory stays valid until UpdateDescriptorSets returns.
                writeDescriptorSetsArray[1 + i] = new WriteDescriptorSet()
                {
                    SType           = StructureType.WriteDescriptorSet,
                    DstSet          = pbrMaterialDescriptorSet,
                    DescriptorType  = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    DstBinding      = 1 + i,
                    PImageInfo      = textureDescriptors + i
                };
            }

            // A single call applies all eight writes with no descriptor copies.
            gpuDevice.Vk.UpdateDescriptorSets(gpuDevice.Device, 8, writeDescriptorSetsArray, 0, null);
        }

        // The item receives the same array that is stored on the material or in the dictionary.
        renderingItem.MaterialDescriptorSets = materialDescriptorSet;
    }

    /// <summary>
    /// Uploads blocks marked by MarkDataChanged into the GPU buffers for the current in-flight
    /// frame, creating the pool first if needed.
    /// </summary>
    public override void OnEndUpdate(RenderingContext renderingContext)
    {
        CheckOrCreateMaterialDataBlockPool();

        _materialsDataBlockPool.UpdateDataBlocks(renderingContext.CurrentInFlightFrameIndex);
    }

    /// <summary>
    /// Forwards the frame-advance and free-empty-blocks flags, plus CleanupAction, to the block
    /// pool's own cleanup.
    /// </summary>
    public override void Cleanup(bool increaseFrameNumber, bool freeEmptyMemoryBlocks)
    {
        CheckOrCreateMaterialDataBlockPool();

        _materialsDataBlockPool.Cleanup(increaseFrameNumber, freeEmptyMemoryBlocks, CleanupAction);
    }

    private void CleanupAction(int count, GpuBuffer[] buffers)
    {
        var vulkanDevice = Scene!.GpuDevice!;
    }

    /// <summary>
    /// The counts only grow. Going from 2 to 3 frames enlarges the block pool's buffers, rebuilds
    /// the descriptor pool sized Math.Max(128, 8 * 3), and clears the dictionary. Existing
    /// PhysicallyBasedMaterial arrays are reallocated at their next draw because their length is
    /// now too short.
    /// </summary>
    protected internal override void OnInFlightFramesCountChanged(int newInFlightFramesCount)
    {
        var vulkanDevice = Scene.GpuDevice;
        if (vulkanDevice == null)
            return;

        if (newInFlightFramesCount <= _inFlightFramesCount)
            return;

        if (_materialsDataBlockPool != null)
            _materialsDataBlockPool.IncreaseGpuBuffersCount(newInFlightFramesCount);

        if (_pbrDescriptorSetPoolManager != null)
        {
            // Disposing the token defers destruction of the old pool until after the frame is
            // rendered, so sets still in use by that frame stay valid.
            _pbrDescriptorSetPoolManagerDisposeToken.Dispose();
            _pbrDescriptorSetPoolManager = null;
        }

        // The types exist only after OnInitializeDeviceResources, so before initialization no pool
        // is created here.
        if (_pbrDescriptorSetTypes != null)
        {
            (_pbrDescriptorSetPoolManager, _pbrDescriptorSetPoolManagerDisposeToken) = DescriptorSetPool.Create(vulkanDevice,
                                                                                                               _pbrDescriptorSetTypes, _pbrDescriptorSetLayout,
                                                                                                               Math.Max(128, 8 * newInFlightFramesCount),
                                                                                                               "PBR DescriptorSetPool");
        }

        // Entries point into the old pool, so they are dropped and those materials get fresh sets
        // from the new pool at their next draw.
        _materialDescriptorSetArrayByMaterial?.Clear();

        _inFlightFramesCount = newInFlightFramesCount;
    }

    /// <summary>
    /// Delegates to the base helper, passing all eight technique slots.
    /// </summary>
    public override void ResetPipelines()
    {
        ResetPipelines(effectTechniques);
    }

    /// <summary>
    /// All GPU cleanup runs only while the device is alive. Pools and default textures are released
    /// only when disposing. Layout handles are destroyed on the main thread after the current frame
    /// is rendered.
    /// </summary>
    protected override unsafe void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;

        var gpuDevice = Scene.GpuDevice;
        if (gpuDevice != null && !gpuDevice.IsDisposed)
        {
            ResetPipelines();

            if (disposing)
            {
                if (_materialsDataBlockPool != null)
                {
                    _materialsDataBlockPoolDisposeToken.Dispose();
                    _materialsDataBlockPool = null;
                }
            }

            _vertexBufferDescription = null;

            if (_pipelineLayout.IsNotNull())
            {
                gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_pipelineLayout.Handle, typeof(PipelineLayout));
                _pipelineLayout = PipelineLayout.Null;
            }

            if (_pipelineShaderStages != null)
            {
                for (int i = 0; i < _pipelineShaderStages.Length; i++)
                {
                    // A shader stage may carry a specialization-info pointer, which is handed back
                    // to the device for release.
                    nint sepcializationInfoPtr = (nint)_pipelineShaderStages[i].PSpecializationInfo;
                    if (sepcializationInfoPtr != nint.Zero)
                        gpuDevice.ReleaseShaderSpecializationInfo(sepcializationInfoPtr);
                }

                _pipelineShaderStages = null;
            }

            if (_pbrDescriptorSetLayout.IsNotNull())
            {
                gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_pbrDescriptorSetLayout.Handle, typeof(DescriptorSetLayout));
                _pbrDescriptorSetLayout = DescriptorSetLayout.Null;
            }

            _materialDescriptorSetArrayByMaterial.Clear();
            
            if (disposing)
            {
                if (_pbrDescriptorSetPoolManager != null)
                {
                    _pbrDescriptorSetPoolManagerDisposeToken.Dispose();
                    _pbrDescriptorSetPoolManager = null;
                }

                if (_defaultColorMapTexture != null)
                {
                    _defaultColorMapTexture.Dispose();
                    _defaultColorMapTexture = null;
                }

                if (_defaultEnvironmentCubeMapTexture != null)
                {
                    _defaultEnvironmentCubeMapTexture.Dispose();
                    _defaultEnvironmentCubeMapTexture = null;
                }
            }

            // Clearing _baseStandardTechnique after disposing the techniques forces
            // CreateStandardPipeline to build a new base technique if this instance is used again.
            DisposeEffectTechniques();
            _baseStandardTechnique = null;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The numeric values 0 to 3 are used directly in the technique slot index, so the member order
    /// must stay as it is.
    /// </summary>
    private enum TechniqueType
    {
        Standard,            // CullClockwise
        FrontFaceCulling,    // CullCounterClockwise
        DoubleSided,         // CullNone
        AlphaBlending,       // CullNone
    }

    /// <summary>
    /// A 128-byte explicit layout whose offsets must match the shader's material storage buffer.
    /// Each Color4 takes 16 bytes (four floats), the ints and floats 4 bytes each, and
    /// Reserved1/Reserved2 pad the record from 120 to 128.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = DataSize)]
    internal struct MaterialData
    {
        [FieldOffset(0)]  public Color4 BaseColor;
        [FieldOffset(16)] public Color4 EmissiveColor;
        [FieldOffset(32)] public Color4 DiffuseFactor;
        [FieldOffset(48)] public Color4 SpecularFactor;

        [FieldOffset(64)] public int PbrWorkflow;

        [FieldOffset(68)] public int HasColorMap;
        [FieldOffset(72)] public int HasSecondaryColorMap;
        [FieldOffset(76)] public int HasNormalMap;
        [FieldOffset(80)] public int HasAmbientOcclusionMap;
        [FieldOffset(84)] public int HasEmissiveMap;

        [FieldOffset(88)] public float Metalness;
        [FieldOffset(92)] public float Roughness;
        [FieldOffset(96)] public float AmbientOcclusionFactor;
        [FieldOffset(100)] public float AlphaClipThreshold;
        [FieldOffset(104)] public float EmissiveStrength;
        [FieldOffset(108)] public float Gamma2;

        [FieldOffset(112)] public int IsTwoSided;
        [FieldOffset(116)] public int HasEnvironmentMap;

        [FieldOffset(120)] public int Reserved1;
        [FieldOffset(124)] public int Reserved2;

        public const int DataSize = 128;
    }

    /// <summary>
    /// Hands out descriptor set arrays from a stack of Vulkan descriptor pools, each sized for
    /// _maxSetsPerPool sets. Allocations are cut from the newest pool, and arrays returned by
    /// disposed materials are reused first.
    /// </summary>
    private class DescriptorSetPool : GpuDeviceComponent
    {
        private DescriptorType[] _descriptorTypes;
        private DescriptorSetLayout _layout;
        private int _maxSetsPerPool;
        /// <summary>
        /// Sets still free in the newest pool. It starts at 0, so the first Allocate always creates
        /// a pool.
        /// </summary>
        private int _lastFreeDescriptorsForCurrentPool;

        private Stack<DescriptorPool> _pools = new Stack<DescriptorPool>();

        /// <summary>
        /// Whole arrays returned through ReturnSets, reused in last-in, first-out order.
        /// </summary>
        private Stack<DescriptorSet[]> _freeDescriptorSets = new Stack<DescriptorSet[]>();

        private DescriptorSetPool(VulkanDevice gpuDevice, DescriptorType[] descriptorTypes, DescriptorSetLayout layout, int maxDescriptorSets = 16, string? name = null) : base(gpuDevice, name)
        {
            if (gpuDevice == null)
                throw new ArgumentNullException(nameof(gpuDevice));

            _descriptorTypes = descriptorTypes;
            _layout = layout;
            _maxSetsPerPool = maxDescriptorSets;
        }

        public static (DescriptorSetPool PoolManager, DisposeToken DisposeToken) Create(VulkanDevice gpuDevice, DescriptorType[] descriptorTypes,
                                                                                       DescriptorSetLayout layout, int maxDescriptorSets = 16,
                                                                                       string? name = null)
        {
            var newPoolManager = new DescriptorSetPool(gpuDevice, descriptorTypes, layout, maxDescriptorSets, name);
            var disposeToken = new DisposeToken(newPoolManager.InternalDispose);

            return (newPoolManager, disposeToken);
        }

        /// <summary>
        /// Call InternalDispose on main thread after the scene container is rendered;
        /// this is needed, because the descriptorSetsPool can only be disposed after it is not used anymore.
        /// </summary>
        private void InternalDispose()
        {
            // The check inside the callback covers the case where the effect was disposed by
            // another path before the deferred call runs.
            if (IsDisposed)
                return;

            GpuDevice.ExecuteOnMainThreadAfterFrameRendered(() =>
            {
                if (IsDisposed)
                    return;

                CheckAndDispose(true);
            });
        }

        /// <summary>
        /// Called by PhysicallyBasedRenderingEffect when a material is disposed so its descriptor sets can be reused
        /// </summary>
        public void ReturnSets(DescriptorSet[] descriptorSets)
        {
            _freeDescriptorSets.Push(descriptorSets);
        }

        public DescriptorSet[] Allocate(int inFlightFramesCount, string debugNameSuffix)
        {
            // A reused array comes back with the length it was allocated with, and the requested
            // count is not applied to it.
            if (_freeDescriptorSets.TryPop(out var freeDescriptorSets))
            {
                // Reuse freeDescriptorSets
                return freeDescriptorSets;
            }

            DescriptorSet[] result;

            // A pool can never hold more than _maxSetsPerPool sets, so a larger request could not
            // be met even by a new pool.
            if (inFlightFramesCount > _maxSetsPerPool)
                throw new ArgumentOutOfRangeException($"Can not create {inFlightFramesCount} new descriptor sets; the requested size is larger then the maximum descriptor sets per pool ({_maxSetsPerPool}. Increse _maxSetsPerPool when initializing the PbrDescriptorSetPoolManager.");

            // With 128 sets per pool and 3 per request, after 42 requests 2 sets remain. The 43rd
            // request opens pool #1, and the 2 remaining sets in pool #0 stay unused.
            if (inFlightFramesCount > _lastFreeDescriptorsForCurrentPool)
            {
                string descriptorPoolName = $"{Name} - pool #{_pools.Count}";

                var newDescriptorPool = GpuDevice.CreateDescriptorPool(_descriptorTypes, _maxSetsPerPool, false, descriptorPoolName);

                _lastFreeDescriptorsForCurrentPool = _maxSetsPerPool;

                _pools.Push(newDescriptorPool);
            }

            // Sets always come from the newest pool, which the check above guarantees has room.
            result = GpuDevice.CreateDescriptorSets(_layout, _pools.Peek(), inFlightFramesCount, debugNameSuffix);
            _lastFreeDescriptorsForCurrentPool -= inFlightFramesCount;

            return result;
        }

        /// <summary>
        /// Destroys every descriptor pool it created, which frees all sets allocated from them, but
        /// only when disposing and while the device is alive.
        /// </summary>
        protected override unsafe void Dispose(bool disposing)
        {
            if (GpuDevice == null || GpuDevice.IsDisposed)
                return;

            if (disposing)
            {
                foreach (var item in _pools)
                {
                    GpuDevice.Vk.DestroyDescriptorPool(GpuDevice.Device, item, null);
                }

                _pools.Clear();
            }
        }

    }
}
