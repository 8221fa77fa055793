/*
 * Builds up to four quick-fix suggestions for one validation issue of a planter model. It sets up
 * fixed-value candidates directly, or uses seek to step a single parameter until a re-evaluation
 * no longer reports the issue. Every candidate is then run again through Validate against the
 * original parameter values. A suggestion is kept only if it clears the issue and adds no issue
 * code that was not already there. Evaluations go through PlanterEvaluator.EvaluateCached with the
 * optional device and the cancellation token, which is checked on every seek step and every
 * validated candidate.
 */
using System.Collections.Concurrent;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>花盆应用的“一键修复”候选：针对当前第 <paramref name="index"/> 条问题，
/// 给出 ≤4 组参数调整，每组重新校验；只返回“消除该问题且不引入新问题”的组，
/// 无剩余问题者在前，其余按候选顺序。</summary>
public static class PlanterFixes
{
    /// <summary>候选数上限（契约）。</summary>
    public const int Maximum = 4;

    /// <summary>按 1/<paramref name="s"/> 的粒度向下取整。</summary>
    static double Dn(double v, double s = 10) => Math.Floor(v * s + 1e-9) / s;

    /// <summary>
    /// Formats a number with two decimals for the fix text arguments.
    /// </summary>
    static string F(double v) => PlanterParameterResolver.R(v, 2);

    /// <summary>计算候选修复。<paramref name="device"/> 供评估缓存使用，可为空。</summary>
    public static IReadOnlyList<PlanterFix> For(
        IReadOnlyDictionary<string, TemplateParameterValue> values, PlanterModel model, int index,
        PlanterDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        // An index outside the issue list gives an empty list, not an exception.
        if (index < 0 || index >= model.Issues.Count) return [];
        TemplateValidationIssue issue = model.Issues[index];

        List<(string titleCode, string[] args, Dictionary<string, TemplateParameterValue> set)> list = [];
        // Issue codes present before any change; a candidate that brings in a code outside this
        // set is rejected.
        HashSet<string> before = model.Issues.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        // The shape on the evaluated pot wins, and the raw parameter values are read only when Pot
        // is null.
        bool round = model.Pot?.Round ?? PlanterParameterResolver.IsRound(values);
        bool square = model.Pot?.Square ?? PlanterParameterResolver.IsSquare(values);
        bool radial = PlanterParameterResolver.RingArray(values);
        bool grid = PlanterParameterResolver.GridArray(values);

        // 登记一组候选：标题代码、文案参数与要覆写的字段。
        void C(string code, string[] args, params (string Key, TemplateParameterValue V)[] set)
            => list.Add((code, args, set.ToDictionary(p => p.Key, p => p.V, StringComparer.Ordinal)));

        // Reads the current numeric value of a parameter from the unchanged input values.
        double N(string key) => PlanterParameterResolver.N(values, key);

        PlanterModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> v)
            => PlanterEvaluator.EvaluateCached(v, device, token);

        // seek(key,dir,limit[,step][,label])：每次改动 dir·step，直到该问题消失且不引入新问题；越出取值范围即停。
        void seek(string key, int dir, int limit, double step = 1, string? label = null)
        {
            (double min, double max) = PlanterTemplateDefinition.FieldRange(key);
            // Each step starts from the original value and changes only this one key; earlier seek
            // results are never combined.
            double v = N(key);
            for (int i = 0; i < limit; i++)
            {
                token.ThrowIfCancellationRequested();
                // Rounding to six decimals stops drift building up with fractional steps such as
                // 0.5.
                v = Math.Round(v + dir * step, 6);
                // Leaving the field range ends the search, so at most limit evaluations run and
                // possibly fewer.
                if (v < min - 1e-9 || v > max + 1e-9) return;
                var m = Evaluate(PlanterParameterResolver.Apply(values,
                    new Dictionary<string, TemplateParameterValue> { [key] = ToValue(key, v) }));
                // The first step that clears the issue code and adds no new code is registered,
                // and the search stops there.
                if (m.Issues.Any(x => x.Code == issue.Code)) continue;
                if (m.Issues.Any(x => !before.Contains(x.Code))) continue;
                C($"Fix.seek", new[] { label ?? PlanterParameterResolver.Label(key), F(v) }, (key, ToValue(key, v)));
                return;
            }
        }

