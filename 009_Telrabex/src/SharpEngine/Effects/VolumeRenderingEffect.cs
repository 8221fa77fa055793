/*
 * Renders volume data as a Vulkan effect that samples a transfer-function texture and a 3D slices
 * texture in the fragment shader. OnInitializeDeviceResources must run first: it builds the
 * texture descriptor-set layout and factory, the clamp sampler, the shader stages and the pipeline
 * layout that the later methods read. ApplyRenderingItemMaterial then picks one of two cached
 * techniques by the material's GradientFactor, creates that technique's pipeline on first use, and
 * fills the rendering item with fresh descriptor sets and an 8-byte push-constant block. Dispose
 * releases the same resources, but only while the scene's GPU device is still alive.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Effects;


/// <summary>
/// The 2 passed to the base constructor matches the two effectTechniques slots (0 and 1) filled by
/// GetOrCreateEffectTechnique.
/// </summary>
public class VolumeRenderingEffect : CommonEffect<StandardEffectTechnique>, IEffectConstructor<VolumeRenderingEffect>
{
    /// <summary>
    /// Prefix for shader resource names; the "+GRAYSCALE" and "+RGBA" suffixes added later select
    /// two variants of the same fragment shader.
    /// </summary>
    private const string ShadersFolder = "VolumeRendering.spv.";

    private PipelineShaderStageCreateInfo[] _opaqueShaderStages;
    private PipelineShaderStageCreateInfo[] _transparentShaderStages;
    private PipelineLayout _pipelineLayout;
    private static readonly string ClassName = typeof(VolumeRenderingEffect).FullName;

    private StandardEffectTechnique? _opaqueEffectTechnique;
    private StandardEffectTechnique? _transparentEffectTechnique;


    private VertexBufferDescription? _positionTexture3D_vertexBufferDescription;

    private VulkanDynamicDescriptorSetFactory? _textureDynamicDescriptorSetFactory;
    private DisposeToken _textureDynamicDescriptorSetFactoryDisposeToken;

    private GpuSampler? _clampSampler;

    /// <summary>
    /// Despite its name, this field holds the vertex stage, because it is loaded with
    /// ShaderStageFlags.Vertex; both stage arrays share it.
    /// </summary>
    private PipelineShaderStageCreateInfo _volumeRendering_fragmentShaderStageCreateInfo;
    private PipelineShaderStageCreateInfo _volumeRendering_grayscaleStageCreateInfo;
    private PipelineShaderStageCreateInfo _volumeRendering_rgbaStageCreateInfo;




    private VolumeRenderingEffect(Scene scene, string? uniqueEffectName)
        : base(scene, 2, uniqueEffectName)
    {
    }

    public static VolumeRenderingEffect GetDefault(Scene scene)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        scene.ValidateGpuDevice();

        return scene.EffectsManager.GetDefault<VolumeRenderingEffect>();
    }

    /// <summary>
    /// Registers the new effect with the scene's EffectsManager; disposing the returned token calls
    /// CheckAndDispose(true). A null uniqueEffectName is passed through unchanged.
    /// </summary>
    public static (VolumeRenderingEffect, DisposeToken) CreateNew(Scene scene, string? uniqueEffectName)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        var volumeRenderingEffect = new VolumeRenderingEffect(scene, uniqueEffectName!);

        scene.EffectsManager.RegisterEffect(volumeRenderingEffect);

        var disposeToken = new DisposeToken(() => volumeRenderingEffect.DisposeOnDispose());

        return (volumeRenderingEffect, disposeToken);
    }


    private void DisposeOnDispose()
    {
        CheckAndDispose(true);
    }

    protected override void OnInitializeDeviceResources(VulkanDevice gpuDevice)
    {
        // Two combined image samplers: binding 0 is the transfer function and binding 1 is the 3D
        // volume, matching the writes in GetOrCreateDescriptorSets.
        DescriptorType[] descriptorTypes = [DescriptorType.CombinedImageSampler, DescriptorType.CombinedImageSampler];

        // 1、创建 Descriptor Set Layout
        var textureLayoutHandle = gpuDevice.CreateDescriptorSetLayout(descriptorTypes, ShaderStageFlags.Fragment);

        // 2、创建动态 Descriptor Set Factory
        (_textureDynamicDescriptorSetFactory, _textureDynamicDescriptorSetFactoryDisposeToken) = VulkanDynamicDescriptorSetFactory.Create(gpuDevice, descriptorTypes, textureLayoutHandle, 2, 512);

        // 3、一些共用 Sampler
        _clampSampler = gpuDevice.SamplerFactory.GetSampler(CommonSamplerTypes.Clamp);

        // 4. 获取 Shader stages
        var shadersManager = gpuDevice.ShadersManager;

        _volumeRendering_fragmentShaderStageCreateInfo = shadersManager.GetOrCreatePipelineShaderStage(ShadersFolder + "volume_rendering.vert", ShaderStageFlags.Vertex);
        _volumeRendering_grayscaleStageCreateInfo = shadersManager.GetOrCreatePipelineShaderStage(ShadersFolder + "volume_rendering.frag+GRAYSCALE", ShaderStageFlags.Fragment);
        _volumeRendering_rgbaStageCreateInfo = shadersManager.GetOrCreatePipelineShaderStage(ShadersFolder + "volume_rendering.frag+RGBA", ShaderStageFlags.Fragment);

        // The opaque technique pairs the vertex stage with the GRAYSCALE fragment variant, and the
        // transparent technique pairs it with the RGBA variant.
        _opaqueShaderStages = new[]
        {
            _volumeRendering_fragmentShaderStageCreateInfo,
            _volumeRendering_grayscaleStageCreateInfo,
        };

        _transparentShaderStages = new[]
        {
            _volumeRendering_fragmentShaderStageCreateInfo,
            _volumeRendering_rgbaStageCreateInfo,
        };

        // The texture layout comes fourth, after the three scene layouts. The 8 bytes per stage
        // hold the two floats written in ApplyRenderingItemMaterial.
        _pipelineLayout = gpuDevice.CreatePipelineLayout([
            Scene.SceneDescriptorSetLayout, 
            Scene.AllLightsDescriptorSetLayout,
            Scene.AllWorldMatricesDescriptorSetLayout,
            textureLayoutHandle,
        ], vertexPushConstantsSize: 8, fragmentPushConstantsSize: 8);

        // Caches the vertex buffer description now, so its pointer is ready when a technique is
        // built.
        GetOrCreateUnitFrontRenderingCube_VertexBufferDescription(gpuDevice);

        base.OnInitializeDeviceResources(gpuDevice);
    }

    [MemberNotNull(nameof(_positionTexture3D_vertexBufferDescription))]
    private void GetOrCreateUnitFrontRenderingCube_VertexBufferDescription(VulkanDevice gpuDevice)
    {
        _positionTexture3D_vertexBufferDescription ??= gpuDevice.VertexBufferDescriptionsManager.GetPositionTexture3DVertexBufferDescription();
    }

    /// <summary>
    /// No per-material state is kept: descriptor sets and push constants are rebuilt on every
    /// ApplyRenderingItemMaterial call.
    /// </summary>
    public override void InitializeMaterial(Material material)
    {
    }

    public override void UpdateMaterial(Material material)
    {
    }

    public override void DisposeMaterial(Material material)
    {
    }
    
    public override void ApplyRenderingItemMaterial(RenderingItem renderingItem, Material material, RenderingContext renderingContext)
    {
        ArgumentNullException.ThrowIfNull(renderingItem);
        
        // When the material is not a VolumeMaterial, the method only logs a warning and leaves the
        // rendering item untouched.
        if (material is not VolumeMaterial volumeMaterial)
        {
            Log.Warn?.Write(ClassName, Id, "modelNode.Material is not VolumeMaterial");
            return;
        }

        CheckIfDisposed();
        
        // Any GradientFactor above zero selects the transparent/RGBA technique. For example, 0
        // gives the opaque/GRAYSCALE technique and 0.5 gives the transparent one.
        var effectTechnique = GetOrCreateEffectTechnique(renderingContext, hasTransparentColor: volumeMaterial.GradientFactor > 0);

        // Pipelines are created lazily here, on the first item that uses the technique or after
        // ResetPipelines has cleared them.
        if (effectTechnique.Pipeline.IsNull())
            effectTechnique.CreatePipeline(renderingContext, PipelineCreateFlags.AllowDerivatives, effectTechnique.Name);
            
        renderingItem.EffectTechnique = effectTechnique;
        renderingItem.MaterialDescriptorSets = GetOrCreateDescriptorSets(volumeMaterial, renderingContext);
        renderingItem.MaterialIndex = 0; // always 0, only Material[0] is used
        // Shifting the Id left by 8 clears the low 8 bits. For example, Id 3 gives 768, so items
        // of this effect sort together.
        renderingItem.StateSortValue = (uint)(Id << 8);

        // The material's own array is written in place and then handed to the item, so
        // parameterData must hold at least 8 bytes.
        var pushConstantBytes = volumeMaterial.parameterData;
        
        // Layout of the push constants: GradientFactor as a float at byte 0 and ValueClipThreshold
        // at byte 4.
        Unsafe.As<byte, float>(ref pushConstantBytes[0]) = volumeMaterial.GradientFactor;
        Unsafe.As<byte, float>(ref pushConstantBytes[4]) = volumeMaterial.ValueClipThreshold;

        renderingItem.PushConstantsBytes = pushConstantBytes;
        
        // These checks only log warnings; rendering continues with whatever vertex buffer
        // description and topology the item has.
        if (!ReferenceEquals(renderingItem.VertexBufferDescription, _positionTexture3D_vertexBufferDescription))
            Log.Warn?.Write(ClassName, Id, $"Using unexpected vertex buffer description: {renderingItem.VertexBufferDescription?.Name}");
        
        if (renderingItem.PrimitiveTopology != PrimitiveTopology.TriangleList)
            Log.Warn?.Write(ClassName, Id, $"Wrong topology: {renderingItem.PrimitiveTopology} (expected: TriangleList)");
    }

    private unsafe DescriptorSet[] GetOrCreateDescriptorSets(VolumeMaterial material, RenderingContext renderingContext)
    {
        // Returns null before device resources exist or after Dispose has cleared the factory or
        // the sampler.
        if (_textureDynamicDescriptorSetFactory == null || _clampSampler == null)
            return null!;

        // Missing textures fall back to ImageView.Null, which is still written into the set after
        // the warnings below.
        var transferImageView = material.TransferFunctionTexture?.ImageView  ?? ImageView.Null;
        var volume3DImageView = material.SlicesTexture3D?.ImageView ?? ImageView.Null;

        if (transferImageView == ImageView.Null)
            Log.Warn?.Write(ClassName, Id, $"{nameof(material.TransferFunctionTexture)} of {nameof(VolumeMaterial)} is not set!");

        if (volume3DImageView == ImageView.Null)
            Log.Warn?.Write(ClassName, Id, $"{nameof(material.SlicesTexture3D)} of {nameof(VolumeMaterial)} is not set!");

        int swapChainImagesCount = renderingContext.SwapChainImagesCount;
        // Asks for one descriptor set per swap-chain image; Item1 holds them, and each one is
        // written identically in the loop.
        var descriptorSetWithElementsOffset = _textureDynamicDescriptorSetFactory.GetDescriptorSets(swapChainImagesCount);

        var descriptorSetSpan = descriptorSetWithElementsOffset.Item1;

        // The two write structs are reused on every iteration. Their PImageInfo points at locals
        // of the same iteration, which stay valid because UpdateDescriptorSets runs before the
        // iteration ends.
        var writeDescriptorSets = stackalloc WriteDescriptorSet[2];

        for (var i = 0; i < swapChainImagesCount; i++)
        {
            var transferImageInfo = new DescriptorImageInfo
            {
                ImageView = transferImageView,
                Sampler = _clampSampler.Sampler,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
            };
            
            writeDescriptorSets[0] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = descriptorSetSpan[i],
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                DstBinding = 0,
                PImageInfo = &transferImageInfo,
            };
            
            var density3DImageInfo = new DescriptorImageInfo
            {
                ImageView = volume3DImageView,
                Sampler = _clampSampler.Sampler,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
            };

            writeDescriptorSets[1] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = descriptorSetSpan[i],
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                DstBinding = 1,
                PImageInfo = &density3DImageInfo,
            };

            // Writes both bindings of one set in a single call, with no descriptor copies.
            renderingContext.GpuDevice.Vk.UpdateDescriptorSets(renderingContext.GpuDevice.Device, 2, writeDescriptorSets, 0, null);
        }

        return descriptorSetSpan;
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private StandardEffectTechnique GetOrCreateEffectTechnique(RenderingContext renderingContext, bool hasTransparentColor)
    {
        // Returns the cached technique for the requested mode; only a miss falls through to
        // construct one.
        if (hasTransparentColor)
        {
            if (_transparentEffectTechnique != null)
                return _transparentEffectTechnique;
        }
        else if (_opaqueEffectTechnique != null)
            return _opaqueEffectTechnique;

        {
            // Ensures the vertex buffer description exists, since the technique below reads its
            // vertex input state pointer.
            GetOrCreateUnitFrontRenderingCube_VertexBufferDescription(renderingContext.GpuDevice);

            StandardEffectTechnique effectTechnique;
            if (hasTransparentColor)
            {
                // Both modes use premultiplied alpha blending and push constants flagged for the
                // vertex stage; they differ only in the fragment shader variant.
                effectTechnique = new StandardEffectTechnique(Scene, $"{nameof(VolumeRenderingEffect)} (samples: {currentSampleCountText})")
                {
                    VertexInputStatePtr = _positionTexture3D_vertexBufferDescription!.PipelineVertexInputStateCreateInfoPtr,
                    ShaderStages = _transparentShaderStages,
                    MaterialPushConstantShaderStages = ShaderStageFlags.Vertex,
                    PipelineLayout = _pipelineLayout,
                    ColorBlendAttachmentState = CommonStatesManager.PremultipliedAlphaBlendAttachmentState,
                };

                _transparentEffectTechnique = effectTechnique;
            }
            else
            {
                effectTechnique = new StandardEffectTechnique(Scene, $"{nameof(VolumeRenderingEffect)} (samples: {currentSampleCountText})")
                {
                    VertexInputStatePtr = _positionTexture3D_vertexBufferDescription!.PipelineVertexInputStateCreateInfoPtr,
                    ShaderStages = _opaqueShaderStages,
                    MaterialPushConstantShaderStages = ShaderStageFlags.Vertex,
                    PipelineLayout = _pipelineLayout,
                    ColorBlendAttachmentState = CommonStatesManager.PremultipliedAlphaBlendAttachmentState,
                };

                _opaqueEffectTechnique = effectTechnique;
            }

            // The transparent technique goes in slot 0 and the opaque one in slot 1, so
            // ResetPipelines reaches both through effectTechniques.
            effectTechniques[hasTransparentColor ? 0 : 1] = effectTechnique;

            // Records the multisample count that the new technique was built for.
            standardSampleCount = renderingContext.MultisampleCount;

            return effectTechnique;
        }
    }

    public override void OnEndUpdate(RenderingContext renderingContext)
    {
    }



    public override void Cleanup(bool increaseFrameNumber, bool freeEmptyMemoryBlocks)
    {
    }

    /// <summary>
    /// Clears pipelines through effectTechniques, so the cached techniques stay and get new
    /// pipelines in ApplyRenderingItemMaterial.
    /// </summary>
    public override void ResetPipelines()
    {
        ResetPipelines(effectTechniques);
    }

    public override void ResetEffectTechniques()
    {
        // Both cached fields are cleared after disposal, so the next GetOrCreateEffectTechnique
        // builds new techniques instead of returning disposed ones.
        DisposeEffectTechniques();

        _opaqueEffectTechnique = null;
        _transparentEffectTechnique = null;
    }

    protected override unsafe void Dispose(bool disposing)
    {
        // Without a scene there is no device to release through, so base.Dispose is not reached
        // either.
        if (Scene == null)
            return;

        var vulkanDevice = Scene.GpuDevice;

        // Device resources are released only while the device is alive; otherwise only
        // base.Dispose runs.
        if (vulkanDevice != null && !vulkanDevice.IsDisposed)
        {
            ResetPipelines();

            _positionTexture3D_vertexBufferDescription = null;

            if (_textureDynamicDescriptorSetFactory != null)
            {
                _textureDynamicDescriptorSetFactoryDisposeToken.Dispose();
                _textureDynamicDescriptorSetFactory = null;
            }

            if (_pipelineLayout.IsNotNull())
            {
                // Destruction is deferred until after the frame has rendered, because in-flight
                // command buffers may still reference the layout.
                vulkanDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_pipelineLayout.Handle, typeof(PipelineLayout));
                _pipelineLayout = PipelineLayout.Null;
            }

            _clampSampler = null;

            // Each stage's specialization info is released once and the field reset to default, so
            // the check stops a second release.
            if (_volumeRendering_fragmentShaderStageCreateInfo.PSpecializationInfo != null)
            {
                vulkanDevice.ReleaseShaderSpecializationInfo((nint)_volumeRendering_fragmentShaderStageCreateInfo.PSpecializationInfo);
                _volumeRendering_fragmentShaderStageCreateInfo = default;
            }

            if (_volumeRendering_grayscaleStageCreateInfo.PSpecializationInfo != null)
            {
                vulkanDevice.ReleaseShaderSpecializationInfo((nint)_volumeRendering_grayscaleStageCreateInfo.PSpecializationInfo);
                _volumeRendering_grayscaleStageCreateInfo = default;
            }

            if (_volumeRendering_rgbaStageCreateInfo.PSpecializationInfo != null)
            {
                vulkanDevice.ReleaseShaderSpecializationInfo((nint)_volumeRendering_rgbaStageCreateInfo.PSpecializationInfo);
                _volumeRendering_rgbaStageCreateInfo = default;
            }

            _opaqueShaderStages = null!;
            _transparentShaderStages = null!;

            // Techniques are disposed only when disposing is true; the cached references are
            // dropped either way.
            if (disposing)
                DisposeEffectTechniques();

            _transparentEffectTechnique = null;
            _opaqueEffectTechnique = null;
        }

        base.Dispose(disposing);
    }
}
