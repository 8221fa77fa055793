/*
 * Gives each line cap material an 80-byte record in a pooled GPU memory block and chooses a
 * rendering technique for each mix of transparency, hidden-line mode and multisample count. The
 * constructor builds the memory pool, the storage-buffer descriptor set layout and factory, and
 * the pipeline layout. InitializeMaterial takes a free slot and fills it, UpdateMaterial refills
 * it, and OnEndUpdate uploads the changed blocks for the current in-flight frame.
 * ApplyRenderingItemMaterial gives a rendering item its technique, descriptor sets and sort key.
 * All techniques other than the standard one are derived pipelines of the standard pipeline, so
 * GetEffecTechnique calls EnsureStandardTechnique first. OnBeginUpdate swaps the technique array
 * when the sample count changes and keeps earlier arrays for reuse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Effects;

public class GeometryShaderLineCapRasterizer : SceneComponent
{
    /// <summary>
    /// Used as the log source name; falls back to the short class name when FullName is null.
    /// </summary>
    private static readonly string TypeFullName = typeof(GeometryShaderLineCapRasterizer).FullName ?? nameof(GeometryShaderLineCapRasterizer);

    private readonly Scene _scene;
    /// <summary>
    /// Starts at the scene's in-flight frame count and only grows, through EnsureGpuBuffersCount.
    /// </summary>
    private int _maxGpuBufferSets;

    /// <summary>
    /// String form of the last requested sample count, appended to technique names; it stays empty
    /// until OnBeginUpdate first sees a count that differs from _requestedMultisampleCount.
    /// </summary>
    string _multisampleKey = string.Empty;
    private GpuDynamicMemoryBlockPool<LineBlockData> _materialsMemoryBlockPool;
    private DisposeToken _materialsMemoryBlockPoolToken;
    private DescriptorSetLayout _materialDescriptorSetLayout;
    private VulkanDescriptorSetFactory _vulkanDescriptorSetFactory;
    private DisposeToken _vulkanDescriptorSetFactoryToken;
    private PipelineShaderStageCreateInfo[] _pipelineShaderStages;

    private PipelineLayout _pipelineLayout;

    public StandardEffectTechnique[] EffectTechniques => _effectTechniques;
    private StandardEffectTechnique _standardTechnique;

    private StandardEffectTechnique[] _effectTechniques;
    /// <summary>
    /// Sample count in effect when the standard technique was created; GetEffecTechnique reuses
    /// that technique only while the context still reports this count.
    /// </summary>
    private SampleCountFlags _multisampleCount;
    private SampleCountFlags _requestedMultisampleCount;
    /// <summary>
    /// Pairs each sample count seen after the standard technique existed with its own technique
    /// array; created lazily in OnBeginUpdate.
    /// </summary>
    private List<(SampleCountFlags multisampleCount, StandardEffectTechnique[] techniques)>? _effectTechniquesMSAAList;
    private VertexBufferDescription _vertexBufferDescription;


    public GeometryShaderLineCapRasterizer(Scene scene, VulkanDevice gpuDevice)
        : base(scene, "")
    {
        _scene = scene;
        _maxGpuBufferSets = _scene.InFlightFramesCount;

        const int localMemoryPoolSize = 80;
        (_materialsMemoryBlockPool, _materialsMemoryBlockPoolToken) = GpuDynamicMemoryBlockPool<LineBlockData>.Create(_scene, localMemoryPoolSize, _maxGpuBufferSets, $"{nameof(GeometryShaderLineCapRasterizer)}.{nameof(_materialsMemoryBlockPool)}");

        // The pool calls back here to create and free descriptor sets for its GPU buffers, and
        // both calls are routed to _vulkanDescriptorSetFactory.
        _materialsMemoryBlockPool.CreateDescriptorSetsAction = CreateDescriptorSets;
        _materialsMemoryBlockPool.FreeDescriptorSetsAction = FreeDescriptorSets;

        // The material record is a storage buffer read by the geometry and fragment stages, so the
        // layout exposes it to those two stages only.
        _materialDescriptorSetLayout = gpuDevice.CreateDescriptorSetLayout(
                DescriptorType.StorageBuffer,
                ShaderStageFlags.Fragment | ShaderStageFlags.Geometry,
                $"{nameof(GeometryShaderLineCapRasterizer)}.{nameof(_materialDescriptorSetLayout)}");

        // At least 16 descriptors, otherwise 8 per buffer set: with 3 buffer sets, Max(16, 24) =
        // 24; with 2 buffer sets, Max(16, 16) = 16.
        int descriptorCount = Math.Max(16, 8 * _maxGpuBufferSets);
        (_vulkanDescriptorSetFactory, _vulkanDescriptorSetFactoryToken) = VulkanDescriptorSetFactory.Create(gpuDevice, DescriptorType.StorageBuffer, _materialDescriptorSetLayout, descriptorCount, $"{nameof(GeometryShaderLineCapRasterizer)}.{nameof(_vulkanDescriptorSetFactory)}");
        // The array order fixes the set numbers: scene 0, lights 1, world matrices 2 and the
        // material storage buffer 3.
        _pipelineLayout = gpuDevice.CreatePipelineLayout(
            [
                _scene.SceneDescriptorSetLayout,
                _scene.AllLightsDescriptorSetLayout,
                _scene.AllWorldMatricesDescriptorSetLayout,
                _materialDescriptorSetLayout
            ],
            [
                new PushConstantRange()
                {
                    // The vertex stage owns bytes 0..3, and the geometry stage owns bytes 4..15.
                    // The fragment range also starts at byte 4, so its int shares its bytes with
                    // the first component of the geometry vec3.
                    Offset = 0,
                    Size = 4, // PushConstant contains a single uint
                    StageFlags = ShaderStageFlags.Vertex
                },
                new PushConstantRange()
                {
                    Offset = 4,
                    Size = 12, // PushConstant contains a vec3
                    StageFlags = ShaderStageFlags.Geometry
                },
                new PushConstantRange()
                {
                    Offset = 4,
                    Size = 4, // PushConstant contains a single int
                    StageFlags = ShaderStageFlags.Fragment
                },
            ],
            $"{nameof(GeometryShaderLineCapRasterizer)}.{nameof(_pipelineLayout)}");

        // Position-only vertex input, used by every technique and as the fallback in
        // ApplyRenderingItemMaterial.
        _vertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionVertexBufferDescription();

        OnInitializeDeviceResources(gpuDevice);

        // Four slots, indexed by bit 1 for transparency and bit 2 for hidden lines; see
        // GetEffecTechnique.
        _effectTechniques = new StandardEffectTechnique[4];
    }

    /// <summary>
    /// Loads the vertex, geometry and fragment stages from the named SPIR-V entries. It runs once,
    /// when EnsureStandardTechnique first builds the standard technique.
    /// </summary>
    [MemberNotNull(nameof(_pipelineShaderStages))]
    private void CreateShaderData(VulkanDevice gpuDevice)
    {
        var shadersManager = gpuDevice.ShadersManager;

        _pipelineShaderStages =
        [
            shadersManager.GetOrCreatePipelineShaderStage("ThickLineShader.spv.RasterizeLineCap-Vertex", ShaderStageFlags.Vertex, "main"),
            shadersManager.GetOrCreatePipelineShaderStage("ThickLineShader.spv.RasterizeLineCap-Geometry", ShaderStageFlags.Geometry, "main"),
            shadersManager.GetOrCreatePipelineShaderStage("ThickLineShader.spv.RasterizeLineCap-Fragment", ShaderStageFlags.Fragment, "main"),
        ];
    }

    public void OnBeginUpdate(RenderingContext renderingContext)
    {
        var multisampleCount = renderingContext.MultisampleCount;

        // Nothing happens while the sample count is unchanged, so existing techniques and their
        // pipelines stay in use.
        if (multisampleCount != _requestedMultisampleCount)
        {
            // Before the standard technique exists, no techniques exist to keep, so only the key
            // and the requested count are updated.
            if (_standardTechnique != null)
            {
                // The list is seeded with the current array under the old count, so switching back
                // later reuses those techniques instead of rebuilding them.
                if (_effectTechniquesMSAAList is null)
                {
                    _effectTechniquesMSAAList = [];
                    _effectTechniquesMSAAList.Add((_requestedMultisampleCount, _effectTechniques));
                }

                StandardEffectTechnique[]? techniquesForMSAA = null;
                foreach (var item in _effectTechniquesMSAAList)
                {
                    var itemMulsampleCount = item.multisampleCount;
                    var itemTechniquesForMSAA = item.techniques;

                    if (itemMulsampleCount == multisampleCount)
                    {
                        techniquesForMSAA = itemTechniquesForMSAA;
                        _effectTechniques = techniquesForMSAA;
                        break;
                    }
                }

                // For a count not seen before, a fresh empty array is used. Its techniques are
                // built lazily by GetEffecTechnique with the new key in their names. Example:
                // going from count A to count B gives the list [(A, arr1), (B, arr2)], and going
                // back to A selects arr1 again.
                if (techniquesForMSAA is null)
                {
                    // New techniques for current MSAA
                    techniquesForMSAA = new StandardEffectTechnique[_effectTechniques.Length];
                    _effectTechniquesMSAAList.Add((multisampleCount, techniquesForMSAA));
                    _effectTechniques = techniquesForMSAA;
                }
            }

            _requestedMultisampleCount = multisampleCount;
            _multisampleKey = multisampleCount.ToString();
            // Signals the scene view with EffectSampleCountChanged after the active array has been
            // swapped.
            renderingContext.SceneView.NotifyChange(SceneViewDirtyFlags.EffectSampleCountChanged);
        }
    }

    public void OnEndUpdate(RenderingContext renderingContext)
    {
        // Uploads data marked changed by FillMaterialData into the buffer set of the current
        // in-flight frame, so it should run after the frame's material updates.
        _materialsMemoryBlockPool.UpdateDataBlocks(renderingContext.CurrentInFlightFrameIndex);
    }

    internal static LineCapMaterial? CreateLineMaterial(LineCap cap, ILineMaterial material, float miterLimit, float width, bool scaleToSide, float depthBias)
    {
        // The cap value minus one indexes the atlas table: value 1 selects entry 0. A value of 0,
        // or any value past the table, returns null.
        int index = (int)cap - 1;
        if (index < 0 || index >= LineCapAltasShape.Bounds.Length)
        {
            return null;
        }

        LineCapAltasShape entry = LineCapAltasShape.Bounds[index];

        // The initializer copies color, thickness and depth bias from the source material after
        // the constructor runs.
        return new LineCapMaterial(material, cap, scaleToSide, miterLimit, width, depthBias, entry.Vertices, new SplitFloatHandler(entry.ShapeData), null)
        {
            LineColor = material.LineColor,
            LineThickness = material.LineThickness,
            DepthBias = material.DepthBias,
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void InitializeMaterial(Material material)
    {
        // Scene resources are initialized on demand, so a material can be passed here before it
        // has been set up.
        if (!material.IsInitialized)
        {
            material.InitializeSceneResources(_scene);
        }

        // Only line cap materials get a pool slot; other materials are only initialized.
        if (material is LineCapMaterial lineCapMaterial)
        {
            (int blockIndex, int materialIndex) = _materialsMemoryBlockPool.GetNextFreeIndex();

            // A negative material index means the pool gave no slot, and the material cannot be
            // rendered without one.
            if (materialIndex < 0)
            {
                throw new Exception("Cannot get a new index for line cap rasterizer");
            }
            
            lineCapMaterial.SetMaterialBlock(blockIndex, materialIndex);

            FillMaterialData(lineCapMaterial);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void UpdateMaterial(Material material)
    {
        // Non-line-cap materials have no record here and are ignored.
        if (material is not LineCapMaterial lineCapMaterial)
        {
            return;
        }
        
        FillMaterialData(lineCapMaterial);
    }

    /// <summary>
    /// Writes the material's record into the CPU-side array of its memory block; the upload happens
    /// later, in OnEndUpdate.
    /// </summary>
    private void FillMaterialData(LineCapMaterial material)
    {
        int blockIndex = material.MaterialBlockIndex;
        int materialIndex = material.MaterialIndex;

        // A material whose slot was never assigned, or was freed, is skipped with a warning rather
        // than writing to index -1.
        if (blockIndex < 0 || materialIndex < 0)
        {
            Log.Warn?.Write($"Cannot update MaterialData with id={material.Id} because it is not initialized (blockIndex: {blockIndex}, materialIndex: {materialIndex})");
            return;
        }

        GpuDynamicMemoryBlock<LineBlockData> memoryBlock = _materialsMemoryBlockPool.GetMemoryBlock(blockIndex, materialIndex);
        LineBlockData[] materialDataArray = memoryBlock.MemoryBlock.Data;

        float lineThickInPixels = material.LineThickness;

        materialDataArray[materialIndex].Color = material.LineColor;
        materialDataArray[materialIndex].LineThickness = lineThickInPixels;
        materialDataArray[materialIndex].DepthBias = material.DepthBias;

        // Cap thickness and length are refreshed before they are read for the scale values below.
        material.RefreshCapThickness();

        float lineThicknessScale = 1f;
        int capVerticesCount = material.capVertices.Length;

        // Example: CapThickness 3 and CapLength 5 give ScaleX 6 and ScaleY 10. A line thickness of
        // 0 or less forces ScaleY to 0.
        float scaleX = material.CapThickness * lineThicknessScale * 2f;
        float scaleY = material.CapLength * lineThicknessScale * 2f;
        if (lineThickInPixels <= 0)
        {
            scaleY = 0.0f;
        }

        bool dataChanged;

        // With fewer than 3 cap vertices, only PointCount is reset to 0; the scale and point
        // fields keep whatever an earlier fill wrote.
        if (capVerticesCount < 3)
        {
            materialDataArray[materialIndex].PointCount = 0;
            dataChanged = true;
        }
        else
        {
            materialDataArray[materialIndex].LineThickness = lineThickInPixels;
            materialDataArray[materialIndex].ScaleX = scaleX;
            materialDataArray[materialIndex].ScaleY = scaleY;
            materialDataArray[materialIndex].StartCap = material.lengthFactor;
            materialDataArray[materialIndex].EndCap = material.thicknessFactor;

            // At most four points fit the record: 5 vertices give PointCount 4 and the fifth is
            // dropped, while 3 vertices give PointCount 3 and leave Point3 as it was.
            int pointCount = Math.Min(4, capVerticesCount);
            materialDataArray[materialIndex].PointCount = pointCount;
            materialDataArray[materialIndex].Point0 = material.capVertices[0];
            materialDataArray[materialIndex].Point1 = material.capVertices[1];
            materialDataArray[materialIndex].Point2 = material.capVertices[2];

            if (capVerticesCount > 3)
            {
                materialDataArray[materialIndex].Point3 = material.capVertices[3];
            }

            dataChanged = true;
        }

        // Both branches set dataChanged, so every fill marks the block for upload.
        if (dataChanged)
        {
            memoryBlock.MarkDataChanged();
        }
    }

    /// <summary>
    /// Returns the pool's next free block and slot; a negative material index signals that no slot
    /// was available.
    /// </summary>
    internal (int materialBlockIndex, int materialIndex) AllocateMaterialIndex()
    {
        return _materialsMemoryBlockPool.GetNextFreeIndex();
    }

    internal void FreeMaterialIndex(int blockIndex, int materialIndex)
    {
        // Indices that match no block leave nothing to free, so the call does nothing.
        var materialMemoryBlock = _materialsMemoryBlockPool.GetMemoryBlockOrDefault(blockIndex, materialIndex);

        if (materialMemoryBlock != null)
        {
            materialMemoryBlock.FreeIndex(materialIndex);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void ApplyRenderingItemMaterial(RenderingItem renderingItem, Material? material, RenderingContext renderingContext)
    {
        if (renderingItem == null) throw new ArgumentNullException(nameof(renderingItem));

        // Techniques and descriptor sets belong to the scene's device, so a context with another
        // device is rejected.
        if (_scene.GpuDevice != renderingContext.GpuDevice)
            throw new InvalidOperationException($"The scene's {nameof(Scene.GpuDevice)} is different then gpu device in the {nameof(RenderingContext)}.{nameof(RenderingContext.GpuDevice)}");

        bool isTransparent;
        bool isHiddenLine;

        // Line cap materials are transparent when the line alpha is below 1; other materials are
        // checked for ITransparentMaterial, then for ILineMaterial alpha, and otherwise count as
        // opaque.
        if (material is LineCapMaterial geometryShaderMaterial)
        {
            isTransparent = geometryShaderMaterial.LineColor.Alpha < 1f;
            isHiddenLine = geometryShaderMaterial.IsHiddenLine;
        }
        else
        {
            if (material is ITransparentMaterial transparentMaterial)
            {
                isTransparent = transparentMaterial.HasTransparency;
            }
            else if (material is ILineMaterial lineMaterial)
            {
                isTransparent = lineMaterial.LineColor.Alpha < 1f;
            }
            else
            {
                isTransparent = false;
            }

            if (material is IHiddenLineMaterial hiddenLineMaterial)
                isHiddenLine = hiddenLineMaterial.IsHiddenLine;
            else
                isHiddenLine = false;
        }

        // A topology other than LineList is logged but still processed, because the item's setting
        // is left untouched.
        if (renderingItem.PrimitiveTopology != PrimitiveTopology.LineList)
        {
            Log.Warn?.Write(TypeFullName, Id, $"Setting material on a renderingObject owned by SceneNode (Id: {renderingItem.ParentSceneNode?.Id ?? -1}) which has PrimitiveTopology set to {renderingItem.PrimitiveTopology}");
        }

        var effectTechnique = GetEffecTechnique(isTransparent, isHiddenLine, renderingContext, out int techniqueIndex);

        // If no memory block matches the material's indices, the item gets null material
        // descriptor sets.
        int blockIndex = material!.MaterialBlockIndex;
        int materialIndex = material.MaterialIndex;

        var materialMemoryBlock = _materialsMemoryBlockPool.GetMemoryBlockOrDefault(blockIndex, materialIndex);

        var materialDescriptorSets = materialMemoryBlock?.DescriptorSets;

        renderingItem.EffectTechnique = effectTechnique;
        renderingItem.MaterialDescriptorSets = materialDescriptorSets;
        // Groups items by component Id and then by technique: Id 5 with technique 3 gives 5 × 256
        // + 3 = 1283.
        renderingItem.StateSortValue = (uint)(Id << 8) + (uint)techniqueIndex;

        // Marks the item because this component binds its own pipeline layout, with the material
        // set and push constant ranges built in the constructor.
        renderingItem.Flags |= RenderingItemFlags.NonStandardPipelineLayout;

        // Items without a vertex description get the position-only one, unless they are flagged
        // NoVertexBuffer.
        if (renderingItem.VertexBufferDescription == null && !renderingItem.Flags.HasFlag(RenderingItemFlags.NoVertexBuffer))
        {
            renderingItem.VertexBufferDescription = _vertexBufferDescription;
            Log.Warn?.Write(TypeFullName, Id, "VertexBufferDescription is not defined on RenderingItem");
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    [MemberNotNull(nameof(_standardTechnique))]
    private void EnsureStandardTechnique(RenderingContext renderingContext)
    {
        if (_standardTechnique is not null && _standardTechnique.Pipeline.IsNotNull())
            return; // OK

        if (_standardTechnique is null)
        {
            // Initialize common data (only once)
            CreateShaderData(renderingContext.GpuDevice);

            _standardTechnique = new StandardEffectTechnique(_scene, $"GeometryShaderLineCapMaterial{_multisampleKey}:Opaque")
            {
                VertexInputStatePtr = _vertexBufferDescription.PipelineVertexInputStateCreateInfoPtr,
                ShaderStages = _pipelineShaderStages,
                PipelineLayout = _pipelineLayout,
                ColorBlendAttachmentState = CommonStatesManager.OpaqueAttachmentState,
                InputAssemblyState = CommonStatesManager.LineListInputAssemblyState,
                MaterialPushConstantShaderStages = ShaderStageFlags.Geometry | ShaderStageFlags.Fragment
            };

            _multisampleCount = renderingContext.MultisampleCount;

            _effectTechniques[0] = _standardTechnique;
        }

        // AllowDerivatives lets the other techniques be created as derivatives of this pipeline in
        // GetEffecTechnique.
        _standardTechnique.CreatePipeline(renderingContext, PipelineCreateFlags.AllowDerivatives, _standardTechnique.Name);
        _standardTechnique.PipelineLayout = _pipelineLayout;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private EffectTechnique GetEffecTechnique(bool isTransparent, bool isHiddenLine, RenderingContext renderingContext, out int techniqueIndex)
    {
        EnsureStandardTechnique(renderingContext);

        // Example: transparent and hidden gives 3, transparent only gives 1, hidden only gives 2,
        // and neither gives 0.
        techniqueIndex =
            (isTransparent ? 1 : 0) +
            (isHiddenLine  ? 2 : 0);

        var effectTechnique = _effectTechniques[techniqueIndex];

        if (effectTechnique == null)
        {
            // First, check if we can use normal EffectTechnique
            if (techniqueIndex == 0 && renderingContext.MultisampleCount == _multisampleCount)
            {
                effectTechnique = _standardTechnique;
            }
            else
            {
                // Example: transparent and hidden with key K gives the name
                // GeometryShaderLineCapMaterialTranspHidden:K; an opaque, non-hidden technique at
                // a new sample count gives the name suffix ":K".
                var hiddenLineText = isTransparent ? "Transp" : "";
                hiddenLineText += isHiddenLine ? "Hidden" : "";

                string techniqueInfo = $"{hiddenLineText}:{_multisampleKey}";

                effectTechnique = new StandardEffectTechnique(_scene, $"GeometryShaderLineCapMaterial{techniqueInfo}")
                {
                    VertexInputStatePtr = _vertexBufferDescription.PipelineVertexInputStateCreateInfoPtr,
                    ShaderStages = _pipelineShaderStages,
                    PipelineLayout = _pipelineLayout,
                    InputAssemblyState = CommonStatesManager.LineListInputAssemblyState,
                    MaterialPushConstantShaderStages = ShaderStageFlags.Geometry | ShaderStageFlags.Fragment
                };

                // Hidden-line techniques use a depth-stencil state that renders only hidden parts;
                // the other techniques keep the default depth state.
                if (isHiddenLine)
                    effectTechnique.DepthStencilState = CommonStatesManager.RenderOnlyHiddenObjects;

                if (isTransparent)
                    effectTechnique.ColorBlendAttachmentState = CommonStatesManager.NonPremultipliedAlphaBlendAttachmentState;
                else
                    effectTechnique.ColorBlendAttachmentState = CommonStatesManager.OpaqueAttachmentState;

                _effectTechniques[techniqueIndex] = effectTechnique;
            }
        }

        // New or reset techniques get a derivative of the standard pipeline, which
        // EnsureStandardTechnique has already made sure exists.
        if (effectTechnique.Pipeline.IsNull())
        {
            effectTechnique.CreateDerivativePipeline(renderingContext, PipelineCreateFlags.Derivative, _standardTechnique.Pipeline, effectTechnique.Name);
        }

        return effectTechnique;
    }

    /// <summary>
    /// Explicit offsets fix the byte layout of each storage-buffer record. Bytes 44..47 are
    /// padding, so the four 8-byte points start at 48 and end at 80, equal to StructSize.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = LineBlockData.StructSize)]
    internal struct LineBlockData
    {
        [FieldOffset(0)]
        public Color4 Color;
        [FieldOffset(16)]
        public float LineThickness;
        [FieldOffset(20)]
        public float DepthBias;
        [FieldOffset(24)]
        public float ScaleX;
        [FieldOffset(28)]
        public float ScaleY;
        [FieldOffset(32)]
        public float StartCap;
        [FieldOffset(36)]
        public float EndCap;
        [FieldOffset(40)]
        public int PointCount;
        [FieldOffset(48)]
        public Vector2 Point0;
        [FieldOffset(56)]
        public Vector2 Point1;
        [FieldOffset(64)]
        public Vector2 Point2;
        [FieldOffset(72)]
        public Vector2 Point3;

        public const int StructSize = 80;
    }

    private DescriptorSet[]? CreateDescriptorSets(GpuBuffer[] gpuBuffers)
    {
        // Returns null when there is no factory, so the pool then gets no descriptor sets.
        return _vulkanDescriptorSetFactory?.CreateDescriptorSets(gpuBuffers);
    }
    private void FreeDescriptorSets(DescriptorSet[] descriptorSets)
    {
        _vulkanDescriptorSetFactory?.FreeDescriptorSets(descriptorSets);
    }

    /// <summary>
    /// Forwards to the pool, which may advance its frame counter and release blocks that no longer
    /// hold materials.
    /// </summary>
    public void Cleanup(bool increaseFrameNumber, bool freeEmptyMemoryBlocks)
    {
        _materialsMemoryBlockPool.Cleanup(increaseFrameNumber, freeEmptyMemoryBlocks);
    }

    /// <summary>
    /// Gets a string that contains some debugging information about current memory block usages
    /// </summary>
    /// <param name="dumpBlockUsageTable">Set to true to print the memory block usage table.</param>
    /// <returns>Debugging text.</returns>
    public string GetMemoryInfo(bool dumpBlockUsageTable = true)
    {
        var stringBuilder = new StringBuilder();
        _materialsMemoryBlockPool.AddMemoryBlocksInfo(stringBuilder, dumpBlockUsageTable);

        return stringBuilder.ToString();
    }

    internal void EnsureGpuBuffersCount(int requiredCount)
    {
        // The count only grows: with 3 sets, a request for 2 does nothing, and a request for 4
        // grows the pool and stores 4.
        if (requiredCount <= _maxGpuBufferSets)
            return;

        _materialsMemoryBlockPool?.IncreaseGpuBuffersCount(requiredCount);
        _maxGpuBufferSets = requiredCount;
    }

    public void DisposeMaterial(Material material)
    {
        // The lock serializes material disposal on this component.
        lock (this)
        {
            var gpuDevice = _scene.GpuDevice;

            var materialInstanceMemoryBlock = _materialsMemoryBlockPool.GetMemoryBlockOrDefault(material.MaterialBlockIndex, material.MaterialIndex);
            var materialIndex = material.MaterialIndex;

            if (materialIndex >= 0 && materialInstanceMemoryBlock != null && gpuDevice != null)
            {
                // Freeing the slot is handed to the GPU device along with the block, rather than
                // done at once through FreeMaterialIndex.
                gpuDevice.FreeMemoryBlockOnMainThreadAfterFrameRendered(materialInstanceMemoryBlock.MemoryBlock, materialIndex);

                _scene.NotifyChange(SceneDirtyFlags.MaterialDisposed);
            }
        }
    }


    /// <summary>
    /// Disposes every cached technique for all sample counts and clears their slots.
    /// </summary>
    public void ResetEffectTechniques()
    {
        DisposeEffectTechniques();
    }

    protected void DisposeEffectTechniques()
    {
        // Once the list exists, the active array is always one of its entries. The second loop
        // then finds only disposed or empty slots, and the IsDisposed check stops double disposal.
        if (_effectTechniquesMSAAList is not null)
        {
            for (var i = 0; i < _effectTechniquesMSAAList.Count; i++)
            {
                var (_, techniquesForMSAA) = _effectTechniquesMSAAList[i];

                for (var j = 0; j < techniquesForMSAA.Length; j++)
                {
                    var tech = techniquesForMSAA[j];
                    if (tech != null && !tech.IsDisposed)
                    {
                        tech.Dispose();
                        techniquesForMSAA[j] = null!;
                    }
                }
            }

            _effectTechniquesMSAAList = null;
        }

        if (_effectTechniques is not null)
        {
            for (var i = 0; i < _effectTechniques.Length; i++)
            {
                var tech = _effectTechniques[i];
                if (tech != null && !tech.IsDisposed)
                {
                    tech.Dispose();
                    _effectTechniques[i] = null!;
                }
            }
        }
    }

    protected override unsafe void Dispose(bool disposing)
    {
        // With no scene, or a missing or disposed device, the method returns early and none of the
        // Vulkan objects below are destroyed.
        if (_scene == null)
            return;

        var gpuDevice = _scene.GpuDevice;
        if (gpuDevice == null || gpuDevice.IsDisposed)
            return;

        if (disposing && _materialsMemoryBlockPool != null)
        {
            _materialsMemoryBlockPoolToken.Dispose();
        }

        // Releases any specialization info attached to the shader stages before the stage array is
        // dropped.
        if (_pipelineShaderStages != null)
        {
            for (var i = 0; i < _pipelineShaderStages.Length; i++)
            {
                var specializationInfoPtr = (nint)_pipelineShaderStages[i].PSpecializationInfo;
                if (specializationInfoPtr != nint.Zero)
                    gpuDevice.ReleaseShaderSpecializationInfo(specializationInfoPtr);
            }

            _pipelineShaderStages = null!;
        }

        if (_materialDescriptorSetLayout.IsNotNull())
        {
            gpuDevice.Vk.DestroyDescriptorSetLayout(gpuDevice.Device, _materialDescriptorSetLayout, null);
            _materialDescriptorSetLayout = DescriptorSetLayout.Null;
        }
        _vulkanDescriptorSetFactoryToken.Dispose();

        // The pipeline layout is destroyed before the techniques that referenced it are disposed,
        // and the techniques are disposed only on the disposing path.
        gpuDevice.Vk.DestroyPipelineLayout(gpuDevice.Device, _pipelineLayout, null);
        _pipelineLayout = PipelineLayout.Null;

        if (disposing)
            DisposeEffectTechniques();

        _standardTechnique = null!;
    }

    public void DisposeResources(bool disposing)
    {
        CheckAndDispose(disposing);
    }
}
