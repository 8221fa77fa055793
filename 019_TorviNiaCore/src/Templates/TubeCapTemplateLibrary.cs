/*
 * Models origin-centred tube cap cross-sections, either circles or squares with rounded corners,
 * and compares pairs of them. TubeCapProfile gives the boundary in several forms: support values,
 * a signed distance, a bisected ray length, and counter-clockwise sampled polygons that
 * CleanPolygon deduplicates. TubeCapGeometry2D uses Clearance's side and diagonal support values
 * to detect containment before Intersection falls back to polygon clipping. The sampling methods
 * evaluate one profile's SignedDistance along another's polygon.
 */
using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>A tube cap cross-section: a circle of radius H, or a square of half-width H with corner radius R.</summary>
public sealed record TubeCapProfile(bool Square, double H, double R, bool Sharp = false)
{
    /// <summary>
    /// A circle stores its radius in both H and R, but every member reads R only when Square is
    /// true.
    /// </summary>
    public static TubeCapProfile Circle(double r) => new(false, r, r);
    /// <summary>
    /// A negative corner radius is clamped to 0; a radius above H is not clamped here and makes
    /// Valid false.
    /// </summary>
    public static TubeCapProfile Rounded(double h, double r) => new(true, h, Math.Max(0, r));
    public bool Valid => Square ? H > 1e-9 && R >= 0 && R <= H + 1e-9 : H > 1e-9;

