/*
 * Evaluates 2D primitives (circle, horizontal capsule, round rectangle, oriented rectangle,
 * polygon rings, and differences of two primitives) and measures a domain built from a set of
 * positive primitives minus a set of negative ones. PrimElements turns each primitive into
 * boundary segments and arcs. CrossParams splits an element wherever other elements cross it.
 * Nearest, Chord and Face then test a point at or beside the midpoint of each piece with InDomain,
 * so only pieces on the real domain boundary, or inside the domain, count. NeckAt builds on Chord
 * and Face by sweeping a strip along a segment. PrimRings and the closing polygon helpers produce
 * and measure plain vertex rings.
 */
using static System.Linq.Enumerable;

namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>
/// Primitive evaluation, element decomposition, outline rings, and boundary measurement
/// (analytic segment/arc intersection).
/// </summary>
public static class HolidayPendantDomain
{
    /// <summary>
    /// Shared tolerance for parameter margins, zero-length guards and near-parallel or tangent
    /// cases.
    /// </summary>
    const double GEps = 1e-12;
    /// <summary>
    /// C# % keeps the dividend's sign, so a negative remainder is lifted by one turn: -π/2 becomes
    /// 3π/2, and the result lies in [0, Tau).
    /// </summary>
    static double NormA(double t) { t %= Math.Tau; return t < 0 ? t + Math.Tau : t; }
    /// <summary>
    /// Measures t's counterclockwise offset from a0 against the arc's span. A zero span counts as a
    /// full circle, so an arc from 0 to Tau covers every angle. Example: a0=π/2, a1=3π/2, t=π gives
    /// d=π/2 ≤ π, inside; t=0 gives d=3π/2, outside.
    /// </summary>
    static bool InArc(double t, double a0, double a1) { var d = NormA(t - a0); var span = NormA(a1 - a0); if (span == 0) span = Math.Tau; return d <= span + GEps; }

    /// <summary>
    /// Builds the rectangle's local frame: the axis length from P0 to P1, unit axis U, V as U
    /// turned +90°, and half of W.
    /// </summary>
    static (double Len, (double X, double Y) U, (double X, double Y) V, double Wh) RectFrame(HolidayPendantPrim q)
    {
        var ux = q.P1.X - q.P0.X; var uy = q.P1.Y - q.P0.Y;
        var len = Math.Sqrt(ux * ux + uy * uy);
        // A zero-length axis uses GEps to avoid dividing by zero; U and V then come out as (0,0),
        // so every corner collapses onto P0.
        if (len == 0) len = GEps;
        var u = (ux / len, uy / len);
        return (len, u, (-u.Item2, u.Item1), q.W / 2);
    }
    /// <summary>
    /// Corners in frame order. Example: P0=(0,0), P1=(4,0), W=2 gives (0,-1), (4,-1), (4,1), (0,1).
    /// </summary>
    public static (double X, double Y)[] RectPoints(HolidayPendantPrim q)
    {
        var f = RectFrame(q);
        (double X, double Y) P(double s, double t) => (q.P0.X + f.U.X * s + f.V.X * t, q.P0.Y + f.U.Y * s + f.V.Y * t);
        return [P(0, -f.Wh), P(f.Len, -f.Wh), P(f.Len, f.Wh), P(0, f.Wh)];
    }

    /// <summary>VectorBool-style signed distance to a (rotatable) round rectangle; positive inside.</summary>
    public static double SignedRoundRect(double x, double y, double cx, double cy, double hw, double hd, double r)
    {
        // Clamps the corner radius to [0, min(hw, hd)] so the straight half-extents hw-r and hd-r
        // never go negative.
        r = Math.Max(0, Math.Min(r, Math.Min(hw, hd)));
        var dx = Math.Abs(x - cx) - (hw - r); var dy = Math.Abs(y - cy) - (hd - r);
        // Rounded-box distance (outside part plus the negative inside part, minus r), negated so
        // inside is positive. Example: centre (0,0), hw=hd=2, r=0, point (0,0): dx=dy=-2, giving
        // -2 before negation and 2 after.
        return -(Math.Sqrt(Math.Pow(Math.Max(dx, 0), 2) + Math.Pow(Math.Max(dy, 0), 2)) + Math.Min(Math.Max(dx, dy), 0) - r);
    }

