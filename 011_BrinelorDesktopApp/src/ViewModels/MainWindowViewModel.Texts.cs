using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    // Localized text by key; the language service gives the key back for an unknown key, so the
    // caller's fallback text stands in then.
    private string L(string key, string? fallback = null)
    {
        var text = Texts[key];
        return fallback is not null && string.Equals(text, key, StringComparison.Ordinal) ? fallback : text;
    }

    private string T(string key, params object[] arguments) =>
        arguments.Length == 0 ? Texts[key] : Texts.Format(key, arguments);

    // L for field initializers, which run before Texts exists: the current language's text for
    // the key, else the caller's fallback.
    private static string StaticL(string key, string fallback)
    {
        var text = Brinelor.Desktop.App.Services.ControlLanguageSubscription.ResolveTexts()[key];
        return string.Equals(text, key, StringComparison.Ordinal) ? fallback : text;
    }

    private static string CalibrationText(string key, string fallback) => StaticL(key, fallback);

    private static string LoaderText(string key, string fallback) => StaticL(key, fallback);
}
