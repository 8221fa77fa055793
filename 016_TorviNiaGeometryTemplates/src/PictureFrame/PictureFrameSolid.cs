/*
 * Builds the triangle meshes for the picture frame's member roles (frame, back, keep, base) from
 * stacks of extruded 2D profiles. Each role method turns the dimension set into solid and cavity
 * prisms. Sweep inserts every mutual crossing point into all profile rings, cuts the height range
 * at each prism start and end, and in every slab subtracts the active cavities from the active
 * solids before PlanterSolid.Build joins the slabs. BuildMembers runs this for each member: it
 * reorients the mesh into print coordinates, applies the rule variant and the optional fixture
 * hook, checks the mesh and records the member with its use pose. It then derives the assembly
 * envelope from the posed vertices.
 */
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>
/// 相框各角色实体：由截面环拉伸成棱柱，分层布尔后扫掠成网格，并逐成员构建与检查。
/// </summary>
public static class PictureFrameSolid
{
    private const double Pi = Math.PI;

    /// <summary>边框外轮廓的圆角矩形（圆角折线，每个角 12 段）。</summary>
    internal static List<(double x, double y)> RoundRect(double hw, double hd, double r,
        double cx = 0, double cy = 0)
    {
        // The radius is clamped to [0, min(hw, hd)], so hw=50, hd=30, r=40 uses r=30. At r=0 each
        // corner's 13 points all fall on the sharp corner.
        r = Math.Max(0, Math.Min(r, Math.Min(hw, hd)));
        const int s = 12;
        var pts = new List<(double, double)>();
        // Corner centres run bottom-right, top-right, top-left, bottom-left, each with the start
        // angle of its 90° arc, so the outline is counter-clockwise. With 0..12 inclusive, each
        // arc gives 13 points and the straight sides are the gaps between arcs.
        foreach (var (qx, qy, a0) in new[]
        {
            (hw - r, -hd + r, -Pi / 2), (hw - r, hd - r, 0.0),
            (-hw + r, hd - r, Pi / 2), (-hw + r, -hd + r, Pi),
        })
        {
            for (int i = 0; i <= s; i++)
            {
                double a = a0 + i / (double)s * Pi / 2;
                pts.Add((cx + qx + r * Math.Cos(a), cy + qy + r * Math.Sin(a)));
            }
        }
        return PlanterPlanar.Clean(pts);
    }

    /// <summary>
    /// Converts absolute bounds to centre and half sizes, e.g. x0=-20, x1=40 gives hw=30 centred at
    /// 10.
    /// </summary>
    private static List<(double x, double y)> RR(double x0, double x1, double y0, double y1, double r)
        => RoundRect((x1 - x0) / 2, (y1 - y0) / 2, r, (x0 + x1) / 2, (y0 + y1) / 2);

    /// <summary>挖洞圆柱的圆轮廓（n 个轮廓点，按外接半径放大）。</summary>
    internal static List<(double x, double y)> Cavity(double cx, double cy, double r, int n = 96)
    {
        // Pushes the vertices out to r / cos(π/n) so every edge midpoint lies at r and the polygon
        // contains the full circle. For n=96 and r=5 the vertices sit at about 5.0027.
        double rr = r / Math.Cos(Pi / n);
        return Enumerable.Range(0, n)
            .Select(i => (cx + rr * Math.Cos(2 * Math.PI * i / n),
                cy + rr * Math.Sin(2 * Math.PI * i / n))).ToList();
    }

    /// <summary>条孔腰圆截面（一个半圆 + 直线 + 一个半圆）。</summary>
    internal static List<(double x, double y)> Stadium(double x, double ya, double yb, double r)
    {
        const int n = 48;
        double rr = r / Math.Cos(Pi / n);
        var pts = new List<(double, double)>();
        for (int i = 0; i <= n; i++)
        {
            // Angles π..2π place this arc below ya (−y side). The second arc uses 0..π above yb,
            // so the ring is counter-clockwise with ya as its lower end.
            double a = Pi + Pi * i / n;                                // ya 端半圆
            pts.Add((x + rr * Math.Cos(a), ya + rr * Math.Sin(a)));
        }
        for (int i = 0; i <= n; i++)
        {
            double a = Pi * i / n;                                     // yb 端半圆
            pts.Add((x + rr * Math.Cos(a), yb + rr * Math.Sin(a)));
        }
        return PlanterPlanar.Clean(pts);
    }

