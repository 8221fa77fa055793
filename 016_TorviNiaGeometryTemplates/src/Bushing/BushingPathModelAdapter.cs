/*
 * Holds the results of one bushing path analysis step and turns them into readings for display. A
 * BushingPathRow is built from a step, its travel and coverage, a timeline result, the
 * per-relation interval sets and a class span sequence. Its constructor precomputes, for each
 * class, which owners show that class within the checked travel. Progress maps to the remaining
 * distance as (1 − progress) × Travel, so progress 0 is the start and 1 is seated. At and
 * RelationClassAt look up the class at that distance through BushingTimeline.ClassAtDistance,
 * limited to CoveredDistance.
 */
using System.Numerics;

namespace TorviNia.Geometry.Templates.Bushing;

public readonly record struct BushingPathLayer(double InnerRadius, double OuterRadius, double Z0, double Z1);

/// <summary>纯数据：分析模型中的一个路径步骤。</summary>
public sealed record BushingPathStep(
    string Key, BushingPathStepKind Kind, string Name, bool Required);

/// <summary>分析模型端派生的资料关系：终端分类、最坏分类与各分类之区间集。</summary>
public sealed record BushingPathRelation()
{
    public required BushingPathRelationKind Kind { get; init; }
    public required string Name { get; init; }
    public required string Owner { get; init; }
    public bool IsSeat { get; init; }
    public bool Unresolved { get; init; }
    public string UnresolvedReason { get; init; } = string.Empty;
    public BushingPathClass PenClass { get; init; } = BushingPathClass.Pen;
    public BushingPathClass End { get; init; } = BushingPathClass.Sep;
    public BushingPathClass Worst { get; init; } = BushingPathClass.Sep;
    public IReadOnlyDictionary<BushingPathClass, IReadOnlyList<BushingInterval>> Sets { get; init; }
        = new Dictionary<BushingPathClass, IReadOnlyList<BushingInterval>>();
    public double MinGap { get; init; } = double.NaN;
    public double RadialOverlap { get; init; } = double.NaN;
    public double RadialGap { get; init; } = double.NaN;
    public double MinAxialGap { get; init; } = double.NaN;
    public string Method { get; init; } = string.Empty;

    /// <summary>
    /// A class with no entry gives an empty list rather than null, so callers can clip or count the
    /// result directly.
    /// </summary>
    public IReadOnlyList<BushingInterval> SetOf(BushingPathClass cls)
        => Sets.TryGetValue(cls, out var set) ? set : Array.Empty<BushingInterval>();
}

/// <summary>分析行：留存分析模型资料；分类判读由模型端提供，呈现端只读。</summary>
public sealed class BushingPathRow
{
    public string DirectionText => "+Z（拆出为 −Z，沿反方向退出不受法兰止挡）";
    /// <summary>
    /// Class spans for the whole step, handed over by the model side and read only by At.
    /// </summary>
    private readonly IReadOnlyList<BushingClassSpan> _spans;

    internal BushingPathRow(
        BushingPathStep step, double travel, double coverage,
        BushingTimelineResult timeline, BushingPathClass endClass,
        IReadOnlyList<BushingPathRelation> relations,
        IReadOnlyList<BushingClassSpan> spans,
        string startText, string endText)
    {
        Step = step;
        Travel = travel;
        Coverage = coverage;
        Runs = timeline.Runs;
        Worst = timeline.Worst;
        StartClass = timeline.StartClass;
        EndClass = endClass;
        Relations = relations;
        _spans = spans;
        StartText = startText;
        EndText = endText;
        // The row is unresolved when travel is NaN or infinite, or when any single relation is
        // unresolved.
        Unresolved = !double.IsFinite(travel) || relations.Any(r => r.Unresolved);
        // 各分类下呈该分类之资料（按 Owner 去重）：含端派生之 End 分类（Sep 除外）；未解析资料只归 Unres。
        var who = new Dictionary<BushingPathClass, IReadOnlyList<string>>();
        // Only intervals within distance 0 to CoveredDistance count; for example, Travel 40 with
        // Coverage 0.5 limits them to 0 to 20.
        var limit = CoveredDistance;
        foreach (var cls in Enum.GetValues<BushingPathClass>())
        {
            var names = new List<string>();
            foreach (var r in relations)
            {
                // An unresolved relation is listed only under Unres. Otherwise it is listed when
                // its End class matches, except for Sep, or when its interval set for this class
                // still has an interval after clipping.
                var hit = r.Unresolved
                    ? cls == BushingPathClass.Unres
                    : (r.End == cls && cls != BushingPathClass.Sep)
                        || BushingClearance.Clip(r.SetOf(cls), 0, limit).Count > 0;
                // The ordinal Contains check stops an owner with several relations from being
                // listed twice, and it keeps first-seen order.
                if (hit && !names.Contains(r.Owner, StringComparer.Ordinal)) names.Add(r.Owner);
            }
            who[cls] = names;
        }
        Who = who;
    }

