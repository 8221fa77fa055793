using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// 轴承座的平面截面几何:
/// 圆、圆孔、矩形、圆角矩形、六角、与根圆角扇形, 均以 Clipper2 `Paths64` 区域返回,
/// 供后续集合交/并/差使用。
/// 所有区域都按 FillRule.NonZero 构造。
/// </summary>
public static class BearingHousingCurves
{
    /// <summary>
    /// 曲线默认容差 (mm)。
    /// </summary>
    public const double ArcTol = 0.01;

    /// <summary>
    /// 直线段默认容差 (mm)。
    /// </summary>
    public const double SegTol = 0.005;

    /// <summary>
    /// 这个半径以下就不再划弧。
    /// </summary>
    public const double ZeroRadius = 1e-9;

    /// <summary>
    /// 拓扑量的越界容差。
    /// </summary>
    public const double OverTolerance = 1e-9;

    /// <summary>
    /// 半径 radius 的圆在给定容差下离散所需的段数,
    /// 由 <see cref="BearingHousingMechanics.CircleSegments"/> 计算。
    /// </summary>
    public static int Segments(double radius, double tolerance)
    {
        return BearingHousingMechanics.CircleSegments(radius, tolerance);
    }

    /// <summary>
    /// 圆弧等分点: 圆心 (cx,cy) 半径 r 上等分的 n 点, 从 x 轴正方向开始按逆时针排列, 无重点。
    /// cx,cy,r 必须是有限数, r 不得为负; n 必须 ≥ 3。
    /// </summary>
    public static IReadOnlyList<CookieCutterPoint> CircleRing(double cx, double cy, double r, int n)
    {
        if (!double.IsFinite(cx) || !double.IsFinite(cy))
        {
            throw new ArgumentOutOfRangeException(nameof(cx), "圆心必须是有限值。");
        }

        if (!double.IsFinite(r) || r < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(r), "圆半径必须是有限的非负值。");
        }

        if (n < 3)
        {
            throw new ArgumentOutOfRangeException(nameof(n), "圆的段数至少为 3。");
        }

