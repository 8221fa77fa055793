using Clipper2Lib;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// Pure planar geometry for the planter wall. Clipper2 is used for the region boolean only;
/// every other relation here is written out in closed form.
///
/// Coordinates are snapped through an explicit quantum of 2⁻³⁰ mm (≈ 0.93 nm), far finer than
/// any machine step, so the snap is invisible to fabrication while a shared contour quantizes to
/// identical integers on both sides of a cut.
///
/// Points are <c>(X, Y)</c> tuples, millimetres.
/// </summary>
public static class PlanterPlanar
{
    /// <summary>Intages per millimetre — 2³⁰. A dyadic scale keeps die-mm → intage → mm an exact
    /// round trip.</summary>
    public const double Scale = 1073741824.0;

    /// <summary>mm² — the area below which a region counts as degenerate.</summary>
    public const double AreaTolerance = 1e-6;

    /// <summary>Millimetres → intages: scale, round half away from zero, then a checked int64
    /// conversion.</summary>
    public static long Q(double v) => checked((long)Math.Round(v * Scale, MidpointRounding.AwayFromZero));

    /// <summary>Intages → millimetres — one ordered division, the named inverse.</summary>
    public static double U(long v) => v / Scale;

    /// <summary>Quantize-and-return-to-mm: exactly the stored plan coordinate.</summary>
    public static double Snap(double v) => U(Q(v));

    /// <summary>A ring as a collapsed Clipper2 path: quantized intage vertices, consecutive
    /// duplicates merged, a wrap-around closing duplicate trimmed.</summary>
    public static Path64 Path(IReadOnlyList<(double X, double Y)> ring)
    {
        var p = new Path64(ring.Count);
        foreach (var (x, y) in ring)
        {
            var pt = new Point64(Q(x), Q(y));
            // Duplicates are merged after quantization. Two mm points closer than one intage
            // collapse here even when they were distinct as doubles.
            if (p.Count == 0 || p[^1] != pt) p.Add(pt);
        }

        while (p.Count > 1 && p[0] == p[^1]) p.RemoveAt(p.Count - 1);
        return p;
    }

    /// <summary>A ring as raw intage vertices, one per input point. No collapsing: a zero-length
    /// segment survives.</summary>
    public static Point64[] Raw(IReadOnlyList<(double X, double Y)> ring) =>
        ring.Select(p => new Point64(Q(p.X), Q(p.Y))).ToArray();

    /// <summary>Intages → millimetres, per path.</summary>
    public static (double X, double Y)[] Ring(Path64 path) =>
        path.Select(p => (U(p.X), U(p.Y))).ToArray();

    /// <summary>Shoelace area of a ring, mm². Positive = counter-clockwise.</summary>
    public static double Area(IReadOnlyList<(double X, double Y)> p)
    {
        double a = 0.0;
        // The modulo closes the ring from the last vertex back to the first, so the input must not
        // repeat the first point. An empty ring gives 0. A unit square (0,0),(1,0),(1,1),(0,1)
        // gives +1.
        for (int i = 0; i < p.Count; i++)
        {
            var (x0, y0) = p[i];
            var (x1, y1) = p[(i + 1) % p.Count];
            a += x0 * y1 - x1 * y0;
        }

        return a / 2.0;
    }

    /// <summary>A Clipper2 region's signed area, mm².</summary>
    public static double AreaMm(Paths64 paths) => Clipper.Area(paths) / (Scale * Scale);

    /// <summary>A ring normalised to counter-clockwise.</summary>
    public static List<(double X, double Y)> Ccw(IReadOnlyList<(double X, double Y)> p) =>
        Area(p) < 0 ? p.Reverse().ToList() : p.ToList();

    /// <summary>A ring normalised to clockwise.</summary>
    public static List<(double X, double Y)> Cw(IReadOnlyList<(double X, double Y)> p) =>
        Area(p) > 0 ? p.Reverse().ToList() : p.ToList();

