/*
 * Builds triangle meshes for extrude, revolve, sweep and loft operations from planar section
 * contours, and hands appearance meshes to a separate builder. Each operation checks its
 * parameters and gets oriented contours from Section. It then maps 2D contour points into 3D
 * through a local placement function and stitches side walls from quads. When requested, it
 * triangulates end caps with Clipper. All triangles collect in a SurfaceMesh, whose Finish
 * validates and returns the result. Invalid input throws InvalidDataException, and the
 * cancellation token is checked inside every long loop.
 */
using System.Numerics;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Geometry.Contours;

namespace TorviNia.Geometry;

public static class CadAdvancedSurfaceBuilder
{
    /// <summary>
    /// Caps the total point count of one section (also passed to the contour limits) and the number
    /// of points in a polyline path.
    /// </summary>
    private const int MaximumPoints = 4096;
    /// <summary>
    /// Triangle budget enforced twice: as a pre-estimate in CheckSize and as a hard limit in
    /// SurfaceMesh.Triangle, which counts three indices per triangle.
    /// </summary>
    private const int MaximumTriangles = 1000000;
    /// <summary>
    /// Converts float contour coordinates to Clipper integer coordinates, a resolution of 0.00001.
    /// Vector also uses it as the largest allowed absolute coordinate.
    /// </summary>
    private const double Scale = 100000;

    public static CadMeshData Build(CadAdvancedGeometryDefinition definition, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        cancellationToken.ThrowIfCancellationRequested();
        // Segments must lie in 3..2048, and Kind must be a defined enum value before dispatch.
        if (definition.Segments is < 3 or > 2048 || !Enum.IsDefined(definition.Kind))
            throw new InvalidDataException("高级曲面离散参数无效。");
        return definition.Kind switch
        {
            CadAdvancedGeometryKind.Extrude => Extrude(definition, cancellationToken),
            CadAdvancedGeometryKind.Revolve => Revolve(definition, cancellationToken),
            CadAdvancedGeometryKind.Sweep => Sweep(definition, cancellationToken),
            CadAdvancedGeometryKind.Loft => Loft(definition, cancellationToken),
            CadAdvancedGeometryKind.AppearanceMesh => CadAppearanceMeshBuilder.Build(
                definition.AppearanceMesh ?? throw new InvalidDataException("CAD_APPEARANCE_MESH_REQUIRED"), cancellationToken),
            _ => throw new InvalidDataException("该算子需要输入实体网格。")
        };
    }

    /// <summary>
    /// Extrudes the single section along its plane normal, which is x × y. The offset shifts the
    /// start so the solid spans [0,h], [-h,0] or [-h/2,h/2]. For example, a symmetric height of 10
    /// starts at -5 along the normal and ends at +5.
    /// </summary>
    private static CadMeshData Extrude(CadAdvancedGeometryDefinition definition, CancellationToken token)
    {
        if (!double.IsFinite(definition.Distance) || definition.Distance is < 0.1 or > 300 ||
            !Enum.IsDefined(definition.ExtrudeDirection))
            throw new InvalidDataException("拉伸高度必须在 0.1–300 mm 内，方向必须有效。");
        var contours = Section(definition, 1, 0, token);
        var section = definition.Sections[0];
        SectionFrame(section, out var x, out var y);
        var normal = Vector3.Normalize(Vector3.Cross(x, y));
        float height = (float)definition.Distance;
        float offset = definition.ExtrudeDirection switch
        {
            CadExtrudeDirection.Negative => -height,
            CadExtrudeDirection.Symmetric => -height / 2,
            _ => 0
        };
        var origin = Vector(section.Origin) + normal * offset;
        // The end argument is 0 for the start face and 1 for the far face, so end × height is the
        // travel along the normal.
        Vector3 Place(Vector2 point, int end) => origin + x * point.X + y * point.Y + normal * (height * end);
        var builder = new SurfaceMesh(token);
        // With steps = 2, Connect emits exactly one band of quads, from end 0 to end 1.
        Connect(contours, 2, Place, builder, token);
        if (definition.CapEnds)
        {
            // Both caps reuse the same 2D triangulation. The start cap is reversed so its
            // triangles face the opposite way to the far cap.
            Caps(contours, point => Place(point, 0), true, builder);
            Caps(contours, point => Place(point, 1), false, builder);
        }
        return builder.Finish();
    }

