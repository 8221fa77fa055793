using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

using Buffer = Telrabex.Vulkan.Buffer;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// VertexColorEffect renders either solid color material or material with vertex colors.
/// </summary>
/// <remarks>
/// Related Effects:
/// <list type="bullet">
///     <item>
///         <term><see cref="Standard2DEffect"/></term>
///         <description>2D equivalent of StandardEffect</description>
///     </item>
///     <item>
///         <term><see cref="StandardEffect"/></term>
///         <description>Basic effect that supports standard material properties (without material properties for point lights)</description>
///     </item>
///     <item>
///         <term><see cref="PositionEffect"/></term>
///         <description>Creates depth-only map (no rendering is done to bound render target image view).</description>
///     </item>
///     <item>
///         <term><see cref="PositionColorEffect"/></term>
///         <description>Renders with solid color only (no texture)</description>
///     </item>
/// </list>
///
/// See also:
/// <list type="bullet">
///     <item>
///         <term><see cref="Material.EffectName"/></term>
///         <description>Overriding the effect used for material</description>
///     </item>
///     <item>
///         <term><see cref="Scene.DefaultEffect"/></term>
///         <description>Overriding the default effect used</description>
///     </item>
/// </list>
/// </remarks>
public class VertexColorEffect : CommonEffect<StandardEffectTechnique>, IEffectConstructor<VertexColorEffect>
{
    private static readonly string LogName = typeof(VertexColorEffect).FullName!;

    public const string HasTransparentColorsMetadataKey = "HasTransparentColors";

    #region Fields
    private Telrabex.Vulkan.PipelineShaderStageCreateInfo[]? _solidColorPipelineShaderStages;
    private PipelineLayout _solidColorPipelineLayout;

    private Telrabex.Vulkan.PipelineShaderStageCreateInfo[]? _shadedPipelineShaderStages;
    private PipelineLayout _shadedPipelineLayout;

    private StandardEffectTechnique? _shadedEffectTechnique;

    private VertexBufferDescription? _positionNormalTexture_vertexBufferDescription;
    private VertexBufferDescription? _positionNormalTexture0Color1_vertexBufferDescription;

    private StandardEffect? _standardEffect; // Use standard effect to get MaterialDescriptorSets
    #endregion

    private VertexColorEffect(Scene scene, string uniqueEffectName)
        : base(scene, 32, uniqueEffectName) // Use nodeTypeindex 32
    {
    }

    /// <summary>
    /// Gets the effect instance that is set as default effect in Scene.
    /// <para>
    /// If such effect does not yet exist, then new instance is created and this effect is set as default.
    /// </para>
    /// <para>
    /// This method is implemented in all Effect classes.
    /// </para>
    /// </summary>
    /// <param name="scene">The Scene that effect is created for</param>
    /// <returns>effect instance</returns>
    /// <exception cref="ArgumentNullException">Thrown if Scene is null</exception>
    public static VertexColorEffect GetDefault(Scene scene)
    {
        if (scene == null) 
            throw new ArgumentNullException(nameof(scene));

        scene.ValidateGpuDevice();

        return scene.EffectsManager.GetDefault<VertexColorEffect>();
    }

    /// <summary>
    /// Creates new effect instance.
    /// <para>
    /// Note that effect is automatically disposed when Scene is disposed.
    /// </para>
    /// <para>
    /// If effect is not used, then effect instance must be disposed manually.
    /// </para>
    /// <para>
    /// This method is implemented in all Effect classes.
    /// </para>
    /// </summary>
    /// <param name="scene">The Scene that effect is created for</param>
    /// <param name="uniqueEffectName">
    /// Unique name for the effect instance.
    /// <para>
    /// If there is already an effect with the same name, then the InvalidOperationException is thrown.
    /// </para>
    /// </param>
    /// <returns>
    /// A tuple that contains newly created effect instance and a <see cref="DisposeToken"/> that can be used to call the effect's Dispose
    /// when effect is no longer used.
    /// <para>
    /// It is not required to dispose the effect because the effect will be automatically disposed when Scene is disposed.
    /// </para>
    /// </returns>
    /// <exception cref="ArgumentNullException">Thrown if Scene is null</exception>
    public static (VertexColorEffect Effect, DisposeToken DisposeToken) CreateNew(Scene scene, string uniqueEffectName)
    {
        if (scene == null) 
            throw new ArgumentNullException(nameof(scene));

        var vertexColorEffect = new VertexColorEffect(scene, uniqueEffectName);
        scene.EffectsManager.RegisterEffect(vertexColorEffect);

        var disposeToken = new DisposeToken(vertexColorEffect.DisposeCallback);

        return (vertexColorEffect, disposeToken);
    }
    private void DisposeCallback()
    {
        CheckAndDispose(true);
    }

