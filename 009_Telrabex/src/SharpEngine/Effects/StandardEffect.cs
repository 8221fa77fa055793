/*
 * Renders meshes through a family of Vulkan pipelines covering solid, textured, transparent,
 * back-face, two-sided, instanced and shadow-receiving variants, and keeps per-material shading
 * values in GPU storage buffers. OnInitializeDeviceResources builds the base descriptor set
 * layout, pipeline layout and standard shader stages. Textured, shadow and instanced shaders,
 * layouts and descriptor caches are created lazily the first time they are needed.
 * InitializeMaterial and UpdateMaterial reserve and fill 64-byte MaterialBlockData records in a
 * pooled set of blocks, and OnEndUpdate uploads changed blocks for the current in-flight frame.
 * ApplyRenderingItemMaterial turns material and context flags into a variation index, fetches or
 * builds the matching technique as a derivative of the standard pipeline, and picks the item's
 * descriptor sets.
 */
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// StandardEffect represents an effect that can render 3D objects with color or texture, lights and shadows.<br />
/// StandardEffect has a shared part that is used to pass common data to shaders or to select different pipelines.
/// </summary>
/// <remarks>
/// A reference to the StandardEffect can be obtained from the dictionaries in the Scene object:
/// 
/// var standardEffect = scene.EffectsManager.GetDefault&lt;StandardEffect&gt;();
/// </remarks>
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Internal naming style is used for obfuscation reasons")]
public class StandardEffect : CommonEffect<StandardEffectTechnique>, IEffectConstructor<StandardEffect>
{
  /// <summary>
  /// Prefix prepended to every shader resource name and to the debug names of the layouts, pools
  /// and caches built here.
  /// </summary>
  protected const string ShaderResourcePrefix = "StandardEffectShader.spv.";

  /// <summary>
  /// Full type name passed as the log source in every warning written by this class.
  /// </summary>
  private static readonly string Logger = typeof(StandardEffect).FullName!;

  /// <summary>
  /// Layout with a single storage buffer visible to the fragment stage. It is the fourth set of the
  /// standard pipeline layout and the layout that standardDescriptorPoolFactory allocates for.
  /// </summary>
  protected DescriptorSetLayout standardDescriptorSetLayout;

  /// <summary>
  /// Only standardPipelineLayout is created at initialization. The textured and shadow layouts are
  /// created by their CheckAndCreate methods and stay null until then, which is why Dispose checks
  /// each one with IsNotNull.
  /// </summary>
  protected PipelineLayout standardPipelineLayout;
  protected PipelineLayout texturedPipelineLayout;
  protected PipelineLayout shadowPipelineLayout;
  protected PipelineLayout shadowWithTexturePipelineLayout;

  /// <summary>
  /// Each shader stage array holds a vertex stage followed by a fragment stage. A non-null array is
  /// what marks its variant as already built, so the CheckAndCreate methods return early on it.
  /// </summary>
  protected PipelineShaderStageCreateInfo[] standardPipelineShaderStages;
  protected PipelineShaderStageCreateInfo[] texturedPipelineShaderStages;
  protected PipelineShaderStageCreateInfo[] instancedPipelineShaderStages;
  protected PipelineShaderStageCreateInfo[] texturedInstancedPipelineShaderStages;
  protected PipelineShaderStageCreateInfo[] shadowPipelineShaderStages;
  protected PipelineShaderStageCreateInfo[] shadowWithTexturePipelineShaderStages;

  /// <summary>
  /// Cache with three bindings (material buffer, diffuse texture, shadow texture). This effect owns
  /// it and disposes it in Dispose, unlike the device-wide frameDescriptorSets cache.
  /// </summary>
  protected DescriptorSetsCache? shadowAndTextureDescriptorSetsCache;

  /// <summary>
  /// Vertex layout with one per-vertex binding and one per-instance binding. It is looked up by
  /// name on the device, or created there on first instanced use.
  /// </summary>
  private VertexBufferDescription? _instancedVertexBufferDescription;
  private DisposeToken _instancedVertexBufferDescriptionDisposeToken;

  /// <summary>
  /// Pool of material data blocks, created lazily by CheckAndCreateMaterialBlockPool. Its token is
  /// disposed only when Dispose runs with disposing true.
  /// </summary>
  private GpuDynamicMemoryBlockPool<MaterialBlockData>? _materialsDataBlockPool;
  private DisposeToken _materialsDataBlockPoolDisposeToken;

  /// <summary>
  /// Copied from the scene at initialization and passed to the material pool, which gives each
  /// block that many GPU buffers. Only OnInFlightFramesCountChanged raises it, and only upward.
  /// </summary>
  protected int inFlightFramesCount;

  // New in SharpEngine: use a single effect technique for non-transparent rendering (to allow pipeline derivation)
  protected StandardEffectTechnique? standardTechnique;

  /// <summary>
  /// Position, normal and texture layout for non-instanced items. CreateTechnique returns null
  /// while it is unset, and ApplyRenderingItemMaterial assigns it to items that have no
  /// description.
  /// </summary>
  protected VertexBufferDescription? vertexBufferDescription;
  
  /// <summary>
  /// Allocates descriptor sets in the standard layout. The material pool reaches it through the
  /// CreateStandardDescriptorSets and FreeDescriptorSets callbacks.
  /// </summary>
  protected VulkanDescriptorSetFactory? standardDescriptorPoolFactory;
  private DisposeToken _standardDescriptorPoolFactoryDisposeToken;


  /// <summary>
  /// Only reachable through CreateNew or a subclass. The 128 passed to the base equals the number
  /// of distinct values that GetStandardEffectTechniqueVariationIndex can return, from 0 to 127.
  /// </summary>
  protected StandardEffect(Scene scene, string name)
    : base(scene, 128 /* MaterialBlockCapacity */, name)
  {
  }

  /// <summary>
  /// Returns the scene's default instance from the effects manager. ValidateGpuDevice runs before
  /// that lookup.
  /// </summary>
  public static StandardEffect GetDefault(Scene scene)
  {
    if (scene == null)
      throw new ArgumentNullException(nameof(scene));

    scene.ValidateGpuDevice();

    return scene.EffectsManager.GetDefault<StandardEffect>();
  }

  /// <summary>
  /// Creates a new StandardEffect object and registers it to the specified scene.
  /// </summary>
  /// <remarks>
  /// The ownership is NOT passed to the caller, because the scene is still holding a reference to this EmissiveEffect Scene.
  /// This reference is released only when the Scene is disposed.
  /// </remarks>
  /// <returns>StandardEffect</returns>
  public static (StandardEffect Effect, DisposeToken DisposeToken) CreateNew(Scene scene, string uniqueEffectName)
  {
    if (scene == null)
      throw new ArgumentNullException(nameof(scene));

    var newEffect = new StandardEffect(scene, uniqueEffectName);
    scene.EffectsManager.RegisterEffect(newEffect);

    // Disposing the returned token runs DisposeFromToken, which calls CheckAndDispose(true) on
    // this effect.
    var disposeToken = new DisposeToken(newEffect.DisposeFromToken);
    return (newEffect, disposeToken);
  }

  // Token action
  private void DisposeFromToken()
  {
    CheckAndDispose(true);
  }

  /// <summary>
  /// Order matters here. inFlightFramesCount is read first because the descriptor pool size depends
  /// on it, and the material pool created later depends on it too. The standard layout must exist
  /// before the pool factory and the pipeline layout that reference it. The base implementation is
  /// called only after this effect's own resources are built.
  /// </summary>
  protected override void OnInitializeDeviceResources(VulkanDevice gpuDevice)
  {
     
    inFlightFramesCount = Scene.InFlightFramesCount;

    standardDescriptorSetLayout = gpuDevice.CreateDescriptorSetLayout(DescriptorType.StorageBuffer,
      stageFlags: ShaderStageFlags.Fragment,
      name: $"{ShaderResourcePrefix}StandardDescriptorSetLayout");

    // Worked values: with 3 in-flight frames this is max(16, 24) = 24 sets, and with 1 frame the
    // floor of 16 applies.
    int maxDescriptorSetsCount = Math.Max(16, 8 * inFlightFramesCount); // more descriptor sets are allocated as needed

    (standardDescriptorPoolFactory, _standardDescriptorPoolFactoryDisposeToken) = VulkanDescriptorSetFactory.Create(gpuDevice,
      DescriptorType.StorageBuffer,
      standardDescriptorSetLayout,
      maxDescriptorSetsCount,
      name: ShaderResourcePrefix + "StandardDescriptorSetPool");


    // Shared device-wide description. ApplyRenderingItemMaterial compares item descriptions
    // against this same instance by reference.
    vertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionNormalTextureVertexBufferDescription();

    // Set order is scene, all lights, all world matrices, then the material storage buffer. Every
    // other pipeline layout in this class keeps the first three sets and swaps only the fourth, so
    // the scene-level sets bind identically across all variants.
    standardPipelineLayout = gpuDevice.CreatePipelineLayout(
      new DescriptorSetLayout[]  { Scene.SceneDescriptorSetLayout, Scene.AllLightsDescriptorSetLayout, Scene.AllWorldMatricesDescriptorSetLayout, standardDescriptorSetLayout },
      4, 4, -1,
      "StandardPipelineLayout");


    // The non-instanced vertex stage is fetched once here, and the textured variant reuses it as
    // standardPipelineShaderStages[0].
    var vertexShaderStage = gpuDevice.ShadersManager.GetOrCreatePipelineShaderStage($"{ShaderResourcePrefix}vert_non_instanced", ShaderStageFlags.Vertex, "main");

    standardPipelineShaderStages = new PipelineShaderStageCreateInfo[]
    {
      vertexShaderStage,
      CreateFragmentShaderStage(gpuDevice, isTextured: false, isInstanced: false, receiveShadow: false),
    };

    base.OnInitializeDeviceResources(gpuDevice);
  }

