/*
 * Planar polygon helpers on Clipper2 integer paths: building circles, boolean operations, turning
 * results into PlanterRegion lists, and testing overlap and clearance between region sets. Rings
 * are converted with PlanterPlanar.Path before any Clipper call, and ToRegions turns Clipper
 * output back into CCW outer rings with CW holes. Overlap combines edge-crossing,
 * vertex-containment and interior-sample tests. SweepPolygon builds on Overlap and Move: it finds
 * the translation parameters at which region set ra, slid along u, overlaps rb, and measures
 * clearances when there is no overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.PlantClip;

/// <summary>
/// Un polígon és una <c>PlanterRegion</c> (anell extern CCW + forats).
/// </summary>
public static class PlantClipPlanar
{
    public static List<(double X, double Y)> Cavity(double cx, double cy, double r)
    {
        // Uses the circumscribed 96-gon, so the circle of radius r lies wholly inside it: for r =
        // 10, rc = 10 / cos(π/96) ≈ 10.0054, and each edge midpoint touches the circle. Outer
        // instead puts the vertices on the circle, so its edges cut slightly inside it.
        const int n = 96; double rc = r / Math.Cos(Math.PI / n);
        return PlanterPlanar.Circle(cx, cy, rc, n);
    }

    public static List<(double X, double Y)> Outer(double cx, double cy, double r) => PlanterPlanar.Circle(cx, cy, r, 96);

    public static Paths64 Path(IReadOnlyList<(double X, double Y)> ring)
    {
        var p = new Paths64(); p.Add(PlanterPlanar.Path(ring)); return p;
    }

    public static Paths64 Intersect(IReadOnlyList<(double X, double Y)> a, IReadOnlyList<(double X, double Y)> b) => Clipper.Intersect(Path(a), Path(b), FillRule.NonZero);

    public static Paths64 Intersect(Paths64 a, IReadOnlyList<(double X, double Y)> b) => Clipper.Intersect(a, Path(b), FillRule.NonZero);

    public static Paths64 Union(Paths64 a, IReadOnlyList<(double X, double Y)> b) => Clipper.Union(a, Path(b), FillRule.NonZero);

    public static Paths64 Union(Paths64 a, Paths64 b) => Clipper.Union(a, b, FillRule.NonZero);

    public static Paths64 UnionAll(IEnumerable<IReadOnlyList<(double X, double Y)>> polys) => Clipper.Union(new Paths64(polys.Select(PlanterPlanar.Path)), FillRule.NonZero);

    public static Paths64 Diff(Paths64 a, IEnumerable<IReadOnlyList<(double X, double Y)>> clips)
    {
        var p = new Paths64(clips.Select(PlanterPlanar.Path));
        // With no clips, a is still unioned with itself so the result is normalised the same way
        // as a real difference.
        return p.Count == 0 ? Clipper.Union(a, FillRule.NonZero) : Clipper.Difference(a, Clipper.Union(p, FillRule.NonZero), FillRule.NonZero);
    }

    /// <summary>
    /// Clipper.Area works in the integer coordinate space, so a fixed divisor is applied to give an
    /// area in the units of the input rings.
    /// </summary>
    public static double Area(Paths64 region) => Clipper.Area(region) / 1.152921504606847e18;

    public static List<PlanterRegion> ToRegions(Paths64 region)
    {
        var tree = new PolyTree64(); var clipper = new Clipper64();
        // Running a union into a PolyTree64 gives the nesting of outers, holes and islands that a
        // flat Paths64 lacks.
        clipper.AddSubject(region); clipper.Execute(ClipType.Union, FillRule.NonZero, tree);
        var regions = new List<PlanterRegion>();
        void Walk(PolyPath64 node)
        {
            for (int i = 0; i < node.Count; i++)
            {
                var child = node[i];
                // Direct children of an outer node are its holes, and their children are islands
                // that become separate regions. A hole met at top level is only descended into.
                if (!child.IsHole)   // outer outline of a region
                {
                    var outer = PlanterPlanar.Ccw(PlanterPlanar.Ring(child.Polygon));
                    var holes = new List<IReadOnlyList<(double X, double Y)>>();
                    for (int j = 0; j < child.Count; j++)
                    {
                        var grand = child[j];
                        holes.Add((IReadOnlyList<(double X, double Y)>)PlanterPlanar.Cw(PlanterPlanar.Ring(grand.Polygon)));
                        Walk(grand);   // any islands inside a hole are new regions
                    }
                    // The stored area is that of the outer ring alone; the holes are not
                    // subtracted from it.
                    regions.Add(new PlanterRegion(outer, holes, Math.Abs(PlanterPlanar.Area(outer))));
                }
                else Walk(child);
            }
        }
        Walk(tree);
        return regions;
    }

    public static IEnumerable<IReadOnlyList<(double X, double Y)>> Loops(IReadOnlyList<PlanterRegion> regions) => regions.SelectMany(r => new[] { r.Outer }.Concat(r.Holes));

    public static List<((double X, double Y) a, (double X, double Y) b)> Edges(IReadOnlyList<PlanterRegion> regions)
    {
        var e = new List<((double X, double Y) a, (double X, double Y) b)>();
        foreach (var loop in Loops(regions))
            for (int i = 0; i < loop.Count; i++) e.Add((loop[i], loop[(i + 1) % loop.Count]));
        return e;
    }

    public static bool InRegions(IReadOnlyList<PlanterRegion> regions, (double X, double Y) q) => PlanterPlanar.RegionOf(regions, q) >= 0;

    /// <summary>
    /// Only outer rings are used, because holes lie inside their outer ring and cannot widen the
    /// box.
    /// </summary>
    public static (double Min_x, double Min_y, double Max_x, double Max_y) Box(IReadOnlyList<PlanterRegion> regions) => PlanterPlanar.Bounds(regions.SelectMany(r => r.Outer));

    public static List<PlanterRegion> Move(IReadOnlyList<PlanterRegion> regions, double dx, double dy) =>
        regions.Select(r =>
        {
            IReadOnlyList<(double X, double Y)> outerRing = [.. r.Outer.Select(q => (q.X + dx, q.Y + dy))];
            var holes = new List<IReadOnlyList<(double X, double Y)>>();
            holes.AddRange(r.Holes.Select(h => { IReadOnlyList<(double X, double Y)> hh = [.. h.Select(q => (q.X + dx, q.Y + dy))]; return hh; }));
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> holeRings = [.. holes];
            // Translation does not change area, so r.Area is kept without being recomputed.
            return new PlanterRegion(outerRing, holeRings, r.Area);
        }).ToList();

    static bool SegCross((double X, double Y) a, (double X, double Y) b, (double X, double Y) c, (double X, double Y) d)
    {
        double d1 = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X), d2 = (b.X - a.X) * (d.Y - a.Y) - (b.Y - a.Y) * (d.X - a.X);
        double d3 = (d.X - c.X) * (a.Y - c.Y) - (d.Y - c.Y) * (a.X - c.X), d4 = (d.X - c.X) * (b.Y - c.Y) - (d.Y - c.Y) * (b.X - c.X);
        // Only proper crossings count: each segment's ends must lie strictly on opposite sides of
        // the other, beyond a 1e-12 tolerance, so touching or collinear edges return false.
        return ((d1 > 1e-12 && d2 < -1e-12) || (d1 < -1e-12 && d2 > 1e-12)) && ((d3 > 1e-12 && d4 < -1e-12) || (d3 < -1e-12 && d4 > 1e-12));
    }

    static bool StrictIn((double X, double Y) q, IReadOnlyList<PlanterRegion> regions)
    {
        if (!InRegions(regions, q)) return false;
        double md = double.PositiveInfinity;
        foreach (var (e1, e2) in Edges(regions)) md = Math.Min(md, PlanterPlanar.SegmentDistance(q, e1, e2));
        // A point on or within 1e-9 of any boundary edge, including a hole edge, does not count as
        // inside.
        return md > 1e-9;
    }

    public static bool Overlap(IReadOnlyList<PlanterRegion> ra, IReadOnlyList<PlanterRegion> rb)
    {
        var ea = Edges(ra); var eb = Edges(rb);
        // First test: any proper crossing between the two edge sets means overlap.
        foreach (var (p, q) in ea) foreach (var (r, s) in eb) if (SegCross(p, q, r, s)) return true;
        var va = Loops(ra).SelectMany(l => l).ToList(); var vb = Loops(rb).SelectMany(l => l).ToList();
        // Second test: a vertex of one set lying strictly inside the other.
        if (va.Any(v => StrictIn(v, rb)) || vb.Any(v => StrictIn(v, ra))) return true;
        // Third test: both earlier tests miss identical or boundary-coincident shapes, so an
        // interior sample from each region is also checked against the other set. The result is
        // true if any sample lands strictly inside.
        if (!ra.Any(r => FirstIn(r) is var w && w is not null && StrictIn(w.Value, rb))) return rb.Any(r => FirstIn(r) is var w && w is not null && StrictIn(w.Value, ra));
        return true;
    }

    static (double X, double Y)? FirstIn(PlanterRegion r)
    {
        var o = r.Outer; for (int i = 0; i < o.Count; i++)
        {
            var p = o[i]; var q = o[(i + 1) % o.Count];
            double dx = q.X - p.X, dy = q.Y - p.Y, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) continue;
            (double X, double Y) qq = ((p.X + q.X) / 2 - dy / len * 1e-6, (p.Y + q.Y) / 2 + dx / len * 1e-6);
            // A hole may sit right beside the edge, so the sample is checked and the next edge is
            // tried. Null is returned if no edge gives an inside point.
            if (InRegions([r], qq)) return qq;
        }
        return null;
    }

    static bool SegSeg((double X, double Y) p, (double X, double Y) q, (double X, double Y) r, (double X, double Y) s)
    {
        double d1 = (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X), d2 = (q.X - p.X) * (s.Y - p.Y) - (q.Y - p.Y) * (s.X - p.X);
        double d3 = (s.X - r.X) * (p.Y - r.Y) - (s.Y - r.Y) * (p.X - r.X), d4 = (s.X - r.X) * (q.Y - r.Y) - (s.Y - r.Y) * (q.X - r.X);
        // Same proper-crossing test as SegCross, but with an exact zero threshold.
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    static double? RayHit((double X, double Y) p, (double X, double Y) v, (double X, double Y) a, (double X, double Y) b)
    {
        // Solves p + t·v = a + w·(b − a). For p = (0,0), v = (1,0), a = (3,−1), b = (3,1): den =
        // 2, t = 3, w = 0.5. Parallel lines give null.
        double den = v.X * (b.Y - a.Y) - v.Y * (b.X - a.X);
        if (Math.Abs(den) < 1e-15) return null;
        double t = ((a.X - p.X) * (b.Y - a.Y) - (a.Y - p.Y) * (b.X - a.X)) / den;
        double w = ((a.X - p.X) * v.Y - (a.Y - p.Y) * v.X) / den;
        // The negated comparisons also reject NaN. A hit must fall on the segment, with w in [0,
        // 1] plus a small tolerance, but t is returned unchecked, so callers filter its sign.
        if (!(w >= -1e-12) || !(w <= 1.000000000001)) return null;
        return t;
    }

    public static double SegmentSegmentDistance((double X, double Y) a, (double X, double Y) b, (double X, double Y) c, (double X, double Y) d)
    {
        if (SegSeg(a, b, c, d)) return 0;
        // Two segments that do not properly cross are nearest at an endpoint of one of them, so
        // four point-to-segment distances are enough.
        return Math.Min(Math.Min(PlanterPlanar.SegmentDistance(a, c, d), PlanterPlanar.SegmentDistance(b, c, d)), Math.Min(PlanterPlanar.SegmentDistance(c, a, b), PlanterPlanar.SegmentDistance(d, a, b)));
    }

    public static List<(double X, double Y)> IntervalUnion(IEnumerable<(double T0, double T1)> iv)
    {
        var outIv = new List<(double X, double Y)>();
        // Intervals shorter than 1e-9 are dropped. The rest are sorted by start and merged when
        // they touch or overlap: (0,1), (0.5,2), (3,4) becomes (0,2), (3,4). The X and Y of each
        // result are the start and end.
        foreach (var (t0, t1) in iv.Where(x => x.T1 - x.T0 > 1e-9).OrderBy(x => x.T0))
            if (outIv.Count > 0 && t0 <= outIv[^1].Y + 1e-12) outIv[^1] = (outIv[^1].X, Math.Max(outIv[^1].Y, t1));
            else outIv.Add((t0, t1));
        return outIv;
    }

    /// <summary>
    /// Escombra <paramref name="ra"/> al llarg de <paramref name="u"/> fins a <paramref name="s0"/>: intervals de solapament amb
    /// <paramref name="rb"/>, distància mínima durant l'escombrat si no n'hi ha, i distància inicial (-1 si ja se solapen).
    /// </summary>
    public static (List<(double T0, double T1)> Free, double? PostClear, double Preclearance) SweepPolygon(
        IReadOnlyList<PlanterRegion> ra, (double X, double Y) u, double s0, IReadOnlyList<PlanterRegion> rb)
    {
        var ea = Edges(ra); var eb = Edges(rb);
        var va = Loops(ra).SelectMany(l => l).ToList(); var vb = Loops(rb).SelectMany(l => l).ToList();
        // Candidate events are the two ends of the sweep plus every t at which a vertex of ra,
        // moving along u, meets an edge of rb. The reverse case is a vertex of rb moving along −u
        // into an edge of ra.
        var ts = new List<double> { 0, s0 };
        foreach (var p in va) foreach (var (r, s) in eb)
        {
            if (RayHit(p, u, r, s) is double d && d > 0 && d < s0) ts.Add(d);
        }
        foreach (var p in vb) foreach (var (r, s) in ea)
        {
            if (RayHit(p, (-u.X, -u.Y), r, s) is double d && d > 0 && d < s0) ts.Add(d);
        }
        // Rounding to 10 decimals merges events that differ only by floating-point noise before
        // deduplication.
        var tsList = ts.Select(x => Math.Round(x, 10)).Distinct().Order().ToList();
        var inIv = new List<(double T0, double T1)>();
        for (int i = 0; i + 1 < tsList.Count; i++)
        {
            if (tsList[i + 1] - tsList[i] < 1e-9) continue;
            double tm = (tsList[i] + tsList[i + 1]) / 2;
            // Contact can change only at an event, so testing the midpoint of each gap is taken to
            // decide the whole gap. t is in multiples of u, so the displacement is t·u.
            if (Overlap(Move(ra, tm * u.X, tm * u.Y), rb)) inIv.Add((tsList[i], tsList[i + 1]));
        }
        var free = IntervalUnion(inIv);
        double best = double.PositiveInfinity;
        foreach (var p in va)
        {
            var qq = (p.X + s0 * u.X, p.Y + s0 * u.Y);
            // Each vertex path over the full sweep is treated as a segment, and its distance to
            // the other set's edges gives the minimum gap reached during the sweep.
            foreach (var (r, s) in eb) best = Math.Min(best, SegmentSegmentDistance(p, qq, r, s));
        }
        foreach (var p in vb)
        {
            var qq = (p.X - s0 * u.X, p.Y - s0 * u.Y);
            foreach (var (r, s) in ea) best = Math.Min(best, SegmentSegmentDistance(p, qq, r, s));
        }
        bool start = Overlap(ra, rb);
        double bestStart = double.PositiveInfinity;
        if (!start)
        {
            foreach (var p in va) foreach (var (r, s) in eb) bestStart = Math.Min(bestStart, PlanterPlanar.SegmentDistance(p, r, s));
            foreach (var p in vb) foreach (var (r, s) in ea) bestStart = Math.Min(bestStart, PlanterPlanar.SegmentDistance(p, r, s));
        }
        // PostClear is null whenever any overlap interval exists. Preclearance is −1 if the sets
        // overlap at t = 0; otherwise it is the smallest vertex-to-edge distance between them.
        return (free, free.Count > 0 ? (double?)null : best, start ? -1 : bestStart);
    }
}
