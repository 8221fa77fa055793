/*
 * Computes how far apart two convex solids are, as a signed number bracketed by a lower and an
 * upper bound, and sorts that interval into contact classes. Relate first tries the blocks'
 * axis-aligned bounds, which are cheap. If that does not settle it, Relate runs GJK on the
 * Minkowski difference A − B; when GJK finds the origin inside, EPA brackets the penetration
 * depth. The algorithms see the geometry only through Support, so a new block kind needs a case in
 * both Valid and Support. Sweep calls Relate again and again as one block slides back to its
 * place, caching results per parameter t, and builds runs of non-separated classes from them.
 */
using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// Convex blocks of the split collar and their relations: the signed distance between two blocks
/// (positive gap, negative penetration) bounded by GJK (separated) or EPA (overlapping) over the
/// blocks' support functions, its classification, and its course while one block is translated.
/// </summary>
public static class SplitCollarConvex
{
    /// <summary>Distances within this of zero count as nominal contact.</summary>
    public const double TouchTolerance = 1e-6;
    /// <summary>Gaps up to this count as near.</summary>
    public const double NearGap = 0.05;
    /// <summary>
    /// MaxIterations caps both the GJK loop and the EPA expansions; Converge is a relative
    /// tolerance, scaled by max(1, value) wherever it is applied.
    /// </summary>
    private const int MaxIterations = 64;
    private const double Converge = 1e-9;

    /// <summary>
    /// Rounds to the given digits and prints with the invariant culture, dropping trailing zeros,
    /// so Fmt(0.123456789, 4) gives "0.1235" and Fmt(2.0, 6) gives "2"; NaN and the infinities get
    /// fixed text instead.
    /// </summary>
    public static string Fmt(double value, int digits)
    {
        if (double.IsNaN(value)) return "NaN";
        if (double.IsInfinity(value)) return value > 0 ? "∞" : "−∞";
        return Math.Round(value, digits).ToString("0.############", CultureInfo.InvariantCulture);
    }

    /// <summary>Class of a signed distance known to lie in [lo, hi].</summary>
    public static SplitCollarRelationClass Classify(double lo, double hi)
    {
        // The checks run in order. Pen needs the whole interval below −TouchTolerance, and Sep or
        // Near need its lower end above a level. Touch needs both ends within ±TouchTolerance. So
        // [0.06, ∞) is Sep, [0.01, 0.02] is Near, [−1e-7, 1e-7] is Touch, and a straddling
        // interval such as [−0.01, 0.02] is Unres.
        if (double.IsNaN(lo) || double.IsNaN(hi)) return SplitCollarRelationClass.Unres;
        if (hi < -TouchTolerance) return SplitCollarRelationClass.Pen;
        if (lo > NearGap) return SplitCollarRelationClass.Sep;
        if (lo > TouchTolerance) return SplitCollarRelationClass.Near;
        if (lo >= -TouchTolerance && hi <= TouchTolerance) return SplitCollarRelationClass.Touch;
        return SplitCollarRelationClass.Unres;
    }

    /// <summary>A relation that cannot be decided; it reads as unresolved, never as safe.</summary>
    public static SplitCollarConvexRelation InvalidRelation(string why) =>
        new(SplitCollarRelationClass.Unres, double.NegativeInfinity, double.PositiveInfinity, SplitCollarConvexMethod.Invalid, why)
        { Why = why };

    /// <summary>Signed shoelace area (counter-clockwise positive).</summary>
    public static double PolygonArea(IReadOnlyList<CadVector2> polygon)
    {
        ArgumentNullException.ThrowIfNull(polygon);
        // Shoelace sum over edges, with the last vertex wrapping to the first. For the square
        // (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1, 0, so the area is 1; the reversed order
        // gives −1, and an empty list gives 0.
        double area = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area / 2;
    }

    // ---- blocks ----

    public static SplitCollarConvexBlock PrismZ(IReadOnlyList<CadVector2> polygon, double z0, double z1, string name) => new()
    {
        Kind = SplitCollarConvexKind.Prism, Name = name, Center = new(0, 0, (z0 + z1) / 2), Axis = new(0, 0, 1),
        E1 = new(1, 0, 0), E2 = new(0, 1, 0), HalfLength = Math.Abs(z1 - z0) / 2, Polygon = polygon,
        Radius = polygon.Count == 0 ? 0 : polygon.Max(p => Math.Sqrt(p.X * p.X + p.Y * p.Y))
    };

