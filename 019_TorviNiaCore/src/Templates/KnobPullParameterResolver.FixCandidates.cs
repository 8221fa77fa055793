/*
 * Turns a failed check issue or an info note on a knob-pull model into concrete parameter-change
 * candidates. Fixes and NoteFixes check the index, take the fix-generator key from the issue's
 * parallel context entry or from the note itself, and pass it to Verify together with the current
 * values and model. Candidates maps such a key to a list of actions, each with the parameter
 * assignments to apply and the values to report. It derives them from the current parameters (read
 * through N and E) and from geometry already computed on the model: pocket, chain, screw, nut,
 * finger hit and positions. Many cases add a candidate only when a guard holds or a model part
 * exists, so a key can yield nothing.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// Per check issue and per info note, ranked parameter-change candidates together with the
/// values they set, so the root parameter can be changed instead of a downstream one.
/// </summary>
public static partial class KnobPullParameterResolver
{
    /// <summary>Harness one candidate's per-parameter values into the satisfied/strict/messages shape.</summary>
    private static List<(string Action, string[] Messages, Dictionary<string, TemplateParameterValue> Values)> Candidates(IReadOnlyDictionary<string, TemplateParameterValue> p, KnobPullModel g, string fixGen, string position)
    {
        // Each tuple holds an action id, its message values and the parameter assignments that
        // candidate would apply.
        var c = new List<(string, string[], Dictionary<string, TemplateParameterValue>)>();
        // Plan takes the messages last so they can be passed as params, but stores them before the
        // values to match the tuple order.
        void Plan(string action, Dictionary<string, TemplateParameterValue> vals, params string[] messages) => c.Add((action, messages, vals));
        double Nu(string key) => N(p, key);
        // The style, sizing mode, pocket and chain are read once here and shared by every case
        // below; sizeBy is true only when n.by is the enum value "size".
        var styleT = E(p, "style");
        var sizeBy = E(p, "n.by") == "size";
        var pocket = g.Pocket;
        var chain = g.Chain;
        // A key with no matching case falls through, and the empty list is returned.
        switch (fixGen)
        {
            case "petalFlat":
            {
                // THE Dm/Dv SYMMETRIC PAIR
                var dm = Nu("k.Dm");
                var dv = Nu("k.Dv");
                // Each candidate moves one side of the pair relative to the other by 4. With k.Dv
                // = 20 and k.Dm = 22, the first sets k.Dm from Up(24, 1) and the second sets k.Dv
                // from Dn(18, 1).
                Plan("Fix.C-KNP-PETAL-FLAT", Set(("k.Dm", Up(dv + 4, 1))), R(Up(dv + 4, 1)));
                Plan("Fix.C-KNP-PETAL-FLAT.2", Set(("k.Dv", Dn(dm - 4, 1))), R(Dn(dm - 4, 1)));
                break;
            }
            case "edgeRound":
            {
                // THE EDGE-ROUNDING CAP
                var th = Nu("k.th");
                // The rounding k.re is limited by half the thickness. With k.th = 3, k.re is set
                // from Dn(1.5, 100). The second candidate instead grows k.th to twice the current
                // k.re, so k.re = 2 gives Up(4, 10).
                Plan("Fix.C-KNP-EDGE-ROUND", Set(("k.re", Dn(th / 2, 100))), R(Dn(th / 2, 100)));
                Plan("Fix.C-KNP-EDGE-ROUND.2", Set(("k.th", Up(2 * Nu("k.re"), 10))), R(Up(2 * Nu("k.re"), 10)));
                break;
            }
            case "petalRound":
            {
                // THE PETAL APEX FILLET
                var (reMax, _, _) = KnobPullPolygons.PetalCurvature(Nu("k.Dm"), Nu("k.Dv"), (int)Math.Round(Nu("k.n")));
                Plan("Fix.C-KNP-PETAL-ROUND", Set(("k.re", Dn(reMax, 100))), R(Dn(reMax, 100)));
                // Dropping one or two petals is offered only while at least 3 remain. k.n = 5 adds
                // two candidates under the same action id (4 and 3), k.n = 4 adds one (3), and k.n
                // = 3 adds none.
                foreach (var drop in new[] { 1, 2 }) if (Nu("k.n") - drop >= 3) Plan("Fix.C-KNP-PETAL-ROUND.2", Set(("k.n", Nu("k.n") - drop)), R(Nu("k.n") - drop, 0));
                Plan("Fix.C-KNP-PETAL-ROUND.3", Set(("k.Dv", Up(Nu("k.Dv") + 2, 1))), R(Up(Nu("k.Dv") + 2, 1)));
                break;
            }
            case "filletOver":
            {
                // halfBase is the radius left after the edge rounding: half of k.D for style S01,
                // half of k.Dv otherwise, minus k.re. With k.D = 30 and k.re = 1, halfBase = 14.
                var halfBase = (styleT == "S01" ? Nu("k.D") / 2 : Nu("k.Dv") / 2) - Nu("k.re");
                // The k.rf candidate exists only if the hole radius still fits inside halfBase.
                // With k.dn = 10, 14 - 5 = 9, so k.rf is set from Dn(8.9, 10) and clamped at 0.
                if (halfBase - Nu("k.dn") / 2 >= 0)
                {
                    var rfSafe = Math.Max(0, Dn(halfBase - Nu("k.dn") / 2 - 0.1, 10));
                    Plan("Fix.C-KNP-FILLET-OVER", Set(("k.rf", rfSafe)), R(rfSafe));
                }
                // The remaining candidates are always offered: shrink k.dn to fit halfBase minus
                // the current fillet, or grow the outer size. With k.dn = 10, k.rf = 2 and k.re =
                // 1, needSize comes from Up(2 × (5 + 2 + 1 + 0.5), 1) = Up(17, 1).
                var dnSafe = Dn(2 * (halfBase - Nu("k.rf") - 0.1), 10);
                Plan("Fix.C-KNP-FILLET-OVER.2", Set(("k.dn", dnSafe)), R(dnSafe));
                var needSize = Up(2 * (Nu("k.dn") / 2 + Nu("k.rf") + Nu("k.re") + 0.5), 1);
                if (styleT == "S01")
                    Plan("Fix.C-KNP-FILLET-OVER.3", Set(("k.D", needSize)), R(needSize));
                else
                    Plan("Fix.C-KNP-FILLET-OVER.4", Set(("k.Dv", needSize)), R(needSize));
                break;
            }
            case "entryGrip":
            case "pocketHead":
            {
                // Without a pocket on the model, neither key produces candidates.
                if (pocket is null) break;
                var fg = fixGen == "entryGrip" ? "Fix.C-KNP-ENTRY-GRIP" : "Fix.C-KNP-POCKET-HEAD";
                // Style S03 gets only the u.yu candidate under the pocket-head id, even for
                // entryGrip, and this break leaves the switch.
                if (styleT == "S03")
                {
                    var yuFree = Up(pocket.Top + 1, 1);
                    Plan("Fix.C-KNP-POCKET-HEAD.3", Set(("u.yu", yuFree)), R(yuFree));
                    break;
                }
                // The entryGrip key reserves at least 4 for the fillet, while pocketHead uses k.rf
                // as is. With k.hb = 20, k.rf = 2 and pocket.Hp = 6, sSafe is 10 for entryGrip and
                // 12 for pocketHead. The n.s candidate needs sSafe of at least 2.
                var sSafe = Nu("k.hb") - (fixGen == "entryGrip" ? Math.Max(Nu("k.rf"), 4) : Nu("k.rf")) - pocket.Hp;
                if (sSafe >= 2) Plan(fg, Set(("n.s", Dn(sSafe, 10))), R(Dn(sSafe, 10)));
                // The k.hb candidate is always added here and uses the floored fillet allowance of
                // 4 for both keys.
                var hbSafe = Up(pocket.Top + Math.Max(Nu("k.rf"), 4) + 0.1, 10);
                Plan(fg + ".2", Set(("k.hb", hbSafe)), R(hbSafe));
                break;
            }
            case "blindDeep":
            {
                if (pocket is null) break;
                // A non-finite model top falls back to a value built from parameters: u.yu + u.bt
                // for S03, k.hb + k.th otherwise. k.hb = 20 and k.th = 5 give top = 25 and limit =
                // 23.
                var top = double.IsFinite(g.Top) ? g.Top
                    : styleT == "S03" ? Nu("u.yu") + Nu("u.bt") : Nu("k.hb") + Nu("k.th");
                var limit = styleT == "S03" ? Math.Min(Nu("u.yu"), top - 2) : top - 2;
                // The negated comparison also breaks when limit is NaN, so no candidate is planned
                // unless limit is a real value at or above the pocket top.
                if (!(limit >= pocket.Top)) break;
                Plan("Fix.C-KNP-BLIND-DEEP", Set(("n.b", Dn(limit, 10))), R(Dn(limit, 10)));
                break;
            }
            case "blindShort":
            {
                if (pocket is null) break;
                // A known chain pushes n.b one past the tip, but never below the pocket top.
                // Otherwise the target is one above the pocket top.
                var yFree = Math.Max(pocket.Top, chain.Known ? chain.YTip + 1 : pocket.Top + 1);
                Plan("Fix.C-KNP-BLIND-SHORT", Set(("n.b", Up(yFree, 10))), R(Up(yFree, 10)));
                break;
            }
            case "endThin":
            {
                // The single candidate sets n.s to the fixed value 2 no matter what the current
                // parameters are.
                Plan("Fix.C-KNP-END-THIN", Set(("n.s", 2)), R(2));
                break;
            }
            case "footRound":
            {
                // The foot rounding is capped at half of the smaller foot side. u.fx = 12 and u.fz
                // = 8 give Dn(4, 100).
                var frMax = Dn(Math.Min(Nu("u.fx"), Nu("u.fz")) / 2, 100);
                Plan("Fix.C-KNP-FOOT-ROUND", Set(("u.fr", frMax)), R(frMax));
                break;
            }
            case "bridgeEdge":
            {
                // There are three ways to satisfy bz + 2·fr ≤ fz. With u.fz = 10, u.fr = 2 and
                // u.bz = 8, the raw values are bz 6, fr 1 and fz 12. The fr candidate is skipped
                // when bz already exceeds fz.
                var bzSafe = Dn(Nu("u.fz") - 2 * Nu("u.fr"), 10);
                Plan("Fix.C-KNP-BRIDGE-EDGE", Set(("u.bz", bzSafe)), R(bzSafe));
                if ((Nu("u.fz") - Nu("u.bz")) / 2 >= 0)
                {
                    var frSafe = Dn((Nu("u.fz") - Nu("u.bz")) / 2, 100);
                    Plan("Fix.C-KNP-BRIDGE-EDGE.2", Set(("u.fr", frSafe)), R(frSafe));
                }
                var fzFree = Up(Nu("u.bz") + 2 * Nu("u.fr"), 10);
                Plan("Fix.C-KNP-BRIDGE-EDGE.3", Set(("u.fz", fzFree)), R(fzFree));
                break;
            }
            case "footOverlap":
            case "gripNone":
            {
                var pBoard = g.P;
                var fo = fixGen == "gripNone" ? "Fix.C-KNP-GRIP-NONE" : "Fix.C-KNP-FOOT-OVERLAP";
                // A board pitch change is offered only when u.by is "free": fx + 2·ri + 10. With
                // u.fx = 20 and u.ri = 3, that gives Up(36, 1).
                if (E(p, "u.by") == "free") { var pFree = Up(Nu("u.fx") + 2 * Nu("u.ri") + 10, 1); Plan(fo, Set(("u.P", pFree)), R(pFree)); }
                // The u.fx candidate leaves 2·ri + 4 of the board and needs at least 3 left. P =
                // 30 and ri = 3 give a raw value of 20. For gripNone, the u.ri candidate then uses
                // (30 - 20) / 2 - 1 = 4, clamped at 0.
                if (pBoard - 2 * Nu("u.ri") - 4 >= 3) { var fxSafe = Dn(pBoard - 2 * Nu("u.ri") - 4, 10); Plan(fo + ".2", Set(("u.fx", fxSafe)), R(fxSafe)); }
                if (fixGen == "gripNone")
                {
                    var riSafe = Math.Max(0, Dn((pBoard - Nu("u.fx")) / 2 - 1, 10));
                    Plan("Fix.C-KNP-GRIP-NONE.3", Set(("u.ri", riSafe)), R(riSafe));
                }
                break;
            }
            case "filletTall":
            {
                // Either the fillet drops below the u.yu height (u.yu - 1, clamped at 0), or u.yu
                // rises one above the fillet.
                var riZero = Math.Max(0, Dn(Nu("u.yu") - 1, 10));
                var yuFree = Up(Nu("u.ri") + 1, 10);
                Plan("Fix.C-KNP-FILLET-TALL", Set(("u.ri", riZero)), R(riZero));
                Plan("Fix.C-KNP-FILLET-TALL.2", Set(("u.yu", yuFree)), R(yuFree));
                break;
            }
            case "pocketWall":
            {
                // The first position with the matching name is used, falling back to the first
                // position. With no positions, mt is null and the gap defaults to 1.0.
                var trial = g.Positions.FirstOrDefault(x => x.Name == "巔" && (position != "巓" || x.Name == position)) ?? g.Positions.FirstOrDefault();
                var mt = trial?.Metrics;
                // The gap is 1.6 - Residual + 0.2 per side. A residual of 1.0 gives 0.8, so k.dn =
                // 10 becomes Up(11.6, 10).
                var gap = mt is not null ? 1.6 - mt.Residual + 0.2 : 1.0;
                if (styleT != "S03")
                {
                    var nFree = Up(Nu("k.dn") + 2 * gap, 10);
                    Plan("Fix.C-KNP-POCKET-WALL", Set(("k.dn", nFree)), R(nFree));
                }
                else
                {
                    var fzFree = Up(Nu("u.fz") + 2 * gap, 10);
                    var fxFree = Up(Nu("u.fx") + 2 * gap, 10);
                    var pitch = Up(2 * gap, 10);
                    Plan("Fix.C-KNP-POCKET-WALL.2", Set(("u.fz", fzFree)), R(fzFree));
                    Plan("Fix.C-KNP-POCKET-WALL.3", Set(("u.fx", fxFree)), R(fxFree));
                    // This candidate grows both foot sides together and reports the per-side
                    // growth 2·gap instead of a side length.
                    Plan("Fix.C-KNP-POCKET-WALL.4", Set(("u.fx", fxFree), ("u.fz", fzFree)), R(pitch));
                }
                // n.gf is lowered to 0.3 only in margin mode and only when it is above 0.3. A
                // non-zero n.dw also gets a reset to 0, with no message.
                if (!sizeBy && Nu("n.gf") > 0.3) Plan("Fix.C-KNP-POCKET-WALL.5", Set(("n.gf", 0.3)), R(0.3));
                if (Nu("n.dw") > 0) Plan("Fix.C-KNP-NUT-PATH", Set(("n.dw", 0)));
                break;
            }
            case "chanWall":
            {
                var screwD = g.Screw?.D ?? 0.0;
                var t = g.Positions.FirstOrDefault(x => x.Name == "巔" && (position != "巓" || x.Name == position)) ?? g.Positions.FirstOrDefault();
                var ct = t?.Metrics;
                // The gap is 2 - Channel + 0.1 per side, or 1.0 without position metrics. A
                // missing screw counts as diameter 0 in the test below.
                var gap = ct is not null ? 2 - ct.Channel + 0.1 : 1.0;
                // Shrinking n.dc is offered only if it still clears the screw by more than 0.2.
                // With Channel = 1.5, gap = 0.6, so n.dc = 5 and screw D = 3 give 3.8 > 3.2, and
                // the candidate is added.
                if (Nu("n.dc") - 2 * gap > screwD + 0.2)
                {
                    var dcSafe = Dn(Nu("n.dc") - 2 * gap, 10);
                    Plan("Fix.C-KNP-CHAN-WALL", Set(("n.dc", dcSafe)), R(dcSafe));
                }
                if (styleT != "S03")
                {
                    var nFree = Up(Nu("k.dn") + 2 * gap, 10);
                    Plan("Fix.C-KNP-CHAN-WALL.2", Set(("k.dn", nFree)), R(nFree));
                }
                else
                {
                    var fxFree = Up(Nu("u.fx") + 2 * gap, 10);
                    Plan("Fix.C-KNP-CHAN-WALL.3", Set(("u.fx", fxFree)), R(fxFree));
                }
                break;
            }
            case "chanTight":
            case "nutSeat":
            {
                var screw = g.Screw;
                if (screw is null) break;
                // Both keys open the channel to the screw diameter plus 0.6, and nothing is
                // offered when the model has no screw.
                var dcFree = Up(screw.D + 0.6, 10);
                Plan("Fix.C-KNP-NUT-SEAT", Set(("n.dc", dcFree)), R(dcFree));
                break;
            }
            case "nutFit":
            {
                // This applies only in size mode and with a nut. W gets Sf + 0.3 and H gets M +
                // 0.4 before the Up call. The alternative switches n.by to margin with gaps 0.3
                // and 0.4 and reports no values.
                if (!sizeBy) break;
                var nut = g.Nut;
                if (nut is null) break;
                var wFree = Up(nut.Sf + 0.3, 10);
                var hFree = Up(nut.M + 0.4, 10);
                Plan("Fix.C-KNP-NUT-FIT", Set(("n.W", wFree), ("n.H", hFree)), R(wFree), R(hFree));
                var fit = Set(("n.gf", 0.3), ("n.ga", 0.4));
                fit["n.by"] = new TemplateEnumValue("margin");
                Plan("Fix.C-KNP-NUT-FIT.2", fit);
                break;
            }
            case "slotShape":
            case "nutPath":
            {
                // The n.dw reset is planned before the null checks, so it survives even when the
                // nut or pocket is missing.
                Plan("Fix.C-KNP-NUT-PATH", Set(("n.dw", 0)));
                var nut = g.Nut;
                if (nut is null || pocket is null) break;
                // The slot width cap is the nut's Sf plus 0.2, less the pocket's Wp.
                var swCap = Up(nut.Sf + 0.2 - pocket.Wp, 100);
                Plan("Fix.C-KNP-NUT-PATH.2", Set(("n.dw", swCap)), R(swCap));
                break;
            }
            case "rotFree":
            {
                Plan("Fix.C-KNP-NUT-PATH", Set(("n.dw", 0)));
                var screw = g.Screw;
                // A missing nut makes the right side -0.3, so any pocket with a non-negative Dc
                // passes this test.
                if (screw is not null && pocket is not null && pocket.Dc / 2 >= (g.Nut?.EEffective ?? 0) / 2 - 0.3)
                {
                    var dcFree = Up(screw.D + 0.6, 10);
                    Plan("Fix.C-KNP-ROT-FREE", Set(("n.dc", dcFree)), R(dcFree));
                }
                var nut = g.Nut;
                if (nut is null) break;
                // Size mode widens n.W; margin mode reuses the pocket-wall id to set n.gf to 0.3.
                if (sizeBy)
                {
                    var wFree = Up(nut.Sf + 0.3, 10);
                    Plan("Fix.C-KNP-ROT-FREE.2", Set(("n.W", wFree)), R(wFree));
                }
                else Plan("Fix.C-KNP-POCKET-WALL.5", Set(("n.gf", 0.3)), R(0.3));
                break;
            }
            case "pocketNeedHw":
            {
                var setSize = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["n.by"] = new TemplateEnumValue("size") };
                // Switching to size mode reports the current n.W and n.H. The alternative turns on
                // h.use with no reported values.
                Plan("Fix.C-KNP-POCKET-NEED-HW", setSize, R(Nu("n.W")), R(Nu("n.H")));
                Plan("Fix.C-KNP-POCKET-NEED-HW.2", new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["h.use"] = new TemplateBooleanValue(true) });
                break;
            }
            case "matchNeedBoard":
            {
                // The board pitch is copied from b.P0, and u.by is forced to "free" in the same
                // candidate so the pitch is actually used.
                var pUp = Nu("b.P0");
                var setBoard = Set(("u.P", pUp));
                setBoard["u.by"] = new TemplateEnumValue("free");
                Plan("Fix.C-KNP-MATCH-NEED-BOARD", setBoard, R(pUp));
                Plan("Fix.C-KNP-MATCH-NEED-BOARD.2", new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["b.use"] = new TemplateBooleanValue(true) });
                break;
            }
            case "chainS":
            {
                if (!chain.Known || pocket is null || g.Nut is null) break;
                var M = chain.M;
                var thickAt = g.Exclusion;
                // n.s must lie between sHoleClear, which is at least 2, and sPassLimit. With no
                // thread, YTip = 20 and M = 5 give a limit of 15 and a clearance of 2. The two
                // reference values come from Dn of the limit and Up of the clearance.
                var sPassLimit = chain.Thread ? chain.YU2 - M + thickAt : chain.YTip - M;
                var sHoleClear = Math.Max(2, chain.Thread ? chain.YU1 - thickAt : 0);
                double[] refSet = [Dn(sPassLimit, 10), Up(sHoleClear, 10)];
                // Each reference value is kept only if it stays inside both bounds and at least 2,
                // with Eps slack.
                foreach (var sSafe in refSet) if (sSafe >= sHoleClear - Eps && sSafe <= sPassLimit + Eps && sSafe >= 2 - Eps)
                {
                    var boardNeeded = sSafe + pocket.Hp;
                    // When the board is too short for n.s plus the pocket height, n.b is raised
                    // too. A reference value of 15 with Hp = 6 needs 21, so a board B of 18 leads
                    // to n.b from Up(max(21, 21), 10).
                    if (pocket.B < boardNeeded)
                    {
                        var bSafe = Up(Math.Max(boardNeeded, chain.YTip + 1), 10);
                        Plan("Fix.C-KNP-NOT-REACH.2", Set(("n.s", sSafe), ("n.b", bSafe)), R(sSafe), R(bSafe));
                    }
                    else Plan("Fix.C-KNP-NOT-REACH", Set(("n.s", sSafe)), R(sSafe));
                }
                break;
            }
            case "tipBottom":
            {
                if (!chain.Known) break;
                // The bottom is placed one unit past the chain tip and is offered only when the
                // chain is known.
                var bm = chain.YTip + 1;
                var bSafe = Up(bm, 10);
                Plan("Fix.C-KNP-TIP-BOTTOM", Set(("n.b", bSafe)), R(bSafe));
                break;
            }
            case "fingerHit":
            {
                var f = g.Finger;
                if (f is null) break;
                var flangeT = N(p, "f.t");
                var flangeW = N(p, "f.w");
                // A board hit is cleared by raising the board or the u.yu height to the flange
                // thickness plus 0.6, and no other candidate is offered.
                if (f.HitName == Phrase("fpart.board"))
                {
                    var hbNeed = Up(flangeT + 0.6, 10);
                    if (styleT != "S03") Plan("Fix.C-KNP-FINGER-HIT", Set(("k.hb", hbNeed)), R(hbNeed));
                    else Plan("Fix.C-KNP-FINGER-HIT.2", Set(("u.yu", hbNeed)), R(hbNeed));
                    break;
                }
                if (styleT != "S03")
                {
                    if (Nu("k.rf") > 0) Plan("Fix.C-KNP-FINGER-HIT.3", Set(("k.rf", 0)));
                    // Every resize uses the penetration plus 0.6 per side. A penetration of 1.0
                    // shrinks k.dn by 3.2 and grows k.D or k.Dv by 3.2.
                    var nShoe = Dn(Nu("k.dn") - 2 * (f.Penetration + 0.6), 10);
                    Plan("Fix.C-KNP-FINGER-HIT.4", Set(("k.dn", nShoe)), R(nShoe));
                    var dNeed = styleT == "S01" ? Up(Nu("k.D") + 2 * (f.Penetration + 0.6), 1) : Up(Nu("k.Dv") + 2 * (f.Penetration + 0.6), 1);
                    if (styleT == "S01") Plan("Fix.C-KNP-FINGER-HIT.5", Set(("k.D", dNeed)), R(dNeed));
                    else Plan("Fix.C-KNP-FINGER-HIT.6", Set(("k.Dv", dNeed)), R(dNeed));
                }
                else
                {
                    // Only a hit on one of the three foot parts fits u.fx into the board, leaving
                    // the flange width plus 1.2.
                    if (f.HitName == Phrase("fpart.foot") || f.HitName == Phrase("fpart.footInL") || f.HitName == Phrase("fpart.footInR"))
                    {
                        var fxFit = Dn(g.P - flangeW - 1.2, 10);
                        Plan("Fix.C-KNP-FINGER-HIT.7", Set(("u.fx", fxFit)), R(fxFit));
                    }
                    // These S03 candidates cut u.ri by the clearance, clamped at 0, and widen u.P
                    // only when it is free. u.yu is always raised.
                    if (Nu("u.ri") > 0) { var riNeed = Math.Max(0, Dn(Nu("u.ri") - f.Penetration - 0.6, 10)); Plan("Fix.C-KNP-FINGER-HIT.8", Set(("u.ri", riNeed)), R(riNeed)); }
                    if (E(p, "u.by") == "free") { var pNeed = Up(Nu("u.P") + 2 * (f.Penetration + 0.6), 1); Plan("Fix.C-KNP-FINGER-HIT.9", Set(("u.P", pNeed)), R(pNeed)); }
                    var yuNeed = Up(Nu("u.yu") + f.Penetration + 0.6, 10);
                    Plan("Fix.C-KNP-FINGER-HIT.2", Set(("u.yu", yuNeed)), R(yuNeed));
                }
                break;
            }
            case "sidesDiff":
            {
                // Forcing h.same to true is the only candidate, and it reports nothing.
                var setSame = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["h.same"] = new TemplateBooleanValue(true) };
                Plan("Fix.C-KNP-SIDES-DIFF", setSame);
                break;
            }
            case "holeMismatch":
            {
                var fiHole = Nu("b.P0");
                // Matching u.P to b.P0 is offered only when b.P0 is finite. Turning b.use off is
                // always offered and reports the current u.P.
                if (double.IsFinite(fiHole)) Plan("Fix.C-KNP-HOLE-MISMATCH", Set(("u.P", fiHole)), R(fiHole, 3));
                Plan("Fix.C-KNP-HOLE-MISMATCH.2", new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["b.use"] = new TemplateBooleanValue(false) }, R(Nu("u.P"), 3));
                break;
            }
        }

        // The list keeps the order in which Plan was called, including repeated action ids.
        return c;
    }

    /// <summary>Ranked parameter-change candidates that CLEAR a check issue (highest node first).</summary>
    public static IReadOnlyList<KnobPullFix> Fixes(IReadOnlyDictionary<string, TemplateParameterValue> values, KnobPullModel model, int issueIndex, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        // Issues and Contexts are parallel lists, so the index must be valid in both. An
        // out-of-range index returns an empty list instead of throwing.
        if (issueIndex < 0 || issueIndex >= model.Issues.Count || issueIndex >= model.Contexts.Count)
            return [];
        var issue = model.Issues[issueIndex];
        var ctx = model.Contexts[issueIndex];
        if (ctx.FixGen is null)
            return [];
        // The issue context supplies the path key and position, and warning: false marks a check
        // issue.
        return Verify(values, model, issue.Code, issue.ParameterId, ctx.FixGen, ctx.PathKey, ctx.Position, warning: false, token);
    }

    /// <summary>Ranked parameter-change candidates that resolve a bilge-drift info note (highest node first).</summary>
    public static IReadOnlyList<KnobPullFix> NoteFixes(IReadOnlyDictionary<string, TemplateParameterValue> values, KnobPullModel model, int noteIndex, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        // The property pattern rejects a null FixGen and binds it in the same step.
        if (noteIndex < 0 || noteIndex >= model.Notes.Count || model.Notes[noteIndex].FixGen is not { } fixGen)
            return [];
        var note = model.Notes[noteIndex];
        // Notes have no path key, so null is passed, and warning: true marks the note form.
        return Verify(values, model, note.Code, note.Field, fixGen, pathKey: null, note.Position, warning: true, token);
    }
}
