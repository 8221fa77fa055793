/*
 * Builds a closed triangle mesh of a planter from stacked layers and reports how sound the result
 * is. BuildCore first walks every distinct layer plane, works out the upward and downward faces
 * left exposed there as polygon differences, and indexes every vertex lying on that plane in a
 * SortedPoints. Only after all planes are indexed are the faces triangulated and the side walls
 * zipped between planes, with each edge split at the indexed points so that adjoining pieces share
 * vertices. MeshWriter welds near-coincident vertices on a plane and then counts open and
 * duplicate edges, components and signed volume. Build reruns the whole pass with sliver repair if
 * the first mesh holds a degenerate triangle.
 */
using Clipper2Lib;

using TorviNia.Core.Geometry;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>Замкнутое тело кашпо, собранное из слоёв: горизонтальные
/// грани (колпачки) на плоскостях слоёв и боковые стенки между ними.</summary>
public sealed class PlanterSolid
{
    /// <summary>
    /// Largest allowed gap in Check between the area of a face's union and the summed signed area
    /// of its rings, in squared Point64 units.
    /// </summary>
    private const double AreaTolerance = 1.152921504606847e12;

    /// <summary>
    /// Only layers that survive BuildCore's filter, sorted by Z0 and with negative zero heights
    /// replaced by zero.
    /// </summary>
    public required IReadOnlyList<PlanterLayer> Layers { get; init; }
    /// <summary>
    /// One entry per non-collapsed edge of a prism ring or band, recorded even when Side drops its
    /// triangles because the normal is degenerate.
    /// </summary>
    public required IReadOnlyList<PlanterWall> Walls { get; init; }
    /// <summary>
    /// Exposed faces per plane: Up caps are layer tops not covered by a layer starting on the same
    /// plane, down caps are layer bottoms not covered by a layer ending there.
    /// </summary>
    public required IReadOnlyList<PlanterCap> Caps { get; init; }
    public required CadMeshData Mesh { get; init; }

    /// <summary>
    /// These four values come from MeshWriter.Analyze on the welded mesh and are copied unchanged
    /// by Shift.
    /// </summary>
    public int OpenEdges { get; init; }
    public int DuplicateEdges { get; init; }
    public int Components { get; init; }
    public double Volume { get; init; }

    /// <summary>Все причины непригодности: касания и самопересечения
    /// граней и сбои триангуляции. Заполняется при построении.</summary>
    public required IReadOnlyList<string> Problems { get; init; }

    public bool Closed => OpenEdges == 0;
    /// <summary>
    /// Problems also has to be empty, so a mesh that closes but had a cap fail to triangulate, or a
    /// face that touches itself, is still not valid.
    /// </summary>
    public bool Valid => Closed && DuplicateEdges == 0 && Volume > 0 && Problems.Count == 0;

    public (CadVector3 Min, CadVector3 Max) Bounds
    {
        get
        {
            // With no vertices the loop never runs, and the result is (+inf, +inf, +inf) to (-inf,
            // -inf, -inf).
            var minX = double.PositiveInfinity;
            var minY = minX;
            var minZ = minX;
            var maxX = double.NegativeInfinity;
            var maxY = maxX;
            var maxZ = maxX;
            foreach (var vertex in Mesh.Vertices)
            {
                minX = Math.Min(minX, vertex.Position.X);
                maxX = Math.Max(maxX, vertex.Position.X);
                minY = Math.Min(minY, vertex.Position.Y);
                maxY = Math.Max(maxY, vertex.Position.Y);
                minZ = Math.Min(minZ, vertex.Position.Z);
                maxZ = Math.Max(maxZ, vertex.Position.Z);
            }
            return (new CadVector3(minX, minY, minZ), new CadVector3(maxX, maxY, maxZ));
        }
    }

    /// <summary>Число различных (в плане) вершин на самой нижней плоскости сетки.</summary>
    public int LowestPointCount()
    {
        // Needs at least one vertex, because Min over an empty sequence throws.
        var minZ = Mesh.Vertices.Min(v => v.Position.Z);
        var points = new List<(double X, double Y)>();
        foreach (var v in Mesh.Vertices)
        {
            // Heights must agree within 1e-9 to count as the lowest plane, and points within 1e-6
            // in plan count once, so the repeated per-triangle copies of one corner give a single
            // point.
            if (Math.Abs(v.Position.Z - minZ) <= 1e-9
                && !points.Any(w => Math.Sqrt(Math.Pow(w.X - v.Position.X, 2) + Math.Pow(w.Y - v.Position.Y, 2)) < 1e-6))
            {
                points.Add((v.Position.X, v.Position.Y));
            }
        }
        return points.Count;
    }

    /// <summary>
    /// A zero shift returns this same instance. Otherwise every height-bearing part moves by dz,
    /// while the edge counts, volume and problems are carried over because a vertical translation
    /// leaves them unchanged.
    /// </summary>
    public PlanterSolid Shift(double dz) =>
        dz == 0
            ? this
            : new()
            {
                Layers = [.. Layers.Select(l => l.Shift(dz))],
                Walls = [.. Walls.Select(w => w with { Z0 = w.Z0 + dz, Z1 = w.Z1 + dz })],
                Caps = [.. Caps.Select(c => c with { Z = c.Z + dz })],
                Mesh = PlanterGeometry.Translate(Mesh, new(0, 0, dz)),
                OpenEdges = OpenEdges,
                DuplicateEdges = DuplicateEdges,
                Components = Components,
                Volume = Volume,
                Problems = Problems,
            };

