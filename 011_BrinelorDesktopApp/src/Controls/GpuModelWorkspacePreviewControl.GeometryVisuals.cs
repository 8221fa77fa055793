// Added: the members the GPU control's geometry-visual job, picking and overlay code call
// (RequestGeometryVisuals, ClearGeometryVisuals, the job's fields and Finish, Number/Color theme
// tokens, TryHitSurface), written from those callers and the sibling surface-diagnostic code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Workspace;
using Telrabex.SharpEngine.SceneNodes;
using TorviNia.Core.Models;
using Point = Avalonia.Point;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    // Hole guides are hatched with 8 px stripes at 45 degrees.
    private const float HoleStripeAngle = 45f;
    private const float HoleStripeBand = 8f;

    // Fallbacks of the Pp.Geometry.* tokens when the theme lacks them (selection extents as in the
    // software preview: 5 and 3 px).
    private static readonly Dictionary<string, double> GeometryTokenFallbacks = new()
    {
        ["Pp.Geometry.Selection.OuterExtent"] = 5d,
        ["Pp.Geometry.Selection.InnerExtent"] = 3d,
        ["Pp.Geometry.Hole.OrangeAlpha"] = 0.55d,
        ["Pp.Geometry.Hole.WhiteAlpha"] = 0.55d,
        ["Pp.Geometry.Hole.BorderWidth"] = 1.5d,
        ["Pp.Geometry.Hole.DashOn"] = 4d,
        ["Pp.Geometry.Hole.DashOff"] = 3d,
    };

    // CLR wrappers of the styled properties declared in GpuModelWorkspacePreviewControl.StyledProperties.cs.
    public ViewportDimensionSet? DimensionSet
    {
        get => GetValue(DimensionSetProperty);
        set => SetValue(DimensionSetProperty, value);
    }

    public IReadOnlyList<BrepEngineeringVisual>? BrepEngineeringVisuals
    {
        get => GetValue(BrepEngineeringVisualsProperty);
        set => SetValue(BrepEngineeringVisualsProperty, value);
    }

    public bool FeatureEdges
    {
        get => GetValue(FeatureEdgesProperty);
        set => SetValue(FeatureEdgesProperty, value);
    }

    public bool SimpleGeometryVisuals
    {
        get => GetValue(SimpleGeometryVisualsProperty);
        set => SetValue(SimpleGeometryVisualsProperty, value);
    }

    public bool SelectionOutlines
    {
        get => GetValue(SelectionOutlinesProperty);
        set => SetValue(SelectionOutlinesProperty, value);
    }

    private float Number(string key) => (float)Token(key, GeometryTokenFallbacks.GetValueOrDefault(key));

    private Telrabex.SharpEngine.Common.Color4 ThemeColor(string key, float alpha)
    {
        var color = Token<ISolidColorBrush?>(key, null)?.Color ?? Colors.Gray;
        return new(color.R / 255f, color.G / 255f, color.B / 255f, alpha);
    }

    private sealed partial class GeometryVisualBuildJob
    {
        public GpuModelWorkspacePreviewControl owner = null!;
        public CancellationTokenSource cancellation = null!;
        public WorkspaceRenderMesh[] inputs = null!;
        public ModelWorkspaceSnapshot snapshot = null!;
        public Matrix4x4 projection;
        public float dpiX;
        public float dpiY;
        public float angle;
        public float band;
        public bool showHoles;
        public bool showSelection;

        internal void Finish()
        {
            if (ReferenceEquals(owner._visualCancellation, cancellation))
                owner._visualCancellation = null!;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Rebuilds the hole hatching and selection outlines for the current snapshot and camera.
    /// Outlines are view dependent, so a changed projection rebuilds them as well.
    /// </summary>
    private void RequestGeometryVisuals()
    {
        if (_disposed || !_gpuReady || _sceneView?.SceneView.IsInitialized != true ||
            Snapshot is not { IsInteractionPreview: false } snapshot)
            return;
        var projection = _camera.GetViewProjectionMatrix();
        if (ReferenceEquals(_visualSnapshot, snapshot) && _visualProjection == projection)
            return;
        bool showHoles = SimpleGeometryVisuals;
        bool showSelection = SelectionOutlines;
        var visible = snapshot.Objects.Where(item => item.IsVisible).Select(item => item.Id).ToHashSet();
        var inputs = snapshot.RenderMeshes
            .Where(mesh => visible.Contains(mesh.ObjectId) &&
                (showHoles && (mesh.IsHoleGuide || mesh.IsLooseHole) || showSelection && mesh.Selected))
            .ToArray();
        _visualCancellation?.Cancel();
        var job = new GeometryVisualBuildJob
        {
            owner = this,
            cancellation = new CancellationTokenSource(),
            inputs = inputs,
            snapshot = snapshot,
            projection = projection,
            dpiX = _sceneView.SceneView.DpiScaleX,
            dpiY = _sceneView.SceneView.DpiScaleY,
            angle = HoleStripeAngle,
            band = HoleStripeBand,
            showHoles = showHoles,
            showSelection = showSelection,
        };
        _visualCancellation = job.cancellation;
        _ = job.RunAsync();
    }

    private void ClearGeometryVisuals()
    {
        foreach (var node in _visualNodes)
        {
            _objectRoot.Remove(node);
            _visualOwners.Remove(node);
            if (node is MeshModelNode meshNode)
            {
                _nodeObjectIds.Remove(meshNode);
                _visualTriangleSources.Remove(meshNode);
            }
            node.Dispose();
        }
        _visualNodes.Clear();
        foreach (var resource in _visualResources)
            resource.Dispose();
        _visualResources.Clear();
        _visualBaseTransforms.Clear();
    }

    /// <summary>
    /// The object surface under a view point: the engine's closest ray hit among the object nodes,
    /// in CAD coordinates, with the source triangle and its CAD normal where the hit triangle has
    /// one (derived display meshes have none: index -1, no normal).
    /// </summary>
    private SurfaceHit? TryHitSurface(Point point)
    {
        if (!_gpuReady || _sceneView?.SceneView.IsInitialized != true || Snapshot is not { } snapshot)
            return null;
        var ray = _sceneView.SceneView.GetRayFromCamera((float)point.X, (float)point.Y, true);
        if (_sceneView.Scene.GetClosestHitObject(ray, _objectRoot) is not { HitSceneNode: MeshModelNode node } hit ||
            !_nodeObjectIds.TryGetValue(node, out var objectId))
            return null;
        var sources = _renderEntries.TryGetValue(objectId, out var entry) && ReferenceEquals(entry.Node, node)
            ? entry.SourceTriangleIndices
            : _visualTriangleSources.GetValueOrDefault(node);
        // An empty table means the node holds the source triangles in their own order.
        int triangle = sources is not { Length: > 0 } ? hit.TriangleIndex
            : hit.TriangleIndex >= 0 && hit.TriangleIndex < sources.Length ? sources[hit.TriangleIndex] : -1;
        var position = CadCoordinateSystem.YUpToCad(hit.HitPosition);
        WorkspacePoint3? normal = null;
        var renderMesh = snapshot.RenderMeshes.FirstOrDefault(mesh => mesh.ObjectId == objectId);
        if (renderMesh is not null && triangle >= 0 && triangle * 3 + 2 < renderMesh.Mesh.TriangleIndices.Length)
        {
            var transform = CreateCadTransform(renderMesh);
            var indices = renderMesh.Mesh.TriangleIndices;
            var a = Vector3.Transform(ToVector(renderMesh.Mesh.Vertices[indices[triangle * 3]].Position), transform);
            var b = Vector3.Transform(ToVector(renderMesh.Mesh.Vertices[indices[triangle * 3 + 1]].Position), transform);
            var c = Vector3.Transform(ToVector(renderMesh.Mesh.Vertices[indices[triangle * 3 + 2]].Position), transform);
            var cross = Vector3.Cross(b - a, c - a);
            if (cross.LengthSquared() > 1e-12f)
            {
                cross = Vector3.Normalize(cross);
                normal = new WorkspacePoint3(cross.X, cross.Y, cross.Z);
            }
        }
        else
        {
            triangle = -1;
        }
        return new SurfaceHit(objectId, new WorkspacePoint3(position.X, position.Y, position.Z), normal, triangle);
    }
}
