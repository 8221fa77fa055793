/*
 * Finds which render meshes extend beyond a box-shaped build volume that runs from the origin to
 * Width, Depth and Height, and for partly outside meshes builds an overlay mesh of only the
 * outside parts. Analyze first compares each object's world bounds with the box. Inside objects
 * are skipped, and fully outside objects (or all objects when fastOnly is set) are reported
 * without an overlay. The rest go to CreatePreciseViolation, which transforms every triangle and
 * clips it against six axis planes. Precise results are cached per object id and dropped once that
 * id stops appearing.
 */
using System.Numerics;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

internal sealed class WorkspaceBuildVolumeViolationAnalyzer
{
    /// <summary>
    /// Lets points lying on a wall count as inside, e.g. a MinX of -0.0000005 still passes
    /// IsInside.
    /// </summary>
    private const double GeometryTolerance = 0.000001;
    // Keep interaction bounded; fastOnly
    // remains the explicit fallback for extremely complex models.
    private const int MaximumOverlayTriangles = 500000;
    /// <summary>
    /// Keyed by object id; an entry is reused only while every input recorded in its CacheEntry
    /// still matches.
    /// </summary>
    private readonly Dictionary<Guid, CacheEntry> _cache = new();

    internal IReadOnlyList<WorkspaceBuildVolumeViolation> Analyze(
        IReadOnlyList<WorkspaceRenderMesh> meshes,
        IReadOnlyDictionary<Guid, ModelBounds> boundsByObject,
        BuildVolume volume,
        bool fastOnly,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var currentIds = meshes.Select(item => item.ObjectId).ToHashSet();
        // Prunes cache entries for objects that are gone; ToArray snapshots the keys because
        // removing from the dictionary while enumerating Keys would throw.
        foreach (var staleId in _cache.Keys.Where(id => !currentIds.Contains(id)).ToArray()) _cache.Remove(staleId);
        var result = new List<WorkspaceBuildVolumeViolation>();
        foreach (var mesh in meshes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Objects with no bounds entry are skipped silently, as are objects inside the volume,
            // so the result holds only violations, in mesh order.
            if (!boundsByObject.TryGetValue(mesh.ObjectId, out var bounds) || IsInside(bounds, volume)) continue;
            // The last argument is !fastOnly: a fast-only result passes false there, while a fully
            // outside object in full mode passes true, the same value every precise result passes.
            if (fastOnly || IsCompletelyOutside(bounds, volume))
            {
                result.Add(new WorkspaceBuildVolumeViolation(mesh.ObjectId, mesh.Name, null, true, !fastOnly));
                continue;
            }
            // The mesh is compared by reference, so an equal but new mesh instance recomputes the
            // overlay; bounds, transform and volume use value equality.
            if (_cache.TryGetValue(mesh.ObjectId, out var cached) &&
                ReferenceEquals(cached.SourceMesh, mesh.Mesh) &&
                cached.SourceBounds == mesh.SourceBounds &&
                cached.Transform == mesh.Transform &&
                cached.Volume == volume)
            {
                result.Add(cached.Violation);
                continue;
            }
            var violation = CreatePreciseViolation(mesh, volume, cancellationToken);
            _cache[mesh.ObjectId] = new CacheEntry(mesh.Mesh, mesh.SourceBounds, mesh.Transform, volume, violation);
            result.Add(violation);
        }
        return result;
    }

