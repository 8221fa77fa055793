using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.Localization;

/// <summary>A language the desktop texts come in, by its culture code.</summary>
public sealed record BrinelorLanguage(string Code) {
    public static BrinelorLanguage English { get; } = new("en-US");
}

/// <summary>
/// One language's table of the desktop texts this part holds. Languages follow the order of
/// StandaloneStrings; an unknown code reads the English table.
/// </summary>
public sealed class DesktopLocalization {
    private DesktopLocalization(IReadOnlyDictionary<string, string> entries) => Entries = entries;

    public static IReadOnlyList<BrinelorLanguage> Supported { get; } = [
        new("zh-CN"), BrinelorLanguage.English, new("ja-JP"), new("fr-FR"), new("de-DE"),
        new("it-IT"), new("es-ES"), new("tr-TR"), new("ko-KR"), new("ru-RU")
    ];

    public IReadOnlyDictionary<string, string> Entries { get; }

    public static DesktopLocalization Load(string languageCode) => new(StandaloneStrings.Entries(languageCode));

    /// <summary>The table of the language that holds the key; every key of a language stands in its one table.</summary>
    public static DesktopLocalization Containing(string languageCode, string key) => Load(languageCode);

    /// <summary>The key's text, or the key itself when the table lacks it.</summary>
    public string Text(string key) => Entries.TryGetValue(key, out var text) ? text : key;
}
