/*
 * Runs the per-slot physical checks for the toothbrush rack: tail ring fit and drain opening,
 * handle passage through a hole or cell, maximum lean, and head placement with pairwise head
 * clearances. Each check walks c.Slots, writes results into the model (Conflicts, Pass, Lean,
 * Heads, Pairs, TopZ) and files issues through the Collector. Mute is set per slot from c.Once(k)
 * and reset to false afterwards, so model entries are always written but repeated messages can be
 * suppressed. Some checks skip warnings when w.Has reports codes such as C-TBR-RING-FIT or
 * C-TBR-GUIDE-LOW, so those codes must be collected before these checks run. The rest reads typed
 * parameter values, formats numbers, resolves slot order and count, and lists which keys are
 * active.
 */
using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>牙刷架模板的解析层：原始参数（含覆盖键）归一化成可计算的 <see cref="ToothbrushRackModel"/>，并逐笔检查。</summary>
public static partial class ToothbrushRackParameterResolver
{
    /// <summary>尾部检查。</summary>
    private static void CheckTail(IReadOnlyDictionary<string, TemplateParameterValue> values, ToothbrushRackModel m, Collector w, Ctx c)
    {
        int k;
        for (k = 0; k < c.Slots.Count; k++)
        {
            var s = c.Slots[k];
            string fk(string x) => ToothbrushRackTemplateDefinition.BrushId(s.Scope, x);
            // The inscribed outlet width is computed and stored on the slot even when the slot is
            // unused, so later readers of OutletInscribed always find a value.
            double w2 = ToothbrushRackPolygons.QuadInscribed(s.Dt, c.Bc);
            s.OutletInscribed = w2;
            // Only messages are muted; the Conflicts entries added below are written whether or
            // not Mute is set.
            w.Mute = !c.Once(k);
            string who = Who(c, s);
            // A lower segment is named only when its diameter exceeds the tail contact by more
            // than Eps; otherwise seg is null and segText stays empty.
            var seg = s.Use && s.Low.At != null && s.Low.Diameter > s.TailContact + Eps ? s.Low.At : null;
            // The segment's Z range is clamped to 0…RingHeight for display, e.g. Z0 = -1, Z1 = 30,
            // RingHeight = 20 prints 0 and 20.
            var segText = seg == null ? "" : Phrase("seg.low", SegmentText(seg), R(Math.Max(0, seg.Z0), 2), R(Math.Min(seg.Z1, s.RingHeight), 2));
            // Tight when Dt leaves less than 0.2 over DLow, e.g. DLow = 12, Dt = 12.1 is below
            // 12.2 and fails.
            if (s.Use && s.Dt < s.DLow + 0.2 - Eps)
            {
                m.Conflicts.Add(new ToothbrushRackConflict("ring", s.Id, null, null, seg != null));
                var msg = seg != null
                    ? Phrase("C-TBR-TAIL-TIGHT", who, R(s.Dt, 2), R(s.RingHeight, 2), segText)
                    : Phrase("C-TBR-TAIL-TIGHT.2", who, R(s.Dt, 2), R(s.TailContact, 2));
                // A manual slot points at its own Dt key, otherwise at the shared t.dd; t.hl is
                // listed as related only when a segment caused the tightness.
                w.Error("C-TBR-TAIL-TIGHT", msg, s.Manual ? fk("Dt") : "t.dd",
                    new ToothbrushRackIssueContext(seg != null ? ["t.hl"] : null, FixGen: "tailTight", Position: s.Id));
            }
            else if (s.Use && seg != null && (s.Dt - s.TailContact) / 2 > 2 + Eps && !w.Has("C-TBR-RING-FIT") && !w.Has("C-TBR-TAIL-WEB"))
            {
                // ok means the segment begins at or above the lowest allowed t.hl, and that Z0 is
                // then quoted in the message.
                var ok = seg.Z0 >= Min("t.hl") - Eps;
                // Four phrase variants: manual/ok, manual/not ok (.2), automatic/ok (.3),
                // automatic/not ok (.3.2 renamed to .4); the warning itself is always filed under
                // the base code.
                var code = (s.Manual ? "N-TBR-RING-LOOSE" : "N-TBR-RING-LOOSE.3") + (ok ? "" : ".2");
                if (code == "N-TBR-RING-LOOSE.3.2") code = "N-TBR-RING-LOOSE.4";
                var msg = ok
                    ? Phrase(code, who, R(s.Dt, 2), segText, R(s.TailContact, 2), R((s.Dt - s.TailContact) / 2, 2), R(seg.Z0, 2))
                    : Phrase(code, who, R(s.Dt, 2), segText, R(s.TailContact, 2), R((s.Dt - s.TailContact) / 2, 2));
                w.Warn("N-TBR-RING-LOOSE", msg, "t.hl", "ringLoose", s.Id);
            }
            // The brush falls through when the inscribed width comes within 0.5 of the tail
            // contact, e.g. TailContact = 10, w2 = 9.6 fails because 9.6 ≥ 9.5.
            if (s.Use && w2 >= s.TailContact - 0.5 - Eps)
            {
                m.Conflicts.Add(new ToothbrushRackConflict("bar"));
                w.Error("C-TBR-TAIL-FALL", Phrase("C-TBR-TAIL-FALL", who, R(w2, 2), R(s.TailContact, 2)), "t.bc",
                    new ToothbrushRackIssueContext([fk("dT")], Position: s.Id));
            }
            // This warning is not gated on s.Use, so it applies to every slot whose inscribed
            // width is under 2.
            if (w2 < 2 - Eps)
                w.Warn("N-TBR-DRAIN-SMALL", Phrase("N-TBR-DRAIN-SMALL", who, R(w2, 2), R(2, 2)), "t.bc", position: s.Id);
        }
        w.Mute = false;
    }

