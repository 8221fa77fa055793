using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Geometry;

public static partial class CadAdvancedMeshModifier
{
    private const int MaximumConvexPlanes = 64;
    private const int MaximumSupportPlanes = 512;
    private const int MaximumClipVertices = 8192;

    /// <summary>Half-space n·p ≤ D with unit n pointing out of the solid.</summary>
    private readonly record struct Plane(P3 N, double D);

    /// <summary>A convex face polygon, counter-clockwise seen from outside, on plane Id.</summary>
    private sealed record Face(int Id, List<P3> Points);

    /// <summary>A closed convex mesh as its distinct face planes and their polygons.</summary>
    private sealed record ConvexBody(Plane[] Planes, List<Face> Faces, P3 Min, P3 Max, double Tolerance);

    /// <summary>
    /// Reads a closed convex triangle mesh as planes (coplanar triangles merged, largest first)
    /// and rebuilds its faces as the intersection of those half-spaces.
    /// </summary>
    private static ConvexBody ExtractConvex(CadMeshData mesh, CancellationToken token)
    {
        var welded = Weld(mesh, token);
        var (min, max) = Bounds(welded.Points);
        var tolerance = Math.Max((max - min).Length * 1e-5, 1e-9);
        var uses = new Dictionary<(int, int), int>();
        for (var offset = 0; offset < welded.Triangles.Length; offset += 3)
            for (var corner = 0; corner < 3; corner++)
            {
                int a = welded.Triangles[offset + corner], b = welded.Triangles[offset + (corner + 1) % 3];
                var key = (a, b);
                uses[key] = uses.GetValueOrDefault(key) + 1;
            }
        // Closed and consistently wound: every directed edge once, with its reverse once.
        if (uses.Any(pair => pair.Value != 1 || uses.GetValueOrDefault((pair.Key.Item2, pair.Key.Item1)) != 1))
            throw new InvalidDataException("该操作要求闭合的凸多面体网格。");
        var order = Enumerable.Range(0, welded.Triangles.Length / 3).Select(t =>
        {
            var n = P3.Cross(welded.Points[welded.Triangles[3 * t + 1]] - welded.Points[welded.Triangles[3 * t]],
                welded.Points[welded.Triangles[3 * t + 2]] - welded.Points[welded.Triangles[3 * t]]);
            return (Triangle: t, Normal: n);
        }).Where(item => item.Normal.Length > 0).OrderByDescending(item => item.Normal.Length).ToArray();
        var planes = new List<Plane>();
        foreach (var (triangle, normal) in order)
        {
            token.ThrowIfCancellationRequested();
            var n = normal.Unit;
            var corners = new[] { welded.Points[welded.Triangles[3 * triangle]], welded.Points[welded.Triangles[3 * triangle + 1]],
                welded.Points[welded.Triangles[3 * triangle + 2]] };
            if (planes.Any(plane => P3.Dot(plane.N, n) > .99
                && corners.All(corner => Math.Abs(P3.Dot(plane.N, corner) - plane.D) <= tolerance))) continue;
            planes.Add(new Plane(n, P3.Dot(n, corners[0])));
            if (planes.Count > MaximumConvexPlanes) throw new InvalidDataException("网格超过 64 个平面，暂不支持。");
        }
        foreach (var plane in planes)
            if (welded.Points.Any(point => P3.Dot(plane.N, point) > plane.D + tolerance))
                throw new InvalidDataException("该操作要求闭合的凸多面体网格。");
        var faces = Intersect(planes, min, max, tolerance, token);
        return new ConvexBody([.. planes], faces, min, max, tolerance);
    }

    /// <summary>Clips a box around [min, max] by every plane in turn; returns the faces on the planes.</summary>
    private static List<Face> Intersect(IReadOnlyList<Plane> planes, P3 min, P3 max, double tolerance, CancellationToken token)
    {
        if (planes.Count > MaximumSupportPlanes) throw new InvalidDataException("当前操作需要超过 512 个支撑平面。");
        var margin = Math.Max((max - min).Length, 1);
        P3 lo = min - new P3(margin, margin, margin), hi = max + new P3(margin, margin, margin);
        P3 Corner(int i) => new((i & 1) != 0 ? hi.X : lo.X, (i & 2) != 0 ? hi.Y : lo.Y, (i & 4) != 0 ? hi.Z : lo.Z);
        // Box faces (ids −1…−6), counter-clockwise seen from outside.
        int[][] boxFaces = [[0, 4, 6, 2], [1, 3, 7, 5], [0, 1, 5, 4], [2, 6, 7, 3], [0, 2, 3, 1], [4, 5, 7, 6]];
        var faces = boxFaces.Select((corners, index) => new Face(-1 - index, corners.Select(Corner).ToList())).ToList();
        for (var id = 0; id < planes.Count; id++)
        {
            token.ThrowIfCancellationRequested();
            faces = Clip(faces, planes[id], id, tolerance);
            if (faces.Sum(face => face.Points.Count) > MaximumClipVertices)
                throw new InvalidDataException("当前操作的裁切顶点超过 8192 个。");
        }
        if (faces.Count == 0 || faces.Any(face => face.Id < 0))
            throw new InvalidDataException("当前距离或壁厚会使模型坍缩。");
        return faces;
    }