    public BushingPathStep Step { get; }
    public string Key => Step.Key;
    public string Name => Step.Name;
    public bool Required => Step.Required;
    public double Travel { get; }
    public double Coverage { get; }
    /// <summary>此段已检查的行程长度；全程覆盖时 = Travel。</summary>
    public double CoveredDistance => Travel * Coverage;
    public IReadOnlyList<BushingPathRun> Runs { get; }
    public BushingPathClass Worst { get; }
    public BushingPathClass StartClass { get; }
    public BushingPathClass EndClass { get; }
    public bool Unresolved { get; }
    /// <summary>
    /// A penetration found in the checked part is never reported as partial, even when coverage is
    /// below 1.
    /// </summary>
    public bool IsPartial { get => Coverage < 1 && Worst != BushingPathClass.Pen; }
    public IReadOnlyList<BushingPathRelation> Relations { get; }

    /// <summary>各分类对应之资料所属名（Owner），按资料先后，由分析模型之区间集汇总。</summary>
    public IReadOnlyDictionary<BushingPathClass, IReadOnlyList<string>> Who { get; }

    /// <summary>
    /// Returns null when no relation is of the flange mount face kind; otherwise it returns the
    /// first one in list order.
    /// </summary>
    public BushingPathRelation? FlangeRelation
        => Relations.FirstOrDefault(r => r.Kind == BushingPathRelationKind.FlangeMountFace);

    public string StartText { get; }
    public string EndText { get; }
    /// <summary>
    /// The checked part is the stretch nearest the seat, so Coverage 0.25 covers progress 75％ to
    /// 100％.
    /// </summary>
    public string CheckedText => Coverage >= 1 ? "进度 0—100％（全程）" : "进度 " + BushingPathText.Fmt((1 - Coverage) * 100, 0) + "％—100％";
    /// <summary>
    /// When coverage is full, the null is appended as nothing.
    /// </summary>
    public string MethodText => "解析区间（全程）" + (Coverage < 1 ? "；只检查到位前 " + BushingPathText.Fmt(Coverage * 100, 0) + "％（覆盖不全）" : null);

    /// <summary>移动体距到位处之行程（到位时为 0，起点 = <see cref="Travel"/>；已检查上限 = <see cref="CoveredDistance"/>）。</summary>
    public double DistanceAt(double progress) => (1 - progress) * Travel;

    /// <summary>移动体 Z 位移（拆出为 −Z；到位时为零）。</summary>
    public double MoverOffsetZ(double progress) => -DistanceAt(progress);

    /// <summary><paramref name="progress"/> 处之读数：距离与该处分类。</summary>
    public BushingPathReading At(double progress)
    {
        // When travel is not finite, no distance can be derived, so the reading is NaN and Unres.
        if (!double.IsFinite(Travel)) return new BushingPathReading(double.NaN, BushingPathClass.Unres);
        var distance = DistanceAt(progress);
        // 到位（progress ≥ 1）时距离为 0，分类取端派生之终端分类。
        if (progress >= 1) return new BushingPathReading(0, EndClass);
        // 其余按分析模型端派生之区间集序列取该距离处之分类。
        return new BushingPathReading(distance, BushingTimeline.ClassAtDistance(_spans, distance, CoveredDistance));
    }

    /// <summary>资料于 <paramref name="progress"/> 处之分类（取该资料本身各分类区间集，限于已检查行程）。</summary>
    public BushingPathClass RelationClassAt(BushingPathRelation relation, double progress)
    {
        ArgumentNullException.ThrowIfNull(relation);
        // An unresolved relation or a non-finite travel gives Unres, whatever the progress.
        if (relation.Unresolved || !double.IsFinite(Travel)) return BushingPathClass.Unres;
        if (progress >= 1) return relation.End;
        // Every class's intervals are clipped to the checked travel and tagged with their class.
        // The distance is then looked up in that combined list, the same way At uses the row's
        // spans.
        return BushingTimeline.ClassAtDistance(
            relation.Sets.SelectMany(kv => BushingClearance.Clip(kv.Value, 0, CoveredDistance)
                .Select(iv => new BushingClassSpan(kv.Key, iv))).ToList(),
            DistanceAt(progress), CoveredDistance);
    }
}