    /// <summary>
    /// Approximates a cylinder whose axis runs along y at (xc, zc) by n flat slabs stacked in z,
    /// each a y0..y1 rectangle extruded over its own z band.
    /// </summary>
    internal static IEnumerable<PictureFramePrism> Stairs(double xc, double zc, double r, double y0, double y1,
        int n = 8)
    {
        for (int k = 0; k < n; k++)
        {
            // Example r=4, n=8: the bands are 1 thick. k=0 spans zc−4..zc−3 and its nearest edge
            // zc−3 gives half width √7 ≈ 2.65. k=3 and k=4 both touch zc and get the full half
            // width 4.
            double z0 = zc - r + 2 * r * k / n;
            double z1 = zc - r + 2 * r * (k + 1) / n;
            double hh = z0 <= zc && z1 >= zc ? zc
                : Math.Abs(z0 - zc) < Math.Abs(z1 - zc) ? z0 : z1;     // 离中心最近的条带界面
            // Taking the band edge nearest the centre gives the widest chord within the band, so
            // each slab covers the circle's cross-section over its whole height.
            double hw = Math.Sqrt(Math.Max(0, r * r - (hh - zc) * (hh - zc)));  // 圆截面台阶半宽
            yield return new PictureFramePrism(new[]
            {
                PlanterPlanar.Rect(xc - hw, y0, xc + hw, y1),
            }, z0, z1);
        }
    }

    /// <summary>
    /// 照片窝槽的截面：底部两角倒圆的槽轮廓；需要时再加两个角部避让圆孔。
    /// </summary>
    private static IEnumerable<IReadOnlyList<IReadOnlyList<(double, double)>>> PocketRings(
        PictureFrameDims m, double top)
    {
        double x0 = -m.Sw / 2, x1 = m.Sw / 2, y0 = m.YP0;
        double yTop = top;
        // The corner radius is capped by Rc, half the slot width and half the slot height. A slot
        // whose top is below YP0 gets radius 0 and square corners.
        double cornerR = Math.Max(0, Math.Min(m.Rc, Math.Min(m.Sw / 2, (yTop - y0) / 2)));

        var outer = new List<(double, double)>();
        const int arc = 12;
        // Each bottom corner gets a 13-point quarter arc. A radius of 1e-9 or less falls back to
        // the two sharp corner points.
        if (cornerR > 1e-9)
        {
            // 左下角圆弧自 180° 扫到 270°。
            for (int i = 0; i <= arc; i++)
            {
                double a = Pi + Pi / 2 * i / arc;
                outer.Add((x0 + cornerR + cornerR * Math.Cos(a), y0 + cornerR + cornerR * Math.Sin(a)));
            }

            // 右下角圆弧自 270° 扫到 360°。
            for (int i = 0; i <= arc; i++)
            {
                double a = -Pi / 2 + Pi / 2 * i / arc;
                outer.Add((x1 - cornerR + cornerR * Math.Cos(a), y0 + cornerR + cornerR * Math.Sin(a)));
            }
        }
        else
        {
            outer.Add((x0, y0));
            outer.Add((x1, y0));
        }

        // The top edge at yTop closes the ring, which stays counter-clockwise.
        outer.Add((x1, yTop));
        outer.Add((x0, yTop));
        yield return new[] { PlanterPlanar.Clean(outer) };

        // The relief circles come out as separate ring sets, so FramePrisms gives each its own
        // cavity prism over the same height range as the pocket.
        if (!m.Rel)
            yield break;

        foreach (var pt in new[] { (x0, y0), (x1, y0) })
            yield return new[] { Cavity(pt.Item1, pt.Item2, m.Rr, 96) };
    }

    /// <summary>
    /// 钩眼轮廓：圆孔与条孔腰圆叠合。
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<(double, double)>> KeyholeRings(
        PictureFrameDims m, double kx)
    {
        // Both rings go into one prism, so Sweep unions them into a single keyhole outline.
        return new[]
        {
            Cavity(kx, m.Ky, m.De / 2, 96),
            Stadium(kx, m.Ky, m.Ky + m.Lk, m.Ws / 2),
        };
    }