    /// <summary>入笔检查：按孔或格判定每笔能否通过。</summary>
    private static void CheckPass(IReadOnlyDictionary<string, TemplateParameterValue> values, ToothbrushRackModel m, Collector w, Ctx c)
    {
        // each means cell widths come from per-slot cw keys instead of the shared W.
        bool each = E(values, "c.by") == "each";
        int k;
        for (k = 0; k < c.Slots.Count; k++)
        {
            var s = c.Slots[k];
            string fk(string x) => ToothbrushRackTemplateDefinition.BrushId(s.Scope, x);
            // Unused slots still get an "off" record with NaN sizes, so every slot id ends up in
            // m.Pass.
            if (!s.Use) { m.Pass[s.Id] = new ToothbrushRackPass("off", double.NaN, true, null, double.NaN, double.NaN, double.NaN, null); continue; }
            string who = Who(c, s);
            var n = s.Need;
            w.Mute = !c.Once(k);
            ToothbrushRackPass p;
            if (c.F == "holes")
            {
                string state = "ok";
                // A non-finite required diameter skips both hole checks and leaves the state "ok".
                if (double.IsFinite(n.Diameter) && s.D < n.Diameter - Eps)
                {
                    m.Conflicts.Add(new ToothbrushRackConflict("guide", null, null, [s.Id]));
                    bool guideFits = double.IsFinite(s.Guide.Diameter) && s.Guide.Diameter <= s.D;
                    // When the need comes from a numbered segment, its index and Z range are
                    // quoted; guideFits picks the variant mentioning whether the guide opening is
                    // within the hole.
                    var msg = n.At is { Index: > 0 } needAt
                        ? Phrase(guideFits ? "C-TBR-PASS-TIGHT" : "C-TBR-PASS-TIGHT.2", who, needAt.Index, R(needAt.Z0, 2), R(needAt.Z1, 2), R(n.Diameter, 2), R(s.D, 2), R(s.Guide.Diameter, 2))
                        : Phrase(guideFits ? "C-TBR-PASS-TIGHT.3" : "C-TBR-PASS-TIGHT.4", who, R(n.Diameter, 2), R(s.D, 2), R(s.Guide.Diameter, 2));
                    // Segment mode points at the d field of that segment (d1 when no index);
                    // otherwise at ra for a rectangular handle or dP.
                    var target = s.MeasureMode == "seg"
                        ? fk("d" + (n.At?.Index is > 0 ? n.At.Index : 1))
                        : fk(s.Handle.Rect != null ? "ra" : "dP");
                    w.Error("C-TBR-PASS-TIGHT", msg, s.Manual ? fk("D") : fk("dd"),
                        new ToothbrushRackIssueContext([target], "passTight", s.Id));
                    state = "bad";
                }
                else if (double.IsFinite(n.Diameter) && s.D - n.Diameter < 0.3 - Eps)
                {
                    w.Warn("N-TBR-PASS-SNUG", Phrase("N-TBR-PASS-SNUG", who, R(n.Diameter, 2), R(s.D - n.Diameter, 2), R(0.3, 2)),
                        s.Manual ? fk("D") : fk("dd"), position: s.Id);
                    state = "tight";
                }
                // Clearance is D minus the need; guide clearance is D minus the guide diameter, or
                // NaN when that is not finite.
                p = new ToothbrushRackPass(state, n.Diameter, n.Covered, n.At, s.D, s.D - n.Diameter,
                    double.IsFinite(s.Guide.Diameter) ? s.D - s.Guide.Diameter : double.NaN, null);
            }
            else
            {
                var pt = c.Pt(s.Id);
                double innerD = c.Lay.NetDepth;
                double margin = 0.3;
                bool cls;
                bool? rectFits = null;
                // 有握把截面时按矩形两种摆向比，否则按所需直径比格宽和净深中较小者
                if (s.Handle.Rect is { } hr && s.MeasureMode != "seg")
                {
                    // The rectangle fits if either orientation clears width and depth by the
                    // margin, e.g. A = 12, B = 8, width 9, depth 13: 12.3 > 9 fails, but 8.3 ≤ 9
                    // and 12.3 ≤ 13 pass.
                    cls = hr.A + margin <= pt.CellWidth + Eps && hr.B + margin <= innerD + Eps
                        || hr.B + margin <= pt.CellWidth + Eps && hr.A + margin <= innerD + Eps;
                    rectFits = cls;
                }
                else
                    cls = n.Diameter + margin <= Math.Min(pt.CellWidth, innerD) + Eps;
                // The smaller of cell width and net depth is reported as the pass size for both
                // cases.
                double track = Math.Min(pt.CellWidth, innerD);
                string state = "ok";
                string target = each ? fk("cw") : "W";
                // The error needs a finite positive cell width; otherwise the state stays "ok"
                // even when cls is false.
                if (double.IsFinite(pt.CellWidth) && pt.CellWidth > 0 && !cls)
                {
                    m.Conflicts.Add(new ToothbrushRackConflict("cell", s.Id));
                    var msg = s.Handle.Rect is { } r
                        ? Phrase("C-TBR-CELL-NARROW", who, R(r.A, 2), R(r.B, 2), R(pt.CellWidth, 2), R(innerD, 2), R(0.3, 2))
                        : Phrase("C-TBR-CELL-NARROW.2", who, R(n.Diameter, 2), R(pt.CellWidth, 2), R(innerD, 2), R(0.3, 2));
                    w.Error("C-TBR-CELL-NARROW", msg, target,
                        new ToothbrushRackIssueContext(FixGen: "cellNarrow", Position: s.Id));
                    state = "bad";
                }
                p = new ToothbrushRackPass(state, n.Diameter, n.Covered, n.At,
                    track, track - n.Diameter, double.NaN, rectFits);
            }
            // An uncovered need that did not fail is downgraded to "partial"; the target is the
            // last segment's z field (z1 at least) or cov.
            if (!n.Covered && p.State != "bad")
            {
                w.Warn("N-TBR-PASS-COVER", Phrase("N-TBR-PASS-COVER", who, R(s.Handle.Cover, 2), R(c.L.MustPass, 2)),
                    s.MeasureMode == "seg" ? fk("z" + Math.Max(1, s.Handle.Segments.Count)) : fk("cov"), position: s.Id);
                p = p with { State = "partial" };
            }
            m.Pass[s.Id] = p;
        }
        w.Mute = false;
    }