        // Issue codes with no case here add no candidates, so the result is empty.
        switch (issue.Code)
        {
        case "C-PLN-CONE-INVERSE":
            // Two alternatives: set the top diameter to equal the bottom one, or the reverse.
            C("Fix.C-PLN-CONE-INVERSE", [F(N("p.Db"))], ("p.Dt", ToValue("p.Dt", N("p.Db"))));
            C("Fix.C-PLN-CONE-INVERSE.2", [F(N("p.Dt"))], ("p.Db", ToValue("p.Db", N("p.Dt"))));
            break;
        case "C-PLN-INNER-RADIUS":
        {
            // Half of the smaller of p.L and p.W, floored to 0.01; for L=80 and W=55.5 this gives
            // 27.75.
            double qr = Dn(Math.Min(N("p.L"), N("p.W")) / 2, 100);
            C("Fix.C-PLN-INNER-RADIUS", [F(qr)], ("p.R", ToValue("p.R", qr)));
            break;
        }
        case "C-PLN-CHAMFER-HIGH":
        case "C-PLN-CHAMFER-BIG":
        {
            // Chamfer limited to half of f.a, half of f.b and to f.e, floored to 0.1; for a=9,
            // b=12, e=6 this gives 4.5.
            double qc = Dn(Math.Min(Math.Min(N("f.a") / 2, N("f.b") / 2), N("f.e")));
            C("Fix.C-PLN-CHAMFER", [PlanterParameterResolver.R(qc, 1)],
                ("f.c", ToValue("f.c", qc)));
            C("Fix.C-PLN-CHAMFER.2", [], ("f.c", ToValue("f.c", 0)));   // 直接取消倒角
            break;
        }
        case "C-PLN-FOOT-CENTER":
        case "C-PLN-FOOT-OUT":
        case "C-PLN-FOOT-EDGE":
            // Several seeks can each add a candidate; Validate later orders them and trims to
            // Maximum.
            seek("f.in", 1, 60); seek("f.a", -1, 20);
            if (issue.Code == "C-PLN-FOOT-CENTER") seek("f.in", -1, 60);
            break;
        case "C-PLN-FOOT-OVERLAP":
            if (round) seek("f.n", -1, 6);
            seek("f.in", -1, 60); seek("f.a", -1, 20); seek("f.b", -1, 20);
            break;
        case "C-PLN-HOLE-OVERLAP":
        case "C-PLN-HOLE-TOUCH":
            // Ring parameters are tried only for a round pot with a ring array, and grid pitches
            // only for a square pot with a grid array; the hole diameter is always tried.
            if (round && radial) { seek("d.Rr", 1, 60); seek("d.N", -1, 23); }
            if (square && grid) { seek("d.px", 1, 60); seek("d.py", 1, 60); }
            seek("d.dh", -1, 40, 0.5);
            break;
        case "C-PLN-HOLE-EDGE":
            if (round && radial) seek("d.Rr", -1, 60);
            if (square && grid) { seek("d.px", -1, 60); seek("d.py", -1, 60); }
            seek("d.dh", -1, 40, 0.5);
            break;
        case "C-PLN-HOLE-FOOT":
            if (round && radial)
            { 
                seek("d.a0", 1, 90, 1, PlanterParameterResolver.Label("d.a0"));
                seek("d.Rr", -1, 60);
            }
            if (square && grid) { seek("d.px", -1, 60); seek("d.py", -1, 60); }
            seek("f.in", -1, 60);
            if (round) seek("f.a0", 1, 90, 1, PlanterParameterResolver.Label("f.a0"));
            break;
        case "C-PLN-TRAY-NONE":
        case "C-PLN-FIT-NEG":
            // Sets a fixed fit gap of 1.2.
            C("Fix.C-PLN-FIT-NEG", [], ("t.g", ToValue("t.g", 1.2)));
            break;
        case "C-PLN-TRAY-RADIUS":
        {
            double qtr = Dn(Math.Min(N("t.L"), N("t.W")) / 2, 10);
            C("Fix.C-PLN-TRAY-RADIUS", [F(qtr)], ("t.R", ToValue("t.R", qtr)));
            break;
        }
        case "C-PLN-OUTLET-SEALED":
            C("Fix.C-PLN-OUTLET-SEALED", [], ("f.e", ToValue("f.e", 4)));
            C("Fix.C-PLN-OUTLET-SEALED.2", [], ("d.on", new TemplateBooleanValue(false)));
            break;
        case "C-PLN-WATER-OVER":
        {
            C("Fix.C-PLN-WATER-OVER", [F(N("t.Ht"))], ("w.h", ToValue("w.h", N("t.Ht"))));
            // Water height rounded up to a whole number for the tray height, and the 1e-9 keeps an
            // exact 30 from becoming 31. It is offered only if it does not exceed the maximum of
            // the t.Ht range.
            double qwo = Math.Ceiling(N("w.h") - 1e-9);
            if (qwo <= PlanterTemplateDefinition.FieldRange("t.Ht").Item2)
                C("Fix.C-PLN-WATER-OVER.2", [PlanterParameterResolver.R(qwo, 0)],
                    ("t.Ht", ToValue("t.Ht", qwo)));
            C("Fix.C-PLN-WATER-OVER.3", [], ("w.use", new TemplateBooleanValue(false)));
            break;
        }
        case "C-PLN-REF-RADIUS":
        case "C-PLN-REF-FIT":
            // A rounded-rectangle tray grows its length or width or shrinks its corner radius;
            // other trays grow the diameter.
            if (PlanterParameterResolver.TrayRoundedRect(values))
            {
                seek("t.L", 1, 120);
                seek("t.W", 1, 120);
                seek("t.R", -1, 60, 0.5);
            }
            else
                seek("t.D", 1, 120);
            C("Fix.C-PLN-REF", [], ("r.use", new TemplateBooleanValue(false)));
            break;
        }

