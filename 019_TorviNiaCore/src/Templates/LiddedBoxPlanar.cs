using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

// Planar geometry for the lidded box: circles, rectangles, cutting round openings out of outlines,
// fit checks for rectangular openings, and support measurement.
public static class LiddedBoxPlanar
{
    // Maximum chord deviation from a true arc, millimetres.
    public const double ArcTolerance = 0.004;

    // A circle of n points, counterclockwise, starting at the bottom.
    public static CadVector2[] Circle(double cx, double cy, double r, int n)
    {
        CadVector2[] result = new CadVector2[n];
        for (int i = 0; i < n; i++)
        {
            // Starting at −π/2 puts the first point directly below the centre.
            double a = -Math.PI / 2 + 2 * Math.PI * i / n;
            result[i] = new CadVector2(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }

        return result;
    }

    // Number of segments that keeps a circle of radius r within the tolerance, never fewer than 24.
    public static int CircleSegments(double r, double tolerance = ArcTolerance) =>
        r <= tolerance ? 24 : Math.Max(24, (int)Math.Ceiling(Math.PI / Math.Acos(Math.Max(-1, 1 - tolerance / r)) - 1e-9));

    // An axis-aligned rectangle, counterclockwise.
    public static CadVector2[] Rect(double x0, double y0, double x1, double y1) =>
        [
            new(x0, y0),
            new(x1, y0),
            new(x1, y1),
            new(x0, y1)
        ];

    // Whether the point lies strictly inside the circle.
    public static bool InCircle(CadVector2 q, LiddedBoxCircle c)
        => ((q.X - c.Cx) * (q.X - c.Cx)) + ((q.Y - c.Cy) * (q.Y - c.Cy)) < c.R * c.R;

    // The polygon with the part inside the circle removed; each stretch that ran inside is replaced by the matching arc.
    public static CadVector2[] CutDisc(IReadOnlyList<CadVector2> polygon, LiddedBoxCircle circle)
    {
        List<CadVector2> output;
        // The radius is shrunk slightly so that a vertex lying exactly on the circle counts as
        // outside and is kept rather than cut.
        double r = circle.R - 0.000001;
        double cx = circle.Cx;
        double cy = circle.Cy;
        bool Din(CadVector2 w) => ((w.X - cx) * (w.X - cx)) + ((w.Y - cy) * (w.Y - cy)) < r * r;

        // Adds the arc points between two crossings, going the way that stays inside the polygon.
        void Arc(CadVector2 y, CadVector2 x)
        {
            double s0 = Math.Atan2(y.Y - cy, y.X - cx);
            double diff = Math.Atan2(x.Y - cy, x.X - cx) - s0;
            while (diff <= 0)
            {
                diff += 2 * Math.PI;
            }

            while (diff > 2 * Math.PI)
            {
                diff -= 2 * Math.PI;
            }

            // The sweep from entry to exit is first taken counterclockwise in (0, 2π]; if its
            // midpoint falls outside the polygon, the arc runs the other way instead, giving a
            // negative sweep.
            double arc = PenHolderPlanar.Inside(Mid(s0 + (diff / 2)), polygon) ? diff : diff - (2 * Math.PI);
            // The step is at most 2 degrees and never more than the angle whose chord sag equals
            // ArcTolerance. For example, with r = 10 the tolerance gives about 0.057 rad, so 2
            // degrees (0.035 rad) applies.
            double stepAngle = Math.Min(2 * Math.PI / 180, 2 * Math.Acos(Math.Max(-1, 1 - ArcTolerance / r)));
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(arc) / stepAngle));
            // Only interior arc points are added, because the entry and exit crossings themselves
            // are added by the caller.
            for (int i = 1; i < steps; i++)
            {
                output.Add(Mid(s0 + (arc * i / steps)));
            }
        }

        CadVector2 Mid(double a) => new(cx + (r * Math.Cos(a)), cy + (r * Math.Sin(a)));

        int count = polygon.Count;
        // A zero, negative or NaN shrunk radius fails r > 0, so the outline comes back as an
        // unchanged copy; fewer than three points are not treated as an outline.
        if (!(r > 0) || count < 3)
        {
            return polygon.ToArray();
        }

