/*
 * Builds, merges, offsets and measures planar nameplate outlines given as millimetre rings of
 * Vector2 points. Boolean operations, offsetting and simplification all convert the rings through
 * the Paths and Rings pair, so each result is scaled into integer Clipper units, processed,
 * filtered for tiny rings and narrowed back to float. Shape produces preset outlines from a kind
 * string: some are built directly around the origin, and others are drawn in their own unit
 * coordinates and then stretched to the requested size. MaximumRectangle shrinks a safe region,
 * samples it on a fine grid row by row, and finds the largest axis-aligned rectangle with a
 * histogram stack. The methods keep no state between calls.
 */
using Clipper2Lib;
using TorviNia.Core.Models;
using System.Numerics;

namespace TorviNia.Geometry.Templates;

/// <summary>
/// 平面牌面的区域合并、偏置与一致扫线。所有公差为毫米值。
/// </summary>
public static class NameplatePlanarGeometry
{
    /// <summary>
    /// One millimetre becomes 100000 integer units, so the 1-unit area filter in Rings equals 1e-10
    /// mm².
    /// </summary>
    private const double Scale = 100000; // 0.01 µm 内部单位，避免 Clipper 面积阈值截断小环。

    private static Paths64 Paths(IEnumerable<Vector2[]> rings) =>
        new(rings.Select(r => new Path64(r.Select(p => new Point64(p.X * Scale, p.Y * Scale)))));

    /// <summary>
    /// Only the absolute area is tested, so hole orientation survives while slivers of 1e-10 mm² or
    /// less are dropped; dividing by Scale and casting to float can lose precision on large
    /// coordinates.
    /// </summary>
    private static Vector2[][] Rings(Paths64 paths) => paths.Where(p => Math.Abs(Clipper.Area(p)) > 1)
        .Select(p => p.Select(v => new Vector2((float)(v.X / Scale), (float)(v.Y / Scale))).ToArray()).ToArray();

    /// <summary>
    /// NonZero fills any point with a nonzero winding count, so overlapping rings merge and holes
    /// come back as separate rings.
    /// </summary>
    public static Vector2[][] Union(IEnumerable<Vector2[]> rings) => Rings(Clipper.Union(Paths(rings), FillRule.NonZero));

    /// <summary>
    /// The tolerance is in millimetres; the default 0.002 mm becomes 200 units, and true treats
    /// every path as closed.
    /// </summary>
    public static Vector2[][] Simplify(IEnumerable<Vector2[]> rings, double tolerance = 0.002) =>
        Rings(Clipper.SimplifyPaths(Paths(rings), tolerance * Scale, true));

    /// <summary>
    /// Each ring is simplified on its own and kept only if the result passes a two-way distance
    /// check; otherwise the input ring stays at that index, and a final union count decides whether
    /// the whole set is accepted.
    /// </summary>
    public static Vector2[][] SimplifyMeasured(Vector2[][] rings, double tolerance, CancellationToken token = default)
    {
        // Tests only vertices of from against every edge of to, including the closing edge through
        // the modulo, and compares squared distances to avoid square roots.
        bool Within(Vector2[] from, Vector2[] to)
        {
            foreach (var p in from)
            {
                token.ThrowIfCancellationRequested();
                var ok = false;
                for (var i = 0; i < to.Length; i++)
                    if (PointSegmentDistanceSquared(p, to[i], to[(i + 1) % to.Length]) <= tolerance * tolerance)
                    { ok = true; break; }
                if (!ok) return false;
            }
            return true;
        }
        // NaN, infinities, zero and negative tolerances are rejected before any ring is processed.
        if (!double.IsFinite(tolerance) || tolerance <= 0) throw new ArgumentOutOfRangeException(nameof(tolerance));
        // Candidates keep the input indices, so a rejected simplification leaves the original ring
        // in place.
        var candidates = new Vector2[rings.Length][];
        for (var i = 0; i < rings.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            var simplified = Simplify([rings[i]], tolerance);
            // simplified 只可删除/微动，不得新增轮廓；其轮廓双向回到原边界公差内。
            candidates[i] = simplified.Length == 1 && Within(rings[i], simplified[0]) && Within(simplified[0], rings[i])
                ? simplified[0] : rings[i];
        }
        // 轮廓数必须守恒；否则整组回退，避免把孔或远处外环变成新增几何。
        return Union(candidates).Length == rings.Length ? candidates : rings;
    }

