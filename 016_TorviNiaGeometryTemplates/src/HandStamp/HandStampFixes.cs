/*
 * Proposes parameter changes that clear one reported hand stamp issue and checks each proposal by
 * evaluating it again. For and Fit both start from a cached evaluation of the current inputs. For
 * builds candidates from the issue code, while Fit builds one candidate from a domain fit of the
 * face content. Valid then applies each candidate to the inputs and evaluates again. It keeps a
 * candidate only if the target issue goes away and no new error code appears, adds a note about
 * remaining errors and any change to the envelope, and stops after MaxCandidates results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HandStamp
{
public static class HandStampFixes
{
    /// <summary>
    /// Upper bound on fixes returned by Valid; candidates are checked in list order, so earlier
    /// candidates take priority and later ones are dropped once this many pass.
    /// </summary>
    public const int MaxCandidates = 4;

    /// <summary>
    /// Returns an empty list when the issue code matches no case in Candidates, or when no
    /// candidate passes verification.
    /// </summary>
    public static IReadOnlyList<HandStampFix> For(HandStampInputs inputs, HandStampIssue issue, HandStampDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(issue);
        HandStampEvaluation e0 = HandStampEvaluator.EvaluateCached(inputs, device, token);
        return Valid(inputs, e0, issue, Candidates(e0, issue), device, token);
    }

    /// <summary>
    /// Returns null when the evaluated model has no content, when the domain fit fails, or when the
    /// single fit candidate does not pass Valid.
    /// </summary>
    public static HandStampFix? Fit(HandStampInputs inputs, HandStampDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        HandStampEvaluation e0 = HandStampEvaluator.EvaluateCached(inputs, device, token);
        if (e0.Model?.Content is not { } c)
        {
            return null;
        }

        HandStampSpec sp = e0.Spec;
        HandStampFitResult fit = HandStampFaceSets.FitToDomain(
            new HandStampContentInput
            {
                Face = c.Face,
                Art = HandStampModelBuilder.ArtInput(sp),
                Line1 = HandStampModelBuilder.LineInput(sp, 1),
                Glyphs1 = inputs.Line1,
                Line2 = HandStampModelBuilder.LineInput(sp, 2),
                Glyphs2 = inputs.Line2,
                Negative = sp.Face.IsNegative,
                Blank = sp.Face.Blank
            },
            token);
        if (!fit.Ok)
        {
            return null;
        }

        // Scale and both offsets go into one candidate, so they are applied and verified together
        // as a single change.
        Dictionary<string, TemplateParameterValue> set = new(StringComparer.Ordinal)
        {
            ["i.sc"] = new TemplateNumberValue(fit.ScalePercent),
            ["i.dx"] = new TemplateNumberValue(fit.Dx),
            ["i.dy"] = new TemplateNumberValue(fit.Dy)
        };
        // Uses the baseline contentOut issue when one exists and otherwise creates one, so Valid
        // always has a contentOut code to check the re-evaluation against.
        HandStampIssue sub = e0.Issue("contentOut") ?? HandStampIssue.Create("contentOut", null, "i.dx", ["0", "0", "0", ""], null, null);
        return Valid(inputs, e0, sub, [new Candidate(HandStampParameterResolver.Phrase("fix.fit", HandStampParameterResolver.R(fit.ScalePercent, 0)), set, false)], device, token).FirstOrDefault();
    }

    /// <summary>
    /// Builds labelled parameter sets for one issue code from the baseline values; the order of Set
    /// calls is the priority order Valid uses, and an unmatched code yields an empty list.
    /// </summary>
    private static List<Candidate> Candidates(HandStampEvaluation e0, HandStampIssue issue)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> v = e0.Values;
        HandStampSpec sp = e0.Spec;
        List<Candidate> c = [];
        double N(string k)
        {
            return HandStampParameterResolver.N(v, k);
        }

        void Set(string label, params (string Key, TemplateParameterValue Value)[] set)
        {
            c.Add(new Candidate(label, set.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal), false));
        }

        TemplateParameterValue Num(double value) => new TemplateNumberValue(value);
        TemplateParameterValue Bool(bool value) => new TemplateBooleanValue(value);
        // Lo and Hi read the lower and upper bounds of a field's allowed range; candidates below
        // are proposed only when they fall inside these bounds.
        double Lo(string key) => HandStampTemplateDefinition.FieldRange(key).Item1;
        double Hi(string key) => HandStampTemplateDefinition.FieldRange(key).Item2;

        switch (issue.Code)
        {
            case "contentOut":
            {
                // Scale steps apply only when the art is on. For example, i.sc 85 gives 76.5 → 77,
                // 68, 59.5 → 60 and 51, while each label shows f*m through R.
                if (sp.Art.On)
                {
                    double f = N("i.sc");
                    foreach (double m in new[] { 0.9, 0.8, 0.7, 0.6 })
                    {
                        double scale = Math.Round(f * m, MidpointRounding.AwayFromZero);
                        Set(HandStampParameterResolver.Phrase("fix.contentOut.scale", HandStampParameterResolver.R(f * m, 0)), ("i.sc", new TemplateNumberValue(scale)));
                    }

                    // Recentering is offered only when an offset is non-zero, because otherwise it
                    // would change nothing.
                    if (N("i.dx") != 0 || N("i.dy") != 0)
                    {
                        Set(HandStampParameterResolver.Phrase("fix.contentOut.center"), ("i.dx", new TemplateNumberValue(0)), ("i.dy", new TemplateNumberValue(0)));
                    }
                }

                // Each enabled text line gets two height reductions rounded to one decimal, e.g.
                // height 5 gives 4.5 and 4.
                foreach (int n in HandStampTemplateDefinition.TextLines)
                {
                    if (!sp.Line(n).On)
                    {
                        continue;
                    }

                    string key = HandStampTemplateDefinition.LineKey(n, "h");
                    double f = N(key);
                    foreach (double m in new[] { 0.9, 0.8 })
                    {
                        double value = Math.Round(f * m, 1, MidpointRounding.AwayFromZero);
                        Set(HandStampParameterResolver.Phrase("fix.contentOut.height", HandStampTemplateDefinition.LineName(n), HandStampParameterResolver.R(f * m, 1)), (key, new TemplateNumberValue(value)));
                    }
                }

                // Offered only when b.c is above 0.6, so this candidate always lowers the value.
                if (sp.Face.BorderOn && N("b.c") > 0.6)
                {
                    Set(HandStampParameterResolver.Phrase("fix.contentOut.gap"), ("b.c", new TemplateNumberValue(0.6)));
                }

                break;
            }

            case "handleEdge":
            case "handleOff":
                // Centering the handle comes first, and switching it off is the fallback.
                Set(HandStampParameterResolver.Phrase("fix.handle.center"), ("hl.x", Num(0)), ("hl.y", Num(0)));
                Set(HandStampParameterResolver.Phrase("fix.handle.off"), ("hl.on", Bool(false)));
                break;

            case "flangeEdge":
            case "flangeOff":
            {
                Set(HandStampParameterResolver.Phrase("fix.handle.center"), ("hl.x", Num(0)), ("hl.y", Num(0)));
                // Target diameter is at least the field minimum and at least the bearing minimum
                // rounded up. The -1e-9 keeps an exact value such as 12.0 from being rounded up to
                // 13 by float error. It is offered only when finite and below the current
                // diameter.
                double limit = Math.Max(Lo("hl.fd"), Math.Ceiling(sp.Body.BearingMinimum - 1e-9));
                if (double.IsFinite(limit) && N("hl.fd") > limit)
                {
                    Set(HandStampParameterResolver.Phrase("fix.flange.diameter", HandStampParameterResolver.R(limit, 0)), ("hl.fd", Num(limit)));
                }

                Set(HandStampParameterResolver.Phrase("fix.flange.whole"), ("hst.mode", new TemplateEnumValue("whole")));
                Set(HandStampParameterResolver.Phrase("fix.handle.off"), ("hl.on", Bool(false)));
                break;
            }

            case "flangeTall":
            {
                HandStampBodySpec b = sp.Body;
                // Diameter that fits the root section, rounded down: root height 6, flange
                // thickness 2 and root radius 1 give 2*(6-2+1) = 10. It is used only if it is
                // within the field minimum and smaller than the current diameter.
                double d = Math.Floor((2 * (b.RootSectionHeight - b.FlangeThickness + b.RootRadius)) + 1e-9);
                if (d >= Lo("hl.fd") && d < b.FlangeDiameter)
                {
                    Set(HandStampParameterResolver.Phrase("fix.flange.diameter", HandStampParameterResolver.R(d, 0)), ("hl.fd", Num(d)));
                }

                // Thickness rounded down to 0.1: root height 6 with cone height 3.47 gives 25.3 →
                // 25 → 2.5, used only if valid and thinner than now.
                double t = Math.Floor(((b.RootSectionHeight - b.ConeHeight) * 10) + 1e-9) / 10;
                if (t >= Lo("hl.ft") && t < b.FlangeThickness)
                {
                    Set(HandStampParameterResolver.Phrase("fix.flange.thickness", HandStampParameterResolver.R(t, 1)), ("hl.ft", Num(t)));
                }

                // Handle height rounded up in 0.35 steps of stack height, e.g. 3.5/0.35 = 10. It
                // is used only if within the field maximum and taller than the current handle.
                double stack = Math.Ceiling((b.FlangeStackHeight / 0.35) - 1e-9);
                if (stack <= Hi("hl.hg") && stack > b.HandleHeight)
                {
                    Set(HandStampParameterResolver.Phrase("fix.flange.height", HandStampParameterResolver.R(stack, 0)), ("hl.hg", Num(stack)));
                }

                break;
            }

            case "holeThin":
            {
                // Thread minimum thickness rounded up to 0.1, e.g. 2.43 → 2.5, proposed only if
                // within the k.t maximum and thicker than the current body.
                double t = Math.Ceiling((HandStampTemplateDefinition.Thread.MinThickness * 10) - 1e-9) / 10;
                if (t <= Hi("k.t") && t > sp.Body.T)
                {
                    Set(HandStampParameterResolver.Phrase("fix.hole.t", HandStampParameterResolver.R(t, 1)), ("k.t", Num(t)));
                }

                break;
            }

            case "bearingNarrow":
            {
                // Bearing minimum rounded up, proposed only if within the field maximum and wider
                // than the current flange.
                double d = Math.Ceiling(sp.Body.BearingMinimum - 1e-9);
                if (d <= Hi("hl.fd") && d > sp.Body.FlangeDiameter)
                {
                    Set(HandStampParameterResolver.Phrase("fix.flange.diameter", HandStampParameterResolver.R(d, 0)), ("hl.fd", Num(d)));
                }

                break;
            }

            case "threadFit":
            {
                // Scans clearances from the field minimum to the maximum in 0.05 steps, re-rounded
                // to two decimals to avoid drift, and keeps the first value that differs from the
                // current one and gives a valid thread gap.
                double r = sp.Body.ThreadClearance;
                double clearance = Lo("hl.cr");
                while (clearance <= Hi("hl.cr") + 1e-9)
                {
                    if (Math.Abs(clearance - r) > 1e-9 && HandStampThread.Layout(clearance).Gap.Ok)
                    {
                        Set(HandStampParameterResolver.Phrase("fix.thread.cr", HandStampParameterResolver.R(clearance, 2)), ("hl.cr", Num(clearance)));
                        break;
                    }

                    clearance = Math.Round(clearance + 0.05, 2);
                }

                // The default clearance is offered too; if it equals the scanned value, Valid
                // drops it as a duplicate.
                double defaultClearance = HandStampTemplateDefinition.FieldDefault("hl.cr");
                if (Math.Abs(defaultClearance - r) > 1e-9 && HandStampThread.Layout(defaultClearance).Gap.Ok)
                {
                    Set(HandStampParameterResolver.Phrase("fix.thread.cr", HandStampParameterResolver.R(defaultClearance, 2)), ("hl.cr", Num(defaultClearance)));
                }

                break;
            }

            case "faceNone":
                Set(HandStampParameterResolver.Phrase("fix.faceNone"), ("k.m", Num(0.5)));
                break;

            case "areaNone":
            case "borderCollapse":
                Set(HandStampParameterResolver.Phrase("fix.border.shrink"), ("b.w", Num(1)), ("b.c", Num(0.8)));
                Set(HandStampParameterResolver.Phrase("fix.border.off"), ("b.on", Bool(false)));
                break;

            case "noContact":
            case "pressThrough":
                // The depth fix applies only when the paper source is known; a null FaceOver picks
                // the over phrase.
                if (HandStampParameterResolver.SourceKnown(sp.Paper.Source))
                {
                    double z = N("pp.z");
                    Set(HandStampParameterResolver.Phrase(issue.FaceOver == false ? "fix.d1.notOver" : "fix.d1.over", HandStampParameterResolver.R(z, 3)), ("mv.d1", Num(z)));
                }

                // Only pressThrough also offers disabling the paper.
                if (issue.Code == "pressThrough")
                {
                    Set(HandStampParameterResolver.Phrase("fix.paper.off"), ("pp.use", Bool(false)));
                }

                break;

            case "notOnPaper":
                // Moves mv.x and mv.y to the paper position.
                Set(HandStampParameterResolver.Phrase("fix.align", HandStampParameterResolver.R(N("pp.x"), 1), HandStampParameterResolver.R(N("pp.y"), 1)), ("mv.x", Num(N("pp.x"))), ("mv.y", Num(N("pp.y"))));
                break;

            case "lineThin":
                LineThin(e0, issue, c);
                break;

            case "pathHit":
                // Offered only when an obstacle is in use and the issue targets it; a missing
                // target compares as the enum default.
                if (sp.Obstacle.Use && issue.Target.GetValueOrDefault() == HandStampRelationObject.Obstacle)
                {
                    Set(HandStampParameterResolver.Phrase("fix.ob.off"), ("ob.use", Bool(false)));
                }

                break;

            case "faceEmpty":
                Set(HandStampParameterResolver.Phrase("fix.faceEmpty"), ("blank", Bool(true)));
                break;

            case "solidFace":
                Set(HandStampParameterResolver.Phrase("fix.solidFace"), ("blank", Bool(true)));
                break;
        }

        return c;
    }

    /// <summary>
    /// Adds width candidates for the art item named by issue.Subject; nothing is added if that item
    /// is missing or has no numeric width. Both candidates rewrite the whole item list text and set
    /// Ask, so Valid attaches before and after details.
    /// </summary>
    private static void LineThin(HandStampEvaluation e0, HandStampIssue issue, List<Candidate> c)
    {
        IReadOnlyList<CookieCutterItem> items = e0.Spec.Art.Items;
        CookieCutterItem? it = items.FirstOrDefault(x => x.Id == issue.Subject);
        if (it?.Width is not double w)
        {
            return;
        }

        // Keeps the item's original source width so that the rewritten item still records it.
        double? ws = it.SourceWidth ?? it.Width;
        Dictionary<string, TemplateParameterValue> Widths(double? w)
        {
            // A non-null width is tagged user; null is tagged global, which falls back to the art
            // width.
            CookieCutterItem[] a = items.Select(x => x.Id == it.Id ? x.WithNumber("w", w).WithNumber("ws", ws).WithText("wHow", w.HasValue ? "user" : "global") : x).ToArray();
            return new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["i.items"] = new TemplateTextValue(HandStampParameterResolver.FormatItems(a))
            };
        }

        string name = HandStampParameterResolver.ItemName(it);
        c.Add(new Candidate(HandStampParameterResolver.Phrase("fix.lineThin.bold", name, HandStampParameterResolver.R(w, 3), HandStampParameterResolver.R(0.6, 3)), Widths(0.6), true));
        double global = e0.Spec.Art.Width;
        // The global width option is offered only when that width is at least the 0.6 used by the
        // bold option.
        if (global >= 0.6)
        {
            c.Add(new Candidate(HandStampParameterResolver.Phrase("fix.lineThin.global", name, HandStampParameterResolver.R(global, 2)), Widths(null), true));
        }
    }

    /// <summary>
    /// Verifies candidates in order against the baseline e0 and returns at most MaxCandidates
    /// fixes.
    /// </summary>
    private static List<HandStampFix> Valid(HandStampInputs inputs, HandStampEvaluation e0, HandStampIssue issue, List<Candidate> cands, HandStampDevice? device, CancellationToken token)
    {
        // Error codes present before any change; a candidate may leave these but must not add new
        // ones.
        HashSet<string> before = e0.Errors.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<HandStampFix> v = [];
        foreach (Candidate cd in cands)
        {
            token.ThrowIfCancellationRequested();
            // Sorted ordinal key built from the values' string form, so the same set built in a
            // different order is checked only once.
            string key = string.Join("|", cd.Set.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
            // Candidates whose numeric values are NaN or infinite are skipped before evaluation.
            if (!seen.Add(key) || cd.Set.Values.Any(x => x is TemplateNumberValue f && !double.IsFinite(f.Value)))
            {
                continue;
            }

            // Drops raw entries for changed keys so that stale raw text cannot stand beside the
            // new value.
            Dictionary<string, string>? raw = inputs.Raw == null ? null : inputs.Raw.Where(p => !cd.Set.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            HandStampEvaluation e1 = HandStampEvaluator.EvaluateCached(inputs with
            {
                Values = HandStampParameterResolver.Apply(inputs.Values, cd.Set),
                Raw = raw
            }, device, token);
            List<HandStampIssue> ok = e1.Errors.ToList();
            // The issue counts as fixed when no issue with the same code remains. A remaining
            // match is ignored only when it is a non-error and the original was an error, and for
            // non-range codes the field does not need to match.
            bool fixes = !e1.Issues.Any(i => (!i.IsError && issue.IsError) == false && i.Code == issue.Code && (i.Field == issue.Field || i.Code != "range"));
            bool regresses = ok.Any(i => !before.Contains(i.Code));
            if (!fixes || regresses)
            {
                continue;
            }

            IReadOnlyList<double>? env0 = e0.Drawable ? e0.EnvelopeSize : null;
            IReadOnlyList<double>? env1 = e1.Drawable ? e1.EnvelopeSize : null;
            // The note states either a clean result or the number of errors still left.
            string note = ok.Count > 0
                ? HandStampParameterResolver.Phrase("fix.verifiedRest", ok.Count)
                : HandStampParameterResolver.Phrase("fix.verified");
            // The envelope change is appended only when both evaluations are drawable and some
            // dimension differs by more than 1e-9.
            if (env0 != null && env1 != null && env0.Where((x, i) => Math.Abs(x - env1[i]) > 1e-9).Any())
            {
                note += HandStampParameterResolver.Phrase("fix.envelope", HandStampParameterResolver.Size(env0), HandStampParameterResolver.Size(env1), e1.Default90 ? HandStampParameterResolver.Phrase("fix.envelope90") : "");
            }

            HandStampFixAsk? ask = null;
            if (cd.Ask)
            {
                // For Ask candidates, records the subject item's old and new width, falls back to
                // the global art width when the new width is null, and adds area and, when
                // drawable, volume before and after.
                CookieCutterItem? now = e0.Spec.Art.Items.FirstOrDefault(x => x.Id == issue.Subject);
                if (now?.Width is double w)
                {
                    CookieCutterItem? then = e1.Spec.Art.Items.FirstOrDefault(x => x.Id == issue.Subject);
                    ask = new HandStampFixAsk(now.Id, w, then?.Width, then?.Width is null ? e1.Spec.Art.Width : (double?)null, now.SourceWidth ?? now.Width, e0.Model?.AreaC ?? 0, e1.Model?.AreaC ?? 0, e0.Drawable ? e0.Volume : null, e1.Drawable ? e1.Volume : null);
                }
            }

            v.Add(new HandStampFix(cd.Label, cd.Set, note, ok.Count, ask, env0, env1));
            if (v.Count >= MaxCandidates)
            {
                break;
            }
        }

        return v;
    }

    /// <summary>
    /// Label, parameter set and whether verification should attach before and after details.
    /// </summary>
    private sealed record Candidate(string Label, Dictionary<string, TemplateParameterValue> Set, bool Ask);
}
}
