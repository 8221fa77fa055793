/*
 * Turns a relation result into readouts at a ruler position s along the process path, and into
 * summary text for the whole process. PathAt calls PhaseAt to find the segment that holds s. It
 * then samples every row at s, maps each contact class to a path state with StateOf, and ranks
 * those states by the Worst order. PathAtText renders that reading as one line. ProcText and
 * ProcLayer read the result directly and do not depend on s.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;
using static TorviNia.Geometry.Templates.EmbossTool.EmbossToolRelationText;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// 製程路徑讀出 — 給尺的位置（弧長 s，0..1），回傳這一刻在做什麼與各接觸關係的人話讀出。
/// </summary>
public static class EmbossToolReadout
{
    /// <summary>接觸類 → 路徑旁狀態。</summary>
    public static EmbossToolPathState StateOf(EmbossToolRelationClass c) => c switch
    {
        EmbossToolRelationClass.Pen or EmbossToolRelationClass.NoHold => EmbossToolPathState.Hit,
        EmbossToolRelationClass.Unconf => EmbossToolPathState.Poss,
        EmbossToolRelationClass.Unk => EmbossToolPathState.Unknown,
        EmbossToolRelationClass.PossTouch or EmbossToolRelationClass.HeldPart => EmbossToolPathState.PTouch,
        EmbossToolRelationClass.Touch => EmbossToolPathState.Touch,
        EmbossToolRelationClass.Out => EmbossToolPathState.Out,
        EmbossToolRelationClass.Off => EmbossToolPathState.Off,
        EmbossToolRelationClass.Idle => EmbossToolPathState.Idle,
        _ => EmbossToolPathState.Clear,
    };

    /// <summary>
    /// 路徑旁狀態的「壞的次序」（踢穿 > 碰撞 > 部分接觸 > 接觸）；取第一個出現者為最壞狀態。
    /// </summary>
    private static readonly EmbossToolPathState[] Worst =
    {
        EmbossToolPathState.Hit,   EmbossToolPathState.Poss, EmbossToolPathState.PTouch,
        EmbossToolPathState.Touch,
    };

    /// <summary>尺在 s 時所在的製程段與段內比例；無段時回 null。</summary>
    public static EmbossToolPhaseReading? PhaseAt(EmbossToolRelationResult r, double s)
    {
        ArgumentNullException.ThrowIfNull(r);
        // With no segments the result is null, and PathAt passes that null on.
        if (r.Segments.Count == 0) return null;
        // Clamping keeps any s outside 0..1 inside the first or last segment.
        s = Math.Max(0d, Math.Min(1d, s));
        // The 1e-12 tolerance lets s match on a boundary, and at a shared boundary the earlier
        // segment wins because FirstOrDefault takes the first match. If s falls in a gap between
        // segments, the first segment is used.
        var seg = r.Segments.FirstOrDefault(x => s >= x.T0 - 1e-12 && s <= x.T1 + 1e-12) ?? r.Segments[0];
        // For example, T0=0.2, T1=0.6 and s=0.5 give 0.3/0.4 = 0.75. A zero-length segment yields
        // 0 instead of dividing by zero.
        var frac = seg.T1 > seg.T0 ? (s - seg.T0) / (seg.T1 - seg.T0) : 0d;
        // Depth and pose are null when the result supplies no delegate for them.
        return new EmbossToolPhaseReading(seg.Phase, EmbossToolParameterResolver.Phrase("phase." + seg.Phase),
            frac, seg, r.DepthOf?.Invoke(s), r.PoseOf?.Invoke(s));
    }

    /// <summary>尺在 s 時的完整讀出：各格狀態、最壞狀態與其格名、未知格、已離開的壞格。</summary>
    public static EmbossToolPathReading? PathAt(EmbossToolRelationResult r, double s)
    {
        ArgumentNullException.ThrowIfNull(r);
        var phase = PhaseAt(r, s);
        if (phase == null) return null;

        var rows = r.Rows.Select(row =>
        {
            // The row's own reason is used when the sample at s gives none.
            var at = row.At(s);
            return new EmbossToolRowReading(row.Name, row.Id, row.Kind, at.Class, StateOf(at.Class),
                at.Why ?? row.Why, at.Gap, at.Tau, row.Basis, row.NoInterval);
        }).ToList();
        // Material rows, and rows that are out, off or idle at s, play no part in the overall
        // state.
        var live = rows.Where(x => x.Kind != EmbossToolRowKind.Mat
                                   && x.State is not (EmbossToolPathState.Out or EmbossToolPathState.Off or EmbossToolPathState.Idle))
            .ToList();
        var known = live.Where(x => x.State != EmbossToolPathState.Unknown).ToList();
        var unknown = live.Where(x => x.State == EmbossToolPathState.Unknown).ToList();

        var worst = EmbossToolPathState.Clear;
        // The first state in the order that any known row has wins. For example, PTouch and Touch
        // together give PTouch. If no known row matches, worst stays Clear.
        foreach (var k in Worst)
        {
            if (known.Any(x => x.State == k))
            {
                worst = k;
                break;
            }
        }
        // Hit and Poss override unknown rows. Otherwise any unknown row makes the state Unknown
        // even when worst is Touch. With no known and no unknown rows the state is Off. The worst
        // value is still returned separately.
        var state = worst is EmbossToolPathState.Hit or EmbossToolPathState.Poss ? worst
            : unknown.Count > 0 ? EmbossToolPathState.Unknown
            : known.Count == 0 ? EmbossToolPathState.Off
            : worst;

        // A bad row whose class at s differs from its worst class is listed as already left. The
        // hold flag marks rows whose worst is NoHold.
        var away = r.Rows.Where(x => x.Kind != EmbossToolRowKind.Mat && x.Bad && x.At(s).Class != x.Worst)
            .Select(x => new EmbossToolAwayRow(x.Name, x.NoInterval, x.Worst == EmbossToolRelationClass.NoHold))
            .ToList();
        // Names every known row that shares the worst state, or null when the state is Clear.
        var who = worst != EmbossToolPathState.Clear
            ? string.Join("、", known.Where(x => x.State == worst).Select(x => x.Name))
            : null;

        return new EmbossToolPathReading(s, phase.Phase, phase.Name, phase.Fraction, state, worst, who,
            [.. unknown.Select(x => x.Name)], known.Count, rows, away, phase.Depth, phase.Pose);
    }

    /// <summary>
    /// 路徑旁的一行讀出：段名（姿態）：各格接觸類、間隙、低點、原因，及已離開的壞格。
    /// </summary>
    public static string PathAtText(EmbossToolPathReading? a, bool brief = false)
    {
        if (a == null) return T("rel.read.none");
        // Material rows stay here, unlike in PathAt, so their low point can be shown.
        var rows = a.Rows.Where(r => r.State != EmbossToolPathState.Off && r.State != EmbossToolPathState.Idle).ToList();
        // Brief mode hides Clear rows unless they have no interval.
        var shown = brief ? rows.Where(r => r.State != EmbossToolPathState.Clear || r.NoInterval).ToList() : rows;
        // A gap is shown only when it is finite, and the low point (Tau) only for material rows.
        var parts = shown.Select(r =>
            $"{r.Name}：{EmbossToolRelationClasses.Name(r.Class)}"
            + (r.Gap is {} _g && double.IsFinite(_g) ? T("rel.read.gap", EmbossToolParameterResolver.G(_g)) : "")
            + (r.Tau is {} _t && double.IsFinite(_t) && r.Kind == EmbossToolRowKind.Mat ? T("rel.read.low", EmbossToolParameterResolver.G(_t)) : "")
            + (!string.IsNullOrEmpty(r.Why) ? T("rel.read.why", r.Why) : ""))
            .ToList();
        var pose = "";
        if (a.Pose is { } p)
        {
            // In the "put" phase y is left out, and in the "turn" phase z is left out. yr appears
            // only when nonzero. The angle always appears, converted from radians to degrees. xo
            // appears only when nonzero and Shaft is not false, so a null Shaft still shows it.
            var back = new List<string>(5);
            if (a.Phase != "put") back.Add(T("rel.read.y", EmbossToolParameterResolver.G(p.Y)));
            if (p.Yr != 0) back.Add(T("rel.read.yr", EmbossToolParameterResolver.G(p.Yr)));
            if (a.Phase != "turn") back.Add(T("rel.read.z", EmbossToolParameterResolver.G(p.Zc)));
            back.Add(T("rel.read.al", EmbossToolParameterResolver.G(p.Al * 180d / Math.PI)));
            if (p.Xo != 0 && p.Shaft != false) back.Add(T("rel.read.xo", EmbossToolParameterResolver.G(p.Xo)));
            pose = string.Join("，", back);
        }
        // With no rows the line reads selfOnly. When brief mode hides every row it reads allOk.
        // For example, 5 rows with 2 shown give two parts plus a rest note counting 3.
        var ok = rows.Count == 0 ? T("rel.read.selfOnly")
            : (parts.Count == 0 ? T("rel.read.allOk")
                : string.Join("；", parts) + (rows.Count > shown.Count ? T("rel.read.rest", rows.Count - shown.Count) : ""));
        var away = a.Away.Count == 0 ? ""
            : T("rel.read.away", string.Join("、", a.Away.Select(x =>
                T(x.NoInterval ? "rel.read.away.noIv"
                  : x.Hold     ? "rel.read.away.hold"
                  :              "rel.read.away.hit", x.Name))));
        // The pose appears in full-width parentheses only when it is non-empty.
        return a.PhaseName + (pose.Length > 0 ? "（" + pose + "）" : "") + "：" + ok + away;
    }

    /// <summary>製程線的讀出：有壞格時列出各壞格；否則為狀態文字加未知格與出界格。</summary>
    public static string ProcText(EmbossToolRelationResult r, string statusText)
    {
        ArgumentNullException.ThrowIfNull(r);
        // Any bad row, excluding material and off rows, replaces the status text entirely.
        var bad = r.Rows.Where(x => x.Kind != EmbossToolRowKind.Mat && !x.Off && x.Bad).ToList();
        if (bad.Count > 0)
            return T("rel.proc.bad", string.Join("；", bad.Select(x =>
            {
                // A row with no interval shows the no-interval text, otherwise its worst class
                // name. The row's Who list is added when non-empty.
                var cls = x.NoInterval ? T("rel.noIv") : EmbossToolRelationClasses.Name(x.Worst);
                return x.Who.Count > 0
                    ? T("rel.proc.itemWho", x.Name, string.Join("、", x.Who), cls)
                    : T("rel.proc.item", x.Name, cls);
            })));

        // A row counts as out if any of its runs along the whole path is Out, not only at one
        // position.
        var away = r.Rows.Where(x => x.Kind != EmbossToolRowKind.Mat
                                     && x.Runs.Any(q => q.Class == EmbossToolRelationClass.Out))
            .Select(x => x.Name).ToList();
        return statusText
            + (r.Unknown.Count > 0 ? T("rel.proc.unk", string.Join("、", r.Unknown)) : "")
            + (away.Count > 0 ? T("rel.proc.out", string.Join("、", away)) : "");
    }

    /// <summary>製程對應的圖層名。</summary>
    public static string ProcLayer(EmbossToolRelationResult r)
    {
        ArgumentNullException.ThrowIfNull(r);
        // Any process other than spin or install maps to the press layer.
        return r.Process switch
        {
            "spin" => "spin",
            "install" => "fit",
            _ => "press",
        };
    }

    /// <summary>障礙格的讀出。</summary>
    public static string ObstacleText(EmbossToolRelationResult? r) => r == null ? "—" : r.Row("ob") is not { } o
        ? ((r.ObstacleScope != EmbossToolScope.Off) ? "—" : T("rel.ob.off"))
        : o.Unknown ? T("rel.ob.unk", o.Why) : o.NoInterval ? T("rel.noIv")
        : T("rel.ob.line", EmbossToolRelationClasses.Name(o.Worst), o.Box?.Joint is {Count: > 0} _j ? T("rel.ob.joint", string.Join("、", _j)) : "", o.Basis);
}
