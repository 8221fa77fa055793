/*
 * Decides whether an axis-aligned box is clear of, touching or penetrating each part of a tool.
 * The tool has three parts: a roller unit modelled as a hollow cylinder with a periodic relief
 * layer, a yoke made of boxes, and bracket parts that are rings or hexagons. Roller1, Yoke1 and
 * Hw1 each test one box and return Sep, Touch or Hit with a reason. Roller, Yoke and Hw rerun that
 * test on the nominal box, on the box grown by its error, and on the box shrunk by its error, and
 * from these pick Sep, PossTouch, Touch, Pen or Unconf. Tool runs all three parts, keeps the
 * highest-ranked class and names every part that shares it.
 */
namespace TorviNia.Geometry.Templates.EmbossTool;

using TorviNia.Core.Templates;

/// <summary>
/// ローラユニット・ヨーク・ブラケット複合体と箱の関係を判定する。
/// </summary>
public static class EmbossToolBoxRelations
{
    /// <summary>
    /// Threshold below which an error or interval width counts as zero; it also absorbs rounding
    /// when Rt is compared with Rc.
    /// </summary>
    const double Tol = 1e-12;

    /// <summary>
    /// 角度を [0, 2π) に正規化する。
    /// </summary>
    public static double Wrap2Pi(double a)
    {
        const double Tau = Math.PI * 2;
        var m = a % Tau;
        if (m < 0) m += Tau;
        // The remainder lies in (-2π, 2π). Adding 2π to a tiny negative remainder can round to
        // exactly 2π (a = -1e-20 gives m + Tau == Tau), so that case is folded to 0 to keep the
        // range half-open.
        return m >= Tau ? 0 : m;
    }

    /// <summary>
    /// ヨーク本体を構成する箱。<see cref="EmbossToolYokeSolid"/> の列挙をそのまま使う。
    /// </summary>
    public static IReadOnlyList<EmbossToolYokeBox> YokeBoxes(EmbossToolChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // The boxes come back in the chain's own frame; Yoke1 adds the offsets.
        return EmbossToolYokeSolid.Boxes(new EmbossToolYokeInput(c.Yf, c.Yb, c.Yk, c.H0, c.Yh, c.Zh, c.S, c.G, c.Hw, c.Df));
    }

    // --- ローラユニット × 箱 ───────────────────

