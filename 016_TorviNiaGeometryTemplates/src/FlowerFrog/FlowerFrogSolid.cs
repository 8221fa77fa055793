/*
 * Builds the mesh for a flower frog: a plate outline extruded with round holes cut through it, an
 * optional chamfered band around the holes at the top, and an optional ring extruded below the
 * plate, followed by a mesh check. Build turns double-precision rings into Clipper integer paths
 * and splits hole and ring contours where they cross. It then stacks prism and banded layers for
 * PlanterSolid.Build and applies the optional fixture changes to the resulting mesh. Analyze welds
 * the mesh and reports edge pairing faults, connected components and signed volume.
 */
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.FlowerFrog;

public static class FlowerFrogSolid
{
    public static FlowerFrogBody Build(FlowerFrogPlate m, int segments = 96, FlowerFrogTestFixture? fixture = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(m);
        var pl = FlowerFrogShapes.Polygon(m.Plate, false, segments);
        var raw = m.Holes.Select(h => FlowerFrogShapes.Cavity(h.X, h.Y, h.R, segments)).ToList();
        var chamf = m.Ch > 0 ? m.Holes.Select(h => FlowerFrogShapes.Cavity(h.X, h.Y, m.Rt(h), segments)).ToList() : raw;
        // The holes must not overlap one another, and every vertex of each raw and chamfered hole
        // ring must lie inside the plate polygon; only vertices are tested.
        var valid = Planar(raw) && raw.All(r => r.All(q => PlanterPlanar.Inside(q, pl))) && chamf.All(r => r.All(q => PlanterPlanar.Inside(q, pl)));
        // The chamfer band also needs the wider chamfer rings to stay apart; otherwise the plate
        // falls back to one full-height prism.
        var bandOk = valid && m.Ch > 0 && Planar(chamf);
        token.ThrowIfCancellationRequested();
        var plate = new Paths64 { PlanterPlanar.Path(pl) };
        var holes = raw.Select(r => PlanterPlanar.Path(r)).ToList();
        Path64? ringO = null, ringI = null;
        if (m.RingOn && m.RingO is not null && m.RingI is not null)
        {
            ringO = PlanterPlanar.Path(FlowerFrogShapes.Polygon(m.RingO, false, segments));
            ringI = PlanterPlanar.Path(FlowerFrogShapes.Polygon(m.RingI, true, segments));
            // Each hole is split against ring contours already split by earlier holes, so the ring
            // collects every crossing, and both contours receive the identical rounded point.
            for (var i = 0; i < holes.Count; i++)
            {
                (holes[i], ringO) = InsertCrossings(holes[i], ringO);
                (holes[i], ringI) = InsertCrossings(holes[i], ringI);
            }
        }
        // With no holes the cut is empty, so the Difference calls keep the whole plate.
        var cut = holes.Count > 0 ? Clipper.Union(new Paths64(holes), FillRule.NonZero) : new Paths64();
        var layers = new List<PlanterLayer>();
        var detach = fixture?.DetachRing ?? 0.0;
        if (ringO is not null && ringI is not null)
        {
            var ring = Clipper.Difference(new Paths64 { ringO }, new Paths64 { ringI }, FillRule.NonZero);
            // The ring lies below z = 0. For example, Gh = 3 and DetachRing = 0.5 give a prism
            // from -3.5 to -0.5, leaving a 0.5 gap under the plate.
            layers.Add(PlanterLayer.Prism("ring", "ring", -m.Gh - detach, -detach, ring));
        }
        if (bandOk)
        {
            // The prism stops Ch below the top and the banded layer fills the rest. For example, T
            // = 10 and Ch = 1 give a prism from 0 to 9 and a band from 9 to 10.
            var cz = m.T - m.Ch;
            layers.Add(PlanterLayer.Prism("plate", "plate", 0, cz, Clipper.Difference(plate, cut, FillRule.NonZero)));
            // The outline is paired with itself, so the outer wall stays vertical. Each hole pairs
            // its raw ring at the bottom with its chamfer ring at the top; index i aligns raw and
            // chamf.
            var bands = new List<(IReadOnlyList<(double X, double Y)>, IReadOnlyList<(double X, double Y)>)> { (pl, pl) };
            for (var i = 0; i < raw.Count; i++)
            {
                bands.Add((PlanterPlanar.Cw(raw[i]), PlanterPlanar.Cw(chamf[i])));
            }
            layers.Add(PlanterLayer.Banded("chamfer", "plate", cz, m.T, bands));
        }
        else
        {
            layers.Add(PlanterLayer.Prism("plate", "plate", 0, m.T, Clipper.Difference(plate, cut, FillRule.NonZero)));
        }
        var solid = PlanterSolid.Build(layers, token);
        var mesh = solid.Mesh;
        if (fixture is not null && fixture.RingGap > 0 && m.RingOn)
        {
            // The flat faces at the ring's bottom height are moved down by RingGap.
            mesh = DropRingEnd(mesh, -m.Gh - detach, fixture.RingGap);
        }
        if (fixture is not null && fixture.Invert)
        {
            // Swapping the second and third index reverses each triangle's winding, which flips
            // its normal and the sign of the volume that Analyze reports.
            var ti = mesh.TriangleIndices.ToArray();
            for (var j = 0; j + 2 < ti.Length; j += 3)
            {
                (ti[j + 1], ti[j + 2]) = (ti[j + 2], ti[j + 1]);
            }
            mesh = new CadMeshData(mesh.Vertices, ti);
        }
        return new FlowerFrogBody(solid, mesh, Analyze(mesh), bandOk, valid);
    }

