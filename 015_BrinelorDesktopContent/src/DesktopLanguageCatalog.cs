namespace Brinelor.Desktop.Localization;

/// <summary>One language the program offers, by its culture name.</summary>
public sealed record DesktopLanguage(string Culture);

/// <summary>
/// The languages the program offers (the order of the localization tables) and the mapping of
/// stored or system culture names onto them.
/// </summary>
public static class DesktopLanguageCatalog
{
    public static IReadOnlyList<DesktopLanguage> Languages { get; } =
    [
        new("zh-CN"), new("en-US"), new("ja-JP"), new("fr-FR"), new("de-DE"),
        new("it-IT"), new("es-ES"), new("tr-TR"), new("ko-KR"), new("ru-RU"),
    ];

    /// <summary>
    /// The offered culture that a name stands for, ignoring case and matching a bare language
    /// ("de", "zh-Hans") by its language part; null for blank or unknown names.
    /// </summary>
    public static string? Normalize(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode)) return null;
        var code = languageCode.Trim().Replace('_', '-');
        var exact = Languages.FirstOrDefault(language => string.Equals(language.Culture, code, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact.Culture;
        var prefix = code.Split('-')[0];
        return Languages.FirstOrDefault(language => language.Culture.StartsWith(prefix + "-", StringComparison.OrdinalIgnoreCase))?.Culture;
    }

    /// <summary>The saved language, else the system's, else English.</summary>
    public static string Resolve(string? savedLanguageCode, string? systemCultureName) =>
        Normalize(savedLanguageCode) ?? Normalize(systemCultureName) ?? "en-US";
}