    /// <summary>
    /// Revolves the section about an axis. Contour X is read as the radius from the axis and Y as
    /// the height along it. The sweep is split into Segments angular steps.
    /// </summary>
    private static CadMeshData Revolve(CadAdvancedGeometryDefinition definition, CancellationToken token)
    {
        var contours = Section(definition, 1, 0, token);
        // Default frame: z is the normalized axis and x, y span the plane of rotation. The
        // contours are then already taken as (radius, height) coordinates.
        Frame(definition.AxisDirection, out var x, out var y, out var z);
        var origin = Vector(definition.AxisOrigin);
        // With the section's own frame, the section plane must contain the axis. Its normal must
        // be perpendicular to z within 1e-5, and the offset from the axis origin must lie in the
        // plane within 0.001.
        if (definition.RevolveUseSectionFrame)
        {
            var section = definition.Sections[0];
            SectionFrame(section, out var sx, out var sy); var normal = Vector3.Normalize(Vector3.Cross(sx, sy));
            var offset = Vector(section.Origin) - origin;
            if (MathF.Abs(Vector3.Dot(normal, z)) > 1e-5f || MathF.Abs(Vector3.Dot(offset, normal)) > .001f)
                throw new InvalidDataException("旋转截面所在平面必须包含旋转轴。");
            // x becomes the in-plane direction perpendicular to the axis. It is flipped so the
            // outer ring's centroid has a positive radius, which puts a one-sided section at X ≥
            // 0.
            x = Vector3.Normalize(Vector3.Cross(normal, z));
            var centroid = contours[0].Aggregate(Vector3.Zero, (sum, p) => sum + offset + sx * p.X + sy * p.Y) / contours[0].Length;
            if (Vector3.Dot(centroid, x) < 0 ) x = -x;
            y = Vector3.Normalize(Vector3.Cross(z, x));
            for (int ring = 0; ring < contours.Length; ring++)
            {
                // Each point is re-expressed relative to the axis origin as (distance along x,
                // distance along z), that is, (radius, height).
                contours[ring] = contours[ring].Select(point =>
                {
                    var p = offset + sx * point.X + sy * point.Y;
                    return new Vector2(Vector3.Dot(p, x), Vector3.Dot(p, z));
                }).ToArray();
                // The projection can mirror the contour, so orientation is re-imposed: positive
                // signed area for the outer ring, the opposite for holes.
                if (CadContourOperations.SignedArea(contours[ring]) > 0 != (ring == 0)) Array.Reverse(contours[ring]);
            }
        }
        // A negative X after projection means the section crosses the axis, so it is rejected.
        if (!double.IsFinite(definition.AngleDegrees) || definition.AngleDegrees is <= 0 or > 360 ||
            contours.Any(ring => ring.Any(point => point.X < 0)))
            throw new InvalidDataException("旋转角度须在 (0,360]，截面半径不得为负。");
        bool closed = definition.AngleDegrees == 360;
        // Estimates two triangles per contour point per angular step, plus the caps.
        int steps = definition.Segments; CheckSize(contours.Sum(ring => ring.Length), steps, contours.Sum(ring => ring.Length));
        var builder = new SurfaceMesh(token);
        Vector3 Place(Vector2 point, int step)
        {
            // On a full turn, the last step maps back to angle 0. The seam then reuses the exact
            // first-step positions instead of rounded cos/sin of 2π. For example, with 4 steps
            // over 360°, step 1 is 90° and step 4 is 0°.
            var angle = (closed && step == steps ? 0 : step) * definition.AngleDegrees * Math.PI / (180 * steps);
            return origin + x * (point.X * (float)Math.Cos(angle)) + y * (point.X * (float)Math.Sin(angle)) + z * point.Y;
        }
        // Each quad joins ring edge i→j between adjacent angles. Its vertex order is the reverse
        // of the order Connect uses.
        foreach (var ring in contours) for (int step = 0; step < steps; step++)
            {
                token.ThrowIfCancellationRequested();
                for (int i = 0; i < ring.Length; i++)
                { int j = (i + 1) % ring.Length; builder.Quad(Place(ring[i], step), Place(ring[i], step + 1), Place(ring[j], step + 1), Place(ring[j], step)); }
            }
        // Only partial revolutions get caps, at the start and end angles. Their winding flags are
        // the opposite of Extrude's to match the reversed wall order.
        if (!closed && definition.CapEnds) { Caps(contours, point => Place(point, 0), false, builder); Caps(contours, point => Place(point, steps), true, builder); }
        return builder.Finish();
    }
    /// <summary>
    /// Sweeps the single section along a sampled path. Each sample gets a frame (tangent, x, y),
    /// and an optional twist grows linearly with arc length.
    /// </summary>
    private static CadMeshData Sweep(CadAdvancedGeometryDefinition definition, CancellationToken token)
    {
        var contours = Section(definition, 1, 0, token);
        var path = SamplePath(definition.Path ?? throw new InvalidDataException("扫掠缺少路径。"), token);
        if (!Enum.IsDefined(definition.Orientation) || !double.IsFinite(definition.TwistDegrees) || Math.Abs(definition.TwistDegrees) > 3600)
            throw new InvalidDataException("扫掠朝向或扭转参数无效。");
        // Estimates the triangle count from one quad band per path segment.
        CheckSize(contours.Sum(ring => ring.Length), path.Length - 1, contours.Sum(ring => ring.Length));
        // The section's farthest point from its origin, used as the tube radius for clearance
        // checks.
        float radius = contours.SelectMany(ring => ring).Max(point => point.Length());
        ValidatePathClearance(path, radius, token);
        var tangents = new Vector3[path.Length]; var distances = new float[path.Length];
        for (int i = 0; i < path.Length; i++)
        {
            // Each tangent bisects the incoming and outgoing directions, and the ends use their
            // single segment. Turns sharper than 120° (dot < -0.5) are rejected because the
            // bisector degenerates as the turn nears 180°.
            var incoming = i == 0 ? Vector3.Normalize(path[1] - path[0]) : Vector3.Normalize(path[i] - path[i - 1]);
            var outgoing = i == path.Length - 1 ? incoming : Vector3.Normalize(path[i + 1] - path[i]);
            if (Vector3.Dot(incoming, outgoing) < -.5f) throw new InvalidDataException("扫掠路径急转超过 120 度，无法保证截面不翻转。");
            tangents[i] = Vector3.Normalize(incoming + outgoing);
            // Cumulative arc length to each sample, which drives the twist.
            if (i > 0) distances[i] = distances[i - 1] + Vector3.Distance(path[i - 1], path[i]);
        }
        var xs = new Vector3[path.Length]; var ys = new Vector3[path.Length];
        // The section's XAxis is projected onto the plane perpendicular to the first tangent. If
        // it is parallel to that tangent, Frame supplies an arbitrary perpendicular instead.
        var initial = Vector(definition.Sections[0].XAxis); initial -= tangents[0] * Vector3.Dot(initial, tangents[0]);
        if (initial.LengthSquared() < 1e-8f) { Frame(Cad(tangents[0]), out initial, out _, out _); }
        xs[0] = Vector3.Normalize(initial);
        for (int i = 0; i < path.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            if (i > 0)
            {
                // FixedDirection re-projects the same initial vector at every sample. This fails
                // where the tangent becomes parallel to it.
                if (definition.Orientation == CadSweepOrientation.FixedDirection)
                {
                    var projected = initial - tangents[i] * Vector3.Dot(initial, tangents[i]);
                    if (projected.LengthSquared() < 1e-6f) throw new InvalidDataException("固定方向与路径切线平行，截面朝向不确定。");
                    xs[i] = Vector3.Normalize(projected);
                }
                else
                {
                    // Otherwise the previous x is rotated by the rotation that carries the
                    // previous tangent onto the current one, so the section does not spin about
                    // the path. Parallel tangents keep x unchanged.
                    var axis = Vector3.Cross(tangents[i - 1], tangents[i]);
                    var dot = Math.Clamp(Vector3.Dot(tangents[i - 1], tangents[i]), -1f, 1f);
                    xs[i] = axis.LengthSquared() < 1e-12f ? xs[i - 1] : Vector3.Transform(xs[i - 1], Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), MathF.Acos(dot)));
                }
            }
            // y = tangent × x completes a right-handed orthonormal frame at each sample.
            ys[i] = Vector3.Normalize(Vector3.Cross(tangents[i], xs[i]));
        }
        var builder = new SurfaceMesh(token);
        Vector3 Twisted(Vector2 point, int i)
        {
            // The twist angle is the total twist times the fraction of arc length travelled. For
            // example, a twist of 90° is 45° halfway along. distances[^1] is positive because
            // adjacent samples are at least 0.001 apart.
            double angle = definition.TwistDegrees * Math.PI / 180 * distances[i] / distances[^1];
            float ux = (float)(point.X * Math.Cos(angle) - point.Y * Math.Sin(angle)), uy = (float)(point.X * Math.Sin(angle) + point.Y * Math.Cos(angle));
            return path[i] + xs[i] * ux + ys[i] * uy;
        }
        Connect(contours, path.Length, Twisted, builder, token);
        if (definition.CapEnds)
        {
            Caps(contours, point => Twisted(point, 0), true, builder);
            int last = path.Length - 1;
            Caps(contours, point => Twisted(point, last), false, builder);
        }
        return builder.Finish();
    }
    /// <summary>
    /// Lofts between two sections. Rings with the same index are paired, and both are resampled
    /// when needed so they have matching point counts and a shared start.
    /// </summary>
    private static CadMeshData Loft(CadAdvancedGeometryDefinition definition, CancellationToken token)
    {
        var first = Section(definition, 2, 0, token);
        var second = Section(definition, 2, 1, token);
        if (first.Length != second.Length) throw new InvalidDataException("放样两端的洞拓扑必须一致。");
        var sectionA = definition.Sections[0]; var sectionB = definition.Sections[1];
        SectionFrame(sectionA, out var ax, out var ay); SectionFrame(sectionB, out var bx, out var by);
        var originA = Vector(sectionA.Origin); var originB = Vector(sectionB.Origin);
        // Both section normals must point from A toward B, and the origins must be more than 0.001
        // apart.
        if (Vector3.Distance(originA, originB) < .001f || Vector3.Dot(Vector3.Cross(ax, ay), originB - originA) <= .001f || Vector3.Dot(Vector3.Cross(bx, by), originB - originA) <= .001f)
            throw new InvalidDataException("放样截面须按正法向排列且间距大于 0.001 mm。");
        var builder = new SurfaceMesh(token);
        for (int ring = 0; ring < first.Length; ring++)
        {
            // Resampling happens when point counts differ or a start fraction shifts the
            // correspondence. The cut list merges both rings' corner fractions plus 0, sorted and
            // deduplicated within 1e-9. For example, a square (0.25, 0.5, 0.75, 0) and a triangle
            // (1/3, 2/3, 0) give 0, 0.25, 1/3, 0.5, 2/3, 0.75. That is six points per ring, and
            // every corner of both is kept.
            if (first[ring].Length != second[ring].Length || sectionA.StartFraction != 0 || sectionB.StartFraction != 0)
            {
                double[] cuts = CornerFractions(first[ring], sectionA.StartFraction)
                    .Concat(CornerFractions(second[ring], sectionB.StartFraction)).Append(0).OrderBy(x => x).ToArray();
                var merged = new List<double>();
                foreach (double value in cuts) if (merged.Count == 0 || value - merged[^1] > 1e-9) merged.Add(value);
                // Both rings are sampled at the same fractions, so index i on A corresponds to
                // index i on B.
                first[ring] = Resample(first[ring], merged, sectionA.StartFraction);
                second[ring] = Resample(second[ring], merged, sectionB.StartFraction);
            }
            int count = first[ring].Length;
            for (int i = 0; i < count; i++)
            {
                int j = (i + 1) % count;
                builder.Quad(Place(first[ring][i], originA, ax, ay), Place(first[ring][j], originA, ax, ay), Place(second[ring][j], originB, bx, by), Place(second[ring][i], originB, bx, by));
            }
        }
        if (definition.CapEnds) { Caps(first, point => Place(point, originA, ax, ay), true, builder); Caps(second, point => Place(point, originB, bx, by), false, builder); }
        return builder.Finish();
    }

    /// <summary>
    /// Returns path sample points. A polyline is used as given. Arc and helix paths are sampled at
    /// Segments+1 evenly spaced angles on a circle of Radius around Origin in the XY plane.
    /// </summary>
    public static Vector3[] SamplePath(CadPathDefinition path, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (!Enum.IsDefined(path.Kind) || path.Segments is < 3 or > 2048 || path.Points.Count > MaximumPoints)
            throw new InvalidDataException("路径类型或点数超过支持域。");
        Vector3[] result;
        if (path.Kind == CadPathKind.Polyline)
        {
            if (path.Points.Count < 2) throw new InvalidDataException("路径至少需要两个点。");
            result = path.Points.Select(Vector).ToArray();
        }
        else
        {
            if (!double.IsFinite(path.Radius) || path.Radius is <= 0 or > 10000 ||
                (path.Kind == CadPathKind.Arc && (!double.IsFinite(path.AngleDegrees) || path.AngleDegrees is <= 0 or >= 360)) ||
                (path.Kind != CadPathKind.Arc && (!double.IsFinite(path.Turns) || path.Turns is <= 0 or > 100 ||
                !double.IsFinite(path.Pitch) || path.Pitch is <= 0 or > 10000)))
                throw new InvalidDataException("圆弧或螺旋路径参数无效。");
            var origin = Vector(path.Origin);
            result = new Vector3[path.Segments + 1];
            for (int i = 0; i < result.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                double t = (double)i / path.Segments;
                double angle = t * (path.Kind == CadPathKind.Arc ? path.AngleDegrees / 180 * Math.PI : path.Turns * Math.PI * 2);
                // A helix rises Pitch per turn, reaching Pitch × Turns at t = 1. Arcs stay at the
                // origin's Z.
                result[i] = origin + new Vector3((float)(path.Radius * Math.Cos(angle)), (float)(path.Radius * Math.Sin(angle)),
                    path.Kind == CadPathKind.Helix ? (float)(path.Pitch * path.Turns * t) : 0);
                // Range-checks the computed point with the same limits used for input coordinates.
                Vector(Cad(result[i]));
            }
        }
        // Adjacent samples must be at least 0.001 apart. Later steps rely on this for tangent
        // normalization and the twist division.
        for (int i = 1; i < result.Length; i++)
            if (Vector3.Distance(result[i - 1], result[i]) < .001f) throw new InvalidDataException("路径存在重复或过近的相邻点。");
        // Reversal happens after validation, so the checks cover both directions equally.
        if (path.Reverse) Array.Reverse(result);
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }
    /// <summary>
    /// Validates and normalizes section number index of the expected count. Ring 0 becomes the
    /// outer ring with positive signed area and the rest become holes with the opposite sign. Holes
    /// must lie inside the outer ring and not inside each other, and no two edges may touch. The
    /// edge test is pairwise, so it is quadratic in the point count.
    /// </summary>
    private static Vector2[][] Section(CadAdvancedGeometryDefinition definition, int expected, int index, CancellationToken token)
    {
        if (definition.Sections.Count != expected) throw new InvalidDataException($"该算子需要 {expected} 个截面。");
        var section = definition.Sections[index];
        if (section.SourceRevision < 0 || !double.IsFinite(section.StartFraction) || section.StartFraction is < 0 or >= 1)
            throw new InvalidDataException("截面来源版本或对应起点无效。");
        SectionFrame(section, out _, out _);
        if (section.Contours.Count is < 1 or > 64 || section.Contours.Sum(static ring => (long)ring.Length) > MaximumPoints)
            throw new InvalidDataException("截面轮廓数量超过支持域。");
        var contours = CadContourOperations.NormalizeAndValidate(section.Contours.Select(ring => ring.Select(point => new Vector2((float)point.X, (float)point.Y)).ToArray()).ToArray(),
            new CadContourLimits(64, MaximumPoints, 10000, .01, .001), token).ToArray();
        for (int ring = 0; ring < contours.Length; ring++)
        {
            if (CadContourOperations.SignedArea(contours[ring]) > 0 != (ring == 0)) Array.Reverse(contours[ring]);
            if (ring > 0 && !Inside(contours[ring][0], contours[0])) throw new InvalidDataException("洞必须位于外轮廓内。");
            // Containment is tested with one vertex per ring. A ring that crosses another is
            // caught by the edge intersection pass below.
            for (int other = 1; other < ring; other++) if (Inside(contours[ring][0], contours[other]) || Inside(contours[other][0], contours[ring])) throw new InvalidDataException("洞不可互相包含。");
        }
        // Each tuple holds the edge start, edge end, ring index, edge index (Item4) and ring
        // length (Item5).
        var edges = contours.SelectMany((ring, ringIndex) => ring.Select((a, i) => (a, ring[(i + 1) % ring.Length], ringIndex, i, ring.Length))).ToArray();
        for (int first = 0; first < edges.Length; first++)
        {
            token.ThrowIfCancellationRequested();
            for (int second = first + 1; second < edges.Length; second++)
            {
                var a = edges[first]; var b = edges[second];
                // Edges that share a vertex are skipped: consecutive edges, and the wrap-around
                // pair of edge 0 and the last edge. Because second > first, b's index is always
                // the larger one.
                if (a.ringIndex == b.ringIndex && (b.Item4 == a.Item4 + 1 || (a.Item4 == 0 && b.Item4 == a.Item5 - 1))) continue;
                if (Intersect(a.a, a.Item2, b.a, b.Item2)) throw new InvalidDataException("截面存在自交或轮廓相互接触。");
            }
        }
        return contours;
    }
    /// <summary>
    /// Even-odd ray cast along +X: each edge that straddles the point's Y and crosses to its right
    /// toggles the result.
    /// </summary>
    private static bool Inside(Vector2 point, Vector2[] ring)
    {
        bool result = false;
        for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            if ((ring[i].Y > point.Y) != (ring[j].Y > point.Y) && point.X < (ring[j].X - ring[i].X) * (point.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X) result = !result;
        return result;
    }
    /// <summary>
    /// Bounding boxes are rejected first, then orientation signs are compared in double precision.
    /// Using &lt;= 0 counts touching endpoints and overlapping collinear segments as intersecting.
    /// </summary>
    private static bool Intersect(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        static double Cross(Vector2 p, Vector2 q, Vector2 r) => (q.X - p.X) * (double)(r.Y - p.Y) - (q.Y - p.Y) * (double)(r.X - p.X);
        if (Math.Max(a.X, b.X) < Math.Min(c.X, d.X) || Math.Max(c.X, d.X) < Math.Min(a.X, b.X) ||
            Math.Max(a.Y, b.Y) < Math.Min(c.Y, d.Y) || Math.Max(c.Y, d.Y) < Math.Min(a.Y, b.Y)) return false;
        return Cross(a, b, c) * Cross(a, b, d) <= 0 && Cross(c, d, a) * Cross(c, d, b) <= 0;
    }
    /// <summary>
    /// First loop: min(adjacent lengths) / (2·sin(half the turn angle)) approximates the local turn
    /// radius, which must exceed the tube radius. For example, a 90° turn between 10 mm segments
    /// gives about 7.07. Second loop: segments more than π·radius apart along the path must keep
    /// their closest distance at least 2·radius (less 0.001), so that distant parts of the tube do
    /// not overlap.
    /// </summary>
    private static void ValidatePathClearance(Vector3[] path, float radius, CancellationToken token)
    {
        for (int i = 1; i < path.Length - 1; i++)
        {
            var before = path[i] - path[i - 1]; var after = path[i + 1] - path[i];
            float sinHalf = MathF.Sqrt(Math.Max(0, (1 - Vector3.Dot(Vector3.Normalize(before), Vector3.Normalize(after))) / 2));
            if (sinHalf > 1e-5f && MathF.Min(before.Length(), after.Length()) / (2 * sinHalf) <= radius)
                throw new InvalidDataException("扫掠截面超过路径局部转弯半径。");
        }
        for (int i = 0; i < path.Length - 1; i++)
        {
            token.ThrowIfCancellationRequested();
            float pathDistance = 0;
            for (int j = i + 1; j < path.Length - 1; j++)
            {
                // pathDistance accumulates from the end of segment i to the start of segment j.
                if (j > i + 1) pathDistance += Vector3.Distance(path[j - 1], path[j]);
                if (pathDistance > MathF.PI * radius && SegmentDistance(path[i], path[i + 1], path[j], path[j + 1]) < 2 * radius - .001f)
                    throw new InvalidDataException("扫掠路径的截面包络相交，请减小截面或增大路径间距。");
            }
        }
    }
    /// <summary>
    /// Closest distance between segments p–q and r–s, using parameters s1 on the first and t on the
    /// second, clamped to [0,1]. Nearly parallel segments start from s1 = 0. c &gt; 0 holds because
    /// sampled path points are never coincident.
    /// </summary>
    private static float SegmentDistance(Vector3 p, Vector3 q, Vector3 r, Vector3 s)
    {
        var u = q - p; var v = s - r; var w = p - r; float a = Vector3.Dot(u, u), b = Vector3.Dot(u, v), c = Vector3.Dot(v, v), d = Vector3.Dot(u, w), e = Vector3.Dot(v, w), denom = a * c - b * b;
        float s1 = denom < 1e-10f ? 0 : Math.Clamp((b * e - c * d) / denom, 0, 1), t = (b * s1 + e) / c;
        if (t < 0) { t = 0; s1 = Math.Clamp(-d / a, 0, 1); }
        else if (t > 1) { t = 1; s1 = Math.Clamp((b - d) / a, 0, 1); }
        return (w + s1 * u - t * v).Length();
    }
    /// <summary>
    /// Yields the arc-length fraction reached at the end of each edge, shifted by start and wrapped
    /// into [0,1). The final edge ends back at vertex 0, at 1 − start (0 when start is 0).
    /// </summary>
    private static IEnumerable<double> CornerFractions(Vector2[] ring, double start)
    {
        double total = Enumerable.Range(0, ring.Length).Select(i => (double)Vector2.Distance(ring[i], ring[(i + 1) % ring.Length])).Sum();
        double travelled = 0;
        for (int i = 0; i < ring.Length; i++) { travelled += Vector2.Distance(ring[i], ring[(i + 1) % ring.Length]); yield return (((travelled / total) - start) % 1 + 1) % 1; }
    }
    /// <summary>
    /// Places one point per fraction. Each fraction, offset by start, becomes a perimeter distance
    /// from vertex 0. The code walks the cumulative lengths to the edge containing that distance
    /// and interpolates along it.
    /// </summary>
    private static Vector2[] Resample(Vector2[] ring, List<double> fractions, double start)
    {
        var cumulative = new double[ring.Length + 1];
        for (int i = 0; i < ring.Length; i++) cumulative[i + 1] = cumulative[i] + Vector2.Distance(ring[i], ring[(i + 1) % ring.Length]);
        var result = new Vector2[fractions.Count];
        for (int i = 0; i < fractions.Count; i++)
        {
            double distance = ((start + fractions[i]) % 1) * cumulative[^1], edge = 0;
            while (edge < ring.Length - 1 && cumulative[(int)edge + 1] <= distance) edge++;
            int index = (int)edge;
            result[i] = Vector2.Lerp(ring[index], ring[(index + 1) % ring.Length], (float)((distance - cumulative[index]) / (cumulative[index + 1] - cumulative[index])));
        }
        return result;
    }
    /// <summary>
    /// Emits quads between consecutive positions 0..steps-1 for every ring edge. steps is a count
    /// of positions, not of bands.
    /// </summary>
    private static void Connect(Vector2[][] contours, int steps, Func<Vector2, int, Vector3> at, SurfaceMesh builder, CancellationToken token)
    {
        foreach (var ring in contours) for (int step = 0; step < steps - 1; step++)
            {
                token.ThrowIfCancellationRequested();
                for (int i = 0; i < ring.Length; i++)
                {
                    int j = (i + 1) % ring.Length;
                    builder.Quad(at(ring[i], step), at(ring[j], step), at(ring[j], step + 1), at(ring[i], step + 1));
                }
            }
    }
    /// <summary>
    /// Clipper triangulates the rings at integer scale. Each triangle vertex is mapped back to its
    /// original float point through a dictionary keyed on the rounded coordinates. Two contour
    /// points with the same rounded key make ToDictionary throw. Winding is forced to positive 2D
    /// area when reverse is false and to negative when it is true.
    /// </summary>
    private static void Caps(Vector2[][] contours, Func<Vector2, Vector3> at, bool reverse, SurfaceMesh builder)
    {
        var points = contours.SelectMany(ring => ring).ToDictionary(p => ((long)Math.Round(p.X * Scale), (long)Math.Round(p.Y * Scale)));
        if (Clipper.Triangulate(new Paths64(contours.Select(ring => new Path64(ring.Select(p => new Point64((long)Math.Round(p.X * Scale), (long)Math.Round(p.Y * Scale)))))), out var triangles, true) != TriangulateResult.success)
            throw new InvalidDataException("截面无法三角化。");
        foreach (var path in triangles)
        {
            var a = points[(path[0].X, path[0].Y)]; var b = points[(path[1].X, path[1].Y)]; var c = points[(path[2].X, path[2].Y)];
            if ((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X) < 0 != reverse) (b, c) = (c, b);
            builder.Triangle(at(a), at(b), at(c));
        }
    }
    /// <summary>
    /// Two triangles per point per segment plus about two per cap point. For example, 100 points ×
    /// 64 segments gives 12,800 + 200 = 13,000.
    /// </summary>
    private static void CheckSize(int points, int segments, int capPoints)
    {
        if ((long)points * segments * 2 + capPoints * 2L > MaximumTriangles)
            throw new InvalidDataException("高级曲面超过一百万三角形预算。");
    }
    /// <summary>
    /// The axes must be unit length and orthogonal within 1e-4, and the origin is range-checked as
    /// well.
    /// </summary>
    private static void SectionFrame(CadSectionDefinition section, out Vector3 x, out Vector3 y)
    {
        _ = Vector(section.Origin); x = Vector(section.XAxis); y = Vector(section.YAxis);
        if (MathF.Abs(x.Length() - 1) > 1e-4f || MathF.Abs(y.Length() - 1) > 1e-4f || MathF.Abs(Vector3.Dot(x, y)) > 1e-4f)
            throw new InvalidDataException("截面坐标轴必须正交且归一化。");
    }
    private static Vector3 Place(Vector2 point, Vector3 origin, Vector3 x, Vector3 y) => origin + x * point.X + y * point.Y;
    /// <summary>
    /// Builds a right-handed orthonormal basis around direction. The reference axis is UnitY when z
    /// is close to X, to avoid projecting a near-parallel vector.
    /// </summary>
    internal static void Frame(CadVector3 direction, out Vector3 x, out Vector3 y, out Vector3 z)
    {
        z = Vector(direction);
        if (z.LengthSquared() < 1e-12f) throw new InvalidDataException("方向向量不可为零。");
        z = Vector3.Normalize(z);
        var reference = MathF.Abs(z.X) < .9f ? Vector3.UnitX : Vector3.UnitY;
        x = Vector3.Normalize(reference - z * Vector3.Dot(reference, z));
        y = Vector3.Cross(z, x);
    }
    /// <summary>
    /// Throws unless every component is finite and no larger in magnitude than Scale, then narrows
    /// to float.
    /// </summary>
    internal static Vector3 Vector(CadVector3 point)
    {
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z) || Math.Abs(point.X) > Scale || Math.Abs(point.Y) > Scale || Math.Abs(point.Z) > Scale)
            throw new InvalidDataException("几何坐标非有限数或超出支持域。");
        return new Vector3((float)point.X, (float)point.Y, (float)point.Z);
    }
    internal static CadVector3 Cad(Vector3 point) => new(point.X, point.Y, point.Z);
    /// <summary>
    /// Accumulates unindexed triangles: each corner gets its own vertex carrying the flat face
    /// normal.
    /// </summary>
    internal sealed class SurfaceMesh
    {
        private readonly List<CadMeshVertex> vertices = []; private readonly List<int> indices = [];
        private CancellationToken token;
        public SurfaceMesh(CancellationToken token) => this.token = token;
        /// <summary>
        /// Splits the quad along the a–c diagonal, keeping the a, b, c, d winding.
        /// </summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { Triangle(a, b, c); Triangle(a, c, d); }
        public void Triangle(Vector3 a, Vector3 b, Vector3 c)
        {
            token.ThrowIfCancellationRequested();
            if (indices.Count >= MaximumTriangles * 3) throw new InvalidDataException("网格超过三角形预算。");
            var normal = Vector3.Cross(b - a, c - a);
            // Near-zero-area triangles are silently dropped, so the final count can be below the
            // estimate.
            if (normal.LengthSquared() < 1e-16f) return;
            var cadNormal = Cad(Vector3.Normalize(normal));
            foreach (var point in new[] { a, b, c })
            {
                _ = Vector(Cad(point)); indices.Add(vertices.Count); vertices.Add(new(Cad(point), cadNormal, default));
            }
        }
        /// <summary>
        /// Copies the lists into the mesh and runs its validation before returning.
        /// </summary>
        public CadMeshData Finish() { var mesh = new CadMeshData([.. vertices], [.. indices]); mesh.Validate(token); return mesh; }
    }
}
