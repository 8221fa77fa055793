/*
 * Models convex solids for collision tests: either a polygon prism extruded along X, Y or Z
 * between two coordinates, or an explicit point/face convex body built from a polygon with bottom
 * and top height functions. Vertices, face planes, separating axes and the bounding box are
 * derived on first use and cached in private fields. Move returns a new instance rather than
 * changing this one, so the caches cannot go stale. Hit does a bounding-box check first and then
 * calls Penetration. Penetration uses a vertical-interval plus 2D SAT path when both solids are Z
 * prisms, and a 3D SAT over face normals and edge cross products otherwise. Results are signed:
 * negative means separated, positive is the smallest overlap found.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Points on the face satisfy Normal·p = D; Planes orients Normal outward, so a point is inside
/// this face when Normal·p &lt; D.
/// </summary>
public sealed record ToothbrushRackFacePlane(
    CadVector3 Normal,
    double D,
    IReadOnlyList<CadVector3> Points);

/// <summary>由多边形沿某轴拉伸而成的柱体，或显式 {点, 面} 凸体。
/// 提供顶点、面平面、包围盒、点包含与 SAT 重叠深度。</summary>
public sealed class ToothbrushRackSolid
{
    /// <summary>
    /// Lazy caches; null (or no value for the tuple) means not yet computed.
    /// </summary>
    private CadVector3[]? _vertices;
    private ToothbrushRackFacePlane[]? _planes;
    private (CadVector3[] normals, CadVector3[] edges)? _axes;
    private double[]? _bounds;

    /// <summary>
    /// Prisms pass a polygon and range with empty points and faces; Cv bodies pass points and faces
    /// with an empty polygon and a zero range.
    /// </summary>
    private ToothbrushRackSolid(
        ToothbrushRackSolidKind kind,
        CadVector2[] polygon,
        double a0,
        double a1,
        CadVector3[] points,
        int[][] faces)
    {
        Kind = kind;
        Polygon = polygon;
        A0 = a0;
        A1 = a1;
        Points = points;
        FaceIndices = faces;
    }

    public ToothbrushRackSolidKind Kind { get; }
    public CadVector2[] Polygon { get; }
    public double A0 { get; }
    public double A1 { get; }
    public CadVector3[] Points { get; }
    public int[][] FaceIndices { get; }

    /// <summary>沿 Z、X 或 Y 轴拉伸多边形的柱体（对应 ZP / XP / YP）。
    /// <paramref name="polygon"/> 是截面多边形，a0..a1 是拉伸区间。</summary>
    public static ToothbrushRackSolid Prism(ToothbrushRackSolidKind kind, IReadOnlyList<CadVector2> polygon, double a0, double a1)
    {
        // A prism needs a cross-section polygon, which the Cv kind does not carry.
        if (kind == ToothbrushRackSolidKind.Cv) throw new ArgumentException("显式凸体请用 Slab。", nameof(kind));
        // a0/a1 = 拉伸区间下限/上限。
        return new ToothbrushRackSolid(kind, polygon.ToArray(), a0, a1, Array.Empty<CadVector3>(), Array.Empty<int[]>());
    }

    /// <summary>
    /// Shorthand for a Z prism whose extrusion range is z0..z1.
    /// </summary>
    public static ToothbrushRackSolid Vertical(IReadOnlyList<CadVector2> polygon, double z0, double z1) => Prism(ToothbrushRackSolidKind.Zp, polygon, z0, z1);

    /// <summary>由多边形与函数 (x,y)→z 给出的底面、顶面建显式 {点, 面} 凸体；多边形先规范为逆时针。</summary>
    public static ToothbrushRackSolid Slab(
        IReadOnlyList<CadVector2> polygon,
        Func<double, double, double> bottom,
        Func<double, double, double> top)
    {
        // Normalising the winding in XY gives a predictable face order, although Planes reorients
        // normals anyway.
        var poly = ToothbrushRackPolygons.CounterClockwise(polygon);
        int n = poly.Length;
        var points = new CadVector3[2 * n];
        for (int i = 0; i < n; i++)
        {
            points[i] = new CadVector3(poly[i].X, poly[i].Y, bottom(poly[i].X, poly[i].Y));
            points[n + i] = new CadVector3(poly[i].X, poly[i].Y, top(poly[i].X, poly[i].Y));
        }
        var faces = new int[n + 2][];
        // For n = 4 the faces are bottom [3,2,1,0], top [4,5,6,7], and the first side is
        // [0,1,5,4].
        faces[0] = Enumerable.Range(0, n).Select(i => n - 1 - i).ToArray(); // 底，法向 −Z
        faces[1] = Enumerable.Range(0, n).Select(i => n + i).ToArray();     // 顶，法向 +Z
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            faces[2 + i] = [i, j, n + j, n + i];
        }
        // Kind is Cv, so the polygon and range stay empty and zero.
        return new ToothbrushRackSolid(ToothbrushRackSolidKind.Cv, [], 0, 0, points, faces);
    }

    /// <summary>整体平移。</summary>
    public ToothbrushRackSolid Move(double dx, double dy, double dz)
    {
        // A zero offset returns the same instance, which keeps its caches.
        if (dx == 0 && dy == 0 && dz == 0) return this;
        // An Xp polygon holds (Y,Z) and a Yp polygon holds (X,Z), matching Map, so two offsets
        // shift the polygon and the third shifts A0/A1; Cv reuses FaceIndices because only the
        // points move.
        return Kind switch
        {
            ToothbrushRackSolidKind.Xp => new ToothbrushRackSolid(Kind, Polygon.Select(q => new CadVector2(q.X + dy, q.Y + dz)).ToArray(), A0 + dx, A1 + dx, [], []),
            ToothbrushRackSolidKind.Yp => new ToothbrushRackSolid(Kind, Polygon.Select(q => new CadVector2(q.X + dx, q.Y + dz)).ToArray(), A0 + dy, A1 + dy, [], []),
            ToothbrushRackSolidKind.Zp => new ToothbrushRackSolid(Kind, Polygon.Select(q => new CadVector2(q.X + dx, q.Y + dy)).ToArray(), A0 + dz, A1 + dz, [], []),
            _ => new ToothbrushRackSolid(Kind, [], 0, 0, Points.Select(p => new CadVector3(p.X + dx, p.Y + dy, p.Z + dz)).ToArray(), FaceIndices),
        };
    }

    public ToothbrushRackSolid Move(CadVector3 d) => Move(d.X, d.Y, d.Z);

    /// <summary>所有顶点（惰性缓存，实体不可变）。柱体下标 0..n−1=底，n..2n−1=顶。</summary>
    public CadVector3[] Vertices
    {
        get
        {
            if (_vertices is not null) return _vertices;
            // Cv returns the Points array itself rather than a copy.
            if (Kind == ToothbrushRackSolidKind.Cv) return _vertices = Points;
            int n = Polygon.Length;
            var vs = new CadVector3[2 * n];
            for (int i = 0; i < n; i++)
            {
                // A Zp polygon point (2,3) with A0 = 1 maps to (2,3,1).
                vs[i] = Map(Polygon[i], A0);
                vs[n + i] = Map(Polygon[i], A1);
            }
            return _vertices = vs;
        }
    }

    /// <summary>截面坐标 q 与拉伸坐标 a → 3D 点。</summary>
    private CadVector3 Map(CadVector2 q, double a) => Kind switch
    {
        ToothbrushRackSolidKind.Xp => new CadVector3(a, q.X, q.Y),
        ToothbrushRackSolidKind.Yp => new CadVector3(q.X, a, q.Y),
        _ => new CadVector3(q.X, q.Y, a),
    };

    /// <summary>所有面的顶点。柱体的面 = [底 (下标 0..n−1), 顶 (n..2n−1), 各侧面四边形]。</summary>
    public IReadOnlyList<CadVector3[]> Faces()
    {
        // Cv faces follow FaceIndices, each index selecting from Points.
        if (Kind == ToothbrushRackSolidKind.Cv)
        {
            var cv = new List<CadVector3[]>();
            cv.AddRange(FaceIndices.Select(ix => ix.Select(i => Points[i]).ToArray()));
            return cv;
        }
        var v = Vertices;
        // Prism vertices come in pairs, so half of the array is the bottom loop.
        int n = v.Length / 2;
        var faces = new List<CadVector3[]>(n + 2)
        {
            v[..n],   // 底
            v[n..],   // 顶
        };
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            faces.Add([v[i], v[j], v[n + j], v[n + i]]);
        }
        return faces;
    }

    /// <summary>Newell 面法向（已归一；退化面返回 null）。</summary>
    public static CadVector3? Newell(IReadOnlyList<CadVector3> p)
    {
        // Newell sums give a vector along the face normal whose direction follows the winding. For
        // the square (0,0),(1,0),(1,1),(0,1) at z = 0 only the third edge adds to nz, giving
        // (0,0,2), which normalises to (0,0,1).
        double nx = 0, ny = 0, nz = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            nx += (a.Y - b.Y) * (a.Z + b.Z);
            ny += (a.Z - b.Z) * (a.X + b.X);
            nz += (a.X - b.X) * (a.Y + b.Y);
        }
        double m = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        // Collinear or repeated points give a near-zero sum and return null.
        return m < 1e-12 ? null : new CadVector3(nx / m, ny / m, nz / m);
    }

    /// <summary>面平面：法向朝外（背离顶点重心）。缓存：顶点不可变。</summary>
    public ToothbrushRackFacePlane[] Planes
    {
        get
        {
            if (_planes is not null) return _planes;
            var vs = Vertices;
            // The vertex average lies inside a convex solid and is used only to orient the
            // normals.
            double cx = vs.Average(q => q.X), cy = vs.Average(q => q.Y), cz = vs.Average(q => q.Z);
            var list = new List<ToothbrushRackFacePlane>();
            foreach (var fv in Faces())
            {
                // Degenerate faces are skipped, so Planes can have fewer entries than Faces.
                if (Newell(fv) is not { } raw) continue;
                var n = raw;
                // A normal pointing toward the centroid is flipped, so any input winding ends up
                // outward.
                if (n.X * (cx - fv[0].X) + n.Y * (cy - fv[0].Y) + n.Z * (cz - fv[0].Z) > 0)
                    n = new CadVector3(-n.X, -n.Y, -n.Z);
                // D is taken from the face's first vertex.
                list.Add(new ToothbrushRackFacePlane(n, n.X * fv[0].X + n.Y * fv[0].Y + n.Z * fv[0].Z, fv));
            }
            return _planes = list.ToArray();
        }
    }

    /// <summary>SAT 轴：各面平面的法向，以及各面边的单位方向（取前 24 条）。
    /// 缓存：Planes 不可变。</summary>
    public (CadVector3[] normals, CadVector3[] edges) Axes
    {
        get
        {
            if (_axes is { } cached) return cached;
            var planes = Planes;
            var edg = new List<CadVector3>();
            foreach (var f in planes)
            {
                // Edges are collected per face, so a shared edge appears once from each adjacent
                // face, with opposite directions; duplicates are kept.
                for (int i = 0; i < f.Points.Count; i++)
                {
                    var a = f.Points[i];
                    var b = f.Points[(i + 1) % f.Points.Count];
                    double ex = b.X - a.X, ey = b.Y - a.Y, ez = b.Z - a.Z;
                    double len = Math.Sqrt(ex * ex + ey * ey + ez * ez);
                    if (len > 1e-9) edg.Add(new CadVector3(ex / len, ey / len, ez / len));
                }
            }
            // All normals are kept; only the first 24 edge directions, in face order, are kept.
            _axes = (planes.Select(f => f.Normal).ToArray(), edg.Take(24).ToArray());
            return _axes.Value;
        }
    }

    /// <summary>AABB [xmin,xmax,ymin,ymax,zmin,zmax]。缓存：顶点不可变。</summary>
    public double[] Bounds
    {
        get
        {
            if (_bounds is not null) return _bounds;
            var v = Vertices;
            // The box starts inverted at ±1e9 and stays that way if there are no vertices.
            var b = new[] { 1e9, -1e9, 1e9, -1e9, 1e9, -1e9 };
            foreach (var q in v)
            {
                b[0] = Math.Min(b[0], q.X); b[1] = Math.Max(b[1], q.X);
                b[2] = Math.Min(b[2], q.Y); b[3] = Math.Max(b[3], q.Y);
                b[4] = Math.Min(b[4], q.Z); b[5] = Math.Max(b[5], q.Z);
            }
            return _bounds = b;
        }
    }

    /// <summary>点是否严格位于所有面平面内侧。</summary>
    public bool Contains(CadVector3 w) => Planes.All(f => f.Normal.X * w.X + f.Normal.Y * w.Y + f.Normal.Z * w.Z < f.D - 1e-9);

    /// <summary>两个 ZP 柱体：竖直重叠量与截面 SAT 重叠量的较小值；竖直分开 → &lt;0 = -(间隙量)。
    /// 其他组合走 PenetrationGeneral。</summary>
    public static double Penetration(ToothbrushRackSolid a, ToothbrushRackSolid b)
    {
        if (a.Kind == ToothbrushRackSolidKind.Zp && b.Kind == ToothbrushRackSolidKind.Zp)
        {
            // Interval overlap: a 0..10 with b 8..15 gives 2; with b 12..15 it gives −2.
            double zHit = Math.Min(a.A1, b.A1) - Math.Max(a.A0, b.A0);
            if (zHit < 0) return zHit; // 竖直方向分开 → 负 = -(间隙)
            // The result is the smaller of the vertical overlap and the cross-section overlap.
            return Math.Min(zHit, Penetration2D(a.Polygon, b.Polygon));
        }
        return PenetrationGeneral(a, b);
    }

    /// <summary>3D SAT：在面法向及边方向叉积各轴上的最小投影重叠（&lt;0 = 分离）。</summary>
    public static double PenetrationGeneral(ToothbrushRackSolid a, ToothbrushRackSolid b)
    {
        var va = a.Vertices; var vb = b.Vertices;
        var (an, ae) = a.Axes; var (bn, be) = b.Axes;
        double best = double.PositiveInfinity;
        // Test projects both vertex sets onto the normalised axis and keeps the smallest overlap:
        // ranges [0,3] and [2,5] give 1.
        void Test(double x, double y, double z)
        {
            double m = Math.Sqrt(x * x + y * y + z * z);
            // Parallel edges give a near-zero cross product, which is no usable axis and is
            // skipped.
            if (m < 1e-9) return;
            double nx = x / m, ny = y / m, nz = z / m;
            double minA = double.PositiveInfinity, maxA = double.NegativeInfinity, minB = double.PositiveInfinity, maxB = double.NegativeInfinity;
            foreach (var p in va) { double d = p.X * nx + p.Y * ny + p.Z * nz; minA = Math.Min(minA, d); maxA = Math.Max(maxA, d); }
            foreach (var p in vb) { double d = p.X * nx + p.Y * ny + p.Z * nz; minB = Math.Min(minB, d); maxB = Math.Max(maxB, d); }
            double o = Math.Min(maxA, maxB) - Math.Max(minA, minB);
            if (o < best) best = o;
        }
        foreach (var n in an) Test(n.X, n.Y, n.Z);
        foreach (var n in bn) Test(n.X, n.Y, n.Z);
        // With 24 edges per solid this runs up to 576 cross-product tests.
        foreach (var e1 in ae) foreach (var e2 in be) Test(e1.Y * e2.Z - e1.Z * e2.Y, e1.Z * e2.X - e1.X * e2.Z, e1.X * e2.Y - e1.Y * e2.X);
        // If every axis was skipped, best stays positive infinity.
        return best;
    }

    /// <summary>二维 SAT：轴 = 两多边形各边的单位法线，返回最小投影重叠。</summary>
    private static double Penetration2D(CadVector2[] p, CadVector2[] q)
    {
        double best = double.PositiveInfinity;
        var polys = new[] { p, q };
        foreach (var poly in polys)
        {
            for (int i = 0; i < poly.Length; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Length];
                // (dy, −dx) is perpendicular to the edge; its sign does not affect the overlap,
                // which is symmetric.
                double nx = b.Y - a.Y;
                double ny = a.X - b.X;
                double len = Math.Sqrt(nx * nx + ny * ny);
                if (len < 1e-12) continue;
                nx /= len; ny /= len;
                double minP = double.PositiveInfinity, maxP = double.NegativeInfinity;
                double minQ = double.PositiveInfinity, maxQ = double.NegativeInfinity;
                foreach (var v in p) { double pr = v.X * nx + v.Y * ny; if (pr < minP) minP = pr; if (pr > maxP) maxP = pr; }
                foreach (var v in q) { double pr = v.X * nx + v.Y * ny; if (pr < minQ) minQ = pr; if (pr > maxQ) maxQ = pr; }
                double o = Math.Min(maxP, maxQ) - Math.Max(minP, minQ);
                if (o < best) best = o;
                // A negative overlap on any axis already proves separation; otherwise all axes are
                // scanned to find the minimum.
                if (best < 0) return best; // 已分离，提前返回
            }
        }
        return best;
    }

    /// <summary>实体 vs 实体：先用 AABB 粗筛，分开时返回负的间隙，否则返回 Penetration。</summary>
    public static double Hit(ToothbrushRackSolid a, ToothbrushRackSolid b)
    {
        var ba = a.Bounds; var bb = b.Bounds;
        // The per-axis gap is positive only when the boxes are disjoint on that axis: a x 0..2 and
        // b x 5..6 give max(3, −6) = 3.
        double gx = Math.Max(bb[0] - ba[1], ba[0] - bb[1]);
        double gy = Math.Max(bb[2] - ba[3], ba[2] - bb[3]);
        double gz = Math.Max(bb[4] - ba[5], ba[4] - bb[5]);
        // The largest single-axis gap is returned as the negative distance, not the Euclidean gap
        // between the boxes.
        double sep = Math.Max(gx, Math.Max(gy, gz));
        // Boxes that merely touch (sep = 0) fall through to the exact test.
        if (sep > 0) return -sep;
        return Penetration(a, b);
    }

    /// <summary>覆盖所有实体顶点的 AABB。</summary>
    public static double[] BoundsOf(IEnumerable<ToothbrushRackSolid> solids)
    {
        // Uses the same inverted ±1e9 start as Bounds, so an empty sequence returns an inverted
        // box.
        var b = new[] { 1e9, -1e9, 1e9, -1e9, 1e9, -1e9 };
        foreach (var s in solids)
        {
            foreach (var v in s.Vertices)
            {
                b[0] = Math.Min(b[0], v.X); b[1] = Math.Max(b[1], v.X);
                b[2] = Math.Min(b[2], v.Y); b[3] = Math.Max(b[3], v.Y);
                b[4] = Math.Min(b[4], v.Z); b[5] = Math.Max(b[5], v.Z);
            }
        }
        return b;
    }
}
