/*
 * Turns a relation evaluation result into player-facing text. PathAt reads every row at parameter
 * s, maps each class to a path state, ranks the judged states with the Order table and reconciles
 * them with the undetermined rows. PathAtText and ProgressText render that reading, while ProcText
 * summarizes the whole path from each row's worst class. The remaining helpers format sub-phrases
 * for margins, witnesses, runs, narrow windows and targets. All text goes through keyed
 * BookmarkRelationText.T templates, and the only shared state is the read-only Order array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// 看板判讀——把對位結果讀成對人的話。
/// 面向玩家的字一律經 `BookmarkRelationText.T("bmr.*")`；摘要句露出的數字一律過 <see cref="Fg(double?)"/>。
/// </summary>
public static class BookmarkReadout
{
    /// <summary>軌寬 ≥ 此像素即「看得出來」；narrow 窗列的門檻。</summary>
    public const double NarrowPixels = 3.0;
    /// <summary>`BookmarkParameterResolver.G` 的捷徑——摘要句露出的數字一律過它。</summary>
    public static string Fg(double? v) => BookmarkParameterResolver.G(v);
    /// <summary>判定類 → 狀態（Path 的陳述值）；逐類對應，其餘報 Unknown。</summary>
    public static BookmarkPathState StateOf(BookmarkRelationClass c) => c switch
    {
        BookmarkRelationClass.Pen => BookmarkPathState.Hit,
        BookmarkRelationClass.Unconf => BookmarkPathState.Poss,
        BookmarkRelationClass.Unk => BookmarkPathState.Unknown,
        BookmarkRelationClass.PossTouch => BookmarkPathState.PTouch,
        BookmarkRelationClass.Touch => BookmarkPathState.Touch,
        BookmarkRelationClass.Sep => BookmarkPathState.Clear,
        BookmarkRelationClass.Out => BookmarkPathState.Out,
        BookmarkRelationClass.Idle => BookmarkPathState.Idle,
        BookmarkRelationClass.Off => BookmarkPathState.Off,
        _ => BookmarkPathState.Unknown,
    };

    /// <summary>s 所在的相段與段內比例：s 先夾在 [0,1]；找不到相段就退第一段，沒有相段就退整段 Approach。</summary>
    public static (BookmarkPhaseSegment Phase, double Frac) PhaseAt(BookmarkRelationResult r, double s)
    {
        // Clamps s into [0,1], so s = 1.3 reads as x = 1. The 1e-12 tolerance lets an endpoint
        // still match a phase despite rounding. When x sits on a boundary shared by two phases,
        // FirstOrDefault picks the earlier one.
        ArgumentNullException.ThrowIfNull(r);
        var x = Math.Max(0, Math.Min(1, s));
        var ph = r.Phases.FirstOrDefault(q => x >= q.T0 - 1e-12 && x <= q.T1 + 1e-12)
                 ?? (r.Phases.Count > 0 ? r.Phases[0] : new BookmarkPhaseSegment(BookmarkPhase.Approach, 0, 1));
        // Frac is the position inside the phase. For a phase 0.2–0.6 and x = 0.5, Frac is 0.3 /
        // 0.4 = 0.75. A zero-length phase yields 0 instead of dividing by zero.
        return (ph, ph.T1 > ph.T0 ? (x - ph.T0) / (ph.T1 - ph.T0) : 0);
    }

    /// <summary>s 處的 Path 讀數：每列在 s 的判定、最強的已判定狀態與未判定列。</summary>
    public static BookmarkPathReading PathAt(BookmarkRelationResult r, double s)
    {
        ArgumentNullException.ThrowIfNull(r);
        var (ph, f) = PhaseAt(r, s);
        // The value's Why wins and the row's Why is the fallback. A null Who becomes an empty
        // array, so later readers can enumerate it without a null check.
        var all = r.Rows
            .Select(row => { var v = row.At(s); return new BookmarkRowReading(row.Name, row.Id, row.Kind, v.Class, StateOf(v.Class), v.Why ?? row.Why,
                v.Margin, v.Face, v.Lo, v.Hi, v.Who ?? Array.Empty<string>(), v.PenWitness, v.SepWitness, v.Domain, v.Top, v.InWindow, row.Basis, row.Tier); })
            .ToList();
        // Out, Idle and Off rows drop out of both the judged and the unknown sets. They stay in
        // all, which is returned whole for PathAtText.
        var vis = all.Where(x => x.State is not (BookmarkPathState.Out or BookmarkPathState.Idle or BookmarkPathState.Off)).ToList();   // 屏外／型上沒有／不是這張圖
        var judged = vis.Where(x => x.State != BookmarkPathState.Unknown).ToList();
        var unknown = vis.Where(x => x.State == BookmarkPathState.Unknown).ToList();
        // 已判定列的最強值：依 Order 逐級掃過 judged
        var known = BookmarkPathState.Clear;
        // Scans Order from strongest to weakest and stops at the first level any judged row holds.
        // If judged holds Touch and Poss, known becomes Poss. If no level is present, known stays
        // Clear.
        foreach (var k in Order)
            if (judged.Any(x => x.State == k)) { known = k; break; }
        // Hit／Poss 壓過 Unknown；否則有 Unknown 就報 Unknown。
        var state = known is BookmarkPathState.Hit or BookmarkPathState.Poss ? known
            : unknown.Count > 0 ? BookmarkPathState.Unknown
            : judged.Count == 0 ? BookmarkPathState.Off              // 沒有可見列：不是「都乾淨」
            : known;
        // Lists rows whose worst class over the whole path is Pen but which are not Pen at s. This
        // scans r.Rows, so hidden rows count too.
        var hitNames = r.Rows.Where(x => x.Worst == BookmarkRelationClass.Pen && x.At(s).Class != BookmarkRelationClass.Pen).Select(x => x.Name).ToList();
        // known 那一級的列名並列。
        var face = known != BookmarkPathState.Clear ? string.Join("、", vis.Where(x => x.State == known).Select(x => x.Name)) : null;
        // state and known can differ. With one Touch row and one Unknown row, state is Unknown
        // while known is still Touch.
        return new BookmarkPathReading(s, ph.Phase, BookmarkParameterResolver.PhaseName(ph.Key), f, state, known, face, unknown.Select(x => x.Name).ToList(), judged.Count, all, hitNames, r.PoseOf(s));
    }

    /// <summary>姿態字（PEN／SEP）：有哪一個就講哪一個，以「、」並列。</summary>
    public static string WitnessText(BookmarkPagePose? pen, BookmarkPagePose? sep)
    {
        // Formats one pose's four values through Fg into the pose template.
        string One(BookmarkPagePose q)
            => BookmarkRelationText.T("bmr.wit.pose", Fg(q.Gz), Fg(q.Zb), Fg(q.Dc), Fg(q.Dx));

        // With neither pose present, w stays empty and the result is an empty string.
        var w = new List<string>(2);
        if (pen is not null) w.Add(BookmarkRelationText.T("bmr.wit.pen", One(pen)));
        if (sep is not null) w.Add(BookmarkRelationText.T("bmr.wit.sep", One(sep)));
        return string.Join("、", w);
    }
    /// <summary>
    /// Returns empty whenever the reading has no domain, even if witness poses are set.
    /// </summary>
    public static string WitnessText(BookmarkRelationReading v) { ArgumentNullException.ThrowIfNull(v); return v.Domain ? WitnessText(v.PenWitness, v.SepWitness) : ""; }

    /// <summary>餘裕句：有域界時講 <c>(Lo,Hi)</c>（`bmr.m.dom`）或只講 Lo（`bmr.m.domLo`），否則講 <c>Margin</c>（`bmr.m.gap`）；
    /// 有面距時另綴一句面距或貼面。Margin 非有限或過遠則當作沒有。</summary>
    public static string PgMargin(BookmarkRowReading r) { ArgumentNullException.ThrowIfNull(r); return PgMargin(r.Margin, r.Face, r.Domain, r.Lo, r.Hi); }
    public static string PgMargin(BookmarkRelationReading v) { ArgumentNullException.ThrowIfNull(v); return PgMargin(v.Margin, v.Face, v.Domain, v.Lo, v.Hi); }
    private static string PgMargin(double? margin, double? face, bool domain, double? lo, double? hi)
    {
        // Drops a margin that is NaN, infinite or has magnitude 1000 or more. For example, 1500
        // becomes null, so the gap form is skipped and the domain forms receive Fg(null).
        double? m = margin is { } x && double.IsFinite(x) && Math.Abs(x) < 1000 ? x : null;
        // A face above 1e-6 gives the distance phrase. Zero or a negative face gives the edge
        // phrase, and a missing face gives an empty suffix.
        var fs = face is { } f ? f > 1e-6 ? BookmarkRelationText.T("bmr.m.face", Fg(f)) : BookmarkRelationText.T("bmr.m.edge") : ""; // 貼著面緣
        // The two-bound form needs both bounds finite. An infinite Hi falls through to the Lo-only
        // form.
        if (domain && lo is { } l && double.IsFinite(l) && hi is { } h && double.IsFinite(h)) return BookmarkRelationText.T("bmr.m.dom", Fg(m), Fg(l), Fg(h), fs);
        if (domain && lo is { } l2 && double.IsFinite(l2)) return BookmarkRelationText.T("bmr.m.domLo", Fg(m), Fg(l2), fs);
        // Without a usable domain, text appears only if the margin survived the filter above;
        // otherwise the result is empty.
        if (m is double mm) return BookmarkRelationText.T("bmr.m.gap", Fg(mm), fs);
        return "";
    }

    /// <summary>Path 讀數的一句話；brief 形不列 Clear 列，改收成一句「其餘 N 項」。</summary>
    public static string PathAtText(BookmarkPathReading? a, bool brief = false)
    {
        // 無讀數
        if (a is null) return BookmarkRelationText.T("bmr.read.none");
        // Unlike PathAt's filter, Out rows stay visible here; only Idle and Off are removed. In
        // brief mode, Clear rows are dropped, and an All row is dropped when a non-All row already
        // shows the same state.
        var vis = a.Rows.Where(r => r.State is not (BookmarkPathState.Idle or BookmarkPathState.Off)).ToList();
        // brief 形：Clear 不列；All 列在同狀態已有其他列時不列。
        var lines = vis.Where(r => !brief || (r.State != BookmarkPathState.Clear && (r.Kind != BookmarkRowKind.All || !vis.Any(x => x.Kind != BookmarkRowKind.All && x.State == r.State))))
            .Select(r => BookmarkRelationText.T("bmr.read.item", r.Name, BookmarkRelationClassifier.Name(r.Class),
                PgMargin(r) + (!string.IsNullOrEmpty(r.Why) && !brief ? BookmarkRelationText.T("bmr.read.why", r.Why) : ""))).ToList();
        // In brief mode the omitted Clear rows are summarized by this count instead of being
        // listed.
        var clearN = vis.Count(r => r.State == BookmarkPathState.Clear);
        // No visible rows gives selfOnly. Visible rows that were all filtered out (brief mode with
        // everything Clear) give allOk. In full mode, lines is non-empty whenever vis is.
        var body = vis.Count == 0 ? BookmarkRelationText.T("bmr.read.selfOnly")
                 : lines.Count == 0 ? BookmarkRelationText.T("bmr.read.allOk")
                 : string.Join("；", lines) + ((brief && clearN > 0) ? BookmarkRelationText.T("bmr.read.rest", clearN) : "");
        // Each away name is wrapped in its own item template before joining.
        var away = a.Away.Count == 0 ? "" : BookmarkRelationText.T("bmr.read.away", string.Join("、", a.Away.Select(x => BookmarkRelationText.T("bmr.read.awayItem", x))));
        var main = body + away;
        // The head template shows pose depth and remaining only when a pose exists.
        if (a.Pose is { } p) return BookmarkRelationText.T("bmr.read.head", a.PhaseName, BookmarkRelationText.T("bmr.read.pose", Fg(p.Depth), Fg(p.Remaining)), main);
        return BookmarkRelationText.T("bmr.read.headNoPose", a.PhaseName, main);
    }

    /// <summary>進度欄：未評估時只講範圍關閉或未知；已評估則講 s 處的 brief 讀數。</summary>
    public static string ProgressText(BookmarkRelationResult r, double s)
    {
        ArgumentNullException.ThrowIfNull(r);
        // An unevaluated result never reaches PathAt. Off scope gets its own message, and every
        // other scope reports unknown.
        if (!r.Evaluated) return BookmarkRelationText.T(r.Scope == BookmarkScope.Off ? "bmr.prog.off" : "bmr.prog.unk");
        return PathAtText(PathAt(r, s), brief: true);
    }

    /// <summary>整段判讀：有 Hit 列就逐列列出；否則依 Poss／PTouch／Touch 最強一級報，未判定列另綴；都沒有就說全都不撞。</summary>
    public static string ProcText(BookmarkRelationResult r)
    {
        ArgumentNullException.ThrowIfNull(r);
        var rows = r.Rows;
        // Any row whose worst class is Pen makes the summary list only those rows, with their Who
        // names when present. All other categories are then omitted.
        var bad = rows.Where(x => x.Worst == BookmarkRelationClass.Pen).ToList();
        if (bad.Count > 0)
            return BookmarkRelationText.T("bmr.proc.bad", string.Join("；", bad.Select(x => x.Who.Count > 0
                ? BookmarkRelationText.T("bmr.proc.itemWho", x.Name, string.Join("、", x.Who), BookmarkRelationClassifier.Name(x.Worst))
                : BookmarkRelationText.T("bmr.proc.item", x.Name, BookmarkRelationClassifier.Name(x.Worst)))));
        // Reached only when no row is Pen. An empty row list reports off.
        if (r.Rows.Count == 0) return BookmarkRelationText.T("bmr.proc.off");
        var unk = rows.Where(x => x.Unknown).Select(x => BookmarkRelationText.T("bmr.proc.unkItem", x.Name, x.Why ?? "")).ToList();
        var poss = rows.Where(x => x.Worst == BookmarkRelationClass.Unconf).Select(x => x.Name).ToList();
        var ptouch = rows.Where(x => x.Worst == BookmarkRelationClass.PossTouch).Select(x => x.Name).ToList();
        var touch = rows.Where(x => x.Worst == BookmarkRelationClass.Touch).Select(x => x.Name).ToList();
        // Names only the strongest non-empty category, in the order Poss, then PTouch, then Touch;
        // weaker ones are not mentioned. The ok text appears only when none apply and nothing is
        // unknown.
        var mid = poss.Count > 0 ? BookmarkRelationText.T("bmr.proc.poss", string.Join("、", poss))
                : ptouch.Count > 0 ? BookmarkRelationText.T("bmr.proc.ptouch", string.Join("、", ptouch))
                : touch.Count > 0 ? BookmarkRelationText.T("bmr.proc.touch", string.Join("、", touch))
                : unk.Count > 0 ? "" : BookmarkRelationText.T("bmr.proc.ok");
        // The unknown list is appended after mid, with a separator only when mid has text.
        var tail = unk.Count == 0 ? "" : $"{(mid.Length > 0 ? "；" : "")}{BookmarkRelationText.T("bmr.proc.unk", string.Join("；", unk))}";
        return mid + tail;
    }

    /// <summary>一串區間：前三段以百分比列出（區段或單點），多的綴一句。</summary>
    public static string RunsText(IReadOnlyList<BookmarkRun> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // Runs wider than 1e-9 read as ranges, and narrower ones as points. Parameters are scaled
        // to percent, so 0.25 shows as 25.
        var rs = runs.Take(3).Select(x => Math.Abs(x.T1 - x.T0) > 1e-9
            ? BookmarkRelationText.T("bmr.iv.range", Fg(x.T0 * 100), Fg(x.T1 * 100))
            : BookmarkRelationText.T("bmr.iv.point", Fg(x.T0 * 100)));
        // The overflow phrase receives the total run count, not the number left over.
        return string.Join("、", rs) + (runs.Count > 3 ? BookmarkRelationText.T("bmr.iv.more", runs.Count) : "");
    }
    /// <summary>哪幾列在哪幾段寬度小於 <paramref name="minPixels"/> px（單點與 Clear／Off／NotOn／Outside 不算）。
    /// `trackWidth` ＝折線卡軌寬 px。</summary>
    public static IReadOnlyList<BookmarkNarrowRun> NarrowRuns(BookmarkRelationResult r, double trackWidth, double minPixels = NarrowPixels)
    {
        ArgumentNullException.ThrowIfNull(r);
        var outRuns = new List<BookmarkNarrowRun>();
        foreach (var row in r.Rows)
            foreach (var run in row.Runs)
            {
                // Point runs and Sep, Off, Idle or Out runs are never flagged.
                if (run.Point || (run.Class is BookmarkRelationClass.Sep or BookmarkRelationClass.Off or BookmarkRelationClass.Idle or BookmarkRelationClass.Out)) continue;
                // Pixel width is the run length times trackWidth. A 0.40–0.41 run on a 200 px
                // track is 2 px, below the default 3 px, so it is flagged. A zero trackWidth flags
                // every qualifying run.
                if ((run.T1 - run.T0) * trackWidth < minPixels) outRuns.Add(new BookmarkNarrowRun(row.Id, row.Name, run.T0, run.T1, run.Class));
            }
        return outRuns;
    }
    /// <summary>窄窗註記：前兩筆直寫，多的綴一句；沒有就回空字串。</summary>
    public static string NarrowNote(IReadOnlyList<BookmarkNarrowRun> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);
        if (runs.Count == 0) return "";
        // Only the first two runs are spelled out, and the overflow phrase carries the total
        // count.
        var n = string.Join("；", runs.Take(2).Select(q => BookmarkRelationText.T("bmr.narrow.item", BookmarkRelationClassifier.Name(q.Class), BookmarkReadout.Fg(q.T0 * 100), BookmarkReadout.Fg(q.T1 * 100))));
        return BookmarkRelationText.T("bmr.narrow.note", n + (runs.Count > 2 ? BookmarkRelationText.T("bmr.iv.more", runs.Count) : ""));
    }

    /// <summary>目標狀態的一個詞；Ok 時帶深度。</summary>
    public static string TargetWord(BookmarkTarget t)
    {
        ArgumentNullException.ThrowIfNull(t);
        // Only Ok shows a value, the depth rounded by R to 2. States not listed here fall to the
        // maybe word.
        return t.State switch
        {
            BookmarkTargetState.Ok => BookmarkRelationText.T("bmr.tgt.ok", BookmarkParameterResolver.R(t.Depth, 2)),
            BookmarkTargetState.Part => BookmarkRelationText.T("bmr.tgt.part"),
            BookmarkTargetState.Off => BookmarkRelationText.T("bmr.tgt.off"),
            BookmarkTargetState.Shallow => BookmarkRelationText.T("bmr.tgt.short"),
            _ => BookmarkRelationText.T("bmr.tgt.maybe"),
        };
    }

    /// <summary>目標覆蓋句：頂面、覆蓋面積、上下餘裕，有刀頭時另綴進刀與刀頭；沒有頂面就回空字串。</summary>
    public static string CoverText(BookmarkTarget t)
    {
        ArgumentNullException.ThrowIfNull(t);
        // Without a top face, no other cover detail is reported.
        if (t.Top is not { } top) return "";
        var parts = new List<string>
        {
            BookmarkRelationText.T("bmr.tgt.top", Fg(top), Fg(t.Ts)),
            BookmarkRelationText.T("bmr.tgt.cover", Fg(t.CoverArea)),
            BookmarkRelationText.T("bmr.tgt.up", Fg(t.UpperMargin)),
            BookmarkRelationText.T("bmr.tgt.lo", Fg(t.LowerMargin)),
        };
        // Ramp and head phrases are added only when the target has a head.
        if (t.HasHead)
        {
            parts.Add(BookmarkRelationText.T(t.RampIn ? "bmr.tgt.rampIn" : "bmr.tgt.rampOut"));
            parts.Add(BookmarkRelationText.T(t.HeadIn ? "bmr.tgt.headIn" : "bmr.tgt.headOut"));
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Ranks judged states from strongest to weakest for PathAt. Clear, Unknown and the hidden
    /// states are absent, so that scan never selects them.
    /// </summary>
    private static readonly BookmarkPathState[] Order =
    {
        BookmarkPathState.Hit, BookmarkPathState.Poss, BookmarkPathState.PTouch, BookmarkPathState.Touch,
    };
}
