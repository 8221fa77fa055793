/*
 * Turns a failed bushing diagnostic into up to three parameter changes, each checked against a
 * full re-evaluation before it is offered. Candidates switches on the issue code and reads the
 * evaluated chain to compute new values, rounded to hundredths or whole numbers. For then drops
 * empty, duplicate or non-finite sets and sends each remaining set through Verify. Verify applies
 * the set with Apply, evaluates again without storing, and compares the new errors, the matching
 * issue and the envelope with the evaluation before. All user-facing text comes from Phrases
 * through T.
 */
using System.Globalization;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

/// 把失败诊断变成下一次完整组合的候选参数改动，再用完整求值复核每个候选。
public static class BushingFixes
{
    /// 单边加厚余量
    public const double WallFixMargin = 0.02;
    /// 取整时的舍入保护
    public const double RoundingGuard = 1e-6;
    /// <summary>
    /// Scale for two-decimal rounding in Ceil2 and Floor2; it also serves as the engineering size
    /// cap used for sizeOver and memberOver.
    /// </summary>
    public const double Hundredths = 100;
    public const double Tenths = 10;
    /// <summary>
    /// A bore-reduction candidate is offered only if the resulting hole, D0 plus the new delta,
    /// stays above this diameter.
    /// </summary>
    public const double MinBoreForFix = 0.5;
    public const double ClearanceFix = 0.2;
    /// <summary>
    /// Extra amount taken off a chamfer so that the straight bore section ends up slightly longer
    /// than SleeveKeep, not exactly equal to it.
    /// </summary>
    public const double StraightFixMargin = 0.01;

    /// 减薄法兰时保留的套筒长度
    public const double SleeveKeep = 1.0;
    /// 加长总长时在法兰厚度上增加的长度
    public const double SleeveGrow = 2.0;
    /// <summary>
    /// Tolerance for treating two envelope sizes, or the mount radius against the flange radius, as
    /// equal.
    /// </summary>
    public const double EnvelopeChangeEps = 1e-9;
    /// <summary>
    /// For stops collecting verified candidates once this many are found, even if more candidates
    /// remain.
    /// </summary>
    public const int MaxFixes = 3;