  /// <summary>
  /// Builds the textured stages and layout once. The device-wide frameDescriptorSets cache (storage
  /// buffer plus combined image sampler) is created here only while it is still null, and its
  /// layout becomes the fourth set.
  /// </summary>
  [MemberNotNull(nameof(texturedPipelineShaderStages))]
  private void CheckAndCreateTexturedShader()
  {
    if (texturedPipelineShaderStages != null)
      return;

    // CheckIfInitialized must come first because standardPipelineShaderStages, reused below, is
    // set only by OnInitializeDeviceResources.
    CheckIfInitialized();

    var vulkanDevice = Scene.GpuDevice;

    // Load or Create descriptor sets
    vulkanDevice.frameDescriptorSets ??= new DescriptorSetsCache(vulkanDevice,
        new DescriptorType[] { DescriptorType.StorageBuffer, DescriptorType.CombinedImageSampler }, // description for materials and diffuse texture
        ShaderStageFlags.Fragment, // the descriptor sets will be used in the custom fragment shader
        0, // do not initiate any additional descriptor sets beside the ones that are added to material on load
        64,
        512,
        ShaderResourcePrefix + "Textured_PipelineDescriptorSetCache");

    // This layout differs from the standard one only in its fourth set, which is the device
    // cache's layout.
    texturedPipelineLayout = vulkanDevice.CreatePipelineLayout(
      new DescriptorSetLayout[] { Scene.SceneDescriptorSetLayout, Scene.AllLightsDescriptorSetLayout, Scene.AllWorldMatricesDescriptorSetLayout, vulkanDevice.frameDescriptorSets.DescriptorSetLayout },
      4, 4, -1,
      ShaderResourcePrefix + "TexturedPipelineLayout");

    var vertexShaderStage = standardPipelineShaderStages[0]; // vertex shader is the same as in Standard pipeline

    texturedPipelineShaderStages = new PipelineShaderStageCreateInfo[]
    {
      vertexShaderStage,
      CreateFragmentShaderStage(vulkanDevice, isTextured: true, isInstanced: false, receiveShadow: false),
    };
  }

  /// <summary>
  /// Builds the shadow-receiving stages once. It shares the device frameDescriptorSets cache and
  /// its layout, with the shadow depth image placed in the sampler binding. Because of the ??=
  /// assignment, whichever of this method or CheckAndCreateTexturedShader runs first decides the
  /// cache's constructor arguments.
  /// </summary>
  [MemberNotNull(nameof(shadowPipelineShaderStages))]
  private void CheckAndCreateShadowPipelineShaders()
  {
    if (shadowPipelineShaderStages != null)
      return;

    CheckIfInitialized();

    var vulkanDevice = Scene.GpuDevice;

    // Load or Create descriptor sets
    vulkanDevice.frameDescriptorSets ??= new DescriptorSetsCache(vulkanDevice,
        new DescriptorType[] { DescriptorType.StorageBuffer, DescriptorType.CombinedImageSampler }, // description for materials and shadow depth texture
        ShaderStageFlags.Fragment, // the descriptor sets will be used in the custom fragment shader
        0, // do not initiate any additional descriptor sets beside the ones that are added to material on load
        16,
        512,
        ShaderResourcePrefix + "Textured_PipelineDescriptorSetCache");

    shadowPipelineLayout = vulkanDevice.CreatePipelineLayout(
      new DescriptorSetLayout[] { Scene.SceneDescriptorSetLayout, Scene.AllLightsDescriptorSetLayout, Scene.AllWorldMatricesDescriptorSetLayout, vulkanDevice.frameDescriptorSets.DescriptorSetLayout },
      4, 4, -1,
      ShaderResourcePrefix + "ShadowPipelineLayout");

    // This variant loads its own vertex shader instead of reusing the shared non-instanced one.
    shadowPipelineShaderStages = new PipelineShaderStageCreateInfo[]
    {
      vulkanDevice.ShadersManager.GetOrCreatePipelineShaderStage($"{ShaderResourcePrefix}vert_non_instanced_shadow", ShaderStageFlags.Vertex, "main"),
      CreateFragmentShaderStage(vulkanDevice, isTextured: false, isInstanced: false, receiveShadow: true),
    };
  }

  /// <summary>
  /// Builds the stages for textured, shadow-receiving rendering once. It uses an effect-owned cache
  /// with two image bindings, because the device cache has only one image binding.
  /// </summary>
  [MemberNotNull(nameof(shadowWithTexturePipelineShaderStages))]
  private void CheckAndCreateShadowWithTexturePipelineShaders()
  {
    if (shadowWithTexturePipelineShaderStages != null)
      return;

    CheckIfInitialized();

    var vulkanDevice = Scene.GpuDevice;

    // Load or Create descriptor sets
    shadowAndTextureDescriptorSetsCache ??= new DescriptorSetsCache(vulkanDevice,
        new DescriptorType[] { DescriptorType.StorageBuffer, DescriptorType.CombinedImageSampler, DescriptorType.CombinedImageSampler }, // description for materials, diffuse texture and shadow texture
        ShaderStageFlags.Fragment, // the descriptor sets will be used in the custom fragment shader
        0, // do not initiate any additional descriptor sets beside the ones that are added to material on load
        16,
        512,
        $"{ShaderResourcePrefix}ShadowAndTexture_PipelineDescriptorSetCache");

    shadowWithTexturePipelineLayout = vulkanDevice.CreatePipelineLayout(
      new DescriptorSetLayout[] { Scene.SceneDescriptorSetLayout, Scene.AllLightsDescriptorSetLayout, Scene.AllWorldMatricesDescriptorSetLayout, shadowAndTextureDescriptorSetsCache.DescriptorSetLayout },
      4, 4, -1,
      ShaderResourcePrefix + "ShadowAndTexturePipelineLayout");

    shadowWithTexturePipelineShaderStages = new PipelineShaderStageCreateInfo[]
    {
      vulkanDevice.ShadersManager.GetOrCreatePipelineShaderStage($"{ShaderResourcePrefix}vert_non_instanced_textured_shadow", ShaderStageFlags.Vertex, "main"),
      CreateFragmentShaderStage(vulkanDevice, isTextured: true, isInstanced: false, receiveShadow: true),
    };
  }

  
  /// <summary>
  /// Creates the material pool lazily, with 64 records per block and one GPU buffer per in-flight
  /// frame. It relies on inFlightFramesCount having been set by OnInitializeDeviceResources. A null
  /// Scene is treated as disposed and throws.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  [MemberNotNull(nameof(_materialsDataBlockPool))]
  private void CheckAndCreateMaterialBlockPool()
  {
    if (_materialsDataBlockPool != null)
      return;

    if (Scene == null)
      throw new SharpEngineException("Effect is disposed");

    int capacity = 64; // The default capacity for material block. Option to change this number could be added to the constructor.

    
    (_materialsDataBlockPool, _materialsDataBlockPoolDisposeToken) = GpuDynamicMemoryBlockPool<MaterialBlockData>.Create(Scene, capacity, inFlightFramesCount, ShaderResourcePrefix + "MaterialsDataPool");
    // The descriptor callbacks and the zero-block setting are applied right after creation. This
    // happens before any index is handed out, because GetNextFreeIndex is only reached after this
    // method returns.
    _materialsDataBlockPool.CreateDescriptorSetsAction = CreateStandardDescriptorSets;
    _materialsDataBlockPool.FreeDescriptorSetsAction = FreeDescriptorSets;
    _materialsDataBlockPool.PreventZeroBlockIndex = true;
  }

  /// <summary>
  /// Returns the factory's descriptor sets for the given per-frame buffers, or null once Dispose
  /// has released the factory.
  /// </summary>
  public DescriptorSet[] CreateStandardDescriptorSets(GpuBuffer[] gpuBuffers)
  {
    return standardDescriptorPoolFactory?.CreateDescriptorSets(gpuBuffers);
  }