    /// <summary>
    /// Runs the non-terminating path, so rings that neither simple clipper accepts go to the
    /// general triangulator.
    /// </summary>
    public static PlanterSolid Build(IReadOnlyList<PlanterLayer> source, CancellationToken token = default) =>
        Build(source, terminating: false, token);

    /// <param name="terminating"><see langword="true"/> — фаза
    /// рендера: кольца, которые не удалось разрезать простыми способами,
    /// триангулируются отсечением ушей, а не общим триангулятором.</param>
    public static PlanterSolid Build(IReadOnlyList<PlanterLayer> source, bool terminating, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The first pass never repairs slivers. Only when it leaves a degenerate triangle is the
        // whole solid rebuilt with repair on, and the second result, with its own problem list,
        // replaces the first.
        var raw = BuildCore(source, false, terminating, token);
        return HasDegenerateTriangle(raw.Mesh) ? BuildCore(source, true, terminating, token) : raw;
    }

    /// <summary>
    /// Walks the index buffer in steps of three and stops at the first triangle that
    /// CadTriangleGeometry reports as degenerate.
    /// </summary>
    private static bool HasDegenerateTriangle(CadMeshData mesh)
    {
        var indices = mesh.TriangleIndices;
        for (var i = 0; i + 2 < indices.Length; i += 3)
        {
            if (CadTriangleGeometry.IsDegenerate(
                mesh.Vertices[indices[i]].Position,
                mesh.Vertices[indices[i + 1]].Position,
                mesh.Vertices[indices[i + 2]].Position))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds in two phases. The first gathers all caps and per-plane vertex sets, and the second
    /// emits triangles. The order matters, because cap rings and wall edges are split using points
    /// contributed by every layer touching a plane, including layers handled later in the loop.
    /// </summary>
    private static PlanterSolid BuildCore(IReadOnlyList<PlanterLayer> source, bool repairSlivers, bool terminating, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The comparison is false only for +0 and -0, so both come back as literal 0 and one zero
        // plane is never split into two heights.
        static double NoNegativeZero(double v) => v != 0 ? v : 0;

        // Drops layers of zero or negative thickness and layers with no regions and no bands.
        var layers = source
            .Select(l => l with { Z0 = NoNegativeZero(l.Z0), Z1 = NoNegativeZero(l.Z1) })
            .Where(l => l.Z1 > l.Z0 && (l.Region0.Count > 0 || l.Region1.Count > 0 || l.Bands.Count > 0))
            .OrderBy(l => l.Z0)
            .ToList();
        // Every plane is a Z0 or Z1 of some layer. Exact double equality is used from here on, so
        // a layer's Z1 meets another layer's Z0 only when they are bit-equal.
        var planes = layers.SelectMany(l => new[] { l.Z0, l.Z1 }).Distinct().Order().ToList();
        var problems = new List<string>();
        var caps = new List<PlanterCap>();
        var planePoints = new Dictionary<double, SortedPoints>();
        foreach (var z in planes)
        {
            token.ThrowIfCancellationRequested();
            // On plane z, passing layers end here (their tops are at z) and covering layers begin
            // here (their bottoms are at z).
            var passingLayers = layers.Where(l => l.Z1 == z).ToList();
            var covering = layers.Where(l => l.Z0 == z).ToList();
            // Union of all tops ending on this plane. It is subtracted from the bottoms starting
            // here, so the parts where two layers meet produce no face.
            var solidTop = Clipper.Union([.. passingLayers.SelectMany(l => l.Region1)], FillRule.NonZero);
            var solidBottom = Clipper.Union([.. covering.SelectMany(l => l.Region0)], FillRule.NonZero);
            var points = new List<Point64>(solidTop.SelectMany(p => p).Concat(solidBottom.SelectMany(p => p)));
            foreach (var l in passingLayers)
            {
                // Example: a 100×100 top with a 60×60 layer starting above it gives a
                // square-with-hole up cap, while the 60×60 bottom minus the larger top is empty
                // and is skipped.
                var faces = Clipper.Difference(l.Region1, solidBottom, FillRule.NonZero);
                if (faces.Count == 0)
                {
                    continue;
                }

                // Check only records problems. The cap is kept and triangulated anyway.
                Check(faces, problems);
                caps.Add(new(z, true, faces, l.Name, l.Kind));
                points.AddRange(faces.SelectMany(p => p));
            }
            foreach (var l in covering)
            {
                var faces = Clipper.Difference(l.Region0, solidTop, FillRule.NonZero);
                if (faces.Count == 0)
                {
                    continue;
                }

                Check(faces, problems);
                caps.Add(new(z, false, faces, l.Name, l.Kind));
                points.AddRange(faces.SelectMany(p => p));
            }
            // Band endpoints go into the index too, so cap edges get split where band walls meet
            // the plane.
            foreach (var l in layers)
            {
                if (l.Z0 == z)
                {
                    points.AddRange(l.Bands.SelectMany(b => b.Bottom));
                }
                if (l.Z1 == z)
                {
                    points.AddRange(l.Bands.SelectMany(b => b.Top));
                }
            }
            // SortedPoints drops duplicates, so vertices that several sources contributed collapse
            // to one.
            planePoints[z] = new(points);
        }

        var walls = new List<PlanterWall>();
        var mesh = new MeshWriter();
        foreach (var cap in caps)
        {
            token.ThrowIfCancellationRequested();
            // Each ring gets every indexed plane point lying exactly on its edges, so cap
            // triangles share vertices with walls and with neighbouring caps.
            var rings = new Paths64(cap.Region.Select(r => planePoints[cap.Z].Split(r)));
            Paths64 triangles;
            try
            {
                // Repair sees only one cap's triangles. It cannot flip an edge shared with another
                // cap.
                triangles = repairSlivers ? RepairSlivers(TriangulateCap(rings, terminating), cap.Z) : TriangulateCap(rings, terminating);
            }
            catch (InvalidDataException)
            {
                // The failing cap adds no triangles, so the mesh normally ends up with open edges
                // as well as this problem.
                problems.Add("mesh.triangulate");
                continue;
            }
            foreach (var triangle in triangles)
            {
                // Down caps swap the second and third corners, which reverses the winding to match
                // their -Z normal.
                var (a, b, c) = cap.Up
                    ? (triangle[0], triangle[1], triangle[2])
                    : (triangle[0], triangle[2], triangle[1]);
                mesh.Triangle(V(a, cap.Z), V(b, cap.Z), V(c, cap.Z), new(0, 0, cap.Up ? 1 : -1));
            }
        }
        // Walls are emitted after every cap, but they use the same per-plane point index, so the
        // order between caps and walls does not change the shared vertices.
        foreach (var layer in layers)
        {
            foreach (var ring in layer.PrismRings)
            {
                for (var i = 0; i < ring.Count; i++)
                {
                    var a0 = ring[i];
                    var b0 = ring[(i + 1) % ring.Count];
                    // A prism edge is vertical, with the same plan points top and bottom, so a
                    // repeated point means a zero-width wall.
                    if (a0 == b0)
                    {
                        continue;
                    }

                    // Prism rings pass the same plan edge as both bottom and top, which gives a
                    // vertical rectangle from Z0 to Z1.
                    walls.Add(new(a0, b0, a0, b0, layer.Z0, layer.Z1, layer.Name));
                    Side(mesh, a0, b0, a0, b0, layer.Z0, layer.Z1, planePoints);
                }
            }
            foreach (var band in layer.Bands)
            {
                // Top is read with the same index as Bottom, so each Bottom point pairs with the
                // Top point at the same position.
                var n = band.Bottom.Length;
                for (var i = 0; i < n; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var j = (i + 1) % n;
                    var a0 = band.Bottom[i];
                    var b0 = band.Bottom[j];
                    var a1 = band.Top[i];
                    var b1 = band.Top[j];
                    // Skipped only when both edges collapse. If just one collapses, Side builds a
                    // triangular fan onto the surviving edge.
                    if (a0 == b0 && a1 == b1)
                    {
                        continue;
                    }

                    walls.Add(new(a0, b0, a1, b1, layer.Z0, layer.Z1, layer.Name));
                    Side(mesh, a0, b0, a1, b1, layer.Z0, layer.Z1, planePoints);
                }
            }
        }

        // Analyze reads the welded triangles already written, so it must run before or after Build
        // with nothing added in between.
        var (open, duplicate, components, volume) = mesh.Analyze();
        return new()
        {
            Layers = layers,
            Walls = walls,
            Caps = caps,
            Mesh = mesh.Build(),
            OpenEdges = open,
            DuplicateEdges = duplicate,
            Components = components,
            Volume = volume,
            Problems = problems.Distinct().ToArray(),
        };
    }

    /// <summary>
    /// Stitches one side face between the edge a0→b0 on plane z0 and a1→b1 on plane z1. Each edge
    /// is first split at the plane points found on it, so the wall shares vertices with caps and
    /// neighbouring walls.
    /// </summary>
    private static void Side(
        MeshWriter mesh,
        Point64 a0,
        Point64 b0,
        Point64 a1,
        Point64 b1,
        double z0,
        double z1,
        Dictionary<double, SortedPoints> planePoints)
    {
        var lower = new List<Point64> { a0 };
        if (a0 != b0)
        {
            // Uses a tolerance of 1 Point64 unit, so points slightly off the line still split the
            // wall edge, unlike the exact splitting done for caps.
            lower.AddRange(planePoints[z0].OnSegment(a0, b0, 1));
            lower.Add(b0);
        }
        var upper = new List<Point64> { a1 };
        if (a1 != b1)
        {
            upper.AddRange(planePoints[z1].OnSegment(a1, b1, 1));
            upper.Add(b1);
        }
        // The whole face is skipped when both its edges and both rising sides give no usable
        // normal.
        var normal = Normal(a0, b0, a1, b1, z0, z1);
        if (normal is null)
        {
            return;
        }

        // A zipper merge walks both chains by their fractional position along their own edge and
        // always advances the chain whose next point comes first. Ties advance the lower chain.
        // Example: lower a0, p at 0.5, b0 and upper a1, b1 give (a0,p,a1), (p,b0,a1), (b0,b1,a1).
        var i = 0;
        var j = 0;
        while (i < lower.Count - 1 || j < upper.Count - 1)
        {
            // Once the upper chain is used up, the lower one keeps advancing, and the reverse
            // holds too. Each step adds one triangle, so the total is (lower.Count - 1) +
            // (upper.Count - 1).
            if (j >= upper.Count - 1 || (i < lower.Count - 1 && Param(a0, b0, lower[i + 1]) <= Param(a1, b1, upper[j + 1])))
            {
                mesh.Triangle(V(lower[i], z0), V(lower[i + 1], z0), V(upper[j], z1), normal.Value);
                i++;
            }
            else
            {
                mesh.Triangle(V(lower[i], z0), V(upper[j + 1], z1), V(upper[j], z1), normal.Value);
                j++;
            }
        }
    }
    /// <summary>
    /// Converts integer plan coordinates through PlanterPlanar.U and attaches the plane height.
    /// </summary>
    private static CadVector3 V(Point64 p, double z)
        => new(PlanterPlanar.U(p.X), PlanterPlanar.U(p.Y), z);

    /// <summary>Триангуляция колпачка. Кольца чётного уровня вложенности
    /// триангулируются отдельно, каждое вместе со своими отверстиями.</summary>
    private static Paths64 TriangulateCap(Paths64 rings, bool terminating)
    {
        // Unsigned area, because nesting is decided by size alone and not by ring orientation.
        static double Area(Path64 r) => Math.Abs(Clipper.Area(r));

        // Уровень вложенности кольца: число больших колец, внутри
        // которых лежит его первая точка, по модулю 2.
        int OwnerLevel(int i)
        {
            var depth = 0;
            for (var j = 0; j < rings.Count; j++)
            {
                if (j == i || Area(rings[j]) <= Area(rings[i]))
                {
                    continue;
                }

                // A first point lying on the larger ring's boundary also counts as inside.
                if (Clipper.PointInPolygon(rings[i][0], rings[j]) != PointInPolygonResult.IsOutside)
                {
                    depth++;
                }
            }
            // Even means an outer boundary and odd means a hole. Rings of equal area never count
            // as nesting one another.
            return depth % 2;
        }
        var even = new List<int>();
        for (var i = 0; i < rings.Count; i++)
        {
            if (OwnerLevel(i) == 0)
            {
                even.Add(i);
            }
        }
        // With at most one outer ring, all rings go to the triangulator together, which then sees
        // the holes along with their boundary.
        if (even.Count <= 1)
        {
            return TriangulateLocal(rings, terminating);
        }
        // Отверстие достаётся наименьшему охватывающему кольцу чётного
        // уровня; если такого нет — первому.
        var children = even.ToDictionary(r => r, r => new Paths64 { rings[r] });
        for (var i = 0; i < rings.Count; i++)
        {
            if (even.Contains(i))
            {
                continue;
            }

            // If no larger outer ring contains the hole's first point, the hole still goes to the
            // first outer ring, so no ring is dropped.
            var owner = even.Where(o => Area(rings[o]) > Area(rings[i]) && Clipper.PointInPolygon(rings[i][0], rings[o]) != PointInPolygonResult.IsOutside)
                .OrderBy(o => Area(rings[o]))
                .DefaultIfEmpty(even[0])
                .First();
            children[owner].Add(rings[i]);
        }
        var result = new Paths64();
        foreach (var root in even)
        {
            result.AddRange(TriangulateLocal(children[root], terminating));
        }
        return result;
    }

    /// <summary>
    /// The first two cases apply only to a single ring, since holes always need the general
    /// triangulators. Exceptions from those triangulators reach BuildCore, which catches
    /// InvalidDataException.
    /// </summary>
    private static Paths64 TriangulateLocal(Paths64 rings, bool terminating)
    {
        // Одно выпуклое кольцо режется напрямую, одно простое — отсечением
        // ушей; остальное уходит общему триангулятору.
        if (rings.Count == 1 && ConvexRing(rings[0]) is { } convex)
        {
            return EarClipConvex(convex);
        }
        if (rings.Count == 1 && EarClipSimple(rings[0]) is { } simple)
        {
            return simple;
        }
        // In the terminating phase the ear-clipping form of CadContourExtruder is used instead of
        // TriangulateExactPaths.
        return terminating
            ? CadContourExtruder.TriangulateExactPathsByEarClipping(rings)
            : CadContourExtruder.TriangulateExactPaths(rings, false);
    }

    /// <summary>
    /// Twice the signed area of triangle abc. It is positive when c lies to the left of a→b, so a
    /// counterclockwise corner turns positive.
    /// </summary>
    private static Int128 Turn(Point64 a, Point64 b, Point64 c)
        => (Int128)(b.X - a.X) * (c.Y - a.Y) - (Int128)(b.Y - a.Y) * (c.X - a.X);

    /// <summary>Отсечение ушей для одного простого кольца. Для
    /// вырожденного кольца или при неудаче возвращает <see langword="null"/>,
    /// и работает общий триангулятор.</summary>
    private static Paths64? EarClipSimple(Path64 source)
    {
        // Rings with fewer than three points or zero signed area fall back to the general
        // triangulator.
        if (source.Count < 3 || Clipper.Area(source) == 0)
        {
            return null;
        }

        var pts = new List<Point64>();
        // Collapses runs of equal consecutive points, so zero-length edges do not produce
        // zero-area ears.
        foreach (var p in source)
        {
            if (pts.Count == 0 || pts[^1] != p)
            {
                pts.Add(p);
            }
        }
        // Повтор первой точки в конце кольца отбрасывается.
        if (pts.Count > 1 && pts[0] == pts[^1])
        {
            pts.RemoveAt(pts.Count - 1);
        }
        if (pts.Count < 3)
        {
            return null;
        }
        // Reversed to a positive Clipper area, so IsEar can require a strictly positive Turn at
        // convex corners.
        if (Clipper.Area(new Path64(pts)) < 0)
        {
            pts.Reverse();
        }

        bool IsEar(int i)
        {
            var n = pts.Count;
            var a = pts[(i + n - 1) % n];
            var b = pts[i];
            var c = pts[(i + 1) % n];
            // Reflex and collinear corners are never ears.
            if (Turn(a, b, c) <= 0)
            {
                return false;
            }
            for (var k = 0; k < n; k++)
            {
                // The corner's own neighbours are skipped by index, and any other point equal to a
                // corner is skipped by value, so a ring revisiting a point can still find ears.
                if (k == i || k == (i + n - 1) % n || k == (i + 1) % n)
                {
                    continue;
                }

                var p = pts[k];
                if (p == a || p == b || p == c)
                {
                    continue;
                }

                // Any other vertex inside or on the edge of the candidate triangle blocks it.
                if (Turn(a, b, p) >= 0 && Turn(b, c, p) >= 0 && Turn(c, a, p) >= 0)
                {
                    return false;
                }
            }
            return true;
        }

        var result = new Paths64();
        // Каждый шаг убирает одну вершину или прерывает разбор.
        while (pts.Count > 3)
        {
            var best = -1;
            for (var i = 0; i < pts.Count; i++)
            {
                if (!IsEar(i))
                {
                    continue;
                }

                // Of all current ears it picks the lowest Y, breaking ties by the largest X, so
                // the same ring always gives the same triangles. Each pass is quadratic, which
                // makes the whole clipping cubic in the point count.
                if (best < 0 || pts[i].Y < pts[best].Y || (pts[i].Y == pts[best].Y && pts[i].X > pts[best].X))
                {
                    best = i;
                }
            }
            // No ear at all means the ring is not simple enough for this method, so the general
            // path takes over.
            if (best < 0)
            {
                return null;
            }

            var n0 = pts.Count;
            result.Add(new() { pts[(best + n0 - 1) % n0], pts[best], pts[(best + 1) % n0] });
            pts.RemoveAt(best);
        }
        // The last three points must still turn strictly left, or the whole attempt is abandoned.
        if (Turn(pts[0], pts[1], pts[2]) <= 0)
        {
            return null;
        }
        result.Add(new() { pts[0], pts[1], pts[2] });
        return result;
    }

    /// <summary>Кольцо против часовой стрелки, если оно строго выпуклое,
    /// иначе <see langword="null"/>; вход для <see cref="EarClipConvex"/>.</summary>
    private static Path64? ConvexRing(Path64 source)
    {
        if (source.Count < 3)
        {
            return null;
        }

        // Works on a copy turned counterclockwise, so the caller's path is unchanged.
        var ring = new Path64(source);
        if (Clipper.Area(ring) < 0)
        {
            ring.Reverse();
        }
        for (int n = ring.Count,
            i = 0;
            i < n;
            i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % n];
            var c = ring[(i + 2) % n];
            // A repeated point, a closing duplicate or a straight corner rejects the ring, so
            // every corner in an accepted ring is a strict left turn.
            if (a == b || Turn(a, b, c) <= 0)
            {
                return null;
            }
        }
        return ring;
    }

    /// <summary>Триангуляция выпуклого кольца <see cref="ConvexRing"/>:
    /// каждый раз срезается ухо в нижней (при равенстве — правой) вершине.</summary>
    private static Paths64 EarClipConvex(Path64 ring)
    {
        var curr = new List<Point64>(ring);
        var result = new Paths64();
        while (curr.Count > 3)
        {
            // In a strictly convex ring every vertex is an ear, so the choice only fixes the
            // order. Lowest Y wins, and among equal Y the largest X wins.
            var best = 0;
            for (var i = 1; i < curr.Count; i++)
            {
                if (curr[i].Y < curr[best].Y || (curr[i].Y == curr[best].Y && curr[i].X > curr[best].X))
                {
                    best = i;
                }
            }
            var n = curr.Count;
            // Example: for (0,0),(10,0),(10,10),(0,10) it first cuts (0,0),(10,0),(10,10) at
            // (10,0), then ends with (0,0),(10,10),(0,10).
            result.Add(new() { curr[(best + n - 1) % n], curr[best], curr[(best + 1) % n] });
            curr.RemoveAt(best);
        }
        result.Add(new() { curr[0], curr[1], curr[2] });
        return result;
    }

    /// <summary>Устраняет вырожденные треугольники переворотом их самого
    /// длинного ребра вместе с соседним треугольником. Останавливается,
    /// когда вырожденных не осталось или у ребра нет соседа.</summary>
    private static Paths64 RepairSlivers(Paths64 triangles, double z)
    {
        var list = new List<Path64>(triangles);
        // The cap on passes guards against flips that keep creating new slivers. It allows twice
        // the input count plus eight rounds.
        for (var guard = 0; guard < triangles.Count * 2 + 8; guard++)
        {
            var index = -1;
            for (var i = 0; i < list.Count && index < 0; i++)
            {
                if (CadTriangleGeometry.IsDegenerate(V(list[i][0], z), V(list[i][1], z), V(list[i][2], z)))
                {
                    index = i;
                }
            }

            if (index < 0)
            {
                break;
            }

            // The first degenerate triangle found at height z is repaired. Its longest edge is
            // chosen because the near-collinear third vertex lies opposite it.
            var triangle = list[index];
            var longest = 0;
            var longestLength = (Int128)(-1);
            for (var i = 0; i < 3; i++)
            {
                var from = triangle[i];
                var to = triangle[(i + 1) % 3];
                var length = (Int128)(from.X - to.X) * (from.X - to.X) + (Int128)(from.Y - to.Y) * (from.Y - to.Y);
                if (length > longestLength)
                {
                    longestLength = length;
                    longest = i;
                }
            }
            // v0→v1 is the longest edge and v2 is the corner opposite it.
            var v0 = triangle[longest];
            var v1 = triangle[(longest + 1) % 3];
            var v2 = triangle[(longest + 2) % 3];
            var partner = -1;
            var edgeIndex = 0;
            // The neighbour may store the shared edge in either direction. The first match is
            // used.
            for (var i = 0; i < list.Count && partner < 0; i++)
            {
                if (i == index)
                {
                    continue;
                }

                var other = list[i];
                for (var k = 0; k < 3 && partner < 0; k++)
                {
                    var from = other[k];
                    var to = other[(k + 1) % 3];
                    if ((from == v1 && to == v0) || (from == v0 && to == v1))
                    {
                        partner = i;
                        edgeIndex = k;
                    }
                }
            }

            if (partner < 0)
            {
                break;
            }

            // o0→o1 is the partner's copy of the shared edge and o2 is its opposite corner.
            var other2 = list[partner];
            var o0 = other2[edgeIndex];
            var o1 = other2[(edgeIndex + 1) % 3];
            var o2 = other2[(edgeIndex + 2) % 3];
            // The sliver and its partner are replaced by two triangles that split the partner at
            // v2 along the new diagonal v2–o2. Both new triangles keep the partner's corner order,
            // so its winding is kept.
            list[partner] = new() { o0, v2, o2 };
            list.Add(new() { v2, o1, o2 });
            // Removed last, so the partner index found earlier is still valid when it is
            // overwritten.
            list.RemoveAt(index);
        }
        return [.. list];
    }

    /// <summary>Параметр <paramref name="p"/> вдоль <paramref name="a"/>→
    /// <paramref name="b"/>, вырожденный сегмент возвращает 0.</summary>
    private static double Param(Point64 a, Point64 b, Point64 p)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        var l2 = dx * dx + dy * dy;
        // Gives 0 at a, 1 at b and the projection in between. Points off the line are projected,
        // and values outside [0,1] are possible.
        return l2 > 0 ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2 : 0;
    }

