/*
 * Filters and ranks one engine's runtimes from a fixed captured list. Resolve relies on this
 * ranking when it picks a fallback runtime.
 */
namespace Brinelor.Desktop.Slicing;

public sealed record SlicerRuntimeCatalogSnapshot(
    string BundleRootDirectory,
    SlicerProfilePack ProfilePack,
    IReadOnlyList<SlicerRuntimeDescriptor> Runtimes)
{
    /// <summary>
    /// Ranks default runtimes first, then non-legacy ones, then by parsed version from highest
    /// down, with the raw version text as a case-insensitive tiebreak.
    /// </summary>
    public IReadOnlyList<SlicerRuntimeDescriptor> GetRuntimes(SlicerEngineKind engine)
        => Runtimes
            .Where(runtime => runtime.Engine == engine)
            .OrderByDescending(runtime => runtime.IsDefault)
            .ThenBy(runtime => runtime.IsLegacy)
            .ThenByDescending(runtime => GetSortableVersion(runtime.Version))
            .ThenByDescending(runtime => runtime.Version, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Parses only the text before the first '+' or '-', so "5.2.0-beta" ranks as 5.2.0; text that
    /// does not parse ranks as 0.0.
    /// </summary>
    private static Version GetSortableVersion(string version)
        => Version.TryParse(version.Split(new[] { '+', '-' }, 2)[0], out var parsedVersion)
            ? parsedVersion!
            : new Version(0, 0);

    public SlicerRuntimeDescriptor? Resolve(SlicerEngineKind engine, string? runtimeId)
    {
        var runtimes = GetRuntimes(engine);
        // With no matching id, falls back to the top-ranked runtime; returns null only when the
        // engine has no runtimes.
        return runtimes.FirstOrDefault(runtime => string.Equals(runtime.RuntimeId, runtimeId, StringComparison.OrdinalIgnoreCase))
            ?? runtimes.FirstOrDefault();
    }
}
