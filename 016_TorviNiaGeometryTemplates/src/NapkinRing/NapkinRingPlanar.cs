using TorviNia.Geometry.Templates.CookieCutter;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// Planar boundary helpers for the napkin ring: circle, rounded rectangle and ellipse outlines
/// plus region utilities, in long/short coordinates.
public static class NapkinRingPlanar
{
    /// <summary>ellipse / curved sampling tolerance (mm)</summary>
    public const double CurveTol = 0.02;
    /// <summary>circle / rounded-corner tolerance (mm)</summary>
    public const double ArcTol = 0.01;
    public const double NumEps = 1e-7;
    public const double AreaEps = 1e-6;
    /// <summary>Tolerance in integer units within which outline points are snapped onto an edge.</summary>
    private const long ConformUnits = 16;

    /// JS Math.round (round half UP) — the boundary math quantizes on these .5s.
    public static double JsRound(double v) => Math.Floor(v + 0.5);

    /// <summary>A regular polygon circle</summary>
    public static IReadOnlyList<(double X, double Y)> Circle(double cx, double cy, double radius, double tol = CurveTol)
    {
        // The chord count comes from the angle at which the sag equals tol, rounded up to a
        // multiple of 4, with at least 24. Example: radius 10 and tol 0.02 give about 0.1265 rad,
        // which is about 24.8 and rounds up to 28. Max(-1, …) keeps Acos in range when tol exceeds
        // 2*radius.
        int n = Math.Max(24, 4 * (int)Math.Ceiling(Math.PI / Math.Acos(Math.Max(-1, 1 - tol / radius)) / 4));
        var ring = new (double, double)[n];
        for (int i = 0; i < n; i++)
        {
            // The half-step offset places the vertices between the axes, not on them.
            double a = (i + 0.5) * 2 * Math.PI / n;
            ring[i] = (cx + radius * Math.Cos(a), cy + radius * Math.Sin(a));
        }
        return ring;
    }

    /// <summary>An axis-aligned rounded rectangle centred at the origin, width (x) x height (y), corner radius corner.</summary>
    public static IReadOnlyList<(double X, double Y)> RoundRect(double width, double height, double corner, double tol = ArcTol)
    {
        // The corner is clamped to [0, half the shorter side]. A width-10, height-4 rectangle with
        // corner 5 gets c = 2.
        double c = Math.Max(0, Math.Min(corner, Math.Min(width / 2, height / 2)));
        if (c < 1e-9)
        {
            return new[]
            {
                (-width / 2, -height / 2), (width / 2, -height / 2), (width / 2, height / 2), (-width / 2, height / 2),
            };
        }
        var centers = new (double cx, double cy, int q)[]
        {
            (width / 2 - c, height / 2 - c, 0),
            (-width / 2 + c, height / 2 - c, 1),
            (-width / 2 + c, -height / 2 + c, 2),
            (width / 2 - c, -height / 2 + c, 3),
        };
        // This is the arc step whose sag equals tol. n is at least 2 segments per quarter.
        double dAng = 2 * Math.Acos(Math.Max(-1, 1 - tol / c));
        int n = Math.Max(2, (int)Math.Ceiling((Math.PI / 2) / dAng));
        var ring = new List<(double, double)>();
        foreach (var (cx, cy, q) in centers)
        {
            for (int j = 0; j <= n; j++)
            {
                // Quadrant q starts its arc at q*90°, so the four arcs run counter-clockwise and
                // join at the straight sides.
                double a = q * Math.PI / 2 + j * (Math.PI / 2) / n;
                ring.Add((cx + c * Math.Cos(a), cy + c * Math.Sin(a)));
            }
        }
        // De-dupe adjacent points the corner arcs share at the seams.
        var clean = new List<(double, double)>(ring.Count);
        foreach (var p in ring)
        {
            if (clean.Count == 0 || Hypot(p.Item1 - clean[^1].Item1, p.Item2 - clean[^1].Item2) > 1e-9) clean.Add(p);
        }
        if (clean.Count > 1 && Hypot(clean[0].Item1 - clean[^1].Item1, clean[0].Item2 - clean[^1].Item2) <= 1e-9) clean.RemoveAt(clean.Count - 1);
        return clean;
    }