  /// <summary>
  /// Does nothing once the factory has been released.
  /// </summary>
  public void FreeDescriptorSets(DescriptorSet[] descriptorSets)
  {
    standardDescriptorPoolFactory?.FreeDescriptorSets(descriptorSets);
  }

  /// <summary>
  /// Creates the instanced vertex description and the instanced shader stages independently. Each
  /// part is skipped when already set, so repeated calls are cheap.
  /// </summary>
  [MemberNotNull(nameof(_instancedVertexBufferDescription))]
  [MemberNotNull(nameof(instancedPipelineShaderStages))]
  private void CheckAndCreateInstancedVertexBufferDescriptionAndPipelineShaders(VulkanDevice vulkanDevice)
  {
    if (_instancedVertexBufferDescription == null)
    {
      // The name is the prefix followed by a space and "instanced". A description already
      // registered on the device under this name is reused instead of being created again.
      var vertexBufferDescriptionName = $"{ShaderResourcePrefix} instanced";
      _instancedVertexBufferDescription = vulkanDevice.VertexBufferDescriptionsManager.Get(vertexBufferDescriptionName);

      if (_instancedVertexBufferDescription == null)
      {
        // Binding 0 advances per vertex with a 32-byte stride, and binding 1 advances per instance
        // with an 80-byte stride.
        _instancedVertexBufferDescription = vulkanDevice.VertexBufferDescriptionsManager.Create(vertexBufferDescriptionName,
        new VertexInputBindingDescription[]
        {
          new VertexInputBindingDescription()
          {
            Binding = 0,
            Stride = 32,
            InputRate = VertexInputRate.Vertex
          },
          new VertexInputBindingDescription()
          {
            Binding = 1,
            Stride = 80,
            InputRate = VertexInputRate.Instance
          }
        },
        new VertexInputAttributeDescription[]
        {
          new VertexInputAttributeDescription()
          {
            // Binding 0 holds three floats at offset 0, three at 12 and two at 24, so 12 + 12 + 8
            // = 32 bytes. Binding 1 holds five four-float attributes at offsets 0, 16, 32, 48 and
            // 64, the first four being matrix rows, so 5 × 16 = 80 bytes. Locations run from 0 to
            // 7 without gaps.
            Location = 0,
            Binding = 0,
            Offset = 0,
            Format = Format.R32G32B32Sfloat,
          },
          new VertexInputAttributeDescription()
          {
            Location = 1,
            Binding = 0,
            Offset = 12,
            Format = Format.R32G32B32Sfloat,
          },
          new VertexInputAttributeDescription()
          {
            Location = 2,
            Binding = 0,
            Offset = 24,
            Format = Format.R32G32Sfloat,
          },

          new VertexInputAttributeDescription() // InstanceModelMatrixRow0
          {
            Location = 3,
            Binding = 1,
            Offset = 0,
            Format = Format.R32G32B32A32Sfloat,
          },
          new VertexInputAttributeDescription() // InstanceModelMatrixRow1
          {
            Location = 4,
            Binding = 1,
            Offset = 16,
            Format = Format.R32G32B32A32Sfloat,
          },
          new VertexInputAttributeDescription() // InstanceModelMatrixRow2
          {
            Location = 5,
            Binding = 1,
            Offset = 32,
            Format = Format.R32G32B32A32Sfloat,
          },
          new VertexInputAttributeDescription() // InstanceModelMatrixRow3
          {
            Location = 6,
            Binding = 1,
            Offset = 48,
            Format = Format.R32G32B32A32Sfloat
          },
          new VertexInputAttributeDescription()
          {
            Location = 7,
            Binding = 1,
            Offset = 64,
            Format = Format.R32G32B32A32Sfloat
          },
        });
      }
    }

    // The instanced fragment stage comes from the plain "frag" resource, with no specialization
    // data attached.
    if (instancedPipelineShaderStages == null)
    {
      var shaderManager = vulkanDevice.ShadersManager;
      var vertexShaderStage = shaderManager.GetOrCreatePipelineShaderStage($"{ShaderResourcePrefix}vert_instanced", ShaderStageFlags.Vertex, "main");
      var fragmentShaderStage = shaderManager.GetOrCreatePipelineShaderStage($"{ShaderResourcePrefix}frag", ShaderStageFlags.Fragment, "main");

      instancedPipelineShaderStages = [vertexShaderStage, fragmentShaderStage];
    }
  }

  [MemberNotNull(nameof(_instancedVertexBufferDescription))]
  [MemberNotNull(nameof(texturedInstancedPipelineShaderStages))]
  private void CheckAndCreateTexturedInstancedPipelineShaders(VulkanDevice vulkanDevice)
  {
    CheckAndCreateInstancedVertexBufferDescriptionAndPipelineShaders(vulkanDevice); // we need to first call this method so that _instancedVertexBufferDescription is set

    if (texturedInstancedPipelineShaderStages == null)
    {
      // Only the fragment stage differs from the untextured instanced stages built by the call
      // above.
      var vertexShaderStage = instancedPipelineShaderStages[0]; // vertex shader is the same as in Standard pipeline
      var fragmentShaderStage = CreateFragmentShaderStage(vulkanDevice, isTextured: true, isInstanced: true, receiveShadow: false);

      texturedInstancedPipelineShaderStages = [vertexShaderStage, fragmentShaderStage];
    }
  }

  /// <summary>
  /// Builds the fragment resource name from the three flags and attaches specialization data to
  /// textured variants. For example, isTextured true, isInstanced false and receiveShadow true give
  /// frag_non_instanced_textured_shadow.spv, which is loaded as the prefix plus that name.
  /// </summary>
  private unsafe PipelineShaderStageCreateInfo CreateFragmentShaderStage(VulkanDevice vulkanDevice, bool isTextured, bool isInstanced, bool receiveShadow)
  {
    var shaderResourceName = isInstanced ? "frag_instanced" : "frag_non_instanced";
    if (isTextured)
      shaderResourceName += "_textured";
    if (receiveShadow)
      shaderResourceName += "_shadow";

    shaderResourceName += ".spv";

    var fragmentShaderStage = vulkanDevice.ShadersManager.GetOrCreatePipelineShaderStage(ShaderResourcePrefix + shaderResourceName, ShaderStageFlags.Fragment, "main");

    // Specialization data is allocated only for textured stages, and inside this branch IsTextured
    // is always 1. The block is a single int, so one size entry of sizeof(int) = 4 bytes is
    // passed, and the allocation is named after the shader resource.
    if (isTextured)
    {
      var textureSpecializationData = new TextureSpecializationData
      {
        IsTextured = isTextured ? 1 : 0,
      };

      var specializationInfoPtr = vulkanDevice.AllocateShaderSpecializationInfo(textureSpecializationData, [sizeof(int)], shaderResourceName);

      fragmentShaderStage.PSpecializationInfo = (SpecializationInfo*)specializationInfoPtr;
    }

    return fragmentShaderStage;
  }

  /// <summary>
  /// Initializes the material's scene resources if needed, reserves a record in the material pool,
  /// stores the block and record indices on the material, then writes its current values.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  public override void InitializeMaterial(Material material)
  {
    CheckIfInitialized();

    if (!material.IsInitialized)
      material.InitializeSceneResources(Scene);

    CheckAndCreateMaterialBlockPool();

    // The pool returns a block index together with a record index inside that block.
    var (materialBlockIndex, freeMaterialIndex) = _materialsDataBlockPool.GetNextFreeIndex();

    // A negative record index is treated as exhaustion and ends initialization with an exception.
    // In that case SetMaterialBlock is never reached.
    if (freeMaterialIndex < 0)
      throw new Exception("Cannot initialize material with StandardEffect because there are too many materials in the scene.");

    material.SetMaterialBlock(materialBlockIndex, freeMaterialIndex);

    // StandardMaterial has a dedicated overload that reads its properties directly. Every other
    // material goes through interface checks.
    if (material is StandardMaterial standardMaterial)
      FillMaterialData(standardMaterial);
    else
      FillMaterialData(material);
  }

  /// <summary>
  /// Rewrites the record at the indices that InitializeMaterial stored. The new values reach the
  /// GPU at the next OnEndUpdate.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  public override void UpdateMaterial(Material material)
  {
    CheckIfInitialized();

    if (material is StandardMaterial standardMaterial)
      FillMaterialData(standardMaterial);
    else
      FillMaterialData(material);
  }