    /// <summary>
    /// 相框包块：外框与两侧板条为实体；照片窗口、窝槽、台阶、嵌入颈、梯级座和钩眼为挖空腔体。
    /// fixture 可选地补一个测试用实体。
    /// </summary>
    internal static (List<PictureFramePrism> solids, List<PictureFramePrism> cavities) FramePrisms(
        PictureFrameDims m, PictureFrameTestFixture? fixture)
    {
        // yF lies 6 beyond the top edge at Ho/2, so every cavity that reaches yF breaks through
        // the top of the frame.
        double yF = m.Ho / 2 + 06;
        var outer = RoundRect(m.Wo / 2, m.Ho / 2, m.R);
        var solids = new List<PictureFramePrism>
        {
            new PictureFramePrism(new[] { outer }, 0, m.D, "frame"),
        };

        // 两侧板条，按外框轮廓裁切。
        foreach (int s in new[] { 1, -1 })
        {
            // The rail rectangles overshoot the outline by 1 on three sides. The Clip set next
            // makes the rounded outer profile their real edge.
            var panel = s > 0 ? PlanterPlanar.Rect(m.Xr0, -m.Ho / 2 - 1, m.Wo / 2 + 1, m.Ho / 2 + 1)
                : PlanterPlanar.Rect(-m.Wo / 2 - 1, -m.Ho / 2 - 1, -m.Xr0, m.Ho / 2 + 1);
            solids.Add(new PictureFramePrism(new[] { panel }, m.D, m.ZW, "rail")
            { Clip = new[] { outer } });
        }

        // 照片窗口贯穿，其后是照片窝槽与两级台阶。
        var cavities = new List<PictureFramePrism>
        {
            new PictureFramePrism(new[] { RR(m.Win.X0, m.Win.X1, m.Win.Y0, m.Win.Y1, m.Win.R) }, -1, m.Tf),
        };
        // The pocket outline and each relief circle become separate cavity prisms spanning
        // ZP0..ZC0.
        foreach (var rings in PocketRings(m, yF))
            cavities.Add(new PictureFramePrism(rings, m.ZP0, m.ZC0));
        // Two further steps follow: Cw wide over ZC0..ZR0, then Rw wide up to the full depth D.
        // Both are open at yF.
        cavities.Add(new PictureFramePrism(new[] { PlanterPlanar.Rect(-m.Cw / 2, m.YC0, m.Cw / 2, yF) }, m.ZC0, m.ZR0));
        cavities.Add(new PictureFramePrism(new[] { PlanterPlanar.Rect(-m.Rw / 2, m.YR0, m.Rw / 2, yF) }, m.ZR0, m.D));

        foreach (int s in new[] { 1, -1 })
        {
            // On each side the neck, a Nw×Nh rectangle centred at (±Xs, Yn), runs from ZN0 to
            // ZW+1, past the top of the rails at ZW.
            double yi = m.Yn;

            // 嵌入颈。
            cavities.Add(new PictureFramePrism(
                new[] { PlanterPlanar.Rect(s * m.Xs - m.Nw / 2, yi - m.Nh / 2, s * m.Xs + m.Nw / 2, yi + m.Nh / 2) },
                m.ZN0, m.ZW + 1));
            // The stair-stepped cylinder of diameter Hd on the same axis runs from YHb out through
            // the top at yF.
            foreach (var t in Stairs(s * m.Xs, m.Zs, m.Hd / 2, m.YHb, yF, 8))
                cavities.Add(t);
            // Keyholes are cut only when the frame is not a desk model.
            if (!m.Desk)
            {
                double kx = s * m.Kx;

                // 钩眼：圆孔 ∪ 条孔，其下再挖一段较宽的条孔。
                cavities.Add(new PictureFramePrism(KeyholeRings(m, kx),
                    m.ZW - m.Tl, m.ZW + 1));
                // A wider stadium of width Wp sits directly below the keyhole over Hp, so the
                // keyhole itself has a depth of Tl under the rail top.
                cavities.Add(new PictureFramePrism(new[] { Stadium(kx, m.Ky, m.Ky + m.Lk, m.Wp / 2) },
                    m.ZW - m.Tl - m.Hp, m.ZW - m.Tl));
            }
        }

        // The blob tuple is read as (x0, x1, y0, y1, w0, w1). It is the last solid, after the
        // frame and rails.
        if (fixture?.Blob is { } b)
            solids.Add(new PictureFramePrism(new[] { PlanterPlanar.Rect(b.Item1, b.Item3, b.Item2, b.Item4) }, b.Item5, b.Item6,
                "blob"));

        return (solids, cavities);
    }

