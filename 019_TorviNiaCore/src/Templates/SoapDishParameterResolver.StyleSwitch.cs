namespace TorviNia.Core.Templates;

public static partial class SoapDishParameterResolver
{
    /// <summary>
    /// Plans a style change read off the current values (BagClipParameterResolver.StyleSwitch form,
    /// the <see cref="SoapDishStyleChange"/> record's own description): the draft is the values with
    /// the new style and its derived fields synced; member roles of the two styles split into added,
    /// retired and kept; the dormant groups are the key groups (prefix before the dot) the old style
    /// uses and the new one does not; envelopes and the first two issues come from evaluating both.
    /// </summary>
    public static SoapDishStyleChange StyleSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(to);
        var from = E(values, "style");
        var current = SyncDerived(values);
        var draft = new Dictionary<string, TemplateParameterValue>(current, StringComparer.Ordinal) { ["style"] = new TemplateEnumValue(to) };
        draft = SyncDerived(draft);
        var before = EvaluateCached(current);
        var next = EvaluateCached(draft);
        var fromMembers = SoapDishTemplateDefinition.Members(from);
        var toMembers = SoapDishTemplateDefinition.Members(to);
        static IEnumerable<string> Groups(IEnumerable<string> keys) =>
            keys.Where(k => k.Contains('.')).Select(k => k[..k.IndexOf('.')]).Distinct(StringComparer.Ordinal);
        var usedAfter = Groups(ActiveKeys(draft)).ToHashSet(StringComparer.Ordinal);
        return new SoapDishStyleChange(
            draft,
            from,
            to,
            toMembers.Where(r => !fromMembers.Contains(r)).ToList().AsReadOnly(),
            fromMembers.Where(r => !toMembers.Contains(r)).ToList().AsReadOnly(),
            fromMembers.Where(toMembers.Contains).ToList().AsReadOnly(),
            Groups(ActiveKeys(current)).Where(g => !usedAfter.Contains(g)).ToList().AsReadOnly(),
            next.IsValid,
            before.EnvelopeSize.Length == 3 ? before.EnvelopeSize : null,
            next.EnvelopeSize.Length == 3 ? next.EnvelopeSize : null,
            next.Issues.Take(2).ToList().AsReadOnly());
    }
}
