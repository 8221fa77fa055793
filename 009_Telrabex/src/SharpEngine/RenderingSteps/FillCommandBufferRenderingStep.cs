/*
 * Records the draw commands of one rendering layer into a Vulkan command buffer, as a shared base
 * for rendering steps. RenderRenderingLayer swaps in the layer's custom scene descriptor set and
 * viewport if it has them, renders each visible item, then restores both, so later layers see the
 * original state. A fast path with plain index loops runs when there is no override technique, no
 * filter, no depth-stencil clear and no trace logging. Otherwise a slower loop applies the filter
 * and the override, and clears depth-stencil before or after the items. The whole step time is
 * reported as command buffer recording time.
 */
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.RenderingSteps;

public abstract class FillCommandBufferRenderingStep : RenderingStep
{
    private static readonly string ClassName = typeof(FillCommandBufferRenderingStep).FullName;

    /// <summary>
    /// When set, this technique renders every visible item that passes the filter instead of the
    /// item's own technique. It is notified once before and once after the item loop.
    /// </summary>
    protected Telrabex.SharpEngine.Effects.CustomEffectTechnique? overrideEffectTechnique;
    /// <summary>
    /// Visible items for which this returns false are skipped. It is only evaluated in the slower
    /// path, because a non-null filter forces that path.
    /// </summary>
    protected Func<RenderingItem, bool>? filterObjectsFunction;