  /// <summary>
  /// Writes a StandardMaterial's colors, specular power, alpha clip threshold and two-sided flag
  /// into its record, then makes sure texture descriptor sets exist when a diffuse texture is set.
  /// Unlike the generic overload, it logs and returns when either index is negative, for example
  /// before InitializeMaterial has run.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  private void FillMaterialData(StandardMaterial standardMaterial)
  {
    var materialBlockIndex = standardMaterial.MaterialBlockIndex;
    var materialIndex = standardMaterial.MaterialIndex;

    if (materialBlockIndex < 0 || materialIndex < 0)
    {
      Log.Warn?.Write(Logger, Id, $"Cannot fill material data for material {standardMaterial.Name} #{standardMaterial.Id} because it has invalid MaterialBlockIndex ({materialBlockIndex}) or MaterialIndex ({materialIndex})");
      return;
    }

    CheckAndCreateMaterialBlockPool();

    var materialBlock = _materialsDataBlockPool.GetMemoryBlock(materialBlockIndex, materialIndex);

    float materialOpacity = standardMaterial.Opacity;
    // An opacity of 1 or more counts as opaque.
    bool isOpaque = materialOpacity >= 1.0f;

    var materialsDataArray = materialBlock.MemoryBlock.Data;

    // Opaque or already pre-multiplied colors are stored as given, with opacity in alpha.
    // Otherwise every channel is multiplied by opacity: diffuse (1, 0.5, 0) at opacity 0.5 is
    // stored as (0.5, 0.25, 0, 0.5), and specular and emissive are scaled the same way.
    if (standardMaterial.IsPreMultipliedAlphaColor || isOpaque)
    {
      materialsDataArray[materialIndex].DiffuseColor = new Color4(standardMaterial.DiffuseColor.Red,
        standardMaterial.DiffuseColor.Green,
        standardMaterial.DiffuseColor.Blue,
        materialOpacity /* alpha */);

      materialsDataArray[materialIndex].SpecularColor = standardMaterial.SpecularColor;
      materialsDataArray[materialIndex].EmissiveColor = standardMaterial.EmissiveColor;
    }
    else
    {
      materialsDataArray[materialIndex].DiffuseColor = new Color4(standardMaterial.DiffuseColor.Red * materialOpacity,
        standardMaterial.DiffuseColor.Green * materialOpacity,
        standardMaterial.DiffuseColor.Blue * materialOpacity,
        materialOpacity /* alpha */);

      materialsDataArray[materialIndex].SpecularColor = new Color3(standardMaterial.SpecularColor.Red * materialOpacity,
        standardMaterial.SpecularColor.Green * materialOpacity,
        standardMaterial.SpecularColor.Blue * materialOpacity);

      materialsDataArray[materialIndex].EmissiveColor = new Color3(standardMaterial.EmissiveColor.Red * materialOpacity,
        standardMaterial.EmissiveColor.Green * materialOpacity,
        standardMaterial.EmissiveColor.Blue * materialOpacity);
    }

    materialsDataArray[materialIndex].SpecularPower = standardMaterial.SpecularPower;
    materialsDataArray[materialIndex].AlphaClipThreshold = standardMaterial.AlphaClipThreshold;
    materialsDataArray[materialIndex].IsTwoSided = standardMaterial.IsTwoSided ? 1 : 0;

    // Marks the block as changed so that OnEndUpdate uploads it.
    materialBlock.MarkDataChanged();

    // The sampler comes from the material, otherwise from the sampler factory for its sampler type
    // unless that type is Mirror. With no sampler, texture descriptor sets are not created here,
    // and ApplyRenderingItemMaterial later uses the device's mirror sampler instead.
    var diffuseTexture = standardMaterial.DiffuseTexture;
    if (diffuseTexture != null)
    {
      var diffuseTextureSampler = standardMaterial.DiffuseTextureSampler;

      // If sampler is still not set, get a default sampler based on DiffuseTextureSamplerType value.
      if (diffuseTextureSampler == null && standardMaterial.DiffuseTextureSamplerType != CommonSamplerTypes.Mirror && Scene.GpuDevice != null)
        diffuseTextureSampler = Scene.GpuDevice.SamplerFactory.GetSampler(standardMaterial.DiffuseTextureSamplerType);

      if (diffuseTextureSampler != null) // if sampler is still not set, we cannot set the texture
        CreateTextureDescriptorSets(materialBlockIndex, diffuseTexture, diffuseTextureSampler);
    }
  }

  // Fill shared part of material
  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  public void SetMaterialInstanceData(StandardMaterial standardMaterial, bool isSolidColor, bool isSingleInstanceColor)
  {
    // The material must already hold indices from InitializeMaterial, because they are used here
    // as they are. Only the two instance flags in the record change.
    var materialBlockIndex = standardMaterial.MaterialBlockIndex;
    var materialIndex = standardMaterial.MaterialIndex;

    CheckAndCreateMaterialBlockPool();

    var materialBlock = _materialsDataBlockPool.GetMemoryBlock(materialBlockIndex, materialIndex);

    var materialsDataArray = materialBlock.MemoryBlock.Data;

    materialsDataArray[materialIndex].IsSolidColor  = isSolidColor  ? 1 : 0; 
    materialsDataArray[materialIndex].IsSingleInstanceColor = isSingleInstanceColor ? 1 : 0;

    materialBlock.MarkDataChanged();
  }

  /// <summary>
  /// Generic path for materials that are not a StandardMaterial. Each group of record fields is
  /// filled from the matching interface or set to a neutral default. A material whose block or
  /// record is not found in the pool is skipped without a warning.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  private void FillMaterialData(Material material)
  {
    var materialBlockIndex = material.MaterialBlockIndex;
    var materialIndex = material.MaterialIndex;

    CheckAndCreateMaterialBlockPool();

    var materialBlock = _materialsDataBlockPool.GetMemoryBlockOrDefault(materialBlockIndex, materialIndex);
    if (materialBlock == null)
      return;

    var materialsDataArray = materialBlock.MemoryBlock.Data;

    // The defaults describe an opaque material, so specular and emissive colors are copied
    // unscaled when the material has no diffuse interface.
    bool isPreMultipliedAlphaColor = false;
    float materialOpacity = 1.0f;
    bool isOpaque = true;

    if (material is IDiffuseMaterial diffuseMaterial)
    {
      materialOpacity = diffuseMaterial.Opacity;
      isOpaque = materialOpacity >= 1.0f;

      isPreMultipliedAlphaColor = diffuseMaterial.IsPreMultipliedAlphaColor;
      if (isPreMultipliedAlphaColor || isOpaque) // pre-multiplied alpha and premultiplied color with alpha (we must update Color4 - do not use DiffuseColor = value)
      {
        materialsDataArray[materialIndex].DiffuseColor = new Color4(diffuseMaterial.DiffuseColor.Red, 
          diffuseMaterial.DiffuseColor.Green, 
          diffuseMaterial.DiffuseColor.Blue,
          materialOpacity /* alpha */);
      }
      else
      {
        materialsDataArray[materialIndex].DiffuseColor = new Color4(diffuseMaterial.DiffuseColor.Red * materialOpacity, 
          diffuseMaterial.DiffuseColor.Green * materialOpacity, 
          diffuseMaterial.DiffuseColor.Blue * materialOpacity,
          materialOpacity /* alpha */); // we need to use a premultipled color that is more exact
      }
    }
    else if (material is PrimitiveIdMaterial textureRendererIdMaterial)
    {
      // Primitive-id materials pass their added color through the diffuse slot unchanged.
      materialsDataArray[materialIndex].DiffuseColor = textureRendererIdMaterial.AddedColor;
    }
    else
    {
      // Materials with no diffuse source get black.
      materialsDataArray[materialIndex].DiffuseColor = Color4.Black;
    }

    // Specular and emissive colors follow the same opacity rule as diffuse, using the opacity read
    // above. A missing interface gives black, and for specular a power of 0.
    if (material is ISpecularMaterial specularMaterial)
    {      
      if (isPreMultipliedAlphaColor || isOpaque)
      {
        materialsDataArray[materialIndex].SpecularColor = specularMaterial.SpecularColor;
      }
      else
      {
        materialsDataArray[materialIndex].SpecularColor = new Color3(specularMaterial.SpecularColor.Red * materialOpacity,
          specularMaterial.SpecularColor.Green * materialOpacity,
          specularMaterial.SpecularColor.Blue * materialOpacity);
      }

      materialsDataArray[materialIndex].SpecularPower = specularMaterial.SpecularPower;
    }
    else
    {
      materialsDataArray[materialIndex].SpecularColor = Color3.Black;
      materialsDataArray[materialIndex].SpecularPower = 0.0f;
    }

    if (material is IEmissiveMaterial emissiveMaterial)
    {      
      if (isPreMultipliedAlphaColor || isOpaque)
      {
        materialsDataArray[materialIndex].EmissiveColor = emissiveMaterial.EmissiveColor;
      }
      else
      {
        materialsDataArray[materialIndex].EmissiveColor = new Color3(emissiveMaterial.EmissiveColor.Red * materialOpacity,
          emissiveMaterial.EmissiveColor.Green * materialOpacity,
          emissiveMaterial.EmissiveColor.Blue * materialOpacity);
      }
    }
    else
    {
      materialsDataArray[materialIndex].EmissiveColor = Color3.Black;
    }

    materialBlock.MarkDataChanged();
    
    // Only the texture interface triggers descriptor set creation, using the same sampler fallback
    // as the StandardMaterial overload.
    if (material is IDiffuseTextureMaterial textureMaterial)
    {
      if (textureMaterial.DiffuseTexture != null)
      {
        var diffuseTextureSampler = textureMaterial.DiffuseTextureSampler;

        // If sampler is still not set, get a default sampler based on DiffuseTextureSamplerType value.
        if (diffuseTextureSampler == null && textureMaterial.DiffuseTextureSamplerType != CommonSamplerTypes.Mirror && Scene.GpuDevice != null)
          diffuseTextureSampler = Scene.GpuDevice.SamplerFactory.GetSampler(textureMaterial.DiffuseTextureSamplerType);

        if (diffuseTextureSampler != null) // if sampler is still not set, we cannot set the texture
          CreateTextureDescriptorSets(materialBlockIndex, textureMaterial.DiffuseTexture, diffuseTextureSampler);
      }

      // AlphaClipThreshold is written only for texture materials, and this overload never writes
      // IsTwoSided. In other cases those fields keep whatever the record already held.
      materialsDataArray[materialIndex].AlphaClipThreshold = textureMaterial.AlphaClipThreshold;
    }
  }

