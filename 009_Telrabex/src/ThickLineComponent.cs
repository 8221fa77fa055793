/*
 * Renders thick lines by turning line materials into GPU-side material records and choosing a
 * Vulkan pipeline for each rendering item. The constructor creates the material pool, the
 * descriptor set layout and factory, and the pipeline layout, and these live until Dispose. When a
 * material is allocated or changed, WriteMaterialData copies its line settings into a 48-byte
 * LineMaterialData slot and marks that slot changed. When an item is prepared,
 * PrepareRenderingItem derives flags from the material and topology, and GetEffectTechnique turns
 * them into a slot in a 128-entry technique array, creating the technique on first use. Every
 * pipeline after the first is created as a derivative of the base LineList technique, so
 * InitializeEffectTechnique must run before any other pipeline is built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Telrabex.SharpEngine;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Buffer = Telrabex.Vulkan.Buffer;

/// <summary>
/// Material slots come from a pool whose descriptor sets the pool asks this component to create and
/// free through two callbacks, so the pool and the descriptor set factory must both exist before
/// any material is allocated.
/// </summary>
internal class ThickLineComponent : SceneComponent
{
    /// <summary>
    /// Gets an array of StandardEffectTechnique effects.
    /// </summary>
    public StandardEffectTechnique[] Techniques => _standardEffects;


    private const string ShadersPrefix = "ThickLineShader.spv.";

    private static readonly string TypeName = typeof(ThickLineComponent).FullName!;

    private readonly Scene _scene;


    /// <summary>
    /// Holds per-in-flight-frame GPU buffers of LineMaterialData records; it is released through
    /// _gpuBufferPoolDisposeToken rather than directly.
    /// </summary>
    private GpuDynamicMemoryBlockPool<LineMaterialData>?  _materialsPool;
    private DisposeToken? _gpuBufferPoolDisposeToken;

    /// <summary>
    /// A single storage-buffer binding visible to the geometry and fragment stages; it becomes set
    /// index 3 of the render pipeline layout.
    /// </summary>
    private DescriptorSetLayout           _materialDescriptorSetLayout;      // VkDescriptorSetLayout
    /// <summary>
    /// The pool's descriptor set callbacks allocate from and return to this factory, which is sized
    /// in the constructor from the in-flight frame count.
    /// </summary>
    private VulkanDescriptorSetFactory    _materialDescriptorSetsFactory;    // created ONLY for _materialDescriptorSetLayout
    private DisposeToken? _materialDescriptorsFactoryDisposeToken;

    /// <summary>
    /// Indexed by GetShaderStagesArrayIndex, which yields 0 to 3 for vertex, 4 to 11 for geometry
    /// and 12 to 15 for fragment, so 16 entries cover every stage variant.
    /// </summary>
    private (ShaderModule ShaderModule, PipelineShaderStageCreateInfo ShaderStageCreateInfo)[] _cachedShaderStages;
    /// <summary>
    /// Indexed by the combination key built in GetCachedShaderStages, whose four one-bit terms give
    /// values 0 to 15, matching the 16 entries allocated in the constructor.
    /// </summary>
    private PipelineShaderStageCreateInfo[][] _cachedShaderStagesArray;

    private PipelineLayout _renderPipelineLayout;

    /// <summary>
    /// The base LineList technique; its pipeline is created with AllowDerivatives and serves as the
    /// parent of every other line pipeline.
    /// </summary>
    private StandardEffectTechnique? _standardTechnique;
    private int _inFlightFramesCount;
    private StandardEffectTechnique[] _standardEffects;
    /// <summary>
    /// Records the sample count the base technique was built for, so GetEffectTechnique reuses it
    /// for slot 0 only when the current sample count still matches.
    /// </summary>
    private SampleCountFlags _standardTechniqueMultisampleCount;
    private SampleCountFlags _curentMultisampleCount;
    private string italicNameSuffix = "";
    /// <summary>
    /// Stays null until the sample count first changes after the base technique exists; after that
    /// it keeps one technique array per sample count so switching back reuses existing pipelines.
    /// </summary>
    private List<(SampleCountFlags Count, StandardEffectTechnique[] Effects)>? _standardEffectsPerSamplesCount;

    /// <summary>
    /// Position-only layout used for separate line segments; PrepareRenderingItem compares an
    /// item's description against it to decide whether vertices are shared.
    /// </summary>
    private VertexBufferDescription _standardTechniqueVertexBufferDescription;
    /// <summary>
    /// These three descriptions are fetched lazily in GetEffectTechnique the first time a matching
    /// technique is built.
    /// </summary>
    private VertexBufferDescription? _standardTechniqueVertexBufferDescriptionShared;
    private VertexBufferDescription? _standardTechniqueVertexBufferDescriptionWith1Color;
    private VertexBufferDescription? _standardTechniqueVertexBufferDescriptionWith1VertexColor;


    public ThickLineComponent(Scene scene, VulkanDevice device) : base(scene, nameof(ThickLineComponent))
    {
        _scene = scene; 

        // The frame count is kept so ResizeInFlightFrames can tell whether the pool has to grow.
        _inFlightFramesCount = _scene.InFlightFramesCount;

        var result = GpuDynamicMemoryBlockPool<LineMaterialData>.Create(_scene, 48, _inFlightFramesCount, nameof(ThickLineComponent));
        _materialsPool              = result.Item1;
        _gpuBufferPoolDisposeToken  = result.Item2;
        // The pool calls these back when it needs descriptor sets for its GPU buffers, which
        // routes allocation through _materialDescriptorSetsFactory created just below.
        _materialsPool.CreateDescriptorSetsAction = CreateMaterialDescriptorSets;
        _materialsPool.FreeDescriptorSetsAction = FreeMaterialDescriptorSets;


        _materialDescriptorSetLayout = device.CreateDescriptorSetLayout(DescriptorType.StorageBuffer, ShaderStageFlags.Geometry | ShaderStageFlags.Fragment, "_materialsDescriptorSetLayout");

        // At least 16 descriptor sets per type, or 8 per in-flight frame when that is more; for
        // example 3 frames give max(16, 24) = 24, while 1 frame gives 16.
        var materialDescriptorSetsPerTypeCount = Math.Max(16, 8 * _inFlightFramesCount);

        var materialDescriptorSetsFactoryResult = VulkanDescriptorSetFactory.Create(device, DescriptorType.StorageBuffer, _materialDescriptorSetLayout, materialDescriptorSetsPerTypeCount, nameof(ThickLineComponent));
        _materialDescriptorSetsFactory = materialDescriptorSetsFactoryResult.Item1;
        _materialDescriptorsFactoryDisposeToken = materialDescriptorSetsFactoryResult.Item2;

        
        _cachedShaderStages = new (ShaderModule ShaderModule, PipelineShaderStageCreateInfo ShaderStageCreateInfo)[16];
        _cachedShaderStagesArray = new PipelineShaderStageCreateInfo[16][];

        // The set order here fixes the set indices the shaders see: scene 0, lights 1, world
        // matrices 2, line materials 3.
        _renderPipelineLayout = device.CreatePipelineLayout
        (
            new[]
            {
                scene.SceneDescriptorSetLayout,
                scene.AllLightsDescriptorSetLayout,
                scene.AllWorldMatricesDescriptorSetLayout,
                _materialDescriptorSetLayout // custom added line descriptor set layout
            },

            new[]
            {
                new PushConstantRange()
                {
                    // Two 4-byte push-constant ranges that do not overlap: bytes 0 to 3 reach only
                    // the vertex stage and bytes 4 to 7 reach geometry and fragment, which matches
                    // MaterialPushConstantShaderStages on every technique.
                    Offset     = 0,
                    Size       = 4,
                    StageFlags = ShaderStageFlags.Vertex
                },
                new PushConstantRange()
                {
                    Offset     = 4,
                    Size       = 4,
                    StageFlags = ShaderStageFlags.Geometry | ShaderStageFlags.Fragment
                }
            },
            nameof(ThickLineComponent)
        );


        // This must be assigned before the techniques are built, because the base technique and
        // the non-shared, non-pattern variants read its vertex input state.
        _standardTechniqueVertexBufferDescription = device.VertexBufferDescriptionsManager.GetPositionVertexBufferDescription();

        OnInitializeDeviceResources(device);

        // 128 slots cover every value GetPipelineIndex can return: the highest is 3 + 4 × (1 + 2 +
        // 4 + 8 + 16) = 127.
        _standardEffects = new StandardEffectTechnique[128];
    }

    /// <summary>
    /// Swaps the active technique array when the rendering context's sample count differs from the
    /// last one seen, so pipelines built for another sample count are never reused for the wrong
    /// one.
    /// </summary>
    public void ApplySampleCount(RenderingContext renderingContext)
    {
        var multisampleCount = renderingContext.MultisampleCount;
        if (multisampleCount != _curentMultisampleCount)
        {
            // We are changing sceneView.MultisampleCount while using already created _standardEffects
            if (_standardTechnique != null)
            {
                // On the first change, the array already in use is saved under the old count so it
                // can be found again later; for example, going from 4 to 1 and back to 4 restores
                // the original 4-sample techniques.
                if (_standardEffectsPerSamplesCount == null)
                {
                    // this is first time we need _standardEffectsPerSamplesCount, so we need to add already created effects in _standardEffects array to _standardEffectsPerSamplesCount
                    _standardEffectsPerSamplesCount = new List<(SampleCountFlags Count, StandardEffectTechnique[] Effects)>();
                    _standardEffectsPerSamplesCount.Add((_curentMultisampleCount, _standardEffects!));
                }

                
                // search for existing effects by multisampleCount
                StandardEffectTechnique[]? existingStandardEffectsForSampleCount = null;
                // A linear search is used because the list holds one entry per distinct sample
                // count seen, so it stays short.
                foreach ((SampleCountFlags Count, StandardEffectTechnique[] Effects) item in _standardEffectsPerSamplesCount)
                {
                    var itemCount = item.Count;
                    var itemEffects = item.Effects;

                    if (itemCount == multisampleCount)
                    {
                        existingStandardEffectsForSampleCount = itemEffects; // we already have effects for this multisampleCount
                        _standardEffects = existingStandardEffectsForSampleCount;
                        break;
                    }
                }

                // A new empty array of the same length starts a fresh set of techniques for this
                // count; slots are filled lazily by GetEffectTechnique.
                if (existingStandardEffectsForSampleCount == null)
                {
                    // we do not have effects for this multisampleCount
                    existingStandardEffectsForSampleCount = new StandardEffectTechnique[_standardEffects!.Length];
                    _standardEffectsPerSamplesCount.Add((multisampleCount, existingStandardEffectsForSampleCount));

                    // Set effects array to existing effects
                    _standardEffects = existingStandardEffectsForSampleCount;
                }
            }

            // set current values

            _curentMultisampleCount = multisampleCount;

            // The suffix is appended to technique names, so techniques built for different sample
            // counts can be told apart by name.
            italicNameSuffix = multisampleCount.ToString();

            // The scene view is notified even when no techniques exist yet, so rendering items get
            // prepared again with the new count.
            renderingContext.SceneView.NotifyChange(SceneViewDirtyFlags.EffectSampleCountChanged);

        }
    }
    
    /// <summary>
    /// Passes the current in-flight frame index so the pool works on that frame's copy of the
    /// material buffers.
    /// </summary>
    public void UpdateDataBlocks(RenderingContext renderingContext)
    {
        _materialsPool!.UpdateDataBlocks(renderingContext.CurrentInFlightFrameIndex);
    }


    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void AllocateMaterialBlock(Material material)
    {
        // The material's scene resources are initialized before a slot is assigned, because
        // WriteMaterialData reads the material's properties straight away.
        if (!material.IsInitialized)
            material.InitializeSceneResources(_scene);

        // The pool returns a block index and a slot index within that block, and a negative slot
        // index means no free slot was found.
        var result = _materialsPool!.GetNextFreeIndex();
        var materialBlockIndex = result.Item1;
        var materialIndex = result.Item2;

        if (materialIndex < 0)
            throw new Exception("No more material can be added because all materials are already used.");

        // The material stores both indices, and WriteMaterialData, PrepareRenderingItem and
        // FreeMaterialBlock later use them to find its slot.
        material.SetMaterialBlock(materialBlockIndex, materialIndex);

        WriteMaterialData(material);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void WriteMaterialData(Material material)
    {
        var materialBlockIndex = material.MaterialBlockIndex;
        var materialIndex      = material.MaterialIndex;

        // A material that was never allocated, or was already freed, has negative indices; in that
        // case only a warning is logged and no buffer is touched.
        if (materialBlockIndex < 0 || materialIndex < 0)
        {
            Log.Warn?.Write($"Trying to apply changes on '{material.Name ?? ""}' material (Id: {material.Id}), but material block index is {materialBlockIndex} and material index is {materialIndex}");
            return;
        }


        // Data is the block's array of LineMaterialData records, and materialIndex selects this
        // material's record in it.
        var materialInfo = _materialsPool!.GetMemoryBlock(materialBlockIndex, materialIndex);
        var bufferData   = materialInfo.MemoryBlock.Data;


        Color4 lineColor;
        float lineThickness, depthBias;
        int linePattern;
        float linePatternScale;
        float linePatternOffset;
        float miterLimit;

       
        // LineMaterial is checked before the interfaces and takes its values straight from its own
        // properties, always with a miter limit of 0.
        if (material is LineMaterial lineMaterial)
        {
            lineColor    = lineMaterial.LineColor;
            lineThickness = lineMaterial.LineThickness;
            depthBias     = lineMaterial.DepthBias;

            linePattern        = lineMaterial.LinePattern;
            linePatternOffset  = lineMaterial.LinePatternOffset;
            miterLimit         = 0;
            

            // The pattern scale is stored as a reciprocal so it can be multiplied by distance; for
            // example, thickness 2 with scale 0 gives 1 / 64 = 0.015625, while thickness 2 with
            // scale 0.5 gives 1 / 32.
            if (lineMaterial.LinePatternScale.IsNotZero())
                linePatternScale = 1.0f / (32 * lineThickness * lineMaterial.LinePatternScale); // each line pattern is 32px
            else
                linePatternScale = 1.0f / (32 * lineThickness); // each line pattern is 32px
        }
        else
        {
            // For other materials each setting comes from whichever interface the material
            // implements, with fixed defaults for the rest, so any Material can be drawn as a
            // line.
            if (material is ILineMaterial lineInterfaceMaterial)
            {
                lineColor    = lineInterfaceMaterial.LineColor;
                lineThickness = lineInterfaceMaterial.LineThickness;
                depthBias     = lineInterfaceMaterial.DepthBias;
            }
            else
            {
                // With no line interface the thickness is 1 and the color comes from the diffuse
                // color and opacity when available, otherwise black.
                lineThickness = 1;
                depthBias = 0;

                if (material is IDiffuseMaterial diffuseMaterial)
                {
                    lineColor = diffuseMaterial.DiffuseColor.ToColor4(diffuseMaterial.Opacity);
                }
                else
                {
                    lineColor = Color4.Black;
                }            
            }


            // When the material has no pattern interface, all three pattern values are zero.
            if (material is ILinePatternMaterial linePatternMaterial)
            {
                linePattern        = linePatternMaterial.LinePattern;
                linePatternOffset  = linePatternMaterial.LinePatternOffset;

                if (linePatternMaterial.LinePatternScale.IsNotZero())
                    linePatternScale = 1.0f / (32 * lineThickness * linePatternMaterial.LinePatternScale); // each line pattern is 32px
                else
                    linePatternScale = 1.0f / (32 * lineThickness); // each line pattern is 32px
            }
            else
            {
                linePattern        = 0;
                linePatternScale   = 0;
                linePatternOffset  = 0;
            }

            // Only materials that are not LineMaterial reach this branch, so they get either their
            // own miter limit or PolyLineMaterial.DefaultMiterLimit.
            if (material is IPolyLineMaterial polyLineMaterial)
            {
                miterLimit = polyLineMaterial.MiterLimit;
            }
            else
            {
                miterLimit = PolyLineMaterial.DefaultMiterLimit;
            }
        }


        // The record is written field by field into the pool's array, so the layout fixed by
        // LineMaterialData is the layout the GPU reads.
        bufferData[materialIndex].Color            = lineColor;
        bufferData[materialIndex].LineThickness    = lineThickness;
        bufferData[materialIndex].DepthBias        = depthBias;
        bufferData[materialIndex].LinePattern      = linePattern;
        bufferData[materialIndex].LinePatternScale = linePatternScale;
        bufferData[materialIndex].LinePatternOffset = linePatternOffset;
        bufferData[materialIndex].MiterLimit       = miterLimit;

        // Marks the block as changed so its new data can be sent to the GPU; the upload itself
        // goes through the pool's UpdateDataBlocks.
        materialInfo.MarkDataChanged();
    }

    internal (int MemoryBlockIndex, int MaterialIndex) GetNextFreeIndex()
    {
        return _materialsPool!.GetNextFreeIndex();
    }

    /// <summary>
    /// Releases the slot at once; if no block exists for these indices, the null-conditional call
    /// does nothing.
    /// </summary>
    internal void FreeBlockIndex(int materialBlockIndex, int materialIndex)
    {
        var materialInfo = _materialsPool!.GetMemoryBlockOrDefault(materialBlockIndex, materialIndex);

        materialInfo?.FreeIndex(materialIndex);
    }


    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void PrepareRenderingItem(RenderingItem renderingItem, Material maybeMaterial, RenderingContext renderingContext)
    {
        // The device check keeps pipelines and descriptor sets from this component's device from
        // being paired with a context on another device.
        if (renderingItem == null)
            throw new ArgumentNullException(nameof(renderingItem));

        if (_scene.GpuDevice != renderingContext.GpuDevice)
            throw new InvalidOperationException($"LinesRenderer.UpdateRenderingItem called with renderingContext that has a different device then the renderer");

        
        var isTransparent   = false;
        var hasPattern      = false;
        var isPolyLine      = false;
        var isHiddenLine    = false;
        var has2DVertices   = false;

        // LineMaterial gives transparency, pattern and hidden-line flags directly, while other
        // materials are checked interface by interface in the else branch.
        if (maybeMaterial is LineMaterial mat)
        {
            isTransparent = mat.LineColor.Alpha < 1;
            // A pattern of 0 or of ushort.MaxValue is not counted as a pattern, so such materials
            // use the techniques without the pattern shaders.
            hasPattern = mat.LinePattern != 0 && mat.LinePattern != ushort.MaxValue;
            isHiddenLine = mat.IsHiddenLine;

            // A vertex-colors buffer is bound as an extra vertex buffer, and has2DVertices selects
            // the technique and shaders that read it.
            if (mat is IVertexColorMaterial vertexColorMaterial && vertexColorMaterial.VertexColorsBuffer != null)
            {
                renderingItem.AdditionalVertexBuffers = new Buffer[] { vertexColorMaterial.VertexColorsBuffer.Buffer };

                has2DVertices = true;

                // When the material reports its own transparency, that value replaces the alpha
                // check made above.
                if (mat is ITransparentMaterial transparentMaterial)
                    isTransparent = transparentMaterial.HasTransparency;
                    
            }
        }
        else // could be PolyLineMaterial or any other class
        {
            // The transparency interface is checked before the line color's alpha, so its
            // HasTransparency value wins when both are implemented.
            if (maybeMaterial is ITransparentMaterial transparentMaterial)
                isTransparent = transparentMaterial.HasTransparency;
            else if (maybeMaterial is ILineMaterial lineMaterial)
                isTransparent = lineMaterial.LineColor.Alpha < 1;

            
            if (maybeMaterial is ILinePatternMaterial linePatternMaterial)
                hasPattern = linePatternMaterial.LinePattern != 0 && linePatternMaterial.LinePattern != ushort.MaxValue;

            if (maybeMaterial is IVertexColorMaterial vertexColorMaterial && vertexColorMaterial.VertexColorsBuffer != null)
            {
                renderingItem.AdditionalVertexBuffers = new Buffer[] { vertexColorMaterial.VertexColorsBuffer.Buffer };

                has2DVertices = true;
            }


            if (maybeMaterial is IPolyLineMaterial polyLineMaterial)
                isPolyLine = polyLineMaterial.IsPolyLine;

            if (maybeMaterial is IHiddenLineMaterial hiddenLineMaterial)
                isHiddenLine = hiddenLineMaterial.IsHiddenLine;
        }
        
        // Vertices count as shared whenever the item's vertex layout is anything other than the
        // position-only layout used for separate segments.
        var isShared2DVertices = renderingItem.VertexBufferDescription != _standardTechniqueVertexBufferDescription;
        

        // if using PolyLineMaterial do not use LineList but use LineStrip topology
        if (isPolyLine)
        {
            // A poly line drawn as LineList is treated as separate segments; any other topology is
            // switched to LineStripWithAdjacency so the shaders receive neighbouring vertices.
            if (renderingItem.PrimitiveTopology == PrimitiveTopology.LineList)
                isPolyLine = false;
            else
                renderingItem.PrimitiveTopology = PrimitiveTopology.LineStripWithAdjacency;
        }



        // GetEffectTechnique may clear further flags before building the index, so pipelineIndex
        // is read from its out parameter rather than worked out here.
        var effectTechnique = GetEffectTechnique(renderingItem.PrimitiveTopology, isTransparent, isShared2DVertices,
                                                 hasPattern, has2DVertices, isPolyLine, isHiddenLine, renderingContext,
                                                 out int pipelineIndex);
                                          
        
        var materialBlockIndex = maybeMaterial.MaterialBlockIndex;
        var materialIndex      = maybeMaterial.MaterialIndex;

        // For a material without a valid slot the lookup returns null, and the item then gets null
        // material descriptor sets.
        var materialInfo       = _materialsPool!.GetMemoryBlockOrDefault(materialBlockIndex, materialIndex);

        // These are the pool's descriptor sets for the block, bound at set index 3 of the custom
        // pipeline layout.
        DescriptorSet[]? materialDescriptorSets = materialInfo?.DescriptorSets;


        renderingItem.EffectTechnique         = effectTechnique;
        renderingItem.MaterialDescriptorSets  = materialDescriptorSets;

        // StateSortValue defines in which order objects will be rendered - based on effect resources (shaders, other descriptor sets, primitive topology and other resources used)
        renderingItem.StateSortValue = (((uint)Id) << 8) + (uint)pipelineIndex;


        // The flag is set because these techniques use the layout built in the constructor, with a
        // fourth set and two push-constant ranges.
        renderingItem.Flags |= RenderingItemFlags.NonStandardPipelineLayout;


        // if renderingItem does not have VertexBufferDescription set, set the default VertexBufferDescription and write a warning
        if (renderingItem.VertexBufferDescription == null && !renderingItem.Flags.HasFlag(RenderingItemFlags.NoVertexBuffer))
        {
            renderingItem.VertexBufferDescription = _standardTechniqueVertexBufferDescription;
            Log.Warn?.Write(TypeName, Id, "RenderingItem.VertexBufferDescription was not set to VertexInputStateCreateInfo. Setting to the default VertexBufferDescription that needs to have 4 vertices for each line segment.");
        }
    }


    /// <summary>
    /// Makes sure the base technique and its pipeline exist; the MemberNotNull attribute tells the
    /// compiler _standardTechnique is set when this returns.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    [MemberNotNull(nameof(_standardTechnique))]
    private void InitializeEffectTechnique(RenderingContext renderingContext)
    {
        // Only when both the technique and its pipeline exist is there nothing to do; a technique
        // whose pipeline is missing is kept and only gets its pipeline rebuilt below.
        if (_standardTechnique != null && _standardTechnique.Pipeline.IsNotNull())
            return;


        // The base technique uses the shader combination with every flag off, which is key 0 in
        // _cachedShaderStagesArray.
        if (_standardTechnique == null)
        {
            var cachedShaderStages = GetCachedShaderStages(renderingContext.GpuDevice, isSharedVertices: false, isPolyLine: false, hasPattern: false, isHiddenLine: false, has2DVertices: false);

            _curentMultisampleCount = renderingContext.MultisampleCount;
            italicNameSuffix = _curentMultisampleCount.ToString();

            // The sample count the base pipeline is built for is stored so GetEffectTechnique can
            // check later whether slot 0 can still reuse it.
            _standardTechniqueMultisampleCount = renderingContext.MultisampleCount;

            _standardTechnique = new StandardEffectTechnique(_scene, $"Thick line rendering technique {italicNameSuffix}")
            {
                VertexInputStatePtr    = _standardTechniqueVertexBufferDescription.PipelineVertexInputStateCreateInfoPtr,
                ShaderStages           = cachedShaderStages,
                PipelineLayout         = _renderPipelineLayout,
                InputAssemblyState     = CommonStatesManager.LineListInputAssemblyState,
                RasterizationState     = _scene.DefaultRasterizerState,
                ColorBlendAttachmentState = _scene.DefaultBlendState,
                DepthStencilState      = _scene.DefaultOpaqueDepthStencilState,
                MaterialPushConstantShaderStages = ShaderStageFlags.Geometry | ShaderStageFlags.Fragment
            };

            // The base technique takes slot 0, the LineList slot with no flags set, in whichever
            // array is current at this point.
            _standardEffects![0] = _standardTechnique;
        }

        // AllowDerivatives lets every other line pipeline be created as a derivative of this one
        // in GetEffectTechnique.
        _standardTechnique.CreatePipeline(renderingContext, PipelineCreateFlags.AllowDerivatives, _standardTechnique.Name);
        _standardTechnique.PipelineLayout = _renderPipelineLayout; // set the custom PipelineLayout
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private EffectTechnique GetEffectTechnique(PrimitiveTopology primitiveTopology, bool isTransparent, bool isSharedVertices,
                                               bool hasPattern, bool has2DVertices, bool isPolyLine, bool isHiddenLine,
                                               RenderingContext renderingContext, out int pipelineIndex)
    {
        // This has to run first because derivative pipelines below need
        // _standardTechnique.Pipeline as their parent.
        InitializeEffectTechnique(renderingContext); // needed for _standardTechnique
        


        var gpuDevice = renderingContext.GpuDevice;


        // Poly-line shaders are used only for non-shared vertices in strip topologies, so the flag
        // is cleared for shared vertices and for list topologies.
        if (isSharedVertices || primitiveTopology == PrimitiveTopology.LineList || primitiveTopology == PrimitiveTopology.LineListWithAdjacency)
            isPolyLine = false;

        // The poly-line shaders support neither patterns nor vertex colors, so both flags are
        // cleared before the index is computed.
        if (isPolyLine)
        {
            // when using LineStrip, we do not allow has2DVertices and also not hasPattern
            hasPattern       = false;
            has2DVertices    = false;
        }


        // The index comes from the final flags, so two requests that differ only in flags cleared
        // above share one technique.
        pipelineIndex = GetPipelineIndex(primitiveTopology, isTransparent, isSharedVertices, hasPattern, has2DVertices, isPolyLine, isHiddenLine);


        StandardEffectTechnique effect = _standardEffects![pipelineIndex];
        
        if (effect == null)
        {
            // After a sample-count change the current array may be a new one with an empty slot 0;
            // the base technique is reused only when its sample count still matches.
            if (pipelineIndex == 0 && renderingContext.MultisampleCount == _standardTechniqueMultisampleCount)
                effect = _standardTechnique!;
            else
            {
                // Triangle topologies are expected to go with shared vertices and line topologies
                // with separate segments; a mismatch only logs a warning and the technique is
                // still built.
                var isTriangleList = (primitiveTopology == PrimitiveTopology.TriangleList) || (primitiveTopology == PrimitiveTopology.TriangleStrip) || (primitiveTopology == PrimitiveTopology.TriangleFan);
                if (isTriangleList != isSharedVertices)
                {
                    Log.Warn?.Write($"LineRenderer.GetEffectTechnique with is used with incorrect combination is isTriangleList ({primitiveTopology}) and isSharedVertices ({isSharedVertices})");
                }


                // The name lists the topology, each active flag and the sample-count suffix, for
                // example "LineStrip_Transparent_Pattern - " followed by the suffix.
                string techniqueName = primitiveTopology.ToString()
                         + (isTransparent    ? "_Transparent"    : "")
                         + (isSharedVertices ? "_SharedVertices" : "")
                         + (hasPattern       ? "_Pattern"        : "")
                         + (has2DVertices    ? "_2DVertices"     : "")
                         + (isPolyLine       ? "_PolyLine"       : "")
                         + (isHiddenLine     ? "_HiddenLine"     : "")
                         + " - " + italicNameSuffix;


                effect = new StandardEffectTechnique(_scene, "Lines technique: " + techniqueName)
                {
                    PipelineLayout                   = _renderPipelineLayout,
                    InputAssemblyState               = CommonStatesManager.GetInputAssemblyStateCreateInfo(primitiveTopology),
                    MaterialPushConstantShaderStages = ShaderStageFlags.Geometry | ShaderStageFlags.Fragment
                };

                // The vertex layout is chosen from two flags: shared vertices use position, normal
                // and texture (plus color when patterned), and separate segments use position only
                // (plus color when patterned).
                if (isSharedVertices)
                {
                    if (hasPattern)
                    {
                        if (_standardTechniqueVertexBufferDescriptionWith1VertexColor == null)
                            _standardTechniqueVertexBufferDescriptionWith1VertexColor = gpuDevice.VertexBufferDescriptionsManager.GetPositionNormalTexture0Color1VertexBufferDescription();

                        effect.VertexInputStatePtr = _standardTechniqueVertexBufferDescriptionWith1VertexColor.PipelineVertexInputStateCreateInfoPtr;
                    }
                    else
                    {
                        if (_standardTechniqueVertexBufferDescriptionShared == null)
                            _standardTechniqueVertexBufferDescriptionShared = gpuDevice.VertexBufferDescriptionsManager.GetPositionNormalTextureVertexBufferDescription();

                        effect.VertexInputStatePtr = _standardTechniqueVertexBufferDescriptionShared.PipelineVertexInputStateCreateInfoPtr;
                    }
                }
                else
                {
                    if (hasPattern)
                    {
                        if (_standardTechniqueVertexBufferDescriptionWith1Color == null)
                            _standardTechniqueVertexBufferDescriptionWith1Color = gpuDevice.VertexBufferDescriptionsManager.GetPosition0Color1VertexBufferDescription();

                        effect.VertexInputStatePtr = _standardTechniqueVertexBufferDescriptionWith1Color.PipelineVertexInputStateCreateInfoPtr;
                    }
                    else
                        effect.VertexInputStatePtr = _standardTechniqueVertexBufferDescription.PipelineVertexInputStateCreateInfoPtr;
                }


                // Hidden-line techniques replace the depth-stencil state; if the item is also
                // transparent, the transparent depth state set below takes its place.
                if (isHiddenLine)
                    effect.DepthStencilState = CommonStatesManager.RenderOnlyHiddenObjects;


                var shaderStages = GetCachedShaderStages(gpuDevice, isSharedVertices, isTriangleList, hasPattern, has2DVertices, isPolyLine);
                effect.ShaderStages = shaderStages;
                
                // Transparent techniques use non-premultiplied alpha blending and the scene's
                // transparent depth-stencil state, which is set after the hidden-line state and so
                // overrides it.
                if (isTransparent)
                {
                    effect.ColorBlendAttachmentState = CommonStatesManager.NonPremultipliedAlphaBlendAttachmentState;
                    effect.DepthStencilState = _scene.DefaultTransparentDepthStencilState;
                }

                // The new technique is stored in its slot, so later items with the same flags and
                // sample count reuse it.
                _standardEffects[pipelineIndex] = effect;
            }
        }

        // A technique whose pipeline is missing gets a derivative pipeline with the base
        // technique's pipeline as its parent.
        if (effect.Pipeline.IsNull())
        {
            effect.CreateDerivativePipeline(renderingContext, PipelineCreateFlags.Derivative, _standardTechnique.Pipeline, effect.Name);
        }

        return effect;
    }

    /// <summary>
    /// Encodes the topology in the low two bits (0 to 3) and each flag as a further bit starting at
    /// 4; for example LineStrip, transparent and patterned gives 1 + 4 × (1 + 4) = 21.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int GetPipelineIndex(PrimitiveTopology primitiveTopology, bool isTransparent, bool isSharedVertices, bool hasPattern, bool has2DVertices, bool isPolyLine, bool isHiddenLine)
    {
        int pipelineIndex;

        switch (primitiveTopology)
        {
            case PrimitiveTopology.LineList:
                pipelineIndex = 0;
                break;

            case PrimitiveTopology.LineStrip:
                pipelineIndex = 1;
                break;

            case PrimitiveTopology.TriangleList: case PrimitiveTopology.TriangleStrip: case PrimitiveTopology.TriangleFan:
                pipelineIndex = 2;
                break;

            case PrimitiveTopology.LineStripWithAdjacency:
                pipelineIndex = 3;
                break;

            // Any other topology shares slot 0 with LineList and logs a warning.
            default:
                pipelineIndex = 0;
                Log.Warn?.Write(TypeName, Id, $"LineRenderer is SharedVerticesDescriptionType.LineSegmentWithAdjacency is used with {primitiveTopology} primitive topology - this is not supported.");
                break;
        }

        pipelineIndex += 4 * ((isTransparent    ? 1 :0) + 
                              (isSharedVertices ? 2 :0) +
                              (hasPattern       ? 4 :0) + 
                              (has2DVertices    ? 8 :0) +
                              (isHiddenLine     ? 16 :0));

        return pipelineIndex;
    }

    /// <summary>
    /// Returns one vertex, geometry and fragment stage array for each flag combination, building
    /// each array once and caching it in _cachedShaderStagesArray.
    /// </summary>
    private PipelineShaderStageCreateInfo[] GetCachedShaderStages(VulkanDevice gpuDevice, bool isSharedVertices, bool isPolyLine, bool hasPattern, bool isHiddenLine, bool has2DVertices)
    {
        // The key merges shared vertices and poly line into one bit; for example poly line with a
        // pattern gives 1 + 2 = 3, and all four bits give 15, the last of the 16 slots.
        var shaderArrayIndex = (isSharedVertices || isPolyLine ? 1 : 0) + (hasPattern ? 2 : 0) + (isHiddenLine ? 4 : 0) + (has2DVertices ? 8 : 0);

        var shaderStages = _cachedShaderStagesArray![shaderArrayIndex];
        if (shaderStages != null)
            return shaderStages;


        shaderStages = new PipelineShaderStageCreateInfo[]
        {
            GetCachedShaderStage(gpuDevice, ShaderStageFlags.Vertex,   isSharedVertices, isPolyLine, hasPattern, isHiddenLine, has2DVertices),
            GetCachedShaderStage(gpuDevice, ShaderStageFlags.Geometry, isSharedVertices, isPolyLine, hasPattern, isHiddenLine, has2DVertices),
            GetCachedShaderStage(gpuDevice, ShaderStageFlags.Fragment, isSharedVertices, isPolyLine, hasPattern, isHiddenLine, has2DVertices),
        };

        _cachedShaderStagesArray[shaderArrayIndex] = shaderStages;

        return shaderStages;
    }

    private PipelineShaderStageCreateInfo GetCachedShaderStage(VulkanDevice gpuDevice, ShaderStageFlags stage,
                                                               bool isSharedVertices, bool isPolyLine, bool hasPattern, bool isHiddenLine, bool has2DVertices)
    {
        // Each stage variant has its own slot in _cachedShaderStages, so a vertex shader can be
        // reused by several combinations that differ only in geometry or fragment options.
        var cachedShaderStagesArrayIndex = GetShaderStagesArrayIndex(stage, isSharedVertices, isPolyLine, hasPattern, isHiddenLine, has2DVertices);


        // A variant counts as cached only when the stored shader module is non-null.
        var cachedShaderModule = _cachedShaderStages[cachedShaderStagesArrayIndex].ShaderModule;
        if (cachedShaderModule.IsNotNull())
            return _cachedShaderStages[cachedShaderStagesArrayIndex].ShaderStageCreateInfo;


        
        // The stage name is built from optional segments in a fixed order (shared vertices, poly
        // line, pattern, hidden line) and then a stage suffix.
        var shaderStageName = ShadersPrefix;

        // Only the vertex shader has a shared-vertices variant, and only geometry shaders get the
        // poly-line segment.
        if (isSharedVertices && stage == ShaderStageFlags.Vertex)
            shaderStageName += "SharedVertices.";

        if (isPolyLine && stage != ShaderStageFlags.Vertex && stage != ShaderStageFlags.Fragment)
            shaderStageName += "PolyLine.";

        // Patterns affect the geometry and fragment stages, except that a hidden-line geometry
        // shader gets no pattern segment.
        if (hasPattern && stage != ShaderStageFlags.Vertex)
        {
            if (stage != ShaderStageFlags.Geometry || !isHiddenLine)
                shaderStageName += "Pattern.";
        }

        if (isHiddenLine)
            shaderStageName += "HiddenLine.";

        if (has2DVertices && stage == ShaderStageFlags.Geometry)
            shaderStageName = "With2DVertices.";


        // The suffix Vert, Geom or Frag is added last; any other stage gets no suffix.
        switch (stage)
        {
            case ShaderStageFlags.Vertex:
                shaderStageName += "Vert";
                break;

            case ShaderStageFlags.Geometry:
                shaderStageName += "Geom";
                break;

            case ShaderStageFlags.Fragment:
                shaderStageName += "Frag";
                break;

            default:
                break;
        }



        // ShadersManager takes the full name, the stage and the entry point "main" and returns the
        // stage create info.
        var newShaderStageCreateInfo = gpuDevice.ShadersManager.GetOrCreatePipelineShaderStage(ShadersPrefix + shaderStageName, stage, "main");

        _cachedShaderStages[cachedShaderStagesArrayIndex] = (cachedShaderModule, newShaderStageCreateInfo);

        return newShaderStageCreateInfo;
    }

    /// <summary>
    /// Maps one stage variant to its slot in _cachedShaderStages: 0 to 3 for vertex, 4 to 11 for
    /// geometry and 12 to 15 for fragment.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int GetShaderStagesArrayIndex(ShaderStageFlags stage, bool isSharedVertices, bool isPolyLine, bool hasPattern, bool isHiddenLine, bool has2DVertices)
    {
        // Vertex shaders depend only on shared vertices and hidden lines; for example shared and
        // hidden gives 1 + 2 = 3.
        if (stage == ShaderStageFlags.Vertex)
            return (isSharedVertices ? 1 : 0) + (isHiddenLine ? 2 : 0);

        // Vertex colors are checked first and take slots 10 and 11, hidden lines come next, and
        // the plain variants take 4 + poly line + 2 × pattern, from 4 to 7.
        if (stage == ShaderStageFlags.Geometry)
        {
            if (has2DVertices)
            {
                if (!isHiddenLine)
                    return 11;

                return 10;
            }
            if (isHiddenLine)
            {
                if (!isPolyLine)
                    return 5;

                return 9;
            }

            return 4 + (isPolyLine ? 1 : 0) + (hasPattern ? 2 : 0);
        }

        // Fragment shaders depend on pattern and hidden line; for example a patterned hidden-line
        // fragment stage gives 12 + 1 + 2 = 15.
        if (stage == ShaderStageFlags.Fragment)
            return 12 + (hasPattern ? 1 : 0) + (isHiddenLine ? 2 : 0);

        // Only vertex, geometry and fragment stages are supported; any other stage throws.
        throw new ArgumentOutOfRangeException(nameof(stage));
    }



    /// <summary>
    /// Passes the cleanup options straight to the material pool.
    /// </summary>
    public void CleanupBlocks(bool useTimeCheck, bool forceFastCleanup)
    {
        _materialsPool!.Cleanup(useTimeCheck, forceFastCleanup, null);
    }

    /// <summary>
    /// Returns the pool's description of its memory blocks as a single string.
    /// </summary>
    public string GetMemoryBlocksInfo(bool includeAllMemoryBlocks = true)
    {
        var sb = new System.Text.StringBuilder();

        _materialsPool!.AddMemoryBlocksInfo(sb, includeAllMemoryBlocks);

        return sb.ToString();
    }

    /// <summary>
    /// The pool only ever grows: a request for the same or fewer frames returns without changing
    /// anything.
    /// </summary>
    internal void ResizeInFlightFrames(int inFlightFramesCount)
    {
        if (inFlightFramesCount <= _inFlightFramesCount)
            return;

        _materialsPool!.IncreaseGpuBuffersCount(inFlightFramesCount);

        _inFlightFramesCount = inFlightFramesCount;
    }

    /// <summary>
    /// Unlike FreeBlockIndex, this defers the free until after the frame has been rendered on the
    /// main thread, and the lock serializes concurrent calls on this instance.
    /// </summary>
    public void FreeMaterialBlock(Material material)
    {
        lock (this)
        {
            var materialInfo = _materialsPool!.GetMemoryBlockOrDefault(material.MaterialBlockIndex, material.MaterialIndex);

            var materialIndex = material.MaterialIndex;

            // Nothing is freed or reported when the material has no slot, its block is missing, or
            // the scene has no GPU device.
            if (materialIndex >= 0 && materialInfo != null && _scene.GpuDevice != null)
            {
                _scene.GpuDevice.FreeMemoryBlockOnMainThreadAfterFrameRendered(materialInfo.MemoryBlock, materialIndex);

                _scene.NotifyChange(SceneDirtyFlags.MaterialDisposed);
            }
        }
    }

    public void ReleaseTechniques()
    {
        DisposeTechniques();
    }


    #region Dispose
    
    /// <summary>
    /// Disposes the techniques in every per-sample-count array and then those left in the current
    /// array, setting each disposed slot to null.
    /// </summary>
    protected void DisposeTechniques()
    {
        // The current array is normally one of the list entries, so the second loop below finds
        // its slots already null and skips them.
        if (_standardEffectsPerSamplesCount != null)
        {
            for (var i = 0; i < _standardEffectsPerSamplesCount.Count; i++)
            {
                var effectArray = _standardEffectsPerSamplesCount[i].Effects;

                for (var j = 0; j < effectArray.Length; j++)
                {
                    // The property pattern skips null slots and techniques that are already
                    // disposed, so no technique is disposed twice.
                    if (effectArray[j] is { IsDisposed: false } effect)
                    {
                        effect.Dispose();
                        effectArray[j] = null!;
                    }
                }
            }

            _standardEffectsPerSamplesCount = null;
        }

        if (_standardEffects != null)
        {
            for (int i = 0; i < _standardEffects.Length; i++)
            {
                if (_standardEffects[i] is { IsDisposed: false } effect)
                {
                    effect.Dispose();
                    _standardEffects[i] = null!;
                }
            }
        }
    }

    /// <summary>
    /// GPU objects can only be released while the device is alive; when the scene or device is
    /// missing or disposed, this returns without releasing anything.
    /// </summary>
    protected override unsafe void Dispose(bool disposing)
    {
        if (_scene == null)
            return;

        var device = _scene.GpuDevice;
        if (device == null || device.IsDisposed)
            return;
        

        // Disposing the token releases the pool together with its buffers.
        if (disposing && _materialsPool != null)
        {
            _gpuBufferPoolDisposeToken?.Dispose(); // this will dispose _materialsPool
        }


        // Specialization info attached to cached stage create infos is handed back to the device,
        // and the array slots are cleared.
        if (_cachedShaderStagesArray != null)
        {
            for (var i = 0; i < _cachedShaderStagesArray.Length; i++)
            {
                var stageDef = _cachedShaderStagesArray[i];
                if (stageDef == null!)
                    continue;

                for (var j = 0; j < stageDef.Length; j++)
                {
                    var spInfoPtr = (IntPtr)stageDef[j].PSpecializationInfo;
                    if (spInfoPtr != IntPtr.Zero)
                        device.ReleaseShaderSpecializationInfo(spInfoPtr);
                }

                _cachedShaderStagesArray[i] = null!;
            }
        }


        // Only the stored module handles are reset here; the modules themselves are not destroyed
        // in this method.
        if (_cachedShaderStages != null)
        {
            for (var i = 0; i < _cachedShaderStages.Length; i++)
                _cachedShaderStages[i].ShaderModule = ShaderModule.Null;
        }


        // The layout is destroyed only if it still exists, and the field is then reset so the
        // check skips it on a later call.
        if (_materialDescriptorSetLayout.IsNotNull())
        {
            device.Vk.DestroyDescriptorSetLayout(device.Device, _materialDescriptorSetLayout, null);
            _materialDescriptorSetLayout = DescriptorSetLayout.Null;
        }

        _materialDescriptorsFactoryDisposeToken?.Dispose();


        _standardTechniqueVertexBufferDescriptionShared = null;

        // The pipeline layout is destroyed here, while the techniques that use it are disposed
        // only when disposing is true, just below.
        device.Vk.DestroyPipelineLayout(device.Device, _renderPipelineLayout, null);
        _renderPipelineLayout = PipelineLayout.Null;


        // Techniques are managed objects, so they are disposed only on the disposing path.
        if (disposing)
            DisposeTechniques();

        _standardTechnique = null;
    }

    /// <summary>
    /// Passes isDisposing to CheckAndDispose.
    /// </summary>
    public void DisposeChecked(bool isDisposing)
    {
        CheckAndDispose(isDisposing);
    }

    #endregion

    /// <summary>
    /// Pool callback: creates descriptor sets that bind the given GPU buffers through the material
    /// set layout, and returns null once the factory is gone.
    /// </summary>
    private DescriptorSet[] CreateMaterialDescriptorSets(GpuBuffer[] gpuBuffers)
    {
        return _materialDescriptorSetsFactory?.CreateDescriptorSets(gpuBuffers)!;
    }

    /// <summary>
    /// Pool callback: returns descriptor sets to the factory; if the factory is null, nothing is
    /// freed.
    /// </summary>
    private void FreeMaterialDescriptorSets(DescriptorSet[] descriptorSets)
    {
        _materialDescriptorSetsFactory?.FreeDescriptorSets(descriptorSets);
    }

    /// <summary>
    /// One material record as stored in the storage buffer, with explicit offsets pinning the
    /// layout to 48 bytes, the same value as BlockSize and the value passed when the pool is
    /// created.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    internal struct LineMaterialData
    {
        /// <summary>
        /// Color occupies bytes 0 to 15, which is why the first float comes at offset 16.
        /// </summary>
        [FieldOffset(0)]
        public Color4 Color;

        [FieldOffset(16)]
        public float LineThickness;

        [FieldOffset(20)]
        public float DepthBias;

        [FieldOffset(24)]
        public int LinePattern;

        [FieldOffset(28)]
        public float LinePatternScale;

        [FieldOffset(32)]
        public float LinePatternOffset;

        [FieldOffset(36)]
        public float MiterLimit;

        /// <summary>
        /// Two padding floats fill bytes 40 to 47, so the record stays 48 bytes and each array
        /// element starts on a 16-byte boundary.
        /// </summary>
        [FieldOffset(40)]
        private readonly float _padding1;

        [FieldOffset(44)]
        private readonly float _padding2;

        /// <summary>
        /// Matches the Size given in StructLayout; a new field that goes past byte 47 would need
        /// both values changed.
        /// </summary>
        public const int BlockSize = 48;
    }
}