    /// <summary>Единичная нормаль боковой грани; для вырожденной грани
    /// <see langword="null"/>, и вызывающий её пропускает.</summary>
    private static CadVector3? Normal(Point64 a0, Point64 b0, Point64 a1, Point64 b1, double z0, double z1)
    {
        var pa = V(a0, z0);
        var pb = V(b0, z0);
        var qa = V(a1, z1);
        var qb = V(b1, z1);
        // The edge direction comes from the bottom edge, or from the top edge when the bottom
        // collapses to a point.
        var u = a0 != b0 ? pb - pa : qb - qa;
        var v = qa - pa;
        // The rising direction is a0→a1, or b0→b1 when the a side has no length.
        if (Math.Abs(v.X) + Math.Abs(v.Y) + Math.Abs(v.Z) < 1e-15)
        {
            v = qb - pb;
        }
        // The cross product u×v, whose sign follows the order the wall's edge points are given in.
        var c = new CadVector3(u.Y * v.Z - u.Z * v.Y, u.Z * v.X - u.X * v.Z, u.X * v.Y - u.Y * v.X);
        var l = Math.Sqrt(c.X * c.X + c.Y * c.Y + c.Z * c.Z);
        // A cross product shorter than 1e-15 marks a degenerate face, and null makes Side skip it.
        return l < 1e-15 ? null : new CadVector3(c.X / l, c.Y / l, c.Z / l);
    }

