/*
 * Turns a relation result into display readings and text. It samples each row at a path position
 * s, maps relation classes to path states and ranks the worst state into an overall verdict. It
 * then builds summary strings through text template keys. PathAt calls PhaseAt and StateOf, and
 * PathAtText formats what PathAt returns, using the private Margin overload for each row's
 * clearance. ProcText and RunsText summarize a whole result or a list of runs without sampling at
 * one position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;
#nullable enable
namespace TorviNia.Geometry.Templates.NapkinRing;
/// <summary>前端字面读数 / 解释文本 / 路径状态裁决的「单一来源」；文案经 <see cref="NapkinRingRelationText"/> 模板键取得。</summary>
public static class NapkinRingReadout
{
    /// <summary>数字显示（端口 <see cref="NapkinRingParameterResolver.G"/>）。</summary>
    public static string Fg(double? v) => NapkinRingParameterResolver.G(v);
    /// <summary>一值或定义域区间的格式化（|b-a|≤1e-12→单值，否则 [a, b]）。</summary>
    public static string FgI(double? a, double b)
    {
        // A missing lower bound prints a dash, whatever b is.
        if (a is not double ad) return "—";
        // Bounds within 1e-12 collapse to one number, so a=1, b=3 prints "[1, 3]" while a=2, b=2
        // prints "2". Because the test is negated, a NaN b fails the closeness check and gives the
        // interval form.
        return !(Math.Abs(b - ad) <= 1e-12) ? "[" + Fg(ad) + ", " + Fg(b) + "]" : Fg(ad);
    }
    /// <summary>关系类 → 路径状态；端口 switch，未知枚举 → Unknown。</summary>
    public static NapkinRingPathState StateOf(NapkinRingRelationClass c) => c switch
    {
        NapkinRingRelationClass.Pen => NapkinRingPathState.Hit,
        NapkinRingRelationClass.Unconf => NapkinRingPathState.Poss,
        NapkinRingRelationClass.Unk => NapkinRingPathState.Unknown,
        NapkinRingRelationClass.PossTouch => NapkinRingPathState.PTouch,
        NapkinRingRelationClass.Touch => NapkinRingPathState.Touch,
        NapkinRingRelationClass.Sep => NapkinRingPathState.Clear,
        NapkinRingRelationClass.Out => NapkinRingPathState.Out,
        NapkinRingRelationClass.Idle => NapkinRingPathState.Idle,
        NapkinRingRelationClass.Off => NapkinRingPathState.Off,
        _ => NapkinRingPathState.Unknown,
    };
    /// <summary>端口 <c>phaseAt(s)</c>：相位内分数 + 姿态在 s 再采样；夹 [0,1]。</summary>
    public static NapkinRingPhaseReading PhaseAt(NapkinRingRelationResult r, double s)
    {
        ArgumentNullException.ThrowIfNull(r);
        // Clamps s to [0,1], so s=1.4 is read as 1.
        s = Math.Max(0, Math.Min(1, s));
        var ss = s;
        // Takes the first phase whose [T0,T1] holds s, with 1e-12 slack, so a shared boundary
        // matches the earlier phase. If no phase matches, it falls back to the first phase, or to
        // a made-up "app" phase spanning [0,1] when there are none.
        var ph = r.Phases.FirstOrDefault(x => ss >= x.T0 - 1e-12 && ss <= x.T1 + 1e-12)
                 ?? (r.Phases.Count > 0 ? r.Phases[0] : new NapkinRingPhase("app", 0, 1));
        // Position inside the phase: for phase [0.2,0.6] and s=0.5 this gives 0.75. A zero-length
        // phase gives 0 instead of dividing by zero.
        var fr = ph.T1 > ph.T0 ? (s - ph.T0) / (ph.T1 - ph.T0) : 0;
        return new NapkinRingPhaseReading(ph.Phase, NapkinRingParameterResolver.PhaseName(ph.Phase), fr, ph,
            r.FrontOf?.Invoke(s), r.PoseOf(s));
    }
    /// <summary>端口 <c>pathAt(s)</c>：rows 在 <paramref name="s"/> 上的再采样 + 整体态裁决（Bad 态优先级 Hit→Poss→PTouch→Touch）。</summary>
    public static NapkinRingPathReading PathAt(NapkinRingRelationResult r, double s)
    {
        ArgumentNullException.ThrowIfNull(r);
        var ph = PhaseAt(r, s);
        var rows = r.Rows.Select(row =>
        {
            var v = row.At(s);
            // The sample's own Why takes precedence over the row's, and a null Who becomes an
            // empty array.
            return new NapkinRingRowReading(row.Name, row.Id, row.Kind, v.Class, StateOf(v.Class), v.Why ?? row.Why,
                v.Gap, v.Radial, v.Face, v.Lo, v.Hi, v.Who ?? Array.Empty<string>(), v.Witness, v.Domain, row.Basis, row.Tier);
        }).ToList();
        // Rows that are Off, Out or Idle take no part in the verdict.
        var ok = rows.Where(x => x.State != NapkinRingPathState.Off && x.State != NapkinRingPathState.Out && x.State != NapkinRingPathState.Idle).ToList();
        // This keeps every active row that is not Unknown, Clear ones included, so bad.Count
        // counts decided rows, not only offending ones.
        var bad = ok.Where(x => x.State != NapkinRingPathState.Unknown).ToList();
        var unknown = ok.Where(x => x.State == NapkinRingPathState.Unknown).ToList();
        var order = Order;
        var kst = NapkinRingPathState.Clear;
        // The first state in Order found among the decided rows becomes the key state; it stays
        // Clear if none is found.
        foreach (var want in order) { if (bad.Any(x => x.State == want)) { kst = want; break; } }
        // Hit and Poss outrank unknown rows. Otherwise any unknown row makes the verdict Unknown,
        // no decided rows give Off, and the rest keep the key state. For example, Touch plus
        // Unknown gives Unknown, while Poss plus Unknown gives Poss.
        var st = kst is NapkinRingPathState.Hit or NapkinRingPathState.Poss ? kst
            : unknown.Count > 0 ? NapkinRingPathState.Unknown
            : bad.Count == 0 ? NapkinRingPathState.Off
            : kst;
        // Lists rows that penetrate somewhere on the path (worst is Pen) but not at s.
        var away = r.Rows.Where(x => x.Worst == NapkinRingRelationClass.Pen && x.At(s).Class != NapkinRingRelationClass.Pen)
                         .Select(x => new NapkinRingAwayRow(x.Name)).ToList();
        // Names every row that shares the key state; it is null when the key state is Clear.
        var proc = kst != NapkinRingPathState.Clear
            ? string.Join("、", bad.Where(x => x.State == kst).Select(x => x.Name)) : null;
        return new NapkinRingPathReading(s, ph.Phase, ph.Name, ph.Fraction, st, kst, proc,
            unknown.Select(x => x.Name).ToList(), bad.Count, rows, away, ph.Front, ph.Pose);
    }
    /// <summary>端口：证据文本串。<see cref="NapkinRingWitness"/> 以 nullable 模拟「undefined」。</summary>
    public static string WitnessText(NapkinRingWitness? w)
    {
        // A missing witness gives an empty string, as does a witness with neither pair.
        if (w is not NapkinRingWitness s) return "";
        var parts = new List<string>(2);
        if (s.Pen is (var a, var b)) parts.Add(NapkinRingRelationText.T("nkr.wit.pen", Fg(a), Fg(b)));
        if (s.Sep is (var c, var d)) parts.Add(NapkinRingRelationText.T("nkr.wit.sep", Fg(c), Fg(d)));
        return string.Join("、", parts);
    }
    /// <summary>端口 <c>margin(row|var)</c>——单项冒犯余量读写。</summary>
    public static string Margin(NapkinRingRowReading r)
    {
        ArgumentNullException.ThrowIfNull(r);
        // Both public overloads pass the same six fields to the private Margin, so row readings
        // and raw samples format alike.
        return Margin(r.Face, r.Radial, r.Gap, r.Domain, r.Lo, r.Hi);
    }
    /// <summary>端口 <c>margin(row|var)</c>——关系行再采样。</summary>
    public static string Margin(NapkinRingReading v)
    {
        ArgumentNullException.ThrowIfNull(v);
        return Margin(v.Face, v.Radial, v.Gap, v.Domain, v.Lo, v.Hi);
    }
    /// <summary>端口 <c>pathAtText(a)</c>。<c>brief</c> 即 compact（不报干净项、不附原因）。</summary>
    public static string PathAtText(NapkinRingPathReading? a, bool brief = false)
    {
        if (a is null) return NapkinRingRelationText.T("nkr.read.none");
        // Unlike the verdict in PathAt, Out rows are kept here.
        var realOk = a.Rows.Where(r => r.State != NapkinRingPathState.Off && r.State != NapkinRingPathState.Idle).ToList();
        // Brief mode hides Clear rows and, below, drops the reason text.
        var shown = brief ? realOk.Where(r => r.State != NapkinRingPathState.Clear).ToList() : realOk;
        var items = shown.Select(r => NapkinRingRelationText.T("nkr.read.item", r.Name,
            NapkinRingRelationClassifier.Name(r.Class),
            Margin(r) + (!string.IsNullOrEmpty(r.Why) && !brief ? NapkinRingRelationText.T("nkr.read.why", r.Why!) : ""))).ToList();
        // With no active rows the text is selfOnly. If brief mode hid every row, it is allOk.
        // Otherwise the items are joined and the number of hidden rows is appended, e.g. 5 active
        // and 2 shown adds rest with 3.
        var list = realOk.Count == 0 ? NapkinRingRelationText.T("nkr.read.selfOnly")
            : items.Count == 0 ? NapkinRingRelationText.T("nkr.read.allOk")
            : string.Join("；", items) + (realOk.Count > shown.Count ? NapkinRingRelationText.T("nkr.read.rest", realOk.Count - shown.Count) : "");
        var away = a.Away.Count == 0 ? "" : NapkinRingRelationText.T("nkr.read.away", string.Join("、", a.Away.Select(x => NapkinRingRelationText.T("nkr.read.awayItem", x.Name))));
        var body = list + away;
        // The pose template, with front and back values, is used only when a pose exists.
        return a.Pose is { } po
            ? NapkinRingRelationText.T("nkr.read.head", a.PhaseName, NapkinRingRelationText.T("nkr.read.pose", Fg(po.Front), Fg(po.Back)), body)
            : NapkinRingRelationText.T("nkr.read.headNoPose", a.PhaseName, body);
    }

    /// <summary>
    /// Priority from most to least severe; Clear and Unknown are handled separately in PathAt.
    /// </summary>
    static readonly NapkinRingPathState[] Order = { NapkinRingPathState.Hit, NapkinRingPathState.Poss, NapkinRingPathState.PTouch, NapkinRingPathState.Touch };
    /// <summary>端口 <c>procText(r)</c>。</summary>
    public static string ProcText(NapkinRingRelationResult r)
    {
        ArgumentNullException.ThrowIfNull(r);
        var rows = r.Rows;
        // Any row whose worst class is Pen ends the summary early, and only those rows are listed;
        // Who is named when it is non-empty.
        var bad = rows.Where(x => x.Worst == NapkinRingRelationClass.Pen).ToList();
        if (bad.Count > 0) return NapkinRingRelationText.T("nkr.proc.bad", string.Join("；", bad.Select(x =>
            x.Who.Count > 0 ? NapkinRingRelationText.T("nkr.proc.itemWho", x.Name, string.Join("、", x.Who), NapkinRingRelationClassifier.Name(x.Worst))
                            : NapkinRingRelationText.T("nkr.proc.item", x.Name, NapkinRingRelationClassifier.Name(x.Worst)))));
        // A result with no rows reports off.
        if (rows.Count == 0) return NapkinRingRelationText.T("nkr.proc.off");
        var unk = rows.Where(x => x.Unknown).Select(x => NapkinRingRelationText.T("nkr.proc.unkItem", x.Name, x.Why ?? "")).ToList();
        var poss = rows.Where(x => x.Worst == NapkinRingRelationClass.Unconf).Select(x => x.Name).ToList();
        var pt = rows.Where(x => x.Worst == NapkinRingRelationClass.PossTouch).Select(x => x.Name).ToList();
        var tch = rows.Where(x => x.Worst == NapkinRingRelationClass.Touch).Select(x => x.Name).ToList();
        // Only the most severe class among Unconf, PossTouch and Touch gets a prefix. The
        // all-clear phrase appears only when nothing is flagged and no row is unknown.
        var prefix = poss.Count > 0 ? NapkinRingRelationText.T("nkr.proc.poss", string.Join("、", poss))
            : pt.Count > 0 ? NapkinRingRelationText.T("nkr.proc.ptouch", string.Join("、", pt))
            : tch.Count > 0 ? NapkinRingRelationText.T("nkr.proc.touch", string.Join("、", tch))
            : unk.Count > 0 ? "" : NapkinRingParameterResolver.Phrase("path.ok");
        // The unknown list is appended, with a separator only when a prefix exists.
        var tail = unk.Count == 0 ? "" : (prefix.Length > 0 ? "；" : "") + NapkinRingRelationText.T("nkr.proc.unk", string.Join("；", unk));
        return prefix + tail;
    }
    /// <summary>端口 <c>runsText(runs)</c>。</summary>
    public static string RunsText(IReadOnlyList<NapkinRingRun> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // Shows at most three runs, with times scaled by 100 (0.25 becomes 25). Runs shorter than
        // 1e-9 print as a single point.
        var parts = runs.Take(3).Select(x =>
            Math.Abs(x.T1 - x.T0) > 1e-9 ? NapkinRingRelationText.T("nkr.iv.range", Fg(x.T0 * 100), Fg(x.T1 * 100))
                                         : NapkinRingRelationText.T("nkr.iv.point", Fg(x.T0 * 100)));
        // The overflow template receives the total run count, not the number left out.
        return string.Join("、", parts) + (runs.Count > 3 ? NapkinRingRelationText.T("nkr.iv.more", runs.Count) : "");
    }
    /// <summary>余量文案（端口 <c>margin(value)</c>）。</summary>
    static string Margin(double? face, double? radial, double? gap, bool domain, double? lo, double? hi)
    {
        // A face value overrides all the other fields.
        if (face is double fc) return NapkinRingRelationText.T("nkr.m.face", Fg(fc));
        // Radial is used when finite. Otherwise gap is used only if it is finite and its magnitude
        // is below 1000; else there is no number.
        double? g = radial is double rd && double.IsFinite(rd) ? rd
            : gap is double gv_ && double.IsFinite(gv_) && Math.Abs(gv_) < 1000 ? gv_ : null;
        // A domain flag with two finite bounds selects the domain templates, with the radial
        // variant chosen whenever radial is non-null.
        if (domain && lo is double l && double.IsFinite(l) && hi is double hh && double.IsFinite(hh))
            return NapkinRingRelationText.T(radial != null ? "nkr.m.domRad" : "nkr.m.dom", Fg(g), Fg(l), Fg(hh));
        // Otherwise one number is printed, or an empty string when no usable value remains.
        return g is double gv ? NapkinRingRelationText.T(radial != null ? "nkr.m.rad" : "nkr.m.gap", Fg(gv)) : "";
    }
}