    protected override void OnInitializeDeviceResources(VulkanDevice gpuDevice)
    {
        // Use standard effect to get MaterialDescriptorSets
        _standardEffect = Scene.EffectsManager.GetDefault<StandardEffect>();
        EnsureSolidColorPipeline(gpuDevice);
        EnsureVertexBufferDescriptions(gpuDevice);

        base.OnInitializeDeviceResources(gpuDevice);
    }

    [MemberNotNull(nameof(_solidColorPipelineShaderStages))]
    private void EnsureSolidColorPipeline(VulkanDevice vulkanDevice)
    {
        if (_solidColorPipelineShaderStages != null && _solidColorPipelineLayout.IsNotNull())
            return;

        var scene = Scene;
        var shadersManager = vulkanDevice.ShadersManager;

        var vertexShaderStageInfo   = shadersManager.GetOrCreatePipelineShaderStage("VertexColor_Position.vert.spv", ShaderStageFlags.Vertex,   "main");
        var fragmentShaderStageInfo = shadersManager.GetOrCreatePipelineShaderStage("VertexColor_Position.frag.spv", ShaderStageFlags.Fragment, "main");

        _solidColorPipelineShaderStages = [vertexShaderStageInfo, fragmentShaderStageInfo];

        _solidColorPipelineLayout = vulkanDevice.CreatePipelineLayout(descriptorSetLayout:
                                                                      [
                                                                          scene.SceneDescriptorSetLayout,
                                                                          scene.AllLightsDescriptorSetLayout,
                                                                          scene.AllWorldMatricesDescriptorSetLayout
                                                                      ],
                                                                      vertexPushConstantsSize: 16, // Push constants for vertex shader
                                                                      fragmentPushConstantsSize: 4 * 4, // Shader will use the 4 floats to get solid color
                                                                      name: "VertexColorPositionEffect");
    }

    [MemberNotNull(nameof(_shadedPipelineShaderStages))]
    private void EnsureShadedPipeline(VulkanDevice vulkanDevice)
    {
        if (_shadedPipelineShaderStages != null && _shadedPipelineLayout.IsNotNull())
            return;

        var shadersManager = vulkanDevice.ShadersManager;

        var vertexShaderStageInfo   = shadersManager.GetOrCreatePipelineShaderStage("VertexColor.vert.spv", ShaderStageFlags.Vertex, "main");
        var fragmentShaderStageInfo = shadersManager.GetOrCreatePipelineShaderStage("VertexColor.frag.spv", ShaderStageFlags.Fragment, "main");

        _shadedPipelineShaderStages = [vertexShaderStageInfo, fragmentShaderStageInfo];

        _shadedPipelineLayout = _standardEffect!.GetStandardPipelineLayout();
    }

    [MemberNotNull(nameof(_positionNormalTexture_vertexBufferDescription))]
    [MemberNotNull(nameof(_positionNormalTexture0Color1_vertexBufferDescription))]
    private void EnsureVertexBufferDescriptions(VulkanDevice gpuDevice)
    {
        if (_positionNormalTexture_vertexBufferDescription == null)
            _positionNormalTexture_vertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionNormalTextureVertexBufferDescription();

        if (_positionNormalTexture0Color1_vertexBufferDescription == null)
            _positionNormalTexture0Color1_vertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionNormalTexture0Color1VertexBufferDescription();
    }

    /// <summary>
    /// Initializes the material when it is not a solid color material.
    /// </summary>
    /// <param name="material">Source material</param>
    public override void InitializeMaterial(Material material)
    {
        if (material is ISolidColorMaterial solidColorMaterial && !solidColorMaterial.IsSolidColor && _standardEffect != null)
            _standardEffect.InitializeMaterial(material);
    }

