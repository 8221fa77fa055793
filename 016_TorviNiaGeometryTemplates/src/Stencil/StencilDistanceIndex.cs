using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Signed distance from a pen axis point to the stencil material: positive in the open holes
/// (outside the material), negative inside it, zero on its edge. Holds the material's edges in
/// millimetres so that segments can be cut where the distance crosses given thresholds.
/// </summary>
public sealed class StencilDistanceIndex
{
    private const double RootEps = 1e-9;
    private readonly Paths64 _material;
    private readonly double[] _ax, _ay, _bx, _by;

    public StencilDistanceIndex(Paths64 material)
    {
        ArgumentNullException.ThrowIfNull(material);
        _material = material;
        var ax = new List<double>(); var ay = new List<double>(); var bx = new List<double>(); var by = new List<double>();
        foreach (var ring in material)
            for (int i = 0; i < ring.Count; i++)
            {
                Point64 a = ring[i], b = ring[(i + 1) % ring.Count];
                if (a == b) continue;
                ax.Add(CookieCutterPlanar.U(a.X)); ay.Add(CookieCutterPlanar.U(a.Y));
                bx.Add(CookieCutterPlanar.U(b.X)); by.Add(CookieCutterPlanar.U(b.Y));
            }
        _ax = [.. ax]; _ay = [.. ay]; _bx = [.. bx]; _by = [.. by];
    }

    /// <summary>Signed distance at (x, y): positive outside the material.</summary>
    public double Sd(double x, double y) => -CookieCutterPlanar.SignedDistance(_material, new CookieCutterPoint(x, y));

    /// <summary>
    /// The least signed distance along the segment and the parameter (0…1) where it is reached.
    /// When the segment meets the material the value is at most zero.
    /// </summary>
    public (double Whole, double Vertex) SegMin(CookieCutterPoint from, CookieCutterPoint to)
    {
        double s0 = Sd(from.X, from.Y), s1 = Sd(to.X, to.Y);
        if (s0 <= 0 || s1 <= 0) return s0 <= s1 ? (s0, 0) : (s1, 1);
        double best = double.PositiveInfinity, at = 0;
        for (int e = 0; e < _ax.Length; e++)
        {
            var (d, t) = SegmentSegment(from.X, from.Y, to.X, to.Y, _ax[e], _ay[e], _bx[e], _by[e]);
            if (d < best) { best = d; at = t; }
        }
        // Both ends lie outside, so a zero distance means the segment crosses into the material.
        return (best, at);
    }

    /// <summary>
    /// Parameters 0…1 along the segment, in order and starting with 0 and ending with 1, where the
    /// signed distance equals one of the thresholds or changes sign.
    /// </summary>
    public IReadOnlyList<double> Cuts(CookieCutterPoint from, CookieCutterPoint to, IReadOnlyList<double> thresholds)
    {
        ArgumentNullException.ThrowIfNull(thresholds);
        var levels = thresholds.Where(double.IsFinite).Select(Math.Abs).Append(0).Distinct().ToArray();
        double reach = levels.Max();
        double dx = to.X - from.X, dy = to.Y - from.Y;
        double minX = Math.Min(from.X, to.X) - reach, maxX = Math.Max(from.X, to.X) + reach;
        double minY = Math.Min(from.Y, to.Y) - reach, maxY = Math.Max(from.Y, to.Y) + reach;
        var candidates = new SortedSet<double>();
        void Add(double t) { if (t > RootEps && t < 1 - RootEps && double.IsFinite(t)) candidates.Add(t); }
        for (int e = 0; e < _ax.Length; e++)
        {
            double ax = _ax[e], ay = _ay[e], bx = _bx[e], by = _by[e];
            if (Math.Max(ax, bx) < minX || Math.Min(ax, bx) > maxX || Math.Max(ay, by) < minY || Math.Min(ay, by) > maxY) continue;
            double ex = bx - ax, ey = by - ay, len = Math.Sqrt(ex * ex + ey * ey);
            foreach (double d in levels)
            {
                // Distance to the edge's line is linear in t: s(t) = s0 + t·ds.
                double s0 = (ex * (from.Y - ay) - ey * (from.X - ax)) / len, ds = (ex * dy - ey * dx) / len;
                if (Math.Abs(ds) > 0)
                    foreach (double target in d == 0 ? new[] { 0d } : new[] { d, -d })
                    {
                        double t = (target - s0) / ds;
                        double px = from.X + t * dx, py = from.Y + t * dy;
                        double f = ((px - ax) * ex + (py - ay) * ey) / (len * len);
                        if (f >= -RootEps && f <= 1 + RootEps) Add(t);
                    }
                // Distance to the edge's first corner: |P(t) − A|² = d².
                if (d > 0)
                {
                    double qx = from.X - ax, qy = from.Y - ay;
                    double a = dx * dx + dy * dy, b = 2 * (qx * dx + qy * dy), c = qx * qx + qy * qy - d * d;
                    double disc = b * b - 4 * a * c;
                    if (a > 0 && disc >= 0)
                    {
                        double root = Math.Sqrt(disc);
                        Add((-b - root) / (2 * a));
                        Add((-b + root) / (2 * a));
                    }
                }
            }
        }
        // Only candidates where the distance truly sits on a level are kept.
        var cuts = new List<double> { 0 };
        foreach (double t in candidates)
        {
            double sd = Math.Abs(Sd(from.X + t * dx, from.Y + t * dy));
            if (levels.Any(level => Math.Abs(sd - level) <= 1e-6)) cuts.Add(t);
        }
        cuts.Add(1);
        return cuts;
    }

    /// <summary>Least distance between segments PQ and AB, with its parameter on PQ.</summary>
    private static (double Distance, double T) SegmentSegment(double px, double py, double qx, double qy,
        double ax, double ay, double bx, double by)
    {
        double ux = qx - px, uy = qy - py, vx = bx - ax, vy = by - ay;
        double denominator = ux * vy - uy * vx;
        if (denominator != 0)
        {
            double t = ((ax - px) * vy - (ay - py) * vx) / denominator;
            double s = ((ax - px) * uy - (ay - py) * ux) / denominator;
            if (t >= 0 && t <= 1 && s >= 0 && s <= 1) return (0, t);
        }
        // Without a crossing, the least distance is reached at one of the four ends.
        double best = double.PositiveInfinity, at = 0;
        void Try(double d, double t) { if (d < best) { best = d; at = t; } }
        Try(PointSegment(ax, ay, px, py, qx, qy, out double ta), ta);
        Try(PointSegment(bx, by, px, py, qx, qy, out double tb), tb);
        Try(PointSegment(px, py, ax, ay, bx, by, out _), 0);
        Try(PointSegment(qx, qy, ax, ay, bx, by, out _), 1);
        return (best, at);
    }

    private static double PointSegment(double x, double y, double ax, double ay, double bx, double by, out double t)
    {
        double ex = bx - ax, ey = by - ay, l2 = ex * ex + ey * ey;
        t = l2 > 0 ? Math.Clamp(((x - ax) * ex + (y - ay) * ey) / l2, 0, 1) : 0;
        double cx = ax + t * ex - x, cy = ay + t * ey - y;
        return Math.Sqrt(cx * cx + cy * cy);
    }
}
