/*
 * Builds one-click fixes for a single cookie-cutter issue, each pairing a user-facing label with a
 * set of parameter values to apply. For evaluates the current inputs once. Candidates, with
 * LineThin for thin lines, then proposes value sets by switching on the issue code and reading
 * that evaluation. Valid re-evaluates the inputs with each proposal applied and keeps the
 * proposals that clear the issue without adding a new error code. Candidate order decides which
 * fixes survive the MaxCandidates cap, and the cancellation token is checked before each trial
 * evaluation.
 */
using TorviNia.Core;
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.CookieCutterParameterResolver;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>给一个问题出「一键修复」——给用户看的话 + 自动应用的一组参数。</summary>
public static class CookieCutterFixes
{
    /// <summary>一个问题最多给几条方案——再多是把决定推回给人。</summary>
    public const int MaxCandidates = 4;

    /// <summary>
    /// 出一个问题的修复方案，只留「用当前包络也不会错」的（<see cref="Valid"/>）。
    /// </summary>
    public static IReadOnlyList<CookieCutterFix> For(
        CookieCutterInputs inputs,
        CookieCutterIssue issue,
        CookieCutterDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(issue);
        // The baseline evaluation e0 serves both steps: Candidates reads its values, model and
        // material, and Valid uses its errors, envelope and items as the before state.
        var e0 = CookieCutterEvaluator.EvaluateCached(inputs, device, token);
        var cands = Candidates(e0, issue);
        return Valid(inputs, e0, issue, cands, device, token);
    }

    /// <summary>
    /// Proposals come out in a fixed order for each issue code. An unrecognised code yields an
    /// empty list, so For returns no fixes.
    /// </summary>
    private static List<Candidate> Candidates(CookieCutterEvaluation e0, CookieCutterIssue issue)
    {
        var v = e0.Values;
        var c = new List<Candidate>();
        var m = e0.Model;
        var mem = e0.Material;

        switch (issue.Code)
        {
            case "fitHit":
            case "fitPoss":
            case "notAligned":
                // The mv.sx/mv.sy reset is offered only when one of them is nonzero, since
                // otherwise it would change nothing. fitPoss also gets a separate mv.ex/mv.ey
                // reset.
                if (N(v, "mv.sx") != 0 || N(v, "mv.sy") != 0)
                    Set(CookieCutterParameterResolver.Phrase("fix.fitHit"), ("mv.sx", Num(0)), ("mv.sy", Num(0)));
                if (issue.Code == "fitPoss" && (N(v, "mv.ex") != 0 || N(v, "mv.ey") != 0))
                    Set(Join(("mv.ex", "0"), ("mv.ey", "0")), ("mv.ex", Num(0)), ("mv.ey", Num(0)));
                break;
            case "handleOut":
                if (m?.Pole is { } p)
                {
                    double fr = N(v, "k.rr");
                    if (fr > 0) Set(Join(("k.rr", "0")), ("k.rr", Num(0)));
                    // The pole radius minus a non-negative k.rr is doubled and floored to one
                    // decimal, e.g. radius 12.35 and k.rr 1.5 give 21.7. The current k.rr is used
                    // even though zeroing it is a separate candidate.
                    double margin = Math.Floor((p.Radius - Math.Max(0, fr)) * 2 * 10) / 10;
                    if (margin >= 10)
                        Set(CookieCutterParameterResolver.Phrase("fix.handleOut", R(margin, 1)), ("k.hd", Num(margin)));
                }
                break;
            case "patOut":
            case "patMargin":
                double scale = N(v, "i.sc");
                // Scales of 90%, 80% and 70% of i.sc are rounded to whole numbers away from zero,
                // e.g. 55 gives 50, 44 and 39. Small scales can round to the same value, and Valid
                // tries such repeats once.
                foreach (var f in new[] { 0.9, 0.8, 0.7 })
                    Set(CookieCutterParameterResolver.Phrase("fix.patFit", R(scale * f, 0)), ("i.sc", Num(Math.Round(scale * f, MidpointRounding.AwayFromZero))));
                if (N(v, "i.dx") != 0 || N(v, "i.dy") != 0)
                    Set(Join(("i.dx", "0"), ("i.dy", "0")), ("i.dx", Num(0)), ("i.dy", Num(0)));
                break;
            case "depthGoal":
                if (mem is not null && mem.D > 0)
                {
                    var r = mem;
                    // The target is material D minus ErrorD minus 0.5, rounded to one decimal and
                    // clamped to 0.5–2.5, e.g. D 3 and ErrorD 0.4 give 2.1, and D 5 and ErrorD 0.2
                    // give 2.5.
                    double wantK = Math.Max(0.5, Math.Min(2.5, Math.Round(r.D - r.ErrorD - 0.5, 1, MidpointRounding.AwayFromZero)));
                    Set(CookieCutterParameterResolver.Phrase("fix.depthGoal.d", R(wantK, 1)), ("k.d", Num(wantK)));
                }
                // Turning m.use off is offered whether or not a material depth is known.
                Set(CookieCutterParameterResolver.Phrase("fix.depthGoal.off"), ("m.use", Bool(false)));
                break;
            case "cutterLow":
                if (mem is not null && mem.D > 0)
                {
                    var rr = mem;
                    // The height is rounded up from D + ErrorD + c.hg + 1, e.g. 12 + 0.5 + 3 + 1 =
                    // 16.5 gives 17. It is not offered above 25.
                    double wantH = Math.Ceiling(rr.D + rr.ErrorD + N(v, "c.hg") + 1);
                    if (wantH <= 25) Set(CookieCutterParameterResolver.Phrase("fix.cutterLow", R(wantH, 0)), ("c.H", Num(wantH)));
                }
                Set(CookieCutterParameterResolver.Phrase("fix.depthGoal.off"), ("m.use", Bool(false)));
                break;
            case "baseSplit":
            case "baseNone":
                if (N(v, "k.c") > 0.2) Set(Join(("k.c", "0.2")), ("k.c", Num(0.2)));
                break;
            case "lineThin":
                LineThin(e0, issue, c);
                break;
            case "patThin":
                // k.w is set to the larger of its current value and 1.
                Set(Join(("k.w", R(Math.Max(N(v, "k.w"), 1), 2))), ("k.w", Num(Math.Max(N(v, "k.w"), 1))));
                break;
            case "edgeGrip":
                // c.hb becomes c.H minus c.hg at two decimals, e.g. 15 − 3.5 = 11.5.
                double wantHb = Math.Round(N(v, "c.H") - N(v, "c.hg"), 2, MidpointRounding.AwayFromZero);
                Set(CookieCutterParameterResolver.Phrase("fix.edgeGrip", R(wantHb, 2)), ("c.hb", Num(wantHb)));
                break;
            case "range":
                // Only a range issue on c.te gets a fix, which copies the current c.tw into c.te.
                if (issue.Field == "c.te")
                    Set(Join(("c.te", R(N(v, "c.tw"), 2))), ("c.te", Num(N(v, "c.tw"))));
                break;
            case "pathHit":
                // For sp.z, raising mv.zc and switching on m.Bauto are two independent candidates.
                // For ob.z, disabling ob.use is offered only when that flag is on, and it is read
                // as false when absent.
                if (issue.Field == "sp.z")
                {
                    if (N(v, "mv.zc") < N(v, "sp.z")) Set(Join(("mv.zc", R(N(v, "sp.z"), 3))), ("mv.zc", Num(N(v, "sp.z"))));
                    if (!CookieCutterParameterResolver.AutoB(v)) Set(Join(("m.Bauto", CookieCutterParameterResolver.Phrase("ev.yes"))), ("m.Bauto", Bool(true)));
                }
                if (issue.Field == "ob.z" && CookieCutterParameterResolver.Flag(v, "ob.use", false))
                    Set(Join(("ob.use", CookieCutterParameterResolver.Phrase("ev.no"))), ("ob.use", Bool(false)));
                break;
        }
        return c;

        // Set wraps the pairs in an ordinal dictionary with Ask false. A key repeated within one
        // call would make ToDictionary throw.
        void Set(string label, params (string Key, TemplateParameterValue Value)[] set)
            => c.Add(new(label, set.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal), false));

