/*
 * Builds and measures 2D plant-label outlines as lists of (X, Y) doubles: rounded rectangles,
 * arrow heads, inserts with a top tab, and tapered stems with filleted roots that hang below the
 * baseline y = 0. Outlines are made of straight points plus arcs from Arc, traced so their
 * shoelace Area comes out positive, and then passed through Clean. Body and Socket splice a stem
 * into an outline across the baseline span ±RootHalf, so the head or socket must have its bottom
 * edge on y = 0. Convex helpers clip, inset and test points against convex polygons. Q, U and Path
 * convert to and from the integer Path64 grid used by Clipper2.
 */
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.PlantLabel;

public static class PlantLabelPlanar
{
    /// <summary>
    /// Fixed-point factor 2^30, so one grid step is about 9.3e-10. Q's checked cast throws
    /// OverflowException once |v| exceeds roughly 8.59e9.
    /// </summary>
    public const double Scale = 1_073_741_824.0;

    /// <summary>
    /// Default segments per quarter turn in Arc: a quarter circle gets 8 segments (9 points), a
    /// half circle 16.
    /// </summary>
    public const int ArcSegments = 8;

    /// <summary>
    /// RoundRect uses this fixed count for every corner whatever the radius, giving 11 points per
    /// corner before Clean.
    /// </summary>
    public const int RoundRectSegments = 10;

    public static long Q(double v)
    {
        // Rounding away from zero keeps Q symmetric, so Q(-v) == -Q(v) and mirrored outlines land
        // on mirrored grid points.
        return checked((long)Math.Round(v * Scale, MidpointRounding.AwayFromZero));
    }

    public static double U(long v)
    {
        return v / Scale;
    }

    public static double Snap(double v)
    {
        // Round-trips through the grid so a double matches exactly what Path would store.
        return U(Q(v));
    }

    /// <summary>
    /// Consecutive points that quantize to the same grid point collapse to one, and trailing points
    /// equal to the first are dropped, so the ring is open; an empty ring gives an empty path.
    /// </summary>
    public static Path64 Path(IReadOnlyList<(double X, double Y)> ring)
    {
        var r = new Path64(ring.Count);
        foreach (var p in ring)
        {
            var pt = new Point64(Q(p.X), Q(p.Y));
            if (r.Count == 0 || r[r.Count - 1] != pt) r.Add(pt);
        }

        while (r.Count > 1 && r[0] == r[r.Count - 1]) r.RemoveAt(r.Count - 1);
        return r;
    }

    public static (double, double)[] Ring(Path64 path)
    {
        // Returns the open ring as stored; no closing copy of the first point is added.
        return path.Select(p => (U(p.X), U(p.Y))).ToArray();
    }

    /// <summary>
    /// Shoelace formula over all edges including the closing one: positive for counterclockwise
    /// order in y-up axes, and 0 for fewer than three points.
    /// </summary>
    public static double Area(IReadOnlyList<(double X, double Y)> p)
    {
        var a = 0.0;
        for (var i = 0; i < p.Count; i++)
        {
            var q = p[i];
            var r = p[(i + 1) % p.Count];
            a += q.X * r.Y - r.X * q.Y;
        }

        return a / 2;
    }

    /// <summary>
    /// Even-odd ray cast toward +X: each edge straddling pt's Y to the right of pt flips the
    /// result. Points exactly on an edge may land either way.
    /// </summary>
    public static bool Inside((double X, double Y) pt, IReadOnlyList<(double X, double Y)> poly)
    {
        var inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var a = poly[i];
            var b = poly[j];
            if ((a.Y > pt.Y) != (b.Y > pt.Y) &&
                pt.X < (b.X - a.X) * (pt.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }

        return inside;
    }

    public static double SegmentDistance((double X, double Y) p, (double X, double Y) a, (double X, double Y) b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        // t is the projection of p onto the segment, clamped to [0, 1]; a zero-length segment
        // measures the distance to a.
        var t = len2 > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1) : 0;
        return Math.Sqrt(Math.Pow(p.X - a.X - t * dx, 2) + Math.Pow(p.Y - a.Y - t * dy, 2));
    }

    public static double BoundaryDistance((double X, double Y) p, IReadOnlyList<(double X, double Y)> poly)
    {
        var m = double.PositiveInfinity;
        // Includes the closing edge; an empty polygon yields positive infinity.
        for (var i = 0; i < poly.Count; i++) m = Math.Min(m, SegmentDistance(p, poly[i], poly[(i + 1) % poly.Count]));
        return m;
    }