    /// <summary>
    /// Projects point onto the segment and clamps the parameter to [0,1]; a zero-length segment
    /// falls back to the distance to a. Example: point (1,1), a (0,0), b (2,0) gives t = 2/4 = 0.5,
    /// nearest (1,0), result 1.
    /// </summary>
    private static double PointSegmentDistanceSquared(Vector2 point, Vector2 a, Vector2 b)
    {
        var d = b - a;
        var length = d.LengthSquared();
        var t = length == 0 ? 0 : Math.Clamp(Vector2.Dot(point - a, d) / length, 0, 1);
        return Vector2.DistanceSquared(point, a + t * d);
    }

    /// <summary>
    /// Takes the smallest vertex-to-edge distance in both directions, because the nearest approach
    /// can sit at a vertex of either set; the cost is every vertex times every edge.
    /// </summary>
    public static double BoundaryClearance(Vector2[][] a, Vector2[][] b, CancellationToken token = default)
    {
        if (a.Length == 0 || b.Length == 0) throw new ArgumentException("净距测量需要两组非空轮廓。");
        var squared = double.PositiveInfinity;
        void Measure(Vector2[][] from, Vector2[][] to)
        {
            foreach (var ring in from) foreach (var p in ring)
            {
                token.ThrowIfCancellationRequested();
                foreach (var r in to) for (var i = 0; i < r.Length; i++)
                squared = Math.Min(squared, PointSegmentDistanceSquared(p, r[i], r[(i + 1) % r.Length]));
            }
        }
        // Both passes write into the shared squared minimum, which starts at infinity, so rings
        // with no points leave it unchanged.
        Measure(a, b); Measure(b, a);
        return Math.Sqrt(squared);
    }

    /// <summary>
    /// Removes the area covered by holes from outer, with NonZero applied to each operand.
    /// </summary>
    public static Vector2[][] Difference(IEnumerable<Vector2[]> outer, IEnumerable<Vector2[]> holes) =>
        Rings(Clipper.Difference(Paths(outer), Paths(holes), FillRule.NonZero));

    /// <summary>
    /// The intersection area is converted back to mm² by dividing by Scale squared, then compared
    /// with 1e-7 mm².
    /// </summary>
    public static bool Intersects(IEnumerable<Vector2[]> a, IEnumerable<Vector2[]> b) =>
        // 边界接触不是可印制重叠；只有公共面积超过极小容差才算相交。
        Math.Abs(Clipper.Area(Clipper.Intersect(Paths(a), Paths(b), FillRule.NonZero))) / (Scale * Scale) > 1e-7;

    /// <summary>
    /// Region counts as contained when the part lying outside container is at most 1e-7 mm², so an
    /// empty region is always contained.
    /// </summary>
    public static bool Contains(IEnumerable<Vector2[]> container, IEnumerable<Vector2[]> region) =>
        Math.Abs(Clipper.Area(Clipper.Difference(Paths(region), Paths(container), FillRule.NonZero)))
        / (Scale * Scale) <= 1e-7;

