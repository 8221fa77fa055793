/*
 * Enumerates the status codes a desktop settings store reports, covering the unloaded state,
 * several fallback reasons, migration, loading and saving.
 */
namespace Brinelor.Desktop.Content;

public enum DesktopApplicationSettingsStoreStatusCode
{
    NotLoaded,
    FirstRunDefaults,
    InvalidSizeFallback,
    IncompatibleVersionFallback,
    InvalidRuntimeFallback,
    InvalidProfileFallback,
    Migrated,
    Loaded,
    CorruptFallback,
    IoFallback,
    PermissionFallback,
    Saved
}
