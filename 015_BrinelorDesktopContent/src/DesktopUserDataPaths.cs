/*
 * Builds per-user paths under the local application-data folder: a root named by
 * ProductDirectoryName and a legacy root named by LegacyProductDirectoryName. Each root holds the
 * modeling task journal at modeling/task-journal.v1.json. Values are recomputed on each access and
 * no directories are created.
 */
namespace Brinelor.Desktop.Content;

/// <summary>
/// Stable Windows user-data locations.
/// </summary>
public static class DesktopUserDataPaths
{
    public const string ProductDirectoryName = "Brinelor Desktop Global";
    public const string LegacyProductDirectoryName = "Brinelor Desktop Global";

    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ProductDirectoryName);

    public static string LegacyRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        LegacyProductDirectoryName);

    public static string ModelingTaskJournalPath => Path.Combine(
        Root,
        "modeling",
        "task-journal.v1.json");

    public static string LegacyModelingTaskJournalPath => Path.Combine(
        LegacyRoot,
        "modeling",
        "task-journal.v1.json");
}
