namespace PriraFen.Core.Media;

/// <summary>
/// Written into each video folder as manifest.json; IsComplete checks SourceUrl and Segments.
/// </summary>
public sealed record GuideVideoCacheManifest(
    string SourceUrl,
    string PlaylistFile,
    IReadOnlyList<GuideVideoCacheManifestSegment> Segments,
    DateTimeOffset CreatedAtUtc);

public sealed record GuideVideoCacheManifestSegment(
    string SourceUrl,
    string RelativePath,
    long Length);
