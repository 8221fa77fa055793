/*
 * Models thick solids either as a 2D polygon extruded along one axis over an interval or as an
 * explicit slab of bottom and top points joined by indexed faces, and measures how deeply pairs of
 * them overlap. Solids are built through Prism, Vertical or Slab, and Move returns translated
 * copies. Derived data is built lazily in a chain: Vertices feeds Faces and Bounds, Faces feeds
 * Planes, and Planes feeds Axes. Each result is cached in a private field of the instance, which
 * never changes after construction. Hit first tests bounding boxes, then Penetration uses a
 * cross-section test for two z-prisms or a 3D separating-axis test otherwise; positive results are
 * overlap depth and negative results are separation.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public enum SpongeRackSolidKind
{
    /// <summary>x ∈ [A0,A1], (y,z) ∈ P 的行棱柱。</summary>
    Xp,
    /// <summary>y ∈ [A0,A1], (x,z) ∈ P 的行棱柱。</summary>
    Yp,
    /// <summary>z ∈ [A0,A1], (x,y) ∈ P 的行棱柱。</summary>
    Zp,
    /// <summary>由显式顶点与面索引给出的凸竖向面板(见 Slab)。</summary>
    Cv,
}

/// <summary>
/// 海绵架上带厚度的实体的统一几何:
///   - 行棱柱(Xp/Yp/Zp):一个多边形沿某一轴挤成一段区间;
///   - 竖向面板(Cv):xy 多边形的每个轮廓点配底高、顶高,得到显式顶点与面。
/// 顶点、面、外法向平面、包围盒与穿透量都由这些几何算出。
/// 一般对的穿透用分离轴:双方面外法向 + 双方边方向的叉积。
/// 穿透量为正表示重叠,为负表示分离。
/// </summary>
public sealed class SpongeRackSolid
{
    /// <summary>
    /// Arrays are stored by reference, not copied. Move on a Cv solid passes the same FaceIndices
    /// array to the new instance, because translation leaves the connectivity unchanged.
    /// </summary>
    private SpongeRackSolid(
        SpongeRackSolidKind kind,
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

    /// <summary>
    /// Kind decides which fields carry data: Xp, Yp and Zp use Polygon with A0 and A1, while Cv
    /// uses Points and FaceIndices.
    /// </summary>
    public SpongeRackSolidKind Kind { get; }

    /// <summary>棱柱的截面多边形;Cv 时为空。</summary>
    public CadVector2[] Polygon { get; }

    /// <summary>
    /// A0 and A1 are the extrusion interval along the kind's axis, and both are 0 for Cv. Nothing
    /// here checks that A0 ≤ A1.
    /// </summary>
    public double A0 { get; }
    public double A1 { get; }

    /// <summary>Cv 的顶点(0..n−1 底,n..2n−1 顶,按轮廓逆时针序);棱柱时为空。</summary>
    public CadVector3[] Points { get; }

    /// <summary>Cv 的各面顶点索引(底、顶、随后每条竖面);棱柱时为空。</summary>
    public int[][] FaceIndices { get; }

    /// <summary>沿 Xp/Yp/Zp 轴把多边形挤成区间 [a0,a1] 的棱柱。</summary>
    public static SpongeRackSolid Prism(SpongeRackSolidKind kind, IReadOnlyList<CadVector2> polygon, double a0, double a1)
    {
        // This factory cannot supply the explicit points and faces that a Cv solid needs, so that
        // kind is rejected.
        if (kind == SpongeRackSolidKind.Cv)
        {
            throw new ArgumentException("显式凸体请用 Slab。", nameof(kind));
        }

        // ToArray copies the caller's list, so later edits to that list do not reach the solid.
        return new SpongeRackSolid(kind, polygon.ToArray(), a0, a1, Array.Empty<CadVector3>(), Array.Empty<int[]>());
    }

    /// <summary>z 向挤压——<see cref="Prism"/> 的竖挤压快捷式。</summary>
    public static SpongeRackSolid Vertical(IReadOnlyList<CadVector2> polygon, double z0, double z1)
    {
        return Prism(SpongeRackSolidKind.Zp, polygon, z0, z1);
    }

    /// <summary>
    /// 一般 xy 投影的竖向面板:轮廓先转为逆时针,每个轮廓点按 `bottom`/`top`(xy→z)取底、顶高度。
    /// 顶点:0..n−1 底,n..2n−1 顶;面排列 = 底 → 顶 → 每条竖面。
    /// </summary>
    public static SpongeRackSolid Slab(
        IReadOnlyList<CadVector2> polygon,
        Func<double, double, double> bottom,
        Func<double, double, double> top)
    {
        // The loop is made counter-clockwise, so the reversed bottom index list winds toward −z
        // and the top list winds toward +z under Newell.
        CadVector2[] loop = SpongeRackPolygons.CounterClockwise(polygon);
        int n = loop.Length;
        var pts = new CadVector3[2 * n];
        for (int i = 0; i < n; i++)
        {
            pts[i] = new CadVector3(loop[i].X, loop[i].Y, bottom(loop[i].X, loop[i].Y));
            pts[n + i] = new CadVector3(loop[i].X, loop[i].Y, top(loop[i].X, loop[i].Y));
        }

        // There are n+2 faces. For example, a 4-point outline gives 8 points and 6 faces: bottom,
        // top and four side quads.
        var faces = new int[n + 2][];
        faces[0] = Enumerable.Range(0, n).Select((i) => n - 1 - i).ToArray(); // 底,向 −z
        faces[1] = Enumerable.Range(0, n).Select((i) => n + i).ToArray();     // 顶,向 +z
        for (int i = 0; i < n; i++)
        {
            // The modulo wraps the last side back to vertex 0.
            var j = (i + 1) % n;
            faces[2 + i] = new[] { i, j, n + j, n + i };
        }

        return new SpongeRackSolid(SpongeRackSolidKind.Cv, Array.Empty<CadVector2>(), 0, 0, pts, faces);
    }

    /// <summary>刚体平移。</summary>
    public SpongeRackSolid Move(double dx, double dy, double dz)
    {
        // A zero offset returns this same instance together with its filled caches.
        if (dx == 0 && dy == 0 && dz == 0)
        {
            return this;
        }

        switch (Kind)
        {
            // For Xp the polygon holds (y,z), so dy and dz shift it and dx shifts the interval. Yp
            // and Zp follow the same pattern for their own axes.
            case SpongeRackSolidKind.Xp:
                return new SpongeRackSolid(
                    Kind,
                    Polygon.Select((q) => new CadVector2(q.X + dy, q.Y + dz)).ToArray(),
                    A0 + dx,
                    A1 + dx,
                    Array.Empty<CadVector3>(),
                    Array.Empty<int[]>());
            case SpongeRackSolidKind.Yp:
                return new SpongeRackSolid(
                    Kind,
                    Polygon.Select((q) => new CadVector2(q.X + dx, q.Y + dz)).ToArray(),
                    A0 + dy,
                    A1 + dy,
                    Array.Empty<CadVector3>(),
                    Array.Empty<int[]>());
            case SpongeRackSolidKind.Zp:
                return new SpongeRackSolid(
                    Kind,
                    Polygon.Select((q) => new CadVector2(q.X + dx, q.Y + dy)).ToArray(),
                    A0 + dz,
                    A1 + dz,
                    Array.Empty<CadVector3>(),
                    Array.Empty<int[]>());
            // For Cv only the points move. The new instance starts with empty caches and
            // recomputes them when asked.
            default:
                return new SpongeRackSolid(
                    Kind,
                    Array.Empty<CadVector2>(),
                    0,
                    0,
                    Points.Select((p) => new CadVector3(p.X + dx, p.Y + dy, p.Z + dz)).ToArray(),
                    FaceIndices);
        }
    }

    public SpongeRackSolid Move(CadVector3 d)
    {
        return Move(d.X, d.Y, d.Z);
    }

    /// <summary>全部顶点(prism:0..n−1 在 A0、n..2n−1 在 A1,各按多边形序)。</summary>
    public CadVector3[] Vertices
    {
        get
        {
            // Returning the cached array is valid because the instance never changes, but callers
            // must not modify it.
            if (_vertices != null)
            {
                return _vertices;
            }

            if (Kind == SpongeRackSolidKind.Cv)
            {
                return _vertices = Points;
            }

            // For a prism, a triangle gives 6 vertices: indices 0..2 lie at A0 and indices 3..5
            // lie at A1.
            var n = Polygon.Length;
            var pts = new CadVector3[2 * n];
            for (int i = 0; i < n; i++)
            {
                pts[i] = Map(Polygon[i], A0);
                pts[n + i] = Map(Polygon[i], A1);
            }

            return _vertices = pts;
        }
    }

    /// <summary>
    /// Map places the axis value a in the coordinate named by Kind and the polygon's X and Y in the
    /// other two, in ascending order. Any kind other than Xp or Yp maps as Zp.
    /// </summary>
    private CadVector3 Map(CadVector2 q, double a)
    {
        return Kind switch
        {
            SpongeRackSolidKind.Xp => new CadVector3(a, q.X, q.Y),
            SpongeRackSolidKind.Yp => new CadVector3(q.X, a, q.Y),
            _ => new CadVector3(q.X, q.Y, a),
        };
    }

    private CadVector3[]? _vertices;

    /// <summary>各面的顶点序列(底、顶、随后每条侧面)。</summary>
    public IReadOnlyList<CadVector3[]> Faces()
    {
        // Cv faces resolve each index list against Points.
        if (Kind == SpongeRackSolidKind.Cv)
        {
            var externalFaces = new List<CadVector3[]>();
            externalFaces.AddRange(FaceIndices.Select((ix) => ix.Select((i) => Points[i]).ToArray()));
            return externalFaces;
        }

        var v = Vertices;
        var n = v.Length / 2;
        // The caps are slices of the two vertex halves in polygon order, with no winding reversed.
        // Planes later orients every normal.
        var faces = new List<CadVector3[]>(n + 2) {
            v[..n],
            v[n..]
        };
        for (int i = 0; i < n; i++)
        {
            var j = (i + 1) % n;
            faces.Add(new[] { v[i], v[j], v[n + j], v[n + i] });
        }

        return faces;
    }

    /// <summary>
    /// Newell sums over the edges to get an area-weighted normal, which still works for slightly
    /// non-planar quads. The unit square (0,0),(1,0),(1,1),(0,1) gives nz=2 and so (0,0,1). It
    /// returns null when the length is below 1e-12, as for collinear points.
    /// </summary>
    public static CadVector3? Newell(IReadOnlyList<CadVector3> p)
    {
        double nx = 0;
        double ny = 0;
        double nz = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            nx += (a.Y - b.Y) * (a.Z + b.Z);
            ny += (a.Z - b.Z) * (a.X + b.X);
            nz += (a.X - b.X) * (a.Y + b.Y);
        }

        var l = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        return l < 1e-12 ? null : new CadVector3(nx / l, ny / l, nz / l);
    }

    // ---------- 带方向的面平面 ----------

    private SpongeRackFacePlane[]? _planes;

    /// <summary>每个非退化面的平面,法向朝外(远离顶点均值),与 `Faces()` 同序。</summary>
    public SpongeRackFacePlane[] Planes
    {
        get
        {
            if (_planes != null)
            {
                return _planes;
            }

            // The vertex mean serves as an interior reference point. For a convex solid it lies
            // inside, so a normal that points toward it is flipped.
            var verts = Vertices;
            var cx = verts.Average((q) => q.X);
            var cy = verts.Average((q) => q.Y);
            var cz = verts.Average((q) => q.Z);
            var planes = new List<SpongeRackFacePlane>();
            foreach (var face in Faces())
            {
                var fn = Newell(face);
                if (fn == null)
                {
                    // Degenerate faces are dropped, so Planes can hold fewer entries than Faces.
                    continue;
                }

                var n = fn.Value;
                var f0 = face[0];
                // 把法向定向为远离顶点均值。
                if (n.X * (cx - f0.X) + n.Y * (cy - f0.Y) + n.Z * (cz - f0.Z) > 0)
                {
                    n = new CadVector3(-n.X, -n.Y, -n.Z);
                }

                // D = n·f0, so a point w is on the inner side when n·w < D. Contains relies on
                // this.
                planes.Add(new SpongeRackFacePlane(n, (n.X * f0.X) + (n.Y * f0.Y) + (n.Z * f0.Z), face));
            }

            return _planes = planes.ToArray();
        }

    }

    private (CadVector3[] Normal, CadVector3[] Edge)? _axes;

    /// <summary>分离轴候选:各面外法向,以及各面边的单位方向(最多 24 条)。</summary>
    public (CadVector3[] Normal, CadVector3[] Edge) Axes
    {
        get
        {
            if (_axes != null)
            {
                return _axes.Value;
            }

            var normals = Planes.Select((f) => f.Normal).ToArray();
            var edges = new List<CadVector3>();
            foreach (var plane in Planes)
            {
                for (int i = 0; i < plane.Points.Count; i++)
                {
                    var p = plane.Points[i];
                    var q = plane.Points[(i + 1) % plane.Points.Count];
                    var dx = q.X - p.X;
                    var dy = q.Y - p.Y;
                    var dz = q.Z - p.Z;
                    var l = Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
                    // Zero-length edges, from repeated points, are skipped.
                    if (l > 1e-9)
                    {
                        edges.Add(new CadVector3(dx / l, dy / l, dz / l));
                    }
                }
            }

            // Every edge appears in two adjacent faces, once in each direction. Only the first 24
            // unit directions are kept, which limits PenetrationGeneral to at most 24×24=576
            // cross-product tests per pair.
            return (_axes = (normals, edges.Take(24).ToArray())).Value;
        }
    }

    /// <summary>轴对齐包围盒 (minx,maxx,miny,maxy,minz,maxz)。</summary>
    public double[] Bounds
    {
        get
        {
            if (_bounds != null)
            {
                return _bounds;
            }

            // Starting at ±1e9 means a solid with no vertices reports min greater than max.
            var b = new[] { 1e9, -1e9, 1e9, -1e9, 1e9, -1e9 };
            foreach (var q in Vertices)
            {
                b[0] = Math.Min(b[0], q.X);
                b[1] = Math.Max(b[1], q.X);
                b[2] = Math.Min(b[2], q.Y);
                b[3] = Math.Max(b[3], q.Y);
                b[4] = Math.Min(b[4], q.Z);
                b[5] = Math.Max(b[5], q.Z);
            }

            return _bounds = b;
        }
    }

    private double[]? _bounds;

    /// <summary>点是否严格在体内(位于每个面平面的内侧)。</summary>
    public bool Contains(CadVector3 w)
    {
        // The 1e-9 margin makes points on a face, or within 1e-9 of it, count as outside.
        return Planes.All((f) => (f.Normal.X * w.X) + (f.Normal.Y * w.Y) + (f.Normal.Z * w.Z) < f.D - 1e-9);
    }

    /// <summary>两体的穿透量;两 Zp prism 时取高度重叠与截面穿透的较小者,否则用一般 SAT。</summary>
    public static double Penetration(SpongeRackSolid a, SpongeRackSolid b)
    {
        // For a z-prism pair, height overlap and cross-section overlap are separate, so the
        // smaller one is the depth. For example, a z∈[0,3] and b z∈[2,5] give z=1; if the sections
        // overlap by 0.4, the result is 0.4.
        if (a.Kind == SpongeRackSolidKind.Zp && b.Kind == SpongeRackSolidKind.Zp)
        {
            var z = Math.Min(a.A1, b.A1) - Math.Max(a.A0, b.A0);
            if (z < 0)
            {
                // A negative z is the vertical gap, and it is returned without testing the
                // polygons.
                return z;
            }

            return Math.Min(z, Penetration2D(a.Polygon, b.Polygon));
        }

        return PenetrationGeneral(a, b);
    }

    /// <summary>一般对:全顶点 SAT 的最小投影重叠;重叠为正、分离为负,口径同 Penetration。</summary>
    public static double PenetrationGeneral(SpongeRackSolid a, SpongeRackSolid b)
    {
        CadVector3[] va = a.Vertices;
        CadVector3[] vb = b.Vertices;
        var (an, ae) = a.Axes;
        var (bn, be) = b.Axes;
        var best = double.PositiveInfinity;
        // Test normalizes the axis, projects every vertex of both solids onto it, and keeps the
        // smallest interval overlap in best.
        void Test(double x, double y, double z)
        {
            var l = Math.Sqrt((x * x) + (y * y) + (z * z));
            // Near-zero axes, such as the cross product of parallel edges, are skipped.
            if (l < 1e-9)
            {
                return;
            }

            var nx = x / l;
            var ny = y / l;
            var nz = z / l;
            var amin = double.PositiveInfinity;
            var amax = double.NegativeInfinity;
            var bmin = double.PositiveInfinity;
            var bmax = double.NegativeInfinity;
            foreach (var q in va)
            {
                var pr = (q.X * nx) + (q.Y * ny) + (q.Z * nz);
                if (pr < amin)
                {
                    amin = pr;
                }

                if (pr > amax)
                {
                    amax = pr;
                }
            }

            foreach (var q in vb)
            {
                var pr = (q.X * nx) + (q.Y * ny) + (q.Z * nz);
                if (pr < bmin)
                {
                    bmin = pr;
                }

                if (pr > bmax)
                {
                    bmax = pr;
                }
            }

            // This is the overlap of the two projected intervals. [0,2] and [1.5,4] give 0.5,
            // while [0,1] and [3,4] give −2.
            var o = Math.Min(amax, bmax) - Math.Max(amin, bmin);
            if (o < best)
            {
                best = o;
            }
        }

        foreach (var n in an)
        {
            Test(n.X, n.Y, n.Z);
        }

        foreach (var n in bn)
        {
            Test(n.X, n.Y, n.Z);
        }

        // Edge-direction cross products catch edge-to-edge separation that face normals alone can
        // miss.
        foreach (var n in ae)
        {
            foreach (var m in be)
            {
                Test(n.Y * m.Z - n.Z * m.Y, n.Z * m.X - n.X * m.Z, n.X * m.Y - n.Y * m.X);
            }
        }

        // best stays +∞ if no axis was tested, for example when neither solid has planes.
        return best;
    }

    /// <summary>
    /// Penetration2D is the same overlap test in the plane, using the edge normals of both
    /// polygons. It is reached only for Zp pairs.
    /// </summary>
    private static double Penetration2D(CadVector2[] p, CadVector2[] q)
    {
        var best = double.PositiveInfinity;
        foreach (var poly in new[] { p, q })
        {
            for (int i = 0; i < poly.Length; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Length];
                // (dy, −dx) is perpendicular to the edge. Its sign does not matter because the
                // interval overlap is symmetric.
                var nx = b.Y - a.Y;
                var ny = a.X - b.X;
                var l = Math.Sqrt((nx * nx) + (ny * ny));
                if (l < 1e-12)
                {
                    continue;
                }

                nx /= l;
                ny /= l;
                var amin = double.PositiveInfinity;
                var amax = double.NegativeInfinity;
                var bmin = double.PositiveInfinity;
                var bmax = double.NegativeInfinity;
                foreach (var t in p)
                {
                    var pr = (t.X * nx) + (t.Y * ny);
                    if (pr < amin)
                    {
                        amin = pr;
                    }

                    if (pr > amax)
                    {
                        amax = pr;
                    }
                }

                foreach (var t in q)
                {
                    var pr = (t.X * nx) + (t.Y * ny);
                    if (pr < bmin)
                    {
                        bmin = pr;
                    }

                    if (pr > bmax)
                    {
                        bmax = pr;
                    }
                }

                var o = Math.Min(amax, bmax) - Math.Max(amin, bmin);
                if (o < best)
                {
                    best = o;
                }

                // Once best is negative a separating axis has been found, so it returns the first
                // gap seen, not necessarily the largest.
                if (best < 0)
                {
                    return best;
                }
            }
        }

        return best;
    }

    /// <summary>先比包围盒:盒间有间隙时返回负的间隙,否则返回 Penetration 的结果。</summary>
    public static double Hit(SpongeRackSolid a, SpongeRackSolid b)
    {
        var ba = a.Bounds;
        var bb = b.Bounds;
        // gap is the largest box separation over x, y and z. For example, a x∈[0,1] and b x∈[3,4]
        // give 3−1=2.
        var gap = Math.Max(
            Math.Max(Math.Max(bb[0] - ba[1], ba[0] - bb[1]), Math.Max(bb[2] - ba[3], ba[2] - bb[3])),
            Math.Max(bb[4] - ba[5], ba[4] - bb[5]));
        // A positive gap is returned as −gap. Boxes that touch or overlap go on to the full
        // Penetration test.
        return gap > 0 ? -gap : Penetration(a, b);
    }

    /// <summary>对象集合的 (minx,maxx,miny,maxy,minz,maxz)。</summary>
    public static double[] BoundsOf(IEnumerable<SpongeRackSolid> solids)
    {
        // Same sentinels as Bounds, so an empty collection returns min greater than max on every
        // axis.
        var b = new[] { 1e9, -1e9, 1e9, -1e9, 1e9, -1e9 };
        foreach (var s in solids)
        {
            foreach (var q in s.Vertices)
            {
                b[0] = Math.Min(b[0], q.X);
                b[1] = Math.Max(b[1], q.X);
                b[2] = Math.Min(b[2], q.Y);
                b[3] = Math.Max(b[3], q.Y);
                b[4] = Math.Min(b[4], q.Z);
                b[5] = Math.Max(b[5], q.Z);
            }
        }

        return b;
    }
}