    /// <summary>
    /// Drops points within 1e-9 of the previous kept point, then trailing points within 1e-9 of the
    /// first point.
    /// </summary>
    public static List<(double X, double Y)> Clean(IEnumerable<(double X, double Y)> points)
    {
        var o = new List<(double X, double Y)>();
        foreach (var p in points)
            if (o.Count == 0 || Math.Abs(p.X - o[^1].X) + Math.Abs(p.Y - o[^1].Y) > 1e-9 &&
                Math.Sqrt(Math.Pow(p.X - o[^1].X, 2) + Math.Pow(p.Y - o[^1].Y, 2)) > 1e-9)
                o.Add(p);
        while (o.Count > 1 && Math.Sqrt(Math.Pow(o[0].X - o[^1].X, 2) + Math.Pow(o[0].Y - o[^1].Y, 2)) <= 1e-9) o.RemoveAt(o.Count - 1);
        // Removes spike vertices whose two edges are collinear but point in opposite directions
        // (dot < 0); straight-through collinear points stay. Stops at three points.
        for (var i = 0; o.Count > 3 && i < o.Count;)
        {
            var a = o[(i + o.Count - 1) % o.Count];
            var b = o[i];
            var c = o[(i + 1) % o.Count];
            var cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
            var dot = (b.X - a.X) * (c.X - b.X) + (b.Y - a.Y) * (c.Y - b.Y);
            if (Math.Abs(cross) < 1e-12 && dot < 0)
            {
                o.RemoveAt(i);
                // Steps back one because removing b changes the neighbours of the previous vertex,
                // which may now be a spike itself.
                i = Math.Max(0, i - 1);
            }
            else
            {
                i++;
            }
        }

        return o;
    }