    /// <summary>
    /// 把参考多边形的共享顶点插回相邻边，使共端点几何在隔线缝段中重新变成真正共线。
    /// </summary>
    public static Vector2[][] Conform(
        Vector2[][] rings,
        Vector2[][] reference,
        double tolerance,
        double minimumSpacing)
    {
        // Duplicate reference vertices are removed, but every edge still scans all of them, so the
        // cost is edges times reference points.
        var points = reference.SelectMany(ring => ring).Distinct().ToArray();
        var conformed = new Vector2[rings.Length][];
        for (var ringIndex = 0; ringIndex < rings.Length; ringIndex++)
        {
            var ring = rings[ringIndex];
            // Exact float equality decides which points are already vertices of this ring; those
            // are never inserted again.
            var membership = ring.ToHashSet();
            var replacement = new List<Vector2>(ring.Length);
            for (var i = 0; i < ring.Length; i++)
            {
                var start = ring[i];
                var end = ring[(i + 1) % ring.Length];
                replacement.Add(start);
                var dx = (double)end.X - start.X;
                var dy = (double)end.Y - start.Y;
                var edgeLengthSquared = dx * dx + dy * dy;
                // A zero-length edge keeps its start vertex but receives no inserted points.
                if (edgeLengthSquared == 0) continue;
                var edgeLength = Math.Sqrt(edgeLengthSquared);
                // The edge's bounding box widened by the tolerance cheaply rejects distant points
                // before any projection.
                var minimumX = Math.Min(start.X, end.X) - tolerance;
                var maximumX = Math.Max(start.X, end.X) + tolerance;
                var minimumY = Math.Min(start.Y, end.Y) - tolerance;
                var maximumY = Math.Max(start.Y, end.Y) + tolerance;
                List<(double Parameter, Vector2 Point)>? inserted = null;
                foreach (var point in points)
                {
                    if (point.X < minimumX || point.X > maximumX || point.Y < minimumY || point.Y > maximumY ||
                        membership.Contains(point)) continue;
                    // The parameter is the projection fraction along the edge. Example: edge
                    // (0,0)-(10,0), point (4,0.001) gives 0.4, so the point lies 4 and 6 mm from
                    // the ends and 0.001 mm off the line.
                    var parameter = (((double)point.X - start.X) * dx + ((double)point.Y - start.Y) * dy) / edgeLengthSquared;
                    // 插入点到两条边端点的距离必须都达到最小间距。
                    if (parameter * edgeLength < minimumSpacing || (1 - parameter) * edgeLength < minimumSpacing)
                        continue;
                    // These are the components from the point to its projection on the edge line,
                    // compared with the tolerance in squared form.
                    var x = start.X + parameter * dx - point.X;
                    var y = start.Y + parameter * dy - point.Y;
                    if (x * x + y * y > tolerance * tolerance) continue;
                    (inserted ??= new()).Add((parameter, point));
                }
                // Sorting by parameter keeps inserted points in edge order after the start vertex;
                // the end vertex is added on the next pass.
                if (inserted is not null) replacement.AddRange(inserted.OrderBy(item => item.Parameter).Select(item => item.Point));
            }
            conformed[ringIndex] = replacement.ToArray();
        }
        return conformed;
    }

    /// <summary>
    /// A positive distance grows the rings and a negative one shrinks them; miter limit 2.0 and arc
    /// tolerance 200 units (0.002 mm) control join shape.
    /// </summary>
    public static Vector2[][] Offset(IEnumerable<Vector2[]> source, double distance, JoinType join = JoinType.Miter) =>
        Rings(Clipper.InflatePaths(Paths(source), distance * Scale, join, EndType.Polygon, 2.0, 200));

