namespace TorviNia.Core.Templates;

public static partial class BushingParameterResolver
{
    /// <summary>
    /// The bushing's own texts are not part of the code: keys shared with the bearing housing read its
    /// entries, any other key reads as itself. Not shared: the housing's texts that name its J03 fit
    /// service or its bearing parts, and dev.same / dev.space, which take more slots than the bushing
    /// passes.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> LazyPhrases =
        new(() => new KeyEchoPhraseTable(BearingHousingParameterResolver.Phrases,
            "dev.same", "dev.space", "adopt.fixture", "adopt.title", "cmp.none", "dev.unset",
            "out.note.differs", "out.note.unk", "switch.keep"));
}
