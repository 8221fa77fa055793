/*
 * Models collision solids of two forms: a prism, which sweeps a 2D polygon along one axis from A0
 * to A1, or an oriented box (Kind Ob) given by Center, Half and BoxAxes. For a prism, Kind picks
 * the sweep axis and how the polygon's X and Y map into 3D. Instances come only from Prism,
 * AxisBox and OrientedBox, and Move returns a translated copy. Vertices, Axes and Bounds are
 * computed on first read and cached. Penetration runs a separating-axis test on those vertices and
 * axes, and Hit puts a bounding-box gap check in front of it. Contains tests single points.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// 耳机支架模板使用的几何体。
///
/// - Prism: 截面多边形沿一条轴伸出一段 (A0..A1)。Polygon 顶点为 2D 坐标 (按轴族约定)，
///   Kind 指明伸出轴与截面的 3D 映射。
/// - Box: 任意姿态的长方体。
/// </summary>
public sealed class HeadphoneStandSolid
{
    /// <summary>
    /// These fields are filled on the first read of Vertices, Axes and Bounds and reused afterward.
    /// </summary>
    private CadVector3[]? _vertices;
    private (CadVector3[] X, CadVector3[] Y)? _axes;
    private double[]? _bounds;

    /// <summary>
    /// Prism kinds use Polygon, A0 and A1 and leave Center, Half and BoxAxes default or empty. Ob
    /// does the reverse.
    /// </summary>
    private HeadphoneStandSolid(
        HeadphoneStandSolidKind kind,
        CadVector2[] polygon,
        double a0,
        double a1,
        CadVector3 center,
        CadVector3 half,
        CadVector3[] axes)
    {
        Kind = kind;
        Polygon = polygon;
        A0 = a0;
        A1 = a1;
        Center = center;
        Half = half;
        BoxAxes = axes;
    }

    public HeadphoneStandSolidKind Kind { get; }

    public CadVector2[] Polygon { get; }

    public double A0 { get; }

    public double A1 { get; }

    public CadVector3 Center { get; }

    public CadVector3 Half { get; }

    public CadVector3[] BoxAxes { get; }

    /// <summary>
    /// Copies the polygon into a new array. Ob is rejected because it has no polygon to sweep.
    /// </summary>
    public static HeadphoneStandSolid Prism(
        HeadphoneStandSolidKind kind,
        IReadOnlyList<CadVector2> polygon,
        double a0,
        double a1) =>
        kind == HeadphoneStandSolidKind.Ob
            ? throw new ArgumentException("长方体请用 Box。", nameof(kind))
            : new HeadphoneStandSolid(
                kind,
                polygon.ToArray(),
                a0,
                a1,
                default,
                default,
                Array.Empty<CadVector3>());

    /// <summary>轴对齐长方体，按 Z 向棱柱构造，不经过 8 顶点 OBB 分离轴。</summary>
    public static HeadphoneStandSolid AxisBox(
        double x0,
        double x1,
        double y0,
        double y1,
        double z0,
        double z1) =>
        new(
            HeadphoneStandSolidKind.Zp,
            [
                new CadVector2(x0, y0),
                new CadVector2(x1, y0),
                new CadVector2(x1, y1),
                new CadVector2(x0, y1),
            ],
            z0,
            z1,
            default,
            default,
            Array.Empty<CadVector3>());

    /// <summary>
    /// The axes are stored as given and are not normalized. Vertices scales each one by its Half
    /// component, so an axis's length stretches the box along it.
    /// </summary>
    public static HeadphoneStandSolid OrientedBox(
        CadVector3 center,
        CadVector3 half,
        CadVector3 axis0,
        CadVector3 axis1,
        CadVector3 axis2) =>
        new(
            HeadphoneStandSolidKind.Ob,
            Array.Empty<CadVector2>(),
            0,
            0,
            center,
            half,
            new[] { axis0, axis1, axis2 });

    public HeadphoneStandSolid Move(double dx, double dy, double dz)
    {
        // A zero move returns the same instance along with its caches. Any other move builds a new
        // instance whose caches are empty.
        if (dx == 0 && dy == 0 && dz == 0)
        {
            return this;
        }

        switch (Kind)
        {
            // Offsets follow the same mapping as Map. For Xp, the polygon's X carries world Y and
            // its Y carries world Z, while dx shifts the sweep range.
            case HeadphoneStandSolidKind.Xp:
                return new HeadphoneStandSolid(
                    Kind,
                    Polygon.Select(q => new CadVector2(q.X + dy, q.Y + dz)).ToArray(),
                    A0 + dx,
                    A1 + dx,
                    default,
                    default,
                    Array.Empty<CadVector3>());
            case HeadphoneStandSolidKind.Yp:
                return new HeadphoneStandSolid(
                    Kind,
                    Polygon.Select(q => new CadVector2(q.X + dx, q.Y + dz)).ToArray(),
                    A0 + dy,
                    A1 + dy,
                    default,
                    default,
                    Array.Empty<CadVector3>());
            case HeadphoneStandSolidKind.Zp:
                return new HeadphoneStandSolid(
                    Kind,
                    Polygon.Select(q => new CadVector2(q.X + dx, q.Y + dy)).ToArray(),
                    A0 + dz,
                    A1 + dz,
                    default,
                    default,
                    Array.Empty<CadVector3>());
            // For Ob only the center moves; Half and BoxAxes are shared with the original.
            default:
                return new HeadphoneStandSolid(
                    Kind,
                    Array.Empty<CadVector2>(),
                    0,
                    0,
                    new CadVector3(Center.X + dx, Center.Y + dy, Center.Z + dz),
                    Half,
                    BoxAxes);
        }
    }

    public HeadphoneStandSolid Move(CadVector3 d) => Move(d.X, d.Y, d.Z);

    public CadVector3[] Vertices
    {
        get
        {
            if (_vertices is not null)
            {
                return _vertices;
            }

            CadVector3[] result;
            // Each box corner is the center plus or minus Half times each axis. sz varies fastest,
            // so idx = 4·(sx>0) + 2·(sy>0) + (sz>0).
            if (Kind == HeadphoneStandSolidKind.Ob)
            {
                result = new CadVector3[8];
                var idx = 0;
                foreach (var sx in new[] { -1, 1 })
                {
                    foreach (var sy in new[] { -1, 1 })
                    {
                        foreach (var sz in new[] { -1, 1 })
                        {
                            var ax0 = BoxAxes[0];
                            var ax1 = BoxAxes[1];
                            var ax2 = BoxAxes[2];
                            result[idx++] = new CadVector3(
                                Center.X + sx * Half.X * ax0.X + sy * Half.Y * ax1.X + sz * Half.Z * ax2.X,
                                Center.Y + sx * Half.X * ax0.Y + sy * Half.Y * ax1.Y + sz * Half.Z * ax2.Y,
                                Center.Z + sx * Half.X * ax0.Z + sy * Half.Y * ax1.Z + sz * Half.Z * ax2.Z);
                        }
                    }
                }
            }
            else
            {
                // Indices 0..n-1 hold the polygon at A0, and n..2n-1 hold the same vertices at A1.
                var n = Polygon.Length;
                result = new CadVector3[2 * n];
                for (var i = 0; i < n; i++)
                {
                    result[i] = Map(Polygon[i], A0);
                    result[n + i] = Map(Polygon[i], A1);
                }
            }

            return _vertices = result;
        }
    }

    /// <summary>
    /// Places a on the sweep axis. Zp falls into the default branch.
    /// </summary>
    private CadVector3 Map(CadVector2 q, double a) =>
        Kind switch
        {
            HeadphoneStandSolidKind.Xp => new CadVector3(a, q.X, q.Y),
            HeadphoneStandSolidKind.Yp => new CadVector3(q.X, a, q.Y),
            _ => new CadVector3(q.X, q.Y, a),
        };

    /// <summary>分离轴: OBB = 自身 3 轴; 棱柱 = 截面边法向 / 边方向 (映射到 3D) + 伸出轴。</summary>
    public (CadVector3[] X, CadVector3[] Y) Axes
    {
        get
        {
            if (_axes is not null)
            {
                return _axes.Value;
            }

            // A box's face normals are also its edge directions, so both lists are BoxAxes.
            if (Kind == HeadphoneStandSolidKind.Ob)
            {
                return (_axes = (BoxAxes, BoxAxes)).Value;
            }

            var xs = new List<CadVector3>(Polygon.Length + 1);
            var ys = new List<CadVector3>(Polygon.Length + 1);
            for (var i = 0; i < Polygon.Length; i++)
            {
                var p = Polygon[i];
                var q = Polygon[(i + 1) % Polygon.Length];
                var ex = q.X - p.X;
                var ey = q.Y - p.Y;
                // Edges shorter than 1e-12 contribute no axis, which keeps zero vectors out of
                // both lists.
                if (Math.Sqrt(ex * ex + ey * ey) < 1e-12)
                {
                    continue;
                }

                // X gets the in-plane edge normal (ey, -ex) and Y gets the edge direction (ex,
                // ey), both placed in the plane across the sweep axis. Each list then ends with
                // the sweep axis, so n usable edges give n + 1 entries.
                switch (Kind)
                {
                    case HeadphoneStandSolidKind.Xp:
                        xs.Add(new CadVector3(0, ey, -ex));
                        ys.Add(new CadVector3(0, ex, ey));
                        break;
                    case HeadphoneStandSolidKind.Yp:
                        xs.Add(new CadVector3(ey, 0, -ex));
                        ys.Add(new CadVector3(ex, 0, ey));
                        break;
                    default:
                        xs.Add(new CadVector3(ey, -ex, 0));
                        ys.Add(new CadVector3(ex, ey, 0));
                        break;
                }
            }

            var sweep = Kind switch
            {
                HeadphoneStandSolidKind.Xp => new CadVector3(1, 0, 0),
                HeadphoneStandSolidKind.Yp => new CadVector3(0, 1, 0),
                _ => new CadVector3(0, 0, 1),
            };
            xs.Add(sweep);
            ys.Add(sweep);
            return (_axes = (xs.ToArray(), ys.ToArray())).Value;
        }
    }

    public double[] Bounds
    {
        get
        {
            if (_bounds is not null)
            {
                return _bounds;
            }

            // The layout is [minX,maxX,minY,maxY,minZ,maxZ], seeded with ±1e9.
            var b = new[] { 1e9, -1e9, 1e9, -1e9, 1e9, -1e9 };
            foreach (var v in Vertices)
            {
                b[0] = Math.Min(b[0], v.X);
                b[1] = Math.Max(b[1], v.X);
                b[2] = Math.Min(b[2], v.Y);
                b[3] = Math.Max(b[3], v.Y);
                b[4] = Math.Min(b[4], v.Z);
                b[5] = Math.Max(b[5], v.Z);
            }

            return _bounds = b;
        }
    }

    /// <summary>
    /// True only if no vertex coordinate is NaN or infinite.
    /// </summary>
    public bool IsFinite => Vertices.All(v => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z));

    public bool Contains(CadVector3 w)
    {
        // Comparisons are strict, so points on end caps, box faces or prism side walls count as
        // outside. The prism branches apply Inside to the two coordinates that Map takes from the
        // polygon.
        return Kind switch
        {
            HeadphoneStandSolidKind.Xp =>
                w.X > A0 && w.X < A1
                && HeadphoneStandPlanar.Inside(new CadVector2(w.Y, w.Z), Polygon),
            HeadphoneStandSolidKind.Yp =>
                w.Y > A0 && w.Y < A1
                && HeadphoneStandPlanar.Inside(new CadVector2(w.X, w.Z), Polygon),
            HeadphoneStandSolidKind.Zp =>
                w.Z > A0 && w.Z < A1
                && HeadphoneStandPlanar.Inside(new CadVector2(w.X, w.Y), Polygon),
            _ => WithinSlab(w, 0) && WithinSlab(w, 1) && WithinSlab(w, 2),
        };
    }

    private bool WithinSlab(CadVector3 w, int i)
    {
        var axis = BoxAxes[i];
        var half = i == 0 ? Half.X : i == 1 ? Half.Y : Half.Z;
        var len2 = axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z;
        // t is the dot product with the unnormalized axis. A corner at Half along an axis of
        // length L gives t = Half·L², so comparing against half·len2 matches the extent used by
        // Vertices without a square root.
        var t = (w.X - Center.X) * axis.X + (w.Y - Center.Y) * axis.Y + (w.Z - Center.Z) * axis.Z;
        return Math.Abs(t) < half * len2;
    }

    /// <summary>各分离轴上投影重叠量的最小值。正值为凸体重叠 (离 0 越近越接近触碰)。</summary>
    public static double Penetration(HeadphoneStandSolid a, HeadphoneStandSolid b)
    {
        var va = a.Vertices;
        var vb = b.Vertices;
        var (ax, ay) = a.Axes;
        var (bx, by) = b.Axes;
        double best = double.PositiveInfinity;
        // Projects both vertex sets onto one normalized axis and keeps the smallest overlap seen.
        // Near-zero axes, such as the cross product of parallel edges, are skipped.
        void Test(CadVector3 axis)
        {
            var l = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z);
            if (l < 1e-9)
            {
                return;
            }

            var ax0 = axis.X / l;
            var ay0 = axis.Y / l;
            var az = axis.Z / l;
            var amin = double.PositiveInfinity;
            var amax = double.NegativeInfinity;
            var bmin = double.PositiveInfinity;
            var bmax = double.NegativeInfinity;
            foreach (var v in va)
            {
                var p = v.X * ax0 + v.Y * ay0 + v.Z * az;
                if (p < amin)
                {
                    amin = p;
                }

                if (p > amax)
                {
                    amax = p;
                }
            }

            foreach (var v in vb)
            {
                var p = v.X * ax0 + v.Y * ay0 + v.Z * az;
                if (p < bmin)
                {
                    bmin = p;
                }

                if (p > bmax)
                {
                    bmax = p;
                }
            }

            // If a projects to [0,2] and b to [1,5], the overlap is 1. If b projects to [3,5], the
            // result is -1, meaning a gap of 1 on that axis.
            var overlap = Math.Min(amax, bmax) - Math.Max(amin, bmin);
            if (overlap < best)
            {
                best = overlap;
            }
        }

        // Tests the face normals of both solids first, then every cross product of an edge
        // direction of a with one of b.
        foreach (var axis in ax)
        {
            Test(axis);
        }

        foreach (var axis in bx)
        {
            Test(axis);
        }

        foreach (var p in ay)
        {
            foreach (var q in by)
            {
                Test(new CadVector3(
                    p.Y * q.Z - p.Z * q.Y,
                    p.Z * q.X - p.X * q.Z,
                    p.X * q.Y - p.Y * q.X));
            }
        }

        // Returns +∞ if no axis was tested. Otherwise the result is positive only when every
        // tested axis overlaps, and a negative value means some axis separates the solids.
        return best;
    }

    /// <summary>
    /// 接触余量: 包围盒相离时为 -(各轴包围盒间隙中的最大值),
    /// 否则返回 Penetration 的重叠量。
    /// </summary>
    public static double Hit(HeadphoneStandSolid a, HeadphoneStandSolid b)
    {
        var ax = a.Bounds;
        var bx = b.Bounds;
        // d0 is the largest gap between the two boxes along X, Y or Z. With X ranges [0,1] and
        // [3,4], bx[0] - ax[1] = 2, so Hit returns -2 without calling Penetration.
        var d0 = Math.Max(
            Math.Max(
                Math.Max(bx[0] - ax[1], ax[0] - bx[1]),
                Math.Max(bx[2] - ax[3], ax[2] - bx[3])),
            Math.Max(bx[4] - ax[5], ax[4] - bx[5]));
        return d0 > 0 ? -d0 : Penetration(a, b);
    }

    /// <summary>形状序列的轴对齐包围盒 [minX,maxX,minY,maxY,minZ,maxZ]。</summary>
    public static double[] BoundsOf(IEnumerable<HeadphoneStandSolid> solids)
    {
        // Uses the same layout and ±1e9 seeds as Bounds. An empty sequence returns the seeds, with
        // each min above its max.
        var b = new[] { 1e9, -1e9, 1e9, -1e9, 1e9, -1e9 };
        foreach (var s in solids)
        {
            foreach (var v in s.Vertices)
            {
                b[0] = Math.Min(b[0], v.X);
                b[1] = Math.Max(b[1], v.X);
                b[2] = Math.Min(b[2], v.Y);
                b[3] = Math.Max(b[3], v.Y);
                b[4] = Math.Min(b[4], v.Z);
                b[5] = Math.Max(b[5], v.Z);
            }
        }

        return b;
    }
}