    /// <summary>Векторное произведение <c>(b-a)×(c-a)</c> в Int128, без
    /// переполнения int64 на больших координатах.</summary>
    private static Int128 Cross(Point64 a, Point64 b, Point64 c)
        => ((Int128)b.X - a.X) * ((Int128)c.Y - a.Y) - ((Int128)b.Y - a.Y) * ((Int128)c.X - a.X);

    /// <summary>Проверка колец одной грани: общие вершины, вершины на
    /// чужих рёбрах и самопересечения записываются в
    /// <paramref name="problems"/>.</summary>
    private static void Check(Paths64 face, List<string> problems)
    {
        // Maps each vertex to its ring. A point met twice in one ring is a self contact, and a
        // point in two rings is a touch. Only the first finding is recorded, and the later checks
        // are skipped.
        var owner = new Dictionary<Point64, int>();
        for (var r = 0; r < face.Count; r++)
        {
            foreach (var p in face[r])
            {
                if (owner.TryGetValue(p, out var other))
                {
                    problems.Add(other == r ? "mesh.self" : "mesh.touch");
                    return;
                }
                owner[p] = r;
            }
        }
        // Any vertex lying strictly inside some edge of the same face is a touch, found with exact
        // collinearity because no tolerance is given.
        var sorted = new SortedPoints(face.SelectMany(p => p));
        for (var r = 0; r < face.Count; r++)
        {
            for (var i = 0; i < face[r].Count; i++)
            {
                if (sorted.OnSegment(face[r][i], face[r][(i + 1) % face[r].Count]).Count > 0)
                {
                    problems.Add("mesh.touch");
                    return;
                }
            }
        }
        // Самопересечение: площадь объединения заметно расходится с
        // суммарной площадью колец.
        var area = Clipper.Union(face, FillRule.NonZero);
        // Clipper.Area over several paths sums signed areas, so properly oriented holes subtract.
        // A union that differs beyond the tolerance means rings overlap or cross.
        if (Math.Abs(Clipper.Area(area) - Clipper.Area(face)) > AreaTolerance)
        {
            problems.Add("mesh.cross");
        }
    }