    /// <summary>
    /// UpdateMaterial method updates the material descriptors
    /// </summary>
    /// <param name="material">Material</param>
    public override void UpdateMaterial(Material material)
    {
        if (material is ISolidColorMaterial solidColorMaterial && !solidColorMaterial.IsSolidColor && _standardEffect != null)
            _standardEffect.UpdateMaterial(material);
    }

    public override void DisposeMaterial(Material material)
    {
        // We can ignore this method because material is always disposed from the MatrialsManager in StandardEffect
    }

    /// <summary>
    /// Prepares a rendering item and sets the descriptor sets for the specified material.
    /// </summary>
    /// <param name="renderingItem">Target rendering item</param>
    /// <param name="material">Material to use for rendering</param>
    /// <param name="renderingContext">Rendering context</param>
    /// <exception cref="ArgumentNullException">Thrown if null is passed as renderingItem</exception>
    public override void ApplyRenderingItemMaterial(RenderingItem renderingItem, Material? material, RenderingContext renderingContext)
    {
        if (renderingItem == null)
            throw new ArgumentNullException(nameof(renderingItem));

        if (material is not IVertexColorMaterial)
        {
            Log.Warn?.Write(LogName, Id, "Non IVertexColorMaterial is used with VertexColorEffect - use PolylineMaterial");
            return;
        }

        CheckIfDisposed();

        var vertexColorMaterial = material as VertexColorMaterial;

        // 1.)
        // Get vertex color's GpuBuffer and material properties
        GpuBuffer? verticesColorGpuBuffer = null;
        var usesTransparency = false;
        bool isSolidColor;
        bool isPreMultipliedAlphaColor;
        Color3 diffuseColor;
        float opacity;
        byte[]? pushConstantsBytes;

        if (vertexColorMaterial != null)
        {
            isSolidColor = vertexColorMaterial.IsSolidColor;
            isPreMultipliedAlphaColor = vertexColorMaterial.IsPreMultipliedAlphaColor;
            usesTransparency = vertexColorMaterial.HasTransparency;
            verticesColorGpuBuffer = vertexColorMaterial.VertexColorsBuffer;
            diffuseColor = vertexColorMaterial.DiffuseColor;
            opacity = vertexColorMaterial.Opacity;
            pushConstantsBytes = vertexColorMaterial.colorBytes;
        }
        else
        {
            isSolidColor = material is ISolidColorMaterial solidColorMaterial ? solidColorMaterial.IsSolidColor : true;
            isPreMultipliedAlphaColor = material is IAlphaPreMultipliedMaterial alphaPreMultipliedMaterial && alphaPreMultipliedMaterial.IsPreMultipliedAlphaColor;

            if (material is IVertexColorMaterial vertexColorMaterial2)
                verticesColorGpuBuffer = vertexColorMaterial2.VertexColorsBuffer;

            if (material is IDiffuseMaterial diffuseMaterial)
            {
                diffuseColor = diffuseMaterial.DiffuseColor;
                opacity = diffuseMaterial.Opacity;
            }
            else
            {
                diffuseColor = Color3.White;
                opacity = 1f;
            }

            if (material is ITransparentMaterial transparentMaterial)
                usesTransparency = transparentMaterial.HasTransparency;

            pushConstantsBytes = null;
        }
        
        if (verticesColorGpuBuffer == null && renderingItem.ParentSceneNode is ModelNode modelNode)
        {
            // No VerticesColorBuffer in the material
            // Try to get it from the model's mesh
            var mesh = modelNode.GetMesh();
            if (mesh != null)
            {
                verticesColorGpuBuffer = GetOrCreateVertexColorsBuffer(mesh, renderingContext.GpuDevice, out var meshHasTransparency);
                if (meshHasTransparency.HasValue)
                    usesTransparency |= meshHasTransparency.Value;
            }
        }

        // 2.)
        // Set the VerticesColorBuffer
        if (verticesColorGpuBuffer != null)
        {
            if (verticesColorGpuBuffer.ItemsCount < renderingItem.VertexCount)
                Log.Warn?.Write(LogName, $"The VerticesColorGpuBuffer contains less ({verticesColorGpuBuffer.ItemsCount}) colors then the vertex positions buffer ({renderingItem.VertexCount}); SceneNode: {renderingItem.ParentSceneNode?.Id}");

            renderingItem.AdditionalVertexBuffers = [verticesColorGpuBuffer.Buffer];
        }
        else
        {
            Log.Warn?.Write(LogName, Id, "No vertex colors are stored in the material and mesh - cannot render vertex colors; use StandardEffect");
            renderingItem.AdditionalVertexBuffers = null;
        }

        // 3.)
        // Need to get the correct EffectTechnique
        var isBackFaceMaterial = (renderingItem.Flags & RenderingItemFlags.IsBackFaceMaterial) != 0;

        if (!renderingContext.Scene.IsRightHandedCoordinateSystem)
                isBackFaceMaterial = !isBackFaceMaterial; // if left handed, then flip the culling mode

        // Cache the pipeline before calling GetEffectTechnique
        if (_shadedEffectTechnique != null)
        {
            if (_shadedEffectTechnique.Pipeline.IsNull())
            {
                _shadedEffectTechnique.CreatePipeline(renderingContext, PipelineCreateFlags.AllowDerivatives, debugName: _shadedEffectTechnique.Name);
            }
        }


        // 4.)
        // Set the effect technique and flags that need to be set for any IMaterial
        bool isTwoSided = (material is ITwoSidedMaterial twoSidedMaterial) && twoSidedMaterial.IsTwoSided;

        var effectTechnique = GetEffectTechnique(renderingContext, isSolidColor, usesTransparency, isBackFaceMaterial, isPreMultipliedAlphaColor, isTwoSided);

        renderingItem.EffectTechnique = effectTechnique;


        // 5.)
        // Set the descriptor sets that are needed for the shaders
        if (!isSolidColor && _standardEffect != null && material.MaterialIndex > 0)
        {
            // Need to apply some descriptor sets:
            renderingItem.Flags &= ~RenderingItemFlags.NoMaterialDescriptorSets; // Clear the flags
            renderingItem.MaterialIndex = material.MaterialIndex;
            renderingItem.MaterialDescriptorSets = _standardEffect.GetTexturedDescriptorSets(material);
        }
        else
        {
            // No actual material needs to be set - only push constants fragment shader constants are set
            renderingItem.Flags          |= RenderingItemFlags.NoMaterialDescriptorSets;
            renderingItem.MaterialIndex  = -1;
            renderingItem.MaterialDescriptorSets = null;

            // vertex colors shader takes 4 floats for solid color material / when not using light materials (unknown color sent in vertex buffer) 
            if (pushConstantsBytes == null)
            {
                pushConstantsBytes = new byte[4 * 4]; // size of 4 floats = 16 bytes
                if (vertexColorMaterial != null)
                    vertexColorMaterial.colorBytes = pushConstantsBytes;
            }
            
            Unsafe.As<byte, float>(ref pushConstantsBytes[0]) = diffuseColor.Red;
            Unsafe.As<byte, float>(ref pushConstantsBytes[4]) = diffuseColor.Green;
            Unsafe.As<byte, float>(ref pushConstantsBytes[8]) = diffuseColor.Blue;
            Unsafe.As<byte, float>(ref pushConstantsBytes[12]) = opacity;

            renderingItem.PushConstantsBytes = pushConstantsBytes;
        }

        
        // StateSortValue is used to sort rendering items
        renderingItem.StateSortValue = (uint)((Id << 8) | (usesTransparency ? 1 : 0));


        // 6.)
        var currentVertexBufferDescription = renderingItem.VertexBufferDescription; // do this at the end because we might replace the renderingItem.VertexBufferDescription

        if (!ReferenceEquals(currentVertexBufferDescription, _positionNormalTexture0Color1_vertexBufferDescription))
        {
            if (currentVertexBufferDescription == null && !renderingItem.Flags.HasFlag(RenderingItemFlags.NoVertexBuffer))
            {
                renderingItem.VertexBufferDescription = _positionNormalTexture0Color1_vertexBufferDescription;

                Log.Warn?.Write(LogName, Id, "Null is used as vertexBufferDescription for a rendering Item with Vertex Color");
            }
            else if (ReferenceEquals(currentVertexBufferDescription, _positionNormalTexture_vertexBufferDescription))
            {
                renderingItem.VertexBufferDescription = _positionNormalTexture0Color1_vertexBufferDescription;
            }
            else
            {
                // We log this only as warning because user might want to process buffers in a custom ways
                Log.Warn?.Write(LogName, Id, "Unknown vertexBufferDescription used in a rendering Item with Vertex Color; current " + renderingItem.VertexBufferDescription?.Name);
            }
        }

        if (renderingItem.PrimitiveTopology != PrimitiveTopology.TriangleList)
            Log.Warn?.Write(LogName, Id, $"PrimitiveTopology is not set to ListTriangles but to {renderingItem.PrimitiveTopology}");
    }

