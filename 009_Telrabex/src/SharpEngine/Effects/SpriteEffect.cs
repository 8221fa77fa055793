/*
 * Draws textured 2D sprites with one Vulkan pipeline per combination of transparency, topology and
 * alpha mode. OnInitializeDeviceResources builds the shader stages, the pipeline layout and the
 * vertex description, and creates the device-wide texture descriptor cache the first time it is
 * needed. ApplyRenderingItemMaterial runs for each rendering item. It reads the material's texture
 * and transparency, selects or lazily builds the matching technique and attaches per-frame
 * descriptor sets. Every variant pipeline is created as a derivative of the base technique's
 * pipeline, so the base must be created first. Dispose queues the layout for release after the
 * frame and returns the shader specialization data.
 */
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// SpriteEffect enables drawing a 2D quad strip with texture
/// </summary>
public class SpriteEffect : CommonEffect<StandardEffectTechnique>, IEffectConstructor<SpriteEffect>
{
    private static readonly string ClassName = typeof(SpriteEffect).FullName!;

    private const string ShadersResourcesPath = $"Sprites.spv.";


    /// <summary>
    /// Set in OnInitializeDeviceResources and reused by every technique variant, which is why
    /// technique creation uses null-forgiving access and needs device initialization to have run
    /// first.
    /// </summary>
    private PipelineShaderStageCreateInfo[]? pipelineShaderStages;

    private PipelineLayout pipelineLayout;
    private VertexBufferDescription? vertexBufferDescription;
    
    /// <summary>
    /// Base technique whose pipeline is the parent of all derivative pipelines. It is also stored
    /// at effectTechniques[0] when first created.
    /// </summary>
    private StandardEffectTechnique? spriteEffectTechnique;
    /// <summary>
    /// When true, every item uses a blended technique, even if the material reports no
    /// transparency.
    /// </summary>
    private bool isAlwaysTransparent;


    public bool AlwaysRenderAsTransparent
    {
        get => isAlwaysTransparent;
        set => isAlwaysTransparent = value;
    }


    private SpriteEffect(Scene scene, string uniqueEffectName)
        : base(scene, 8, uniqueEffectName)
    {
    }

    /// <summary>
    /// ValidateGpuDevice runs before the lookup, so a scene without a usable device fails here and
    /// not inside the effects manager.
    /// </summary>
    public static SpriteEffect GetDefault(Scene scene)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        scene.ValidateGpuDevice();