    /// <summary>
    /// ローラユニットと静止した箱（棒材系の座標での外側 AABB）の関係。
    /// </summary>
    /// <param name="body">ローラユニットの形。</param>
    /// <param name="b">箱を棒材系の座標に換算した外側 AABB。</param>
    /// <param name="al">棒材の回転角 α。</param>
    public static EmbossToolBoxHit Roller1(EmbossToolRollerBody body, EmbossToolBounds b, double al)
    {
        ArgumentNullException.ThrowIfNull(body);
        var c = body.Chain;
        const double A = 1e-7;
        var (Rc, Rt, Rb) = (body.Rc, body.Rt, body.Rb);

        // 軸方向はローラ幅の範囲に切り詰める。
        var x0 = Math.Max(b.X0, -c.B / 2);
        // Example: with B = 10, a box at x in [3, 8] is cut to [3, 5]. A box at [6, 8] gives x1 =
        // 5 < x0 = 6, so it is axially clear.
        var x1 = Math.Min(b.X1, c.B / 2);
        if (x1 < x0 - A) return new(EmbossToolBoxContact.Sep, EmbossToolRelationText.T("rel.box.axial"));
        var pooled = x1 - x0 <= A; // 軸方向に一点 ― 接するのみ。

        // 中空円柱（内径 Rb、芯 Rc、外周 Rt）との半径方向の関係。
        var (yz0, yz1) = RectR(b.Y0, b.Y1, b.Z0, b.Z1);
        // yz0 and yz1 are the nearest and farthest radii of the box's yz rectangle from the rod
        // axis, and Rt is the outer envelope.
        if (yz0 >= Rt + A) return new(EmbossToolBoxContact.Sep, EmbossToolRelationText.T("rel.box.envelope"));
        if (yz1 <= Rb - A) return new(EmbossToolBoxContact.Sep, EmbossToolRelationText.T("rel.box.bore"));
        if (Math.Abs(yz1 - Rb) <= A) return new(EmbossToolBoxContact.Touch, EmbossToolRelationText.T("rel.box.boreWall"));
        // Past the two checks above, yz1 already exceeds Rb + A, so this reduces to the box
        // reaching below the core radius Rc, into solid material.
        if (yz1 > Rb + A && yz0 < Rc - A)
        {
            if (pooled) return new(EmbossToolBoxContact.Touch, EmbossToolRelationText.T("rel.box.end"));
            return new(EmbossToolBoxContact.Hit, EmbossToolRelationText.T(
                yz0 > Rb && yz1 < Rc ? "rel.box.inside" : "rel.box.base"));
        }

        // 芯より外側にしか重ならない場合。
        if (Math.Abs(yz0 - Rt) <= A && Rt <= Rc + Tol)
            return new(EmbossToolBoxContact.Touch, EmbossToolRelationText.T("rel.box.baseTouch"));
        if (Rt <= Rc + Tol) return new(EmbossToolBoxContact.Sep, EmbossToolRelationText.T("rel.box.outBase"));

        // レリーフ層：箱が占める φ 範囲を周長に換算し、一周期ごとにレリーフ面積を足し上げる。
        var crossings = RectPhi(b.Y0, b.Y1, b.Z0, b.Z1, yz0 >= Rt - A ? yz0 + 1e-6 : Rt);
        // The φ range is taken at radius Rt. When the box sits on or outside the envelope, it is
        // taken just beyond the box's nearest radius, so the disk still reaches the box.
        if (crossings is not (double lo, double hi)) return new(EmbossToolBoxContact.Sep, EmbossToolRelationText.T("rel.box.envelope"));
        var C0 = c.C0;
        // The start angle is measured from the rod angle α and wrapped, then turned into arc
        // length on R0. So c0 lies in [0, 2π·R0), and c1 - c0 is the arc the box spans.
        var c0 = Wrap2Pi(lo - al) * c.R0;
        var c1 = c0 + (hi - lo) * c.R0;
        double area = 0;
        // kLo is the lowest k with c1 + k·C0 ≥ 0 and kHi the highest with c0 + k·C0 ≤ C0, so every
        // period-shifted copy of the arc reaching [0, C0] is summed. Example: C0 = 10, c0 = 8, c1
        // = 13 gives k = -1 ([-2, 3]) and k = 0 ([8, 13]).
        int kLo = (int)Math.Ceiling((-c1) / C0), kHi = (int)Math.Floor((C0 - c0) / C0);
        for (var k = kLo; k <= kHi; k++)
        {
            var p0 = c0 + k * C0;
            var p1 = c1 + k * C0;
            if (x1 - x0 <= Tol || p1 - p0 <= Tol) continue;
            area += body.ReliefArea(x0, x1, p0, p1);
        }
        // Area under 1e-6 counts as none: the box only meets the pattern's gaps, and the reason
        // text depends on c.Neg.
        if (area > 1e-6)
        {
            // 外周に乗っているだけの箱は接触。
            if (yz0 >= Rt - A)
                return new(EmbossToolBoxContact.Touch, EmbossToolRelationText.T("rel.box.top"));
            return new(EmbossToolBoxContact.Hit, EmbossToolRelationText.T(c.Neg ? "rel.box.relief.neg" : "rel.box.relief.pos"));
        }
        return new(EmbossToolBoxContact.Sep, EmbossToolRelationText.T(c.Neg ? "rel.box.gap.neg" : "rel.box.gap.pos"));
    }