        var pts = new CookieCutterPoint[n];
        for (var k = 0; k < n; k++)
        {
            // 四个象限方向精确落在坐标轴上 (见 Direction)。
            var (ux, uy) = Direction(k, n);
            pts[k] = new(cx + (r * ux), cy + (r * uy));
        }
        return Array.AsReadOnly(pts);
    }

    /// <summary>
    /// 第 k 段圆弧的等分方向。n 是 4 的倍数时, 落在坐标轴上的点取精确的轴方向;
    /// 其余点用 Cos/Sin 计算。
    /// </summary>
    public static (double x, double y) Direction(int k, int n)
    {
        // Returning exact unit axes avoids Cos/Sin residue, such as Cos(π/2) ≈ 6e-17. For n = 8, k
        // = 2 gives exactly (0, 1), so rings on an axis-aligned centre share exact coordinates.
        if (n % 4 == 0 && k % (n / 4) == 0)
        {
            return (k / (n / 4) % 4) switch
            {
                0 => (1.0, 0.0),
                1 => (0.0, 1.0),
                2 => (-1.0, 0.0),
                _ => (0.0, -1.0),
            };
        }

        // Directions are evenly spaced from +x, counter-clockwise. For n = 6 and k = 1 the angle
        // is π/3.
        var ang = 2.0 * double.Pi * k / n;
        return (Math.Cos(ang), Math.Sin(ang));
    }

    /// <summary>
    /// 圆盘区域: 圆心 (cx,cy) 半径 r, 以 n 段离散。半径不大于 <see cref="ZeroRadius"/> 时为空。
    /// </summary>
    public static Paths64 Disk(double cx, double cy, double r, int n)
    {
        // The ring is built before the radius test, so bad input still throws even when the result
        // would be empty.
        var ring = CircleRing(cx, cy, r, n);
        // A radius at or below ZeroRadius yields no region rather than a degenerate polygon.
        return r <= ZeroRadius
            ? []
            : CookieCutterPlanar.Region([ring], FillRule.NonZero);
    }

    /// <summary>
    /// 圆孔区域: 按 <see cref="ArcTol"/> 离散的圆盘。
    /// </summary>
    public static Paths64 Hole(double cx, double cy, double r) => Disk(cx, cy, r, Segments(r, ArcTol));

    /// <summary>
    /// 轴对齐矩形区域: 两角 (x0,y0) ~ (x1,y1)。宽或高不为正时为空。
    /// </summary>
    public static Paths64 Rect(double x0, double x1, double y0, double y1)
    {
        if (!double.IsFinite(x0) || !double.IsFinite(x1) || !double.IsFinite(y0) || !double.IsFinite(y1))
        {
            throw new ArgumentOutOfRangeException(nameof(x0), "矩形边界必须是有限值。");
        }

        CookieCutterPoint[] mm =
        [
            new(x0, y0),
            new(x1, y0),
            new(x1, y1),
            new(x0, y1),
        ];
        // The corner list is always built, but it is only used when both width and height are
        // positive.
        return (x1 <= x0) || (y1 <= y0)
            ? []
            : CookieCutterPlanar.Region([mm], FillRule.NonZero);
    }

    /// <summary>
    /// 圆角矩形: 中心 (cx,cy)、全宽 w、全高 h、圆角半径 rc。
    /// rc 超过短边一半时不截小, 抛 ArgumentOutOfRangeException;
    /// rc 不大于 <see cref="ZeroRadius"/> 时退化为矩形。
    /// 每角 max(2, ceil(Segments(rc,tolerance)/4)) 段, 相邻角的重合点只保留一个。
    /// </summary>
    public static Paths64 RoundedRect(double cx, double cy, double w, double h, double rc, double tolerance = ArcTol)
    {
        if (!(double.IsFinite(w) && double.IsFinite(h) && w > 0 && h > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(w), "圆角矩形的宽与高必须是有限正值。");
        }

        if (!double.IsFinite(rc) || rc < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rc), "圆角半径必须是有限的非负值。");
        }

        // ZeroRadius slack lets rc equal half the short side despite floating-point rounding.
        if (rc > (Math.Min(w, h) / 2.0) + ZeroRadius)
        {
            throw new ArgumentOutOfRangeException(
                nameof(rc), rc, "圆角半径超过短边一半：保留原输入，不截小（flRcOver）。");
        }

        if (rc <= ZeroRadius)
        {
            return Rect(cx - (w / 2.0), cx + (w / 2.0), cy - (h / 2.0), cy + (h / 2.0));
        }

        // Each corner gets a quarter of a full circle's segment count, with at least 2 so a corner
        // is never a single chord.
        var per = Math.Max(2, (int)Math.Ceiling(Segments(rc, tolerance) / 4.0));
        (double ox, double oy, int start)[] corners =
        [
            (cx + (w / 2.0) - rc, cy + (h / 2.0) - rc, 0),
            (cx - (w / 2.0) + rc, cy + (h / 2.0) - rc, 1),
            (cx - (w / 2.0) + rc, cy - (h / 2.0) + rc, 2),
            (cx + (w / 2.0) - rc, cy - (h / 2.0) + rc, 3),
        ];
        var mm = new List<CookieCutterPoint>();
        foreach (var (ox, oy, start) in corners)
        {
            for (var j = 0; j <= per; j++)
            {
                // Corner `start` covers indices start·per through (start+1)·per of a 4·per ring.
                // It is therefore exactly one quarter arc, and its ends hit the axis directions
                // exactly.
                var (dx, dy) = Direction((start * per) + j, 4 * per);
                var p = new CookieCutterPoint(ox + (rc * dx), oy + (rc * dy));
                // Consecutive corners share an endpoint when a straight side has zero length, for
                // example h = 4 and rc = 2. Near-duplicates are dropped here.
                if (mm.Count == 0 || (Math.Abs(p.X - mm[^1].X) + Math.Abs(p.Y - mm[^1].Y)) > ZeroRadius)
                {
                    mm.Add(p);
                }
            }
        }

        if (mm.Count > 2)
        {
            // The last point can coincide with the first (again when rc equals half the side). The
            // ring closes implicitly, so that duplicate is removed.
            if ((Math.Abs(mm[0].X - mm[^1].X) + Math.Abs(mm[0].Y - mm[^1].Y)) <= ZeroRadius)
            {
                mm.RemoveAt(mm.Count - 1);
            }
        }

        return CookieCutterPlanar.Region([mm], FillRule.NonZero);
    }

    /// <summary>
    /// 正六角区域: 中心 (cx,cy)、对边宽 af、可选起始角 rotation。
    /// </summary>
    public static Paths64 Hexagon(double cx, double cy, double af, double rotation = 0.0)
    {
        if (!(double.IsFinite(af) && af > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(af), "六角对边必须是有限正值。");
        }

        // This is the circumradius from across-flats: af = 10 gives r ≈ 5.774.
        var r = af / Math.Sqrt(3.0);
        var mm = new CookieCutterPoint[6];
        for (var k = 0; k < 6; k++)
        {
            // The π/6 offset puts vertices at 30°, 90° and so on. With rotation 0 the flats face
            // ±x, so the extent along x equals af.
            double a = rotation + (Math.PI / 6.0) + (k * Math.PI / 3.0);
            mm[k] = new(cx + (r * Math.Cos(a)), cy + (r * Math.Sin(a)));
        }

        return CookieCutterPlanar.Region([mm], FillRule.NonZero);
    }

    /// <summary>
    /// 根圆角: 直角在 (x0,z0)、半径 r 的四分之一圆角扇形补角;
    /// mirror=false 向 +x 方向, mirror=true 向 -x 方向。r 不大于 <see cref="ZeroRadius"/> 时为空。
    /// </summary>
    public static Paths64 RootFillet(double x0, double z0, double r, bool mirror)
    {
        if (!double.IsFinite(x0) || !double.IsFinite(z0) || !double.IsFinite(r) || r < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(r), "根圆角半径必须是有限的非负值。");
        }

        if (r <= ZeroRadius)
        {
            return new();
        }

        // The fillet uses at least 4 segments, based on a quarter of the full-circle count.
        var n = Math.Max(4, (int)Math.Ceiling(Segments(r, ArcTol) / 4.0));
        // Mirroring flips only x, which reverses the winding. NonZero fills both orientations.
        var s = mirror ? -1.0 : 1.0;
        var mm = new List<CookieCutterPoint>
        {
            new(x0, z0),
            new(x0 + (s * r), z0),
        };
        // The arc centre is (x0 + s·r, z0 + r). The angle runs from 3π/2 toward π, so the arc
        // bulges toward the corner. The endpoints k = 0 and k = n are added explicitly, so only
        // interior points are generated here.
        for (var k = 1; k < n; k++)
        {
            var a = (3.0 * Math.PI / 2.0) - (Math.PI / 2.0 * k / n);
            mm.Add(new CookieCutterPoint(x0 + s * (r + (r * Math.Cos(a))), z0 + r + (r * Math.Sin(a))));
        }

        // At angle π the arc ends at (x0, z0 + r). The region is the wedge between the right-angle
        // corner and the arc.
        mm.Add(new(x0, z0 + r));
        return CookieCutterPlanar.Region([mm], FillRule.NonZero);
    }
}