    /// <summary>
    /// Signed distance with negative inside, the opposite sign to SignedRoundRect, hence the
    /// negation for RoundRect. Poly and Diff have no closed form here and return null; PrimIn
    /// handles them separately.
    /// </summary>
    public static double? PrimSd(HolidayPendantPrim q, (double X, double Y) p)
    {
        var dx = p.X - q.Cx; var dy = p.Y - q.Cy;
        switch (q.Kind)
        {
            case HolidayPendantPrimKind.Circle: return Math.Sqrt(dx * dx + dy * dy) - q.R;
            case HolidayPendantPrimKind.Capsule:
                // The capsule runs along x with half-length A; ex is the x overshoot past a
                // segment end. Example: A=3, R=1, p=(5,0) gives ex=2 and distance 1.
                var ex = Math.Max(Math.Abs(dx) - q.A, 0);
                return Math.Sqrt(ex * ex + dy * dy) - q.R;
            case HolidayPendantPrimKind.RoundRect: return -SignedRoundRect(p.X, p.Y, q.Cx, q.Cy, q.Hw, q.Hh, q.R);
            // Projects p onto the rectangle frame. dl is the distance past either end and dh the
            // distance past either side. Example: P0=(0,0), P1=(4,0), W=2, p=(2,0) gives dl=-2,
            // dh=-1 and distance -1.
            case HolidayPendantPrimKind.Rect:
                var f = RectFrame(q);
                var pu = (p.X - q.P0.X) * f.U.Item1 + (p.Y - q.P0.Y) * f.U.Item2;
                var pv = (p.X - q.P0.X) * f.V.Item1 + (p.Y - q.P0.Y) * f.V.Item2;
                var dl = Math.Max(-pu, pu - f.Len); var dh = Math.Abs(pv) - f.Wh;
                return Math.Sqrt(Math.Pow(Math.Max(dl, 0), 2) + Math.Pow(Math.Max(dh, 0), 2)) + Math.Min(Math.Max(dl, dh), 0);
            case HolidayPendantPrimKind.Poly:
            case HolidayPendantPrimKind.Diff:
            default: return null;
        }
    }