    // Split both contours at the points where their edges properly cross.
    private static (Path64, Path64) InsertCrossings(Path64 a, Path64 b)
    {
        // Int128 keeps the product of two long coordinate differences from overflowing.
        static Int128 Cross(Point64 o, Point64 p, Point64 q)
            => ((Int128)p.X - (Int128)o.X) * ((Int128)q.Y - (Int128)o.Y) - ((Int128)p.Y - (Int128)o.Y) * ((Int128)q.X - (Int128)o.X);
        var (ax0, ax1, ay0, ay1) = Extent(a);
        var (bx0, bx1, by0, by1) = Extent(b);
        // If the bounding boxes are disjoint, no edges can cross, so both inputs are returned
        // unchanged.
        if (ax1 < bx0 || bx1 < ax0 || ay1 < by0 || by1 < ay0)
        {
            return (a, b);
        }
        // Holds per-edge lists of insertion points, created only for edges that get a crossing.
        var insA = new List<(double T, Point64 P)>?[a.Count];
        var insB = new List<(double T, Point64 P)>?[b.Count];
        for (var i = 0; i < a.Count; i++)
        {
            var a0 = a[i];
            var a1 = a[(i + 1) % a.Count];
            if (Math.Min(a0.X, a1.X) > bx1 || bx0 > Math.Max(a0.X, a1.X) || Math.Min(a0.Y, a1.Y) > by1 || by0 > Math.Max(a0.Y, a1.Y))
            {
                continue;
            }
            for (var j = 0; j < b.Count; j++)
            {
                var b0 = b[j];
                var b1 = b[(j + 1) % b.Count];
                if (Math.Max(b0.X, b1.X) < Math.Min(a0.X, a1.X) || Math.Max(a0.X, a1.X) < Math.Min(b0.X, b1.X) || Math.Max(b0.Y, b1.Y) < Math.Min(a0.Y, a1.Y) || Math.Max(a0.Y, a1.Y) < Math.Min(b0.Y, b1.Y))
                {
                    continue;
                }
                var da = Cross(a0, a1, b0);
                var db = Cross(a0, a1, b1);
                var dc = Cross(b0, b1, a0);
                var dd = Cross(b0, b1, a1);
                // Skips the pair unless b0 and b1 lie strictly on opposite sides of a's line and
                // a0 and a1 lie strictly on opposite sides of b's line. Touching, endpoint contact
                // and collinear overlap yield no point.
                if ((da <= 0 || db >= 0) && (da >= 0 || db <= 0) || (dc <= 0 || dd >= 0) && (dc >= 0 || dd <= 0))
                {
                    continue;
                }
                // The parameter along each edge comes from signed areas. For example, dc = 4 and
                // dd = -12 give ta = 4 / 16 = 0.25, a quarter of the way along a. The point is
                // computed from a only and shared with b.
                var ta = (double)dc / ((double)dc - (double)dd);
                var tb = (double)da / ((double)da - (double)db);
                var pt = new Point64((long)Math.Round(a0.X + (a1.X - a0.X) * ta), (long)Math.Round(a0.Y + (a1.Y - a0.Y) * ta));
                // Rounding can land the point on an endpoint; that edge then gets no insertion,
                // which avoids a duplicate vertex.
                if (pt != a0 && pt != a1)
                {
                    (insA[i] ??= []).Add((ta, pt));
                }
                if (pt != b0 && pt != b1)
                {
                    (insB[j] ??= []).Add((tb, pt));
                }
            }
        }
        return (Split(a, insA), Split(b, insB));
    }

    internal static (long X0, long X1, long Y0, long Y1) Extent(Path64 p)
        => (p.Min(q => q.X), p.Max(q => q.X), p.Min(q => q.Y), p.Max(q => q.Y));

    /// <summary>
    /// Rebuilds the path with each edge's insertions placed after its start vertex, ordered by T
    /// along the edge. The same instance is returned when there is nothing to insert.
    /// </summary>
    internal static Path64 Split(Path64 p, List<(double T, Point64 P)>?[] ins)
    {
        if (ins.All(x => x is null))
        {
            return p;
        }
        var o = new Path64(p.Count + 8);
        for (var i = 0; i < p.Count; i++)
        {
            o.Add(p[i]);
            if (ins[i] is { } l)
            {
                foreach (var (_, pt) in l.OrderBy(x => x.T))
                {
                    // Two crossings that round to the same point are added only once.
                    if (o[^1] != pt)
                    {
                        o.Add(pt);
                    }
                }
            }
        }
        return o;
    }

