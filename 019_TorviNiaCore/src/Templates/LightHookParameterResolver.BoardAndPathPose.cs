/*
 * Works out the numbers behind the light hook. BuildBoard reads the board, slot and frame
 * parameters, checks them and reports errors, warnings and notes to the collector. It picks the
 * hang height from the board seat and any known ledges, then builds the frame outline and its
 * capping prisms on the model. The phase tables map a 0–100 progress value to screens, titles and
 * action marks for each style. PathPose and ItemPose turn progress into the scaffold pose and the
 * hung item's pose, and BoardShapes draws cross-sections; these read fields that BuildBoard stores
 * on the model, such as LiftIn, SlotWidth and E0.
 */
using System;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>亮台钩数值层（无 UI 引用）：建模 → 校核 → 各风格形体点集/分段。</summary>
public static partial class LightHookParameterResolver
{
    #region 建模

    /// <summary>
    /// Fills m from values and records each check on w. It also reads m.T, m.Rk and m.B, so those
    /// must already be set on the model.
    /// </summary>
    private static void BuildBoard(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        LightHookModel m, Collector w)
    {
        // Casts without checking, so a key that holds a different value type throws instead of
        // falling back.
        static double N(System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> v, string k) => ((TemplateNumberValue)v[k]).Value;

        static string? E(System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> v, string k) => ((TemplateEnumValue)v[k]).Value;

        // Returns null when Known reports no value, which lets band, ledge and headroom inputs
        // stay absent.
        static double? Opt(System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> v, string k) =>
            Known(v, k) ? ((TemplateNumberValue)v[k]).Value : null;

        // G is either c.G as given (net basis) or T + c.d (margin basis). For example, T=18 and
        // d=0.5 give G=18.5 and S=0.5.
        var T = N(values, "c.T");
        var byNet = E(values, "c.by") == "net";
        m.SlotBasis = byNet ? "net" : "margin";
        var slotKey = byNet ? "c.G" : "c.d";
        var G = byNet ? N(values, "c.G") : T + N(values, "c.d");
        var S = G - T; // 名义边距（由 G 与 T 推得）
        var rt = N(values, "c.rt");
        var Tm = Opt(values, "c.Tm");
        var hm = Opt(values, "c.hm");
        var w3 = N(values, "c.w");
        var tb = N(values, "c.tb");
        var tf = N(values, "c.tf");
        var ta = N(values, "c.ta");
        var ra = N(values, "c.ra");
        var ri = N(values, "c.ri");
        var hz = N(values, "c.hz");

        // Only a band thicker than the board adds a side offset. For example, T=18 and Tm=20 give
        // E0=1; a thinner or absent band gives 0.
        double E0 = Tm is { } tmv && tmv > T ? (tmv - T) / 2 : 0; // 同心对称不偏心加厚板：两侧各出 E0
        // Uses the model's m.T and m.Rk, not the board thickness T. For example, hz=10, m.T=3 and
        // m.Rk=2 give a flap length of 16.
        var flap = hz + m.T + m.Rk + 1; // 钩落上框后的伸长 = 落差 + 钩杆 + 1

        m.BoardThickness = T; m.SlotWidth = G; m.SlotMargin = S; m.BoardTopRound = rt;
        m.BandThickness = Tm; m.BandHeight = hm; m.FrameWidth = w3; m.BridgeThickness = tb;
        m.FlapThickness = tf; m.ReturnThickness = ta; m.ReturnDepth = ra; m.SlotRound = ri;
        m.HookDrop = hz; m.E0 = E0; m.FlapLength = flap;

        // —— 校核 ——
        static bool Thin(double v) => v < 1.6 - Eps;
        // Each of the bridge, flap and return thicknesses below 1.6 (within Eps) raises its own
        // error against its own key.
        foreach (var (k, val, tag) in new[]
                 {("c.tb", tb, "C-LHK-WALL-THIN.2"), ("c.tf", tf, "C-LHK-WALL-THIN.3"), ("c.ta", ta, "C-LHK-WALL-THIN.4")})
            if (Thin(val)) w.Error("C-LHK-WALL-THIN", Phrase(tag, R(val, 2), R(1.6, 2)), k, new LightHookIssueContext(null, "wallThin", null));
        // Errors when the hook width exceeds the frame width, the board edge round exceeds half
        // the board thickness, or the slot round exceeds the smallest of half the slot, the return
        // depth and the flap length.
        if (m.B > w3 + Eps) w.Error("C-LHK-HOOK-WIDE", Phrase("C-LHK-HOOK-WIDE.2", R(m.B, 2), R(w3, 2)), "h.b", new LightHookIssueContext(["c.w"], "hookWide", null));
        if (rt > T / 2 + Eps) w.Error("C-LHK-EDGE-R", Phrase("C-LHK-EDGE-R.3", R(rt, 2)), "c.rt");
        if (ri > System.Math.Min(System.Math.Min(G / 2, ra), flap) - 1e-6)
            w.Error("C-LHK-EDGE-R", Phrase("C-LHK-EDGE-R.4", R(ri, 2)), "c.ri");

        // 槽位：净宽 G 必须装下板厚 T（offset-out）
        if (S < -0.005)
        {
            // A slot narrower than the board by more than 0.005 becomes a conflict and an error on
            // whichever key defines G. Positive margins under 0.1 or over 2 only warn.
            m.Conflicts.Add(new LightHookConflict("slot"));
            m.FinalKeys.Add("slot");
            w.Error("C-LHK-SLOT-TIGHT", Phrase("C-LHK-SLOT-TIGHT", R(G, 2), R(T, 2), R(-S, 2)), slotKey,
                new LightHookIssueContext(["c.T"], "slotTight", "slot"));
        }
        else if (S < 0.1 - 1e-9) w.Warn("N-LHK-SLOT-SNUG", Phrase("N-LHK-SLOT-SNUG", R(S, 3), R(0.1, 2)), slotKey);
        else if (S > 2 + 1e-9) w.Warn("N-LHK-SLOT-LOOSE", Phrase("N-LHK-SLOT-LOOSE", R(S, 2), R(2, 2)), slotKey);

        // Band checks run only when Tm is given. A band wider than the slot is a conflict; a band
        // that fits but is thicker than the board only warns, with the message chosen by whether a
        // band height is known.
        if (Tm is { } tm0)
        {
            if (tm0 > G + 0.005)
            {
                m.Conflicts.Add(new LightHookConflict("band"));
                m.FinalKeys.Add("band");
                w.Error("C-LHK-EDGE-WIDE", Phrase("C-LHK-EDGE-WIDE", R(tm0, 2), R(G, 2), R(tm0 - G, 2), R(T, 2)), "c.Tm",
                    new LightHookIssueContext([slotKey], null, "band"));
            }
            else if (tm0 > T) w.Warn("N-LHK-BAND-LEAN", Phrase(hm is null ? "N-LHK-BAND-LEAN" : "N-LHK-BAND-LEAN.2", R(tm0, 2), R(E0, 2)), "c.Tm");
        }
        // Warns on a return depth under 6.
        if (ra < 6 - 1e-9) w.Warn("N-LHK-RETURN-SHORT", Phrase("N-LHK-RETURN-SHORT", R(ra, 2), R(6, 2)), "c.ra");

        // —— 挂点：配合位置里维度最宽松者胜 ——
        var basis = E0;
        // The board seat's Zb is the baseline hang height that a ledge can only raise.
        var seat = SeatOf(basis, G, ri, T, rt, E0);
        m.BoardSeat = seat;
        var best = seat.Zb;

        var bd = Opt(values, "e.bd"); var bp = Opt(values, "e.bp");
        var af = Opt(values, "e.fd"); var ap = Opt(values, "e.fp");
        m.FarLedgeDepth = bd; m.FarLedgeOut = bp; m.NearLedgeDepth = af; m.NearLedgeOut = ap;
        var why = "";
        // A far ledge counts only when its depth and outreach are both known, it reaches past G -
        // T - E0, and it sits above the return bottom. It then sets the height to ra - bd if that
        // is higher; for example, ra=8 and bd=3 give 5.
        if (bd is { } bde && bp is { } bpe && bpe > G - T - E0 + 0.005 && ra > bde + 0.005 && (ra - bde) > best)
        { best = ra - bde; why = "far"; }
        // The near ledge follows the same rule against the flap length and E0, and is checked
        // after the far ledge, so it wins only by being strictly higher.
        if (af is { } afe && ap is { } ape && ape > E0 + 0.005 && flap > afe + 0.005 && (flap - afe) > best)
        { best = flap - afe; why = "near"; }
        // Lifted is how far a ledge raised the seat. SeatWhy stays empty when the board seat
        // holds.
        m.Zb = best; m.Lifted = best - seat.Zb; m.SeatWhy = why;

        // Best rises only when why is set, so a lift here means a ledge won. The error points at
        // that ledge's depth key and its related frame key.
        if (m.Lifted > 0.005)
        {
            m.Conflicts.Add(new LightHookConflict("seat"));
            m.FinalKeys.Add("seat");
            var far = why == "far";
            w.Error("C-LHK-SEAT-NONE", Phrase(far ? "C-LHK-SEAT-NONE" : "C-LHK-SEAT-NONE.2",
                    R((far ? bd : af).GetValueOrDefault(), 1), R(best, 2)),
                far ? "e.bd" : "e.fd", new LightHookIssueContext([far ? "c.ra" : "c.hz"], "seatNone", "seat"));
        }
        else if (seat.Bear < 0.5 - 1e-9)
            w.Warn("N-LHK-SEAT-LINE", Phrase("N-LHK-SEAT-LINE", Phrase("seat." + seat.At), R(seat.Zb, 2), R(ri, 2), R(rt, 2)), "c.ri", "seatLine");

        // A ledge with known depth but unknown outreach that could catch the frame earns a warning
        // on the outreach key.
        if (bd is { } bdE && bp is null && ra > bdE) w.Warn("N-LHK-LEDGE-UNKNOWN", Phrase("N-LHK-LEDGE-UNKNOWN"), "e.bp");
        if (af is { } afE && ap is null && flap > afE) w.Warn("N-LHK-LEDGE-UNKNOWN", Phrase("N-LHK-LEDGE-UNKNOWN.2"), "e.fp");

        // —— 墙缝框（无门担保：A 墙、A 板、钩、B 板同截面穿透）——
        var yA = m.YIn = E0;
        // The flap's outer face lies tf beyond E0, and the catch height sits hz below the hang
        // height.
        var yF = m.YF = E0 + tf;
        var zC = m.ZC = best - hz;
        // The return lies on the far side of the slot, spanning ta beyond E0 - G.
        var yO0 = E0 - G - ta;
        var yO1 = E0 - G;
        // Walks the outline from the flap bottom, up to the bridge top, across to the outer return
        // face, down to the return bottom, then in to the slot wall. The slot ceiling is added
        // next, and the outline closes down the flap's inner face.
        var frame = new System.Collections.Generic.List<CadVector2>
        {
            new(yF, best - flap), new(yF, best + tb), new(yO0, best + tb), new(yO0, best - ra), new(yO1, best - ra)
        };
        if (ri > Eps)
        {
            frame.Add(new(yO1, best - ri));
            // Two eight-segment quarter arcs round the slot ceiling's corners, running from π to
            // π/2 and from π/2 to 0.
            frame.AddRange(LightHookPolygons.Arc(yO1 + ri, best - ri, ri, System.Math.PI, System.Math.PI / 2, 8));
            frame.AddRange(LightHookPolygons.Arc(E0 - ri, best - ri, ri, System.Math.PI / 2, 0, 8));
        }
        else
        {
            frame.Add(new(yO1, best));
            frame.Add(new(E0, best));
        }
        frame.Add(new(E0, best - flap));
        // These three rectangles become separate prisms. The eye-board top and the far board
        // bottom reach 0.3 above the hang height.
        var caps = new[]
        {
            new[] { new CadVector2(yO0, best), new(yF, best), new(yF, best + tb), new(yO0, best + tb) }, // A 墙缝楣（外伸翼）
            new[] { new CadVector2(E0, best - flap), new(yF, best - flap), new(yF, best + 0.3), new(E0, best + 0.3) }, // A 眼板顶
            new[] { new CadVector2(yO0, best - ra), new(yO1, best - ra), new(yO1, best + 0.3), new(yO0, best + 0.3) } // B 挡板底
        };
        // The outline and every cap are extruded along x across the full frame width, centred on
        // zero.
        m.Parts.Add(new LightHookPart
        {
            Tag = "frame", Axis = 'x',
            Outline = LightHookPolygons.CounterClockwise(LightHookPolygons.Clean(frame)),
            A0 = -w3 / 2, A1 = w3 / 2,
            Pieces = [.. caps.Select(q => LightHookSolid.Prism(LightHookSolidKind.Xp, LightHookPolygons.CounterClockwise(q), -w3 / 2, w3 / 2))]
        });

        // —— 上方余量（四要素） ——
        m.LiftIn = ra + 5;
        // For example, ra=8 gives LiftIn=13; with tb=2 and best=5, UpNeed is 20. A negative hang
        // height adds nothing.
        m.UpNeed = m.LiftIn + tb + System.Math.Max(0, best);
        m.UpAvailable = Opt(values, "e.up");
        // Headroom is checked only when e.up is known, with a 0.0005 tolerance.
        if (m.UpAvailable is { } up && up < m.UpNeed - 0.0005)
        {
            m.Conflicts.Add(new LightHookConflict("up"));
            m.FinalKeys.Add("up");
            w.Error("C-LHK-SPACE-TOP", Phrase("C-LHK-SPACE-TOP", R(5, 2), R(m.UpNeed, 1), R(up, 1), R(m.UpNeed - up, 1)),
                "e.up", new LightHookIssueContext(["c.ra"], "spaceTop", "up"));
        }
        // Both notes are always added, whatever the inputs.
        w.Info("N-LHK-NO-LOCK", Phrase("N-LHK-NO-LOCK"), "c.ra");
        w.Info("N-LHK-DOOR-UNKNOWN", Phrase("N-LHK-DOOR-UNKNOWN"), "c.T");
    }

