/*
 * Immutable gallery model record whose computed properties derive download eligibility, display
 * text, an initial letter and a UI automation id from its fields.
 */
namespace Brinelor.Desktop.Content;

public sealed record DesktopGalleryItem(
    string Id,
    int DisplayId,
    string Name,
    string CreatorName,
    Uri? ThumbnailUri,
    int DownloadCount,
    int CollectedCount,
    bool CanDownload,
    IReadOnlyList<int> CategoryIds,
    IReadOnlyList<DesktopGalleryMesh> Meshes,
    string Accessibility = "")
{
    /// <summary>
    /// Picks the first mesh whose format is stl in any letter case, or null when there is none.
    /// </summary>
    public DesktopGalleryMesh? PrimaryStl =>
        Meshes.FirstOrDefault(mesh => mesh.Format.Equals("stl", StringComparison.OrdinalIgnoreCase));

    public bool CanDownloadPrimaryStl =>
        CanDownload &&
        PrimaryStl is not null;

    public bool IsPublic =>
        Accessibility.Equals("public", StringComparison.OrdinalIgnoreCase);

    public string DetailText =>
        $"作者 {CreatorName} · 下载 {DownloadCount:N0} · 收藏 {CollectedCount:N0}";

    /// <summary>
    /// Blank or null names fall back to ◇; otherwise " widget" trims to "widget" and gives "W".
    /// </summary>
    public string Initial =>
        string.IsNullOrWhiteSpace(Name)
            ? "◇"
            : Name.Trim()[..1].ToUpperInvariant();

    public string AutomationId => "GalleryModel_" + Sanitize(Id);

    /// <summary>
    /// Swaps each non-letter, non-digit character for an underscore, so id "a-1" gives "a_1".
    /// </summary>
    static string Sanitize(string value) =>
        new(value.Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray());
}
