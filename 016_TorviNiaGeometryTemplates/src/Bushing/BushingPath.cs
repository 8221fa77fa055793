/*
 * Plans and evaluates the installation path of the bushing in up to two steps. In the mount step
 * the sleeve moves +Z into the mount bore; in the shaft step the mating shaft moves +Z through the
 * inner bore. Plan builds the step list from the chain's On flags, and Evaluate walks that list,
 * checking any per-step coverage. EvaluateStep gathers relations from Layer, ShaftBore and
 * RingUnresolved, clips each relation's class intervals to the covered travel and hands them to
 * BushingTimeline.Build. Rank defines the single severity order that Max and every worst-class
 * decision rely on.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// 轴套整体装入路径的几何判定面（spec 2026-07-20 §9.7~§9.12）。
/// 两个方向各自一条路径：孔座方向沿 +Z 装入孔座，校核孔座孔 ↔ 套筒外圆
/// 及（S02）孔座工作面 ↔ 法兰背面；轴方向沿 +Z 穿入内孔，校核内孔 ↔
/// 配合轴，以及（孔座启用时）孔座孔 ↔ 配合轴。
/// 孔座支承环无宽度（支承直径不大于孔径）时，与孔座的关系记未确认。
/// </summary>
public static partial class BushingPath
{
    /// <summary>复位行程与起始净开口（spec §9.8）。</summary>
    public const double StartClearance = 5;

    /// <summary>跨类瞬间截面宽度（毫米）。</summary>
    public const double CrossingWidth = 1e-7;

    /// <summary>落座判定窗口（毫米）。</summary>
    public const double SeatWindow = 1e-6;

    /// <summary>
    /// Evaluate looks up per-step coverage by these same strings, so a coverage dictionary must use
    /// exactly "mount" and "shaft" as keys.
    /// </summary>
    public const string MountKey = "mount";
    public const string ShaftKey = "shaft";

    /// <summary>
    /// Unres ranks between Pen and Press, so an unresolved relation outranks a nominal press fit
    /// but not a confirmed interference. Any other enum value ranks 0, below Sep, so Idle never
    /// wins a Max.
    /// </summary>
    public static double Rank(BushingPathClass cls) => cls switch
    {
        BushingPathClass.Pen => 6,
        BushingPathClass.Unres => 5.5,
        BushingPathClass.Press => 5,
        BushingPathClass.Near => 4,
        BushingPathClass.Part => 3.5,
        BushingPathClass.Touch => 3,
        BushingPathClass.Sep => 1,
        _ => 0,
    };

    /// <summary>
    /// On equal rank the first argument is kept. For example, Max(Touch, Near) returns Near because
    /// 4 &gt; 3.
    /// </summary>
    public static BushingPathClass Max(BushingPathClass a, BushingPathClass b) =>
        Rank(b) > Rank(a) ? b : a;

    /// <summary>
    /// These keys round-trip with ParseClassKey for the seven named classes; any other enum value
    /// is written as "idle".
    /// </summary>
    public static string ClassKey(BushingPathClass cls) => cls switch
    {
        BushingPathClass.Pen => "pen",
        BushingPathClass.Press => "press",
        BushingPathClass.Near => "near",
        BushingPathClass.Part => "part",
        BushingPathClass.Touch => "touch",
        BushingPathClass.Unres => "unres",
        BushingPathClass.Sep => "sep",
        _ => "idle",
    };

    /// <summary>
    /// An unrecognised key returns null instead of throwing, so callers must handle the null case.
    /// </summary>
    public static BushingPathClass? ParseClassKey(string key) => key switch
    {
        "pen" => BushingPathClass.Pen,
        "press" => BushingPathClass.Press,
        "near" => BushingPathClass.Near,
        "part" => BushingPathClass.Part,
        "touch" => BushingPathClass.Touch,
        "unres" => BushingPathClass.Unres,
        "sep" => BushingPathClass.Sep,
        "idle" => BushingPathClass.Idle,
        _ => null,
    };

    /// <summary>
    /// The Near label formats 0.05 to four places, which matches the near threshold used by
    /// ShaftBore and by nearLimit in Layer.
    /// </summary>
    public static string ClassName(BushingPathClass cls) => cls switch
    {
        BushingPathClass.Pen => "确定干涉",
        BushingPathClass.Press => "名义过盈区（过盈试配候选，压装未验证）",
        BushingPathClass.Near => "近距 ≤" + BushingPathText.Fmt(0.05, 4) + "（候选提示距离）",
        BushingPathClass.Part => "部分检查（完整路径未确认）",
        BushingPathClass.Touch => "名义接触（零间隙或肩面相接）",
        BushingPathClass.Unres => "未确认（数值不可用）",
        BushingPathClass.Sep => "分离",
        _ => "不在本步",
    };

    /// <summary>径向类到路径类：干涉 =，过盈 P，相切 t，近距 n（spec §9.9）。</summary>
    public static BushingPathClass FromRadial(BushingRadialClass cls) => cls switch
    {
        BushingRadialClass.Pen => BushingPathClass.Pen,
        BushingRadialClass.Press => BushingPathClass.Press,
        BushingRadialClass.Touch => BushingPathClass.Touch,
        BushingRadialClass.Near => BushingPathClass.Near,
        BushingRadialClass.Unres => BushingPathClass.Unres,
        _ => BushingPathClass.Sep,
    };

    /// <summary>步骤计划：孔座（启用时）→ 轴（启用时）。</summary>
    public static IReadOnlyList<BushingPathStep> Plan(BushingChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var steps = new List<BushingPathStep>();
        // When both are enabled, the mount step always precedes the shaft step, and both share
        // c.InstallPlan. With neither enabled the list is empty, and Evaluate then returns no
        // rows.
        if (c.Mount.On)
        {
            steps.Add(new BushingPathStep(
                MountKey, BushingPathStepKind.Mount,
                BushingTemplateDefinition.RoleBodyName(c.Structure) + "沿 +Z 装入孔座",
                c.InstallPlan));
        }

        if (c.Shaft.On)
        {
            steps.Add(new BushingPathStep(
                ShaftKey, BushingPathStepKind.Shaft, "配合轴沿 +Z 穿入内孔", c.InstallPlan));
        }

        return steps;
    }

    /// <summary>逐步评估整条路径。coverage 为逐步覆盖率（键 mount/shaft）。</summary>
    public static IReadOnlyList<BushingPathRow> Evaluate(
        BushingChain c, IReadOnlyDictionary<string, double>? coverage = null)
    {
        ArgumentNullException.ThrowIfNull(c);
        var rows = new List<BushingPathRow>();
        foreach (var step in Plan(c))
        {
            // A missing dictionary or a missing key means full travel. A NaN or out-of-range value
            // throws instead of clamping, which aborts the whole evaluation, not just this step.
            var cv = 1.0;
            if (coverage is not null && coverage.TryGetValue(step.Key, out var v))
            {
                if (!double.IsFinite(v) || v < 0 || v > 1)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(coverage), v, "覆盖率必须在 [0, 1] 内");
                }

                cv = v;
            }

            rows.Add(EvaluateStep(c, step, cv));
        }

        return rows;
    }

    /// <summary>孔座方向行程：套筒顶端到 Z=0（max(5, ZB+5−xf)）。</summary>
    public static double MountTravel(BushingChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // Example: ZB=20 and FaceZ=3 give 20−3+5=22. If ZB lies below FaceZ, the result is floored
        // at 5. A non-finite result becomes NaN, which EvaluateStep treats as unresolved.
        var travel = c.ZB - c.Mount.FaceZ + StartClearance;
        return double.IsFinite(travel) ? Math.Max(StartClearance, travel) : double.NaN;
    }

    /// <summary>轴方向行程：顶端到止挡（套筒内径 [ZA,ZB] 与孔座内径
    /// [0,FaceZ]）。</summary>
    public static double ShaftTravel(BushingChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // With the mount enabled, the stop is the lower of the bore start and the mount face.
        // Example: Z1=30, ZA=0 and FaceZ=3 give stop 0 and travel 35.
        var stopZ = c.Mount.On ? Math.Min(c.ZA, c.Mount.FaceZ) : c.ZA;
        var travel = c.Shaft.Z1 - stopZ + StartClearance;
        return double.IsFinite(travel) ? Math.Max(StartClearance, travel) : double.NaN;
    }

    /// <summary>孔座支承环无宽度时，含支承环工作面的关系记未确认（spec §9.9）。</summary>
    public static bool MountRingInvalid(BushingMountChain mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        // NaN 比较为 false：inf/NaN 仍记未确认（spec §9.9.6）。
        return !(mount.Rsup - mount.Rb > 1e-9);
    }

    /// <summary>单步评估：收集本步关系，按覆盖行程裁剪各类区间并生成时间线。</summary>
    private static BushingPathRow EvaluateStep(BushingChain c, BushingPathStep step, double coverage)
    {
        var mount = c.Mount;
        var relations = new List<BushingPathRelation>();
        double travel;
        string startText;
        string endText;
        // The ring check only runs when the mount is enabled. mountLayer is always built, but it
        // is only used on the valid-ring branches.
        var ringInvalid = mount.On && MountRingInvalid(mount);
        var mountLayer = new BushingPathLayer(mount.Rb, mount.Rsup, mount.FaceZ, mount.Z1);

        if (step.Kind == BushingPathStepKind.Mount)
        {
            travel = MountTravel(c);
            var top = c.ZB;
            // The start position is top minus travel. For example, ZB=20 with travel 22 puts the
            // sleeve top at −2.
            startText = "轴套顶端位于 Z＝" + BushingPathText.Fmt(top - travel, 2) + "（孔座外侧 −Z 方）";
            endText = c.IsS02
                ? "法兰肩面到达 Z＝0（孔座工作面 Z＝" + BushingPathText.Fmt(mount.FaceZ, 3) + "）"
                : "直套到达正常装配位置（无轴向止挡）";
            // Press intent downgrades only the sleeve↔bore overlap to Press. The flange call
            // passes fitInterface=false, so its overlap stays Pen, and it is the only relation
            // flagged as a seat.
            var sleevePen = c.PressIntent ? BushingPathClass.Press : BushingPathClass.Pen;
            relations.Add(ringInvalid
                ? RingUnresolved(BushingPathRelationKind.SleeveMountBore, "套筒外圆 ↔ 孔座孔", "孔座",
                    false, sleevePen)
                : Layer(BushingPathRelationKind.SleeveMountBore, "套筒外圆 ↔ 孔座孔", "孔座",
                    new BushingPathLayer(c.Rh, c.R, 0, c.ZB), mountLayer, travel,
                    true, c.PressIntent, false));
            if (c.IsS02)
            {
                relations.Add(ringInvalid
                    ? RingUnresolved(BushingPathRelationKind.FlangeMountFace,
                        "法兰 ↔ 孔座工作面（声明的落座接触）", "孔座", true, BushingPathClass.Pen)
                    : Layer(BushingPathRelationKind.FlangeMountFace,
                        "法兰 ↔ 孔座工作面（声明的落座接触）", "孔座",
                        new BushingPathLayer(c.Rh, c.Rf, -c.Tf, 0), mountLayer, travel,
                        false, c.PressIntent, true));
            }
        }
        else
        {
            var shaft = c.Shaft;
            travel = ShaftTravel(c);
            var top = shaft.Z1;
            startText = "轴段顶端位于 Z＝" + BushingPathText.Fmt(top - travel, 2) + "（轴套起端外侧）";
            endText = "轴段到达 [" + BushingPathText.Fmt(shaft.Zs, 3) + ", "
                + BushingPathText.Fmt(shaft.Z1, 3) + "]";
            // The shaft↔bore relation is always added. The shaft layer passed to Layer has inner
            // radius 0, so it is treated as solid against the mount bore.
            relations.Add(ShaftBore(c, travel));
            if (mount.On)
            {
                relations.Add(ringInvalid
                    ? RingUnresolved(BushingPathRelationKind.ShaftMountBore, "配合轴 ↔ 孔座孔", "孔座",
                        false, BushingPathClass.Pen)
                    : Layer(BushingPathRelationKind.ShaftMountBore, "配合轴 ↔ 孔座孔", "孔座",
                        new BushingPathLayer(0, shaft.Rs, shaft.Zs, shaft.Z1), mountLayer, travel,
                        false, false, false));
            }
        }

        // When travel is not finite, every relation is forced to Unres while already-unresolved
        // ones keep their own reason. The timeline becomes a single run from 0 to 1, and the spans
        // list is empty.
        if (!double.IsFinite(travel))
        {
            var unresolved = relations
                .Select(r => r.Unresolved
                    ? r
                    : r with
                    {
                        Unresolved = true,
                        UnresolvedReason = "行程数值不可用",
                        End = BushingPathClass.Unres,
                        Worst = BushingPathClass.Unres,
                    })
                .ToList();
            var unresolvedTimeline = new BushingTimelineResult(
                new[] { new BushingPathRun(0, 1, BushingPathClass.Unres) },
                BushingPathClass.Unres, BushingPathClass.Unres);
            return new BushingPathRow(step, travel, coverage, unresolvedTimeline, BushingPathClass.Unres,
                unresolved, Array.Empty<BushingClassSpan>(), startText, endText);
        }

        // Example: travel 22 and coverage 0.5 clip class spans to [0,11]. Unresolved relations are
        // not clipped; they always span the full [0, travel].
        var covered = travel * coverage;
        var spans = new List<BushingClassSpan>();
        var overall = BushingPathClass.Sep;
        var finished = new List<BushingPathRelation>();
        foreach (var rel in relations)
        {
            if (rel.Unresolved)
            {
                spans.Add(new BushingClassSpan(BushingPathClass.Unres, new BushingInterval(0, travel)));
                overall = Max(overall, BushingPathClass.Unres);
                finished.Add(rel with { End = BushingPathClass.Unres, Worst = BushingPathClass.Unres });
            }
            else
            {
                foreach (var (cls, set) in rel.Sets)
                {
                    foreach (var interval in BushingClearance.Clip(set, 0, covered))
                    {
                        spans.Add(new BushingClassSpan(cls, interval));
                    }
                }

                // overall combines end-state classes starting from Sep, so an empty relation list
                // yields Sep. By contrast, each relation's Worst is recomputed against the covered
                // length only.
                overall = Max(overall, rel.End);
                finished.Add(rel with { Worst = WorstOf(rel.Sets, rel.End, covered) });
            }
        }

        var timeline = BushingTimeline.Build(travel, coverage, spans, overall);
        return new BushingPathRow(step, travel, coverage, timeline, overall, finished, spans, startText, endText);
    }
}
