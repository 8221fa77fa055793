namespace Brinelor.Desktop.Content;

/// <summary>
/// One file of the local library: display name, full path, kind, size and the time shown for it.
/// </summary>
public sealed record DesktopLibraryItem(
    string Name,
    string FullPath,
    DesktopLibraryItemKind Kind,
    long SizeBytes,
    DateTimeOffset ModifiedAt,
    DesktopLibraryItemSource Source)
{
    /// <summary>True for a model downloaded from the online gallery.</summary>
    public bool IsCloud => Source == DesktopLibraryItemSource.Gallery;

    /// <summary>
    /// Stable per file and free of the raw path: the upper-cased full path hashed, as the home
    /// page's library entries (HomeRecentModelViewModel.FromLibraryItem) name theirs; prefixed like
    /// DesktopGalleryItem's "GalleryModel_".
    /// </summary>
    public string AutomationId =>
        "LibraryModel_" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(FullPath.ToUpperInvariant())))[..12];
}