    protected FillCommandBufferRenderingStep(SceneView sceneView, string name, string? description = null)
        : base(sceneView, name, description)
    {
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected void RenderRenderingLayer(CommandBuffer commandBuffer, RenderingLayer renderingLayer, RenderingContext renderingContext)
    {
        // A dirty sort order only logs a warning; the layer still renders, but the fast path then
        // falls back to the layer's unsorted GetRenderingItemAt order.
        var sortedRenderingLayer = renderingLayer as SortedRenderingLayer;
        if (sortedRenderingLayer != null && sortedRenderingLayer.IsSortOrderDirty)
            Log.Warn?.Write(ClassName, Id, $"SortedRenderingLayer {renderingLayer.Name} was not updated!");


        // While tracing is enabled, only the layer named "VKVG" is rendered. Every other layer
        // returns here before any descriptor set or viewport is changed, so there is nothing to
        // restore.
        if (VulkanInstance.isTracingEnabled && renderingLayer.Name != "VKVG")
            return;

        int renderingLayerCount = renderingLayer.Count;


        // Use custom Scene UBO - common per rendering layer - set to Scene descriptor set
        DescriptorSet sceneDescriptorSet;
        // The previous descriptor set is saved so it can be restored at the end. Otherwise
        // sceneDescriptorSet stays Null, and the restore step is skipped.
        if (renderingLayer.CustomCamera != null || renderingLayer.CustomAmbientLightColor != null)
        {
            sceneDescriptorSet = renderingContext.SceneDescriptorSet;
            renderingContext.SceneDescriptorSet = renderingLayer.GetCustomSceneDescriptorSet(renderingContext); // Will create or update custom descriptor set
        }
        else
        {
            sceneDescriptorSet = DescriptorSet.Null;
        }


        // Change current viewport
        Viewport originalViewport;
        
        // The viewport is scaled before use. A relative viewport (0.5, 0, 0.5, 1) on a 1920x1080
        // context becomes X=960, Width=960, Height=1080. An absolute viewport (10, 10, 100, 100)
        // with SupersamplingFactor 2 becomes (20, 20, 200, 200).
        if (renderingLayer.CustomViewport != null)
        {
            originalViewport = renderingContext.CurrentViewport;

            var viewport = renderingLayer.CustomViewport.Value;
            float widthFactor;
            float heightFactor;

            if (renderingLayer.IsCustomViewportInRelativeValues)
            {
                widthFactor  = renderingContext.Width;
                heightFactor = renderingContext.Height;
            }
            else
            {
                widthFactor  = renderingContext.SupersamplingFactor;
                heightFactor = widthFactor;
            }

            // Update custom viewport if SupersamplingFactor is not 1.0:
            viewport = new Viewport(viewport.X * widthFactor, viewport.Y * heightFactor, viewport.Width * widthFactor, viewport.Height * heightFactor, viewport.MinDepth, viewport.MaxDepth);

            // Negative width and height reduce the scene's viewport size
            if (viewport.Width < 0) viewport.Width += renderingContext.Width;
            // The negative value is scaled first and then added to the size. With factor 1 and
            // width 1920, Width -100 gives 1820.
            if (viewport.Height < 0) viewport.Height += renderingContext.Height;

            renderingContext.GpuDevice.SetViewport(renderingContext, commandBuffer, viewport, true);
        }
        else
        {
            // This value is only a placeholder; the viewport is restored at the end only when
            // CustomViewport is non-null.
            originalViewport = new Viewport();
        }


        // Render objects - make sure we do not allocate any objects here (LINQ or foreach)


        if (overrideEffectTechnique == null && filterObjectsFunction == null && !renderingLayer.ClearDepthStencilBufferBeforeRendering && !renderingLayer.ClearDepthStencilBufferAfterRendering && !Log.IsTrace)
        {
            // Items without a technique are only flagged here and reported after the loop, so the
            // hot loop does no logging.
            bool hasNullEffectTechnique = false;

            if (sortedRenderingLayer != null && !sortedRenderingLayer.IsSortOrderDirty)
            {
                // When sorting is enabled, items come in sorted order; otherwise they come in the
                // layer's own order. Hidden items are skipped in both cases.
                if (sortedRenderingLayer.IsSortingEnabled)
                {
                    for (int i = 0; i < renderingLayerCount; i++)
                    {
                        RenderingItem renderingItem = sortedRenderingLayer.GetSortedRenderingItemAt(i);

                        if ((renderingItem.Flags & RenderingItemFlags.IsHidden) == 0)
                        {
                            var effectTechnique = renderingItem.EffectTechnique; // To increase performance EffectTechniques is checked in Finish method
                            if (effectTechnique != null)
                                effectTechnique.Render(commandBuffer, renderingItem, renderingContext);
                            else
                                hasNullEffectTechnique = true;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < renderingLayerCount; i++)
                    {
                        RenderingItem renderingItem = sortedRenderingLayer.GetRenderingItemAt(i);

                        if ((renderingItem.Flags & RenderingItemFlags.IsHidden) == 0)
                        {
                            var effectTechnique = renderingItem.EffectTechnique; // To increase performance EffectTechniques is checked in Finish method
                            if (effectTechnique != null)
                                effectTechnique.Render(commandBuffer, renderingItem, renderingContext);
                            else
                                hasNullEffectTechnique = true;
                        }
                    }
                }
            }
            else
            {
                // This path is taken for plain layers and for sorted layers whose sort order is
                // dirty.
                for (int i = 0; i < renderingLayerCount; i++)
                {
                    RenderingItem renderingItem = renderingLayer.GetRenderingItemAt(i);

                    if ((renderingItem.Flags & RenderingItemFlags.IsHidden) == 0)
                    {
                        var effectTechnique = renderingItem.EffectTechnique; // To increase performance EffectTechniques is checked in Finish method
                        if (effectTechnique != null)
                            effectTechnique.Render(commandBuffer, renderingItem, renderingContext);
                        else
                            hasNullEffectTechnique = true;
                    }
                }
            }

            // This second pass checks every item through the indexer, including hidden items. The
            // logged index is the layer index, not the sorted position.
            if (hasNullEffectTechnique && Log.IsWarn)
            {
                // We still loop in a for loop to log information what objects have no effect
                for (int i = 0; i < renderingLayerCount; i++)
                {
                    if (renderingLayer[i].EffectTechnique == null)
                        Log.Warn?.Write(ClassName, Id, $"RenderingItem {i} has no EffectTechnique");
                }
            }
        }
        else
        {
            // Slower solution if we need to check filterObjectsFunction or overrideEffectTechnique or see debug information

            if (renderingLayer.ClearDepthStencilBufferBeforeRendering && renderingLayerCount > 0)
                ClearDepthStencil(commandBuffer, renderingContext);

            // The override technique is told about the step before the loop and after it, even
            // when no item is visible or passes the filter.
            if (overrideEffectTechnique != null)
                overrideEffectTechnique.OnBeforeRunningRenderingStep(this, renderingContext);


            for (int i = 0; i < renderingLayerCount; i++)
            {
                RenderingItem renderingItem = renderingLayer[i];

                if ((renderingItem.Flags & RenderingItemFlags.IsHidden) == 0)
                {
                    // The filter runs only on visible items. When set, the override technique
                    // takes precedence over the item's own technique.
                    if ((filterObjectsFunction == null || filterObjectsFunction(renderingItem)))
                    {
                        if (overrideEffectTechnique != null)
                            overrideEffectTechnique.Render(commandBuffer, renderingItem, renderingContext);
                        else if (renderingItem.EffectTechnique != null)
                            renderingItem.EffectTechnique.Render(commandBuffer, renderingItem, renderingContext);
                        else
                            Log.Warn?.Write(ClassName, Id, $"RenderingItem {i} has no EffectTechnique");
                    }
                }
            }
                

            if (overrideEffectTechnique != null)
                overrideEffectTechnique.OnAfterRunningRenderingStep(this, renderingContext);

            // The clear after rendering, like the one before, happens only if the layer has at
            // least one item.
            if (renderingLayer.ClearDepthStencilBufferAfterRendering && renderingLayerCount > 0)
                ClearDepthStencil(commandBuffer, renderingContext);
        }



        // Restore original viewport and SceneDescriptorSet
        if (sceneDescriptorSet.IsNotNull())
            renderingContext.SceneDescriptorSet = sceneDescriptorSet;

        if (renderingLayer.CustomViewport != null)
            renderingContext.GpuDevice.SetViewport(renderingContext, commandBuffer, originalViewport, false);
    }


    /// <summary>
    /// Clears depth to 1.0 and stencil to 0 over the full extent of the depth-stencil image, using
    /// the aspects derived from its format. The color value has no effect for these aspects.
    /// CmdClearAttachments must be recorded inside an active render pass. If there is no
    /// depth-stencil image, nothing is recorded.
    /// </summary>
    private unsafe void ClearDepthStencil(CommandBuffer commandBuffer, RenderingContext renderingContext)
    {
        var depthStencilImage = renderingContext.DepthStencilImage;
        if (depthStencilImage == null)
            return;


        var depthImageAspects = GpuImage.GetImageAspectFlags(depthStencilImage.ImageCreateInfo.Format);
        var clearAttachment = new ClearAttachment()
                              {
                                  AspectMask = depthImageAspects,
                                  ClearValue = new ClearValue()
                                               {
                                                   Color        = new ClearColorValue(0, 0, 0, 0),
                                                   DepthStencil = new(1.0f, 0)
                                               },
                              };

        var renderArea = new ClearRect()
                         {
                             Rect = new Rect2D(new Offset2D(0, 0), new Extent2D((uint)depthStencilImage.Width, (uint)depthStencilImage.Height)),
                             BaseArrayLayer = 0,
                             LayerCount = 1
                         };

        renderingContext.GpuDevice.Vk.CmdClearAttachments(commandBuffer, 1, &clearAttachment, 1, &renderArea);
    }

    /// <summary>
    /// The whole step duration counts as command buffer recording time, including the time spent in
    /// effect technique Render calls.
    /// </summary>
    public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
    {
        renderingStatistics.CommandBuffersRecordingTimeMs += stepExecutionTimeInMilliseconds;
    }
}
