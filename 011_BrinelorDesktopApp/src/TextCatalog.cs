using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App;

/// <summary>Text lookups whose slots are named ({last}, {top}, ...) instead of numbered.</summary>
internal static class TextCatalog
{
    /// <summary>The text under <paramref name="key"/> with each {name} slot replaced by its value.</summary>
    public static string FormatRequired(IDesktopLocalizationService texts, string key, IReadOnlyDictionary<string, string> arguments)
        => arguments.Aggregate(texts[key], (text, argument) => text.Replace("{" + argument.Key + "}", argument.Value, StringComparison.Ordinal));
}
