using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.FlowerFrogParameterResolver;

namespace TorviNia.Geometry.Templates.FlowerFrog;

/// <summary>
/// Shape, signed-distance and boundary-extremum primitives for the flower-frog
/// template. Coordinates are template-local (template center = origin, Y up).
/// Circles and rotated rounded rectangles are supported; signed distances are
/// negative inside a shape.
/// </summary>
public static class FlowerFrogShapes
{
    private const double E = 1e-7;

    // ------------------------------------------------- profiles / polylines

    public static FlowerFrogShape Circle(double cx, double cy, double r) => new FlowerFrogShape('c', cx, cy, r, 0, 0, 0);

    public static FlowerFrogShape RoundRect(double cx, double cy, double hx, double hy, double r, double a = 0)
    {
        // The corner radius is clamped to [0, min(hx, hy)]. For example, hx = 5, hy = 3, r = 4
        // gives 3.
        double rr = Math.Max(0, Math.Min(r, Math.Min(hx, hy)));
        return new FlowerFrogShape('r', cx, cy, rr, hx, hy, a);
    }

    /// <summary>The template's size-key shape; diameter → inscribed radius / half-side.</summary>
    public static FlowerFrogShape Of(string shape, double cx, double cy, double d, double r, double a = 0)
        => shape == "square" ? RoundRect(cx, cy, d / 2, d / 2, r, a) : Circle(cx, cy, d / 2);

    /// <summary>The inward-offset (by <paramref name="d"/>) of <paramref name="s"/>, null if it vanishes.</summary>
    public static FlowerFrogShape? Offset(FlowerFrogShape s, double d)
    {
        if (s.IsCircle)
            return s.R - d > 0 ? Circle(s.Cx, s.Cy, s.R - d) : null;
        double hx = s.Hx - d, hy = s.Hy - d;
        // An offset that reaches either half-extent leaves no shape.
        if (hx <= 0 || hy <= 0)
            return null;
        // The corner radius shrinks with the offset and stops at 0, so a sharp corner stays sharp.
        return RoundRect(s.Cx, s.Cy, hx, hy, Math.Max(0, s.R - d), s.A);
    }

    private static (double X, double Y) ToLocal(FlowerFrogShape s, double x, double y)
    {
        double dx = x - s.Cx, dy = y - s.Cy;
        if (s.A == 0)
            return (dx, dy);
        // Rotating by -A undoes the shape's rotation. ToWorld applies +A, so the two are inverses.
        double c = Math.Cos(-s.A), sn = Math.Sin(-s.A);
        return (dx * c - dy * sn, dx * sn + dy * c);
    }

    private static (double X, double Y) ToWorld(FlowerFrogShape s, double x, double y)
    {
        if (s.A == 0)
            return (x + s.Cx, y + s.Cy);
        double c = Math.Cos(s.A), sn = Math.Sin(s.A);
        return (x * c - y * sn + s.Cx, x * sn + y * c + s.Cy);
    }

    /// <summary>
    /// Signed distance to the inside of a centered, r-corner-rounded rectangle.
    /// Positive inside, negative outside.
    /// </summary>
    public static double SdRoundRectInside(double x, double y, double hw, double hd, double r)
    {
        r = Math.Max(0, Math.Min(r, Math.Min(hw, hd)));
        // Distances are measured from the inner rectangle that the corner circles are centred on.
        // For hw = hd = 5, r = 1 at the origin, qx = qy = -4 and the result is 5.
        double qx = Math.Abs(x) - (hw - r), qy = Math.Abs(y) - (hd - r);
        double outside = Math.Sqrt(Math.Pow(Math.Max(qx, 0), 2) + Math.Pow(Math.Max(qy, 0), 2));
        double inside = Math.Min(Math.Max(qx, qy), 0);
        return -(outside + inside - r);
    }