    #endregion

    #region 一屏说一件事

    /// <summary>各屏的进度区间：前置屏，加上按物件区间缩放的物件各阶段；S03 末尾再加一屏。</summary>
    public static System.Collections.Generic.IReadOnlyList<(double A, double B)> Phases(string style)
    {
        (double A, double B)[] lead = style switch
        {
            "S02" => [(0, 4), (4, 10), (10, 16)],
            "S03" => [(0, 4), (4, 10), (10, 16)],
            _     => [(0, 10)]
        };
        // S01 has one lead screen ending at 10; S02 and S03 have three ending at 16. S03 stops
        // item screens at 92 to leave room for its closing screen.
        double start = style == "S01" ? 10 : 16;
        double end = style == "S03" ? 92 : 100;
        // Item phase fractions are scaled into start..end. For example, with S02 a Lo of 0.5 maps
        // to 16 + 84 × 0.5 = 58.
        var list = lead.Concat(ItemPhases.Select(p => (start + (end - start) * p.Lo, start + (end - start) * p.Hi))).ToList();
        if (style == "S03") list.Add((92, 100));
        return list;
    }

    /// <summary>物件动作所占的进度区间。</summary>
    public static (double A, double B) ItemSpan(string style) => (style == "S01" ? 10 : 16, style == "S03" ? 92.0 : 100.0);