    /// <summary>Точки плоскости, упорядоченные по X, для поиска точек,
    /// лежащих на отрезке.</summary>
    private sealed class SortedPoints(IEnumerable<Point64> points)
    {
        /// <summary>
        /// Sorted by X, then Y, so a binary search on X can start the scan, and duplicates are
        /// removed.
        /// </summary>
        private readonly Point64[] _points = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();

        /// <summary>Точки на сегменте <paramref name="a"/>-<paramref name="b"/>
        /// кроме его концов в порядке движения от первого конца. При
        /// положительном <paramref name="tolerance"/> допускается малое
        /// отклонение точки от прямой.</summary>
        public List<Point64> OnSegment(Point64 a, Point64 b, long tolerance = 0)
        {
            // The tolerance widens the bounding box, so slightly off-line points near the ends are
            // still reached.
            var minX = Math.Min(a.X, b.X) - tolerance;
            var maxX = Math.Max(a.X, b.X) + tolerance;
            var minY = Math.Min(a.Y, b.Y) - tolerance;
            var maxY = Math.Max(a.Y, b.Y) + tolerance;
            // Index of the first point with X at or above minX. The scan then stops at the first
            // point whose X passes maxX.
            var start = Lower(minX);
            var result = new List<Point64>();
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            for (var i = start; i < _points.Length && _points[i].X <= maxX; i++)
            {
                var p = _points[i];
                if (p.Y < minY || p.Y > maxY || p == a || p == b)
                {
                    continue;
                }

                // An exact zero cross product together with the bounding-box test puts the point
                // on the segment, and the endpoints themselves are excluded above.
                var cross = Cross(a, b, p);
                if (cross == 0)
                {
                    result.Add(p);
                }
                else if (tolerance > 0 && length > 0 && Math.Abs((double)cross) <= tolerance * length)
                {
                    // With a tolerance, |cross| / length is the distance to the line, so points
                    // within the tolerance count, provided they project strictly between the
                    // endpoints.
                    var q = Param(a, b, p);
                    if (q > 0 && q < 1)
                    {
                        result.Add(p);
                    }
                }
            }
            if (result.Count > 1)
            {
                // Sorted by position along a→b, so callers can insert the points in walking order.
                result.Sort((p, q) => Param(a, b, p).CompareTo(Param(a, b, q)));
            }
            return result;
        }