        // Start from a vertex outside the circle; if there is none, nothing remains.
        int start = -1;
        for (int i = 0; i < count; i++)
        {
            if (!Din(polygon[i]))
            {
                start = i;
                break;
            }
        }

        if (start < 0)
        {
            return [];
        }

        output = new(count + 64);
        CadVector2? enterPoint = null;
        for (int step = 0; step < count; step++)
        {
            CadVector2 prev = polygon[(start + step) % count];
            CadVector2 next = polygon[(start + step + 1) % count];
            if (!Din(prev))
            {
                output.Add(prev);
            }

            double dx = next.X - prev.X;
            double dy = next.Y - prev.Y;
            double fx = prev.X - cx;
            double fy = prev.Y - cy;
            double qa = (dx * dx) + (dy * dy);
            double qb = 2 * ((fx * dx) + (fy * dy));
            double qc = (fx * fx) + (fy * fy) - (r * r);
            double disc = (qb * qb) - (4 * qa * qc);
            // A tangent edge (disc = 0) is skipped, so touching the circle at a single point cuts
            // nothing.
            if (qa < 1e-18 || disc <= 0)
            {
                continue; // Degenerate edge, or the edge's line misses the circle.
            }

            double sq = Math.Sqrt(disc);
            foreach (double t in new[] { (-qb - sq) / (2 * qa), (-qb + sq) / (2 * qa) })
            {
                // Crossings exactly at a vertex are ignored here, since the vertex's own
                // inside/outside test decides whether it is kept.
                if (t <= 0 || t >= 1)
                {
                    continue;
                }

                CadVector2 xp = new(prev.X + (dx * t), prev.Y + (dy * t));
                // The derivative of the squared distance along the edge is 2·qa·t + qb; when it is
                // negative, the edge is moving toward the centre at this crossing.
                if ((2 * qa * t) + qb < 0) // Entering the circle.
                {
                    output.Add(xp);
                    enterPoint = xp;
                }
                else // Leaving the circle.
                {
                    // Because the walk starts at an outside vertex, every exit should follow an
                    // entry; an exit with no recorded entry gets no arc.
                    if (enterPoint is { } xe)
                    {
                        Arc(xe, xp);
                    }

                    output.Add(xp);
                    enterPoint = null;
                }
            }
        }

