/*
 * Immutable record describing a manifest. Format, both version numbers, required capabilities and
 * resource index must be given, while preview, part list, preservation capabilities, model and
 * index digest default to null when omitted. Model and IndexDigest reuse the part descriptor's
 * path, length and hash shape.
 */
namespace TorviNia.Core.Services;

internal sealed record SelritiaxManifest(
    string Format,
    int Version,
    int PayloadVersion,
    string[] RequiredCapabilities,
    string ResourceIndex,
    SelritiaxPreviewDescriptor? Preview = null,
    SelritiaxPartDescriptor[]? Parts = null,
    string[]? PreservationCapabilities = null,
    SelritiaxPartDescriptor? Model = null,
    SelritiaxPartDescriptor? IndexDigest = null)
{
    public string Format { get; init; } = Format;

    public int Version { get; init; } = Version;

    public int PayloadVersion { get; init; } = PayloadVersion;

    public string[] RequiredCapabilities { get; init; } = RequiredCapabilities;

    public string ResourceIndex { get; init; } = ResourceIndex;

    public SelritiaxPreviewDescriptor? Preview { get; init; } = Preview;

    /// <summary>
    /// Null means no part list was supplied, which is not the same as an empty array.
    /// </summary>
    public SelritiaxPartDescriptor[]? Parts { get; init; } = Parts;

    public string[]? PreservationCapabilities { get; init; } = PreservationCapabilities;

    public SelritiaxPartDescriptor? Model { get; init; } = Model;

    public SelritiaxPartDescriptor? IndexDigest { get; init; } = IndexDigest;
}
