namespace Brinelor.Desktop.Slicing;

/// <summary>
/// Translated label and description texts of the Orca engine's settings, by catalog section
/// ("process", "printer", "filament"), native key, field and language. No translation table for
/// the Orca settings is in any part, so every lookup finds none (null) and callers show the
/// definition's own text.
/// </summary>
public static class EngineSettingTranslationCatalog
{
    public static string? FindOrcaText(string section, string nativeKey, string field, string languageCode) => null;
}