    /// <summary>Signed distance to the profile of <paramref name="s"/>; negative inside.</summary>
    public static double Sd(FlowerFrogShape s, double x, double y)
    {
        if (s.IsCircle)
            return Math.Sqrt((x - s.Cx) * (x - s.Cx) + (y - s.Cy) * (y - s.Cy)) - s.R;
        var (lx, ly) = ToLocal(s, x, y);
        return -SdRoundRectInside(lx, ly, s.Hx, s.Hy, s.R);
    }

    private readonly record struct Piece(bool Arc, (double, double) A, (double, double) B, double Cx, double Cy, double R, double T0, double T1);

    /// <summary>The exact piecewise-smooth boundary, in world coordinates.</summary>
    private static List<Piece> Pieces(FlowerFrogShape s)
    {
        var list = new List<Piece>();
        if (s.IsCircle)
        {
            list.Add(new Piece(true, default, default, s.Cx, s.Cy, s.R, 0, 2 * Math.PI));
            return list;
        }
        double c1 = s.Hx - s.R, c2 = s.Hy - s.R, r = s.R;
        void Seg((double, double) a, (double, double) b)
        {
            // Edges that vanish, such as when the corner radius equals a half-extent, are skipped.
            if (Math.Sqrt((a.Item1 - b.Item1) * (a.Item1 - b.Item1) + (a.Item2 - b.Item2) * (a.Item2 - b.Item2)) > 1e-12)
                list.Add(new Piece(false, ToWorld(s, a.Item1, a.Item2), ToWorld(s, b.Item1, b.Item2), 0, 0, 0, 0, 0));
        }
        Seg((-c1, -s.Hy), (c1, -s.Hy));
        Seg((s.Hx, -c2), (s.Hx, c2));
        Seg((c1, s.Hy), (-c1, s.Hy));
        Seg((-s.Hx, c2), (-s.Hx, -c2));
        // A sharp corner contributes no arc; the adjacent edges meet at the vertex.
        if (r > 1e-12)
        {
            (double Cx, double Cy, double T0)[] arcs = {
                (c1, -c2, -Math.PI / 2), (c1, c2, 0), (-c1, c2, Math.PI / 2), (-c1, -c2, Math.PI),
            };
            foreach (var (acx, acy, t0) in arcs)
            {
                var (cx, cy) = ToWorld(s, acx, acy);
                // Each corner arc spans a quarter turn from its start angle, shifted by the
                // shape's rotation.
                list.Add(new Piece(true, default, default, cx, cy, r, t0 + s.A, t0 + s.A + Math.PI / 2));
            }
        }
        return list;
    }

