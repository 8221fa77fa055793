/*
 * Builds a switch plan that rescales and moves the art by writing i.sc, i.dx and i.dy into a draft
 * through Apply. It describes the change as phrase lines and names any evidence kinds held as
 * records. Given an evaluator, it runs on both the current values and the draft, compares their
 * envelopes and marks the plan ok only when the draft has no errors.
 */
namespace TorviNia.Core.Templates;

public static partial class StencilParameterResolver
{
    /// <summary>Plans fitting the art to the allowed face (EmbossToolParameterResolver.FitPlan form): the
    /// draft sets i.sc/i.dx/i.dy, with the switch.fit.* lines, the records line and, given an evaluator,
    /// the envelope and after lines.</summary>
    public static StencilSwitchPlan FitPlan(IReadOnlyDictionary<string, TemplateParameterValue> values, double scalePercent, double dx, double dy,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, StencilSwitchEvaluation>? evaluate = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The plan carries the draft, while values is only read here.
        var draft = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["i.sc"] = new TemplateNumberValue(scalePercent), ["i.dx"] = new TemplateNumberValue(dx), ["i.dy"] = new TemplateNumberValue(dy) });
        // Each line pairs the current value read from values with the requested value from the
        // arguments.
        List<string> lines = [Phrase("switch.fit.scale", R(N(values, "i.sc"), 2), R(scalePercent, 2)), Phrase("switch.fit.place", R(N(values, "i.dx"), 2), R(N(values, "i.dy"), 2), R(dx, 2), R(dy, 2)), Phrase("switch.fit.keep")];
        // This keeps the evidence kinds whose "<kind>.st" choice is "rec"; a missing or non-enum
        // entry is skipped.
        var withRecords = StencilTemplateDefinition.EvidenceKinds
            .Where(k => values.TryGetValue(k + ".st", out var v) && v is TemplateEnumValue e && e.Value == "rec").ToList();
        if (withRecords.Count > 0)
            lines.Add(Phrase("switch.records", string.Join("、", withRecords.Select(StencilTemplateDefinition.RecordName))));
        var ok = true;
        if (evaluate is not null)
        {
            var before = evaluate(values);
            var after = evaluate(draft);
            if (before.Envelope is { } a && after.Envelope is { } b) lines.Add(Phrase("switch.envelope", Size(a), Size(b)));
            // Without an evaluator, ok stays true.
            ok = after.ErrorHeads.Count == 0;
            // At most two error heads are shown.
            lines.Add(ok ? Phrase("switch.after.ok") : Phrase("switch.after.errors", string.Join("；", after.ErrorHeads.Take(2))));
        }
        return new StencilSwitchPlan("i.sc", Phrase("switch.fit.title"), lines, draft, ok);
    }
}