    /// <summary>A prism along Y whose section (polygon X → world X, polygon Y → world Z) is centred on (x, z).</summary>
    public static SplitCollarConvexBlock PrismY(double x, double z, IReadOnlyList<CadVector2> polygon, double y0, double y1, string name) => new()
    {
        Kind = SplitCollarConvexKind.Prism, Name = name, Center = new(x, (y0 + y1) / 2, z), Axis = new(0, 1, 0),
        E1 = new(1, 0, 0), E2 = new(0, 0, 1), HalfLength = Math.Abs(y1 - y0) / 2, Polygon = polygon,
        Radius = polygon.Count == 0 ? 0 : polygon.Max(p => Math.Sqrt(p.X * p.X + p.Y * p.Y))
    };

    /// <summary>
    /// A cylinder about an axis parallel to Y through (x, z); E1 and E2 are world X and Z, so its
    /// section disc lies in the XZ plane. The Abs makes the order of y0 and y1 irrelevant.
    /// </summary>
    public static SplitCollarConvexBlock CylinderY(double x, double z, double radius, double y0, double y1, string name) => new()
    {
        Kind = SplitCollarConvexKind.Cylinder, Name = name, Center = new(x, (y0 + y1) / 2, z), Axis = new(0, 1, 0),
        E1 = new(1, 0, 0), E2 = new(0, 0, 1), HalfLength = Math.Abs(y1 - y0) / 2, Radius = radius
    };

    /// <summary>
    /// Same as CylinderY but with the axis parallel to Z through (x, y) and the section in the XY
    /// plane.
    /// </summary>
    public static SplitCollarConvexBlock CylinderZ(double x, double y, double radius, double z0, double z1, string name) => new()
    {
        Kind = SplitCollarConvexKind.Cylinder, Name = name, Center = new(x, y, (z0 + z1) / 2), Axis = new(0, 0, 1),
        E1 = new(1, 0, 0), E2 = new(0, 1, 0), HalfLength = Math.Abs(z1 - z0) / 2, Radius = radius
    };

