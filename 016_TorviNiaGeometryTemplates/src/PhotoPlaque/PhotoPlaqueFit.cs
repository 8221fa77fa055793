/*
 * Evaluates how a photo plaque panel sits in its support, which is either a base or a U-shaped
 * holder. PanelPieces splits the panel into its border bands and corner pieces, and groups the
 * depth grid into blocks that record depth extremes. Evaluate moves each support part into panel
 * coordinates by the seat height, then sorts its penetration depth into hit, touch or clear with
 * RelOf. For touching parts it also measures contact patches with ContactPatches. It adds issues
 * to the caller's collection and returns clearances and image occlusion. Lp3 solves small linear
 * programs over constraints of the kind TentCons and PolyCons build, and TriPlane and TriCcw are
 * plane and orientation helpers.
 */
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.PhotoPlaqueParameterResolver;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>装配关系求值：干涉/碰触/悬空判定、座面接触、夹持余量与图像遮挡。</summary>
public static partial class PhotoPlaqueFit
{
    /// <summary>数值容差。</summary>
    public const double NumEps = 1E-07;

    // 三变量小型 LP：约束 A·x+B·y+C·z≤D，目标 max z。
    // 顶点由任意 3 条线性无关约束交出，可行则记下；可行性判定带相对舍入容差 1E-09·(1+|D|)。
    public static (double R, PhotoPlaqueVec2? P) Lp3(ReadOnlySpan<PhotoPlaqueConstraint> c)
    {
        // best starts at negative infinity, so the result is (−∞, null) when no triple is
        // feasible, including when there are fewer than three constraints.
        var best = double.NegativeInfinity;
        PhotoPlaqueVec2? bp = null;
        var nc = c.Length;
        for (var i = 0; i < nc; i++)
        {
            for (var j = i + 1; j < nc; j++)
            {
                for (var k = j + 1; k < nc; k++)
                {
                    var ci = c[i];
                    var cj = c[j];
                    var ck = c[k];
                    // den is the determinant of the 3×3 coefficient matrix of constraints i, j and
                    // k. x, y and z come from Cramer's rule, with D replacing one column each
                    // time.
                    var den = ci.A * (cj.B * ck.C - cj.C * ck.B)
                              - ci.B * (cj.A * ck.C - cj.C * ck.A)
                              + ci.C * (cj.A * ck.B - cj.B * ck.A);
                    // Triples whose planes are parallel or dependent have no single vertex and are
                    // skipped.
                    if (Math.Abs(den) < 1E-14) continue;
                    var x = (ci.D * (cj.B * ck.C - cj.C * ck.B)
                             - ci.B * (cj.D * ck.C - cj.C * ck.D)
                             + ci.C * (cj.D * ck.B - cj.B * ck.D)) / den;
                    var y = (ci.A * (cj.D * ck.C - cj.C * ck.D)
                             - ci.D * (cj.A * ck.C - cj.C * ck.A)
                             + ci.C * (cj.A * ck.D - cj.D * ck.A)) / den;
                    var z = (ci.A * (cj.B * ck.D - cj.D * ck.B)
                             - ci.B * (cj.A * ck.D - cj.D * ck.A)
                             + ci.D * (cj.A * ck.B - cj.B * ck.A)) / den;
                    // Only a strictly larger z is tested, so ties keep the first vertex found, and
                    // the O(n) feasibility scan is skipped for vertices that cannot win.
                    if (z <= best) continue;
                    var feas = true;
                    for (var t = 0; t < nc; t++)
                    {
                        var cc = c[t];
                        // The slack grows with |D|: for D = 100 a vertex may exceed the bound by
                        // up to 1.01e-7 and still count as feasible.
                        if (cc.A * x + cc.B * y + cc.C * z > cc.D + 1E-09 * (1.0 + Math.Abs(cc.D))) { feas = false; break; }
                    }
                    if (feas) { best = z; bp = new PhotoPlaqueVec2(x, y); }
                }
            }
        }
        return (best, bp);
    }