    /// <summary>
    /// Passes the minimum and maximum of X and Y across all points; rings with no points at all
    /// throw.
    /// </summary>
    public static NameplateRectangle Bounds(IEnumerable<Vector2[]> rings)
    {
        var points = rings.SelectMany(r => r).ToArray();
        if (points.Length == 0) throw new InvalidDataException("轮廓没有可测量的区域。");
        return new NameplateRectangle(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
    }

    /// <summary>
    /// Rotates counter-clockwise by angle in degrees, then scales about the origin, then
    /// translates. Example: (1,0), angle 90, scale 2, x 5 gives (5,2).
    /// </summary>
    public static Vector2[][] Transform(IEnumerable<Vector2[]> rings, double scale = 1, double angle = 0, double x = 0, double y = 0)
    {
        var s = Math.Sin(angle * Math.PI / 180);
        var c = Math.Cos(angle * Math.PI / 180);
        return rings.Select(r => r.Select(p => new Vector2((float)(scale * (p.X * c - p.Y * s) + x),
            (float)(scale * (p.X * s + p.Y * c) + y))).ToArray()).ToArray();
    }

    /// <summary>
    /// Domain coordinates are narrowed to float here.
    /// </summary>
    public static Vector2[][] FromDomain(CadVector2[][] rings) => rings.Select(r => r.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray()).ToArray();
    public static CadVector2[][] ToDomain(IEnumerable<Vector2[]> rings) => rings.Select(r => r.Select(p => new CadVector2(p.X, p.Y)).ToArray()).ToArray();

    /// <summary>
    /// Points start at angle 0 and run counter-clockwise around the centre.
    /// </summary>
    public static Vector2[] Ellipse(double rx, double ry, double x = 0, double y = 0)
    {
        // 以弓高公差 ≤ 0.004 mm 反算分段数；椭圆曲率会随半径变化，不能用固定段数冒充精度。
        var halfChord = Math.Acos(1 - 0.004 / Math.Max(rx, ry));
        // π divided by the half angle gives the needed segment count, which is rounded up to a
        // multiple of 4 so points land on both axes, with 64 as the minimum. Example: radius 10
        // gives acos(0.9996) ≈ 0.0283, 111.07, then 112 points.
        var count = Math.Max(64, (int)Math.Ceiling(Math.PI / halfChord / 4) * 4);
        return Enumerable.Range(0, count).Select(i =>
            new Vector2((float)(x + rx * Math.Cos(i * Math.PI * 2 / count)),
                        (float)(y + ry * Math.Sin(i * Math.PI * 2 / count)))).ToArray();
    }

    /// <summary>
    /// Ellipse, circle, chamfered, rounded and arch outlines are centred on the origin; bone and
    /// heart are stretched into a box from the origin to width by height.
    /// </summary>
    public static Vector2[][] Shape(string kind, double width, double height, double radius = 3, double chamfer = 3)
    {
        var hx = width / 2;
        var hy = height / 2;
        var rectangle = new[] { new Vector2((float)-hx, (float)-hy), new Vector2((float)hx, (float)-hy),
            new Vector2((float)hx, (float)hy), new Vector2((float)-hx, (float)hy) };
        // "circle" uses both half-sizes, so unequal width and height yield an ellipse.
        if (kind is "ellipse" or "circle") return [Ellipse(hx, hy)];
        // An eight-vertex counter-clockwise outline cuts each corner by chamfer along both axes.
        if (kind == "chamfered") return Union([[new Vector2((float)(-hx + chamfer), (float)-hy), new Vector2((float)(hx - chamfer), (float)-hy),
            new Vector2((float)hx, (float)(-hy + chamfer)), new Vector2((float)hx, (float)(hy - chamfer)),
            new Vector2((float)(hx - chamfer), (float)hy), new Vector2((float)(-hx + chamfer), (float)hy),
            new Vector2((float)-hx, (float)(hy - chamfer)), new Vector2((float)-hx, (float)(-hy + chamfer))]]);
        if (kind is "rounded-rectangle" or "capsule")
        {
            // The capsule radius is half the height, so its ends are full semicircles; the radius
            // is not limited by the half-width.
            var r = kind == "capsule" ? hy : radius;
            if (r == 0) return [rectangle];
            var points = new List<Vector2>();
            // Segments per quarter arc come from the 0.004 mm sagitta, and the cap of 0.99 keeps
            // the acos argument valid for tiny radii. Example: r 3 gives about 0.0516 rad and 31
            // segments.
            var segments = Math.Max(16, (int)Math.Ceiling(Math.PI / 2 / Math.Acos(1 - Math.Min(0.99, 0.004 / r))));
            for (var corner = 0; corner < 4; corner++)
            {
                // Corner 0 is the top-right arc centre, then top-left, bottom-left and
                // bottom-right, matching theta starting at corner times 90°.
                var cx = corner is 0 or 3 ? hx - r : -hx + r;
                var cy = corner < 2 ? hy - r : -hy + r;
                for (var i = 0; i <= segments; i++)
                {
                    // 角圆弧保持 CCW：第一角从位置角 0 到 90°，后续角连续延续。
                    var theta = corner * Math.PI / 2 + i * Math.PI / 2 / segments;
                    points.Add(new((float)(cx + r * Math.Cos(theta)), (float)(cy + r * Math.Sin(theta))));
                }
            }
            // Each arc includes both of its endpoints, and the union cleans up the resulting ring.
            return Union([points.ToArray()]);
        }
        if (kind == "arch")
        {
            // 保留上半椭圆作弧顶，下方以两个底角封成平底。
            var points = Ellipse(hx, hy).Where(p => p.Y >= -1e-6).ToList();
            // After the filtered upper half runs from (hx,0) to (-hx,0), these two corners
            // continue counter-clockwise down and across, closing the ring back at (hx,0).
            points.Add(new((float)-hx, (float)-hy));
            points.Add(new((float)hx, (float)-hy));
            return Union([points.ToArray()]);
        }
        Vector2[][] unit;
        // Two radius-16 circles centred at ±19 are joined by a bar of half-height 9.92.
        if (kind == "bone")
            unit = Union([Ellipse(16, 16, -19, 0),
                Ellipse(16, 16, 19, 0), new[] { new Vector2(-19, -9.92f), new Vector2(19, -9.92f), new Vector2(19, 9.92f), new Vector2(-19, 9.92f) }]);
        else if (kind == "heart")
        {
            // Six cubic segments each start where the previous one ends, closing at (0,-25).
            var points = new List<Vector2>();
            Cubic(new(0, -25), new(0, -25), new(-28, -7.5f), new(-28, 7.5f), points);
            Cubic(new(-28, 7.5f), new(-28, 18), new(-20.16f, 25), new(-12.32f, 25), points);
            Cubic(new(-12.32f, 25), new(-4.48f, 25), new(-3, 20), new(0, 14), points);
            Cubic(new(0, 14), new(3, 20), new(4.48f, 25), new(12.32f, 25), points);
            Cubic(new(12.32f, 25), new(20.16f, 25), new(28, 18), new(28, 7.5f), points);
            Cubic(new(28, 7.5f), new(28, -7.5f), new(0, -25), new(0, -25), points);
            unit = Union([points.ToArray()]);
        }
        else throw new InvalidDataException("未注册的牌面外形。");
        // Coordinates are offset and divided by the unit bounds, so each axis is stretched
        // independently to width and height.
        var unitBounds = Bounds(unit);
        return unit.Select(r => r.Select(p => new Vector2((float)((p.X - unitBounds.X) * width / unitBounds.Width),
            (float)((p.Y - unitBounds.Y) * height / unitBounds.Height))).ToArray()).ToArray();
    }

    public static NameplateRectangle MaximumRectangle(Vector2[][] safe, CancellationToken token)
    {
        // The outline is first pulled in by 0.015 mm, and cells are 0.02 mm, so a 30 by 20 mm zone
        // makes 1500 by 1000 cells.
        const double margin = 0.015;
        const double cell = 0.02;
        var zone = Offset(safe, -margin);
        var b = Bounds(zone);
        var nx = (int)Math.Ceiling(b.Width / cell);
        var ny = (int)Math.Ceiling(b.Height / cell);
        // The 40 million cell cap limits both work and memory, and an offset that empties the zone
        // fails here or inside Bounds.
        if (nx < 1 || ny < 1 || (long)nx * ny > 40_000_000) throw new InvalidDataException("可用区域为空或求解预算超限。");
        var cw = b.Width / nx;
        var ch = b.Height / ny;
        var height = new int[nx + 1];
        var stack = new int[nx + 1];
        var crossings = new List<double>();
        NameplateRectangle best = default;
        double bestArea = 0;
        for (var row = 0; row < ny; row++)
        {
            token.ThrowIfCancellationRequested();
            // Each row is sampled at its vertical centre.
            var scanY = b.Bottom + (row + .5) * ch;
            crossings.Clear();
            foreach (var r in zone) for (var i = 0; i < r.Length; i++)
            {
                var p = r[i];
                var n = r[(i + 1) % r.Length];
                // 半开扫描线规则保证“恰好穿过顶点”时计数一致，不产生漏洞。
                if ((p.Y > scanY) != (n.Y > scanY)) crossings.Add(p.X + (scanY - p.Y) * (n.X - p.X) / (n.Y - p.Y));
            }
            crossings.Sort();
            var cursor = 0;
            for (var c = 0; c < nx; c++)
            {
                var x = b.Left + (c + .5) * cw;
                while (cursor < crossings.Count && crossings[cursor] < x) cursor++;
                // Each height counts consecutive inside rows ending at this row; height[nx] stays
                // 0 and acts as a sentinel that empties the stack.
                height[c] = (cursor & 1) == 0 ? 0 : height[c] + 1;
            }
            var stackSize = 0;
            // The stack keeps column indices with non-decreasing heights; popping one gives its
            // maximal span from the entry below plus one up to column.
            for (var column = 0; column <= nx; column++)
            {
                while (stackSize > 0 && height[stack[stackSize - 1]] > height[column])
                {
                    var top = stack[--stackSize];
                    var left = stackSize == 0 ? 0 : stack[stackSize - 1] + 1;
                    // The candidate spans columns left to column and the rows from row+1-height to
                    // row+1 of the grid.
                    var candidate = new NameplateRectangle(b.Left + left * cw, b.Bottom + (row + 1 - height[top]) * ch,
                        b.Left + column * cw, b.Bottom + (row + 1) * ch);
                    var area = candidate.Width * candidate.Height;
                    // 同面积时优先离原点近、再取较宽者，得到唯一解；比较带容差以吸收浮点误差。
                    if (area > bestArea + 1e-8 || (Math.Abs(area - bestArea) < 1e-8 && Better(candidate, best))) { best = candidate; bestArea = area; } }
                stack[stackSize++] = column;
            }
        }
        // Throws when no grid cell was inside.
        if (bestArea <= 0) throw new InvalidDataException("没有可用于文字排版的区域。");
        return best;
    }

    /// <summary>
    /// Prefers the smaller X²+Y² by more than 1e-8, then the larger width, then the smaller X and
    /// then Y, so ties always resolve the same way.
    /// </summary>
    private static bool Better(NameplateRectangle a, NameplateRectangle b)
    {
        var distance = a.X * a.X + a.Y * a.Y;
        var otherDistance = b.X * b.X + b.Y * b.Y;
        if (Math.Abs(distance - otherDistance) > 1e-8) return distance < otherDistance;
        if (Math.Abs(a.Width - b.Width) > 1e-8) return a.Width > b.Width;
        return a.X < b.X || (a.X == b.X && a.Y < b.Y);
    }

    private static void Cubic(Vector2 a, Vector2 b, Vector2 c, Vector2 d, List<Vector2> target)
    {
        // Samples 128 Bernstein points for t from 0 up to 127/128; t=1 is skipped because the next
        // segment starts at that point.
        for (var i = 0; i < 128; i++)
        {
            var t = i / 128f; var u = 1 - t;
            target.Add(a * (u * u * u) + b * (3 * u * u * t) + c * (3 * u * t * t) + d * (t * t * t));
        }
    }
}
