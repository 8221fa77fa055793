using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>Planar computations for the oblique wedge-shim catalog: orientation,
/// tolerant set dedup, Sutherland-Hodgman clipping, contact containment tests, and translation.</summary>
public static class ShimWedgePlanar
{
    /// <summary>
    /// Shoelace sum: positive for counter-clockwise order. The unit square (0,0),(1,0),(1,1),(0,1)
    /// gives 1.
    /// </summary>
    public static double Area(IReadOnlyList<CadVector2> p)
    {
        double a = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var c = p[i];
            var d = p[(i + 1) % p.Count];
            a += (c.X * d.Y) - (d.X * c.Y);
        }
        return a / 2;
    }
    public static double Distance(CadVector2 a, CadVector2 b) => Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));

    /// <summary>Counter-clockwise copy (unchanged if already CCW).</summary>
    public static IReadOnlyList<CadVector2> Ccw(IReadOnlyList<CadVector2> p) =>
        Area(p) < 0 ? new List<CadVector2>(Enumerable.Reverse(p)) : p;

    /// <summary>Tolerant dedup (≤1e-9 consecutive, incl. wrap) plus removal of collinear back-tracking vertices.</summary>
    public static List<CadVector2> Clean(IEnumerable<CadVector2> points)
    {
        var raw = new List<CadVector2>();
        foreach (var q in points)
            if (raw.Count == 0 || Distance(q, raw[^1]) > 1e-9) raw.Add(q);
        while (raw.Count > 1 && Distance(raw[0], raw[^1]) <= 1e-9) raw.RemoveAt(raw.Count - 1);
        // a collinear vertex where the boundary doubles back on itself adds no area
        int i = 0;
        // Stops at three vertices, so a fully degenerate spike can still leave a three-point
        // result with zero area.
        while (raw.Count > 3 && i < raw.Count)
        {
            var prev = raw[(i + raw.Count - 1) % raw.Count];
            var cur = raw[i];
            var next = raw[(i + 1) % raw.Count];
            double cross = ((cur.X - prev.X) * (next.Y - cur.Y)) - ((cur.Y - prev.Y) * (next.X - cur.X));
            double dot = ((cur.X - prev.X) * (next.X - cur.X)) + ((cur.Y - prev.Y) * (next.Y - cur.Y));
            // Removes only a vertex where the path reverses direction (cross near zero, dot
            // negative); a straight-through collinear vertex has a positive dot and is kept.
            // Stepping i back one rechecks the previous vertex, whose next neighbour has just
            // changed.
            if (Math.Abs(cross) < 1e-12 && dot < 0) { raw.RemoveAt(i); i = Math.Max(0, i - 1); }
            else i++;
        }
        return raw;
    }

    /// <summary>Keeps the half-plane a*x+b*y-c &lt;= 0 of a (numerically oriented) convex polygon.</summary>
    public static List<CadVector2> ClipHalf(IReadOnlyList<CadVector2> p, double a, double b, double c)
    {
        var o = new List<CadVector2>();
        for (int i = 0; i < p.Count; i++)
        {
            var s = p[i];
            var e = p[(i + 1) % p.Count];
            double ds = (a * s.X) + (b * s.Y) - c;
            double de = (a * e.X) + (b * e.Y) - c;
            // Vertices exactly on the line are kept; the crossing test below uses strict signs so
            // such a vertex is not added a second time.
            if (ds <= 0) o.Add(s);
            if ((ds < 0 && de > 0) || (ds > 0 && de < 0))
            {
                // ds and de have opposite signs here, so t lies in (0,1); for example ds = -1 and
                // de = 3 give t = 0.25.
                double t = ds / (ds - de);
                o.Add(new CadVector2(s.X + ((e.X - s.X) * t), s.Y + ((e.Y - s.Y) * t)));
            }
        }
        // Fewer than three output vertices means the piece lies on or outside the line, so the
        // result is empty rather than a point or segment.
        return o.Count < 3 ? new List<CadVector2>() : Clean(o);
    }

    /// <summary>Intersection of two convex polygons (Sutherland-Hodgman against each half-plane of the
    /// clip polygon), tolerant dedup applied at every step; empty when degenerate.</summary>
    public static List<CadVector2> ClipConvex(IReadOnlyList<CadVector2> p, IReadOnlyList<CadVector2> c)
    {
        if (p.Count < 3 || c.Count < 3) return new List<CadVector2>();
        var cc = Ccw(c);
        var current = p.ToList();
        // Stops early once the remainder has fewer than three vertices, because every further clip
        // would leave it empty.
        for (int k = 0; k < cc.Count && current.Count >= 3; k++)
        {
            var u = cc[k];
            var v = cc[(k + 1) % cc.Count];
            // keep the side to the left of the CCW edge u->v; (a, b) is its outward normal
            double a = v.Y - u.Y;
            double b = u.X - v.X;
            current = ClipHalf(current, a, b, (a * u.X) + (b * u.Y));
        }
        return current.Count < 3 ? new List<CadVector2>() : current;
    }

    /// <summary>Keeps the piece of convex polygon p lying inside (or only on the boundary of) convex
    /// polygon c, retaining vertices whose normalized distance outside each half-plane line is
    /// &lt;= eps. Unlike <c>ClipConvex</c>, which produces empty for any boundary-only contact, this
    /// preserves a point- or edge-contact remainder.</summary>
    public static List<CadVector2> ClipKeep(IReadOnlyList<CadVector2> p, IReadOnlyList<CadVector2> c, double eps = 1e-9)
    {
        if (p.Count == 0 || c.Count < 3) return new List<CadVector2>();
        var cc = Ccw(c);
        var current = p.ToList();
        for (int k = 0; k < cc.Count && current.Count > 0; k++)
        {
            var u = cc[k];
            var v = cc[(k + 1) % cc.Count];
            double na = v.Y - u.Y;
            double nb = u.X - v.X;
            double len = Math.Sqrt((na * na) + (nb * nb));
            // A zero-length edge from repeated clip vertices gives a zero normal; using 1 avoids
            // dividing by zero, and every point then scores 0 and is kept.
            if (len == 0) len = 1;
            double c0 = (na * u.X) + (nb * u.Y);
            Func<CadVector2, double> f = q => ((na * q.X) + (nb * q.Y) - c0) / len;
            var next = new List<CadVector2>();
            for (int i = 0; i < current.Count; i++)
            {
                var s = current[i];
                var e = current[(i + 1) % current.Count];
                double ds = f(s);
                double de = f(e);
                // Tolerance eps is a real distance because f divides by the edge length, so
                // vertices up to eps outside are kept and touching contacts survive.
                if (ds <= eps) next.Add(s);
                // a single vertex's next==self segment must not manufacture a duplicate intermediate vertex
                if (current.Count > 1 && ((ds < -eps && de > eps) || (ds > eps && de < -eps)))
                {
                    double t = ds / (ds - de);
                    next.Add(new CadVector2(s.X + ((e.X - s.X) * t), s.Y + ((e.Y - s.Y) * t)));
                }
            }
            // drop vertices repeating any earlier one
            var cleaned = new List<CadVector2>();
            for (int i = 0; i < next.Count; i++)
            {
                bool dup = false;
                // Compares against every earlier vertex, not only the previous one, so a contact
                // that collapses to a point or segment has no repeats.
                for (int j = 0; j < i && !dup; j++) dup = Distance(next[i], next[j]) <= 1e-9;
                if (!dup) cleaned.Add(next[i]);
            }
            current = cleaned;
        }
        return current;
    }

    /// <summary>Dimension of a shrunk contact set: 2 for a polygon with area, 1 for a segment (its
    /// diameter pair), 0 for a point, -1 when empty.</summary>
    public static ShimWedgeDimension DimensionOf(IReadOnlyList<CadVector2> q)
    {
        if (q.Count == 0) return new(-1, Array.Empty<CadVector2>());
        // Three or more points with area at most 1e-9 count as degenerate and fall through to the
        // segment or point test.
        if (q.Count >= 3 && Math.Abs(Area(q)) > 1e-9) return new(2, q);
        int bi = 0;
        int bj = 0;
        double best = -1;
        for (int i = 0; i < q.Count; i++)
            for (int j = i + 1; j < q.Count; j++)
            {
                double d = Distance(q[i], q[j]);
                if (d > best) { best = d; bi = i; bj = j; }
            }
        // A longest spread of 1e-6 or less reports a point, which is looser than the 1e-9 dedup
        // tolerance.
        return best > 1e-6 ? new(1, new[] { q[bi], q[bj] }) : new(0, new[] { q[0] });
    }

    /// <summary>Convex-polygon membership (tolerant).</summary>
    public static bool InConvex(CadVector2 v, IReadOnlyList<CadVector2> p, double eps = 1e-9)
    {
        var c = Ccw(p);
        for (int i = 0; i < c.Count; i++)
        {
            var s = c[i];
            var e = c[(i + 1) % c.Count];
            double cross = ((e.X - s.X) * (v.Y - s.Y)) - ((e.Y - s.Y) * (v.X - s.X));
            // Scaling eps by the edge length makes the cross product test a distance of eps from
            // the edge line.
            if (cross < -eps * Distance(s, e)) return false;
        }
        return true;
    }

    /// <summary>Parameter interval within [0,1] of segment p0->p1 lying inside the convex
    /// polygon (tolerant); null when empty.</summary>
    public static (double Lo, double Hi)? SegmentInConvex(CadVector2 p0, CadVector2 p1, IReadOnlyList<CadVector2> c, double eps = 1e-9)
    {
        var cc = Ccw(c);
        double lo = 0;
        double hi = 1;
        double dx = p1.X - p0.X;
        double dy = p1.Y - p0.Y;
        for (int i = 0; i < cc.Count; i++)
        {
            var s = cc[i];
            var e = cc[(i + 1) % cc.Count];
            double nx = s.Y - e.Y;
            double ny = e.X - s.X; // inward for CCW c
            double len = Math.Sqrt((nx * nx) + (ny * ny));
            // Same guard as in ClipKeep: a zero-length edge constrains nothing, because f0 and df
            // are both zero.
            if (len == 0) len = 1;
            // inside when nx*(v.x-s.x)+ny*(v.y-s.y) >= -eps*len
            double f0 = (nx * (p0.X - s.X)) + (ny * (p0.Y - s.Y)) + (eps * len);
            double df = (nx * dx) + (ny * dy);
            // The segment runs parallel to this edge, so it lies wholly inside or wholly outside
            // the band, decided by f0 alone.
            if (Math.Abs(df) <= 1e-15 * len)
            {
                if (f0 < 0) return null;
                continue;
            }
            double t = -f0 / df;
            if (df > 0) lo = Math.Max(lo, t);
            else hi = Math.Min(hi, t);
            // The 1e-12 slack lets a tangent touch with lo slightly above hi through; the return
            // value clamps hi up to lo.
            if (lo > hi + 1e-12) return null;
        }
        return (lo, Math.Max(lo, hi));
    }

    /// <summary>Minimum vertex-to-edge distance between the boundaries of two polygons.</summary>
    public static double PolygonDistance(IReadOnlyList<CadVector2> p, IReadOnlyList<CadVector2> q)
    {
        static double PointSegment(CadVector2 v, CadVector2 s, CadVector2 e)
        {
            double dx = e.X - s.X;
            double dy = e.Y - s.Y;
            double l2 = (dx * dx) + (dy * dy);
            // t is clamped to [0,1] so the nearest point stays on the segment; a zero-length edge
            // uses t = 0, the distance to s.
            double t = l2 > 0 ? Math.Max(0, Math.Min(1, (((v.X - s.X) * dx) + ((v.Y - s.Y) * dy)) / l2)) : 0;
            double ex = v.X - s.X - (dx * t);
            double ey = v.Y - s.Y - (dy * t);
            return Math.Sqrt((ex * ex) + (ey * ey));
        }
        double best = double.PositiveInfinity;
        // Measures only vertices against edges in both directions, so crossing boundaries with no
        // vertex near the other edge are not reported as distance 0.
        foreach (var (a, b) in new[] { (p, q), (q, p) })
            foreach (var v in a)
                for (int i = 0; i < b.Count; i++)
                    best = Math.Min(best, PointSegment(v, b[i], b[(i + 1) % b.Count]));
        return best;
    }

    /// <summary>Diameter pair (argmax pairwise distance) of a point set.</summary>
    public static (CadVector2 A, CadVector2 B, double Diameter) FarPair(IReadOnlyList<CadVector2> z)
    {
        // Throws on an empty set; a single point returns itself with diameter 0.
        var a = z[0];
        var b = z[0];
        double best = -1;
        foreach (var u in z)
            foreach (var w in z)
            {
                double d = Distance(u, w);
                if (d > best) { best = d; a = u; b = w; }
            }
        return (a, b, best);
    }

    public static List<CadVector2> Move(IEnumerable<CadVector2> p, double dx, double dy = 0) =>
        p.Select(v => new CadVector2(v.X + dx, v.Y + dy)).ToList();
}