    /// <summary>The ellipse <c>x²/a² + y²/b² = 1</c> via the shared SampleCurve sampler.</summary>
    public static IReadOnlyList<(double X, double Y)> Ellipse(double a, double b, double tol = CurveTol)
        => SampleCurve(t => (a * Math.Cos(t), b * Math.Sin(t)), 0, 2 * Math.PI, tol, 16);

    /// <summary>Sample a parametric curve (t0..t1) to the chord/sag tolerance, chopping until the sag is within tol. Endpoints exact (closed curve whose last point is not repeated).</summary>
    public static IReadOnlyList<(double X, double Y)> SampleCurve(Func<double, (double X, double Y)> fn, double t0, double t1, double tol, int minN)
    {
        ArgumentNullException.ThrowIfNull(fn);
        var o = new List<(double X, double Y)> { fn(t0) };
        void hwb(double a, (double X, double Y) pa, double b, (double X, double Y) pb, int d)
        {
            double u = (a + b) / 2;
            var m = fn(u);
            double mx = (pa.X + pb.X) / 2, my = (pa.Y + pb.Y) / 2;
            double sag = Hypot(m.X - mx, m.Y - my);
            // The split stops at depth 14. Every interval is split at least 3 levels deep, so each
            // initial segment gives 8 or more points even when the sag is small.
            if (d < 14 && (sag > tol || d < 3))
            {
                hwb(a, pa, u, m, d + 1);
                hwb(u, m, b, pb, d + 1);
                return;
            }
            // Only the end point is added. The start is already present from the previous segment
            // or from fn(t0), so points are never repeated.
            o.Add(pb);
        }
        // A minN of 0 or less falls back to 8 initial segments.
        int n = minN > 0 ? minN : 8;
        for (int i = 0; i < n; i++)
        {
            double ta = t0 + (t1 - t0) * i / n, tb = t0 + (t1 - t0) * (i + 1) / n;
            hwb(ta, fn(ta), tb, fn(tb), 0);
        }
        // For a closed curve fn(t1) equals fn(t0), so the repeated endpoint is dropped.
        if (o.Count > 0 && Hypot(o[0].X - o[^1].X, o[0].Y - o[^1].Y) < 1e-9) o.RemoveAt(o.Count - 1);
        return o;
    }

    /// <summary>The ellipse perimeter points as a Clipper path.</summary>
    public static Path64 EllipsePath(double a, double b, double offset, int count)
    {
        var ring = NapkinRingEllipse.Points(a, b, offset, count);
        var path = new Path64(count);
        foreach (var (x, y) in ring) path.Add(new Point64(CookieCutterPlanar.Q(x), CookieCutterPlanar.Q(y)));
        return path;
    }

    /// <summary>The ellipse path unioned into a filled region.</summary>
    public static Paths64 EllipseRegion(double a, double b, double offset, int count)
    {
        var paths = new Paths64 { EllipsePath(a, b, offset, count) };
        return Clipper.Union(paths, FillRule.NonZero);
    }

    /// <summary>The four corners (X0, Y0), (X1, Y0), (X1, Y1), (X0, Y1) as a long/short ring.</summary>
    public static IReadOnlyList<(double X, double Y)> Rect(NapkinRingRect r)
        => new (double, double)[] { (r.X0, r.Y0), (r.X1, r.Y0), (r.X1, r.Y1), (r.X0, r.Y1) };

    /// <summary>Build a ring polygon path with adjacent duplicates (and a closing duplicate) removed.</summary>
    public static Path64 Path(IReadOnlyList<(double X, double Y)> ring)
    {
        ArgumentNullException.ThrowIfNull(ring);
        var p = new Path64(ring.Count);
        foreach (var (x, y) in ring)
        {
            var pt = new Point64(CookieCutterPlanar.Q(x), CookieCutterPlanar.Q(y));
            if (p.Count == 0 || p[^1] != pt) p.Add(pt);
        }
        while (p.Count > 1 && p[0] == p[^1]) p.RemoveAt(p.Count - 1);
        return p;
    }

    /// <summary>A ring as a single filled region path oriented counter-clockwise, or an empty Paths64 if the ring is degenerate.</summary>
    public static Paths64 Region(IReadOnlyList<(double X, double Y)> ring)
    {
        var path = Path(ring);
        // The path is made CCW before the degenerate check, so callers always receive a positively
        // oriented region.
        if (Clipper.Area(path) < 0) path.Reverse();
        if (path.Count < 3) return new Paths64();
        var paths = new Paths64 { path };
        return Clipper.Union(paths, FillRule.NonZero);
    }

