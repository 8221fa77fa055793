/*
 * Checks headphone placement, builds and checks the wall-mount variant, and converts stand
 * parameter sets. CheckHeadphone tests the headphone model at its rest pose and small sideways
 * shifts against obstacles. It records clearances, the low clearance for S01, the band's lowest
 * point, a sampled lift-off path and a hand-reach box on the shared model, and reports issues
 * through c.W. BuildWall sets the saddle height, adds the plate and arm parts, checks hole
 * placement, and stores m.Wall with its tool-path prisms. CheckToolPaths reads m.Wall and m.Parts,
 * so it has to run after BuildWall.
 */
using System.Globalization;
using System.Text.Json;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// 耳机架参数编译。
/// </summary>
public static partial class HeadphoneStandParameterResolver
{
    /// <summary>
    /// Fills m.RestHits, m.Clearances, m.LowClearance, m.BandLow, m.PickPath, m.PathHit, m.HandBox
    /// and m.HandHits. Each stage reads what earlier stages stored, so their order matters.
    /// Cancellation is checked between stages.
    /// </summary>
    private static void CheckHeadphone(Build c, double width, double thickness,
        bool lowKnown, double doll, bool cupsKnown, CancellationToken token)
    {
        var m = c.Model;
        var g = c.W;
        string style = m.Style;
        var s = m.Saddle;                              // 马鞍在默认放置下的轮廓（posture.md §3）
        double reqS = c.V("req.s");                    // 必需净间隙（C-HPH-HP-GAP）
        bool lowCovered = false;
        // ---- 碰撞（C-HPH-HP-HIT）----
        var shifts = m.ShiftMax > Eps ? new[] { 0.0, -m.ShiftMax, m.ShiftMax } : new[] { 0.0 };
        foreach (double shift in shifts)
        {
            // Each hit is tagged with the shift that produced it, so the report can name the side
            // and the amount.
            foreach (var h in m.Collide(m.HeadphoneModel(0, 0, shift), "rest")) m.RestHits.Add(h with { Shift = shift });
        }
        // 净间隙（C-HPH-HP-GAP）：耳罩各件（band 除外）与每个障碍的最小分离距离。
        // 未知尺度耳机不报障碍间隙。
        if (cupsKnown)
        {
            var gapWho = new List<string>();
            // gapBest keeps, for each obstacle, the smallest separation over all non-band parts
            // and all shifts. gapWho keeps first-seen order before the ascending sort.
            var gapBest = new Dictionary<string, HeadphoneStandClearance>(StringComparer.Ordinal);
            foreach (double shift in shifts)
            {
                foreach (var part in m.HeadphoneModel(0, 0, shift).Parts.Where(h => h.Kind != "band"))
                    foreach (var obstacle in m.AllObstacles)
                    {
                        // For S01 the desk is left out of the gap check, matching how desk rest
                        // hits are filtered out below.
                        if (style == "S01" && obstacle.Kind == "desk") continue;
                        // Hit is negated, so overlap comes out negative and a gap comes out
                        // positive.
                        double clr = -HeadphoneStandSolid.Hit(part.Solid, obstacle.Solid);
                        if (!gapBest.TryGetValue(obstacle.Who, out var cur))
                        {
                            gapWho.Add(obstacle.Who);
                            gapBest[obstacle.Who] = new HeadphoneStandClearance(obstacle.Who, obstacle.Kind, clr, part.Who, shift);
                        }
                        else if (clr < cur.Separation)
                            gapBest[obstacle.Who] = new HeadphoneStandClearance(obstacle.Who, obstacle.Kind, clr, part.Who, shift);
                    }
            }
            m.Clearances.AddRange(gapWho.Select(k => gapBest[k]).OrderBy(x => x.Separation));
        }
        token.ThrowIfCancellationRequested();

        // ---- S01 被压：耳罩下沿净间隙 ----
        // 耳罩在底座上方时 base 为阻挡者，否则 desk 为阻挡者。
        if (style == "S01" && lowKnown)
        {
            var mc = m.Inputs;
            // The lower edge of the cups is Zr minus doll, minus AccL when a downward accessory is
            // on and the cups are known. For example, Zr 120, doll 30 and AccL 10 give t = 80.
            double t = m.Zr - doll - ((mc.AccOn && mc.AccDir == "down") && cupsKnown ? mc.AccL : 0);
            double y0 = 0;
            string b = "desk";
            string r;
            if (cupsKnown && !m.HeadphoneConflict)
            {
                var (_, hbx2, _, hby1) = HeadphoneStandPlanar.Bounds(m.BaseOutline);
                // The base blocks only if both the cup's outer x and its y reach lie inside the
                // base outline bounds. Otherwise the desk at height 0 blocks.
                bool headOverBody = mc.Sx / 2 - mc.Cx < hbx2 - Eps && Math.Abs(m.Ys0) - mc.Cy / 2 < hby1;
                if (headOverBody)
                {
                    y0 = m.Z0 + c.V("d.tb");
                    b = "base";
                }
                r = headOverBody ? "over" : "outside";
            }
            else
            {
                // With unknown cups or a headphone conflict, the base top is assumed to be the
                // blocker ("worst").
                y0 = m.Z0 + c.V("d.tb");
                b = "base";
                r = "worst";
            }
            double margin = t - y0;                    // 被压净间隙（耳罩下沿 − 阻挡者）
            double required = c.V("req.e");            // 必需净间隙
            // The last value is the Hp that would just meet the requirement. For example, Hp 100,
            // required 5 and margin 2 give 103.
            m.LowClearance = new HeadphoneStandLowClearance(t, y0, b, margin, r, required,
                m.Hp + (required - margin));
            if (margin < required - Eps)
            {
                var d = Fragment("under." + b);
                // A negative margin means the cups sink into the blocker, so the ".2" wording is
                // used.
                string msg = margin < 0
                    ? Phrase("C-HPH-HP-LOW.2", R(t, 1), R(m.Zr, 1), R(doll, 2), d, R(margin, 1), R(required, 2), R(m.Hp + (required - margin), 1))
                    : Phrase("C-HPH-HP-LOW", R(t, 1), R(m.Zr, 1), R(doll, 2), d, R(margin, 1), R(required, 2), R(m.Hp + (required - margin), 1));
                g.Error("C-HPH-HP-LOW", msg, "d.Hp", new HeadphoneStandIssueContext(Also: new[] { "hp.L" }, FixGen: "hpLow", Need: m.Hp + (required - margin)));
            }
        }

        // When the low clearance already fails, base rest hits are dropped below, so the same
        // contact is not reported twice.
        lowCovered = m.LowClearance is { } lc && lc.Clearance < lc.Required - Eps;
        var hits = m.RestHits.Where(h => !(style == "S01" && h.Kind == "desk") && !(lowCovered && h.Kind == "base")).ToList();
        // The parameter the hit error points to depends on the style.
        string iwHp = style == "S02" ? "c.Dy" : style == "S03" ? "w.Dw" : "d.Hp";
        if (hits.Count > 0)
        {
            // The deepest penetration is reported; the count of other hits is appended as text.
            var worst = hits.OrderByDescending(h => h.Penetration).First();
            string where = worst.Shift != 0 ? Phrase("hit.shift", worst.Shift > 0 ? "+y" : "−y", R(Math.Abs(worst.Shift), 2)) : "";
            string more = hits.Count > 1 ? Phrase("hit.more", hits.Count) : "";
            g.Error("C-HPH-HP-HIT", where.Length + more.Length == 0
                    ? Phrase("C-HPH-HP-HIT", worst.Part, worst.Obstacle, R(worst.Penetration, 2))
                    : Phrase("C-HPH-HP-HIT.2", worst.Part, worst.Obstacle, R(worst.Penetration, 2), where + more), iwHp,
                new HeadphoneStandIssueContext(FixGen: "hpHit", Hit: worst));
        }
        else if (cupsKnown)
        {
            // The entries added above were sorted by ascending separation, so the first failing
            // one is the tightest. The gap is only checked when there are no rest hits.
            var gapHit = m.Clearances.Where(x => x.Separation < reqS - Eps).ToList();
            if (gapHit.Count > 0)
            {
                var worst = gapHit[0];
                string where = worst.Shift != 0 ? Phrase("gap.shift", R(Math.Abs(worst.Shift), 2)) : "";
                g.Error("C-HPH-HP-GAP", where.Length == 0
                    ? Phrase("C-HPH-HP-GAP", worst.Part, worst.Obstacle, R(worst.Separation, 2), R(reqS, 2))
                    : Phrase("C-HPH-HP-GAP.2", worst.Part, worst.Obstacle, R(worst.Separation, 2), where, R(reqS, 2)),
                    style == "S02" ? "c.Dy" : style == "S03" ? "w.Dw" : "req.s",
                    new HeadphoneStandIssueContext(FixGen: "hpGap", Need: reqS - worst.Separation,
                        Hit: new HeadphoneStandHit(worst.Part, worst.Obstacle, worst.Kind, -worst.Separation, worst.Shift)));
            }
        }
        token.ThrowIfCancellationRequested();

        // ---- 冠带最低点（posture.md §3.5/§3.6）----
        if (!m.BandKnown) return;
        // The band's lowest point is searched at the centred pose, within a window of ±(saddle
        // Xmax + 1) in x, starting from Zr.
        var bandPart = m.HeadphoneModel(0, 0, 0).Parts.Where(h => h.Kind == "band").ToList();
        double low = m.Zr, halfX = s.Xmax + 1;
        foreach (var bp in bandPart)
        {
            var v = bp.Solid.Vertices;
            // Vertices inside the window lower the minimum directly.
            foreach (var p in v) if (Math.Abs(p.X) <= halfX) low = Math.Min(low, p.Z);
            // Every vertex pair that straddles a window edge is interpolated at that edge. So p =
            // (−10, 50) and r = (10, 30) with halfX 5 give z = 50 − 20·0.75 = 35.
            for (int q = 0; q < v.Length; q++)
            for (int r2 = q + 1; r2 < v.Length; r2++)
            {
                var p = v[q]; var r = v[r2];
                foreach (double edge in new[] { -halfX, halfX })
                    if ((p.X - edge) * (r.X - edge) < 0)
                        low = Math.Min(low, p.Z + (r.Z - p.Z) * (edge - p.X) / (r.X - p.X));
            }
        }
        m.BandLow = low;
        // The lift height clears the lip top by 2. For example, LipTop 40 and band low 35 give 7,
        // and any band above the lip still gives 2.
        double plateTopAllowance = Math.Max(0, m.LipTop - low) + 2.0;
        // S01 leaves by rising a further 30. The other styles move sideways to pyEnd, which lies
        // beyond the saddle half-width, Slt and half the given width, plus 4.
        double pyEnd = style == "S01" ? 0 : -(c.Sw / 2 + c.Slt + width / 2 + 4);
        var path = new List<(CadVector2, CadVector2)>
        {
            (new CadVector2(0, 0), new CadVector2(0, plateTopAllowance)),
            style == "S01"
                ? (new CadVector2(0, plateTopAllowance), new CadVector2(0, plateTopAllowance + 30))
                : (new CadVector2(0, plateTopAllowance), new CadVector2(pyEnd, plateTopAllowance))
        };
        m.PickPath = new HeadphoneStandPickPath(plateTopAllowance, pyEnd, path);

        HeadphoneStandPathHit? pathHit = null;
        // Each segment is sampled at nine points (u = 0, 1/8 … 1), and each point is tried at
        // every shift. The search stops at the first hit.
        for (int segment = 0; segment < path.Count && pathHit is null; segment++)
            for (int sample = 0; sample <= 8 && pathHit is null; sample++)
            {
                // The start of the first segment is the rest pose, which the rest checks already
                // cover.
                if (segment == 0 && sample == 0) continue;
                double u = sample / 8.0;
                var (a, b) = path[segment];
                double x = a.X + (b.X - a.X) * u, z = a.Y + (b.Y - a.Y) * u;
                foreach (double shift in shifts)
                {
                    // Band parts are ignored on the path. Only the first hit at a sample is kept,
                    // tagged with its shift.
                    var pathHits = m.Collide(m.HeadphoneModel(x, z, shift), "path").Where(h => h.Part is not ("band" or "bandExtH")).ToList();
                    if (pathHits.Count > 0) { pathHit = new HeadphoneStandPathHit(segment, u, x, z, shift, pathHits[0] with { Shift = shift }); break; }
                }
            }
        m.PathHit = pathHit;
        // A path hit is reported only when the rest pose itself has no hits.
        if (pathHit is not null && hits.Count == 0)
            g.Error("C-HPH-PATH-HIT", Phrase("C-HPH-PATH-HIT",
                Fragment(pathHit.Segment == 0 ? "path.lift" : style == "S01" ? "path.up" : "path.out"),
                R(pathHit.U * 100, 0), pathHit.Hit.Part, pathHit.Hit.Obstacle, R(pathHit.Hit.Penetration, 2)), "sd.h",
                new HeadphoneStandIssueContext(Hit: pathHit.Hit));

        // ---- 手伸位（posture.md §5.10）----
        double y2 = m.Ys0, handBottom = m.Zr + thickness + 2.0;
        // The hand box is 70 wide in x and 40 tall, starting 2 above Zr + thickness. In y it spans
        // ±40 around Ys0 for S01; other styles span from Ys0 − 40 to Ys0 + width/2.
        var handBox = HeadphoneStandSolid.AxisBox(-35, 35, y2 - 40, style == "S01" ? y2 + 40 : y2 + width / 2, handBottom, handBottom + 40);
        m.HandBox = handBox;
        // The saddle and the lip are excluded. Any other obstacle overlapping by more than Ct is
        // recorded by its Who.
        foreach (var o in m.AllObstacles)
            if (o.Kind is not ("saddle" or "lip") && HeadphoneStandSolid.Hit(handBox, o.Solid) > Ct)
                m.HandHits.Add(o.Who);
        // The warning lists at most three distinct obstacle names.
        if (m.HandHits.Count > 0)
            g.Warn("N-HPH-HAND-SPACE", Phrase("N-HPH-HAND-SPACE",
                R(40.0, 2), string.Join("、", m.HandHits.Distinct().Take(3))), "sd.h");
    }

