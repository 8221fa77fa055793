/*
 * Records the scene's rendering items into a command buffer supplied by the context's shadow
 * rendering provider. OnRun does nothing when there is no ShadowRenderingProvider or when
 * BeginShadowPass returns a null buffer. Otherwise it records the items and then calls
 * EndShadowPass. The recording loop remembers the last bound vertex, index and instance buffers,
 * matrix descriptor set, matrix index and instancing pipeline, and emits a Vulkan command only
 * when a value differs. Counts of draws and state changes are added to the context when statistics
 * are enabled.
 */
using System;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using Buffer = Telrabex.Vulkan.Buffer;

namespace Telrabex.SharpEngine.RenderingSteps;

public unsafe class RenderShadowMapRenderingStep : RenderingStep
{
    /// <summary>
    /// The three layer flags are consulted only while FilterRenderingLayersFunction is null;
    /// changing any of them notifies the SceneView with RenderingStepsChanged.
    /// </summary>
    private bool renderBackgroundRenderingLayer = true;
    public bool RenderBackgroundRenderingLayer
    {
        get => renderBackgroundRenderingLayer;
        set
        {
            if (renderBackgroundRenderingLayer == value)
                return;

            renderBackgroundRenderingLayer = value;
            SceneView.NotifyChange(SceneViewDirtyFlags.RenderingStepsChanged);
        }
    }

    private bool renderOverlayRenderingLayer = true;
    public bool RenderOverlayRenderingLayer
    {
        get => renderOverlayRenderingLayer;
        set
        {
            if (renderOverlayRenderingLayer == value)
                return;

            renderOverlayRenderingLayer = value;
            SceneView.NotifyChange(SceneViewDirtyFlags.RenderingStepsChanged);
        }
    }

    private bool renderLineGeometryRenderingLayer = false;
    public bool RenderLineGeometryRenderingLayer
    {
        get => renderLineGeometryRenderingLayer;
        set
        {
            if (renderLineGeometryRenderingLayer == value)
                return;

            renderLineGeometryRenderingLayer = value;
            SceneView.NotifyChange(SceneViewDirtyFlags.RenderingStepsChanged);
        }
    }
 
    private Func<RenderingLayer, bool>? filterRenderingLayersFunction;
    /// <summary>
    /// When set, the filter alone decides which layers are drawn. For example, with
    /// RenderLineGeometryRenderingLayer false, the line geometry layer is still drawn if this
    /// function accepts it.
    /// </summary>
    public Func<RenderingLayer, bool>? FilterRenderingLayersFunction
    {
        get => filterRenderingLayersFunction;
        set
        {
            if (filterRenderingLayersFunction == value)
                return;

            filterRenderingLayersFunction = value;
            SceneView.NotifyChange(SceneViewDirtyFlags.ObjectsFilterChanged);
        }
    }