    /// <summary>The main size D = 2H.</summary>
    public double Main => 2 * H;
    /// <summary>The support value along a direction; kk is 1 for a side and √2 for a diagonal.</summary>
    public double Support(double kk) => Square ? (H - R) * kk + R : H;
    /// <summary>
    /// Returns null once the size would fall to 1e-9 or below. For squares the radius moves by d
    /// too and clamps to 0, setting Sharp; H=10, R=2, d=-3 gives H=7, R=0, Sharp.
    /// </summary>
    public TubeCapProfile Offset(double d) => Square
        ? (H + d > 1e-9 ? new(true, H + d, R + d > 1e-12 ? R + d : 0, R + d < -1e-12 || Sharp && d <= 0 || R + d <= 1e-12) : null)
        : (H + d > 1e-9 ? Circle(H + d) : null);
    /// <summary>Signed distance from a point to the profile boundary. Positive values lie inside the profile.</summary>
    public double SignedDistance(double x, double y)
    {
        if (!Square) return H - Math.Sqrt(x * x + y * y);
        // A radius above H is treated as H, which turns the square into a circle of radius H.
        double rr = Math.Max(0, Math.Min(R, H));
        double qx = Math.Abs(x) - (H - rr);
        double qy = Math.Abs(y) - (H - rr);
        // Negated rounded-box distance: with H=10, R=2 the origin gives +10, while (10,10) gives
        // qx=qy=2, so √8−2≈0.83 and the result is −0.83, outside.
        return -(Math.Sqrt(Math.Max(qx, 0) * Math.Max(qx, 0) + Math.Max(qy, 0) * Math.Max(qy, 0)) + Math.Min(Math.Max(qx, qy), 0) - rr);
    }
    /// <summary>The exact area of the profile.</summary>
    public double Area => Square ? 4 * H * H - (4 - Math.PI) * R * R : Math.PI * H * H;
    /// <summary>The exact ray parameter from the origin of the convex profile to the boundary for a polar angle.</summary>
    public double Ray(double theta)
    {
        if (!Square) return H;
        double c = Math.Abs(Math.Cos(theta)), s = Math.Abs(Math.Sin(theta));
        // hi starts past H√2, the farthest boundary point of any valid square (a sharp corner), so
        // the bracket always holds the boundary; returning lo keeps the answer on the inside.
        double lo = 0, hi = H * Root2 + 1;
        for (int i = 0; i < 60; i++)
        {
            double m = (lo + hi) / 2;
            if (SignedDistance(m * c, m * s) >= 0) lo = m; else hi = m;
        }
        return lo;
    }
    /// <summary>Outer CCW boundary. Circles have 192 vertices by default; squares get four corner arcs joined by straight sides.</summary>
    public CadVector2[] Polygon(int circleSegments = 192, int cornerSegments = 16)
    {
        if (!Square)
        {
            var p = new CadVector2[circleSegments];
            for (int i = 0; i < circleSegments; i++) { double t = i * 2 * Math.PI / circleSegments; p[i] = new(H * Math.Cos(t), H * Math.Sin(t)); }
            return p;
        }
        double rr = Math.Max(0, Math.Min(R, H));
        // Each tuple is an arc centre and the start angle of its quarter arc, ordered
        // bottom-right, top-right, top-left, bottom-left so the arcs run counter-clockwise and
        // joining them forms the straight sides.
        var centers = new[] { (H - rr, -H + rr, -Math.PI / 2), (H - rr, H - rr, 0.0), (-H + rr, H - rr, Math.PI / 2), (-H + rr, -H + rr, Math.PI) };
        var list = new CadVector2[4 * (cornerSegments + 1)]; int n = 0;
        // Arcs include both endpoints, so R=0 repeats each corner point cornerSegments+1 times and
        // R=H makes neighbouring arcs share endpoints.
        foreach (var (cx, cy, a0) in centers) for (int j = 0; j <= cornerSegments; j++) { double a = a0 + j * Math.PI / 2 / cornerSegments; list[n++] = new(cx + rr * Math.Cos(a), cy + rr * Math.Sin(a)); }
        return list;
    }
    /// <summary>Remove the duplicate points and the closing duplicate created by polygon sampling.</summary>
    public CadVector2[] CleanPolygon(int circleSegments = 192, int cornerSegments = 16)
    {
        // Merges consecutive points within 1e-12 in L1 distance, then drops trailing copies of the
        // first point, so a sharp square ends with exactly four vertices.
        var points = new List<CadVector2>();
        foreach (var p in Polygon(circleSegments, cornerSegments))
            if (points.Count == 0 || Math.Abs(points[^1].X - p.X) + Math.Abs(points[^1].Y - p.Y) > 1e-12) points.Add(p);
        while (points.Count > 1 && Math.Abs(points[0].X - points[^1].X) + Math.Abs(points[0].Y - points[^1].Y) <= 1e-12) points.RemoveAt(points.Count - 1);
        return points.ToArray();
    }
    public string Text() => Square ? TubeCapParameterResolver.R(2 * H, 3) + "／R" + TubeCapParameterResolver.R(R, 3) + (Sharp && R <= 1e-12 ? "（尖角）" : "") : "Ø" + TubeCapParameterResolver.R(2 * H, 3);
    /// <summary>
    /// Sizes go through Q3, so profiles differing by less than the third-decimal rounding can share
    /// a token.
    /// </summary>
    public string Token() => (Square ? $"s:{Q3(2 * H)}/{Q3(R)}" : $"c:{Q3(2 * H)}");
    public static string Q3(double v)
    {
        if (!double.IsFinite(v)) return "nan";
        string s = (Math.Round(v * 1000, MidpointRounding.AwayFromZero) / 1000).ToString("0.###", CultureInfo.InvariantCulture);
        // A value such as −0.0004 rounds to negative zero and formats as "-0", so it is mapped to
        // "0".
        return s == "-0" ? "0" : s;
    }
    private static readonly double Root2 = Math.Sqrt(2);
}

