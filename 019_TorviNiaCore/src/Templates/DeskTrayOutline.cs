/*
 * Builds the closed outline of a tray shape at a given inward offset n. The outline is a list of
 * line, arc and ellipse segments, which is then turned into a point ring. Create picks a segment
 * generator and a collapse test for each shape. The constructor samples that generator once, at n
 * = 0, to fix how many points each segment piece gets. Ring and FineRing reuse that plan at every
 * offset, so their rings keep the same point count. Bounds and Edge read the same segments or
 * shape parameters, and rings are cached per rounded offset under one lock.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;


/// <summary>
/// 桌面收纳盒轮廓：按偏置距离生成由直线、圆弧或椭圆组成的分段边界，
/// 并按固定的采样计划离散成点环，使不同偏置下的环点数一致。
/// </summary>
public sealed class DeskTrayOutline
{
    /// <summary>
    /// Floor for a rounded corner's radius as the offset grows. Polygon and HeartSegments shrink a
    /// radius by n, but never below this value, or below the original radius if that is smaller.
    /// </summary>
    public const double MinimumArcRadius = 0.05;

    /// <summary>
    /// Largest allowed gap, in outline units, between a chord and its arc when sampling;
    /// FineTolerance plays the same role for FineRing.
    /// </summary>
    private const double Tolerance = 0.005;
    private const double FineTolerance = 0.0005;
    /// <summary>
    /// Caps on the angular step between samples: 5 degrees for Ring and 1 degree for FineRing, even
    /// on large radii.
    /// </summary>
    private const double MaximumStep = 5.0 * Math.PI / 180.0;
    private const double FineStep = Math.PI / 180.0;

    /// <summary>
    /// Maps an inward offset n to a segment list. Each call must return the same count, kinds and
    /// arc angle ranges as at n = 0, because Sample indexes the plans built from segments(0) by
    /// segment position.
    /// </summary>
    private readonly Func<double, Segment[]> _segments;
    /// <summary>
    /// Point counts per segment: one entry per arc piece between cardinal angles, one for a line,
    /// four for an ellipse.
    /// </summary>
    private readonly int[][] _plan;
    private readonly int[][] _finePlan;
    /// <summary>
    /// Ring caches keyed by the offset rounded to 9 decimals; both are guarded by _gate.
    /// </summary>
    private readonly Dictionary<double, CadVector2[]> _rings = new();
    private readonly Dictionary<double, CadVector2[]> _fine = new();
    private readonly object _gate = new();

    private DeskTrayOutline(
        string shape,
        double width,
        double depth,
        double flats,
        Func<double, Segment[]> segments,
        Func<double, DeskTrayCollapse?> validity,
        HeartGeometry? heart,
        double corner,
        double vertex)
    {
        Shape = shape;
        Width = width;
        Depth = depth;
        Flats = flats;
        _segments = segments;
        Validity = validity;
        Heart = heart;
        Corner = corner;
        Vertex = vertex;
        // Plans are taken at n = 0 only. An arc with zero radius there gets a count of 0 and is
        // skipped at every offset.
        _plan = Plan(segments(0), false);
        _finePlan = Plan(segments(0), true);
    }

    public string Shape { get; }
    public double Width { get; }
    public double Depth { get; }
    public double Flats { get; }
    public double Corner { get; }
    public double Vertex { get; }
    public HeartGeometry? Heart { get; }
    public Func<double, DeskTrayCollapse?> Validity { get; }
    /// <summary>
    /// Number of points every Ring returns, whatever the offset; FineRing uses its own denser plan.
    /// </summary>
    public int RingCount => _plan.Sum(p => p.Sum());

    /// <summary>按形状名创建轮廓；心形参数无法成立时返回 null，并在 reason 中给出原因。</summary>
    public static DeskTrayOutline? Create(
        string shape, double width, double depth, double flats,
        double r, double rh, double rt, double rn, out string? reason)
    {
        reason = null;
        switch (shape)
        {
            case "rrect":
                {
                    // The corner radius is clamped to between 0 and half the shorter side minus
                    // 0.01, so facing corners never meet; e.g. width 100, depth 60 and r 40 give
                    // 29.99.
                    var corner = Math.Max(0, Math.Min(r, Math.Min(width, depth) / 2 - 0.01));
                    // Corners are listed counterclockwise, which makes Polygon's edge normals
                    // point outward.
                    var v = new[] { new CadVector2(-width / 2, -depth / 2), new CadVector2(width / 2, -depth / 2), new CadVector2(width / 2, depth / 2), new CadVector2(-width / 2, depth / 2) };
                    var limit = Math.Min(width, depth) / 2;
                    // The outline is reported as collapsed once the offset comes within 8 of half
                    // the shorter side.
                    return new DeskTrayOutline(shape, width, depth, 0, n => Polygon(v, corner, n), n => n < limit - 8 ? null : new DeskTrayCollapse("span", 0), null, corner, 0);
                }
            case "hex":
                {
                    // rc is the circumradius for the given distance across flats. Vertices at
                    // multiples of 60 degrees put corners at left and right and flat sides at
                    // front and back, so Width becomes 2rc and Depth the flats.
                    var rc = flats / Math.Sqrt(3);
                    var v = Enumerable.Range(0, 6).Select(k => new CadVector2(rc * Math.Cos(k * Math.PI / 3), rc * Math.Sin(k * Math.PI / 3))).ToArray();
                    var vertex = Math.Max(0, rh);
                    return new DeskTrayOutline(shape, 2 * rc, flats, flats, n => Polygon(v, vertex, n), n => n < flats / 2 - 8 ? null : new DeskTrayCollapse("span", 0), null, 0, vertex);
                }
            case "capsule":
                {
                    // When width is at least depth, the straights run along x and half circles
                    // close the ends. Otherwise the straights run along y and the lower half
                    // circle is split into two arcs at -pi/2, so the ring starts at the bottom
                    // point. Radii shrink by n while the centres stay fixed.
                    Func<double, Segment[]> segments = width >= depth
                        ? n => { var half = (width - depth) / 2; var radius = depth / 2 - n; return [Line(new(-half, -radius), new(half, -radius)), Arc(new(half, 0), radius, -Math.PI / 2, Math.PI / 2), Line(new(half, radius), new(-half, radius)), Arc(new(-half, 0), radius, Math.PI / 2, 3 * Math.PI / 2)]; }
                        : n => { var half = (depth - width) / 2; var radius = width / 2 - n; return [Arc(new(0, -half), radius, -Math.PI / 2, 0), Line(new(radius, -half), new(radius, half)), Arc(new(0, half), radius, 0, Math.PI), Line(new(-radius, half), new(-radius, -half)), Arc(new(0, -half), radius, Math.PI, 3 * Math.PI / 2)]; };
                    return new DeskTrayOutline(shape, width, depth, 0, segments, n => n < Math.Min(width, depth) / 2 - 8 ? null : new DeskTrayCollapse("span", 0), null, 0, 0);
                }
            case "circle":
                return new DeskTrayOutline(shape, width, width, 0, n => [Arc(new(0, 0), width / 2 - n, -Math.PI / 2, 3 * Math.PI / 2)], n => n < width / 2 - 8 ? null : new DeskTrayCollapse("span", 0), null, 0, 0);
            case "ellipse":
                {
                    // kmin is min²/max of the semi-axes, the ellipse's tightest radius of
                    // curvature. The ellipse counts as collapsed once the offset comes within 0.3
                    // of it, and the collapse carries kmin.
                    var a = width / 2; var b = depth / 2; var kmin = Math.Min(a, b) * Math.Min(a, b) / Math.Max(a, b);
                    return new DeskTrayOutline(shape, width, depth, 0, n => [new Segment('E', default, default, default, 0, -Math.PI / 2, 3 * Math.PI / 2, a, b, n)], n => n < kmin - 0.3 ? null : new DeskTrayCollapse("ellipse", kmin), null, 0, 0);
                }
            default:
                {
                    // Any unrecognised shape name falls through to the heart. reason is only set
                    // on this path, when HeartFor rejects the parameters.
                    var heart = HeartFor(width, depth, rt, rn, out reason);
                    return heart is null
                        ? null
                        : new DeskTrayOutline(shape, width, depth, 0, n => HeartSegments(heart, n), n => HeartValidity(heart, n), heart, 0, 0);
                }
        }
    }

    internal IReadOnlyList<Segment> SegmentsAt(double n) => _segments(n);
    /// <summary>
    /// Builds an outline from any generator with no collapse test; the generator must keep its
    /// segment structure at every offset, as _segments requires.
    /// </summary>
    internal static DeskTrayOutline Custom(string shape, double width, double depth, Func<double, Segment[]> segments)
        => new(shape, width, depth, 0, segments, _ => null, null, 0, 0);

    internal static Segment LineSegment(CadVector2 a, CadVector2 b) => Line(a, b);
    internal static Segment ArcSegment(CadVector2 c, double r, double a0, double a1) => Arc(c, r, a0, a1);

    public CadVector2[] Ring(double n)
    {
        // Offsets that agree to 9 decimals share one cache entry.
        var key = Math.Round(n, 9);
        lock (_gate)
        {
            if (_rings.TryGetValue(key, out var cached)) return cached;
            var ring = Sample(_segments(n), _plan, false);
            // Once 512 entries are stored, further offsets are still computed but not kept. A
            // cache hit returns the same array instance to every caller.
            if (_rings.Count < 512) _rings[key] = ring;
            return ring;
        }
    }

    public CadVector2[] FineRing(double n)
    {
        var key = Math.Round(n, 9);
        lock (_gate)
        {
            if (_fine.TryGetValue(key, out var cached)) return cached;
            var ring = Sample(_segments(n), _finePlan, true);
            if (_fine.Count < 128) _fine[key] = ring;
            return ring;
        }
    }

    public DeskTrayBounds Bounds(double n)
    {
        var xMin = double.MaxValue; var xMax = double.MinValue; var yMin = double.MaxValue; var yMax = double.MinValue;
        void Add(CadVector2 p) { xMin = Math.Min(xMin, p.X); xMax = Math.Max(xMax, p.X); yMin = Math.Min(yMin, p.Y); yMax = Math.Max(yMax, p.Y); }
        // Gathers extreme points instead of sampling. Lines add their endpoints, and arcs add
        // their endpoints plus each multiple of pi/2 strictly inside the sweep. An ellipse adds
        // its four axis points pulled in by N.
        foreach (var s in _segments(n))
        {
            switch (s.Kind)
            {
                case 'A':
                    Add(ArcPoint(s, s.A0));
                    Add(ArcPoint(s, s.A1));
                    var lo = Math.Min(s.A0, s.A1); var hi = Math.Max(s.A0, s.A1);
                    // k from -8 to 8 covers every cardinal angle in [-4pi, 4pi].
                    for (var k = -8; k <= 8; k++) { var cardinal = k * Math.PI / 2; if (cardinal > lo && cardinal < hi) Add(ArcPoint(s, cardinal)); }
                    break;
                case 'L':
                    Add(s.A); Add(s.B);
                    break;
                default:
                    Add(new(-(s.Ea - s.N), 0));
                    Add(new(s.Ea - s.N, 0));
                    Add(new(0, -(s.Eb - s.N)));
                    Add(new(0, s.Eb - s.N));
                    break;
            }
        }
        return new(xMin, xMax, yMin, yMax);
    }

    public DeskTrayEdge Edge(string edge)
    {
        DeskTrayEdge Bad(string why) => new(false, default, default, default, 0, false, why);
        // s is -1 for front and left and +1 for back and right. Front and back edges sit on y =
        // s·depth/2, left and right on x = s·width/2.
        var s = edge is "front" or "left" ? -1d : +1d;
        // On curved sides, the usable half length is the radius times sin 35°, the half chord 35
        // degrees either side of the axis point; e.g. a circle of width 100 gives 50 × 0.574 ≈
        // 28.7.
        var sin35 = Math.Sin(35 * Math.PI / 180);
        var front = edge is "front" or "back";
        var w = Width;
        var d = Depth;
        switch (Shape)
        {
            case "rrect":
                return front ? Vertical(w / 2 - Corner, false) : Horizontal(d / 2 - Corner, false);
            case "capsule":
                if (front)
                    return w >= d
                        ? (w - d) / 2 >= 6 ? Vertical((w - d) / 2, false) : Bad("前后直段仅 " + F(w - d) + " mm")
                        : Vertical(w / 2 * sin35, true);
                return w >= d
                    ? Horizontal(d / 2 * sin35, true)
                    : (d - w) / 2 >= 6 ? Horizontal((d - w) / 2, false) : Bad("左右直段仅 " + F(d - w) + " mm");
            case "circle":
                return front ? Vertical(w / 2 * sin35, true) : Horizontal(w / 2 * sin35, true);
            case "ellipse":
                return front ? Vertical(.42 * w / 2, true) : Horizontal(.42 * d / 2, true);
            case "hex":
                // The half length is half the side (rc/2) minus Vertex/√3, the tangent length a
                // rounding of radius Vertex takes at a 120° corner. E.g. flats 60 and Vertex 3
                // give 17.32 − 1.73 ≈ 15.59.
                return front ? Vertical(Flats / Math.Sqrt(3) / 2 - Vertex / Math.Sqrt(3), false) : Bad("左右为顶点尖角");
            default: // 心形
                if (front) return Bad(edge == "front" ? "前侧为心形尖底" : "后侧为心形凹口");
                // Heart sides offer half the lobe radius as a curved edge at the lobe centre
                // height.
                return Cardboard(Heart!.R * .5);
        }
        DeskTrayEdge Vertical(double half, bool curved) => new(true, new(0, s * d / 2), new(1, 0), new(0, s), half, curved);
        DeskTrayEdge Horizontal(double half, bool curved, double y = 0) => new(true, new(s * w / 2, y), new(0, 1), new(s, 0), half, curved);
        // Center is set to the outermost lobe point (s·(C+R), Yc). Because R is width/2/1.7 and C
        // = 0.7R, C + R equals half the width.
        DeskTrayEdge Cardboard(double half) => Horizontal(half, true, Heart!.Yc) with
        {
            Center = new(s * (Heart.C + Heart.R), Heart.Yc),
        };
    }

    /// <summary>
    /// Offsets a counterclockwise polygon inward by n with rounded corners. Each edge becomes a
    /// line given by its outward unit normal and its distance from the origin. At each corner, both
    /// neighbouring lines are moved in by n plus the arc radius, and their intersection is the arc
    /// centre.
    /// </summary>
    private static Segment[] Polygon(CadVector2[] v, double radius, double n)
    {
        var count = v.Length;
        var lines = new (double Nx, double Ny, double Value)[count];
        for (var i = 0; i < count; i++)
        {
            var a = v[i];
            var b = v[(i + 1) % count];
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            var nx = dy / length;
            var ny = -dx / length;
            lines[i] = (nx, ny, nx * a.X + ny * a.Y);
        }

        // The arc radius is radius minus n, floored at min(MinimumArcRadius, radius); a zero
        // radius keeps sharp corners. E.g. radius 10 gives 7 at n 3 and 0.05 at n 12.
        var arc = radius <= 0 ? 0 : Math.Max(radius - n, Math.Min(MinimumArcRadius, radius));
        var vertices = new (CadVector2 Point, double Start, double End)[count];
        for (var i = 0; i < count; i++)
        {
            var p = lines[(i - 1 + count) % count];
            var q = lines[i];
            // Moving both lines in by n + arc places the centre exactly arc away from the offset
            // edges, so the arc touches both. E.g. radius 10, n 3: shift is 10, the same centre as
            // at n = 0.
            var shift = n + arc;
            var rho = p.Value - shift;
            var sigma = q.Value - shift;
            // Cramer's rule for the two lines; the determinant is the sine of the turn between the
            // edges.
            var determinant = p.Nx * q.Ny - p.Ny * q.Nx;
            var point = new CadVector2((rho * q.Ny - p.Ny * sigma) / determinant, (p.Nx * sigma - rho * q.Nx) / determinant);
            // The arc sweeps from the previous edge's normal to this edge's normal, unwrapped so
            // that end ≥ start; for a rectangle corner that is 90 degrees.
            var start = Math.Atan2(p.Ny, p.Nx);
            var end = Math.Atan2(q.Ny, q.Nx);
            for (; end < start; end += 2 * Math.PI) { }
            vertices[i] = (point, start, end);
        }

        // 每个角先放圆角圆弧，再用直线接到下一个角的圆弧起点。
        var segments = new List<Segment>(2 * count);
        for (var i = 0; i < count; i++)
        {
            var a = vertices[i];
            var b = vertices[(i + 1) % count];
            // Each corner arc is followed by a line from its end to the start of the next corner's
            // arc; with radius 0 the lines run corner to corner.
            segments.Add(Arc(a.Point, arc, a.Start, a.End));
            segments.Add(Line(
                new(a.Point.X + arc * Math.Cos(a.End), a.Point.Y + arc * Math.Sin(a.End)),
                new(b.Point.X + arc * Math.Cos(b.Start), b.Point.Y + arc * Math.Sin(b.Start))));
        }
        return [.. segments];
    }

    private static HeartGeometry? HeartFor(double w, double d, double rt, double rn, out string? reason)
    {
        reason = null;
        const double k = .7;
        // R is chosen so C + R = width/2 with C = 0.7R, making the lobes span the width exactly;
        // e.g. width 170 gives R 50 and C 35.
        var R = w / 2 / (1 + k);
        var C = k * R;
        // yc puts the lobe tops on y = depth/2. yn is the centre of the rounded tip, placed so the
        // tip touches y = −depth/2.
        var yc = d / 2 - R;
        var yn = -d / 2 + rt;
        var dx = C;
        var dy = yc - yn;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        // The tip circle must not lie inside a lobe circle, or no common outer tangent exists.
        if (!(distance > R - rt + 1e-6))
        {
            reason = "tangent";
            return null;
        }

        var baseAngle = Math.Atan2(dy, dx);
        // A side touching both circles has a unit normal u with u·(C, yc) + R = u·(0, yn) + rt. So
        // the cosine of the angle between u and (dx, dy) is (rt − R)/distance, giving the two
        // candidates baseAngle ± offset, wrapped to (−pi, pi].
        var offset = Math.Acos(Math.Clamp((rt - R) / distance, -1, 1));
        var candidates = new[] { baseAngle + offset, baseAngle - offset }
            .Select(x => Math.Atan2(Math.Sin(x), Math.Cos(x))).ToArray();
        // The right side's outward normal must point right and down; if neither candidate does,
        // the shape is rejected.
        var chosen = candidates.Where(x => Math.Cos(x) > 0 && Math.Sin(x) < 0).Cast<double?>().FirstOrDefault();
        if (chosen is not { } phi)
        {
            reason = "direction";
            return null;
        }

        var normal = new CadVector2(Math.Cos(phi), Math.Sin(phi));
        // Points p on the right side line satisfy normal·p = h.
        var h = normal.X * C + normal.Y * yc + R;
        // This holds the squared vertical distance (R+rn)² − C² from the lobe centres to the
        // centre of a circle of radius rn that touches both lobes from outside. If it is not
        // positive, no such circle exists.
        var outerRadius = (R + rn) * (R + rn) - C * C;
        if (outerRadius <= 0)
        {
            reason = "notch";
            return null;
        }
        var yPoint = yc + Math.Sqrt(outerRadius);
        // yPoint, stored as Yn, is the notch centre, and psi is the direction from the right lobe
        // centre towards it, where the lobe arc meets the notch arc.
        var psi = Math.Atan2(yPoint - yc, -C);
        return new HeartGeometry(R, C, yc, normal, h, yPoint, psi, phi, rt, rn);
    }

    /// <summary>
    /// Traces the heart counterclockwise: right side, right lobe over the top, then the notch from
    /// contact angle psi−pi down to −psi (clockwise through its bottom). It continues with the
    /// mirrored left lobe, the left side, and the tip arc through the bottom. Lobes shrink by n,
    /// the notch grows by n, and the tip radius is floored like Polygon's corners.
    /// </summary>
    private static Segment[] HeartSegments(HeartGeometry g, double n)
    {
        // tangent is the normal mirrored across the y axis, which is the outward normal of the
        // left side.
        var tangent = new CadVector2(-g.Normal.X, g.Normal.Y);
        var radiusT = Math.Max(g.Rt - n, Math.Min(MinimumArcRadius, g.Rt));
        var offset = n + radiusT;
        // The tip centre sits on the axis, n + radiusT inside the offset side line. While rt − n
        // stays above the floor, this is the same point (0, yn) as at n = 0.
        var tTop = new CadVector2(0, (g.H - offset) / g.Normal.Y);
        var lobeRadius = g.R - n;
        var bottomRadius = g.Rn + n;
        var a1 = new CadVector2(tTop.X + radiusT * g.Normal.X, tTop.Y + radiusT * g.Normal.Y);
        var a2 = new CadVector2(g.C + lobeRadius * g.Normal.X, g.Yc + lobeRadius * g.Normal.Y);
        var a3 = new CadVector2(-g.C + lobeRadius * tangent.X, g.Yc + lobeRadius * tangent.Y);
        var a4 = new CadVector2(tTop.X + radiusT * tangent.X, tTop.Y + radiusT * tangent.Y);
        return
        [
            Line(a1, a2),
            Arc(new(g.C, g.Yc), lobeRadius, g.Phi, g.Psi),
            Arc(new(0, g.Yn), bottomRadius, g.Psi - Math.PI, -g.Psi),
            Arc(new(-g.C, g.Yc), lobeRadius, Math.PI - g.Psi, Math.PI - g.Phi),
            Line(a3, a4),
            Arc(tTop, radiusT, Math.PI - g.Phi, 2 * Math.PI + g.Phi),
        ];
    }

    private static DeskTrayCollapse? HeartValidity(HeartGeometry g, double n)
    {
        // Collapse checks, in order: lobe radius below 2; right side shorter than 0.3 along its
        // upward direction; then a gap below 16 between the notch bottom and the tip bottom,
        // reported with that gap.
        if (g.R - n < 2) return new("lobe", 0);
        var segments = HeartSegments(g, n);
        // 侧边直线沿切向的长度过短即视为塌缩。
        var toward = new CadVector2(-g.Normal.Y, g.Normal.X);
        if ((segments[0].B.X - segments[0].A.X) * toward.X + (segments[0].B.Y - segments[0].A.Y) * toward.Y < .3)
            return new("side", 0);
        // apexY is the lowest point of the tip arc, and midY the lowest point of the notch arc.
        var apexY = segments[5].C.Y - segments[5].R;
        var midY = g.Yn - (g.Rn + n);
        return midY - apexY < 16 ? new("axis", midY - apexY) : null;
    }

    private static Segment Line(CadVector2 a, CadVector2 b) => new('L', a, b, default, 0, 0, 0);
    private static Segment Arc(CadVector2 c, double r, double a0, double a1) => new('A', default, default, c, r, a0, a1);
    private static CadVector2 ArcPoint(Segment s, double a) => new(s.C.X + s.R * Math.Cos(a), s.C.Y + s.R * Math.Sin(a));

    // ---------------- 采样断点 ----------------

    private static double[] Breaks(double a0, double a1)
    {
        // Splits a sweep at each multiple of pi/2 strictly inside it (1e-9 margin), listed in the
        // direction of travel, so samples land on the axis extremes. E.g. 0 to pi gives 0, pi/2,
        // pi, and pi to 0 gives pi, pi/2, 0.
        var result = new List<double> { a0 };
        var lo = Math.Min(a0, a1);
        var hi = Math.Max(a0, a1);
        var cardinals = new List<double>();
        for (var k = -8; k <= 8; k++) { var a = k * Math.PI / 2; if (a > lo + 1e-9 && a < hi - 1e-9) cardinals.Add(a); }
        if (a1 < a0) cardinals.Reverse();
        result.AddRange(cardinals);
        result.Add(a1);
        return [.. result];
    }

    private static double Step(double radius, bool fine)
    {
        var tol = fine ? FineTolerance : Tolerance;
        var cap = fine ? FineStep : MaximumStep;
        // The sagitta r(1 − cos(θ/2)) equals tol at θ = 2·acos(1 − tol/r). E.g. r 10 with tol
        // 0.005 gives about 0.063 rad (3.6°), under the 5° cap; radii at or below tol use the cap.
        return radius <= tol ? cap : Math.Min(cap, 2 * Math.Acos(1 - tol / radius));
    }

    private static int[][] Plan(Segment[] segments, bool fine)
    {
        // Lines get one point per 5 units of length (0.5 when fine), at least 1, and 0 if zero
        // length. Ellipses get the same count in each of four quadrants.
        var result = new int[segments.Length][];
        for (var i = 0; i < segments.Length; i++)
        {
            var s = segments[i];
            result[i] = s.Kind switch
            {
                'A' => s.R <= 0 ? [0] : ArcPlan(s, fine),
                'L' => [Distance(s.A, s.B) < 1e-9 ? 0 : Math.Max(1, (int)Math.Ceiling(Distance(s.A, s.B) / (fine ? .5 : 5)))],
                _ => Enumerable.Repeat(EllipseQuadrantCount(s, fine), 4).ToArray(),
            };
        }
        return result;
    }

    private static int[] ArcPlan(Segment s, bool fine)
    {
        var breaks = Breaks(s.A0, s.A1);
        var plan = new int[breaks.Length - 1];
        // Each piece gets at least 2 points, and the 1e-9 stops an exact multiple of the step from
        // rounding up. E.g. a quarter arc of radius 10 gives ceil(1.571/0.0632) = 25.
        for (var i = 0; i < plan.Length; i++)
            plan[i] = Math.Max(2, (int)Math.Ceiling(Math.Abs(breaks[i + 1] - breaks[i]) / Step(s.R, fine) - 1e-9));
        return plan;
    }

    private static int EllipseQuadrantCount(Segment s, bool fine)
    {
        var major = Math.Min(s.Ea, s.Eb);
        var minor = Math.Max(s.Ea, s.Eb);
        var radius = major * major / minor;
        // The step comes from the tightest curvature radius, min²/max of the semi-axes, and the
        // quarter angle is stretched by max/min; each quadrant gets at least 8 points.
        return Math.Max(8, (int)Math.Ceiling(Math.PI / 2 * minor / major / Step(radius, fine)));
    }

    private static CadVector2[] Sample(Segment[] segments, int[][] plan, bool fine)
    {
        // Each segment emits points from its start up to, but not including, its end. The shared
        // end appears once, as the next segment's start, and the ring closes implicitly.
        var result = new List<CadVector2>(plan.Sum(p => p.Sum()));
        for (var i = 0; i < segments.Length; i++)
        {
            var s = segments[i];
            var p = plan[i];
            switch (s.Kind)
            {
                case 'A':
                    if (p.Length == 1 && p[0] == 0) break; // 零半径退化圆弧合并入邻边
                    var breaks = Breaks(s.A0, s.A1);
                    for (var j = 0; j < p.Length; j++)
                        for (var k = 0; k < p[j]; k++)
                            result.Add(ArcPoint(s, breaks[j] + (breaks[j + 1] - breaks[j]) * k / p[j]));
                    break;
                case 'L':
                    for (var k = 0; k < p[0]; k++)
                    {
                        var t = (double)k / p[0];
                        result.Add(new(s.A.X + (s.B.X - s.A.X) * t, s.A.Y + (s.B.Y - s.A.Y) * t));
                    }
                    break;
                default:
                    for (var quadrant = 0; quadrant < 4; quadrant++)
                        for (var k = 0; k < p[quadrant]; k++)
                        {
                            var angle = s.A0 + Math.PI / 2 * (quadrant + (double)k / p[quadrant]);
                            var cos = Math.Cos(angle);
                            var sin = Math.Sin(angle);
                            // (Eb cos, Ea sin) is parallel to the ellipse's outward normal at this
                            // parameter angle. Subtracting N times its unit vector moves the point
                            // inward by N; quadrants start at A0.
                            var gx = s.Eb * cos;
                            var gy = s.Ea * sin;
                            var length = Math.Sqrt(gx * gx + gy * gy);
                            result.Add(new(s.Ea * cos - s.N * gx / length, s.Eb * sin - s.N * gy / length));
                        }
                    break;
            }
        }
        return [.. result];
    }

    // ---------------- 杂项 ----------------

    private static double Distance(CadVector2 a, CadVector2 b) => Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));
    /// <summary>
    /// Number formatting for Edge's messages is delegated to the parameter resolver.
    /// </summary>
    private static string F(double value) => Templates.DeskTrayParameterResolver.F(value);

    /// <summary>轮廓分段：L 为直线 A→B，A 为圆心 C、半径 R、从 A0 到 A1 的圆弧，E 为半轴 Ea/Eb、向内偏置 N 的椭圆。</summary>
    internal readonly record struct Segment(char Kind, CadVector2 A, CadVector2 B, CadVector2 C,
        double R, double A0, double A1, double Ea = 0, double Eb = 0, double N = 0);

    /// <summary>心形几何：两瓣圆心 (±C, Yc)、半径 R，C=0.7R；凹口圆心 (0, Yn)、半径 Rn；尖底圆角半径 Rt。</summary>
    public sealed record HeartGeometry(
        double R, double C, double Yc, CadVector2 Normal, double H, double Yn, double Psi, double Phi, double Rt, double Rn);
}