        return PenHolderPlanar.Clean(output);
    }

    // Whether the rectangle fits inside the region and clear of the keep-out zones: null when it does,
    // "edge" when it crosses the region's border, otherwise the reason of the first keep-out zone it touches.
    public static string? RectIn(IReadOnlyList<CadVector2> region, double x0, double y0, double x1, double y1, IReadOnlyList<LiddedBoxKeep>? keep = null)
    {
        // Sample points along the rectangle's border.
        for (int a = 0; a <= 6; a++)
        {
            for (int b = 0; b <= 4; b++)
            {
                // This skips the interior grid points, so 7×5 border samples remain: 7 along each
                // horizontal side and 5 along each vertical side, 20 points in all.
                if (a > 0 && a < 6 && b > 0 && b < 4)
                {
                    continue;
                }

                CadVector2 q = new(x0 + ((x1 - x0) * a / 6), y0 + ((y1 - y0) * b / 4));
                if (!PenHolderPlanar.Inside(q, region))
                {
                    return "edge";
                }
            }
        }

        // No region vertex may lie inside the rectangle.
        foreach (var q in region)
        {
            // This catches a region notch that pokes into the rectangle between two border
            // samples; vertices on the rectangle's border do not count.
            if (q.X > x0 + 0.000000001 && q.X < x1 - 0.000000001 && q.Y > y0 + 0.000000001 && q.Y < y1 - 0.000000001)
            {
                return "edge";
            }
        }

        if (keep != null)
        {
            foreach (LiddedBoxKeep k in keep)
            {
                // For a circle, the distance from its centre to the nearest point of the rectangle.
                if (k.Circle)
                {
                    // Clamping the centre into the rectangle gives the rectangle's nearest point;
                    // touching the circle exactly is allowed.
                    double ex = Math.Max(x0, Math.Min(k.X0, x1));
                    double ey = Math.Max(y0, Math.Min(k.Y0, y1));
                    if (Math.Sqrt(((ex - k.X0) * (ex - k.X0)) + ((ey - k.Y0) * (ey - k.Y0))) < k.R - 0.000000001)
                    {
                        return k.Why;
                    }
                }
                else if (x0 < k.X1 - 0.000000001 &&
                         k.X0 < x1 - 0.000000001 &&
                         y0 < k.Y1 - 0.000000001 &&
                         k.Y0 < y1 - 0.000000001)
                {
                    return k.Why;
                }
            }
        }

        return null;
    }

    // How much of the outline (less its hole) lies outside the support, and the centroid of that part.
    public static LiddedBoxSupport Support(IReadOnlyList<CadVector2> outer, IReadOnlyList<CadVector2>? hole, IReadOnlyList<CadVector2> support)
    {
        // The piece counts as fully supported only if every vertex is inside the support, no edges
        // cross, and no support vertex lies in the solid part of the piece. Vertex containment
        // alone would miss a support with a notch cut into it.
        if (outer.All(q => PenHolderPlanar.Inside(q, support)) && !Crosses(outer, support) &&
            !support.Any(q => PenHolderPlanar.Inside(q, outer) && (hole == null || !PenHolderPlanar.Inside(q, hole))))
        {
            // Fully supported.
            return new(true, 0.0, PenHolderPlanar.Centroid(outer));
        }

        (double a0, double mx0, double my0) = Outside(outer, support);
        double a = a0, mx = mx0, my = my0;
        if (hole != null)
        {
            (double ah, double mxh, double myh) = Outside(hole, support);
            // Subtracting the hole's outside part works because the area and moments of the region
            // outside the support are additive over outer minus hole.
            a -= ah;
            mx -= mxh;
            my -= myh;
        }

        // Floating cancellation can leave a tiny negative area, which is clamped to zero here.
        a = Math.Max(0, a);
        // Dividing the first moments by the area gives the centroid of the overhang; for a
        // near-zero area, the outline's centroid is used instead to avoid dividing by zero.
        CadVector2 d = a > 0.000000001 ? new(mx / a, my / a) : PenHolderPlanar.Centroid(outer);
        // An overhang below 0.020 square units still counts as supported.
        return new(a < 0.020, a, d);
    }

    // Area shared by the two polygons.
    public static double IntersectionArea(IReadOnlyList<CadVector2> a, IReadOnlyList<CadVector2> b) => Intersection(a, b).area;

    // Area and first moments of the part of a outside b.
    static (double area, double mx, double my) Outside(IReadOnlyList<CadVector2> a, IReadOnlyList<CadVector2> b)
    {
        (double aa, double ma, double na) = Moments(a);
        (double c, double e, double f) = Intersection(a, b);
        return (aa - c, ma - e, na - f);
    }

    // Area and first moments of the part inside both polygons, summed over the boundary pieces of each that lie inside the other.
    static (double area, double mx, double my) Intersection(IReadOnlyList<CadVector2> a, IReadOnlyList<CadVector2> b)
    {
        // Both outlines are made counterclockwise so that every kept boundary piece adds positive
        // signed area.
        CadVector2[] ea = Ccw(a), eb = Ccw(b);
        double area = 0, mx = 0, my = 0;

        // This applies the shoelace and centroid terms to one segment. Summing the pieces of both
        // boundaries that lie inside the other traces the closed outline of the intersection.
        void Edge(CadVector2 p, CadVector2 q) // Contribution of one boundary segment.
        {
            double cross = (p.X * q.Y) - (q.X * p.Y);
            area += cross / 2;
            mx += (p.X + q.X) * cross / 6;
            my += (p.Y + q.Y) * cross / 6;
        }

        void Accumulate(CadVector2[] from, CadVector2[] other)
        {
            for (int i = 0; i < from.Length; i++)
            {
                CadVector2 p0 = from[i], p1 = from[(i + 1) % from.Length];

                // Split the edge where it crosses the other polygon and keep the pieces inside it.
                List<double> cross = [0, 1];
                for (int j = 0; j < other.Length; j++)
                {
                    CadVector2 q0 = other[j], q1 = other[(j + 1) % other.Length];
                    if (SegmentParameter(p0, p1, q0, q1) is { } t)
                    {
                        cross.Add(t);
                    }
                }

                cross.Sort();
                for (int k = 0; k + 1 < cross.Count; k++)
                {
                    double ta = cross[k], tb = cross[k + 1];
                    // Repeated or nearly equal split parameters would make zero-length pieces;
                    // those are dropped.
                    if (tb - ta < 1e-12)
                    {
                        continue;
                    }

                    CadVector2 a0 = Lerp(p0, p1, ta), b1 = Lerp(p0, p1, tb);
                    // One midpoint test decides each piece, which holds because the piece lies
                    // between consecutive crossings.
                    if (!PenHolderPlanar.Inside(Lerp(p0, p1, (ta + tb) / 2), other))
                    {
                        continue;
                    }

                    Edge(a0, b1);
                }
            }
        }

        Accumulate(ea, eb);
        // Edges that are shared or collinear are skipped by SegmentParameter as parallel, so
        // overlapping boundaries may be counted by neither pass or by both.
        Accumulate(eb, ea);
        return (area, mx, my);
    }

    // Area and first moments of a closed outline, taken counterclockwise.
    static (double area, double mx, double my) Moments(IReadOnlyList<CadVector2> polygon)
    {
        CadVector2[] v = Ccw(polygon);
        double area = 0, mx = 0, my = 0;
        for (int i = 0; i < v.Length; i++)
        {
            CadVector2 p = v[i], q = v[(i + 1) % v.Length];
            double cross = (p.X * q.Y) - (q.X * p.Y);
            area += cross / 2;
            mx += (p.X + q.X) * cross / 6;
            my += (p.Y + q.Y) * cross / 6;
        }

        return (area, mx, my);
    }

    // A copy of the outline, reversed if it runs clockwise.
    static CadVector2[] Ccw(IReadOnlyList<CadVector2> polygon)
    {
        CadVector2[] v = polygon.ToArray();
        // The sign of the area gives the winding; a clockwise outline has negative area.
        if (PenHolderPlanar.Area(v) < 0)
        {
            Array.Reverse(v);
        }

        return v;
    }

    static CadVector2 Lerp(CadVector2 a, CadVector2 b, double t) =>
        new(a.X + ((b.X - a.X) * t), a.Y + ((b.Y - a.Y) * t));

    // Parameter along p–q where it crosses segment u–v, strictly inside p–q; null if they don't cross or are parallel.
    static double? SegmentParameter(CadVector2 p, CadVector2 q, CadVector2 u, CadVector2 v)
    {
        double pd = q.X - p.X, pb = q.Y - p.Y, qd = v.X - u.X, qb = v.Y - u.Y;
        double det = (pd * qb) - (pb * qd);
        if (Math.Abs(det) < 1e-15)
        {
            return null; // Parallel.
        }

        double ff = (((u.X - p.X) * qb) - ((u.Y - p.Y) * qd)) / det;
        double e = (((u.X - p.X) * pb) - ((u.Y - p.Y) * pd)) / det;
        // Ends of p–q are excluded while u–v is taken including its ends with slack, so a crossing
        // through a vertex of the other polygon still splits the edge.
        return ff > 1e-12 && ff < 1 - 1e-12 && e >= -1e-12 && e <= 1 + 1e-12 ? ff : null;
    }

    // Whether any edges of the two outlines properly cross.
    static bool Crosses(IReadOnlyList<CadVector2> a, IReadOnlyList<CadVector2> b)
    {
        for (int i = 0; i < a.Count; i++)
        {
            CadVector2 p = a[i], q = a[(i + 1) % a.Count];
            for (int j = 0; j < b.Count; j++)
            {
                CadVector2 u = b[j], v = b[(j + 1) % b.Count];
                double d1 = Cross(p, q, u), d2 = Cross(p, q, v), d3 = Cross(u, v, p), d4 = Cross(u, v, q);
                // Both pairs of endpoints must lie strictly on opposite sides; touching or
                // collinear contact is not counted as crossing.
                if (d1 > 1e-12 && d2 < -1e-12 || d1 < -1e-12 && d2 > 1e-12)
                {
                    if (d3 > 1e-12 && d4 < -1e-12 || d3 < -1e-12 && d4 > 1e-12)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    static double Cross(CadVector2 a, CadVector2 b, CadVector2 c) => ((b.X - a.X) * (c.Y - a.Y)) - ((b.Y - a.Y) * (c.X - a.X));
}
