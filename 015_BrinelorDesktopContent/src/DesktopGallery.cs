/*
 * Records for gallery categories, themes and downloadable meshes, with derived automation ids.
 */
namespace Brinelor.Desktop.Content;

public sealed record DesktopGalleryCategory(
    int Id,
    string Name,
    DesktopGalleryCategoryKind Kind,
    bool IsEnabled)
{
    public string AutomationId => $"GalleryCategory_{Id}";
}

public sealed record DesktopGalleryTheme(
    string Id,
    string Title,
    string Description,
    Uri ThumbnailUri)
{
    /// <summary>
    /// Blank titles show a diamond; otherwise the first trimmed character is uppercased, so " sky"
    /// gives "S".
    /// </summary>
    public string Initial =>
        string.IsNullOrWhiteSpace(Title) ? "◇" : Title.Trim()[..1].ToUpperInvariant();

    public string AutomationId => $"GalleryTheme_{Sanitize(Id)}";

    /// <summary>
    /// Replaces every character that is not a letter or digit with an underscore, so "a.b-c"
    /// becomes "a_b_c".
    /// </summary>
    private static string Sanitize(string value) => new(value
        .Select(character => char.IsLetterOrDigit(character) ? character : '_')
        .ToArray());
}

public sealed record DesktopGalleryMesh(
    string Id,
    string Name,
    Uri DownloadUri,
    string Format,
    long ExpectedLength);
