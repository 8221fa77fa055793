/*
 * Checks candidate parameter fixes against one issue, and builds the parts, outlines and check
 * results of a sponge rack model from its parameter values. Verify evaluates the current values,
 * then applies and evaluates each candidate and keeps at most three that clear the issue without
 * adding new error codes. BuildStructure runs in order: slots and bars, the floor or ribs, the
 * outline, the window, the S01 outlet, the walls, S01 drainage, S03 plate or S02 ears, then the
 * lip. Each step writes geometry into m and reports problems through w, using the dimensions
 * precomputed in c.
 */
using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class SpongeRackParameterResolver
{
    // 対象フィールドに同じコードが残る候補・新規エラーを生む候補は採用しない。件数上限 3。
    private static IReadOnlyList<SpongeRackFix> Verify(IReadOnlyDictionary<string, TemplateParameterValue> values, string code, string field, List<(string Field, string[] Refs, Dictionary<string, TemplateParameterValue> C)> candidates, CancellationToken token)
    {
        // The unchanged values are evaluated once, and their error codes and warning codes become
        // the baseline that every candidate is compared with.
        var before = EvaluateCached(values, token);
        var beforeIssues = before.Issues.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        var beforeWarns = before.Notes.Where(n => n.Level == "warn").Select(n => n.Code).ToHashSet(StringComparer.Ordinal);
        var fixes = new List<(SpongeRackFix Fix, int Order)>();
        // Candidates whose resolved inputs give the same InputKey are evaluated only once, and the
        // lowest index is kept.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var ci = 0; ci < candidates.Count; ci++)
        {
            token.ThrowIfCancellationRequested();
            var (f, refs, c) = candidates[ci];
            // The candidate's values are laid over the current ones, and derived fields are synced
            // before the key is taken and the result evaluated.
            var resolved = SyncDerived(Apply(values, c));
            var key = InputKey(resolved);
            if (!seen.Add(key)) continue;
            var after = EvaluateCached(resolved, token);
            // The issue counts as remaining if the same code is still tied to the same field,
            // either as an issue or as a warning note.
            var residual = after.Issues.Any(i => i.Code == code && i.ParameterId == field)
                || after.Notes.Any(n => n.Level == "warn" && n.Code == code && n.Field == field);
            // New errors are matched by code only, so an error whose code already existed before
            // does not reject the candidate, even on another field.
            var newE = after.Issues.Any(i => !beforeIssues.Contains(i.Code));
            if (residual || newE) continue;
            // New warnings do not reject a candidate; their distinct codes are carried in the fix.
            var newW = after.Notes.Where(n => n.Level == "warn" && !beforeWarns.Contains(n.Code)).Select(n => n.Code).Distinct().ToList();
            fixes.Add((new SpongeRackFix(code, field, f, refs, Phrase(f, refs), c, after.Issues.Count, newW), ci));
        }
        var list = new List<SpongeRackFix>();
        // OrderBy is stable, so fixes with no remaining count come first in candidate order. For
        // example, remaining counts 2, 0, 0, 0 at indices 0 to 3 give indices 1, 2, 3.
        list.AddRange(fixes.OrderBy(x => x.Fix.RemainingCount > 0 ? 1 : 0).ThenBy(x => x.Order).Select(x => x.Fix).Take(3));
        return list;
    }

    // 構造（全タイプ共通）。
    private static void BuildStructure(IReadOnlyDictionary<string, TemplateParameterValue> values, SpongeRackModel m, Collector w, Ctx c)
    {
        double Num(string k) => N(values, k);
        var style = m.Style;
        var isS01 = style == "S01";
        var hw = c.Hw;
        var hd = c.Hd;
        var tw = c.Tw;
        var radius = c.R;
        // Centres are computed for every style, but S01 gets no slot polygons, so its floor has no
        // holes and the centres only split it into bars.
        var srcSlots = Enumerable.Range(0, c.N).Select(SlotCenter).ToList();
        var rawSlots = isS01 ? [] : srcSlots.Select(SlotPolygon).ToList();
        m.SlotCenters = srcSlots;
        m.Slots = rawSlots;

        // N slots give N+1 bars spanning -Xn/2 to Xn/2. With Xn 40, Ws 4 and centres -5 and 5, the
        // bars are (-20,-7), (-3,3) and (7,20).
        var bounds = new List<(double L, double R2)>();
        double cur;
        cur = -c.Xn / 2;
        foreach (var center in srcSlots)
        {
            bounds.Add((cur, center - c.Ws / 2));
            cur = center + c.Ws / 2;
        }
        bounds.Add((cur, c.Xn / 2));
        m.Bars = bounds;

        // The inner cavity is inset by one wall. S01 uses a shape rounded only at the top and
        // spanning -hd+tw to hd-tw; the other styles use a rounded rectangle with radius Ri.
        var inner = isS01
            ? SpongeRackPolygons.TopRoundedRectangle(hw - tw, -hd + tw, hd - tw, c.Ri)
            : SpongeRackPolygons.RoundedRectangle(hw - tw, hd - tw, c.Ri, 0, 0);
        m.Inner = inner;

        // This is the smallest signed distance of any slot vertex to the inner outline. With no
        // slots it stays +∞ and the check below never fires.
        var minMargin = double.PositiveInfinity;
        foreach (var sp in rawSlots) foreach (var pt in sp) minMargin = Math.Min(minMargin, SpongeRackPolygons.SignedDistance(pt, inner));
        m.SlotMargin = minMargin;
        // A negative margin aims the error at g.m, and any other margin below 1.6 aims it at g.me.
        if (!isS01 && minMargin < 1.6 - Eps)
        {
            m.Conflicts.Add(new SpongeRackConflict("floor", null));
            w.Error("C-SPR-SLOT-CUT", Phrase("C-SPR-SLOT-CUT", [R(minMargin, 2), R(1.6, 2)]),
                minMargin < 0 ? "g.m" : "g.me", new SpongeRackIssueContext(["g.me", "g.m"], "slotCut"));
        }

        var outer = SpongeRackPolygons.RoundedRectangle(hw, hd, radius, 0, 0);
        if (!isS01)
        {
            // The floor is the outer outline with the slot stadiums as holes, extruded in z from
            // ZFb to ZFt.
            AddPart(m, "floor", Fragment("part.floor"), 'z', outer, rawSlots.ToArray(), c.ZFb, c.ZFt);
        }
        else
        {
            // S01 builds a rib for each bar instead of a floor. The ribs are clipped to the
            // outline inset by half a wall, and the first and last ribs run out to that inset
            // edge.
            var midOut = SpongeRackPolygons.RoundedRectangle(hw - tw / 2, c.Db / 2 - tw / 2, Math.Max(0, radius - tw / 2), 0, c.Yc);
            m.MidOutline = midOut;
            for (int i = 0; i < bounds.Count; i++)
            {
                var bL = i == 0 ? -hw + tw / 2 : bounds[i].L;
                var bR = i == bounds.Count - 1 ? hw - tw / 2 : bounds[i].R2;
                if (bR - bL < 1e-6) continue;
                // The rectangle overshoots the inner cavity by 0.6 in y, so its y extent comes
                // from the clip against midOut. Clips with fewer than three vertices are skipped.
                var slab = SpongeRackPolygons.ClipConvex(Rect(bL, bR, -hd + tw - 0.6, hd - tw + 0.6), midOut);
                if (slab.Length < 3) continue;
                var zft = c.ZFt;
                var zSlab = SpongeRackSolid.Slab(slab, RibBottom, (_, _) => zft);
                // Rib labels are numbered from 1 with the invariant culture, while the part index
                // stays 0-based.
                AddConvex(m, "rib", Fragment("part.rib").Replace("{0}", (i + 1).ToString(CultureInfo.InvariantCulture)), zSlab, i);
            }
        }
        // HalfWidth reads m.Outline, so this must be set before the front rail and the lip are
        // built below.
        m.Outline = isS01 ? SpongeRackPolygons.RoundedRectangle(hw, c.Db / 2, radius, 0, c.Yc) : outer;

        // 嵌り窓
        var showWin = B(values, "b.win");
        var fr = showWin ? Num("b.fr") : 0;
        m.WindowFrame = fr;
        // The window's lower y limit is the later of the rounded front floor edge and the inside
        // of the front wall.
        var q = Math.Max(c.YF0 + radius, -hd + tw);
        SpongeRackWindow win = null;
        if (showWin)
        {
            if (fr < 1.6 - Eps) w.Error("C-SPR-WIN-CUT", Phrase("C-SPR-WIN-CUT", [R(fr, 2), R(1.6, 2)]), "b.fr", new SpongeRackIssueContext(null, "winCut"));
            // The opening is inset by the frame on every side. For example, q -20, fr 2, hd 30,
            // radius 3 and tw 2 give a y span of -18 to 25. Its top edge follows TopAt at each
            // end, less the frame.
            var wy0 = q + fr; var wy1 = hd - Math.Max(radius, tw) - fr; var wz0 = c.ZFt + fr;
            var wl = m.TopAt(wy0) - fr; var wr = m.TopAt(wy1) - fr;
            // The window is kept only if it is at least 3 long and at least 3 high at its lower
            // end; otherwise an info note is given and the walls stay unbroken.
            if (wy1 - wy0 >= 3 && Math.Min(wl, wr) - wz0 >= 3) win = new SpongeRackWindow(wy0, wy1, wz0, wl, wr);
            else w.Info("N-SPR-WIN-NONE", Phrase("N-SPR-WIN-NONE", [R(3, 2)]), "b.fr");
        }
        m.Window = win;

        // 流し出し口（S01）
        var os = 0.0; var oe = 0.0;            // 流し出し口の軸方向範囲
        var zSill = 0.0;
        var t = isS01 ? Num("dr.ls") : 0.0;
        if (isS01)
        {
            var outW = Num("dr.wo");
            var outU = Num("dr.uo");
            // os and oe stay 0 for other styles. The sill sits dr.hs above the drain surface at
            // YFi.
            os = outU - outW / 2; oe = outU + outW / 2;
            zSill = c.DrainAt(c.YFi) + Num("dr.hs");
            m.Outlet = new SpongeRackOutlet(os, oe, outW, outU);
            // A spout narrows the allowed reach by 2. For example, outU 10 and outW 8 span 6 to
            // 14, and hw 20 with radius 5 gives a limit of 13, so the error is raised.
            if (Math.Abs(outU) + outW / 2 > hw - radius - (t > 0 ? 2 : 0) + Eps)
                w.Error("C-SPR-OUTLET-CORNER", Phrase(t > 0 ? "C-SPR-OUTLET-CORNER" : "C-SPR-OUTLET-CORNER.2",
                    [R(os, 1), R(oe, 1), R(hw - radius, 2)]), "dr.uo", new SpongeRackIssueContext(["dr.wo"], "outletCorner"));
            if (outW < 4) w.Warn("N-SPR-OUTLET-NARROW", Phrase("N-SPR-OUTLET-NARROW", [R(outW, 2), R(4, 2)]), "dr.wo", null);
            // The sill must stay at least 0.5 below the floor bottom ZFb.
            if (zSill > c.ZFb - 0.5 + Eps) w.Error("C-SPR-SILL-HIGH", Phrase("C-SPR-SILL-HIGH", [R(zSill, 2), R(c.ZFb, 2)]), "dr.hs", new SpongeRackIssueContext(null, "sillHigh"));
        }
        m.ZSill = zSill;
        m.SpoutLength = t;

        var yc = isS01 ? c.Yc : 0.0;
        var v = c.Db / 2;
        var po = SpongeRackPolygons.RoundedRectangle(hw, v, radius, 0, yc);
        // Walls are ring quads of thickness tw around the outline, centred on yc, which is 0
        // except for S01.
        foreach (var rq in SpongeRackPolygons.RingQuads(hw, v, radius, tw, yc))
        {
            Func<double, double, double> f3 = WallTop;
            Func<double, double, double> f2 = (_, _) => 0.0;
            if (rq.Side == 'l' || rq.Side == 'r')
            {
                // Side walls are split at -hd and at the window's y limits. The midpoint of
                // py[0].Y and py[2].Y decides the band: S01 pieces below -hd are named collectors,
                // and pieces inside the window become a lower and an upper wall with the opening
                // between them.
                var cuts = new List<double> { -hd };
                if (win != null) { cuts.Add(win.Y0); cuts.Add(win.Y1); }
                foreach (var py in SplitY(rq.Quad, cuts))
                {
                    var ybar = (py[0].Y + py[2].Y) / 2;
                    var name = (isS01 && ybar < -hd) ? Fragment(rq.Side == 'r' ? "part.collectorR" : "part.collectorL") : SideName(rq.Side);
                    if (win != null && ybar > win.Y0 && ybar < win.Y1)
                    {
                        AddWall(py, f2, WindowBottom, rq.Side,
                            Fragment(rq.Side == 'r' ? "part.sideRBelow" : "part.sideLBelow"));
                        AddWall(py, WindowTop, f3, rq.Side,
                            Fragment(rq.Side == 'r' ? "part.sideRAbove" : "part.sideLAbove"));
                    }
                    else AddWall(py, f2, f3, rq.Side, name);
                }
            }
            else if (rq.Side == 'f' && isS01)
            {
                var xb = SpongeRackPolygons.Bounds(rq.Quad);
                // The S01 front wall is cut around the outlet span [os, oe], and pieces under 1e-6
                // wide are dropped.
                foreach (var seg in new[] { (xb.Item1, Math.Min(xb.Item2, os)), (Math.Max(xb.Item1, oe), xb.Item2) })
                {
                    if (seg.Item2 - seg.Item1 <= 1e-6) continue;
                    AddWall(Rect(seg.Item1, seg.Item2, xb.Item3, xb.Item4), f2, f3, 'f', SideName('f'));
                }
            }
            else AddWall(rq.Quad, f2, f3, rq.Side, SideName(rq.Side));
        }

        if (isS01)
        {
            var frontH = HalfWidth(-hd, -hd + tw);
            AddPart(m, "frontRail", Fragment("part.front"), 'z', Rect(-frontH, frontH, -hd, -hd + tw), [], c.ZFb, c.ZR);
            // Rail clearance is the height of the floor bottom above the drain surface at the
            // inner face of the front wall.
            m.RailClearance = c.ZFb - c.DrainAt(-hd + tw);
            var dq = SpongeRackPolygons.RoundedRectangle(hw, v, radius, 0, yc);
            AddConvex(m, "drain", Fragment("part.drain"), SpongeRackSolid.Slab(dq, (_, _) => 0.0, DrainTop));
            // The sill block runs from 0.6 outside YF0 to YFi, so it overlaps the front wall.
            AddConvex(m, "sill", Fragment("part.sill"), SpongeRackSolid.Slab(Rect(os, oe, c.YF0 - 0.6, c.YFi), (_, _) => 0.0, SillTop));
            var sl = c.Slope;
            if (t > 0)
            {
                var yOut = c.YF0 - t;
                // The drain surface keeps falling past the wall. For example, zSill 5, slope
                // tangent 0.1 and t 20 give a height of 3 at the spout end.
                var wallZ = SpoutWallAt(yOut);
                m.Spout = new SpongeRackSpout(yOut, wallZ, os - 2, oe + 2);
                if (wallZ < 1.6 - Eps)
                {
                    // maxLS is the spout length at which the surface reaches 0, and it is quoted
                    // only when the end height is already at or below 0.
                    var maxLS = sl.Tan > 1e-12 ? zSill / sl.Tan : double.PositiveInfinity;
                    var basis = E(values, "dr.by") == "rise" ? "dr.dh" : "dr.a";
                    w.Error("C-SPR-SPOUT-THIN", wallZ <= 0 ? Phrase("C-SPR-SPOUT-THIN", [R(wallZ, 3), R(zSill, 2), R(sl.Angle, 2), R(t, 2), R(Math.Max(0, wallZ), 3), R(1.6, 2), R(maxLS, 2)])
                        : Phrase("C-SPR-SPOUT-THIN.2", [R(wallZ, 3), R(zSill, 2), R(sl.Angle, 2), R(t, 2), R(Math.Max(0, wallZ), 3), R(1.6, 2)]),
                        "dr.ls", new SpongeRackIssueContext([basis, "tb"], "spoutThin"));
                }
                else
                {
                    // The spout and its two side walls, each 2 wide and zSill+3 high, reach 0.6
                    // past YF0 into the wall.
                    AddConvex(m, "spout", Fragment("part.spout"), SpongeRackSolid.Slab(Rect(os, oe, yOut, c.YF0 + 0.6), (_, _) => 0, SpoutTop));
                    AddPart(m, "spoutWall", Fragment("part.spoutWallL"), 'z', Rect(os - 2, os, yOut, c.YF0 + 0.6), [], 0, zSill + 3, 0);
                    AddPart(m, "spoutWall", Fragment("part.spoutWallR"), 'z', Rect(oe, oe + 2, yOut, c.YF0 + 0.6), [], 0, zSill + 3, 1);
                }
            }

            var hs = Num("dr.hs");
            m.RetentionDepth = hs;
            var hbox = SpongeRackPolygons.RoundedRectangle(hw - tw, v - tw, c.Ri, 0, yc);
            double vol;
            // The water held behind the sill is summed in 0.05 strips from YFi to where the sill
            // level meets the slope, capped at hd-tw. Each strip adds the inner width times the
            // depth below the sill. With no slope, area times dr.hs is used, and a dr.hs of 0.05
            // or less counts as none.
            if (hs > 0.05 && sl.Tan > 1e-12)
            {
                var zTop = Math.Min(hd - tw, c.YFi + hs / sl.Tan);
                vol = 0;
                for (var yv = c.YFi + 0.025; yv < zTop; yv += 0.05)
                    vol += SpongeRackPolygons.WidthAt(hbox, yv) * Math.Max(0, zSill - c.DrainAt(yv)) * 0.05;
            }
            else vol = hs > 0.05 ? SpongeRackPolygons.RoundedRectangleArea(hw - tw, v - tw, c.Ri) * hs : 0;
            m.RetentionVolume = vol;
            var slopeBasis = E(values, "dr.by") == "rise" ? "dr.dh" : "dr.a";
            if (sl.Angle < Eps) w.Error("C-SPR-SLOPE-ZERO", Phrase("C-SPR-SLOPE-ZERO"), slopeBasis, new SpongeRackIssueContext(null, "slopeZero"));
            if (hs > 0.05)
            {
                // Setting dr.keep turns held water into a warning instead of an error.
                if (B(values, "dr.keep")) w.Warn("N-SPR-RETENTION-KEPT", Phrase("N-SPR-RETENTION-KEPT", [R(hs, 2), R(vol / 1000, 2)]), "dr.hs", null);
                else w.Error("C-SPR-RETENTION", Phrase("C-SPR-RETENTION", [R(zSill, 2), R(zSill - hs, 2), R(hs, 2), R(vol / 1000, 2)]), "dr.hs", new SpongeRackIssueContext(null, "retention"));
            }

            var gap = Num("a.gap");
            // Only one gap error is raised: the gap value is checked first, then rail clearance,
            // with the same code but a different phrase.
            if (gap < 2 - Eps) w.Error("C-SPR-GAP-LOW", Phrase("C-SPR-GAP-LOW", [R(gap, 2), R(2, 2)]), "a.gap", new SpongeRackIssueContext(null, "gapLow"));
            else if (m.RailClearance < 2 - Eps) w.Error("C-SPR-GAP-LOW", Phrase("C-SPR-GAP-LOW.2", [R(m.RailClearance, 2), R(2, 2)]), "a.gap", new SpongeRackIssueContext(null, "gapLow"));
            if (c.Cl < 3 - Eps) w.Warn("N-SPR-COLLECTOR-NARROW", Phrase("N-SPR-COLLECTOR-NARROW", [R(c.Cl, 2), R(3, 2)]), "a.cl", null);
        }

        if (style == "S03")
        {
            var tp = Num("w.tp"); var rp = Num("w.rp");
            var hd2 = Num("w.d"); var zh = Num("w.zh");
            var (x1, x2) = HoleXs(values);
            // The S03 plate stands in the y direction from hd to hd+tp and has two circular holes.
            // A fuse block 0.6 inside the back joins it to the body.
            var plate = SpongeRackPolygons.TopRoundedRectangle(hw, 0, c.H, rp);
            m.PlateOutline = plate;
            m.PlateThickness = tp;
            // The web is the material between the holes. For example, holes at ±10 with diameter
            // 19 give a distance of 20 and a web of 1, which uses the .3 phrase; a diameter of 21
            // gives a negative web and the main phrase.
            var dist = x2 - x1; var web = dist - hd2; var merged = web <= Eps;
            m.Holes = new SpongeRackHoles { Xs = [x1, x2], Z = zh, Diameter = hd2, Distance = dist, Web = web, Merged = merged };
            var holes = new List<CadVector2[]> { SpongeRackPolygons.Circle(x1, zh, hd2 / 2), SpongeRackPolygons.Circle(x2, zh, hd2 / 2) };
            AddPart(m, "plate", Fragment("part.plate"), 'y', plate, holes, hd, hd + tp);
            AddPart(m, "fuse", Fragment("part.fuse"), 'z', Rect(-hw + radius, hw - radius, hd - 0.6, hd + 0.5), [], 0, c.ZBr);
            if (tp < 2 - Eps) w.Error("C-SPR-PLATE-THIN", Phrase("C-SPR-PLATE-THIN", [R(tp, 2)]), "w.tp", null);
            if (web < 1.6 - Eps)
            {
                m.Conflicts.Add(new SpongeRackConflict("plate", null));
                // The field blamed depends on how the hole positions are given (w.hb).
                var field = E(values, "w.hb") == "derive" ? "w.e" : "w.s";
                var note = web < -1e-9 ? Phrase("C-SPR-HOLE-WEB", [R(dist, 2), R(hd2, 2), R(-web, 2), R(1.6, 2)])
                    : web <= Eps ? Phrase("C-SPR-HOLE-WEB.2", [R(dist, 2), R(hd2, 2), R(1.6, 2)])
                    : Phrase("C-SPR-HOLE-WEB.3", [R(web, 2), R(dist, 2), R(hd2, 2), R(1.6, 2)]);
                w.Error("C-SPR-HOLE-WEB", note, field, new SpongeRackIssueContext(["w.d"], "holeWeb"));
            }
        }

        if (style == "S02")
        {
            var ft = Num("k.e"); var ew = Num("k.ew"); var hr = Num("k.hr"); var ta = Num("k.ta"); var tbr = Num("k.tbr"); double gp0 = c.Gk;
            // The ears sit at ±ft/2 and are ew wide. Bridges span z from gw up to H; arms also
            // reach hr lower and lie gp0 behind the back.
            var gw = c.H - tbr;
            var s = ft / 2; var e = ew / 2;
            double[] xs = [-s, s];
            m.Ears = new SpongeRackEars(xs, ft, ew, hr, ta, tbr, gw, gp0);
            for (var i = 0; i < 2; i++)
            {
                var x = xs[i];
                AddPart(m, "bridge", Fragment(i == 0 ? "part.bridgeL" : "part.bridgeR"), 'z', Rect(x - e, x + e, hd - tw, hd + gp0 + ta), [], gw, c.H, i);
                AddPart(m, "arm", Fragment(i == 0 ? "part.armL" : "part.armR"), 'z', Rect(x - e, x + e, hd + gp0, hd + gp0 + ta), [], gw - hr, c.H, i);
            }
            // Only one field is blamed, chosen in the order ew, ta, then tbr.
            if (ew < 6 - Eps || ta < 1.6 - Eps || tbr < 1.6 - Eps)
                w.Error("C-SPR-EAR-THIN", Phrase("C-SPR-EAR-THIN", [R(ew, 2), R(6, 2), R(ta, 2), R(tbr, 2), R(1.6, 2)]),
                    ew < 6 - Eps ? "k.ew" : ta < 1.6 - Eps ? "k.ta" : "k.tbr", new SpongeRackIssueContext(null, "earThin"));
            var rootHalf = hw - Math.Max(0, radius);
            m.EarRootLimit = rootHalf;
            // The outer ear edge must stay inside the straight part of the back, hw less the
            // corner radius.
            if (s + e > rootHalf + Eps)
                w.Error("C-SPR-EAR-OUT", Phrase("C-SPR-EAR-OUT", [R(s + e, 2), R(rootHalf, 2), R(hw, 2), R(radius, 2)]),
                    "k.e", new SpongeRackIssueContext(["k.ew"], "earOut"));
            // ft-ew is the gap between the two ears. For example, ft 10 and ew 9.5 leave 0.5 (.2
            // phrase), while ew 11 overlaps (main phrase).
            if (ft < ew + 1 - Eps)
            {
                m.Conflicts.Add(new SpongeRackConflict("bridge", null));
                m.Conflicts.Add(new SpongeRackConflict("arm", null));
                w.Error("C-SPR-EARS-MERGE", Phrase(ft < ew - Eps ? "C-SPR-EARS-MERGE" : "C-SPR-EARS-MERGE.2",
                    [R(ft, 2), R(ew, 2), R(1, 2)]), "k.e", new SpongeRackIssueContext(["k.ew"], "earsMerge"));
            }
            if (hr < 5 - Eps) w.Error("C-SPR-HOOK-SHORT", Phrase("C-SPR-HOOK-SHORT", [R(hr, 2), R(5, 2)]), "k.hr", new SpongeRackIssueContext(null, "hookShort"));
        }

        var lip = Num("b.lip");
        // In S01 the lip tops out at ZR; otherwise at the lower of ZR and the wall top at the
        // inner front face.
        var ztop = isS01 ? c.ZR : Math.Min(c.ZR, m.TopAt(-hd + tw));
        m.Lip = lip;
        m.ZLip = ztop;
        if (lip > Eps)
        {
            var lw = HalfWidth(-hd + tw - 0.6, -hd + tw + lip);
            // The lip is 1.6 thick in z and starts 0.6 inside the front wall so it joins it.
            AddPart(m, "lip", Fragment("part.lip"), 'z', Rect(-lw, lw, -hd + tw - 0.6, -hd + tw + lip), [], ztop - 1.6, ztop);
        }

        // Slot field centred on x = 0: a bar, then slot, bar, slot... so slot i sits at
        // -Field/2 + Bw + Ws/2 + i*Pitch; each slot is a stadium of length Sl across the floor.
        double SlotCenter(int i) => -c.Field / 2 + c.Bw + c.Ws / 2 + i * c.Pitch;
        CadVector2[] SlotPolygon(double x) => SpongeRackPolygons.Stadium(x, 0, c.Sl, c.Ws, false);
        // Ribs reach 0.6 into the drain slab so they fuse with it instead of only touching.
        double RibBottom(double x, double y) => c.DrainAt(y) - 0.6;
        double WallTop(double x, double y) => m.TopAt(y);
        // This is only called while win is non-null, inside the window band.
        double WindowBottom(double x, double y) => win!.Zw0;
        // The window top is interpolated linearly in y. For example, Y0 0, Y1 10, Zt0 20 and Zt1
        // 30 give 25 at y 5.
        double WindowTop(double x, double y) => win!.Zt0 + (y - win.Y0) / (win.Y1 - win.Y0) * (win.Zt1 - win.Zt0);
        // Any side other than f, b, r or l is named as a corner.
        string SideName(char side) => Fragment(side switch
        {
            'f' => isS01 ? "part.frontWall" : "part.front",
            'b' => "part.back",
            'r' => "part.sideR",
            'l' => "part.sideL",
            _ => "part.corner",
        });
        // Walls are added with index -1 and keep their side letter.
        void AddWall(CadVector2[] quad, Func<double, double, double> bottom, Func<double, double, double> top, char side, string name) =>
            AddConvex(m, "wall", name, SpongeRackSolid.Slab(quad, bottom, top), -1, side);
        // Half the outline's width over [y0, y1] (the narrower end, the outline being convex), less
        // half a wall, so a cross piece ends inside the side walls.
        double HalfWidth(double y0, double y1) =>
            Math.Min(SpongeRackPolygons.WidthAt(m.Outline, y0), SpongeRackPolygons.WidthAt(m.Outline, y1)) / 2 - tw / 2;
        double DrainTop(double x, double y) => c.DrainAt(y);
        double SillTop(double x, double y) => zSill;
        // Outside the front wall the drain surface keeps falling from the sill at the slope.
        double SpoutWallAt(double y) => zSill - (c.YF0 - y) * c.Slope.Tan;
        // y is clamped at YF0, so inside the front wall the spout top stays level at zSill.
        double SpoutTop(double x, double y) => SpoutWallAt(Math.Min(y, c.YF0));
    }
}
