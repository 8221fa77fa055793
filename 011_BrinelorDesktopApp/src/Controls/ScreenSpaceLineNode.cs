/*
 * Draws a polyline at a fixed on-screen width by rebuilding a flat ribbon mesh whenever the
 * camera, the node's transforms, the line width, depth bias or DPI change. The constructor
 * subscribes to the view's SceneUpdating event. Each update combines the parent-chain transforms
 * with the view's world-to-viewport matrix and passes the result to CreateRibbon. CreateRibbon
 * clips each segment, widens it in viewport space and maps the corners back to local space.
 * Dispose unsubscribes and releases the mesh and the materials.
 */
namespace Brinelor.Desktop.App.Controls;

internal sealed class ScreenSpaceLineNode : Telrabex.SharpEngine.SceneNodes.MeshModelNode
{
    private readonly Telrabex.SharpEngine.SceneView _view;
    private readonly System.Numerics.Vector3[] _positions;
    private readonly bool _strip;
    private readonly Telrabex.SharpEngine.Materials.LineMaterial _source;
    /// <summary>
    /// True only when the second constructor created the LineMaterial, so Dispose frees it only in
    /// that case.
    /// </summary>
    private readonly bool _ownsSource;
    private readonly Telrabex.SharpEngine.Materials.SolidColorMaterial _color;
    /// <summary>
    /// Cached matrix and style from the last rebuild; when both are unchanged the mesh is reused.
    /// </summary>
    private System.Numerics.Matrix4x4 _previous;
    private System.Numerics.Vector4 _previousStyle;
    private bool _disposed;

    public ScreenSpaceLineNode(Telrabex.SharpEngine.SceneView view, System.Numerics.Vector3[] positions, bool strip,
        Telrabex.SharpEngine.Materials.LineMaterial source, string name, Telrabex.SharpEngine.Effects.Effect? effect = null)
        : base(name)
    {
        _view = view;
        _positions = positions;
        _strip = strip;
        _source = source;
        // The quad's winding depends on the segment direction, so the material is two-sided to
        // stay visible either way.
        _color = new Telrabex.SharpEngine.Materials.SolidColorMaterial(source.LineColor, name) { IsTwoSided = true };
        if (effect is not null) _color.Effect = effect;
        Material = _color;
        IsHitTestVisible = false;
        _view.SceneUpdating += OnSceneUpdating;
    }

    public ScreenSpaceLineNode(Telrabex.SharpEngine.SceneView view, System.Numerics.Vector3[] positions, bool strip,
        Telrabex.SharpEngine.Common.Color4 color, float width, string name)
        : this(view, positions, strip, new Telrabex.SharpEngine.Materials.LineMaterial(color, width, name), name)
    {
        _ownsSource = true;
    }

    private void OnSceneUpdating(object? sender, System.EventArgs args)
    {
        var worldToViewport = default(System.Numerics.Matrix4x4);
        if (_disposed || Parent is null || Visibility != Telrabex.SharpEngine.Common.SceneNodeVisibility.Visible ||
            !_view.GetWorldToViewportMatrix(out worldToViewport)) return;
        // Walks from this node up to the root, multiplying each transform so the child's transform
        // is applied first.
        var model = System.Numerics.Matrix4x4.Identity;
        for (Telrabex.SharpEngine.SceneNodes.SceneNode? node = this; node is not null; node = node.Parent)
            if (node.Transform is { } transform) model *= transform.Value;
        var matrix = model * worldToViewport;
        // Packs every non-matrix input that changes the ribbon's shape, so the equality test below
        // can catch it.
        var style = new System.Numerics.Vector4(_source.LineThickness, _source.DepthBias,
            _view.DpiScaleX, _view.DpiScaleY);
        // Color is copied on every update, before the cache check, because it affects no geometry
        // and needs no rebuild.
        _color.DiffuseColor = new Telrabex.SharpEngine.Common.Color3(_source.LineColor.Red,
            _source.LineColor.Green, _source.LineColor.Blue);
        _color.Opacity = _source.LineColor.Alpha;
        if (matrix == _previous && style == _previousStyle) return;
        _previous = matrix;
        _previousStyle = style;
        var (vertices, indices) = CreateRibbon(_positions, _strip, matrix, _source.LineThickness,
            _view.DpiScaleX, _view.DpiScaleY, _source.DepthBias);
        // The new mesh is assigned before the old one is disposed, so the node always holds a live
        // mesh or null.
        var old = Mesh;
        Mesh = vertices.Length == 0 ? null : new Telrabex.SharpEngine.Meshes.StandardMesh(vertices, indices, Name);
        old?.Dispose();
    }

