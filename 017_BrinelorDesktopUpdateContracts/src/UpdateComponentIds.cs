/*
 * Holds the update component identifiers and two ordinal, case-sensitive sets built from them:
 * Known holds all five, and Required holds four of them.
 */
namespace Brinelor.Desktop.Update.Contracts;

public static class UpdateComponentIds
{
    public const string AppCore = "app-core";
    public const string ProfilePack = "profile-pack";
    public const string SlicerCura = "slicer-cura";
    public const string SlicerOrca = "slicer-orca";
    public const string UpdateManager = "update-manager";

    public static IReadOnlySet<string> Known { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        AppCore,
        ProfilePack,
        SlicerCura,
        SlicerOrca,
        UpdateManager
    };

    /// <summary>
    /// Required leaves out slicer-cura, so that component is known but not required.
    /// </summary>
    public static IReadOnlySet<string> Required { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        AppCore,
        ProfilePack,
        SlicerOrca,
        UpdateManager
    };
}