    /// <summary>
    /// ローラユニットと誤差付きの箱の関係。名目・全誤差で拡げた箱・誤差で縮めた箱の判定から分類する。
    /// </summary>
    public static EmbossToolBoxClass Roller(EmbossToolRollerBody body, EmbossToolBox box, double zc, double yc, double al)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(box);
        var (ex, ey, ez) = (box.ErrorX, box.ErrorY, box.ErrorZ);
        var (hx, hy, hz) = (box.HalfX, box.HalfY, box.HalfZ);

        // 箱を棒材軸まわりの相対座標へ移す。
        EmbossToolBounds B(double dx, double dy, double dz) =>
            new(box.X - hx - dx, box.X + hx + dx, box.Y - yc - hy - dy, box.Y - yc + hy + dy, box.Z - zc - hz - dz, box.Z - zc + hz + dz);

        // B moves the box centre by (yc, zc) onto the rod axis and grows each half-size by the
        // given amount; negative amounts shrink it.
        var at = Roller1(body, B(0, 0, 0), al);
        if (ex <= Tol && ey <= Tol && ez <= Tol) return new(ClassOf(at.Rel), at.Why);

        // The grown box encloses every position the box can take. If it is clear, the box is
        // always clear; if it only touches, the box may touch.
        var full = Roller1(body, B(ex, ey, ez), al);
        if (full.Rel == EmbossToolBoxContact.Sep) return new(EmbossToolRelationClass.Sep, full.Why);
        if (full.Rel == EmbossToolBoxContact.Touch) return new(EmbossToolRelationClass.PossTouch, full.Why);
        // Shrinking needs each half-size to exceed its error; if even the shrunk core hits, every
        // position hits.
        if (hx > ex + Tol && hy > ey + Tol && hz > ez + Tol)
        {
            var core = Roller1(body, B(-ex, -ey, -ez), al);
            if (core.Rel == EmbossToolBoxContact.Hit)
                return new(EmbossToolRelationClass.Pen, EmbossToolRelationText.T("rel.box.all", [core.Why]));
        }

