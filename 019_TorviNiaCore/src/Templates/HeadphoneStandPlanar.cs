/*
 * Static 2D polygon helpers for profiles held as lists of CadVector2, where each list is a closed
 * ring whose last vertex joins back to the first. The sign of Area gives the winding and drives
 * CounterClockwise and Clockwise. RoundedRectangle and Circle build profiles, and RoundedRectangle
 * passes its points through Clean. Inside, Distance, LineCut, Hull and Bounds query profiles.
 * LineCut takes several rings at once, so holes show up as gaps between its intervals. No method
 * keeps state.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static class HeadphoneStandPlanar
{
    /// <summary>射线法点在多边形内。</summary>
    public static bool Inside(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        // Uses the even-odd rule: each edge crossed by a ray running toward +X from the point
        // flips the flag. An empty polygon returns false.
        var inside = false;
        // j trails i by one, so the first pass pairs vertex 0 with the last vertex and closes the
        // ring.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var a = polygon[i];
            var b = polygon[j];
            // The Y test admits only edges that straddle the point's height, with exactly one
            // endpoint strictly above. A vertex at that height is therefore counted once, and b.Y
            // - a.Y is never zero in the division.
            if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>多边形有向面积 (鞋带公式; 逆时针为正)。</summary>
    public static double Area(IReadOnlyList<CadVector2> polygon)
    {
        // For the counter-clockwise unit square (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1 and
        // 0, so the result is 2/2 = 1. The same square clockwise gives -1, and empty input gives
        // 0.
        var area = 0.0;
        for (var i = 0; i < polygon.Count; i++)
        {
            var p = polygon[i];
            var q = polygon[(i + 1) % polygon.Count];
            area += p.X * q.Y - q.X * p.Y;
        }

        return area / 2;
    }

    /// <summary>点到多边形轮廓的最近距离。</summary>
    public static double Distance(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        double best = double.PositiveInfinity;
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            var ex = b.X - a.X;
            var ey = b.Y - a.Y;
            var len2 = ex * ex + ey * ey;
            // t is where the point projects onto the edge, as a fraction of the edge length. A
            // zero-length edge uses t = 0, which measures to vertex a.
            var t = len2 > 0 ? ((point.X - a.X) * ex + (point.Y - a.Y) * ey) / len2 : 0;
            // When the foot of the perpendicular falls off the segment, clamping measures to the
            // nearer endpoint. An empty polygon leaves best at +∞.
            t = Math.Max(0, Math.Min(1, t));
            var dx = point.X - a.X - t * ex;
            var dy = point.Y - a.Y - t * ey;
            best = Math.Min(best, Math.Sqrt(dx * dx + dy * dy));
        }

        return best;
    }

    /// <summary>去掉连续重复点与首尾闭环重复。</summary>
    public static List<CadVector2> Clean(IEnumerable<CadVector2> points)
    {
        var output = new List<CadVector2>();
        foreach (var p in points)
        {
            // Only neighbours closer than 1e-9 are merged. Equal points that are not adjacent are
            // kept.
            if (output.Count == 0 || Dist(p, output[^1]) > 1e-9)
            {
                output.Add(p);
            }
        }

        // Trailing points that repeat the first are dropped, so a ring given with an explicit
        // closing vertex becomes implicitly closed. A lone point is kept.
        while (output.Count > 1 && Dist(output[0], output[^1]) <= 1e-9)
        {
            output.RemoveAt(output.Count - 1);
        }

        return output;
    }

    private static double Dist(CadVector2 a, CadVector2 b)
    {
        var x = a.X - b.X;
        var y = a.Y - b.Y;
        return Math.Sqrt(x * x + y * y);
    }

    /// <summary>
    /// A zero-area polygon is returned as an unchanged copy. Clockwise mirrors this with the
    /// opposite sign.
    /// </summary>
    public static CadVector2[] CounterClockwise(IReadOnlyList<CadVector2> polygon) =>
        Area(polygon) < 0 ? polygon.Reverse().ToArray() : polygon.ToArray();

    public static CadVector2[] Clockwise(IReadOnlyList<CadVector2> polygon) =>
        Area(polygon) > 0 ? polygon.Reverse().ToArray() : polygon.ToArray();

    /// <summary>圆角矩形截面 (各角 12 段逼近)。</summary>
    public static CadVector2[] RoundedRectangle(double x0, double x1, double y0, double y1, double r)
    {
        // Clamps r to just under half the smaller side. For x 0..10, y 0..4 and r = 5, r becomes 2
        // - 1e-6, which leaves a short straight side between the arcs.
        r = Math.Max(0, Math.Min(Math.Min(r, (x1 - x0) / 2 - 1e-6), (y1 - y0) / 2 - 1e-6));
        if (r < 1e-6)
        {
            return new[]
            {
                new CadVector2(x0, y0),
                new CadVector2(x1, y0),
                new CadVector2(x1, y1),
                new CadVector2(x0, y1),
            };
        }

        // Four corners of 13 points each (k = 0..12 inclusive) make 52.
        var points = new List<CadVector2>(52);
        (double cx, double cy, double a0)[] corners =
        {
            (x1 - r, y0 + r, -Math.PI / 2),
            (x1 - r, y1 - r, 0),
            (x0 + r, y1 - r, Math.PI / 2),
            (x0 + r, y0 + r, Math.PI),
        };
        // The first arc is the bottom-right one, starting at -π/2, and each arc sweeps a quarter
        // turn, so the ring runs counter-clockwise like the plain rectangle.
        foreach (var (cx, cy, a0) in corners)
        {
            for (var k = 0; k <= 12; k++)
            {
                var a = a0 + Math.PI / 2 * k / 12;
                points.Add(new CadVector2(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
            }
        }

        return Clean(points).ToArray();
    }

    public static CadVector2[] Circle(double cx, double cy, double r, int n = 32)
    {
        var result = new CadVector2[n];
        for (var i = 0; i < n; i++)
        {
            var a = i / (double)n * 2 * Math.PI;
            result[i] = new CadVector2(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }

        return result;
    }

    /// <summary>
    /// 截面被 u == u0 平面所截的 v 区间 (奇偶交点配对)。
    /// </summary>
    public static List<(double V0, double V1)> LineCut(IEnumerable<IReadOnlyList<CadVector2>> polygons, double u0)
    {
        var vs = new List<double>();
        foreach (var polygon in polygons)
        {
            for (var i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Count];
                // This uses the same half-open straddle test as Inside. Vertical edges never pass
                // it, so the division never has b.X - a.X equal to zero.
                if (a.X > u0 != b.X > u0)
                {
                    var t = (u0 - a.X) / (b.X - a.X);
                    vs.Add(a.Y + (b.Y - a.Y) * t);
                }
            }
        }

        // Sorted crossings from all rings pair up into inside spans. A square 0..10 cut at u0 = 5
        // gives (0,10); with a hole running from v 3 to v 7 it gives (0,3) and (7,10).
        vs.Sort();
        var result = new List<(double, double)>();
        for (var i = 0; i + 1 < vs.Count; i += 2)
        {
            // Zero-width pairs are dropped, and an unpaired last crossing is ignored.
            if (vs[i + 1] - vs[i] > 1e-9)
            {
                result.Add((vs[i], vs[i + 1]));
            }
        }

        return result;
    }

    /// <summary>凸包 (Andrew monotone chain, 逆时针)。</summary>
    public static List<CadVector2> Hull(IEnumerable<CadVector2> points)
    {
        var sorted = points.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
        double Cross(CadVector2 o, CadVector2 a, CadVector2 b) =>
            (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        var lower = new List<CadVector2>();
        var upper = new List<CadVector2>();
        foreach (var p in sorted)
        {
            // Pops points while the turn is clockwise or straight (cross <= 0), so collinear
            // points are dropped.
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], p) <= 0)
            {
                lower.RemoveAt(lower.Count - 1);
            }

            lower.Add(p);
        }

        for (var i = sorted.Count - 1; i >= 0; i--)
        {
            var p = sorted[i];
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], p) <= 0)
            {
                upper.RemoveAt(upper.Count - 1);
            }

            upper.Add(p);
        }

        // The last point of each chain is the first point of the other, so dropping them keeps the
        // two extreme points from appearing twice.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower;
    }

    /// <summary>多边形轴对齐包围盒 (min_x,max_x,min_y,max_y)。</summary>
    public static (double MinX, double MaxX, double MinY, double MaxY) Bounds(IReadOnlyList<CadVector2> polygon)
    {
        // Starts from ±1e9 seeds; an empty polygon returns these seeds, with each min above its
        // max.
        double minX = 1e9, maxX = -1e9, minY = 1e9, maxY = -1e9;
        foreach (var p in polygon)
        {
            minX = Math.Min(minX, p.X);
            maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y);
            maxY = Math.Max(maxY, p.Y);
        }

        return (minX, maxX, minY, maxY);
    }
}
