/*
 * Represents a collision body for a constraint solver and measures how two bodies overlap. A body
 * is either a prism, which is a polygon extruded between A0 and A1 along one axis, or an explicit
 * convex body made of points and index faces. Factories build instances, and Move returns a
 * shifted copy instead of changing the body. Vertices, Planes, Axes and Bounds are computed lazily
 * and cached per instance in a chain: Vertices feed Faces, Faces feed Planes, and Planes feed
 * Axes. Hit checks the bounding-box gap first, then calls Penetration, which uses an axis interval
 * plus 2D SAT for two prisms of the same kind and 3D SAT otherwise.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// 约束求解的碰撞几何体：拉伸柱体（截面多边形沿一坐标轴平移）或任意凸体。
/// 接触平面是真几何面；穿透深度为负时其绝对值即分离量。
/// </summary>
public sealed class BagClipSolid
{
    /// <summary>
    /// Every instance comes from the factories or from Move. Prisms get empty Points and
    /// FaceIndices, while Cv bodies get an empty Polygon and zero A0 and A1.
    /// </summary>
    private BagClipSolid(BagClipSolidKind kind, CadVector2[] polygon, double a0, double a1,
        CadVector3[] points, int[][] faces)
    {
        Kind = kind;
        Polygon = polygon;
        A0 = a0;
        A1 = a1;
        Points = points;
        FaceIndices = faces;
    }

    public BagClipSolidKind Kind { get; }
    /// <summary>拉伸柱体的截面多边形（另外两轴坐标，逆时针）。</summary>
    public CadVector2[] Polygon { get; }
    public double A0 { get; }
    public double A1 { get; }
    /// <summary>凸体的顶点；柱体为空。</summary>
    public CadVector3[] Points { get; }
    /// <summary>凸体的面（顶点下标序列）；柱体为空。</summary>
    public int[][] FaceIndices { get; }

    /// <summary>
    /// Rejects Cv so that every prism has a polygon. a0 and a1 are stored as given, and Penetration
    /// and OverlapVolume treat A0 as the low end of the interval.
    /// </summary>
    public static BagClipSolid Prism(BagClipSolidKind kind, IReadOnlyList<CadVector2> polygon, double a0, double a1)
    {
        if (kind == BagClipSolidKind.Cv)
        {
            throw new ArgumentException("显式凸体请用 Convex。", nameof(kind));
        }

        return new BagClipSolid(kind, BagClipPolygons.CounterClockwise(polygon), a0, a1,
            Array.Empty<CadVector3>(), Array.Empty<int[]>());
    }

    public static BagClipSolid AlongX(IReadOnlyList<CadVector2> polygon, double x0, double x1) =>
        Prism(BagClipSolidKind.Xp, polygon, x0, x1);

    public static BagClipSolid AlongY(IReadOnlyList<CadVector2> polygon, double y0, double y1) =>
        Prism(BagClipSolidKind.Yp, polygon, y0, y1);

    public static BagClipSolid AlongZ(IReadOnlyList<CadVector2> polygon, double z0, double z1) =>
        Prism(BagClipSolidKind.Zp, polygon, z0, z1);

    /// <summary>
    /// A box is a Z prism of a rectangle, so Box(0, 2, 0, 1, 0, 3) has A0 = 0 and A1 = 3.
    /// </summary>
    public static BagClipSolid Box(double x0, double x1, double y0, double y1, double z0, double z1) =>
        AlongZ(BagClipPolygons.Rectangle(x0, x1, y0, y1), z0, z1);

    /// <summary>
    /// 绕 X 轴的分段圆台凸体：各级环（X, 半径）按同一角序取 segments 个点；
    /// 端盖为平面，相邻环之间为素线条带面。
    /// </summary>
    public static BagClipSolid FrustumX(IReadOnlyList<(double X, double R)> rings, int segments)
    {
        // Ring k holds point indices k*n to k*n+n-1, and every ring uses the same angles, so index
        // i lines up across rings. With 2 rings and segments 4 this gives 8 points and 6 faces: 2
        // caps plus 4 strip quads.
        int n = segments;
        int rc = rings.Count;
        List<CadVector3> points = new(n * rc);
        foreach ((double x, double r) in rings)
        {
            for (int i = 0; i < n; i++)
            {
                double a = i / (double)n * 2.0 * Math.PI;
                points.Add(new CadVector3(x, r * Math.Cos(a), r * Math.Sin(a)));
            }
        }

        List<int[]> faces = [];
        faces.Add(Enumerable.Range(0, n).Select(i => n - 1 - i).ToArray());            // −X 端盖（外向 −X）
        faces.Add(Enumerable.Range(0, n).Select(i => (rc - 1) * n + i).ToArray());     // +X 端盖
        for (int k = 0; k < rc - 1; k++)                                               // 圆锥面素线条带
        {
            for (int i = 0; i < n; i++)
            {
                // j wraps to 0 when i = n-1, which closes the strip. Each quad joins the same two
                // angles on ring k and ring k+1.
                int j = (i + 1) % n;
                faces.Add([k * n + i, k * n + j, (k + 1) * n + j, (k + 1) * n + i]);
            }
        }

        return Convex(points, faces);
    }

    /// <summary>显式凸体（顶点与各面的顶点下标）。</summary>
    public static BagClipSolid Convex(IReadOnlyList<CadVector3> points, IReadOnlyList<int[]> faces) =>
        new(BagClipSolidKind.Cv, [], 0, 0, points.ToArray(), faces.ToArray());

    public BagClipSolid Move(double dx, double dy, double dz)
    {
        // A zero offset returns the same instance, cached data included. Any other offset builds a
        // new instance whose caches start empty.
        if (dx == 0 && dy == 0 && dz == 0)
        {
            return this;
        }

        // For prisms, the component along the extrusion axis shifts A0 and A1, and the other two
        // components shift the polygon in Map's order: (y, z) for Xp, (x, z) for Yp, (x, y) for
        // Zp. Convex bodies shift each point and reuse the same face index array.
        return Kind switch
        {
            BagClipSolidKind.Xp => new BagClipSolid(Kind,
                Polygon.Select(q => new CadVector2(q.X + dy, q.Y + dz)).ToArray(), A0 + dx, A1 + dx,
                Array.Empty<CadVector3>(), Array.Empty<int[]>()),
            BagClipSolidKind.Yp => new BagClipSolid(Kind,
                Polygon.Select(q => new CadVector2(q.X + dx, q.Y + dz)).ToArray(), A0 + dy, A1 + dy,
                Array.Empty<CadVector3>(), Array.Empty<int[]>()),
            BagClipSolidKind.Zp => new BagClipSolid(Kind,
                Polygon.Select(q => new CadVector2(q.X + dx, q.Y + dy)).ToArray(), A0 + dz, A1 + dz,
                Array.Empty<CadVector3>(), Array.Empty<int[]>()),
            _ => new BagClipSolid(Kind, [], 0, 0,
                Points.Select(p => new CadVector3(p.X + dx, p.Y + dy, p.Z + dz)).ToArray(), FaceIndices),
        };
    }

    public BagClipSolid Move(CadVector3 d) => Move(d.X, d.Y, d.Z);

    /// <summary>体的 3D 顶点（柱体：先 A0 端截面，再 A1 端截面）。</summary>
    public CadVector3[] Vertices => _vertices ??= Kind == BagClipSolidKind.Cv
        ? Points
        : Polygon.Select((q, _) => Map(q, A0))
            .Concat(Polygon.Select((q, _) => Map(q, A1)))
            .ToArray();

    /// <summary>
    /// Backs Vertices. It is filled on the first read and then reused.
    /// </summary>
    private CadVector3[]? _vertices;

    /// <summary>柱体截面点 → 三维点（a 为拉伸轴坐标）。</summary>
    public CadVector3 Map(CadVector2 q, double a) => Kind switch
    {
        BagClipSolidKind.Xp => new CadVector3(a, q.X, q.Y),
        BagClipSolidKind.Yp => new CadVector3(q.X, a, q.Y),
        _ => new CadVector3(q.X, q.Y, a),
    };

    /// <summary>体的面（每面一个顶点环）。</summary>
    public IReadOnlyList<CadVector3[]> Faces()
    {
        if (Kind == BagClipSolidKind.Cv)
        {
            return [.. FaceIndices.Select(ix => ix.Select(i => Points[i]).ToArray())];
        }

        // For a prism, Vertices holds the two caps back to back. So n is the polygon's vertex
        // count, and vertex i on the A0 cap matches vertex n+i on the A1 cap.
        CadVector3[] v = Vertices;
        int n = v.Length / 2;
        List<CadVector3[]> faces = new(n + 2)
        {
            v[..n],   // 负轴端盖（外向负轴）
            v[n..],   // 正轴端盖
        };
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            // Each side quad runs from edge i to j on the A0 cap up to the same edge on the A1
            // cap. A square prism therefore yields 2 caps plus 4 sides.
            faces.Add([v[i], v[j], v[n + j], v[n + i]]);
        }

        return faces;
    }

    /// <summary>Newell 单位法向；退化面（顶点共线）返回 null。</summary>
    public static CadVector3? Newell(IReadOnlyList<CadVector3> p)
    {
        // Sums the Newell terms over every edge, wrapping the last vertex to the first. The sum is
        // twice the area vector, so its direction follows the winding and its length is near zero
        // for collinear points.
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < p.Count; i++)
        {
            CadVector3 a = p[i], b = p[(i + 1) % p.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z);
            y += (a.Z - b.Z) * (a.X + b.X);
            z += (a.X - b.X) * (a.Y + b.Y);
        }

        double m = Math.Sqrt(x * x + y * y + z * z);
        return m < 1e-12 ? null : new CadVector3(x / m, y / m, z / m);
    }

    // ── 支撑平面 ──────────────────────────────────────────────

    /// <summary>体的支撑平面（缓存；法向朝外）。</summary>
    public BagClipFacePlane[] Planes => _planes ??= BuildPlanes();

    private BagClipFacePlane[]? _planes;

    private BagClipFacePlane[] BuildPlanes()
    {
        CadVector3[] v = Vertices;
        // The vertex average lies inside a convex body. Any normal that points from the face
        // toward it is flipped, so each plane faces outward whatever the face winding.
        double cx = v.Average(q => q.X), cy = v.Average(q => q.Y), cz = v.Average(q => q.Z);
        List<BagClipFacePlane> planes = [];
        foreach (CadVector3[] face in Faces())
        {
            CadVector3? rn = Newell(face);
            if (rn is null)
            {
                continue; // 退化面
            }

            CadVector3 n = rn.Value;
            if (n.X * (cx - face[0].X) + n.Y * (cy - face[0].Y) + n.Z * (cz - face[0].Z) > 0)
            {
                n = new CadVector3(-n.X, -n.Y, -n.Z);
            }

            // D is the normal dotted with one face vertex, so a point w lies outside this plane
            // when n·w exceeds D.
            planes.Add(new BagClipFacePlane(n, n.X * face[0].X + n.Y * face[0].Y + n.Z * face[0].Z, face));
        }

        return [.. planes];
    }

    /// <summary>轴向库：各面法向 + 棱方向（至多 24 条，供叉积轴）。</summary>
    public (CadVector3[] Normals, CadVector3[] Crosses) Axes => _axes ??= BuildAxes();

    private (CadVector3[], CadVector3[])? _axes;

    private (CadVector3[], CadVector3[]) BuildAxes()
    {
        BagClipFacePlane[] planes = Planes;
        // Edge directions are gathered from each plane's ring in order, so on a closed solid a
        // shared edge appears once per adjacent face with opposite sign. A box gives 6 faces times
        // 4 edges, exactly 24. A hexagonal prism's 36 are cut to its 12 cap edges plus the first
        // 12 side edges.
        List<CadVector3> crosses = [];
        foreach (BagClipFacePlane fp in planes)
        {
            for (int i = 0; i < fp.Points.Count; i++)
            {
                CadVector3 a = fp.Points[i];
                CadVector3 b = fp.Points[(i + 1) % fp.Points.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
                double m = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // Skips zero-length edges from repeated vertices, so no direction divides by zero.
                if (m > 1e-9)
                {
                    crosses.Add(new CadVector3(dx / m, dy / m, dz / m));
                }
            }
        }

        return (planes.Select(p => p.Normal).ToArray(), crosses.Take(24).ToArray());
    }

    /// <summary>世界包围盒 [minX,maxX,minY,maxY,minZ,maxZ]。</summary>
    public double[] Bounds => _bounds ??= BuildBounds();

    private double[]? _bounds;

    private double[] BuildBounds()
    {
        // Starts at ±1e9 so that the first vertex replaces each entry.
        double[] bb = [1e9, -1e9, 1e9, -1e9, 1e9, -1e9];
        foreach (CadVector3 q in Vertices)
        {
            bb[0] = Math.Min(bb[0], q.X);
            bb[1] = Math.Max(bb[1], q.X);
            bb[2] = Math.Min(bb[2], q.Y);
            bb[3] = Math.Max(bb[3], q.Y);
            bb[4] = Math.Min(bb[4], q.Z);
            bb[5] = Math.Max(bb[5], q.Z);
        }

        return bb;
    }

    /// <summary>
    /// A point counts as inside only when it lies at least 1e-9 behind every outward plane, so
    /// points on a face count as outside.
    /// </summary>
    public bool Contains(CadVector3 w) => Planes.All(f =>
        f.Normal.X * w.X + f.Normal.Y * w.Y + f.Normal.Z * w.Z < f.D - 1e-9);

    // ── 碰撞量（凸体与柱体一律走 SAT 通路）──

    /// <summary>穿透深度（正值 = 相交量，负值 = 分离量）。相同柱体类型走窄路径
    /// （拉伸轴区间 + 横截面二维 SAT），其余走通用 SAT。</summary>
    public static double Penetration(BagClipSolid a, BagClipSolid b)
    {
        // Two prisms along the same axis overlap by the smaller of their interval overlap and
        // their cross-section overlap. For intervals [0,10] and [8,20] the axis overlap is 2, so a
        // 2D overlap of 5 gives 2.
        if (a.Kind == b.Kind && a.Kind != BagClipSolidKind.Cv)
        {
            double axisOverlap = Math.Min(a.A1, b.A1) - Math.Max(a.A0, b.A0);
            if (axisOverlap < 0)
            {
                return axisOverlap; // 拉伸轴区间分离：负分离量
            }

            return Math.Min(axisOverlap, Penetration2D(a.Polygon, b.Polygon));
        }

        // Mixed kinds, and any pair that includes a Cv body, use the 3D SAT.
        return PenetrationGeneral(a, b);
    }

    /// <summary>
    /// 通用穿透深度（SAT）：正值 = 穿透量，负值 = 分离量。
    /// </summary>
    public static double PenetrationGeneral(BagClipSolid a, BagClipSolid b)
    {
        CadVector3[] va = a.Vertices, vb = b.Vertices;
        (CadVector3[] aNormals, CadVector3[] aCrosses) = a.Axes;
        (CadVector3[] bNormals, CadVector3[] bCrosses) = b.Axes;
        // Starts at infinity so the first tested axis sets it. The result is the smallest overlap
        // across all axes, negative when some axis separates the bodies.
        double best = double.PositiveInfinity;

        void Test(double nx, double ny, double nz)
        {
            double m = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Cross products of parallel edges are near zero and are skipped. The axis is
            // normalised so that overlaps come out in world units.
            if (m < 1e-9)
            {
                return;
            }

            double ux = nx / m, uy = ny / m, uz = nz / m;
            double minA = double.PositiveInfinity, maxA = double.NegativeInfinity, minB = double.PositiveInfinity, maxB = double.NegativeInfinity;
            foreach (CadVector3 q in va)
            {
                double v = q.X * ux + q.Y * uy + q.Z * uz;
                minA = Math.Min(minA, v);
                maxA = Math.Max(maxA, v);
            }

            foreach (CadVector3 q in vb)
            {
                double v = q.X * ux + q.Y * uy + q.Z * uz;
                minB = Math.Min(minB, v);
                maxB = Math.Max(maxB, v);
            }

            // Overlap is the shared length of the two projected intervals: [0,3] and [2,5] give 1,
            // while [0,1] and [3,4] give -2.
            double overlap = Math.Min(maxA, maxB) - Math.Max(minA, minB);
            if (overlap < best)
            {
                best = overlap;
            }
        }

        foreach (CadVector3 an in aNormals)
        {
            Test(an.X, an.Y, an.Z);
        }

        foreach (CadVector3 bn in bNormals)
        {
            Test(bn.X, bn.Y, bn.Z);
        }

        foreach (CadVector3 ad in aCrosses)
        {
            foreach (CadVector3 bd in bCrosses)
            {
                // Tests the cross product of every edge pair from the two lists, so there are at
                // most 24 times 24 such axes.
                Test(ad.Y * bd.Z - ad.Z * bd.Y, ad.Z * bd.X - ad.X * bd.Z, ad.X * bd.Y - ad.Y * bd.X);
            }
        }

        return best;
    }

    /// <summary>两凸多边形的最小重叠量（SAT，轴取自任一多边形的边法向；负值 = 分离）。</summary>
    private static double Penetration2D(CadVector2[] p, CadVector2[] q)
    {
        double best = double.PositiveInfinity;
        foreach (CadVector2[] poly in (CadVector2[][])[p, q])
        {
            for (int i = 0; i < poly.Length; i++)
            {
                CadVector2 b = poly[i], c = poly[(i + 1) % poly.Length];
                // (dy, -dx) is perpendicular to the edge. Which side it faces does not matter,
                // because both polygons are projected onto it.
                double nx = c.Y - b.Y, ny = b.X - c.X;
                double m = Math.Sqrt(nx * nx + ny * ny);
                if (m < 1e-12)
                {
                    continue;
                }

                nx /= m;
                ny /= m;
                double minA = double.PositiveInfinity, maxA = double.NegativeInfinity, minB = double.PositiveInfinity, maxB = double.NegativeInfinity;
                foreach (CadVector2 r in p)
                {
                    double v = r.X * nx + r.Y * ny;
                    minA = Math.Min(minA, v);
                    maxA = Math.Max(maxA, v);
                }

                foreach (CadVector2 r in q)
                {
                    double v = r.X * nx + r.Y * ny;
                    minB = Math.Min(minB, v);
                    maxB = Math.Max(maxB, v);
                }

                double overlap = Math.Min(maxA, maxB) - Math.Max(minA, minB);
                if (overlap < best)
                {
                    best = overlap;
                }

                // Stops at the first negative overlap, so a negative result is the gap along that
                // edge normal, not necessarily the widest gap.
                if (best < 0)
                {
                    return best; // 已判定分离
                }
            }
        }

        return best;
    }

    /// <summary>
    /// 碰撞量：包围盒分离时返回负的包围盒分离量；否则返回穿透深度
    /// （正值 = 相交量，负值 = 分离量，0 = 恰好接触）。
    /// </summary>
    public static double Hit(BagClipSolid a, BagClipSolid b)
    {
        double[] ba = a.Bounds, bb = b.Bounds;
        // sep is the largest per-axis gap between the two boxes. For x ranges [0,1] and [3,4] it
        // is 2, so Hit returns -2 without running SAT. Touching or overlapping boxes give sep ≤ 0
        // and fall through to Penetration.
        double sep = Math.Max(Math.Max(Math.Max(bb[0] - ba[1], ba[0] - bb[1]),
            Math.Max(bb[2] - ba[3], ba[2] - bb[3])), Math.Max(bb[4] - ba[5], ba[4] - bb[5]));
        return sep > 0 ? -sep : Penetration(a, b);
    }

    /// <summary>
    /// 两柱体交叠体积 = 横截面交叠面积 × 拉伸轴交叠段长。仅同类型柱体可计交叠体积，否则为 null。
    /// </summary>
    public static (double Volume, double Lo, double Hi)? OverlapVolume(BagClipSolid a, BagClipSolid b)
    {
        if (a.Kind != b.Kind || a.Kind == BagClipSolidKind.Cv)
        {
            return null;
        }

        // lo and hi bound the shared extrusion interval. An empty or zero-length interval returns
        // volume 0, with lo and hi still reported.
        double lo = Math.Max(a.A0, b.A0), hi = Math.Min(a.A1, b.A1);
        if (hi <= lo)
        {
            return (0, lo, hi);
        }

        CadVector2[] inter = BagClipPolygons.ClipConvex(a.Polygon, b.Polygon);
        // A clip result with fewer than three points counts as zero area. For example, an area of
        // 2 over the interval 1 to 4 gives a volume of 6.
        return ((inter.Length >= 3 ? Math.Abs(BagClipPolygons.Area(inter)) : 0) * (hi - lo), lo, hi);
    }

    /// <summary>多个体的世界包围盒 [minX,maxX,minY,maxY,minZ,maxZ]。</summary>
    public static double[] BoundsOf(IEnumerable<BagClipSolid> solids)
    {
        // With no solids, the start values ±1e9 come back unchanged, so min exceeds max on every
        // axis.
        double[] bb = [1e9, -1e9, 1e9, -1e9, 1e9, -1e9];
        foreach (BagClipSolid s in solids)
        {
            foreach (CadVector3 q in s.Vertices)
            {
                bb[0] = Math.Min(bb[0], q.X);
                bb[1] = Math.Max(bb[1], q.X);
                bb[2] = Math.Min(bb[2], q.Y);
                bb[3] = Math.Max(bb[3], q.Y);
                bb[4] = Math.Min(bb[4], q.Z);
                bb[5] = Math.Max(bb[5], q.Z);
            }
        }

        return bb;
    }
}
