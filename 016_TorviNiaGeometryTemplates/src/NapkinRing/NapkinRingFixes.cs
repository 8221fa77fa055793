/*
 * Suggests and verifies parameter changes that clear a napkin-ring evaluation issue. For evaluates
 * the current inputs once and passes that baseline to Candidates, which switches on the issue code
 * to build labelled parameter sets. Valid then re-evaluates each set in turn and keeps only those
 * that remove the issue without adding an error code the baseline lacked. BoreSuggest turns the
 * reference object's size into a bore size, and the "nkPoss" and "nkHit" candidates reuse it.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.NapkinRing;

public static class NapkinRingFixes
{
    /// <summary>
    /// Upper bound on verified fixes returned by For; once this many pass, Valid stops evaluating
    /// the remaining candidates.
    /// </summary>
    public const int MaxCandidates = 4;


    /// <summary>Suggests a central bore that clears the reference object by the given gap on each side.</summary>
    public static NapkinRingBoreSuggestion? BoreSuggest(IReadOnlyDictionary<string, TemplateParameterValue> values, double? gap = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The default clearance is 1 per side, so it is added twice to the diameter.
        double g = gap ?? 1;
        // Gives no suggestion unless the reference is switched on and its source is recognised.
        if (!NapkinRingParameterResolver.RefOn(values, "nk") || !NapkinRingParameterResolver.SourceKnown(NapkinRingParameterResolver.Source(values, "nk")))
            return null;
        double eD = NapkinRingParameterResolver.N(values, "nk.eD");
        // A non-finite error allowance is treated as 0 rather than spoiling the size.
        double err = double.IsFinite(eD) ? eD : 0;
        bool cyl = NapkinRingParameterResolver.Section(values) == "cyl";
        double a = NapkinRingParameterResolver.N(values, "nk.A");
        double b = NapkinRingParameterResolver.N(values, "nk.B");
        // A cylindrical reference uses its diameter; any other section uses the larger of A and B
        // so the round bore clears the wider side.
        double size = cyl ? NapkinRingParameterResolver.N(values, "nk.D") : Math.Max(a, b);
        if (!double.IsFinite(size)) return null;
        // Example: size 40, err 0.5, gap 1 gives 40 + 0.5 + 2 = 42.5, rounded to 3 decimals.
        double d = Round(size + err + 2 * g, 3);
        if (NapkinRingParameterResolver.IsEllipse(values))
        {
            // For a cylinder both ellipse axes equal d; otherwise each axis gets the same
            // allowance and clearance separately.
            double ha = cyl ? d : Round(a + err + 2 * g, 3);
            double hb = cyl ? d : Round(b + err + 2 * g, 3);
            string from = cyl
                ? NapkinRingStatusText.T("nkf.bore.d", NapkinRingParameterResolver.R(size, 2))
                : NapkinRingStatusText.T("nkf.bore.ab", NapkinRingParameterResolver.R(a, 2), NapkinRingParameterResolver.R(b, 2));
            return new NapkinRingBoreSuggestion(
                NapkinRingStatusText.T("nkf.bore.ell", from, NapkinRingParameterResolver.R(g, 2), NapkinRingParameterResolver.R(ha, 2), NapkinRingParameterResolver.R(hb, 2)),
                new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
                {
                    ["h.A"] = Num(Math.Max(ha, hb)),
                    ["h.B"] = Num(Math.Min(ha, hb))
                });
        }
        return new NapkinRingBoreSuggestion(
            NapkinRingStatusText.T("nkf.bore.cyl", NapkinRingParameterResolver.R(size, 2),
                err != 0 ? NapkinRingStatusText.T("nkf.bore.err", NapkinRingParameterResolver.R(err, 2)) : "",
                NapkinRingParameterResolver.R(g, 2), NapkinRingParameterResolver.R(d, 2)),
            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["h.D"] = Num(d)
            });
    }

    /// <summary>
    /// Scan a bounded candidate set for the issue, verify each by a full evaluation
    /// in a simulated document, and return the first verified ones (at most MaxCandidates).
    /// </summary>
    public static IReadOnlyList<NapkinRingFix> For(NapkinRingInputs inputs, NapkinRingIssue issue, NapkinRingDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(issue);
        // The baseline evaluation supplies both the values used to build candidates and the
        // reference error set used to reject them.
        var e0 = NapkinRingEvaluator.EvaluateCached(inputs, device, token);
        return Valid(inputs, e0, issue, Candidates(e0, issue), device, token);
    }
    private static TemplateNumberValue Num(double x) => new TemplateNumberValue(x);
    /// <summary>
    /// Midpoints round away from zero, so 0.25 at 1 digit becomes 0.3.
    /// </summary>
    private static double Round(double value, int digits) => Math.Round(value, digits, MidpointRounding.AwayFromZero);

    /// <summary>   
    ///     TRUST: every fix is verified by actually re-evaluating candidate parameters, never
    ///     by a rule table. Candidates are generated per issue, then each is simulated.
    /// </summary>
    private static List<Candidate> Candidates(NapkinRingEvaluation e0, NapkinRingIssue issue)
    {
        // Candidates are derived from the evaluated values, not the raw inputs, so G reads the
        // numbers the evaluator resolved.
        var vlu = e0.Values;
        var spec = e0.Spec;
        var cands = new List<Candidate>();
        // ToDictionary throws on a repeated key, so each set must name every parameter once.
        void Add(string label, (string, TemplateParameterValue)[] set) => cands.Add(new Candidate(label,
            set.ToDictionary(x => x.Item1, x => x.Item2, StringComparer.Ordinal)));
        double G(string k) => NapkinRingParameterResolver.N(vlu, k);

        // An issue code not listed here yields no candidates, and For then returns an empty list.
        switch (issue.Code)
        {
            case "textFit":
            case "textOut":
            case "contentOut":
            case "contentRing":
                {
                    // Manual text height gets an auto-height option plus three reductions; for
                    // t1.h 10 these are 9, 8 and 6, rounded to 1 decimal.
                    if (spec.Name.On && spec.Name.HeightMode == "manual")
                    {
                        Add(NapkinRingStatusText.T("nkf.autoHeight"), new (string, TemplateParameterValue)[] { ("t1.am", new TemplateEnumValue("auto")) });
                        double th = G("t1.h");
                        foreach (var k in new[] { 0.9, 0.8, 0.6 })
                            Add(NapkinRingStatusText.T("nkf.height", NapkinRingParameterResolver.R(th * k, 1)), new (string, TemplateParameterValue)[] { ("t1.h", Num(Round(th * k, 1))) });
                    }
                    if (spec.Art.On)
                    {
                        double sc = G("i.sc");
                        // Scales are rounded to whole numbers; i.sc 100 gives 90 and 70.
                        foreach (var k in new[] { 0.9, 0.7 })
                            Add(NapkinRingStatusText.T("nkf.artScale", NapkinRingParameterResolver.R(sc * k, 0)), new (string, TemplateParameterValue)[] { ("i.sc", Num(Round(sc * k, 0))) });
                    }
                    // Enlarging the plaque is offered for every content issue, by 10 in width and
                    // 6 in height, unrounded.
                    Add(NapkinRingStatusText.T("nkf.plaqueW", NapkinRingParameterResolver.R(G("q.W") + 10, 1)),
                        new (string, TemplateParameterValue)[] { ("q.W", Num(G("q.W") + 10)) });
                    Add(NapkinRingStatusText.T("nkf.plaqueH", NapkinRingParameterResolver.R(G("q.H") + 6, 1)),
                        new (string, TemplateParameterValue)[] { ("q.H", Num(G("q.H") + 6)) });
                    break;
                }
            case "rootGap":
            case "rootTangent":
                {
                    Add(NapkinRingStatusText.T("nkf.overlap"), new (string, TemplateParameterValue)[] { ("q.ov", Num(2)) });
                    // The new root height is taken from q.bn plus 2, not from the current q.rh.
                    Add(NapkinRingStatusText.T("nkf.rootH", NapkinRingParameterResolver.R(G("q.bn") + 2, 1)),
                        new (string, TemplateParameterValue)[] { ("q.rh", Num(G("q.bn") + 2)) });
                    break;
                }
            case "rootNarrow":
            case "rootThin":
                {
                    Add(NapkinRingStatusText.T("nkf.rootW"), new (string, TemplateParameterValue)[] { ("q.rw", Num(6)) });
                    // Removing the notch is offered only when one exists.
                    if (G("q.bn") > 0)
                        Add(NapkinRingStatusText.T("nkf.noNotch"), new (string, TemplateParameterValue)[] { ("q.bn", Num(0)) });
                    break;
                }
            case "rootCut":
                {
                    Add(NapkinRingStatusText.T("nkf.pos"), new (string, TemplateParameterValue)[] { ("k.pol", new TemplateEnumValue("pos")) });
                    if (spec.Art.On)
                        Add(NapkinRingStatusText.T("nkf.artUp"), new (string, TemplateParameterValue)[] { ("i.dy", Num(G("i.dy") + 3)) });
                    break;
                }
            case "boreHit":
                {
                    // The fillet counts only for a rounded bore.
                    double rf = spec.Bore.Round ? G("r.rf") : 0;
                    // Example: r.t 2 and fillet 0.8 give over 0.7, offered as the new q.ov; at 0.2
                    // or less no overlap candidate is added.
                    double over = G("r.t") - rf - 0.5;
                    if (over > 0.2)
                        Add(NapkinRingStatusText.T("nkf.boreOv", NapkinRingParameterResolver.R(over, 2)), new (string, TemplateParameterValue)[] { ("q.ov", Num(Round(over, 3))) });
                    if (rf > 0)
                        Add(NapkinRingStatusText.T("nkf.fillet"), new (string, TemplateParameterValue)[] { ("r.rf", Num(0.4)) });
                    break;
                }
            case "residZero":
            case "residThin":
            case "residThrough":
                {
                    double tp = G("q.tp"), rmin = G("k.rmin");
                    // The two candidates solve the same relation from opposite sides: q.tp 3 and
                    // k.rmin 0.8 give k.d 2.2, while k.d 2.5 gives q.tp 3.3.
                    Add(NapkinRingStatusText.T("nkf.depth", NapkinRingParameterResolver.R(tp - rmin, 2), NapkinRingParameterResolver.R(rmin, 2)), new (string, TemplateParameterValue)[] { ("k.d", Num(Round(tp - rmin, 3))) });
                    Add(NapkinRingStatusText.T("nkf.tp", NapkinRingParameterResolver.R(G("k.d") + rmin, 2)), new (string, TemplateParameterValue)[] { ("q.tp", Num(Round(G("k.d") + rmin, 3))) });
                    break;
                }
            case "filBig":
                {
                    Add(NapkinRingStatusText.T("nkf.fillet"), new (string, TemplateParameterValue)[] { ("r.rf", Num(0.4)) });
                    Add(NapkinRingStatusText.T("nkf.filletOff"), new (string, TemplateParameterValue)[] { ("r.fo", new TemplateBooleanValue(false)) });
                    break;
                }
            case "ellSwap":
                {
                    Add(NapkinRingStatusText.T("nkf.swap", NapkinRingParameterResolver.R(G("h.B"), 2), NapkinRingParameterResolver.R(G("h.A"), 2)),
                        new (string, TemplateParameterValue)[] { ("h.A", Num(G("h.B"))), ("h.B", Num(G("h.A"))) });
                    break;
                }
            case "lineThin":
                LineThin(e0, issue, cands);
                break;
            case "nkPoss":
            case "nkHit":
                {
                    // Uses the default gap of 1; when no bore can be suggested, only the option
                    // that disables the reference remains.
                    var bs = BoreSuggest(vlu);
                    if (bs is not null)
                        cands.Add(new Candidate(bs.Label, new Dictionary<string, TemplateParameterValue>(bs.Set, StringComparer.Ordinal)));
                    Add(NapkinRingStatusText.T("nkf.nkOff"), new (string, TemplateParameterValue)[] { ("nk.use", new TemplateBooleanValue(false)) });
                    break;
                }
        }

        return cands;
    }

    private static void LineThin(NapkinRingEvaluation e0, NapkinRingIssue issue, List<Candidate> c)
    {
        var items = e0.Spec.Art.Items;
        // The item is matched by the issue's Item id; with no match no candidate is added.
        var it = items.FirstOrDefault(x => x.Id == issue.Item);
        if (it is null) return;
        // The current width is read before the rewrite, for the label and later the ask.
        double floor = NapkinRingContent.ItemWidth(it, e0.Spec.Art);
        // Thicker (machinable) with the same design target; "user" marks it as an override.
        var th = items.Select(x => x.Id != it.Id ? x
            : x.WithNumber("w", 0.6).WithNumber("ws", x.SourceWidth ?? x.Width).WithText("wHow", "user")).ToArray();

        var item = NapkinRingParameterResolver.ItemName(it);
        var floorWidth = NapkinRingParameterResolver.R(floor, 3);
        var newWidth = NapkinRingParameterResolver.R(0.6, 3);
        // The whole item list is replaced as one text parameter, and the trailing true marks this
        // candidate as one that carries an ask.
        c.Add(new Candidate(NapkinRingStatusText.T("nkf.lineThin", item, floorWidth, newWidth),
            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["i.items"] = new TemplateTextValue(NapkinRingParameterResolver.FormatItems(th))
            }, true));
    }


    /// <summary>   
    /// TRUST: a suggestion is offered only if it causes its issue to disappear without
    /// creating a new error — so the user is never offered
    /// something that makes the part better in one place and worse somewhere else.
    /// </summary>
    private static bool Same(NapkinRingIssue a, NapkinRingIssue b) => a.Code == b.Code && (b.Code == "range"
        ? a.Field == b.Field
        : b.RowName is null ? (b.Item is null || a.Item == b.Item) : a.RowName == b.RowName);

    private static List<NapkinRingFix> Valid(NapkinRingInputs inputs, NapkinRingEvaluation e0,
        NapkinRingIssue issue, List<Candidate> cands, NapkinRingDevice? device, CancellationToken token)
    {
        // Only error codes are recorded, so a fix may add warnings but not an error of a code
        // absent from the baseline.
        var before = e0.Errors.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var outList = new List<NapkinRingFix>();
        foreach (var cd in cands)
        {
            token.ThrowIfCancellationRequested();
            // The key lists assignments in ordinal key order, so candidates with the same
            // assignments are evaluated once, whichever issue branch produced them.
            string key = string.Join("|", cd.Set.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
            if (!seen.Add(key)) continue;
            // A set with any non-finite number is skipped without evaluation.
            if (cd.Set.Values.Any(x => x is TemplateNumberValue n && !double.IsFinite(n.Value))) continue;
            var values = NapkinRingParameterResolver.Apply(inputs.Values, cd.Set);
            // Raw entries for the keys the candidate sets are dropped, so none remains for a
            // changed parameter; a null Raw stays null.
            var raw = inputs.Raw?.Where(p => !cd.Set.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            var e1 = NapkinRingEvaluator.EvaluateCached(inputs with { Values = values, Raw = raw }, device, token);
            var after = e1.Errors.ToList();
            // An error issue counts as unsolved only while a matching error remains; a warning
            // issue counts as unsolved while any matching issue remains.
            bool solved = !e1.Issues.Any(i => (i.IsError || !issue.IsError) && Same(i, issue));
            // Rejects the candidate if any remaining error has a code the baseline had no error
            // of.
            bool neu = after.Any(i => !before.Contains(i.Code));
            if (!solved || neu) continue;
            // Envelopes are compared only when both evaluations are drawable.
            var env0 = e0.Drawable ? e0.EnvelopeSize : null;
            var env1 = e1.Drawable ? e1.EnvelopeSize : null;
            // The note records whether other errors remain and how many.
            string note = after.Count > 0 ? NapkinRingStatusText.T("nkf.verifiedRest", after.Count) : NapkinRingStatusText.T("nkf.verified");
            // Sizes differing by more than 1e-9 in any dimension add an envelope note, with an
            // extra clause when the new evaluation has Default90 set.
            if (env0 is not null && env1 is not null && env0.Where((x, i) => Math.Abs(x - env1[i]) > 1e-9).Any())
                note += NapkinRingStatusText.T("nkf.envelope", NapkinRingParameterResolver.Size(env0), NapkinRingParameterResolver.Size(env1), e1.Default90 ? NapkinRingStatusText.T("nkf.envelope90") : "");
            NapkinRingFixAsk? ask = null;
            if (cd.Ask)
            {
                // The ask offers the item's current width, 0.6 and its source width, and is built
                // only for the flagged candidate whose item still exists.
                var it = e0.Spec.Art.Items.FirstOrDefault(x => x.Id == issue.Item);
                if (it is not null)
                    ask = new NapkinRingFixAsk(it.Id, NapkinRingContent.ItemWidth(it, e0.Spec.Art), 0.6, it.SourceWidth ?? it.Width);
            }
            outList.Add(new NapkinRingFix(cd.Label, cd.Set, note, after.Count, ask, env0, env1));
            if (outList.Count >= MaxCandidates) break;
        }
        return outList;
    }

    /// <summary>
    /// Set maps parameter keys to the values to apply; Ask is set only by LineThin.
    /// </summary>
    private sealed record Candidate(string Label, Dictionary<string, TemplateParameterValue> Set, bool Ask = false);
}