    /// <summary>
    /// 背板与其上的承重肋。
    /// </summary>
    internal static List<PictureFramePrism> BackPrisms(PictureFrameDims m) => new(2)
    {
        new PictureFramePrism(
            new[] { PlanterPlanar.Rect(-m.Bw / 2, m.YC0, m.Bw / 2, m.YC0 + m.Bh) },
            0, m.Tb, "back"),
        new PictureFramePrism(
            new[] { PlanterPlanar.Rect(-m.Gw / 2, m.Gy, m.Gw / 2, m.Gy + m.Gh) },
            m.Tb, m.Tb + m.Gd, "rib"),
    };

    /// <summary>
    /// 压条与两级舌头；两侧挖出梯级座，可选再挖一段较宽的梯级。
    /// </summary>
    internal static (List<PictureFramePrism> Solids, List<PictureFramePrism> Cavities) KeepPrisms(
        PictureFrameDims m)
    {
        PictureFrameTongue f = m.Tongue;
        // The keep bar spans y from Ho/2 to YKt across the full width Wo. Both tongues reach from
        // f.Y0 up to Ho/2, each with its own half width and height range.
        var solids = new List<PictureFramePrism>
        {
            new PictureFramePrism(new[] { PlanterPlanar.Rect(-m.Wo / 2, m.Ho / 2, m.Wo / 2, m.YKt) }, 0, m.ZW, "keep"),
            new PictureFramePrism(new[] { PlanterPlanar.Rect(-f.A.X, f.Y0, f.A.X, m.Ho / 2) }, f.A.Z0, f.A.Z1, "tongue"),
            new PictureFramePrism(new[] { PlanterPlanar.Rect(-f.B.X, f.Y0, f.B.X, m.Ho / 2) }, f.B.Z0, f.B.Z1, "tongue"),
        };
        var cavities = new List<PictureFramePrism>();

        foreach (int side in new[] { 1, -1 })
        {
            double xs = side * m.Xs;
            // The cylinder cut overshoots the bar by 1 at both ends (Ho/2 − 1 and YKt + 1), so it
            // opens cleanly on both faces.
            cavities.AddRange(Stairs(xs, m.Zs, m.Hd / 2, m.Ho / 2 - 1, m.YKt + 1, 8));
            // When Cb is positive, a second cut of diameter Cd covers the last Cb before YKt.
            // Sweep unions it with the first cut.
            if (m.Cb > 1e-9)
                cavities.AddRange(Stairs(xs, m.Zs, m.Cd / 2, m.YKt - m.Cb, m.YKt + 1, 8));
        }

        return (solids, cavities);
    }

    /// <summary>
    /// 底座：整横条 ± Lb/2；挖出斜插槽，可选再在底面挖凹。
    /// </summary>
    internal static (List<PictureFramePrism> solids, List<PictureFramePrism> cavities) BasePrisms(
        PictureFrameDims m)
    {
        var solids = new List<PictureFramePrism>();
        var cavities = new List<PictureFramePrism>();
        // The base profile lies in the plane of (Yf..Yr, 0..Ztop) and is extruded symmetrically
        // over ±Lb/2. ToModel later turns that extrusion axis into X.
        solids.Add(new PictureFramePrism(
            new[] { PlanterPlanar.Rect(m.Yf, 0, m.Yr, m.Ztop) }, -m.Lb / 2, m.Lb / 2, "base"));

        // 插槽截面：沿支撑方向延伸到底座之外。
        double ysp = m.YS0 + m.L + 80.0;
        var band = new List<(double, double)>
        {
            m.ToW(m.YS0, m.ZSf), m.ToW(m.YS0, m.ZSr), m.ToW(ysp, m.ZSr), m.ToW(ysp, m.ZSf),
        };

        // The four corners are passed through PlanterPlanar.Ccw before the band becomes a prism of
        // length Ls.
        cavities.Add(new PictureFramePrism(new[] { PlanterPlanar.Ccw(band) }, -m.Ls / 2, m.Ls / 2));

        // The recess is inset Fw from both profile ends. It starts at −1 below the bottom face and
        // runs 1 past both extrusion ends, so it forms a channel along the whole base.
        if (m.Recess > 0)
            cavities.Add(new PictureFramePrism(
                new[] { PlanterPlanar.Rect(m.Yf + m.Fw, -1, m.Yr - m.Fw, m.Recess) },
                -m.Lb / 2 - 1, m.Lb / 2 + 1));
        return (solids, cavities);
    }

