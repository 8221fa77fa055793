/*
 * Holds a parsed G-code preview: layers, XY bounds, move totals and per-tool filament diameters.
 * An optional segment store supplies the storage statistics and read leases, and is disposed
 * together with the document.
 */
namespace Brinelor.Desktop.Slicing;

public sealed record GCodePreviewBounds(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>
    /// Width and Height are clamped to zero, so inverted bounds such as MinX 10 and MaxX 5 give 0
    /// rather than -5.
    /// </summary>
    public double Width => Math.Max(0, MaxX - MinX);
    public double Height => Math.Max(0, MaxY - MinY);
}

public sealed record GCodePreviewDocument(
    IReadOnlyList<GCodePreviewLayer> Layers,
    GCodePreviewBounds Bounds,
    int TotalMoveCount,
    bool IsTruncated,
    IReadOnlyList<GCodePreviewFeatureSummary> FeatureSummaries,
    IReadOnlyDictionary<int, double> FilamentDiameterByTool) : IDisposable
{
    public IReadOnlyList<string> ObjectNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<int> PauseLayerIndices { get; init; } = Array.Empty<int>();
    internal GCodeSegmentStore? SegmentStore { get; init; }
    public GCodePreviewSourceIdentity SourceIdentity { get; init; } = GCodePreviewSourceIdentity.Empty;
    public GCodeStorageStatistics StorageStatistics =>
        SegmentStore?.Statistics ?? new GCodeStorageStatistics(TotalMoveCount, 0, 0, 0, false);
    /// <summary>
    /// With no store, this returns a shared lease whose Dispose does nothing, so callers can wrap
    /// it in using either way.
    /// </summary>
    public IDisposable AcquireReadLease() => SegmentStore?.AcquireReadLease() ?? EmptyLease.Instance;
    public void Dispose() => SegmentStore?.Dispose();

    private sealed class EmptyLease : IDisposable
    {
        public static readonly EmptyLease Instance = new();
        public void Dispose()
        {
        }
    }
}