    /// <summary>这一刻停在第几屏（边界归前一屏）。</summary>
    public static int PhaseOf(string style, double progress)
    {
        var list = Phases(style);
        // Returns the first screen whose end lies more than Eps past progress. For S02, progress 4
        // gives 0, and anything beyond the last end gives the last index.
        for (var k = 0; k < list.Count; k++) if (progress < list[k].B - Eps) return k;
        return list.Count - 1;
    }

    /// <summary>每屏的画框标题：环扣物件的部分屏用「.ring」变体。</summary>
    public static string PhaseName(string style, int index, bool ring)
    {
        // Item screens start at index 1 for S01 and 3 otherwise. The ring variant applies to the
        // second and fourth item screens.
        var first = style == "S01" ? 1 : 3;
        var ringPhase = ring && (index == first + 1 || index == first + 3);
        return Phrase($"phase.{style}.{index}" + (ringPhase ? ".ring" : ""));
    }

    /// <summary>按屏的抽象动作，渲染层各自画出手绘图。</summary>
    public static System.Collections.Generic.IReadOnlyList<(string Kind, int Index)> Actions(string style) => style switch
    {
        "S02" => [("install", 15), ("hang", 36), ("seat", 61), ("remove", 76)],
        "S03" => [("install", 15), ("hang", 33), ("seat", 57), ("remove", 70)],
        _     => [("install", 9), ("hang", 30), ("seat", 57), ("remove", 75)]
    };