    /// <summary>最大倾角检查。</summary>
    private static void CheckLean(IReadOnlyDictionary<string, TemplateParameterValue> values, ToothbrushRackModel m, Collector w, Ctx c)
    {
        bool each = E(values, "c.by") == "each";
        int k;
        for (k = 0; k < c.Slots.Count; k++)
        {
            var s = c.Slots[k];
            // Slots without a finite guide diameter get no Lean entry.
            if (!s.Use || !double.IsFinite(s.Guide.Diameter)) continue;
            // In cells with per-slot widths every slot reports unmuted; otherwise only slots
            // passing c.Once, and muted ones use their plain label.
            bool mute = !c.Once(k) && (c.F != "cells" || !each);
            string who = mute ? s.Label : Who(c, s);
            w.Mute = mute;
            double halfR = (s.Dt - s.TailContact) / 2;
            double maxLean;
            if (c.F == "holes")
            {
                // Span runs from the tail ring's mid-height to the guide plates' mid-height; the
                // lean is atan of combined play over span in degrees, e.g. guideR 1, halfR 1, span
                // 40 gives about 2.9°.
                double span = (c.L.ZGuideBottom + c.L.ZGuideTop) / 2 - (c.ZRest + c.Hl / 2);
                double guideR = (s.D - s.Guide.Diameter) / 2;
                maxLean = Math.Atan((guideR + halfR) / Math.Max(1e-6, span)) / Rad;
                m.Lean[s.Id] = new ToothbrushRackLean(maxLean, span, guideR, halfR, double.NaN, double.NaN, double.NaN);
                // Suppressed when a C-TBR-GUIDE-LOW issue already exists.
                if (span < 40 - Eps && !w.Has("C-TBR-GUIDE-LOW"))
                    w.Warn("N-TBR-SPAN-SHORT", Phrase("N-TBR-SPAN-SHORT", who, R(span, 1), R(40, 2)),
                        "H", position: s.Id);
            }
            else
            {
                var pt = c.Pt(s.Id);
                // A missing point or a non-positive or NaN cell width skips the slot.
                if (pt == null || !(pt.CellWidth > 0)) continue;
                double gapX = (pt.CellWidth - s.Guide.Diameter) / 2;
                double gapY = (c.Lay.NetDepth - s.Guide.Diameter) / 2;
                double rise = c.H - c.ZRest;
                double lift = N(values, "c.lf");
                // Sideways and depthwise angles use the rise above the rest, while maxAdv uses the
                // lift c.lf; the largest of the three is reported.
                double xs = Math.Atan((gapX + halfR) / rise) / Rad;
                double ys = Math.Atan((gapY + halfR) / rise) / Rad;
                double maxAdv = Math.Atan((gapY + halfR) / Math.Max(1e-6, lift)) / Rad;
                maxLean = Math.Max(xs, Math.Max(ys, maxAdv));
                m.Lean[s.Id] = new ToothbrushRackLean(maxLean, Math.Min(rise, lift), double.NaN, double.NaN, xs, ys, maxAdv);
            }
            // Over 25° warns; holes target the slot's D or dd key, cells target c.lf.
            if (maxLean > 25 + Eps)
                w.Warn("N-TBR-LEAN-BIG", Phrase(c.F == "holes" ? "N-TBR-LEAN-BIG" : "N-TBR-LEAN-BIG.2", who, R(maxLean, 1), R(25, 2)),
                    c.F == "holes" ? ToothbrushRackTemplateDefinition.BrushId(s.Scope, s.Manual ? "D" : "dd") : "c.lf", position: s.Id);
        }
        w.Mute = false;
    }