        /// <summary>
        /// Inserts the on-edge points after each vertex, including the closing edge from the last
        /// vertex back to the first.
        /// </summary>
        public Path64 Split(Path64 ring)
        {
            var result = new Path64(ring.Count);
            for (var i = 0; i < ring.Count; i++)
            {
                result.Add(ring[i]);
                result.AddRange(OnSegment(ring[i], ring[(i + 1) % ring.Count]));
            }
            return result;
        }

        /// <summary>
        /// A lower-bound binary search that returns _points.Length when every X is below the
        /// target.
        /// </summary>
        private int Lower(long x)
        {
            var low = 0;
            var high = _points.Length;
            while (low < high)
            {
                var mid = (low + high) / 2;
                if (_points[mid].X < x) { low = mid + 1; } else { high = mid; }
            }
            return low;
        }
    }

    /// <summary>Сборщик сетки: сваривает близкие вершины на одной высоте,
    /// чтобы независимо триангулированные грани сшились, и проверяет
    /// замкнутость результата.</summary>
    private sealed class MeshWriter
    {
        private readonly List<CadMeshVertex> _vertices = [];
        private readonly List<int> _indices = [];
        /// <summary>
        /// Grid cell size in units of 2^30 per coordinate unit. Points are matched only within 2
        /// such units, so the 3×3 block of cells around a point covers every candidate.
        /// </summary>
        private const double Cell = 4;
        /// <summary>
        /// Keyed by cell and exact Z, so vertices weld only on exactly the same height. The first
        /// point stored in a cell is the one it keeps.
        /// </summary>
        private readonly Dictionary<(long, long, double), CadVector3> _cells = [];