    /// <summary>依附线松手的进度（同样读表，不重复相位常量）。</summary>
    public static int SeatProgress(string style) => Actions(style).First(a => a.Kind == "seat").Index;

    #endregion

    #region 轨迹姿态（同时刻本件位姿；半物件与钩同槽不穿帮、钩钉在钩片前端自洽）

    /// <summary>
    /// k is clamped to [0, 1], so callers can pass unbounded ratios.
    /// </summary>
    private static double Lerp(double a, double b, double k) => a + (b - a) * Math.Max(0, Math.Min(1.0, k));

    /// <summary>某脚手架进度下的本件位姿（同时刻本件向量，UI 与导出帧共用，不手摆）。</summary>
    public static LightHookPathPose PathPose(LightHookModel m, double progress)
    {
        ArgumentNullException.ThrowIfNull(m);

        var k = Math.Max(0, Math.Min(100, progress));
        var style = m.Style;
        var ip = m.ItemUse && m.Item?.Kind == "ring";
        var phase = PhaseName(style, PhaseOf(style, k), ip);
        double ox = 0, oy = 0;
        // The defaults sub=2 and row=-1 hold outside the S02 lead screens.
        var sub = 2;
        int row = -1;
        double rt = 0;
        var (iq, ir) = ItemSpan(style);

        // S01 slides the piece in from ox=20 to 0 over the first 10 progress units.
        if (style == "S01")
            if (k < 10) ox = Lerp(20, 0, k / 10);
        if (style == "S02")
        {
            // S02 steps sub and row across its two later lead screens, with rt running 0→1 inside
            // each one.
            if (k < 4) sub = 0;
            else if (k < 10) { sub = 0; row = 0; rt = (k - 4) / 6; }
            else if (k < 16) { sub = 1; row = 1; rt = (k - 10) / 6; }
        }
        if (style == "S03")
        {
            var lift = m.LiftIn;
            var oep = m.SlotWidth + m.ReturnThickness + 2 + m.E0; // 半物件落下时水平站稳到槽外（平于眼板面）
            // S03 lifts the piece by LiftIn while standing off by oep, moves it over, then lowers
            // it. After 92 it reverses: lift over the first half, move out over the second.
            if (k < 4) { ox = oep; oy = Lerp(0, lift, k / 4); }
            else if (k < 10) { ox = Lerp(oep, 0, (k - 4) / 6); oy = lift; }
            else if (k < 16) oy = Lerp(lift, 0, (k - 10) / 6);
            else if (k > 92)
            {
                var t = (k - 92) / 8;
                oy = t < 0.5 ? Lerp(0, lift, t * 2) : lift;
                ox = t < 0.5 ? 0 : Lerp(0, oep, (t - 0.5) * 2);
            }
        }

        // An item pose exists only with a rest position and inside the item span. Progress is
        // renormalised to 0–1 there; for example, S02 at 58 gives 0.5.
        var item = m.ItemUse && m.Rest is not null && k >= iq && k <= ir ? ItemPose(m, (k - iq) / (ir - iq)) : null;
        return new LightHookPathPose(k, phase, ox, oy, sub, row, rt, item);
    }