  /// <summary>
  /// Returns the next free MaterialData slot for non-instanced rendering.
  /// </summary>
  internal (int blockIndex, int materialIndex) ReserveMaterialIndices()
  {
    // Returns (-1, -1) instead of creating the pool when nothing has created it yet.
    if (_materialsDataBlockPool == null)
      return (-1, -1);

    return _materialsDataBlockPool.GetNextFreeIndex();
  }

  /// <summary>
  /// Releases a single record. When no block is found for the indices, the null-conditional call
  /// skips the release.
  /// </summary>
  internal void FreeMaterialIndex(int blockIndex, int materialIndex)
  {
    if (_materialsDataBlockPool == null)
      return;

    var memoryBlock = _materialsDataBlockPool.GetMemoryBlockOrDefault(blockIndex, materialIndex);
    memoryBlock?.FreeIndex(materialIndex);
  }

  /// <summary>
  /// Chooses the technique, descriptor sets and sort value for one rendering item. It gathers
  /// transparency, pre-multiplication, two-sidedness and texture state from the material, resolves
  /// a sampler, and builds or reuses a technique. Descriptor sets are picked only after that,
  /// because building a textured or shadow technique is what creates the descriptor caches read
  /// afterwards.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  public override void ApplyRenderingItemMaterial(RenderingItem renderingItem, Material material, RenderingContext renderingContext)
  {
    CheckIfInitialized();
    
    if (renderingItem == null)
      throw new ArgumentNullException(nameof(renderingItem));

    var vulkanDevice = Scene.GpuDevice;
    // Pipelines belong to one device, so the item's device is checked by reference before anything
    // is bound.
    if (!ReferenceEquals(vulkanDevice, renderingContext.GpuDevice))
      throw new InvalidOperationException("Cannot render objects that were created by another GpuDevice. Make sure the scene root node does not contain items from another Scene object.");

    CheckIfDisposed();

    // Instanced rendering needs both extra vertex buffers and an instanced parent node.
    bool isInstancedRendering = renderingItem.AdditionalVertexBuffers != null && renderingItem.ParentSceneNode is IInstancedNode;
    
    bool hasTransparency, isPreMultipliedAlphaColor, isTwoSided;
    GpuImage? diffuseTexture;
    GpuSampler? diffuseTextureSampler;

    if (material is StandardMaterial standardMaterial)
    {
      diffuseTexture = standardMaterial.DiffuseTexture;
      diffuseTextureSampler = standardMaterial.DiffuseTextureSampler;

      if (diffuseTextureSampler == null && standardMaterial.DiffuseTextureSamplerType != CommonSamplerTypes.Mirror)
        diffuseTextureSampler = vulkanDevice.SamplerFactory.GetSampler(standardMaterial.DiffuseTextureSamplerType);

      hasTransparency = standardMaterial.HasTransparency;

      // For a StandardMaterial, the texture's own pre-multiplied flag wins. Without a texture,
      // instanced items use the material's flag and all other items count as pre-multiplied.
      isPreMultipliedAlphaColor = diffuseTexture?.IsPreMultipliedAlpha ?? (isInstancedRendering ? standardMaterial.IsPreMultipliedAlphaColor : true);
      isTwoSided = standardMaterial.IsTwoSided;
    }
    else
    {
      // For other materials, each flag comes from its interface and is false when the interface is
      // missing. A present texture's flag overrides the diffuse material's pre-multiplied flag.
      if (material is ITransparentMaterial isTransparentMaterial)
        hasTransparency = isTransparentMaterial.HasTransparency;
      else
        hasTransparency = false;

      if (material is IDiffuseMaterial diffuseMaterial)
        isPreMultipliedAlphaColor = diffuseMaterial.IsPreMultipliedAlphaColor;
      else
        isPreMultipliedAlphaColor = false;

      if (material is ITwoSidedMaterial twoSidedMaterial)
        isTwoSided = twoSidedMaterial.IsTwoSided;
      else
        isTwoSided = false;

      if (material is IDiffuseTextureMaterial textureMaterial)
      {
        diffuseTexture = textureMaterial.DiffuseTexture;

        if (diffuseTexture != null)
        {
          isPreMultipliedAlphaColor = diffuseTexture.IsPreMultipliedAlpha;

          diffuseTextureSampler = textureMaterial.DiffuseTextureSampler;
          if (diffuseTextureSampler == null && textureMaterial.DiffuseTextureSamplerType != CommonSamplerTypes.Mirror)
            diffuseTextureSampler = vulkanDevice.SamplerFactory.GetSampler(textureMaterial.DiffuseTextureSamplerType);
        }
        else
        {
          diffuseTextureSampler = null;
        }
      }
      else
      {
        diffuseTexture = null;
        diffuseTextureSampler = null;
      }
    }

    // A texture still without a sampler at this point, such as one whose sampler type is Mirror
    // and none was set, gets the device's mirror sampler. As a result hasTexture below is true
    // whenever a texture exists.
    if (diffuseTexture != null && diffuseTextureSampler == null)
    {
      Log.Warn?.Write(Logger, Id, $"Material {material.Name} #{material.Id} has a texture but SamplerType.Default is set. Sampler of effect to Mirror setting is used instead.");
      diffuseTextureSampler = vulkanDevice.SamplerFactory.MirrorSampler;
    }

    var hasTexture = diffuseTexture != null && diffuseTextureSampler != null;

    var isBackFaceRendering = (renderingItem.Flags & RenderingItemFlags.IsBackFaceMaterial) != RenderingItemFlags.None;

    // Left-handed scenes invert the back-face flag. That changes the variation index, the culling
    // mode chosen in CreateTechnique and the sign applied to the sort value below.
    if (!renderingContext.Scene.IsRightHandedCoordinateSystem)
      isBackFaceRendering = !isBackFaceRendering;

    var effectTechnique = CreateTechnique(hasTransparency, isBackFaceRendering, isTextured: hasTexture, isPreMultipliedAlphaColor, isTwoSided, isInstancedRendering, renderingContext, out var shaderVariationIndex);

    // When no technique can be built, the standard technique is used as a fallback. It may still
    // be null if vertexBufferDescription is unset, because CreateStandardTechnique returns early
    // in that case.
    if (effectTechnique == null)
    {
      Log.Warn?.Write(Logger, Id, "Cannot create effect technique for material {0} #{1}; {2}", new object[] { material.GetType().Name, material.Id, material.ToString() });

      CreateStandardTechnique(renderingContext);
      effectTechnique = standardTechnique;
    }

    var materialBlockIndex = material.MaterialBlockIndex;

    CheckAndCreateMaterialBlockPool();

    // Looked up by block index only. A null block leaves the item with no descriptor sets, since
    // every branch below needs it.
    var materialMemoryBlock = _materialsDataBlockPool.GetMemoryBlockOrDefault(materialBlockIndex);

    #region Get DescriptorSets
    var shadowRenderingProvider = renderingContext.ShadowRenderingProvider;

    DescriptorSet[]? descriptorSets;

    // The shadow path needs a shadow provider with both a depth image and a sampler, a material
    // block and the device cache. Textured items then use the effect-owned cache with two image
    // bindings, and untextured items put the shadow depth image in the device cache's single image
    // binding.
    if (shadowRenderingProvider != null && shadowRenderingProvider.ShadowDepthImage != null && shadowRenderingProvider.ShadowDepthSampler != null && materialMemoryBlock != null && vulkanDevice.frameDescriptorSets != null)
    {
      if (diffuseTexture != null && diffuseTextureSampler != null && shadowAndTextureDescriptorSetsCache != null)
      {
        descriptorSets = shadowAndTextureDescriptorSetsCache.GetDescriptorSets(materialMemoryBlock.GpuBuffers, diffuseTexture, diffuseTextureSampler, shadowRenderingProvider.ShadowDepthImage, shadowRenderingProvider.ShadowDepthSampler);
      }
      else if (vulkanDevice.frameDescriptorSets != null)
      {
        descriptorSets = vulkanDevice.frameDescriptorSets.GetDescriptorSets(materialMemoryBlock.GpuBuffers, shadowRenderingProvider.ShadowDepthImage, shadowRenderingProvider.ShadowDepthSampler);
      }
      else
      {
        descriptorSets = null;
      }
    }
    else if (diffuseTexture != null && diffuseTextureSampler != null && materialMemoryBlock != null && vulkanDevice.frameDescriptorSets != null)
    {
      // Textured items without shadows use the device cache with the diffuse texture and sampler.
      descriptorSets = vulkanDevice.frameDescriptorSets.GetDescriptorSets(materialMemoryBlock.GpuBuffers, diffuseTexture, diffuseTextureSampler);
    }
    else if (materialMemoryBlock != null)
    {
      // Untextured, unshadowed items bind the descriptor sets stored on the material block.
      descriptorSets = materialMemoryBlock.DescriptorSets;
    }
    else
    {
      descriptorSets = null;
    }
    #endregion

    renderingItem.EffectTechnique = effectTechnique;
    renderingItem.MaterialDescriptorSets = descriptorSets;

    // This sortValue is used when multiple RenderingItems use the same EffectTechnique.
    uint sortValue = (uint)(Id << 8);
    // The sort value is the effect Id shifted left by 8, plus the variation index, or minus it for
    // back faces. For example, Id 3 gives 768; a front-face textured item (index 4) gets 772, and
    // a back-face textured item (index 2 + 4 = 6) gets 762.
    if (isBackFaceRendering)
      sortValue -= (uint)shaderVariationIndex;
    else
      sortValue += (uint)shaderVariationIndex;

    renderingItem.StateSortValue = sortValue;

    // Items without a vertex buffer description get the default one unless they are flagged as
    // having no vertex buffer. A warning is logged each time the default is applied.
    if (renderingItem.VertexBufferDescription == null && !renderingItem.Flags.HasFlag(RenderingItemFlags.NoVertexBuffer))
    {
      renderingItem.VertexBufferDescription = vertexBufferDescription;

      Log.Warn?.Write(Logger, Id, "RenderingItem.VertexBufferDescription is not set. Using default StandardVertexBufferDescription");
    }

    if (renderingItem.PrimitiveTopology != PrimitiveTopology.TriangleList)
      Log.Warn?.Write(Logger, Id, $"StandardEffect is rendering in {renderingItem.PrimitiveTopology} primitive topology. To render a mesh, the TriangleList should be set.");

    // Compared by reference, so any description other than the shared position, normal and texture
    // instance is reported.
    if (!ReferenceEquals(renderingItem.VertexBufferDescription, vulkanDevice.VertexBufferDescriptionsManager.GetPositionNormalTextureVertexBufferDescription()) && renderingItem.VertexBufferDescription != null)
      Log.Warn?.Write(Logger, Id, "Invalid vertex buffer description for StandardEffect: " + renderingItem.VertexBufferDescription?.Name);
  }