    /// <summary>
    /// Appends segs + 1 points from a0 to a1 inclusive, in the direction of a1 - a0, so callers
    /// joining arcs share endpoints for Clean to merge.
    /// </summary>
    private static void Arc(List<(double X, double Y)> o, double cx, double cy, double r, double a0, double a1, int? n = null)
    {
        var d = Math.Abs(a1 - a0);
        // The -1e-9 keeps an exact quarter turn from rounding up to 9 segments through float
        // noise; at least 2 segments are used.
        var segs = n ?? Math.Max(2, (int)Math.Ceiling(d / (Math.PI / 2) * ArcSegments - 1e-9));
        for (var i = 0; i <= segs; i++)
        {
            var a = a0 + (a1 - a0) * i / segs;
            o.Add((cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
        }
    }

    /// <summary>
    /// Traces the stem from (-RootHalf, 0) down the left side, round the tip, and up to (RootHalf,
    /// 0), with the bottom of the tip arc at y = -L.
    /// </summary>
    public static List<(double X, double Y)> StemPath(Stem s)
    {
        var o = new List<(double X, double Y)>();
        // The tip arc is centred Tip/2 above the bottom so that its lowest point is exactly -L.
        var tipY = -s.L + s.Tip / 2;
        var shoulderY = -(s.L - s.Taper);
        // The root fillet is a concave quarter circle centred at (-W/2 - Root, -Root), running
        // from (-RootHalf, 0) to (-W/2, -Root).
        if (s.Root > 1e-9)
            Arc(o, -s.W / 2 - s.Root, -s.Root, s.Root, Math.PI / 2, 0);
        else
            o.Add((-s.W / 2, 0));
        // With a Taper, the side stops at the shoulder and a straight slanted edge runs to the tip
        // arc's start (-Tip/2, tipY).
        o.Add(s.Taper > 1e-9 ? (-s.W / 2, shoulderY) : (-s.W / 2, tipY));
        Arc(o, 0, tipY, s.Tip / 2, Math.PI, Math.PI * 2);
        o.Add(s.Taper > 1e-9 ? (s.W / 2, shoulderY) : (s.W / 2, tipY));
        if (s.Root > 1e-9)
            Arc(o, s.W / 2 + s.Root, -s.Root, s.Root, Math.PI, Math.PI / 2);
        else
            o.Add((s.W / 2, 0));
        return Clean(o);
    }

    /// <summary>
    /// Appends a counterclockwise rectangle over x0..x1 and 0..h, starting at the bottom-right
    /// corner.
    /// </summary>
    private static void RoundRectUpper(List<(double X, double Y)> o, double x0, double x1, double h, double r)
    {
        // Clamps r just below half the width and half the height so that opposite corner arcs
        // never overlap.
        r = Math.Max(0, Math.Min(r, Math.Min((x1 - x0) / 2 - 1e-6, h / 2 - 1e-6)));
        if (r > 1e-9)
        {
            Arc(o, x1 - r, r, r, -Math.PI / 2, 0);
            Arc(o, x1 - r, h - r, r, 0, Math.PI / 2);
            Arc(o, x0 + r, h - r, r, Math.PI / 2, Math.PI);
            Arc(o, x0 + r, r, r, Math.PI, Math.PI * 3 / 2);
        }
        else
        {
            o.AddRange([(x1, 0), (x1, h), (x0, h), (x0, 0)]);
        }
    }

    /// <summary>
    /// Arrow pointing +X: rectangular tail from -w/2 to tailX, then a taper of length tip to the
    /// apex (w/2, h/2), with the apex filleted by radius tr and the left corners rounded by r.
    /// </summary>
    public static (List<(double X, double Y)> Points, double TipX, double TailX) ArrowHead(double w, double h, double tip, double r, double tr)
    {
        var tailX = w / 2 - tip;
        var o = new List<(double X, double Y)>();
        var a = (X: w / 2, Y: h / 2);
        var u = (X: a.X - tailX, Y: a.Y);
        var d = (X: a.X - tailX, Y: a.Y - h);
        var ul = Math.Sqrt(u.X * u.X + u.Y * u.Y);
        var dl = Math.Sqrt(d.X * d.X + d.Y * d.Y);
        // ang is half the apex angle. With w=10, h=4, tip=2: u=(2,2) and d=(2,-2) are
        // perpendicular, so ang = π/4.
        var ang = Math.Acos(Math.Clamp((u.X * d.X + u.Y * d.Y) / (ul * dl), -1, 1)) / 2;
        var sa = tr / Math.Sin(ang);
        var cx = a.X - sa;
        var cy = a.Y;
        // The fillet centre lies tr / sin(ang) back from the apex along the horizontal bisector,
        // and the tangent points lie tr / tan(ang) from the apex; with tr=0.5 that gives cx ≈
        // 4.293 and ts ≈ (4.646, 1.646).
        var tt = tr / Math.Tan(ang);
        o.Add((tailX, 0));
        var ts = (X: a.X - u.X / ul * tt, Y: a.Y - u.Y / ul * tt);
        o.Add(ts);
        var ds = (X: a.X - d.X / dl * tt, Y: a.Y - d.Y / dl * tt);
        var s0 = Math.Atan2(ts.Y - cy, ts.X - cx);
        var e0 = Math.Atan2(ds.Y - cy, ds.X - cx);
        var arc = new List<(double X, double Y)>();
        // Wrapping e0 above s0 makes the fillet arc run counterclockwise through the apex side.
        Arc(arc, cx, cy, tr, s0, e0 < s0 ? e0 + Math.PI * 2 : e0);
        // Arc endpoints are skipped because ts and ds are added explicitly.
        for (var i = 1; i < arc.Count - 1; i++) o.Add(arc[i]);
        o.Add(ds);
        o.Add((tailX, h));
        // Corner radius is clamped to just under half the tail length (tailX + w/2) and half of h.
        var cr = Math.Max(0, Math.Min(r, Math.Min((tailX + w / 2) / 2 - 1e-6, h / 2 - 1e-6)));
        if (cr > 1e-9)
        {
            Arc(o, -w / 2 + cr, h - cr, cr, Math.PI / 2, Math.PI);
            Arc(o, -w / 2 + cr, cr, cr, Math.PI, Math.PI * 3 / 2);
        }
        else
        {
            o.Add((-w / 2, h));
            o.Add((-w / 2, 0));
        }

        // The second item holds tailX, the x where the taper begins, and the third holds the
        // tangent length tt.
        return (Clean(o), tailX, tt);
    }

    /// <summary>
    /// Negating X reverses winding; reversing the order restores it, so the mirrored outline keeps
    /// a positive Area.
    /// </summary>
    public static List<(double X, double Y)> MirrorX(IReadOnlyList<(double X, double Y)> p)
    {
        return p.Select(q => (-q.X, q.Y)).Reverse().ToList();
    }

    /// <summary>
    /// Only style "S02" gives an arrow, and dir matters only there; any other style gives a rounded
    /// rectangle over -w/2..w/2 and 0..h.
    /// </summary>
    public static List<(double X, double Y)> Head(string style, string dir, double w, double h, double r, double tip, double tr)
    {
        if (style == "S02")
        {
            var arrow = ArrowHead(w, h, tip, r, tr).Points;
            return dir == "left" ? MirrorX(arrow) : arrow;
        }

        var o = new List<(double X, double Y)>();
        RoundRectUpper(o, -w / 2, w / 2, h, r);
        return Clean(o);
    }

    /// <summary>
    /// Merges a head outline whose bottom edge lies on y = 0 with the stem, leaving one outline.
    /// </summary>
    public static List<(double X, double Y)> Body(IReadOnlyList<(double X, double Y)> head, Stem s)
    {
        var xr = s.RootHalf;
        // Drops head points on the baseline strictly inside ±RootHalf, where the stem will attach.
        var p = head.Where(q => Math.Abs(q.Y) >= 1e-9 || Math.Abs(q.X) >= xr - 1e-9).ToList();
        var s1 = 0;
        var best = double.PositiveInfinity;
        // s1 is the leftmost baseline point at or right of RootHalf; the head is rotated to start
        // there so that walking forward reaches the left baseline last. If no such point exists,
        // s1 stays 0.
        for (var i = 0; i < p.Count; i++)
            if (Math.Abs(p[i].Y) < 1e-9 && p[i].X >= xr - 1e-9 && p[i].X < best)
            {
                best = p[i].X;
                s1 = i;
            }

        // Baseline (xr, 0), head, (-xr, 0), stem: the stem's first point and its last point
        // duplicate (-xr, 0) and the starting (xr, 0), and Clean removes both.
        var o = new List<(double X, double Y)> { (xr, 0) };
        o.AddRange(p.Skip(s1));
        o.AddRange(p.Take(s1));
        o.Add((-xr, 0));
        o.AddRange(StemPath(s));
        return Clean(o);
    }

    /// <summary>
    /// Rounded rectangle of width wo and height hh with its bottom edge on y = 0, opened at
    /// ±RootHalf for the stem.
    /// </summary>
    public static List<(double X, double Y)> Socket(double wo, double hh, double rc, Stem s, bool stem)
    {
        var xr = s.RootHalf;
        rc = Math.Max(0, Math.Min(rc, Math.Min(wo / 2 - 1e-6, hh / 2 - 1e-6)));
        var o = new List<(double X, double Y)> { (xr, 0) };
        if (rc > 1e-9)
        {
            Arc(o, wo / 2 - rc, rc, rc, -Math.PI / 2, 0);
        }
        else
        {
            o.Add((wo / 2, 0));
        }

        if (rc > 1e-9)
        {
            Arc(o, wo / 2 - rc, hh - rc, rc, 0, Math.PI / 2);
        }
        else
        {
            o.Add((wo / 2, hh));
        }

        if (rc > 1e-9)
        {
            Arc(o, -wo / 2 + rc, hh - rc, rc, Math.PI / 2, Math.PI);
            Arc(o, -wo / 2 + rc, rc, rc, Math.PI, Math.PI * 3 / 2);
        }
        else
        {
            o.AddRange([(-wo / 2, hh), (-wo / 2, 0)]);
        }

        o.Add((-xr, 0));
        // Without the stem, the closing edge runs straight along the baseline from (-xr, 0) back
        // to (xr, 0).
        if (stem)
        {
            o.AddRange(StemPath(s));
        }

        return Clean(o);
    }

    /// <summary>
    /// Stem outline closed along the baseline between ±RootHalf; Clean removes the duplicate end
    /// points.
    /// </summary>
    public static List<(double X, double Y)> StemRegion(Stem s)
    {
        return Clean(new[] { (s.RootHalf, 0.0), (-s.RootHalf, 0.0) }.Concat(StemPath(s)));
    }

    /// <summary>
    /// Rectangle wi by hi with corners of radius min(0.5, wi/4, hi/4), plus an optional tab of
    /// width ew and height eh centred on the top edge, with sharp base corners.
    /// </summary>
    public static List<(double X, double Y)> Insert(double wi, double hi, double ew, double eh)
    {
        ew = Math.Min(ew, wi);
        // E.g. wi=10, hi=6, ew=4, eh=3: cr = 0.5 and er = min(2, 1, 1.5) = 1.
        var cr = Math.Min(0.5, Math.Min(wi / 4, hi / 4));
        var er = Math.Max(0, Math.Min(2, Math.Min(ew / 4, eh / 2)));
        var o = new List<(double X, double Y)>();
        Arc(o, wi / 2 - cr, cr, cr, -Math.PI / 2, 0);
        Arc(o, wi / 2 - cr, hi - cr, cr, 0, Math.PI / 2);
        if (eh > 1e-9)
        {
            o.Add((ew / 2, hi));
            if (er > 1e-9)
            {
                Arc(o, ew / 2 - er, hi + eh - er, er, 0, Math.PI / 2);
                Arc(o, -ew / 2 + er, hi + eh - er, er, Math.PI / 2, Math.PI);
            }
            else
            {
                o.AddRange([(ew / 2, hi + eh), (-ew / 2, hi + eh)]);
            }

            o.Add((-ew / 2, hi));
        }

        Arc(o, -wi / 2 + cr, hi - cr, cr, Math.PI / 2, Math.PI);
        Arc(o, -wi / 2 + cr, cr, cr, Math.PI, Math.PI * 3 / 2);
        return Clean(o);
    }

    /// <summary>
    /// Rectangle centred at (cx, cy) with half-sizes hw and hd, traced counterclockwise from the
    /// bottom-right corner; with r = 0 each corner's 11 points coincide and Clean merges them.
    /// </summary>
    public static List<(double X, double Y)> RoundRect(double hw, double hd, double r, double cx, double cy)
    {
        r = Math.Max(0, Math.Min(r, Math.Min(hw - 1e-9, hd - 1e-9)));
        var o = new List<(double X, double Y)>();
        (double X, double Y, double Start)[] corners =
        [
            (hw - r, -hd + r, -Math.PI / 2),
            (hw - r, hd - r, 0),
            (-hw + r, hd - r, Math.PI / 2),
            (-hw + r, -hd + r, Math.PI)
        ];
        foreach (var corner in corners)
            for (var i = 0; i <= RoundRectSegments; i++)
            {
                var a = corner.Start + i / (double)RoundRectSegments * Math.PI / 2;
                o.Add((cx + corner.X + r * Math.Cos(a), cy + corner.Y + r * Math.Sin(a)));
            }

        return Clean(o);
    }

    /// <summary>
    /// One Sutherland–Hodgman pass keeping the side where a*x + b*y - c &lt;= 0. Points exactly on
    /// the line are kept, and strict crossings add the intersection point.
    /// </summary>
    private static List<(double X, double Y)> ClipHalf(List<(double X, double Y)> p, double a, double b, double c)
    {
        var o = new List<(double X, double Y)>();
        for (var i = 0; i < p.Count; i++)
        {
            var q0 = p[i];
            var q1 = p[(i + 1) % p.Count];
            var s0 = a * q0.X + b * q0.Y - c;
            var s1 = a * q1.X + b * q1.Y - c;
            if (s0 <= 0) o.Add(q0);
            // The crossing parameter t = s0 / (s0 - s1) is where the signed value reaches zero
            // along the edge.
            if (s0 < 0 && s1 > 0 || s0 > 0 && s1 < 0)
            {
                var t = s0 / (s0 - s1);
                o.Add((q0.X + (q1.X - q0.X) * t, q0.Y + (q1.Y - q0.Y) * t));
            }
        }

        return o.Count < 3 ? [] : Clean(o);
    }

    /// <summary>
    /// Clips p to the convex polygon c, edge by edge. It stops early once fewer than three points
    /// remain and returns an empty list in that case.
    /// </summary>
    public static List<(double X, double Y)> ClipConvex(IReadOnlyList<(double X, double Y)> p, IReadOnlyList<(double X, double Y)> c)
    {
        if (p.Count < 3 || c.Count < 3) return [];
        // c is reversed if clockwise so that each edge normal (na, nb) points outward.
        var cl = Area(c) < 0 ? c.Reverse().ToList() : c.ToList();
        var r = p.ToList();
        for (var i = 0; i < cl.Count && r.Count >= 3; i++)
        {
            var a = cl[i];
            var b = cl[(i + 1) % cl.Count];
            // (na, nb) is the edge direction turned right, which is outward for a counterclockwise
            // polygon, so the kept side is inside.
            var na = b.Y - a.Y;
            var nb = a.X - b.X;
            r = ClipHalf(r, na, nb, na * a.X + nb * a.Y);
        }

        return r.Count < 3 ? [] : r;
    }

    /// <summary>
    /// Intersects half-planes lying d inside each edge line of p, giving sharp corners; a negative
    /// d moves the lines outward, and an inset too large leaves an empty list.
    /// </summary>
    public static List<(double X, double Y)> InsetConvex(IReadOnlyList<(double X, double Y)> p, double d)
    {
        var cl = Area(p) < 0 ? p.Reverse().ToList() : p.ToList();
        // Starting square of ±100000 bounds the result; an empty p returns this square itself.
        var r = new List<(double X, double Y)> { (-100000, -100000), (100000, -100000), (100000, 100000), (-100000, 100000) };
        for (var i = 0; i < cl.Count && r.Count >= 3; i++)
        {
            var a = cl[i];
            var b = cl[(i + 1) % cl.Count];
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var l = Math.Sqrt(dx * dx + dy * dy);
            if (l < 1e-12) continue;
            var nx = dy / l;
            var ny = -dx / l;
            // Unit outward normal (nx, ny); the kept side is at least d inside the edge line.
            r = ClipHalf(r, nx, ny, nx * a.X + ny * a.Y - d);
        }

        return r.Count < 3 ? [] : Clean(r);
    }

    /// <summary>
    /// Minimum signed distance to the edge lines: positive inside, negative outside; zero-length
    /// edges are skipped and an empty polygon gives positive infinity.
    /// </summary>
    public static double SignedConvex((double X, double Y) q, IReadOnlyList<(double X, double Y)> p)
    {
        IReadOnlyList<(double X, double Y)> c = Area(p) < 0 ? p.Reverse().ToList() : p;
        var r = double.PositiveInfinity;
        for (var i = 0; i < c.Count; i++)
        {
            var a = c[i];
            var b = c[(i + 1) % c.Count];
            var l = Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2));
            if (l < 1e-12) continue;
            r = Math.Min(r, ((b.X - a.X) * (q.Y - a.Y) - (b.Y - a.Y) * (q.X - a.X)) / l);
        }

        return r;
    }

