using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Rebuilds the settings page's storage diagnostics: the application settings file with its
    /// load/save status, then every installed slicer runtime with its version and executable.
    /// </summary>
    private void RefreshDesktopDiagnostics()
    {
        DesktopDiagnostics.Clear();
        DesktopDiagnostics.Add(new DesktopDiagnosticItem(
            Path.GetFileName(_applicationSettingsStore.SettingsPath),
            _applicationSettingsStore.SettingsPath,
            DesktopDiagnosticsPresentation.FormatApplicationSettingsStatus(_applicationSettingsStore.Status, Texts),
            "DesktopDiagnostic.Settings"));
        foreach (var runtime in OrcaRuntimeOptions)
        {
            DesktopDiagnostics.Add(new DesktopDiagnosticItem(
                runtime.DisplayName,
                DesktopDiagnosticsPresentation.FormatSlicerRuntime(runtime, runtime.ExecutablePath, Texts),
                string.Empty,
                "DesktopDiagnostic.Runtime." + runtime.RuntimeId));
        }
    }
}