  /// <summary>
  /// Makes sure the pool and the textured shader exist, and with them the device
  /// frameDescriptorSets cache. It then asks that cache for the sets that combine the block's
  /// buffers with the given texture and sampler. An unknown block index returns null with a
  /// warning.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  internal DescriptorSet[]? CreateTextureDescriptorSets(int materialBlockIndex, GpuImage diffuseTexture, GpuSampler diffuseTextureSampler)
  {
    CheckIfInitialized();

    CheckAndCreateMaterialBlockPool();
    CheckAndCreateTexturedShader();

    var memoryBlock = _materialsDataBlockPool.GetMemoryBlockOrDefault(materialBlockIndex);

    if (memoryBlock == null)
    {
      Log.Warn?.Write(Logger, Id, $"Material with BlockIndex {materialBlockIndex} does not exist - cannot set DiffuseTexture");
      return null;
    }

    var descriptorSets = Scene.GpuDevice.frameDescriptorSets.GetDescriptorSets(memoryBlock.GpuBuffers, diffuseTexture, diffuseTextureSampler);
    return descriptorSets;
  }

  /// <summary>
  /// Releases the cached sets for this block, texture and sampler. Does nothing when the pool,
  /// device or cache is missing, or when the block index is unknown.
  /// </summary>
  public void DisposeDescriptorSetForTexture(int materialBlockIndex, GpuImage diffuseTexture, GpuSampler diffuseTextureSampler)
  {
    if (_materialsDataBlockPool == null || Scene.GpuDevice == null)
      return;

    var descriptorSetsCache = Scene.GpuDevice.frameDescriptorSets;

    if (descriptorSetsCache == null)
      return;

    var memoryBlock = _materialsDataBlockPool.GetMemoryBlockOrDefault(materialBlockIndex);
    if (memoryBlock != null)
      descriptorSetsCache.FreeDescriptorSets(memoryBlock.GpuBuffers, diffuseTexture, diffuseTextureSampler);
  }


  /// <summary>
  /// Creates the opaque, front-face, untextured technique in slot 0 and builds its pipeline with
  /// AllowDerivatives, because every other variant derives from this pipeline through
  /// CreateDerivativePipeline. Returns early when the pipeline already exists or there is no vertex
  /// description. An existing technique with a null pipeline only gets its pipeline rebuilt.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
  private void CreateStandardTechnique(RenderingContext renderingContext)
  {
    if ((standardTechnique != null && standardTechnique.Pipeline.IsNotNull()) || vertexBufferDescription == null)
      return;

    // Create 1st pipeline (Shared - not transparent)
    if (standardTechnique == null)
    {
      // Records the multisample count in use when the standard technique is first made.
      // CreateTechnique reuses that technique for index 0 only while the current count matches.
      standardSampleCount = renderingContext.MultisampleCount;

      standardTechnique = new StandardEffectTechnique(Scene, debugName: ShaderResourcePrefix + "StandardPipeline - " + currentSampleCountText + " non-transparent")
      {
        VertexInputStatePtr = vertexBufferDescription.PipelineVertexInputStateCreateInfoPtr,
        ShaderStages = standardPipelineShaderStages,
        PipelineLayout = standardPipelineLayout,

        UseNegativeMaterialIndexForBackFaceMaterial = true,
      };

      effectTechniques[0] = standardTechnique;
    }

    standardTechnique.CreatePipeline(renderingContext, PipelineCreateFlags.AllowDerivatives, standardTechnique.Name);

    // We must update the pipeline layout after the creation of the pipeline because pipeline layout is disposed after the pipeline!
    standardTechnique.PipelineLayout = standardPipelineLayout;
  }

  /// <summary>
  /// Returns the standard layout after checking that the effect is initialized.
  /// </summary>
  internal PipelineLayout GetStandardPipelineLayout()
  {
    CheckIfInitialized();

    return standardPipelineLayout;
  }

  /// <summary>
  /// Creates the textured shader and layout on first request, so the returned layout is never taken
  /// before it is built.
  /// </summary>
  internal PipelineLayout GetTexturedPipelineLayout()
  {
    CheckIfInitialized();

    CheckAndCreateTexturedShader();

    return texturedPipelineLayout;
  }

  /// <summary>
  /// Returns the descriptor sets stored on the material's block, or null when the block or record
  /// is not found.
  /// </summary>
  internal DescriptorSet[]? GetTexturedDescriptorSets(Material material)
  {
    CheckIfInitialized();
    CheckAndCreateMaterialBlockPool();

    var memoryBlock = _materialsDataBlockPool.GetMemoryBlockOrDefault(material.MaterialBlockIndex, material.MaterialIndex);

    if (memoryBlock != null)
      return memoryBlock.DescriptorSets;

    return null;
  }


