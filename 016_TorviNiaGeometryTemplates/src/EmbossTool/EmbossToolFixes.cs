/*
 * Builds suggested parameter changes for an emboss-tool issue and keeps only the ones that work.
 * For evaluates the current inputs once, Candidates turns the issue code plus the current values,
 * spec and chain into parameter sets, and Valid re-evaluates the inputs with each set applied.
 * Valid keeps a set only if it clears the issue's cause and raises no error code that was absent
 * before. Results keep candidate order and stop at MaxCandidates.
 */
using TorviNia.Geometry.Templates;
using TorviNia.Core.Templates;

using System.Globalization;
using RP = TorviNia.Core.Templates.EmbossToolParameterResolver;

namespace TorviNia.Geometry.Templates.EmbossTool;

public static class EmbossToolFixes
{
    /// <summary>
    /// Valid stops once this many fixes pass, so candidates further down the list are never
    /// evaluated.
    /// </summary>
    public const int MaxCandidates = 4;

    /// <summary>
    /// Factors applied to a current size, giving two candidates each; a pitch of 10 becomes 9 and
    /// 8.
    /// </summary>
    private static readonly double[] Shrink = [0.9, 0.8];
    /// <summary>
    /// Fixed values tried for y.gr on spinBlock, whatever the current value is.
    /// </summary>
    private static readonly double[] SpinGaps = [1.0, 5.0];

    // Only errors and the pitch check ask for a fix.
    public static bool Offers(EmbossToolIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        return issue.IsError || issue.Code == "pitchTarget";
    }

    // Candidates come from the cause, then every one is applied and
    // tried. One that keeps the cause or adds a new error is not offered.
    public static IReadOnlyList<EmbossToolFix> For(EmbossToolInputs inputs, EmbossToolIssue issue,
        EmbossToolDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(issue);

        // The baseline supplies the values, spec and chain for Candidates and the error codes that
        // Valid compares against.
        var e0 = EmbossToolEvaluator.EvaluateCached(inputs, device, token);
        var candidates = Candidates(e0, issue);
        return Valid(inputs, e0, issue, candidates, device, token);
    }

    private static TemplateNumberValue Num(double x) => new(x);

    private static TemplateBooleanValue Off => new(false);