    internal static (Telrabex.SharpEngine.Common.PositionNormalTextureVertex[] Vertices, int[] Indices) CreateRibbon(
        System.Numerics.Vector3[] positions, bool strip, System.Numerics.Matrix4x4 localToViewport,
        float width, float dpiX, float dpiY, float depthBias)
    {
        // The inverse is needed to map widened corners back to local space; a singular matrix or a
        // non-positive width or DPI yields an empty mesh.
        if (!System.Numerics.Matrix4x4.Invert(localToViewport, out var viewToLocal) || width <= 0 ||
            dpiX <= 0 || dpiY <= 0) return ([], []);
        var vertices = new System.Collections.Generic.List<Telrabex.SharpEngine.Common.PositionNormalTextureVertex>();
        var indices = new System.Collections.Generic.List<int>();
        System.Span<System.Numerics.Vector3> local = stackalloc System.Numerics.Vector3[4];
        System.Span<System.Numerics.Vector3> ndc = stackalloc System.Numerics.Vector3[4];
        // In strip mode 4 points give segments 0-1, 1-2 and 2-3; otherwise they are taken in
        // pairs, 0-1 and 2-3, and an odd last point is ignored.
        for (var i = 0; i + 1 < positions.Length; i += strip ? 1 : 2)
        {
            var first = System.Numerics.Vector4.Transform(
                new System.Numerics.Vector4(positions[i], 1), localToViewport);
            var second = System.Numerics.Vector4.Transform(
                new System.Numerics.Vector4(positions[i + 1], 1), localToViewport);
            // Clips against W just above zero, then Z at or above 0, then Z at or below W, so the
            // perspective divide never sees a point behind the eye.
            if (!Clip(ref first, ref second, static value => value.W - 0.000001f)
                || !Clip(ref first, ref second, static value => value.Z)
                || !Clip(ref first, ref second, static value => value.W - value.Z))
                continue;
            var a = new System.Numerics.Vector3(first.X, first.Y, first.Z) / first.W;
            var b = new System.Numerics.Vector3(second.X, second.Y, second.Z) / second.W;
            // Dividing by DPI measures direction in DPI-independent units, and multiplying back
            // afterwards keeps the width uniform when X and Y scales differ.
            var direction = new System.Numerics.Vector2((b.X - a.X) / dpiX, (b.Y - a.Y) / dpiY);
            if (direction.LengthSquared() < 0.0000000001f) continue;
            var length = direction.Length();
            direction = System.Numerics.Vector2.Normalize(direction);
            // The perpendicular offset is half the width on each side; forward extends both ends
            // by half the width, with Z advancing by the depth slope.
            var side = new System.Numerics.Vector2(-direction.Y * dpiX, direction.X * dpiY) * (width / 2);
            var forward = new System.Numerics.Vector3(direction.X * dpiX, direction.Y * dpiY,
                (b.Z - a.Z) / length) * (width / 2);
            a -= forward;
            b += forward;
            local[0] = a + new System.Numerics.Vector3(side, 0);
            local[1] = a - new System.Numerics.Vector3(side, 0);
            local[2] = b + new System.Numerics.Vector3(side, 0);
            local[3] = b - new System.Numerics.Vector3(side, 0);
            var finite = true;
            for (var corner = 0; corner < 4; corner++)
            {
                // The bias moves the corners toward the viewer and the clamp keeps depth inside
                // the viewport range.
                local[corner].Z = System.Math.Clamp(local[corner].Z - depthBias, 0, 1);
                var result = System.Numerics.Vector4.Transform(
                    new System.Numerics.Vector4(local[corner], 1), viewToLocal);
                ndc[corner] = new System.Numerics.Vector3(result.X, result.Y, result.Z) / result.W;
                finite &= float.IsFinite(ndc[corner].X) && float.IsFinite(ndc[corner].Y) &&
                          float.IsFinite(ndc[corner].Z);
            }
            // A segment whose corners map back to non-finite values is dropped whole.
            if (!finite) continue;
            var baseIndex = vertices.Count;
            foreach (var point in ndc)
                vertices.Add(new Telrabex.SharpEngine.Common.PositionNormalTextureVertex(point,
                    System.Numerics.Vector3.UnitY, System.Numerics.Vector2.Zero));
            // Two triangles per quad; with baseIndex 4 the indices are 4,5,6 and 6,5,7.
            indices.AddRange([baseIndex, baseIndex + 1, baseIndex + 2, baseIndex + 2, baseIndex + 1,
                baseIndex + 3]);
        }
        return (vertices.ToArray(), indices.ToArray());
    }

    /// <summary>
    /// Keeps the part of segment ab where distance is non-negative. With av = -1 and bv = 3, t =
    /// -1/(-1-3) = 0.25, so a moves a quarter of the way to b, where distance is zero.
    /// </summary>
    private static bool Clip(ref System.Numerics.Vector4 a, ref System.Numerics.Vector4 b,
        System.Func<System.Numerics.Vector4, float> distance)
    {
        var av = distance(a);
        var bv = distance(b);
        if (!float.IsFinite(av) || !float.IsFinite(bv) || (av < 0 && bv < 0)) return false;
        if (av < 0) a = System.Numerics.Vector4.Lerp(a, b, av / (av - bv));
        else if (bv < 0) b = System.Numerics.Vector4.Lerp(a, b, av / (av - bv));
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            _disposed = true;
            // Unsubscribing first stops further rebuilds on a node that is being torn down.
            _view.SceneUpdating -= OnSceneUpdating;
            var oldMesh = Mesh;
            Mesh = null;
            oldMesh?.Dispose();
            Material = null;
            _color.Dispose();
            if (_ownsSource) _source.Dispose();
        }
        base.Dispose(disposing);
    }
}
