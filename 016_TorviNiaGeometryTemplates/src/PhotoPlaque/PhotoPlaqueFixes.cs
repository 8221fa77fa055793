/*
 * Proposes and checks parameter edits that resolve a reported photo plaque issue, and summarises
 * dimension switches. For builds labelled candidate edits from the issue's proto and the current
 * model. Valid applies each edit, re-runs PhotoPlaqueEvaluator, and keeps only edits that clear
 * the issue without adding new error kinds. DimensionSwitch runs the resolver's switch, evaluates
 * the values before and after, and appends notes on recorded evidence, envelope size and remaining
 * errors.
 */
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.PhotoPlaqueParameterResolver;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

public static class PhotoPlaqueFixes
{
    private static PhotoPlaqueResult Eval(IReadOnlyDictionary<string, TemplateParameterValue> v, PhotoPlaqueSource? source, PhotoPlaqueDevice? device, CancellationToken token)
        => PhotoPlaqueEvaluator.Evaluate(new PhotoPlaqueInputs(v, (IReadOnlyDictionary<string, string>?)null, source), device, token);
    /// <summary>
    /// Keys are compared ordinally, and a repeated id keeps its last value.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> Set(params (string Id, TemplateParameterValue Value)[] items)
    {
        var result = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        foreach (var (id, value) in items) result[id] = value;
        return result;
    }
    private static TemplateNumberValue Num(double v) => new(v);
    /// <summary>
    /// Halves at the last kept digit round away from zero rather than to even.
    /// </summary>
    private static double Round(double v, int d) => Math.Round(v, d, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Collects candidate edits for the issue's proto, then hands them to Valid, so the caller
    /// receives only edits that were checked by re-evaluation.
    /// </summary>
    public static IReadOnlyList<PhotoPlaqueFix> For(IReadOnlyDictionary<string, TemplateParameterValue> v, PhotoPlaqueIssue issue,
        PhotoPlaqueSource? source = null, PhotoPlaqueDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(v); ArgumentNullException.ThrowIfNull(issue);
        var model = PhotoPlaqueModel.Create(v);
        var baseCandidates = new List<(string Label, Dictionary<string, TemplateParameterValue> Set)>();
        double V(string i) => N(v, i);
        void Ad(string label, Dictionary<string, TemplateParameterValue> set) => baseCandidates.Add((label, set));
        // Each case adds zero or more candidates. A proto with no case, or one whose when guard
        // fails, leaves the list empty, and the result is empty too.
        switch (issue.Proto)
        {
            case "chamferBig":
                // The chamfer is offered at the narrowest of the three bands. For example, Bs=2,
                // Bt=1.5 and Bb=3 give 1.5. A second candidate offers no chamfer.
                var smallest = Round(Math.Min(model.Bs, Math.Min(model.Bt, model.Bb)), 3);
                Ad(Phrase("fix.chamferBand", R(smallest, 3)), Set(("s.ch", Num(smallest)))); Ad(Phrase("fix.chamferZero"), Set(("s.ch", Num(0)))); break;
            case "bandZero" when issue.Field is not null:
                Ad(Phrase("fix.band", PhotoPlaqueTemplateDefinition.FieldLabel(issue.Field), R(1.5, 3)), Set((issue.Field, Num(1.5)))); break;
            case "bandLow":
                // Both candidates touch the relief (r.) or line (l.) fields, chosen by IsRelief.
                // One turns the limit off, and the other sets it to ZHi.
                Ad(Phrase("fix.bandLowOff", R(model.ZHi, 3)), Set((model.IsRelief ? "r.tmOn" : "l.tmOn", new TemplateBooleanValue(false))));
                Ad(Phrase("fix.bandLowSet", R(model.ZHi, 3)), Set((model.IsRelief ? "r.tm" : "l.tm", Num(Round(model.ZHi, 3))))); break;
            // An inverted thickness range can be repaired from either end: lower the maximum to
            // the current minimum, or raise the minimum to the current maximum.
            case "thkInv": Ad(Phrase("fix.thkTmax", R(model.Tmin, 3)), Set(("l.tmax", Num(model.Tmin)))); Ad(Phrase("fix.thkTmin", R(model.Tmax, 3)), Set(("l.tmin", Num(model.Tmax)))); break;
            case "thin":
                if (model.IsRelief) Ad(Phrase("fix.thinR", R(.6, 3)), Set(("r.tb", Num(.6))));
                else Ad(Phrase("fix.thinL", R(.6, 3)), Set(("l.tmin", Num(.6)))); break;
            case "toneBW": Ad(Phrase("fix.black"), Set(("im.B", Num(0)))); Ad(Phrase("fix.white"), Set(("im.W", Num(1)))); break;
            // The pitch is derived from the image size and a budget of 500000 nodes.
            case "nodeBudget": var pitch = PhotoPlaqueImageSampler.MinPitch(model.Wi, model.Hi, 500000L); Ad(Phrase("fix.pitch", R(pitch, 3)), Set(("smp.d", Num(pitch)))); break;
            case "cropOut": Ad(Phrase("fix.cropCenter"), Set(("im.cu", Num(.5)), ("im.cv", Num(.5)))); Ad(Phrase("fix.cropScale"), Set(("im.cs", Num(1)), ("im.cu", Num(.5)), ("im.cv", Num(.5)))); break;
            case "imgInSlot" when model.Base is not null:
                // The band is set one unit wider than the slot depth. A shallower slot is offered
                // only if Bb-1 stays at least .5. For example, Bb=2 offers a depth of 1.0, while
                // Bb=1.4 gives 0.4 and is skipped.
                Ad(Phrase("fix.slotBand", R(model.Base.Sd + 1.0, 3)), Set(("s.bb", Num(Round(model.Base.Sd + 1.0, 3)))));
                if (model.Bb - 1.0 >= .5) Ad(Phrase("fix.slotDepth", R(model.Bb - 1.0, 3)), Set(("b.sd", Num(Round(model.Bb - 1.0, 3))))); break;
            case "imgOccluded" when model.Holder is not null:
                if (issue.Field == "u.bl") Ad(Phrase("fix.occBl", R(Math.Max(0, model.Bb - 1), 3)), Set(("u.bl", Num(Round(Math.Max(0, model.Bb - 1), 3)))));
                else { var shift = Round((model.Holder.GW - model.Wi) / 2 - .2, 3); if (shift > model.Holder.Cl) Ad(Phrase("fix.occLi", R(shift, 3)), Set(("u.li", Num(shift))));
                    Ad(Phrase("fix.occBand", R(model.Holder.Li - model.Holder.Cl + .2, 3)), Set(("s.bs", Num(Round(model.Holder.Li - model.Holder.Cl + .2, 3))))); } break;
            case "notRetained" when model.Holder is not null:
                Ad(Phrase("fix.retained", R(model.Holder.Cl + 1.3, 3)), Set(("u.li", Num(Round(model.Holder.Cl + 1.3, 3))))); break;
            case "wallThin" when issue.Field is not null:
                // The target depends on the field: slot depth +1.2 for b.bh, ST +2.4 for b.bd,
                // otherwise 1.2. The label always shows 1.2.
                var w = issue.Field == "b.bh" && model.Base is not null ? Round(model.Base.Sd + 1.2, 3) : issue.Field == "b.bd" && model.Base is not null ? Round(model.Base.ST + 2.4, 3) : 1.2;
                Ad(Phrase("fix.wall", PhotoPlaqueTemplateDefinition.FieldLabel(issue.Field), R(1.2, 3)), Set((issue.Field, Num(w)))); break;
            case "seatNone" or "fitHit":
                // Only clearances below .2 are raised. If every clearance already meets .2, or the
                // mount is neither B nor U, no candidate is added.
                if (model.Mount == "B") { if (V("b.cl") < .2) Ad(Phrase("fix.bcl"), Set(("b.cl", Num(.2)))); if (V("b.ct") < .2) Ad(Phrase("fix.bct"), Set(("b.ct", Num(.2)))); }
                if (model.Mount == "U") { if (V("u.cl") < .2) Ad(Phrase("fix.ucl"), Set(("u.cl", Num(.2)))); if (V("u.ct") < .2) Ad(Phrase("fix.uct"), Set(("u.ct", Num(.2)))); } break;
            case "liftShort": Ad(Phrase("fix.liftAuto"), Set(("mv.auto", new TemplateBooleanValue(true)))); break;
            case "spOut": Ad(Phrase("fix.spOff"), Set(("sp.use", new TemplateBooleanValue(false)))); break;
            // The when guard covers both patterns, so pathHit and obHit match only while ob.use
            // reads true, with false as its default.
            case "pathHit" or "obHit" when Flag(v, "ob.use", false): Ad(Phrase("fix.obOff"), Set(("ob.use", new TemplateBooleanValue(false)))); break;
            case "ltHit": Ad(Phrase("fix.ltOff"), Set(("lt.use", new TemplateBooleanValue(false)))); break;
            case "supNone" or "supOut": Ad(Phrase("fix.dkOff"), Set(("dk.use", new TemplateBooleanValue(false)))); break;
        }
        var cands = baseCandidates.Where(x => x.Set.Count > 0).ToArray();
        // No baseline is passed, so Valid evaluates the unchanged values itself.
        return Valid(v, issue, null, cands, source, device, token);
    }

    public static IReadOnlyList<PhotoPlaqueFix> Valid(IReadOnlyDictionary<string, TemplateParameterValue> v, PhotoPlaqueIssue issue, PhotoPlaqueResult? before,
        IReadOnlyList<(string Label, Dictionary<string, TemplateParameterValue> Set)> cands, PhotoPlaqueSource? source = null, PhotoPlaqueDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(v); ArgumentNullException.ThrowIfNull(issue); ArgumentNullException.ThrowIfNull(cands);
        before ??= Eval(v, source, device, token);
        var errBefore = before.Issues.Where(i => i.Level == "error").Select(i => i.Proto).ToHashSet(StringComparer.Ordinal);
        var warnBefore = before.Issues.Where(i => i.Level == "warn").Select(i => i.Proto).ToHashSet(StringComparer.Ordinal);
        var result = new List<PhotoPlaqueFix>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (label, set) in cands)
        {
            token.ThrowIfCancellationRequested();
            // Duplicate edits, compared by their canonical form, are skipped. Edits holding NaN or
            // infinite numbers are also skipped before any evaluation.
            if (!seen.Add(Canonical(set)) || set.Values.Any(x => x is TemplateNumberValue n && !double.IsFinite(n.Value))) continue;
            var after = Eval(Apply(v, set), source, device, token);
            var errs = after.Issues.Where(i => i.Level == "error").ToList();
            // The issue counts as fixed when no error with its proto remains. For range errors,
            // only one on the same field blocks the fix, since range errors on other fields are
            // separate problems.
            var fixed0 = !after.Issues.Any(i => i.Level == "error" && i.Proto == issue.Proto && (i.Field == issue.Field || i.Proto != "range"));
            // An error is new only if its proto was absent before, so a second error of an already
            // present kind is tolerated.
            var newErr = errs.Where(i => !errBefore.Contains(i.Proto)).ToList();
            var newWarn = after.Issues.Where(i => i.Level == "warn" && !warnBefore.Contains(i.Proto)).ToList();
            if (!fixed0 || newErr.Count > 0) continue;
            var suffix = errs.Count > 0 ? Phrase("fix.rest", errs.Count) : Phrase("fix.verified");
            // The envelope note is added only when both states are drawable and at least one
            // envelope dimension moved by more than 1e-9. The note wraps the verified or
            // remaining-errors suffix.
            if (before.Drawable && after.Drawable && before.EnvelopeSize.Select((x, i) => Math.Abs(x - after.EnvelopeSize[i]) > 1e-9).Any(b => b))
                suffix = Phrase(after.Default90 ? "fix.env90" : "fix.env", suffix, Size(before.EnvelopeSize), Size(after.EnvelopeSize));
            // At most the first two new warnings are attached, by code and heading.
            result.Add(new(label, set, suffix, errs.Count, newWarn.Take(2).Select(i => i.Code).ToArray(), newWarn.Take(2).Select(i => i.Head).ToArray()));
        }
        // Accepted fixes keep candidate order, and the list is cut to four.
        return result.Take(4).ToArray();
    }

