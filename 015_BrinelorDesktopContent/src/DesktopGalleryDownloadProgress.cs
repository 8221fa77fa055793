namespace Brinelor.Desktop.Content;

/// <summary>
/// Describes the current phase and byte counters while the desktop application prepares or receives gallery content.
/// </summary>
public sealed record DesktopGalleryDownloadProgress
{
    /// <summary>
    /// Creates a progress snapshot that the user interface can display directly.
    /// </summary>
    public DesktopGalleryDownloadProgress(string Stage, long BytesReceived = 0, long? TotalBytes = null)
    {
        // BytesReceived defaults to 0 and TotalBytes to null, so a stage-only snapshot is valid
        // before any bytes arrive.
        this.Stage = Stage;
        this.BytesReceived = BytesReceived;
        this.TotalBytes = TotalBytes;
    }

    public string Stage { get; init; }

    public long BytesReceived { get; init; }

    /// <summary>
    /// Null means the total size is unknown, so the interface cannot compute a percentage from it.
    /// </summary>
    public long? TotalBytes { get; init; }

    public void Deconstruct(out string Stage, out long BytesReceived, out long? TotalBytes)
    {
        Stage = this.Stage;
        BytesReceived = this.BytesReceived;
        TotalBytes = this.TotalBytes;
    }
}