    /// <summary>帐篷深度 TentMax=min(v−b0, b1−v), v=clamp((b0+b1)/2,a0,a1)。</summary>
    public static double TentMax(double a0, double a1, double b0, double b1)
    {
        // Example: a = [0, 2] and b = [1, 5] give mid = 3, clamped to v = 2, so the result is
        // min(1, 3) = 1. If v lies outside [b0, b1], the result is negative.
        var mid = (b0 + b1) / 2.0;
        var v = mid < a0 ? a0 : mid > a1 ? a1 : mid;
        return Math.Min(v - b0, b1 - v);
    }

    // 盒 q 的帐篷函数约束：z 不超过点到盒四条边的距离。
    private static int TentCons(PhotoPlaqueBox q, Span<PhotoPlaqueConstraint> o)
    {
        // −x + z ≤ −X0 means z ≤ x − X0. Together the four rows cap z at the distance to the
        // nearest box edge. For a box with x from 0 to 4 and y from 0 to 2, the point (2, 1)
        // allows z ≤ 1. o needs at least four slots.
        o[0] = new PhotoPlaqueConstraint(-1.0, 0.0, 1.0, -q.X0);
        o[1] = new PhotoPlaqueConstraint(1.0, 0.0, 1.0, q.X1);
        o[2] = new PhotoPlaqueConstraint(0.0, -1.0, 1.0, -q.Y0);
        o[3] = new PhotoPlaqueConstraint(0.0, 1.0, 1.0, q.Y1);
        return 4;
    }

    /// <summary>
    /// Each edge a→b gives the unnormalized normal (b.Y−a.Y, a.X−b.X), which points to the right of
    /// the edge. For a counter-clockwise ring this normal points outward, so ≤ keeps a point on the
    /// inner side. For example, the edge (0,0)→(1,0) gives −y ≤ 0. C is 0, so z is left free. o
    /// must hold p.Length entries.
    /// </summary>
    private static int PolyCons(ReadOnlySpan<PhotoPlaqueVec2> p, Span<PhotoPlaqueConstraint> o)
    {
        for (var i = 0; i < p.Length; i++)
        {
            var a = p[i];
            // The modulo wraps the last vertex back to the first to close the ring.
            var b = p[(i + 1) % p.Length];
            var n0 = b.Y - a.Y;
            var n1 = -(b.X - a.X);
            o[i] = new PhotoPlaqueConstraint(n0, n1, 0.0, n0 * a.X + n1 * a.Y);
        }
        return p.Length;
    }

