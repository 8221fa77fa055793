/*
 * Models convex solids, either a polygon extruded along the X, Y or Z axis or an explicit convex
 * body (Cv) given by points and face index lists, and measures how deeply two of them overlap.
 * Vertices, Planes, Axes and Bounds are computed on first read and cached; each builds on the one
 * before (Vertices → Faces → Planes → Axes). Hit first compares bounding boxes and only then calls
 * Penetration. Penetration uses a separating-axis test restricted to the plane for two Zp prisms,
 * and a general 3D test over face normals and edge cross products otherwise. All public data is
 * get-only, so the caches stay valid; Move returns a new instance with empty caches.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// 肥皂碟的凸实体：沿 X/Y/Z 轴的挤出凸多边形，或由顶点与面索引给出的显式凸体（Cv）。
/// 避让判据用分离轴（SAT）求出的穿透深度 / 间隙。
/// </summary>
public sealed class SoapDishSolid
{
    /// <summary>
    /// Cache behind Vertices, filled on first read; for Cv it holds the Points array itself.
    /// </summary>
    private CadVector3[]? _vertices;
    private SoapDishFacePlane[]? _planes;
    /// <summary>
    /// Nullable tuple cache for Axes; HasValue marks that both arrays have been computed.
    /// </summary>
    private (CadVector3[] Normals, CadVector3[] Edges)? _axes;
    /// <summary>
    /// Cache for Bounds, laid out as minX, maxX, minY, maxY, minZ, maxZ.
    /// </summary>
    private double[]? _bounds;

    /// <summary>
    /// Stores the arrays as given, without copying; Prism copies the polygon with ToArray, whereas
    /// Move on a Cv solid passes the existing FaceIndices array to the new instance.
    /// </summary>
    private SoapDishSolid(SoapDishSolidKind kind, CadVector2[] polygon,
        double a0, double a1, CadVector3[] points, int[][] faces)
    {
        Kind = kind;
        Polygon = polygon;
        A0 = a0;
        A1 = a1;
        Points = points;
        FaceIndices = faces;
    }

    /// <summary>挤出轴，或 Cv（显式凸体）。</summary>
    public SoapDishSolidKind Kind { get; }

    /// <summary>在挤出平面内的多边形；Cv 时为空。</summary>
    public CadVector2[] Polygon { get; }

    /// <summary>挤出区间起点。</summary>
    public double A0 { get; }

    /// <summary>挤出区间终点。</summary>
    public double A1 { get; }

    /// <summary>顶点（Cv：任意凸体）。</summary>
    public CadVector3[] Points { get; }

    /// <summary>Cv 面索引。</summary>
    public int[][] FaceIndices { get; }

    /// <summary>挤出凸体（凸度由调用处保证）。</summary>
    public static SoapDishSolid Prism(SoapDishSolidKind kind, IReadOnlyList<CadVector2> polygon, double a0, double a1)
    {
        // Cv is refused here because Prism fills only Polygon and the interval and leaves Points
        // and FaceIndices empty.
        if (kind == SoapDishSolidKind.Cv)
        {
            throw new ArgumentException("显式凸体请用 Slab。", nameof(kind));
        }

        return new SoapDishSolid(kind, polygon.ToArray(), a0, a1, Array.Empty<CadVector3>(), Array.Empty<int[]>());
    }

    /// <summary>竖直挤出。</summary>
    public static SoapDishSolid Vertical(IReadOnlyList<CadVector2> polygon, double z0, double z1) =>
        Prism(SoapDishSolidKind.Zp, polygon, z0, z1);

    /// <summary>
    /// 底面为 z = bottom(x,y)、顶面为 z = top(x,y) 的显式凸体（Cv）。
    /// </summary>
    public static SoapDishSolid Slab(IReadOnlyList<CadVector2> polygon,
        Func<double, double, double> bottom, Func<double, double, double> top)
    {
        // The polygon is reordered by SoapDishPolygons.CounterClockwise, and that order is used
        // for both the bottom and top rings.
        var q = SoapDishPolygons.CounterClockwise(polygon);
        var n = q.Length;
        // Points layout: indices 0..n-1 lie on the bottom surface and n..2n-1 on the top surface,
        // with index i and n+i sharing the same (x, y).
        var pts = new CadVector3[2 * n];
        for (var i = 0; i < n; i++)
        {
            pts[i] = new CadVector3(q[i].X, q[i].Y, bottom(q[i].X, q[i].Y));
            pts[n + i] = new CadVector3(q[i].X, q[i].Y, top(q[i].X, q[i].Y));
        }

        var faces = new int[n + 2][];
        // For n = 4: bottom {3,2,1,0}, top {4,5,6,7}, sides {0,1,5,4}, {1,2,6,5}, {2,3,7,6} and
        // the wrap-around {3,0,4,7}, giving 6 faces. Planes later reorients every normal outward,
        // so face winding does not affect plane direction.
        faces[0] = Enumerable.Range(0, n).Reverse().ToArray();   // 底面向下
        faces[1] = Enumerable.Range(n, n).ToArray();             // 顶面向上
        for (var i = 0; i < n; i++)
        {
            var j = (i + 1) % n;
            faces[2 + i] = new[] { i, j, n + j, n + i };     // 侧面
        }

        // A Cv solid keeps an empty polygon and a zero interval; all of its geometry lives in pts
        // and faces.
        return new SoapDishSolid(SoapDishSolidKind.Cv, [], 0, 0, pts, faces);
    }

    /// <summary>整体平移。</summary>
    public SoapDishSolid Move(double dx, double dy, double dz)
    {
        // A zero offset returns the same instance, so the caller shares its caches.
        if (dx == 0 && dy == 0 && dz == 0)
        {
            return this;
        }

        // The two polygon coordinates are the axes other than the extrusion axis, in the same
        // order Map uses. For Xp a point (q.X, q.Y) means (y, z), so dy and dz shift the polygon
        // and dx shifts A0 and A1.
        return Kind switch
        {
            SoapDishSolidKind.Xp => new SoapDishSolid(Kind, Polygon.Select(q => new CadVector2(q.X + dy, q.Y + dz)).ToArray(),
                A0 + dx, A1 + dx, Array.Empty<CadVector3>(), Array.Empty<int[]>()),
            SoapDishSolidKind.Yp => new SoapDishSolid(Kind, Polygon.Select(q => new CadVector2(q.X + dx, q.Y + dz)).ToArray(),
                A0 + dy, A1 + dy, Array.Empty<CadVector3>(), Array.Empty<int[]>()),
            SoapDishSolidKind.Zp => new SoapDishSolid(Kind, Polygon.Select(q => new CadVector2(q.X + dx, q.Y + dy)).ToArray(),
                A0 + dz, A1 + dz, Array.Empty<CadVector3>(), Array.Empty<int[]>()),
            _ => new SoapDishSolid(Kind, [], 0, 0, Points.Select(p => new CadVector3(p.X + dx, p.Y + dy, p.Z + dz)).ToArray(), FaceIndices),
        };
    }

    /// <summary>整体平移（按向量）。</summary>
    public SoapDishSolid Move(CadVector3 d) => Move(d.X, d.Y, d.Z);

    /// <summary>顶点列。Cv：Points；挤出：先全部 A0 端，再全部 A1 端。</summary>
    public CadVector3[] Vertices
    {
        get
        {
            if (_vertices != null)
            {
                return _vertices;
            }

            // Cv vertices are exactly Points, with no copy.
            if (Kind == SoapDishSolidKind.Cv)
            {
                return _vertices = Points;
            }

            // With k = 3, v[0..2] are the polygon at A0 and v[3..5] the same points at A1; Faces
            // and Penetration rely on this split into halves.
            var k = Polygon.Length;
            var v = new CadVector3[2 * k];
            for (var i = 0; i < k; i++)
            {
                v[i] = Map(Polygon[i], A0);
                v[k + i] = Map(Polygon[i], A1);
            }

            return _vertices = v;
        }
    }

    /// <summary>
    /// Lifts a polygon point to 3D by putting the extrusion value a on the axis named by Kind; Zp
    /// and any other kind fall through to z = a.
    /// </summary>
    private CadVector3 Map(CadVector2 q, double a) => Kind switch
    {
        SoapDishSolidKind.Xp => new CadVector3(a, q.X, q.Y),
        SoapDishSolidKind.Yp => new CadVector3(q.X, a, q.Y),
        _ => new CadVector3(q.X, q.Y, a),
    };

    /// <summary>面片列（凸体）。Cv：索引面；挤出：底 + 顶 + 侧墙四边 quad。</summary>
    public IReadOnlyList<CadVector3[]> Faces()
    {
        if (Kind == SoapDishSolidKind.Cv)
        {
            // Each face becomes an array of Points looked up by its index list.
            return FaceIndices.Select(ix => ix.Select(i => Points[i]).ToArray()).ToList();
        }

        var v = Vertices;
        var k = v.Length / 2;
        // The first two faces are the A0 end cap and the A1 end cap; each side quad joins edge i→j
        // at A0 to the same edge at A1.
        var list = new List<CadVector3[]>(k + 2) { v[..k], v[k..] };
        for (var i = 0; i < k; i++)
        {
            var j = (i + 1) % k;
            list.Add([v[i], v[j], v[k + j], v[k + i]]);
        }

        return list;
    }

    /// <summary>有序外环的 Newell 法向（单位化；退化时为 null）。</summary>
    public static CadVector3? Newell(IReadOnlyList<CadVector3> p)
    {
        // Newell sums of cross terms over consecutive point pairs. For the square
        // (0,0,0),(1,0,0),(1,1,0),(0,1,0) only z gets a nonzero term, totalling 2, so the
        // normalized result is (0,0,1).
        double x = 0, y = 0, z = 0;
        for (var i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z);
            y += (a.Z - b.Z) * (a.X + b.X);
            z += (a.X - b.X) * (a.Y + b.Y);
        }

        var m = Math.Sqrt(x * x + y * y + z * z);
        // The raw vector's length is twice the projected area, so collinear or repeated points
        // fall below 1e-12 and yield null.
        return m < 1e-12 ? null : new CadVector3(x / m, y / m, z / m);
    }

    /// <summary>
    /// 凸体面片派生平面（法向一律翻向远离顶点重心的一侧）。
    /// 面法向取 Newell 法向，退化面跳过。
    /// </summary>
    public SoapDishFacePlane[] Planes
    {
        get
        {
            if (_planes != null)
            {
                return _planes;
            }

            var v = Vertices;
            // The vertex average lies inside the convex body and serves as the reference for
            // orienting normals.
            var cx = v.Average(q => q.X);
            var cy = v.Average(q => q.Y);
            var cz = v.Average(q => q.Z);
            var list = new List<SoapDishFacePlane>();
            foreach (var f in Faces())
            {
                var n = Newell(f);
                if (n == null)
                {
                    continue;
                }

                var normal = n.Value;
                // A positive dot product with (centroid − first face point) means the normal
                // points inward, so it is negated.
                if (normal.X * (cx - f[0].X) + normal.Y * (cy - f[0].Y) + normal.Z * (cz - f[0].Z) > 0)
                {
                    normal = new CadVector3(-normal.X, -normal.Y, -normal.Z);   // 指向外
                }

                // D is the plane offset, so points inside satisfy normal·p < D.
                list.Add(new SoapDishFacePlane(normal, normal.X * f[0].X + normal.Y * f[0].Y + normal.Z * f[0].Z, f));
            }

            return _planes = [.. list];
        }
    }

    /// <summary>候选轴（面法向 + 棱切向，棱向至多 24 条）。</summary>
    public (CadVector3[] Normals, CadVector3[] Edges) Axes
    {
        get
        {
            if (_axes.HasValue)
            {
                return _axes.Value;
            }

            // Edge directions are taken from every face of Planes, so shared edges appear once per
            // face and degenerate faces contribute none; duplicates are not removed.
            var planes = Planes;
            var edges = new List<CadVector3>();
            foreach (var f in planes)
            {
                for (var i = 0; i < f.Points.Count; i++)
                {
                    var a = f.Points[i];
                    var b = f.Points[(i + 1) % f.Points.Count];
                    var dx = b.X - a.X;
                    var dy = b.Y - a.Y;
                    var dz = b.Z - a.Z;
                    var m = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (m > 1e-9)
                    {
                        edges.Add(new CadVector3(dx / m, dy / m, dz / m));
                    }
                }
            }

            // Only the first 24 edge directions in face order are kept, which bounds the
            // cross-product loop in PenetrationGeneral at 24×24 tests per pair.
            _axes = (planes.Select(f => f.Normal).ToArray(), edges.Take(24).ToArray());
            return _axes.Value;
        }
    }

    /// <summary>轴对齐包络 { minX, maxX, minY, maxY, minZ, maxZ }。</summary>
    public double[] Bounds
    {
        get
        {
            if (_bounds != null)
            {
                return _bounds;
            }

            // Starts from ±1e9 sentinels, so a solid with no vertices keeps them unchanged.
            var bb = new[] { 1e9, -1e9, 1e9, -1e9, 1e9, -1e9 };
            foreach (var q in Vertices)
            {
                bb[0] = Math.Min(bb[0], q.X);
                bb[1] = Math.Max(bb[1], q.X);
                bb[2] = Math.Min(bb[2], q.Y);
                bb[3] = Math.Max(bb[3], q.Y);
                bb[4] = Math.Min(bb[4], q.Z);
                bb[5] = Math.Max(bb[5], q.Z);
            }

            return _bounds = bb;
        }
    }

    /// <summary>w 严格位于每个面平面的内侧（容差 1e-9）。</summary>
    public bool Contains(CadVector3 w) =>
        Planes.All(f => f.Normal.X * w.X + f.Normal.Y * w.Y + f.Normal.Z * w.Z < f.D - 1e-9);

    /// <summary>
    /// 穿透深度（严格重叠 &gt; 0；恰触 = 0；可分 &lt; 0）。
    /// 两个竖直挤出体先比 z 区间，再做平面内 SAT；其余情形走 <see cref="PenetrationGeneral"/>。
    /// </summary>
    public static double Penetration(SoapDishSolid a, SoapDishSolid b)
    {
        // For two Zp prisms the z overlap comes first. For z ranges [0,2] and [1,3], pen =
        // min(2,3) − max(0,1) = 1; a negative value is returned at once as the z gap.
        if (a.Kind == SoapDishSolidKind.Zp && b.Kind == SoapDishSolidKind.Zp)
        {
            var pen = Math.Min(a.A1, b.A1) - Math.Max(a.A0, b.A0);
            if (pen < 0)
            {
                return pen;
            }

            // The result is the smaller of the z overlap and the overlap within the plane.
            return Math.Min(pen, Penetration2D(a.Polygon, b.Polygon));
        }

        // Any pair involving Xp, Yp or Cv takes the general 3D path.
        return PenetrationGeneral(a, b);
    }

    /// <summary>
    /// <see cref="Penetration"/> 的一般三维实现：在两体的面法向与棱向叉积上投影，
    /// 返回各轴上投影重叠量的最小值。
    /// </summary>
    public static double PenetrationGeneral(SoapDishSolid a, SoapDishSolid b)
    {
        var va = a.Vertices;
        var vb = b.Vertices;
        var (na, ea) = a.Axes;
        var (nb, eb) = b.Axes;
        var best = double.PositiveInfinity;
        // Projects both vertex sets onto the normalized axis and lowers best to the overlap of the
        // two intervals along it.
        void test(double x, double y, double z)
        {
            var n = Math.Sqrt(x * x + y * y + z * z);
            // Cross products of parallel edges are near zero and are skipped rather than
            // normalized.
            if (n < 1e-9)
            {
                return;
            }

            x /= n;
            y /= n;
            z /= n;
            double minA = double.PositiveInfinity, maxA = double.NegativeInfinity;
            double minB = minA, maxB = maxA;
            foreach (var q in va)
            {
                var d = q.X * x + q.Y * y + q.Z * z;
                if (d < minA)
                {
                    minA = d;
                }

                if (d > maxA)
                {
                    maxA = d;
                }
            }

            foreach (var q in vb)
            {
                var d = q.X * x + q.Y * y + q.Z * z;
                if (d < minB)
                {
                    minB = d;
                }

                if (d > maxB)
                {
                    maxB = d;
                }
            }

            // For intervals [0,2] and [3,5], s = 2 − 3 = −1, meaning a gap of 1 along this axis.
            var s = Math.Min(maxA, maxB) - Math.Max(minA, minB);
            if (s < best)
            {
                best = s;
            }
        }

        foreach (var n in na)
        {
            test(n.X, n.Y, n.Z);
        }

        foreach (var n in nb)
        {
            test(n.X, n.Y, n.Z);
        }

        // Edge-edge cross products cover separating directions that no face normal of either solid
        // catches.
        foreach (var e1 in ea)
        {
            foreach (var e2 in eb)
            {
                test(e1.Y * e2.Z - e1.Z * e2.Y, e1.Z * e2.X - e1.X * e2.Z, e1.X * e2.Y - e1.Y * e2.X);
            }
        }

        // There is no early exit, so every axis is tested; if none passed the length check the
        // result stays PositiveInfinity.
        return best;
    }

    /// <summary>两凸多边形的平面 SAT。</summary>
    private static double Penetration2D(CadVector2[] p, CadVector2[] q)
    {
        double pen = double.PositiveInfinity;
        CadVector2[][] loops = [p, q];
        foreach (var loop in loops)
        {
            var n0 = loop.Length;
            for (var i = 0; i < n0; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % n0];
                // The edge normal is (dy, −dx) normalized; since both min and max are projected,
                // its sign does not matter.
                var nx = b.Y - a.Y;
                var ny = a.X - b.X;
                var nm = Math.Sqrt(nx * nx + ny * ny);
                if (nm < 1e-12)
                {
                    continue;
                }

                nx /= nm;
                ny /= nm;
                double mP = double.PositiveInfinity, MP = double.NegativeInfinity, mQ = mP, MQ = MP;
                foreach (var x in p)
                {
                    var d = x.X * nx + x.Y * ny;
                    if (d < mP)
                    {
                        mP = d;
                    }

                    if (d > MP)
                    {
                        MP = d;
                    }
                }

                foreach (var x in q)
                {
                    var d = x.X * nx + x.Y * ny;
                    if (d < mQ)
                    {
                        mQ = d;
                    }

                    if (d > MQ)
                    {
                        MQ = d;
                    }
                }

                var s = Math.Min(MP, MQ) - Math.Max(mP, mQ);
                if (s < pen)
                {
                    pen = s;
                }

                // Once any edge axis shows a gap, the polygons are separated and that negative
                // overlap is returned without testing the remaining edges.
                if (pen < 0)
                {
                    return pen;
                }
            }
        }

        // The minimum overlap over all edge normals of both loops; it is PositiveInfinity when
        // every edge is degenerate.
        return pen;
    }

    /// <summary>重叠量（负 = 分离）。包络不相交时直接返回负的包络间隙。</summary>
    public static double Hit(SoapDishSolid a, SoapDishSolid b)
    {
        var ab = a.Bounds;
        var bb = b.Bounds;
        // gap is the largest per-axis distance between the boxes. For a spanning x 0..1 and b
        // spanning x 3..4, bb[0] − ab[1] = 2, so Hit returns −2 without running the SAT.
        var gap = Math.Max(Math.Max(Math.Max(bb[0] - ab[1], ab[0] - bb[1]), Math.Max(bb[2] - ab[3], ab[2] - bb[3])),
            Math.Max(bb[4] - ab[5], ab[4] - bb[5]));
        // Touching or overlapping boxes give gap ≤ 0, and the exact convex test decides the
        // result.
        return gap > 0 ? -gap : Penetration(a, b);
    }

    /// <summary>多个实体的合并包络 { minX, maxX, minY, maxY, minZ, maxZ }。</summary>
    public static double[] BoundsOf(IEnumerable<SoapDishSolid> solids)
    {
        // Uses the same ±1e9 sentinels as Bounds, so an empty sequence returns them unchanged.
        var vx = new[] { 1e9, -1e9, 1e9, -1e9, 1e9, -1e9 };
        foreach (var v in solids.SelectMany(s => s.Vertices))
        {
            vx[0] = Math.Min(vx[0], v.X);
            vx[1] = Math.Max(vx[1], v.X);
            vx[2] = Math.Min(vx[2], v.Y);
            vx[3] = Math.Max(vx[3], v.Y);
            vx[4] = Math.Min(vx[4], v.Z);
            vx[5] = Math.Max(vx[5], v.Z);
        }

        return vx;
    }
}
