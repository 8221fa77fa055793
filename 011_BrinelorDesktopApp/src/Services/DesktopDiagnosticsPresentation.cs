/*
 * Turns settings-store statuses and slicer-runtime data into localized diagnostic strings. Each
 * method picks a resource key and then asks the localization service to look the text up or to
 * format it with values. The three static methods are independent, keep no state and each needs a
 * non-null localization service.
 */
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Services;

internal static class DesktopDiagnosticsPresentation
{
    internal static string FormatApplicationSettingsStatus(
        DesktopApplicationSettingsStoreStatus status,
        IDesktopLocalizationService texts)
    {
        ArgumentNullException.ThrowIfNull(texts);

        // The pattern binds version only when SourceVersion is non-null, so this check has to run
        // before the switch. The switch's Migrated arm then covers the case where no source
        // version is known.
        if (status.Code == DesktopApplicationSettingsStoreStatusCode.Migrated && status.SourceVersion is { } version)
            return texts.Format("Diagnostics.Settings.Migrated", version);

        // Each status code maps to exactly one text key. Any code not listed, such as an integer
        // cast to the enum outside its named values, shows the NotLoaded text.
        var key = status.Code switch
        {
            DesktopApplicationSettingsStoreStatusCode.NotLoaded => "Diagnostics.Settings.NotLoaded",
            DesktopApplicationSettingsStoreStatusCode.FirstRunDefaults => "Diagnostics.Settings.FirstRun",
            DesktopApplicationSettingsStoreStatusCode.InvalidSizeFallback => "Diagnostics.Settings.InvalidSize",
            DesktopApplicationSettingsStoreStatusCode.IncompatibleVersionFallback =>
                "Diagnostics.Settings.IncompatibleVersion",
            DesktopApplicationSettingsStoreStatusCode.InvalidRuntimeFallback => "Diagnostics.Settings.InvalidRuntime",
            DesktopApplicationSettingsStoreStatusCode.InvalidProfileFallback => "Diagnostics.Settings.InvalidProfile",
            DesktopApplicationSettingsStoreStatusCode.Migrated => "Diagnostics.Settings.MigratedUnknown",
            DesktopApplicationSettingsStoreStatusCode.Loaded => "Diagnostics.Settings.Loaded",
            DesktopApplicationSettingsStoreStatusCode.CorruptFallback => "Diagnostics.Settings.Corrupt",
            DesktopApplicationSettingsStoreStatusCode.IoFallback => "Diagnostics.Settings.Unreadable",
            DesktopApplicationSettingsStoreStatusCode.PermissionFallback => "Diagnostics.Settings.NoPermission",
            DesktopApplicationSettingsStoreStatusCode.Saved => "Diagnostics.Settings.Saved",
            _ => "Diagnostics.Settings.NotLoaded"
        };
        return texts[key];
    }

    /// <summary>
    /// IsDefault wins over IsLegacy, so a runtime flagged as both gets the Default text. The chosen
    /// text receives the runtime version and the executable path as its two format arguments. A
    /// blank path throws before any lookup happens.
    /// </summary>
    internal static string FormatSlicerRuntime(
        SlicerRuntimeDescriptor runtime,
        string executablePath,
        IDesktopLocalizationService texts)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentNullException.ThrowIfNull(texts);

        var key = runtime.IsDefault
            ? "Diagnostics.Runtime.Default"
            : runtime.IsLegacy
                ? "Diagnostics.Runtime.Legacy"
                : "Diagnostics.Runtime.Available";
        return texts.Format(key, runtime.Version, executablePath);
    }

    /// <summary>
    /// The Ready text appears only when runtimeVersion is non-blank, because runtimeVersion itself
    /// is not validated. Ready with a null or whitespace version, and every state other than
    /// SelectionRequired, fall to the Unavailable text.
    /// </summary>
    internal static string FormatSlicerRuntimeStatus(
        SlicerRuntimePresentationState state,
        string runtimeVersion,
        IDesktopLocalizationService texts)
    {
        ArgumentNullException.ThrowIfNull(texts);

        return state switch
        {
            SlicerRuntimePresentationState.SelectionRequired => texts["Settings.Slicer.Status.SelectVersion"],
            SlicerRuntimePresentationState.Ready when !string.IsNullOrWhiteSpace(runtimeVersion) =>
                texts.Format("Settings.Slicer.Status.Ready", runtimeVersion),
            _ => texts["Settings.Slicer.Status.Unavailable"]
        };
    }
}
