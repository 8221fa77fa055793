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
}