    /// <summary>
    /// <c>max f over boundary(s)</c> as <c>(f, x, y)</c>: segment endpoints, plus each
    /// arc sampled and refined by golden-section search.
    /// </summary>
    public static (double Best, double X, double Y) BoundaryMax(FlowerFrogShape s, Func<double, double, double> f)
    {
        double best = double.NegativeInfinity, bx = double.NaN, by = double.NaN;
        void Try(double x, double y)
        {
            double v = f(x, y);
            if (v > best)
            {
                best = v;
                bx = x;
                by = y;
            }
        }
        foreach (var p in Pieces(s))
        {
            if (!p.Arc)
            {
                Try(p.A.Item1, p.A.Item2);
                Try(p.B.Item1, p.B.Item2);
                continue;
            }
            // A full circle spans more than π and gets 256 samples. A quarter-turn corner arc gets
            // 64.
            int samples = p.T1 - p.T0 > Math.PI ? 256 : 64;
            int bi = 0;
            double bv = double.NegativeInfinity;
            var ts = new double[samples + 1];
            for (int i = 0; i <= samples; i++)
            {
                double t = p.T0 + (p.T1 - p.T0) * i / samples;
                ts[i] = t;
                var pt = At(p, t);
                double v = f(pt.X, pt.Y);
                if (v > bv)
                {
                    bv = v;
                    bi = i;
                }
            }
            // The search is bracketed between the neighbours of the best sample and clamped at the
            // arc ends. This assumes f has a single peak within two sample steps.
            double lo = ts[Math.Max(0, bi - 1)], hi = ts[Math.Min(samples, bi + 1)];
            double g = (Math.Sqrt(5) - 1) / 2;
            double ta = hi - g * (hi - lo), tb = lo + g * (hi - lo);
            var pa = At(p, ta);
            var pb = At(p, tb);
            double fa = f(pa.X, pa.Y), fb = f(pb.X, pb.Y);
            // Each pass shrinks the bracket by about 0.618. The pass limit bounds the work even if
            // the 1e-13 width is never reached.
            for (int it = 0; it < 90 && hi - lo > 1e-13; it++)
            {
                if (fa > fb)
                {
                    hi = tb;
                    tb = ta;
                    fb = fa;
                    ta = hi - g * (hi - lo);
                    pa = At(p, ta);
                    fa = f(pa.X, pa.Y);
                }
                else
                {
                    lo = ta;
                    ta = tb;
                    fa = fb;
                    tb = lo + g * (hi - lo);
                    pb = At(p, tb);
                    fb = f(pb.X, pb.Y);
                }
            }
            // At an end sample the bracket is one-sided, so the sample itself is kept. Both the
            // refined point and the best sample are offered to Try, so refinement can never lower
            // the result.
            double t0 = (bi == 0 || bi == samples) ? ts[bi] : (lo + hi) / 2;
            var pt1 = At(p, t0);
            Try(pt1.X, pt1.Y);
            var pt2 = At(p, ts[bi]);
            Try(pt2.X, pt2.Y);
        }
        return (best, bx, by);
    }

    private static (double X, double Y) At(Piece p, double t)
        => (p.Cx + p.R * Math.Cos(t), p.Cy + p.R * Math.Sin(t));

    // --------------------------------------------------- pairwise / ring gap

    /// <summary>
    /// The margin by which <paramref name="a"/> lies inside <paramref name="b"/>:
    /// minus the maximum of <paramref name="b"/>'s signed distance over the boundary
    /// of <paramref name="a"/>. Returns <c>(margin, X, Y)</c> at the worst point.
    /// </summary>
    public static (double Gap, double X, double Y) InMargin(FlowerFrogShape a, FlowerFrogShape b)
    {
        if (a.IsCircle && b.IsCircle)
        {
            double d = Math.Sqrt((a.Cx - b.Cx) * (a.Cx - b.Cx) + (a.Cy - b.Cy) * (a.Cy - b.Cy));
            // When the centres coincide, the +x direction is used as the worst-point direction.
            double ux = d > 1e-15 ? (a.Cx - b.Cx) / d : 1, uy = d > 1e-15 ? (a.Cy - b.Cy) / d : 0;
            // For a = r 2 at distance 3 inside b = r 10, the margin is 10 - 3 - 2 = 5.
            return (Dec(b.R - d - a.R), a.Cx + ux * a.R, a.Cy + uy * a.R);
        }
        var (bestNeg, x, y) = BoundaryMax(a, (px, py) => Sd(b, px, py));
        // A positive Sd on a's boundary means that point is outside b, so the margin is its
        // negation.
        return (Dec(-bestNeg), x, y);
    }

    /// <summary>
    /// The cavity form of a circle: the <c>n</c>-gon circumscribing it (apothem
    /// <c>r</c>), so its chords never cut inside the circle.
    /// </summary>
    public static List<(double X, double Y)> Cavity(double cx, double cy, double r, int n = 96)
    {
        // Pushing the vertices out to r / cos(π/n) puts every edge midpoint exactly on the circle,
        // so no chord cuts inside it. For n = 96 and r = 10 the vertices sit at about 10.0054.
        double apothem = r / Math.Cos(Math.PI / n);
        var pts = new List<(double, double)>(n);
        for (int i = 0; i < n; i++)
        {
            double th = 2 * Math.PI * i / n;
            pts.Add((cx + apothem * Math.Cos(th), cy + apothem * Math.Sin(th)));
        }
        return pts;
    }

