/*
 * Pure 2D polygon helpers for a soap-dish template: even-odd point tests, shoelace area, edge
 * distances, sampled outlines, half-plane and convex clipping, inclusion–exclusion union area,
 * vertical line cuts, bounds and a wall ring builder. The class holds no state, and every method
 * works on the vertex lists it is given. RoundedRectangle and RawRounded both walk the Corners
 * table, so a rounded outline always has the same vertex order. Ring builds outer and inner
 * contours with the same vertex count, pairs them index by index, splits and tags those pairs
 * where gaps are cut, then assembles bands and ring polygons from the tagged sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>肥皂盘模板用的纯二维多边形运算：点内判定、面积、距离、
/// 参数化形状、半平面 / 凸多边形裁剪、直线截交以及壁厚环形截面。</summary>
public static class SoapDishPolygons
{
    #region 基础

    /// <summary>
    /// Even-odd ray casting: a horizontal ray goes right from the point, and the result flips at
    /// each edge it crosses. An empty polygon yields false, and points lying exactly on an edge can
    /// land on either side.
    /// </summary>
    public static bool Inside(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        var inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            // Both ends are compared with a strict >, so horizontal edges never count and a shared
            // vertex is counted once; the division is safe because the two endpoints lie on
            // opposite sides of point.Y.
            if (pi.Y > point.Y != pj.Y > point.Y &&
                point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>带符号面积, 逆时针为正.</summary>
    public static double Area(IReadOnlyList<CadVector2> polygon)
    {
        double area = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var p = polygon[i];
            var q = polygon[(i + 1) % polygon.Count];
            // Shoelace sum. For the unit square (0,0),(1,0),(1,1),(0,1) the terms add to 2, giving
            // area 1; a clockwise order gives -1.
            area += p.X * q.Y - q.X * p.Y;
        }
        return area / 2;
    }

    public static double Distance(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        // Measures distance to the boundary edges, not to the filled region; an empty polygon
        // returns positive infinity.
        double best = double.PositiveInfinity;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            double abx = b.X - a.X, aby = b.Y - a.Y;
            double len2 = abx * abx + aby * aby;
            // Projects the point onto the edge and clamps t to [0,1]; a zero-length edge falls
            // back to vertex a. For point (2,1) and edge (0,0)-(1,0), t=2 clamps to 1, giving √2.
            double t = len2 > 0 ? ((point.X - a.X) * abx + (point.Y - a.Y) * aby) / len2 : 0;
            t = Math.Max(0, Math.Min(1, t));
            double dx = point.X - a.X - t * abx;
            double dy = point.Y - a.Y - t * aby;
            best = Math.Min(best, Math.Sqrt(dx * dx + dy * dy));
        }
        return best;
    }

    /// <summary>
    /// Positive when Inside reports the point inside, negative otherwise, with magnitude equal to
    /// the boundary distance.
    /// </summary>
    public static double SignedDistance(CadVector2 point, IReadOnlyList<CadVector2> polygon)
        => (Inside(point, polygon) ? 1 : -1) * Distance(point, polygon);

    /// <summary>去掉重合的相邻顶点和闭合多线的收尾顶点.</summary>
    public static List<CadVector2> Clean(IEnumerable<CadVector2> points)
    {
        var result = new List<CadVector2>();
        foreach (var p in points)
            if (result.Count == 0 || Dist(p, result[result.Count - 1]) > 1e-9)
                result.Add(p);
        // Drops trailing vertices that repeat the first one so the ring is not explicitly closed;
        // at least one point is kept.
        while (result.Count > 1 && Dist(result[0], result[result.Count - 1]) <= 1e-9)
            result.RemoveAt(result.Count - 1);
        return result;
    }

    private static double Dist(CadVector2 a, CadVector2 b)
    {
        double dx = a.X - b.X, y = a.Y - b.Y;
        return Math.Sqrt(dx * dx + y * y);
    }

    /// <summary>返回逆时针顶点顺序的副本.</summary>
    public static CadVector2[] CounterClockwise(IReadOnlyList<CadVector2> polygon)
        => Area(polygon) < 0 ? polygon.Reverse().ToArray() : polygon.ToArray();

    /// <summary>返回顺时针顶点顺序的副本.</summary>
    public static CadVector2[] Clockwise(IReadOnlyList<CadVector2> polygon)
        => Area(polygon) > 0 ? polygon.Reverse().ToArray() : polygon.ToArray();

    #endregion

    #region 参数化形状

    /// <summary>圆角矩形. 四个圆角各用 9 个点近似.</summary>
    public static CadVector2[] RoundedRectangle(double hw, double hd, double r, double cx = 0, double cy = 0)
    {
        // Negative r becomes 0, and r is held just under hw and hd so opposite arcs never meet.
        // With r=0 the nine points of each corner coincide and Clean merges them.
        r = Math.Max(0, Math.Min(Math.Min(r, hw - 1e-9), hd - 1e-9));
        // The outline starts at the front midpoint and runs counterclockwise through the
        // right-front, right-back, left-back and left-front corners.
        var points = new List<CadVector2> { new(cx, cy - hd) };   // 前中端点
        // Four corners of nine samples each plus the start point give 37 vertices before cleaning.
        foreach (var (ax, ay, start) in Corners(hw, hd, r))
            for (int s = 0; s <= 8; s++)
            {
                double a = start + s / 8.0 * Math.PI / 2;
                points.Add(new CadVector2(cx + ax + r * Math.Cos(a), cy + ay + r * Math.Sin(a)));
            }
        return Clean(points).ToArray();
    }

    /// <summary>(圆角圆心x, 圆角圆心y, 起始角), 依次为右前、右后、左后、左前.</summary>
    private static (double ax, double ay, double start)[] Corners(double hw, double hd, double r) =>
    [
        (hw - r, -hd + r, -Math.PI / 2),
        (hw - r,  hd - r, 0),
        (-hw + r, hd - r, Math.PI / 2),
        (-hw + r, -hd + r, Math.PI)
    ];

    /// <summary>圆角矩形面积: 4hw·hd 减去四个圆角各损失的 (1 − π/4)r², 合计 (4 − π)r².</summary>
    public static double RoundedRectangleArea(double hw, double hd, double r)
    {
        // Example: hw=2, hd=1, r=1 gives 8 − (4 − π) ≈ 7.14. Here r is clamped to hw and hd
        // without the small margin RoundedRectangle uses.
        r = Math.Max(0, Math.Min(Math.Min(r, hw), hd));
        return 4 * hw * hd - (4 - Math.PI) * r * r;
    }

    public static CadVector2[] Circle(double cx, double cy, double r, int n = 32)
    {
        var points = new CadVector2[n];
        for (int i = 0; i < n; i++)
        {
            // n evenly spaced samples run counterclockwise from angle 0, and the first point is
            // not repeated at the end.
            double t = (double)i / n * 2 * Math.PI;
            points[i] = new CadVector2(cx + r * Math.Cos(t), cy + r * Math.Sin(t));
        }
        return points;
    }

    /// <summary>椭圆. 中心 (cx, cy), 半轴 a、b.</summary>
    public static CadVector2[] Ellipse(double cx, double cy, double a, double b, int n = 48)
    {
        var points = new CadVector2[n];
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / n * 2 * Math.PI;
            points[i] = new CadVector2(cx + a * Math.Cos(t), cy + b * Math.Sin(t));
        }
        return points;
    }

    /// <summary>长圆孔 / 跑道形. 中心 (cu, cv), 半径 = width/2; 两端半圆各用 n+1 个点近似.</summary>
    public static CadVector2[] Stadium(double cu, double cv, double length, double width, bool alongU, int n = 8)
    {
        // straight is half the length of the flat sides. For length 10 and width 4, r=2 and the
        // arc centres sit at ±3; if length is below width it clamps to 0.
        double r = width / 2, straight = Math.Max(0, length / 2 - r);
        var list = new List<CadVector2>(2 * n + 2);
        for (int i = 0; i <= n; i++)                       // 右半圆
        {
            // The right half-circle sweeps from −π/2 to π/2 around (+straight, 0), and the left
            // half from π/2 to 3π/2, giving 2n+2 counterclockwise points.
            double a = -Math.PI / 2 + (double)i / n * Math.PI;
            list.Add(new CadVector2(straight + r * Math.Cos(a), r * Math.Sin(a)));
        }
        for (int i = 0; i <= n; i++)                       // 左半圆
        {
            double a = Math.PI / 2 + (double)i / n * Math.PI;
            list.Add(new CadVector2(-straight + r * Math.Cos(a), r * Math.Sin(a)));
        }
        // When alongU is false, each local point (x, y) is rotated a quarter turn to (−y, x), so
        // the long axis runs along V.
        return list.Select(q => alongU ? new CadVector2(cu + q.X, cv + q.Y) : new CadVector2(cu - q.Y, cv + q.X)).ToArray();
    }

    #endregion

    #region 裁剪

    /// <summary>多边形在 a·x + b·y − c ≤ 0 一侧留下的部分.</summary>
    public static CadVector2[] ClipHalf(IReadOnlyList<CadVector2> polygon, double a, double b, double c)
    {
        // One Sutherland–Hodgman pass. Vertices with d ≤ 0 are kept, and an interpolated point is
        // added only where an edge strictly changes sign. For dp=−1 and dq=3, t=0.25.
        var result = new List<CadVector2>(polygon.Count + 2);
        for (int i = 0; i < polygon.Count; i++)
        {
            var p = polygon[i];
            var q = polygon[(i + 1) % polygon.Count];
            double dp = a * p.X + b * p.Y - c, dq = a * q.X + b * q.Y - c;
            if (dp <= 0) result.Add(p);
            if ((dp < 0 && dq > 0) || (dp > 0 && dq < 0))
            {
                double t = dp / (dp - dq);
                result.Add(new CadVector2(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t));
            }
        }
        // Fewer than three survivors means nothing usable remains, and an empty array is returned.
        return result.Count < 3 ? Array.Empty<CadVector2>() : result.ToArray();
    }

    /// <summary>多边形被凸多边形裁剪, 逐条边做半平面裁剪.</summary>
    public static CadVector2[] ClipConvex(IReadOnlyList<CadVector2> polygon, IReadOnlyList<CadVector2> convex)
    {
        if (polygon == null || polygon.Count < 3 || convex == null || convex.Count < 3) return Array.Empty<CadVector2>();
        // Counterclockwise order puts the interior on the left of each clip edge.
        var clip = Area(convex) < 0 ? convex.Reverse().ToArray() : convex.ToArray();    // 统一为逆时针
        IReadOnlyList<CadVector2> result = polygon;
        // Stops early once the polygon has been clipped away.
        for (int i = 0; i < clip.Length && result.Count >= 3; i++)
        {
            var from = clip[i];
            var to = clip[(i + 1) % clip.Length];
            // For edge from→to, (a, b) = (dy, −dx) points to the right, so keeping a·x + b·y − c ≤
            // 0 keeps the left side. The edge (0,0)→(1,0) gives −y ≤ 0, that is y ≥ 0.
            double a = to.Y - from.Y, b = from.X - to.X;
            result = ClipHalf(result, a, b, a * from.X + b * from.Y);
        }
        return result.Count < 3 ? Array.Empty<CadVector2>() : result.ToArray();
    }

    /// <summary>若干凸多边形的并集面积, 按容斥原理对 2^n − 1 个子集的交集面积求和. 最多 10 个.</summary>
    public static double UnionAreaConvex(IReadOnlyList<IReadOnlyList<CadVector2>> polygons)
    {
        // Null, under-three-vertex and near-zero-area inputs are dropped before counting, so the
        // 10-polygon cap applies to the filtered list (up to 1023 subsets).
        var list = polygons.Where(q => q != null && q.Count >= 3 && Math.Abs(Area(q)) > 1e-12).ToList();
        int m = list.Count;
        if (m > 10) throw new InvalidOperationException("并集面积最多支持 10 个凸多边形。");
        double total = 0;
        // Each mask bit selects one polygon. For two polygons, masks 1 and 2 add their areas and
        // mask 3 subtracts their overlap.
        for (int mask = 1; mask < (1 << m); mask++)
        {
            IReadOnlyList<CadVector2>? current = null;
            int count = 0;
            for (int i = 0; i < m; i++)
                if ((mask & (1 << i)) != 0)
                {
                    count++;
                    // Intersections of convex polygons stay convex, so a running intersection
                    // remains a valid input to ClipConvex.
                    current = current == null ? list[i] : ClipConvex(current, list[i]);   // 逐个求交得子集交集
                    // An empty intersection ends the subset early, and the check below then skips
                    // it.
                    if (current.Count == 0) break;
                }
            if (current != null && current.Count > 0)
                total += (count % 2 == 1 ? 1 : -1) * Math.Abs(Area(current));   // 奇数个加, 偶数个减
        }
        return total;
    }

    #endregion

    #region 切面(直线截交)

    /// <summary>竖直线 u = u0 与多边形相交所得的 (v0, v1) 区间.</summary>
    public static List<(double V0, double V1)> LineCut(IEnumerable<IReadOnlyList<CadVector2>> polygons, double u0)
    {
        // Collects the V value of every edge crossing of u = u0 across all polygons. The (x > u0)
        // test counts a vertex on the line once and skips vertical edges, so the division never
        // has a zero denominator.
        var crossings = new List<double>();
        foreach (var poly in polygons)
            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Count];
                if ((a.X > u0) != (b.X > u0))
                {
                    double t = (u0 - a.X) / (b.X - a.X);
                    crossings.Add(a.Y + (b.Y - a.Y) * t);
                }
            }
        // Sorted crossings are paired even-odd, so crossings 0, 2, 5, 6 give intervals (0,2) and
        // (5,6); intervals under 1e-9 are dropped.
        crossings.Sort();
        var pairs = new List<(double V0, double V1)>();
        for (int i = 0; i + 1 < crossings.Count; i += 2)
            if (crossings[i + 1] - crossings[i] > 1e-9) pairs.Add((crossings[i], crossings[i + 1]));
        return pairs;
    }

    #endregion

    #region 包围盒

    public static (double MinU, double MaxU, double MinV, double MaxV) Bounds(IReadOnlyList<CadVector2> polygon)
    {
        // An empty polygon returns the inverted box (1e9, −1e9, 1e9, −1e9).
        double u0 = 1e9, u1 = -1e9, v0 = 1e9, v1 = -1e9;
        foreach (var p in polygon)
        {
            u0 = Math.Min(u0, p.X); u1 = Math.Max(u1, p.X);
            v0 = Math.Min(v0, p.Y); v1 = Math.Max(v1, p.Y);
        }
        return (u0, u1, v0, v1);
    }

    #endregion

    #region 壁厚环形截面

    /// <summary>
    /// Follows the same vertex walk as RoundedRectangle but skips Clean, so outer and inner
    /// contours always have 37 entries each. The end of each corner arc is tagged with the side
    /// that starts there; the start point is tagged 'f', and other arc points are tagged 'a'.
    /// </summary>
    private static (double U, double V, char Side)[] RawRounded(double hw, double hd, double r)
    {
        r = Math.Max(0, Math.Min(Math.Min(r, hw - 1e-9), hd - 1e-9));
        var points = new List<(double U, double V, char Side)> { (0, -hd, 'f') };
        char[] sides = ['r', 'b', 'l', 'f'];
        var corners = Corners(hw, hd, r);
        for (int i = 0; i < 4; i++)
        {
            var (ax, ay, start) = corners[i];
            for (int s = 0; s <= 8; s++)
            {
                double a = start + s / 8.0 * Math.PI / 2;
                points.Add((ax + r * Math.Cos(a), ay + r * Math.Sin(a), s == 8 ? sides[i] : 'a'));
            }
        }
        return points.ToArray();
    }

    private static CadVector2 P((double U, double V, char Side) p) => new(p.U, p.V);

    /// <summary>外、内两条圆角矩形轮廓的顶点, 两者顶点一一对应.</summary>
    public static (CadVector2[] Outer, CadVector2[] Inner) RingPairs(double hw, double hd, double r, double t)
    {
        // No Clean here, so the two arrays stay index-aligned.
        var outer = RawRounded(hw, hd, r);
        var inner = RawRounded(hw - t, hd - t, Math.Max(0, r - t));
        return (outer.Select(P).ToArray(), inner.Select(P).ToArray());
    }

    /// <summary>壁厚为 t 的圆角矩形环, 可在指定边上留出缺口. 返回环多边形和相邻顶点对之间的条带.</summary>
    public static SoapDishRing Ring(double hw, double hd, double r, double t,
        IReadOnlyList<SoapDishRingGap>? gaps = null)
        {
        // The inner contour is offset inward by t, and its corner radius shrinks by t but does not
        // go below 0.
        var outer = RawRounded(hw, hd, r);
        var inner = RawRounded(hw - t, hd - t, Math.Max(0, r - t));
        // Each pair joins outer and inner vertices at the same index; a pair's Tag names the side
        // of the span that begins at it.
        var pairs = outer.Select((p, i) => new RingPair { O = new(p.U, p.V), I = new(inner[i].U, inner[i].V), Tag = p.Side }).ToList();

        // 在缺口所在边上按缺口起止坐标插入新的顶点对，缺口内的顶点对标记为 'g'。
        double Coord(char side, CadVector2 o) => side switch { 'f' => o.X, 'r' => o.Y, 'b' => -o.X, _ => -o.Y };
        // Coord maps a side to a coordinate that grows along the walk direction (front x, right y,
        // back −x, left −y); Make inverts that mapping to place a new pair at v on the same side.
        RingPair Make(char side, double v, CadVector2 o, CadVector2 i) =>
            side switch { 'f' => new() { O = new(v, o.Y), I = new(v, i.Y) }, 'r' => new() { O = new(o.X, v), I = new(i.X, v) },
                          'b' => new() { O = new(-v, o.Y), I = new(-v, i.Y) }, _ => new() { O = new(o.X, -v), I = new(i.X, -v) } };
        // Gaps are applied one at a time. Spans already tagged 'g' by an earlier gap no longer
        // match a side.
        foreach (var gap in gaps ?? Array.Empty<SoapDishRingGap>())
        {
            var newPairs = new List<RingPair>(pairs.Count + 2);
            for (int k = 0; k < pairs.Count; k++)
            {
                var p = pairs[k];
                var n = pairs[(k + 1) % pairs.Count];
                newPairs.Add(p);
                // The front side has two spans: left-front arc end to front midpoint, then
                // midpoint to the right-front arc. For a front gap A=−1, B=1, the first span is
                // split at −1 (GapStart) and the second at 1 (GapEnd).
                if (p.Tag != gap.Side) continue;
                double coord0 = Coord(gap.Side, p.O), coord1 = Coord(gap.Side, n.O);
                for (int side = 0; side < 2; side++)
                {
                    double v = side == 0 ? gap.A : gap.B;
                    // A gap end strictly inside the span becomes a new split pair. An end within
                    // 1e-9 of the span start marks the existing pair instead, so no zero-length
                    // band is created. An end B on or past the span end marks the next pair as the
                    // gap end, unless that pair starts another run along the same side.
                    if (v > coord0 + 1e-9 && v < coord1 - 1e-9)
                    {
                        var split = Make(gap.Side, v, p.O, p.I);
                        split.Tag = gap.Side; split.GapStart = side == 0; split.GapEnd = side == 1;
                        newPairs.Add(split);
                    }
                    else if (Math.Abs(v - coord0) <= 1e-9)
                    {
                        // RingPair is a class, so setting the flag on p also changes the entry
                        // already added to newPairs.
                        if (side == 0) p.GapStart = true; else p.GapEnd = true;
                    }
                    else if (side == 1 && v >= coord1 - 1e-9 && n.Tag != gap.Side)
                    {
                        n.GapEnd = true;
                    }
                }
            }
            pairs = newPairs;
            // Tags every pair from a GapStart up to, but not including, the next GapEnd as 'g'.
            // The guard caps the walk at one full lap.
            for (int k = 0; k < pairs.Count; k++)
                if (pairs[k].GapStart)
                {
                    int j = k, guard = 0;
                    while (!pairs[j].GapEnd && guard++ < pairs.Count)
                    {
                        pairs[j].Tag = 'g';
                        j = (j + 1) % pairs.Count;
                    }
                }
        }

        int n2 = pairs.Count;
        bool Filled(int k) => pairs[k].Tag == 'g';

        // (1) 相邻顶点对之间的条带，缺口内不生成
        var bands = new List<CadVector2[]>();
        for (int k = 0; k < n2; k++)
        {
            if (Filled(k)) continue;
            var p = pairs[k];
            var n = pairs[(k + 1) % n2];
            // Each band is the quad outer p, outer n, inner n, inner p. Clean removes coincident
            // corners, such as inner arc points when r − t reaches 0.
            var band = Clean(new[] { p.O, n.O, n.I, p.I });
            if (band.Count >= 3 && Math.Abs(Area(band)) > 1e-9) bands.Add(band.ToArray());
        }

        // (2) 无缺口时为外轮廓带一个内孔的多边形
        var rings = new List<SoapDishRingPolygon>();
        // With no gaps, the result is one polygon: the outer contour with the reversed inner
        // contour as its hole.
        if (!Enumerable.Range(0, n2).Any(Filled))
        {
            rings.Add(new(pairs.Select(q => q.O).ToList(), new[] { pairs.Select(q => q.I).Reverse().ToArray() }));
            return new(rings, bands);
        }
        // 有缺口时，每段两个缺口之间的外链与反向内链围成一个无孔多边形
        int start = Enumerable.Range(0, n2).First(Filled);
        for (int k = 0; k < n2; k++)
        {
            int i = (start + 1 + k) % n2;
            // Only a pair that directly follows a gap pair starts a chain.
            if (!Filled((i - 1 + n2) % n2)) continue;   // 仅从缺口之后的第一个顶点对开始
            var outerChain = new List<int> { i };
            int j = i;
            // The chain runs forward and includes the first gap pair it reaches, because that pair
            // is the far end of the last band. With only pair 3 gapped among ten, the chain is
            // 4..9, 0..3.
            while (!Filled(j)) { j = (j + 1) % n2; outerChain.Add(j); if (outerChain.Count > n2) break; }
            var ring = Clean(outerChain.Select(idx => pairs[idx].O)
                .Concat(outerChain.Select(idx => pairs[idx].I).Reverse()));
            // Forward outer vertices followed by reversed inner vertices close one C-shaped
            // section; slivers under 1e-6 are discarded.
            if (ring.Count >= 3 && Math.Abs(Area(ring)) > 1e-6)
                rings.Add(new(ring.ToArray(), Array.Empty<IReadOnlyList<CadVector2>>()));
        }
        return new(rings, bands);
    }

    /// <summary>
    /// Mutable reference type so flags set through one list remain visible in the other.
    /// </summary>
    private sealed class RingPair { public CadVector2 O, I; public char Tag; public bool GapStart, GapEnd; }

    #endregion
}