    /// <summary>The disc of <paramref name="radius"/> about (cx, cy) cut to n·p ≥ offset, extruded along Z.</summary>
    public static SplitCollarConvexBlock DiscSegmentZ(double cx, double cy, double radius, CadVector2 normal, double offset,
        double z0, double z1, string name)
    {
        // The normal is scaled to unit length so that offset is a true distance from the disc
        // centre. For example, normal (0, 3) becomes (0, 1), and with offset 1 the block keeps the
        // part of the disc with local y ≥ 1. A zero normal is kept as given.
        double n = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y);
        return new()
        {
            Kind = SplitCollarConvexKind.DiscSegment, Name = name, Center = new(cx, cy, (z0 + z1) / 2), Axis = new(0, 0, 1),
            E1 = new(1, 0, 0), E2 = new(0, 1, 0), HalfLength = Math.Abs(z1 - z0) / 2, Radius = radius,
            PlaneNormal = n > 0 ? new CadVector2(normal.X / n, normal.Y / n) : normal, PlaneOffset = offset
        };
    }

    /// <summary>
    /// Builds the rectangle centred on the local origin and reuses PrismZ. PrismZ puts the centre
    /// at x = y = 0, so the `with` moves it to the box's true middle; the half-widths use Abs, so
    /// swapped bounds still give the same box.
    /// </summary>
    public static SplitCollarConvexBlock Box(double x0, double x1, double y0, double y1, double z0, double z1, string name)
    {
        double hx = Math.Abs(x1 - x0) / 2, hy = Math.Abs(y1 - y0) / 2;
        return PrismZ([new(-hx, -hy), new(hx, -hy), new(hx, hy), new(-hx, hy)], z0, z1, name) with
        {
            Center = new((x0 + x1) / 2, (y0 + y1) / 2, (z0 + z1) / 2)
        };
    }

    /// <summary>Axis-aligned bounds of a block.</summary>
    public static SplitCollarConvexBounds BoundsOf(SplitCollarConvexBlock block)
    {
        // Extent(d) is the support value h(d), the largest d·p over the block. The minimum along
        // an axis is −h(−axis). For a box spanning x from 1 to 3, h(+X) = 3 and h(−X) = −1, giving
        // bounds 1 and 3.
        double Extent(CadVector3 d) => Dot(Support(block, d), d);
        return new(new(-Extent(new(-1, 0, 0)), -Extent(new(0, -1, 0)), -Extent(new(0, 0, -1))),
            new(Extent(new(1, 0, 0)), Extent(new(0, 1, 0)), Extent(new(0, 0, 1))));
    }

    // ---- relation ----

    /// <summary>Signed distance between two blocks, with bounds, class and method.</summary>
    public static SplitCollarConvexRelation Relate(SplitCollarConvexBlock a, SplitCollarConvexBlock b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Non-finite coordinates or bad sizes give an Unres relation with the interval (−∞, ∞)
        // instead of a number.
        if (!Valid(a) || !Valid(b)) return InvalidRelation("坐标或尺寸非有限：不能判定（不当作安全）");
        // A box gap beyond the near band already proves separation.
        var ba = BoundsOf(a);
        var bb = BoundsOf(b);
        // Each axis gap is positive when the boxes are apart on that axis and negative when they
        // overlap on it. Clamped at zero and combined as a Euclidean length, it cannot exceed the
        // true distance, because each block lies inside its box. For example, gaps 0.3, 0.4 and −1
        // give 0.5, which is over NearGap, so the result is Sep with interval [0.5, ∞).
        double gx = Math.Max(bb.Min.X - ba.Max.X, ba.Min.X - bb.Max.X);
        double gy = Math.Max(bb.Min.Y - ba.Max.Y, ba.Min.Y - bb.Max.Y);
        double gz = Math.Max(bb.Min.Z - ba.Max.Z, ba.Min.Z - bb.Max.Z);
        double boxGap = Math.Sqrt(Sq(Math.Max(0, gx)) + Sq(Math.Max(0, gy)) + Sq(Math.Max(0, gz)));
        if (boxGap > NearGap)
            return new(SplitCollarRelationClass.Sep, boxGap, double.PositiveInfinity, SplitCollarConvexMethod.BoxLowerBound,
                "包围盒间隙下界 " + Fmt(boxGap, 4));
        // A GJK hit means the origin lies in A − B, so the blocks touch or overlap and only EPA
        // can bound the depth.
        var g = Gjk(a, b);
        if (g.Hit)
        {
            var hit = Epa(a, b, g);
            return new(Classify(hit.Lo, hit.Hi), hit.Lo, hit.Hi, SplitCollarConvexMethod.GjkHitSupport,
                "GJK 命中＋EPA 穿透区间 [" + Fmt(hit.Lo, 6) + ", " + Fmt(hit.Hi, 6) + "]")
            { Iterations = g.Iterations + hit.Iterations, Normal = hit.Normal };
        }
        // Converged means the two bounds met within tolerance. A stall or the iteration cap still
        // leaves a valid interval, but it is labelled GjkSupport to show the bounds may be loose.
        var method = g.Stop == SplitCollarGjkStop.Converged ? SplitCollarConvexMethod.GjkInterval : SplitCollarConvexMethod.GjkSupport;
        return new(Classify(g.Lo, g.Hi), g.Lo, g.Hi, method, "GJK 间隙区间 [" + Fmt(g.Lo, 6) + ", " + Fmt(g.Hi, 6) + "]")
        {
            Iterations = g.Iterations, Normal = g.Normal, WitnessA = g.WitnessA, WitnessB = g.WitnessB
        };
    }

    /// <summary>
    /// Block <paramref name="block"/> travels along <paramref name="direction"/> from an offset of
    /// <paramref name="distance"/> (t = 0) back to its own place (t = 1). The signed distance is
    /// convex in the offset, so its minimum is found by ternary search and each class band by
    /// bisection on either side of it. Runs are in t and leave out separated stretches.
    /// </summary>
    public static SplitCollarSweepResult Sweep(SplitCollarConvexBlock block, SplitCollarConvexBlock obstacle,
        CadVector3 direction, double distance)
    {
        ArgumentNullException.ThrowIfNull(block);
        ArgumentNullException.ThrowIfNull(obstacle);
        double length = Len(direction);
        // `!(length > 0)` also rejects a NaN length; a zero, NaN or infinite direction, or a
        // negative or non-finite distance, gives an Unres result with NaN minima.
        if (!(length > 0) || !double.IsFinite(length) || !double.IsFinite(distance) || distance < 0)
            return new SplitCollarSweepResult { Worst = SplitCollarRelationClass.Unres, Min = double.NaN, MinLo = double.NaN, MinHi = double.NaN };
        var unit = Mul(direction, 1 / length);
        // Keyed by exact t. Ternary search, bisection and the final report evaluate many t values
        // more than once, Mid(tMin) among them, so each Relate runs only once per t.
        var cache = new Dictionary<double, SplitCollarConvexRelation>();
        SplitCollarConvexRelation At(double t)
        {
            if (cache.TryGetValue(t, out var hit)) return hit;
            // The offset is (1 − t)·distance along the unit direction: full at t = 0, none at t =
            // 1. With distance 10 and t = 0.25 the block is moved 7.5. The record `with` yields a
            // moved copy, and the obstacle never moves.
            var moved = block with { Center = block.Center + Mul(unit, (1 - t) * distance) };
            return cache[t] = Relate(moved, obstacle);
        }
        double Mid(double t)
        {
            var r = At(t);
            // Reduces an interval to one number for the searches: its midpoint, or the lower bound
            // when the upper bound is infinite, as in a bounds-only Sep result.
            return double.IsPositiveInfinity(r.Hi) ? r.Lo : (r.Lo + r.Hi) / 2;
        }

        var start = At(0);
        var end = At(1);
        // If either end of the path cannot be decided, no part of the sweep is trusted and the
        // whole result is Unres.
        if (start.Method == SplitCollarConvexMethod.Invalid || end.Method == SplitCollarConvexMethod.Invalid)
            return new SplitCollarSweepResult { Worst = SplitCollarRelationClass.Unres, Start = start, End = end, Min = double.NaN, MinLo = double.NaN, MinHi = double.NaN };

        double lo = 0, hi = 1;
        // Each step keeps two thirds of [lo, hi], stopping at width 1e-10 or after 60 steps;
        // (2/3)^60 is about 3e-11. This finds the minimum only because the doc summary's convexity
        // makes Mid unimodal in t.
        for (int i = 0; i < 60 && hi - lo > 1e-10; i++)
        {
            double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
            if (Mid(m1) <= Mid(m2)) hi = m2; else lo = m1;
        }
        double tMin = (lo + hi) / 2;
        // Ternary search only approaches the ends of [0, 1], so a minimum sitting exactly at t = 0
        // or t = 1 is checked directly.
        foreach (double t in new[] { 0d, 1d }) if (Mid(t) < Mid(tMin)) tMin = t;
        var atMin = At(tMin);

        // Band edges: where the distance crosses each class level on either side of the minimum.
        var cuts = new SortedSet<double> { 0, 1, tMin };
        // A level is crossed only if the minimum reaches it, and then once on each side. If the
        // minimum is 0.02, only NearGap gives cuts, one on [0, tMin] and one on [tMin, 1]. The
        // SortedSet drops repeated cut values.
        foreach (double level in new[] { NearGap, TouchTolerance, -TouchTolerance })
        {
            if (Mid(tMin) > level) continue;
            cuts.Add(Cross(Mid, 0, tMin, level, decreasing: true));
            cuts.Add(Cross(Mid, tMin, 1, level, decreasing: false));
        }
        var edges = cuts.ToArray();
        var runs = new List<SplitCollarSweepRun>();
        // Worst starts from the classes at the minimum and at both ends. Between consecutive cuts
        // the distance is monotone and crosses no class level, so one sample at each span's middle
        // stands for the whole span.
        var worst = SplitCollarRelationClasses.Worse(Classify(atMin.Lo, atMin.Hi), end.Class);
        worst = SplitCollarRelationClasses.Worse(worst, start.Class);
        for (int q = 0; q + 1 < edges.Length; q++)
        {
            // Spans narrower than 1e-12 come from near-coincident cuts and are skipped.
            if (edges[q + 1] - edges[q] < 1e-12) continue;
            var r = At((edges[q] + edges[q + 1]) / 2);
            worst = SplitCollarRelationClasses.Worse(worst, r.Class);
            if (r.Class == SplitCollarRelationClass.Sep) continue;
            // A run is extended only when the next span has the same class and starts where the
            // run ends; a separated stretch between them breaks the run.
            if (runs.Count > 0 && runs[^1].Class == r.Class && Math.Abs(runs[^1].To - edges[q]) < 1e-12)
                runs[^1] = runs[^1] with { To = edges[q + 1] };
            else
                runs.Add(new SplitCollarSweepRun(edges[q], edges[q + 1], r.Class));
        }
        // Full holds only when every cached evaluation was valid with a finite lower bound.
        // BoxOnly marks sweeps decided by bounding boxes alone, where no GJK was run.
        bool full = cache.Values.All(r => r.Method != SplitCollarConvexMethod.Invalid && double.IsFinite(r.Lo));
        return new SplitCollarSweepResult
        {
            Worst = worst,
            Min = Mid(tMin),
            MinLo = atMin.Lo,
            MinHi = atMin.Hi,
            SMin = tMin,
            Runs = runs,
            Start = start,
            End = end,
            LipschitzMargin = distance * 1e-10,
            MethodText = "凸体平移全程解析（三分法＋二分）：最小 " + Fmt(Mid(tMin), 6) + "（t＝" + Fmt(tMin, 4) + "）",
            Full = full,
            BoxOnly = cache.Values.All(r => r.Method == SplitCollarConvexMethod.BoxLowerBound)
        };
    }

    /// <summary>Bisection for where f crosses level on [a, b], f being monotone there.</summary>
    private static double Cross(Func<double, double> f, double a, double b, double level, bool decreasing)
    {
        // On the falling side f(a) ≥ level ≥ f(b); on the rising side f(a) ≤ level ≤ f(b).
        if (decreasing ? f(a) <= level : f(b) <= level) return decreasing ? a : b;
        // Halves [a, b] until it is 1e-10 wide or 60 steps pass. The early return above covers a
        // level already reached at the end nearer the minimum, returning that end.
        for (int i = 0; i < 60 && b - a > 1e-10; i++)
        {
            double m = (a + b) / 2;
            // On the falling side, f(m) > level puts the crossing to the right of m, so a moves
            // up. On the rising side, the same test puts it to the left, so b moves down.
            if ((f(m) > level) == decreasing) a = m; else b = m;
        }
        return (a + b) / 2;
    }

    // ---- support functions ----

    private static bool Valid(SplitCollarConvexBlock b) =>
        Finite(b.Center) && Finite(b.Axis) && Finite(b.E1) && Finite(b.E2) && double.IsFinite(b.HalfLength) && b.HalfLength >= 0
        && b.Kind switch
        {
            SplitCollarConvexKind.Prism => b.Polygon.Count > 0 && b.Polygon.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y)),
            SplitCollarConvexKind.DiscSegment => double.IsFinite(b.Radius) && b.Radius > 0 && double.IsFinite(b.PlaneOffset)
                && Math.Abs(b.PlaneOffset) < b.Radius && double.IsFinite(b.PlaneNormal.X) && double.IsFinite(b.PlaneNormal.Y),
            _ => double.IsFinite(b.Radius) && b.Radius >= 0
        };

    /// <summary>
    /// Returns a farthest point of the block in direction d, which need not be unit. The axial part
    /// picks an end cap by the sign of d·Axis, and the section part picks the farthest point of the
    /// 2D section for the projected direction (wx, wy). Adding both gives a world point.
    /// </summary>
    private static CadVector3 Support(SplitCollarConvexBlock b, CadVector3 d)
    {
        double along = Dot(d, b.Axis);
        // When d is perpendicular to the axis, both caps are equally far and the +HalfLength cap
        // is taken.
        var point = b.Center + Mul(b.Axis, along >= 0 ? b.HalfLength : -b.HalfLength);
        double wx = Dot(d, b.E1), wy = Dot(d, b.E2), w = Math.Sqrt(wx * wx + wy * wy);
        CadVector2 p;
        switch (b.Kind)
        {
            case SplitCollarConvexKind.Prism:
                // Linear scan over the vertices; on a tie, the first maximal vertex is kept.
                p = b.Polygon[0];
                foreach (var q in b.Polygon)
                    if (q.X * wx + q.Y * wy > p.X * wx + p.Y * wy) p = q;
                break;
            case SplitCollarConvexKind.DiscSegment:
            {
                var n = b.PlaneNormal;
                // h is the half-length of the chord on the line n·p = q0; Valid keeps |q0| < r, so
                // the chord exists.
                double r = b.Radius, q0 = b.PlaneOffset, h = Math.Sqrt(Math.Max(0, r * r - q0 * q0));
                var arc = w > 0 ? new CadVector2(r * wx / w, r * wy / w) : new CadVector2(q0 * n.X, q0 * n.Y);
                // The rim point toward (wx, wy) is the answer if it is on the kept side. Otherwise
                // the best point is a chord end. For example, with r = 2, q0 = 1, n = (0, 1) and
                // direction (0, −1), the rim point (0, −2) is cut away. The ends (−√3, 1) and (√3,
                // 1) tie, and c1 is taken.
                if (w > 0 && arc.X * n.X + arc.Y * n.Y >= q0) { p = arc; break; }
                // The arc point is cut away: the best point is a chord end.
                var c1 = new CadVector2(q0 * n.X - h * n.Y, q0 * n.Y + h * n.X);
                var c2 = new CadVector2(q0 * n.X + h * n.Y, q0 * n.Y - h * n.X);
                p = c1.X * wx + c1.Y * wy >= c2.X * wx + c2.Y * wy ? c1 : c2;
                break;
            }
            default:
                // Rim point toward the projected direction; when d runs along the axis, every rim
                // point is equally far and (Radius, 0) is used.
                p = w > 0 ? new CadVector2(b.Radius * wx / w, b.Radius * wy / w) : new CadVector2(b.Radius, 0);
                break;
        }
        return point + Mul(b.E1, p.X) + Mul(b.E2, p.Y);
    }

    /// <summary>
    /// Keeps the Minkowski-difference point W together with the two support points that formed it,
    /// so witness points on each block can be rebuilt from simplex weights.
    /// </summary>
    private readonly record struct Vertex(CadVector3 W, CadVector3 A, CadVector3 B);

    /// <summary>
    /// The support of A − B in d is A's support in d minus B's support in −d.
    /// </summary>
    private static Vertex SupportDifference(SplitCollarConvexBlock a, SplitCollarConvexBlock b, CadVector3 d)
    {
        var pa = Support(a, d);
        var pb = Support(b, Mul(d, -1));
        return new(pa - pb, pa, pb);
    }

    /// <summary>
    /// Lo and Hi bound the gap. A hit carries (−∞, 0] and the final simplex for EPA to start from.
    /// </summary>
    private sealed record GjkRun(SplitCollarGjkStop Stop, double Lo, double Hi, int Iterations, List<Vertex> Simplex)
    {
        public bool Hit => Stop == SplitCollarGjkStop.Hit;
        public CadVector3? Normal { get; init; }
        public CadVector3? WitnessA { get; init; }
        public CadVector3? WitnessB { get; init; }
    }

    /// <summary>
    /// GJK on A − B. The closest point v of the simplex gives the upper bound |v| on the gap, and
    /// the support in −v the lower bound.
    /// </summary>
    private static GjkRun Gjk(SplitCollarConvexBlock a, SplitCollarConvexBlock b)
    {
        // The first search direction is a.Center − b.Center, which points toward the centre of A −
        // B; coincident centres fall back to +X.
        var first = SupportDifference(a, b, b.Center - a.Center is var c && Len(c) > 0 ? Mul(c, -1) : new CadVector3(1, 0, 0));
        var simplex = new List<Vertex> { first };
        var v = first.W;
        double lo = double.NegativeInfinity;
        double[] lambda = [1];
        for (int iteration = 1; iteration <= MaxIterations; iteration++)
        {
            double vl = Len(v);
            // A closest point at the origin means the origin is in A − B.
            if (vl <= 1e-12) return new GjkRun(SplitCollarGjkStop.Hit, double.NegativeInfinity, 0, iteration, simplex);
            var direction = Mul(v, -1 / vl);
            var w = SupportDifference(a, b, direction);
            // Every point p of A − B has direction·p ≤ direction·w, so its length is at least
            // −direction·w. This makes −direction·w a lower bound on the gap, kept as a running
            // maximum; it may be negative early on.
            lo = Math.Max(lo, -Dot(direction, w.W));
            // Stops when the bounds agree relatively: with vl = 2 the allowed spread is 2e-9.
            if (vl - lo <= Converge * Math.Max(1, vl))
                return Witnessed(SplitCollarGjkStop.Converged, lo, vl, iteration, simplex, lambda, v);
            // A support point already in the simplex means the search cannot advance.
            if (simplex.Any(s => Len(s.W - w.W) <= 1e-14))
                return Witnessed(SplitCollarGjkStop.Stalled, lo, vl, iteration, simplex, lambda, v);
            simplex.Add(w);
            // Closest keeps only the sub-face holding the nearest point, and its weights line up
            // with the kept vertices.
            var (closest, weights, kept) = Closest(simplex.Select(s => s.W).ToList());
            simplex = kept.Select(k => simplex[k]).ToList();
            lambda = weights;
            // If all four points survive, the nearest point is inside the tetrahedron, so the
            // origin is enclosed.
            if (simplex.Count == 4 || Len(closest) <= 1e-12)
                return new GjkRun(SplitCollarGjkStop.Hit, double.NegativeInfinity, 0, iteration, simplex);
            // The nearest distance did not shrink, so more steps would not improve the upper
            // bound.
            if (Len(closest) >= vl - 1e-15)
                return Witnessed(SplitCollarGjkStop.Stalled, lo, vl, iteration, simplex, lambda, v);
            v = closest;
        }
        return Witnessed(SplitCollarGjkStop.IterationLimit, lo, Len(v), MaxIterations, simplex, lambda, v);
    }

    /// <summary>
    /// Because v = Σλᵢ(Aᵢ − Bᵢ), the sums Σλᵢ·Aᵢ and Σλᵢ·Bᵢ give points on A and on B that realise
    /// the gap. If the weights do not match the simplex, only the normal is reported.
    /// </summary>
    private static GjkRun Witnessed(SplitCollarGjkStop stop, double lo, double hi, int iterations, List<Vertex> simplex,
        double[] lambda, CadVector3 v)
    {
        if (lambda.Length != simplex.Count) return new GjkRun(stop, lo, hi, iterations, simplex) { Normal = Len(v) > 0 ? Mul(v, 1 / Len(v)) : null };
        var wa = new CadVector3(0, 0, 0);
        var wb = new CadVector3(0, 0, 0);
        for (int i = 0; i < simplex.Count; i++) { wa += Mul(simplex[i].A, lambda[i]); wb += Mul(simplex[i].B, lambda[i]); }
        return new GjkRun(stop, lo, hi, iterations, simplex)
        {
            Normal = Len(v) > 0 ? Mul(v, 1 / Len(v)) : null, WitnessA = wa, WitnessB = wb
        };
    }

    /// <summary>Closest point of the hull of up to four points to the origin, by the smallest valid face.</summary>
    private static (CadVector3 Point, double[] Weights, int[] Kept) Closest(List<CadVector3> points)
    {
        // Tries all 2ⁿ − 1 non-empty subsets (15 for four points). A subset counts only if the
        // origin projects inside it, with no weight below −1e-12. The shortest projection wins,
        // and ties go to fewer points. For (1,1,0) and (−1,1,0), the single points give √2 and the
        // pair gives (0,1,0) of length 1, so the pair is kept.
        int n = points.Count;
        (CadVector3 Point, double[] Weights, int[] Kept) best = (points[0], [1], [0]);
        double bestLength = double.PositiveInfinity;
        for (int mask = 1; mask < 1 << n; mask++)
        {
            var idx = Enumerable.Range(0, n).Where(i => (mask & (1 << i)) != 0).ToArray();
            var weights = Barycentric(idx.Select(i => points[i]).ToArray());
            if (weights is null || weights.Any(x => x < -1e-12)) continue;
            var p = new CadVector3(0, 0, 0);
            for (int k = 0; k < idx.Length; k++) p += Mul(points[idx[k]], weights[k]);
            double l = Len(p);
            if (l < bestLength - 1e-15 || (Math.Abs(l - bestLength) <= 1e-15 && idx.Length < best.Kept.Length))
            {
                bestLength = l;
                best = (p, weights, idx);
            }
        }
        return best;
    }

    /// <summary>Weights of the origin's projection onto the affine hull of the points, or null when degenerate.</summary>
    private static double[]? Barycentric(CadVector3[] p)
    {
        // Minimises |p₀ + Σμᵢeᵢ| through the Gram system Gμ = −eᵢ·p₀, and p₀'s weight is 1 − Σμ.
        // For (1,1,0) and (−1,1,0): e = (−2,0,0), G = 4, right side 2, so μ = 0.5 and the weights
        // are [0.5, 0.5].
        int m = p.Length - 1;
        if (m == 0) return [1];
        var e = Enumerable.Range(1, m).Select(i => p[i] - p[0]).ToArray();
        var g = new double[m, m + 1];
        for (int i = 0; i < m; i++)
        {
            for (int j = 0; j < m; j++) g[i, j] = Dot(e[i], e[j]);
            g[i, m] = -Dot(e[i], p[0]);
        }
        // Gaussian elimination with partial pivoting; a pivot small against the matrix scale
        // means the points are (nearly) affinely dependent.
        double scale = 0;
        // The scale is the largest squared edge length. The negated comparison also catches NaN
        // and a zero scale from coinciding points, returning null.
        for (int i = 0; i < m; i++) scale = Math.Max(scale, g[i, i]);
        for (int col = 0; col < m; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < m; r++) if (Math.Abs(g[r, col]) > Math.Abs(g[pivot, col])) pivot = r;
            if (!(Math.Abs(g[pivot, col]) > 1e-10 * scale)) return null;
            for (int c = 0; c <= m; c++) (g[col, c], g[pivot, c]) = (g[pivot, c], g[col, c]);
            // Eliminates every other row, not just those below, so each row ends with only its
            // diagonal entry and its answer can be read directly.
            for (int r = 0; r < m; r++)
            {
                if (r == col) continue;
                double f = g[r, col] / g[col, col];
                for (int c = col; c <= m; c++) g[r, c] -= f * g[col, c];
            }
        }
        var weights = new double[m + 1];
        double sum = 0;
        for (int i = 0; i < m; i++) { weights[i + 1] = g[i, m] / g[i, i]; sum += weights[i + 1]; }
        weights[0] = 1 - sum;
        return weights;
    }

    private sealed record EpaResult(double Lo, double Hi, int Iterations, CadVector3? Normal);

    /// <summary>
    /// EPA from a tetrahedron of A − B holding the origin. The nearest face's distance f bounds the
    /// depth from below (the polytope lies inside A − B) and every support h(n) from above, so the
    /// signed distance lies in [−min h, −f].
    /// </summary>
    private static EpaResult Epa(SplitCollarConvexBlock a, SplitCollarConvexBlock b, GjkRun gjk)
    {
        // The depth is at most h(n) for every unit n, so the 14 fixed directions give a first
        // upper bound before any polytope exists.
        var vertices = gjk.Simplex.Select(s => s.W).ToList();
        double upper = double.PositiveInfinity;
        CadVector3? bestNormal = null;
        foreach (var d in AxisDirections)
        {
            double h = Dot(d, SupportDifference(a, b, d).W);
            if (h < upper) { upper = h; bestNormal = d; }
        }
        var tetra = Tetrahedron(vertices, a, b);
        // With no tetrahedron found, only the fixed-direction bound is known, and the interval is
        // [−upper, 0].
        if (tetra is null) return new EpaResult(-upper, 0, 0, bestNormal);
        var pts = tetra.ToList();
        var faces = new List<(int A, int B, int C)> { (0, 1, 2), (0, 3, 1), (0, 2, 3), (1, 3, 2) };
        // Orient every face outward (away from the origin, which lies inside).
        for (int i = 0; i < faces.Count; i++)
        {
            var (x, y, z) = faces[i];
            // Flips a face's winding so its cross product points away from the origin; since the
            // origin is inside, that means positive dot with a face vertex.
            if (Dot(Cross(pts[y] - pts[x], pts[z] - pts[x]), pts[x]) < 0) faces[i] = (x, z, y);
        }
        double lower = 0;
        int iterations = 0;
        for (; iterations < MaxIterations; iterations++)
        {
            double nearest = double.PositiveInfinity;
            CadVector3 normal = default;
            foreach (var (x, y, z) in faces)
            {
                var nn = Cross(pts[y] - pts[x], pts[z] - pts[x]);
                double l = Len(nn);
                if (!(l > 0)) continue;
                nn = Mul(nn, 1 / l);
                // Distance from the origin to the face's plane, positive for an outward face.
                double dist = Dot(nn, pts[x]);
                if (dist < nearest) { nearest = dist; normal = nn; }
            }
            if (!double.IsFinite(nearest)) break;
            lower = Math.Max(lower, nearest);
            var s = SupportDifference(a, b, normal).W;
            double h = Dot(normal, s);
            if (h < upper) { upper = h; bestNormal = normal; }
            // Stops once the nearest face and the best support agree relatively.
            if (upper - lower <= Converge * Math.Max(1, upper)) break;
            // Replace the faces that see the new point with a fan from the horizon.
            var visible = faces.Where(f => Dot(Cross(pts[f.B] - pts[f.A], pts[f.C] - pts[f.A]), s - pts[f.A]) > 1e-15).ToList();
            if (visible.Count == 0) break;
            // Counts directed edges of the visible faces. An edge whose reverse is also present
            // lies between two visible faces. The rest form the horizon.
            var edges = new Dictionary<(int, int), int>();
            foreach (var (x, y, z) in visible)
                foreach (var e in new[] { (x, y), (y, z), (z, x) })
                    edges[e] = edges.GetValueOrDefault(e) + 1;
            faces.RemoveAll(visible.Contains);
            int index = pts.Count;
            pts.Add(s);
            // Each horizon edge keeps the winding of its removed face, so the new fan faces to the
            // new point stay outward.
            foreach (var ((x, y), _) in edges.Where(e => !edges.ContainsKey((e.Key.Item2, e.Key.Item1))))
                faces.Add((x, y, index));
        }
        // The depth lies in [lower, upper], so the signed distance lies in [−upper, −lower].
        return new EpaResult(-upper, -lower, iterations, bestNormal);
    }

    /// <summary>
    /// Six axis directions plus eight unit diagonals with components ±1/√3, all unit length: 14 in
    /// total.
    /// </summary>
    private static readonly CadVector3[] AxisDirections =
        [new(1, 0, 0), new(-1, 0, 0), new(0, 1, 0), new(0, -1, 0), new(0, 0, 1), new(0, 0, -1),
         .. from x in new[] { -1d, 1d } from y in new[] { -1d, 1d } from z in new[] { -1d, 1d }
            select new CadVector3(x / Math.Sqrt(3), y / Math.Sqrt(3), z / Math.Sqrt(3))];

    /// <summary>Four support points whose tetrahedron holds the origin, or null for flat cases.</summary>
    private static CadVector3[]? Tetrahedron(List<CadVector3> simplex, SplitCollarConvexBlock a, SplitCollarConvexBlock b)
    {
        // Candidates are the GJK simplex points followed by 14 support points. Every 4-subset is
        // tried in order, up to 3060 for 18 points, and the first whose weights are all above
        // 1e-12, holding the origin strictly inside, is returned.
        var candidates = simplex.Concat(AxisDirections.Select(d => SupportDifference(a, b, d).W)).ToList();
        for (int i = 0; i < candidates.Count; i++)
            for (int j = i + 1; j < candidates.Count; j++)
                for (int k = j + 1; k < candidates.Count; k++)
                    for (int l = k + 1; l < candidates.Count; l++)
                    {
                        var t = new[] { candidates[i], candidates[j], candidates[k], candidates[l] };
                        var w = Barycentric(t);
                        if (w is not null && w.All(x => x > 1e-12)) return t;
                    }
        return null;
    }

    private static bool Finite(CadVector3 v) => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);
    private static double Dot(CadVector3 a, CadVector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    private static CadVector3 Mul(CadVector3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    private static double Len(CadVector3 a) => Math.Sqrt(Dot(a, a));
    private static double Sq(double x) => x * x;
    private static CadVector3 Cross(CadVector3 a, CadVector3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}