    /// <summary>
    /// Rejects q only if it lies more than eps in perpendicular distance outside some edge line,
    /// since the cross product is compared against eps times the edge length. Boundary points count
    /// as inside.
    /// </summary>
    public static bool InConvex((double X, double Y) q, IReadOnlyList<(double X, double Y)> p, double eps = 1e-9)
    {
        IReadOnlyList<(double X, double Y)> c = Area(p) < 0 ? p.Reverse().ToList() : p;
        for (var i = 0; i < c.Count; i++)
        {
            var a = c[i];
            var b = c[(i + 1) % c.Count];
            var cr = (b.X - a.X) * (q.Y - a.Y) - (b.Y - a.Y) * (q.X - a.X);
            if (cr < -eps * Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2))) return false;
        }

        return true;
    }

    /// <summary>
    /// An empty sequence returns (+∞, -∞, +∞, -∞).
    /// </summary>
    public static (double X0, double X1, double Y0, double Y1) Bounds(IEnumerable<(double X, double Y)> points)
    {
        var x0 = double.PositiveInfinity;
        double x1 = double.NegativeInfinity;
        var y0 = double.PositiveInfinity;
        var y1 = double.NegativeInfinity;
        foreach (var p in points)
        {
            x0 = Math.Min(x0, p.X);
            x1 = Math.Max(x1, p.X);
            y0 = Math.Min(y0, p.Y);
            y1 = Math.Max(y1, p.Y);
        }

        return (x0, x1, y0, y1);
    }

    /// <summary>
    /// Counterclockwise when x0 &lt; x1 and y0 &lt; y1.
    /// </summary>
    public static (double X, double Y)[] Rect(double x0, double y0, double x1, double y1)
    {
        return [(x0, y0), (x1, y0), (x1, y1), (x0, y1)];
    }

    /// <summary>
    /// Stem dimensions read by StemPath; Taper and Root at or below 1e-9 switch off the shoulder
    /// and the root fillets.
    /// </summary>
    public sealed record Stem(double L, double W, double Taper, double Tip, double Root)
    {
        /// <summary>
        /// Half of the baseline span the stem occupies, root fillets included.
        /// </summary>
        public double RootHalf => W / 2 + Root;
    }
}