    /// <summary>
    /// Returns the first phrase whose key matches and formats it with invariant culture. A missing
    /// key throws from First. With no arguments the text is returned unformatted, so braces in it
    /// are not interpreted.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        var t = Phrases.First(p => p.Item1 == key).Item2;
        return args.Length == 0 ? t : string.Format(CultureInfo.InvariantCulture, t, args);
    }

    /// <summary>
    /// The guard absorbs binary noise before rounding: Ceil2(3.0400000001) gives 304.00000001 −
    /// 1e-6, which rounds up to 304, so the result is 3.04 rather than 3.05. Likewise
    /// Floor2(2.99999999999) gives 3.00, not 2.99.
    /// </summary>
    public static double Ceil2(double v) => Math.Ceiling(v * Hundredths - RoundingGuard) / Hundredths;
    public static double Floor2(double v) => Math.Floor(v * Hundredths + RoundingGuard) / Hundredths;

    /// 先完整求值，再给出已复核的候选动作。
    public static IReadOnlyList<BushingFix> For(BushingInputs inputs, BushingIssue issue)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        return For(BushingEvaluator.Evaluate(inputs), issue);
    }

    /// <summary>
    /// Candidates are handled in the order Candidates produces them, so the first verified ones win
    /// the limited slots.
    /// </summary>
    public static IReadOnlyList<BushingFix> For(BushingEvaluation before, BushingIssue issue)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(issue);
        var found = new List<BushingFix>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var cand in Candidates(before, issue))
        {
            // Sets are deduplicated by their rendered key=value text. Two cases that propose the
            // same change therefore yield only one fix.
            if (cand.Set.Count == 0 || !seen.Add(SetKey(cand))) continue;
            // A NaN or infinite number, for example from a non-finite chain dimension, is dropped
            // before any evaluation is run.
            if (cand.Set.Values.Any(v => v is TemplateNumberValue n && !double.IsFinite(n.Value))) continue;
            var check = Verify(before, issue, cand.Set);
            if (!check.Valid) continue;
            var verify = check.Text;
            // Each line shows the label, the old value and the new value. The old value falls back
            // to the raw input text when no typed value exists. A verify line and a fixed note
            // follow.
            found.Add(cand with
            {
                ManufacturingOk = check.ManufacturingOk,
                Solved = check.Solved,
                Eligibility = check.Eligibility,
                Rest = check.Rest,
                OutputGate = check.OutputGate.Select(i => i.Code).ToList(),
                Verify = verify,
                Lines = cand.Keys.Select(k =>
                        T("bsf.line",
                          BushingParameterResolver.Label(k),
                          Shown(before.Values.GetValueOrDefault(k),
                                before.Raw.GetValueOrDefault(k)),
                          Shown(cand.Set[k], null)))
                    .Concat([T("bsf.line.verify",
                               check.Solved + "；" + check.Eligibility),
                             T("bsf.line.note")])
                    .ToList()
            });
            if (found.Count == MaxFixes) break;
        }
        return found;
    }

    /// 按诊断代码列出候选参数改动
    public static IReadOnlyList<BushingFix> Candidates(BushingEvaluation before, BushingIssue issue)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(issue);
        var b = before.Chain;
        var o = new List<BushingFix>();
        // Target minimum radial material that wall-related candidates aim for; it is local to this
        // method.
        double margin = 1.22;
        switch (issue.Code)
        {
            case "wallThin":
                var w = BushingMechanics.WallMin(b);
                // If no thinnest-wall point can be found, no wallThin candidate is produced.
                if (w is not { } wp) break;
                var at = wp.At;
                // Amount by which the inner radius at the thinnest point exceeds the nominal hole
                // radius Rh; it is also subtracted when shrinking the bore.
                var shortfall = at.Rin - b.Rh;
                if (issue.Field is "bore.chamferStart" or "bore.chamferEnd")
                {
                    var k = issue.Field;
                    var cur = before.Spec.Number(k);
                    // The chamfer is reduced by the missing wall (margin − W). With cur 0.5 and W
                    // 1.0 this gives Floor2(0.5 − 0.22) = 0.28, clamped at zero.
                    var to = Math.Max(0, Floor2(cur - (margin - w.W)));
                    Add(T("bsf.wall.chamfer",
                          BushingParameterResolver.Label(k),
                          F(cur, 3), F(to, 2)),
                        new (string, object)[] { (k, to) });
                }
                // The outer diameter is set so that the outer radius is the inner radius plus
                // margin. Rin 5 gives Ceil2(12.44) = 12.44.
                var outerUp = Ceil2(2 * (at.Rin + margin));
                Add(T("bsf.outer.up", F(b.D, 3), F(outerUp, 2)),
                    new (string, object)[] { ("body.outerDiameter", outerUp) });
                // A new diameter delta that leaves margin between the outer radius and the reduced
                // bore. Rout 6, shortfall 0.2 and D0 9 give Floor2(9.16 − 9) = 0.16.
                var dbDown = Floor2(2 * (at.Rout - margin - shortfall) - b.D0);
                if (b.D0 + dbDown > MinBoreForFix)
                    Add(T("bsf.wall.bore", F(b.DeltaD, 3),
                              F(dbDown, 2), F(b.Dh, 3),
                              F(b.D0 + dbDown, 3)),
                        new (string, object)[] { ("bore.diameterDelta", dbDown) });
                break;
            case "noWall":
                // Same wall target, measured from the final hole diameter Dh on both sides.
                var need = Ceil2(b.Dh + 2 * margin);
                Add(T("bsf.outer.up", F(b.D, 3), F(need, 2)),
                    new (string, object)[] { ("body.outerDiameter", need) });
                break;
            case "dhNonPos":
                Add(T("bsf.dh"),
                    new (string, object)[] { ("bore.diameterDelta", 0.2) });
                break;
            case "sleeveNone":
                // Rounds down to tenths and keeps at least 1.2. L 5.37 gives floor(43.7)/10 = 4.3,
                // which leaves a 1.07 sleeve.
                var fl = Math.Max(1.2, Math.Floor((b.L - SleeveKeep) * Tenths) / Tenths);
                Add(T("bsf.sleeve.tf", F(b.Tf, 3), F(fl, 2),
                          F(b.L - fl, 2)),
                    new (string, object)[] { ("flange.thickness", fl) });
                // The alternative keeps the flange thickness and raises the total length to the
                // next whole number: Tf 3.4 gives L = 6.
                var up = Math.Ceiling(b.Tf + SleeveGrow);
                Add(T("bsf.sleeve.L", F(b.L, 3),
                          BushingParameterResolver.JsNumber(up),
                          F(up - b.Tf, 2)),
                    new (string, object)[] { ("body.totalLength", up) });
                break;
            case "flangeThin":
                Add(T("bsf.flangeThin", F(1.2, 2), F(b.L - 1.2, 2)),
                    new (string, object)[] { ("flange.thickness", 1.2) });
                break;
            case "flangeNone":
            case "flangeNarrow":
                // The flange needs 0.8 per side beyond D, rounded up to a whole number. D 10.3
                // gives Df 12, an overhang of 0.85.
                var needDf = Math.Ceiling(b.D + 1.6);
                Add(T("bsf.flange.Df", F(b.Df, 3),
                          BushingParameterResolver.JsNumber(needDf),
                          F((needDf - b.D) / 2, 2)),
                    new (string, object)[] { ("flange.outerDiameter", needDf) });
                // The alternative shrinks the sleeve instead, but only while it stays larger than
                // the hole Dh.
                var downD = Floor2(b.Df - 1.6);
                if (downD > b.Dh)
                    Add(T("bsf.flange.D", F(b.D, 3), F(downD, 2)),
                        new (string, object)[] { ("body.outerDiameter", downD) });
                break;
            case "chamferSum":
            case "straightShort":
                // The larger chamfer is reduced, with ties going to the start side. Its new size
                // leaves SleeveKeep plus StraightFixMargin after the other chamfer: L 4 and other
                // 0.5 give 2.49.
                var side = b.ChamferA >= b.ChamferB ? "bore.chamferStart" : "bore.chamferEnd";
                var cw = side == "bore.chamferStart" ? b.ChamferB : b.ChamferA;
                var to2 = Math.Max(0, Floor2(b.L - SleeveKeep - cw - StraightFixMargin));
                Add(T("bsf.straight",
                          BushingParameterResolver.Label(side), F(to2, 2), F(SleeveKeep, 2)),
                    new (string, object)[] { (side, to2) });
                break;
            case "sizeOver":
            case "memberOver":
                var cap = EngineeringSizeLimit;
                // Axis 2 is the length direction. Otherwise the flange diameter is capped when
                // IsS02 is set, and the body diameter when it is not.
                if (issue.Axis == 2)
                    Add(T("bsf.size.L",
                              BushingParameterResolver.JsNumber(cap)),
                        new (string, object)[] { ("body.totalLength", cap) });
                else if (b.IsS02)
                    Add(T("bsf.size.Df",
                              BushingParameterResolver.JsNumber(cap)),
                        new (string, object)[] { ("flange.outerDiameter", cap) });
                else
                    Add(T("bsf.size.D",
                              BushingParameterResolver.JsNumber(cap)),
                        new (string, object)[] { ("body.outerDiameter", cap) });
                break;
            case "poseOver":
                // Make turns the string "up" into an enum value when the parameter definition
                // declares output.pose as an enum.
                Add(T("bsf.pose"),
                    new (string, object)[] { ("output.pose", "up") });
                break;
            case "fitInterf":
            case "pressUnsupported":
                if (!b.Shaft.On || !double.IsFinite(b.Shaft.Ds)) break;
                // Sizes the delta so the hole clears the shaft by 0.2. Ds 10 and D0 9.8 give 0.4,
                // a hole of 10.2. There is no candidate without an active shaft that has a finite
                // diameter.
                var dbUp = Ceil2(b.Shaft.Ds + 0.2 - b.D0);
                Add(T("bsf.fit.dD",
                          F(dbUp, 2),
                          F(b.D0 + dbUp, 3)),
                    new (string, object)[] { ("bore.diameterDelta", dbUp) });
                break;
            case "mountInterf":
            case "pathHit":
                // mountInterf always targets the mount. pathHit targets the mount only when its
                // target says so; otherwise it targets the shaft.
                if (issue.Code == "mountInterf" || issue.Target == "mount")
                {
                    if (!b.Mount.On || !double.IsFinite(b.Mount.Db)) break;
                    // The body outer diameter is set 0.2 below the mount bore Db, rounded down.
                    var dbd = Floor2(b.Mount.Db - 0.2);
                    Add(T("bsf.mount.D", F(dbd, 2)),
                        new (string, object)[] { ("body.outerDiameter", dbd) });
                }
                else
                {
                    if (!b.Shaft.On || !double.IsFinite(b.Shaft.Ds)) break;
                    var dbp = Ceil2(b.Shaft.Ds + 0.2 - b.D0);
                    Add(T("bsf.path.dD", F(dbp, 2)),
                        new (string, object)[] { ("bore.diameterDelta", dbp) });
                }
                break;
            case "stopNoRing":
                // Only offered when the mount bore reaches or exceeds the flange radius, so the
                // flange cannot rest on the mount.
                if (b.IsS02 && b.Mount.On && b.Mount.Db / 2 >= b.Rf - EnvelopeChangeEps)
                {
                    // Widens the flange to 0.8 per side beyond the mount bore, rounded up to a
                    // whole number.
                    var dfStop = Math.Ceiling(b.Mount.Db + 1.6);
                    Add(T("bsf.stop.Df",
                              BushingParameterResolver.JsNumber(dfStop)),
                        new (string, object)[] { ("flange.outerDiameter", dfStop) });
                }
                break;
            case "planNoRef":
            case "mountNA":
                Add(T("bsf.plan"),
                    new (string, object)[] { ("plan.mode", "bushing") });
                break;
        }
        // Issue codes not listed above yield an empty list, so For returns no fixes for them.
        return o;

        void Add(string label, (string Key, object Value)[] set) => o.Add(Make(label, set));
        string F(double v, int digits) => BushingParameterResolver.R(v, digits);
    }

    /// 把候选值应用到输入后完整求值，给出原问题是否消失与剩余阻止项。
    public static BushingFixCheck Verify(BushingEvaluation before, BushingIssue issue,
        IReadOnlyDictionary<string, TemplateParameterValue> set)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(issue);
        ArgumentNullException.ThrowIfNull(set);
        var beforeErrors = new HashSet<string>(
            before.Errors.Select(i => i.Code + "|" + i.Field), StringComparer.Ordinal);
        // Store is turned off so the trial evaluation does not persist anything.
        var after = BushingEvaluator.Evaluate(Apply(before.Inputs, set) with { Store = false });
        var rest = after.Errors.ToList();
        // The issue counts as gone when no issue at the same level has the same code, field and
        // target. A null field or target matches an empty one.
        var gone = !after.Issues.Any(i => i.Level == issue.Level && Same(i));
        // New errors are those whose code and field pair did not exist before; the target is not
        // part of this key.
        var fresh = rest.Where(i => !beforeErrors.Contains(i.Code + "|" + i.Field)).ToList();
        var gate = after.OutputGate;
        var sizeBefore = before.EnvelopeSize;
        var sizeAfter = after.EnvelopeSize;
        // Envelope text is added only when both sizes exist, have equal length, and at least one
        // component moved by more than EnvelopeChangeEps.
        var env = sizeBefore is not null && sizeAfter is not null && sizeBefore.Count == sizeAfter.Count
                  && sizeBefore.Zip(sizeAfter).Any(p => Math.Abs(p.First - p.Second) > EnvelopeChangeEps)
            ? "；" + T("bsf.env", Size(sizeBefore), Size(sizeAfter))
            : string.Empty;
        var rbWall = after.ReadbackVerdict?.Items.FirstOrDefault(i => i.Key == "wall");
        // Minimum wall text is added when the new evaluation has one. It includes the readback
        // value when the readback verdict has a wall item.
        var wall = after.Wall is { } wm
            ? "；" + (after.ReadbackVerdict is not null && rbWall is not null
                ? T("bsf.wall.rb", BushingParameterResolver.R(wm.W, 3),
                    BushingParameterResolver.R(rbWall.Measured, 4))
                : T("bsf.wall", BushingParameterResolver.R(wm.W, 3)))
            : string.Empty;
        // Switching to bushing-only planning is reported differently, because the issue is no
        // longer blocking rather than resolved.
        var solved = set.TryGetValue("plan.mode", out var plan) && plan is TemplateEnumValue { Value: "bushing" }
            ? T("bsf.solved.plan", issue.Tag)
            : T("bsf.solved", issue.Code == "wallThin" ? T("bsf.solved.wall") : T("bsf.solved.tag", issue.Tag));
        // Remaining errors take precedence over output-gate entries. Envelope and wall notes are
        // appended to whichever message is chosen.
        var eligibility = rest.Count > 0
            ? T("bsf.elig.rest", rest.Count)
            : gate.Count > 0
                ? T("bsf.elig.gate", string.Join("、", gate.Select(GateTag)))
                : T("bsf.elig.ok");
        return new BushingFixCheck(gone, fresh, rest.Count, gate, solved, eligibility + env + wall, after);

        bool Same(BushingIssue i) =>
            i.Code == issue.Code
            && (i.Field ?? "") == (issue.Field ?? "")
            && (i.Target ?? "") == (issue.Target ?? "");

        // The rbWallUnk gate shows the measured readback thickness, or "—" when there is no wall
        // readback item, against 1.2.
        string GateTag(BushingIssue i) => i.Code != "rbWallUnk"
            ? T("bsf.elig.gateTag", i.Tag)
            : T("bsf.elig.rbWall",
                rbWall is null ? "—" : BushingParameterResolver.R(rbWall.Measured, 4),
                BushingParameterResolver.R(1.2, 2));
    }

    private const double EngineeringSizeLimit = Hundredths;

    private static BushingFix Make(string label, (string Key, object Value)[] set)
    {
        var map = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        foreach (var (key, value) in set)
        {
            // Adding 0 turns −0.0 into +0.0, so the value renders and deduplicates like zero. A
            // string becomes an enum only for enum-kind parameters. Any other value type throws.
            map[key] = value switch
            {
                double d => new TemplateNumberValue(d + 0),
                string text when BushingTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == key)?.Kind == TemplateParameterKind.Enum => new TemplateEnumValue(text),
                string text => new TemplateTextValue(text),
                _ => throw new ArgumentException("候选值类型不支持：" + key, nameof(set))
            };
        }
        // Keys keeps the input order of the set. For and SetKey use it to list changes in that
        // order.
        return new BushingFix(label, map) { Keys = set.Select(p => p.Key).ToList() };
    }

    /// <summary>
    /// Keys are rendered in Keys order, so the same change always yields the same string.
    /// </summary>
    private static string SetKey(BushingFix fix) => string.Join(";",
        fix.Keys.Select(k => k + "=" + Shown(fix.Set[k], null)));

    /// <summary>
    /// A null or unrecognised value falls back to the raw text, then to an empty string.
    /// </summary>
    private static string Shown(TemplateParameterValue value, string raw) => value switch
    {
        TemplateNumberValue n => BushingParameterResolver.JsNumber(n.Value),
        TemplateEnumValue e => e.Value,
        TemplateTextValue t => t.Value,
        TemplateBooleanValue b => b.Value ? "true" : "false",
        TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
        _ => raw ?? ""
    };

    /// 把候选值写入输入：原始文本中被候选值覆盖的键被去掉，其余原样保留。
    public static BushingInputs Apply(BushingInputs inputs,
        IReadOnlyDictionary<string, TemplateParameterValue> set)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(set);
        // Raw entries for overridden keys are removed so that stale raw text no longer stands
        // beside the new typed value.
        var values = BushingParameterResolver.Apply(inputs.Values, set);
        var raw = inputs.Raw is null ? null
            : inputs.Raw.Where(p => !set.ContainsKey(p.Key))
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var result = inputs with { Values = values, Raw = raw };
        // 改输出姿态时清除姿态钩子，使新姿态生效。
        if (set.ContainsKey("output.pose") && inputs.Hooks?.Pose is not null)
            result = result with { Hooks = inputs.Hooks with { Pose = null } };
        return result;
    }

    /// <summary>
    /// Formats each envelope dimension to two decimals, joined by "×", for the bsf.env phrase.
    /// </summary>
    private static string Size(IReadOnlyList<double> v) => string.Join("×", v.Select(x => BushingParameterResolver.R(x, 2)));

    /// 候选文案；{0},{1},… 为格式参数。
    public static IReadOnlyList<(string Key, string Text)> Phrases { get; } = new[]
    {
        ("bsf.wall.chamfer", "减小该端倒角：{0} {1} → {2}"),
        ("bsf.outer.up", "增加外径：D {0} → {1}"),
        ("bsf.wall.bore", "减小最终孔径：ΔD {0} → {1}（Dh {2} → {3}）"),
        ("bsf.dh", "直径补偿改为 ＋0.20（Dh＝d0＋0.20）"),
        ("bsf.sleeve.tf", "减少法兰厚度：tf {0} → {1}（套筒段 Lb → {2}）"),
        ("bsf.sleeve.L", "增加总长：L {0} → {1}（套筒段 Lb → {2}；L 含法兰厚度）"),
        ("bsf.flangeThin", "法兰厚度改为 {0}（套筒段 Lb → {1}）"),
        ("bsf.flange.Df", "增加法兰外径：Df {0} → {1}（伸出 {2}）"),
        ("bsf.flange.D", "减小套筒外径：D {0} → {1}"),
        ("bsf.straight", "减小{0}：→ {1}（保留直孔段 ≥{2}）"),
        ("bsf.size.L", "总长改为 {0}（L 含法兰）"),
        ("bsf.size.Df", "法兰外径改为 {0}（法兰定界 X／Y）"),
        ("bsf.size.D", "外径改为 {0}（外径定界 X／Y）"),
        ("bsf.pose", "输出姿态改回推荐“轴线竖直”"),
        ("bsf.fit.dD", "直径补偿改为 {0}（Dh {1}，名义 Cd＝0.20；不修改轴的实测值）"),
        ("bsf.mount.D", "外径改为 {0}（Cb＝0.20；不修改孔座资料）"),
        ("bsf.path.dD", "直径补偿改为 {0}（名义 Cd＝0.20）"),
        ("bsf.stop.Df", "增加法兰外径：Df → {0}（随后重新计算接触）"),
        ("bsf.plan", "改为“仅设计轴套（安装未评估）”"),
        ("bsf.verify", "已按完整组合复核：{0}；{1}"),
        ("bsf.solved", "原问题消失（{0}）"),
        ("bsf.solved.tag", "{0}已解决"),
        ("bsf.solved.wall", "解析薄壁问题已解决"),
        ("bsf.solved.plan", "原问题不再阻止（显式改为“仅设计轴套”：{0}保留为“安装未评估”提示，不是安装通过）"),
        ("bsf.elig.rest", "仍有 {0} 项需另处理：还不能完成为合格结果"),
        ("bsf.elig.gate", "{0}，制造输出继续阻止（可以完成并保存，不能作为合格制造结果输出）"),
        ("bsf.elig.rbWall", "导出级最薄材料仍未确认（网格回读 {0} ＜ {1}）"),
        ("bsf.elig.gateTag", "{0}仍未确认"),
        ("bsf.elig.ok", "没有新的阻止项：完成与制造输出资格恢复"),
        ("bsf.env", "成品 {0} → {1}"),
        ("bsf.wall", "最小径向材料 {0}"),
        ("bsf.wall.rb", "最小径向材料 {0}（导出级 {1}）"),
        ("bsf.line", "{0}：{1} → {2}"),
        ("bsf.line.verify", "复核：{0}"),
        ("bsf.line.note", "确认后写入草稿（可撤销）；不改参考资料、实测值或检查阈值")
    };
}
