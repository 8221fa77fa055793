/*
 * Builds parametric cookie-cutter outlines as Clipper2 path regions. A static table gives each
 * shape id its flags and default parameters, and Resolve merges the caller's values with those
 * defaults. Generate then takes one of two routes. Rectangle shapes are built directly at their
 * final width and height, as either a rounded rectangle or a wavy rectangle. Every other shape is
 * drawn by Raw at a radius of about 50, scaled so the longest bounding-box side equals length, and
 * optionally rounded by RoundShape and rescaled. RoundShape depends on RoundingOffset and
 * RawOffset, while CircleRing, SampleCurve, ArcPoints and RoundRect turn curves into points within
 * a distance tolerance.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// 参数化外形。非矩形外形按外接矩形最长边缩放到 length，并可按 rt/rv 圆化尖角；
/// 矩形外形直接按 width×height（或边长）产出。
public static class CookieCutterShapes
{
    /// <summary>
    /// Height-to-width ratio for non-square rectangle shapes when the aspect is locked and no K is
    /// given; for example, length 80 gives height 60.
    /// </summary>
    public const double DefaultRectRatio = 0.75;

    /// 13 个参数化外形定义。
    private static readonly IReadOnlyList<CookieCutterShapeDefinition> Table =
    [
        D("circle", rect: false, square: false, wavy: false, sameAs: null),
        D("ellipse", rect: false, square: false, wavy: false, null, ("k", 0.7)),
        D("rrect", rect: true, square: false, wavy: false, null, ("rc", 6)),
        D("rsquare", rect: true, square: true, wavy: false, sameAs: "rrect", ("rc", 8)),
        D("triangle", rect: false, square: false, wavy: false, null, ("rt", 4)),
        D("star5", rect: false, square: false, wavy: false, null, ("n", 5), ("k", 0.45), ("rt", 1.8), ("rv", 1.2)),
        D("star8", rect: false, square: false, wavy: false, sameAs: "star5", ("n", 8), ("k", 0.62), ("rt", 1.5), ("rv", 1.2)),
        D("hexagon", rect: false, square: false, wavy: false, null, ("rt", 2.4)),
        D("flower5", rect: false, square: false, wavy: false, null, ("n", 5), ("k", 0.36), ("rv", 1.8)),
        D("scallop", rect: false, square: false, wavy: false, null, ("n", 12), ("k", 0.1), ("rv", 0.9)),
        D("wavyrect", rect: true, square: false, wavy: true, null, ("amp", 1.5), ("pitch", 7.5)),
        D("heart", rect: false, square: false, wavy: false, null, ("rt", 1.8), ("rv", 1.5)),
        D("egg", rect: false, square: false, wavy: false, null, ("k", 0.74)),
    ];

    public static IReadOnlyList<CookieCutterShapeDefinition> All => Table;

    /// <summary>
    /// Ordinal, case-sensitive exact match on the id; an unknown id returns null.
    /// </summary>
    public static CookieCutterShapeDefinition? Find(string id) => Table.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// A null key compares unequal to every id under string.Equals, so it returns false rather than
    /// throwing.
    /// </summary>
    public static bool IsParametric(string? key) => Find(key!) is not null;

    /// 按外形默认值补全参数（外形未定义的字段为 null）；非方形矩形在 lockAspect 时 K 缺省为 DefaultRectRatio。
    public static CookieCutterShapeParameters Resolve(string id, CookieCutterShapeParameters? parameters, bool lockAspect = true)
    {
        // Unknown ids throw here, before any parameter is read.
        var d = Find(id) ?? throw new ArgumentException($"不是参数化外形：{id}", nameof(id));
        var p = parameters ?? CookieCutterShapeParameters.Defaults;
        // A parameter survives only if the shape's defaults contain its key; otherwise it is null
        // even when the caller supplied it. For example, ellipse with K null resolves to 0.7,
        // while circle resolves every field to null.
        double? Pick(string key, double? v) => d.Defaults.TryGetValue(key, out var def) ? v ?? def : null;
        var resolved = new CookieCutterShapeParameters
        {
            K = Pick("k", p.K), N = Pick("n", p.N), Rt = Pick("rt", p.Rt), Rv = Pick("rv", p.Rv), Rc = Pick("rc", p.Rc), Amp = Pick("amp", p.Amp), Pitch = Pick("pitch", p.Pitch),
        };
        // rrect has no "k" default, so Pick leaves K null; this branch supplies the caller's K, or
        // 0.75, for rrect and wavyrect, but not for rsquare.
        if (d.Rect && !d.Square && lockAspect)
        {
            resolved = resolved with { K = p.K ?? DefaultRectRatio };
        }
        return resolved;
    }

    /// 返回外形区域：非矩形外形外接矩形最长边 = length；矩形外形按 width×height
    /// （方形为 length×length，lockAspect 时 height=length*K）直接产出。
    public static CookieCutterShapeResult Generate(string id, CookieCutterShapeParameters parameters, double length, double width = double.NaN, double height = double.NaN, bool lockAspect = true, double curveTolerance = 0.02)
    {
        var d = Find(id) ?? throw new ArgumentException($"不是参数化外形：{id}", nameof(id));
        var q = Resolve(id, parameters, lockAspect);
        var tol = curveTolerance;
        // Collects the effective dimensions in output units, after clamping or rescaling, to
        // return alongside the region.
        var units = new Dictionary<string, double>(StringComparer.Ordinal);
        if (d.Rect)
        {
            double w, h;
            if (d.Square)
            {
                w = length;
                h = length;
            }
            else if (lockAspect)
            {
                w = length;
                h = length * q.K!.Value;
            }
            else
            {
                // width and height default to NaN, so leaving them out while the aspect is
                // unlocked fails the checks below.
                w = width;
                h = height;
            }
            RequirePositive(w, nameof(width));
            RequirePositive(h, nameof(height));
            if (d.Wavy)
            {
                var amp = q.Amp!.Value;
                var pitch = q.Pitch!.Value;
                // Number of wave half-periods along each edge, rounded the JavaScript way and
                // never below 1. For example, w 80 with pitch 7.5 gives 10.67, which rounds to 11.
                var nx = Math.Max(1, JsRound(w / pitch));
                var ny = Math.Max(1, JsRound(h / pitch));
                // The base rectangle is inset by amp so that outward bulges reach exactly w/2 and
                // h/2.
                var hx = w / 2 - amp;
                var hy = h / 2 - amp;
                var pts = new List<CookieCutterPoint>();
                // Each tuple holds an edge start, an edge end, its wave count and its outward unit
                // normal. The four edges run bottom, right, top, left around the inset rectangle.
                var edges = new (double, double, double, double, int, double, double)[]
                {
                    (-hx, -hy, hx, -hy, nx, 0, -1), (hx, -hy, hx, hy, ny, 1, 0), (hx, hy, -hx, hy, nx, 0, 1), (-hx, hy, -hx, -hy, ny, -1, 0),
                };
                foreach (var (x0, y0, x1, y1, n, nx0, ny0) in edges)
                {
                    var seg = SampleCurve(
                        t =>
                        {
                            // sin(t·n·π) is zero at t=0 and t=1, so each edge starts and ends on
                            // an unshifted corner and meets its neighbour. Successive half-waves
                            // alternate between bulging outward and inward by amp.
                            var bulge = Math.Sin((t * n) * Math.PI);
                            return new CookieCutterPoint(x0 + (x1 - x0) * t + nx0 * amp * bulge, y0 + (y1 - y0) * t + ny0 * amp * bulge);
                        },
                        0,
                        1,
                        tol,
                        4 * n);
                    // Drops each edge's end point because it is the next edge's start point.
                    pts.AddRange(seg.Take(seg.Count - 1));
                }
                units["amp"] = amp;
                // The reported pitch is the realised spacing rather than the requested one; for
                // example, 80/11 ≈ 7.27.
                units["pitch"] = w / nx;
                return new CookieCutterShapeResult(id, CookieCutterPlanar.Region([pts], FillRule.NonZero), q, units.AsReadOnly());
            }
            var rc = q.Rc!.Value;
            // Reports the radius after RoundRect's clamp; for example, w 20, h 15 and rc 8 give
            // 7.5.
            units["rc"] = Math.Min(rc, Math.Min(w / 2, h / 2));
            return new CookieCutterShapeResult(id, CookieCutterPlanar.Region([RoundRect(w, h, rc, tol)], FillRule.NonZero), q, units.AsReadOnly());
        }
        else
        {
            RequirePositive(length, nameof(length));
            // Raw draws at about 100 units across, so its tolerance is scaled by 100/length. For
            // example, tol 0.02 and length 50 give 0.04, and halving the size halves the deviation
            // back to 0.02.
            var rawTol = tol * 100 / length; // 保证缩放后偏差 ≤ tol
            var s = ScaleToLength(Raw(id, q, rawTol), length);
            // Shapes without rt or rv defaults resolve to null here, which means no rounding.
            var rt = q.Rt ?? 0;
            var rv = q.Rv ?? 0;
            if (rt > 0 || rv > 0)
            {
                s = RoundShape(s, rt, rv);
                // Rounding can shrink the bounds, for example by trimming star tips, so the scale
                // is measured before rescaling. rt and rv are then reported multiplied by it: if
                // the longest side fell to 96 for length 100, rt 1.8 becomes 1.875.
                var scale = CookieCutterPlanar.Bounds(s) is { } bounds && bounds.Longest > 0 ? length / bounds.Longest : 1;
                s = ScaleToLength(s, length);
                units["rt"] = rt * scale;
                units["rv"] = rv * scale;
            }
            return new CookieCutterShapeResult(id, s, q, units.AsReadOnly());
        }
    }

    /// 先外扩再内缩 rv 圆化凹角，再内缩再外扩 rt 圆化凸角；某步结果为空时保留上一步。
    public static Paths64 RoundShape(Paths64 region, double rt, double rv)
    {
        ArgumentNullException.ThrowIfNull(region);
        var q = region;
        // Growing then shrinking by rv fills notches narrower than about 2·rv and rounds concave
        // corners. An empty result keeps the unrounded shape.
        if (rv > 1e-9)
        {
            var opened = RoundingOffset(RoundingOffset(q, rv), -rv);
            if (opened.Count > 0)
            {
                q = opened;
            }
        }
        // Shrinking by rt erases any part thinner than 2·rt. If the whole region vanishes, this
        // step is skipped rather than returning nothing.
        if (rt > 1e-9)
        {
            var filled = RoundingOffset(q, -rt);
            if (filled.Count > 0)
            {
                var softened = RoundingOffset(filled, rt);
                if (softened.Count > 0)
                {
                    q = softened;
                }
            }
        }
        return q;
    }

    /// 逐环 RawOffset 后按 Positive 规则并集、化简并规整；distance≈0 时只规整。
    public static Paths64 RoundingOffset(Paths64 region, double distance, double tolerance = 0.01)
    {
        ArgumentNullException.ThrowIfNull(region);
        // A zero offset skips the offset, union and simplify steps entirely.
        if (Math.Abs(distance) < 1e-12)
        {
            return CookieCutterPlanar.Normalize(region, FillRule.NonZero);
        }
        var solution = new Paths64();
        foreach (var path in region)
        {
            // Each ring is offset on its own, and rings that collapse below three points are
            // dropped.
            var ring = CookieCutterPlanar.ToRing(path);
            var raw = RawOffset(ring, distance, tolerance);
            if (raw.Count < 3)
            {
                continue;
            }
            // ToPath may merge points, so the count is checked again.
            var p = CookieCutterPlanar.ToPath(raw);
            if (p.Count >= 3)
            {
                solution.Add(p);
            }
        }
        if (solution.Count == 0)
        {
            return new Paths64();
        }
        // The Positive fill rule keeps only areas with positive winding count. Overlapping raw
        // offset loops merge, and areas that wind the other way are discarded.
        var unioned = Clipper.Union(solution, FillRule.Positive);
        // Closed-path simplification with an epsilon in Paths64 integer units.
        var simplified = Clipper.SimplifyPaths(unioned, 107.3741824, true);
        return CookieCutterPlanar.Normalize(simplified, FillRule.NonZero);
    }

    /// 逐边沿法线偏移 r；转角与 r 同向的角插入圆弧（r&lt;0 时用外切折线），其余角连回原顶点。
    public static IReadOnlyList<CookieCutterPoint> RawOffset(IReadOnlyList<CookieCutterPoint> ring, double r, double tolerance)
    {
        ArgumentNullException.ThrowIfNull(ring);
        var n = ring.Count;
        var pts = new List<CookieCutterPoint>();
        if (n < 2)
        {
            return pts;
        }
        var absR = Math.Abs(r);
        // Zero-length edges get no direction and are skipped, so repeated points never produce an
        // undefined normal.
        var edgeDir = new (double x, double y)?[n];
        var nonDegenerate = new List<int>();
        for (var i = 0; i < n; i++)
        {
            var p0 = ring[i];
            var p1 = ring[(i + 1) % n];
            var dx = p1.X - p0.X;
            var dy = p1.Y - p0.Y;
            var ln = Hypot(dx, dy);
            if (ln < 1e-12)
            {
                continue;
            }
            edgeDir[i] = (dx / ln, dy / ln);
            nonDegenerate.Add(i);
        }
        for (var t = 0; t < nonDegenerate.Count; t++)
        {
            var i0 = nonDegenerate[t];
            // The next non-degenerate edge, wrapping to the first edge after the last.
            var i1 = nonDegenerate[(t + 1) % nonDegenerate.Count];
            var d0 = edgeDir[i0]!.Value;
            var d1 = edgeDir[i1]!.Value;
            // The right-hand normal, which is the edge direction rotated by −90°; a positive r
            // shifts each edge to its right.
            var n0x = d0.y;
            var n0y = -d0.x;
            // The start of the next edge is the corner shared with the current edge, because
            // skipped edges between them have coincident ends.
            var q0 = ring[i1];
            var p1 = ring[i0];
            // These two points are the current edge shifted by r, from its start to the corner.
            pts.Add(new CookieCutterPoint(p1.X + r * n0x, p1.Y + r * n0y));
            pts.Add(new CookieCutterPoint(q0.X + r * n0x, q0.Y + r * n0y));
            var cross = d0.x * d1.y - d0.y * d1.x;
            var cos = d0.x * d1.x + d0.y * d1.y;
            // Signed turn angle from d0 to d1, in (−π, π], positive for a left turn.
            var a = Math.Atan2(cross, cos);
            // An exact reversal is fixed at +π so that the sign of a zero cross product cannot
            // flip the turn direction.
            if (Math.Abs(cross) < 1e-12 && cos < 0)
            {
                a = Math.PI;
            }
            // Collinear edges need no corner points.
            if (Math.Abs(a) < 1e-12)
            {
                continue;
            }
            // When the turn and the offset share a sign, the shifted edges separate, and the gap
            // is bridged by an arc of radius |r| around the corner. It starts at the current
            // normal's direction and sweeps through the turn angle.
            if (a * r > 0)
            {
                pts.AddRange(ArcPoints(q0, absR, Math.Atan2(r * n0y, r * n0x), a, r < 0, tolerance));
            }
            else
            {
                // Otherwise the shifted edges overlap and are joined through the original corner,
                // leaving a loop for the union in RoundingOffset.
                pts.Add(q0);
            }
        }
        return pts.AsReadOnly();
    }

    /// 圆弧折线化：每段角步长受 tolerance 与 π/4 限制；circumscribed 时取外切折线（段中点），否则取弧上内部点。
    private static List<CookieCutterPoint> ArcPoints(CookieCutterPoint center, double radius, double startAngle, double sweep, bool circumscribed, double tolerance)
    {
        var pts = new List<CookieCutterPoint>();
        // The angle step whose chord stays within tolerance of the arc is 2·acos(1 − tol/r). A
        // radius at or below the tolerance falls back to π/2.
        var maxStep = radius <= tolerance ? Math.PI / 2 : 2 * Math.Acos(Math.Max(-1, 1 - tolerance / radius));
        // The step is capped at π/4. For example, radius 1, tolerance 0.01 and sweep π/2 give a
        // step of about 0.283 and 6 segments.
        var segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / Math.Min(maxStep, Math.PI / 4)));
        var step = sweep / segments;
        if (circumscribed)
        {
            // Vertices sit at the mid-angles of the segments at radius r/cos(step/2). Each polygon
            // edge is then tangent to the circle at the segment boundaries, including where it
            // meets the adjacent shifted edges.
            var outer = radius / Math.Cos(step / 2);
            for (var i = 0; i < segments; i++)
            {
                var a = startAngle + step * (i + 0.5);
                pts.Add(new CookieCutterPoint(center.X + outer * Math.Cos(a), center.Y + outer * Math.Sin(a)));
            }
        }
        else
        {
            // Only interior points are emitted, because both arc ends are the shifted-edge points
            // already added.
            for (var i = 1; i < segments; i++)
            {
                var a = startAngle + step * i;
                pts.Add(new CookieCutterPoint(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a)));
            }
        }
        return pts;
    }

    /// 圆/椭圆：段数 = max(24, 4*ceil(π/acos(1−tol/rad)/4))，以最坏半径定段。
    public static IReadOnlyList<CookieCutterPoint> CircleRing(double cx, double cy, double radius, double tolerance)
    {
        var segments = CircleSegments(radius, tolerance);
        var pts = new CookieCutterPoint[segments];
        for (var i = 0; i < segments; i++)
        {
            // Vertices are offset by half a step, so with 24 segments the first lies at 7.5°.
            var a = (i + 0.5) * 2 * Math.PI / segments;
            pts[i] = new CookieCutterPoint(cx + radius * Math.Cos(a), cy + radius * Math.Sin(a));
        }
        return Array.AsReadOnly(pts);
    }

    public static int CircleSegments(double radius, double tolerance)
        => Math.Max(24, 4 * (int)Math.Ceiling(Math.PI / Math.Acos(Math.Max(-1, 1 - tolerance / radius)) / 4));

    /// 自适应线段化：中点偏离 ≤tol 才停止细分，返回开放弧点列（首尾重合时去掉末点）。
    public static IReadOnlyList<CookieCutterPoint> SampleCurve(Func<double, CookieCutterPoint> fn, double t0, double t1, double tolerance, int minSegments)
    {
        ArgumentNullException.ThrowIfNull(fn);
        var result = new List<CookieCutterPoint>();
        // Bisects an interval by comparing the curve's midpoint with the chord's midpoint.
        void Rec(double a, CookieCutterPoint pa, double b, CookieCutterPoint pb, int depth)
        {
            var m = (a + b) / 2;
            var pm = fn(m);
            var ex = (pa.X + pb.X) / 2;
            var ey = (pa.Y + pb.Y) / 2;
            var devOut = Hypot(pm.X - ex, pm.Y - ey);
            // Always subdivides down to depth 3, which is 8 pieces per base segment, and stops at
            // depth 14 whatever the deviation. A curve whose midpoint happens to lie on the chord
            // is therefore still sampled.
            if (depth < 14 && (devOut > tolerance || depth < 3))
            {
                Rec(a, pa, m, pm, depth + 1);
                Rec(m, pm, b, pb, depth + 1);
                return;
            }
            // Only the end point is appended because the start point is already in the list, so
            // consecutive intervals share no duplicates.
            result.Add(pb);
        }
        // A non-positive minSegments falls back to 8 base segments.
        var baseSegments = minSegments > 0 ? minSegments : 8;
        result.Add(fn(t0));
        for (var i = 0; i < baseSegments; i++)
        {
            var a = t0 + (t1 - t0) * i / baseSegments;
            var b = t0 + (t1 - t0) * (i + 1) / baseSegments;
            Rec(a, fn(a), b, fn(b), 0);
        }
        // Closed parameter ranges such as 0 to 2π end at their start point, so that repeated point
        // is dropped.
        if (result.Count > 1 && Hypot(result[0].X - result[^1].X, result[0].Y - result[^1].Y) < 1e-9)
        {
            result.RemoveAt(result.Count - 1);
        }
        return result.AsReadOnly();
    }

    /// radius 截断到 min(width,height)/2；radius≈0 时返回四点矩形；每角段数相同。
    public static IReadOnlyList<CookieCutterPoint> RoundRect(double width, double height, double radius, double tolerance)
    {
        // Negative radii clamp to 0, and radii above half the shorter side clamp to that half.
        var r = Math.Max(0, Math.Min(radius, Math.Min(width / 2, height / 2)));
        if (r < 1e-9)
        {
            var flat = new List<CookieCutterPoint>(4);
            // SetCount sizes the list so the span writes below land inside it.
            CollectionsMarshal.SetCount(flat, 4);
            var flatSpan = CollectionsMarshal.AsSpan(flat);
            flatSpan[0] = new CookieCutterPoint(-width / 2, -height / 2);
            flatSpan[1] = new CookieCutterPoint(width / 2, -height / 2);
            flatSpan[2] = new CookieCutterPoint(width / 2, height / 2);
            flatSpan[3] = new CookieCutterPoint(-width / 2, height / 2);
            return new System.Collections.ObjectModel.ReadOnlyCollection<CookieCutterPoint>(flat);
        }
        var pts = new List<CookieCutterPoint>();
        // Arc centres paired with quadrant indices. Corner q sweeps from q·90° to (q+1)·90°,
        // visiting the top-right, top-left, bottom-left and bottom-right corners in turn.
        var corners = new (double x, double y, int q)[]
        {
            (width / 2 - r, height / 2 - r, 0), (-width / 2 + r, height / 2 - r, 1), (-width / 2 + r, -height / 2 + r, 2), (width / 2 - r, -height / 2 + r, 3),
        };
        var step = 2 * Math.Acos(Math.Max(-1, 1 - tolerance / r));
        // Uses at least 2 segments per quarter. Each corner emits both arc ends, so the straight
        // sides are the gaps between consecutive corners.
        var segments = Math.Max(2, (int)Math.Ceiling((Math.PI / 2) / step));
        foreach (var (cx, cy, q) in corners)
        {
            for (var j = 0; j <= segments; j++)
            {
                var a = q * Math.PI / 2 + j * (Math.PI / 2) / segments;
                pts.Add(new CookieCutterPoint(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
            }
        }
        return pts.AsReadOnly();
    }

    /// <summary>
    /// Draws each non-rectangle shape centred near the origin at a radius of about 50;
    /// ScaleToLength later fixes the absolute size.
    /// </summary>
    private static Paths64 Raw(string id, CookieCutterShapeParameters q, double tol)
    {
        switch (id)
        {
            case "circle":
                return CookieCutterPlanar.Region([CircleRing(0, 0, 50, tol)], FillRule.NonZero);
            case "ellipse":
            {
                // For example, K 0.7 gives a vertical semi-axis of 35 against a horizontal one of
                // 50.
                var ry = 50 * q.K!.Value;
                return CookieCutterPlanar.Region([SampleCurve(t => new CookieCutterPoint(50 * Math.Cos(t), ry * Math.Sin(t)), 0, 2 * Math.PI, tol, 16)], FillRule.NonZero);
            }
            case "triangle":
                // The first vertex points straight up.
                return CookieCutterPlanar.Region([Polygon(3, i => Math.PI / 2 + i * 2 * Math.PI / 3, _ => 50)], FillRule.NonZero);
            case "star5":
            case "star8":
            {
                var n = JsRound(q.N!.Value);
                var k = q.K!.Value;
                // Makes 2n vertices alternating between radius 50 and the inner radius 50·k,
                // starting at the top. For example, star5 gives 10 vertices with an inner radius
                // of 22.5.
                return CookieCutterPlanar.Region([Polygon(2 * n, i => Math.PI / 2 + i * Math.PI / n, i => i % 2 == 1 ? 50 * k : 50)], FillRule.NonZero);
            }
            case "hexagon":
                // Starts at angle 0, so a vertex points right and the top and bottom are flat.
                return CookieCutterPlanar.Region([Polygon(6, i => i * Math.PI / 3, _ => 50)], FillRule.NonZero);
            case "flower5":
            {
                var n = JsRound(q.N!.Value);
                // Petal circles of radius 50·k sit at distance 50 − r, so they reach radius 50.
                // For example, k 0.36 gives r 18, f 32 and a core circle of radius 30.4.
                var r = 50 * q.K!.Value;
                var f = 50 - r;
                var union = new List<Paths64> { CookieCutterPlanar.Region([CircleRing(0, 0, f * 0.95, tol)], FillRule.NonZero) };
                for (var i = 0; i < n; i++)
                {
                    var a = Math.PI / 2 + i * 2 * Math.PI / n;
                    union.Add(CookieCutterPlanar.Region([CircleRing(f * Math.Cos(a), f * Math.Sin(a), r, tol)], FillRule.NonZero));
                }
                return CookieCutterPlanar.Union(union);
            }
            case "scallop":
            {
                var n = JsRound(q.N!.Value);
                var r = 50 * q.K!.Value;
                var f = 50 - r;
                var union = new List<Paths64> { CookieCutterPlanar.Region([CircleRing(0, 0, f, tol)], FillRule.NonZero) };
                for (var i = 0; i < n; i++)
                {
                    var a = Math.PI / 2 + i * 2 * Math.PI / n;
                    // Petals are enlarged by 1.25 so they overlap. For example, n 12 and k 0.1
                    // give r 5 and f 45, and the petals of radius 6.25 reach 51.25.
                    union.Add(CookieCutterPlanar.Region([CircleRing(f * Math.Cos(a), f * Math.Sin(a), r * 1.25, tol)], FillRule.NonZero));
                }
                return CookieCutterPlanar.Union(union);
            }
            case "heart":
                return CookieCutterPlanar.Region(
                    [
                        SampleCurve(
                            t =>
                            {
                                var x = 16 * Math.Pow(Math.Sin(t), 3);
                                var y = 13 * Math.Cos(t) - 5 * Math.Cos(2 * t) - 2 * Math.Cos(3 * t) - Math.Cos(4 * t);
                                // The heart curve is scaled by 3 and sampled with 64 base segments
                                // at a third of the tolerance.
                                return new CookieCutterPoint(x * 3, y * 3);
                            },
                            0,
                            2 * Math.PI,
                            tol / 3,
                            64),
                    ],
                    FillRule.NonZero);
            case "egg":
            {
                var k = q.K!.Value;
                // The factor (1 − 0.14·sin t) narrows the upper half (t in 0..π) and widens the
                // lower half, giving a height of 100 and a width of about 100·k.
                return CookieCutterPlanar.Region([SampleCurve(t => new CookieCutterPoint(50 * k * Math.Cos(t) * (1 - 0.14 * Math.Sin(t)), 50 * Math.Sin(t)), 0, 2 * Math.PI, tol, 32)], FillRule.NonZero);
            }
            default:
                // Reached by rectangle ids and by any id without a case here.
                throw new ArgumentException($"不是非矩形参数化外形：{id}", nameof(id));
        }
    }

    /// <summary>
    /// Vertex i sits at the polar coordinates (radius(i), angle(i)), and no closing duplicate is
    /// added.
    /// </summary>
    private static CookieCutterPoint[] Polygon(int n, Func<int, double> angle, Func<int, double> radius)
    {
        var pts = new CookieCutterPoint[n];
        for (var i = 0; i < n; i++)
        {
            var a = angle(i);
            var r = radius(i);
            pts[i] = new CookieCutterPoint(r * Math.Cos(a), r * Math.Sin(a));
        }
        return pts;
    }

    /// 按外接矩形最长边缩放到 length 并移到原点居中；无有效外接矩形时原样返回。
    private static Paths64 ScaleToLength(Paths64 region, double length)
    {
        var bounds = CookieCutterPlanar.Bounds(region);
        if (bounds is not { } b || b.Longest <= 0)
        {
            return region;
        }
        // Scales uniformly, so the aspect ratio is kept.
        var scale = length / b.Longest;
        // The shift is the negated bounds centre multiplied by scale, which expresses it in scaled
        // coordinates.
        var dx = -b.Center.X * scale;
        var dy = -b.Center.Y * scale;
        return CookieCutterPlanar.Transform(region, scale, 0, dx, dy);
    }

    private static CookieCutterShapeDefinition D(string id, bool rect, bool square, bool wavy, string? sameAs, params (string Key, double Value)[] p)
        => new(id, rect, square, wavy, sameAs, new ReadOnlyDictionary<string, double>(p.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal)));

    /// 尺寸须为正的有限数；NaN、负数与无穷均拒绝。
    private static void RequirePositive(double v, string name) { if (!(v > 0) || !double.IsFinite(v)) throw new ArgumentOutOfRangeException(name, v, "尺寸须为正的有限数（字段由调用方先校验）"); }

    /// JS `Math.round` 语义：.5 向 +∞ 取整，区别于 C# `Math.Round` 的银行家舍入。
    internal static int JsRound(double v) => (int)Math.Floor(v + 0.5);
    private static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);
}