  /// <summary>
  /// Returns the technique for the variation index of the given flags. It creates the technique and
  /// caches it in effectTechniques on first use, and builds its pipeline as a derivative of the
  /// standard pipeline whenever it has none. The standard technique is ensured first so that its
  /// pipeline can serve as the base.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
  private EffectTechnique? CreateTechnique(bool hasTransparency, bool isBackFaceRendering, bool isTextured, bool isPreMultipliedAlphaColor, bool isTwoSided, bool isInstancedRendering, RenderingContext renderingContext, out int shaderVariationIndex)
  {
    // Make one extra check if vertexBufferDescription is set.
    if (vertexBufferDescription == null)
    {
      if (vertexBufferDescription == null)
        Log.Warn?.Write(Logger, Id, "Cannot create a StandardEffectTechnique because vertexBufferDescription is not set");

      shaderVariationIndex = 0;
      return null;
    }

    CreateStandardTechnique(renderingContext);

    // Here shadow reception depends only on a shadow provider being present.
    // ApplyRenderingItemMaterial checks the provider's image and sampler later, when it picks
    // descriptor sets.
    var hasShadow = renderingContext.ShadowRenderingProvider != null;

    // First calculate index variation of the shader
    shaderVariationIndex = GetStandardEffectTechniqueVariationIndex(hasTransparency, isBackFaceRendering, isTextured, isPreMultipliedAlphaColor, isTwoSided, isInstancedRendering, hasShadow);

    var newEffectTechnique = effectTechniques[shaderVariationIndex];

    // If effect technique with specific variation index already exists, reuse it.
    if (newEffectTechnique == null)
    {
      // 1st pipeline - solid and without any world transform effects (most used rendering pipeline)
      if (shaderVariationIndex == 0 && renderingContext.MultisampleCount == standardSampleCount)
      {
        // Index 0 at the recorded sample count is the standard technique itself. At a different
        // sample count, index 0 gets a new technique of its own.
        newEffectTechnique = standardTechnique;
      }
      else
      {
        // The name is passed only as the technique's debug name.
        var techniqueName = (hasTransparency ? "transparent " : "") +
           (isBackFaceRendering ? "back-face " : "") +
           (isTextured ? "textured " : "") +
           (isTextured && !isPreMultipliedAlphaColor ? "NP-textured" : "") +
           (isTwoSided ? "two-sided " : "") +
           (isInstancedRendering ? "instanced " : "") +
           (hasShadow ? "with-shadow " : "") +
           "- " + currentSampleCountText + " samples";


        PipelineShaderStageCreateInfo[] fragmentAndTexturedPipelineShaderStages;
        PipelineLayout fragmentAndTexturedPipelineLayout;

        // Shadow takes priority over texture when choosing stages and layout. Shadow plus texture
        // uses the effect-owned cache's layout, shadow alone the device cache's layout, texture
        // alone the textured layout, and neither the standard layout.
        if (hasShadow)
        {
          if (isTextured)
          {
            CheckAndCreateShadowWithTexturePipelineShaders();
            fragmentAndTexturedPipelineShaderStages = shadowWithTexturePipelineShaderStages;
            fragmentAndTexturedPipelineLayout = shadowWithTexturePipelineLayout;
          }
          else
          {
            CheckAndCreateShadowPipelineShaders();
            fragmentAndTexturedPipelineShaderStages = shadowPipelineShaderStages;
            fragmentAndTexturedPipelineLayout = shadowPipelineLayout;
          }
        }
        else if (isTextured)
        {
          CheckAndCreateTexturedShader();

          fragmentAndTexturedPipelineShaderStages = texturedPipelineShaderStages;
          fragmentAndTexturedPipelineLayout = texturedPipelineLayout;
        }
        else
        {
          fragmentAndTexturedPipelineShaderStages = standardPipelineShaderStages;
          fragmentAndTexturedPipelineLayout = standardPipelineLayout;
        }


        // Instanced pipeline
        if (isInstancedRendering)
        {
          // Instanced variants keep the layout chosen above but swap in the instanced vertex
          // description and instanced stages. An instanced shadow variant therefore runs the
          // instanced shaders with a shadow layout.
          if (isTextured)
            CheckAndCreateTexturedInstancedPipelineShaders(renderingContext.GpuDevice);
          else
            CheckAndCreateInstancedVertexBufferDescriptionAndPipelineShaders(renderingContext.GpuDevice);

          newEffectTechnique = new StandardEffectTechnique(Scene, debugName: ShaderResourcePrefix + "StandardPipeline - " + techniqueName)
          {
            VertexInputStatePtr = _instancedVertexBufferDescription.PipelineVertexInputStateCreateInfoPtr,
            ShaderStages = isTextured ? texturedInstancedPipelineShaderStages : instancedPipelineShaderStages,
            PipelineLayout = fragmentAndTexturedPipelineLayout,

            UseNegativeMaterialIndexForBackFaceMaterial = true,
            Flags = EffectTechniqueFlags.InstancingSupported,
          };
        }
        else
        {
          newEffectTechnique = new StandardEffectTechnique(Scene, debugName: ShaderResourcePrefix + "StandardPipeline - " + techniqueName)
          {
            VertexInputStatePtr = vertexBufferDescription.PipelineVertexInputStateCreateInfoPtr,
            ShaderStages = fragmentAndTexturedPipelineShaderStages,
            PipelineLayout = fragmentAndTexturedPipelineLayout,

            UseNegativeMaterialIndexForBackFaceMaterial = true,
          };
        }

        // Transparent variants choose a pre-multiplied or non-pre-multiplied blend state and the
        // scene's transparent depth-stencil state. Opaque variants keep the technique's default
        // states.
        if (hasTransparency)
        {
          if (isPreMultipliedAlphaColor)
          {
            newEffectTechnique.ColorBlendAttachmentState = CommonStatesManager.PremultipliedAlphaBlendAttachmentState; // used to support transparent pipeline derivation
          }
          else
          {
            newEffectTechnique.ColorBlendAttachmentState = CommonStatesManager.NonPremultipliedAlphaBlendAttachmentState; // used to support transparent pipeline derivation
          }

          newEffectTechnique.DepthStencilState = Scene.DefaultTransparentDepthStencilState; // this value is used to support transparent pipeline derivation
        }

        // Two-sided disables culling, even for back-face items. Otherwise back-face items cull
        // counter-clockwise faces, and front-face items keep the default rasterization state.
        if (isTwoSided)
        {
          newEffectTechnique.RasterizationState = CommonStatesManager.CullNone;
        }
        else if (isBackFaceRendering)
        {
          // Back-face material is rendered with the opposite culling which effectively shows the inner triangles
          newEffectTechnique.RasterizationState = CommonStatesManager.CullCounterClockwise;
        }

        effectTechniques[shaderVariationIndex] = newEffectTechnique; // store the new effect technique to the EffectTechniques array
      }
    }

    // Runs for newly created techniques and for cached ones whose pipeline is null, so such a
    // variant gets its pipeline built on its next use.
    if (newEffectTechnique.Pipeline.IsNull())
      newEffectTechnique.CreateDerivativePipeline(renderingContext, PipelineCreateFlags.Derivative, basePipeline: standardTechnique.Pipeline, debugName: newEffectTechnique.Name);

    return newEffectTechnique;
  }

  /// <summary>
  /// Packs seven flags into an index from 0 to 127, one bit per flag. The pre-multiplied bit counts
  /// only for textured variants, so untextured items share an index whatever their pre-multiplied
  /// flag is. For example, a transparent, textured, pre-multiplied, front-face item without
  /// instancing or shadow gives 1 + 4 + 8 = 13.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private int GetStandardEffectTechniqueVariationIndex(bool hasTransparency, bool isBackFaceRendering, bool isTextured, bool isPreMultipliedAlphaColor, bool isTwoSided, bool isInstancedRendering, bool hasShadow)
  {
    return (hasTransparency     ? 1  : 0)  // 1st bit 
           + (isBackFaceRendering ? 2  : 0)   // 2nd bit 
           + (isTextured          ? 4  : 0)    // 3rd bit 
           + ((isPreMultipliedAlphaColor & isTextured) ? 8  : 0)  // 4th bit 
           + (isTwoSided          ? 16 : 0)    // 5th bit 
           + (isInstancedRendering ? 32 : 0) // 6th bit 
           + (hasShadow            ? 64 : 0);   // 7th bit
  }

  /// <summary>
  /// Uploads changed material blocks for the current in-flight frame index. Record writes made for
  /// a frame have to happen before this call to be included.
  /// </summary>
  public override void OnEndUpdate(RenderingContext renderingContext)
  {
    CheckAndCreateMaterialBlockPool();
    _materialsDataBlockPool.UpdateDataBlocks(renderingContext.CurrentInFlightFrameIndex);
  }

  /// <summary>
  /// Creates the pool if needed, so the report never runs against a null pool.
  /// </summary>
  public override string GetMemoryInfo(bool dumpBlockUsageTable = true)
  {
    var stringBuilder = new StringBuilder();

    CheckAndCreateMaterialBlockPool();
    _materialsDataBlockPool.AddMemoryBlocksInfo(stringBuilder, dumpBlockUsageTable);

    return stringBuilder.ToString();
  }

