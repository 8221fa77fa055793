/*
 * Immutable record holding a model hash plus a length and hash pair for each of two preview items,
 * a summary and a PNG image.
 */
namespace TorviNia.Core.Services;

internal sealed record SelritiaxPreviewDescriptor(
    string ModelHash,
    long SummaryLength,
    string SummaryHash,
    long PngLength,
    string PngHash)
{
    public string ModelHash { get; init; } = ModelHash;

    public long SummaryLength { get; init; } = SummaryLength;

    public string SummaryHash { get; init; } = SummaryHash;

    public long PngLength { get; init; } = PngLength;

    public string PngHash { get; init; } = PngHash;
}
