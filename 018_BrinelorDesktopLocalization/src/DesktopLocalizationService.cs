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

    /// <summary>
    /// The key's text with the arguments put in; a key with no text shows as itself followed by
    /// the arguments, so its values are not lost.
    /// </summary>
    public string Format(string key, params object[] arguments) =>
        this[key] is var text && text == key && arguments.Length > 0
            ? string.Join(' ', [key, .. arguments.Select(argument => string.Format(CultureInfo.CurrentCulture, "{0}", argument))])
            : string.Format(CultureInfo.CurrentCulture, text, arguments);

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