        private CadVector3 Weld(CadVector3 p)
        {
            // Scales plan coordinates by 2^30 before the cell lookup and the distance test.
            var px = p.X * (1 << 30);
            var py = p.Y * (1 << 30);
            var cx = (long)Math.Floor(px / Cell);
            var cy = (long)Math.Floor(py / Cell);
            for (var x = cx - 1; x <= cx + 1; x++)
            {
                for (var y = cy - 1; y <= cy + 1; y++)
                {
                    // Returns the stored point if it lies within 2 scaled units on both X and Y,
                    // so later nearby points snap to the first one seen.
                    if (_cells.TryGetValue((x, y, p.Z), out var q) && Math.Abs(q.X * (1 << 30) - px) <= 2 && Math.Abs(q.Y * (1 << 30) - py) <= 2)
                    {
                        return q;
                    }
                }
            }
            // TryAdd keeps an earlier point in an occupied cell. A point that is farther than 2
            // units from it is returned unchanged and is not stored for later matches.
            _cells.TryAdd((cx, cy, p.Z), p);
            return p;
        }

        public void Triangle(CadVector3 a, CadVector3 b, CadVector3 c, CadVector3 normal)
        {
            a = Weld(a);
            b = Weld(b);
            c = Weld(c);
            // A triangle whose corners weld together is dropped.
            if (a == b || b == c || a == c)
            {
                return;
            }
            // Each triangle gets three vertices of its own carrying the face normal, so the index
            // buffer shares nothing and Analyze reconnects by position.
            var first = _vertices.Count;
            _vertices.Add(new(a, normal, default));
            _vertices.Add(new(b, normal, default));
            _vertices.Add(new(c, normal, default));
            _indices.AddRange([first, first + 1, first + 2]);
        }