    /// <summary>A region path back out as a long/short ring.</summary>
    public static (double X, double Y)[] Ring(Path64 path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var o = new (double, double)[path.Count];
        for (int i = 0; i < path.Count; i++) o[i] = (CookieCutterPlanar.U(path[i].X), CookieCutterPlanar.U(path[i].Y));
        return o;
    }

    /// <summary>Scale a region to a width x height (long x short) box, centred in x and starting at y = 0.</summary>
    public static Paths64 FitBox(Paths64 region, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(region);
        var b = CookieCutterPlanar.Bounds(region);
        if (b is null) return new Paths64();
        // The region is stretched on each axis separately, so the aspect ratio is not kept. A
        // zero-width or zero-height bound divides by zero.
        double sx = width / (b.Value.X1 - b.Value.X0), sy = height / (b.Value.Y1 - b.Value.Y0);
        double cx = (b.Value.X0 + b.Value.X1) / 2;
        var r = new Paths64(region.Count);
        foreach (var path in region)
        {
            var p = new Path64(path.Count);
            foreach (var pt in path)
            {
                // The value is rounded to 1e-9 mm before quantizing, so float noise from the
                // scaling does not move points across a Q rounding boundary.
                var t = new Point64(CookieCutterPlanar.Q(JsRound((CookieCutterPlanar.U(pt.X) - cx) * sx * 1e9) / 1e9),
                                     CookieCutterPlanar.Q(JsRound((CookieCutterPlanar.U(pt.Y) - b.Value.Y0) * sy * 1e9) / 1e9));
                if (p.Count == 0 || p[^1] != t) p.Add(t);
            }
            while (p.Count > 1 && p[0] == p[^1]) p.RemoveAt(p.Count - 1);
            // Paths that collapse below 3 distinct points after scaling are dropped.
            if (p.Count >= 3) r.Add(p);
        }
        return Clipper.Union(r, FillRule.NonZero);
    }

    /// <summary>Snap all geometry to a 1e-5 mm lattice and drop points closer than 0.002 mm to the previous one — kills rounding-error sliver edges.</summary>
    public static Paths64 Clean(Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(region);
        var r = new Paths64(region.Count);
        foreach (var path in region)
        {
            var ring = new List<(double X, double Y)>(path.Count);
            foreach (var pt in path)
            {
                // The point is snapped to a 1e-5 mm lattice. The 0.002 mm gap check below is
                // against the previous kept point, not the previous input point.
                var t = (ValueX: JsRound(CookieCutterPlanar.U(pt.X) * 1e5) / 1e5, ValueY: JsRound(CookieCutterPlanar.U(pt.Y) * 1e5) / 1e5);
                if (ring.Count == 0 || Hypot(ring[^1].X - t.ValueX, ring[^1].Y - t.ValueY) > 2e-3) ring.Add((t.ValueX, t.ValueY));
            }
            var p = Path(ring);
            if (p.Count >= 3) r.Add(p);
        }
        // An empty result skips the Union call.
        return r.Count > 0 ? Clipper.Union(r, FillRule.NonZero) : r;
    }

    /// <summary>Shoelace signed area of a long/short ring (positive = CCW).</summary>
    public static double SignedArea(IReadOnlyList<(double X, double Y)> ring)
    {
        ArgumentNullException.ThrowIfNull(ring);
        double a = 0;
        for (int i = 0, n = ring.Count; i < n; i++)
        {
            var (x0, y0) = ring[i]; var (x1, y1) = ring[(i + 1) % n];
            a += x0 * y1 - x1 * y0;
        }
        return a / 2;
    }

    /// <summary>The area-weighted centroid of a ring (not the vertex mean); the first vertex for a degenerate ring.</summary>
    public static (double X, double Y) Centroid(IReadOnlyList<(double X, double Y)> ring)
    {
        ArgumentNullException.ThrowIfNull(ring);
        double a = 0, cx = 0, cy = 0;
        for (int i = 0, n = ring.Count; i < n; i++)
        {
            var (x0, y0) = ring[i]; var (x1, y1) = ring[(i + 1) % n];
            double cr = x0 * y1 - x1 * y0; a += cr;
            cx += (x0 + x1) * cr; cy += (y0 + y1) * cr;
        }
        a /= 2;
        // The centroid is the sum over edges of (xi+xi+1)*cross, divided by 6A. A zero-area ring
        // returns its first vertex, and an empty ring throws.
        return Math.Abs(a) < 1e-15 ? ring[0] : (cx / (6 * a), cy / (6 * a));
    }

