namespace TorviNia.Core.Templates;

public static partial class SplitCollarParameterResolver
{
    /// <summary>
    /// The split collar's own texts are not part of the code: keys shared with the bearing housing
    /// read its entries, any other key reads as itself. Not shared: the housing's texts that name its
    /// bearing parts.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> LazyPhrases =
        new(() => new KeyEchoPhraseTable(BearingHousingParameterResolver.Phrases, "scope.purchased", "switch.keep"));
}