    /// <summary>
    /// Helper method that might be useful when creating custom effects that use vertex color.
    /// <para>
    /// This method takes the vertex color data channel from mesh as an object
    /// (Color4[] or Color3[] - usually defined as: mesh.Geometry.Set(MeshDataChannelTypes.VertexColors, colors))
    /// and creates a GpuBuffer that can be bound to shader and caches the created GpuBuffer in the Mesh.Geometry.
    /// </para>
    /// <para>
    /// The method also checks if the Mesh has HasTransparentColorsMetadataKey metadata
    /// and sets the hasTransparentColors out parameter to null or the value.
    /// </para>
    /// </summary>
    /// <param name="mesh">Mesh</param>
    /// <param name="vulkanDevice">VulkanDevice</param>
    /// <param name="hasTransparentColors">
    /// <see cref="HasTransparentColorsMetadataKey"/> metadata from Geometry
    /// <para>
    /// Null if the not key not found - this might also mean that the mesh can contain transparent colors and return value was not set manually.
    /// </para>
    /// </param>
    /// <returns>GpuBuffer with vertex colors if it can be created and null when vertex colors are not defined in the mesh geometry.</returns>
    internal static GpuBuffer? GetOrCreateVertexColorsBuffer(Mesh mesh, VulkanDevice vulkanDevice, out bool? hasTransparentColors)
    {
        hasTransparentColors = null; // Use null by default - meaning not defined
                                       
        // First try to get the cached GpuBuffer
        var vertexColorsGpuBuffer = mesh.GetDataChannelGpuBuffer(MeshDataChannelTypes.VertexColors);
        
        if (vertexColorsGpuBuffer == null)
        {
            // No cached GpuBuffer - try to get the mesh geometry
            var verticesColorObject = mesh.GetDataChannel(MeshDataChannelTypes.VertexColors); // We support both Color3[] and Color4[]
            if (verticesColorObject != null)
            {
                Color4[]? verticesColor;
                
                if (verticesColorObject is Color4[] color4Array)
                {
                    verticesColor = color4Array;
                }
                else if (verticesColorObject is Color3[] color3Array)
                {
                    verticesColor = new Color4[color3Array.Length];
                    for (var i = 0; i < color3Array.Length; i++)
                        verticesColor[i] = color3Array[i].ToColor4();
                }
                else
                {
                    Log.Warn?.Write(LogName, "The Mesh VertexColors channel is set to the wrong type. Supported types are Color4[] or Color3[], but instead it is set to: " + verticesColorObject.GetType().Name);
                    verticesColor = null;
                }

                if (verticesColor != null)
                {
                    vertexColorsGpuBuffer = vulkanDevice.CreateBuffer(verticesColor, BufferUsageFlags.VertexBuffer);

                    mesh.SetDataChannelGpuBuffer(MeshDataChannelTypes.VertexColors, vertexColorsGpuBuffer);
                }
            }
        }

        // If we created a new GpuBuffer or the GpuBuffer is provided by the user
        // then read the HasTransparentColorsMetadataKey and set the hasTransparentColors out parameter
        if (vertexColorsGpuBuffer != null)
            hasTransparentColors = mesh.GetMetadata(HasTransparentColorsMetadataKey) as bool?; // This will be null when metadata is null, Otherwise it is converted

        return vertexColorsGpuBuffer;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private void CreateEffectTechnique(RenderingContext renderingContext)
    {
        if (_shadedEffectTechnique != null)
        {
            if (_shadedEffectTechnique.Pipeline.IsNotNull())
                return; // already created     
        }


        // Create Shaders and graphics pipeline
        if (_shadedEffectTechnique == null)
        {
            // Make sure _positionNormalTexture0Color1_vertexBufferDescription is initialized and _shadedPipelineShaderStages is not null
            EnsureVertexBufferDescriptions(renderingContext.GpuDevice);
            EnsureShadedPipeline(renderingContext.GpuDevice);

            _shadedEffectTechnique = new StandardEffectTechnique(Scene, debugName: $"Standard textured and colored ({currentSampleCountText})")
            {
                VertexInputStatePtr = _positionNormalTexture0Color1_vertexBufferDescription!.PipelineVertexInputStateCreateInfoPtr,
                ShaderStages        = _shadedPipelineShaderStages,
                PipelineLayout      = _shadedPipelineLayout,
                ColorBlendAttachmentState = Scene.DefaultBlendState
            };

            effectTechniques[0] = _shadedEffectTechnique; // This effect usually renders opaque objects - store into the first pipeline bucket

            standardSampleCount = renderingContext.MultisampleCount;
        }

        _shadedEffectTechnique.CreatePipeline(renderingContext, PipelineCreateFlags.AllowDerivatives, debugName: _shadedEffectTechnique.Name);
    }


    /// <summary>
    /// Returns effect technique that should be bound to Render method.
    /// </summary>
    /// <param name="renderingContext">Rendering context</param>
    /// <param name="isSolidColor">True for solid color rendering</param>
    /// <param name="isTransparent">True if material has transparency</param>
    /// <param name="isBackFaceMaterial">True for back-face materials</param>
    /// <param name="isPremultipliedAlpha">True if material color uses premultiplied alpha</param>
    /// <param name="isTwoSided">Set to true to disable back-face material</param>
    /// <returns>EffectTechnique object</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private EffectTechnique GetEffectTechnique(RenderingContext renderingContext, bool isSolidColor, bool isTransparent, bool isBackFaceMaterial, bool isPremultipliedAlpha, bool isTwoSided)
    {
        CreateEffectTechnique(renderingContext);

        // Calculate index:
        // 1  (isTransparent)
        // 2  (isBackFaceMaterial)
        // 4  (isPremultipliedAlpha)
        // 8  (isTwoSided)
        // 16 (isSolidColor)
        var effectsIndex =
            (isTransparent        ? 1 : 0) +
            (isBackFaceMaterial   ? 2 : 0) +
            (isPremultipliedAlpha ? 4 : 0) +
            (isTwoSided           ? 8 : 0) +
            (isSolidColor         ? 16 : 0);

        var effect = effectTechniques[effectsIndex]; // Use array - this is faster then Dictionary
        if (effect == null) // not yet created
        {
            // Standard effect's default technique in array for index 0
            if (effectsIndex == 0 && renderingContext.MultisampleCount == standardSampleCount)
            {
                effect = _shadedEffectTechnique!;
            }
            else
            {
                var debugName = "With VertexColor" + (isSolidColor ? ", solid color" : "") + (isTransparent ? ", transparent" : "") + (isBackFaceMaterial ? ", back-face" : "") + (isTwoSided ? ", two-sided" : "") + $" ({currentSampleCountText})";

                EnsureVertexBufferDescriptions(renderingContext.GpuDevice);

                effect = new StandardEffectTechnique(Scene, debugName)
                {
                    VertexInputStatePtr = _positionNormalTexture0Color1_vertexBufferDescription!.PipelineVertexInputStateCreateInfoPtr
                };

                if (isSolidColor)
                {
                    if (_solidColorPipelineShaderStages == null || _solidColorPipelineLayout.IsNull())
                        EnsureSolidColorPipeline(renderingContext.GpuDevice);

                    effect.ShaderStages = _solidColorPipelineShaderStages!;
                    effect.PipelineLayout = _solidColorPipelineLayout;

                    // Solid color pipeline has push constants:
                    effect.FragmentShaderPushConstantsOffset = 16;
                }
                else
                {
                    if (_shadedPipelineShaderStages == null || _shadedPipelineLayout.IsNull())
                        EnsureShadedPipeline(renderingContext.GpuDevice);

                    effect.ShaderStages = _shadedPipelineShaderStages!;
                    effect.PipelineLayout = _shadedPipelineLayout;
                }

                if (isTransparent)
                {
                    if (isPremultipliedAlpha)
                        effect.ColorBlendAttachmentState = CommonStatesManager.PremultipliedAlphaBlendAttachmentState;
                    else
                        effect.ColorBlendAttachmentState = CommonStatesManager.NonPremultipliedAlphaBlendAttachmentState;

                    effect.DepthStencilState         = Scene.DefaultTransparentDepthStencilState;
                }

                // cull mode has higher priority them isBackFaceMaterial
                if (isTwoSided)
                {
                    effect.RasterizationState = CommonStatesManager.CullNone;
                }
                else if (isBackFaceMaterial)
                {
                    effect.RasterizationState = CommonStatesManager.CullCounterClockwise;
                }

                effectTechniques[effectsIndex] = effect; // Cache the created one
            }
        }

        var pipeline = effect.Pipeline;
        if (pipeline.IsNull())
        {
            // We can use the standard effect's pipeline as derivative
            effect.CreateDerivativePipeline(renderingContext, PipelineCreateFlags.Derivative, basePipeline: _shadedEffectTechnique!.Pipeline, debugName: effect.Name);
        }

        return effect;
    }


    /// <summary>
    /// The method is called from every viewport's rendering code (before actual rendering is performed).
    /// <para>
    /// This method is used by the framework and could be overridden in custom effects.
    /// </para>
    /// </summary>
    /// <param name="renderingContext">Rendering context</param>
    public override void OnEndUpdate(RenderingContext renderingContext)
    {
    }

    /// <summary>
    /// Cleanup method is called at the end of render method.
    /// <para>This method must be very fast and should contain as little code as posible.
    /// </para>
    /// </summary>
    /// <param name="increaseFrameNumber">True to increase cleanup's frame number</param>
    /// <param name="freeEmptyMemoryBlocks">True to free empty memory blocks</param>
    public override void Cleanup(bool increaseFrameNumber, bool freeEmptyMemoryBlocks)
    {
    }

    public override void ResetPipelines()
    {
        ResetPipelines(effectTechniques);
    }

    /// <summary>
    /// Reset EffectTechniques
    /// </summary>
    public override void ResetEffectTechniques()
    {
        DisposeEffectTechniques();
        _shadedEffectTechnique = null;
    }

    #region Dispose
    protected override unsafe void Dispose(bool disposing)
    {
        var scene = Scene;
        if (scene == null)  // already disposed
            return; 

        var gpuDevice = scene.GpuDevice;

        if (gpuDevice is { IsDisposed: false })
        {
            ResetPipelines();

            _positionNormalTexture_vertexBufferDescription = null;
            _positionNormalTexture0Color1_vertexBufferDescription = null;
            
            if (_solidColorPipelineLayout.IsNotNull())
            {
                // Dispose pipeline layout on main thread after the frame is rendered (when no command buffer is using pipeline resource).
                gpuDevice.DisposeVulkanResourceOnMainThreadAfterFrameRendered(_solidColorPipelineLayout.Handle, typeof(Telrabex.Vulkan.PipelineLayout));
                _solidColorPipelineLayout = Telrabex.Vulkan.PipelineLayout.Null; // default, no need to dispose
            }

            _shadedPipelineLayout = Telrabex.Vulkan.PipelineLayout.Null; // Cached in StandardEffect - it is disposed in StandardEffect

            if (_solidColorPipelineShaderStages != null)
            {
                for (var i = 0; i < _solidColorPipelineShaderStages.Length; i++)
                {
                    var specializationInfoPtr = (IntPtr)_solidColorPipelineShaderStages[i].PSpecializationInfo;
                    if (specializationInfoPtr != IntPtr.Zero && gpuDevice != null) // Dispose PSpecializationInfo if set
                        gpuDevice.ReleaseShaderSpecializationInfo(specializationInfoPtr);
                }
                _solidColorPipelineShaderStages = null;
            }
               

            if (_shadedPipelineShaderStages != null)
            {
                for (var i = 0; i < _shadedPipelineShaderStages.Length; i++)
                {
                    var specializationInfoPtr = (IntPtr)_shadedPipelineShaderStages[i].PSpecializationInfo;
                    if (specializationInfoPtr != IntPtr.Zero && gpuDevice != null) // Dispose PSpecializationInfo if set
                        gpuDevice.ReleaseShaderSpecializationInfo(specializationInfoPtr);
                }
                _shadedPipelineShaderStages = null;
            }
               

            // StandardEffect is managed by _scene.EffectsManager - no need to dispose it manually here

            if (disposing)
                DisposeEffectTechniques();

            _shadedEffectTechnique = null;
        }

        base.Dispose(disposing);
    }

    #endregion
}