    /// <summary>
    /// Casts a ray toward +x and counts edge crossings across all rings together, adding +1 for
    /// upward edges and -1 for downward ones. The half-open Y test counts a shared vertex once and
    /// ensures a.Y ≠ b.Y before the division.
    /// </summary>
    static (int Wind, int Crossings) WindAt(IReadOnlyList<(double X, double Y)[]> rings, (double X, double Y) p)
    {
        int w = 0, c = 0;
        foreach (var ring in rings)
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                var a = ring[j]; var b = ring[i];
                if ((a.Y <= p.Y) != (b.Y <= p.Y) && a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y) > p.X)
                { c++; w += b.Y > a.Y ? 1 : -1; }
            }
        return (w, c);
    }

    public static bool PrimIn(HolidayPendantPrim q, (double X, double Y) p)
    {
        switch (q.Kind)
        {
            // A point is inside a difference when it is in DiffA and outside DiffB.
            case HolidayPendantPrimKind.Diff: return PrimIn(q.DiffA!, p) && !PrimIn(q.DiffB!, p);
            case HolidayPendantPrimKind.Poly:
                var (w, nc) = WindAt(q.Rings!, p);
                // NonZero selects the winding rule, otherwise even-odd. Example: two nested rings
                // with the same direction give winding 2 and 2 crossings, so inside under nonzero
                // and outside under even-odd.
                return q.NonZero ? w != 0 : (nc & 1) == 1;
            // The test is strict, so a point exactly on the boundary (distance 0) counts as
            // outside, and a null distance gives false.
            default: { var d = PrimSd(q, p); return d.HasValue && d.Value < 0; }
        }
    }

    /// <summary>Totally ordered element decomposition with fixed deterministic traversal (required for reproducible float queries).</summary>
    public static List<HolidayPendantElement> PrimElements(HolidayPendantPrim q, bool neg = false, HolidayPendantPrim? src = null, char part = ' ')
    {
        // src keeps the top-level primitive on every element. Diff recursion passes the same neg
        // and src and tags children 'a' or 'b' in part.
        src ??= q; var els = new List<HolidayPendantElement>();
        void Arc(double cx, double cy, double r, double t0, double t1) => els.Add(new HolidayPendantElement(true, default, default, (cx, cy), r, t0, t1, src, neg, part));
        void Seg((double X, double Y) a, (double X, double Y) b) => els.Add(new HolidayPendantElement(false, a, b, default, 0, 0, 0, src, neg, part));
        switch (q.Kind)
        {
            case HolidayPendantPrimKind.Circle: Arc(q.Cx, q.Cy, q.R, 0, Math.Tau); break;
            case HolidayPendantPrimKind.Capsule:
                // Capsule boundary order: bottom edge left to right, right cap, top edge right to
                // left, left cap, which is counterclockwise with y up.
                Seg((q.Cx - q.A, q.Cy - q.R), (q.Cx + q.A, q.Cy - q.R)); Arc(q.Cx + q.A, q.Cy, q.R, -Math.PI / 2, Math.PI / 2);
                Seg((q.Cx + q.A, q.Cy + q.R), (q.Cx - q.A, q.Cy + q.R)); Arc(q.Cx - q.A, q.Cy, q.R, Math.PI / 2, 3 * Math.PI / 2);
                break;
            case HolidayPendantPrimKind.RoundRect:
                {
                    // ax and ay are the straight half-extents. When R equals Hw or Hh, the
                    // matching edges have zero length and are dropped by the final filter.
                    var ax = q.Hw - q.R; var ay = q.Hh - q.R; var r = q.R; var cx = q.Cx; var cy = q.Cy;
                    Seg((cx - ax, cy - q.Hh), (cx + ax, cy - q.Hh)); if (r > 0) Arc(cx + ax, cy - ay, r, -Math.PI / 2, 0);
                    Seg((cx + q.Hw, cy - ay), (cx + q.Hw, cy + ay));   if (r > 0) Arc(cx + ax, cy + ay, r, 0, Math.PI / 2);
                    Seg((cx + ax, cy + q.Hh), (cx - ax, cy + q.Hh));   if (r > 0) Arc(cx - ax, cy + ay, r, Math.PI / 2, Math.PI);
                    Seg((cx - q.Hw, cy + ay), (cx - q.Hw, cy - ay)); if (r > 0) Arc(cx - ax, cy - ay, r, Math.PI, 3 * Math.PI / 2);
                    break;
                }
            case HolidayPendantPrimKind.Rect:
                {
                    var c = RectPoints(q);
                    for (int i = 0; i < 4; i++) Seg(c[i], c[(i + 1) % 4]);
                    break;
                }
            case HolidayPendantPrimKind.Poly:
                foreach (var ring in q.Rings!)
                    for (int i = 0; i < ring.Length; i++) Seg(ring[i], ring[(i + 1) % ring.Length]);
                break;
            case HolidayPendantPrimKind.Diff:
                // Diff returns early because each child list has already passed through the length
                // filter in its own call.
                els.AddRange(PrimElements(q.DiffA!, neg, src, 'a'));
                els.AddRange(PrimElements(q.DiffB!, neg, src, 'b'));
                return els;
        }
        // Segments of length up to GEps are dropped so later crossing tests never divide by a zero
        // length; arcs are always kept.
        return [.. els.Where(x => x.Arc || Math.Sqrt(Math.Pow(x.B.X - x.A.X, 2) + Math.Pow(x.B.Y - x.A.Y, 2)) > GEps)];
    }

    // ----------------------------------------------------------------------------------------- rings

    static (double X, double Y)[] Ngon(double cx, double cy, double r, bool outward, int n)
    {
        // With outward, the vertex radius is r/cos(π/n), so the edges are tangent to the circle
        // and the polygon encloses it. For n=96 that factor is about 1.000536. Otherwise the
        // vertices lie on the circle.
        var rr = outward ? r / Math.Cos(Math.PI / n) : r;
        var p = new (double X, double Y)[n];
        for (int i = 0; i < n; i++) { var a = Math.Tau * i / n; p[i] = (cx + rr * Math.Cos(a), cy + rr * Math.Sin(a)); }
        return p;
    }
    /// <summary>
    /// Returns n+1 points including both endpoints, so neighbouring arcs can share a point that
    /// Clean later removes.
    /// </summary>
    static List<(double, double)> ArcPoints(double cx, double cy, double r, double t0, double t1, int n)
    {
        var p = new List<(double, double)>(n + 1);
        for (int i = 0; i <= n; i++) { var t = t0 + (t1 - t0) * i / n; p.Add((cx + r * Math.Cos(t), cy + r * Math.Sin(t))); }
        return p;
    }
    /// <summary>
    /// Tidies a ring in three passes: drop near-duplicate neighbours (1e-9), drop trailing points
    /// equal to the first, then remove collinear back-tracking vertices.
    /// </summary>
    public static (double X, double Y)[] Clean(IEnumerable<(double X, double Y)> points)
    {
        var p = new List<(double X, double Y)>();
        foreach (var q in points)
            if (p.Count == 0 || Math.Sqrt(Math.Pow(q.X - p[^1].X, 2) + Math.Pow(q.Y - p[^1].Y, 2)) > 1e-9) p.Add(q);
        while (p.Count > 1 && Math.Sqrt(Math.Pow(p[0].X - p[^1].X, 2) + Math.Pow(p[0].Y - p[^1].Y, 2)) <= 1e-9) p.RemoveAt(p.Count - 1);
        // Removal only runs while more than three points remain. After a removal, i steps back so
        // the new corner at the previous vertex is checked again.
        for (int i = 0; p.Count > 3 && i < p.Count;)
        {
            var a = p[(i + p.Count - 1) % p.Count]; var b = p[i]; var c = p[(i + 1) % p.Count];
            var cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
            var dot = (b.X - a.X) * (c.X - b.X) + (b.Y - a.Y) * (c.Y - b.Y);
            // A zero cross with a negative dot means b reverses direction, forming a spike.
            // Example: a=(0,0), b=(2,0), c=(1,0) gives cross 0 and dot -2, so b is removed.
            // Straight-through collinear points have a positive dot and stay.
            if (Math.Abs(cross) < GEps && dot < 0) { p.RemoveAt(i); i = Math.Max(0, i - 1); }
            else i++;
        }
        return [.. p];
    }

    /// <summary>
    /// asVoid selects the circumscribed circle polygon, so a ring meant to cut a hole covers the
    /// whole circle.
    /// </summary>
    public static List<(double X, double Y)[]> PrimRings(HolidayPendantPrim q, bool asVoid)
    {
        const int N = 96;
        switch (q.Kind)
        {
            case HolidayPendantPrimKind.Circle: return [Ngon(q.Cx, q.Cy, q.R, asVoid, N)];
            case HolidayPendantPrimKind.Capsule:
                {
                    // Each capsule cap gets 49 points; with A=0 the caps meet at shared points,
                    // which Clean removes.
                    var pts = ArcPoints(q.Cx + q.A, q.Cy, q.R, -Math.PI / 2, Math.PI / 2, N / 2);
                    pts.AddRange(ArcPoints(q.Cx - q.A, q.Cy, q.R, Math.PI / 2, 3 * Math.PI / 2, N / 2));
                    return [Clean(pts)];
                }
            case HolidayPendantPrimKind.RoundRect:
                {
                    var cx = q.Cx; var cy = q.Cy; var ax = q.Hw - q.R; var ay = q.Hh - q.R; var r = q.R;
                    // With no rounding the result is a plain four-corner box; otherwise each
                    // corner arc gives 13 points.
                    if (r <= 0) return [[(cx - q.Hw, cy - q.Hh), (cx + q.Hw, cy - q.Hh), (cx + q.Hw, cy + q.Hh), (cx - q.Hw, cy + q.Hh)]];
                    const int per = 12; var pts = ArcPoints(cx + ax, cy - ay, r, -Math.PI / 2, 0, per);
                    pts.AddRange(ArcPoints(cx + ax, cy + ay, r, 0, Math.PI / 2, per));
                    pts.AddRange(ArcPoints(cx - ax, cy + ay, r, Math.PI / 2, Math.PI, per));
                    pts.AddRange(ArcPoints(cx - ax, cy - ay, r, Math.PI, 3 * Math.PI / 2, per));
                    return [Clean(pts)];
                }
            case HolidayPendantPrimKind.Rect: return [RectPoints(q)];
            case HolidayPendantPrimKind.Poly: return [.. q.Rings!];
            case HolidayPendantPrimKind.Diff:
                var outer = new List<(double, double)[]>(); outer.AddRange(PrimRings(q.DiffA!, asVoid));
                // DiffB rings use the opposite asVoid flag and reversed vertex order, so they run
                // against DiffA's rings and act as holes.
                outer.AddRange(PrimRings(q.DiffB!, !asVoid).Select(r => r.AsEnumerable().Reverse().ToArray()));
                return outer;
            default: return [];
        }
    }

    // ----------------------------------------------------------------------------------------- predicate + geodesics

    public static (double MinX, double MaxX, double MinY, double MaxY) PrimBox(HolidayPendantPrim q)
    {
        switch (q.Kind)
        {
            // A difference lies inside DiffA, so DiffA's box bounds it.
            case HolidayPendantPrimKind.Diff: return PrimBox(q.DiffA!);
            case HolidayPendantPrimKind.Circle: return (q.Cx - q.R, q.Cx + q.R, q.Cy - q.R, q.Cy + q.R);
            case HolidayPendantPrimKind.Capsule: return (q.Cx - q.A - q.R, q.Cx + q.A + q.R, q.Cy - q.R, q.Cy + q.R);
            case HolidayPendantPrimKind.RoundRect: return (q.Cx - q.Hw, q.Cx + q.Hw, q.Cy - q.Hh, q.Cy + q.Hh);
            default:
                // Rect uses its corners and Poly uses every ring vertex. No points gives an
                // all-zero box.
                var r = q.Kind == HolidayPendantPrimKind.Rect ? RectPoints(q) : q.Rings!.SelectMany(x => x).ToArray();
                return r.Length == 0 ? (0, 0, 0, 0) : (r.Min(p => p.X), r.Max(p => p.X), r.Min(p => p.Y), r.Max(p => p.Y));
        }
    }

    /// <summary>
    /// A point is in the domain when it lies in at least one positive primitive and in no negative
    /// one.
    /// </summary>
    public static bool InDomain(HolidayPendantDomainSet d, (double X, double Y) p)
        => d.Pos.Any(q => PrimIn(q, p)) && !d.Neg.Any(q => PrimIn(q, p));

    /// <summary>
    /// Arcs use an angle parameter; segments use a 0 to 1 parameter from A to B.
    /// </summary>
    static (double X, double Y) ElPt(HolidayPendantElement e, double t) => e.Arc ? (e.C.X + e.R * Math.Cos(t), e.C.Y + e.R * Math.Sin(t))
        : (e.A.X + (e.B.X - e.A.X) * t, e.A.Y + (e.B.Y - e.A.Y) * t);
    /// <summary>
    /// For arcs the normal is the outward radial direction. For segments it is (dy, -dx)
    /// normalized, the direction turned -90°.
    /// </summary>
    static (double X, double Y) ElNorm(HolidayPendantElement e, double t) => e.Arc ? (Math.Cos(t), Math.Sin(t))
        : (((e.B.Y - e.A.Y)), (-(e.B.X - e.A.X))) is var n && Math.Sqrt(n.Item1 * n.Item1 + n.Item2 * n.Item2) is var m ? (n.Item1 / m, n.Item2 / m) : (0, 0);
    /// <summary>
    /// Gives arcs an increasing parameter range from T0 to T0 plus the wrapped span, using a full
    /// turn when the span is zero. Example: T0=π/2, T1=3π/2 gives (π/2, 3π/2); T0=0, T1=Tau gives
    /// (0, Tau).
    /// </summary>
    static (double, double) ElRange(HolidayPendantElement e) => e.Arc ? (e.T0, e.T0 + (NormA(e.T1 - e.T0) is var sp && sp != 0 ? sp : Math.Tau)) : (0, 1);
    /// <summary>
    /// Gives the inverse of ElPt, unclamped. For segments it is the projection parameter. For arcs,
    /// the atan2 angle is lifted by whole turns until it reaches the range start. Example: range
    /// (π/2, 3π/2) and a point at angle -π/2 give 3π/2. Results can fall outside the range, and
    /// callers filter them.
    /// </summary>
    static double ElParam(HolidayPendantElement e, (double X, double Y) p)
    {
        if (!e.Arc) { var dx = e.B.X - e.A.X; var dy = e.B.Y - e.A.Y; return ((p.X - e.A.X) * dx + (p.Y - e.A.Y) * dy) / (dx * dx + dy * dy); }
        var a = Math.Atan2(p.Y - e.C.Y, p.X - e.C.X); var t0 = ElRange(e).Item1;
        while (a < t0 - GEps) a += Math.Tau; return a;
    }
    static double Dist((double X, double Y) a, (double X, double Y) b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    public static double DistToSeg((double X, double Y) p, (double X, double Y) a, (double X, double Y) b)
    {
        var dx = b.X - a.X; var dy = b.Y - a.Y; var len2 = dx * dx + dy * dy;
        // The projection is clamped to the segment; a zero-length segment measures to a.
        var u = len2 > 0 ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2 : 0; u = Math.Max(0, Math.Min(1, u));
        return Math.Sqrt(Math.Pow(p.X - a.X - u * dx, 2) + Math.Pow(p.Y - a.Y - u * dy, 2));
    }

    /// <summary>Closest point on a sub-element and its distance (exact, no sampling).</summary>
    static ((double X, double Y) Pt, double Dist) SubNear(HolidayPendantElement e, double s0, double s1, (double X, double Y) c)
    {
        // Segment case: projects c onto the sub-segment from s0 to s1 and clamps to its ends.
        if (!e.Arc)
        {
            var pa = ElPt(e, s0); var pb = ElPt(e, s1); var dx = pb.X - pa.X; var dy = pb.Y - pa.Y; var len2 = dx * dx + dy * dy;
            var u = len2 > 0 ? ((c.X - pa.X) * dx + (c.Y - pa.Y) * dy) / len2 : 0; u = Math.Max(0, Math.Min(1, u));
            var proj = (pa.X + dx * u, pa.Y + dy * u); return (proj, Dist(c, proj));
        }
        // Arc case: brings c's angle into [s0, s0+Tau]. If that angle falls within s1, the radial
        // projection is nearest; otherwise the nearer sub-arc endpoint is. When c is at the
        // centre, every arc point is equally far, so the endpoint branch is used.
        var t = Math.Atan2(c.Y - e.C.Y, c.X - e.C.X);
        while (t < s0) t += Math.Tau; while (t > s0 + Math.Tau) t -= Math.Tau;
        if (t <= s1 + 1e-15 && Dist(c, e.C) > 0) { var pt = ElPt(e, t); return (pt, Dist(c, pt)); }
        var a0 = ElPt(e, s0); var a1 = ElPt(e, s1); var d0 = Dist(c, a0); var d1 = Dist(c, a1);
        return d0 <= d1 ? (a0, d0) : (a1, d1);
    }

    /// <summary>All crossing parameters of element e with element f, strictly inside e's parameter range.</summary>
    static List<double> CrossParams(HolidayPendantElement e, HolidayPendantElement f)
    {
        // Segment-segment case: u is the parameter on e, v on f, and den is the cross product of
        // their directions.
        var list = new List<double>();
        if (!e.Arc && !f.Arc)
        {
            var a = e.A; var b = (e.B.X - e.A.X, e.B.Y - e.A.Y);
            var c = f.A; var d = (f.B.X - f.A.X, f.B.Y - f.A.Y);
            var den = b.Item1 * d.Item2 - b.Item2 * d.Item1;
            var ac = (c.X - a.X, c.Y - a.Y);
            var lenb = Math.Sqrt(b.Item1 * b.Item1 + b.Item2 * b.Item2); var lend = Math.Sqrt(d.Item1 * d.Item1 + d.Item2 * d.Item2);
            // The parallel test is scaled by both lengths. Collinear overlap reports f's endpoints
            // that fall strictly inside e.
            if (Math.Abs(den) < 1e-14 * lenb * lend)
            {
                // Parallel: report only true collinear overlap.
                if (Math.Abs(ac.Item1 * b.Item2 - ac.Item2 * b.Item1) >= GEps * lenb) return list;
                foreach (var ep in (ReadOnlySpan<(double, double)>)[f.A, f.B])
                {
                    var t = ElParam(e, ep);
                    if (t > GEps && t < 1 - 1e-12) list.Add(t);
                }
                return list;
            }
            // Worked example: e from (0,0) to (2,0) and f from (1,-1) to (1,1) give den=4, u=0.5
            // and v=0.5, so e is cut at its midpoint. u must be strictly interior, while v may
            // touch f's ends.
            var u = (ac.Item1 * d.Item2 - ac.Item2 * d.Item1) / den;
            var v = (ac.Item1 * b.Item2 - ac.Item2 * b.Item1) / den;
            if (u > GEps && u < 1 - 1e-12 && v >= -1e-12 && v <= 1 + 1e-12) list.Add(u);
        }
        else if (!e.Arc && f.Arc)
        {
            // Solves |A + s·b - C|² = R² as a quadratic in s. Example: e from (-2,0) to (2,0) with
            // a unit circle at the origin gives a2=16, b2=-16, c2=3, disc=64, so s=0.25 and
            // s=0.75.
            var b = (e.B.X - e.A.X, e.B.Y - e.A.Y);
            var ac = (e.A.X - f.C.X, e.A.Y - f.C.Y);
            var a2 = b.Item1 * b.Item1 + b.Item2 * b.Item2; var b2 = 2 * (ac.Item1 * b.Item1 + ac.Item2 * b.Item2);
            var c2 = ac.Item1 * ac.Item1 + ac.Item2 * ac.Item2 - f.R * f.R;
            var disc = b2 * b2 - 4 * a2 * c2;
            // A slightly negative discriminant within a scaled tolerance counts as a tangent and
            // is clamped to zero; anything lower means no contact.
            if (disc < -1e-12 * a2 * f.R * f.R) return list; if (disc < 0) disc = 0;
            foreach (var s in (ReadOnlySpan<double>)[(-b2 - Math.Sqrt(disc)) / (2 * a2), (-b2 + Math.Sqrt(disc)) / (2 * a2)])
                if (s > GEps && s < 1 - 1e-12)
                {
                    var pt = ElPt(e, s); var a = Math.Atan2(pt.Y - f.C.Y, pt.X - f.C.X);
                    if (InArc(a, f.T0, f.T1)) list.Add(s);
                }
        }
        else if (e.Arc && !f.Arc)
        {
            // Arc-segment case: reuses the segment-arc solution with roles swapped and turns each
            // hit point into an angle on e. It also adds f's endpoints that lie on e's circle, so
            // a segment ending on the arc still cuts it.
            foreach (var t in CrossParams(f, e))
            {
                var pt = ElPt(f, t);
                list.Add(ElParam(e, pt));
            }
            foreach (var ep in (ReadOnlySpan<(double, double)>)[f.A, f.B])
                if (Math.Abs(Dist(ep, e.C) - e.R) < 1e-10) list.Add(ElParam(e, ep));
            var (t0, t1) = ElRange(e);
            // Keeps only angles strictly inside e's increasing range.
            return [.. list.Where(t => t > t0 + GEps && t < t1 - GEps)];
        }
        else
        {
            var dx = f.C.X - e.C.X; var dy = f.C.Y - e.C.Y; var d = Math.Sqrt(dx * dx + dy * dy);
            // Concentric arcs of equal radius overlap, so f's endpoints become cuts on e.
            if (d < GEps) { if (Math.Abs(e.R - f.R) < GEps) foreach (var t in (ReadOnlySpan<double>)[f.T0, f.T1]) list.Add(ElParam(e, ElPt(f, t))); }
            else if (d <= e.R + f.R + GEps && d >= Math.Abs(e.R - f.R) - GEps)
            {
                // a is the distance from e's centre along the centre line to the common chord, and
                // h is half that chord. Example: unit circles at (0,0) and (1,0) give a=0.5,
                // h≈0.866 and points (0.5, ±0.866). Each point is kept only if it lies on f's arc.
                var a = (e.R * e.R - f.R * f.R + d * d) / (2 * d); var h = Math.Sqrt(Math.Max(0, e.R * e.R - a * a));
                var bx = e.C.X + a * dx / d; var by = e.C.Y + a * dy / d;
                foreach (var pt in (ReadOnlySpan<(double X, double Y)>)[(bx + h * dy / d, by - h * dx / d), (bx - h * dy / d, by + h * dx / d)])
                    if (InArc(Math.Atan2(pt.Y - f.C.Y, pt.X - f.C.X), f.T0, f.T1)) list.Add(ElParam(e, pt));
            }
            var (t0, t1) = ElRange(e);
            return [.. list.Where(t => t > t0 + GEps && t < t1 - GEps)];
        }
        // Both segment cases already checked their parameters inline, so no range filter is needed
        // here.
        return list;
    }

    /// <summary>
    /// Collects positive primitives first, then negative ones flagged neg, in set order.
    /// </summary>
    static List<HolidayPendantElement> AllElements(HolidayPendantDomainSet d)
    {
        var list = new List<HolidayPendantElement>();
        foreach (var q in d.Pos) list.AddRange(PrimElements(q));
        foreach (var q in d.Neg) list.AddRange(PrimElements(q, neg: true));
        return list;
    }

    /// <summary>
    /// Finds the closest point to c on the true domain boundary, skipping pieces hidden inside
    /// other primitives. It returns D=+infinity and a null element when no piece qualifies.
    /// </summary>
    public static HolidayPendantNearest Nearest(HolidayPendantDomainSet d, (double X, double Y) c, HolidayPendantPrim? exclude = null)
    {
        // The excluded primitive is matched by reference and removed from both sets. The reduced
        // set is used for both the elements and the inside tests.
        var d2 = new HolidayPendantDomainSet([.. d.Pos.Where(q => !ReferenceEquals(q, exclude))], [.. d.Neg.Where(q => !ReferenceEquals(q, exclude))]);
        var els = AllElements(d2);
        // Process by element distance lower bound; prune when bound exceeds current best.
        var order = els.Select(e => (E: e, LB: e.Arc ? SubNear(e, ElRange(e).Item1, ElRange(e).Item2, c).Dist : DistToSeg(c, e.A, e.B)))
            .OrderBy(x => x.LB).ToList();
        var best = new HolidayPendantNearest(double.PositiveInfinity, default, null);
        foreach (var (e, lb) in order)
        {
            // Elements are sorted by a lower bound (the distance to the whole element), so once a
            // bound passes the best distance no later element can improve it.
            if (lb > best.D + GEps) break;
            var (t0, t1) = ElRange(e);
            // Cuts each element at its range ends and at every crossing with any other element, so
            // each piece lies wholly on or off the boundary.
            var cuts = new List<double> { t0, t1 };
            foreach (var o in els) if (!ReferenceEquals(o, e)) cuts.AddRange(CrossParams(e, o));
            cuts.Sort();
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                var s0 = cuts[i]; var s1 = cuts[i + 1];
                // Duplicate or nearly equal cuts make empty pieces, which are skipped.
                if (s1 - s0 < 1e-13) continue;
                var (pt, db) = SubNear(e, s0, s1, c);
                if (db > best.D) continue;
                // A piece is on the domain boundary only if membership differs just across it,
                // tested 1e-6 to each side of its midpoint along the normal. Pieces buried in
                // another positive primitive or inside a negative one fail this test.
                var tm = (s0 + s1) / 2; var mp = ElPt(e, tm); var n = ElNorm(e, tm);
                var insidePlus = InDomain(d2, (mp.X + n.X * 1e-6, mp.Y + n.Y * 1e-6));
                var insideMinus = InDomain(d2, (mp.X - n.X * 1e-6, mp.Y - n.Y * 1e-6));
                if (insidePlus != insideMinus) best = new HolidayPendantNearest(db, pt, e);
            }
        }
        return best;
    }

    static List<double> SegmentCuts(HolidayPendantDomainSet d, (double X, double Y) a, (double X, double Y) b)
    {
        // Wraps the query segment as an element. The zero-radius circle only fills the source
        // slot.
        var seg = new HolidayPendantElement(false, a, b, default, 0, 0, 0, HolidayPendantPrim.Circle(0, 0, 0), false, ' ');
        var cuts = new List<double> { 0, 1 };
        foreach (var e in AllElements(d)) cuts.AddRange(CrossParams(seg, e));
        cuts.Sort(); return cuts;
    }

    /// <summary>
    /// Sums the lengths of the pieces of segment a→b whose midpoints lie inside the domain.
    /// Example: a from (-2,0) to (2,0) across a unit circle gives cuts 0, 0.25, 0.75 and 1, and
    /// only the middle piece counts, 0.5·4=2.
    /// </summary>
    public static double Chord(HolidayPendantDomainSet d, (double X, double Y) a, (double X, double Y) b)
    {
        var cuts = SegmentCuts(d, a, b); double len = Dist(a, b); double s = 0;
        for (int i = 0; i + 1 < cuts.Count; i++)
        {
            var u0 = cuts[i]; var u1 = cuts[i + 1];
            if (u1 - u0 < 1e-13) continue;
            var m = (u0 + u1) / 2;
            var inside = InDomain(d, (a.X + (b.X - a.X) * m, a.Y + (b.Y - a.Y) * m));
            if (inside) s += (u1 - u0) * len;
        }
        return s;
    }
    /// <summary>
    /// InArea is the length of a→b inside the domain. OnArea is the length lying on the boundary,
    /// where a point nudged 1e-6 along n is inside. Area is their sum.
    /// </summary>
    public static (double Area, double InArea, double OnArea) Face(HolidayPendantDomainSet d, (double X, double Y) a, (double X, double Y) b, (double X, double Y) n)
    {
        var cuts = SegmentCuts(d, a, b); double len = Dist(a, b); double ainA = 0; double ainB = 0;
        for (int i = 0; i + 1 < cuts.Count; i++)
        {
            var u0 = cuts[i]; var u1 = cuts[i + 1];
            if (u1 - u0 < 1e-13) continue;
            var m = (u0 + u1) / 2;
            var p = (a.X + (b.X - a.X) * m, a.Y + (b.Y - a.Y) * m);
            // A piece outside the domain counts as on the boundary only if its midpoint nudged
            // along n is inside and its midpoint lies within 1e-9 of the boundary according to
            // Nearest.
            if (InDomain(d, p)) ainA += (u1 - u0) * len;
            else if (InDomain(d, (p.Item1 + n.X * 1e-6, p.Item2 + n.Y * 1e-6)) && Nearest(d, p).D <= 1e-9) ainB += (u1 - u0) * len;
        }
        return (ainA + ainB, ainA, ainB);
    }

    /// <summary>Directional neck extent: largest chord of the other domain across a strip of width w swept along the segment from the chosen end,
    /// its offset, and the on-boundary face length at the base.</summary>
    public static (double Bulge, double MaxParam, double Area) NeckAt(HolidayPendantDomainSet other, (double X, double Y) p0, (double X, double Y) p1, double w, bool fromEnd)
    {
        // u is the unit direction from p0 to p1 and v its perpendicular. dir points from the
        // chosen end back into the segment. F(t) is the domain's chord across a width-w cross line
        // at distance t.
        var dx = p1.X - p0.X; var dy = p1.Y - p0.Y; var len = Math.Sqrt(dx * dx + dy * dy);
        var u = (dx / len, dy / len); var v = (-u.Item2, u.Item1);
        var basepoint = fromEnd ? p1 : p0; var dir = fromEnd ? (-u.Item1, -u.Item2) : u;
        double F(double t)
        {
            var q = (basepoint.X + dir.Item1 * t, basepoint.Y + dir.Item2 * t);
            return Chord(other, (q.Item1 - v.Item1 * w / 2, q.Item2 - v.Item2 * w / 2), (q.Item1 + v.Item1 * w / 2, q.Item2 + v.Item2 * w / 2));
        }
        // Limits the scan to the segment length or max(3w, 6), whichever is smaller. Example: w=1
        // and len=10 give 6.
        double lenE = Math.Min(len, Math.Max(3 * w, 6));
        double best = 0; double arg = 0; bool seen = false;
        // Samples 121 evenly spaced offsets and keeps the first strict maximum. Scanning stops
        // once the chord returns to zero after being positive, so only the run touching the base
        // counts.
        for (int i = 0; i <= 120; i++)
        {
            var t = lenE * i / 120.0; var m = F(t);
            if (m > best + GEps) { best = m; arg = t; }
            if (m > 1e-9) seen = true; else if (seen) break; // stop after the contiguous run from the base
        }
        if (best > 0) // deterministic local refinement (ternary search)
        {
            // The ternary search works within one sample step of arg and shrinks the interval by
            // (2/3)^40, about 9e-8 of its width. It only raises Bulge; MaxParam stays at the
            // sampled arg.
            double lo = Math.Max(0, arg - lenE / 120), hi = Math.Min(lenE, arg + lenE / 120);
            for (int i = 0; i < 40; i++) { var m1 = lo + (hi - lo) / 3; var m2 = hi - (hi - lo) / 3; if (F(m1) < F(m2)) lo = m1; else hi = m2; }
            best = Math.Max(best, F((lo + hi) / 2));
        }
        // Face of the strip at the base.
        var (area, _, onArea) = Face(other,
            (basepoint.X - v.Item1 * w / 2, basepoint.Y - v.Item2 * w / 2),
            (basepoint.X + v.Item1 * w / 2, basepoint.Y + v.Item2 * w / 2),
            (-dir.Item1, -dir.Item2));
        // The base face is measured with normal -dir, facing away from the segment. If it touches
        // the boundary and is wider than the best chord, it wins at offset 0.
        if (onArea > GEps && area > best)
        { best = area; arg = 0; }
        return (best, arg, onArea);
    }

    // Polygon utilities ---------------------------------------------------------------
    public static bool Pip((double X, double Y) pt, IReadOnlyList<(double X, double Y)> p)
    {
        // Even-odd ray casting: each edge crossing to the right of pt flips the result.
        bool inside = false; for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            if ((p[i].Y > pt.Y) != (p[j].Y > pt.Y) && pt.X < (p[j].X - p[i].X) * (pt.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) inside = !inside;
        return inside;
    }
    public static double Area(IReadOnlyList<(double X, double Y)> p)
    {
        // Shoelace sum, halved, so counterclockwise rings with y up are positive. Example: the
        // unit square (0,0), (1,0), (1,1), (0,1) gives 1.
        double a = 0; for (int i = 0; i < p.Count; i++) { var q = p[i]; var r = p[(i + 1) % p.Count]; a += q.X * r.Y - r.X * q.Y; }
        return a / 2;
    }
    public static (double X, double Y) Centroid(IReadOnlyList<(double X, double Y)> p)
    {
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < p.Count; i++) { var q = p[i]; var r = p[(i + 1) % p.Count]; var cr = q.X * r.Y - r.X * q.Y; a += cr; cx += (q.X + r.X) * cr; cy += (q.Y + r.Y) * cr; }
        // Standard polygon centroid from the same cross terms, e.g. (0.5, 0.5) for the unit
        // square. A near-zero area falls back to the first vertex.
        return Math.Abs(a) < GEps ? p[0] : (cx / (3 * a), cy / (3 * a));
    }
}
