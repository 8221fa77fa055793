/*
 * Finds cylindrical patches in a triangle mesh. Inspect welds nearby vertices, drops
 * near-zero-area triangles and rejects the mesh unless every edge joins exactly two triangles. It
 * collects distinct candidate axes from the cross products of neighbouring normals. For each axis
 * it flood-fills connected triangles whose normals are perpendicular to that axis. FitAndVerify
 * projects each group across the axis, fits a circle to its convex hull and checks rings, seams
 * and normal direction. Triangles accepted into one surface are excluded from later groups.
 */
using System.Numerics;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

public static class DesktopAssemblyCylinderRecognition
{
    /// <summary>
    /// A, B and C index the welded points list; Normal is unit length.
    /// </summary>
    private sealed record Triangle(int A, int B, int C, Vector3 Normal);

    public static IReadOnlyList<AssemblyCylinderSurface> Inspect(CadMeshData mesh, CancellationToken token = default)
    {
        mesh.Validate(token);
        // At three indices per triangle, 300000 indices is a budget of 100000 triangles.
        if (mesh.TriangleIndices.Length > 300_000) throw new InvalidDataException("圆柱识别超过 100000 三角面预算，请手工输入锚点。");
        var points = new List<Vector3>();
        var welded = new Dictionary<(long, long, long), int>();
        // Coordinates are scaled by 100000 and rounded, so 1.000004 and 1.000001 both key to
        // 100000 and share one index, keeping the first position seen.
        int Id(CadVector3 p)
        {
            var key = ((long)Math.Round(p.X * 100_000), (long)Math.Round(p.Y * 100_000), (long)Math.Round(p.Z * 100_000));
            if (welded.TryGetValue(key, out var id)) return id;
            welded.Add(key, points.Count);
            points.Add(V(p));
            return points.Count - 1;
        }
        // Translates each original vertex index into its welded index.
        var map = mesh.Vertices.Select(v => Id(v.Position)).ToArray();
        var triangles = new List<Triangle>(); var edges = new Dictionary<(int, int), List<int>>();
        for (var t = 0; t < mesh.TriangleIndices.Length; t += 3)
        {
            token.ThrowIfCancellationRequested(); var a = map[mesh.TriangleIndices[t]]; var b = map[mesh.TriangleIndices[t + 1]]; var c = map[mesh.TriangleIndices[t + 2]];
            // A squared cross-product length under 1e-14 marks a near-zero-area triangle, which
            // gets no index and adds no edges.
            var normal = Vector3.Cross(points[b] - points[a], points[c] - points[a]); if (normal.LengthSquared() < .00000000000001f) continue;
            var ti = triangles.Count; triangles.Add(new Triangle(a, b, c, Vector3.Normalize(normal)));
            // Edge keys put the smaller index first, so (b, a) and (a, b) share one list.
            foreach (var e in new[] { (a, b), (b, c), (c, a) }) { var key = e.Item1 < e.Item2 ? e : (e.Item2, e.Item1); if (!edges.TryGetValue(key, out var list)) edges[key] = list = []; list.Add(ti); }
        }
        // An open edge, or one shared by three or more triangles, makes the whole mesh return no
        // surfaces.
        if (edges.Values.Any(v => v.Count != 2)) return [];
        var adjacency = Enumerable.Range(0, triangles.Count).Select(_ => new List<int>()).ToArray(); var axes = new List<Vector3>();
        // Canonical makes v and -v equal, and a new axis is kept only if its |dot| with every kept
        // axis is below 0.999999. More than 512 axes abandons the search.
        foreach (var pair in edges.Values) { adjacency[pair[0]].Add(pair[1]); adjacency[pair[1]].Add(pair[0]); var cross = Vector3.Cross(triangles[pair[0]].Normal, triangles[pair[1]].Normal); if (cross.LengthSquared() < .000001f) continue; var axis = Canonical(Vector3.Normalize(cross)); if (axes.All(a => Math.Abs(Vector3.Dot(a, axis)) < .999999f)) axes.Add(axis); if (axes.Count > 512) return []; }
        var result = new List<AssemblyCylinderSurface>(); var used = new HashSet<int>();
        foreach (var axis in axes)
        {
            // Candidates for this axis are triangles whose normal has |dot| with it of at most
            // 1e-4.
            token.ThrowIfCancellationRequested(); var remaining = Enumerable.Range(0, triangles.Count).Where(i => Math.Abs(Vector3.Dot(triangles[i].Normal, axis)) <= .0001f).ToHashSet();
            while (remaining.Count > 0)
            {
                var seed = remaining.First(); remaining.Remove(seed); var component = new List<int>(); var queue = new Queue<int>(); queue.Enqueue(seed);
                while (queue.TryDequeue(out var current)) { component.Add(current); foreach (var next in adjacency[current]) if (remaining.Remove(next)) queue.Enqueue(next); }
                // Groups under 24 triangles, or touching a surface already accepted, are skipped.
                if (component.Count < 24 || component.Any(used.Contains)) continue;
                var surface = FitAndVerify(component, axis);
                if (surface is not null) { result.Add(surface); used.UnionWith(component); }
            }
        }
        return result;

        AssemblyCylinderSurface? FitAndVerify(List<int> component, Vector3 axis)
        {
            var componentVertices = component.SelectMany(i => new[] { triangles[i].A, triangles[i].B, triangles[i].C });
            var unique = componentVertices.Distinct().ToArray();
            // The three projections' squared lengths sum to 2 for a unit axis, so at least one
            // exceeds 0.1 and First finds a match; y completes a right-handed frame.
            var origin = points[unique[0]]; var x = new Vector3[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ }.Select(v => v - Vector3.Dot(v, axis) * axis).First(v => v.LengthSquared() > .1f);
            x = Vector3.Normalize(x); var y = Vector3.Cross(axis, x);
            var planar = unique.Select(i => { var r = points[i] - origin; return (U: (double)Vector3.Dot(r, x), V: (double)Vector3.Dot(r, y), Axis: (double)Vector3.Dot(r, axis)); }).ToArray();
            // Points are deduplicated at four decimals and sorted for a monotone-chain hull.
            var polygon = planar.Select(p => (p.U, p.V)).DistinctBy(p => (Math.Round(p.U, 4), Math.Round(p.V, 4))).OrderBy(p => p.U).ThenBy(p => p.V).ToArray(); var lower = new List<(double, double)>(); var upper = new List<(double, double)>();
            // Turns with a cross value of 1e-4 or less are popped, so near-collinear points leave
            // the hull.
            foreach (var p in polygon) { while (lower.Count >= 2 && Cross(lower[^2], lower[^1], p) <= .0001) lower.RemoveAt(lower.Count - 1); lower.Add(p); }
            foreach (var p in Enumerable.Reverse(polygon)) { while (upper.Count >= 2 && Cross(upper[^2], upper[^1], p) <= .0001) upper.RemoveAt(upper.Count - 1); upper.Add(p); }
            // Each chain's last point repeats the other's first; fewer than 12 hull corners is
            // rejected.
            var hull = lower.SkipLast(1).Concat(upper.SkipLast(1)).ToArray(); if (hull.Length < 12) return null;
            var m = new double[3, 4];
            // Least-squares fit of u²+v² = 2cx·u + 2cy·v + k, accumulated as a 3×4 augmented
            // normal-equation matrix.
            foreach (var raw in hull) { var row = new[] { 2 * raw.Item1, 2 * raw.Item2, 1 }; var z = raw.Item1 * raw.Item1 + raw.Item2 * raw.Item2; for (var r = 0; r < 3; r++) { for (var c = 0; c < 3; c++) m[r, c] += row[r] * row[c]; m[r, 3] += row[r] * z; } }
            // Gauss-Jordan elimination with partial pivoting; a pivot below 1e-10 means no unique
            // fit.
            for (var c = 0; c < 3; c++) { var pivot = Enumerable.Range(c, 3 - c).MaxBy(r => Math.Abs(m[r, c])); if (Math.Abs(m[pivot, c]) < 1e-10) return null; for (var k = c; k < 4; k++) (m[c, k], m[pivot, k]) = (m[pivot, k], m[c, k]); var d = m[c, c]; for (var k = c; k < 4; k++) m[c, k] /= d; for (var r = 0; r < 3; r++) if (r != c) { var f = m[r, c]; for (var k = c; k < 4; k++) m[r, k] -= f * m[c, k]; } }
            // r² = k + cx² + cy²; points on a circle centred at (1,0) with radius 2 satisfy u²+v²
            // = 2u + 3, so k = 3 and r² = 4.
            var cx = m[0, 3]; var cy = m[1, 3]; var radiusSquared = m[2, 3] + cx * cx + cy * cy; if (!double.IsFinite(radiusSquared) || radiusSquared < 1e-6) return null;
            // The tolerance is at least 1e-4 and is 5e-4 for radius 50.
            var radius = Math.Sqrt(radiusSquared); var tolerance = Math.Max(.0001, radius * .00001);
            var low = planar.Min(p => p.Axis); var high = planar.Max(p => p.Axis); if (high - low < tolerance * 10) return null;
            if (hull.Any(p => Math.Abs(Math.Sqrt((p.Item1 - cx) * (p.Item1 - cx) + (p.Item2 - cy) * (p.Item2 - cy)) - radius) > tolerance)) return null;
            // Every vertex must sit on the low or the high ring, so no vertex lies between them
            // along the axis.
            if (planar.Any(p => Math.Min(Math.Abs(p.Axis - low), Math.Abs(p.Axis - high)) > tolerance)) return null;
            // Every projected vertex must lie within tolerance of some hull edge segment.
            foreach (var sample in planar)
            {
                var insideOrOnBoundary = false;
                for (var i = 0; i < hull.Length; i++)
                {
                    var a = hull[i]; var b = hull[(i + 1) % hull.Length]; var dx = b.Item1 - a.Item1; var dy = b.Item2 - a.Item2;
                    var t = Math.Clamp(((sample.U - a.Item1) * dx + (sample.V - a.Item2) * dy) / (dx * dx + dy * dy), 0, 1);
                    var ex = sample.U - a.Item1 - t * dx; var ey = sample.V - a.Item2 - t * dy;
                    if (ex * ex + ey * ey <= tolerance * tolerance) { insideOrOnBoundary = true; break; }
                }
                if (!insideOrOnBoundary) return null;
            }
            foreach (var height in new[] { low, high })
            {
                // Each ring needs at least 12 vertices around the fitted centre. No angular gap
                // may exceed 60°, and the last-to-first gap wraps by 2π.
                var angles = planar.Where(p => Math.Abs(p.Axis - height) <= tolerance).Select(p => Math.Atan2(p.V - cy, p.U - cx)).Order().ToArray();
                if (angles.Length < 12) return null;
                for (var i = 0; i < angles.Length; i++) if ((i + 1 < angles.Length ? angles[i + 1] : angles[0] + Math.PI * 2) - angles[i] > Math.PI / 3.0) return null;
            }
            // Boundary edges are trim/radial seams, not proof of a rigid side hole; one-edge caps are validated above.
            var componentSet = component.ToHashSet();
            // A boundary edge has exactly one of its two triangles in this component.
            var boundary = edges.Where(e => e.Value.Count(componentSet.Contains) == 1 && e.Value.Any(componentSet.Contains)).Select(e => e.Key).ToArray();
            // Requires as many boundary edges as vertices, with each vertex on exactly two of
            // them, so the boundary forms closed loops.
            if (boundary.Length != unique.Length || boundary.SelectMany(e => new[] { e.Item1, e.Item2 }).GroupBy(i => i).Any(g => g.Count() != 2)) return null;
            // Each boundary edge must stay within one ring's height.
            foreach (var (a, b) in boundary) if (Math.Abs(Vector3.Dot(points[a] - points[b], axis)) > tolerance) return null;
            var center = origin + x * (float)cx + y * (float)cy + axis * (float)((low + high) / 2);
            // Each triangle's normal must be within about 31° (|cos| ≥ 0.86) of the radial
            // direction to its centroid, and every triangle must share one sign.
            var side = 0; foreach (var i in component) { var t = triangles[i]; var v = (points[t.A] + points[t.B] + points[t.C]) / 3 - center; var cos = Vector3.Dot(Vector3.Normalize(v - Vector3.Dot(v, axis) * axis), t.Normal); if (Math.Abs(cos) < .86 || side != 0 && Math.Sign(cos) != side) return null; side = Math.Sign(cos); }
            // The third argument is true when normals point toward the axis.
            return new AssemblyCylinderSurface(CadRigidPose.FromAxes(C(center), C(axis), C(x)), radius, side < 0, component.Select(i => new[] { C(points[triangles[i].A]), C(points[triangles[i].B]), C(points[triangles[i].C]) }).ToArray());
        }
    }
    /// <summary>
    /// Flips the vector so its first component beyond 1e-5 in magnitude (X, then Y, then Z) is
    /// positive.
    /// </summary>
    private static Vector3 Canonical(Vector3 axis) => axis.X < -.00001f || Math.Abs(axis.X) <= .00001f && axis.Y < -.00001f || Math.Abs(axis.X) <= .00001f && Math.Abs(axis.Y) <= .00001f && axis.Z < 0 ? -axis : axis;

    private static Vector3 V(CadVector3 p) => new((float)p.X, (float)p.Y, (float)p.Z);

    private static CadVector3 C(Vector3 p) => new(p.X, p.Y, p.Z);

    /// <summary>
    /// 2D cross product of b−a and c−a; it is positive for a counter-clockwise turn.
    /// </summary>
    internal static double Cross((double U, double V) a, (double U, double V) b, (double U, double V) c) => (b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U);
}
