/*
 * Turns a workspace snapshot into world-space preview triangles and provides the geometry used to
 * display and pick them. CreateTransform supplies the per-mesh matrix that Build and
 * AddSourceFeedback both apply to raw mesh vertices, so the two produce coordinates in the same
 * space. AddSourceFeedback takes an array from Build and returns a longer copy with lifted
 * duplicates of selected faces. BuildIndex repacks such triangles into a FaceSpatialIndex, and
 * PickingRay yields the world-space ray under a screen point. Long loops check the cancellation
 * token at fixed strides.
 */
using System.Numerics;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Resources;
namespace Brinelor.Desktop.App.Controls;
internal static class SoftwareWorkspaceGeometry
{
    /// <summary>
    /// Builds the ray under a screen point by placing a camera origin in front of the view centre
    /// and aiming it at the unprojected point on the plane at centerDepth; both are expressed in
    /// view coordinates and then rotated into world space.
    /// </summary>
    internal static (Vector3 Origin, Vector3 Direction) PickingRay(
        double screenX,
        double screenY,
        double scale,
        double offsetX,
        double offsetY,
        double heading,
        double attitude,
        double centerX,
        double centerY,
        double centerDepth,
        double distance)
    {
        var ch = Math.Cos(heading);
        var sh = Math.Sin(heading);
        var ca = Math.Cos(attitude);
        var sa = Math.Sin(attitude);
        // The three columns of this rotation are orthonormal for any heading and attitude, so
        // view-space distances are kept after rotation.
        Vector3 World(double x, double y, double z)
            => new((float)(ch * x + sh * sa * y + sh * ca * z), (float)(sh * x - ch * sa * y - ch * ca * z), (float)(-ca * y + sa * z));
        // Math.Max keeps the origin at least 1 unit off the target plane, so point minus origin
        // always has a nonzero view-z part and Normalize never gets a zero vector.
        var origin = World(centerX, centerY, centerDepth + Math.Max(1, distance));
        // Undoes the screen pan and zoom: with scale 2 and offsetX 100, screenX 140 gives view x =
        // 20.
        var point = World((screenX - offsetX) / scale, (screenY - offsetY) / scale, centerDepth);
        return (origin, Vector3.Normalize(point - origin));
    }
    internal static FaceSpatialIndex BuildIndex(IReadOnlyList<WorkspacePreviewTriangle> triangles, CancellationToken token)
    {
        static Vector3 V(WorkspacePoint3 p) => new((float)p.X, (float)p.Y, (float)p.Z);
        var fi = new Vector3[triangles.Count]; var fj = new Vector3[triangles.Count]; var fk = new Vector3[triangles.Count];
        // Checks cancellation only when i is 0, 1024, 2048 and so on, keeping the check cheap on
        // large meshes.
        for (var i = 0; i < triangles.Count; i++) { if ((i & 1023) == 0) token.ThrowIfCancellationRequested(); fi[i] = V(triangles[i].First); fj[i] = V(triangles[i].Second); fk[i] = V(triangles[i].Third); }
        return new FaceSpatialIndex(fi, fj, fk, token);
    }
    internal static WorkspacePreviewTriangle[] Build(ModelWorkspaceSnapshot snapshot, CancellationToken cancellationToken, IReadOnlySet<Guid>? derivedObjects = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Maps each object id to its position in snapshot.Objects; ToDictionary throws if two
        // objects share an id, and the lookup below throws if a render mesh names an unknown
        // object.
        var objectIndexes = snapshot.Objects.Select((item, index) => (item.Id, index)).ToDictionary(x => x.Id, x => x.index);
        // Presizing to the exact triangle total lets the loop fill the array by a running write
        // index without resizing.
        var expectedTriangleCount = snapshot.RenderMeshes.Sum(mesh => mesh.Mesh.TriangleIndices.Length / 3);
        var output = new WorkspacePreviewTriangle[expectedTriangleCount];
        var write = 0;
        foreach (var renderMesh in snapshot.RenderMeshes)
        {
            var objectIndex = objectIndexes[renderMesh.ObjectId];
            var matrix = CreateTransform(renderMesh);
            var vertices = renderMesh.Mesh.Vertices;
            WorkspacePoint3 Point(int index)
            {
                var position = vertices[index].Position;
                var p = Vector3.Transform(new Vector3((float)position.X, (float)position.Y, (float)position.Z), matrix);
                return new((double)p.X, (double)p.Y, (double)p.Z);
            }
            var indices = renderMesh.Mesh.TriangleIndices;
            for (var offset = 0; offset < indices.Length; offset += 3)
            {
                if ((write & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                // The triangle id is its ordinal within the mesh (offset / 3), or -1 for objects
                // in derivedObjects.
                output[write++] = new WorkspacePreviewTriangle(
                    Point(indices[offset]),
                    Point(indices[offset + 1]),
                    Point(indices[offset + 2]),
                    objectIndex,
                    renderMesh.Selected,
                    derivedObjects is not null && derivedObjects.Contains(renderMesh.ObjectId) ? -1 : offset / 3,
                    renderMesh.BaseColorHex,
                    renderMesh.Opacity,
                    renderMesh.IsGuide);
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        return output;
    }

    internal static WorkspacePreviewTriangle[] AddSourceFeedback(
        WorkspacePreviewTriangle[] display,
        ModelWorkspaceSnapshot source,
        IReadOnlySet<Guid> derivedObjects,
        CancellationToken token)
    {
        // Gathers painted faces and both sides of every overlap as (object id, triangle index)
        // pairs, keeps only those on derived objects, and drops duplicates so each face is copied
        // once.
        var selected = source.FacePaints
            .Select(paint => (paint.ParentObjectId, paint.TriangleIndex))
            .Concat<(Guid ParentObjectId, int TriangleIndex)>(source.ObjectOverlaps.SelectMany(overlap =>
                overlap.FirstTriangleIndices.Select(index => (overlap.FirstObjectId, index))
                    .Concat(overlap.SecondTriangleIndices.Select(index => (overlap.SecondObjectId, index)))))
            .Where(face => derivedObjects.Contains(face.Item1))
            .Distinct()
            .ToArray();
        // With nothing to add, the caller receives the same array instance, not a copy.
        if (selected.Length == 0) return display;
        static WorkspacePoint3 ToPoint(Vector3 point) => new((double)point.X, (double)point.Y, (double)point.Z);
        // Reserves 320 bytes per triangle of the enlarged array; checked arithmetic throws on
        // overflow instead of reserving a wrapped size.
        using var reservation = ResourceBudget.Shared.Reserve(checked((display.Length + selected.Length) * 320L), "SourceFaceFeedback", token);
        var output = new WorkspacePreviewTriangle[checked(display.Length + selected.Length)];
        display.CopyTo(output, 0);
        var write = display.Length;
        foreach (var group in selected.GroupBy(face => face.ParentObjectId))
        {
            token.ThrowIfCancellationRequested();
            var mesh = source.RenderMeshes.First(item => item.ObjectId == group.Key);
            var objectIndex = source.Objects.ToList().FindIndex(item => item.Id == group.Key);
            var matrix = CreateTransform(mesh);
            var bounds = source.Objects[objectIndex].Bounds;
            // Lift distance is 0.11% of the object's bounding-box diagonal: a 100 × 100 × 100 box
            // gives about 173.2 × 0.0011 ≈ 0.19.
            var diagonal = (float)(Math.Sqrt(bounds.Width * bounds.Width + bounds.Depth * bounds.Depth + bounds.Height * bounds.Height) * 0.0011);
            foreach (var face in group)
            {
                token.ThrowIfCancellationRequested();
                // A face index outside the mesh's triangle count stops the whole call rather than
                // being skipped.
                if (face.TriangleIndex < 0 || face.TriangleIndex >= mesh.Mesh.TriangleIndices.Length / 3)
                    throw new InvalidDataException("Invalid source feedback face.");
                Vector3 Corner(int corner)
                {
                    var position = mesh.Mesh.Vertices[mesh.Mesh.TriangleIndices[face.TriangleIndex * 3 + corner]].Position;
                    return Vector3.Transform(new Vector3((float)position.X, (float)position.Y, (float)position.Z), matrix);
                }
                var a = Corner(0);
                var b = Corner(1);
                var c = Corner(2);
                var normal = Vector3.Cross(b - a, c - a);
                // Degenerate faces keep their tiny raw cross product, so they are barely lifted
                // instead of being scaled to the lift distance.
                if (normal.LengthSquared() > 1e-20f) normal = Vector3.Normalize(normal) * diagonal;
                // Unlike Build, these copies carry the real triangle index even though they belong
                // to derived objects.
                output[write++] = new WorkspacePreviewTriangle(
                    ToPoint(a + normal),
                    ToPoint(b + normal),
                    ToPoint(c + normal),
                    objectIndex,
                    mesh.Selected,
                    face.TriangleIndex,
                    mesh.BaseColorHex,
                    mesh.Opacity,
                    mesh.IsGuide);
            }
        }
        return output;
    }

    /// <summary>
    /// Builds a matrix that scales and rotates a mesh about the centre of its source bounds in X
    /// and Y and their minimum Z, then moves it by the transform's position.
    /// </summary>
    internal static Matrix4x4 CreateTransform(WorkspaceRenderMesh mesh)
    {
        var bounds = mesh.SourceBounds;
        var transform = mesh.Transform;
        var center = new Vector3(
            (float)((bounds.MinX + bounds.MaxX) / 2d),
            (float)((bounds.MinY + bounds.MaxY) / 2d),
            (float)bounds.MinZ);
        // System.Numerics applies row-vector products left to right: with X bounds 0..10 and scale
        // 2, a vertex at x = 10 maps to (10 − 5) × 2 + 5 = 15 before rotation and position.
        var pivot =
            Matrix4x4.CreateTranslation(-center)
            * Matrix4x4.CreateScale(
                (float)transform.EffectiveScaleX,
                (float)transform.EffectiveScaleY,
                (float)transform.EffectiveScaleZ)
            * Matrix4x4.CreateRotationX((float)(transform.RotationX * Math.PI / 180))
            * Matrix4x4.CreateRotationY((float)(transform.RotationY * Math.PI / 180))
            * Matrix4x4.CreateRotationZ((float)(transform.RotationZ * Math.PI / 180))
            * Matrix4x4.CreateTranslation(
                center.X + (float)transform.PositionX,
                center.Y + (float)transform.PositionY,
                center.Z + (float)transform.PositionZ);
        // An optional post-transform is applied after the pivoted transform.
        return mesh.PostTransform is { } post ? pivot * post : pivot;
    }
}