public static class TubeCapGeometry2D
{
    public static TubeCapClearance Clearance(TubeCapProfile a, TubeCapProfile b)
    {
        if (a is null || b is null) return null;
        // Two circles differ by the radius difference in every direction.
        if (!a.Square && !b.Square) { double d = b.H - a.H; return new(d, "all", d, d); }
        // The minimum clearance is reached either across the sides or along the diagonals.
        double s1 = b.Support(1) - a.Support(1), sq = b.Support(Root2) - a.Support(Root2);
        // "side" when the side gap is smaller, "corner" when the diagonal gap is, "all" within
        // 1e-9; a H=10,R=2 inside b H=12,R=5 gives s1=2, sq≈14.90−13.31≈1.59, so corner with 1.59.
        string type = s1 <= sq + 1e-12 ? Math.Abs(s1 - sq) <= 1e-9 ? "all" : "side" : "corner";
        return new(Math.Min(s1, sq), type, s1, sq);
    }
    /// <summary>The intersection area; exact when one profile contains the other, otherwise computed from clipped polygons.</summary>
    public static (double Area, bool Exact) Intersection(TubeCapProfile a, TubeCapProfile b)
    {
        if (a is null || b is null) return (0, true);
        // A non-negative clearance means a lies wholly within b, so the overlap is a's exact area.
        if (Clearance(a, b).Value >= -1e-12) return (a.Area, true);
        if (Clearance(b, a).Value >= -1e-12) return (b.Area, true);
        // Vertices lie on the true boundaries of both convex shapes, so the clipped area slightly
        // underestimates the overlap and is flagged inexact.
        CadVector2[] subject = a.CleanPolygon(384, 96), clip = b.CleanPolygon(384, 96);
        return (ClipConvex(subject, clip) is { Length: >= 3 } pts ? Math.Abs(Area(pts)) : 0, false);
    }
    /// <summary>
    /// A negative result means some sampled point of inner's boundary lies outside s or outer; an
    /// empty polygon yields +∞ and the zero vector.
    /// </summary>
    public static (double Ring, CadVector2 At) RingMinimum(TubeCapProfile s, TubeCapProfile outer, TubeCapProfile inner)
    {
        double best = double.PositiveInfinity; CadVector2 bestPoint = CadVector2.Zero;
        foreach (var v in inner.CleanPolygon(512, 128))
        {
            double value = Math.Min(s.SignedDistance(v.X, v.Y), outer.SignedDistance(v.X, v.Y));
            if (value < best) { best = value; bestPoint = v; }
        }
        return (best, bestPoint);
    }
    public static double SampledClearance(TubeCapProfile a, TubeCapProfile b)
    {
        var v = a.CleanPolygon(1024, 256);
        double min = double.PositiveInfinity;
        for (int i = 0; i < v.Length; i++)
        {
            var p = v[i]; var q = v[(i + 1) % v.Length];
            // Samples each edge at 0, ¼, ½ and ¾, since the endpoint starts the next edge; a
            // positive minimum means a stays inside b by at least that margin at these points.
            for (int j = 0; j < 4; j++) min = Math.Min(min, b.SignedDistance(p.X + (q.X - p.X) * j / 4, p.Y + (q.Y - p.Y) * j / 4));
        }
        return min;
    }
    private static readonly double Root2 = Math.Sqrt(2);
    public static double Area(IReadOnlyList<CadVector2> p)
    {
        // Shoelace sum, positive for counter-clockwise order: (0,0),(1,0),(1,1),(0,1) sums
        // 0+1+1+0=2, giving 1.
        double s = 0; for (int i = 0; i < p.Count; i++) { var a = p[i]; var b = p[(i + 1) % p.Count]; s += a.X * b.Y - b.X * a.Y; }
        return s / 2;
    }
    /// <summary>
    /// Clips subject against each clip edge in turn; the result may be empty or have fewer than
    /// three points when the shapes barely or do not overlap.
    /// </summary>
    public static CadVector2[] ClipConvex(IReadOnlyList<CadVector2> subject, IReadOnlyList<CadVector2> clip)
    {
        if (subject.Count < 3 || clip.Count < 3) return [];
        // Orienting clip counter-clockwise makes the left-hand normal built below point inward.
        var cl = Area(clip) < 0 ? clip.Reverse().ToArray() : clip.ToArray();
        var output = subject.ToList();
        for (int i = 0; i < cl.Length && output.Count > 0; i++)
        {
            var a = cl[i]; var b = cl[(i + 1) % cl.Length];
            double nx = -(b.Y - a.Y), ny = b.X - a.X;
            double F(CadVector2 p) => nx * (p.X - a.X) + ny * (p.Y - a.Y);
            var input = output; output = [];
            for (int j = 0; j < input.Count; j++)
            {
                var p = input[j]; var q = input[(j + 1) % input.Count];
                double fp = F(p), fq = F(q);
                if (fp >= 0) output.Add(p);
                if ((fp >= 0) != (fq >= 0))
                {
                    // With fp=2 and fq=−1 the edge crosses at t=2/3.
                    double t = fp / (fp - fq);
                    output.Add(new(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t));
                }
            }
        }
        return output.ToArray();
    }
}