    /// <summary>Uniform <paramref name="n"/>-gon ring at radius <paramref name="r"/>.</summary>
    public static List<(double X, double Y)> Outline(double cx, double cy, double r, int n = 96)
    {
        var pts = new List<(double, double)>(n);
        for (int i = 0; i < n; i++)
        {
            double th = 2 * Math.PI * i / n;
            pts.Add((cx + r * Math.Cos(th), cy + r * Math.Sin(th)));
        }
        return pts;
    }

    /// <summary>
    /// The discrete profile of <paramref name="s"/>: each corner arc is walked in
    /// twelve steps (a sharp corner is a single vertex) and straight edges join
    /// consecutive arcs. With <paramref name="cavity"/> the arc is replaced by its
    /// circumscribing polyline (see <see cref="Cavity"/>); otherwise the vertices lie
    /// on the arc.
    /// </summary>
    public static List<(double X, double Y)> Polygon(FlowerFrogShape s, bool cavity, int segments = 96)
    {
        if (s.IsCircle)
            return cavity ? Cavity(s.Cx, s.Cy, s.R, segments) : Outline(s.Cx, s.Cy, s.R, segments);
        double c1 = s.Hx - s.R, c2 = s.Hy - s.R, r = s.R;
        int q = 12;
        double step = (Math.PI / 2) / q;
        var local = new List<(double X, double Y)>();
        (double Cx, double Cy, double Towards)[] arcs = {
            (c1, -c2, -Math.PI / 2), (c1, c2, 0), (-c1, c2, Math.PI / 2), (-c1, -c2, Math.PI),
        };
        foreach (var (cx, cy, towards) in arcs)
        {
            // A sharp corner becomes one vertex, and Clean later merges any duplicates.
            if (r <= 1e-12) { local.Add((cx, cy)); continue; }
            if (!cavity)
                for (int i = 0; i <= q; i++)
                {
                    double th = towards + i * step;
                    local.Add((cx + r * Math.Cos(th), cy + r * Math.Sin(th)));
                }
            else
            {
                local.Add((cx + r * Math.Cos(towards), cy + r * Math.Sin(towards)));
                // This is the same circumscribing rule applied per 7.5° arc step. The vertices sit
                // at half-step angles and the two extra points are the tangent points at the arc
                // ends, so the straight edges stay flush with the arc.
                double circum = r / Math.Cos(step / 2);
                for (int i = 1; i <= q; i++)
                {
                    double th = towards + (i - 0.5) * step;
                    local.Add((cx + circum * Math.Cos(th), cy + circum * Math.Sin(th)));
                }
                local.Add((cx + r * Math.Cos(towards + Math.PI / 2), cy + r * Math.Sin(towards + Math.PI / 2)));
            }
        }
        var world = local.Select(p => ToWorld(s, p.X, p.Y)).ToList();
        return Clean(world);
    }