    /// <summary>Even-odd point-in-ring test (the planar point-in-polygon check).</summary>
    public static bool InRing(double x, double y, IReadOnlyList<(double X, double Y)> ring)
    {
        ArgumentNullException.ThrowIfNull(ring);
        bool inP = false;
        for (int i = 0, n = ring.Count, j = n - 1; i < n; j = i++)
        {
            var (ix, iy) = ring[i]; var (jx, jy) = ring[j];
            // A horizontal edge never passes the straddle test, so the division by jy-iy never
            // sees zero.
            if ((iy > y) != (jy > y) && x < (jx - ix) * (y - iy) / (jy - iy) + ix) inP = !inP;
        }
        return inP;
    }

    /// <summary>Shortest distance from a point to a segment.</summary>
    public static double SegmentDistance(double px, double py, (double X, double Y) a, (double X, double Y) b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double l2 = dx * dx + dy * dy;
        // A degenerate segment returns the distance to a.
        double t = l2 < 1e-30 ? 0 : ((px - a.X) * dx + (py - a.Y) * dy) / l2;
        t = t < 0 ? 0 : t > 1 ? 1 : t;
        double ex = a.X + t * dx - px, ey = a.Y + t * dy - py;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>The intervals, measured along direction u from (cx,cy), where the line through (cx,cy) along u lies inside a region (combined Paths64, long/short).</summary>
    public static IReadOnlyList<(double T0, double T1)> LineCut(Paths64 region, double cx, double cy, double ux, double uy)
    {
        ArgumentNullException.ThrowIfNull(region);
        // v runs perpendicular to u (-uy, ux).
        double vx = -uy, vy = ux;
        var ts = new List<double>();
        foreach (var path in region)
        {
            int n = path.Count;
            for (int i = 0; i < n; i++)
            {
                var a = path[i]; var b = path[(i + 1) % n];
                double ax = CookieCutterPlanar.U(a.X) - cx, ay = CookieCutterPlanar.U(a.Y) - cy;
                double bx = CookieCutterPlanar.U(b.X) - cx, by = CookieCutterPlanar.U(b.Y) - cy;
                double va = ax * vx + ay * vy, vb = bx * vx + by * vy;
                // An edge crosses only when its endpoints lie on opposite sides. A vertex exactly
                // on the line counts as the <= 0 side, so a vertex the line touches gives one
                // crossing and is not counted twice.
                if ((va <= 0) == (vb <= 0)) continue; // edge does not cross the cut line
                // The crossing sits at fraction t along the edge. Its position is then projected
                // onto u, giving the distance from (cx,cy).
                double t = va / (va - vb);
                ts.Add((ax + t * (bx - ax)) * ux + (ay + t * (by - ay)) * uy);
            }
        }
        ts.Sort();
        var runs = new List<(double T0, double T1)>();
        // The sorted crossings pair up as entry and exit. A lone leftover crossing is ignored, and
        // runs of 1e-9 or less are dropped.
        for (int i = 0; i + 1 < ts.Count; i += 2)
        {
            if (ts[i + 1] - ts[i] > 1e-9) runs.Add((ts[i], ts[i + 1]));
        }
        return runs;
    }

    /// <summary>Make a region conform to neighbouring outlines: every outline point that lies alongside one of the region's edges (within ConformUnits of it and strictly between its endpoints) is inserted into that edge as a waypoint, so shared borders follow the neighbouring outlines. No existing vertex is moved.</summary>
    public static Paths64 Conform(Paths64 region, IReadOnlyCollection<Point64> others)
    {
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(others);
        if (region.Count == 0 || others.Count == 0) return region;
        // Sorted by x (integer Q space) for a windowed near-edge query instead of a per-edge scan of every outline point.
        var sorted = others.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
        // region2 stays null unless at least one edge gains a waypoint — the common no-op case returns the input unchanged (no copy).
        Paths64? region2 = null;
        for (int k = 0; k < region.Count; k++)
        {
            var path = region[k];
            Path64? path2 = null;
            for (int i = 0; i < path.Count; i++)
            {
                var a = path[i]; var b = path[(i + 1) % path.Count];
                var hits = Along(sorted, a, b);
                if (hits.Count > 0 && path2 is null)
                {
                    // The first edge with hits starts the copy, so the vertices before i are
                    // copied here; from then on every vertex is added followed by its hits.
                    path2 = new Path64(path.Count + hits.Count);
                    for (int j = 0; j < i; j++) path2.Add(path[j]);
                }
                if (path2 is not null) { path2.Add(a); path2.AddRange(hits); }
            }
            // The first changed path starts the copy: paths before k are taken unchanged, and each
            // later path is added as it is or rewritten.
            if (path2 is not null && region2 is null) region2 = [.. region.Take(k)];
            region2?.Add(path2 ?? path);
        }
        return region2 ?? region;
    }

    /// <summary>Outline points within ConformUnits of an edge AND between its endpoints, ordered along the edge from a.</summary>
    private static List<Point64> Along(Point64[] sorted, Point64 a, Point64 b)
    {
        long minX = Math.Min(a.X, b.X) - ConformUnits, maxX = Math.Max(a.X, b.X) + ConformUnits;
        long minY = Math.Min(a.Y, b.Y) - ConformUnits, maxY = Math.Max(a.Y, b.Y) + ConformUnits;
        int lo = 0, hi = sorted.Length;
        // Binary search for the first outline point with X >= minX; the sort on X lets the scan
        // below stop once X passes maxX.
        while (lo < hi) { int m = (lo + hi) / 2; if (sorted[m].X < minX) lo = m + 1; else hi = m; }
        double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
        var hits = new List<(double Along, Point64 P)>();
        for (int k = lo; k < sorted.Length && sorted[k].X <= maxX; k++)
        {
            var p = sorted[k];
            if (p.Y < minY || p.Y > maxY || p == a || p == b || len <= 0) continue;
            double apx = p.X - a.X, apy = p.Y - a.Y;
            double t = (apx * dx + apy * dy) / (len * len);
            // Strict bounds keep points that project onto or past an endpoint out of the edge, so
            // existing vertices stay the corners.
            if (t <= 0 || t >= 1) continue;
            // The cross product equals the perpendicular distance times len, so comparing it with
            // ConformUnits * len tests that the distance is within ConformUnits without dividing.
            if (Math.Abs(apx * dy - apy * dx) <= ConformUnits * len) hits.Add((t, p));
        }
        return hits.Count == 0 ? new List<Point64>() : hits.OrderBy(h => h.Along).Select(h => h.P).ToList();
    }

    /// <summary>Collapse near-coincident vertices. In every path that has an edge shorter than minEdge, a vertex within minEdge of the last kept one is dropped (also across the closing edge), and paths left with fewer than 3 vertices are removed. Returns the input unchanged when no path has such an edge.</summary>
    public static Paths64 Compact(Paths64 region, double minEdge = 1e-5)
    {
        ArgumentNullException.ThrowIfNull(region);
        // minEdge is in mm and is turned into integer units with the 2^30 scale; the default 1e-5
        // gives a limit of 10737 units.
        long limit = (long)(minEdge * 1073741824.0); // the 2^30 fixed-point scale
        bool near(Point64 a, Point64 b)
        {
            long dx = a.X - b.X, dy = a.Y - b.Y;
            // The per-axis checks run before the squared sum, so far-apart points are rejected
            // without squaring large differences.
            return Math.Abs(dx) <= limit && Math.Abs(dy) <= limit && dx * dx + dy * dy <= limit * limit;
        }
        Paths64? out2 = null;
        for (int k = 0; k < region.Count; k++)
        {
            var path = region[k];
            bool tiny = false;
            // A path is rebuilt only if one of its edges, including the closing edge, is shorter
            // than the limit. Otherwise it is kept as it is.
            for (int i = 0; i < path.Count && !tiny; i++) tiny = near(path[i], path[(i + 1) % path.Count]);
            if (!tiny) { out2?.Add(path); continue; }
            out2 ??= [.. region.Take(k)];
            var np = new Path64(path.Count);
            foreach (var p in path) { if (np.Count == 0 || !near(np[^1], p)) np.Add(p); }
            while (np.Count > 1 && near(np[^1], np[0])) np.RemoveAt(np.Count - 1);
            if (np.Count >= 3) out2.Add(np);
        }
        return out2 ?? region;
    }

    public static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);
}
