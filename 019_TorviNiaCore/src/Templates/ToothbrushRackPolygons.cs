using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static class ToothbrushRackPolygons
{
    /// <summary>
    /// Even-odd ray cast toward +X: each edge straddling the point's Y flips the result. A point
    /// exactly on the boundary may land on either side.
    /// </summary>
    public static bool Inside(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        var inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            CadVector2 a = polygon[i];
            CadVector2 b = polygon[j];
            // The half-open straddle test counts a vertex shared by two edges once, and it
            // guarantees b.Y != a.Y, so the division never hits zero.
            if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>Signed area of the polygon (positive = counter-clockwise).</summary>
    public static double Area(IReadOnlyList<CadVector2> polygon)
    {
        // Shoelace sum; an empty list gives 0, and the modulo wraps the last vertex back to the
        // first.
        double area = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            CadVector2 a = polygon[i];
            CadVector2 b = polygon[(i + 1) % polygon.Count];
            area += (a.X * b.Y) - (b.X * a.Y);
        }

        return area / 2;
    }

    /// <summary>Unsigned distance from a point to the polygon boundary.</summary>
    public static double Distance(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        // An empty polygon returns positive infinity, since no edge is visited.
        double best = double.PositiveInfinity;
        for (int i = 0; i < polygon.Count; i++)
        {
            CadVector2 a = polygon[i];
            CadVector2 b = polygon[(i + 1) % polygon.Count];
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double lengthSquared = dx * dx + dy * dy;
            // A zero-length edge (duplicate vertex) falls back to t = 0, the distance to its start
            // point.
            double t = lengthSquared > 0 ? ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared : 0;
            // Clamping t to 0..1 measures to the segment rather than the infinite line through it.
            t = Math.Max(0, Math.Min(1, t));
            double cx = point.X - a.X - t * dx, cy = point.Y - a.Y - t * dy;
            best = Math.Min(best, Math.Sqrt(cx * cx + cy * cy));
        }

        return best;
    }

    /// <summary>Signed distance to the boundary, positive inside and negative outside.</summary>
    public static double SignedDistance(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        // Inside is even-odd, so a point in a self-overlap counted twice comes out negative.
        double d = Distance(point, polygon);
        return (Inside(point, polygon) ? 1 : -1) * d;
    }

    /// <summary>Removes vertices coincident with their predecessor or the first vertex.</summary>
    public static List<CadVector2> Clean(IEnumerable<CadVector2> points)
    {
        var result = new List<CadVector2>();
        foreach (CadVector2 p in points)
        {
            // Drops consecutive repeats within 1e-9; the first point is always kept.
            if (result.Count == 0 || Dist(p, result[^1]) > 1e-9)
            {
                result.Add(p);
            }
        }

        // Strips a closing vertex equal to the first, so input given explicitly closed comes back
        // open. At least one point always remains when input was non-empty.
        while (result.Count > 1 && Dist(result[0], result[^1]) <= 1e-9)
        {
            result.RemoveAt(result.Count - 1);
        }

        return result;
    }

    private static double Dist(CadVector2 a, CadVector2 b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Both orientation helpers return a copy; a zero-area polygon is returned unreversed by
    /// either.
    /// </summary>
    public static CadVector2[] CounterClockwise(IReadOnlyList<CadVector2> polygon) =>
        Area(polygon) < 0 ? [.. polygon.Reverse()] : [.. polygon];

    public static CadVector2[] Clockwise(IReadOnlyList<CadVector2> polygon) =>
        Area(polygon) > 0 ? [.. polygon.Reverse()] : [.. polygon];

    public static CadVector2[] RoundedRectangle(double hw, double hd, double r, double cx = 0, double cy = 0)
    {
        // The radius stays just under each half-size so the corner centres never coincide and the
        // arcs keep a straight edge between them.
        r = Math.Max(0, Math.Min(Math.Min(r, hw - 1e-9), hd - 1e-9));
        const int seg = 8;
        // Starts at the bottom middle, so the outline runs counter-clockwise from there through
        // the four corner arcs, 4 × 9 + 1 = 37 points before cleaning.
        var points = new List<CadVector2>(4 * seg + 5) { new(cx, cy - hd) };
        foreach ((double ox, double oy, double start) in Corners(hw, hd, r))
        {
            for (int i = 0; i <= seg; i++)
            {
                double angle = start + (double)i / seg * (Math.PI / 2);
                points.Add(new CadVector2(cx + ox + r * Math.Cos(angle), cy + oy + r * Math.Sin(angle)));
            }
        }

        // Clean removes arc end points that coincide with the next arc's start when r reaches 0.
        return Clean(points).ToArray();
    }

    // corner centers with their start angles
    private static (double ox, double oy, double start)[] Corners(double hw, double hd, double r) =>
    [
        (hw - r, -hd + r, -Math.PI / 2),
        (hw - r, hd - r, 0),
        (-hw + r, hd - r, Math.PI / 2),
        (-hw + r, -hd + r, Math.PI),
    ];

    /// <summary>Exact area of the rounded rectangle.</summary>
    public static double RoundedRectangleArea(double hw, double hd, double r)
    {
        // Exact area: a 2hw × 2hd box less the four square corners not filled by quarter discs,
        // e.g. hw = 2, hd = 1, r = 1 gives 8 − (4 − π) ≈ 7.14.
        r = Math.Max(0, Math.Min(Math.Min(r, hw), hd));
        return 4 * hw * hd - (4 - Math.PI) * r * r;
    }

    public static CadVector2[] Circle(double cx, double cy, double r, int n = 32)
    {
        // n must be at least 0; the vertices run counter-clockwise starting at angle 0.
        var pts = new CadVector2[n];
        for (int i = 0; i < n; i++)
        {
            double a = (double)i / n * 2 * Math.PI;
            pts[i] = new CadVector2(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }

        return pts;
    }

    /// <summary>A stadium of the given length and width centred at (cu, cv), laid along u or v.</summary>
    public static CadVector2[] Stadium(double cu, double cv, double length, double width, bool alongU, int n = 8)
    {
        // For width ≥ length the straight part is zero and the two semicircles meet at x = 0.
        double r = width / 2;
        // A diameter not shorter than the length is just the disc.
        double half = Math.Max(0, length / 2 - r);
        var outline = new List<CadVector2>(2 * n + 2);

        // right semicircle from (half, -r) through (half + r, 0) to (half, r)
        for (int i = 0; i <= n; i++)
        {
            double angle = -Math.PI / 2 + (double)i / n * Math.PI;
            outline.Add(new CadVector2(half + r * Math.Cos(angle), r * Math.Sin(angle)));
        }

        // left semicircle, returning to the start
        for (int i = 0; i <= n; i++)
        {
            double angle = Math.PI / 2 + (double)i / n * Math.PI;
            outline.Add(new CadVector2(-half + r * Math.Cos(angle), r * Math.Sin(angle)));
        }

        // Along v the shape is rotated +90° (x, y) → (−y, x), which keeps the counter-clockwise
        // winding.
        return outline.Select(q => alongU
            ? new CadVector2(cu + q.X, cv + q.Y)
            : new CadVector2(cu - q.Y, cv + q.X)).ToArray();
    }

    // Sutherland-Hodgman half-plane clipping and the generic convex op.
    public static CadVector2[] ClipHalf(
        IReadOnlyList<CadVector2> polygon, double a, double b, double c)
    {
        // Keep points where a*x + b*y - c <= 0.
        var result = new List<CadVector2>(polygon.Count + 2);
        for (int i = 0; i < polygon.Count; i++)
        {
            CadVector2 p = polygon[i];
            CadVector2 q = polygon[(i + 1) % polygon.Count];
            // dp and dq are the signed half-plane values at the two ends of the edge; ≤ 0 counts
            // as kept.
            double dp = a * p.X + b * p.Y - c;
            double dq = a * q.X + b * q.Y - c;
            if (dp <= 0)
            {
                result.Add(p);
            }

            // The intersection is added only on a strict sign change, so a vertex lying exactly on
            // the line is not added twice.
            if (dp < 0 && dq > 0 || dp > 0 && dq < 0)
            {
                // dp and dq have opposite signs here, so dp − dq is never zero and t lies in (0,
                // 1).
                double t = dp / (dp - dq);
                result.Add(new CadVector2(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t));
            }
        }

        // Fewer than three survivors means nothing of area was kept.
        return result.Count < 3 ? [] : result.ToArray();
    }

    public static CadVector2[] ClipConvex(
        IReadOnlyList<CadVector2> polygon, IReadOnlyList<CadVector2> convex)
    {
        if (polygon is null || polygon.Count < 3 || convex is null || convex.Count < 3)
        {
            return [];
        }

        // Normalize the clip region to CCW so each edge normal points outward; then "inside" is
        // always the left half-plane of the directed edge and ClipHalf keeps exactly that.
        CadVector2[] region = Area(convex) < 0 ? [.. convex.Reverse()] : [.. convex];
        IReadOnlyList<CadVector2> result = polygon;
        // Stops early once a clip leaves fewer than three points, since further clips can only
        // keep it empty.
        for (int i = 0; i < region.Length && result.Count >= 3; i++)
        {
            CadVector2 a = region[i];
            CadVector2 b = region[(i + 1) % region.Length];
            // Directed edge a->b; right normal (outward for a CCW region) is (dy, -dx).
            double nx = b.Y - a.Y, ny = a.X - b.X;
            // c = n·a places the line through the edge, keeping the side where n·p ≤ n·a.
            result = ClipHalf(result, nx, ny, nx * a.X + ny * a.Y);
        }

        return result.Count < 3 ? [] : [.. result];
    }

    /// <summary>
    /// Returns the y-intervals along the vertical line at u = <paramref name="u0"/> that lie
    /// inside the first polygon and outside every other polygon.
    /// </summary>
    public static List<(double a, double b)> LineCut(
        IReadOnlyList<IReadOnlyList<CadVector2>> polygons, double u0)
    {
        // The first polygon is the material; every later one is subtracted from it.
        ArgumentNullException.ThrowIfNull(polygons);
        if (polygons.Count == 0)
        {
            return [];
        }

        var result = InsideIntervals(polygons[0], u0);
        for (int i = 1; i < polygons.Count; i++)
        {
            foreach ((double lo, double hi) in InsideIntervals(polygons[i], u0))
            {
                var next = new List<(double, double)>();
                foreach ((double a, double b) in result)
                {
                    // An interval that does not overlap the hole is kept whole; touching ends
                    // count as no overlap.
                    if (hi <= a || lo >= b)
                    {
                        next.Add((a, b));
                    }
                    else
                    {
                        // Leftovers no wider than 1e-9 are dropped rather than kept as slivers.
                        if (lo > a + 1e-9)
                        {
                            next.Add((a, lo));
                        }

                        if (hi < b - 1e-9)
                        {
                            next.Add((hi, b));
                        }
                    }
                }

                result = next;
            }
        }

        return result;
    }

    /// <summary>
    /// True when <paramref name="point"/> lies in the material: inside the outer polygon and
    /// outside every hole.
    /// </summary>
    public static bool InMaterial(
        CadVector2 point, IReadOnlyList<CadVector2> outer, IReadOnlyList<IReadOnlyList<CadVector2>> holes) =>
        Inside(point, outer) && !holes.Any(h => Inside(point, h));

    /// <summary>Signed distance to a centred rounded rectangle, positive inside.</summary>
    public static double SignedDistanceRounded(double x, double y, double hw, double hd, double r)
    {
        r = Math.Max(0, Math.Min(Math.Min(r, hw), hd));
        // Folded to the first quadrant: q is the offset from the inner rectangle shrunk by r, the
        // standard rounded-box distance with its sign flipped so inside is positive.
        double qx = Math.Abs(x) - (hw - r), qy = Math.Abs(y) - (hd - r);
        double ox = Math.Max(qx, 0), oy = Math.Max(qy, 0);
        return -(Math.Sqrt(ox * ox + oy * oy) + Math.Min(Math.Max(qx, qy), 0) - r);
    }

    /// <summary>
    /// Side of the square quad that fits a ring's inner opening, less the clearance
    /// <paramref name="bar"/>. Clamped at zero.
    /// </summary>
    public static double QuadInscribed(double ringInner, double bar)
    {
        // From the clamped inner radius (ringInner + bar)/2, dividing by 1 + √2 gives the quad's
        // half-side; the clearance bar/2 is then subtracted. For ringInner = 10, bar = 0 the side
        // is about 4.14.
        double inner = (ringInner / 2 + bar / 2) / (1 + Math.Sqrt(2));
        return 2 * Math.Max(0, inner - bar / 2);
    }

    /// <summary>
    /// Signed gap between two polygons along the best separating axis: positive when the
    /// projections on the axis are disjoint (distance to clear by), negative when they
    /// overlap (the overlap depth). Approximate for non-convex shapes.
    /// </summary>
    public static double Gap(IReadOnlyList<CadVector2> p, IReadOnlyList<CadVector2> q)
    {
        // Separating-axis test over every edge normal of both polygons; best keeps the smallest
        // overlap, which is negated at the end into the gap.
        double best = double.PositiveInfinity;
        for (int side = 0; side < 2; side++)
        {
            IReadOnlyList<CadVector2> poly = side == 0 ? p : q;
            for (int i = 0; i < poly.Count; i++)
            {
                CadVector2 a = poly[i], b = poly[(i + 1) % poly.Count];
                double nx = b.Y - a.Y, ny = a.X - b.X;
                double len = Math.Sqrt(nx * nx + ny * ny);
                // Degenerate edges give no axis and are skipped.
                if (len < 1e-12)
                {
                    continue;
                }

                nx /= len;
                ny /= len;
                double p0 = double.PositiveInfinity, p1 = double.NegativeInfinity;
                double q0 = double.PositiveInfinity, q1 = double.NegativeInfinity;
                for (int k = 0; k < p.Count; k++)
                {
                    double v = p[k].X * nx + p[k].Y * ny;
                    p0 = Math.Min(p0, v);
                    p1 = Math.Max(p1, v);
                }

                for (int k = 0; k < q.Count; k++)
                {
                    double v = q[k].X * nx + q[k].Y * ny;
                    q0 = Math.Min(q0, v);
                    q1 = Math.Max(q1, v);
                }

                double gap = Math.Min(p1, q1) - Math.Max(p0, q0);
                best = Math.Min(best, gap);
            }
        }

        // If both polygons are empty best stays infinite and the result is negative infinity.
        return -best;
    }

    /// <summary>Area centroid of a polygon (shoelace; falls back to the first vertex if degenerate).</summary>
    public static CadVector2 Centroid(IReadOnlyList<CadVector2> p)
    {
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < p.Count; i++)
        {
            CadVector2 A = p[i], B = p[(i + 1) % p.Count];
            double w = A.X * B.Y - B.X * A.Y;
            a += w;
            cx += (A.X + B.X) * w;
            cy += (A.Y + B.Y) * w;
        }

        // Twice the signed area cancels the sign, so the centroid is correct for either winding.
        return Math.Abs(a) < 1e-12 ? p[0] : new CadVector2(cx / (3 * a), cy / (3 * a));
    }

    public static (double xMin, double xMax, double yMin, double yMax) Bounds(
        IReadOnlyList<CadVector2> polygon)
    {
        // Seeded with ±1e9, so an empty polygon returns inverted bounds and coordinates beyond 1e9
        // are not seen.
        double xMin = 1e9, xMax = -1e9, yMin = 1e9, yMax = -1e9;
        foreach (CadVector2 p in polygon)
        {
            xMin = Math.Min(xMin, p.X);
            xMax = Math.Max(xMax, p.X);
            yMin = Math.Min(yMin, p.Y);
            yMax = Math.Max(yMax, p.Y);
        }

        return (xMin, xMax, yMin, yMax);
    }

    /// <summary>
    /// Same outline as RoundedRectangle, but uncleaned and with the x centre fixed at 0, so outer
    /// and inner rings from equal inputs have equal point counts and indices pair up.
    /// </summary>
    private static (double x, double y, char edge)[] RawRounded(double hw, double hd, double r, double cy)
    {
        r = Math.Max(0, Math.Min(Math.Min(r, hw - 1e-9), hd - 1e-9));
        const int seg = 8;
        // Each corner's last arc point carries the label of the straight edge that follows it; the
        // other arc points carry 'a'.
        var points = new List<(double x, double y, char edge)>(4 * seg + 5) { (0, cy - hd, 'f') };
        (double ox, double oy, double start)[] corners = Corners(hw, hd, r);
        char[] corderEdge = ['r', 'b', 'l', 'f'];
        for (int c = 0; c < 4; c++)
        {
            (double ox, double oy, double start) = corners[c];
            for (int i = 0; i <= seg; i++)
            {
                double angle = start + (double)i / seg * (Math.PI / 2);
                points.Add((
                    ox + r * Math.Cos(angle),
                    cy + oy + r * Math.Sin(angle),
                    i == seg ? corderEdge[c] : 'a'));
            }
        }

        return [.. points];
    }

    /// <summary>Outer ring plus the concentric inner ring offset by t.</summary>
    public static (CadVector2[] outer, CadVector2[] inner) RingPairs(double hw, double hd, double r, double t, double cy = 0)
    {
        (double x, double y, char edge)[] outer = RawRounded(hw, hd, r, cy);
        (double x, double y, char edge)[] inner = RawRounded(hw - t, hd - t, Math.Max(0, r - t), cy);
        // These arrays are not cleaned, so they keep index alignment with the quads.
        return (outer.Select(o => new CadVector2(o.x, o.y)).ToArray(),
                inner.Select(o => new CadVector2(o.x, o.y)).ToArray());
    }

    /// <summary>Quads between the outer and inner rings, each paired with its outer edge label.</summary>
    public static IReadOnlyList<ToothbrushRackRingQuad> RingQuads(
        double hw, double hd, double r, double t, double cy = 0)
    {
        (double x, double y, char edge)[] outer = RawRounded(hw, hd, r, cy);
        (double x, double y, char edge)[] inner = RawRounded(hw - t, hd - t, Math.Max(0, r - t), cy);
        var quads = new List<ToothbrushRackRingQuad>(outer.Length);
        for (int k = 0; k < outer.Length; k++)
        {
            // Each quad spans outer edge k→l and the matching inner edge, wrapping at the end.
            int l = (k + 1) % outer.Length;
            var q = Clean(
            [
                new(outer[k].x, outer[k].y),
                new(outer[l].x, outer[l].y),
                new(inner[l].x, inner[l].y),
                new(inner[k].x, inner[k].y),
            ]);
            // Quads that collapse, such as zero-length edges at r = 0, are skipped, so fewer quads
            // than vertices can come back.
            if (q.Count >= 3 && Math.Abs(Area(q)) > 1e-9)
            {
                quads.Add(new ToothbrushRackRingQuad(q.ToArray(), outer[k].edge));
            }
        }

        return quads;
    }

    // Y-intervals where the vertical line at x = u lies inside the polygon (even-odd rule);
    // intervals no longer than the tolerance are dropped.
    internal static List<(double a, double b)> InsideIntervals(IReadOnlyList<CadVector2> p, double u)
    {
        var xs = new List<double>();
        for (int i = 0; i < p.Count; i++)
        {
            CadVector2 a = p[i], b = p[(i + 1) % p.Count];
            // The same half-open straddle test as Inside, which keeps b.X ≠ a.X for the division.
            if ((a.X > u) != (b.X > u))
            {
                double t = (u - a.X) / (b.X - a.X);
                xs.Add(a.Y + (b.Y - a.Y) * t);
            }
        }

        xs.Sort();
        var result = new List<(double, double)>();
        // Sorted crossings pair off as entry and exit; an odd leftover crossing is ignored.
        for (int i = 0; i + 1 < xs.Count; i += 2)
        {
            if (xs[i + 1] - xs[i] > 1e-9)
            {
                result.Add((xs[i], xs[i + 1]));
            }
        }

        return result;
    }
}
