using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Services;

/// <summary>A language the user can choose, by its culture code.</summary>
public sealed record DesktopLanguageOption(string Code);

/// <summary>
/// Keeps the displayed language and the saved language preference in step: the language comes
/// from the saved settings (else the system culture), and a chosen language is applied on the UI
/// thread and written to the settings store.
/// </summary>
public sealed class DesktopLanguageSettingsController
{
    private readonly DesktopApplicationSettingsStore _settingsStore;
    private readonly Func<Action, Task> _runOnUiThread;
    private Task _pendingSave = Task.CompletedTask;

    public DesktopLanguageSettingsController(
        DesktopApplicationSettingsStore settingsStore,
        IDesktopLocalizationService texts,
        Func<Action, Task> runOnUiThread)
    {
        _settingsStore = settingsStore;
        Texts = texts;
        _runOnUiThread = runOnUiThread;
    }

    public IDesktopLocalizationService Texts { get; }

    public DesktopLanguageOption SelectedOption => new(Texts.LanguageCode);

    /// <summary>Re-reads the saved language (e.g. after a settings reset) and shows it.</summary>
    public void RefreshFromSavedSettings() =>
        Texts.SetLanguage(DesktopLanguageCatalog.Resolve(
            _settingsStore.Load().LanguageCode,
            _settingsStore.SystemUiCulture.Name));

    /// <summary>
    /// Shows the chosen language and saves it as the preference. An unknown code resolves like a
    /// saved one (system culture, else English).
    /// </summary>
    public async Task SetPreferenceAsync(string languageCode, CancellationToken cancellationToken = default)
    {
        var code = DesktopLanguageCatalog.Resolve(languageCode, _settingsStore.SystemUiCulture.Name);
        await _runOnUiThread(() => Texts.SetLanguage(code));
        var save = _settingsStore.UpdateAsync(settings => settings with { LanguageCode = code }, cancellationToken);
        _pendingSave = save;
        await save;
    }

    /// <summary>Waits for the last language preference write to finish.</summary>
    public Task FlushAsync() => _pendingSave;
}
