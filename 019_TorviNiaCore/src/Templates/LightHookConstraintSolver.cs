/*
 * Two records carry the outcome of a hook style change and of a basis change, and a static helper
 * class does the 2D polygon geometry. It samples arcs, circles and rounded rectangles, measures
 * area, centroid and distance, and tests whether a point lies inside a ring. It also cleans point
 * lists, clips polygons, cuts vertical slices, computes bounds and estimates SAT overlap. Clipping
 * runs through ClipConvex, which orients the clip ring counter-clockwise and feeds each of its
 * edges to ClipHalf, which passes its output to Clean. LineCut builds on SliceIntervals. The
 * helpers keep no state between calls.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record LightHookStyleChange(
    IReadOnlyDictionary<string, TemplateParameterValue> Draft, string From, string To, bool ResultValid,
    double[] EnvelopeBefore, double[] EnvelopeAfter, IReadOnlyList<TemplateValidationIssue> FirstIssues)
{
    /// <summary>
    /// The three flags compare only the From and To codes, so a change from a code to itself gives
    /// false for all three.
    /// </summary>
    public bool RemovesHoles => From == "S02" && To != "S02";
    public bool RemovesFrame => From == "S03" && To != "S03";
    /// <summary>
    /// True when exactly one side is "S03": S03→S01 gives true, S01→S02 gives false.
    /// </summary>
    public bool HookBaseChanges => (From == "S03") != (To == "S03");
}

public sealed record LightHookBasisChange(
    bool Ok, IReadOnlyDictionary<string, TemplateParameterValue> Changes, string Code, IReadOnlyList<string> Args) // msg-ok: control flow key
{
    /// <summary>
    /// An empty Code yields an empty message; otherwise Code and Args go to Phrase.
    /// </summary>
    public string Message => Code.Length > 0 ? LightHookParameterResolver.Phrase(Code, Args.ToArray()) : ""; // msg-ok: display adapter
}

public static class LightHookPolygons
{
    /// <summary>n+1 точек дуги радиуса r вокруг (cx, cy) от угла a0 до a1.</summary>
    public static List<CadVector2> Arc(double cx, double cy, double r, double a0, double a1, int n)
    {
        var pts = new List<CadVector2>(n + 1);
        for (var i = 0; i <= n; i++)
        {
            // Angles are spaced evenly and include both ends: a0 = 0, a1 = π, n = 2 gives angles
            // 0, π/2 and π.
            var a = a0 + (a1 - a0) * i / n;
            pts.Add(new CadVector2(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
        }
        return pts;
    }

    /// <summary>Лучевой тест (чётно-нечётный), решение для строго внутренней точки.</summary>
    public static bool Inside(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        var inside = false;
        // j starts at the last index, so the first edge tested is the closing edge from the last
        // point to the first.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i]; var pj = polygon[j];
            // An edge counts only when exactly one endpoint lies strictly above the point, so a
            // vertex on the ray is counted once. This also keeps pj.Y − pi.Y from being zero in
            // the division. The crossing must lie to the right of the point.
            if ((pi.Y > point.Y) != (pj.Y > point.Y) &&
                point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>Площадь многоугольника (шнур) — знак задаёт ориентацию обхода CCW/CW.</summary>
    public static double Area(IReadOnlyList<CadVector2> polygon)
    {
        // Positive for counter-clockwise order: the unit square (0,0),(1,0),(1,1),(0,1) gives
        // cross terms 0, 1, 1, 0, a sum of 2 and an area of 1.
        var realArea = 0.0;
        for (var index = 0; index < polygon.Count; index++)
        {
            var current = polygon[index];
            var next = polygon[(index + 1) % polygon.Count];
            realArea += current.X * next.Y - next.X * current.Y;
        }
        return realArea * 0.5;
    }

    /// <summary>Центроид многоугольника (шнур); страховка вырожденному контуру — первая точка.</summary>
    public static CadVector2 Centroid(IReadOnlyList<CadVector2> polygon)
    {
        var realArea = 0.0;
        var centroidX = 0.0;
        var centroidY = 0.0;
        for (var index = 0; index < polygon.Count; index++)
        {
            var current = polygon[index];
            var next = polygon[(index + 1) % polygon.Count];
            var cross = current.X * next.Y - next.X * current.Y;
            realArea += cross;
            centroidX += (current.X + next.X) * cross;
            centroidY += (current.Y + next.Y) * cross;
        }
        // realArea holds twice the signed area, so 3·realArea is the usual 6·A divisor. Near-zero
        // area falls back to the first point.
        return Math.Abs(realArea) < 1e-12 ? polygon[0] : new CadVector2(centroidX / (3.0 * realArea), centroidY / (3.0 * realArea));
    }

    /// <summary>Расстояние точки до кольца (рёбра только). Для signed — через Inside.</summary>
    public static double Distance(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        var min = double.PositiveInfinity;
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count];
            var dx = b.X - a.X; var dy = b.Y - a.Y;
            var len2 = dx * dx + dy * dy;
            // t projects the point onto the edge. It is clamped to [0,1] so the nearest point
            // stays on the segment, and a zero-length edge uses t = 0, its start vertex. An empty
            // ring returns positive infinity.
            double t = len2 <= 0 ? 0 : ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / len2;
            t = Math.Max(0, Math.Min(1, t));
            var px = point.X - a.X - t * dx; var py = point.Y - a.Y - t * dy;
            min = Math.Min(min, Math.Sqrt(px * px + py * py));
        }
        return min;
    }

    /// <summary>Знаковое расстояние до контура: внутри положительное, снаружи отрицательное.</summary>
    public static double SignedDistance(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        // On the boundary the distance is zero, so the sign chosen there has no effect.
        return (Inside(point, polygon) ? 1 : -1) * Distance(point, polygon);
    }

    /// <summary>Дедуп подряд идущих точек, замыкающих дублей и разворотов назад.</summary>
    public static List<CadVector2> Clean(IEnumerable<CadVector2> points)
    {
        var result = new List<CadVector2>();
        foreach (var point in points)
        {
            // Skips a point within 1e-9 of the last kept one.
            if (result.Count == 0 || Dist(point, result[result.Count - 1]) > 1e-9)
                result.Add(point);
        }
        // The ring is closed implicitly, so trailing copies of the first point are dropped.
        while (result.Count > 1 && Dist(result[0], result[result.Count - 1]) <= 1e-9)
            result.RemoveAt(result.Count - 1);
        // коллинеарные развороты назад удаляются
        var index = 0;
        // Removes a vertex where the path goes straight back on itself, and stops at three points.
        // Steps back after a removal so the previous vertex is rechecked against its new
        // neighbour. (0,0),(2,0),(1,0),(1,1) loses (2,0), leaving (0,0),(1,0),(1,1).
        while (result.Count > 3 && index < result.Count)
        {
            var a = result[(index + result.Count - 1) % result.Count];
            var b = result[index];
            var c = result[(index + 1) % result.Count];
            var cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
            var dot = (b.X - a.X) * (c.X - b.X) + (b.Y - a.Y) * (c.Y - b.Y);
            if (Math.Abs(cross) < 1e-12 && dot < 0) { result.RemoveAt(index); index = Math.Max(0, index - 1); }
            else { index += 1; }
        }
        return result;
    }

    private static double Dist(CadVector2 a, CadVector2 b)
    {
        var dx = a.X - b.X; var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Обход против часовой стрелки (уже такой — копия без изменений, иначе разворот).</summary>
    public static CadVector2[] CounterClockwise(IReadOnlyList<CadVector2> polygon)
    {
        // A zero-area input is copied without reversal.
        return Area(polygon) < 0
            ? polygon.Reverse().ToArray()
            : polygon.ToArray();
    }

    /// <summary>Обход по часовой стрелке (уже такой — копия без изменений, иначе разворот).</summary>
    public static CadVector2[] Clockwise(IReadOnlyList<CadVector2> polygon)
    {
        return Area(polygon) > 0
            ? polygon.Reverse().ToArray()
            : polygon.ToArray();
    }

    /// <summary>Круг из n сегментов по углу (по умолчанию 32).</summary>
    public static CadVector2[] Circle(double cx, double cy, double r, int n = 32)
    {
        var pts = new CadVector2[n];
        for (int i = 0; i < n; i++)
        {
            // The last angle stops one step short of 2π, so there is no duplicate closing point.
            // For positive r the order is counter-clockwise.
            var a = i / (double)n * 2 * Math.PI;
            pts[i] = new CadVector2(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }
        return pts;
    }

    /// <summary>
    /// Keeps the side where nx·x + ny·y − offset ≤ 0, one edge at a time. It adds the current
    /// vertex when it is kept, plus the crossing point when the edge passes strictly from one side
    /// to the other. Vertices lying exactly on the line are kept without an added crossing.
    /// </summary>
    public static CadVector2[] ClipHalf(IReadOnlyList<CadVector2> polygon, double nx, double ny, double offset)
    {
        var clipped = new List<CadVector2>(polygon.Count + 2);
        for (var index = 0; index < polygon.Count; index++)
        {
            var current = polygon[index];
            var next = polygon[(index + 1) % polygon.Count];
            var currentValue = nx * current.X + ny * current.Y - offset;
            var nextValue = nx * next.X + ny * next.Y - offset;
            if (currentValue <= 0)
            {
                clipped.Add(current);
            }
            if (currentValue < 0 && nextValue > 0 || currentValue > 0 && nextValue < 0)
            {
                // Interpolates to where the value is zero: currentValue −1 and nextValue 3 give
                // fraction 0.25.
                var fraction = currentValue / (currentValue - nextValue);
                clipped.Add(new CadVector2(current.X + (next.X - current.X) * fraction,
                    current.Y + (next.Y - current.Y) * fraction));
            }
        }
        // Fewer than three points means nothing is left. Clean can still shrink the result, so
        // callers check the count again.
        return clipped.Count < 3 ? Array.Empty<CadVector2>() : Clean(clipped).ToArray();
    }

    /// <summary>Отсечение многоугольника выпуклым контуром (последовательно по полуплоскостям его рёбер).</summary>
    public static CadVector2[] ClipConvex(IReadOnlyList<CadVector2> polygon, IReadOnlyList<CadVector2> convex)
    {
        if (polygon == null || polygon.Count < 3 || convex == null || convex.Count < 3)
            return Array.Empty<CadVector2>();
        // For a counter-clockwise ring, (dy, −dx) of each edge points outward, so ClipHalf keeps
        // the inner side of every edge. Clipping stops early once fewer than three points remain.
        var clip = CounterClockwise(convex);
        IReadOnlyList<CadVector2> result = polygon;
        for (var index = 0; index < clip.Length && result.Count >= 3; index++)
        {
            var start = clip[index];
            var end = clip[(index + 1) % clip.Length];
            var nx = end.Y - start.Y;
            var ny = start.X - end.X;
            result = ClipHalf(result, nx, ny, nx * start.X + ny * start.Y);
        }
        return result.Count < 3 ? Array.Empty<CadVector2>() : result.ToArray();
    }

    /// <summary>
    /// Скруглённый прямоугольник через контур-полигон: 8 сегментов на каждый угол,
    /// r ограничен min(hw, hd) − ε. Площадь полигона к площади скруглённого прямоугольника: умеренный промах.
    /// </summary>
    public static CadVector2[] RoundedRectangle(double hw, double hd, double r, double cx = 0, double cy = 0)
    {
        // r is clamped to [0, min(hw, hd) − 1e-9], so a negative radius becomes a sharp corner.
        r = Math.Max(0, Math.Min(Math.Min(r, hw - 1e-9), hd - 1e-9));
        // The start point is followed by four quarter arcs of 9 points each, counter-clockwise
        // from the bottom-right corner, for 37 points in all. With r = 0 each arc collapses to its
        // corner, and Clean leaves 5 points: the bottom middle and the four corners.
        var pts = new List<CadVector2>(37) { new CadVector2(cx, cy - hd) }; // (0,−hd): середина ребра
        foreach (var (cx2, cy2, a0) in new[] {
            (hw - r, -hd + r, -Math.PI / 2),
            (hw - r, hd - r, 0.0),
            (-hw + r, hd - r, Math.PI / 2),
            (-hw + r, -hd + r, Math.PI) })
            for (var i = 0; i <= 8; i++)
            {
                var a = a0 + i / 8.0 * (Math.PI / 2);
                pts.Add(new CadVector2(cx + cx2 + r * Math.Cos(a), cy + cy2 + r * Math.Sin(a)));
            }
        return Clean(pts).ToArray();
    }

    /// <summary>Площадь скруглённого прямоугольника: 4·hw·hd − (4−π)r² (r от cap, r≤min(hw,hd)).</summary>
    public static double RoundedRectangleArea(double hw, double hd, double r)
    {
        r = Math.Max(0, Math.Min(Math.Min(r, hw), hd));
        // hw and hd are half sizes, so 4·hw·hd is the full rectangle, and each corner loses r² −
        // πr²/4. For hw = 2, hd = 1, r = 1 the area is 8 − (4 − π) ≈ 7.14.
        return 4 * hw * hd - (4 - Math.PI) * r * r;
    }

    /// <summary>Знаковое расстояние точки до границы скруглённого прямоугольника (внутри > 0).</summary>
    public static double SignedDistanceRoundedRectangle(double x, double y, double hw, double hd, double r)
    {
        r = Math.Max(0, Math.Min(Math.Min(r, hw), hd));
        var qx = Math.Abs(x) - (hw - r);
        var qy = Math.Abs(y) - (hd - r);
        var ox = Math.Max(qx, 0);
        var oy = Math.Max(qy, 0);
        // The rounded-box distance is negated so the inside is positive. At the centre with hw =
        // 2, hd = 1, r = 0: qx = −2, qy = −1, giving 1, the gap to the nearest edge.
        return -(Math.Sqrt(ox * ox + oy * oy) + Math.Min(Math.Max(qx, qy), 0) - r);
    }

    /// <summary>Интервалы по v, где вертикаль u = u0 проходит через материал: контур минус отверстия.</summary>
    public static List<(double A, double B)> LineCut(IReadOnlyList<CadVector2> outline, IEnumerable<IReadOnlyList<CadVector2>> holes, double u0)
    {
        var intervals = SliceIntervals(outline, u0);
        foreach (var hole in holes)
        foreach (var interval in SliceIntervals(hole, u0))
        {
            var result = new List<(double, double)>();
            foreach (var (a, b) in intervals)
            {
                // Each hole interval is subtracted from every current interval. Intervals that do
                // not overlap pass through, and overlapping ones split into a left and a right
                // remainder, dropping pieces shorter than 1e-9. Outline (0,10) minus hole (3,4)
                // gives (0,3) and (4,10).
                if (interval.B <= a || interval.A >= b)
                    result.Add((a, b));
                else
                {
                    if (interval.A > a + 1e-9)
                        result.Add((a, interval.A));
                    if (interval.B < b - 1e-9)
                        result.Add((interval.B, b));
                }
            }
            intervals = result;
        }
        return intervals;
    }

    internal static List<(double A, double B)> SliceIntervals(IReadOnlyList<CadVector2> p, double u)
    {
        var intersections = new List<double>();
        for (var i = 0; i < p.Count; i++)
        {
            var a = p[i]; var b = p[(i + 1) % p.Count];
            // The strict test matches Inside, so a vertex on the line is counted once.
            if ((a.X > u) != (b.X > u))
            {
                var t = (u - a.X) / (b.X - a.X);
                intersections.Add(a.Y + (b.Y - a.Y) * t);
            }
        }
        intersections.Sort();
        var output = new List<(double, double)>();
        // The sorted crossings pair up as entry and exit. An unpaired last crossing is dropped, as
        // are zero-length spans.
        for (var i = 0; i + 1 < intersections.Count; i += 2)
        {
            if (intersections[i + 1] - intersections[i] > 1e-9)
                output.Add((intersections[i], intersections[i + 1]));
        }
        return output;
    }

    /// <summary>AABB контура: (uмин, uмакс, vмин, vмакс).</summary>
    public static (double MinU, double MaxU, double MinV, double MaxV) Bounds(IReadOnlyList<CadVector2> polygon)
    {
        // An empty list returns the inverted box (1e9, −1e9, 1e9, −1e9).
        var minU = 1e9; var maxU = -1e9;
        var minV = 1e9; var maxV = -1e9;
        foreach (var point in polygon)
        {
            minU = Math.Min(minU, point.X);
            maxU = Math.Max(maxU, point.X);
            minV = Math.Min(minV, point.Y);
            maxV = Math.Max(maxV, point.Y);
        }
        return (minU, maxU, minV, maxV);
    }

    /// <summary>
    /// SAT-оценка перекрытия двух многоугольников: наименьшее перекрытие проекций
    /// на нормали их рёбер. &gt;0 — перекрытие, 0 — касание ребро-в-ребро, &lt;0 — разнос.
    /// </summary>
    public static double Penetration2D(IReadOnlyList<CadVector2> p, IReadOnlyList<CadVector2> q)
    {
        // Every edge normal of both polygons is tested; zero-length edges are skipped. On each
        // axis the overlap is the lower of the two maxima minus the higher of the two minima, and
        // the smallest overlap wins. Unit squares spanning x 0..1 and 2..3 give min(1,3) −
        // max(0,2) = −1.
        var worst = double.PositiveInfinity;
        foreach (var poly in new[] { p, q })
            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                var nx = b.Y - a.Y; var ny = a.X - b.X;
                var length = Math.Sqrt(nx * nx + ny * ny);
                if (length < 1e-12) continue;
                nx /= length; ny /= length;
                var pMin = double.PositiveInfinity; var pMax = double.NegativeInfinity;
                var qMin = double.PositiveInfinity; var qMax = double.NegativeInfinity;
                foreach (var t in p) { var d = t.X * nx + t.Y * ny; pMin = Math.Min(pMin, d); pMax = Math.Max(pMax, d); }
                foreach (var t in q) { var d = t.X * nx + t.Y * ny; qMin = Math.Min(qMin, d); qMax = Math.Max(qMax, d); }
                var overlap = Math.Min(pMax, qMax) - Math.Max(pMin, qMin);
                if (overlap < worst) worst = overlap;
                // The break leaves only the current polygon's loop. Later axes can only lower
                // worst, so the result stays negative.
                if (worst < 0) break;
            }
        return worst;
    }
}
