/*
 * Records draw commands for the scene's rendering layers into one command buffer per run. OnRun
 * writes into the scene frame command buffer while a frame command buffer is being recorded, and
 * into the current primary command buffer otherwise. It returns early when the chosen buffer is
 * not dirty. Layers come from CustomRenderingLayers when set, else from the scene, and each must
 * pass three checks before the inherited RenderRenderingLayer records it. The property setters
 * ignore unchanged values and otherwise call SceneView.NotifyChange with a dirty flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.RenderingSteps;

public sealed unsafe class RenderObjectsRenderingStep : FillCommandBufferRenderingStep
{
    private Func<RenderingLayer, bool>? filterRenderingLayersFunction;
    /// <summary>
    /// When non-null this list replaces the scene's layers entirely, so an empty list records
    /// nothing.
    /// </summary>
    private List<RenderingLayer>? customRenderingLayers;

    public CustomEffectTechnique? OverrideEffectTechnique
    {
        get => overrideEffectTechnique;
        set
        {
            if (overrideEffectTechnique == value)
                return;

            overrideEffectTechnique = value;
            SceneView.NotifyChange(SceneViewDirtyFlags.RenderingStepsChanged);
        }
    }

    // It can be useful for debugging
    public Func<RenderingItem, bool>? FilterObjectsFunction
    {
        get => filterObjectsFunction;
        set
        {
            if (filterObjectsFunction == value)
                return;

            filterObjectsFunction = value;
            SceneView.NotifyChange(SceneViewDirtyFlags.ObjectsFilterChanged);
        }
    }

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

    public List<RenderingLayer>? CustomRenderingLayers
    {
        get => customRenderingLayers;
        set
        {
            if (customRenderingLayers == value)
                return;

            customRenderingLayers = value;
            SceneView.NotifyChange(SceneViewDirtyFlags.ObjectsFilterChanged);
        }
    }

    private static readonly string ClassNameStr = typeof(RenderObjectsRenderingStep).FullName;


    public RenderObjectsRenderingStep(SceneView sceneView, string name = "RenderObjectsRenderingStep", string? description = null) 
        : base(sceneView, name, description) 
    {

    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override bool OnRun(RenderingContext renderingContext)
    {
        CommandBuffer targetCommandBuffer;
    
        if (renderingContext.IsRecordingFrameCommandBuffer)
        {
            // With a clean buffer nothing is recorded in this run, and the step still reports
            // success.
            if (!renderingContext.IsFrameCommandBufferDirty)
                return true;
    
            targetCommandBuffer = renderingContext.CurrentSceneFrameCommandBuffer;
        }
        else
        {
            if (!renderingContext.IsPrimaryCommandBufferDirty)
                return true;
    
            targetCommandBuffer = renderingContext.CurrentPrimaryCommandBuffer;
        }
    
        // The count is taken once from the same source the loop indexes. For example, a custom
        // list of 2 layers gives two iterations even if the scene has 5.
        int renderingLayerCount = CustomRenderingLayers?.Count ?? renderingContext.Scene.RenderingLayers.Count;

        for (int i = 0; i < renderingLayerCount; i++)
        {
            var renderingLayer = CustomRenderingLayers is not null
                                     ? CustomRenderingLayers[i]
                                     : renderingContext.Scene.RenderingLayers[i];

            if (renderingLayer.Count == 0)
                continue;
    
            if (FilterRenderingLayersFunction is not null && !FilterRenderingLayersFunction(renderingLayer))
                continue;

            // A layer bound to a SceneView is drawn only in that exact view, compared by
            // reference. A layer with no SceneViewSpecific is drawn in every view.
            if (renderingLayer.SceneViewSpecific is not null && !ReferenceEquals(renderingLayer.SceneViewSpecific, renderingContext.SceneView))
                continue;
    
            RenderRenderingLayer(targetCommandBuffer, renderingLayer, renderingContext);
        }

        // Reached only when the target buffer was dirty, and reported even when every layer was
        // skipped.
        renderingContext.RenderingStatistics?.ReportCommandBuffersRecorded();
        
        return true;
    }
}