    /// <summary>Drop repeated points, a closing duplicate and collinear vertices
    /// where the outline doubles back on itself.</summary>
    private static List<(double X, double Y)> Clean(List<(double X, double Y)> p)
    {
        var o = new List<(double, double)>();
        foreach (var pt in p)
            if (o.Count == 0 || Math.Sqrt((pt.X - o[^1].Item1) * (pt.X - o[^1].Item1) + (pt.Y - o[^1].Item2) * (pt.Y - o[^1].Item2)) > 1e-9)
                o.Add(pt);
        // The closing point is dropped when it repeats the first, so the ring is stored open.
        while (o.Count > 1 && Math.Sqrt((o[0].Item1 - o[^1].Item1) * (o[0].Item1 - o[^1].Item1) + (o[0].Item2 - o[^1].Item2) * (o[0].Item2 - o[^1].Item2)) <= 1e-9)
            o.RemoveAt(o.Count - 1);
        // remove collinear vertices where the direction reverses
        int i = 0;
        // At least three points are always kept. The guard bounds the walk even if removals keep
        // re-triggering.
        for (int guard = 0; o.Count > 3 && i < o.Count && guard++ < 100000; )
        {
            var a = o[(i + o.Count - 1) % o.Count];
            var b = o[i];
            var c = o[(i + 1) % o.Count];
            double cross = (b.Item1 - a.Item1) * (c.Item2 - b.Item2) - (b.Item2 - a.Item2) * (c.Item1 - b.Item1);
            double dot = (b.Item1 - a.Item1) * (c.Item1 - b.Item1) + (b.Item2 - a.Item2) * (c.Item2 - b.Item2);
            // Only reversals are removed; collinear vertices that continue forward stay.
            if (Math.Abs(cross) < 1e-12 && dot < 0)
            {
                o.RemoveAt(i);
                // Removing a vertex changes its predecessor's neighbour, so the predecessor is
                // checked again.
                i = Math.Max(0, i - 1);
            }
            else
                i++;
        }
        return o;
    }

    /// <summary>
    /// Radial over-shoot of a 96-gon circumscribing a circle of radius
    /// <paramref name="r"/> from that circle; 0 for a non-positive radius.
    /// </summary>
    public static double DiscretizationDeviation(double r)
        => r <= 0 ? 0 : r * (1 / Math.Cos(Math.PI / 96) - 1);

    // ------------------------------------------------------ box predicates

    /// <summary>Signed distance to an axis-aligned box (negative inside).</summary>
    public static double SdBox(FlowerFrogBox b, double x, double y)
    {
        double dx = Math.Max(Math.Max(b.X0 - x, 0), x - b.X1);
        double dy = Math.Max(Math.Max(b.Y0 - y, 0), y - b.Y1);
        if (dx > 0 || dy > 0)
            return Math.Sqrt(dx * dx + dy * dy);
        // Inside the box, the depth is the distance to the nearest side.
        return -Math.Min(Math.Min(x - b.X0, b.X1 - x), Math.Min(y - b.Y0, b.Y1 - y));
    }

    private static double SegmentMin((double, double) a, (double, double) b, Func<double, double, double> f)
    {
        double lo = 0, hi = 1, g = (Math.Sqrt(5) - 1) / 2;
        double ta = hi - g * (hi - lo), tb = lo + g * (hi - lo);
        var pa = (a.Item1 + (b.Item1 - a.Item1) * ta, a.Item2 + (b.Item2 - a.Item2) * ta);
        var pb = (a.Item1 + (b.Item1 - a.Item1) * tb, a.Item2 + (b.Item2 - a.Item2) * tb);
        double fa = f(pa.Item1, pa.Item2), fb = f(pb.Item1, pb.Item2);
        for (int it = 0; it < 80; it++)
        {
            if (fa < fb)
            {
                hi = tb;
                tb = ta;
                fb = fa;
                ta = hi - g * (hi - lo);
                pa = (a.Item1 + (b.Item1 - a.Item1) * ta, a.Item2 + (b.Item2 - a.Item2) * ta);
                fa = f(pa.Item1, pa.Item2);
            }
            else
            {
                lo = ta;
                ta = tb;
                fa = fb;
                tb = lo + g * (hi - lo);
                pb = (a.Item1 + (b.Item1 - a.Item1) * tb, a.Item2 + (b.Item2 - a.Item2) * tb);
                fb = f(pb.Item1, pb.Item2);
            }
        }
        var pm = (a.Item1 + (b.Item1 - a.Item1) * (lo + hi) / 2, a.Item2 + (b.Item2 - a.Item2) * (lo + hi) / 2);
        // The endpoints are compared too, because the golden-section search can miss a minimum at
        // t = 0 or t = 1.
        return Math.Min(Math.Min(f(a.Item1, a.Item2), f(b.Item1, b.Item2)), f(pm.Item1, pm.Item2));
    }

