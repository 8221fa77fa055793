/*
 * Renders materials as flat color by handing all material data, layouts and descriptor sets to the
 * scene's default StandardEffect, while keeping its own cache of pipelines keyed by render state.
 * When OverrideColor is set, one shared StandardMaterial is used in place of each material, so
 * every object draws in that color. ApplyRenderingItemMaterial reads the material's transparency,
 * texture, two-sidedness and vertex layout and turns them into a state index. GetStateTechnique
 * uses that index to fetch or lazily build a technique whose pipeline derives from the default
 * pipeline. OnInitializeDeviceResources must run before any pipeline can be built, and Dispose
 * releases the shader stages and specialization data that were built along the way.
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

// This class uses the StandardEffect to render materials with a solid color (or with OverrideColor when it is set).
//
public class SolidColorEffect : CommonEffect<StandardEffectTechnique>, IEffectConstructor<SolidColorEffect>
{
    protected const string ShaderResourcePrefix = "StandardEffectShader.spv.";

    /// <summary>
    /// Full type name, passed as the source to every log warning written by this effect.
    /// </summary>
    private static readonly string ClassName = typeof(SolidColorEffect).FullName!;

    /// <summary>
    /// Taken from StandardEffect in OnInitializeDeviceResources, so untextured pipelines bind
    /// material data exactly as StandardEffect does.
    /// </summary>
    protected Telrabex.Vulkan.PipelineLayout standardPipelineLayout;
    /// <summary>
    /// Stays Null until the first textured state is built, when GetStateTechnique fetches it from
    /// StandardEffect.
    /// </summary>
    protected Telrabex.Vulkan.PipelineLayout texturedPipelineLayout;
    /// <summary>
    /// Built in OnInitializeDeviceResources; element 0 is the full vertex shader, which the
    /// textured and primitive-id stage arrays reuse.
    /// </summary>
    protected PipelineShaderStageCreateInfo[]? standardPipelineShaderStages; // (no SpecializationInfo)
    protected PipelineShaderStageCreateInfo[]? positionOnlyPipelineShaderStages; // (no SpecializationInfo)
    protected PipelineShaderStageCreateInfo[]? texturedPositionTexturePipelineShaderStages; // SpecializationInfo
    protected PipelineShaderStageCreateInfo[]? texturedPipelineShaderStages; // SpecializationInfo
    /// <summary>
    /// This and the next array are built lazily by their Ensure methods the first time a matching
    /// state is requested.
    /// </summary>
    protected PipelineShaderStageCreateInfo[]? primitiveIdColorPipelineShaderStages;
    protected PipelineShaderStageCreateInfo[]? primitiveIdColorPositionOnlyPipelineShaderStages;

    protected StandardEffectTechnique? standardTechnique;

    /// <summary>
    /// One instance is shared by every material drawn while OverrideColor is set; its color is
    /// rewritten on each initialize or update.
    /// </summary>
    protected StandardMaterial tempMaterial; // used when OverrideColor is specified
    /// <summary>
    /// Null until OnInitializeDeviceResources runs; most public methods return early while it is
    /// null.
    /// </summary>
    protected StandardEffect? standardEffect; // StandardEffect is used to render the materials
    /// <summary>
    /// These three descriptions are compared by reference against a rendering item's description to
    /// pick the vertex input type.
    /// </summary>
    protected VertexBufferDescription? positionNormalTextureVertexBufferDescription;
    protected VertexBufferDescription? positionVertexBufferDescription;
    protected VertexBufferDescription? positionTextureVertexBufferDescription;

    // Changing OverrideColor will not change any setting in previously used materials. Only newly initialized or updated materials will use modified color.
    private Color4? _overrideColor;
    /// <summary>
    /// Read on every SetMaterialToInitialize and ApplyRenderingItemMaterial call; null makes the
    /// materials' own colors and transparency apply again.
    /// </summary>
    public Color4? OverrideColor
    {
        get => _overrideColor;
        set
        {
            // Runs before the value is stored, so anything it throws leaves the previous color in
            // place.
            CheckIsDefaultEffect();
            _overrideColor = value;
        }
    }

    protected SolidColorEffect(Scene scene, string name)
        : base(scene, 127, name)
    {
        // Created black; its real color is written from OverrideColor in SetMaterialToInitialize,
        // and its scene resources are set up in OnInitializeDeviceResources.
        tempMaterial = new StandardMaterial(new Color3(0, 0, 0), "SolidColorEffect temp material"); // we create a temporary StandardMaterial and initialize it when OverrideColor is used
    }


    /// <summary>
    /// Returns the default SolidColorEffect for the specified Scene.
    /// </summary>
    /// <param name="scene">Scene</param>
    /// <returns>Default SolidColorEffect</returns>
    /// <exception cref="System.ArgumentNullException"></exception>
    public static SolidColorEffect GetDefault(Scene scene)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        // Validated before the lookup so the default effect is only requested for a scene with a
        // usable GPU device.
        scene.ValidateGpuDevice();

        return scene.EffectsManager.GetDefault<SolidColorEffect>();
    }

    /// <summary>
    /// Use CreateNew method to create a new SolidColorEffect for the specified scene. 
    /// </summary>
    /// <param name="scene">Scene</param>
    /// <param name="uniqueEffectName">Unique name for the created effect (all created effects need to have unique name for the specified scene)</param>
    /// <returns>(SolidColorEffect, DisposeToken)</returns>
    /// <exception cref="ArgumentNullException">Is thrown when Scene is null</exception>
    public static (SolidColorEffect, DisposeToken) CreateNew(Scene scene, string uniqueEffectName)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        var newEffect = new SolidColorEffect(scene, uniqueEffectName);
        // Registered right away so the manager knows the effect under its unique name before it is
        // used.
        scene.EffectsManager.RegisterEffect(newEffect);

        // The token holds DisposeCreatedEffect, so disposing it runs the normal CheckAndDispose
        // path with disposing set to true.
        var disposeToken = new DisposeToken(newEffect.DisposeCreatedEffect);

        return (newEffect, disposeToken); // The user must call Dispose on the DisposeToken if he wants to dispose the created SolidColorEffect.
    }

    private void DisposeCreatedEffect()
    {
        CheckAndDispose(true);
    }

    //
    // Initialize
    // 

    // Gets the StandardEffect, its pipeline layout, the vertex buffer descriptions and the standard shader stages.
    protected override void OnInitializeDeviceResources(VulkanDevice gpuDevice)
    {
        // StandardEffect is fetched first because the pipeline layout and all later descriptor
        // sets come from it.
        standardEffect = this.Scene.EffectsManager.GetDefault<StandardEffect>();
        standardPipelineLayout = standardEffect.GetStandardPipelineLayout(); // we use the same pipeline layout as the one from StandardEffect

        positionNormalTextureVertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionNormalTextureVertexBufferDescription();
        positionVertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionVertexBufferDescription();
        positionTextureVertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionTextureVertexBufferDescription();

        // The vertex stage is fetched once here and stored as element 0 of the standard array;
        // later stage arrays copy that element instead of fetching it again.
        var vertexShaderStage = gpuDevice.ShadersManager.GetOrCreatePipelineShaderStage("VertexShader",
                                                                                        ShaderStageFlags.Vertex,
                                                                                        "main");

        // Specialization constants are switched off, so ShaderSpecializationInfo is null.
        standardPipelineShaderStages =
        [
            vertexShaderStage,
            CreateFragmentShaderPipelineStage(gpuDevice, "FragmentShader", false, false),
        ];

        // tempMaterial needs scene resources before OverrideColor can make StandardEffect
        // initialize it.
        tempMaterial.InitializeSceneResources(this.Scene);


        // The base call runs last, after the stage arrays and descriptions it may need have been
        // set.
        base.OnInitializeDeviceResources(gpuDevice);
    }

    /// <summary>
    /// Each Ensure method builds its array on the first call and returns at once afterwards, so the
    /// stages and their specialization data are created only once.
    /// </summary>
    [MemberNotNull(nameof(texturedPipelineShaderStages))]
    protected void EnsureTexturedPipelineShaderStages(VulkanDevice gpuDevice)
    {
        if (texturedPipelineShaderStages != null)
            return;

        // Indexes standardPipelineShaderStages, so this needs OnInitializeDeviceResources to have
        // run first.
        texturedPipelineShaderStages =
        [
            standardPipelineShaderStages![0],
            CreateFragmentShaderPipelineStage(gpuDevice, "FragmentShader", true, false),
        ];
    }


    [MemberNotNull(nameof(positionOnlyPipelineShaderStages))]
    protected void EnsurePositionOnlyPipelineShaderStages(VulkanDevice gpuDevice)
    {
        if (positionOnlyPipelineShaderStages != null)
            return;

        // Pairs the position-only vertex shader with the plain fragment stage, for meshes whose
        // vertex buffer holds just positions.
        var vertexShaderStage = gpuDevice.ShadersManager.GetOrCreatePipelineShaderStage("PositionShader", // vertex shader with only position input,
                                                                                        ShaderStageFlags.Vertex,
                                                                                        "main");

        positionOnlyPipelineShaderStages =
        [
            vertexShaderStage,
            CreateFragmentShaderPipelineStage(gpuDevice, "FragmentShader", false, false),
        ];
    }

    [MemberNotNull(nameof(texturedPositionTexturePipelineShaderStages))]
    protected void EnsureTexturedPositionTexturePipelineShaderStages(VulkanDevice gpuDevice)
    {
        if (texturedPositionTexturePipelineShaderStages != null)
            return;

        // Pairs the position and texture vertex shader with the textured fragment stage.
        var vertexShaderStage = gpuDevice.ShadersManager.GetOrCreatePipelineShaderStage("PositionTextureShader", // vertex shader with Position and Texture input
                                                                                        ShaderStageFlags.Vertex,
                                                                                        "main");

        texturedPositionTexturePipelineShaderStages =
        [
            vertexShaderStage,
            CreateFragmentShaderPipelineStage(gpuDevice, "FragmentShader", true, false),
        ];
    }

    [MemberNotNull(nameof(primitiveIdColorPipelineShaderStages))]
    protected void EnsurePrimitiveIdColorPipelineShaderStages(VulkanDevice gpuDevice)
    {
        if (primitiveIdColorPipelineShaderStages != null)
            return;

        // Uses the full vertex shader with the fragment variant that has the primitive-id flag.
        primitiveIdColorPipelineShaderStages =
        [
            standardPipelineShaderStages![0],
            CreateFragmentShaderPipelineStage(gpuDevice, "FragmentShader", false, true),
        ];
    }

    [MemberNotNull(nameof(primitiveIdColorPositionOnlyPipelineShaderStages))]
    protected void EnsurePrimitiveIdColorPositionOnlyPipelineShaderStages(VulkanDevice gpuDevice)
    {
        if (primitiveIdColorPositionOnlyPipelineShaderStages != null)
            return;

        // Same position-only vertex shader as the position-only stages, but with the primitive-id
        // fragment variant.
        var vertexShaderStage = gpuDevice.ShadersManager.GetOrCreatePipelineShaderStage("PositionShader", // vertex shader with only position input,
                                                                                        ShaderStageFlags.Vertex,
                                                                                        "main");

        primitiveIdColorPositionOnlyPipelineShaderStages =
        [
            vertexShaderStage,
            CreateFragmentShaderPipelineStage(gpuDevice, "FragmentShader", false, true),
        ];
    }

    /// <summary>
    /// Gets a cached fragment stage for one variant and, for textured variants, attaches the
    /// specialization data that switches texturing on in the shader.
    /// </summary>
    private unsafe PipelineShaderStageCreateInfo CreateFragmentShaderPipelineStage(VulkanDevice device,
                                                                                   string shaderFileName,
                                                                                   bool hasDiffuseTexture,
                                                                                   bool hasPrimitiveIdColor)
    {
        // Builds a unique key per variant; for example "FragmentShader" with a texture and no
        // primitive id gives "FragmentShader#t", so the stage is requested as
        // "FragmentShader#FragmentShader#t".
        var specializationKey = $"{shaderFileName}{(hasDiffuseTexture ? "#t" : "")}{(hasPrimitiveIdColor ? "#p" : "")}";

        var fragmentShaderStage = device.ShadersManager.GetOrCreatePipelineShaderStage("FragmentShader#" + specializationKey,
                                                                                       ShaderStageFlags.Fragment,
                                                                                       "main");

        if (hasDiffuseTexture)
        {
            // Specialization constant for texturing is switched on, so we need to create ShaderSpecializationInfo for it.
            var specializationData = new StandardEffect.TextureSpecializationData() { IsTextured = hasDiffuseTexture ? 1 : 0 };

            // The key is reused here, so each variant's specialization data is allocated under its
            // own name; the pointer is released later in DisposePipelineShaderStages.
            var dataPointer = device.AllocateShaderSpecializationInfo(specializationData, new int[] { 4 }, specializationKey); // we use constantID = 4

            fragmentShaderStage.PSpecializationInfo = (SpecializationInfo*)dataPointer;
        }

        return fragmentShaderStage;
    }

    //
    // Initialize and Update Material
    //

    public override void InitializeMaterial(Material material)
    {
        // Both overrides share one routine; the flag chooses between StandardEffect's initialize
        // and update calls.
        SetMaterialToInitialize(material, true);
    }

    public override void UpdateMaterial(Material material)
    {
        SetMaterialToInitialize(material, false);
    }

    public override void OnEndUpdate(RenderingContext renderingContext)
    {
    }

    /// <summary>
    /// Sends the work to StandardEffect, using tempMaterial instead of the material when
    /// OverrideColor is set.
    /// </summary>
    private void SetMaterialToInitialize(Material material, bool isNewMaterial)
    {
        // NOTE: this method can be called before we actually execute OnInitializeDeviceResources,
        //       so we need to check if standardEffect is not null!

        if (standardEffect == null) 
            return;

        if (OverrideColor is not null)
        {
            // if OverrideColor is defined, we set OverrideColor to a temp StandardMaterial and initialize standardEffect for this temp material
            tempMaterial.SetDiffuseColorAndOpacity(OverrideColor.Value.ToColor3(), OverrideColor.Value.Alpha);

            if (isNewMaterial)
            {
                standardEffect.InitializeMaterial(tempMaterial);

                // The new material is pointed at tempMaterial's slot, so its MaterialBlockIndex
                // and MaterialIndex refer to the override-color data.
                material.SetMaterialBlock(tempMaterial.MaterialBlockIndex, tempMaterial.MaterialIndex);
            }
            else
            {
                // For an update the direction is reversed: tempMaterial is pointed at the
                // material's existing slot, so the update writes the override color into that
                // slot.
                tempMaterial.SetMaterialBlock(material.MaterialBlockIndex, material.MaterialIndex); // Set MaterialIndex to existing MaterialBlockIndex

                standardEffect.UpdateMaterial(tempMaterial);
            }
        }
        else
        {
            if (isNewMaterial)
                standardEffect.InitializeMaterial(material);
            else
                standardEffect.UpdateMaterial(material);
        }
    }

    // When ApplyRenderingItemMaterial is called, select (or create) the pipeline for the material state and set the material descriptor sets.
    public override void ApplyRenderingItemMaterial(RenderingItem renderingItem, Material material, RenderingContext renderingContext)
    {
        // Returns without setting a technique when device resources are not set up yet.
        if (standardEffect == null)
            return;

        if (renderingItem == null)
            throw new ArgumentNullException(nameof(renderingItem));

        if (Scene == null)
            throw new SharpEngineException("Scene not set");

        // Pipelines and descriptor sets belong to the scene's device, so a context from another
        // device is rejected.
        if (Scene.GpuDevice != renderingContext.GpuDevice)
            throw new System.InvalidOperationException("This method needs to be called from the same device that was used in Initialize method.");

        CheckIfDisposed();

        VulkanDevice gpuDevice = Scene.GpuDevice;

        // Back-face items use the opposite culling; in a left-handed system the winding is
        // mirrored, so the flag is flipped.
        var isBackFace = (renderingItem.Flags & RenderingItemFlags.IsBackFaceMaterial) != 0;
        if (!renderingContext.Scene.IsRightHandedCoordinateSystem)
            isBackFace = !isBackFace;


        bool hasTransparency;
        bool isTwoSided = false;
        bool isPrimitiveIdColorMaterial = false;

        GpuImage? materialTexture;
        GpuSampler? materialDiffuseTextureSampler;
        // Three kinds of material are handled: StandardMaterialBase, PrimitiveIdMaterial, and any
        // other material, which supplies transparency and texture only through the interfaces it
        // implements.
        if (material is StandardMaterialBase standardMaterial)
        {
            materialTexture = standardMaterial.DiffuseTexture;
            materialDiffuseTextureSampler = standardMaterial.DiffuseTextureSampler;

            // A missing sampler is looked up from the sampler type, except for Mirror; a Mirror
            // material without its own sampler gets the device's DefaultSampler further down.
            if (materialDiffuseTextureSampler == null && standardMaterial.DiffuseTextureSamplerType != CommonSamplerTypes.Mirror)
                materialDiffuseTextureSampler = gpuDevice.SamplerFactory.GetSampler(standardMaterial.DiffuseTextureSamplerType);

            hasTransparency = standardMaterial.HasTransparency;
        }
        else if (material is PrimitiveIdMaterial)
        {
            // Primitive-id materials never use texture or transparency; only the fragment variant
            // with the primitive-id flag changes.
            isPrimitiveIdColorMaterial = true;

            hasTransparency = false;
            materialTexture = null;
            materialDiffuseTextureSampler = null;
        }
        else
        {
            if (material is ITransparentMaterial transparentMaterial)
                hasTransparency = transparentMaterial.HasTransparency;
            else
                hasTransparency = false;

            if (material is IDiffuseTextureMaterial diffuseTextureMaterial)
            {
                materialTexture = diffuseTextureMaterial.DiffuseTexture;
                materialDiffuseTextureSampler = diffuseTextureMaterial.DiffuseTextureSampler;

                if (materialDiffuseTextureSampler == null && diffuseTextureMaterial.DiffuseTextureSamplerType != CommonSamplerTypes.Mirror)
                    materialDiffuseTextureSampler = gpuDevice.SamplerFactory.GetSampler(diffuseTextureMaterial.DiffuseTextureSamplerType);
            }
            else
            {
                materialTexture = null;
                materialDiffuseTextureSampler = null;
            }
        }

        // If OverrideColor we perform additional checks
        if (OverrideColor is not null)
        {
            // With a texture, the state is transparent if the material or the override alpha is;
            // without one, only the alpha counts, so alpha 0.5 makes an opaque material
            // transparent and alpha 1 makes a transparent one opaque.
            if (materialTexture != null)
                hasTransparency |= OverrideColor.Value.Alpha < 1f;
            else
                hasTransparency = OverrideColor.Value.Alpha < 1f;
        }


        var useTextureInShader = materialTexture != null;

        // Only the position-normal-texture and position-texture layouts carry texture coordinates;
        // for any other layout texturing is dropped from the shader state.
        if (useTextureInShader && renderingItem.VertexBufferDescription != positionNormalTextureVertexBufferDescription && renderingItem.VertexBufferDescription != positionTextureVertexBufferDescription)
        {
            Log.Warn?.Write(ClassName, Id, "The object does not have TexCoord that is needed for texture mapping.");
            useTextureInShader = false; // set back to not use texture
        }

        if (material is ITwoSidedMaterial twoSidedMaterial)
            isTwoSided = twoSidedMaterial.IsTwoSided;

        // Returns null only when a vertex description it needs is missing, and then the default
        // technique is used.
        EffectTechnique? stateTechnique = GetStateTechnique(renderingItem.VertexBufferDescription, hasTransparency, isBackFace, useTextureInShader, isTwoSided, isPrimitiveIdColorMaterial, renderingContext, out var textureOrFogIndex);
        if (stateTechnique == null)
        {
            Log.Warn?.Write(ClassName, Id, "Cannot set StandardEffectTechnique for the specified state. Using default effectTechnique. material: {0}, id: {1}  {2}", material.GetType().Name, material.Id, material.ToString());

            // Called again so the default technique and its pipeline exist before being used as
            // the fallback.
            EnsureStandardTechniquesCreated(renderingContext);

            stateTechnique = standardTechnique; // Set the default effect technique
        }

        // Make sure that the material is initialized (MaterialBlockIndex == -1 means that it was not yet initialized)
        if (material.MaterialBlockIndex < 0)
        {
            Log.Warn?.Write(ClassName, Id, "Material not yet attached to Effect - calling InitializeMaterial by default");
            // Covers materials that were not yet initialized, including ones skipped by
            // SetMaterialToInitialize before device resources were ready.
            InitializeMaterial(material);
        }


        // When OverrideColor is used, the descriptor sets of the tempMaterial are used

        var materialToRender = OverrideColor is not null ? tempMaterial : material;  

        DescriptorSet[] materialDescriptorSets;
        // Textured materials get descriptor sets built for this image and sampler pair in the
        // material's block; others reuse the material's existing sets from StandardEffect.
        if (materialTexture != null)
        {
            if (materialDiffuseTextureSampler == null)
                materialDiffuseTextureSampler = gpuDevice.SamplerFactory.DefaultSampler;

            materialDescriptorSets = standardEffect.CreateTextureDescriptorSets(materialToRender.MaterialBlockIndex,
                                                                               materialTexture,
                                                                               materialDiffuseTextureSampler);
        }
        else
        {
            materialDescriptorSets = standardEffect.GetTexturedDescriptorSets(materialToRender)!;
        }

        renderingItem.EffectTechnique = stateTechnique;
        renderingItem.MaterialDescriptorSets = materialDescriptorSets;
        // The effect Id fills the high bits and the state index the low 8 bits; for example Id 3
        // with state index 21 gives 3 * 256 + 21 = 789, so items sort by effect and then by state.
        renderingItem.StateSortValue = (uint)((Id << 8) + textureOrFogIndex); // sort by effect id and then by state index

        if (OverrideColor is not null)
            renderingItem.MaterialIndex = tempMaterial.MaterialIndex;

        // Various input checks
        if (renderingItem.VertexBufferDescription == null && !renderingItem.Flags.HasFlag(RenderingItemFlags.NoVertexBuffer))
        {
            renderingItem.VertexBufferDescription = positionNormalTextureVertexBufferDescription; // assign the default
            Log.Warn?.Write(ClassName, Id, "The object does not define VertexBufferDescription, Showing the object as white color. To prevent this warning, set Flags to RenderingItemFlags.NoVertexBuffer");
        }

        if (renderingItem.PrimitiveTopology != PrimitiveTopology.TriangleList)
            Log.Warn?.Write(ClassName, Id, $"The objects specifies PrimitiveTopology ({renderingItem.PrimitiveTopology}) that is not supported. TriangleList is rendered instead.");
    }

    /// <summary>
    /// Builds the default technique once and, if its pipeline is null, creates the pipeline again,
    /// so the derived pipelines always have a base.
    /// </summary>
    private void EnsureStandardTechniquesCreated(RenderingContext renderingContext)
    {
        // Also returns when the vertex descriptions are not set yet, which leaves
        // standardTechnique null until device resources exist.
        if ((standardTechnique != null && standardTechnique.Pipeline.IsNotNull()) || positionNormalTextureVertexBufferDescription == null)
            return;

        if (standardTechnique == null)
        {
            // create GraphicsPipeline that contains all pipeline states
            // (this is called only once per standardTechnique)
            standardTechnique = new StandardEffectTechnique(Scene, "SolidColorEffect default pipeline" + currentSampleCountText)
            {
                VertexInputStatePtr = positionNormalTextureVertexBufferDescription.PipelineVertexInputStateCreateInfoPtr,
                ShaderStages = standardPipelineShaderStages!,
                PipelineLayout = standardPipelineLayout,
                RasterizationState = Scene.DefaultRasterizerState,
                DepthStencilState = Scene.DefaultOpaqueDepthStencilState,
            };

            // Stores the multisample count of this pipeline; GetStateTechnique links state 0 to it
            // only when the count matches.
            standardSampleCount = renderingContext.MultisampleCount;

            effectTechniques[0] = standardTechnique; // The first standardTechnique is the default one so we store it to effectTechniques[0]
        }

        // AllowDerivatives is required because every other state pipeline is created as a
        // derivative of this one.
        standardTechnique.CreatePipeline(renderingContext, PipelineCreateFlags.AllowDerivatives, standardTechnique.Name);

        standardTechnique.PipelineLayout = standardPipelineLayout;
    }

    /// <summary>
    /// Maps the vertex layout and render flags to a state index, then returns the cached technique
    /// at that index or builds and caches a new one.
    /// </summary>
    private EffectTechnique? GetStateTechnique(VertexBufferDescription? vertexBufferDescription, bool hasTransparency, bool isBackFace, bool useTexture, bool isTwoSided, bool isPrimitiveIdColorMaterial, RenderingContext renderingContext, out int textureOrFogIndex)
    {
        // Runs first so standardTechnique's pipeline exists to serve as the base for derived
        // pipelines.
        EnsureStandardTechniquesCreated(renderingContext);

        VertexInputTypes vertexInputType;
        if (vertexBufferDescription == null)
        {
            vertexBufferDescription = positionNormalTextureVertexBufferDescription;
            vertexInputType = VertexInputTypes.PositionNormalTexture;
        }
        else if (vertexBufferDescription == positionNormalTextureVertexBufferDescription)
        {
            vertexInputType = VertexInputTypes.PositionNormalTexture;
        }
        else if (vertexBufferDescription == positionVertexBufferDescription)
        {
            vertexInputType = VertexInputTypes.Position;
        }
        else if (vertexBufferDescription == positionTextureVertexBufferDescription)
        {
            vertexInputType = VertexInputTypes.PositionTexture;
        }
        else if (vertexBufferDescription == renderingContext.GpuDevice.VertexBufferDescriptionsManager.GetPositionNormalTexture0Color1VertexBufferDescription())
        {
            vertexBufferDescription = positionNormalTextureVertexBufferDescription; // use the same EffectTechnique for this vertex buffer
            vertexInputType = VertexInputTypes.PositionNormalTexture;
        }
        else
        {
            // Any other layout takes the position-only branch below, using the item's own vertex
            // description.
            vertexInputType = VertexInputTypes.Other;
        }


        textureOrFogIndex = GetStateIndex(vertexInputType, hasTransparency, isBackFace, useTexture, isTwoSided, isPrimitiveIdColorMaterial);

        var stateTechnique = effectTechniques[textureOrFogIndex];
        if (stateTechnique == null)
        {
            // State 0 is the default state, so it reuses standardTechnique when the sample counts
            // match; with another count a separate technique is built and stored at index 0.
            if (textureOrFogIndex == 0 && renderingContext.MultisampleCount == standardSampleCount)
            {
                stateTechnique = standardTechnique; // Create link to default standardTechnique (stateIndex = 0)
            }
            else
            {
                // Name made of a tag for each active flag plus the sample count, for example
                // "HasTransparency#Textured#Position#Msaa#" followed by the count.
                var name = (hasTransparency ? "HasTransparency#" : "")
                           + (isBackFace ? "IsBackFace#" : "")
                           + (useTexture ? "Textured#" : "") 
                           + (isTwoSided ? "TwoSided#" : "") 
                           + (isPrimitiveIdColorMaterial ? "PrimitiveIdColor#" : "")
                           + (vertexInputType != VertexInputTypes.PositionNormalTexture ? (vertexInputType == VertexInputTypes.Position ? "Position#" : "PositionTexture#") : "")
                           + "Msaa#" + currentSampleCountText;


                PipelineShaderStageCreateInfo[] stateShaderStages;

                if (vertexInputType == VertexInputTypes.PositionNormalTexture)
                {
                    // Texture takes precedence over primitive-id color here, but primitive-id
                    // materials never have a texture, so the two do not clash.
                    if (useTexture)
                    {
                        EnsureTexturedPipelineShaderStages(renderingContext.GpuDevice);
                        stateShaderStages = texturedPipelineShaderStages;
                    }
                    else if (isPrimitiveIdColorMaterial)
                    {
                        EnsurePrimitiveIdColorPipelineShaderStages(renderingContext.GpuDevice);
                        stateShaderStages = primitiveIdColorPipelineShaderStages;
                    }
                    else
                    {
                        stateShaderStages = standardPipelineShaderStages!;
                    }

                    // Returning null with index 0 makes the caller fall back to the default
                    // technique.
                    if (positionNormalTextureVertexBufferDescription == null)
                    {
                        textureOrFogIndex = 0;
                        return null;
                    }
                }
                else
                {
                    // Outside the full layout the order is primitive-id, then textured, then
                    // position-only, and each needs its own vertex description.
                    if (isPrimitiveIdColorMaterial)
                    {
                        EnsurePrimitiveIdColorPositionOnlyPipelineShaderStages(renderingContext.GpuDevice);
                        stateShaderStages = primitiveIdColorPositionOnlyPipelineShaderStages!;

                        if (positionVertexBufferDescription == null)
                        {
                            textureOrFogIndex = 0;
                            return null;
                        }
                    }
                    else if (useTexture)
                    {
                        EnsureTexturedPositionTexturePipelineShaderStages(renderingContext.GpuDevice);
                        stateShaderStages = texturedPositionTexturePipelineShaderStages!;

                        if (positionTextureVertexBufferDescription == null)
                        {
                            textureOrFogIndex = 0;
                            return null;
                        }
                    }
                    else
                    {
                        EnsurePositionOnlyPipelineShaderStages(renderingContext.GpuDevice);
                        stateShaderStages = positionOnlyPipelineShaderStages!;

                        if (positionVertexBufferDescription == null)
                        {
                            textureOrFogIndex = 0;
                            return null;
                        }
                    }
                }


                Telrabex.Vulkan.PipelineLayout stateStandardPipelineLayout;
                // Textured states need StandardEffect's textured layout, which is fetched on first
                // use and cached.
                if (useTexture)
                {
                    if (texturedPipelineLayout.IsNull())
                        texturedPipelineLayout = standardEffect!.GetTexturedPipelineLayout();

                    stateStandardPipelineLayout = texturedPipelineLayout;
                }
                else
                {
                    stateStandardPipelineLayout = standardPipelineLayout;
                }

                var techniqueName = (string.IsNullOrEmpty(Name) ? "SolidColorEffect" : Name) + "#" + name;
                stateTechnique = new StandardEffectTechnique(Scene, techniqueName)
                {
                    VertexInputStatePtr = vertexBufferDescription!.PipelineVertexInputStateCreateInfoPtr,
                    ShaderStages = stateShaderStages,
                    PipelineLayout = stateStandardPipelineLayout
                };

                // Transparent states blend with premultiplied alpha and use the transparent depth
                // state, which does not write to the depth buffer.
                if (hasTransparency)
                {
                    stateTechnique.ColorBlendAttachmentState = CommonStatesManager.PremultipliedAlphaBlendAttachmentState; // transparency state

                    stateTechnique.DepthStencilState = Scene.DefaultTransparentDepthStencilState; // do not write to depth buffer
                }

                // Two-sided wins over back-face: it disables culling, while back-face culls
                // counterclockwise triangles.
                if (isTwoSided)
                    stateTechnique.RasterizationState = CommonStatesManager.CullNone;
                else if (isBackFace)
                    stateTechnique.RasterizationState = CommonStatesManager.CullCounterClockwise;

                effectTechniques[textureOrFogIndex] = stateTechnique;
            }
        }

        // Covers both new techniques and cached ones whose pipeline was reset, creating the
        // pipeline as a derivative of the default one.
        if (stateTechnique!.Pipeline.IsNull())
        {
            // link to the standardTechnique pipeline
            stateTechnique.CreateDerivativePipeline(renderingContext, PipelineCreateFlags.Derivative, standardTechnique!.Pipeline, stateTechnique.Name);
        }

        return stateTechnique;
    }

    /// <summary>
    /// Packs the state into one int: vertex input type in the two low bits, then one bit each for
    /// transparency, back face, texture, two-sided and primitive id.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int GetStateIndex(VertexInputTypes vertexInputType, bool hasTransparency, bool isBackFace, bool useTexture, bool isTwoSided, bool isPrimitiveIdColorMaterial)
    {
        int techniqueIndex;
        // For example, a transparent textured position-texture item gets 1 + 4 + 16 = 21, and a
        // two-sided position-only item gets 2 + 32 = 34.
        if (vertexInputType == VertexInputTypes.PositionTexture)
            techniqueIndex = 1;
        else if (vertexInputType == VertexInputTypes.Position)
            techniqueIndex = 2;
        else if (vertexInputType == VertexInputTypes.PositionNormalTexture)
            techniqueIndex = 0;
        else
            techniqueIndex = 3;

        techniqueIndex += 
              (hasTransparency ? 4 : 0)
            + (isBackFace ? 8 : 0)
            + (useTexture ? 16 : 0)
            + (isTwoSided ? 32 : 0)
            + (isPrimitiveIdColorMaterial ? 64 : 0);

        return techniqueIndex;
    }


    //
    // Cleanup and Dispose
    //
    public override void Cleanup(bool increaseFrameNumber, bool freeEmptyMemoryBlocks)
    {
        // We do not release or reset any buffer so there is nothing to do here
    }

    public override void ResetPipelines()
    {
        // Only the pipelines of the cached techniques are reset; the techniques remain and rebuild
        // their pipelines on their next use.
        ResetPipelines(effectTechniques);
    }

    public override void ResetEffectTechniques()
    {
        // After this, EnsureStandardTechniquesCreated and GetStateTechnique build the default and
        // state techniques again on their next call.
        DisposeEffectTechniques(); // note: effect techniques will be created again when needed
        standardTechnique = null; // note: standardTechnique will be created again when needed
    }

    /// <summary>
    /// Material data lives in StandardEffect, so disposal is handed to it; nothing is done before
    /// initialization.
    /// </summary>
    public override void DisposeMaterial(Material material)
    {
        if (standardEffect == null)
            return;

        standardEffect.DisposeMaterial(material);
    }

    /// <summary>
    /// Releases texture descriptor sets that StandardEffect built for this block, image and sampler
    /// in ApplyRenderingItemMaterial.
    /// </summary>
    public void DisposeDescriptorSetForTexture(int materialBlockIndex, GpuImage diffuseTexture, GpuSampler diffuseTextureSampler)
    {
        if (standardEffect == null)
            return;

        standardEffect.DisposeDescriptorSetForTexture(materialBlockIndex, diffuseTexture, diffuseTextureSampler);
    }

    /// <summary>
    /// Releases the specialization data attached to each stage; stages built without a texture have
    /// a null pointer and are skipped.
    /// </summary>
    protected unsafe void DisposePipelineShaderStages(PipelineShaderStageCreateInfo[]? pipelineShaderStages)
    {
        if (pipelineShaderStages == null)
            return;

        VulkanDevice device = Scene.GpuDevice;
        // Without a device there is nothing to release the pointers against, so the method
        // returns.
        if (device == null)
            return;

        for (var i = 0; i < pipelineShaderStages.Length; i++)
        {
            var specializationInfoPointer = (IntPtr)pipelineShaderStages[i].PSpecializationInfo;
            if (specializationInfoPointer != IntPtr.Zero)
                device.ReleaseShaderSpecializationInfo(specializationInfoPointer);
        }
    }


    protected override void Dispose(bool disposing)
    {
        // Clears tempMaterial's slot so it no longer refers to StandardEffect material data.
        if (disposing)
            tempMaterial.SetMaterialBlock(-1, -1);

        if ((Scene == null))
            return;

        VulkanDevice device = Scene.GpuDevice;
        // GPU objects are released only while the device still exists and is not disposed.
        if ((device != null) && !device.IsDisposed)
        {
            // Pipelines are reset before the shader stages that built them are released.
            ResetPipelines();

            positionNormalTextureVertexBufferDescription = null;

            DisposePipelineShaderStages(standardPipelineShaderStages);
            DisposePipelineShaderStages(texturedPipelineShaderStages);
            DisposePipelineShaderStages(positionOnlyPipelineShaderStages);
            DisposePipelineShaderStages(texturedPositionTexturePipelineShaderStages);
            DisposePipelineShaderStages(primitiveIdColorPipelineShaderStages);
            DisposePipelineShaderStages(primitiveIdColorPositionOnlyPipelineShaderStages);

            standardPipelineShaderStages = null;
            texturedPipelineShaderStages = null;
            positionOnlyPipelineShaderStages = null;
            texturedPositionTexturePipelineShaderStages = null;
            standardPipelineLayout = Telrabex.Vulkan.PipelineLayout.Null;
            texturedPipelineLayout = Telrabex.Vulkan.PipelineLayout.Null;

            standardEffect = null;

            // Techniques are disposed only on explicit disposal; in every path the default
            // technique reference is cleared and the base cleanup runs.
            if (disposing)
            {
                DisposeEffectTechniques();
            }

            standardTechnique = null;
        }

        standardTechnique = null;

        base.Dispose(disposing);
    }
}