    /// <summary>物件位姿（脚手架横轴插值，纵坐标为实际高度）。</summary>
    public static LightHookItemPose ItemPose(LightHookModel m, double k)
    {
        ArgumentNullException.ThrowIfNull(m);

        // A missing rest position throws, so PathPose's Rest check must come first.
        var rest = m.Rest ?? throw new InvalidOperationException("没有静止位置时不能求挂物姿态。");
        var item = m.Item;
        var top = item.Shape.HalfHeight;
        // Targets rest.YA when it is finite and falls back to rest.Yc otherwise.
        var endCenter = double.IsFinite(rest.YA) ? rest.YA : rest.Yc;
        var approach = m.U + 2 + top;
        var hide = m.O + m.T + item.Shape.HalfWidth + 8;
        double cy, cz;
        string tag;

        if (item.Kind == "ring")
        {
            var ring = m.Ring;
            var rest2 = rest.Ring;
            var drH = ring.Dr / 2;
            var rc = ring.Rc;
            var safe = m.O + m.T / 2;
            var center = m.O - m.Rb;
            var outer = m.Rb;
            var cross = m.Rb + m.T / 2;
            var altit = m.U + 2 + drH;
            var avert = safe + ring.Ro + 8; // 桌下侧高于扣管
            var drift = -m.T / 2 - rest2.Zr;
            // The arc scope is passed by ref to every ArcPoint call, so turn and unturn share one
            // state.
            var arc = new ArcScope { dh = drift, cy = center, rcl = cross, cz = outer };
            (double, double, double) KeyframeM(double s) => ArcPoint(s, ref arc);
            double iy, iz;
            double alp = 90;
            var style = "h";

            // The timeline is: 0–0.12 approach, 0.12–0.45 lower, turn and slide in, 0.45–0.58
            // seated, 0.58–0.82 back out and unturn, then exit.
            if (k < 0.12) { iy = Lerp(avert, safe, k / 0.12); iz = altit; tag = Phrase("pose.ringIn"); }
            else if (k < 0.45)
            {
                var p = (k - 0.12) / 0.33;
                if (p < 0.35) { iy = safe; iz = Lerp(altit, outer, p / 0.35); tag = Phrase("pose.ringDown"); }
                else if (p < 0.8)
                {
                    (iy, iz, alp) = KeyframeM((p - 0.35) / 0.45);
                    style = "t";
                    tag = Phrase("pose.ringTurn", R(90 - alp, 0));
                }
                else
                {
                    alp = 0;
                    style = "v";
                    iy = Lerp(center, rest.Yc, (p - 0.8) / 0.2);
                    iz = rest2.Zr;
                    tag = Phrase("pose.ringSlide");
                }
            }
            else if (k < 0.58)
            {
                alp = 0;
                style = "v";
                iy = rest.Yc;
                iz = rest2.Zr;
                tag = Phrase("pose.seat", m.Contact);
            }
            else if (k < 0.82)
            {
                var p = (k - 0.58) / 0.24;
                if (p < 0.2) { alp = 0; style = "v"; iy = Lerp(rest.Yc, center, p / 0.2); iz = rest2.Zr; tag = Phrase("pose.ringBack"); }
                else if (p < 0.6)
                {
                    (iy, iz, alp) = KeyframeM(1 - (p - 0.2) / 0.4);
                    style = "t";
                    tag = Phrase("pose.ringUnturn");
                }
                else { iy = safe; iz = Lerp(outer, altit, (p - 0.6) / 0.4); tag = Phrase("pose.ringUp", R(m.Lift, 1), R(2, 2)); }
            }
            else { iy = Lerp(safe, avert, (k - 0.82) / 0.18); iz = altit; tag = Phrase("pose.ringOut"); }

            // th is the tilt from upright. The point de = Rc + Dr/2 along that tilt gives the
            // ring's leading edge, reported relative to rest.Bottom.
            var th = (90 - alp) * Math.PI / 180;
            var sin = Math.Sin(th);
            var cos = Math.Cos(th);
            var de = rc + drH;
            var pw = iy + de * cos;
            var pe = iz - de * sin;
            return new LightHookItemPose("ring", iy, iz, alp, style, tag,
                iy - rest.Yc, iz - rest2.Zr, pw - rest.Yc, pe - rest.Bottom);
        }

        // Non-ring items keep alpha 90, approach at a fixed height, drop to MinimumCenter, then
        // follow the floor to the rest position.
        if (k < 0.12) { cy = Lerp(hide, endCenter, k / 0.12); cz = approach; tag = Phrase("pose.itemIn"); }
        else if (k < 0.45)
        {
            var p = (k - 0.12) / 0.33;
            if (p < 0.75) { cy = endCenter; cz = Lerp(approach, MinimumCenter(m, item.Shape, endCenter), p / 0.75); tag = Phrase("pose.itemDown"); }
            else { cy = Lerp(endCenter, rest.Yc, (p - 0.75) / 0.25); cz = MinimumCenter(m, item.Shape, cy); tag = Phrase("pose.itemFloor"); }
        }
        else if (k < 0.58) { cy = rest.Yc; cz = rest.Zc; tag = Phrase("pose.seat", m.Contact); }
        else if (k < 0.82) { var p = (k - 0.58) / 0.24; cy = rest.Yc; cz = Lerp(rest.Zc, approach, p); tag = Phrase("pose.itemUp", R(m.Lift, 1), R(2, 2)); }
        else { cy = Lerp(rest.Yc, hide, (k - 0.82) / 0.18); cz = approach; tag = Phrase("pose.itemOut"); }

        return new LightHookItemPose(item.Kind, cy, cz, 90, "h", tag, cy - rest.Yc, cz - rest.Zc, cy - rest.Yc, cz - rest.Zc);
    }