        // Candidates registered by seek are checked again here together with the fixed ones.
        return Validate(values, model, issue, list, (v) => Evaluate(v), token);
    }

    /// <summary>逐个校验候选：应用覆写后重新评估，只保留消除该问题且不引入新问题的候选；
    /// 无剩余问题者在前，其余按候选顺序，至多 <see cref="Maximum"/> 条。</summary>
    static List<PlanterFix> Validate(
        IReadOnlyDictionary<string, TemplateParameterValue> values, PlanterModel model, TemplateValidationIssue issue,
        List<(string titleCode, string[] args, Dictionary<string, TemplateParameterValue> set)> candidates,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, PlanterModel> eval, CancellationToken token)
    {
        HashSet<string> before = model.Issues.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        // Warning codes already present, so only newly appearing warnings are reported with a fix.
        HashSet<string> warnBefore = model.Notes.Where(n => n.Level == "warn").Select(n => n.Code).ToHashSet(StringComparer.Ordinal);
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<(PlanterFix Result, int Rank)> R = [];

        for (int n = 0; n < candidates.Count; n++)
        {
            token.ThrowIfCancellationRequested();
            (string titleCode, string[] args, Dictionary<string, TemplateParameterValue> set) = candidates[n];
            if (set.Values.Any(v => v is TemplateNumberValue { Value: double.NaN or double.PositiveInfinity or double.NegativeInfinity }))
                continue;                                                // NaN/Inf 不是修复目标
            // The key=value signature, sorted by key, drops candidates that write the same
            // overrides, such as two that both set f.c to 0.
            string sig = string.Join(";", set.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
            if (!seen.Add(sig)) continue;
            PlanterModel m = eval(PlanterParameterResolver.Apply(values, set));
            // For C-PLN-RANGE the issue counts as fixed once it no longer appears for the same
            // parameter, and other codes must disappear completely.
            bool isFixed = !m.Issues.Any(x => x.Code == issue.Code
                                             && (x.ParameterId == issue.ParameterId
                                                 || issue.Code != "C-PLN-RANGE"));
            List<TemplateValidationIssue> drop = m.Issues.Where(x => !before.Contains(x.Code)).ToList();
            if (!isFixed || drop.Count > 0) continue;
            PlanterNote[] newWarns = m.Notes.Where(n => n.Level == "warn" && !warnBefore.Contains(n.Code))
                                         .DistinctBy(n => n.Code).Take(2).ToArray();
            R.Add((new PlanterFix(issue.Code, issue.ParameterId, titleCode, args, PlanterParameterResolver.Phrase(titleCode, args), set,
                                m.Issues.Count, [.. newWarns.Select(n => n.Code)], [.. newWarns.Select(n => n.Message.Split('：')[0])]), n));
        }
        // Candidates that leave no issues come first, the rest follow in candidate order, so
        // candidate B with 0 remaining goes before A with 2.
        return R.OrderBy(x => x.Result.RemainingCount > 0 ? 1 : 0).ThenBy(x => x.Rank).Select(x => x.Result).Take(Maximum).ToList();
    }

    /// <summary>整数参数取整为整数值，其余为数值。</summary>
    internal static TemplateParameterValue ToValue(string key, double v)
        => PlanterTemplateDefinition.IsInteger(key) ? new TemplateIntegerValue((int)Math.Round(v)) : new TemplateNumberValue(v);
}