    /// <summary>Even-odd point-in-ring — membership, NOT a distance.</summary>
    public static bool Inside((double X, double Y) pt, IReadOnlyList<(double X, double Y)> poly)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var (xi, yi) = poly[i];
            var (xj, yj) = poly[j];
            // Half-open straddle test: a vertex exactly at pt.Y counts on one side only. The test
            // also guarantees yi ≠ yj, so the division below never divides by zero.
            if ((yi > pt.Y) != (yj > pt.Y)
                && pt.X < (xj - xi) * (pt.Y - yi) / (yj - yi) + xi)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>Exact distance from <paramref name="p"/> to one segment, mm.</summary>
    public static double SegmentDistance((double X, double Y) p, (double X, double Y) a, (double X, double Y) b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        // A zero-length segment gets t = 0, giving the plain point-to-point distance. Clamping t
        // to [0, 1] makes endpoints the nearest points beyond the segment's ends.
        double t = len2 > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0.0, 1.0) : 0.0;
        return Math.Sqrt(Math.Pow(p.X - a.X - t * dx, 2.0) + Math.Pow(p.Y - a.Y - t * dy, 2.0));
    }

    /// <summary>Exact distance from <paramref name="p"/> to a ring's boundary, mm. Needs no
    /// orientation at all.</summary>
    public static double BoundaryDistance((double X, double Y) p, IReadOnlyList<(double X, double Y)> poly)
    {
        // An empty ring returns positive infinity.
        double min = double.PositiveInfinity;
        for (int i = 0; i < poly.Count; i++)
        {
            min = Math.Min(min, SegmentDistance(p, poly[i], poly[(i + 1) % poly.Count]));
        }

        return min;
    }

    /// <summary>Signed distance, mm: positive inside, negative outside.</summary>
    public static double SignedDistance((double X, double Y) p, IReadOnlyList<(double X, double Y)> poly) =>
        (Inside(p, poly) ? 1.0 : -1.0) * BoundaryDistance(p, poly);

    /// <summary>Signed SDF of an origin-centred, axis-aligned round rectangle with semi-extents
    /// <paramref name="hw"/> × <paramref name="hd"/> and corner radius <paramref name="r"/> —
    /// positive inside.</summary>
    public static double SignedRoundRect(double x, double y, double hw, double hd, double r)
    {
        // Clamps the radius to [0, min(hw, hd)]. Example: hw = 10, hd = 5, r = 2 at the origin
        // gives dx = -8, dy = -3, and the result is 3 + 2 = 5, the distance to the long side.
        r = Math.Max(0.0, Math.Min(r, Math.Min(hw, hd)));
        double dx = Math.Abs(x) - (hw - r), dy = Math.Abs(y) - (hd - r);
        return -(Math.Sqrt(Math.Pow(Math.Max(dx, 0.0), 2.0) + Math.Pow(Math.Max(dy, 0.0), 2.0))
               + Math.Min(Math.Max(dx, dy), 0.0) - r);
    }

    /// <summary>Signed distance, mm, to a CONVEX ring: the least signed distance to any edge
    /// line, positive inside, negative outside.</summary>
    public static double SignedConvex((double X, double Y) q, IReadOnlyList<(double X, double Y)> p)
    {
        // Reversing to CCW puts the interior on the left of every edge, which makes the cross
        // product over the length positive inside.
        var ccw = Area(p) < 0 ? p.Reverse().ToList() : p;
        double min = double.PositiveInfinity;
        for (int i = 0; i < ccw.Count; i++)
        {
            var a = ccw[i];
            var b = ccw[(i + 1) % ccw.Count];
            double len = Math.Sqrt(Math.Pow(b.X - a.X, 2.0) + Math.Pow(b.Y - a.Y, 2.0));
            // Zero-length edges have no line and are skipped. If every edge is skipped, the result
            // stays positive infinity.
            if (len < 1e-12) continue;
            min = Math.Min(min, ((b.X - a.X) * (q.Y - a.Y) - (b.Y - a.Y) * (q.X - a.X)) / len);
        }

        return min;
    }

    /// <summary>Is <paramref name="q"/> inside a convex ring, within <paramref name="eps"/> mm? The
    /// convex case of <see cref="Inside"/>, with no raycast.</summary>
    public static bool InConvex((double X, double Y) q, IReadOnlyList<(double X, double Y)> p, double eps = 1e-9)
    {
        var ccw = Area(p) < 0 ? p.Reverse().ToList() : p;
        for (int i = 0; i < ccw.Count; i++)
        {
            var a = ccw[i];
            var b = ccw[(i + 1) % ccw.Count];
            // The tolerance is scaled by the edge length instead of dividing the cross product by
            // it. It is the same test with one division fewer.
            if ((b.X - a.X) * (q.Y - a.Y) - (b.Y - a.Y) * (q.X - a.X)
                < -eps * Math.Sqrt(Math.Pow(b.X - a.X, 2.0) + Math.Pow(b.Y - a.Y, 2.0))) return false;
        }

        return true;
    }

    /// <summary>Every vertex of <paramref name="p"/> inside the convex ring
    /// <paramref name="c"/>, to the fabrication epsilon.</summary>
    public static bool AllInside(IReadOnlyList<(double X, double Y)> p, IReadOnlyList<(double X, double Y)> c) =>
        p.All(q => SignedConvex(q, c) >= -1e-9);

    /// <summary>Outside-miss of <paramref name="q"/> from the convex ring <paramref name="p"/>,
    /// mm, signed negative inside: the interior distance when <paramref name="q"/> is inside
    /// (negated), otherwise <see cref="BoundaryDistance"/>.</summary>
    public static double ConvexOutside((double X, double Y) q, IReadOnlyList<(double X, double Y)> p)
    {
        double s = SignedConvex(q, p);
        // Inside or on the boundary gives the negated edge-line distance. Outside gives the true
        // boundary distance rather than the edge-line value, which could be smaller.
        return s >= 0 ? -s : BoundaryDistance(q, p);
    }

    /// <summary>Separation of two convex rings, mm: the widest gap along any edge normal of
    /// either ring, returned as is when not positive (overlap or touch); otherwise the least
    /// vertex-to-boundary distance between the two.</summary>
    public static double ConvexSeparation(IReadOnlyList<(double X, double Y)> p, IReadOnlyList<(double X, double Y)> q)
    {
        var axes = new List<(double X, double Y)>();
        foreach (var ring in new[] { p, q })
        {
            var ccw = Ccw(ring);
            for (int i = 0; i < ccw.Count; i++)
            {
                var a = ccw[i];
                var b = ccw[(i + 1) % ccw.Count];
                double len = Math.Sqrt(Math.Pow(b.X - a.X, 2.0) + Math.Pow(b.Y - a.Y, 2.0));
                // For a CCW ring, (dy, -dx)/len is the unit outward normal of the edge.
                if (len > 1e-12) axes.Add(((b.Y - a.Y) / len, -(b.X - a.X) / len));
            }
        }

        double best = double.NegativeInfinity;
        foreach (var ax in axes)
        {
            double pMax = double.NegativeInfinity, pMin = double.PositiveInfinity;
            double qMin = double.PositiveInfinity, qMax = double.NegativeInfinity;
            foreach (var pt in p) { double d = pt.X * ax.X + pt.Y * ax.Y; pMax = Math.Max(pMax, d); pMin = Math.Min(pMin, d); }
            foreach (var pt in q) { double d = pt.X * ax.X + pt.Y * ax.Y; qMax = Math.Max(qMax, d); qMin = Math.Min(qMin, d); }
            // The gap along one axis, taken on whichever side q lies of p. The maximum over all
            // axes is positive only when some axis separates the rings.
            best = Math.Max(best, Math.Max(qMin - pMax, pMin - qMax));
        }

        // Zero or negative means touching or overlapping, and the axis value is returned as is.
        if (best <= 0) return best;
        double dPQ = double.PositiveInfinity;
        foreach (var pt in p) dPQ = Math.Min(dPQ, BoundaryDistance(pt, q));
        // When separated, the closest approach of two convex rings involves a vertex of one ring,
        // so both directions are checked.
        foreach (var pt in q) dPQ = Math.Min(dPQ, BoundaryDistance(pt, p));
        return dPQ;
    }

    /// <summary>A regular polygon's closed-form area.</summary>
    public static double RegularPolygonArea(int n, double r) => n / 2.0 * r * r * Math.Sin(2.0 * Math.PI / n);

    /// <summary>Closed-form area of a round rectangle (semi-extents <paramref name="hx"/> ×
    /// <paramref name="hy"/>, corner radius <paramref name="r"/>).</summary>
    public static double RoundRectArea(double hx, double hy, double r) =>
        4.0 * hx * hy - (4.0 - Math.PI) * r * r;

    /// <summary>A circle as a CCW ring of <paramref name="n"/> vertices at equal angular steps,
    /// the first at angle 0.</summary>
    public static List<(double X, double Y)> Circle(double cx, double cy, double r, int n)
    {
        var pts = new List<(double X, double Y)>(n);
        for (int i = 0; i < n; i++)
        {
            // i / n stays below 1, so no closing duplicate of the first vertex is produced.
            double t = (double)i / n * 2.0 * Math.PI;
            pts.Add((cx + r * Math.Cos(t), cy + r * Math.Sin(t)));
        }

        return pts;
    }

    /// <summary>An axis-aligned round rectangle (semi-extents <paramref name="hw"/> ×
    /// <paramref name="hd"/>, corner radius <paramref name="r"/>) about (<paramref name="cx"/>,
    /// <paramref name="cy"/>), CCW, each corner arc sampled in 12 segments, then cleaned.</summary>
    public static List<(double X, double Y)> RoundRect(double hw, double hd, double r, double cx = 0, double cy = 0)
    {
        r = Math.Max(0.0, Math.Min(r, Math.Min(hw, hd)));
        var pts = new List<(double X, double Y)>();
        const int segs = 12;
        (double Side, double Rim, double Start)[] corners =
        {
            (hw - r, -hd + r, -Math.PI / 2), (hw - r, hd - r, 0),
            (-hw + r, hd - r, Math.PI / 2), (-hw + r, -hd + r, Math.PI),
        };
        // Each arc includes both ends. The straight sides run between the end of one arc and the
        // start of the next. With r = 0, all 13 samples of a corner coincide. When r equals a
        // semi-extent, adjacent arcs meet. Clean removes the resulting duplicates.
        foreach (var (side, rim, start) in corners)
        {
            for (int i = 0; i <= segs; i++)
            {
                double t = start + i / (double)segs * (Math.PI / 2);
                pts.Add((cx + side + r * Math.Cos(t), cy + rim + r * Math.Sin(t)));
            }
        }

        return Clean(pts);
    }

    /// <summary>Drop consecutive points closer than 1e-9 mm, the closing duplicate, and vertices
    /// where the ring doubles back on itself.</summary>
    public static List<(double X, double Y)> Clean(IEnumerable<(double X, double Y)> points)
    {
        var pts = new List<(double X, double Y)>();
        foreach (var pt in points)
        {
            if (pts.Count == 0 || Math.Sqrt(Math.Pow(pt.X - pts[^1].X, 2.0) + Math.Pow(pt.Y - pts[^1].Y, 2.0)) > 1e-9)
            {
                pts.Add(pt);
            }
        }

        while (pts.Count > 1 && Math.Sqrt(Math.Pow(pts[0].X - pts[^1].X, 2.0) + Math.Pow(pts[0].Y - pts[^1].Y, 2.0)) <= 1e-9)
        {
            pts.RemoveAt(pts.Count - 1);
        }

        // Removes spikes, where the direction reverses along a line. A straight continuation has
        // dot > 0 and is kept.
        int i = 0;
        // Stops at three points, so a ring never shrinks below a triangle here.
        while (pts.Count > 3 && i < pts.Count)
        {
            var prev = pts[(i + pts.Count - 1) % pts.Count];
            var cur = pts[i];
            var nxt = pts[(i + 1) % pts.Count];
            double cross = (cur.X - prev.X) * (nxt.Y - cur.Y) - (cur.Y - prev.Y) * (nxt.X - cur.X);
            double dot = (cur.X - prev.X) * (nxt.X - cur.X) + (cur.Y - prev.Y) * (nxt.Y - cur.Y);
            if (Math.Abs(cross) < 1e-12 && dot < 0)
            {
                pts.RemoveAt(i);
                // Steps back one place, because removing a vertex can turn the previous one into a
                // new reversal.
                i = Math.Max(0, i - 1);
            }
            else
            {
                i++;
            }
        }

        return pts;
    }

    /// <summary>An axis-aligned rectangle ring spanning (<paramref name="x0"/>,<paramref name="y0"/>)–(<paramref name="x1"/>,<paramref name="y1"/>).</summary>
    public static List<(double X, double Y)> Rect(double x0, double y0, double x1, double y1) =>
        new()
        {
            (x0, y0), (x1, y0), (x1, y1), (x0, y1),
        };

    /// <summary>Axis-aligned bounds of a point set: min X, max X, min Y, max Y.</summary>
    public static (double MinX, double MaxX, double MinY, double MaxY) Bounds(IEnumerable<(double X, double Y)> points)
    {
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
        double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
        foreach (var (x, y) in points)
        {
            minX = Math.Min(minX, x);
            maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y);
            maxY = Math.Max(maxY, y);
        }

        return (minX, maxX, minY, maxY);
    }

    /// <summary>How far a round rectangle (semi-extents <paramref name="hx"/> × <paramref name="hy"/>,
    /// corner radius <paramref name="r"/>) overshoots a bounding round rectangle (<paramref name="bhx"/>
    /// × <paramref name="bhy"/>, radius <paramref name="br"/>): the worst of the width miss, the
    /// length miss, and the corner miss. The corner is sampled on its arc in the direction from the
    /// bound's corner centre to its own (45° when it lies on neither side), and at the arc's 0° and
    /// 90° ends; a sample counts only where it lies beyond the bound's corner centre on both axes.
    /// </summary>
    public static PlanterRoundRectFit RoundRectFit(double hx, double hy, double r, double bhx, double bhy, double br)
    {
        // Starts at negative infinity so the first Miss always records a value, and `where` and
        // `at` get set.
        double over = double.NegativeInfinity;
        string where = "";
        var at = default((double X, double Y)?);

        // Strict `>` keeps the earliest of equal misses, so the call order width, length, corner
        // decides ties.
        void Miss(double v, (double X, double Y) p, string w)
        {
            if (v > over)
            {
                over = v;
                at = p;
                where = w;
            }
        }

        Miss(hx - bhx, (hx, 0), "where.width");
        Miss(hy - bhy, (0, hy), "where.length");

        var boundCorner = (X: bhx - br, Y: bhy - br);
        var corner = (X: hx - r, Y: hy - r);
        double dx = corner.X - boundCorner.X;
        double dy = corner.Y - boundCorner.Y;
        double angle = Math.Atan2(dy, dx);
        // When the own corner centre is beyond the bound's on neither axis, atan2 would point into
        // the third quadrant. 45° is used instead. The negated tests also catch NaN.
        if (!(dx > 0) && !(dy > 0)) angle = Math.PI / 4;
        // Keeps the sample on the first-quadrant arc. For example, dx = 1 and dy = -1 give -45°,
        // which clamps to 0°.
        angle = Math.Clamp(angle, 0.0, Math.PI / 2);

        foreach (double t in new[] { angle, 0.0, Math.PI / 2 })
        {
            var pt = (X: corner.X + r * Math.Cos(t), Y: corner.Y + r * Math.Sin(t));
            // A point not beyond the bound's corner centre on both axes is in a straight-side
            // zone. That zone is already covered by the width and length misses.
            if (pt.X > boundCorner.X + 1e-12 && pt.Y > boundCorner.Y + 1e-12)
            {
                // The corner miss is the distance from the bound's corner centre, less the bound's
                // radius.
                Miss(Math.Sqrt(Math.Pow(pt.X - boundCorner.X, 2.0) + Math.Pow(pt.Y - boundCorner.Y, 2.0)) - br, pt, "where.corner");
            }
        }

        return new PlanterRoundRectFit(over, where, at);
    }

    /// <summary>The subject set-differenced against the clip paths (NonZero fill), then each
    /// outer of the result taken as one region with its direct holes; nested pieces inside holes
    /// become regions of their own.
    /// </summary>
    public static List<PlanterRegion> Regions(IReadOnlyList<(double X, double Y)> subject, IEnumerable<IReadOnlyList<(double X, double Y)>> clips)
    {
        var tree = new PolyTree64();
        var clipPaths = new Paths64(clips.Select(Path));
        Clipper.BooleanOp(
            ClipType.Difference,
            new Paths64 { Path(subject) },
            clipPaths,
            tree,
            FillRule.NonZero);

        var regions = new List<PlanterRegion>();
        // Outers are the children of the root and of hole nodes. The children of an outer are its
        // holes.
        static void Collect(PolyPath64 node, List<PlanterRegion> regions)
        {
            for (int i = 0; i < node.Count; i++)
            {
                var outerNode = node[i];
                if (outerNode.IsHole)
                {
                    // Defensive recursion for a hole met where an outer is expected, so any outers
                    // nested inside it are still collected.
                    Collect(outerNode, regions);
                    continue;
                }

                var outer = Ring(outerNode.Polygon);
                var holes = new List<IReadOnlyList<(double X, double Y)>>();
                for (int j = 0; j < outerNode.Count; j++)
                {
                    var holeNode = outerNode[j];
                    holes.Add(Ring(holeNode.Polygon));
                    // An island inside this hole becomes a separate region, not part of this one.
                    Collect(holeNode, regions);
                }

                // The absolute value is taken so the stored area does not depend on the output
                // orientation.
                regions.Add(new PlanterRegion(outer, holes, Math.Abs(Area(outer))));
            }
        }

        Collect(tree, regions);
        return regions;
    }

    /// <summary>The index of the first region whose outer contains <paramref name="q"/> while no
    /// hole does, or -1 when none does.</summary>
    public static int RegionOf(IReadOnlyList<PlanterRegion> regions, (double X, double Y) q)
    {
        for (int i = 0; i < regions.Count; i++)
        {
            // The first match wins, so the order produced by Regions decides which region claims a
            // point.
            if (Inside(q, regions[i].Outer) && !regions[i].Holes.Any(h => Inside(q, h))) return i;
        }

        return -1;
    }

    /// <summary>Whether <paramref name="region"/> contains <paramref name="pt"/>: true on any
    /// ring's boundary, otherwise an odd count of rings containing it — independent of ring
    /// order.</summary>
    public static bool RegionContains(Paths64 region, Point64 pt)
    {
        int contained = 0;
        foreach (var ring in region)
        {
            var r = Clipper.PointInPolygon(pt, ring);
            // Even-odd over all rings, with outers and holes treated alike.
            if (r == PointInPolygonResult.IsInside) contained++;
            else if (r == PointInPolygonResult.IsOn) return true;
        }

        return (contained & 1) == 1;
    }
}
