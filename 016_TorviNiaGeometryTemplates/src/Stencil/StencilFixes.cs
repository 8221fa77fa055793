/*
 * Builds "Fix" options for one validation issue and checks each option with a real rebuild before
 * offering it. `For` evaluates the current inputs once as a baseline. `Candidates` then turns the
 * issue code into concrete parameter edits, such as new bridge lists, scales, hole positions or
 * switches turned off. `Valid` applies each edit to the inputs, rebuilds with the same device and
 * token, and keeps an edit only if the target issue is gone and no error with a new code appears.
 * Candidates are tried in the order they were generated, so earlier entries have priority when the
 * cap is reached.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Синтез вариантов «Исправить» вокруг уже вычисленного <see cref="StencilEvaluation"/>, не вмешиваясь в валидацию.
/// Каждый вариант добирается реальным <see cref="StencilEvaluator.EvaluateCached"/>; к пользователю доходит только достоверное:
/// ошибка, ради которой открыт мастер, ушла, а новых среди ошибок нет.
/// Вычисление тяжёлое (каждый вариант — полная сборка); выполняется с одним токеном и ограничивается
/// <see cref="MaxCandidates"/> проверенными вариантами.
/// </summary>
public static class StencilFixes
{
    /// <summary>
    /// Caps how many fixes are kept, not how many are evaluated. Rejected candidates do not count
    /// toward it, and candidates after the fourth accepted one are never rebuilt.
    /// </summary>
    public const int MaxCandidates = 4;

    /// <summary>Варианты исправления <paramref name="issue"/>; пустой список — нечего предложить честно.</summary>
    public static IReadOnlyList<StencilFix> For(StencilInputs inputs, StencilIssue issue, StencilDevice? device = null, CancellationToken token = default)
    {
        // Both checks run before the baseline build, so a missing issue fails fast instead of
        // failing somewhere inside candidate generation.
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(issue);
        // The baseline supplies the spec and values that candidates are derived from, and the
        // error codes that later decide whether a candidate regresses.
        var e0 = StencilEvaluator.EvaluateCached(inputs, device, token);
        return Valid(inputs, e0, issue, Candidates(inputs, e0, issue, token), device, token);
    }

    // Набор это сырой ввод, который пишется в следующую сборку без перевода: значение параметра может быть
    // другим типом. Хелперы фиксируют тип.
    private static TemplateNumberValue Num(double x) => new(x);
    /// <summary>
    /// A fresh false value on each access; used to switch a feature flag off in a candidate set.
    /// </summary>
    private static TemplateBooleanValue Off => new(false);
    private static TemplateIntegerValue Count(int n) => new(n);
    /// <summary>
    /// The whole bridge list is re-serialised as text, so every bridge edit replaces the complete
    /// "br.items" value rather than patching one entry.
    /// </summary>
    private static TemplateTextValue BridgeList(IEnumerable<StencilBridge> items) => new(StencilParameterResolver.FormatBridges(items));
    // Перенос длины через width/2 даёт остаток в последнем знаке; округление убирает его прежде,
    // чем он попадёт в набор.
    private static double Round(double value, int digits) => Math.Round(value, digits, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Produces unverified edits only; nothing here rebuilds the model except the bridge suggester.
    /// Unknown codes, and bridge codes whose bridge is not found, yield an empty list.
    /// </summary>
    private static List<Candidate> Candidates(StencilInputs inputs, StencilEvaluation e0, StencilIssue issue, CancellationToken token)
    {
        var v = e0.Values;
        var spec = e0.Spec;
        var c = new List<Candidate>();

        var bridges = spec.BridgeList.Items;
        // `id` can still be null despite the `!`; `bridge` is null then, and also when no bridge
        // has that id. The guarded cases below then match nothing.
        string id = issue.Bridge!;
        var bridge = id == null ? null : bridges.FirstOrDefault(b => b.Id == id);

        switch (issue.Code)
        {
            case "islandFree":
            case "bridgeFloat":
            {
                // Suggestions are made against the current bridges, and the accepted set appends
                // them to the existing list instead of replacing it.
                var sug = Suggest(bridges);
                if (sug.Items.Count > 0)
                {
                    // Only the first two reasons go into the label; a third or later suggestion
                    // adds the "more" phrase instead of more text.
                    string names = string.Join("；",
                        sug.Items.Take(2).Select(x => x.Why)) + (sug.Items.Count > 2 ? StencilParameterResolver.Phrase("fix.suggestMore") : "");
                    c.Add(new Candidate(
                        StencilParameterResolver.Phrase("fix.suggest", sug.Items.Count, StencilParameterResolver.R(spec.BridgeList.DefaultWidth, 2), names),
                        new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
                        {
                            ["br.items"] = BridgeList(bridges.Concat(sug.Items.Select(x => x.Bridge))),
                            ["br.n"] = Count(sug.Counter)
                        },
                        false, [.. sug.Items.Select(x => x.Bridge.Id)]));
                }
            }
            break;

            case "bridgeStale" when bridge != null:
            {
                // Two alternatives are offered: plain removal of the stale bridge, and removal
                // followed by fresh suggestions computed without it.
                var keep = bridges.Where(b => b.Id != bridge.Id).ToArray();
                c.Add(new Candidate(
                    StencilParameterResolver.Phrase("fix.staleDelete", bridge.Id),
                    new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["br.items"] = BridgeList(keep) },
                    false, Array.Empty<string>()));

                var sug = Suggest(keep);
                if (sug.Items.Count > 0)
                    c.Add(new Candidate(
                        StencilParameterResolver.Phrase("fix.staleResuggest", bridge.Id, sug.Items.Count),
                        new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
                        {
                            ["br.items"] = BridgeList(keep.Concat(sug.Items.Select(x => x.Bridge))),
                            ["br.n"] = Count(sug.Counter)
                        },
                        false, [.. sug.Items.Select(x => x.Bridge.Id)]));
            }
            break;

            case "bridgeTouch" when bridge != null:
            case "bridgeDangling" when bridge != null:
                // Two lengthenings are tried, +2 and +4. The label shows half the delta; for
                // example, a length of 10 becomes 12 with a label value of 1.0.
                foreach (double len in new double[] { 2, 4 })
                    LengthenBridge(len);
                break;

            case "bridgeThin" when bridge != null:
            {
                double min = spec.Plate.MinBridge;
                double w = bridge.Width;
                // Two target widths are tried: the plate minimum, and 0.3 above the larger of the
                // minimum and the current width. With min 0.8 and w 0.6 this gives 0.8 and 0.9.
                // With w 1.0 it gives 0.8 and 1.3, and only 1.3 passes the check below.
                double[] widths = [min, Math.Max(min + 0.3, w + 0.3)];
                for (int i = 0; i < widths.Length; i++)
                {
                    // The loop index is copied so that the lambda building the bridge list reads
                    // this iteration's width.
                    int at = i;
                    // The tolerance keeps a width equal to the current one from being offered as a
                    // widening.
                    if (widths[at] > w + 1e-9)
                        c.Add(new Candidate(
                            StencilParameterResolver.Phrase("fix.widen", bridge.Id, StencilParameterResolver.R(widths[at], 2)),
                            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
                                { ["br.items"] = BridgeList(bridges.Select(b => b.Id == bridge.Id ? b.WithNumber("w", Round(widths[at], 3)) : b)) },
                            false, Array.Empty<string>()));
                }
            }
            break;

            case "bridgeCut" when bridge != null:
            {
                var keep = bridges.Where(b => b.Id != bridge.Id).ToArray();
                var sug = Suggest(keep);
                // Deletion and re-suggestion form a single candidate here. If nothing is
                // suggested, the label has no suggestion part and the bridge counter keeps its
                // existing value.
                string label = StencilParameterResolver.Phrase("fix.cutDelete", bridge.Id)
                    + (sug.Items.Count > 0 ? StencilParameterResolver.Phrase("fix.cutResuggest", sug.Items.Count) : "");
                c.Add(new Candidate(label,
                    new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
                    {
                        ["br.items"] = BridgeList(keep.Concat(sug.Items.Select(x => x.Bridge))),
                        ["br.n"] = Count(sug.Items.Count > 0 ? sug.Counter : spec.BridgeList.Counter)
                    },
                    false, [.. sug.Items.Select(x => x.Bridge.Id)]));
            }
            break;

            case "contentOut":
            case "marginIn":
            {
                if (spec.Art.On)
                {
                    // Artwork scale is reduced to 90% and 80% and rounded to a whole number; for
                    // example, 100 gives 90 and 80.
                    double sc = N("i.sc");
                    double[] factors = [0.9, 0.8];
                    for (int i = 0; i < factors.Length; i++)
                    {
                        double factor = factors[i];
                        c.Add(new Candidate(
                            StencilParameterResolver.Phrase("fix.artScale", StencilParameterResolver.R(sc * factor, 0)),
                            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["i.sc"] = Num(Round(sc * factor, 0)) },
                            false, Array.Empty<string>()));
                    }
                }

                // Every enabled text line gets its own two height reductions, rounded to one
                // decimal; for example, h 5 gives 4.5 and 4.0.
                foreach (int idx in StencilTemplateDefinition.TextLines)
                {
                    if (!spec.Line(idx).On)
                        continue;
                    string key = StencilTemplateDefinition.LineKey(idx, "h");
                    double h = N(key);
                    double[] factors = [0.9, 0.8];
                    for (int i = 0; i < factors.Length; i++)
                    {
                        double factor = factors[i];
                        c.Add(new Candidate(
                            StencilParameterResolver.Phrase("fix.lineHeight", StencilTemplateDefinition.LineName(idx), StencilParameterResolver.R(h * factor, 1)),
                            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = Num(Round(h * factor, 1)) },
                            false, Array.Empty<string>()));
                    }
                }
            }
            break;

            case "holeContent":
            case "holeOverlap":
            case "holeOut":
            {
                var hole = spec.HoleList.Items.FirstOrDefault(x => x.Id == issue.Hole);
                if (hole != null)
                {
                    double x = hole.X;
                    double y = hole.Y;
                    double d = hole.Diameter;
                    (double Dx, double Dy)[] shifts = [(0, 2), (0, -2), (2, 0), (-2, 0)];
                    for (int i = 0; i < shifts.Length; i++)
                    {
                        var (dx, dy) = shifts[i];
                        c.Add(new Candidate(
                            StencilParameterResolver.Phrase("fix.holeMove", hole.Role, StencilParameterResolver.R(x + dx, 1), StencilParameterResolver.R(y + dy, 1)),
                            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
                            {
                                [StencilTemplateDefinition.HoleKey(hole.Id, "x")] = Num(Round(x + dx, 3)),
                                [StencilTemplateDefinition.HoleKey(hole.Id, "y")] = Num(Round(y + dy, 3))
                            }, false, Array.Empty<string>()));
                    }
                    // Shrinking by 1 is offered only above diameter 3; for example, d 5 gives 4.
                    if (d > 3)
                        c.Add(new Candidate(
                            StencilParameterResolver.Phrase("fix.holeShrink", hole.Role, StencilParameterResolver.R(d - 1, 1)),
                            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [StencilTemplateDefinition.HoleKey(hole.Id, "d")] = Num(Round(d - 1, 2)) },
                            false, Array.Empty<string>()));
                }
                // Turning holes off is added even when the hole id is not found, so this group of
                // codes always yields at least one candidate.
                c.Add(new Candidate(StencilParameterResolver.Phrase("fix.holeOff"),
                    new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["hole.on"] = Off }, false, Array.Empty<string>()));
            }
            break;

            case "obHit":
                // The issue field chooses the feature: "pp.x" points to the paper, so only paper
                // is switched off; any other field points to the obstacle.
                if (spec.Obstacle.Use && issue.Field != "pp.x")
                    c.Add(new Candidate(StencilParameterResolver.Phrase("fix.ob.off"),
                        new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["ob.use"] = Off }, false, Array.Empty<string>()));
                if (spec.Paper.Use && issue.Field == "pp.x")
                    c.Add(new Candidate(StencilParameterResolver.Phrase("fix.paper.off"),
                        new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["pp.use"] = Off }, false, Array.Empty<string>()));
                break;

            case "pathBlock":
            case "pathPoss":
            {
                // With no relations there are no strokes, and only the two switch-off candidates
                // remain.
                var strokes = e0.Relations?.Strokes ?? [];
                var runs = new List<(double S0, double S1)>();
                foreach (var stroke in strokes)
                    foreach (var run in stroke.Runs.Runs)
                        if ((run.Class == StencilPenClass.Penetrating || run.Class == StencilPenClass.Unconfirmed) && run.S1 - run.S0 > 0.5)
                            runs.Add((Round(run.S0 + 0.05, 4), Round(run.S1 - 0.05, 4)));
                // Splitting is offered for several runs, or for a single run when there is only
                // one stroke.
                if (runs.Count > 0 && (runs.Count > 1 || strokes.Count == 1))
                    Offer(StencilParameterResolver.Phrase("fix.pathSplit", runs.Count), ("pa.split", new TemplateTextValue(StencilParameterResolver.FormatSplit(runs))));
                Offer(StencilParameterResolver.Phrase("fix.pathOff"), ("pa.use", Off));
                Offer(StencilParameterResolver.Phrase("fix.pen.off"), ("pn.use", Off));
            }
            break;

            case "lineThin":
                LineThin(e0, issue, c);
                break;
        }

        return c;

        // Reads numbers from the baseline values, not from the raw inputs.
        double N(string k) => StencilParameterResolver.N(v, k);

        void Offer(string label, params (string, TemplateParameterValue)[] set)
        {
            // ToDictionary throws if a key repeats, so every call passes distinct keys.
            c.Add(new Candidate(label, set.ToDictionary(x => x.Item1, x => x.Item2, StringComparer.Ordinal), false, Array.Empty<string>()));
        }

        // Applies the proposed bridge list to the baseline values and resolves them with the raw
        // input, so suggestions see the list without the removed bridge.
        StencilBridgeSuggestion Suggest(IEnumerable<StencilBridge> keep) =>
            StencilBridgeSuggest.Suggest(
                StencilParameterResolver.Resolve(
                    StencilParameterResolver.Apply(v, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["br.items"] = BridgeList(keep) }),
                    inputs.Raw),
                inputs.Text, token);

        void LengthenBridge(double delta)
        {
            // The new length is formatted to two decimals in the label but rounded to four in the
            // stored set.
            double len = bridge!.Length + delta;
            Offer(StencilParameterResolver.Phrase("fix.lengthen", bridge.Id, StencilParameterResolver.R(len, 2), StencilParameterResolver.R(delta / 2, 1)),
                ("br.items", BridgeList(bridges.Select(x =>
                    x.Id == bridge.Id ? x.WithNumber("len", Round(len, 4)) : x))));
        }
    }

    /// <summary>
    /// Appends nothing when the issue's item is not found among the artwork items.
    /// </summary>
    private static void LineThin(StencilEvaluation e0, StencilIssue issue, List<Candidate> c)
    {
        var items = e0.Spec.Art.Items;
        var it = items.FirstOrDefault(x => x.Id == issue.Item);
        if (it == null)
            return;
        // The effective width is the item's own width, or the global art width when the item has
        // none.
        double have = it.Width ?? e0.Spec.Art.Width;
        // The source width is kept as the item's source width, falling back to its own width, and
        // is written back unchanged with either choice.
        double? ws = it.SourceWidth ?? it.Width;
        string name = StencilParameterResolver.ItemName(it);

        // Rewrites only the target item. A null width means "use global" and is marked "global";
        // any number is marked "user".
        Dictionary<string, TemplateParameterValue> Set(double? w) => new(StringComparer.Ordinal)
        {
            ["i.items"] = new TemplateTextValue(
                StencilParameterResolver.FormatItems([.. items.Select(x => x.Id == it.Id
                    ? x.WithNumber("w", w).WithNumber("ws", ws).WithText("wHow", w == null ? "global" : "user")
                    : x)]))
        };

        // Setting the width to 0.6 is always proposed and flagged to ask the user, even if the
        // item is already at least that wide; `Valid` decides whether it helps.
        c.Add(new Candidate(StencilParameterResolver.Phrase("fix.lineThin.bold", name, StencilParameterResolver.R(have, 3), StencilParameterResolver.R(0.6, 3)), Set(0.6), true, []));
        // Removing the override is offered only when the item has its own width and the global
        // width is at least 0.6.
        if (e0.Spec.Art.Width >= 0.6 && it.Width != null)
            c.Add(new Candidate(StencilParameterResolver.Phrase("fix.lineThin.global", name, StencilParameterResolver.R(e0.Spec.Art.Width, 2)), Set(null), true, []));
    }

    /// <summary>
    /// Compares by code and then by the most specific key present on `b`: field for "range", then
    /// bridge, hole, island and item in that order. When `b` has none of these keys, any issue with
    /// the same code matches.
    /// </summary>
    private static bool Same(StencilIssue a, StencilIssue b)
    {
        if (a.Code != b.Code)
            return false;
        if (b.Code == "range")
            return a.Field == b.Field;
        if (b.Bridge != null)
            return a.Bridge == b.Bridge;
        if (b.Hole != null)
            return a.Hole == b.Hole;
        if (b.Island != null)
            return a.Island == b.Island;
        return b.Item == null || a.Item == b.Item;
    }

    /// <summary>
    /// Adds up occlusion over the live bridges and gives 0 when there is no model.
    /// </summary>
    private static double Gap(StencilEvaluation e) => e.Model?.LiveBridges.Sum(b => b.Occlusion) ?? 0;

    /// <summary>
    /// Ask marks candidates whose accepted fix carries a before/after width prompt; NewBridges
    /// lists the ids of any added bridges.
    /// </summary>
    private sealed record Candidate(string Label, Dictionary<string, TemplateParameterValue> Set, bool Ask, IReadOnlyList<string> NewBridges);

    private static List<StencilFix> Valid(StencilInputs inputs, StencilEvaluation e0, StencilIssue issue, List<Candidate> cands, StencilDevice? device, CancellationToken token)
    {
        // Only error codes are remembered, so a new error with a code the baseline already had
        // does not count as a regression.
        var before = e0.Errors.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var kept = new List<StencilFix>();
        foreach (var cd in cands)
        {
            token.ThrowIfCancellationRequested();
            // The dedupe key is the set sorted by key and rendered as key=value. Identical edits
            // reached from different cases are rebuilt only once, and the first label wins.
            string key = string.Join("|", cd.Set.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}={p.Value}"));
            if (!seen.Add(key))
                continue;
            // NaN и Infinity не пускаются в распознанный ввод.
            if (cd.Set.Values.Any(x => x is TemplateNumberValue n && !double.IsFinite(n.Value)))
                continue;
            // Edits are applied to the caller's input values. Raw entries for the edited keys are
            // dropped, so the raw text for those keys does not travel with the new value.
            var values = StencilParameterResolver.Apply(inputs.Values, cd.Set);
            var raw = inputs.Raw == null ? null : inputs.Raw.Where(p => !cd.Set.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            var e1 = StencilEvaluator.EvaluateCached(inputs with { Values = values, Raw = raw }, device, token);
            var errors = e1.Errors.ToList();
            // When the target is an error, only a matching error keeps it alive. When the target
            // is a warning, any matching issue does.
            bool clears = !e1.Issues.Any(i => (i.IsError || !issue.IsError) && Same(i, issue));
            bool regresses = errors.Any(i => !before.Contains(i.Code));
            if (clears && !regresses)
            {
                // Envelope sizes are compared only when both builds are drawable. A difference
                // above 1e-9 in any dimension appends the before/after sizes to the note.
                var c0 = e0.Drawable ? e0.EnvelopeSize : null;
                var c1 = e1.Drawable ? e1.EnvelopeSize : null;
                // Было/стало: габарит переложенной заготовки против прежней.
                string note = errors.Count > 0 ? StencilParameterResolver.Phrase("fix.verifiedRest", errors.Count) : StencilParameterResolver.Phrase("fix.verified");
                if (c0 != null && c1 != null && c0.Where((x, i) => Math.Abs(x - c1[i]) > 1e-9).Any())
                    note += StencilParameterResolver.Phrase("fix.envelope", StencilParameterResolver.Size(c0), StencilParameterResolver.Size(c1), e1.Default90 ? StencilParameterResolver.Phrase("fix.envelope90") : "");
                StencilFixAsk? ask = null;
                if (cd.Ask)
                {
                    // The prompt data is built only when the item exists in the baseline. If the
                    // item has no width after the change, the global width is reported instead.
                    var item = e0.Spec.Art.Items.FirstOrDefault(x => x.Id == issue.Item);
                    if (item != null)
                    {
                        var after = e1.Spec.Art.Items.FirstOrDefault(x => x.Id == issue.Item);
                        ask = new StencilFixAsk(item.Id, item.Width ?? e0.Spec.Art.Width, after?.Width,
                            after?.Width == null ? e1.Spec.Art.Width : null, item.SourceWidth ?? item.Width,
                            e0.Model?.AreaG ?? 0, e1.Model?.AreaG ?? 0,
                            e0.Drawable ? e0.Volume : null, e1.Drawable ? e1.Volume : null);
                    }
                }
                // Area is given only for models with material and volume only for drawable builds.
                // Bridge counts, occlusion gaps and a changed-signature flag complete the
                // comparison.
                var impact = new StencilFixImpact(
                    e0.Model is { HasMaterial: true } a0 ? a0.AreaM : null,
                    e1.Model is { HasMaterial: true } a1 ? a1.AreaM : null,
                    e0.Drawable ? e0.Volume : null,
                    e1.Drawable ? e1.Volume : null,
                    e0.Model?.LiveBridges.Count() ?? 0,
                    e1.Model?.LiveBridges.Count() ?? 0,
                    Gap(e0),
                    Gap(e1),
                    e0.Signature != e1.Signature);
                kept.Add(new StencilFix(cd.Label, cd.Set, note, errors.Count, ask, c0, c1, impact) { NewBridges = cd.NewBridges });
                // Stopping here means later candidates are never rebuilt.
                if (kept.Count >= MaxCandidates)
                    break;
            }
        }
        return kept;
    }
}