    /// <summary>
    /// 扫掠：先把各环之间的横穿交点插进顶点环，再按棱柱起止高度分层，
    /// 每层取实体并集减去腔体并集，最后拼成实体。
    /// </summary>
    internal static PlanterSolid Sweep(IReadOnlyList<PictureFramePrism> solids,
        IReadOnlyList<PictureFramePrism> cavities, CancellationToken token = default)
    {
        // Solids come first in all, so an index below solids.Count is a solid and any higher index
        // is a cavity.
        var all = solids.Concat(cavities).ToList();
        var paths = all.Select(y =>
            y.Rings.Concat(y.Clip ?? Array.Empty<IReadOnlyList<(double, double)>>())
                .Select(PlanterPlanar.Path).ToList()).ToList();

        // 每个棱柱自有环数；其后的路径是裁切环。
        var ringCount = all.Select(y => y.Rings.Count).ToList();

        // Every ring of every prism becomes one (prism, ring) entry, clip rings included, so each
        // pair of rings is compared below.
        var segs = new List<(int p, int i)>();
        for (int p = 0; p < paths.Count; p++)
            for (int i = 0; i < paths[p].Count; i++)
                segs.Add((p, i));
        // Pairs are handled in order and paths is updated in place, so points inserted by earlier
        // pairs are part of the ring when later pairs test it.
        for (int sa = 0; sa < segs.Count; sa++)
            for (int sb = sa + 1; sb < segs.Count; sb++)
            {
                token.ThrowIfCancellationRequested();

                var (p, i) = segs[sa];
                var (q, j) = segs[sb];
                // Each crossing is inserted into both rings with identical integer coordinates.
                var (path, points) = InsertCrossings(paths[p][i], paths[q][j]);
                paths[p][i] = path;
                paths[q][j] = points;
            }

        // A solid's region is the non-zero union of its own rings. With a Clip set, that region is
        // then intersected with the clip rings stored after them.
        Paths64 SolidPaths(int n)
        {
            var u = Clipper.Union(new Paths64(paths[n].Take(ringCount[n])), FillRule.NonZero);
            return all[n].Clip != null
                ? Clipper.Intersect(u, new Paths64(paths[n].Skip(ringCount[n])), FillRule.NonZero)
                : u;
        }

        // 按各棱柱的起止高度分层。
        var sorted = all.SelectMany(y => new double[] { y.W0, y.W1 }).OrderBy(w => w).ToList();
        // Start and end heights closer than 1e-9 collapse into one level, so near-equal values
        // create no sliver layers.
        var z = new List<double>();
        foreach (double level in sorted)
            if (z.Count == 0 || level - z[z.Count - 1] > 1e-9)
                z.Add(level);
        var layers = new List<PlanterLayer>();
        int solidCount = solids.Count;
        // Example: frame 0..10, rails 10..14, window −1..3 gives levels −1, 0, 3, 10, 14. The
        // −1..0 slab has no solid and is skipped, and 0..3 carries the window hole.
        for (int k = 0; k + 1 < z.Count; k++)
        {
            double zA = z[k], zB = z[k + 1], zm = (zA + zB) / 2;
            // A prism is active when the slab midpoint falls inside its range (inclusive). Testing
            // the midpoint keeps prisms that merely touch a level out of the neighbouring slab.
            var actS = Enumerable.Range(0, solidCount).Where(i => all[i].W0 <= zm && all[i].W1 >= zm).ToList();
            if (actS.Count == 0)
                continue;

            var act = Enumerable.Range(solidCount, all.Count - solidCount)
                .Where(i => all[i].W0 <= zm && all[i].W1 >= zm).ToList();
            // Overlapping solids merge through the union, and overlapping cavities are unioned
            // before one difference.
            var S = Clipper.Union(new Paths64(actS.SelectMany(i => SolidPaths(i))), FillRule.NonZero);
            var U = act.Count == 0 ? S
                : Clipper.Difference(S, Clipper.Union(new Paths64(act.SelectMany(i => paths[i])),
                    FillRule.NonZero), FillRule.NonZero);
            // A slab that the cavities remove completely adds no layer.
            if (U.Count == 0)
                continue;

            // The layer takes the first non-empty tag among its active solids in list order, or ""
            // if there is none.
            string tag = actS.Select(y => solids[y].Tag).FirstOrDefault(y => y.Length > 0) ?? "";
            layers.Add(PlanterLayer.Prism(tag, tag, zA, zB, U));
        }

        return PlanterSolid.Build(layers, token);
    }