    /// <summary>物件最高点绝对高度。</summary>
    public static double ItemTop(LightHookModel m, LightHookItemPose ip)
    {
        if (ip.Kind == "ring")
        {
            var ring = m.Ring;
            var th = (90 - ip.Alpha) * Math.PI / 180;
            var cos = Math.Cos(th);
            // For example, alpha=90 gives th=0 and a top of Z + Dr/2, while alpha=0 gives Z + Rc +
            // Dr/2.
            return ip.Z + ring.Rc * Math.Sqrt(Math.Max(0, 1 - cos * cos)) + ring.Dr / 2;
        }
        return ip.Z + m.Item.Shape.HalfHeight;
    }

    #endregion

    #region 板身横截面

    /// <summary>
    /// Builds outlines with a display label, a highlight group, the key to edit and an optional
    /// issue kind, for drawing by callers.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<LightHookBoardShape> BoardShapes(LightHookModel m)
    {
        ArgumentNullException.ThrowIfNull(m);

        var list = new System.Collections.Generic.List<LightHookBoardShape>();
        var T = m.BoardThickness;
        var rt = m.BoardTopRound;
        var E0 = m.E0;

        // The board profile is T wide, from x=-T to 0, and 300 deep below a top at 0, with corners
        // rounded by rt when that exceeds Eps.
        var pts = new System.Collections.Generic.List<CadVector2> { new(-T, -300) };
        if (rt > Eps)
        {
            pts.AddRange(LightHookPolygons.Arc(-T + rt, -rt, rt, Math.PI, Math.PI / 2, 8));
            pts.AddRange(LightHookPolygons.Arc(-rt, -rt, rt, Math.PI / 2, 0, 8));
        }
        else { pts.Add(new(-T, 0)); pts.Add(new(0, 0)); }
        pts.Add(new(0, -300));
        // The slot key follows the chosen slot basis, matching the key BuildBoard reported errors
        // on.
        list.Add(new LightHookBoardShape([.. pts], Phrase("part.board"), "slot", m.SlotBasis == "net" ? "c.G" : "c.d", "slotTight"));

        if (m.BandThickness is { } tmE && tmE > T)
        {
            // The band is drawn only when thicker than the board, spanning E0 past each face, with
            // a default height of 5 when none is given.
            var bo = m.BandHeight ?? 5;
            list.Add(new LightHookBoardShape([new(-T - E0, -bo), new(E0, -bo), new(E0, 0), new(-T - E0, 0)], Phrase("part.band"), "band", "c.Tm"));
        }
        if (m.FarLedgeDepth is { } bdE)
        {
            // Each ledge is a 3-deep strip at its depth. An unknown outreach is drawn 6 wide and
            // marked Unknown.
            if (m.FarLedgeOut is { } bpE)
                list.Add(new LightHookBoardShape([new(-T - bpE, -bdE - 3), new(-T, -bdE - 3), new(-T, -bdE), new(-T - bpE, -bdE)], Phrase("part.ledgeFar"), "seat", "e.bd", "seatNone"));
            else
                list.Add(new LightHookBoardShape([new(-T - 6, -bdE - 3), new(-T, -bdE - 3), new(-T, -bdE), new(-T - 6, -bdE)], Phrase("part.ledgeFarUnknown"), "ledgeB", "e.bp", Unknown: true));
        }
        if (m.NearLedgeDepth is { } afE)
        {
            if (m.NearLedgeOut is { } apE)
                list.Add(new LightHookBoardShape([new(0, -afE - 3), new(apE, -afE - 3), new(apE, -afE), new(0, -afE)], Phrase("part.ledgeNear"), "seat", "e.fd", "seatNone"));
            else
                list.Add(new LightHookBoardShape([new(0, -afE - 3), new(6, -afE - 3), new(6, -afE), new(0, -afE)], Phrase("part.ledgeNearUnknown"), "ledgeF", "e.fp", Unknown: true));
        }
        return list;
    }

    #endregion
}
