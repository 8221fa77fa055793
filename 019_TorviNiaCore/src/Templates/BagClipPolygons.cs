/*
 * Static helpers that build, tidy, measure and clip 2D polygons held as lists of CadVector2. Each
 * point list is a closed loop whose last vertex links back to the first, so the edge loops wrap
 * with a modulo. The shape builders (rounded rectangles, the ring with a gap) pass their points
 * through Clean, and CRing also drops degenerate pieces and turns them counterclockwise.
 * ClipConvex works by calling ClipHalf once per edge of the counterclockwise convex window.
 * LineCut, Bounds and Radius read finished outlines.
 */
namespace TorviNia.Core.Templates;

public static class BagClipPolygons
{
    /// <summary>
    /// Even-odd ray cast: each edge that straddles the point's Y and crosses to its right flips the
    /// result. The division only runs when the straddle test holds, so b.Y - a.Y is never zero
    /// there. Points lying exactly on an edge can land either way.
    /// </summary>
    public static bool Inside(Models.CadVector2 point, IReadOnlyList<Models.CadVector2> polygon) { bool r = false; for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++) { var a = polygon[i]; var b = polygon[j]; if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X) r = !r; } return r; }
    /// <summary>
    /// Shoelace sum, positive for counterclockwise order with Y up. The unit square
    /// (0,0),(1,0),(1,1),(0,1) gives 1, and the reversed square gives -1. An empty list gives 0.
    /// </summary>
    public static double Area(IReadOnlyList<Models.CadVector2> polygon) { double s = 0; for (int i = 0; i < polygon.Count; i++) { var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count]; s += a.X * b.Y - b.X * a.Y; } return s / 2; }
    /// <summary>
    /// Projects the point onto each edge, with t clamped to [0,1] so it stays on the segment, and
    /// keeps the smallest distance. Zero-length edges use t = 0, their start point. An empty list
    /// returns positive infinity.
    /// </summary>
    public static double Distance(Models.CadVector2 point, IReadOnlyList<Models.CadVector2> polygon) { double best = double.PositiveInfinity; for (int i = 0; i < polygon.Count; i++) { var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count]; double dx = b.X - a.X, dy = b.Y - a.Y; double len2 = dx * dx + dy * dy; double t = len2 > 0 ? ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / len2 : 0; t = Math.Max(0, Math.Min(1, t)); double ddx = point.X - a.X - t * dx, ddy = point.Y - a.Y - t * dy; best = Math.Min(best, Math.Sqrt(ddx * ddx + ddy * ddy)); } return best; }
    /// <summary>
    /// Positive inside and negative outside, going by Inside's even-odd result.
    /// </summary>
    public static double SignedDistance(Models.CadVector2 point, IReadOnlyList<Models.CadVector2> polygon) => (Inside(point, polygon) ? 1 : -1) * Distance(point, polygon);
    /// <summary>
    /// Always returns a new array, reversed only when the area is negative. Zero-area input keeps
    /// its order.
    /// </summary>
    public static Models.CadVector2[] CounterClockwise(IReadOnlyList<Models.CadVector2> polygon) { var p = polygon.ToArray(); if (Area(p) < 0) Array.Reverse(p); return p; }
    public static Models.CadVector2[] Clean(IEnumerable<Models.CadVector2> polygon)
    {
        var result = new List<Models.CadVector2>();
        // Drops each point within 1e-9 of the last kept point, then trims trailing points that
        // repeat the first so the loop has no closing duplicate.
        foreach (var p in polygon) if (result.Count == 0 || Hypot(p.X - result[^1].X, p.Y - result[^1].Y) > 1e-9) result.Add(p);
        while (result.Count > 1 && Hypot(result[0].X - result[^1].X, result[0].Y - result[^1].Y) <= 1e-9) result.RemoveAt(result.Count - 1);
        // Removes spike vertices, where the path turns straight back on itself, but never below 3
        // points. Collinear points that continue forward (dot > 0) are kept.
        for (int i = 0; i < result.Count && result.Count > 3; )
        {
            var prev = result[(i + result.Count - 1) % result.Count];
            var cur = result[i];
            var next = result[(i + 1) % result.Count];
            double cross = (cur.X - prev.X) * (next.Y - cur.Y) - (cur.Y - prev.Y) * (next.X - cur.X);
            double dot = (cur.X - prev.X) * (next.X - cur.X) + (cur.Y - prev.Y) * (next.Y - cur.Y);
            // For prev (0,0), cur (2,0), next (1,0): cross = 0 and dot = 2·(-1) = -2, so cur goes.
            // The index steps back one because removal can expose a new spike at the previous
            // vertex.
            if (Math.Abs(cross) < 1e-12 && dot < 0) { result.RemoveAt(i); i = Math.Max(0, i - 1); } else { i++; }
        }
        return result.ToArray();
    }
    private static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);
    public static Models.CadVector2[] Circle(double cx, double cy, double r, int n = 32)
    {
        var p = new Models.CadVector2[n];
        // n points spaced evenly counterclockwise from angle 0, with no repeated closing point.
        for (int i = 0; i < n; i++) { double a = i / (double)n * Math.PI * 2; p[i] = new(cx + r * Math.Cos(a), cy + r * Math.Sin(a)); }
        return p;
    }
    public static Models.CadVector2[] RoundedRectangle(double hw, double hd, double r, double cx = 0, double cy = 0)
    {
        // hw and hd are half sizes. The radius is held at zero or more and just under both, so
        // opposite corner arcs cannot cross.
        r = Math.Max(0, Math.Min(r, Math.Min(hw - 1e-9, hd - 1e-9)));
        var points = new List<Models.CadVector2>();
        var bottom = new[] { (hw - r, -hd + r, -Math.PI / 2), (hw - r, hd - r, 0.0), (-hw + r, hd - r, Math.PI / 2), (-hw + r, -hd + r, Math.PI) };
        points.Add(new(cx, cy - hd));
        // Starts at the bottom midpoint, then adds four 9-point quarter arcs counterclockwise from
        // the bottom-right corner. With r = 0 each arc collapses to one corner point, which Clean
        // merges.
        foreach (var c in bottom) for (int i = 0; i <= 8; i++) { double a = c.Item3 + i / 8.0 * (Math.PI / 2); points.Add(new(cx + c.Item1 + r * Math.Cos(a), cy + c.Item2 + r * Math.Sin(a))); }
        return Clean(points);
    }
    public static Models.CadVector2[] Arc(double cx, double cy, double r, double a0, double a1, int n)
    {
        // Samples n segments from a0 to a1 inclusive, so n + 1 points. Both end angles are hit
        // exactly.
        var p = new Models.CadVector2[n + 1];
        for (int i = 0; i <= n; i++) { double a = a0 + (a1 - a0) * i / n; p[i] = new(cx + r * Math.Cos(a), cy + r * Math.Sin(a)); }
        return p;
    }
    public static BagClipRing CRing(double ri, double ro, double ws, double rf, int n = 48)
    {
        static Models.CadVector2 Mir(Models.CadVector2 q) => new(q.X, -q.Y);
        // b is the half-width of the gap, which is centred on the positive X axis. m is the
        // segment count of each fillet arc.
        var b = ws / 2; rf = Math.Max(0, rf); var fil = rf > 1e-9; int m = 5;
        // C1 is the fillet centre tangent to the line y = b and inside the outer circle (distance
        // ro - rf). For ro = 10, rf = 1, b = 2 that gives (√(81 - 9), 3) ≈ (8.485, 3). C2 is
        // tangent to the inner circle from outside (distance ri + rf).
        Models.CadVector2 C1 = new(Math.Sqrt(Math.Max(0, (ro - rf) * (ro - rf) - (b + rf) * (b + rf))), b + rf);
        Models.CadVector2 C2 = new(Math.Sqrt(Math.Max(0, (ri + rf) * (ri + rf) - (b + rf) * (b + rf))), b + rf);
        double thO = fil ? Math.Atan2(C1.Y, C1.X) : Math.Asin(Math.Min(1, b / ro));
        double thI = fil ? Math.Atan2(C2.Y, C2.X) : Math.Asin(Math.Min(1, b / ri));
        var fo = fil ? Arc(C1.X, C1.Y, rf, -Math.PI / 2, thO, m) : new[] { new Models.CadVector2(ro * Math.Cos(thO), ro * Math.Sin(thO)) };
        var fi = fil ? Arc(C2.X, C2.Y, rf, thI + Math.PI, Math.PI * 1.5, m) : new[] { new Models.CadVector2(ri * Math.Cos(thI), ri * Math.Sin(thI)) };
        // Inner vertices sit at half-step angles on radius ri / cos(dI/2), so each chord's
        // midpoint touches radius ri and the polygon stays clear of the inner circle.
        int nO = n, nI = n; double dI = (2 * Math.PI - 2 * thI) / (n - 1), rIn = ri / Math.Cos(dI / 2);
        Models.CadVector2 O(int i) { if (i == 0) return fo[^1]; if (i == nO) return Mir(fo[^1]); double a = thO + (2 * Math.PI - 2 * thO) * i / nO; return new(ro * Math.Cos(a), ro * Math.Sin(a)); }
        Models.CadVector2 I(int i) { if (i == 0) return fi[0]; if (i == nI) return Mir(fi[0]); double a = thI + dI * (i - 0.5); return new(rIn * Math.Cos(a), rIn * Math.Sin(a)); }
        var outline = new List<Models.CadVector2>(); outline.AddRange(fo); for (int i = 1; i < nO; i++) outline.Add(O(i));
        // The loop runs: upper outer fillet, outer arc counterclockwise, mirrored lower fillets,
        // inner arc clockwise, then the upper inner fillet. This closes one ring outline around
        // the gap.
        outline.AddRange(fo.Reverse().Select(Mir)); outline.AddRange(fi.Reverse().Select(Mir));
        for (int i = 1; i < nI; i++) outline.Add(I(nI - i));
        outline.AddRange(fi);
        // Each quad joins outer step i to inner step i. With fillets, the upper fillet pair and
        // its mirror form extra pieces.
        var quads = new List<Models.CadVector2[]>(); for (int i = 0; i < nO; i++) quads.Add(new[] { O(i), O(i + 1), I(i + 1), I(i) });
        if (fil) { var upper = fo.Concat(fi).ToArray(); quads.Add(upper); quads.Add(upper.Select(Mir).ToArray()); }
        // Mirroring reverses orientation, so every piece is cleaned, dropped if under 3 points or
        // near-zero area, and then made counterclockwise.
        var quadsF = quads.Select(Clean).Where(q => q.Length >= 3 && Math.Abs(Area(q)) > 1e-9).Select(CounterClockwise).ToArray();
        return new(Clean(outline), quadsF, ri, ro);
    }
    public static Models.CadVector2[] RectRight(double y0, double y1, double z0, double z1, double r)
    {
        // Rounds both right corners. r is capped just under half the height and the full width,
        // and the left corners stay sharp.
        r = Math.Max(0, Math.Min(r, Math.Min((z1 - z0) / 2 - 1e-6, y1 - y0 - 1e-6)));
        if (r < 1e-9) return new[] { new Models.CadVector2(y0, z0), new Models.CadVector2(y1, z0), new Models.CadVector2(y1, z1), new Models.CadVector2(y0, z1) };
        var p = new List<Models.CadVector2> { new(y0, z0) };
        p.AddRange(Arc(y1 - r, z0 + r, r, -Math.PI / 2, 0, 5));
        p.AddRange(Arc(y1 - r, z1 - r, r, 0, Math.PI / 2, 5));
        p.Add(new(y0, z1));
        return p.ToArray();
    }
    public static Models.CadVector2[] RectTopRight(double y0, double y1, double z0, double z1, double r)
    {
        // Rounds only the top-right corner, so r may reach almost the full height.
        r = Math.Max(0, Math.Min(r, Math.Min(z1 - z0 - 1e-6, y1 - y0 - 1e-6)));
        if (r < 1e-9) return new[] { new Models.CadVector2(y0, z0), new Models.CadVector2(y1, z0), new Models.CadVector2(y1, z1), new Models.CadVector2(y0, z1) };
        var p = new List<Models.CadVector2> { new(y0, z0), new(y1, z0) };
        p.AddRange(Arc(y1 - r, z1 - r, r, 0, Math.PI / 2, 5));
        p.Add(new(y0, z1));
        return p.ToArray();
    }
    public static Models.CadVector2[] Rectangle(double x0, double x1, double y0, double y1) => new[] { new Models.CadVector2(x0, y0), new Models.CadVector2(x1, y0), new Models.CadVector2(x1, y1), new Models.CadVector2(x0, y1) };
    public static Models.CadVector2[] ClipHalf(IReadOnlyList<Models.CadVector2> polygon, double a, double b, double c)
    {
        var r = new List<Models.CadVector2>();
        for (int i = 0; i < polygon.Count; i++)
        {
            var p = polygon[i]; var n = polygon[(i + 1) % polygon.Count];
            double ip = a * p.X + b * p.Y - c, inx = a * n.X + b * n.Y - c;
            if (ip <= 0) r.Add(p);
            // Sutherland–Hodgman step: keeps points with a·x + b·y ≤ c and inserts the crossing
            // point where an edge changes side strictly. For a = 1, b = 0, c = 0, the edge
            // (-1,0)→(1,0) gives t = 0.5, which is (0,0).
            if ((ip < 0 && inx > 0) || (ip > 0 && inx < 0)) { double t = ip / (ip - inx); r.Add(new(p.X + (n.X - p.X) * t, p.Y + (n.Y - p.Y) * t)); }
        }
        return r.Count < 3 ? Array.Empty<Models.CadVector2>() : Clean(r);
    }
    public static Models.CadVector2[] ClipConvex(IReadOnlyList<Models.CadVector2> polygon, IReadOnlyList<Models.CadVector2> convex)
    {
        if (polygon.Count < 3 || convex.Count < 3) return Array.Empty<Models.CadVector2>();
        var c = CounterClockwise(convex); var cur = polygon.ToArray();
        // For a counterclockwise edge a→b, (A,B) points to its right, so each pass keeps the left
        // (inner) side. Edge (0,0)→(1,0) keeps y ≥ 0. This is valid only if convex really is
        // convex.
        for (int i = 0; i < c.Length && cur.Length >= 3; i++) { var a = c[i]; var b = c[(i + 1) % c.Length]; double A = b.Y - a.Y, B = a.X - b.X; cur = ClipHalf(cur, A, B, A * a.X + B * a.Y); }
        return cur.Length < 3 ? Array.Empty<Models.CadVector2>() : cur;
    }
    public static IReadOnlyList<(double Lo, double Hi)> LineCut(IReadOnlyList<Models.CadVector2> polygon, double u0)
    {
        var i = new List<double>();
        // The half-open test (a.X > u0) != (b.X > u0) counts a vertex on the line once, and edges
        // lying along the line never count.
        for (int k = 0; k < polygon.Count; k++) { var a = polygon[k]; var b = polygon[(k + 1) % polygon.Count]; if ((a.X > u0) != (b.X > u0)) { double t = (u0 - a.X) / (b.X - a.X); i.Add(a.Y + (b.Y - a.Y) * t); } }
        i.Sort();
        var s = new List<(double Lo, double Hi)>();
        // Sorted crossings pair up even-odd into inside spans, and spans of 1e-9 or less are
        // skipped. For the unit square with u0 = 0.5 the result is (0,1).
        for (int k = 0; k + 1 < i.Count; k += 2) if (i[k + 1] - i[k] > 1e-9) s.Add((i[k], i[k + 1]));
        return s;
    }
    public static (double MinX, double MaxX, double MinY, double MaxY) Bounds(IEnumerable<Models.CadVector2> polygon)
    {
        double x0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y0 = double.PositiveInfinity, y1 = double.NegativeInfinity;
        // An empty input leaves the infinite start values in the result.
        foreach (var p in polygon) { x0 = Math.Min(x0, p.X); x1 = Math.Max(x1, p.X); y0 = Math.Min(y0, p.Y); y1 = Math.Max(y1, p.Y); }
        return (x0, x1, y0, y1);
    }
    /// <summary>
    /// The distance is measured from the origin, not the centroid. Enumerable.Max throws on an
    /// empty sequence.
    /// </summary>
    public static double Radius(IEnumerable<Models.CadVector2> polygon) => polygon.Max(q => Math.Sqrt(q.X * q.X + q.Y * q.Y));
}
/// <summary>
/// As a record, its equality compares Points by reference, not by contents.
/// </summary>
public sealed record BagClipFacePlane(Models.CadVector3 Normal, double D, IReadOnlyList<Models.CadVector3> Points);