        // 箱の中心がとりうる範囲がすべて中空円柱の肉の中にあれば、どの位置でも衝突する。
        var (y0, y1) = RectR(box.Y - yc - ey, box.Y - yc + ey, box.Z - zc - ez, box.Z - zc + ez);
        // If every possible centre position has a radius strictly between Rb and Rc, and stays
        // inside the roller width, the centre is always in solid material, so the box penetrates
        // wherever it is.
        var cover = y0 > body.Rb + 1e-7 && y1 < body.Rc - 1e-7
            && Math.Abs(box.X) + ex < body.Chain.B / 2 - 1e-7;
        return cover ? new(EmbossToolRelationClass.Pen, EmbossToolRelationText.T("rel.box.cover"))
                     : new(EmbossToolRelationClass.Unconf, EmbossToolRelationText.T("rel.box.some", [full.Why]));
    }

    // --- ヨーク × 箱 ──────────────────────────────────────────────
    // ヨークの箱は (offY, offZ) だけ移して比べる。長孔の箱は、箱が孔径の内側にあれば無視する。

    /// <summary>ヨークと静止した箱の関係（外側 AABB）。</summary>
    public static EmbossToolBoxHit Yoke1(EmbossToolChain c, EmbossToolBounds b, double offY, double offZ)
    {
        const double A = 1e-7;
        var r = new EmbossToolBoxHit(EmbossToolBoxContact.Sep, "");
        foreach (var k in YokeBoxes(c))
        {
            var (iy0, iy1) = (k.Y0 + offY, k.Y1 + offY);
            var (iz0, iz1) = (k.Z0 + offZ, k.Z1 + offZ);
            // Signed AABB gap is the largest per-axis separation. Above A the boxes are apart,
            // within ±A their faces meet, and below -A they overlap on all three axes.
            var gap = Math.Max(Math.Max(Math.Max(k.X0 - b.X1, b.X0 - k.X1), Math.Max(iy0 - b.Y1, b.Y0 - iy1)), Math.Max(iz0 - b.Z1, b.Z0 - iz1));
            if (gap > A) continue;
            // A hole box is skipped when the query rectangle, measured from (offY, offZ), lies
            // wholly within radius Df/2, inside the bore.
            if (k.Hole && RectR(b.Y0 - offY, b.Y1 - offY, b.Z0 - offZ, b.Z1 - offZ).max <= c.Df / 2 - A) continue;
            // The first overlap returns at once; otherwise the first touching box's name is kept,
            // and with none the result is Sep with an empty name.
            if (gap >= -A)
            {
                if (r.Rel == EmbossToolBoxContact.Sep) r = new EmbossToolBoxHit(EmbossToolBoxContact.Touch, k.Name);
            }
            else return new EmbossToolBoxHit(EmbossToolBoxContact.Hit, k.Name);
        }
        return r;
    }

    /// <summary>ヨークと誤差付きの箱の関係。</summary>
    public static EmbossToolBoxClass Yoke(EmbossToolChain c, EmbossToolBox box, double offY, double offZ)
    {
        ArgumentNullException.ThrowIfNull(box);
        // Offsets are added to the yoke boxes inside Yoke1, so only the box's own extents grown by
        // d are passed.
        return Classify(box, d => Yoke1(c, new(box.X - box.HalfX - d.dx, box.X + box.HalfX + d.dx, box.Y - box.HalfY - d.dy, box.Y + box.HalfY + d.dy, box.Z - box.HalfZ - d.dz, box.Z + box.HalfZ + d.dz), offY, offZ));
    }

    // --- ブラケット複合体 × 箱 ────────────────────────────────────
    /// <summary>ブラケット複合体と静止した箱の関係（外側 AABB）。</summary>
    public static EmbossToolBoxHit Hw1(IReadOnlyList<EmbossToolHwPart> parts, EmbossToolBounds b, EmbossToolPose pose)
    {
        ArgumentNullException.ThrowIfNull(parts);
        const double A = 1e-7;
        var (yz0, yz1) = RectR(b.Y0, b.Y1, b.Z0, b.Z1);
        var r = new EmbossToolBoxHit(EmbossToolBoxContact.Sep, "");
        foreach (var p in parts)
        {
            // 姿勢で外された部品は判定しない。
            if (p.Moves ? pose.Shaft == false : pose.Nut == false) continue;
            // Moving parts are shifted along x by pose.Xo; fixed parts keep their stored x range.
            var xo = p.Moves ? pose.Xo : 0;
            var gax = Math.Max(p.X0 + xo - b.X1, b.X0 - (p.X1 + xo));
            if (gax > A) continue;
            EmbossToolBoxContact? hit;
            // For a hexagonal part, a non-zero clipped area means the hexagon covers part of the
            // rectangle. That is dropped if the rectangle stays inside bore Ri and is a touch at
            // exactly Ri; with no shared area, only an outline within A counts, as a touch.
            if (p.Hex is { } s0)
            {
                var ring = EmbossToolSeat.HexRing(s0);
                var ys = ring.Select(v => v.Item1).ToArray();
                var zs = ring.Select(v => v.Item2).ToArray();
                if (Math.Abs(EmbossToolClip.Area(ys, zs, b.Y0, b.Y1, b.Z0, b.Z1)) > 1e-6)
                    hit = yz1 <= p.Ri - A ? null
                        : Math.Abs(yz1 - p.Ri) <= A ? EmbossToolBoxContact.Touch : EmbossToolBoxContact.Hit;
                else
                    hit = RingDistance(b, ring) <= A ? EmbossToolBoxContact.Touch : null;
            }
            else
            {
                // Round parts are annuli from Ri to Ro, with Ri = 0 meaning solid.
                if (yz0 >= p.Ro + A || p.Ri > 0 && yz1 <= p.Ri - A) continue;
                hit = Math.Abs(yz0 - p.Ro) <= A || p.Ri > 0 && Math.Abs(yz1 - p.Ri) <= A
                    ? EmbossToolBoxContact.Touch : EmbossToolBoxContact.Hit;
            }
            if (hit is null) continue;
            // A radial hit whose axial overlap is within ±A is only face contact.
            if (gax >= -A) hit = EmbossToolBoxContact.Touch;
            if (hit == EmbossToolBoxContact.Hit) return new(EmbossToolBoxContact.Hit, p.Name);
            if (r.Rel == EmbossToolBoxContact.Sep) r = new(EmbossToolBoxContact.Touch, p.Name);
        }
        return r;
    }

    /// <summary>ブラケットと箱の一貫した関係。</summary>
    public static EmbossToolBoxClass Hw(IReadOnlyList<EmbossToolHwPart> parts, EmbossToolBox box, EmbossToolPose pose)
    {
        ArgumentNullException.ThrowIfNull(box);
        // Hw1 measures radii about the origin, so the box is taken relative to (pose.Y, pose.Zc).
        return Classify(box, d => Hw1(parts, new(box.X - box.HalfX - d.dx, box.X + box.HalfX + d.dx, box.Y - pose.Y - box.HalfY - d.dy, box.Y - pose.Y + box.HalfY + d.dy, box.Z - pose.Zc - box.HalfZ - d.dz, box.Z - pose.Zc + box.HalfZ + d.dz), pose));
    }

    // --- 工具箱 × 工具本体 ─────────────────────────────────────────

    /// <summary>
    /// 箱を工具本体（ローラユニット・ヨーク・ブラケット複合体）と比べる。
    /// <see cref="Roller"/> / <see cref="Yoke"/> / <see cref="Hw"/> の結果のうち
    /// <see cref="EmbossToolRelationClasses.Rank"/> が最も高いものを採り、同じ分類の相手をまとめて返す。
    /// </summary>
    /// <param name="body">ローラユニットの形。棒材の位置と角は <see cref="EmbossToolPose"/> から取る。</param>
    /// <param name="ax">ローラユニットとの判定で箱の軸座標から差し引くずれ。</param>
    public static EmbossToolToolHit Tool(EmbossToolRollerBody body, EmbossToolBox box,
        EmbossToolPose pose, IReadOnlyList<EmbossToolHwPart>? parts, double ax = 0)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(box);
        // The axial shift ax reaches only the roller test; the yoke and bracket tests get the
        // unshifted box.
        var b = ax == 0 ? box : box with { X = box.X - ax };
        var wr = EmbossToolRelationText.T("rel.who.roller");
        var wy = EmbossToolRelationText.T("rel.who.yoke");
        var wh = EmbossToolRelationText.T("rel.who.hw");
        var cs = new List<(string who, EmbossToolBoxClass cls)>(3)
        {
            (wr, Roller(body, b, pose.Zc, pose.Y + pose.Yr, pose.Al)),
            (wy, Yoke(body.Chain, box, pose.Y, pose.Zc)),
        };
        if (parts is not null) cs.Add((wh, Hw(parts, box, pose)));

        // Strict > keeps the earlier candidate on equal rank, so ties go to the roller, then the
        // yoke.
        var w = cs[0];
        foreach (var c in cs)
            if (EmbossToolRelationClasses.Rank(c.cls.Class) > EmbossToolRelationClasses.Rank(w.cls.Class)) w = c;
        var r = w.cls;
        if (r.Class == EmbossToolRelationClass.Sep) return new EmbossToolToolHit(r.Class, r.Why, []);
        // The bracket entry is labelled by its reason, the part name, when it has one.
        var softs = cs.Where(x => x.cls.Class == r.Class)
                      .Select(x => x.who == wh ? x.cls.Why.Length > 0 ? x.cls.Why : x.who : x.who)
                      .ToArray();
        var tail = r.Why.Length > 0 ? "：" + r.Why : "";
        // Example: roller and yoke both Pen gives both labels joined by "、" plus the roller's
        // reason. A bracket winner gets names only, since its reason is already among them.
        var where = softs.Length > 1 || w.who == wh
            ? string.Join("、", softs) + (w.who != wh ? tail : "")
            : w.who + tail;
        return new EmbossToolToolHit(r.Class, where, softs);
    }

    // --- ジオメトリ ─────────────────────────────────────────────
    internal static (double min, double max) RectR(double y0, double y1, double z0, double z1)
    {
        // Clamping 0 into each interval gives the nearest point, and the farthest is a corner.
        // Example: y in [1, 2], z in [-1, 1] gives nearest (1, 0), radius 1, and farthest √5.
        var cy = Math.Max(y0, Math.Min(0, y1));
        var cz = Math.Max(z0, Math.Min(0, z1));
        var rmax = Math.Max(
            Math.Max(double.Hypot(y0, z0), double.Hypot(y0, z1)),
            Math.Max(double.Hypot(y1, z0), double.Hypot(y1, z1)));
        return (double.Hypot(cy, cz), rmax);
    }

    /// <summary>
    /// φ runs from the -z direction toward +y: (0, -1) gives 0 and (1, 0) gives π/2.
    /// </summary>
    static double PhiOf(double y, double z)
    {
        var a = Math.Atan2(y, -z);
        return a < 0 ? a + 2 * Math.PI : a;
    }

    /// <summary>
    /// 半径 r の円板と長方形の交わりが占める φ 範囲。交わりがなければ null。
    /// </summary>
    private static (double lo, double hi)? RectPhi(double y0, double y1, double z0, double z1, double r)
    {
        // Candidate points are the corners inside the disk plus every point where the circle meets
        // an edge line within that edge.
        var pts = new List<(double y, double z)>(12);
        foreach (var (y, z) in new (double, double)[] { (y0, z0), (y0, z1), (y1, z0), (y1, z1) })
            if (double.Hypot(y, z) <= r) pts.Add((y, z));
        foreach (var y in new[] { y0, y1 })
        {
            if (Math.Abs(y) > r) continue;
            var z = Math.Sqrt(r * r - y * y);
            if (z >= z0 && z <= z1) pts.Add((y, z));
            if (-z >= z0 && -z <= z1) pts.Add((y, -z));
        }
        foreach (var z in new[] { z0, z1 })
        {
            if (Math.Abs(z) > r) continue;
            var y = Math.Sqrt(r * r - z * z);
            if (y >= y0 && y <= y1) pts.Add((y, z));
            if (-y >= y0 && -y <= y1) pts.Add((-y, z));
        }
        if (pts.Count == 0) return null;
        // Angles are taken relative to the first point and wrapped to [-π, π], so a range crossing
        // φ = 0 stays contiguous. The returned ends may fall outside [0, 2π).
        var c = PhiOf(pts[0].y, pts[0].z);
        double lo = 0, hi = 0;
        foreach (var (py, pz) in pts)
        {
            var d = PhiOf(py, pz) - c;
            while (d > Math.PI) d -= 2 * Math.PI;
            while (d < -Math.PI) d += 2 * Math.PI;
            if (d < lo) lo = d;
            if (d > hi) hi = d;
        }
        return (c + lo, c + hi);
    }

    /// <summary>
    /// 関係を分類する共通核。誤差なしなら名目の判定、誤差があれば拡げた箱と縮めた箱で判定する。
    /// </summary>
    static EmbossToolBoxClass Classify(EmbossToolBox box,
        Func<(double dx, double dy, double dz), EmbossToolBoxHit> at)
    {
        var (ex, ey, ez) = (box.ErrorX, box.ErrorY, box.ErrorZ);
        var at0 = at((0, 0, 0));
        if (ex <= Tol && ey <= Tol && ez <= Tol) return new(ClassOf(at0.Rel), at0.Why);
        var full = at((ex, ey, ez));
        // Unlike Roller, a clear grown box carries no reason, and Pen reuses the grown box's
        // reason.
        if (full.Rel == EmbossToolBoxContact.Sep) return new(EmbossToolRelationClass.Sep, "");
        if (full.Rel == EmbossToolBoxContact.Touch) return new(EmbossToolRelationClass.PossTouch, full.Why);
        // There is no cover test here, so a box whose shrunk core misses, or that cannot be
        // shrunk, is Unconf.
        if (box.HalfX > ex && box.HalfY > ey && box.HalfZ > ez)
            if (at((-ex, -ey, -ez)).Rel == EmbossToolBoxContact.Hit)
                return new(EmbossToolRelationClass.Pen, full.Why);
        return new(EmbossToolRelationClass.Unconf, full.Why);
    }

    static EmbossToolRelationClass ClassOf(EmbossToolBoxContact rel) =>
        rel == EmbossToolBoxContact.Touch ? EmbossToolRelationClass.Touch :
        rel == EmbossToolBoxContact.Hit ? EmbossToolRelationClass.Pen :
                                          EmbossToolRelationClass.Sep;

    /// <summary>yz 上の長方形の輪郭と閉じた多角形の輪郭の距離。輪郭が交われば 0。</summary>
    private static double RingDistance(EmbossToolBounds b, IReadOnlyList<(double y, double z)> ring)
    {
        (double y, double z)[] q = [(b.Y0, b.Z0), (b.Y1, b.Z0), (b.Y1, b.Z1), (b.Y0, b.Z1)];
        // Only outlines are compared, so a rectangle fully inside the polygon gets a positive
        // distance; Hw1 checks the clipped area first for that case.
        double best = double.PositiveInfinity;
        for (var i = 0; i < 4; i++)
            for (var j = 0; j < ring.Count; j++)
            {
                var d = SegmentDistance(q[i], q[(i + 1) % 4], ring[j], ring[(j + 1) % ring.Count]);
                if (d < best) best = d;
                if (best == 0) return 0;
            }
        return best;
    }

    /// <summary>2 線分の最短距離（交差は 0）。</summary>
    private static double SegmentDistance((double y, double z) a, (double y, double z) b,
        (double y, double z) c, (double y, double z) d)
    {
        var d1 = Cross(c, d, a);
        var d2 = Cross(c, d, b);
        var d3 = Cross(a, b, c);
        var d4 = Cross(a, b, d);
        // Strict sign changes on both segments mean a proper crossing. In touching or collinear
        // cases an endpoint lies on the other segment, so the endpoint distances below give 0.
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return 0;
        return Math.Min(
            Math.Min(PointSegment(a, c, d), PointSegment(b, c, d)),
            Math.Min(PointSegment(c, a, b), PointSegment(d, a, b)));
    }

    /// <summary>
    /// Twice the signed area of o, p, q: positive when q lies left of the ray o→p, zero when
    /// collinear.
    /// </summary>
    internal static double Cross((double y, double z) o, (double y, double z) p, (double y, double z) q) =>
        (p.y - o.y) * (q.z - o.z) - (p.z - o.z) * (q.y - o.y);

    internal static double PointSegment((double y, double z) p, (double y, double z) s, (double y, double z) t)
    {
        var sy = t.y - s.y;
        var sz = t.z - s.z;
        var den = sy * sy + sz * sz;
        // u is p's projection onto s→t, clamped to the segment; a zero-length segment uses s.
        // Example: p = (1, 1), s = (0, 0), t = (2, 0) gives u = 0.5, point (1, 0), distance 1.
        var u = den <= 0 ? 0 : Math.Clamp(((p.y - s.y) * sy + (p.z - s.z) * sz) / den, 0, 1);
        return double.Hypot(p.y - (s.y + u * sy), p.z - (s.z + u * sz));
    }
}