  /// <summary>
  /// Passes FreeDescriptorSetsForDataBuffers so that device-cache descriptor sets built on a
  /// removed block's buffers are released together with the block.
  /// </summary>
  public override void Cleanup(bool increaseFrameNumber, bool freeEmptyMemoryBlocks)
  {
    CheckAndCreateMaterialBlockPool();
    _materialsDataBlockPool.Cleanup(increaseFrameNumber, freeEmptyMemoryBlocks, FreeDescriptorSetsForDataBuffers);
  }

  /// <summary>
  /// Does nothing once the device is gone, or when no device cache was ever created.
  /// </summary>
  private void FreeDescriptorSetsForDataBuffers(int removedMemoryBlockIndex, GpuBuffer[] dataBuffers)
  {
    // Dispose resources from another pool that depends on this pool (for example, free unused texture descriptor sets)
    var vulkanDevice = Scene.GpuDevice;
    if (vulkanDevice == null)
      return;

    var descriptorSetsCache = vulkanDevice.frameDescriptorSets;
    descriptorSetsCache?.FreeDescriptorSetsForDataBuffers(dataBuffers);
  }

  /// <summary>
  /// Handles increases only; a smaller or equal count returns without any change. Before the pool
  /// adds buffers, the device cache's sets for each block's current buffers are freed, so they are
  /// rebuilt on later lookups. The stored count is then raised for later use.
  /// </summary>
  protected internal override void OnInFlightFramesCountChanged(int newInFlightFramesCount)
  {
    var vulkanDevice = Scene.GpuDevice;

    if (vulkanDevice == null)
      return;

    if (newInFlightFramesCount <= inFlightFramesCount)
      return;
    
    // Increase uniform buffers
    if (_materialsDataBlockPool != null)
    {
      var descriptorSetsCache = vulkanDevice.frameDescriptorSets;

      if (descriptorSetsCache != null)
      {
        int memoryBlocksCount = _materialsDataBlockPool.MemoryBlocksCount;

        for (var i = 0; i < memoryBlocksCount; i++)
        {
          var memoryBlock = _materialsDataBlockPool.GetMemoryBlock(i);

          // Free descriptor sets for this memory block
          descriptorSetsCache.FreeDescriptorSetsForDataBuffers(memoryBlock.GpuBuffers);
        }
      }

      _materialsDataBlockPool.IncreaseGpuBuffersCount(newInFlightFramesCount);
    }

    inFlightFramesCount = newInFlightFramesCount;
  }
  
  /// <summary>
  /// ResetPipelines recreates all known EffectTechnique pipeline. This method can be usd for example when multi-sample anti aliasing value is changed.
  /// </summary>
  public override void ResetPipelines()
  {
    ResetPipelines(effectTechniques);
  }

  /// <summary>
  /// ResetEffectTechniques removes all created EffectTechnique instances.
  /// </summary>
  public override void ResetEffectTechniques()
  {
    // Also clears standardTechnique, so the next CreateStandardTechnique makes a new one in slot
    // 0.
    DisposeEffectTechniques();
    standardTechnique = null;
  }

  /// <summary>
  /// This methods disposes all resources created by the material.
  /// This is called from Scene.RemoveMaterial method so that always just Scene.RemoveMaterial method needs to be called to release the material and all the resources that depend on it.
  /// </summary>
  public override void DisposeMaterial(Material material)
  {
    // Passes the device cache, or null when there is no device, together with the pool, which may
    // still be null.
    DisposeMaterial(material, _materialsDataBlockPool, Scene.GpuDevice?.frameDescriptorSets);
  }

  /// <summary>
  /// Returns early when already disposed or when the device has been disposed. Pipelines are reset
  /// before the layouts they use are scheduled for release. Device handles are released on the main
  /// thread after the frame is rendered, not immediately.
  /// </summary>
  protected override unsafe void Dispose(bool disposing)
  {
    if (Scene == null)
      return; // already disposed before

    var vulkanDevice = Scene.GpuDevice;
    if (vulkanDevice is { IsDisposed: true })
      return;

    ResetPipelines();

    if (vulkanDevice != null)
    {
      // Pools and factories are released through their tokens only on explicit disposal.
      if (disposing && _materialsDataBlockPool != null)
      {
        _materialsDataBlockPoolDisposeToken.Dispose();
        _materialsDataBlockPool = null;
      }

      vertexBufferDescription = null;

      if (standardPipelineShaderStages != null)
      {
        // Must release SpecializationInfo manually
        for (var i = 0; i < standardPipelineShaderStages.Length; i++)
        {
          var specializationInfoPtr = (nint)standardPipelineShaderStages[i].PSpecializationInfo;
          if (specializationInfoPtr != nint.Zero)
            vulkanDevice.ReleaseShaderSpecializationInfo(specializationInfoPtr);
        }

        standardPipelineShaderStages = null;
      }

      if (texturedPipelineShaderStages != null)
      {
        // Must release SpecializationInfo manually
        for (var i = 0; i < texturedPipelineShaderStages.Length; i++)
        {
          var specializationInfoPtr = (nint)texturedPipelineShaderStages[i].PSpecializationInfo;
          if (specializationInfoPtr != nint.Zero)
            vulkanDevice.ReleaseShaderSpecializationInfo(specializationInfoPtr);
        }

        texturedPipelineShaderStages = null;
      }

      if (_instancedVertexBufferDescription != null)
      {
        _instancedVertexBufferDescriptionDisposeToken.Dispose();
        _instancedVertexBufferDescription = null;
      }

      if (shadowAndTextureDescriptorSetsCache != null)
      {
        shadowAndTextureDescriptorSetsCache.Dispose();
        shadowAndTextureDescriptorSetsCache = null;
      }

      if (standardPipelineLayout.IsNotNull())
      {
        vulkanDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(standardPipelineLayout.Handle, typeof(PipelineLayout));
        standardPipelineLayout = PipelineLayout.Null;
      }

      if (texturedPipelineLayout.IsNotNull())
      {
        vulkanDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(texturedPipelineLayout.Handle, typeof(PipelineLayout));
        texturedPipelineLayout = PipelineLayout.Null;
      }

      if (shadowPipelineLayout.IsNotNull())
      {
        vulkanDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(shadowPipelineLayout.Handle, typeof(PipelineLayout));
        shadowPipelineLayout = PipelineLayout.Null;
      }

      if (shadowWithTexturePipelineLayout.IsNotNull())
      {
        vulkanDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(shadowWithTexturePipelineLayout.Handle, typeof(PipelineLayout));
        shadowWithTexturePipelineLayout = PipelineLayout.Null;
      }

      if (standardDescriptorSetLayout.IsNotNull())
      {
        vulkanDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(standardDescriptorSetLayout.Handle, typeof(DescriptorSetLayout));
        standardDescriptorSetLayout = DescriptorSetLayout.Null;
      }

      if (disposing && standardDescriptorPoolFactory != null)
      {
        _standardDescriptorPoolFactoryDisposeToken.Dispose();
        standardDescriptorPoolFactory = null;
      }
    }

    // Technique objects are disposed only on explicit disposal, but standardTechnique is cleared
    // either way.
    if (disposing)
      DisposeEffectTechniques();

    standardTechnique = null;

    base.Dispose(disposing);
  }

  /// <summary>
  /// Per-material record stored in the fragment-stage storage buffers, 64 bytes with explicit
  /// offsets. Diffuse color fills 0 to 15, specular color 16 to 27 with specular power at 28,
  /// emissive color 32 to 43 with the alpha clip threshold at 44, and four ints sit at 48, 52, 56
  /// and 60.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = 64)]
  internal struct MaterialBlockData
  {
    [FieldOffset(0)]
    public Color4 DiffuseColor;

    [FieldOffset(16)]
    public Color3 SpecularColor;

    [FieldOffset(28)]
    public float SpecularPower;

    [FieldOffset(32)]
    public Color3 EmissiveColor;

    [FieldOffset(44)]
    public float AlphaClipThreshold;

    /// <summary>
    /// Flags are stored as ints, 1 for true and 0 for false, as FillMaterialData and
    /// SetMaterialInstanceData write them.
    /// </summary>
    [FieldOffset(48)]
    public int IsTwoSided;

    [FieldOffset(52)]
    public int IsSolidColor;

    [FieldOffset(56)]
    public int IsSingleInstanceColor;

    /// <summary>
    /// Pads the record out to the full 64 bytes.
    /// </summary>
    [FieldOffset(60)]
    public int ReservedPadding;

    /// <summary>
    /// Matches the Size given in the StructLayout attribute.
    /// </summary>
    public const int SizeInBytes = 64;
  }

  /// <summary>
  /// Specialization block for textured fragment stages: a single int, whose 4-byte size is the only
  /// entry passed with it.
  /// </summary>
  internal struct TextureSpecializationData
  {
    public int IsTextured;
  }
}
