using Avalonia.Threading;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// The process-wide language state made before the service container: the settings store, the
/// texts in the saved language (else the system UI culture) and the controller that changes and
/// saves it. Startup texts and the services share these instances (MainWindowViewModel's
/// fallback controller is built the same way).
/// </summary>
public sealed class DesktopLanguageContext
{
    public DesktopLanguageContext()
    {
        SettingsStore = new DesktopApplicationSettingsStore();
        var texts = new DesktopLocalizationService(DesktopLanguageCatalog.Resolve(
            SettingsStore.Load().LanguageCode, SettingsStore.SystemUiCulture.Name));
        Texts = texts;
        // Language changes update UI-bound state, so they are marshalled onto the UI thread.
        Settings = new DesktopLanguageSettingsController(
            SettingsStore, texts, async action => await Dispatcher.UIThread.InvokeAsync(action));
    }

    public DesktopApplicationSettingsStore SettingsStore { get; }

    public IDesktopLocalizationService Texts { get; }

    public DesktopLanguageSettingsController Settings { get; }
}