    private static List<Face> Clip(List<Face> faces, Plane plane, int id, double tolerance)
    {
        var result = new List<Face>(faces.Count + 1);
        var cut = new List<P3>();
        foreach (var face in faces)
        {
            var kept = new List<P3>(face.Points.Count + 1);
            for (var index = 0; index < face.Points.Count; index++)
            {
                var a = face.Points[index]; var b = face.Points[(index + 1) % face.Points.Count];
                double da = P3.Dot(plane.N, a) - plane.D, db = P3.Dot(plane.N, b) - plane.D;
                if (da <= tolerance) { kept.Add(a); if (Math.Abs(da) <= tolerance) cut.Add(a); }
                if (da < -tolerance && db > tolerance || da > tolerance && db < -tolerance)
                {
                    var point = a + (b - a) * (da / (da - db));
                    kept.Add(point); cut.Add(point);
                }
            }
            Dedupe(kept, tolerance);
            if (kept.Count >= 3) result.Add(face with { Points = kept });
        }
        Dedupe(cut, tolerance, unordered: true);
        if (cut.Count >= 3)
        {
            // The cap polygon: cut points ordered by angle about their centroid, CCW about N.
            var centre = cut.Aggregate(new P3(0, 0, 0), (sum, p) => sum + p) / cut.Count;
            var u = Math.Abs(plane.N.X) < .9 ? new P3(1, 0, 0) : new P3(0, 1, 0);
            u = (u - plane.N * P3.Dot(u, plane.N)).Unit; var v = P3.Cross(plane.N, u);
            cut.Sort((p, q) => Math.Atan2(P3.Dot(p - centre, v), P3.Dot(p - centre, u))
                .CompareTo(Math.Atan2(P3.Dot(q - centre, v), P3.Dot(q - centre, u))));
            result.RemoveAll(face => face.Id == id);
            result.Add(new Face(id, cut));
        }
        return result;
    }

    private static void Dedupe(List<P3> points, double tolerance, bool unordered = false)
    {
        for (var index = points.Count - 1; index >= 0 && points.Count > 0; index--)
        {
            var duplicate = unordered
                ? points.Take(index).Any(other => (other - points[index]).Length <= tolerance)
                : points.Count > 1 && (points[(index + 1) % points.Count] - points[index]).Length <= tolerance;
            if (duplicate) points.RemoveAt(index);
        }
    }

    private static void EmitFaces(CadAdvancedSurfaceBuilder.SurfaceMesh builder, IEnumerable<Face> faces, bool reverse)
    {
        foreach (var face in faces)
            for (var index = 1; index + 1 < face.Points.Count; index++)
                if (reverse) builder.Triangle(face.Points[0].Vector, face.Points[index + 1].Vector, face.Points[index].Vector);
                else builder.Triangle(face.Points[0].Vector, face.Points[index].Vector, face.Points[index + 1].Vector);
    }

    /// <summary>Edges of a convex face set: the two face ids and the end points.</summary>
    private static List<(int Left, int Right, P3 A, P3 B)> Edges(List<Face> faces, double tolerance)
    {
        var result = new List<(int, int, P3, P3)>();
        for (var i = 0; i < faces.Count; i++)
            for (var index = 0; index < faces[i].Points.Count; index++)
            {
                var a = faces[i].Points[index]; var b = faces[i].Points[(index + 1) % faces[i].Points.Count];
                for (var j = i + 1; j < faces.Count; j++)
                {
                    var other = faces[j].Points;
                    if (other.Any(p => (p - a).Length <= tolerance) && other.Any(p => (p - b).Length <= tolerance))
                    { result.Add((faces[i].Id, faces[j].Id, a, b)); break; }
                }
            }
        return result;
    }

