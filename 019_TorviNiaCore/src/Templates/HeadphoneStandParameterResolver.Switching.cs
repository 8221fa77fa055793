namespace TorviNia.Core.Templates;

public static partial class HeadphoneStandParameterResolver
{
    /// <summary>Switches the style and keeps the other values; reports the members added, retired
    /// and kept, whether the result is valid, and the envelopes before and after.</summary>
    public static HeadphoneStandStyleChange StyleSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        var from = E(values, "style");
        var next = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal) { ["style"] = new TemplateEnumValue(to) };
        var before = EvaluateCached(values);
        var after = EvaluateCached(next);
        var fromMembers = HeadphoneStandTemplateDefinition.Members(from);
        var toMembers = HeadphoneStandTemplateDefinition.Members(to);
        return new HeadphoneStandStyleChange(
            next,
            from,
            to,
            [.. toMembers.Except(fromMembers, StringComparer.Ordinal)],
            [.. fromMembers.Except(toMembers, StringComparer.Ordinal)],
            [.. toMembers.Intersect(fromMembers, StringComparer.Ordinal)],
            after.IsValid,
            before.Envelope?.Size!,
            after.Envelope?.Size!,
            after.MemberEnvelopes.ToDictionary(p => p.Key, p => p.Value.Size, StringComparer.Ordinal));
    }

    /// <summary>Labels of the headphone measurements not yet given (the fit check is partial
    /// while any is missing).</summary>
    public static IReadOnlyList<string> MissingHeadphone(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return [.. FitKeys.Where(k => !(values.ContainsKey(k) && Known(values, k))).Select(Label)];
    }
}