    /// <summary>Min of the profile's Sd on the box's 4 edges (+centre if interior).</summary>
    public static double MinSdOn(FlowerFrogShape s, FlowerFrogBox b)
    {
        // An unrotated profile's distance never decreases as |x| or |y| from its centre grows.
        // Clamping the centre into the box therefore gives the box point with the smallest
        // distance, including points in the box interior.
        if (s.A == 0)
            return Sd(s, Math.Min(Math.Max(s.Cx, b.X0), b.X1), Math.Min(Math.Max(s.Cy, b.Y0), b.Y1));
        var corners = new[] { (b.X0, b.Y0), (b.X1, b.Y0), (b.X1, b.Y1), (b.X0, b.Y1) };
        double bests = double.PositiveInfinity;
        for (int i = 0; i < 4; i++)
            bests = Math.Min(bests, SegmentMin(corners[i], corners[(i + 1) % 4], (x, y) => Sd(s, x, y)));
        // For a rotated profile only the edges are searched. A box containing the centre also
        // holds the deepest point, so the centre is checked too.
        if (s.Cx > b.X0 && s.Cx < b.X1 && s.Cy > b.Y0 && s.Cy < b.Y1)
            bests = Math.Min(bests, Sd(s, s.Cx, s.Cy));
        return bests;
    }

    /// <summary>Max of the profile's Sd on the box's 4 corners (a convex field's max is at a corner).</summary>
    public static double MaxSdOn(FlowerFrogShape s, FlowerFrogBox b)
        => Math.Max(Math.Max(Sd(s, b.X0, b.Y0), Sd(s, b.X1, b.Y0)), Math.Max(Sd(s, b.X1, b.Y1), Sd(s, b.X0, b.Y1)));

    /// <summary>
    /// Relation of <paramref name="b"/> to the ring between outer profile
    /// <paramref name="o"/> and inner profile <paramref name="i"/>:
    /// <c>cavity</c> (inside the inner profile), <c>out</c> (outside the outer one),
    /// <c>cover</c> (spans the whole outer profile) or <c>part</c>, with the signed
    /// distance capped at half the ring width, and <c>Ambiguous</c> when a rounded
    /// rectangle's cap is reached.
    /// </summary>
    public static FlowerFrogBoxRelation BoxRing(FlowerFrogBox b, FlowerFrogShape o, FlowerFrogShape i)
    {
        // The box lies wholly inside the inner profile only if its worst corner does. That is why
        // the maximum over the corners is used.
        double innerMax = MaxSdOn(i, b);
        if (innerMax <= 0)
        {
            double depth = -innerMax;
            return new FlowerFrogBoxRelation(Dec(depth), "cavity", false);
        }
        double outerMin = MinSdOn(o, b);
        if (outerMin >= 0)
            return new FlowerFrogBoxRelation(Dec(outerMin), "out", false);
        // The ring width is taken along x only, from the circle radii or the x half-extents.
        double inset = o.IsCircle ? (o.R - i.R) : (o.Hx - i.Hx);
        // Depth into the ring never exceeds half its width. That is the farthest a point can be
        // from both profiles.
        double surface = Math.Min(Math.Min(-outerMin, innerMax), inset / 2);
        // A rounded rectangle whose corner radius is below the ring width has a wall that is not
        // uniformly thick. When the cap is reached, the capped surface value may not reflect the
        // true depth.
        bool ambiguous = !o.IsCircle && o.R < inset - 1e-12 && surface >= inset / 2 - 1e-12;
        double s0 = o.IsCircle ? o.R : o.Hx;
        double s1 = o.IsCircle ? o.R : o.Hy;
        // Cover is tested against the outer profile's unrotated bounding extents.
        bool covers = b.X0 <= o.Cx - s0 && b.X1 >= o.Cx + s0 && b.Y0 <= o.Cy - s1 && b.Y1 >= o.Cy + s1;
        return new FlowerFrogBoxRelation(Dec(-surface), covers ? "cover" : "part", ambiguous);
    }