    /// <summary>
    /// Chamfer: one bisecting plane per selected edge, cutting Distance back along both faces.
    /// Fillet: the circle of radius Distance tangent to both faces, approximated by Segments − 1
    /// tangent planes (ExactFillet: Segments chord planes through points of that circle). Edges are
    /// those whose faces meet at more than HardEdgeAngleDegrees, filtered by Edges (Top/Bottom: on
    /// the body's highest/lowest Z; Vertical: parallel to Z).
    /// </summary>
    private static CadMeshData Bevel(CadMeshData mesh, CadAdvancedGeometryDefinition definition, bool round, CancellationToken token)
    {
        if (!double.IsFinite(definition.Distance) || definition.Distance <= 0 || !Enum.IsDefined(definition.Edges)
            || !double.IsFinite(definition.HardEdgeAngleDegrees) || definition.HardEdgeAngleDegrees is < 0 or >= 180
            || round && definition.Segments is < 1 or > 256)
            throw new InvalidDataException("参数超出倒角或圆角支持范围。");
        var body = ExtractConvex(mesh, token);
        var tolerance = body.Tolerance;
        var hardCos = Math.Cos(definition.HardEdgeAngleDegrees * Math.PI / 180);
        var planes = body.Planes.ToList();
        var selected = 0;
        foreach (var (left, right, a, b) in Edges(body.Faces, tolerance))
        {
            token.ThrowIfCancellationRequested();
            Plane pi = body.Planes[left], pj = body.Planes[right];
            if (P3.Dot(pi.N, pj.N) >= hardCos) continue;
            var direction = (b - a).Unit;
            var keep = definition.Edges switch
            {
                CadFeatureEdgeSelection.Top => Math.Abs(a.Z - body.Max.Z) <= tolerance && Math.Abs(b.Z - body.Max.Z) <= tolerance,
                CadFeatureEdgeSelection.Bottom => Math.Abs(a.Z - body.Min.Z) <= tolerance && Math.Abs(b.Z - body.Min.Z) <= tolerance,
                CadFeatureEdgeSelection.Vertical => Math.Abs(direction.Z) >= .999,
                _ => true
            };
            if (!keep) continue;
            selected++;
            if (!round)
            {
                // In-face direction perpendicular to the edge, pointing into face i.
                var inward = P3.Cross(pi.N, direction);
                var centre = body.Faces.Single(face => face.Id == left).Points.Aggregate(new P3(0, 0, 0), (s, p) => s + p)
                    / body.Faces.Single(face => face.Id == left).Points.Count;
                if (P3.Dot(inward, centre - a) < 0) inward = -inward;
                var n = (pi.N + pj.N).Unit;
                planes.Add(new Plane(n, P3.Dot(n, a + inward * definition.Distance)));
            }
            else
            {
                var r = definition.Distance; var cos = P3.Dot(pi.N, pj.N);
                // Centre of the rolling circle: r inside both planes, in the plane normal to the edge.
                var centre = a - (pi.N + pj.N) * (r / (1 + cos));
                var theta = Math.Acos(Math.Clamp(cos, -1, 1));
                // ExactFillet: Segments chord planes, so every corner (tangent lines too) lies on the arc.
                var exact = definition.Kind == CadAdvancedGeometryKind.ExactFillet;
                for (var k = exact ? 0 : 1; k < definition.Segments; k++)
                {
                    var f = exact ? (k + .5) / definition.Segments : (double)k / definition.Segments;
                    var n = (pi.N * Math.Sin((1 - f) * theta) + pj.N * Math.Sin(f * theta)) / Math.Sin(theta);
                    n = n.Unit;
                    planes.Add(new Plane(n, P3.Dot(n, centre) + (exact ? r * Math.Cos(theta / definition.Segments / 2) : r)));
                }
            }
        }
        if (selected == 0) throw new InvalidDataException("没有符合阈值的实体边。");
        var faces = Intersect(planes, body.Min, body.Max, tolerance, token);
        // A face of the original body that vanished means the cut ate through it.
        for (var id = 0; id < body.Planes.Length; id++)
            if (faces.All(face => face.Id != id)) throw new InvalidDataException("当前距离会使模型坍缩。");
        var builder = new CadAdvancedSurfaceBuilder.SurfaceMesh(token);
        EmitFaces(builder, faces, false);
        return builder.Finish();
    }
}