    /// <summary>把面板拆成图像外的边框带与倒角块，并把深度网格按 8×8 单元分块记录深度极值。</summary>
    public static PhotoPlaquePanelPieces PanelPieces(PhotoPlaqueModel m, PhotoPlaquePanelMesh mesh)
    {
        List<PhotoPlaqueVec2> Clean(PhotoPlaqueVec2[] ch) => PhotoPlaqueModel.Clean(ch, true, false);

        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(mesh);
        // a is half the panel width and b is half the image width. The image spans y from Iy0 (q)
        // to Iy1 (p), and the panel spans y from 0 to Hp.
        var a = m.Wp / 2;
        var b = m.Wi / 2;
        var q = m.Iy0;
        var p = m.Iy1;
        var top = m.Hp;
        // The corner sizes are in the order BL, BR, TR, TL, and the corner pieces below use rg[0]
        // to rg[3] in the same order.
        var rg = new[] { m.CBL, m.CBR, m.CTR, m.CTL };
        // 图像外四条边框带 bandB/bandT/bandL/bandR 与四个倒角块。
        var cand = new (string Id, List<PhotoPlaqueVec2> Ring)[]
        {
            ("bandB", [new(-b, 0), new(b, 0), new(b, q), new(-b, q)]),
            ("bandT", [new(-b, p), new(b, p), new(b, top), new(-b, top)]),
            ("bandL", [new(-a, q), new(-b, q), new(-b, p), new(-a, p)]),
            ("bandR", [new(b, q), new(a, q), new(a, p), new(b, p)]),
            ("cornerBL",
                Clean([new PhotoPlaqueVec2(-a + rg[0], 0), new(-b, 0), new(-b, q), new(-a, q),
                    new(-a, rg[0])])),
            ("cornerBR",
                Clean([new PhotoPlaqueVec2(b, 0), new(a - rg[1], 0), new(a, rg[1]),
                    new(a, q), new(b, q)])),
            ("cornerTR",
                Clean([new PhotoPlaqueVec2(b, p), new(a, p), new(a, top - rg[2]),
                    new(a - rg[2], top), new(b, top)])),
            ("cornerTL",
                Clean([new PhotoPlaqueVec2(-a, p), new(-b, p), new(-b, top),
                    new(-a + rg[3], top), new(-a, top - rg[3])])),
        };
        var bands = new List<PhotoPlaqueBand>();
        foreach (var (id, ring) in cand)
        {
            // Degenerate pieces are dropped. For example, when the image is as wide as the panel,
            // bandL and bandR have zero width.
            if (ring.Count < 3 || Math.Abs(PhotoPlaqueModel.SignedArea(ring)) <= 1E-12) continue;
            var bx0 = ring.Min(q => q.X);
            var bx1 = ring.Max(q => q.X);
            var by0 = ring.Min(q => q.Y);
            var by1 = ring.Max(q => q.Y);
            // A piece counts as rectangular only when it has four vertices and each one lies
            // exactly on a corner of its bounding box.
            var isRect = ring.Count == 4 &&
                         ring.All(q => (q.X == bx0 || q.X == bx1) &&
                                       (q.Y == by0 || q.Y == by1));
            // Every piece spans the full thickness, z from 0 to Tm.
            bands.Add(new PhotoPlaqueBand(id, Phrase($"obj.piece.{id}"),
                ring, isRect, bx0, bx1, by0, by1, 0.0, m.Tm));
        }
        // 深度网格按 8×8 单元分块，记录每块深度最大/最小值。
        var nx = mesh.Nx;
        var ny = mesh.Ny;
        // Z holds (nx+1)·(ny+1) node depths row by row, so node (i, j) is at j·(nx+1)+i.
        var stride = nx + 1;
        var dx = m.Wi / nx;
        var dy = m.Hi / ny;
        var blocks = new List<PhotoPlaqueBlock>();
        for (var j0 = 0; j0 < ny; j0 += 8)
        {
            for (var i0 = 0; i0 < nx; i0 += 8)
            {
                var i1 = Math.Min(nx, i0 + 8);
                var j1 = Math.Min(ny, j0 + 8);
                var mx = double.NegativeInfinity;
                var mn = double.PositiveInfinity;
                // The bounds are inclusive, so each block also reads the boundary nodes it shares
                // with its neighbours. For nx = 20 the column ranges are [0,8], [8,16] and
                // [16,20].
                for (var j = j0; j <= j1; j++)
                {
                    for (var i = i0; i <= i1; i++)
                    {
                        var d = mesh.Z[j * stride + i];
                        if (d > mx) mx = d;
                        if (d < mn) mn = d;
                    }
                }
                // The last block takes its edge from Ix1 or Iy1 directly, so its edge matches the
                // image edge exactly and does not carry error from i·dx.
                blocks.Add(new PhotoPlaqueBlock(i0, i1, j0, j1,
                    m.Ix0 + i0 * dx, i1 == nx ? m.Ix1 : m.Ix0 + i1 * dx,
                    m.Iy0 + j0 * dy, j1 == ny ? m.Iy1 : m.Iy0 + j1 * dy,
                    mx, mn));
            }
        }
        return new PhotoPlaquePanelPieces(m, mesh, bands, blocks);
    }

    // Plane through 3 points: z = α x + β y + f, unique when points are non-colinear.
    internal static (double α, double β, double f) TriPlane(
        (double x, double y, double z) pa, (double x, double y, double z) pb, (double x, double y, double z) pc)
    {
        var vx = pb.x - pa.x;
        var vy = pb.y - pa.y;
        var vz = pb.z - pa.z;
        var wx = pc.x - pa.x;
        var wy = pc.y - pa.y;
        var wz = pc.z - pa.z;
        // d is the z component of v×w. It is zero when the xy projections of the points are
        // colinear, and then α and β come out infinite or NaN.
        var d = vx * wy - vy * wx;
        // Example: (0,0,0), (1,0,2) and (0,1,3) give d = 1, α = 2, β = 3 and f = 0, so z = 2x +
        // 3y.
        var α = -(vy * wz - vz * wy) / d;
        var β = -(vz * wx - vx * wz) / d;
        return (α, β, pa.z - α * pa.x - β * pa.y);
    }

