/*
 * Cuts a bearing-housing chain into members that can be printed one by one. Each member is a list
 * of Y segments that carry a Y–Z profile and bore radii, plus Z blocks made of XY layers. Of picks
 * the builder from the role and the structure: S02 bodies are flanges, other bodies are stands,
 * S03 adds a split cap, and a non-S03 chain with RetainerOn adds a retainer. Profiles are built
 * with CookieCutterPlanar boolean operations on BearingHousingCurves shapes. BuildLoft then turns
 * a single Y segment into paired loft rings.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// 把整模几何裁成可单独打印的成员：每个成员由沿 Y 的面段和沿 Z 的层块组成，
/// 组合起来就是它原本的样子。
/// </summary>
public static class BearingHousingCells
{
    public const string BodyRole = "body";
    public const string RetRole = "ret";
    public const string CapRole = "cap";
    /// <summary>
    /// Used as the open side of clip rectangles, so anything beyond ±1000 on that side is cut away.
    /// </summary>
    private const double Far = 1000.0;

    /// <summary>这个结构会被切成几块。分体结构是座体与座盖；否则装挡圈时是座体与挡圈，不装时只有座体。</summary>
    public static IReadOnlyList<string> MemberRoles(BearingHousingChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // S03 is tested before RetainerOn, so a split structure never gets a retainer member even
        // when RetainerOn is set. Of enforces the same rule.
        return c.Structure == BearingHousingStructure.S03
            ? new[] { BodyRole, CapRole }
            : c.RetainerOn
                ? new[] { BodyRole, RetRole }
                : (IReadOnlyList<string>)new[] { BodyRole };
    }

    public static IReadOnlyDictionary<string, BearingHousingMemberCells> All(BearingHousingChain c) =>
        MemberRoles(c).ToDictionary(static r => r, r => Of(c, r), StringComparer.Ordinal);

    public static BearingHousingMemberCells Of(BearingHousingChain c, string role)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(role);
        // The bore segments are computed once here and passed to whichever body or cap builder
        // runs. Retainer does not use them.
        var bore = BearingHousingProfile.Of(c).Segments;
        switch (role)
        {
            case BodyRole: return c.Structure == BearingHousingStructure.S02 ? FlangeBody(c, bore) : StandBody(c, bore);
            case CapRole when c.Structure == BearingHousingStructure.S03: return SplitCap(c, bore);
            case RetRole when c.Structure != BearingHousingStructure.S03 && c.RetainerOn: return Retainer(c);
            // Reached for unknown roles and for roles the structure lacks, for example "cap" on a
            // non-S03 chain or "ret" when RetainerOn is false.
            default: throw new ArgumentException(
                "结构 " + c.Structure + " 没有成员 " + role + "。", nameof(role));
        }
    }

    // ── 成员轮廓 ────────

    /// <summary>Y–Z 平面上的壳轮廓：<c>part</c> 取 full（整机）、low（分体下半）或 cap（分体座盖）。</summary>
    public static Paths64 BodyProfile(BearingHousingChain c, string part)
    {
        ArgumentNullException.ThrowIfNull(c);
        var ax = c.AxisX; var zc = c.AxisZ; var n = c.N;
        // The cap is the disk of radius Rb joined with the ear strip, clipped to keep only what
        // lies above zc + SplitGap. The gap then separates it from the low half, which stops at
        // zc.
        if (part == CapRole)
        {
            var head = CookieCutterPlanar.Union(
                BearingHousingCurves.Disk(ax, zc, c.Rb, n),
                BearingHousingCurves.Rect(-c.Rb, c.Rb, zc + c.SplitGap, zc + c.SplitGap + c.SplitEarH));
            return CookieCutterPlanar.Intersect(head, BearingHousingCurves.Rect(-Far, Far, zc + c.SplitGap, Far));
        }
        // The web rises from BaseT to the axis height zc and is joined with the disk around the
        // axis. The rectangle below trims anything that reaches under BaseT.
        var parts = new List<Paths64>
        {
            BearingHousingCurves.Rect(-c.BaseWeb / 2.0, c.BaseWeb / 2.0, c.BaseT, zc),
            BearingHousingCurves.Disk(ax, zc, c.Rb, n),
        };
        // Fillets are added only for a positive radius, as a mirrored pair at ±BaseWeb/2.
        if (c.BaseRootFillet > 1e-9)
        {
            parts.Add(BearingHousingCurves.RootFillet(c.BaseWeb / 2.0, c.BaseT, c.BaseRootFillet, false));
            parts.Add(BearingHousingCurves.RootFillet(-c.BaseWeb / 2.0, c.BaseT, c.BaseRootFillet, true));
        }
        // Any part value other than "low" gets neither the split ear strip nor the cut at zc. A
        // value other than "full" also gets no retainer lugs.
        var splitBody = part == "low";
        if (splitBody) parts.Add(BearingHousingCurves.Rect(-c.Rb, c.Rb, zc - c.SplitEarH, zc));
        var wholeHead = splitBody ? zc : Far;
        // Retainer lugs are added only to the one-piece body: a strip out to ±RetX plus a disk of
        // radius RetEarR at each end.
        if (part == "full" && c.RetainerOn)
        {
            parts.Add(BearingHousingCurves.Rect(-c.RetX, c.RetX, zc - c.RetEarR, zc + c.RetEarR));
            foreach (var s in new[] { 1.0, -1.0 })
                parts.Add(BearingHousingCurves.Disk(s * c.RetX, zc, c.RetEarR, BearingHousingCurves.Segments(c.RetEarR, 0.01)));
        }
        // Empty path sets are filtered out before the union.
        var profile = CookieCutterPlanar.Intersect(
            CookieCutterPlanar.Union(parts.Where(static r => r.Count > 0)),
            // 底板以下的部分不要；分体下半从中线截断。
            BearingHousingCurves.Rect(-Far, Far, c.BaseT, wholeHead));
        if (part == "full" && c.RetainerOn)
        {
            // The retainer holes are subtracted after clipping, so they pierce the lugs.
            profile = CookieCutterPlanar.Difference(profile, CookieCutterPlanar.Union(
                new[] { 1.0, -1.0 }.Select(s => BearingHousingCurves.Hole(s * c.RetX, zc, c.RetHoleD / 2.0)).Where(static r => r.Count > 0)));
        }
        return profile;
    }

    private static BearingHousingMemberCells StandBody(BearingHousingChain c, IReadOnlyList<BearingHousingBoreSegment> bp)
    {
        var split = c.Structure == BearingHousingStructure.S03;
        var prof = BodyProfile(c, split ? "low" : "full");
        // There is one Y segment per bore segment. All of them share the same profile and keep the
        // bore segment's radii unchanged.
        var buf = bp.Select(q => new BearingHousingYSegment(q.Y0, q.Y1, prof, q.R0, q.R1, c.AxisX, c.AxisZ, c.N, ZoneKey(q.Zone))).ToList();
        // The foot is a BaseW × BaseD rectangle in X–Y, centred at BaseYc.
        var foot = BearingHousingCurves.Rect(-c.BaseW / 2.0, c.BaseW / 2.0, c.BaseYc - c.BaseD / 2.0, c.BaseYc + c.BaseD / 2.0);
        var mh = BearingHousingMechanics.MountPoints(c);
        var holes = CookieCutterPlanar.Union(mh.Select(q => BearingHousingCurves.Hole(q.X, q.V, c.MountHoleD / 2.0)).Where(static r => r.Count > 0));
        var layers = new List<BearingHousingZLayer>();
        // A counterbore splits the foot into two layers. Example: BaseT 10 and MountCbH 3 give 0–7
        // with MountHoleD holes and 7–10 with MountCbD holes.
        if (c.MountCbH > 1e-9) // 沉头孔
        {
            var cb = CookieCutterPlanar.Union(mh.Select(q => BearingHousingCurves.Hole(q.X, q.V, c.MountCbD / 2.0)).Where(static r => r.Count > 0));
            layers.Add(new BearingHousingZLayer(0, c.BaseT - c.MountCbH, CookieCutterPlanar.Difference(foot, holes)));
            layers.Add(new BearingHousingZLayer(c.BaseT - c.MountCbH, c.BaseT, CookieCutterPlanar.Difference(foot, cb)));
        }
        else layers.Add(new BearingHousingZLayer(0, c.BaseT, CookieCutterPlanar.Difference(foot, holes)));
        var blocks = new List<BearingHousingZBlock> { new("foot", layers) };
        // On the split body the ears span zc − SplitEarH to zc, which matches the ear strip of the
        // low profile.
        if (split) blocks.AddRange(Ears(c, c.AxisZ - c.SplitEarH, c.AxisZ));
        return new BearingHousingMemberCells(BodyRole, buf, blocks);
    }

    private static BearingHousingMemberCells SplitCap(BearingHousingChain c, IReadOnlyList<BearingHousingBoreSegment> bp)
    {
        var prof = BodyProfile(c, CapRole);
        var buf = bp.Select(q => new BearingHousingYSegment(q.Y0, q.Y1, prof, q.R0, q.R1, c.AxisX, c.AxisZ, c.N, ZoneKey(q.Zone))).ToList();
        // The cap ears start at zc + SplitGap, leaving the same gap as the cap profile.
        var zs = c.AxisZ + c.SplitGap;
        var blocks = new List<BearingHousingZBlock>();
        blocks.AddRange(Ears(c, zs, zs + c.SplitEarH));
        return new BearingHousingMemberCells(CapRole, buf, blocks);
    }

    /// <summary>分体结构的耳座，左右各一块，中间开螺栓孔。</summary>
    private static IEnumerable<BearingHousingZBlock> Ears(BearingHousingChain c, double z0, double z1)
    {
        // Each ear covers the full Y0..Y1 span, and its bolt hole is centred along Y.
        var ye0 = c.Y0; var ye1 = c.Y1;
        foreach (var sgn in new[] { 1.0, -1.0 })
        {
            // The +x ear runs from Rb to SplitXo and the −x ear from −SplitXo to −Rb. The holes
            // sit at ±SplitXh.
            var x0 = sgn > 0 ? c.Rb : -c.SplitXo;
            var x1 = sgn > 0 ? c.SplitXo : -c.Rb;
            var ear = CookieCutterPlanar.Difference(BearingHousingCurves.Rect(x0, x1, ye0, ye1),
                BearingHousingCurves.Hole(sgn * c.SplitXh, (ye0 + ye1) / 2.0, c.SplitHoleD / 2.0));
            yield return new BearingHousingZBlock(sgn > 0 ? "ear+x" : "ear-x",
                new[] { new BearingHousingZLayer(z0, z1, ear) });
        }
    }

    private static BearingHousingMemberCells FlangeBody(BearingHousingChain c, IReadOnlyList<BearingHousingBoreSegment> bp)
    {
        var ax = c.AxisX; var zc = c.AxisZ;
        var plate = BearingHousingCurves.RoundedRect(0, 0, c.FlangeW, c.FlangeH, c.FlangeRc, 0.01);
        var bore = BearingHousingCurves.Disk(ax, zc, c.Rb, c.N);
        // The flange section is the rounded plate joined with the bore disk. Holes are cut per
        // slice below.
        var prof = CookieCutterPlanar.Union(plate, bore);
        var mh = BearingHousingMechanics.MountPoints(c);
        var holes = CookieCutterPlanar.Union(mh.Select(q => BearingHousingCurves.Hole(q.X, q.V, c.MountHoleD / 2.0)).Where(static r => r.Count > 0));
        var cb = c.MountCbH > 1e-9 ? CookieCutterPlanar.Union(mh.Select(q => BearingHousingCurves.Hole(q.X, q.V, c.MountCbD / 2.0)).Where(static r => r.Count > 0))
            : new Paths64();
        var nut = c.RetainerOn ? CookieCutterPlanar.Union(new[] { 1.0, -1.0 }
            .Select(s => BearingHousingCurves.Hole(s * c.RetX, 0, c.RetHoleD / 2.0)).Where(static r => r.Count > 0))
            : new Paths64();
        var pocket = c.RetainerOn ? CookieCutterPlanar.Union(new[] { 1.0, -1.0 }
            .Select(s => BearingHousingCurves.Hexagon(s * c.RetX, 0, c.Hardware.NutAf + c.RetPocketClear, 0))) : new Paths64();
        // These Y positions mark where the cutouts change: the flange face, the end of the nut
        // pocket and the start of the counterbore. Positions not strictly between Y0 and L are
        // dropped.
        var breaks = new List<double> { c.FlangeY1 };
        if (c.RetainerOn) breaks.Add(c.Y0 + c.RetPocket);
        if (c.MountCbH > 1e-9) breaks.Add(c.FlangeY1 - c.MountCbH);
        // Rounding to 9 decimals lets near-equal ends merge in Distinct. Example: bore segments
        // 0–5 and 5–20, FlangeY1 8 and MountCbH 2 give cuts {0,5,6,8,20}, so there are four
        // slices.
        var cuts = bp.SelectMany(q => new[] { q.Y0, q.Y1 })
            .Concat(breaks.Where(y => y > c.Y0 + 1e-9 && y < c.L - 1e-9))
            .Select(v => Math.Round(v, 9)).Distinct().Order().ToList();
        var buf = new List<BearingHousingYSegment>();
        for (var k = 0; k + 1 < cuts.Count; k++)
        {
            // Each slice is classified by its midpoint. In the example, slice 6–8 has midpoint 7 >
            // 6 and so gets the counterbore, while 8–20 lies past FlangeY1 and is bore only.
            var y0 = cuts[k]; var y1 = cuts[k + 1]; var y = (y0 + y1) / 2.0;
            Paths64 secProfile;
            if (y < c.FlangeY1)
            {
                var cutouts = new List<Paths64> { holes };
                if (c.MountCbH > 1e-9 && y > c.FlangeY1 - c.MountCbH) cutouts.Add(cb);
                cutouts.Add(nut);
                if (c.RetainerOn && y < c.Y0 + c.RetPocket) cutouts.Add(pocket);
                var cut = cutouts.Where(static r => r.Count > 0).ToList();
                secProfile = cut.Count == 0 ? prof : CookieCutterPlanar.Difference(prof, CookieCutterPlanar.Union(cut));
            }
            else secProfile = bore; // 短筒：没有外壳

            // Takes the first bore segment that holds the midpoint. A slice whose midpoint lies in
            // no bore segment produces no Y segment.
            var rr = -1;
            for (var j = 0; j < bp.Count; j++)
                if (y >= bp[j].Y0 && y <= bp[j].Y1) { rr = j; break; }
            if (rr < 0) continue;
            var s = bp[rr];
            // The radii are interpolated linearly inside the bore segment. Example: a segment 5–20
            // with R0 10 and R1 13, sliced at 5–6, gives f0 0 and f1 1/15, so radii 10 to 10.2.
            var f0 = (y0 - s.Y0) / (s.Y1 - s.Y0);
            var f1 = (y1 - s.Y0) / (s.Y1 - s.Y0);
            buf.Add(new BearingHousingYSegment(y0, y1, secProfile,
                s.R0 + (s.R1 - s.R0) * f0, s.R0 + (s.R1 - s.R0) * f1, ax, zc, c.N, ZoneKey(s.Zone)));
        }
        return new BearingHousingMemberCells(BodyRole, buf, Array.Empty<BearingHousingZBlock>());
    }

    private static BearingHousingMemberCells Retainer(BearingHousingChain c)
    {
        var ax = c.AxisX; var zc = c.AxisZ; var n = c.N;
        // The lug disks take their segment count from RetEarR rather than from N.
        var stamped = BearingHousingCurves.Segments(c.RetEarR, 0.01);
        var profile = CookieCutterPlanar.Difference(
            CookieCutterPlanar.Union(new[]
            {
                BearingHousingCurves.Disk(ax, zc, c.Rb, n),
                BearingHousingCurves.Rect(-c.RetX, c.RetX, zc - c.RetEarR, zc + c.RetEarR),
                BearingHousingCurves.Disk(c.RetX, zc, c.RetEarR, stamped),
                BearingHousingCurves.Disk(-c.RetX, zc, c.RetEarR, stamped),
            }),
            CookieCutterPlanar.Union(new[] { 1.0, -1.0 }.Select(s => BearingHousingCurves.Hole(s * c.RetX, zc, c.RetHoleD / 2.0))
                .Where(static r => r.Count > 0)));
        // The nose occupies the RetNose length just before RetY0.
        var axY = c.RetY0 - c.RetNose;
        var nose = c.RetNose > 1e-9;
        // The chamfer is clamped to [0, nose length], or to [0, RetT] without a nose. Example:
        // RetChamfer 1 and RetNose 0.5 give ch 0.5.
        var ch = Math.Max(0.0, Math.Min(c.RetChamfer, nose ? c.RetNose : c.RetT));
        var secs = new List<BearingHousingYSegment>();
        if (nose)
        {
            var nr = BearingHousingCurves.Disk(ax, zc, c.RetNoseR, n);
            // The "rc" section runs the radius from RetR + ch down to RetR over length ch, across
            // the nose disk of radius RetNoseR.
            secs.Add(new BearingHousingYSegment(axY, axY + ch, nr, c.RetR + ch, c.RetR, ax, zc, n, "rc"));
            secs.Add(new BearingHousingYSegment(axY + ch, c.RetY0, nr, c.RetR, c.RetR, ax, zc, n, "nose"));
            secs.Add(new BearingHousingYSegment(c.RetY0, c.RetY1, profile, c.RetR, c.RetR, ax, zc, n, "plate"));
        }
        else
        {
            // Without a nose the chamfer section uses the full retainer profile.
            secs.Add(new BearingHousingYSegment(c.RetY0, c.RetY0 + ch, profile, c.RetR + ch, c.RetR, ax, zc, n, "rc"));
            secs.Add(new BearingHousingYSegment(c.RetY0 + ch, c.RetY1, profile, c.RetR, c.RetR, ax, zc, n, "plate"));
        }
        // The filter on A1 − A0 removes degenerate sections, such as the chamfer section when ch
        // is 0.
        return new BearingHousingMemberCells(RetRole, secs.Where(static q => q.A1 - q.A0 > 1e-9).ToList(), Array.Empty<BearingHousingZBlock>());
    }

    /// <summary>面段所在带的短键。</summary>
    public static string ZoneKey(BearingHousingBoreZone z) => z switch
    {
        BearingHousingBoreZone.Shoulder => "sh",
        BearingHousingBoreZone.ShoulderChamfer => "shc",
        BearingHousingBoreZone.Seat => "seat",
        BearingHousingBoreZone.Lip => "lip",
        BearingHousingBoreZone.Entry => "entry",
        BearingHousingBoreZone.FrontShoulderChamfer => "fsc",
        _ => "fs",
    };

    /// <summary>
    /// 面段装成放样：起止截面就是 Y–Z 平面上的轮廓原样搬过来。不是锥就用筒，
    /// 是锥就要求两端的环能一一配上，否则说不清放样怎么连。
    /// </summary>
    internal static (BearingHousingLoft? loft, string? reason) BuildLoft(BearingHousingYSegment q)
    {
        // A non-cone section keeps each start ring as its own end ring.
        if (!q.IsCone)
        {
            var cyl = new List<BearingHousingLoftRing>();
            foreach (var p in q.StartSection) cyl.Add(new BearingHousingLoftRing(p, p));
            return (new BearingHousingLoft(cyl, similar: true), null);
        }
        var a = Math.Min(q.R0, q.R1);
        // 两端半径都是 0：按筒处理
        var v0 = !(Math.Max(q.R0, q.R1) > 1e-9);
        if (v0)
        {
            var cyl = new List<BearingHousingLoftRing>();
            foreach (var p in q.StartSection) cyl.Add(new BearingHousingLoftRing(p, p));
            return (new BearingHousingLoft(cyl, similar: true), null);
        }
        // A zero radius at one end only cannot be lofted, so the reason text is returned instead.
        if (!(a > 1e-9))
            return (null, BearingHousingGeometryText.T("bhx.cone.open"));
        // When both bore circles sit inside the wall as untouched holes, the wall rings (Rw) stay
        // fixed. Only one extra ring is added, running from the R0 circle to the R1 circle.
        var bothInside = Inside(q, q.R0) && Inside(q, q.R1);
        if (bothInside)
        {
            var cyl = q.Rw.Select(p => new BearingHousingLoftRing(p, p)).ToList();
            cyl.Add(new BearingHousingLoftRing(BoreRing(q, q.R0), BoreRing(q, q.R1)));
            return (new BearingHousingLoft(cyl, similar: true), null);
        }
        var st = q.StartSection;
        var en = q.EndSection;
        // Ring matching needs equal ring counts at both ends and at least one ring.
        if (st.Count != en.Count || st.Count == 0)
            return (null, BearingHousingGeometryText.T("bhx.cone.rings", st.Count, en.Count));
        // The allowed point movement grows with |R1 − R0| and keeps a fixed floor when the radii
        // are close. Distances are measured in the integer coordinates of Path64.
        var tol = 1.5 * Math.Abs(q.R1 - q.R0) * 1073741824.0 + 1073.741824; // 容差随半径差放宽
        var used = new bool[en.Count];
        var pairs = new List<BearingHousingLoftRing>();
        foreach (var i in st)
        {
            var n = i.Count;
            // 同点数、同绕向的环里取质心最近的一个。
            var sign = Math.Sign(Clipper2Lib.Clipper.Area(i));
            var c0 = Centroid(i);
            var best = -1;
            var bestD = double.PositiveInfinity;
            for (var j = 0; j < en.Count; j++)
            {
                if (used[j]) continue;
                if (en[j].Count != n || Math.Sign(Clipper2Lib.Clipper.Area(en[j])) != sign) continue;
                var c1 = Centroid(en[j]);
                var d = Math.Abs(c0.Item1 - c1.Item1) + Math.Abs(c0.Item2 - c1.Item2);
                if (d < bestD) { bestD = d; best = j; }
            }
            if (best < 0) return (null, BearingHousingGeometryText.T("bhx.cone.match"));
            used[best] = true;
            var paired = en[best];
            // Tries every cyclic shift of the paired ring and keeps the one with the smallest sum
            // of squared point distances.
            int best0 = 0; double bestSum = double.PositiveInfinity;
            for (var shift = 0; shift < n; shift++)
            {
                double ssum = 0;
                // The inner loop stops once the running sum already exceeds the best, because that
                // shift cannot win.
                for (var t = 0; t < n && ssum < bestSum; t++)
                {
                    var ddx = (double)(i[t].X - paired[(t + shift) % n].X);
                    var ddy = (double)(i[t].Y - paired[(t + shift) % n].Y);
                    ssum += ddx * ddx + ddy * ddy;
                }
                if (ssum < bestSum) { bestSum = ssum; best0 = shift; }
            }
            // The matched ring is rebuilt in the start ring's point order, so that index k on both
            // ends forms one loft edge.
            var mv = new Path64(n);
            for (var k = 0; k < n; k++)
            {
                var p = paired[(k + best0) % n];
                var ddx = (double)(i[k].X - p.X);
                var ddy = (double)(i[k].Y - p.Y);
                // Any point moving farther than tol rejects the whole loft, not just this ring.
                if (Math.Sqrt(ddx * ddx + ddy * ddy) > tol)
                    return (null, BearingHousingGeometryText.T("bhx.cone.move"));
                mv.Add(p);
            }
            pairs.Add(new BearingHousingLoftRing(i, mv));
        }
        return (new BearingHousingLoft(pairs, similar: false), null);
    }

    private static Path64 BoreRing(BearingHousingYSegment q, double r)
    {
        var ring = CookieCutterPlanar.ToPath(BearingHousingCurves.CircleRing(q.AxisX, q.AxisZ, r, q.N));
        // The point order is reversed after conversion to Path64, flipping the winding as returned
        // by CircleRing.
        ring.Reverse();
        return ring;
    }

    private static bool Inside(BearingHousingYSegment q, double r)
    {
        var disk = BearingHousingCurves.Disk(q.AxisX, q.AxisZ, r, q.N);
        // The disk must be a single path that lies wholly within Rw, so that Rw minus disk is
        // empty.
        if (disk.Count != 1 || CookieCutterPlanar.Difference(disk, q.Rw).Count != 0) return false;
        var minus = CookieCutterPlanar.Difference(q.Rw, disk);
        // Subtracting the disk must add exactly one path, and that path must use exactly the
        // disk's points. This holds only if the circle touches no wall edge.
        if (minus.Count != q.Rw.Count + 1) return false;
        var want = new HashSet<Clipper2Lib.Point64>(disk[0]);
        return minus.Any(p => p.Count == want.Count && p.All(want.Contains));
    }

    private static (double, double) Centroid(Path64 p)
    {
        double sx = 0, sy = 0;
        foreach (var q in p) { sx += q.X; sy += q.Y; }
        // Max(1, Count) keeps an empty path from dividing by zero, so its centroid is (0, 0).
        return (sx / Math.Max(1, p.Count), sy / Math.Max(1, p.Count));
    }
}
