namespace TorviNia.Core.Templates;

public static partial class SplitCollarParameterResolver
{
    /// <summary>
    /// The split collar's own texts are not part of the code: keys shared with the bearing housing
    /// read its entries, any other key reads as itself. Not shared: the housing's texts that name its
    /// bearing parts, and its range text, which takes a fourth value that the collar's range check has not.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> LazyPhrases =
        new(() => new KeyEchoPhraseTable(BearingHousingParameterResolver.Phrases, "scope.purchased", "switch.keep", "field.range"));

    /// <summary>
    /// Distinct placeholder numbers {n} in a phrase pattern: "{0}{1}{0}" gives 2, a null pattern 0.
    /// Numbers are compared as digit strings, as in the sibling resolvers.
    /// </summary>
    public static int PlaceholderCount(string? pattern) =>
        System.Text.RegularExpressions.Regex.Matches(pattern ?? "", @"\{(\d+)\}")
            .Select(static m => m.Groups[1].Value).Distinct(StringComparer.Ordinal).Count();

    /// <summary>
    /// The record state's display label (BushingParameterResolver.RecordLabel form): the state name,
    /// followed in full form by the reason in parentheses when there is one.
    /// </summary>
    public static string RecordLabel(SplitCollarEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        return full && evidence.Why is { Length: > 0 } why ? evidence.StateName + "（" + why + "）" : evidence.StateName;
    }
}