    public RenderShadowMapRenderingStep(SceneView sceneView, string name = "RenderShadowMapRenderingStep", string? description = null) 
        : base(sceneView, name, description) 
    {
        
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override bool OnRun(RenderingContext renderingContext)
    {
        var softShadowRenderingProvider = renderingContext.ShadowRenderingProvider;
        if (softShadowRenderingProvider is null)
            return true;

        var shadowCommandBuffer = softShadowRenderingProvider.BeginShadowPass(renderingContext);
        // With a null buffer nothing is recorded and EndShadowPass is not called.
        if (shadowCommandBuffer.IsNull())
            return true;
        
        RenderPointShadowsRenderingLayers(renderingContext, shadowCommandBuffer);

        softShadowRenderingProvider.EndShadowPass(renderingContext);
        
        return true;
    }

    private void RenderPointShadowsRenderingLayers(RenderingContext renderingContext, CommandBuffer shadowCommandBuffer)
    {
        var vk = renderingContext.GpuDevice.Vk;

        var scene = SceneView.Scene;
        int swapChainImageIndex = renderingContext.CurrentSwapChainImageIndex;
        
        var softShadowRenderingProvider = renderingContext.ShadowRenderingProvider;
        if (softShadowRenderingProvider is null)
            return;
        
        // Vulkan takes offset arrays by pointer, so this local supplies the address of a single
        // zero offset.
        ulong zeroOffset = 0;

        int vertexBuffersChangesCount = 0;
        int indexBuffersChangesCount = 0;
        int descriptorSetChangesCount = 0;
        int pushConstantsChangesCount = 0;

        int drawCallsCount = 0;
        int drawnIndicesCount = 0;
        int drawnVerticesCount = 0;

        // -1 never equals a valid index, so the first item with a matrix index always pushes it.
        // The Null starting buffers likewise force the first bind of any non-null buffer.
        int previousMatrixIndex = -1;
        Buffer previousVertexBuffer = Buffer.Null;
        Buffer previousIndexBuffer = Buffer.Null;
        Buffer previousInstanceBuffer = Buffer.Null;
        DescriptorSet previousMatricesDescriptorSet = DescriptorSet.Null;

        bool previousWithInstancing = false;

        // The non-instanced pipeline is bound before the loop to match previousWithInstancing =
        // false. The returned layout is used for the descriptor-set and push-constant commands.
        var currentPipelineLayout = softShadowRenderingProvider.BindShadowPipeline(renderingContext, shadowCommandBuffer, previousWithInstancing);

        // Render all objects
        foreach (RenderingLayer renderingLayer in scene.RenderingLayers)
        {
            int objectsCount = renderingLayer.Count;

            if (renderingLayer.Count == 0)
                continue;
            
            if (FilterRenderingLayersFunction is not null)
            {
                if (!FilterRenderingLayersFunction(renderingLayer))
                    continue;
            }
            else if (!renderBackgroundRenderingLayer && ReferenceEquals(renderingLayer, scene.BackgroundRenderingLayer)
                     || !renderOverlayRenderingLayer && ReferenceEquals(renderingLayer, scene.OverlayRenderingLayer)
                     || !renderLineGeometryRenderingLayer && ReferenceEquals(renderingLayer, scene.LineGeometryRenderingLayer))
            {
                continue;
            }
            
            for (int i = 0; i < objectsCount; i++)
            {
                var renderingItem = renderingLayer.GetRenderingItemAt(i);
                // Hidden items are skipped before any state change, so they neither bind buffers
                // nor count as draws.
                if ((renderingItem.Flags & RenderingItemFlags.IsHidden) != 0)
                    continue;
                
                var vertexBuffer = renderingItem.VertexBuffer;
                
                if (previousVertexBuffer != vertexBuffer)
                {
                    vk.CmdBindVertexBuffers(shadowCommandBuffer, 0, 1, &vertexBuffer, &zeroOffset);
                    
                    previousVertexBuffer = vertexBuffer;
                    vertexBuffersChangesCount++;
                }

                var indexBuffer = renderingItem.IndexBuffer;
                if (previousIndexBuffer != indexBuffer)
                {
                    // The previous value is updated even when the new buffer is null. A later item
                    // using the earlier buffer therefore binds it again, and null selects CmdDraw
                    // below.
                    previousIndexBuffer = indexBuffer;

                    if (indexBuffer.IsNotNull())
                    {
                        vk.CmdBindIndexBuffer(shadowCommandBuffer, indexBuffer, 0, renderingItem.IndexBufferType);
                        indexBuffersChangesCount++;
                    }
                }

                uint instanceCount = renderingItem.InstanceCount;

                // Items with one instance use the non-instanced pipeline. For more, the first
                // additional vertex buffer is bound at binding 1 when it differs from the last
                // instance buffer bound.
                bool withInstancing = instanceCount > 1;
                var instancingBuffers = renderingItem.AdditionalVertexBuffers;

                if (withInstancing && instancingBuffers is not null && instancingBuffers.Length > 0 && previousInstanceBuffer != instancingBuffers[0])
                {
                    vertexBuffer = instancingBuffers[0];
                    if (vertexBuffer.IsNotNull())
                    {
                        vk.CmdBindVertexBuffers(shadowCommandBuffer, 1, 1, &vertexBuffer, &zeroOffset);

                        previousInstanceBuffer = vertexBuffer;
                        vertexBuffersChangesCount++;
                    }
                }

                // The layout returned here replaces currentPipelineLayout for the descriptor-set
                // and push-constant commands that follow.
                if (withInstancing != previousWithInstancing)
                {
                    // Bind new PipelineLayout with or without support for instancing
                    currentPipelineLayout = softShadowRenderingProvider.BindShadowPipeline(renderingContext, shadowCommandBuffer, withInstancing);

                    previousWithInstancing = withInstancing;
                }

                var matricesDescriptorSets = renderingItem.MatricesDescriptorSets;
                if (matricesDescriptorSets is not null)
                {
                    // There is one descriptor set per swap-chain image; the one for the current
                    // image index is bound as set 2. Items without MatricesDescriptorSets bind no
                    // set and push no matrix index.
                    var descriptorSet = matricesDescriptorSets[swapChainImageIndex];
                    if (previousMatricesDescriptorSet != descriptorSet)
                    {
                        vk.CmdBindDescriptorSets(shadowCommandBuffer, PipelineBindPoint.Graphics, currentPipelineLayout,
                                                 firstSet: 2, descriptorSetCount: 1, &descriptorSet, 0, null);

                        previousMatricesDescriptorSet = descriptorSet;

                        descriptorSetChangesCount++;
                    }

                    int matrixIndex = renderingItem.MatrixIndex;
                    // The matrix index is pushed as a 4-byte int at offset 0 for the vertex stage;
                    // negative values are not pushed, leaving the previous index in place.
                    if (matrixIndex >= 0 && previousMatrixIndex != matrixIndex)
                    {
                        vk.CmdPushConstants(shadowCommandBuffer, currentPipelineLayout, ShaderStageFlags.Vertex, offset: 0, 4, &matrixIndex);

                        previousMatrixIndex = matrixIndex;

                        pushConstantsChangesCount++;
                    }
                }

                uint vertexCount = renderingItem.VertexCount;
                uint indexCount = renderingItem.IndexCount;

                // A custom action replaces the built-in draw call but is still counted in the
                // statistics below with the item's counts.
                if (renderingItem.CustomRenderAction is not null)
                {
                    renderingItem.CustomRenderAction(renderingContext, shadowCommandBuffer, renderingItem);
                }
                else
                {
                    // Issue draw call
                    if (indexBuffer.IsNotNull())
                        vk.CmdDrawIndexed(shadowCommandBuffer, indexCount, instanceCount, renderingItem.FirstIndex, renderingItem.VertexOffset, renderingItem.FirstInstance);
                    else
                        vk.CmdDraw(shadowCommandBuffer, vertexCount, instanceCount, (uint)renderingItem.VertexOffset, renderingItem.FirstInstance);
                }

                
                drawCallsCount++;
                // For example, 36 indices drawn with 10 instances adds 360.
                drawnIndicesCount += (int)(indexCount * instanceCount); // Not exact when not using indices buffer
                drawnVerticesCount += (int)(vertexCount * instanceCount);
            }
        }

        // Totals are added to the context only when a statistics object exists; otherwise the
        // local counts are discarded.
        if (renderingContext.RenderingStatistics is not null)
        {
            renderingContext.DrawCallsCount        += drawCallsCount;
            renderingContext.DrawnIndicesCount     += drawnIndicesCount;
            renderingContext.DrawnVerticesCount    += drawnVerticesCount;
            renderingContext.VertexBuffersChangesCount += vertexBuffersChangesCount;
            renderingContext.IndexBuffersChangesCount += indexBuffersChangesCount;
            renderingContext.DescriptorSetChangesCount += descriptorSetChangesCount;
            renderingContext.PushConstantsChangesCount += pushConstantsChangesCount;
        }
    }
}