    /// <summary>
    /// <c>(Surface, Kind, Hole)</c> for a rule box: <c>hole</c> with the hole's name
    /// when a hole circle contains all four corners (margin to the circle), else
    /// <c>outP</c> with the distance when the box lies outside the plate, else
    /// <c>body</c> with no distance.
    /// </summary>
    public static (double? Gap, string Relation, string Hole) BoxBody(
        FlowerFrogBox b, FlowerFrogShape plate, IReadOnlyList<(string Name, double Hx, double Hy, double R)> holes)
    {
        var corners = new[] { (b.X0, b.Y0), (b.X1, b.Y0), (b.X1, b.Y1), (b.X0, b.Y1) };
        foreach (var (name, hx, hy, r) in holes)
        {
            double dMax = corners.Max(p => Math.Sqrt((p.Item1 - hx) * (p.Item1 - hx) + (p.Item2 - hy) * (p.Item2 - hy)));
            // The first hole in list order that holds all four corners wins.
            if (dMax <= r)
                return (Dec(r - dMax), "hole", name);
        }
        double surface = MinSdOn(plate, b);
        // A box touching the plate edge (surface 0) counts as outside.
        if (surface >= 0)
            return (Dec(surface), "outP", null);
        return (null, "body", null);
    }

    /// <summary>
    /// True when the box reaches deeper than <paramref name="tol"/> into the plate and
    /// no positioning-hole circle (widened by <paramref name="tol"/>) contains all four corners.
    /// </summary>
    public static bool BoxBodyDeep(
        FlowerFrogBox b, FlowerFrogShape plate, IReadOnlyList<(string Name, double Hx, double Hy, double R)> holes, double tol)
    {
        // A box reaching no deeper than tol into the plate is never flagged.
        if (MinSdOn(plate, b) >= -tol)
            return false;
        var corners = new[] { (b.X0, b.Y0), (b.X1, b.Y0), (b.X1, b.Y1), (b.X0, b.Y1) };
        // tol widens every hole, so a corner up to tol beyond a hole's radius still counts as
        // inside it.
        return !holes.Any(h => corners.All(q => Math.Sqrt((q.Item1 - h.Hx) * (q.Item1 - h.Hx) + (q.Item2 - h.Hy) * (q.Item2 - h.Hy)) <= h.R + tol));
    }

    /// <summary>
    /// <c>(Gap, Stopped, OnPlate)</c> for a point with clearance radius <paramref name="r"/>:
    /// inside <paramref name="inner"/> the gap is the depth minus <paramref name="r"/>
    /// (<c>Stopped</c> set); otherwise it is the larger of the distance to
    /// <paramref name="outer"/> and the distance outside <paramref name="inner"/>, minus
    /// <paramref name="r"/>, with <c>OnPlate</c> set when the point is not inside the outer profile.
    /// </summary>
    public static (double G, bool On, bool Outs) WallGap(
        FlowerFrogShape inner, FlowerFrogShape? outer, double x, double y, double r)
    {
        double dIn = Sd(inner, x, y);
        if (dIn < 0)
        {
            double depth = -dIn;
            return (Dec(depth - r), true, false);
        }
        // With no outer profile, dOut is infinite, so the gap is infinite and OnPlate is set.
        double dOut = outer == null ? double.PositiveInfinity : Sd(outer, x, y);
        double gap = Math.Max(dOut, -dIn);
        double clearance = gap - r;
        // A point exactly on the outer profile counts as on the plate.
        return (Dec(clearance), false, dOut >= 0);
    }
}