    /// <summary>握把放置检查。</summary>
    private static void CheckHeads(IReadOnlyDictionary<string, TemplateParameterValue> values, ToothbrushRackModel m, Collector w, Ctx c)
    {
        // The plane heads must clear: guide top for holes, overall height for cells.
        m.TopZ = c.F == "holes" ? c.L.ZGuideTop : c.H;
        int k;
        for (k = 0; k < c.Slots.Count; k++)
        {
            var s = c.Slots[k];
            string fk(string x) => ToothbrushRackTemplateDefinition.BrushId(s.Scope, x);
            if (!s.Use) continue;
            var pt = c.Pt(s.Id);
            if (pt == null) continue;
            string who = Who(c, s);
            w.Mute = !c.Once(k);
            var hd = s.Head;
            // Without head data the state is "unknown", with "head" as the reason if a length is
            // known, else "length".
            if (hd == null) { m.Heads[s.Id] = new ToothbrushRackHeadState("unknown", double.IsFinite(s.Length) ? "head" : "length", double.NaN, double.NaN, null); continue; }
            // Head spans ZRest + Length - Height to ZRest + Length, e.g. rest 10, length 180,
            // height 25 gives 165…190.
            double z0 = c.ZRest + hd.Length - hd.Height, z1 = c.ZRest + hd.Length;
            var poly = HeadPolygon(pt.X, pt.Y, hd);
            m.Heads[s.Id] = new ToothbrushRackHeadState("ok", null, z0, z1, poly);
            // A head starting at least 1 above TopZ is clear and stays "ok" with no message.
            if (z0 >= m.TopZ + 1 - Eps) continue;
            if (c.F == "holes")
            {
                m.Conflicts.Add(new ToothbrushRackConflict("guide"));
                m.Heads[s.Id] = m.Heads[s.Id] with { State = "bad" };
                w.Error("C-TBR-HEAD-PLATE", Phrase("C-TBR-HEAD-PLATE", who, R(z0, 1), R(c.L.ZGuideTop, 2), R(1, 2)), fk("L"),
                    new ToothbrushRackIssueContext(["H"], "headPlate", s.Id));
                continue;
            }
            // Head footprint is measured at the origin and must leave 1 inside both cell width and
            // net depth.
            var (hx0, hx1, hy0, hy1) = ToothbrushRackPolygons.Bounds(HeadPolygon(0, 0, hd));
            double hw = hx1 - hx0, hd2 = hy1 - hy0;
            if (hw > pt.CellWidth - 1 + Eps || hd2 > c.Lay.NetDepth - 1 + Eps)
            {
                m.Conflicts.Add(new ToothbrushRackConflict("frame"));
                m.Heads[s.Id] = m.Heads[s.Id] with { State = "bad" };
                w.Error("C-TBR-HEAD-FRAME", Phrase("C-TBR-HEAD-FRAME", who, R(z0, 1), R(m.TopZ, 2), R(hw, 1), R(hd2, 1), R(pt.CellWidth, 1), R(c.Lay.NetDepth, 1)), fk("L"),
                    new ToothbrushRackIssueContext(["H"], "headPlate", s.Id));
            }
            else
                w.Info("N-TBR-HEAD-IN-CELL", Phrase("N-TBR-HEAD-IN-CELL", who), fk("hh"), s.Id);
        }
        // Mute is cleared before the pair loop, so pair messages are never muted.
        w.Mute = false;

        // 握把之间的距离。
        int q, rr;
        // Each unordered pair of used slots with points is checked once.
        for (q = 0; q < c.Slots.Count; q++)
        for (rr = q + 1; rr < c.Slots.Count; rr++)
        {
            if (c.Slots[q] is not { Use: true } a1 || c.Slots[rr] is not { Use: true } b1) continue;
            var pa = c.Pt(a1.Id);
            var pb = c.Pt(b1.Id);
            if (pa == null || pb == null) continue;
            m.Heads.TryGetValue(a1.Id, out var ha);
            m.Heads.TryGetValue(b1.Id, out var hb);
            var res = new List<ToothbrushRackPair>();
            // Head-head is tested only when both heads are known and have polygons.
            if (ha is { State: not "unknown", Poly: { } pa2 } && hb is { State: not "unknown", Poly: { } pb2})
            {
                if (OverlapGap(ha.Z0, ha.Z1, pa2, hb.Z0, hb.Z1, pb2) is { } hg)
                    res.Add(new ToothbrushRackPair(a1.Id, b1.Id, "head-head", null, hg.Item1, hg.Item2, false, null, double.NaN));
            }
            void PairReach(ToothbrushRackHeadState? hm, ToothbrushRackSlot slx, ToothbrushRackSlot sly, ToothbrushRackPoint pt2)
            {
                // slx's head against the handle of sly standing at pt2; the nearest handle section
                // is kept. Envelope sections (rotating rectangle or extrapolated) only give a maybe.
                if (hm is not { State: not "unknown", Poly: { } hp }) return;
                ToothbrushRackPair? best = null;
                // Handle sections are taken up to the handle top relative to the rest and shifted
                // by ZRest; the section with the smallest gap wins.
                foreach (var sec in HandleSections(sly, HandleTop(sly, c.ZRest) - c.ZRest))
                    if (OverlapGap(hm.Z0, hm.Z1, hp, c.ZRest + sec.Z0, c.ZRest + sec.Z1, ShapePolygon(sec.Shape, pt2.X, pt2.Y)) is { } g && (best is null || g.Gap < best.Gap))
                        best = new ToothbrushRackPair(slx.Id, sly.Id, "head-handle", slx.Id, g.Gap, g.Overlap, sec.IsEnvelope, sec.Extrapolated ? "extrap" : "rot", 2 * sec.Shape.Radius);
                if (best is not null) res.Add(best);
            }
            // Both directions are tested: a's head against b's handle and b's head against a's
            // handle.
            PairReach(ha, a1, b1, pb);
            PairReach(hb, b1, a1, pa);

            foreach (var x in res)
            {
                m.Pairs.Add(x);
                string n = PairField(values, c, pa, pb, a1.Id);
                string kind = PairKind(m, x);
                // Negative gaps beyond -0.01 from envelope sections only warn, real ones become
                // conflicts, and gaps under 2 warn as close, e.g. -0.5 non-envelope errors, 1.5
                // warns.
                if (x.Gap < -0.01 && x.Envelope)
                    w.Warn("N-TBR-HEADS-MAYBE", Phrase("N-TBR-HEADS-MAYBE", a1.Label, b1.Label, kind, EnvelopeText(x.EnvelopeWhy, x.EnvelopeDiameter), R(-x.Gap, 2)), n);
                else if (x.Gap < -0.01)
                {
                    m.Conflicts.Add(new ToothbrushRackConflict("headRef", a1.Id, b1.Id));
                    w.Error("C-TBR-HEADS-HIT", Phrase(c.F == "holes" ? "C-TBR-HEADS-HIT" : "C-TBR-HEADS-HIT.2", a1.Label, b1.Label, kind, R(-x.Gap, 2)), n,
                        new ToothbrushRackIssueContext([ToothbrushRackTemplateDefinition.BrushId(a1.Scope, "hw")], "headsHit", Pair: [a1.Id, b1.Id]));
                }
                else if (x.Gap < 2 - Eps)
                    w.Warn("N-TBR-HEADS-CLOSE", Phrase("N-TBR-HEADS-CLOSE", a1.Label, b1.Label, kind, R(x.Gap, 2), R(2, 2)), n);
            }
        }

        // Slots whose head is unknown are listed together in one info, pointing at the first
        // slot's L key.
        var noHead = c.Slots.Where(s => s.Use && m.Heads.TryGetValue(s.Id, out var h) && h.State == "unknown").ToList();
        if (noHead.Count > 0)
            w.Info("N-TBR-HEAD-UNKNOWN", Phrase("N-TBR-HEAD-UNKNOWN", string.Join("、", noHead.Select(x => x.Label))), ToothbrushRackTemplateDefinition.BrushId(noHead[0].Scope, "L"), noHead[0].Id);
    }