    // moves every triangle lying flat at height z down by gap
    private static CadMeshData DropRingEnd(CadMeshData mesh, double z, double gap)
    {
        var ti = mesh.TriangleIndices;
        var v = mesh.Vertices.ToArray();
        for (var i = 0; i + 2 < ti.Length; i += 3)
        {
            // The tolerance is 1e-9. Moved vertices are replaced in the shared vertex array, so
            // any other triangle using them is stretched as well; the index array is reused
            // unchanged.
            if (Math.Abs(v[ti[i]].Position.Z - z) <= 1e-9 && Math.Abs(v[ti[i + 1]].Position.Z - z) <= 1e-9 && Math.Abs(v[ti[i + 2]].Position.Z - z) <= 1e-9)
            {
                foreach (var k in new[] { ti[i], ti[i + 1], ti[i + 2] })
                {
                    v[k] = v[k] with { Position = v[k].Position with { Z = z - gap } };
                }
            }
        }
        return new CadMeshData(v, mesh.TriangleIndices);
    }

    /// <summary>
    /// Returns reverse-edge mismatches, directed edges used more than once, the count of connected
    /// components, and the signed volume.
    /// </summary>
    public static FlowerFrogMeshCheck Analyze(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var key = new Dictionary<(long, long, long), int>();
        var ti = mesh.TriangleIndices;
        var tri = new int[ti.Length];
        for (var i = 0; i < ti.Length; i++)
        {
            // Welding by rounded position gives coincident vertices one id, so edges pair up even
            // where the mesh duplicates vertices.
            tri[i] = Id(key, mesh.Vertices[ti[i]].Position);
        }
        var parent = Enumerable.Range(0, key.Count).ToArray();
        var edges = new Dictionary<(int, int), int>();
        var vol = 0.0;
        for (var i = 0; i + 2 < ti.Length; i += 3)
        {
            var (a, b, c) = (tri[i], tri[i + 1], tri[i + 2]);
            foreach (var (u, v) in new[] { (a, b), (b, c), (c, a) })
            {
                // Edges that collapse to one point after welding are ignored.
                if (u != v)
                {
                    edges[(u, v)] = edges.GetValueOrDefault((u, v)) + 1;
                    var ru = Root(parent, u);
                    var rv = Root(parent, v);
                    if (ru != rv)
                    {
                        parent[ru] = rv;
                    }
                }
            }
            var p = mesh.Vertices[ti[i]].Position;
            var q = mesh.Vertices[ti[i + 1]].Position;
            var s = mesh.Vertices[ti[i + 2]].Position;
            // The scalar triple product p·(q×s)/6 is the signed volume of the tetrahedron with the
            // origin. Summed over a closed mesh it gives the enclosed volume, with its sign set by
            // the winding.
            vol += (p.X * (q.Y * s.Z - q.Z * s.Y) - p.Y * (q.X * s.Z - q.Z * s.X) + p.Z * (q.X * s.Y - q.Y * s.X)) / 6.0;
        }
        var noReverse = 0;
        var nonManifold = 0;
        // In a closed, consistently wound mesh each directed edge occurs once and its reverse
        // once. An edge whose reverse is absent is counted only from the side that exists.
        foreach (var ((u, v), c) in edges)
        {
            if (edges.GetValueOrDefault((v, u)) != c)
            {
                noReverse++;
            }
            if (c > 1)
            {
                nonManifold++;
            }
        }
        // Counts distinct union-find roots among the welded vertices used by triangles.
        var open = new HashSet<int>(tri).Select(x => Root(parent, x)).Distinct().Count();
        return new FlowerFrogMeshCheck(noReverse, nonManifold, open, vol);
    }

    private static int Id(Dictionary<(long, long, long), int> d, CadVector3 p)
    {
        // Coordinates are snapped to a 1e-6 grid; for example, 1.0000004 and 1.0000001 both become
        // 1000000. New keys take the next id.
        var q = ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));
        if (!d.TryGetValue(q, out var i))
        {
            i = d.Count;
            d[q] = i;
        }
        return i;
    }

    private static int Root(int[] parent, int x)
    {
        while (parent[x] != x)
        {
            // Path halving shortens the chain while the root is found.
            x = parent[x] = parent[parent[x]];
        }
        return x;
    }

    /// <summary>
    /// The union must return exactly one positive-area path per input ring. Overlapping or touching
    /// rings merge, so two overlapping circles give 1 path for 2 rings and the result is false. An
    /// empty list counts as planar.
    /// </summary>
    internal static bool Planar(List<List<(double X, double Y)>> rings)
    {
        if (rings.Count == 0)
        {
            return true;
        }
        var u = Clipper.Union(new Paths64(rings.Select(r => PlanterPlanar.Path(r))), FillRule.NonZero);
        return u.Count == rings.Count && u.All(p => Clipper.Area(p) > 0);
    }
}
