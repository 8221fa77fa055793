/*
 * Captures the current GPU scene as PNG bytes and expands per-triangle face paints into drawable
 * triangles. Capture waits until the requested snapshot is synchronized, then hides or clears
 * scene content and can switch to a comparison view. It then reads back BGRA pixels into a
 * SkiaSharp bitmap and restores node visibility and the view afterwards. Face paints are grouped
 * per triangle, with one plain paint chosen by priority and subdivision paints tessellated into
 * leaves. Two small types carry a Brep topology selection and the event arguments for a picked
 * edge.
 */
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.Controls;

/// <summary>Workspace preview backed by the Telrabex.SharpEngine Avalonia GPU scene control.</summary>
public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    public async Task<byte[]> CaptureFramePngAsync(ModelWorkspaceSnapshot requested, IReadOnlySet<Guid> allowedObjectIds, bool modelOnly, CadAssemblyView? comparisonView, CancellationToken cancellationToken)
    {
        // Polls up to 100 times at 50 ms, about five seconds, until both the current and
        // synchronized snapshots are the requested one and no geometry preparation is pending.
        for (int attempt = 0; attempt < 100 && (!ReferenceEquals(Snapshot, requested) || _geometryPreparationCancellation != null || !ReferenceEquals(_synchronizedSnapshot, requested)); attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(50, cancellationToken);
        }

        // Rechecked because the loop can also end by hitting its attempt limit, so a stale or
        // unready frame throws instead of being rendered.
        if (!_gpuReady || _sceneView == null || !_sceneView.SceneView.IsInitialized || !ReferenceEquals(Snapshot, requested) || _geometryPreparationCancellation != null || !ReferenceEquals(_synchronizedSnapshot, requested))
        {
            throw new InvalidOperationException("当前 GPU 帧尚未就绪或已过期，未输出图片。");
        }

        Dictionary<SceneNode, SceneNodeVisibility> visibility = new Dictionary<SceneNode, SceneNodeVisibility>();

        // TryAdd keeps only the first recorded visibility, so a node changed twice is still
        // restored to its state from before the capture.
        void SetVisibility(SceneNode? node, SceneNodeVisibility value)
        {
            if (node == null)
            {
                return;
            }

            visibility.TryAdd(node, node.Visibility);
            node.Visibility = value;
        }

        if (modelOnly)
        {
            SetVisibility(_buildPlateRoot, SceneNodeVisibility.Hidden);
            SetVisibility(_featureRoot, SceneNodeVisibility.Hidden);
            foreach (SceneNode visualNode in _visualNodes)
            {
                SetVisibility(visualNode, SceneNodeVisibility.Hidden);
            }

            // Only ids that are both in the requested snapshot and in allowedObjectIds are shown;
            // allowed ids missing from the snapshot have no effect.
            HashSet<Guid> selectedIds = (from x in requested.Objects.Where(x => allowedObjectIds.Contains(x.Id))
                                         select x.Id).ToHashSet();
            foreach (var item in _renderEntries)
            {
                SetVisibility(item.Value.Node, selectedIds.Contains(item.Key) ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden);
            }

            // Edges of selected objects keep whatever visibility they already had rather than
            // being forced visible.
            foreach (var featureEdge in _featureEdges)
            {
                if (!selectedIds.Contains(featureEdge.Key))
                {
                    SetVisibility(featureEdge.Value.Node, SceneNodeVisibility.Hidden);
                }
            }
        }
        else
        {
            // In the full-scene path, pending visual work is cancelled and geometry and selection
            // visuals are cleared; unlike the hidden nodes, these are not restored in the finally
            // block.
            _visualCancellation?.Cancel();
            _visualSnapshot = null;
            ClearGeometryVisuals();
            ClearSelectionFeatures();
        }

        // The current view is saved before switching to the comparison view so the finally block
        // can put it back.
        CadAssemblyView? cadAssemblyView = comparisonView == null ? null : CaptureAssemblyView("restore-after-comparison");
        try
        {
            if (comparisonView != null)
            {
                RestoreAssemblyView(comparisonView);
            }

            _sceneView.RenderScene(true, true);
            RawImageData rawImageData = _sceneView.SceneView.RenderToRawImageData(false, false, StandardBitmapFormats.Bgra);
            // Rejects readback that cannot hold the pixels; for example, width 800 and height 600
            // need a stride of at least 3200 and at least 1,920,000 data bytes.
            if (rawImageData.Width < 1 || rawImageData.Height < 1 || rawImageData.Stride < rawImageData.Width * 4 || rawImageData.Data.Length < rawImageData.Stride * rawImageData.Height)
            {
                throw new InvalidOperationException("GPU 图片回读失败。");
            }

            using SKBitmap sKBitmap = new SKBitmap(rawImageData.Width, rawImageData.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
            for (int i = 0; i < rawImageData.Height; i++)
            {
                // Copies row by row because the source stride and the bitmap's RowBytes can
                // differ; only Width*4 bytes per row are taken, so row padding is skipped.
                Marshal.Copy(rawImageData.Data, i * rawImageData.Stride, sKBitmap.GetPixels() + i * sKBitmap.RowBytes, rawImageData.Width * 4);
            }

            using SKData sKData = sKBitmap.Encode(SKEncodedImageFormat.Png, 100);
            return sKData.ToArray();
        }
        finally
        {
            // Runs on success and on every exception, so hidden nodes always return to their
            // recorded visibility.
            foreach (KeyValuePair<SceneNode, SceneNodeVisibility> recorded in visibility)
            {
                recorded.Key.Visibility = recorded.Value;
            }

            if (cadAssemblyView != null)
            {
                RestoreAssemblyView(cadAssemblyView);
            }

            if (modelOnly)
            {
                // Re-renders only in model-only mode, whose hidden nodes were just made visible
                // again.
                _sceneView.RenderScene(true, true);
            }
        }
    }

    // A subdividing paint is a material paint with a subdivision path or a height band (002's paint model).
    private static bool IsSubdivisionPaint(WorkspaceFacePaint paint) => paint.Kind == WorkspaceFacePaintKind.MaterialExtruder && (paint.SubdivisionPath.Length > 0 || paint.HeightBand is not null);

    /// <summary>
    /// Yields at most one plain-paint triangle per painted triangle, plus any subdivision leaves
    /// whose paint has a positive extruder index.
    /// </summary>
    private static IEnumerable<WorkspaceFacePaintTriangle> EnumeratePaintedTriangles(WorkspaceRenderMesh renderMesh, IEnumerable<WorkspaceFacePaint> paints)
    {
        foreach (IGrouping<int, WorkspaceFacePaint> group in paints.GroupBy((WorkspaceFacePaint paint) => paint.TriangleIndex))
        {
            // Computed as long so a large index cannot overflow; triangle 5 gives offset 15 and
            // needs at least 18 indices, otherwise it is skipped.
            long offset = group.Key * 3L;
            if (offset < 0 || offset + 2 >= renderMesh.Mesh.TriangleIndices.Length)
            {
                continue;
            }

            WorkspacePoint3 Corner(int corner) { var position = renderMesh.Mesh.Vertices[renderMesh.Mesh.TriangleIndices[offset + corner]].Position; return new(position.X, position.Y, position.Z); }

            WorkspacePoint3 first = Corner(0);
            WorkspacePoint3 second = Corner(1);
            WorkspacePoint3 third = Corner(2);
            WorkspaceFacePaint[] plainPaints = group.Where((WorkspaceFacePaint paint) => !IsSubdivisionPaint(paint)).ToArray();
            if (plainPaints.Length != 0)
            {
                // The paint with the highest FacePaintPriority wins; on a tie the stable
                // descending sort keeps the earliest paint in the group.
                yield return new WorkspaceFacePaintTriangle(first, second, third, "", plainPaints.OrderByDescending((WorkspaceFacePaint paint) => FacePaintPriority(paint.Kind)).First());
            }

            WorkspaceFacePaint[] subdivisionPaints = group.Where((WorkspaceFacePaint paint) => IsSubdivisionPaint(paint)).ToArray();
            int depth = WorkspaceFacePaintTessellator.ResolveDepth(subdivisionPaints);
            if (subdivisionPaints.Length == 0)
            {
                continue;
            }

            // With depth 0 and no height band nothing needs tessellating, so the last subdivision
            // paint covers the whole triangle.
            if (depth == 0 && subdivisionPaints.All((WorkspaceFacePaint paint) => paint.HeightBand == null))
            {
                WorkspaceFacePaint workspaceFacePaint = subdivisionPaints[^1];
                // An extruder index of 0 or less produces no triangle.
                if (workspaceFacePaint.ExtruderIndex > 0)
                {
                    yield return new WorkspaceFacePaintTriangle(first, second, third, "", workspaceFacePaint);
                }

                continue;
            }

            IReadOnlyList<WorkspaceFacePaintTriangle> leaves = WorkspaceFacePaintTessellator.EnumerateLeaves(first, second, third, depth, subdivisionPaints);
            // A leaf with a null paint fails the comparison and is dropped, as are leaves with an
            // extruder index of 0 or less.
            foreach (WorkspaceFacePaintTriangle leaf in leaves.Where((WorkspaceFacePaintTriangle leaf) => leaf.Paint?.ExtruderIndex > 0))
            {
                yield return leaf;
            }
        }
    }
}

/// <summary>
/// Immutable selection value; Number is optional and Label defaults to an empty string.
/// </summary>
public sealed record BrepTopologySelectionVisual(Guid ObjectId, string SourceFingerprint, string Key, IReadOnlyList<Vector3> Boundary, bool Selected)
{
    public int? Number { get; init; }

    public string Label { get; init; } = "";
}

/// <summary>
/// Carries the picked edge's selection record to event handlers.
/// </summary>
public sealed class BrepEdgePickedEventArgs : EventArgs
{
    public BrepEdgePickedEventArgs(BrepTopologySelectionVisual selection) => Selection = selection;
    public BrepTopologySelectionVisual Selection { get; }
}