    /// <summary>姿态切换意图：复制当前参数并把 <c>posture</c> 设为 <paramref name="to"/>。</summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> PostureSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A new ordinal dictionary is built, so the caller's map is not changed.
        return new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal)
        { ["posture"] = new TemplateEnumValue(to) };
    }

    /// <summary>壁挂孔基准切换意图（posture.md §5.8）。</summary>
    public static HeadphoneStandHoleBasisChange HoleBasisSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Six rounds to six decimals by formatting with "F6" in the invariant culture and parsing
        // the result back.
        double Six(double v) => double.Parse(v.ToString("F6", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        double hp = N(values, "w.Hp");
        bool fromFixed = E(values, "w.hb") == "fixed";
        double z1, z2;
        // The absolute hole heights are rebuilt from the current basis. Fixed means z1 and z1 +
        // sH; the other basis means eB from the bottom and Hp − eT from the top.
        if (fromFixed)
        {
            z1 = N(values, "w.z1");
            z2 = z1 + N(values, "w.sH");
        }
        else
        {
            z1 = N(values, "w.eB");
            z2 = hp - N(values, "w.eT");
        }
        var map = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal) { ["w.hb"] = new TemplateEnumValue(to) };
        double a, gap;
        // The same heights are re-expressed in the target basis. For example, Hp 120, eB 20 and eT
        // 30 give z1 20 and z2 90, which become z1 = 20 and sH = 70 under fixed.
        if (to == "fixed")
        {
            a = Six(z1);
            gap = Six(z2 - z1);
            map["w.z1"] = new TemplateNumberValue(a);
            map["w.sH"] = new TemplateNumberValue(gap);
        }
        else
        {
            a = Six(z1);
            gap = Six(hp - z2);
            map["w.eB"] = new TemplateNumberValue(a);
            map["w.eT"] = new TemplateNumberValue(gap);
        }
        return new HeadphoneStandHoleBasisChange(map, to, z1, z2, a, gap);
    }

    /// <summary>构件/诊断片段词条的文本；未知 key 原样返回（不抛，此处供构件名使用）。</summary>
    public static string Fragment(string key) => Fragments.TryGetValue(key, out var v) ? v : key;

    /// <summary>复合句词条按模板拼接。</summary>
    public static string Phrase(string key, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, Phrases[key], args);

    /// <summary>壁挂孔构件所属坐标字段对（eB/eT 或 z1/sH），随基准方案选择。</summary>
    public static (string Bottom, string Top) HoleFields(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        E(values, "w.hb") == "fixed" ? ("w.z1", "w.sH") : ("w.eB", "w.eT");

    // 壁挂（posture.md §5.7–§5.9）。
    private static void BuildWall(Build c)
    {
        var m = c.Model; var g = c.W; var v = c.Values;
        double Dw = c.V("w.Dw"), wa = c.V("w.wa"), ta = c.V("w.ta"), za = c.V("w.za");
        double Wp = c.V("w.Wp"), Hp = c.V("w.Hp"), tp = c.V("w.tp"), rp = c.V("w.rp");
        double dh = c.V("w.dh"), tool = c.V("w.tool");
        bool headKnown = c.K("w.dk"), heightKnown = c.K("w.hk");
        // Unknown head dimensions become NaN, and every later use of dk and hk is guarded by the
        // known flags.
        double dk = headKnown ? c.V("w.dk") : double.NaN, hk = heightKnown ? c.V("w.hk") : double.NaN;
        bool fixedBasis = E(v, "w.hb") == "fixed";
        double z1, z2;
        // Same height derivation as HoleBasisSwitch: the fixed basis uses z1 + sH, the edge basis
        // uses Hp − eT.
        if (fixedBasis) { z1 = c.V("w.z1"); z2 = z1 + c.V("w.sH"); }
        else { z1 = c.V("w.eB"); z2 = Hp - c.V("w.eT"); }

        m.Ys0 = -Dw;
        var s = HeadphoneStandSaddleProfile.Create(c.Form, c.Sc, c.SR, c.St, c.Sre, 0);
        double sadZ = za + ta / 2;
        // A profile at height 0 measures the saddle bottom at half the arm width. Zs then lifts it
        // so that this point rests on the arm top, za + ta/2.
        m.Zs = sadZ - s.BottomAt(wa / 2);
        m.Saddle = HeadphoneStandSaddleProfile.Create(c.Form, c.Sc, c.SR, c.St, c.Sre, m.Zs);
        m.SupportTop = sadZ;
        m.SupportHalf = wa / 2;

        // These are the outer and inner y of the saddle span; they are stored as YSaddleOut and
        // YSaddleIn.
        double y1Plate = m.Ys0 - c.Sw / 2 - c.Slt, y2Plate = m.Ys0 + c.Sw / 2 + c.Slt;
        var plate = HeadphoneStandPlanar.RoundedRectangle(-Wp / 2, Wp / 2, 0, Hp, rp);
        // The plate is a rounded rectangle with two holes of diameter dh at z1 and z2, extruded in
        // y from −tp to 0.
        AddPart(m, "body", "plate", "背板", 'y', plate,
            new[] { HeadphoneStandPlanar.Circle(0, z1, dh / 2, 28), HeadphoneStandPlanar.Circle(0, z2, dh / 2, 28) },
            -tp, 0, null, null, true);
        // 悬臂上底 yL=Ys0−Sw/2−Slt（posture.md §5.7/§5.8）。
        double yLGap = m.Ys0 - c.Sw / 2 - c.Slt;
        // The arm section spans wa by ta around za and runs in y from the saddle's outer edge to
        // mid-plate.
        AddPart(m, "body", "arm", "悬臂", 'y', Rect(-wa / 2, wa / 2, za - ta / 2, za + ta / 2), Array.Empty<CadVector2[]>(),
            yLGap, -tp / 2, null, null, false);

        // 悬臂须落在板内竖直范围（C-HPH-ARM-OUT），且 wa ≤ Wp（C-HPH-ARM-WIDE）
        if (za - ta / 2 < 0 || za + ta / 2 > Hp)
            g.Error("C-HPH-ARM-OUT", Phrase("C-HPH-ARM-OUT", R(za, 2), R(ta, 2), R(Hp, 2)), "w.za");
        if (wa > Wp + Eps)
            g.Error("C-HPH-ARM-WIDE", Phrase("C-HPH-ARM-WIDE", R(wa, 2), R(Wp, 2)), "w.wa");

        // If the inner edge of the saddle reaches past the plate face at −tp, the saddle would run
        // into the plate.
        if (y2Plate > -tp + Eps)
            g.Error("C-HPH-SAD-WALL", Phrase("C-HPH-SAD-WALL", R(Dw, 2), R(-y2Plate, 2)), "w.Dw", new HeadphoneStandIssueContext(FixGen: "sadWall"));
        // Under the fixed basis the upper hole moves with z1, so both holes point to w.z1.
        string zLo = fixedBasis ? "w.z1" : "w.eB", zHi = fixedBasis ? "w.z1" : "w.eT", zGap = fixedBasis ? "w.sH" : "w.eT";
        // The two holes must be at least 8 apart.
        if (z2 - z1 < 2 * 4 - Eps)
            g.Error("C-HPH-HOLE-SPACING", Phrase("C-HPH-HOLE-SPACING", R(z2 - z1, 2)), zGap);

        // gOf is the head radius when known, otherwise dh/2 + 1. Each hole centre needs gOf + 1 to
        // the plate edge. mg stores d − gOf, which can be negative.
        double gOf = headKnown ? dk / 2 : dh / 2 + 1; List<double> mg = new();
        foreach (var (z, idx) in new[] { (z1, 0), (z2, 1) })
        {
            bool inside = HeadphoneStandPlanar.Inside(new CadVector2(0, z), plate);
            double d = HeadphoneStandPlanar.Distance(new CadVector2(0, z), plate);
            double req = gOf + 1.0;
            if (!inside || d < req - Eps)
                g.Error("C-HPH-HOLE-EDGE", headKnown ? Phrase("C-HPH-HOLE-EDGE", idx == 1 ? Fragment("hole.upper") : Fragment("hole.lower"), R(inside ? d : -d, 2), R(gOf, 2), R(1.0, 2)) : Phrase("C-HPH-HOLE-EDGE.2", idx == 1 ? Fragment("hole.upper") : Fragment("hole.lower"), R(inside ? d : -d, 2), R(1.0, 2)), idx == 1 ? zHi : zLo, new HeadphoneStandIssueContext(FixGen: "holeEdge"));
            mg.Add(d - gOf);
        }
        double? hgMin = null;
        if (headKnown)
        {
            // g2 is the head's bearing width on each side of the hole. It must reach 0.8; for
            // example, dk 8 and dh 4 give 2.
            double g2 = (dk - dh) / 2; hgMin = g2;
            if (g2 < 2.0 * 0.4 - Eps)
                g.Error("C-HPH-HEAD-SEAT", g2 <= 0
                    ? Phrase("C-HPH-HEAD-SEAT", R(dk, 2), R(dh, 2))
                    : Phrase("C-HPH-HEAD-SEAT.2", R(dk, 2), R(dh, 2), R(g2, 2), R(2 * 0.4, 2)), "w.dh", new HeadphoneStandIssueContext(Also: new[] { "w.dk" }));
        }
        else g.Info("N-HPH-HEAD-UNKNOWN", Phrase("N-HPH-HEAD-UNKNOWN"), "w.dk");
        // The tool clearance radius is half of the larger of the head and the tool, plus 1.
        double rT = Math.Max(headKnown ? dk : 0, tool) / 2 + 1.0;
        // A hole is too near the arm when its centre is within ta/2 + gOf of za vertically.
        foreach (var (z, idx) in new[] { (z1, 0), (z2, 1) })
            if (Math.Abs(z - za) < ta / 2 + gOf && wa / 2 + gOf > 0)
                g.Error("C-HPH-HOLE-ARM", Phrase("C-HPH-HOLE-ARM", idx == 1 ? Fragment("hole.upper") : Fragment("hole.lower"), R(z, 2), R(za - ta / 2, 2), R(za + ta / 2, 2)), idx == 1 ? zHi : zLo, new HeadphoneStandIssueContext(Also: new[] { "w.za" }, FixGen: "toolPath"));

        var wall = new HeadphoneStandWall
        {
            Dw = Dw, Wa = wa, Ta = ta, Za = za, Wp = Wp, Hp = Hp, Tp = tp, Rp = rp,
            Dh = dh, Dk = dk, Hk = hk, Tool = tool, Z1 = z1, Z2 = z2, PlateOutline = plate,
            YSaddleOut = y1Plate, YSaddleIn = y2Plate,
            HeadKnown = headKnown, HeadHeightKnown = heightKnown,
            HeadBearing = hgMin, HoleMargins = mg, ToolRadius = rT,
            HeadGap = headKnown ? (double?)(Math.Abs(z2 - z1) - dk) : null
        };
        // Each tool-path prism runs from 80 beyond the saddle's outer edge to behind the plate,
        // through the head height when it is known, minus Ct.
        foreach (double z in new[] { z1, z2 })
            wall.ToolPaths.Add(new(z, HeadphoneStandSolid.Prism(
                HeadphoneStandSolidKind.Yp, HeadphoneStandPlanar.Circle(0, z, rT, 20), y1Plate - 80, -tp - (heightKnown ? hk : 0) - Ct), null));
        m.Wall = wall;
        var gd = Math.Abs(z2 - z1);
        // This builds the hint text wb for the two errors below. For example, gd 20 and tool 6
        // give rngHi 19 and rngLo min(6, 32) = 6, so hi is 19. With dh 4, fitLift is 5.6, so a
        // range from 5.6 to 19 is offered.
        double fitBare = gd - 1.0, fitLift = dh + 2 * 0.8;
        double rngHi = fitBare >= tool ? fitBare : double.NegativeInfinity;
        double rngLo = Math.Min(tool, 2 * (gd - 1.0 - tool / 2));
        double hi = Math.Max(rngHi, rngLo);
        string wb = hi >= fitLift - Eps
            ? Phrase("hw.range", R(fitLift, 2), R(hi, 2))
            : Phrase("hw.none", R(fitLift, 2));
        // Heads closer than dk overlap. Otherwise spacing below rT + dk/2 leaves no room for the
        // tool, and both errors ask for that spacing.
        if (headKnown && gd < dk - Eps)
            g.Error("C-HPH-HEADS-OVERLAP", Phrase("C-HPH-HEADS-OVERLAP", R(dk, 2), R(gd, 2), R(dk - gd, 2), wb), zGap, new HeadphoneStandIssueContext(Also: new[] { "w.dk" }, FixGen: "headsGap", Need: rT + dk / 2));
        else if (headKnown && gd < rT + dk / 2 - Eps)
            g.Error("C-HPH-TOOL-HEAD", Phrase("C-HPH-TOOL-HEAD", R(2 * rT, 1), R(1.0, 2), R(gd, 2), R(rT + dk / 2, 2), wb), zGap, new HeadphoneStandIssueContext(Also: new[] { "w.dk", "w.tool" }, FixGen: "headsGap", Need: rT + dk / 2));
        // Head and shank solids are added as references only when both the head diameter and
        // height are known. Only the heads are also added as obstacles.
        if (headKnown && heightKnown)
        {
            foreach (var (z, idx) in new[] { (z1, 0), (z2, 1) })
                m.References.Add(new(idx == 1 ? Fragment("head.upper") : Fragment("head.lower"), "head", HeadphoneStandSolid.Prism(
                    HeadphoneStandSolidKind.Yp, HeadphoneStandPlanar.Circle(0, z, dk / 2, 20), -tp - hk, -tp), false));
            foreach (var (z, idx) in new[] { (z1, 0), (z2, 1) })
                m.References.Add(new(idx == 1 ? Fragment("shank.upper") : Fragment("shank.lower"), "shank", HeadphoneStandSolid.Prism(
                    HeadphoneStandSolidKind.Yp, HeadphoneStandPlanar.Circle(0, z, Math.Max(1.0, dh / 2 - 0.3), 14), -tp, 24), true));
            foreach (var r in m.References.Where(r => r.Kind == "head")) m.Obstacles.Add(r);
        }
        else if (headKnown && !heightKnown)
            g.Info("N-HPH-HEAD-HEIGHT-UNKNOWN", Phrase("N-HPH-HEAD-HEIGHT-UNKNOWN"), "w.hk");
        // The wall is a large box on the y ≥ 0 side, where the plate's back face is at y = 0.
        m.Obstacles.Add(new HeadphoneStandReference("墙面", "wall",
            HeadphoneStandSolid.AxisBox(-300, 300, 0, 300, -300, 400), false));
    }

    private static void CheckToolPaths(Build c)
    {
        // The null-forgiving read of Wall relies on BuildWall having run first.
        var m = c.Model; var g = c.W; var w = m.Wall!;
        bool fixedBasis = E(c.Values, "w.hb") == "fixed";
        var occupied = m.Parts.Where(p => p.Tag is not "plate").ToList();
        for (int i = 0; i < w.ToolPaths.Count; i++)
        {
            var tp = w.ToolPaths[i];
            // Each tool path stores the name of the first non-plate part it overlaps by more than
            // Ct, or null.
            var first = occupied.FirstOrDefault(p => p.Pieces.Any(pc => HeadphoneStandSolid.Hit(tp.Solid, pc) > Ct));
            w.ToolPaths[i] = tp with { Blocker = first?.Name };
            // The tool-path error is suppressed once C-HPH-HOLE-ARM has been raised. Under the
            // fixed basis it points to w.z1 for both holes.
            if (first is not null && !g.Has("C-HPH-HOLE-ARM"))
                g.Error("C-HPH-TOOL-PATH", Phrase("C-HPH-TOOL-PATH",
                    Fragment(i == 1 ? "hole.upper" : "hole.lower"), R(2 * w.ToolRadius, 1), first.Name),
                    fixedBasis ? "w.z1" : (i == 1 ? "w.eT" : "w.eB"), new HeadphoneStandIssueContext(Also: new[] { "w.za" }, FixGen: "toolPath"));
        }
    }
}