    /// <summary>
    /// Each triangle meets the planes in turn: the part beyond a plane is emitted to the overlay
    /// and the remainder goes on to the next plane. Each outside fragment is therefore emitted
    /// once, and whatever survives all six planes is inside and is dropped.
    /// </summary>
    private static WorkspaceBuildVolumeViolation CreatePreciseViolation(
        WorkspaceRenderMesh source,
        BuildVolume volume,
        CancellationToken cancellationToken)
    {
        var matrix = CreateTransform(source);
        var vertices = new List<CadMeshVertex>();
        var indices = new List<int>();
        var triangles = source.Mesh.TriangleIndices;
        var planes = CreateBoundaryPlanes(volume);
        for (var offset = 0; offset < triangles.Length; offset += 3)
        {
            // Offsets are multiples of 3, so this holds only at multiples of 3072, i.e. one
            // cancellation check per 1024 triangles.
            if ((offset & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
            // Once the cap is reached the partial overlay is dropped and the result takes the same
            // shape as a fully outside object.
            if (indices.Count / 3 >= MaximumOverlayTriangles)
                return new WorkspaceBuildVolumeViolation(source.ObjectId, source.Name, null, true, true);

            var polygon = new List<CadVector3>(3)
            {
                Transform(source.Mesh.Vertices[triangles[offset]].Position, matrix),
                Transform(source.Mesh.Vertices[triangles[offset + 1]].Position, matrix),
                Transform(source.Mesh.Vertices[triangles[offset + 2]].Position, matrix)
            };
            foreach (var plane in planes)
            {
                if (polygon.Count < 3) break;
                var distances = polygon.Select(plane.SignedDistance).ToArray();
                // A triangle at most 1e-6 beyond the plane counts as inside, so surfaces resting
                // on a wall yield no overlay.
                var completelyInside = distances.All(distance => distance >= -GeometryTolerance);
                if (completelyInside) continue;
                var completelyOutside = distances.All(distance => distance <= GeometryTolerance);
                if (completelyOutside)
                {
                    // The whole polygon is beyond this plane; emitting it now and stopping keeps
                    // later planes from splitting it again.
                    AddPolygon(polygon, vertices, indices);
                    polygon = [];
                    break;
                }
                // Example: a triangle spanning x from -1 to 1 against the X=0 plane emits its x<=0
                // piece, and its x>=0 piece continues to the next plane.
                AddPolygon(ClipPolygon(polygon, plane, keepInside: false), vertices, indices);
                polygon = ClipPolygon(polygon, plane, keepInside: true);
                // Rechecked after every split because one clip can add several triangles.
                if (indices.Count / 3 > MaximumOverlayTriangles)
                    return new WorkspaceBuildVolumeViolation(source.ObjectId, source.Name, null, true, true);
            }
        }

        // When no triangle reached the overlay, the result has a null overlay and its fourth
        // argument is true.
        var overlay = indices.Count == 0
            ? null
            : new CadMeshData(vertices.ToArray(), indices.ToArray());
        cancellationToken.ThrowIfCancellationRequested();
        overlay?.Validate(cancellationToken);
        return new WorkspaceBuildVolumeViolation(source.ObjectId, source.Name, overlay, overlay is null, true);
    }

    /// <summary>
    /// Two planes per axis, one at 0 keeping larger values and one at the extent keeping smaller
    /// ones, so the signed distance is positive inside.
    /// </summary>
    private static IReadOnlyList<BoundaryPlane> CreateBoundaryPlanes(BuildVolume volume) =>
    [
        new(Axis.X, 0, KeepGreater: true), new(Axis.X, volume.Width, KeepGreater: false),
        new(Axis.Y, 0, KeepGreater: true), new(Axis.Y, volume.Depth, KeepGreater: false),
        new(Axis.Z, 0, KeepGreater: true), new(Axis.Z, volume.Height, KeepGreater: false)
    ];

    /// <summary>
    /// Clips a convex polygon against one plane, keeping the side with distance &gt;= 0
    /// (keepInside) or &lt;= 0. An intersection point is inserted at each sign change. Points
    /// exactly on the plane go to both halves.
    /// </summary>
    private static List<CadVector3> ClipPolygon(
        IReadOnlyList<CadVector3> input,
        BoundaryPlane plane,
        bool keepInside)
    {
        var output = new List<CadVector3>(input.Count + 1);
        // Starts from the last vertex so the closing edge, from last back to first, is also
        // tested.
        var previous = input[^1];
        var previousDistance = plane.SignedDistance(previous);
        var previousInside = keepInside ? previousDistance >= 0 : previousDistance <= 0;
        foreach (var current in input)
        {
            var currentDistance = plane.SignedDistance(current);
            var currentInside = keepInside ? currentDistance >= 0 : currentDistance <= 0;
            if (currentInside != previousInside)
            {
                var denominator = previousDistance - currentDistance;
                // With a previous distance of 2 and a current distance of -1, amount = 2/3,
                // placing the point two thirds along the edge. Near-equal distances fall back to
                // the midpoint to avoid dividing by about zero.
                var amount = Math.Abs(denominator) <= GeometryTolerance ? 0.5 : previousDistance / denominator;
                output.Add(Interpolate(previous, current, amount));
            }
            if (currentInside) output.Add(current);
            previous = current;
            previousDistance = currentDistance;
            previousInside = currentInside;
        }
        return output;
    }

    /// <summary>
    /// Fan-triangulates from the first vertex, so a pentagon gives three triangles. Each triangle
    /// gets three unshared vertices with its own flat normal, and zero-area triangles are skipped.
    /// </summary>
    private static void AddPolygon(
        IReadOnlyList<CadVector3> polygon,
        List<CadMeshVertex> vertices,
        List<int> indices)
    {
        if (polygon.Count < 3) return;
        var first = polygon[0];
        for (var index = 1; index < polygon.Count - 1; index++)
        {
            var second = polygon[index];
            var third = polygon[index + 1];
            var normal = Vector3.Cross(ToVector(second) - ToVector(first), ToVector(third) - ToVector(first));
            if (normal.LengthSquared() <= 1e-10f) continue;
            normal = Vector3.Normalize(normal);
            var start = vertices.Count;
            var cadNormal = new CadVector3(normal.X, normal.Y, normal.Z);
            vertices.Add(new CadMeshVertex(first, cadNormal));
            vertices.Add(new CadMeshVertex(second, cadNormal));
            vertices.Add(new CadMeshVertex(third, cadNormal));
            indices.Add(start + 0);
            indices.Add(start + 1);
            indices.Add(start + 2);
        }
    }

    private static bool IsInside(ModelBounds bounds, BuildVolume volume) =>
        bounds.MinX >= -GeometryTolerance && bounds.MinY >= -GeometryTolerance && bounds.MinZ >= -GeometryTolerance &&
        bounds.MaxX <= volume.Width + GeometryTolerance && bounds.MaxY <= volume.Depth + GeometryTolerance && bounds.MaxZ <= volume.Height + GeometryTolerance;

    /// <summary>
    /// True when any one axis separates the bounds from the volume.
    /// </summary>
    private static bool IsCompletelyOutside(ModelBounds bounds, BuildVolume volume) =>
        bounds.MaxX < -GeometryTolerance || bounds.MinX > volume.Width + GeometryTolerance ||
        bounds.MaxY < -GeometryTolerance || bounds.MinY > volume.Depth + GeometryTolerance ||
        bounds.MaxZ < -GeometryTolerance || bounds.MinZ > volume.Height + GeometryTolerance;

    /// <summary>
    /// System.Numerics uses row vectors, so the factors apply left to right: move the pivot (XY
    /// centre, bottom Z of the source bounds) to the origin, scale, rotate about X, then Y, then Z,
    /// then move back plus the position. Example: source X from 0 to 10 with scale 2 and no
    /// rotation or offset maps x=0 to -5.
    /// </summary>
    private static Matrix4x4 CreateTransform(WorkspaceRenderMesh source)
    {
        var bounds = source.SourceBounds;
        var transform = source.Transform;
        var pivot = new Vector3(
            (float)((bounds.MinX + bounds.MaxX) / 2.0),
            (float)((bounds.MinY + bounds.MaxY) / 2.0),
            (float)bounds.MinZ);
        return
            Matrix4x4.CreateTranslation(-pivot) *
            Matrix4x4.CreateScale(
                (float)transform.EffectiveScaleX,
                (float)transform.EffectiveScaleY,
                (float)transform.EffectiveScaleZ) *
            Matrix4x4.CreateRotationX(ToRadians(transform.RotationX)) *
            Matrix4x4.CreateRotationY(ToRadians(transform.RotationY)) *
            Matrix4x4.CreateRotationZ(ToRadians(transform.RotationZ)) *
            Matrix4x4.CreateTranslation(pivot.X + (float)transform.PositionX, pivot.Y + (float)transform.PositionY, pivot.Z + (float)transform.PositionZ);
    }

    private static CadVector3 Transform(CadVector3 position, Matrix4x4 matrix)
    {
        var value = Vector3.Transform(ToVector(position), matrix);
        return new CadVector3(value.X, value.Y, value.Z);
    }

    private static CadVector3 Interpolate(CadVector3 first, CadVector3 second, double amount) =>
        new(
            first.X + (second.X - first.X) * amount,
            first.Y + (second.Y - first.Y) * amount,
            first.Z + (second.Z - first.Z) * amount);

    /// <summary>
    /// Narrows to float for System.Numerics math, so transformed and normal values carry float
    /// precision.
    /// </summary>
    private static Vector3 ToVector(CadVector3 value) => new((float)value.X, (float)value.Y, (float)value.Z);
    private static float ToRadians(double degrees) => (float)(degrees * Math.PI / 180.0);

    /// <summary>
    /// SignedDistance is positive on the kept side: for the Width=200 plane, a point at x=210 gives
    /// 200-210 = -10, which is outside.
    /// </summary>
    private readonly record struct BoundaryPlane(Axis Axis, double Coordinate, bool KeepGreater)
    {
        internal double SignedDistance(CadVector3 point)
        {
            var value = Axis == Axis.X ? point.X : Axis == Axis.Y ? point.Y : point.Z;
            return KeepGreater ? value - Coordinate : Coordinate - value;
        }
    }

    /// <summary>
    /// Stores the inputs that decide cache validity alongside the violation computed from them.
    /// </summary>
    private sealed record CacheEntry(
        CadMeshData SourceMesh,
        ModelBounds SourceBounds,
        ModelTransformState Transform,
        BuildVolume Volume,
        WorkspaceBuildVolumeViolation Violation);

    private enum Axis { X, Y, Z }
}
