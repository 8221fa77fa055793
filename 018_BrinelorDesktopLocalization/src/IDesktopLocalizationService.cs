/*
 * Declares a contract for looking up localized strings by key, formatting them with arguments, and
 * switching the active language, with property-change notification.
 */
using System.ComponentModel;

namespace Brinelor.Desktop.Localization;

public interface IDesktopLocalizationService : INotifyPropertyChanged {
    string LanguageCode { get; }
    string this[string key] { get; }
    string Format(string key, params object[] arguments);
    void SetLanguage(string languageCode);
}
