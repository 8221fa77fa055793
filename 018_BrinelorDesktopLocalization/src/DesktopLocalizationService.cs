using System.ComponentModel;
using System.Globalization;

namespace Brinelor.Desktop.Localization;

/// <summary>
/// The switchable language service over the standalone string table: an unknown key reads as
/// itself and an unknown language as English (StandaloneStrings.Get).
/// </summary>
public sealed class DesktopLocalizationService : IDesktopLocalizationService
{
    public DesktopLocalizationService(string languageCode)
    {
        LanguageCode = languageCode;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string LanguageCode { get; private set; }

    public string this[string key] => StandaloneStrings.Get(key, LanguageCode);

    public string Format(string key, params object[] arguments) =>
        string.Format(CultureInfo.CurrentCulture, this[key], arguments);

    public void SetLanguage(string languageCode)
    {
        if (LanguageCode == languageCode)
        {
            return;
        }
        LanguageCode = languageCode;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LanguageCode)));
        // Every indexed text may have changed with the language.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}
