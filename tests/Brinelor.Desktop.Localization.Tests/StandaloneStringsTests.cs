/*
 * Looks up launcher strings by key and culture: German resolves directly, Brazilian Portuguese
 * falls back to English, and an unknown key is returned unchanged.
 */
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.Localization.Tests;

public class StandaloneStringsTests
{
    [Fact]
    public void LookupFollowsLanguageFallsBackToEnglishAndReturnsUnknownKeys()
    {
        Assert.Equal("Beenden", StandaloneStrings.Get("Launcher.Action.Exit", "de-DE"));
        Assert.Equal("Exit", StandaloneStrings.Get("Launcher.Action.Exit", "pt-BR"));
        Assert.Equal("Launcher.Unknown", StandaloneStrings.Get("Launcher.Unknown", "ja-JP"));
    }
}
