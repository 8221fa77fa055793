/*
 * Read-only measurements of a triangle mesh for validation; no method changes the mesh. Measure
 * welds corners on a 1e-6 grid and counts how often each undirected edge is used and in which
 * direction. It also joins triangles that share edges into shells with a union-find, sums the
 * signed volume and attaches a self-intersection report. Section cuts the mesh at a height, chains
 * the cut segments into loops and describes each loop with its area, bounds and a fitted circle or
 * D shape. AxialMaterialIntervals casts a line through the mesh and pairs entering and leaving
 * hits into stretches of material.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace TorviNia.Core.Ai.Validation;

/// <summary>
/// Measures a triangle mesh the way the requirement validators read it: topology and volume,
/// horizontal sections with their loops and fitted circles, and the stretches of material along a
/// line.
/// </summary>
public static class GeometryMeshMeasurements
{
    /// <summary>Corners closer than this (mm) are one point when edges and loops are matched.</summary>
    private const double Weld = 1e-6;

    public static GeometryMeshMeasurement Measure(CadMeshData mesh, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var positions = mesh.Vertices.Select(vertex => vertex.Position).ToArray();
        bool finite = positions.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z));
        int triangles = mesh.TriangleIndices.Length / 3;
        var minimum = new CadVector3(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
        var maximum = new CadVector3(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
        // Bounds cover only the vertices that triangles reference, while the finiteness check
        // covers every vertex.
        foreach (var index in mesh.TriangleIndices)
        {
            var p = positions[index];
            minimum = new CadVector3(Math.Min(minimum.X, p.X), Math.Min(minimum.Y, p.Y), Math.Min(minimum.Z, p.Z));
            maximum = new CadVector3(Math.Max(maximum.X, p.X), Math.Max(maximum.Y, p.Y), Math.Max(maximum.Z, p.Z));
        }
        // A mesh without triangles reports a zero box instead of infinities.
        if (triangles == 0) minimum = maximum = CadVector3.Zero;

        // Undirected edges between welded corners; each entry counts uses and same-direction uses.
        var keys = positions.Select(Key).ToArray();
        var edges = new Dictionary<(long, long, long, long, long, long), (int Uses, int Forward, int FirstTriangle)>();
        var parents = Enumerable.Range(0, triangles).ToArray();
        double signedVolume = 0;
        for (int triangle = 0; triangle < triangles; triangle++)
        {
            if ((triangle & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
            int a = mesh.TriangleIndices[triangle * 3], b = mesh.TriangleIndices[triangle * 3 + 1], c = mesh.TriangleIndices[triangle * 3 + 2];
            // This sums tetrahedra from the origin to each triangle; for a closed mesh wound
            // outward the total is the enclosed volume. It is added before the degenerate check,
            // so every triangle contributes.
            signedVolume += Dot(positions[a], Cross(positions[b], positions[c])) / 6;
            // Triangles with two corners on one welded key add no edges and join no other
            // triangle.
            if (keys[a] == keys[b] || keys[b] == keys[c] || keys[c] == keys[a]) continue;
            foreach (var (from, to) in new[] { (keys[a], keys[b]), (keys[b], keys[c]), (keys[c], keys[a]) })
            {
                // forward is true when the triangle walks this edge from the smaller key to the
                // larger. A consistently wound pair walks it once each way, so Forward ends at 1.
                bool forward = Compare(from, to) < 0;
                var edge = forward ? (from.Item1, from.Item2, from.Item3, to.Item1, to.Item2, to.Item3) : (to.Item1, to.Item2, to.Item3, from.Item1, from.Item2, from.Item3);
                if (edges.TryGetValue(edge, out var seen))
                {
                    edges[edge] = (seen.Uses + 1, seen.Forward + (forward ? 1 : 0), seen.FirstTriangle);
                    // Every triangle that uses an edge is joined to the first one seen on it,
                    // which links all triangles around the edge into one shell.
                    Union(parents, seen.FirstTriangle, triangle);
                }
                else edges[edge] = (1, forward ? 1 : 0, triangle);
            }
        }

        int boundary = edges.Values.Count(edge => edge.Uses == 1);
        int nonManifold = edges.Values.Count(edge => edge.Uses > 2);
        // Example: if two triangles both walk p to q, Forward is 2, or 0 the other way, and the
        // edge counts as inconsistent winding.
        int inconsistent = edges.Values.Count(edge => edge.Uses == 2 && edge.Forward != 1);
        // Shells are the distinct union-find roots over all triangles.
        int shells = Enumerable.Range(0, triangles).Select(triangle => Find(parents, triangle)).Distinct().Count();
        bool watertight = finite && triangles > 0 && boundary == 0 && nonManifold == 0;
        // A volume is reported only for a finite, closed, manifold, consistently wound mesh whose
        // signed volume is positive, that is, one wound outward. Otherwise it is null, while the
        // raw signed volume is still returned.
        double? volume = watertight && inconsistent == 0 && signedVolume > 0 ? signedVolume : null;
        var evidence = SelfIntersection(mesh, finite, cancellationToken);
        return new GeometryMeshMeasurement(finite, watertight, triangles, boundary, nonManifold, inconsistent, shells,
            new GeometryBounds(minimum, maximum), signedVolume, volume, [], evidence.Status)
        {
            SelfIntersection = evidence
        };
    }

    /// <summary>
    /// Cuts the mesh with the plane at height z and joins the cut segments into loops. Outer loops
    /// run counter-clockwise seen from above and holes clockwise, so the winding of the mesh tells
    /// them apart. A section with segments that do not close is "incomplete".
    /// </summary>
    public static GeometrySection Section(CadMeshData mesh, double z, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var segments = new List<(CadVector2 From, CadVector2 To)>();
        for (int triangle = 0; triangle < mesh.TriangleIndices.Length / 3; triangle++)
        {
            if ((triangle & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
            var p = new[]
            {
                mesh.Vertices[mesh.TriangleIndices[triangle * 3]].Position,
                mesh.Vertices[mesh.TriangleIndices[triangle * 3 + 1]].Position,
                mesh.Vertices[mesh.TriangleIndices[triangle * 3 + 2]].Position
            };
            // A corner exactly on the plane counts as above it, so every crossing triangle gives
            // exactly one segment and neighbours agree on it.
            var above = p.Select(point => point.Z >= z).ToArray();
            // Triangles entirely on one side of the plane give no segment.
            if (above.All(x => x) || above.All(x => !x)) continue;
            var crossings = new List<CadVector2>(2);
            for (int edge = 0; edge < 3; edge++)
            {
                var (first, second) = (p[edge], p[(edge + 1) % 3]);
                if (above[edge] == above[(edge + 1) % 3]) continue;
                crossings.Add(Crossing(first, second, z));
            }
            if (crossings.Count != 2) continue;
            var normal = Cross(p[1] - p[0], p[2] - p[0]);
            // Material lies on the left of the segment: its direction follows up × normal.
            var direction = new CadVector2(crossings[1].X - crossings[0].X, crossings[1].Y - crossings[0].Y);
            // (−normal.Y, normal.X) is up × normal. A negative projection means the segment runs
            // against it, so its ends are swapped to keep material on the left.
            if (direction.X * -normal.Y + direction.Y * normal.X < 0) crossings.Reverse();
            // Segments that shrink to one key after rounding are dropped, so they cannot close a
            // loop on their own.
            if (Key2(crossings[0]) != Key2(crossings[1])) segments.Add((crossings[0], crossings[1]));
        }

        // This indexes the segments by the key of their start point and is used to find the
        // segment that continues each end.
        var byStart = new Dictionary<(long, long), List<int>>();
        for (int index = 0; index < segments.Count; index++)
        {
            var key = Key2(segments[index].From);
            if (!byStart.TryGetValue(key, out var list)) byStart[key] = list = [];
            list.Add(index);
        }
        var used = new bool[segments.Count];
        var contours = new List<SectionContour>();
        int unresolved = 0;
        for (int start = 0; start < segments.Count; start++)
        {
            if (used[start]) continue;
            var loop = new List<CadVector2>();
            var current = start;
            var startKey = Key2(segments[start].From);
            bool closed = false;
            // The walk follows each end to the next start until the chain returns to its first
            // key. It stops open when no unused segment starts at the current end.
            while (true)
            {
                used[current] = true;
                loop.Add(segments[current].From);
                var endKey = Key2(segments[current].To);
                if (endKey == startKey) { closed = true; break; }
                if (!byStart.TryGetValue(endKey, out var next)) break;
                // When several segments start at one point, the first unused one in insertion
                // order is taken.
                var candidate = next.FindIndex(index => !used[index]);
                if (candidate < 0) break;
                current = next[candidate];
            }
            // Points of chains that never close are added to unresolved, and those chains give no
            // contour.
            if (!closed) { unresolved += loop.Count; continue; }
            contours.Add(Contour(loop));
        }

        // "empty" means the plane cut nothing; any unclosed chain makes the whole section
        // "incomplete" even if other loops closed.
        var status = segments.Count == 0 ? "empty" : unresolved == 0 ? "measured" : "incomplete";
        return new GeometrySection("z", z, status, [.. contours], unresolved);
    }

    /// <summary>
    /// The stretches of the line through origin along direction that lie inside material, as
    /// distances from origin in direction units; a stretch that holds origin starts below zero.
    /// </summary>
    public static MaterialInterval[] AxialMaterialIntervals(CadMeshData mesh, CadVector3 origin, CadVector3 direction, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var hits = new List<(double T, bool Entering)>();
        for (int triangle = 0; triangle < mesh.TriangleIndices.Length / 3; triangle++)
        {
            if ((triangle & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
            var a = mesh.Vertices[mesh.TriangleIndices[triangle * 3]].Position;
            var b = mesh.Vertices[mesh.TriangleIndices[triangle * 3 + 1]].Position;
            var c = mesh.Vertices[mesh.TriangleIndices[triangle * 3 + 2]].Position;
            var edge1 = b - a;
            var edge2 = c - a;
            // This is the Möller–Trumbore line–triangle test: u and v are the barycentric
            // coordinates of the hit and t is its distance along direction. t is not clamped, so
            // hits behind origin count too.
            var p = Cross(direction, edge2);
            var determinant = Dot(edge1, p);
            // Lines parallel to the triangle's plane are skipped.
            if (Math.Abs(determinant) < 1e-14) continue;
            var inverse = 1 / determinant;
            var s = origin - a;
            var u = Dot(s, p) * inverse;
            if (u < 0 || u > 1) continue;
            var q = Cross(s, edge1);
            var v = Dot(direction, q) * inverse;
            if (v < 0 || u + v > 1) continue;
            var t = Dot(edge2, q) * inverse;
            // A hit is entering when the triangle's winding normal faces against the direction,
            // which reads the mesh as wound outward.
            hits.Add((t, Dot(Cross(edge1, edge2), direction) < 0));
        }

        // A line through a shared edge hits both triangles; one hit per place and sense is kept.
        var ordered = hits.OrderBy(hit => hit.T).ToList();
        var distinct = new List<(double T, bool Entering)>();
        foreach (var hit in ordered)
            if (!distinct.Any(kept => kept.Entering == hit.Entering && Math.Abs(kept.T - hit.T) <= 1e-9))
                distinct.Add(hit);
        var result = new List<MaterialInterval>();
        // depth counts nested entries. A stretch opens at an entry from depth 0 and closes at the
        // exit that brings depth back to 0. Exits at depth 0 are ignored, and an entry that is
        // never closed adds no stretch. Example: a box crossed at t = 2 and t = 5 gives one
        // stretch [2, 5].
        int depth = 0;
        double begin = 0;
        foreach (var hit in distinct)
        {
            if (hit.Entering)
            {
                if (depth++ == 0) begin = hit.T;
            }
            else if (depth > 0 && --depth == 0)
            {
                result.Add(new MaterialInterval(begin, hit.T));
            }
        }
        return [.. result];
    }

    private static GeometryIntersectionEvidence SelfIntersection(CadMeshData mesh, bool finite, CancellationToken cancellationToken)
    {
        // Non-finite coordinates are not handed to the sweep; the result is unknown, with a reason
        // code.
        if (!finite) return new GeometryIntersectionEvidence("unknown", "triangle_pair_sweep", 0, null, null, "MESH_NOT_FINITE");
        try
        {
            var report = CadMeshBoolean.InspectSelfIntersections(mesh, null, cancellationToken);
            var status = report.Status switch
            {
                CadGeometryCheckStatus.Pass => "pass",
                CadGeometryCheckStatus.Fail => "fail",
                _ => "unknown"
            };
            // Any status that is neither pass nor fail is reported as unknown because of the
            // comparison budget.
            var evidence = new GeometryIntersectionEvidence(status, "triangle_pair_sweep", report.Comparisons, report.FirstTriangle, report.SecondTriangle,
                status == "unknown" ? "COMPARISON_BUDGET_EXCEEDED" : null);
            // When the report names an intersecting pair, the six corner positions are attached,
            // the first triangle's corners and then the second's.
            if (report is { FirstTriangle: { } first, SecondTriangle: { } second })
                evidence = evidence with
                {
                    TriangleVertices = [.. new[] { first, second }.SelectMany(triangle => Enumerable.Range(0, 3)
                        .Select(corner => mesh.Vertices[mesh.TriangleIndices[triangle * 3 + corner]].Position))]
                };
            return evidence;
        }
        catch (Exception exception) when (exception is InvalidDataException or OverflowException)
        {
            // Meshes the sweep rejects as invalid, or that throw an overflow, become unknown
            // instead of failing the whole measurement; other exceptions still propagate.
            return new GeometryIntersectionEvidence("unknown", "triangle_pair_sweep", 0, null, null, "MESH_NOT_INSPECTABLE");
        }
    }

    private static SectionContour Contour(List<CadVector2> points)
    {
        // Shoelace area: the unit square (0,0),(1,0),(1,1),(0,1) sums to 2 and gives +1.
        // Counter-clockwise loops are therefore positive, and a negative area marks a hole.
        double area = 0;
        for (int index = 0; index < points.Count; index++)
        {
            var (a, b) = (points[index], points[(index + 1) % points.Count]);
            area += a.X * b.Y - b.X * a.Y;
        }
        area /= 2;
        var minimum = new CadVector2(points.Min(p => p.X), points.Min(p => p.Y));
        var maximum = new CadVector2(points.Max(p => p.X), points.Max(p => p.Y));
        return new SectionContour(area < 0, Math.Abs(area), minimum, maximum, FitCircle(points)) { Polygon = [.. points] };
    }

    /// <summary>
    /// Fits a circle to the loop. A loop whose edges all stay close to the circle is round; a loop
    /// that is round except for one straight run is a D shape, and the run gives the flat's
    /// distance from the centre and the direction of its normal.
    /// </summary>
    private static SectionCircle? FitCircle(List<CadVector2> points)
    {
        // Loops with fewer than eight points get no circle.
        if (points.Count < 8) return null;
        var circle = Fit(points);
        if (circle is null) return null;
        var (center, radius) = circle.Value;
        // The tolerance is 0.2% of the radius, with a floor of 1e-4; radius 10 gives 0.02.
        double tolerance = Math.Max(1e-4, radius * 2e-3);
        var off = points.Select(p => Math.Abs(Distance(p, center) - radius) > tolerance).ToArray();
        if (off.Any(x => x))
        {
            // Refit on the points that lie on the arc and keep the others as a candidate flat.
            var arc = points.Where((_, index) => !off[index]).ToList();
            // The refit needs at least six points on the arc; otherwise no circle is reported.
            if (arc.Count < 6 || Fit(arc) is not { } refit) return null;
            (center, radius) = refit;
            tolerance = Math.Max(1e-4, radius * 2e-3);
        }

        // Edges whose middle falls well inside the circle are the chords of a flat.
        var flat = new List<int>();
        double chordError = 0, residual = 0;
        for (int index = 0; index < points.Count; index++)
        {
            var (a, b) = (points[index], points[(index + 1) % points.Count]);
            var middle = new CadVector2((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            var sagitta = radius - Distance(middle, center);
            bool aOn = Math.Abs(Distance(a, center) - radius) <= tolerance;
            // An edge is flat when its middle sags more than the larger of the tolerance and 2% of
            // the radius (0.2 at radius 10), or when neither of its ends lies on the circle.
            if (sagitta > Math.Max(tolerance, radius * 0.02) || !aOn && !(Math.Abs(Distance(b, center) - radius) <= tolerance)) flat.Add(index);
            else
            {
                // For arc edges, chordError keeps the largest sagitta and residual keeps the
                // largest radial deviation of an on-circle start corner.
                chordError = Math.Max(chordError, Math.Abs(sagitta));
                if (aOn) residual = Math.Max(residual, Math.Abs(Distance(a, center) - radius));
            }
        }
        // With no flat edges the loop is round: the diameter, residual and chord error are
        // returned with no flat offset or angle.
        if (flat.Count == 0) return new SectionCircle(center, radius * 2, residual, null, null) { ArcChordError = chordError };
        // The flat edges must follow one another and lie on one straight line.
        for (int index = 1; index < flat.Count; index++)
            if (flat[index] != flat[index - 1] + 1 && !(flat[0] == 0 && flat[^1] == points.Count - 1)) return null;
        // The run holds both ends of every flat edge, so shared corners appear twice.
        var run = flat.SelectMany(index => new[] { points[index], points[(index + 1) % points.Count] }).ToList();
        // start is run[0] itself, the point nearest to run[0], and end is the run point farthest
        // from it.
        var (start, end) = (run.MinBy(p => Distance(p, run[0]))!, run.MaxBy(p => Distance(p, run[0]))!);
        var along = new CadVector2(end.X - start.X, end.Y - start.Y);
        var length = Math.Sqrt(along.X * along.X + along.Y * along.Y);
        // A run no longer than the tolerance gives no usable direction and no D shape.
        if (length <= tolerance) return null;
        var normal = new CadVector2(along.Y / length, -along.X / length);
        var offset = (start.X - center.X) * normal.X + (start.Y - center.Y) * normal.Y;
        // The normal is turned to point from the centre toward the flat, so the offset is never
        // negative.
        if (offset < 0) { normal = new CadVector2(-normal.X, -normal.Y); offset = -offset; }
        // Every run point must lie on that line within tolerance; otherwise the loop is not a D
        // shape.
        if (run.Any(p => Math.Abs((p.X - center.X) * normal.X + (p.Y - center.Y) * normal.Y - offset) > tolerance)) return null;
        // The angle is the normal's direction in degrees, in the range -180 to 180 from Atan2.
        return new SectionCircle(center, radius * 2, residual, offset, Math.Atan2(normal.Y, normal.X) * 180 / Math.PI) { ArcChordError = chordError };
    }

    /// <summary>Least-squares circle through the points (algebraic fit).</summary>
    private static (CadVector2 Center, double Radius)? Fit(List<CadVector2> points)
    {
        // Centring on the mean keeps the sums small. The centre solves [suu suv; suv svv]·(uc, vc)
        // = (rhs1, rhs2), and radius² adds the mean squared spread. Example:
        // (1,0),(0,1),(-1,0),(0,-1) give suu = svv = 2 with no cross or cubic terms, so the centre
        // is (0,0) and the radius is sqrt(4/4) = 1.
        double mx = points.Average(p => p.X), my = points.Average(p => p.Y);
        double suu = 0, suv = 0, svv = 0, suuu = 0, svvv = 0, suvv = 0, svuu = 0;
        foreach (var p in points)
        {
            double u = p.X - mx, v = p.Y - my;
            suu += u * u; suv += u * v; svv += v * v;
            suuu += u * u * u; svvv += v * v * v; suvv += u * v * v; svuu += v * u * u;
        }
        double determinant = suu * svv - suv * suv;
        // Collinear or coincident points make the system singular and give no circle.
        if (Math.Abs(determinant) < 1e-18) return null;
        double rhs1 = (suuu + suvv) / 2, rhs2 = (svvv + svuu) / 2;
        double uc = (rhs1 * svv - rhs2 * suv) / determinant;
        double vc = (suu * rhs2 - suv * rhs1) / determinant;
        double radius = Math.Sqrt(uc * uc + vc * vc + (suu + svv) / points.Count);
        return double.IsFinite(radius) && radius > 0 ? (new CadVector2(uc + mx, vc + my), radius) : null;
    }

    private static CadVector2 Crossing(CadVector3 first, CadVector3 second, double z)
    {
        // The edge is always walked from its lower corner, so both triangles on it get the same point.
        if (Compare(Key(first), Key(second)) > 0) (first, second) = (second, first);
        // The two corners lie on opposite sides of z, so the Z difference is never zero here.
        double t = (z - first.Z) / (second.Z - first.Z);
        return new CadVector2(first.X + (second.X - first.X) * t, first.Y + (second.Y - first.Y) * t);
    }

    /// <summary>
    /// Snaps to a 1e-6 grid so that corners differing only by rounding share a key.
    /// </summary>
    private static (long, long, long) Key(CadVector3 value) =>
        ((long)Math.Round(value.X / Weld), (long)Math.Round(value.Y / Weld), (long)Math.Round(value.Z / Weld));

    private static (long, long) Key2(CadVector2 value) => ((long)Math.Round(value.X / Weld), (long)Math.Round(value.Y / Weld));

    /// <summary>
    /// Tuple comparison is lexicographic: X first, then Y, then Z.
    /// </summary>
    private static int Compare((long, long, long) first, (long, long, long) second) => first.CompareTo(second);

    /// <summary>
    /// Finds the root and halves the path on the way, pointing each visited item at its
    /// grandparent.
    /// </summary>
    private static int Find(int[] parents, int item)
    {
        while (parents[item] != item) item = parents[item] = parents[parents[item]];
        return item;
    }

    /// <summary>
    /// Hangs the first item's root under the second item's root.
    /// </summary>
    private static void Union(int[] parents, int first, int second) => parents[Find(parents, first)] = Find(parents, second);

    private static double Distance(CadVector2 first, CadVector2 second) => Math.Sqrt((first.X - second.X) * (first.X - second.X) + (first.Y - second.Y) * (first.Y - second.Y));

    private static double Dot(CadVector3 first, CadVector3 second) => first.X * second.X + first.Y * second.Y + first.Z * second.Z;

    private static CadVector3 Cross(CadVector3 first, CadVector3 second) => new(
        first.Y * second.Z - first.Z * second.Y,
        first.Z * second.X - first.X * second.Z,
        first.X * second.Y - first.Y * second.X);
}