        return scene.EffectsManager.GetDefault<SpriteEffect>();
    }

    /// <summary>
    /// The returned token's dispose action calls DisposeEffect, so the caller controls the lifetime
    /// of an effect registered under its own name.
    /// </summary>
    public static (SpriteEffect effect, DisposeToken preventDisposeToken) CreateNew(Scene scene, string uniqueEffectName)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        var spriteEffect = new SpriteEffect(scene, uniqueEffectName);
        scene.EffectsManager.RegisterEffect(spriteEffect);


        var preventDisposeToken = new DisposeToken(spriteEffect.DisposeEffect);
        return (spriteEffect, preventDisposeToken);
    }

    private void DisposeEffect()
    {
        CheckAndDispose(true);
    }


    protected override void OnInitializeDeviceResources(VulkanDevice gpuDevice)
    {
        var shadersManager = gpuDevice.ShadersManager;
        var vertexShaderStage = shadersManager.GetOrCreatePipelineShaderStage(ResourceNames.OpaqueVertexFragment_VS_Positions3_Colors3Textures2_Vert, ShaderStageFlags.Vertex, "main");
        var fragmentShaderStage = shadersManager.GetOrCreatePipelineShaderStage(ResourceNames.Sprite_FS_Colors3Alpha1Textures2_Frag, ShaderStageFlags.Fragment, "main");

        // We need DescriptorSetsCache that handles the texture descriptors
        if (gpuDevice.fragmentSamplerCache == null)
        {
            // The cache is stored on the device and created only if absent, so every sprite effect
            // on that device shares it. It must exist before the pipeline layout below, because
            // its DescriptorSetLayout is the fourth set layout.
            gpuDevice.fragmentSamplerCache = new DescriptorSetsCache(gpuDevice,
                                                                     new DescriptorType[] { DescriptorType.CombinedImageSampler },
                                                                     ShaderStageFlags.Fragment,
                                                                     0, 16, 512,
                                                                     "SpriteEffectDescriptorSetsCache");
        }

        this.pipelineShaderStages = [vertexShaderStage, fragmentShaderStage];
        this.pipelineLayout = gpuDevice.CreatePipelineLayout(
            [
                this.Scene.SceneDescriptorSetLayout,
                this.Scene.AllLightsDescriptorSetLayout,
                this.Scene.AllWorldMatricesDescriptorSetLayout,

                gpuDevice.fragmentSamplerCache.DescriptorSetLayout
            ],
            4, 4, -1, "SpriteEffectPipelineLayout");
        // The position/texture/color layout must match the vertex shader stage chosen above.
        this.vertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionTextureColorVertexBufferDescription();


        // Called last, so the base initialization runs after the shader stages, layout and vertex
        // description are in place.
        base.OnInitializeDeviceResources(gpuDevice);
    }

    // Full SpriteEffect pipeline
    [MethodImpl(MethodImplOptions.AggressiveOptimization | MethodImplOptions.AggressiveInlining)]
    private void CreateSpriteEffectTechniques(RenderingContext renderingContext)
    {
        // A technique that exists but has a null pipeline, as after ResetPipelines, skips the
        // block below and only has its pipeline recreated.
        if (spriteEffectTechnique is not null)
        {
            if (spriteEffectTechnique.Pipeline.IsNotNull()) // No problems with pipeline
                return;
        }

        // Create a pipeline
        if (spriteEffectTechnique is null)
        {
            // make sure that SpriteEffectTechnique is positioned at index 0
            spriteEffectTechnique = new StandardEffectTechnique(this.Scene, ResourceNames.FullSpriteEffectTechniqueName + currentSampleCountText)
            {
                InputAssemblyState = CommonStatesManager.TriangleStripInputAssemblyState,
                VertexInputStatePtr = vertexBufferDescription!.PipelineVertexInputStateCreateInfoPtr,
                ShaderStages = pipelineShaderStages!,
                PipelineLayout = pipelineLayout,
                RasterizationState = CommonStatesManager.CullNone,
                ColorBlendAttachmentState = CommonStatesManager.OpaqueAttachmentState
            };

            // Save to effect techniques in appropriate location
            this.effectTechniques[0] = spriteEffectTechnique;
            // Records the multisample count the base pipeline was built for.
            // CreateFullSpriteEffectTechnique reuses the base technique for index 0 only when the
            // context's count matches this value.
            this.standardSampleCount = renderingContext.MultisampleCount;
        }

        // Create pipelines
        spriteEffectTechnique.CreatePipeline(renderingContext, PipelineCreateFlags.AllowDerivatives, spriteEffectTechnique.Name);
    }


    // Lazy initialization of techniques with derivatives
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private EffectTechnique CreateFullSpriteEffectTechnique(RenderingContext renderingContext, bool isTransparent, bool isTriangleStrips, bool isPreMultipliedAlpha)
    {
        // The base pipeline must exist before any variant, because variants are derivatives of
        // spriteEffectTechnique.Pipeline.
        CreateSpriteEffectTechniques(renderingContext); // Ensure base pipeline is initialized


        // Choose effect depending on parameters
        int techniqueIndex = (isTransparent ? 1 : 0) + (isTriangleStrips ? 0 : 2) + (isPreMultipliedAlpha ? 0 : 4);

        // Example of the index formula: transparent, triangle list, non-premultiplied gives
        // 1+2+4=7, and opaque, strip, premultiplied gives 0. Indices therefore range from 0 to 7,
        // so effectTechniques needs at least eight slots. For opaque items the alpha flag changes
        // only the slot (0 or 4, and so on), not the blend state.
        var effectTechnique = this.effectTechniques[techniqueIndex]; // read once as it can be called from multiple threads at once
        if (effectTechnique is null)
        {
            // use SpriteEffectTechnique for base (SpriteEffect - opaque, triangle strip)
            if (techniqueIndex == 0 && renderingContext.MultisampleCount == this.standardSampleCount)
            {
                // The base technique already has a pipeline, so the derivative step below is
                // skipped for it.
                effectTechnique = this.spriteEffectTechnique!;
            }
            else
            {
                string effectTechniqueName = $"YUVSpriteEffect{(isTriangleStrips ? "TriangleStrip" : "")}{(isTransparent ? "Transparent" : "")}{(isPreMultipliedAlpha ? "PreMultiplied" : "")}Technique{currentSampleCountText}";
                effectTechnique = new StandardEffectTechnique(this.Scene, effectTechniqueName)
                {
                    VertexInputStatePtr = vertexBufferDescription!.PipelineVertexInputStateCreateInfoPtr,
                    ShaderStages = pipelineShaderStages!,
            
                    PipelineLayout = pipelineLayout,
            
                    RasterizationState = CommonStatesManager.CullNone,
                    InputAssemblyState = isTriangleStrips ? CommonStatesManager.TriangleStripInputAssemblyState : CommonStatesManager.TriangleListInputAssemblyState,
                    ColorBlendAttachmentState = isTransparent
                                                ? (isPreMultipliedAlpha ? CommonStatesManager.PremultipliedAlphaBlendAttachmentState : CommonStatesManager.NonPremultipliedAlphaBlendAttachmentState)
                                                : CommonStatesManager.OpaqueAttachmentState
                };

                // save to effect techniques in appropriate location
                this.effectTechniques[techniqueIndex] = effectTechnique;
            }
        }


        // Create pipelines
        if (effectTechnique.Pipeline.IsNull()) // if pipeline is null then other pipelines are also null
        {
            // Variant pipelines are derived from the base pipeline created in
            // CreateSpriteEffectTechniques.
            effectTechnique.CreateDerivativePipeline(renderingContext, PipelineCreateFlags.Derivative, spriteEffectTechnique!.Pipeline, effectTechnique.Name);
        }

        return effectTechnique;
    }


    public override void InitializeMaterial(Material material)
    {
        // Nothing to do here
    }

    public override void UpdateMaterial(Material material)
    {
        // Nothing to do here
    }

    public override void DisposeMaterial(Material material)
    {
        // Nothing to do here
    }


    /// <summary>
    /// Chooses the technique and descriptor sets for one item and binds the material to this
    /// effect. A material without IDiffuseTextureMaterial only logs a warning and leaves the item
    /// unchanged.
    /// </summary>
    public override void ApplyRenderingItemMaterial(RenderingItem renderingItem, Material material, RenderingContext renderingContext)
    {
        if (renderingItem == null)
            throw new ArgumentNullException(nameof(renderingItem));

        if (material is not IDiffuseTextureMaterial spriteMaterial)
        {
            Log.Warn?.Write(ClassName, Id, "SpriteMaterial expected");
            return;
        }


        CheckIfDisposed();

        // check for texture
        var diffuseTexture = spriteMaterial.DiffuseTexture;


        // A material counts as transparent if AlwaysRenderAsTransparent is set or its
        // ITransparentMaterial reports HasTransparency. A material that does not implement the
        // interface is treated as opaque.
        var isTransparent = AlwaysRenderAsTransparent ||
                            (material is ITransparentMaterial transparentMaterial && transparentMaterial.HasTransparency);

        // With no texture, premultiplied alpha defaults to false, so the technique index gains 4.
        var isPreMultipliedAlpha = spriteMaterial.DiffuseTexture?.IsPreMultipliedAlpha ?? false;

        bool isTriangleStrips;
        if (renderingItem.PrimitiveTopology == PrimitiveTopology.TriangleStrip)
        {
            isTriangleStrips = true;
        }
        else if (renderingItem.PrimitiveTopology == PrimitiveTopology.TriangleList)
        {
            isTriangleStrips = false;
        }
        else
        {
            // Fallback for other topologies: non-indexed items (IndexCount 0) are drawn as strips
            // and indexed items as lists.
            isTriangleStrips = renderingItem.IndexCount == 0;

            Log.Warn?.Write(ClassName, Id, $"Unsupported primitive topology {renderingItem.PrimitiveTopology}. Using fallback based on triangle strips: {(isTriangleStrips ? "triangle strips" : "triangle list")}.");
        }


        // CheckCurrentSampleCount runs only when the stored count differs from the context's. It
        // runs before technique selection, which reads currentSampleCountText and
        // standardSampleCount.
        if (currentSampleCount != renderingContext.MultisampleCount)
            CheckCurrentSampleCount(renderingContext);

        // Select pipeline
        var effectTechnique = CreateFullSpriteEffectTechnique(renderingContext, isTransparent, isTriangleStrips, isPreMultipliedAlpha);

        // The technique is assigned even when the item has no texture.
        renderingItem.EffectTechnique = effectTechnique;


        if (diffuseTexture is not null)
        {
            // An explicit DiffuseTextureSampler takes precedence. Otherwise the Mirror type maps
            // to the factory's MirrorSampler and any other type goes through GetSampler.
            var samplerType = spriteMaterial.DiffuseTextureSamplerType;
            var sampler = spriteMaterial.DiffuseTextureSampler;

            if (sampler is null)
            {
                if (samplerType == CommonSamplerTypes.Mirror)
                    sampler = renderingContext.GpuDevice.SamplerFactory.MirrorSampler;
                else
                    sampler = renderingContext.GpuDevice.SamplerFactory.GetSampler(spriteMaterial.DiffuseTextureSamplerType);
            }

            // uses descriptor sets cache to create descriptor sets
            var materialDescriptorSets = GetDescriptorSets(diffuseTexture, sampler);

            // Example: the cache returns one set and the swap chain has 3 images, so the item gets
            // [s0, s0, s0]. The copy reads element 0, so it depends on the cache returning at
            // least one set.
            if (renderingContext.SwapChainImagesCount > materialDescriptorSets.Length)
            {
                // When initializing material, we do not know how many image buffers we will need
                // So we need to create enough DescriptorSet to handle all image buffers
                var newMaterialDescriptorSets = new DescriptorSet[renderingContext.SwapChainImagesCount];

                for (int i = 0; i < renderingContext.SwapChainImagesCount; i++)
                {
                    newMaterialDescriptorSets[i] = materialDescriptorSets[0];
                }

                materialDescriptorSets = newMaterialDescriptorSets;
            }

            renderingItem.MaterialDescriptorSets = materialDescriptorSets;
        }
        else
        {
            Log.Warn?.Write(ClassName, Id, $"Material with ID {material.Id} does not have DiffuseTexture. Setting DiffuseTexture to BlackTexture.");

            // The flag and the null sets together mark the item as having no material descriptor
            // sets to bind.
            renderingItem.Flags |= RenderingItemFlags.NoMaterialDescriptorSets;
            renderingItem.MaterialDescriptorSets = null;
        }

        // Reached only for materials that passed the IDiffuseTextureMaterial check.
        material.Effect = this;
    }


    public override void OnEndUpdate(RenderingContext renderingContext)
    {
    }


    public override void Cleanup(bool increaseFrameNumber, bool freeEmptyMemoryBlocks)
    {
    }

    public override void ResetPipelines()
    {
        // Passes this effect's own technique array to the base reset. CreateSpriteEffectTechniques
        // and CreateFullSpriteEffectTechnique then rebuild null pipelines on next use.
        base.ResetPipelines(this.effectTechniques);
    }

    public override void ResetEffectTechniques()
    {
        DisposeEffectTechniques();

        // Clearing the base technique makes the next CreateSpriteEffectTechniques build a new one
        // and store it again at index 0.
        this.spriteEffectTechnique = null;
    }
    


    private DescriptorSet[] GetDescriptorSets(GpuImage diffuseTexture, GpuSampler sampler)
    {
        // Fails if device resources were never initialized, since the shared cache on the device
        // is created during that initialization.
        CheckIfInitialized();

        // Use cache for descriptor sets
        return this.Scene.GpuDevice.fragmentSamplerCache.GetDescriptorSets(diffuseTexture, sampler);
    }

    /// <summary>
    /// Dispose the DescriptorSet that is used by provided diffuseTexture and diffuseTextureSampler.
    /// <para>
    /// Dispose can be called in the following scenarios:
    /// </para>
    /// <list type="bullet">
    /// <item>
    ///     A material using the provided diffuseTexture and diffuseTextureSampler is removed from the scene
    /// </item>
    /// <item>
    ///     A material using the provided diffuseTexture and diffuseTextureSampler has changed diffuseTexture or diffuseTextureSampler
    /// </item>
    /// </list>
    /// </summary>
    /// <param name="diffuseTexture"></param>
    /// <param name="diffuseTextureSampler"></param>
    public void DisposeDescriptorSetForTexture(GpuImage diffuseTexture, GpuSampler diffuseTextureSampler)
    {
        if (Scene.GpuDevice is null)
            return;

        // Returns quietly when the device or this cache is absent, so the call is harmless before
        // initialization or after the device is gone.
        var descriptorSetsCache = Scene.GpuDevice.secondaryDescriptorCache;
        if (descriptorSetsCache is null)
            return;


        descriptorSetsCache.FreeDescriptorSets(diffuseTexture, diffuseTextureSampler);
    }



    protected override unsafe void Dispose(bool disposing)
    {
        var scene = this.Scene;
        // Treats a missing scene as already disposed, so a repeated Dispose call does nothing.
        if (scene is null)
            return; // Already disposed

        var gpuDevice = scene.GpuDevice;
        if (gpuDevice is not null && !gpuDevice.IsDisposed)
        {
            // Pipelines are reset before the layout they were created with is queued for release.
            ResetPipelines();
            vertexBufferDescription = null;
            if (this.pipelineLayout.IsNotNull()) // already released?
            {
                // Release is deferred until the frame has been rendered and runs on the main
                // thread, so command buffers still in flight can keep using the layout.
                gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(this.pipelineLayout.Handle, typeof(PipelineLayout));
                this.pipelineLayout = PipelineLayout.Null;
            }
            
            if (this.pipelineShaderStages is not null)
            {
                // ReleasePipelineShaderStages
                for (var i = 0; i < this.pipelineShaderStages.Length; i++)
                {
                    // Each stage's specialization info is returned to the device when non-zero.
                    // The array is then cleared so it is not released twice.
                    var specializationInfoPtr = (nint)this.pipelineShaderStages[i].PSpecializationInfo;
                    if (specializationInfoPtr != IntPtr.Zero)
                        gpuDevice.ReleaseShaderSpecializationInfo(specializationInfoPtr);
                }

                this.pipelineShaderStages = null;
            }

            // Dispose effect techniques because of pipelines
            if (disposing)
                DisposeEffectTechniques();

            this.spriteEffectTechnique = null;
        }

        // The base disposal runs in every case, including when the device is gone or already
        // disposed and the GPU cleanup above was skipped.
        base.Dispose(disposing);
    }
}