        // Each part of the label reads as field label, current shown value and target text, and
        // the parts are joined with the ideographic comma.
        string Join(params (string k, string v)[] parts)
            => string.Join("、", parts.Select(x => CookieCutterParameterResolver.Phrase("ev.change",
                CookieCutterTemplateDefinition.FieldLabel(x.k), Show(v, x.k), x.v)));

        static TemplateParameterValue Num(double x) => new TemplateNumberValue(x);
        static TemplateParameterValue Bool(bool x) => new TemplateBooleanValue(x);
    }

    /// <summary>
    /// 「线太细」有两条修法：把这一条加粗到 0.8，或（全局线宽够 0.8 时）让它跟回全局线宽。两条都要追问。
    /// </summary>
    private static void LineThin(CookieCutterEvaluation e0, CookieCutterIssue issue, List<Candidate> c)
    {
        var items = e0.Spec.Inner.Items;
        var it = items.FirstOrDefault(x => x.Id == issue.Subject);
        // No candidates are added when no item matches issue.Subject or the item has no explicit
        // width.
        if (it?.Width is not double providedW) return;
        // The source width falls back to the current width and is written back as ws, so the item
        // keeps its original width across edits.
        double ws = it.SourceWidth ?? providedW;
        var wd = R(ws, 3);

        // Every item is copied into a new i.items text, and only the matching one changes. A null
        // width marks it as following the global width via wHow "global".
        Dictionary<string, TemplateParameterValue> SetW(double? w)
        {
            var changed = items.Select(x => x.Id == it.Id ? x.WithNumber("w", w).WithNumber("ws", ws).WithText("wHow", w is null ? "global" : "user") : x)
                .ToArray();
            return new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["i.items"] = new TemplateTextValue(CookieCutterParameterResolver.FormatItems(changed))
            };
        }

        c.Add(new(CookieCutterParameterResolver.Phrase("fix.lineThin.bold", it.Name, R(0.8, 2), wd), SetW(0.8), true));
        double spW = e0.Spec.Inner.Width;
        // Following the global width is offered only if that width already reaches 0.8.
        if (spW >= 0.8)
            c.Add(new(CookieCutterParameterResolver.Phrase("fix.lineThin.global", it.Name, R(spW, 2), wd), SetW(null), true));
    }

    private static List<CookieCutterFix> Valid(
        CookieCutterInputs inputs,
        CookieCutterEvaluation e0,
        CookieCutterIssue issue,
        List<Candidate> cands,
        CookieCutterDevice? device,
        CancellationToken token)
    {
        // Errors are compared by code only, so a further occurrence of an already present code
        // does not count as introduced.
        var before = e0.Errors.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var valid = new List<CookieCutterFix>();
        foreach (var cd in cands)
        {
            token.ThrowIfCancellationRequested();
            // Pairs are sorted by key before joining, so equal sets built in different orders
            // share one key.
            if (string.Join("|", cd.Set.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value)) is var setKey
                && !seen.Add(setKey)) continue;                                 // 同一组参数只试一次
            if (cd.Set.Values.Any(x => x is TemplateNumberValue n && !double.IsFinite(n.Value))) continue;  // 跳过非有限数
            var next = CookieCutterParameterResolver.Apply(inputs.Values, cd.Set);
            // 原始输入只留没被这条方案改的键
            var nextRaw = inputs.Raw?.Where(p => !cd.Set.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            var e1 = CookieCutterEvaluator.EvaluateCached(inputs with { Values = next, Raw = nextRaw }, device, token);
            var left = e1.Errors.ToList();
            // 必须消掉本身; 且别引入新错(不能拿一个错换一个错)
            // range 还得同一字段:不然换触发条件的 range 会被误算成「原问题没了」
            bool solved = !e1.Issues.Any(i => (i.IsError || !issue.IsError) && i.Code == issue.Code
                && (i.Field == issue.Field || i.Code != "range"));
            bool introduces = left.Any(i => !before.Contains(i.Code));
            if (!solved || introduces) continue;

            var oldEnv = e0.Drawable ? e0.EnvelopeSize : null;
            var newEnv = e1.Drawable ? e1.EnvelopeSize : null;
            string verify = CookieCutterParameterResolver.Phrase("fix.verified");
            // The envelope-change note is added only when both evaluations are drawable and some
            // dimension differs by more than 1e-9.
            if (oldEnv is not null && newEnv is not null && oldEnv.Where((x, i) => Math.Abs(x - newEnv[i]) > 1e-9).Any())
                verify += "；" + CookieCutterParameterResolver.Phrase("switch.envelope", CookieCutterParameterResolver.Size(oldEnv), CookieCutterParameterResolver.Size(newEnv));

            CookieCutterFixAsk? ask = null;
            // Only Ask candidates from LineThin get follow-up data: widths before and after, the
            // global width when the item now follows it, the source width, pattern areas (0 when
            // missing) and stamp volumes.
            if (cd.Ask && e0.Spec.Inner.Items.FirstOrDefault(x => x.Id == issue.Subject) is { } was && was.Width is double wasW)
            {
                var now = e1.Spec.Inner.Items.FirstOrDefault(x => x.Id == issue.Subject);
                ask = new(was.Id, wasW, now?.Width, now?.Width is null ? e1.Spec.Inner.Width : (double?)null,
                    was.SourceWidth ?? was.Width, e0.Model?.Pattern?.Area ?? 0,
                    e1.Model?.Pattern?.Area ?? 0, e0.Part("stamp")?.Volume, e1.Part("stamp")?.Volume);
            }
            // The fix carries the number of errors that remain after applying it.
            valid.Add(new(cd.Label, cd.Set, verify, left.Count, ask, oldEnv, newEnv));
            if (valid.Count >= MaxCandidates) break;
        }
        return valid;
    }

    /// <summary>
    /// Shows the current value: numbers at three decimals, booleans as the yes/no phrase, enum and
    /// text values as they are, and "—" for missing keys or other types.
    /// </summary>
    private static string Show(IReadOnlyDictionary<string, TemplateParameterValue> v, string key)
        => v.TryGetValue(key, out var x)
            ? x switch
            {
                TemplateNumberValue n => R(n.Value, 3),
                TemplateBooleanValue b => CookieCutterParameterResolver.Phrase(b.Value ? "ev.yes" : "ev.no"),
                TemplateEnumValue e => e.Value,
                TemplateTextValue t => t.Value,
                _ => "—"
            }
            : "—";

    /// <summary>候选：用户看得到的名 + 自动应用的那一组参数愿望 + 是否要追问。</summary>
    private sealed record Candidate(string Label, Dictionary<string, TemplateParameterValue> Set, bool Ask);
}