    /// <summary>配对说明用的移动项名称：刷头对刷头，或移动的一笔对另一笔</summary>
    private static string PairKind(ToothbrushRackModel m, ToothbrushRackPair x)
    {
        if (x.Kind == "head-head") return Phrase("pair.heads");
        // The label pair is mover first, then the slot whose handle it meets.
        string other = x.Mover == x.A ? x.B : x.A;
        return Phrase("pair.headHandle", m.Slots[x.Mover].Label, m.Slots[other].Label);
    }

    /// <summary>反算用的尺寸说明：按转动算得的尺寸、外推，或其他</summary>
    private static string EnvelopeText(string? why, double diameter) => why == "rot"
        ? Phrase("env.rot", R(diameter, 2))
        : why == "extrap" ? Phrase("env.extrap") : Phrase("env.other");
    // ---- 参数集：键名、类型、取值读取、派生量 ----

    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateEnumValue)values[id]).Value;
    /// <summary>
    /// Missing keys throw from the indexer; values of any other type throw InvalidCastException,
    /// while E, B and T fail on their direct casts.
    /// </summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => values[id] switch { TemplateNumberValue n => n.Value, TemplateIntegerValue i => i.Value, _ => throw new InvalidCastException(id) };
    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateBooleanValue)values[id]).Value;
    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateTextValue)values[id]).Value;

    // ---- 字符串表示、参数顺序、启用状态 ----

    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) => !ToothbrushRackTemplateDefinition.IsOptional(key)
        || values.GetValueOrDefault(ToothbrushRackTemplateDefinition.SetId(key)) is TemplateBooleanValue { Value: true };

    /// <summary>规范文字：有限数、简洁、半点舍入（避免 0.30000000000000004）</summary>
    public static string R(double value, int digits = 2)
    {
        // Non-finite values print as an em dash; rounding is half away from zero and the # pattern
        // drops trailing zeros, e.g. 3.10 prints 3.1.
        if (!double.IsFinite(value)) return "—";
        var s = digits == 0
            ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            : Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        // Tiny negatives that round to zero would print "-0", so they are shown as "0".
        return s == "-0" ? "0" : s;
    }

    /// <summary>
    /// Display name for a field id from the template definition.
    /// </summary>
    public static string Label(string id) => ToothbrushRackTemplateDefinition.FieldLabel(id);

    public static IReadOnlyList<string>? ParseOrder(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var parts = text.Split(',');
        var ids = ToothbrushRackTemplateDefinition.SlotIds;
        // The text must be a permutation of SlotIds with nothing repeated or unknown; parts are
        // not trimmed, so spaces after commas make it invalid.
        if (parts.Length != ids.Count || parts.Distinct(StringComparer.Ordinal).Count() != parts.Length || parts.Any(p => !ids.Contains(p)))
            return null;
        return parts;
    }

    /// <summary>
    /// Any missing or invalid order falls back to the definition's default slot order.
    /// </summary>
    public static IReadOnlyList<string> OrderOf(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        values.GetValueOrDefault("order") is TemplateTextValue { Value: { } t } && ParseOrder(t) is { } o
            ? o : ToothbrushRackTemplateDefinition.SlotIds;

    public static int Count(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // n may be integer or number; missing or other types give NaN and thus zero slots.
        double n = values.GetValueOrDefault("n") switch { TemplateIntegerValue i => i.Value, TemplateNumberValue x => x.Value, _ => double.NaN };
        if (!double.IsFinite(n)) return 0;
        // Rounds half away from zero and clamps to 0…6, e.g. 2.5 gives 3, 9 gives 6.
        return Math.Clamp((int)Math.Round(n, MidpointRounding.AwayFromZero), 0, 6);
    }

    /// <summary>有效槽位 = Order 前 n 项</summary>
    public static IReadOnlyList<string> ActiveIds(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var order = OrderOf(values);
        int c = Count(values);
        return order.Take(c).ToList();
    }

    /// <summary>槽位名呈现：按 Order 排的位置 T1…Tn。</summary>
    public static string PositionLabel(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        // Position is 1-based in the resolved order; an id not in the order is returned unchanged.
        int k = OrderOf(values).ToList().IndexOf(id);
        return k >= 0 ? "T" + (k + 1).ToString(CultureInfo.InvariantCulture) : id;
    }

    /// <summary>每笔参数独立下的覆盖键</summary>
    public static string BrushKey(IReadOnlyDictionary<string, TemplateParameterValue> values, string id, string field) =>
        ToothbrushRackTemplateDefinition.BrushId(ToothbrushRackTemplateDefinition.ScopeOf(E(values, "per"), id), field);

    private static IEnumerable<string> BrushActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        string K(string f) => BrushKey(values, id, f);
        // The mm value is read before use is checked, so the key must exist for every active slot.
        bool holes = Form(values) == "holes", seg = E(values, K("mm")) == "seg";
        // dT is listed even for slots with use off.
        var keys = new List<string> { K("dT") };
        if (B(values, K("use")))
        {
            // Handle geometry depends on mode: three z/d segment pairs, rectangular section keys,
            // or a round dP section.
            keys.AddRange(seg ? [K("z1"), K("d1"), K("z2"), K("d2"), K("z3"), K("d3")]
                : E(values, K("sec")) == "rect" ? [K("ra"), K("rb"), K("rr"), K("cov"), K("zL"), K("dL"), K("dG")] : [K("dP"), K("cov"), K("zL"), K("dL"), K("dG")]);
            keys.AddRange([K("L"), K("hw"), K("ht"), K("hh")]);
        }
        // Manual hole sizing lists D and Dt in holes, only Dt in cells; automatic sizing lists dd
        // only in holes.
        if (E(values, K("hm")) == "manual") keys.AddRange(holes ? [K("D"), K("Dt")] : [K("Dt")]);
        else if (holes) keys.Add(K("dd"));
        // Per-slot cell widths appear only for cells measured each.
        if (!holes && E(values, "c.by") == "each") keys.Add(K("cw"));
        return keys;
    }

    /// <summary>按 Per、Mode、style 判断某参数是否出现在标注、校验和 JSON 中。</summary>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        string family = Form(values);
        bool s03 = E(values, "style") == "S03";
        // Keys listed for every form and style.
        var list = new List<string> { "n", "H", "r", "tw", "t.dd", "t.hl", "t.rw", "t.bc", "tB", "d.sw" };
        if (!s03) list.Add("hFt");
        if (family == "holes")
        {
            list.AddRange(["h.tg", "h.ch", "h.ex", "h.ey"]);
            // Outer layout is sized by W and D; otherwise by pitch, with a second pitch only for
            // two rows.
            if (E(values, "layBy") == "outer") list.AddRange(["W", "D"]);
            else { list.Add("h.px"); if (E(values, "lay") == "two") list.Add("h.py"); }
        }
        else
        {
            list.AddRange(["D", "c.td", "c.lf"]);
            // The shared width W is dropped when widths are set per slot.
            if (E(values, "c.by") != "each") list.Add("W");
        }
        // Style S03 adds its tray keys instead of the catch-drain keys.
        if (s03) list.AddRange(["tr.hT", "tr.tw", "tr.tf", "tr.c", "tr.sx", "tr.sy", "tr.sd", "tr.st", "tr.top", "tr.dry", "tr.lv"]);
        else if (E(values, "dst.mode") == "catch") list.AddRange(["dst.w", "dst.d"]);
        list.Add("env.top");
        // 每笔可覆盖的参数各一份（Per=same 只出第一笔）；依赖开关的实例在 BrushActiveKeys 里压掉。
        var ids = ActiveIds(values);
        // Per-slot keys are deduplicated so slots sharing a scope add each key once; with per =
        // same only the first active slot contributes.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in E(values, "per") == "same" ? ids.Take(1) : ids)
            foreach (var key in BrushActiveKeys(values, id))
                if (seen.Add(key)) list.Add(key);
        return list;
    }

}