    /// <summary>两个闭合整数环在边段内部的横穿交点插入两环。</summary>
    private static (Path64, Path64) InsertCrossings(Path64 a, Path64 b)
    {
        // Both operands are widened to Int128 before subtracting, so the differences and products
        // of 64-bit coordinates cannot overflow.
        Int128 Cross(Point64 p, Point64 q, Point64 r)
            => ((Int128)q.X - p.X) * ((Int128)r.Y - p.Y) - ((Int128)q.Y - p.Y) * ((Int128)r.X - p.X);
        var (ax0, ax1, ay0, ay1) = Bb(a);
        var (bx0, bx1, by0, by1) = Bb(b);
        // If the whole-ring bounding boxes do not overlap, both rings are returned unchanged.
        if (ax1 < bx0 || bx1 < ax0 || ay1 < by0 || by1 < ay0)
            return (a, b);
        // Each array slot holds the insertions for the edge that starts at that vertex. A list is
        // created only when an edge gets its first point.
        var addA = new List<(double, Point64)>[a.Count];
        var addB = new List<(double, Point64)>[b.Count];
        for (int i = 0; i < a.Count; i++)
        {
            var p1 = a[i];
            var p2 = a[(i + 1) % a.Count];
            long a0 = Math.Min(p1.X, p2.X), a1 = Math.Max(p1.X, p2.X), n0 = Math.Min(p1.Y, p2.Y), n1 = Math.Max(p1.Y, p2.Y);
            // Edge i runs from a[i] to the next vertex, with the last edge wrapping to a[0]. It is
            // skipped when its box misses b's box.
            if (a1 < bx0 || bx1 < a0 || n1 < by0 || by1 < n0)
                continue;                                              // 外接盒早退
            for (int j = 0; j < b.Count; j++)
            {
                var p3 = b[j];
                var p4 = b[(j + 1) % b.Count];
                if (Math.Max(p3.X, p4.X) < a0 || a1 < Math.Min(p3.X, p4.X)
                    || Math.Max(p3.Y, p4.Y) < n0 || n1 < Math.Min(p3.Y, p4.Y))
                    continue;
                // Only strict sign-changing transverse crossings are inserted.
                var d1 = Cross(p1, p2, p3);
                var d2 = Cross(p1, p2, p4);
                var d3 = Cross(p3, p4, p1);
                var d4 = Cross(p3, p4, p2);
                // Both edges must strictly split each other's endpoints. Touching at an endpoint,
                // or collinear overlap, gives a zero cross product and is skipped.
                if (!((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) ||
                    !((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                    continue;

                // Example: A from (0,0) to (10,0) and B from (5,−5) to (5,5) give d1=−50, d2=50,
                // d3=50, d4=−50. Both parameters are 0.5, and the point (5,0) is computed from A's
                // parameter.
                var part = (double)d3 / ((double)d3 - (double)d4);    // 边 A 上的参数
                var phit = (double)d1 / ((double)d1 - (double)d2);    // 同一交点在边 B 上的参数
                var pnt = new Point64(
                    (long)Math.Round(p1.X + (p2.X - p1.X) * part),
                    (long)Math.Round(p1.Y + (p2.Y - p1.Y) * part));
                // After rounding, the point may land on an edge endpoint. It is then not added,
                // because that vertex already exists.
                if (pnt != p1 && pnt != p2)
                    (addA[i] ??= new List<(double, Point64)>()).Add((part, pnt));

                if (pnt != p3 && pnt != p4)
                    (addB[j] ??= new List<(double, Point64)>()).Add((phit, pnt));
            }
        }

        return (Ins(a, addA), Ins(b, addB));
    }

    /// <summary>整数环的外接盒（minX, maxX, minY, maxY）。</summary>
    internal static (long, long, long, long) Bb(Path64 p)
    {
        // Returned as (minX, maxX, minY, maxY) in the order the callers unpack.
        return (p.Min(q => q.X), p.Max(q => q.X), p.Min(q => q.Y), p.Max(q => q.Y));
    }

    /// <summary>把各边上的交点按参数顺序插到该边起点之后。</summary>
    internal static Path64 Ins(Path64 p, List<(double, Point64)>[] ins)
    {
        // With no insertions the original path instance is returned, not a copy.
        if (ins.All(x => x == null))
            return p;
        var o = new Path64(p.Count + 8);
        for (int i = 0; i < p.Count; i++)
        {
            o.Add(p[i]);
            var seg = ins[i];
            if (seg == null)
                continue;

            // Points are sorted by their edge parameter so they follow the edge direction. A point
            // equal to the one just added is dropped.
            foreach (var (_, q) in seg.OrderBy(x => x.Item1))
                if (o[o.Count - 1] != q)
                    o.Add(q);
        }

        return o;
    }

    /// <summary>按角色生成实体（back / keep / base，其余为相框）。</summary>
    internal static PlanterSolid BuildRole(PictureFrameDims m, string role,
        PictureFrameTestFixture? fixture, CancellationToken token = default)
    {
        // Only the frame role uses the fixture. Any role name other than back, keep or base builds
        // the frame.
        switch (role)
        {
            case "back":
                return Sweep(BackPrisms(m), Array.Empty<PictureFramePrism>(), token);
            case "keep":
                var (ks, kc) = KeepPrisms(m);
                return Sweep(ks, kc, token);
            case "base":
                var (bs, bc) = BasePrisms(m);
                return Sweep(bs, bc, token);
            default:
                var (fs, cv) = FramePrisms(m, fixture);
                return Sweep(fs, cv, token);
        }
    }

    /// <summary>
    /// 成员内部坐标转成打印坐标：base 循环换轴（z→X、x→Y、y→Z）；
    /// 其他角色交换 y/z，并翻转三角绕序，保证外表面朝外。
    /// </summary>
    internal static CadMeshData ToModel(CadMeshData mesh, bool baseMember)
    {
        // Base: (x, y, z) becomes (z, x, y), e.g. (1, 2, 3) → (3, 1, 2). A cyclic axis swap is a
        // rotation, so winding and indices stay as they are.
        if (baseMember)
            return new CadMeshData(mesh.Vertices
                .Select(v => v with
                {
                    Position = new CadVector3(v.Position.Z, v.Position.X, v.Position.Y),
                    Normal = new CadVector3(v.Normal.Z, v.Normal.X, v.Normal.Y),
                }).ToArray(), (int[])mesh.TriangleIndices.Clone());

        // The other roles swap y and z, e.g. (1, 2, 3) → (1, 3, 2). That mirror would turn faces
        // inward, so the last two indices of each triangle are swapped to compensate.
        var idx = (int[])mesh.TriangleIndices.Clone();
        for (int i = 0; i + 2 < idx.Length; i += 3)
            (idx[i + 1], idx[i + 2]) = (idx[i + 2], idx[i + 1]);

        return new CadMeshData(mesh.Vertices
            .Select(v => v with
            {
                Position = new CadVector3(v.Position.X, v.Position.Z, v.Position.Y),
                Normal = new CadVector3(v.Normal.X, v.Normal.Z, v.Normal.Y),
            }).ToArray(), idx);
    }

    /// <summary>
    /// 角色的使用姿态：base 不动；桌面款按倾角旋转并平移，其余竖直抬高半个外框高度。
    /// back 另沿 y 平移。
    /// </summary>
    public static CadRigidPose UsePose(PictureFrameDims m, string role)
    {
        ArgumentNullException.ThrowIfNull(m);
        // The base keeps its print coordinates in use.
        if (role == "base")
            return CadRigidPose.Identity;

        // Only the back is offset along y, by ZC0 + Ca/2. The other roles get 0.
        double yO = role == "back" ? m.ZC0 + m.Ca / 2 : 0.0;
        if (m.Desk)
        {
            // Desk frames are tilted about X using the sine ST and cosine CT, placed at (0, Yo,
            // Zo), and composed with the back's y offset.
            double s = m.ST, c = m.CT;
            return new CadRigidPose(new CadVector3(0, m.Yo, m.Zo),
                new CadVector3(1, 0, 0), new CadVector3(0, c, -s), new CadVector3(0, s, c))
                .Compose(new CadRigidPose(new CadVector3(0, yO, 0),
                    new CadVector3(1, 0, 0), new CadVector3(0, 1, 0), new CadVector3(0, 0, 1)));
        }

        // Wall frames are only translated: by the y offset, and by Ho/2 in z.
        return new CadRigidPose(new CadVector3(0, yO, m.Ho / 2.0),
            new CadVector3(1, 0, 0), new CadVector3(0, 1, 0), new CadVector3(0, 0, 1));
    }

    /// <summary>
    /// 逐成员构建：角色实体 → 打印坐标 → 规则变体 → 网格检查 → 指纹、包围盒、打印尺寸与使用姿态；
    /// 最后求装配包围盒并在超过 90 时提示。
    /// </summary>
    internal static void BuildMembers(PictureFrameModel model, int rule,
        PictureFrameEvaluator.Ctx c, CancellationToken token)
    {
        PictureFrameDims m = model.Dims;
        foreach (string mem in model.Members)
        {
            // Cancellation is checked once per member here, and during sweeping through the token
            // passed to BuildRole.
            token.ThrowIfCancellationRequested();
            var solid = BuildRole(m, mem, model.Fixture, token);
            var mesh = ToModel(solid.Mesh, mem == "base");
            // The rule variant and then the fixture hook both work on the print-coordinate mesh,
            // so the check, size and fingerprint see their result.
            mesh = PictureFrameGeometryRules.Variant(rule, mem, mesh);
            if (model.Fixture?.Mesh is { } vm)
                mesh = vm(mem, mesh);

            var mc = PictureFrameMeshCheck.Analyze(mesh);
            string name = PictureFrameTemplateDefinition.RoleName(mem, model.Style);
            // At most one error is reported per member, in this order: open mesh, then more than
            // one component, then invalid solid, non-positive volume or duplicate faces.
            if (!mc.Closed)
                c.Add("error", "meshOpen", null, "shape", "frame", "", new object?[] { name, mc.Open },
                    "", null, false, false, mem);
            else if (mc.Components != 1)
                c.Add("error", "disconnected", null, "shape", "frame", "", new object?[] { name, mc.Components },
                    "", null, false, false, mem);
            else if ((!solid.Valid && solid.Problems.Count > 0) || mc.Volume <= 0 || mc.Duplicate > 0)
                c.Add("error", "meshInvalid", null, "shape", "frame", "",
                    new object?[] { name, solid.Problems.Count > 0
                        ? string.Join("；", solid.Problems.Take(2))
                        : PictureFrameParameterResolver.Phrase("mesh.badFaces") },
                    "", null, false, false, mem);

            // The member is recorded even when an error was reported above.
            var (lo, hi) = PlanterGeometry.Bounds(mesh);
            string pose = model.PoseOf(mem);
            var printSize = PlanterGeometry.RotatedSize(mesh,
                PictureFrameTemplateDefinition.PoseFrame(mem, pose));
            // Assigning by role means a repeated member name keeps only its last build.
            model.MemberParts[mem] = new PictureFrameMember
            {
                Role = mem, Name = name, Solid = solid, Mesh = mesh,
                Fingerprint = PlanterGeometry.LocalFingerprint(mesh),
                Size = new[] { hi.X - lo.X, hi.Y - lo.Y, hi.Z - lo.Z },
                Pose = pose, PrintSize = printSize, UsePose = UsePose(m, mem),
            };
        }

        // 装配包围盒：各成员顶点经使用姿态变换后的轴对齐范围。
        double ex0 = double.PositiveInfinity, ex1 = double.NegativeInfinity;
        double ey0 = double.PositiveInfinity, ey1 = double.NegativeInfinity;
        double ez0 = double.PositiveInfinity, ez1 = double.NegativeInfinity;
        // The envelope covers every entry in MemberParts with each mesh placed by its use pose.
        // With no entries it stays +∞..−∞.
        foreach (var mm in model.MemberParts.Values)
        {
            foreach (var v in mm.Mesh.Vertices)
            {
                var p = mm.UsePose.Point(v.Position);
                ex0 = Math.Min(ex0, p.X); ex1 = Math.Max(ex1, p.X);
                ey0 = Math.Min(ey0, p.Y); ey1 = Math.Max(ey1, p.Y);
                ez0 = Math.Min(ez0, p.Z); ez1 = Math.Max(ez1, p.Z);
            }
        }

        model.Envelope = ((new CadVector3(ex0, ey0, ez0), new CadVector3(ex1, ey1, ez1)));

        // 装配尺寸或任一成员尺寸超过 90 时给出提示。
        var env = model.EnvelopeSize;
        // The hint is triggered when any extent of the assembly or of a single member exceeds 90
        // by more than 1e-9. Member sizes are measured before the use pose.
        model.Default90 = env.Any(v => v > 90 + 1e-9)
            || model.MemberParts.Values.Any(p => p.Size.Any(v => v > 90 + 1e-9));
        if (model.Default90)
            c.Add("info", "def90", "ph.w", "shape", "photo", "",
                new object?[] { string.Join("×", env.Select(v => PictureFrameParameterResolver.R(v))),
                    PictureFrameParameterResolver.R(90, 0) });
    }
}
