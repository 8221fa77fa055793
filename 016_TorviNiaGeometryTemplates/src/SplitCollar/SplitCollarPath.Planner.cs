/*
 * Builds and checks a nominal assembly sequence for a clamp collar, modelling each step as a
 * straight translation of the moving parts into their seated pose. Plan turns the chain into
 * ordered steps: one axial slide, or two half approaches when IsS02 holds, then one screw step per
 * fastener, then one nut step per fastener. Evaluate walks those steps in order and keeps a
 * running installed list, so each step is tested only against parts seated before it. Run chains
 * Plan, Evaluate, the static comparison, the signals and the execution summary. Travel is a
 * parameter s from 0 (start) to 1 (seated), with offset (1−s)·Distance along the step's Offset
 * direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// 单缝连体开合环装配路径：把参数化连体环的确定性装配顺序压成已结算的平移关系与信号。它回答“这条路径算出了什么”，不回答打印、摩擦或车间执行可靠性。
///
/// 走法契约：
/// • 活动体是正在移动的零件、你加的实体夹具，以及已装入的半体、螺钉、螺母。
/// • 连体环沿 +Z／−Z 套入声明的有限轴段；重叠段内单边径向间隙为 Cr。轴未启用时该步为 Off，数值非有限时为未解析，轴段不覆盖环宽时报覆盖不完整。
/// • 正负 Y 两半各自沿 ±Y 接近；内孔弧与缝口、两半之间的自由缝 g 都按解析关系计算，不按 g 刚性合拢。
/// • 每颗螺钉沿 −Y 穿孔，杆与耳孔按有限 Y 区间同轴解析；螺母沿 +Y 到位，与杆的螺纹结合按区间重叠分类。
/// • 这些是名义序列，工具能力和螺栓预紧不在这里判定。
/// </summary>
public static class SplitCollarPath
{
    /// <summary>各步起点的离体余量（毫米）。</summary>
    public const double StartClearance = 5.0;

    /// <summary>最小区间长度：短于它的事件区间不再求切换点。</summary>
    public const double SegmentMinLength = 1e-15;

    /// <summary>数值文本的小数位。</summary>
    public const int MethodDigits = 4;

    /// <summary>默认实体夹具对象的名称。</summary>
    public const string DefaultObstacleName = "算法夹具障碍";

    /// <summary>沿长轴入环。</summary>
    public const string SlideKey = "slide";

    /// <summary>反算单缝路径。</summary>
    public static SplitCollarPathPlan Plan(SplitCollarChain chain)
    {
        // Builds the pieces from the chain and passes them to the overload below, so both
        // overloads produce the same steps.
        return Plan(chain, SplitCollarRelations.Pieces(chain));
    }

    /// <summary>反算单缝路径：沿用既有组件。</summary>
    public static SplitCollarPathPlan Plan(SplitCollarChain chain, SplitCollarPieces pieces)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(pieces);
        // The capacity is only an initial hint; the list grows as fastener steps are added.
        List<SplitCollarPathStep> steps = new List<SplitCollarPathStep>(6);
        double W = chain.W; // 环宽。
        // Step order matters to Evaluate. Collar or halves come first, then every screw, then
        // every nut, so each nut step sees all screws as installed.
        if (!chain.IsS02)
        {
            // 没装长轴时不编造入环长度；信号与可读说明都进入 Off。
            if (!chain.Shaft.On)
            {
                steps.Add(new SplitCollarPathStep
                {
                    Key = SlideKey,
                    Name = "环体沿轴装入",
                    Kind = SplitCollarPathStepKind.Axial,
                    Off = true,
                    OffWhy = "轴参考未启用：轴向装入未评估（不是通过）",
                });
            }
            else
            {
                // Offset points from the seated pose toward the start pose. For +Z installation
                // (farZ) the Offset is −Z, so the body starts below and moves up.
                bool farZ = !chain.InstallDirectionMinusZ;
                // Distance is chosen so the collar band starts 5 mm clear of the shaft end it
                // approaches. For +Z the collar starts at [−d, −d+W], and this needs d ≥ W+5−Z0.
                // For example, W=10 and Z0=−20 give 35, while Z0=30 gives −15, which the clamp
                // below raises to 5.
                double wantGap = farZ
                    ? W + StartClearance - chain.Shaft.Z0
                    : chain.Shaft.Z1 + StartClearance;
                // 非有限时记为未解析。
                double distance = double.IsFinite(wantGap)
                    ? Math.Max(StartClearance, wantGap)
                    : double.NaN;
                // A NaN distance sets Bad, and Evaluate then emits an unresolved row without
                // sweeping. Cover is passed through so Finish can mark the row Incomplete when the
                // shaft does not span the collar width.
                steps.Add(new SplitCollarPathStep
                {
                    Key = SlideKey,
                    Name = "连体环沿 " + (farZ ? "+Z" : "−Z") + " 套入有限轴",
                    Kind = SplitCollarPathStepKind.Axial,
                    Moving = new[] { "collarBody" },
                    Offset = new CadVector3(0.0, 0.0, farZ ? -1.0 : 1.0),
                    Distance = distance,
                    Bad = double.IsFinite(distance) ? null : "轴段数值非有限：路径未解析",
                    Cover = chain.ShaftCoversWidth,
                });
            }
        }
        else
        {
            // The halves start one shaft radius plus clearance from the axis; radius 6 gives 11.
            // Without an enabled, finite shaft only the 5 mm clearance is used.
            double start = chain.Shaft.On && double.IsFinite(chain.Shaft.Radius)
                ? chain.Shaft.Radius + StartClearance
                : StartClearance;
            // The positive half has a +Y Offset, so it starts on the +Y side and travels −Y.
            // HalfSide picks the role name that Evaluate uses for this step.
            steps.Add(new SplitCollarPathStep
            {
                Key = "halfPosY",
                Name = "正 Y 半环沿 −Y 接近",
                Kind = SplitCollarPathStepKind.Half,
                Moving = new[] { "halfPosY" },
                Offset = new CadVector3(0.0, 1.0, 0.0),
                Distance = start,
                HalfSide = 1,
            });
            // This half comes second, so Evaluate finds halfPosY already installed and adds the
            // free-gap relation to this step.
            steps.Add(new SplitCollarPathStep
            {
                Key = "halfNegY",
                Name = "负 Y 半环沿 +Y 接近",
                Kind = SplitCollarPathStepKind.Half,
                Moving = new[] { "halfNegY" },
                Offset = new CadVector3(0.0, -1.0, 0.0),
                Distance = start,
                HalfSide = -1,
            });
        }
        // Screws start above the part with a +Y Offset, one under-head length plus clearance away,
        // and travel −Y.
        foreach (SplitCollarFastenerPieces f in pieces.Fasteners)
        {
            steps.Add(new SplitCollarPathStep
            {
                Key = f.ScrewRole,
                Name = SplitCollarRelations.SideMark(f.Side) + " 螺钉沿 −Y 穿孔",
                Kind = SplitCollarPathStepKind.Screw,
                Moving = new[] { f.ScrewRole },
                Offset = new CadVector3(0.0, 1.0, 0.0),
                Distance = chain.UnderHeadLength + StartClearance,
                Fastener = f,
            });
        }
        // Nut steps follow all screw steps, so each nut is swept against every screw already
        // seated.
        foreach (SplitCollarFastenerPieces f in pieces.Fasteners)
        {
            // The nut starts below with a −Y Offset. Its distance is the under-head length plus
            // clearance minus 2·Q, but never under 5: UnderHeadLength 20 with Q 8 gives 9, and 10
            // with 8 gives −1, which is raised to 5.
            steps.Add(new SplitCollarPathStep
            {
                Key = f.NutRole,
                Name = SplitCollarRelations.SideMark(f.Side) + " 螺母沿 +Y 到位",
                Kind = SplitCollarPathStepKind.Nut,
                Moving = new[] { f.NutRole },
                Offset = new CadVector3(0.0, -1.0, 0.0),
                Distance = Math.Max(
                    StartClearance,
                    chain.UnderHeadLength + StartClearance - 2.0 * chain.Q),
                Fastener = f,
            });
        }
        // The plan keeps the pieces so Evaluate can reuse the same blocks and chain.
        return new SplitCollarPathPlan(steps, pieces);
    }

    /// <summary>运行单缝路径算法。</summary>
    public static SplitCollarPathResult Run(
        SplitCollarChain chain,
        IReadOnlyList<SplitCollarRelationRow> statics,
        SplitCollarPathOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(statics);
        // The plan is rebuilt from the chain here, so the statics passed in must describe the same
        // chain state.
        SplitCollarPathPlan plan = Plan(chain);
        IReadOnlyList<SplitCollarPathRow> rows = Evaluate(plan, options);
        IReadOnlyList<SplitCollarPathStaticMismatch> mismatches = CompareStatic(statics, rows);
        List<SplitCollarPathSignal> signals = Signals(rows).ToList();
        // At most one static-mismatch signal is appended, after all per-row signals, and only when
        // a mismatch was found.
        if (mismatches.Count > 0)
        {
            signals.Add(StaticSignal(mismatches));
        }
        return new SplitCollarPathResult(
            plan,
            rows,
            SplitCollarTimeline.Coverage(rows),
            mismatches,
            signals,
            Execution(rows));
    }

    /// <summary>逐步计算关系并汇成路径行；未装入的零件不参与。</summary>
    public static IReadOnlyList<SplitCollarPathRow> Evaluate(SplitCollarPathPlan plan, SplitCollarPathOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Obstacles with a null or empty name receive the default name, so relation pairs and
        // object lists always carry a label.
        List<SplitCollarObstacle> obstacles = (options ?? SplitCollarPathOptions.None).Obstacles
            .Select(o => string.IsNullOrEmpty(o.Name) ? o with { Name = DefaultObstacleName } : o)
            .ToList();
        SplitCollarPieces pieces = plan.Pieces;
        SplitCollarChain chain = pieces.Chain;
        // Roles are added only after their step is evaluated. Off and unresolved steps skip the
        // add through continue, so their parts never count as installed.
        List<string> installed = new List<string>();
        Dictionary<string, SplitCollarCellSet> bodies =
            new Dictionary<string, SplitCollarCellSet>(StringComparer.Ordinal);
        // Caches each role's cell set, so a body's cells are built at most once per Evaluate call.
        SplitCollarCellSet Body(string role)
        {
            if (!bodies.TryGetValue(role, out SplitCollarCellSet? body))
            {
                body = SplitCollarCells.Of(chain, role);
                bodies[role] = body;
            }
            return body;
        }
        List<SplitCollarPathRow> rows = new List<SplitCollarPathRow>(plan.Steps.Count);
        foreach (SplitCollarPathStep step in plan.Steps)
        {
            // The installed snapshot is taken before this step's own roles are added, so Objects
            // shows the state at the start of the step.
            SplitCollarPathObjects objs = new SplitCollarPathObjects(
                step.Moving.ToArray(),
                installed.ToArray(),
                new List<string>(obstacles.Select(o => o.Name)));
            // Off rows carry no relations and coverage 0. They are checked before Bad, so an Off
            // step never reports as unresolved.
            if (step.Off)
            {
                rows.Add(new SplitCollarPathRow
                {
                    Step = step,
                    Worst = SplitCollarRelationClass.Off,
                    Off = true,
                    Why = step.OffWhy,
                    Coverage = 0.0,
                    Objects = objs,
                });
                continue;
            }
            if (step.Bad != null)
            {
                rows.Add(new SplitCollarPathRow
                {
                    Step = step,
                    Worst = SplitCollarRelationClass.Unres,
                    Unresolved = true,
                    Why = step.Bad,
                    Coverage = 0.0,
                    Objects = objs,
                });
                continue;
            }
            List<SplitCollarPathRelation> rels = new List<SplitCollarPathRelation>();
            CadVector3 u = step.Offset;
            double d = step.Distance;
            switch (step.Kind)
            {
                // The axial step combines the analytic bore-to-shaft fit, convex sweeps of the
                // collar lugs against the shaft as forbidden contact, and a cell sweep of the
                // whole collar body against each obstacle.
                case SplitCollarPathStepKind.Axial:
                {
                    rels.Add(AxialFit(chain, step));
                    foreach (SplitCollarMemberPiece lug in pieces.Of("collarBody")
                        .Where(m => m.IsLug))
                    {
                        rels.Add(Convex(
                            lug.Block,
                            pieces.Shaft!,
                            u,
                            d,
                            SplitCollarRelationKind.Forbid,
                            SplitCollarTemplateDefinition.RoleName("shaft")));
                    }
                    foreach (SplitCollarObstacle o in obstacles)
                    {
                        rels.Add(BodyRelation(Body("collarBody"), o, u, d));
                    }
                    break;
                }
                case SplitCollarPathStepKind.Half:
                {
                    string name = step.HalfSide > 0 ? "halfPosY" : "halfNegY";
                    // Without a shaft block a half gets no fit or lug checks, but it is still
                    // swept against the obstacles.
                    if (pieces.Shaft != null)
                    {
                        rels.Add(HalfFit(chain, step, SplitCollarTemplateDefinition.RoleName(name)));
                        foreach (SplitCollarMemberPiece lug in pieces.Of(name).Where(m => m.IsLug))
                        {
                            rels.Add(Convex(lug.Block, pieces.Shaft, u, d, SplitCollarRelationKind.Forbid, null));
                        }
                    }
                    foreach (SplitCollarObstacle o in obstacles)
                    {
                        rels.Add(BodyRelation(Body(name), o, u, d));
                    }
                    // The free-gap relation is added only when the negative half moves after the
                    // positive half is installed. With Plan's order this is the second half step.
                    if (installed.Contains("halfPosY", StringComparer.Ordinal)
                        && name == "halfNegY")
                    {
                        rels.Add(HalfGapRelation(chain, step, SplitCollarTemplateDefinition.RoleName(name)));
                    }
                    break;
                }
                // Screw and nut steps both go through Fastener, which tells them apart by step
                // kind.
                default:
                    rels.AddRange(Fastener(chain, step, pieces, installed, obstacles));
                    break;
            }
            // The moving roles are recorded as installed only after the row is built, so a step is
            // never tested against itself.
            SplitCollarPathRow row = Finish(step, rels, objs, chain);
            rows.Add(row);
            installed.AddRange(step.Moving);
        }
        return rows;
    }

    /// <summary>和同状态关系表比较：发出不一致信号。</summary>
    public static IReadOnlyList<SplitCollarPathStaticMismatch> CompareStatic(
        IReadOnlyList<SplitCollarRelationRow> statics,
        IReadOnlyList<SplitCollarPathRow> rows)
    {
        ArgumentNullException.ThrowIfNull(statics);
        ArgumentNullException.ThrowIfNull(rows);
        List<SplitCollarPathStaticMismatch> mismatches = new List<SplitCollarPathStaticMismatch>();
        // Every static row is tested against every relation of every path row. One static pair can
        // therefore give several mismatches, one for each step that evaluates it. A and B are
        // compared in order, so a reversed pair never matches.
        foreach (SplitCollarRelationRow row in statics)
        {
            foreach (SplitCollarPathRow p in rows)
            {
                foreach (SplitCollarPathRelation rel in p.Relations)
                {
                    // A pair whose end class equals the static class is treated as consistent and
                    // adds nothing.
                    if (string.Equals(rel.A, row.A, StringComparison.Ordinal)
                        && string.Equals(rel.B, row.B, StringComparison.Ordinal)
                        && rel.End != row.Class)
                    {
                        mismatches.Add(new SplitCollarPathStaticMismatch(row.A, row.B, row.Class, rel.End, p.Key));
                    }
                }
            }
        }
        return mismatches;
    }

    /// <summary>把已分类关系发出信号。</summary>
    public static IReadOnlyList<SplitCollarPathSignal> Signals(IReadOnlyList<SplitCollarPathRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        List<SplitCollarPathSignal> signals = new List<SplitCollarPathSignal>();
        foreach (SplitCollarPathRow r in rows)
        {
            // An Off row emits only pathOff; the continue skips every other check for it.
            if (r.Off)
            {
                signals.Add(new SplitCollarPathSignal(
                    "pathOff",
                    "P",
                    r.Key,
                    r.Name + "：" + r.Why,
                    "shaft.enabled"));
                continue;
            }
            // Penetration, unresolved and near are mutually exclusive, so each row reports at most
            // one of them, chosen from its worst class.
            if (r.Worst == SplitCollarRelationClass.Pen)
            {
                // dropped is true when some non-bearing relation still penetrates at the seated
                // pose. The text then says the end state agrees with the static one; otherwise it
                // says the failure happened only mid-travel and is kept.
                bool dropped = r.Relations.Any(x => x.Kind != SplitCollarRelationKind.Bear
                    && x.End == SplitCollarRelationClass.Pen);
                signals.Add(new SplitCollarPathSignal(
                    "pathHit",
                    "P",
                    r.Key,
                    r.Name + "：确定穿透（" + Intervals(r, SplitCollarRelationClass.Pen) + "）——" +
                    (dropped ? "终点仍穿透（与静态终态一致）" : "途中失败保留，终点无碰撞也不改写"),
                    null));
            }
            else if (r.Worst == SplitCollarRelationClass.Unres)
            {
                // The row's own Why is preferred. Otherwise the text lists the pairs that Finish
                // grouped under Unres in Who, or nothing when that group is missing.
                signals.Add(new SplitCollarPathSignal(
                    "pathUnres",
                    "P",
                    r.Key,
                    r.Name + "：" + (r.Why
                        ?? "有关系未解析（" + string.Join("、", r.Who.TryGetValue(SplitCollarRelationClass.Unres, out IReadOnlyList<string>? n) ? n : Array.Empty<string>()) + "）") +
                    "——未确认，不解释成无碰撞",
                    null));
            }
            else if (r.Worst == SplitCollarRelationClass.Near)
            {
                // The 0.05 in this text is the same value HalfFit uses as a break distance.
                signals.Add(new SplitCollarPathSignal(
                    "pathNear",
                    "P",
                    r.Key,
                    r.Name + "：近距 ≤" + SplitCollarConvex.Fmt(0.05, 4) + "（" + Intervals(r, SplitCollarRelationClass.Near) + "）",
                    null));
            }
            // Incomplete and touch signals are checked independently of the class above, so one
            // row can emit up to three signals.
            if (r.Incomplete)
            {
                signals.Add(new SplitCollarPathSignal(
                    "pathCov",
                    "P",
                    r.Key,
                    r.Name + "：" + r.Why,
                    "shaft.startZ"));
            }
            // Only Forbid relations are scanned, so a touch on a bearing face never produces
            // pathTouch.
            List<SplitCollarPathRelation> touches = r.Relations
                .Where(x => x.Kind == SplitCollarRelationKind.Forbid && x.Worst == SplitCollarRelationClass.Touch)
                .ToList();
            if (touches.Count > 0)
            {
                signals.Add(new SplitCollarPathSignal(
                    "pathTouch",
                    "P",
                    r.Key,
                    r.Name + "：途中与非承压面名义接触（" + string.Join("、", touches.Select(x => x.Pair)) + "）",
                    null));
            }
        }
        return signals;
    }

    /// <summary>静态终态与路径终点不一致的信号。</summary>
    public static SplitCollarPathSignal StaticSignal(IReadOnlyList<SplitCollarPathStaticMismatch> mismatches)
    {
        ArgumentNullException.ThrowIfNull(mismatches);
        // Only the first two mismatch texts are joined into the message; any further mismatches
        // are left out of the text.
        return new SplitCollarPathSignal(
            "pathStatic",
            "G",
            null,
            "静态终态与路径终点不一致：" + string.Join("；", mismatches.Take(2).Select(m => m.Text)),
            null);
    }

    /// <summary>两半之间自由缝的说明信号；不是两半方案时返回 null。</summary>
    public static SplitCollarPathSignal? HalfGapSignal(SplitCollarChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // Halves and a free gap exist only in the IsS02 layout; any other chain gets no signal.
        if (!chain.IsS02)
        {
            return null;
        }
        return new SplitCollarPathSignal(
            "halfGap",
            "F",
            null,
            "两半之间：两处接缝各为自由缝 g＝" + SplitCollarConvex.Fmt(chain.Gap, 4) + "（相对缝面平行；自由状态名义装配仍共轴；不按 g 刚性合拢）",
            "split.freeGap");
    }

    /// <summary>把执行视图摘要成总汇和结论。</summary>
    public static SplitCollarPathExecution Execution(IReadOnlyList<SplitCollarPathRow>? rows)
    {
        // Null and empty inputs give the same None summary.
        if (rows == null || rows.Count == 0)
        {
            return SplitCollarPathExecution.None;
        }
        // Off rows are counted in the total but kept out of the active set. They appear only as
        // (name, reason) pairs, and the Key slot of each pair holds the row name.
        List<SplitCollarPathRow> active = rows.Where(r => !r.Off).ToList();
        List<(string Key, string Why)> off = rows.Where(r => r.Off)
            .Select(r => (r.Name, r.Why ?? string.Empty))
            .ToList();
        List<(string Key, string Why)> incomplete = active.Where(r => r.Incomplete)
            .Select(r => (r.Name, r.Why ?? string.Empty))
            .ToList();
        List<string> unresolved = active.Where(r => r.Unresolved).Select(r => r.Name).ToList();
        string weakest = string.Join("；",
            active.Select(r => r.Name + "（" + SplitCollarRelationClasses.Name(r.Worst) + "）"));
        // State is decided in priority order: no active rows gives Off, then any unresolved row
        // gives Unresolved, then any Off or incomplete row gives Partial, and Full otherwise. For
        // example, one Off axial step plus four clean fastener steps gives Partial.
        SplitCollarPathState state = active.Count == 0
            ? SplitCollarPathState.Off
            : unresolved.Count > 0
                ? SplitCollarPathState.Unresolved
                : (off.Count > 0 || incomplete.Count > 0 ? SplitCollarPathState.Partial : SplitCollarPathState.Full);
        // The method text is taken from the first active row only.
        return new SplitCollarPathExecution(
            state,
            rows.Count,
            active.Count,
            off,
            incomplete,
            unresolved,
            weakest,
            active.Count > 0 ? active[0].MethodText : string.Empty);
    }

    /// <summary>
    /// Splits travel [0,1] at the given break values, keeping only those strictly inside (0,1).
    /// Each sub-interval is classified at its midpoint, and neighbouring intervals with equal class
    /// are merged. The result is exact only if the caller passes every s at which fn can change
    /// class. For example, breaks {0.143} with classes Sep then Fit give two runs.
    /// </summary>
    private static List<SplitCollarSweepRun> SegRuns(
        Func<double, SplitCollarRelationClass> fn,
        IEnumerable<double> breaks)
    {
        List<double> b = new List<double> { 0.0, 1.0 };
        b.AddRange(breaks.Where(x => x > 0.0 && x < 1.0));
        b.Sort();
        List<SplitCollarSweepRun> runs = new List<SplitCollarSweepRun>();
        for (int i = 0; i + 1 < b.Count; i++)
        {
            double mid = (b[i] + b[i + 1]) / 2.0;
            SplitCollarRelationClass cls = fn(mid);
            if (runs.Count > 0)
            {
                SplitCollarSweepRun last = runs[runs.Count - 1];
                if (last.Class == cls)
                {
                    runs[runs.Count - 1] = last with { To = b[i + 1] };
                    continue;
                }
            }
            runs.Add(new SplitCollarSweepRun(b[i], b[i + 1], cls));
        }
        return runs;
    }

    /// <summary>
    /// Folds the run classes with Worse, starting from Sep, so an empty run list yields Sep.
    /// </summary>
    private static SplitCollarRelationClass WorstOf(IEnumerable<SplitCollarSweepRun> runs)
    {
        SplitCollarRelationClass worst = SplitCollarRelationClass.Sep;
        foreach (SplitCollarSweepRun run in runs)
        {
            worst = SplitCollarRelationClasses.Worse(worst, run.Class);
        }
        return worst;
    }

    /// <summary>
    /// Treats the collar as the Z band [o, o+W] and the shaft as [Z0, Z1]. While they overlap by
    /// more than 1e-6, the class comes from the radial clearance Cr; otherwise it is Sep.
    /// </summary>
    private static SplitCollarPathRelation AxialFit(
        SplitCollarChain chain,
        SplitCollarPathStep step)
    {
        double sign = step.Offset.Z < 0.0 ? -1.0 : 1.0;
        double cr = chain.ShaftRadialClearance;
        double s0 = chain.Shaft.Z0;
        double s1 = chain.Shaft.Z1;
        double w = chain.W;
        double d = step.Distance;
        // O gives the collar's lower Z at travel s, in the direction the sign picks; at s=1 the
        // offset is 0, the seated pose.
        double O(double s) { return sign * (1.0 - s) * d; }
        double Ov(double s)
        {
            double o = O(s);
            return Math.Max(0.0, Math.Min(o + w, s1) - Math.Max(o, s0));
        }
        SplitCollarRelationClass Cls(double s)
        {
            return Ov(s) > 1e-6 ? SplitCollarConvex.Classify(cr, cr) : SplitCollarRelationClass.Sep;
        }
        // Overlap begins or ends where o equals Z0−W or Z1, and s=1−o/(sign·d) maps those to
        // travel. With +Z, d=35, W=10, Z0=−20 and Z1=40, the first gives s≈0.143 and the second
        // gives s≈2.14, which SegRuns drops. The result is Sep before 14.3% and the Cr class after
        // it.
        List<SplitCollarSweepRun> runs = SegRuns(Cls, new[] { s0 - w, s1 }.Select(o => 1.0 - o / (sign * d)));
        return new SplitCollarPathRelation(
            "连体环内孔",
            SplitCollarTemplateDefinition.RoleName("shaft"),
            SplitCollarRelationKind.Fit,
            WorstOf(runs),
            Cls(1.0),
            cr,
            runs,
            "同轴解析：重叠段内单边 Cr＝" + SplitCollarConvex.Fmt(cr, 4) + "；行程区间按重叠端点求");
    }

    /// <summary>
    /// Computes the distance from the slit-mouth inner corner to the shaft axis, minus the shaft
    /// radius, as the half slides in. The result is a Fit relation whose end value uses Cr.
    /// </summary>
    private static SplitCollarPathRelation HalfFit(
        SplitCollarChain chain,
        SplitCollarPathStep step,
        string memberName)
    {
        double ov = chain.ShaftOverlap;
        double r = chain.BoreRadius;
        double a = chain.HalfGap;
        double rs = chain.Shaft.Radius;
        double d = step.Distance;
        SplitCollarRelationClass Cls(double s)
        {
            // The negated test also sends a NaN overlap to Sep, so a shaft that misses the collar
            // width, or has invalid dimensions, yields no half contact.
            if (!(ov > 1e-6))
            {
                return SplitCollarRelationClass.Sep;
            }
            double o = (1.0 - s) * d;
            // With r=6.1, a=1 and rs=6, travel o=11 gives √180.21−6 ≈ 7.42, and the seated o=0
            // gives 0.1.
            double dist = Math.Sqrt(r * r + 2.0 * a * o + o * o) - rs;
            return SplitCollarConvex.Classify(dist, dist);
        }
        List<double> breaks = new List<double>();
        // Solves o²+2a·o+r²−(rs+g)²=0 for each of −1e-6, 1e-6 and 0.05, so SegRuns receives every
        // travel point where the distance crosses those values. Only roots inside (0, d) are kept.
        foreach (double g in new[] { -1e-6, 1e-6, 0.05 })
        {
            double k = (rs + g) * (rs + g);
            double disc = a * a - (r * r - k);
            if (disc >= 0.0)
            {
                foreach (double o in new[] { -a + Math.Sqrt(disc), -a - Math.Sqrt(disc) })
                {
                    if (o > 0.0 && o < d)
                    {
                        breaks.Add(1.0 - o / d);
                    }
                }
            }
        }
        List<SplitCollarSweepRun> runs = SegRuns(Cls, breaks);
        return new SplitCollarPathRelation(
            memberName + "内孔弧与缝口",
            SplitCollarTemplateDefinition.RoleName("shaft"),
            SplitCollarRelationKind.Fit,
            WorstOf(runs),
            Cls(1.0),
            chain.ShaftRadialClearance,
            runs,
            "解析：缝口内角到轴心距离 √(r²＋2a·dy＋dy²) 随行程单调减小，终点为 Cr");
    }

    /// <summary>
    /// The two halves keep parallel slit faces, so the whole travel is one run classified by g
    /// alone, and the gap at the end equals g.
    /// </summary>
    private static SplitCollarPathRelation HalfGapRelation(
        SplitCollarChain chain,
        SplitCollarPathStep step,
        string memberName)
    {
        double g = chain.Gap;
        SplitCollarRelationClass cls = SplitCollarConvex.Classify(g, g);
        List<SplitCollarSweepRun> runs = new List<SplitCollarSweepRun>
        {
            new SplitCollarSweepRun(0.0, 1.0, cls),
        };
        return new SplitCollarPathRelation(
            memberName,
            SplitCollarTemplateDefinition.RoleName("halfPosY"),
            SplitCollarRelationKind.Half,
            cls,
            cls,
            g,
            runs,
            "解析：两半相对缝面平行，间隔＝g＋剩余行程（终点 g）");
    }

    /// <summary>
    /// Wraps a convex block sweep as a relation. bName, when given, replaces b's own name as the
    /// second party.
    /// </summary>
    private static SplitCollarPathRelation Convex(
        SplitCollarConvexBlock a,
        SplitCollarConvexBlock b,
        CadVector3 u,
        double d,
        SplitCollarRelationKind kind,
        string? bName)
    {
        SplitCollarSweepResult r = SplitCollarConvex.Sweep(a, b, u, d);
        return new SplitCollarPathRelation(
            a.Name,
            bName ?? b?.Name ?? string.Empty,
            kind,
            r.Worst,
            r.End.Class,
            r.Min,
            r.Runs,
            r.MethodText)
        {
            Sweep = r,
            BoxOnly = r.BoxOnly,
        };
    }

    /// <summary>
    /// Sweeps a multi-cell body against an obstacle block. These relations are always Forbid and
    /// are marked Obstacle so they can be told apart from part-to-part relations.
    /// </summary>
    private static SplitCollarPathRelation BodyRelation(
        SplitCollarCellSet body,
        SplitCollarObstacle o,
        CadVector3 u,
        double d)
    {
        SplitCollarBodySweepResult r = SplitCollarCells.Sweep(body, o.Block, u, d);
        return new SplitCollarPathRelation(
            body.Name,
            o.Name,
            SplitCollarRelationKind.Forbid,
            r.Worst,
            r.End,
            r.Min,
            r.Runs,
            r.MethodText)
        {
            Body = r,
            Obstacle = true,
            Exact = r.Exact,
        };
    }

    /// <summary>
    /// Collects every relation for one screw or nut step. Screws move their head and shank blocks,
    /// nuts move only the nut block, and each is swept against the members, the shaft, the
    /// fasteners already installed and the obstacles.
    /// </summary>
    private static List<SplitCollarPathRelation> Fastener(
        SplitCollarChain chain,
        SplitCollarPathStep step,
        SplitCollarPieces pieces,
        List<string> installed,
        List<SplitCollarObstacle> obstacles)
    {
        SplitCollarFastenerPieces g = step.Fastener!;
        CadVector3 u = step.Offset;
        double d = step.Distance;
        bool screw = step.Kind == SplitCollarPathStepKind.Screw;
        var parts = screw
            ? new[] { ("head", g.Head), ("shank", g.Shank) }
            : new[] { ("nut", g.Nut) };
        List<SplitCollarPathRelation> rels = new List<SplitCollarPathRelation>();
        foreach (SplitCollarMemberPiece m in pieces.Members)
        {
            foreach (var p in parts)
            {
                // 杆与本组两只耳的关系不按凸体求，改由 ShankHole 解析。
                if (p.Item1 == "shank" && (m.Key == g.OwnUpperLug || m.Key == g.OwnLowerLug))
                {
                    continue;
                }
                // The head bearing on its own upper lug and the nut bearing on its own lower lug
                // are the only Bear pairs; every other member contact is Forbid.
                bool allowed = (p.Item1 == "head" && m.Key == g.OwnUpperLug)
                    || (p.Item1 == "nut" && m.Key == g.OwnLowerLug);
                rels.Add(Convex(
                    p.Item2,
                    m.Block,
                    u,
                    d,
                    allowed ? SplitCollarRelationKind.Bear : SplitCollarRelationKind.Forbid,
                    null));
            }
        }
        // Screws add the analytic shank-in-hole relation, and nuts add the thread-engagement
        // relation.
        rels.Add(screw ? ShankHole(chain, step, g) : NutShank(step, g));
        SplitCollarConvexBlock? shaft = pieces.Shaft;
        if (shaft != null)
        {
            foreach (var p in parts)
            {
                rels.Add(Convex(
                    p.Item2,
                    shaft,
                    u,
                    d,
                    SplitCollarRelationKind.Forbid,
                    SplitCollarTemplateDefinition.RoleName("shaft")));
            }
        }
        // A screw role covers both head and shank, so both are tested once that screw is
        // installed. When the current step is a screw, its own nut is not yet installed, because
        // nuts follow all screws.
        foreach (SplitCollarFastenerPieces other in pieces.Fasteners)
        {
            foreach (var p in new[] { ("head", other.ScrewRole), ("shank", other.ScrewRole), ("nut", other.NutRole) })
            {
                if (!installed.Contains(p.Item2, StringComparer.Ordinal))
                {
                    continue;
                }
                foreach (var q in parts)
                {
                    if (ReferenceEquals(other, g) && q.Item1 == "nut" && p.Item1 == "shank")
                    {
                        continue; // 本组螺母与杆由 NutShank 解析。
                    }
                    rels.Add(Convex(q.Item2, other.Part(p.Item1), u, d, SplitCollarRelationKind.Forbid, null));
                }
            }
        }
        // Obstacles are swept here as single convex blocks, not through the cell-set path used for
        // collar bodies.
        foreach (SplitCollarObstacle o in obstacles)
        {
            foreach (var p in parts)
            {
                rels.Add(Convex(p.Item2, o.Block, u, d, SplitCollarRelationKind.Forbid, o.Name));
            }
        }
        return rels;
    }

    /// <summary>
    /// Classifies the shank against the Y bands of both lugs. Any overlap above 1e-6 takes the
    /// class of the radial clearance (h−ds)/2; otherwise the result is Sep. For example, h=6.6 and
    /// ds=6 give 0.3.
    /// </summary>
    private static SplitCollarPathRelation ShankHole(
        SplitCollarChain chain,
        SplitCollarPathStep step,
        SplitCollarFastenerPieces g)
    {
        double ov = (chain.HoleDiameter - chain.ShankDiameter) / 2.0;
        SplitCollarRelationClass cls = SplitCollarConvex.Classify(ov, ov);
        double d = step.Distance;
        // The upper lug spans [HalfGap, Q] and the lower lug spans its mirror [−Q, −HalfGap].
        var lugs = new[]
        {
            (chain.HalfGap, chain.Q),
            (-chain.Q, -chain.HalfGap),
        };
        double tip0 = g.Group.Shank.Y0;
        double top0 = g.Group.Shank.Y1;
        SplitCollarRelationClass Cls(double s)
        {
            double o = (1.0 - s) * d;
            double a0 = tip0 + o;
            double a1 = top0 + o;
            return lugs.Any(e => Math.Min(a1, e.Item2) - Math.Max(a0, e.Item1) > 1e-6)
                ? cls
                : SplitCollarRelationClass.Sep;
        }
        List<double> breaks = new List<double>();
        // Overlap with a lug starts where the shank top reaches the lug's lower face (o=Y0−top0)
        // and ends where the tip leaves its upper face (o=Y1−tip0).
        foreach ((double Y0, double Y1) in lugs)
        {
            foreach (double x in new[] { Y0 - top0, Y1 - tip0 })
            {
                if (x > 0.0 && x < d)
                {
                    breaks.Add(1.0 - x / d);
                }
            }
        }
        List<SplitCollarSweepRun> runs = SegRuns(Cls, breaks);
        return new SplitCollarPathRelation(
            g.Shank.Name,
            "两只耳的通孔",
            SplitCollarRelationKind.Hole,
            WorstOf(runs),
            Cls(1.0),
            ov,
            runs,
            "同轴解析：杆进入耳的 Y 区间内单边 (h−ds)/2＝" + SplitCollarConvex.Fmt(ov, 4));
    }

    /// <summary>公开入口：按杆与螺母的有限 Y 区间解出螺纹结合的分段解析路径关系。</summary>
    public static SplitCollarPathRelation NutShank(
        SplitCollarPathStep st,
        SplitCollarFastenerPieces g)
    {
        ArgumentNullException.ThrowIfNull(st);
        ArgumentNullException.ThrowIfNull(g);
        // Y bands are in the seated pose. At offset dy the nut occupies [n0−dy, n1−dy], and dy
        // runs from d at the start down to 0 when seated.
        double sh0 = g.Group.Shank.Y0;
        double sh1 = g.Group.Shank.Y1;
        double n0 = g.Group.Nut.Y0;
        double n1 = g.Group.Nut.Y1;
        double mn = n1 - n0;
        double d = st.Distance;
        // This is the signed overlap, negative for a gap. Its only kinks are at dy=n1−sh1 and
        // dy=n0−sh0, so it is linear between events.
        double Ov(double dy) { return Math.Min(n1 - dy, sh1) - Math.Max(n0 - dy, sh0); }
        // Kinks outside [0, d] are dropped. Because the endpoints are included, the maximum
        // overlap lies at one of these events.
        double[] events = new[] { 0.0, d, (n1 - sh1), (n0 - sh0) }
            .Where(x => x >= 0.0 && x <= d)
            .OrderBy(x => x)
            .ToArray();
        double OvAt(double s) { return Ov((1.0 - s) * d); }
        // 全长重叠为 Thread，部分重叠为 ThreadPart，恰好相接为 Touch，其余为 Sep。
        SplitCollarRelationClass Cls(double s)
        {
            double o = OvAt(s);
            return o > 1e-6
                ? (o >= mn - 1e-6 ? SplitCollarRelationClass.Thread : SplitCollarRelationClass.ThreadPart)
                : (o >= -1e-6 ? SplitCollarRelationClass.Touch : SplitCollarRelationClass.Sep);
        }
        // Ranks classes by how far the nut is engaged, so "worst" here means the deepest
        // engagement reached, not the most harmful state.
        int Strength(SplitCollarRelationClass c)
        {
            return c switch
            {
                SplitCollarRelationClass.Touch => 1,
                SplitCollarRelationClass.ThreadPart => 2,
                SplitCollarRelationClass.Thread => 3,
                _ => 0,
            };
        }
        // 各事件区间内求重叠穿过分类阈值的切换点。
        List<double> breaks = new List<double>();
        for (int i = 0; i + 1 < events.Length; i++)
        {
            double a = events[i];
            double b = events[i + 1];
            if (b - a < SplitCollarPath.SegmentMinLength)
            {
                continue;
            }
            double oa = Ov(a);
            double ob = Ov(b);
            // Linear interpolation finds where the overlap crosses −1e-6, 1e-6 and mn−1e-6. With
            // shank [−12, 2], nut [−10, −5] (mn=5) and d=9, the overlap falls from 5 at dy=2 to −2
            // at dy=9 and crosses 0 near dy=7, giving s≈0.22.
            foreach (double s in new[] { -1e-6, 1e-6, mn - 1e-6 })
            {
                if ((oa - s) * (ob - s) < 0.0)
                {
                    double dy = a + (s - oa) * (b - a) / (ob - oa);
                    breaks.Add(1.0 - dy / d);
                }
            }
        }
        // Events are also passed as breaks, so each linear piece is classified separately.
        breaks.AddRange(events.Select(x => 1.0 - x / d));
        List<SplitCollarSweepRun> runs = SegRuns(Cls, breaks);
        // 终点 s＝1 与中间态用同一个分类函数。
        double end = Ov(0.0);
        SplitCollarRelationClass endClass = Cls(1.0);
        // The relation's minimum is the negated largest overlap; in the example, −5 means 5 mm of
        // nominal engagement.
        double deepest = double.NegativeInfinity;
        foreach (double x in events)
        {
            deepest = Math.Max(deepest, Ov(x));
        }
        SplitCollarRelationClass worst = SplitCollarRelationClass.Sep;
        foreach (SplitCollarRelationClass c in runs.Select(q => q.Class).Append(endClass))
        {
            if (Strength(c) > Strength(worst))
            {
                worst = c;
            }
        }
        // The coverage at the end uses the same thresholds as Cls, and the engagement reports the
        // overlap and the gap clamped at zero.
        SplitCollarThreadCoverage coverage = end > 1e-6
            ? (end >= mn - 1e-6 ? SplitCollarThreadCoverage.Full : SplitCollarThreadCoverage.Partial)
            : (end >= -1e-6 ? SplitCollarThreadCoverage.Touch : SplitCollarThreadCoverage.None);
        return new SplitCollarPathRelation(
            g.Nut.Name,
            g.Shank.Name,
            SplitCollarRelationKind.Thread,
            worst,
            endClass,
            -deepest,
            runs,
            "名义结合区：按杆与螺母的有限 Y 区间逐段求重叠／间隔（终点 s＝1 用同一函数）；螺母等效孔径＝ds 的简化包络，不代表有效牙长、牙距配套或实际旋合；工具操作未评估")
        {
            Thread = new SplitCollarThreadEngagement(Math.Max(0.0, end), coverage, Math.Max(0.0, -end)),
        };
    }

    /// <summary>
    /// Combines a step's relations into one row: the travel worst, the worst at the end, who holds
    /// each class, and whether the step is unresolved or incomplete.
    /// </summary>
    private static SplitCollarPathRow Finish(
        SplitCollarPathStep st,
        List<SplitCollarPathRelation> rels,
        SplitCollarPathObjects objs,
        SplitCollarChain chain)
    {
        SplitCollarRelationClass worst = SplitCollarRelationClass.Sep;
        Dictionary<SplitCollarRelationClass, List<string>> who =
            new Dictionary<SplitCollarRelationClass, List<string>>();
        bool unres = false;
        foreach (SplitCollarPathRelation r in rels)
        {
            // Relations flagged Allowed count as Sep toward the row's worst class, but they are
            // still listed in Who under their own class.
            worst = SplitCollarRelationClasses.Worse(worst, r.Allowed ? SplitCollarRelationClass.Sep : r.Worst);
            if (!who.TryGetValue(r.Worst, out List<string>? list))
            {
                list = new List<string>();
                who[r.Worst] = list;
            }
            list.Add(r.Pair);
            unres |= r.Worst == SplitCollarRelationClass.Unres;
        }
        // Only axial steps can be incomplete, and only when the plan recorded that the shaft does
        // not cover the collar width.
        bool incomplete = st.Kind == SplitCollarPathStepKind.Axial && !st.Cover;
        SplitCollarRelationClass endWorst = SplitCollarRelationClass.Sep;
        foreach (SplitCollarPathRelation r in rels)
        {
            // Thread relations, and bearing relations that end in touch, are treated as Sep for
            // the end-state worst class, so a seated nut or a head resting on its lug is not
            // reported as a fault.
            bool alsoThread = r.Kind == SplitCollarRelationKind.Thread
                || (r.End == SplitCollarRelationClass.Touch && r.Kind == SplitCollarRelationKind.Bear);
            endWorst = SplitCollarRelationClasses.Worse(endWorst, alsoThread ? SplitCollarRelationClass.Sep : r.End);
        }
        // 路径图：该句与活动对象相关的已分类关系都保留，不忽略合法连接或完整性不足。
        SplitCollarPathRow row = new SplitCollarPathRow
        {
            Step = st,
            Relations = rels,
            Worst = worst,
            EndWorst = endWorst,
            Coverage = 1.0,
            Unresolved = unres,
            Incomplete = incomplete,
            Why = incomplete ? "目标有限轴不覆盖所需环宽（" + CoverageText(chain) + "）：声明的装入目标不完整" : null,
            Objects = objs,
            MethodText = st.Kind == SplitCollarPathStepKind.Half || st.Kind == SplitCollarPathStepKind.Axial
                ? "同轴／平行面解析＋凸体平移全程解析"
                : "凸体平移全程解析（三分法＋二分区间）＋同轴解析",
        };
        // Who is exposed as read-only lists so Signals can name the pairs grouped under Unres.
        row.Who = who.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value);
        return row;
    }

    /// <summary>轴段相对环宽的覆盖情况，给不完整轴段写清原因。</summary>
    public static string CoverageText(SplitCollarChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        SplitCollarShaftChain sh = c.Shaft;
        // Non-finite or non-positive shaft dimensions stop the text early, before any overlap is
        // compared.
        if (!double.IsFinite(sh.Ds) || !double.IsFinite(sh.Length) || !double.IsFinite(sh.Z0)
            || sh.Ds <= 0.0 || sh.Length <= 0.0)
        {
            return "轴尺寸非有限：未确认";
        }
        double ov = c.ShaftOverlap;
        double s1 = sh.Z1;
        // Without overlap the gap is whichever of Z0−W (shaft beyond the collar) and −Z1 (shaft
        // before it) is positive. For example, W=10 and Z0=12 give 2 mm.
        double gap = ov > 0.0 ? 0.0 : Math.Max(sh.Z0 - c.W, -s1);
        // Contact at the end faces only is reported when the overlap is exactly zero and the gap
        // is within 1e-6.
        bool closed = ov == 0.0 && Math.Abs(gap) <= 1e-6;
        if (ov >= c.W - 1e-6)
        {
            return "覆盖全部环宽（轴段 Z " + SplitCollarConvex.Fmt(sh.Z0, 3) + "…" + SplitCollarConvex.Fmt(s1, 3)
                + " 包含 [0, " + SplitCollarConvex.Fmt(c.W, 3) + "]）";
        }
        if (ov > 1e-6)
        {
            return "部分覆盖：重叠 " + SplitCollarConvex.Fmt(ov, 4) + " / 环宽 " + SplitCollarConvex.Fmt(c.W, 3);
        }
        if (!closed)
        {
            return "与环体沿 Z 相隔 " + SplitCollarConvex.Fmt(gap, 4) + " mm，重叠 0";
        }
        return "只有端面位置接触，重叠 0（不能称已穿入或已夹持）";
    }

    /// <summary>
    /// Lists at most two relations whose worst class is k, each with its runs of that class as
    /// percentages of travel; a run from 0.143 to 1.0 reads 14.3％～100.0％.
    /// </summary>
    private static string Intervals(SplitCollarPathRow r, SplitCollarRelationClass k)
    {
        return string.Join("；", r.Relations.Where(x => x.Worst == k).Take(2).Select(x =>
            x.Pair + " " + string.Join("、", x.Runs.Where(q => q.Class == k)
                .Select(q => SplitCollarConvex.Fmt(q.From * 100.0, 1) + "％～" + SplitCollarConvex.Fmt(q.To * 100.0, 1) + "％"))));
    }
}
