namespace Brinelor.Desktop.Content;

/// <summary>
/// Describes the local file produced by an asynchronous download and the authoritative byte count written to disk.
/// </summary>
public sealed record DesktopGalleryDownloadResult
{
    /// <summary>
    /// Creates a download result whose byte count and stable backend source group should be surfaced to the user and
    /// later management services.
    /// </summary>
    public DesktopGalleryDownloadResult(string Path, long SizeBytes, string SourceGroupId)
    {
        // SizeBytes is the count written to disk rather than any length the server advertised.
        this.Path = Path;
        this.SizeBytes = SizeBytes;
        this.SourceGroupId = SourceGroupId;
    }

    public string Path { get; init; }

    public long SizeBytes { get; init; }

    /// <summary>
    /// SourceGroupId is the stable backend group identifier that the origin sidecar later records.
    /// </summary>
    public string SourceGroupId { get; init; }

    public void Deconstruct(out string Path, out long SizeBytes, out string SourceGroupId)
    {
        Path = this.Path;
        SizeBytes = this.SizeBytes;
        SourceGroupId = this.SourceGroupId;
    }
}
