/*
 * Nested helpers for Scene. DelegateCache holds small methods that read one property of a
 * material, rendering layer or descriptor set, or reset a scene node. MaterialGrouper sorts
 * rendered nodes into lists in a shared dictionary, keyed by front or back material. Two
 * explicit-layout structs set the byte layout of per-object and per-light data. Callbacks holds
 * static delegate slots. The caller must set MaterialGrouper's flags and dictionary before calling
 * GroupByMaterial for each node.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine;

public partial class Scene : ComponentBase, ICacheProvider, IDisposable
{
    /// <summary>
    /// Stateless: each method reads only its argument, so one instance can serve every call.
    /// </summary>
    [Serializable]
    private sealed class DelegateCache
    {
        internal string MaterialName(Material material)
        {
            return material.Name ?? "";
        }

        internal long SelectMaterialId(Material material)
        {
            return material.Id;
        }

        internal long SelectMaterialSortId(Material material)
        {
            // Returns the same Id as SelectMaterialId, so sorting by it orders materials by Id.
            return material.Id;
        }

        internal int LayerNameLength(RenderingLayer renderingLayer)
        {
            return renderingLayer.Name.Length;
        }

        internal int LayerCountLength(RenderingLayer renderingLayer)
        {
            // Number of characters in Count's decimal text, e.g. 125 gives 3 and 0 gives 1.
            return renderingLayer.Count.ToString().Length;
        }

        internal string DescriptorSetHandleText(DescriptorSet descriptorSet)
        {
            // Prefixes the handle with a resource text and formats it with a resource format
            // string; both strings are looked up by number on every call.
            return ResourceStringDecryptor.Decrypt("", 61122) + descriptorSet.Handle.ToString(ResourceStringDecryptor.Decrypt("", 57469));
        }

        internal string DescriptorSetHandleKey(DescriptorSet descriptorSet)
        {
            return ResourceStringDecryptor.Decrypt("", 62384) + descriptorSet.Handle.ToString(ResourceStringDecryptor.Decrypt("", 59766));
        }

        internal void ResetSceneNode(SceneNode sceneNode)
        {
            // Rendering items are disposed first; then MatrixBlockIndex is set to -1, which is
            // never a valid array index, and the descriptor sets are dropped.
            sceneNode.DisposeRenderingItems();
            sceneNode.MatrixBlockIndex = -1;
            sceneNode.DescriptorSets = null;
        }
    }

    /// <summary>
    /// The caller sets these fields; MaterialNodes must be non-null whenever a flag is on and a
    /// node has a material, otherwise GroupByMaterial throws.
    /// </summary>
    private sealed class MaterialGrouper
    {
        public bool IncludeFrontMaterial;
        public Dictionary<Material, List<RenderedNode>> MaterialNodes;
        public bool IncludeBackMaterial;

        internal void GroupByMaterial(RenderedNode renderedNode)
        {
            if (IncludeFrontMaterial && renderedNode is IMaterialNode materialNode)
            {
                var material = materialNode.Material;
                if (material != null)
                {
                    // A missing key gets a new list, so the first node for a material creates its
                    // list and later nodes append to it.
                    if (!MaterialNodes.TryGetValue(material, out var nodes))
                    {
                        nodes = new List<RenderedNode>();
                        MaterialNodes[material] = nodes;
                    }

                    nodes.Add(renderedNode);
                }
            }

            // This is checked independently of the front material. If a node's front and back are
            // the same material object and both flags are set, the node is added twice to that one
            // list. If the materials differ, it appears in both lists.
            if (IncludeBackMaterial && renderedNode is IBackMaterialNode backMaterialNode)
            {
                var backMaterial = backMaterialNode.BackMaterial;
                if (backMaterial != null)
                {
                    if (!MaterialNodes.TryGetValue(backMaterial, out var nodes))
                    {
                        nodes = new List<RenderedNode>();
                        MaterialNodes[backMaterial] = nodes;
                    }

                    nodes.Add(renderedNode);
                }
            }
        }
    }

    /// <summary>
    /// Explicit offsets set each field's byte position, so source order does not matter, and bytes
    /// 76-79 between Position and TextureSize belong to no field. Each matrix takes 64 bytes:
    /// ViewMatrix runs from 176 to 240, and ProjectionMatrix from 240 to 304, which is ByteSize.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = ByteSize)]
    internal struct ObjectConstants
    {
        [FieldOffset(0)] public Matrix4x4 ModelMatrix;
        [FieldOffset(64)] public Vector3 Position;
        [FieldOffset(80)] public Vector2 TextureSize;
        [FieldOffset(88)] public float Width;
        [FieldOffset(92)] public float Height;
        [FieldOffset(96)] public Color3 Tint;
        /// <summary>
        /// Mode at 108 leaves Tint the 12 bytes from 96.
        /// </summary>
        [FieldOffset(108)] public int Mode;
        [FieldOffset(112)] public int Index;
        [FieldOffset(116)] public int Layer;
        [FieldOffset(120)] public int Order;
        [FieldOffset(124)] public int Slot;
        [FieldOffset(128)] public int Kind;
        [FieldOffset(132)] public float Scale;
        [FieldOffset(136)] public float Offset;
        [FieldOffset(140)] public int Style;
        [FieldOffset(144)] public int Mask;
        [FieldOffset(148)] public float Radius;
        [FieldOffset(152)] public float Thickness;
        [FieldOffset(156)] public float Spacing;
        [FieldOffset(160)] public float Angle;
        [FieldOffset(164)] public float Alpha;
        [FieldOffset(168)] public float Gain;
        [FieldOffset(172)] public float Bias;
        [FieldOffset(176)] public Matrix4x4 ViewMatrix;
        [FieldOffset(240)] public Matrix4x4 ProjectionMatrix;

        /// <summary>
        /// Must equal the end of the last field; a field placed past 304 needs this raised as well.
        /// </summary>
        public const int ByteSize = 304;
    }

    /// <summary>
    /// Position, Direction and Ambient each share a 16-byte row with the float after them. Spread
    /// at 44 shows a Color3 fits in 12 bytes, so Diffuse ends by 60 and bytes up to 64 are unused
    /// before Attenuation.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = ByteSize)]
    private struct LightData
    {
        [FieldOffset(0)] public Vector3 Position;
        [FieldOffset(12)] public float Range;
        [FieldOffset(16)] public Vector3 Direction;
        [FieldOffset(28)] public float Intensity;
        [FieldOffset(32)] public Color3 Ambient;
        [FieldOffset(44)] public float Spread;
        [FieldOffset(48)] public Color3 Diffuse;
        [FieldOffset(64)] public Vector3 Attenuation;
        [FieldOffset(76)] public float Cutoff;

        public const int ByteSize = 80;
    }

    /// <summary>
    /// Static slots shared by every Scene instance; each stays null until assigned.
    /// </summary>
    private static class Callbacks
    {
        public static Action<RenderingItem> RenderingItemAction;
        public static EventHandler Changed;
        public static Comparison<RayHitTestResult> HitTestResultSorter;
        public static Comparison<HitTestContext.SceneNodeDistance> HitTestEntrySorter;
    }
}