    /// <summary>
    /// Formats with a fixed number of digits in the invariant culture and parses it back, so the
    /// stored number matches the shown decimal; 2.3456 with 3 digits gives "2.346" and then 2.346.
    /// </summary>
    private static double Round(double value, int digits) =>
        double.Parse(value.ToString("F" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Label text rounds first and then formats with the same digits, so it matches the value that
    /// is set.
    /// </summary>
    private static string Fx(double value, int digits) => RP.R(Round(value, digits), digits);

    /// <summary>
    /// Label is the text shown to the user, Set maps parameter keys to new values, and Ask is
    /// optional detail passed through to the fix.
    /// </summary>
    private sealed record Candidate(
        string Label,
        Dictionary<string, TemplateParameterValue> Set,
        EmbossToolFixAsk? Ask = null);

    private static List<Candidate> Candidates(EmbossToolEvaluation e0, EmbossToolIssue issue)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> v = e0.Values;
        EmbossToolSpec s = e0.Spec;
        List<Candidate> c = [];

        // K reads a current number from the baseline values; Add builds an ordinal-keyed set,
        // where a key repeated within one call would make ToDictionary throw.
        double K(string k)   => EmbossToolParameterResolver.N(v, k);
        void Add(string label, params (string, TemplateParameterValue)[] set)
            => c.Add(new Candidate(label, set.ToDictionary(x => x.Item1, x => x.Item2, StringComparer.Ordinal)));

        // Chain is null when the baseline has no model, and the cases that need it then add
        // nothing.
        EmbossToolChain? ch = e0.Model?.Chain;
        string code = issue.Code;

        switch (code)
        {
            // Clipping comes first, then one fewer column or row where there is more than one,
            // then a smaller pitch; px 12.5 gives 11.25 and 10.
            case "arrayOut":
                Add(RP.Phrase("fix.array.clip"), ("ar.clip", new TemplateEnumValue("clip")));
                double nx = K("ar.nx"), ny = K("ar.ny"), px = K("ar.px");
                if (nx > 1) Add(RP.Phrase("fix.array.nx", Fx(nx - 1, 0)), ("ar.nx", Num(nx - 1)));
                if (ny > 1) Add(RP.Phrase("fix.array.ny", Fx(ny - 1, 0)), ("ar.ny", Num(ny - 1)));
                foreach (double m in Shrink) Add(RP.Phrase("fix.array.px", Fx(px * m, 2)), ("ar.px", Num(Round(px * m, 3))));
                break;
            case "marginIn": case "contentOut": case "bandIn":
                if (s.Art.On)
                {
                    // The scale is rounded to a whole number by Floor(f*m+0.5); 85 gives 76.5,
                    // which becomes 77, and 68.
                    double f = K("i.sc");
                    foreach (double m in Shrink)
                        Add(RP.Phrase("fix.art.scale", Fx(f * m, 0)), ("i.sc", Num(Math.Floor(f * m + 0.5))));
                }
                if (s.Cycle.On)
                {
                    double n = K("cy.px");
                    foreach (double m in Shrink) Add(RP.Phrase("fix.cycle.px", Fx(n * m, 2)), ("cy.px", Num(Round(n * m, 3))));
                }
                // Each enabled text line gets its own pair of smaller heights under its own key.
                foreach (EmbossToolTextLineSpec ln in s.Lines.Where(l => l.On))
                {
                    string key = EmbossToolTemplateDefinition.LineKey(ln.Line, "h");
                    double h = K(key);
                    foreach (double m in Shrink)
                        Add(RP.Phrase("fix.line.height", EmbossToolTemplateDefinition.LineName(ln.Line), Fx(h * m, 1)),
                            (key, Num(Round(h * m, 1))));
                }
                break;

            case "residNone": case "residThin":
                // Two alternatives: cut the depth to t-rmin and keep the base, or raise the base
                // to a+rmin; t=3, rmin=0.8 and a=2.6 give a depth of 2.2 or a base of 3.4.
                double t = K("k.t"), rmin = K("k.rmin"), a = K("k.a");
                Add(RP.Phrase("fix.resid.depth", Fx(t - rmin, 2), Fx(rmin, 2)), ("k.a", Num(Round(t - rmin, 3))));
                Add(RP.Phrase("fix.resid.base", Fx(a + rmin, 2)), ("k.t", Num(Round(a + rmin, 3))));
                break;

            case "wallThin": case "boreCut":
                if (ch is null) break;
                // Radius left after half the bore and the minimum wall; R0=20, Db=8 and mw=1.5
                // give a depth of 14.5, offered only above 0.1.
                double wall = ch.R0 - ch.Db / 2 - K("r.mw");
                if (wall > 0.1)
                    Add(RP.Phrase("fix.wall.depth", Fx(wall, 2), Fx(K("r.mw"), 2)), ("k.a", Num(Round(wall, 3))));
                break;

            case "pitchTarget":
                // Uses the radius and count carried on the issue; the count fix also turns off the
                // cy.tpu flag through its SetId key, and its label shows C0 divided by the count.
                if (issue.CandidateRadius is double rr)
                    Add(RP.Phrase("fix.pitch.radius", Fx(rr, 6)), ("r.R0", Num(Round(rr, 9))));
                if (issue.CandidateCount is int nn && ch is not null)
                    Add(RP.Phrase("fix.pitch.count", nn, Fx(ch.C0 / nn, 4)),
                        ("cy.nth", Num(nn)), (EmbossToolTemplateDefinition.SetId("cy.tpu"), Off));
                break;

            case "seamOverlap":
                if (s.Art.On) Add(RP.Phrase("fix.seam.blank"), ("r.seam", Num(2)));
                break;

            case "spinBlock":
                if (ch is null) break;
                foreach (double gap in SpinGaps) Add(RP.Phrase("fix.spin.gap", Fx(gap, 1)), ("y.gr", Num(gap)));
                break;

            // Either centre the axis with hw.ax=0 or widen the gap by 0.4.
            case "axPoss": case "axHit":
                double ga = K("y.ga");
                Add(RP.Phrase("fix.ax.center"), ("hw.ax", Num(0)));
                Add(RP.Phrase("fix.ax.gap", Fx(ga + 0.4, 2)), ("y.ga", Num(Round(ga + 0.4, 3))));
                break;

            case "fitHit": case "fitPoss":
                double ds = K("hw.ds");
                // The fix depends on which relation text the subject matches: the bore gets ds+0.6
                // and either fork side gets ds+0.4.
                if (ch is not null && issue.Subject == EmbossToolRelationText.T("rel.bore"))
                    Add(RP.Phrase("fix.fit.bore", Fx(ds + 0.6, 2)), ("r.db", Num(Round(ds + 0.6, 3))));
                if (ch is not null && (issue.Subject == EmbossToolRelationText.T("rel.forkL") || issue.Subject == EmbossToolRelationText.T("rel.forkR")))
                    Add(RP.Phrase("fix.fit.fork", Fx(ds + 0.4, 2)), ("y.df", Num(Round(ds + 0.4, 3))));
                break;

            case "headBlock":
                // Switching direction to tail is always offered before the diameter-based fixes.
                Add(RP.Phrase("fix.head.dir"), ("hw.dir", new TemplateEnumValue("tail")));
                double dh = K("hw.dh");
                if (issue.Subject == EmbossToolRelationText.T("rel.hB")) Add(RP.Phrase("fix.head.bore", Fx(dh + 0.4, 2)), ("r.db", Num(Round(dh + 0.4, 3))));
                if (issue.Subject == EmbossToolRelationText.T("rel.hR") || issue.Subject == EmbossToolRelationText.T("rel.hL"))
                    Add(RP.Phrase("fix.head.fork", Fx(dh + 0.4, 2)), ("y.df", Num(Round(dh + 0.4, 3))));
                break;

            case "nutThrough": case "nutGap": case "headGap": case "headThrough":
                double wi = K("hw.wi"), ds2 = K("hw.ds");
                // Nut codes change hw.nf and head codes change hw.dh, both to the washer inner
                // size plus 1; the washer and hardware-off fixes follow for every code in this
                // case.
                if (code.StartsWith("nut", StringComparison.Ordinal))
                    Add(RP.Phrase("fix.hw.nut", Fx(wi + 1, 2)), ("hw.nf", Num(Round(wi + 1, 3))));
                else
                    Add(RP.Phrase("fix.hw.head", Fx(wi + 1, 2)), ("hw.dh", Num(Round(wi + 1, 3))));
                Add(RP.Phrase("fix.hw.washer", Fx(ds2 + 0.4, 2)), ("hw.wi", Num(Round(ds2 + 0.4, 3))));
                Add(RP.Phrase("fix.hw.off"), ("hw.use", Off));
                break;

            case "supHit":
                // Halves the press value, clamped at 0; 0.5 becomes 0.25.
                double d = Math.Max(0, K("mv.p") / 2);
                Add(RP.Phrase("fix.sup.press", Fx(d, 3)), ("mv.p", Num(Round(d, 3))));
                Add(RP.Phrase("fix.sup.off"), ("sp.use", Off));
                break;

            case "lineThin":
                LineThin(c, s, issue);
                break;

            case "obHit":
                if (s.Obstacle.Use) Add(RP.Phrase("fix.ob.off"), ("ob.use", Off));
                break;
        }
        return c;
    }

    // The flagged shape gets a width of its own that is raised to the
    // minimum, or goes back to the global width where that is enough.
    private static void LineThin(List<Candidate> c, EmbossToolSpec spec,
        EmbossToolIssue issue)
    {
        var items = spec.Art.Items;
        // The item is found by the issue's Item id, and no match yields no candidates; ws keeps an
        // existing source width, otherwise the item's own width.
        CookieCutterItem? it = items.FirstOrDefault(x => x.Id == issue.Item);
        if (it is null) return;
        double? ws = it.SourceWidth ?? it.Width;

        // Raising to 0.6 is always offered; the Ask records the item, its current effective width
        // and the target.
        double ew = it.EffectiveWidth(spec.Art.Width);
        c.Add(new Candidate(
            RP.Phrase("fix.lineThin.up", RP.ItemName(it), RP.R(ew, 3), RP.R(0.6, 2)),
            Set(0.6),
            new EmbossToolFixAsk(it.Id, ew, 0.6, null, it.SourceWidth)));

        // The global width carries it only if the shape has a width of
        // its own and the global one is enough.
        if (spec.Art.Width >= 0.6 && it.Width is not null)
            c.Add(new Candidate(
                RP.Phrase("fix.lineThin.global", RP.ItemName(it),
                    RP.R(spec.Art.Width, 2)),
                Set(null),
                new EmbossToolFixAsk(it.Id, it.Width.Value, null, spec.Art.Width,
                    it.SourceWidth)));
        // Ends the method ahead of the local Set function.
        return;

        // Only the checked shape takes the set width; its former width is
        // kept as its source width.
        Dictionary<string, TemplateParameterValue> Set(double? w) =>
            new(StringComparer.Ordinal)
            {
                ["i.items"] = new TemplateTextValue(RP.FormatItems(items.Select(x =>
                    x.Id != it.Id ? x : x.WithNumber("w", w).WithNumber("ws", ws)
                        .WithText("wHow", w is null ? "global" : "user"))))
            };
    }

    private static List<EmbossToolFix> Valid(EmbossToolInputs inputs, EmbossToolEvaluation e0,
        EmbossToolIssue issue, List<Candidate> candidates, EmbossToolDevice? device,
        CancellationToken token)
    {
        // Holds codes, not issues, so a further error under a code that already existed does not
        // count as new.
        HashSet<string> before = e0.Errors.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        HashSet<string> done = new(StringComparer.Ordinal);
        List<EmbossToolFix> valid = [];

        foreach (var cd in candidates)
        {
            token.ThrowIfCancellationRequested();
            // Identical sets from different branches, such as both shrink factors on a zero value,
            // are evaluated once.
            if (!done.Add(EmbossToolParameterResolver.Canonical(cd.Set))) continue;
            // A candidate with a number that is not finite is skipped.
            if (cd.Set.Values.OfType<TemplateNumberValue>().Any(n => !double.IsFinite(n.Value))) continue;

            // The candidate's values replace the matching keys in the user's values.
            Dictionary<string, TemplateParameterValue> v2 =
                EmbossToolParameterResolver.Apply(inputs.Values, cd.Set);
            // Raw text for a key that is set no longer applies.
            IReadOnlyDictionary<string, string>? raw = inputs.Raw is null
                ? null
                : inputs.Raw.Where(p => !cd.Set.ContainsKey(p.Key))
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            // The copy changes only Values and Raw, so the device and other inputs stay the same.
            EmbossToolEvaluation e2 = EmbossToolEvaluator.EvaluateCached(
                inputs with { Values = v2, Raw = raw }, device, token);

            List<EmbossToolIssue> errs = [.. e2.Errors];
            // If the original was an error, only a remaining error with the same cause rejects the
            // fix; for a warning such as pitchTarget, any matching issue rejects it.
            if (e2.Issues.Any(i => SameProblem(issue, i) && (i.IsError || !issue.IsError))) continue;
            // Rejects any fix that brings in an error code the baseline did not have.
            if (errs.Any(i => !before.Contains(i.Code))) continue;

            IReadOnlyList<double>? he  = e0.Drawable ? e0.EnvelopeSize : null;
            IReadOnlyList<double>? he2 = e2.Drawable ? e2.EnvelopeSize : null;
            // The envelope note appears only when both evaluations can be drawn and some dimension
            // differs by more than 1e-9; Zip compares only up to the shorter list.
            string gain = he is null || he2 is null || !he.Zip(he2).Any(p => Math.Abs(p.First - p.Second) > 1e-9)
                ? ""
                : RP.Phrase("fix.envelope", RP.Size(he), RP.Size(he2), e2.Default90 ? RP.Phrase("fix.envelope.def90") : "");
            // Reports how many errors remain, or that the fix was verified, followed by any
            // envelope change.
            string rest = (errs.Count > 0 ? RP.Phrase("fix.rest", errs.Count) : RP.Phrase("fix.verified")) + gain;

            valid.Add(new EmbossToolFix(cd.Label, cd.Set, rest, errs.Count, cd.Ask, he, he2));
            if (valid.Count == MaxCandidates) break;
        }
        return valid;

        // Same cause: for a range issue the same field, otherwise the same
        // subject or, without one, the same item.
        static bool SameProblem(EmbossToolIssue a, EmbossToolIssue b)
        {
            // Issues with different codes never count as the same problem.
            if (a.Code != b.Code) return false;
            if (a.Code == "range") return a.Field == b.Field;
            string? s = a.Subject;
            // Without a subject, an issue that has no item matches every issue with the same code.
            return s is not null ? b.Subject == s : a.Item is null || b.Item == a.Item;
        }
    }
}
