/*
 * Maps model points and normals between source coordinates and their placed position on the plate,
 * using a pivot at the bottom center of the source bounds, scaling before the X, Y and Z rotations
 * and adding the position offset last. The same rotation-scale matrix drives forward and inverse
 * point mapping, normal mapping and the flat-orientation search, so changing its order changes all
 * of them together. The flat search turns each large group of like-facing triangles downward,
 * rebuilds Euler angles from the result, and keeps the candidate that BetterFlatOrientation ranks
 * highest using MeasureFlatOrientation's score. Preview validation captures the active plate's
 * state, then runs behind a shared gate.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Xml.Linq;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// Returns the axis-aligned box of the positions in one pass; an empty sequence throws
    /// InvalidDataException instead of producing a box.
    /// </summary>
    private static ModelBounds GetBounds(IEnumerable<CadVector3> positions, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var enumerator = positions.GetEnumerator();
        if (!enumerator.MoveNext()) throw new InvalidDataException("模型没有顶点。");
        var first = enumerator.Current;
        var minX = first.X; var minY = first.Y; var minZ = first.Z;
        var maxX = first.X; var maxY = first.Y; var maxZ = first.Z;
        var counter = 0;
        while (enumerator.MoveNext())
        {
            // The mask checks cancellation on the first loop pass and then once every 4096 points,
            // so most iterations skip the token check.
            if ((counter++ & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            var p = enumerator.Current;
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
        }
        return new ModelBounds(minX, minY, minZ, maxX, maxY, maxZ);
    }

    /// <summary>
    /// The pivot is the XY center and bottom Z of the source bounds. Example: bounds X 0..10, Y
    /// 0..4, Z 2..8 give pivot (5, 2, 2). At scale 2 with no rotation, point (10, 2, 2) becomes
    /// local (5, 0, 0), then (10, 0, 0), then (15, 2, 2) plus the position offset. Floats are used
    /// only after the pivot is subtracted.
    /// </summary>
    private static CadVector3 TransformPosition(WorkspaceItem item, CadVector3 position)
    {
        var pivot = new CadVector3((item.SourceBounds.MinX + item.SourceBounds.MaxX) / 2d, (item.SourceBounds.MinY + item.SourceBounds.MaxY) / 2d, item.SourceBounds.MinZ);
        var localPoint = new Vector3(
            (float)(position.X - pivot.X),
            (float)(position.Y - pivot.Y),
            (float)(position.Z - pivot.Z));
        var transformed = Vector3.Transform(localPoint, CreateRotationScaleMatrix(item.Transform));
        return new CadVector3(
            transformed.X + pivot.X + item.Transform.PositionX,
            transformed.Y + pivot.Y + item.Transform.PositionY,
            transformed.Z + pivot.Z + item.Transform.PositionZ);
    }

    /// <summary>
    /// Builds the same mapping as TransformPosition as one matrix. System.Numerics multiplies row
    /// vectors, so the left-most factor applies first: move the pivot to the origin, rotate and
    /// scale, then move to the pivot plus the position.
    /// </summary>
    private static Matrix4x4 CreateTransformMatrix(ModelBounds sourceBounds, ModelTransformState transform)
    {
        var pivot = new Vector3(
            (float)((sourceBounds.MinX + sourceBounds.MaxX) / 2d),
            (float)((sourceBounds.MinY + sourceBounds.MaxY) / 2d),
            (float)sourceBounds.MinZ);
        return Matrix4x4.CreateTranslation(-pivot)
            * CreateRotationScaleMatrix(transform)
            * Matrix4x4.CreateTranslation(pivot.X + (float)transform.PositionX, pivot.Y + (float)transform.PositionY, pivot.Z + (float)transform.PositionZ);
    }

    /// <summary>
    /// Undoes TransformPosition in reverse order: it removes the pivot and position, applies the
    /// inverse rotation-scale, then adds the pivot back.
    /// </summary>
    private static CadVector3 InverseTransformPosition(WorkspaceItem item, CadVector3 position)
    {
        var pivot = new CadVector3(
            (item.SourceBounds.MinX + item.SourceBounds.MaxX) / 2d,
            (item.SourceBounds.MinY + item.SourceBounds.MaxY) / 2d,
            item.SourceBounds.MinZ);
        var translated = new Vector3(
            (float)(position.X - pivot.X - item.Transform.PositionX),
            (float)(position.Y - pivot.Y - item.Transform.PositionY),
            (float)(position.Z - pivot.Z - item.Transform.PositionZ));
        // A zero scale on any axis makes the matrix singular, and no source point can then be
        // recovered, so this throws rather than returning a wrong point.
        if (!Matrix4x4.Invert(CreateRotationScaleMatrix(item.Transform), out var inverse))
            throw new InvalidOperationException("无法反算模型变换中的表面标记位置。");
        var local = Vector3.Transform(translated, inverse);
        return new CadVector3(local.X + pivot.X, local.Y + pivot.Y, local.Z + pivot.Z);
    }

    /// <summary>
    /// Normals go through the inverse transpose so they stay perpendicular to their surfaces under
    /// non-uniform scale. If the rotation-scale matrix is singular, the rotation alone is used.
    /// </summary>
    private static CadVector3 TransformNormal(WorkspaceItem item, CadVector3 normal)
    {
        var normalMatrix = Matrix4x4.Invert(CreateRotationScaleMatrix(item.Transform), out var inverse)
            ? Matrix4x4.Transpose(inverse)
            : CreateRotationMatrix(item.Transform);
        var transformed = Vector3.TransformNormal(new Vector3((float)normal.X, (float)normal.Y, (float)normal.Z), normalMatrix);
        // A normal that collapses to near-zero length is replaced by +Z, so callers always get a
        // unit vector.
        transformed = transformed.LengthSquared() <= 1e-20f ? Vector3.UnitZ : Vector3.Normalize(transformed);
        return new CadVector3(transformed.X, transformed.Y, transformed.Z);
    }

    /// <summary>
    /// Scale is the left factor, so with row vectors points are scaled along the source axes before
    /// they are rotated.
    /// </summary>
    private static Matrix4x4 CreateRotationScaleMatrix(ModelTransformState transform)
    {
        return Matrix4x4.CreateScale(
                (float)transform.EffectiveScaleX,
                (float)transform.EffectiveScaleY,
                (float)transform.EffectiveScaleZ)
            * CreateRotationMatrix(transform);
    }

    /// <summary>
    /// Angles are in degrees, and points turn about X, then Y, then Z. ExtractXyzRotation reads
    /// angles back assuming this same order.
    /// </summary>
    private static Matrix4x4 CreateRotationMatrix(ModelTransformState transform)
    {
        return Matrix4x4.CreateRotationX(ToRadians(transform.RotationX))
            * Matrix4x4.CreateRotationY(ToRadians(transform.RotationY))
            * Matrix4x4.CreateRotationZ(ToRadians(transform.RotationZ));
    }

    /// <summary>
    /// Builds the rotation that turns direction source onto direction target. Both inputs are
    /// normalized first, so their lengths do not matter.
    /// </summary>
    private static Matrix4x4 CreateVectorAlignmentRotation(Vector3 source, Vector3 target)
    {
        source = Vector3.Normalize(source);
        target = Vector3.Normalize(target);
        // Rounding can push the dot product slightly past ±1, so it is clamped.
        var dot = Math.Clamp(Vector3.Dot(source, target), -1f, 1f);
        var axis = Vector3.Cross(source, target);
        var axisLength = axis.Length();
        // Parallel vectors pointing the same way need no rotation.
        if (axisLength < 1e-10f && dot >= 0f)
            return Matrix4x4.Identity;
        Vector3 unitAxis;
        float angle;
        // Opposite vectors give a zero cross product, so any axis perpendicular to source serves
        // for a half turn. The code crosses with X, or with Y when source lies nearly along X.
        if (axisLength < 1e-10f)
        {
            unitAxis = Vector3.Cross(source, Vector3.UnitX);
            if (unitAxis.LengthSquared() < 1e-6f)
                unitAxis = Vector3.Cross(source, Vector3.UnitY);
            unitAxis = Vector3.Normalize(unitAxis);
            angle = MathF.PI;
        }
        else
        {
            unitAxis = axis / axisLength;
            // Atan2 of the sine (cross length) and the cosine (dot) gives the angle in [0, π] and
            // stays accurate near 0 and π.
            angle = MathF.Atan2(axisLength, dot);
        }
        return Matrix4x4.CreateFromQuaternion(Quaternion.CreateFromAxisAngle(unitAxis, angle));
    }

    /// <summary>
    /// Reads X, Y and Z angles in degrees back from a rotation matrix, so FindFlatOrientation can
    /// store a composed rotation as Transform angles.
    /// </summary>
    private static (double X, double Y, double Z) ExtractXyzRotation(Matrix4x4 matrix)
    {
        // Y is taken from -M13, clamped so that rounding past ±1 cannot give NaN from Asin.
        var y = Math.Asin(Math.Clamp(-matrix.M13, -1f, 1f));
        double x;
        double z;
        // When cos Y is near zero, X and Z turn about the same axis and only their combination is
        // known. Z is then set to 0 and the whole turn goes into X, read from M21 and M22 with its
        // sign picked by which pole Y is at.
        if (Math.Abs(Math.Cos(y)) > 1e-6)
        {
            x = Math.Atan2(matrix.M23, matrix.M33);
            z = Math.Atan2(matrix.M12, matrix.M11);
        }
        else
        {
            x = -matrix.M13 > 0 ? Math.Atan2(matrix.M21, matrix.M22) : Math.Atan2(-matrix.M21, matrix.M22);
            z = 0;
        }
        return (NormalizeDegrees(x * (180d / Math.PI)), NormalizeDegrees(y * (180d / Math.PI)), NormalizeDegrees(z * (180d / Math.PI)));
    }

    private static float ToRadians(double degrees) => (float)(degrees * Math.PI / 180d);
    /// <summary>
    /// Maps any angle into [0, 360). C#'s % keeps the sign of the dividend, so -90 gives -90 and
    /// then 270, while 720 gives 0.
    /// </summary>
    private static double NormalizeDegrees(double value)
    {
        var result = value % 360d;
        return result < 0 ? result + 360d : result;
    }

    private static WorkspacePoint3 ToPoint(CadVector3 value) => new(value.X, value.Y, value.Z);

    /// <summary>
    /// The item's current orientation is scored first as the baseline, and a candidate replaces it
    /// only if it ranks strictly better. Points are pivot-relative and rotated and scaled, without
    /// the position offset, which no shape-based score depends on.
    /// </summary>
    private static OrientationCandidate FindFlatOrientation(WorkspaceItem source, CancellationToken token = default)
    {
        // 底面不必对应原始三角形。这里按法向聚合三角形面积（法向分量按 0.0001
        // 量化），检查面积最大的 64 个候选方向。
        var positions = OrientationPoints(source, token);
        var groups = new Dictionary<(int X, int Y, int Z), (Vector3 Normal, double Area)>();
        var indices = source.Mesh.TriangleIndices;
        for (var i = 0; i < indices.Length; i += 3)
        {
            if (i % (3 * 1024) == 0) token.ThrowIfCancellationRequested();
            var a = positions[indices[i]];
            var b = positions[indices[i + 1]];
            var c = positions[indices[i + 2]];
            var cross = Vector3.Cross(b - a, c - a);
            // The cross length is twice the triangle area. Only rankings use it, so the factor of
            // two does not matter.
            double area = cross.Length();
            if (area <= 1e-10) continue;
            var normal = Vector3.Normalize(cross);
            // Near-identical normals, such as those of coplanar triangles on one flat face, share
            // a key and sum their areas. Each group keeps the first normal seen.
            var key = ((int)Math.Round(normal.X * 10000), (int)Math.Round(normal.Y * 10000), (int)Math.Round(normal.Z * 10000));
            if (groups.TryGetValue(key, out var group)) groups[key] = (group.Normal, group.Area + area);
            else groups[key] = (normal, area);
        }
        // 候选方向依次比较：重心是否落在接触区内、接触面积、悬空面积和高度。

        var best = MeasureFlatOrientation(source, token);
        var baseMatrix = CreateRotationMatrix(source.Transform);
        foreach (var group in groups.Values.OrderByDescending(v => v.Area).Take(64))
        {
            token.ThrowIfCancellationRequested();
            // Turning the group's normal to -Z makes that face point down onto the bed.
            var alignment = CreateVectorAlignmentRotation(group.Normal, -Vector3.UnitZ);
            // With row vectors, baseMatrix * alignment applies the current rotation and then the
            // alignment. This matches the space the normal was measured in. Scale stays in
            // Transform unchanged.
            var rotation = ExtractXyzRotation(baseMatrix * alignment);
            var candidate = source with
            {
                Transform = source.Transform with { RotationX = rotation.X, RotationY = rotation.Y, RotationZ = rotation.Z },
                TransformedBoundsCache = null
            };
            var score = MeasureFlatOrientation(candidate, token);
            if (BetterFlatOrientation(score, best)) best = score;
        }
        return new OrientationCandidate(best.Item, best.Support);
    }

    /// <summary>
    /// Ranks stability first, then larger contact, then smaller support, then lower height. Each
    /// tolerance is 0.01 or 0.01% of the larger value, whichever is bigger. For example, contacts
    /// of 100 and 100.005 count as equal, so support decides.
    /// </summary>
    private static bool BetterFlatOrientation(FlatScore candidate, FlatScore current)
    {
        if (candidate.Stable != current.Stable)
            return candidate.Stable;
        var contactEpsilon = Math.Max(0.01, Math.Max(candidate.Contact, current.Contact) * 0.0001);
        if (Math.Abs(candidate.Contact - current.Contact) > contactEpsilon)
            return candidate.Contact > current.Contact;
        var supportEpsilon = Math.Max(0.01, Math.Max(candidate.Support, current.Support) * 0.0001);
        if (Math.Abs(candidate.Support - current.Support) > supportEpsilon)
            return candidate.Support < current.Support;
        // A tie on every key returns false, so the earlier candidate, possibly the baseline, is
        // kept.
        return candidate.Height < current.Height - 0.01;
    }

    /// <summary>
    /// Scores one orientation from OrientationPoints. The mesh needs at least one vertex, because
    /// Min and points[0] throw on an empty array.
    /// </summary>
    private static FlatScore MeasureFlatOrientation(WorkspaceItem item, CancellationToken token)
    {
        var points = OrientationPoints(item, token);
        var minZ = points.Min(p => p.Z);
        var maxZ = points.Max(p => p.Z);
        double contactArea = 0, bottomAreaSum = 0, areaSum = 0;
        var centroidS = Vector3.Zero;
        var contactTriangles = new List<System.Numerics.Vector2>();
        var indices = item.Mesh.TriangleIndices;
        var origin = points[0];
        for (var i = 0; i < indices.Length; i += 3)
        {
            if (i % (3 * 1024) == 0) token.ThrowIfCancellationRequested();
            var a = points[indices[i]]; var b = points[indices[i + 1]]; var c = points[indices[i + 2]];
            var cross = Vector3.Cross(b - a, c - a);
            double area = cross.Length();
            if (area <= 1e-10) continue;
            var normalZ = cross.Z;
            // The triple product relative to points[0] is six times the signed volume of the
            // tetrahedron from that point to the triangle. Over a closed mesh the sum is six times
            // the enclosed volume.
            var doubleArea = Vector3.Dot(a - origin, Vector3.Cross(b - origin, c - origin));
            areaSum += doubleArea;
            // (a+b+c+origin)/4 is the tetrahedron's centroid, so this sum is volume-weighted.
            // Dividing by the total gives the solid's center of mass.
            centroidS += (a + b + c + origin) * (float)(doubleArea / 4d);
            // Triangles with all vertices within 0.01 of the lowest Z lie on the bed, and
            // |cross.Z|/2 is their area projected onto XY.
            if (a.Z <= minZ + 0.01f && b.Z <= minZ + 0.01f && c.Z <= minZ + 0.01f)
            {
                contactArea += Math.Abs(normalZ) / 2f;
                contactTriangles.Add(new System.Numerics.Vector2(a.X, a.Y));
                contactTriangles.Add(new System.Numerics.Vector2(b.X, b.Y));
                contactTriangles.Add(new System.Numerics.Vector2(c.X, c.Y));
            }
            else if (normalZ / area < -0.15 && (a.Z + b.Z + c.Z) / 3f > minZ + 0.05)
            {
                // Counts triangles whose unit normal Z is below -0.15, which face downward, and
                // whose average height is more than 0.05 above the bed. Their projected area is
                // the overhang that needs support.
                bottomAreaSum += -normalZ / 2f;
            }
        }
        // A near-zero total volume, as from an open or flat mesh, falls back to the center of the
        // XY bounds.
        var centroid = Math.Abs(areaSum) > 1e-8 ? centroidS / (float)areaSum : new Vector3((points.Min(p => p.X) + points.Max(p => p.X)) / 2f, (points.Min(p => p.Y) + points.Max(p => p.Y)) / 2f, 0);
        return new FlatScore(item, contactArea, bottomAreaSum, maxZ - minZ, ContactHullContains(contactTriangles, new System.Numerics.Vector2(centroid.X, centroid.Y)));
    }

    /// <summary>
    /// Returns one rotated, scaled, pivot-relative point per mesh vertex, so triangle indices
    /// address the array directly.
    /// </summary>
    private static System.Numerics.Vector3[] OrientationPoints(WorkspaceItem item, CancellationToken token)
    {
        var bounds = item.SourceBounds;
        var pivot = new CadVector3((bounds.MinX + bounds.MaxX) / 2d, (bounds.MinY + bounds.MaxY) / 2d, bounds.MinZ);
        var matrix = CreateRotationScaleMatrix(item.Transform);
        var vertices = item.Mesh.Vertices;
        var result = new System.Numerics.Vector3[vertices.Length];
        for (var i = 0; i < vertices.Length; i++)
        {
            if (i % 1024 == 0) token.ThrowIfCancellationRequested();
            var p = vertices[i].Position;
            result[i] = Vector3.Transform(new Vector3((float)(p.X - pivot.X), (float)(p.Y - pivot.Y), (float)(p.Z - pivot.Z)), matrix);
        }
        return result;
    }

    /// <summary>
    /// Builds the convex hull with a monotone chain: points are sorted, the lower hull is built
    /// left to right and the upper hull right to left. Popping on cross &lt;= 0 drops collinear
    /// points, and the hull runs counterclockwise.
    /// </summary>
    private static bool ContactHullContains(List<System.Numerics.Vector2> contacts, System.Numerics.Vector2 point)
    {
        var points = contacts.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
        if (points.Length < 3) return false;
        static double Cross(System.Numerics.Vector2 origin, System.Numerics.Vector2 a, System.Numerics.Vector2 b) => (a.X - origin.X) * (double)(b.Y - origin.Y) - (a.Y - origin.Y) * (double)(b.X - origin.X);
        var hull = new List<System.Numerics.Vector2>();
        foreach (var p in points)
        {
            while (hull.Count >= 2 && Cross(hull[^2], hull[^1], p) <= 0) hull.RemoveAt(hull.Count - 1);
            hull.Add(p);
        }
        // The upper pass starts after this count, so it never pops lower-hull points.
        var lower = hull.Count;
        for (var i = points.Length - 2; i >= 0; i--)
        {
            var p = points[i];
            while (hull.Count > lower && Cross(hull[^2], hull[^1], p) <= 0) hull.RemoveAt(hull.Count - 1);
            hull.Add(p);
        }
        // The upper pass ends by re-adding the first point, so fewer than four entries means the
        // contacts are collinear and enclose no area. Otherwise the point must lie left of every
        // edge, and the -0.001 margin lets points on an edge count as inside.
        if (hull.Count < 4) return false;
        // 重点仅在轮廓接触区域内给出支撑面状态，外部不提供底面支持。
        for (var i = 0; i < hull.Count - 1; i++)
            if (Cross(hull[i], hull[i + 1], point) < -0.001) return false;
        return true;
    }

    /// <summary>
    /// Builds a display-only snapshot of the active plate with no cancellation token.
    /// </summary>
    public ModelWorkspaceSnapshot CreateDisplaySnapshot() => CreateSnapshot(ActivePlate, default, displayOnly: true);

    /// <summary>
    /// Gathers everything preview validation depends on: build volume, active plate, each item's
    /// mesh, bounds and transform, modifier snapshots, and a copied array of surface marks.
    /// </summary>
    public WorkspaceValidationIdentity GetValidationIdentity() => new(
        _buildVolume,
        _activePlateId,
        ActivePlate.Items.Select(item => new WorkspaceRenderMesh(
            item.Id,
            item.Name,
            item.Mesh,
            item.SourceBounds,
            item.Transform,
            false)).ToArray(),
        CreateModifierSnapshots(ActivePlate),
        ActivePlate.SurfaceMarks.ToArray());

    public async Task<WorkspaceValidationResult> ValidateForPreviewAsync(
        CancellationToken cancellationToken = default,
        TimeSpan? automaticBudget = null,
        IProgress<WorkspaceValidationResult>? progress = null)
    {
        // A null budget compares as false, so only a negative budget throws.
        if (automaticBudget < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(automaticBudget));
        // Identity, state and volume are captured before waiting on the gate. The result therefore
        // reflects the plate as it was at call time, not changes made while the call was queued.
        var identity = GetValidationIdentity();
        var state = CaptureState();
        var volume = _buildVolume;
        // If cancellation arrives while waiting, this throws before the try block, so the finally
        // block releases the gate only after it was acquired.
        await _validationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ValidateCheckpointAsync(state, volume, identity, progress, automaticBudget, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _validationGate.Release();
        }
    }

    private sealed record GeometrySurfaceAnalysis(IReadOnlyList<double> OverhangRegionAreas, double BedContactArea);
    private sealed record ValidatedCutConnector(WorkspaceCutConnector Connector, Vector3 LocalCenter);

    private sealed partial record ValidatedCutGroove(
        WorkspaceCutGroove Groove,
        IReadOnlyList<Vector3> LocalCenters,
        Vector3 CrossAxis,
        Vector3 GrooveAxis,
        double OuterWidth,
        double HalfSpan);

    /// <summary>
    /// An item participates only when its Id is among the selected object ids.
    /// </summary>
    private bool IsParticipating(WorkspaceItem item) => _selectedObjectIds.Contains(item.Id);
}