        public CadMeshData Build()
            => new([.. _vertices], _indices.ToArray());

        public (int open, int duplicate, int components, double volume) Analyze()
        {
            // Вершины, равные по XYZ, считаются одной.
            Dictionary<CadVector3, int> ids = [];
            // Ids are given by exact position in first-seen order, and welding has already made
            // near-equal positions identical.
            int Id(CadVector3 p) => ids.TryGetValue(p, out var id) ? id : ids[p] = ids.Count;
            // Counts each directed edge. A closed, consistently wound surface uses every edge
            // exactly once in each direction.
            var directed = new Dictionary<(int, int), int>();
            var parent = new List<int>();
            // Union-find root lookup with path halving.
            int Find(int k)
            {
                while (parent[k] != k)
                {
                    parent[k] = parent[parent[k]];
                    k = parent[k];
                }
                return k;
            }
            var volume = 0d;
            for (var i = 0; i < _indices.Count; i += 3)
            {
                var ap = _vertices[_indices[i]].Position;
                var bp = _vertices[_indices[i + 1]].Position;
                var cp = _vertices[_indices[i + 2]].Position;
                var a = Id(ap);
                var b = Id(bp);
                var c = Id(cp);
                // Every new vertex id joins the union-find as its own root before its edges are
                // joined.
                while (parent.Count < ids.Count)
                {
                    parent.Add(parent.Count);
                }
                foreach (var (u, v) in new[] { (a, b), (b, c), (c, a) })
                {
                    directed[(u, v)] = directed.GetValueOrDefault((u, v)) + 1;
                    var ru = Find(u);
                    var rv = Find(v);
                    if (ru != rv)
                    {
                        parent[ru] = rv;
                    }
                }
                // Adds a·(b×c), the signed volume of the tetrahedron from the origin times six.
                // Summed over a closed surface it gives the enclosed volume, positive when faces
                // wind counterclockwise seen from outside.
                volume += ap.X * (bp.Y * cp.Z - bp.Z * cp.Y) - ap.Y * (bp.X * cp.Z - bp.Z * cp.X) + ap.Z * (bp.X * cp.Y - bp.Y * cp.X);
            }
            var open = 0;
            var duplicate = 0;
            // Example: a lone triangle has three directed edges with no reverse, so open is 3 and
            // duplicate is 0.
            foreach (var ((u, v), count) in directed)
            {
                if (count > 1)
                {
                    duplicate++;
                }
                // A direction used a different number of times than its reverse counts as open,
                // which also catches edges shared by three faces or wound the wrong way.
                if (directed.GetValueOrDefault((v, u)) != count)
                {
                    open++;
                }
            }
            // Components counts distinct union-find roots over all vertex ids, and the summed
            // triple products are divided by 6 for the volume.
            return (open, duplicate, Enumerable.Range(0, parent.Count).Select(Find).Distinct().Count(), volume / 6);
        }
    }
}