    // CCW orientation assurance via triangle-area sign; otherwise b and c are swapped.
    internal static void TriCcw(ref (double x, double y, double z) a,
        ref (double x, double y, double z) b, ref (double x, double y, double z) c)
    {
        // Zero area is not positive, so colinear points also get b and c swapped.
        if ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x) > 0) return;
        (b, c) = (c, b);
    }

    /// <summary>Sutherland–Hodgman half-plane clip (interior keeps a·x+b·y−d≤0).</summary>
    public static List<PhotoPlaqueVec2> ClipHalfPlane(
        IReadOnlyList<PhotoPlaqueVec2> p, double a, double b, double d)
    {
        ArgumentNullException.ThrowIfNull(p);
        // Each edge adds at most its start vertex and one crossing point, and the extra capacity
        // covers the common case where clipping adds vertices.
        var o = new List<PhotoPlaqueVec2>(p.Count + 2);
        for (var i = 0; i < p.Count; i++)
        {
            var pa = p[i];
            var pb = p[(i + 1) % p.Count];
            var da = a * pa.X + b * pa.Y - d;
            var db = a * pb.X + b * pb.Y - d;
            // Vertices that lie exactly on the line are kept.
            if (da <= 0.0) o.Add(pa);
            // A crossing is added only when the signs are strictly opposite. k is the fraction
            // along the edge: da = −1 and db = 3 give k = 0.25.
            if (da < 0.0 && db > 0.0 || da > 0.0 && db < 0.0)
            {
                var k = da / (da - db);
                o.Add(new PhotoPlaqueVec2(pa.X + (pb.X - pa.X) * k, pa.Y + (pb.Y - pa.Y) * k));
            }
        }
        return o;
    }

    /// <summary>
    /// The four half-planes are x ≥ x0, x ≤ x1, y ≥ y0 and y ≤ y1. A polygon that misses the
    /// rectangle comes back empty, so PolyArea gives 0.
    /// </summary>
    public static List<PhotoPlaqueVec2> ClipRect(
        IReadOnlyList<PhotoPlaqueVec2> p, double x0, double x1, double y0, double y1)
        => ClipHalfPlane(ClipHalfPlane(ClipHalfPlane(ClipHalfPlane(p, -1, 0, -x0), 1, 0, x1), 0, -1, -y0), 0, 1, y1);

    public static double PolyArea(IReadOnlyList<PhotoPlaqueVec2> p)
        => p.Count < 3 ? 0.0 : Math.Abs(PhotoPlaqueModel.SignedArea(p));

    /// <summary>盒 q 贴在面板外表面上时的接触面积：底/顶/左/右取线段重叠×板厚，
    /// 背面取外轮廓裁剪面积，正面取各边框带裁剪面积之和。</summary>
    public static IReadOnlyList<PhotoPlaqueContactPatch> ContactPatches(
        PhotoPlaquePanelPieces pc, PhotoPlaqueBox q)
    {
        double OV(double a0, double a1, double b0, double b1)
            => Math.Max(0.0, Math.Min(a1, b1) - Math.Max(a0, b0));

        ArgumentNullException.ThrowIfNull(pc);
        var m = pc.Model;
        var a = m.Wp / 2.0;
        var top = m.Hp;
        var dTm = m.Tm;
        var pat = new List<PhotoPlaqueContactPatch>();
        // The box's top face lies on the panel's bottom face at y = 0. Several faces can match at
        // once, for example for a box at a corner, and each match adds its own patch.
        if (Math.Abs(q.Y1 - 0.0) <= 1E-09)
        {
            // When the outer contour has no span at y = 0, no bottom patch is added.
            var mz = m.OuterContourXAt(0.0);
            if (mz is { } em)
                pat.Add(new PhotoPlaqueContactPatch("bottom",
                    Phrase("face.bottom"),
                    OV(em.Item1, em.Item2, q.X0, q.X1) * OV(0, dTm, q.Z0, q.Z1), "y=0"));
        }

        if (Math.Abs(q.Y0 - top) <= 1E-09)
        {
            var tp = m.OuterContourXAt(top);
            if (tp is { } et)
                pat.Add(new PhotoPlaqueContactPatch("top",
                    Phrase("face.top"),
                    OV(et.Item1, et.Item2, q.X0, q.X1) * OV(0, dTm, q.Z0, q.Z1),
                    "y=Hp"));
        }

        // The straight side runs only between the corner sizes CBL and Hp − CTL, so contact along
        // the corner pieces is not counted here.
        if (Math.Abs(q.X1 + a) <= 1E-09)
            pat.Add(new PhotoPlaqueContactPatch("left",
                Phrase("face.left"),
                OV(m.CBL, top - m.CTL, q.Y0, q.Y1) * OV(0, dTm, q.Z0, q.Z1), "x=-Wp/2"));
        if (Math.Abs(q.X0 - a) <= 1E-09)
            pat.Add(new PhotoPlaqueContactPatch("right",
                Phrase("face.right"),
                OV(m.CBR, top - m.CTR, q.Y0, q.Y1) * OV(0, dTm, q.Z0, q.Z1), "x=Wp/2"));
        // The box's front face lies on the panel's back at z = 0, so the area is the outer contour
        // clipped to the box's xy extent.
        if (Math.Abs(q.Z1 - 0.0) <= 1E-09)
            pat.Add(new PhotoPlaqueContactPatch("back",
                Phrase("face.back"),
                PolyArea(ClipRect(m.OuterContour(), q.X0, q.X1, q.Y0, q.Y1)), "z=0"));
        // The front face sums only the band and corner pieces, so the overlap with the image area
        // is not counted.
        if (Math.Abs(q.Z0 - dTm) <= 1E-09)
        {
            var ff = 0.0;
            foreach (var b in pc.Bands) ff += PolyArea(ClipRect(b.Polygon, q.X0, q.X1, q.Y0, q.Y1));
            pat.Add(new PhotoPlaqueContactPatch("front",
                Phrase("face.front"),
                ff, "z=tm"));
        }

        return pat;
    }

    public static PhotoPlaqueBox ToLocal(PhotoPlaqueBox qw, double dy)
        => qw with { Y0 = qw.Y0 - dy, Y1 = qw.Y1 - dy };

    /// <summary>按穿入深度分类：大于容差为 hit，容差内为 touch，其余为 clear。</summary>
    public static string RelOf(double s)
        => s > NumEps ? "hit" : s >= -NumEps ? "touch" : "clear";

    /// <summary>针对一套支撑件（底座或 U 形框）求各零件的干涉/碰触/悬空、座面接触、夹持余量与图像遮挡。</summary>
    public static PhotoPlaqueFitResult Evaluate(
        PhotoPlaquePanelPieces pc, PhotoPlaqueSupportBoxes sb, ICollection<PhotoPlaqueRelationIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(pc);
        ArgumentNullException.ThrowIfNull(sb);
        ArgumentNullException.ThrowIfNull(issues);
        var m = pc.Model;
        var isBase = sb.Role == "base";
        var holderKey = isBase ? "base" : "holder";
        var roleCaption = Phrase($"role.{sb.Role}");

        var inter = new List<PhotoPlaqueFitPair>();
        foreach (var s in sb.Parts)
        {
            // ToLocal subtracts the seat height from Y only, which puts part boxes in the panel's
            // frame where the panel bottom is y = 0. X and Z stay unchanged.
            var box = ToLocal(s.Box, m.Seat);
            var depth = DepthBox(pc, box);
            var rel = RelOf(depth.S);
            // Contact patches are computed only for touching parts. A NaN depth fails both
            // comparisons in RelOf and is classed as clear.
            inter.Add(new PhotoPlaqueFitPair(s.Id, s.Name, depth.S, rel, depth.WhoId, depth.Who, s.Box,
                rel == "touch" ? ContactPatches(pc, box) : null));
        }
        var hits = inter.Where(x => x.Rel == "hit").ToList();
        var touches = inter.Where(x => x.Rel == "touch").ToList();
        foreach (var p in hits)
            issues.Add(new PhotoPlaqueRelationIssue("error", "fitHit",
                Phrase("fitHit", roleCaption, p.Name, p.Who, G(p.S)),
                null, "mnt", holderKey, p.Name));

        // When no part has SeatPartId, seat is null, rel1 falls back to "clear" and a1 to 0.
        var seat = inter.FirstOrDefault(x => x.Id == sb.SeatPartId);
        // a1 counts only the bottom patch (plane y=0) of the seat part, which exists only when
        // that part touches.
        var a1 = seat?.Patches?.FirstOrDefault(q => q.Plane == "y=0")?.Area ?? 0.0;
        var rel1 = seat?.Rel ?? "clear";
        var loc1 = Phrase(isBase ? "where.slotFloor" : "where.stop");
        // A seat part that hits raises no seat issue here, because it was already reported as
        // fitHit.
        if (rel1 == "clear")
            issues.Add(new PhotoPlaqueRelationIssue("error", "seatNone",
                Phrase("seatNone", loc1, G(-seat?.S)), null, "mnt", holderKey));
        else if (rel1 == "touch" && a1 <= 1E-06)
            issues.Add(new PhotoPlaqueRelationIssue("warn", "seatLine",
                Phrase("seatLine", loc1),
                null, "mnt", holderKey));

        PhotoPlaqueFitClearance clearance;
        bool okHolding;
        string holdingWords;
        PhotoPlaqueOcclusion occlusion;
        // A base role without Base dimensions falls through to the holder branch and then needs
        // Holder.
        if (isBase && (m.Base is { } baseDims))
        {
            // Each gap is a per-side gap: a slot length of 102 around a 100-wide panel gives Len =
            // 1. A negative gap means the panel is too large for the slot.
            clearance = new PhotoPlaqueFitClearance(
                (baseDims.SL - m.Wp) / 2.0, (baseDims.ST - m.Tm) / 2.0, null);
            okHolding = clearance.Len >= -NumEps &&
                        clearance.Thk >= -NumEps;
            holdingWords = Phrase("fit.holdB", G(clearance.Len), G(clearance.Thk));
            // The slot covers the image wherever its depth Sd rises above the bottom border Bb.
            // For example, Sd = 5, Bb = 3 and Wi = 80 cover 160 of area.
            var mg = Math.Max(0.0, baseDims.Sd - m.Bb) * m.Wi;
            occlusion = new PhotoPlaqueOcclusion(mg, mg, m.Wi * m.Hi);
        }
        else
        {
            // The holder branch requires Holder and throws when it is missing.
            var hd = m.Holder ?? throw new InvalidOperationException("U 形框座尺寸缺失。");
            clearance = new PhotoPlaqueFitClearance(
                (hd.GW - m.Wp) / 2.0, (hd.GT - m.Tm) / 2.0, hd.Cover);
            okHolding = clearance.Len >= -NumEps &&
                        clearance.Thk >= -NumEps && hd.Cover > NumEps;
            holdingWords = Phrase("fit.holdU", G(clearance.Len), G(clearance.Thk), G(hd.Cover));
            // li is how far each side lip reaches past the image edge. Wi = 80, GW = 102 and Li =
            // 15 give 40 − 36 = 4, so the side strips cover 2·4·Hi.
            var li = Math.Max(0.0, m.Wi / 2.0 - (hd.GW / 2.0 - hd.Li));
            var side = 2.0 * li * m.Hi;
            var mid = Math.Max(0.0, hd.Bl - m.Bb) * (m.Wi - 2.0 * li);
            occlusion = new PhotoPlaqueOcclusion(side + mid, side + mid, m.Wi * m.Hi, hd.Win, li);
            // Any lip overlap greater than the tolerance is reported against the u.li field. When
            // FieldPlace finds no location, the issue uses "mnt" and "holder".
            if (li > NumEps)
            {
                var fp = PhotoPlaqueTemplateDefinition.FieldPlace("u.li");
                issues.Add(new PhotoPlaqueRelationIssue("error", "imgOccluded",
                    Phrase("imgOccluded", R(hd.Win, 3), R(m.Wi, 3), G(li)),
                    "u.li", fp?.Item1 ?? "mnt", fp?.Item2 ?? "holder"));
            }
        }

        // The occluded fraction is the front occlusion divided by the image area Wi·Hi.
        return new PhotoPlaqueFitResult(sb.Role, inter, hits, touches, a1, rel1, clearance,
            okHolding, holdingWords, occlusion, occlusion.Front / occlusion.Img, Phrase("fit.note"));
    }
}
