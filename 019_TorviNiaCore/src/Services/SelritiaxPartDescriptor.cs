/*
 * Immutable record locating one part by path, with its length and hash; type, version and required
 * flag are optional.
 */
namespace TorviNia.Core.Services;

internal sealed record SelritiaxPartDescriptor(
    string Path,
    long Length,
    string Hash,
    string? Type = null,
    int? Version = null,
    bool? Required = null)
{
    public string Path { get; init; } = Path;

    public long Length { get; init; } = Length;

    public string Hash { get; init; } = Hash;

    public string? Type { get; init; } = Type;

    public int? Version { get; init; } = Version;

    /// <summary>
    /// Null leaves the flag unset, distinct from false.
    /// </summary>
    public bool? Required { get; init; } = Required;
}
