/*
 * Records sprite rendering layers into the current primary command buffer using the inherited
 * RenderRenderingLayer. Background sprites, off by default, are recorded before overlay sprites,
 * and within each group the Scene's layer comes before the SceneView's. A layer is skipped when it
 * is missing or empty. It is also skipped when RenderOnlyWhenCommandBufferIsDirty is true and the
 * primary buffer is not dirty.
 */
using System;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;

namespace Telrabex.SharpEngine.RenderingSteps;

public sealed unsafe class RenderSpritesRenderingStep : FillCommandBufferRenderingStep
{
    public bool RenderBackgroundSprites { get; set; } = false;
    public bool RenderOverlaySprites { get; set; } = true;
    public bool RenderSceneSprites { get; set; } = true;
    public bool RenderSceneViewSprites { get; set; } = true;

    /// <summary>
    /// When false, the layers are recorded on every run regardless of the primary buffer's dirty
    /// state.
    /// </summary>
    public bool RenderOnlyWhenCommandBufferIsDirty { get; set; } = true;

    /// <summary>
    /// Writes the inherited filter field directly, without calling SceneView.NotifyChange as the
    /// filter setters of the other rendering steps do.
    /// </summary>
    public Func<RenderingItem, bool>? FilterSpritesFunction // It can be useful for debugging
    {
        get => filterObjectsFunction;
        set => filterObjectsFunction = value;
    }


    public RenderSpritesRenderingStep(SceneView sceneView, string name, string? description = null) 
        : base(sceneView, name, description) 
    {
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override bool OnRun(RenderingContext renderingContext)
    {
        var sceneView = renderingContext.SceneView;
        var scene = renderingContext.Scene;

        if (RenderBackgroundSprites)
        {
            // Scene background sprites
            if (RenderSceneSprites)
            {
                if (!RenderOnlyWhenCommandBufferIsDirty || renderingContext.IsPrimaryCommandBufferDirty)
                {
                    if (scene.BackgroundSpritesRenderingLayer is not null && scene.BackgroundSpritesRenderingLayer.Count > 0)
                        RenderRenderingLayer(renderingContext.CurrentPrimaryCommandBuffer, scene.BackgroundSpritesRenderingLayer, renderingContext);
                }
            }

            // SceneView background sprites
            if (RenderSceneViewSprites)
            {
                if (!RenderOnlyWhenCommandBufferIsDirty || renderingContext.IsPrimaryCommandBufferDirty)
                {
                    if (sceneView.BackgroundSpritesRenderingLayer is not null && sceneView.BackgroundSpritesRenderingLayer.Count > 0)
                        RenderRenderingLayer(renderingContext.CurrentPrimaryCommandBuffer, sceneView.BackgroundSpritesRenderingLayer, renderingContext);
                }
            }
        }

        if (RenderOverlaySprites)
        {
            // Scene overlay sprites
            if (RenderSceneSprites)
            {
                if (!RenderOnlyWhenCommandBufferIsDirty || renderingContext.IsPrimaryCommandBufferDirty)
                {
                    if (scene.OverlaySpritesRenderingLayer is not null && scene.OverlaySpritesRenderingLayer.Count > 0)
                        RenderRenderingLayer(renderingContext.CurrentPrimaryCommandBuffer, scene.OverlaySpritesRenderingLayer, renderingContext);
                }
            }

            // SceneView overlay sprites
            if (RenderSceneViewSprites)
            {
                if (!RenderOnlyWhenCommandBufferIsDirty || renderingContext.IsPrimaryCommandBufferDirty)
                {
                    if (sceneView.OverlaySpritesRenderingLayer is not null && sceneView.OverlaySpritesRenderingLayer.Count > 0)
                        RenderRenderingLayer(renderingContext.CurrentPrimaryCommandBuffer, sceneView.OverlaySpritesRenderingLayer, renderingContext);
                }
            }
        }

        // Reports success in every case, including when every layer was skipped.
        return true;
    }
}
