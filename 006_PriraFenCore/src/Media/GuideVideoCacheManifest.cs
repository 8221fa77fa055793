using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriraFen.Core.Media;

/// <summary>
/// Written into each video folder as manifest.json; IsComplete checks SourceUrl and Segments.
/// Read back case-insensitively, so property names differing only in case from these parameters
/// still bind.
/// </summary>
public sealed record GuideVideoCacheManifest(
    string SourceUrl,
    string PlaylistFile,
    IReadOnlyList<GuideVideoCacheManifestSegment> Segments,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Length is the downloaded segment's size in bytes; RelativePath is the segment's local path.
/// </summary>
public sealed record GuideVideoCacheManifestSegment(string SourceUrl, string RelativePath, long Length);

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(GuideVideoCacheManifest))]
internal sealed partial class GuideVideoCacheJsonContext : JsonSerializerContext;
