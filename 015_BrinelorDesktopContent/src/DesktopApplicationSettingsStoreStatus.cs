/*
 * Pairs a settings-store status code with an optional source version.
 */
namespace Brinelor.Desktop.Content;

public readonly record struct DesktopApplicationSettingsStoreStatus(
    DesktopApplicationSettingsStoreStatusCode Code,
    int? SourceVersion = null);
