/*
 * Builds, measures and clips 2D outlines stored as point lists, where the last vertex implicitly
 * joins the first. Shape builders (circle, rounded rectangle, trimmed hexagon, petal curve) emit
 * counterclockwise vertex arrays, and several of them pass their points through Clean to drop
 * repeats and fold-back spikes. ClipConvex runs Sutherland-Hodgman by calling ClipHalf once per
 * edge of a convex clipper, which must first be turned counterclockwise so its interior lies left
 * of each edge. Area helpers combine these: PolyLensArea uses LensArea when both circles fit
 * inside the polygon, and otherwise clips polygon approximations. The ray helpers return the
 * boundary distance from the origin along an angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// KPULL の輪郭を多角形で扱う幾何。
/// </summary>
public static class KnobPullPolygons
{
    private const double Tau = Math.PI * 2.0;
    public static readonly double Sqrt3 = Math.Sqrt(3.0);

    public static double NormAngle(double a)
    {
        // C# % keeps the dividend's sign, so Tau is added and the modulus taken again to map any
        // angle into [0, Tau); e.g. -π/2 becomes 3π/2.
        return ((a % Tau) + Tau) % Tau;
    }

    /// <summary>cx,cy を中心、半径 r の円弧（a0→a1 方向）を n 分割で点列にする。</summary>
    public static List<CadVector2> Arc(double cx, double cy, double r, double a0, double a1, int n)
    {
        // Returns n+1 points including both ends, interpolating the angle linearly, so a1 < a0
        // walks clockwise; e.g. n=2 from 0 to π gives angles 0, π/2, π.
        var pts = new List<CadVector2>(n + 1);
        for (var i = 0; i <= n; i++)
        {
            var a = a0 + ((a1 - a0) * i / n);
            pts.Add(new CadVector2(cx + (r * Math.Cos(a)), cy + (r * Math.Sin(a))));
        }

        return pts;
    }

    /// <summary>点が多角形の内側にあるか（レイキャスト）。</summary>
    public static bool Inside(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        var inside = false;
        // j trails i, so every edge (j,i) is visited, including the closing edge from the last
        // vertex to the first; an empty list returns false.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            // The half-open test counts an edge only when it straddles the horizontal line through
            // the point, which also guarantees pj.Y != pi.Y before the division below.
            if ((pi.Y > point.Y) != (pj.Y > point.Y)
                && point.X < (((pj.X - pi.X) * (point.Y - pi.Y)) / (pj.Y - pi.Y)) + pi.X)
            {
                // Each crossing right of the point flips the parity; points exactly on the
                // boundary may land either way.
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Shoelace sum: positive for counterclockwise rings, negative for clockwise; e.g. the square
    /// (0,0),(1,0),(1,1),(0,1) sums 0+1+1+0 = 2, giving 1.
    /// </summary>
    public static double Area(IReadOnlyList<CadVector2> polygon)
    {
        var area = 0.0;
        for (var i = 0; i < polygon.Count; i++)
        {
            var p = polygon[i];
            var q = polygon[(i + 1) % polygon.Count];
            area += (p.X * q.Y) - (q.X * p.Y);
        }

        return area / 2.0;
    }

    /// <summary>点 p から線分 a-b までの距離。</summary>
    public static double DistanceToSegment(CadVector2 p, CadVector2 a, CadVector2 b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lenSq = (dx * dx) + (dy * dy);
        // t is the projection of p onto the segment, clamped to [0,1] so the nearest point stays
        // on it; a zero-length segment uses t=0. E.g. p=(2,1), a=(0,0), b=(1,0): t=2 clamps to 1,
        // distance √2.
        var t = lenSq > 0 ? Math.Clamp((((p.X - a.X) * dx) + ((p.Y - a.Y) * dy)) / lenSq, 0.0, 1.0) : 0.0;
        return Math.Sqrt(Math.Pow(p.X - a.X - (t * dx), 2) + Math.Pow(p.Y - a.Y - (t * dy), 2));
    }

    /// <summary>点 p から多角形の輪郭までの距離。</summary>
    public static double Distance(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        // Minimum over all edges, including the closing one; an empty polygon yields positive
        // infinity.
        var best = double.PositiveInfinity;
        for (var i = 0; i < polygon.Count; i++)
        {
            best = Math.Min(best, DistanceToSegment(point, polygon[i], polygon[(i + 1) % polygon.Count]));
        }

        return best;
    }

    /// <summary>輪郭からの符号付き距離。内側が正、外側が負。</summary>
    public static double SignedDistance(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        // The sign comes from the parity test, so boundary points may get either sign, with
        // magnitude near zero.
        return (Inside(point, polygon) ? 1.0 : -1.0) * Distance(point, polygon);
    }

    /// <summary>
    /// 重複点と、一直線上で逆向きに折り返す点を除く。
    /// </summary>
    public static List<CadVector2> Clean(IEnumerable<CadVector2> points)
    {
        var p = new List<CadVector2>();
        foreach (var pt in points)
        {
            if (p.Count != 0)
            {
                // A near-equal point is skipped if the Manhattan gap or the Euclidean gap is
                // within 1e-9; the second test catches cases like dx=dy=0.6e-9. Because the tests
                // are negated, a point with a NaN coordinate after the first is also dropped.
                if (!(Math.Abs(pt.X - p[^1].X) + Math.Abs(pt.Y - p[^1].Y) > 1e-9))
                {
                    continue;
                }

                if (!(Math.Sqrt(Math.Pow(pt.X - p[^1].X, 2) + Math.Pow(pt.Y - p[^1].Y, 2)) > 1e-9))
                {
                    continue;
                }
            }

            p.Add(pt);
        }

        // Trailing points equal to the first are removed, because the ring closes implicitly.
        while (p.Count > 1
               && Math.Sqrt(Math.Pow(p[0].X - p[^1].X, 2) + Math.Pow(p[0].Y - p[^1].Y, 2)) <= 1e-9)
        {
            p.RemoveAt(p.Count - 1);
        }

        var i = 0;
        // Removes collinear vertices where the path reverses (cross ≈ 0, dot < 0);
        // straight-through collinear points are kept. E.g. (0,0),(2,0),(1,0),(1,1) loses (2,0).
        // Stops at three points.
        while (p.Count > 3 && i < p.Count)
        {
            var prev = p[(i + p.Count - 1) % p.Count];
            var cur = p[i];
            var nxt = p[(i + 1) % p.Count];
            var cross = ((cur.X - prev.X) * (nxt.Y - cur.Y)) - ((cur.Y - prev.Y) * (nxt.X - cur.X));
            var dot = ((cur.X - prev.X) * (nxt.X - cur.X)) + ((cur.Y - prev.Y) * (nxt.Y - cur.Y));
            if (Math.Abs(cross) < 1e-12 && dot < 0)
            {
                p.RemoveAt(i);
                // Stepping back rechecks the previous vertex against its new neighbour, since a
                // removal can expose another reversal.
                i = Math.Max(0, i - 1);
            }
            else
            {
                i++;
            }
        }

        return p;
    }

    /// <summary>輪郭を反時計回り（多角形クリップの前提）に向ける。</summary>
    public static CadVector2[] CounterClockwise(IReadOnlyList<CadVector2> polygon)
    {
        // Always returns a new array; zero-area input keeps its order.
        return Area(polygon) < 0 ? polygon.Reverse().ToArray() : polygon.ToArray();
    }

    /// <summary>多角形で近似した円（Sutherland-Hodgmanで凸として扱うため）。</summary>
    public static CadVector2[] Circle(double cx, double cy, double r, int n = 192)
    {
        // n vertices with no repeated closing point, starting at angle 0 and running
        // counterclockwise, so the ring has positive area.
        var pts = new CadVector2[n];
        for (var i = 0; i < n; i++)
        {
            var a = i * Tau / n;
            pts[i] = new CadVector2(cx + (r * Math.Cos(a)), cy + (r * Math.Sin(a)));
        }

        return pts;
    }

    /// <summary>半幅・半奥行き・半径の角丸矩形を多角形で近似する。</summary>
    public static CadVector2[] RoundedRectangle(double hw, double hd, double r, double cx = 0.0, double cy = 0.0, int segments = 8)
    {
        // The radius is kept just below the smaller half-size, and a negative radius becomes 0.
        r = Math.Max(0, Math.Min(r, Math.Min(hw, hd) - 1e-9));
        var pts = new List<CadVector2>();
        (double ox, double oy, double start)[] corners =
        {
            (hw - r, -hd + r, -Math.PI / 2.0),
            (hw - r, hd - r, 0.0),
            (-hw + r, hd - r, Math.PI / 2.0),
            (-hw + r, -hd + r, Math.PI),
        };

        // Corners run bottom-right, top-right, top-left, bottom-left, each a quarter arc from its
        // start angle, giving a counterclockwise ring. With r=0 each corner yields segments+1
        // identical points, which Clean collapses into a plain rectangle.
        foreach (var (ox, oy, start) in corners)
        {
            for (var i = 0; i <= segments; i++)
            {
                var a = start + (i * Math.PI / 2.0 / segments);
                pts.Add(new CadVector2(cx + ox + (r * Math.Cos(a)), cy + oy + (r * Math.Sin(a))));
            }
        }

        return Clean(pts).ToArray();
    }

    /// <summary>原点中心・半幅・半奥行き・半径の角丸矩形の符号付き距離。</summary>
    public static double SignedDistanceRoundedRectangle(double x, double y, double hw, double hd, double r)
    {
        // Standard rounded-box distance, negated so that inside is positive, like SignedDistance.
        // E.g. hw=2, hd=1, r=0.5 at (3,0): ax=1.5, ay=-0.5, outside=1.5, result -(1.5-0.5) = -1,
        // one unit beyond the right edge.
        r = Math.Max(0, Math.Min(r, Math.Min(hw, hd)));
        var ax = Math.Abs(x) - (hw - r);
        var ay = Math.Abs(y) - (hd - r);
        var outside = Math.Sqrt(Math.Pow(Math.Max(ax, 0), 2) + Math.Pow(Math.Max(ay, 0), 2)) + Math.Min(Math.Max(ax, ay), 0);
        return -(outside - r);
    }

    /// <summary>多角形を直線 a*x+b*y=c の片側（内側）で切る（Sutherland-Hodgman）。</summary>
    public static CadVector2[] ClipHalf(IReadOnlyList<CadVector2> polygon, double a, double b, double c)
    {
        var result = new List<CadVector2>();
        for (var i = 0; i < polygon.Count; i++)
        {
            var cur = polygon[i];
            var nxt = polygon[(i + 1) % polygon.Count];
            var dCur = (a * cur.X) + (b * cur.Y) - c;
            var dNxt = (a * nxt.X) + (b * nxt.Y) - c;
            // The kept side is a*x+b*y <= c, so vertices exactly on the line are kept.
            if (dCur <= 0)
            {
                result.Add(cur);
            }

            // An intersection is added only on a strict sign change, so a touching vertex is not
            // duplicated; t then lies strictly between 0 and 1.
            if ((dCur < 0 && dNxt > 0) || (dCur > 0 && dNxt < 0))
            {
                var t = dCur / (dCur - dNxt);
                result.Add(new CadVector2(cur.X + ((nxt.X - cur.X) * t), cur.Y + ((nxt.Y - cur.Y) * t)));
            }
        }

        // Fewer than three points means nothing survived, and an empty array is returned.
        return result.Count < 3 ? Array.Empty<CadVector2>() : Clean(result).ToArray();
    }

    /// <summary>多角形を凸多角形で切る。</summary>
    public static CadVector2[] ClipConvex(IReadOnlyList<CadVector2> polygon, IReadOnlyList<CadVector2> convex)
    {
        if (polygon.Count < 3 || convex.Count < 3)
        {
            return Array.Empty<CadVector2>();
        }

        // Orienting the clipper counterclockwise puts its interior on the left of each a→b edge,
        // which the half-plane coefficients below rely on. The subject polygon need not be convex,
        // but the clipper must be.
        var cv = CounterClockwise(convex);
        IReadOnlyList<CadVector2> result = polygon;
        for (var i = 0; i < cv.Length && result.Count >= 3; i++)
        {
            var a = cv[i];
            var b = cv[(i + 1) % cv.Length];
            // a->b の左側が内側の半平面
            var aa = b.Y - a.Y;
            var bb = a.X - b.X;
            result = ClipHalf(result, aa, bb, (aa * a.X) + (bb * a.Y));
        }

        return result.Count < 3 ? Array.Empty<CadVector2>() : result.ToArray();
    }

    /// <summary>x = u0 の縦線で最初の多角形を切った y 区間から、残りの多角形の区間を差し引いた y 範囲を返す。</summary>
    public static List<(double lo, double hi)> LineCut(IReadOnlyList<IReadOnlyList<CadVector2>> polys, double u0)
    {
        // Finds where the ring crosses x = u0. The half-open test skips vertical edges, so the
        // division never hits zero.
        List<(double lo, double hi)> Single(IReadOnlyList<CadVector2> ring)
        {
            var ys = new List<double>();
            // 偶奇規則
            for (var i = 0; i < ring.Count; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Count];
                if ((p.X > u0) != (q.X > u0))
                {
                    var t = (u0 - p.X) / (q.X - p.X);
                    ys.Add(p.Y + ((q.Y - p.Y) * t));
                }
            }

            // Sorted crossings pair up under the even-odd rule into inside intervals, and slivers
            // thinner than 1e-9 are dropped.
            ys.Sort();
            var pairs = new List<(double lo, double hi)>();
            for (var i = 0; i + 1 < ys.Count; i += 2)
            {
                if (ys[i + 1] - ys[i] > 1e-9)
                {
                    pairs.Add((ys[i], ys[i + 1]));
                }
            }

            return pairs;
        }

        var cur = Single(polys[0]);
        for (var pi = 1; pi < polys.Count; pi++)
        {
            // Each interval of a later polygon is subtracted from the running set; e.g. cur
            // [(0,10)] minus (3,4) gives (0,3) and (4,10). An interval covering a piece completely
            // removes it.
            foreach (var seg in Single(polys[pi]))
            {
                var next = new List<(double lo, double hi)>();
                foreach (var c in cur)
                {
                    // Intervals that only touch at an end count as not overlapping.
                    if (seg.hi <= c.lo || seg.lo >= c.hi)
                    {
                        next.Add(c);
                        continue;
                    }

                    if (seg.lo > c.lo + 1e-9)
                    {
                        next.Add((c.lo, seg.lo));
                    }

                    if (seg.hi < c.hi - 1e-9)
                    {
                        next.Add((seg.hi, c.hi));
                    }
                }

                cur = next;
            }
        }

        return cur;
    }

    /// <summary>
    /// An empty polygon returns the infinities unchanged, with the low bounds above the high ones.
    /// </summary>
    public static (double uLo, double uHi, double vLo, double vHi) Bounds(IReadOnlyList<CadVector2> polygon)
    {
        var uLo = double.PositiveInfinity;
        var uHi = double.NegativeInfinity;
        var vLo = double.PositiveInfinity;
        var vHi = double.NegativeInfinity;
        foreach (var q in polygon)
        {
            uLo = Math.Min(uLo, q.X);
            uHi = Math.Max(uHi, q.X);
            vLo = Math.Min(vLo, q.Y);
            vHi = Math.Max(vHi, q.Y);
        }

        return (uLo, uHi, vLo, vHi);
    }

    public static CadVector2[] Move(IReadOnlyList<CadVector2> polygon, double dx, double dy)
    {
        return polygon.Select(q => new CadVector2(q.X + dx, q.Y + dy)).ToArray();
    }

    /// <summary>
    /// Rotates about the origin, counterclockwise by a radians.
    /// </summary>
    public static CadVector2[] Rotate(IReadOnlyList<CadVector2> polygon, double a)
    {
        var cc = Math.Cos(a);
        var ss = Math.Sin(a);
        return polygon.Select(q => new CadVector2((q.X * cc) - (q.Y * ss), (q.X * ss) + (q.Y * cc))).ToArray();
    }

    /// <summary>中心を原点とする円の面積。</summary>
    public static double CircleArea(double r)
    {
        // Non-positive or NaN radii give 0.
        return r > 0 ? Math.PI * r * r : 0.0;
    }

    /// <summary>中心を原点とする多角形と半径 r の円の重なり面積。各辺を扇形と三角形に分けて足し合わせる。</summary>
    public static double PolyCircleArea(IReadOnlyList<CadVector2> polygon, double r)
    {
        if (!(r > 0) || polygon.Count < 3)
        {
            return 0;
        }

        var area = 0.0;
        var r2 = r * r;
        // For each edge, |pa + t·(pb−pa)|² = r² is a quadratic in t. Its roots strictly inside
        // (0,1) split the edge into pieces that lie wholly inside or wholly outside the circle.
        // Tangent edges and degenerate edges are not split.
        for (var k = 0; k < polygon.Count; k++)
        {
            var pa = polygon[k];
            var pb = polygon[(k + 1) % polygon.Count];
            var dx = pb.X - pa.X;
            var dy = pb.Y - pa.Y;
            var aa = (dx * dx) + (dy * dy);
            var bb = 2.0 * ((pa.X * dx) + (pa.Y * dy));
            var cc = (pa.X * pa.X) + (pa.Y * pa.Y) - r2;
            var pts = new List<double> { 0.0 };
            if (aa > 1e-18)
            {
                var disc = (bb * bb) - (4.0 * aa * cc);
                if (disc > 0)
                {
                    var sq = Math.Sqrt(disc);
                    foreach (var t in new[] { (-bb - sq) / (2.0 * aa), (-bb + sq) / (2.0 * aa) })
                    {
                        if (t > 1e-12 && t < 0.999999999999)
                        {
                            pts.Add(t);
                        }
                    }
                }
            }

            pts.Add(1.0);
            pts.Sort();
            for (var i = 0; i < pts.Count - 1; i++)
            {
                var pp = new CadVector2(pa.X + (dx * pts[i]), pa.Y + (dy * pts[i]));
                var qq = new CadVector2(pa.X + (dx * pts[i + 1]), pa.Y + (dy * pts[i + 1]));
                var mid = new CadVector2((pp.X + qq.X) / 2.0, (pp.Y + qq.Y) / 2.0);
                var cross = (pp.X * qq.Y) - (pp.Y * qq.X);
                // An inside piece adds its triangle with the origin. An outside piece adds the
                // circular sector r²·θ/2 with signed angle θ. The slight shrink of r² sends pieces
                // lying on the circle to the sector branch.
                if ((mid.X * mid.X) + (mid.Y * mid.Y) < r2 * 0.999999999)
                {
                    area += cross / 2.0;
                }
                else
                {
                    area += r2 * Math.Atan2(cross, (pp.X * qq.X) + (pp.Y * qq.Y)) / 2.0;
                }
            }
        }

        // Signed sums are used, so orientation does not matter. E.g. a 2×2 square with r=10 gives
        // 4, and with r=0.5 the angles sum to 2π, giving π·0.25.
        return Math.Abs(area);
    }

    /// <summary>2円が重なるレンズ（lens 形の交差）の面積。交差が無ければ 0。</summary>
    public static double LensArea(double r1, double r2, double d)
    {
        if (!(r1 > 0) || !(r2 > 0))
        {
            return 0;
        }

        d = Math.Abs(d);
        if (d >= r1 + r2)
        {
            return 0;
        }

        // One circle lies inside the other; this also covers d=0 with equal radii, before the
        // division by d below.
        if (d <= Math.Abs(r1 - r2))
        {
            return Math.PI * Math.Pow(Math.Min(r1, r2), 2);
        }

        // a1 and a2 are the half-angles subtended by the chord at each centre; clamping absorbs
        // rounding outside [-1,1].
        var a1 = Math.Acos(Math.Clamp(((d * d) + (r1 * r1) - (r2 * r2)) / (2 * d * r1), -1, 1));
        var a2 = Math.Acos(Math.Clamp(((d * d) + (r2 * r2) - (r1 * r1)) / (2 * d * r2), -1, 1));
        // The two sectors minus the kite between the centres (Heron form). E.g. r1=r2=d=1: 2π/3 −
        // √3/2 ≈ 1.228.
        return (r1 * r1 * a1) + (r2 * r2 * a2) - (0.5 * Math.Sqrt(Math.Max(0, (-d + r1 + r2) * (d + r1 - r2) * (d - r1 + r2) * (d + r1 + r2))));
    }

    /// <summary>2円のレンズと多角形の重なり面積。両円が多角形に収まれば解析式、そうでなければ円を多角形で近似して切る。</summary>
    public static double PolyLensArea(IReadOnlyList<CadVector2> polygon, double r1, double x1, double r2, double x2)
    {
        bool Contains(double r, double x)
        {
            // Containment is only sampled at 64 points on the circle; both circles are centred on
            // the x-axis.
            return Circle(x, 0, r, 64).All(q => Inside(q, polygon));
        }

        if (Contains(r1, x1) && Contains(r2, x2))
        {
            return LensArea(r1, r2, x2 - x1);
        }

        var circle1 = Circle(x1, 0, r1, 512);
        var circle2 = Circle(x2, 0, r2, 512);
        // The lens is the intersection of two convex 512-gons, so it is convex and valid as a
        // clipper for the possibly non-convex polygon.
        var lens = ClipConvex(circle1, circle2);
        if (lens.Length < 3)
        {
            return 0;
        }

        var inter = ClipConvex(polygon, lens);
        return inter.Length < 3 ? 0.0 : Math.Abs(Area(inter));
    }

    /// <summary>中心 (0,0) の六角形（対辺寸法 af・回転角 ang）。e が完全な対角寸法より小さければ角を半径 e/2 の円弧で落とす。</summary>
    public static CadVector2[] Hex(double af, double ang, double? e = null)
    {
        // u is the circumradius: the flats lie af/2 from the centre, and the corners lie
        // (af/2)/cos 30° away. E.g. af=10 gives u≈5.774, so corners are ≈11.547 apart. Corners sit
        // at angle ang + k·60°.
        var u = af / Sqrt3;
        double? m = e.HasValue && e.Value < (2.0 * u) - 1e-9 ? (double?)(e.Value / 2.0) : null;
        var pts = new List<CadVector2>();
        for (var i = 0; i < 6; i++)
        {
            var a = ang + (i * Math.PI / 3.0);
            if (m is not double mm)
            {
                pts.Add(new CadVector2(u * Math.Cos(a), u * Math.Sin(a)));
                continue;
            }

            // beta is the angle between a flat's normal and the point where the radius-m circle
            // meets that flat. gMax = 30° − beta is the arc half-span around each corner; e.g.
            // af=10, e=11: m=5.5, beta≈24.6°, gMax≈5.4°. If m ≤ af/2, beta is 0 and the arcs join
            // into a circle.
            var beta = Math.Acos(Math.Min(1.0, af / 2.0 / mm));
            var gMax = (Math.PI / 6.0) - beta;
            for (var j = 0; j <= 4; j++)
            {
                var g = a - gMax + ((2.0 * gMax * j) / 4.0);
                pts.Add(new CadVector2(mm * Math.Cos(g), mm * Math.Sin(g)));
            }
        }

        return Clean(pts).ToArray();
    }

    public static double RHex(double th, double af, double phi)
    {
        // d is the angle from the nearest flat normal, folded into [−π/6, π/6], for a hex whose
        // corners sit at phi as in Hex. E.g. th=phi gives d=π/6 and the radius af/√3.
        var d = NormAngle(th - phi - (Math.PI / 6.0)) % (Math.PI / 3.0);
        if (d > Math.PI / 6.0)
        {
            d -= Math.PI / 3.0;
        }

        return af / 2.0 / Math.Cos(d);
    }

    public static double RStrip(double th, double we, double phi)
    {
        var c = Math.Cos(th - phi);
        var s = Math.Sin(th - phi);
        // Only rays with a positive component along phi meet the strip; a ray running along the
        // strip's direction returns 1e9.
        if (c <= 1e-12)
        {
            return 0.0;
        }

        return Math.Abs(s) < 1e-12 ? 1e9 : we / 2.0 / Math.Abs(s);
    }

    public static double RayRoundedRectangle(double th, double hw, double hd, double r)
    {
        var ux = Math.Cos(th);
        var uy = Math.Sin(th);
        double lo = 0;
        // hw+hd+1 exceeds the corner distance √(hw²+hd²), so the bisection starts with the
        // boundary inside [lo, hi]. Positive distance means inside, so lo tracks the inside and 60
        // halvings narrow the gap by 2⁻⁶⁰.
        double hi = hw + hd + 1;
        for (var i = 0; i < 60; i++)
        {
            var mid = (lo + hi) / 2.0;
            if (SignedDistanceRoundedRectangle(mid * ux, mid * uy, hw, hd, r) > 0)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        return (lo + hi) / 2.0;
    }

    public static double PetalR(double dm, double dv, int n, double th)
    {
        // The radius peaks at dm/2 where θ = π/2 + 2πk/n and drops to dv/2 halfway between peaks.
        return ((dm + dv) / 4.0) + (((dm - dv) / 4.0) * Math.Cos(n * (th - (Math.PI / 2.0))));
    }

    public static double PetalRd(double dm, double dv, int n, double th)
    {
        // Derivative of PetalR with respect to th.
        return -((dm - dv) / 4.0) * n * Math.Sin(n * (th - (Math.PI / 2.0)));
    }

    public static (double ra, double rb, bool cutIsB) PetalCurvature(double dm, double dv, int n)
    {
        var a = (dm - dv) / 4.0;
        var bb = dm / 2.0;
        var cc = dv / 2.0;
        // Polar curvature radius at extrema, where r'=0, is r²/|r − r''|. At tips r=dm/2 and
        // r''=−a·n². At valleys r=dv/2 and r''=+a·n², and cutIsB is true when dv/2 < a·n², which
        // makes the valley concave.
        return (bb * bb / (bb + (a * n * n)), cc * cc / Math.Abs(cc - (a * n * n)), cc < a * n * n);
    }

    public static double[] PetalAngles(double dm, double dv, int n)
    {
        var set = new SortedSet<double>();
        for (var i = 0; i < 360; i++)
        {
            set.Add(i * Tau / 360.0);
        }

        // Besides 360 uniform angles, this adds the angles where the curve's x or y coordinate
        // reaches its maximum or minimum, so the polygon's extents match the curve.
        foreach (var (f, sign) in new[]
        {
            ((Func<double, double>)Math.Cos, 1),
            ((Func<double, double>)Math.Cos, -1),
            ((Func<double, double>)Math.Sin, 1),
            ((Func<double, double>)Math.Sin, -1),
        })
        {
            double G(double t)
            {
                return sign * PetalR(dm, dv, n, t) * f(t);
            }

            double bt = 0;
            var bg = double.NegativeInfinity;
            for (var i = 0; i < 3600; i++)
            {
                var t = i * Tau / 3600.0;
                var g = G(t);
                if (g > bg)
                {
                    bg = g;
                    bt = t;
                }
            }

            // Golden-section search refines the best coarse sample within one scan step (2π/3600)
            // on each side.
            double lo = bt - 0.0017453292519943296;
            double hi = bt + 0.0017453292519943296;
            var phi = (Math.Sqrt(5) - 1) / 2;
            for (var i = 0; i < 80; i++)
            {
                var cc = hi - (phi * (hi - lo));
                var dd = lo + (phi * (hi - lo));
                if (G(cc) > G(dd))
                {
                    hi = dd;
                }
                else
                {
                    lo = cc;
                }
            }

            var at = NormAngle((lo + hi) / 2.0);
            // A refined angle is added only if it is not within 1e-7 of an existing angle,
            // including across the wrap at Tau. The SortedSet keeps the output ascending, which
            // gives a counterclockwise polygon.
            if (!set.Any(x => Math.Abs(x - at) < 1e-7 || Math.Abs(x - at) > Tau - 1e-7))
            {
                set.Add(at);
            }
        }

        return set.ToArray();
    }

    public static CadVector2 PetalPoint(double dm, double dv, int n, double th, double s)
    {
        var r = PetalR(dm, dv, n, th);
        var rd = PetalRd(dm, dv, n, th);
        var c = Math.Cos(th);
        var sn = Math.Sin(th);
        var bx = r * c;
        var by = r * sn;
        // (tx, ty) is the derivative of the curve point with respect to th. Rotated clockwise it
        // becomes the outward normal for this counterclockwise curve, so subtracting s·normal
        // moves the point inward by s.
        var tx = (rd * c) - (r * sn);
        var ty = (rd * sn) + (r * c);
        var len = Math.Sqrt((tx * tx) + (ty * ty));
        if (len < 1e-15)
        {
            len = 1;
        }

        var px = ty / len;
        var py = -tx / len;
        return new CadVector2(bx - (s * px), by - (s * py));
    }

    /// <summary>
    /// 頭部の外形多角形。S01 は円、それ以外は花弁形。s は輪郭を内側へずらす量。
    /// </summary>
    public static CadVector2[] HeadPolygon(string style, double d, double dm, double dv, int n, double s = 0.0)
    {
        // "S01" gives a 192-gon of radius d/2 − s, floored at 0.001. Other styles give petal
        // points at PetalAngles, offset inward by s.
        return style == "S01" ? Circle(0, 0, Math.Max(0.001, (d / 2.0) - s)) : PetalAngles(dm, dv, n).Select(t => PetalPoint(dm, dv, n, t, s)).ToArray();
    }
}
