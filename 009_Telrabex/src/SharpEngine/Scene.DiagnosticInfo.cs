/*
 * Builds human-readable diagnostic text for a Scene: a dump of its rendering layers and the
 * rendering items queued in them, and a report of the memory used by its matrix block pool.
 * GetRenderingLayersInfo writes everything into one StringBuilder in two optional passes. The
 * overview pass lists one aligned line per layer. The items pass then walks the same layer list
 * and writes one line per rendering item, covering geometry counts, buffer and material indices,
 * flags, the owning scene node and optionally native Vulkan handles. Sprite layers from the scene
 * and from every scene view are added to the layer list only during the overview pass, so they
 * appear in the items pass only when showOverview is true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
namespace Telrabex.SharpEngine
{
    /// <summary>
    /// The Scene object represents a single (independent) 3D scene.
    /// </summary>
    public partial class Scene : ComponentBase, ICacheProvider, IDisposable
    {
        /// <summary>
        /// Gets a string that is prepared dump of all RenderingLayers and the RenderingItems in these rendering layers.
        /// <para>
        /// Dumping all rendering items might get quite large and therefore this method has optional parameters to controle how much information will be added to the dumb is returned.
        /// </para>
        /// <para>
        /// This method can be used to see what items will be rendered in the Draw method.
        /// </para>
        /// </summary>
        /// <param name="showSortedRenderingItems">true to show RenderingItems in the sorted order; false to show RenderingItems in the order they were added to the RenderingLayer.</param>
        /// <param name="dumpEmptyRenderingLayers">true to dump also rendering layers that do not have any items; false to dump only non empty rendering layers</param>
        /// <param name="showOverview">true to show overview of all rendering layers before the list of all RenderingItems</param>
        /// <param name="showItemsInQueue">true to show all items in all rendering layers</param>
        /// <param name="showParentSceneNodeInfo">true to show information about the owner SceneNode in the rendering layers</param>
        /// <param name="showParentSceneNodeDetails">true to show all SceneNode parameters in the rendering layers</param>
        /// <param name="showSortedValue">true to show camera distance or state used for sorting of rendering layers.</param>
        /// <param name="showNativeHandles">true to show VulkanNative handles for multiple Vulkan object used for rendering</param>
        /// <param name="showSpritesRenderingLayers">true to add also BackgroundSpritesRenderingLayer and OverlaySpritesRenderingLayer to the dump</param>
        /// <param name="camera">Optional ICamera that is used to calculate the distance of the rendering items to the camera.</param>
        public string GetRenderingLayersInfo(bool showSortedRenderingItems = true,
                                             bool dumpEmptyRenderingLayers = true,
                                             bool showOverview = true, bool showItemsInQueue = true,
                                             bool showParentSceneNodeInfo = true,
                                             bool showParentSceneNodeDetails = false,
                                             bool showSortedValue = false,
                                             bool showNativeHandles = false,
                                             bool showSpritesRenderingLayers = true,
                                             ICamera camera = null)
        {
            // A single builder collects the whole dump, so every section below appends to the same
            // text in the order it is written.
            var sb = new StringBuilder();

            // The flag names and values are read once, outside the loops, and are indexed in
            // parallel later; Enum.GetNames and Enum.GetValues return their entries in the same
            // order.
            var renderingItemsFlagsNames = Enum.GetNames(typeof(RenderingItemFlags));
            var renderingItemsFlags      = Enum.GetValues(typeof(RenderingItemFlags));

            // Copying RenderingLayers into a new list lets the sprite layers be appended for the
            // dump without changing the scene's own collection.
            var allRenderingLayers = new List<RenderingLayer>(RenderingLayers);

            if (showOverview)
            {
                // Sprite layers are added only when they exist and hold at least one item, so
                // empty sprite layers never appear even when dumpEmptyRenderingLayers is true.
                if (showSpritesRenderingLayers)
                {
                    if (BackgroundSpritesRenderingLayer != null && BackgroundSpritesRenderingLayer.Count > 0)
                        allRenderingLayers.Add(BackgroundSpritesRenderingLayer);

                    if (OverlaySpritesRenderingLayer != null && OverlaySpritesRenderingLayer.Count > 0)
                        allRenderingLayers.Add(OverlaySpritesRenderingLayer);


                    // The sceneViews collection is enumerated under a lock on itself, and each
                    // view contributes its own background and overlay sprite layers after the
                    // scene's ones.
                    lock (sceneViews)
                    {
                        foreach (var sceneView in sceneViews)
                        {
                            if (sceneView.BackgroundSpritesRenderingLayer != null && sceneView.BackgroundSpritesRenderingLayer.Count > 0)
                                allRenderingLayers.Add(sceneView.BackgroundSpritesRenderingLayer);

                            if (sceneView.OverlaySpritesRenderingLayer != null && sceneView.OverlaySpritesRenderingLayer.Count > 0)
                                allRenderingLayers.Add(sceneView.OverlaySpritesRenderingLayer);
                        }
                    }
                }


                sb.AppendLine("RenderingLayers:");

                // Column widths come from the longest layer name and the widest item count. For
                // example, names "Opaque" and "Transparent" pad every name to 12 characters
                // including the colon, and counts 5 and 120 give a count width of 3.
                var maxLayerNameLength = allRenderingLayers.Max(l => l.Name.Length);
                var maxCountLength     = allRenderingLayers.Max(l => l.Count.ToString().Length);

                foreach (var renderingLayer in allRenderingLayers)
                {
                    var countString = renderingLayer.Count.ToString();

                    // The name plus colon is left-aligned in the name column, and the count is
                    // followed by enough spaces to fill the count width plus one. With width 3,
                    // "5" gets three trailing spaces and "120" gets one, so the flag words start
                    // in the same column.
                    sb.AppendFormat("{0} {1}{2}", (renderingLayer.Name + ":").PadRight(maxLayerNameLength + 1),
                        countString, new string(' ', maxCountLength + 1 - countString.Length));

                    if (!renderingLayer.IsRenderingEnabled)
                        sb.Append("disabled ");

                    if (renderingLayer.ContainsTransparentObjects)
                        sb.Append("Transparent ");

                    if (renderingLayer.AllowedEffectType != null)
                        sb.Append("AllowedEffectType=").Append(renderingLayer.AllowedEffectType.Name);

                    if (renderingLayer.ClearDepthStencilBufferBeforeRendering)
                        sb.Append("ClearDepth ");

                    if (renderingLayer.ClearDepthStencilBufferAfterRendering)
                        sb.Append("ClearAfterRender ");

                    // Only layers that implement ISortedRenderingLayer report their sorting type
                    // and whether sorting is switched on.
                    if (renderingLayer is ISortedRenderingLayer sortedRenderingLayer)
                        sb.Append("SortTypes=").Append(sortedRenderingLayer.SortingType).Append(" IsSortingEnabled=").Append(sortedRenderingLayer.IsSortingEnabled);

                    if (renderingLayer.CustomCamera != null)
                    {
                        sb.Append("CustomCamera=").Append(renderingLayer.CustomCamera.GetType().Name);

                        if (renderingLayer.CustomCamera.Name != null)
                            sb.Append(" (Name=").Append(renderingLayer.CustomCamera.Name).Append(")");
                    }

                    sb.AppendLine();
                }
            }

            if (showItemsInQueue)
            {
                if (showOverview)
                    sb.AppendLine();

                sb.AppendLine("RenderingLayers rendering items:");

                // Without a camera the position is the origin, so any camera distance printed
                // below is the distance from the world origin.
                var cameraPosition = (camera == null) ? System.Numerics.Vector3.Zero : camera.GetCameraPosition();

                foreach (var renderingLayer in allRenderingLayers)
                {
                    // An empty layer is skipped when the overview already listed it, or when empty
                    // layers are not wanted. Only with showOverview false and
                    // dumpEmptyRenderingLayers true does an empty layer get a header such as "Name
                    // 0:" with no item lines.
                    if (renderingLayer.Count == 0 && (showOverview || !dumpEmptyRenderingLayers))
                        continue;

                    // When showOverview is true we have already contains all the information and there is no need to call ToString() for each RenderingLayer indivudually
                    var sortedRenderingLayer = renderingLayer as ISortedRenderingLayer;

                    // With the overview shown, the header is just the name after a blank line,
                    // because the count and settings were already printed; otherwise the count
                    // follows the name.
                    if (showOverview)
                    {
                        sb.AppendLine().Append(renderingLayer.Name);
                    }
                    else
                    {
                        sb.AppendFormat("{0} {1}", renderingLayer.Name, renderingLayer.Count);
                    }

                    if (sortedRenderingLayer != null && !sortedRenderingLayer.IsSortingEnabled)
                        sb.Append(" (not sorted)");

                    sb.AppendLine(":");


                    IEnumerable<RenderingItem> itemsToScan;
                    List<RenderingItem> unsortedRenderingItems;

                    bool onlyFewItems;

                    // Asking for unsorted output on a sorted layer scans the layer's unsorted
                    // items. It also copies the layer's own enumeration, which is the order used
                    // when showSortedRenderingItems is true, so each unsorted item can be shown
                    // with its position in that order.
                    if (sortedRenderingLayer != null && !showSortedRenderingItems)
                    {
                        itemsToScan = sortedRenderingLayer.GetUnsortedItems();
                        unsortedRenderingItems = renderingLayer.ToList();

                        onlyFewItems = true;
                    }
                    else
                    {
                        // In every other case the layer is enumerated directly and no position
                        // lookup is done.
                        itemsToScan = renderingLayer;
                        unsortedRenderingItems = null;

                        onlyFewItems = false;
                    }

                    var index = 0;

                    foreach (var renderingItem in itemsToScan)
                    {
                        // The builder length before the line starts is kept so the padding below
                        // can measure how many characters this line already has.
                        var startPosition = sb.Length;

                        sb.AppendFormat("  {0}: ", index);

                        // If this is a SpriteBatch, then we can get the Name through it

                        var spriteBatch = renderingItem.Tag as SpriteBatch;
                        // A SpriteBatch name is printed only when the item's Tag is a SpriteBatch
                        // and that batch has a non-null name.
                        if (spriteBatch?.Name != null)
                            sb.Append("SpriteBatch: ").Append(spriteBatch.Name).Append(" ");
                        
                        if (onlyFewItems && unsortedRenderingItems != null)
                        {
                            // The position is found by a linear search of the copied list for each
                            // item, and List.IndexOf gives -1 when the item is not there.
                            var unsortedIndex = unsortedRenderingItems.IndexOf(renderingItem);

                            sb.AppendFormat("(i {0}) ", unsortedIndex);

                            int pad;

                            // The target column grows by two characters per extra digit of the
                            // item count. For example, with 50 items the pad is 22; a line "  3:
                            // (i 12) " has 12 characters, so 10 spaces are appended. A line
                            // already at or past the target gets no padding.
                            if (unsortedRenderingItems.Count > 1000)
                                pad = 26;
                            else if (unsortedRenderingItems.Count > 100)
                                pad = 24;
                            else if (unsortedRenderingItems.Count > 10)
                                pad = 22;
                            else
                                pad = 20;

                            var paddingLength = pad - (sb.Length - startPosition);
                            if (paddingLength > 0)
                                sb.Append(' ', paddingLength);
                        }

                        // try to get the exact sorting value
                        if (sortedRenderingLayer != null)
                        {
                            // For camera-distance sorting the world bounding-box centre is always
                            // printed, and the distance from that centre to cameraPosition is
                            // added on request. For other sort types only StateSortValue is shown,
                            // and only when showSortedValue is true.
                            if (sortedRenderingLayer.SortingType == SortedRenderingLayer.RenderingLayerSortTypes.CameraDistance)
                            {
                                sb.AppendFormat("wc: {0}", renderingItem.WorldBoundingBox.GetCenterPosition());
                            
                                if (showSortedValue)
                                    sb.AppendFormat(" camD: {0}", (renderingItem.WorldBoundingBox.GetCenterPosition() - cameraPosition).Length());
                            }
                            else if (showSortedValue)
                            {
                                sb.AppendFormat(" state SortValue: {0}", renderingItem.StateSortValue);
                            }
                        }

                        // An indexed item reports only its IndexCount; VertexCount is printed only
                        // when there are no indices and it is positive.
                        if (renderingItem.IndexCount > 0)
                            sb.AppendFormat(" IndexCount: {0}", renderingItem.IndexCount);
                        else if (renderingItem.VertexCount > 0)
                            sb.AppendFormat(" VertexCount: {0}", renderingItem.VertexCount);

                        if (renderingItem.EffectTechnique != null)
                            sb.Append(renderingItem.EffectTechnique.Name).Append(" ");


                        // Draw offsets and instance data are printed only when they differ from
                        // the defaults (zero offsets, a single instance), and FirstInstance is
                        // shown only together with an instance count above one.
                        if (renderingItem.FirstIndex > 0)
                            sb.Append(" FirstIndex: ").AppendFormat($"{renderingItem.FirstIndex} ");
                        
                        if (renderingItem.InstanceCount > 1)
                        {
                            sb.Append(" Instances: ").AppendFormat($"{renderingItem.InstanceCount} ");

                            if (renderingItem.FirstInstance > 0)
                                sb.Append(" FirstInstance: ").AppendFormat($"{renderingItem.FirstInstance} ");
                        }

                        if (renderingItem.VertexOffset > 0)
                            sb.Append(" VertexOffset: ").AppendFormat($"{renderingItem.VertexOffset} ");

                        var itemSceneNode = renderingItem.ParentSceneNode;
                        
                        if (itemSceneNode != null)
                        {
                            sb.AppendFormat(" InputAssembly.BufferIndex={0} Matrix={1} ", itemSceneNode.MatrixBlockIndex, renderingItem.MatrixIndex);

                            // The item's MaterialIndex is compared with the node's front material
                            // and then its back material to tell which of them this item draws
                            // with. When neither matches, only the raw material index is printed.
                            if (itemSceneNode is IMaterialNode materialNode && materialNode.Material != null && materialNode.Material.MaterialIndex == renderingItem.MaterialIndex)
                            {
                                sb.AppendFormat(" MaterialBlockIndex={0} Matrix={1} ", materialNode.Material.MaterialBlockIndex, renderingItem.MatrixIndex);
                            }
                            else if (itemSceneNode is IBackMaterialNode backMaterialNode && backMaterialNode.BackMaterial != null && backMaterialNode.BackMaterial.MaterialIndex == renderingItem.MaterialIndex)
                            {
                                sb.AppendFormat(" (BackMaterial)MaterialBlockIndex={0} Matrix={1} ", backMaterialNode.BackMaterial.MaterialBlockIndex, renderingItem.MatrixIndex);
                            }
                            else
                            {
                                sb.AppendFormat(" Material={0} ", renderingItem.MaterialIndex);
                            }
                        }
                        else
                        {
                            sb.AppendFormat(" InputAssembly.BufferIndex={0} Material={1} ", 
                                renderingItem.MatrixIndex, renderingItem.MaterialIndex);
                        }

                        // RenderingFlags
                        var flags = renderingItem.Flags;
                        // Each defined flag value is tested with a bitwise AND. A zero-valued
                        // member never matches, and a multi-bit member is printed when it shares
                        // any bit with the item's flags.
                        if (flags != RenderingItemFlags.None)
                        {
                            for (var i = 0; i < renderingItemsFlags.Length; i++)
                            {
                                if ((flags & (RenderingItemFlags)renderingItemsFlags.GetValue(i)) != 0)
                                    sb.Append(renderingItemsFlagsNames[i]).Append(' ');
                            }
                        }

                        // SceneNode info
                        if (itemSceneNode != null && showParentSceneNodeInfo)
                        {
                            sb.Append("SceneNode=");
                            if (showParentSceneNodeDetails)
                            {
                                itemSceneNode.GetOverviewText(sb, false, false, true, true, true, false, false, false, false);
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(itemSceneNode.Name))
                                    sb.AppendFormat("{0} \"{2}\" ({1})", itemSceneNode.GetType().Name, itemSceneNode.Id, itemSceneNode.Name);
                                else
                                    sb.AppendFormat("{0} ({1})", itemSceneNode.GetType().Name, itemSceneNode.Id);
                            }
                        }

                        // Native handles are written in hexadecimal. The pipeline handle is
                        // printed only for StandardEffectTechnique, and descriptor sets only when
                        // their arrays are present, joined as a comma-separated list.
                        if (showNativeHandles)
                        {
                            sb.AppendFormat(" Handles: buffers:({0:X}, {1:X})", renderingItem.VertexBuffer.Handle, renderingItem.IndexBuffer.Handle);
                            
                            var effect = renderingItem.EffectTechnique as StandardEffectTechnique;
                            if (effect != null)
                                sb.AppendFormat(" pipeline: ({0:X})", effect.Pipeline.Handle);

                            if (renderingItem.MatricesDescriptorSets != null)
                                sb.Append(" world DescriptorSet: ").Append(string.Join(", ", renderingItem.MatricesDescriptorSets.Select(d => d.Handle.ToString("X")))).Append(" ");

                            if (renderingItem.MaterialDescriptorSets != null)
                                sb.Append(" material DescriptorSet: ").Append(string.Join(", ", renderingItem.MaterialDescriptorSets.Select(d => d.Handle.ToString("X")))).Append(" ");
                        }

                        sb.AppendLine();

                        index++;
                    }
                }

                // The camera position is appended once, after all layers, and without a trailing
                // line break.
                if (showSortedValue && camera != null)
                    sb.AppendFormat(" cameraPosition: {0}", cameraPosition);
            }

            // The placeholder message is written only when nothing else was, which happens when
            // both the overview and the item list are turned off.
            if (!dumpEmptyRenderingLayers)
            {
                if (sb.Length == 0)
                    sb.AppendFormat("All {0} RenderingLayer(s) do not have any items", allRenderingLayers.Count);
            }

            return sb.ToString();
        }


        /// <summary>
        /// GetSceneMemoryInfo returns a string that contains information how much memory the Scene object needs (both on GPU and CPU).
        /// </summary>
        /// <param name="dumpBlockUsageTable">true to dump how each block from the pool is used (by what object); false to dump only info about memory usage</param>
        /// <returns>string</returns>
        public string GetSceneMemoryInfo(bool dumpBlockUsageTable = true)
        {
            var sb = new StringBuilder();
            // When there is no matrix block pool, nothing is appended and the method returns an
            // empty string; otherwise the pool writes its own memory summary and, if requested,
            // its per-block usage table.
            matrixBlockPool?.AddMemoryBlocksInfo(sb, dumpBlockUsageTable);

            return sb.ToString();
        }
    }
}