    public static PhotoPlaqueSwitchPlan DimensionSwitch(IReadOnlyDictionary<string, TemplateParameterValue> v, string key, string to,
        PhotoPlaqueSource? source = null, PhotoPlaqueDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(v);
        var (status, invalid, notes, values) = PhotoPlaqueParameterResolver.DimensionSwitch(v, key, to);
        var before = Eval(v, source, device, token); var after = Eval(values, source, device, token);
        // notes0 refers to the same list the resolver returned, so the additions below also appear
        // in that list.
        var notes0 = notes;
        // Lists the evidence kinds whose status enum is rec. The switch may make these records
        // stale.
        var records = PhotoPlaqueTemplateDefinition.EvidenceKinds.Where(k => v.GetValueOrDefault(k + ".st") is TemplateEnumValue { Value: "rec" }).ToList();
        if (records.Count > 0) notes0.Add(Phrase("dim.records", string.Join("、", records.Select(PhotoPlaqueTemplateDefinition.RecordName))));
        if (before.Drawable && after.Drawable) notes0.Add(Phrase("dim.env", Size(before.EnvelopeSize), Size(after.EnvelopeSize)));
        var errors = after.Issues.Where(i => i.Level == "error").ToList();
        // Shows up to two remaining errors, each cut at its first full-width semicolon. If there
        // are none, an all-clear phrase is added, and the plan's final flag is true.
        notes0.Add(errors.Count > 0 ? Phrase("dim.todo", string.Join("；", errors.Take(2).Select(i => i.Message.Split('；')[0]))) : Phrase("dim.ok"));
        return new(status, invalid, notes0, values, errors.Count == 0);
    }
    /// <summary>
    /// Invariant culture keeps ids free of locale-specific digits or separators.
    /// </summary>
    public static string FixId(int index) => index.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
