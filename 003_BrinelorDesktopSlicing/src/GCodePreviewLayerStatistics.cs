/*
 * Computes one layer's move counts, XY path length, retraction totals, distinct tools and a
 * min/max range for each color metric, and caches the result per layer and per filament-diameter
 * map. Get either finds the cached value for a layer and map pair or runs Calculate once to make
 * it. Both cache levels hold their keys weakly and match the map by reference, so a new dictionary
 * with the same contents is computed again.
 */
using System.Runtime.CompilerServices;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// Cached statistics and color metric ranges for one preview layer, keyed by the filament diameters used.
/// </summary>
public sealed class GCodePreviewLayerStatistics
{
    private static readonly ConditionalWeakTable<GCodePreviewLayer, ConditionalWeakTable<object, GCodePreviewLayerStatistics>> Cache = new();
    /// <summary>
    /// Used as the key when no diameter map is given, since a ConditionalWeakTable key cannot be
    /// null.
    /// </summary>
    private static readonly object MissingDiameters = new();
    /// <summary>
    /// Indexed by the integer value of GCodePreviewColorMode; a slot stays null when no extrusion
    /// gave a finite value for that mode.
    /// </summary>
    private readonly GCodePreviewMetricRange?[] _metrics = new GCodePreviewMetricRange?[13];

    public int ExtrusionCount { get; private set; }

    public int TravelCount { get; private set; }

    public double PathLengthMillimeters { get; private set; }

    public int RetractionCount { get; private set; }

    public int UnretractionCount { get; private set; }

    public double RetractionAmountMillimeters { get; private set; }

    public GCodePreviewSegment? LastSegment { get; private set; }

    public IReadOnlyList<int> Tools { get; private set; } = Array.Empty<int>();

    private GCodePreviewLayerStatistics()
    {
    }

    public static GCodePreviewLayerStatistics Get(
        GCodePreviewLayer layer,
        IReadOnlyDictionary<int, double>? filamentDiameterByTool,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(layer);
        cancellationToken.ThrowIfCancellationRequested();
        var diameterKey = filamentDiameterByTool ?? MissingDiameters;
        // If Calculate throws, including on cancellation, nothing is stored and the next call
        // computes again; once stored, later callers get the result whatever their own token.
        return Cache.GetOrCreateValue(layer).GetValue(
            diameterKey,
            _ => Calculate(layer, filamentDiameterByTool, cancellationToken));
    }

    public GCodePreviewMetricRange? GetMetricRange(GCodePreviewColorMode mode)
    {
        // The unsigned cast pushes negative modes past the end, so -1 becomes 4294967295 and
        // returns null, as does any mode of 13 or more.
        return (uint)mode >= (uint)_metrics.Length ? null : _metrics[(int)mode];
    }

    private static GCodePreviewLayerStatistics Calculate(
        GCodePreviewLayer layer,
        IReadOnlyDictionary<int, double>? diameters,
        CancellationToken cancellationToken)
    {
        var statistics = new GCodePreviewLayerStatistics();
        var tools = new SortedSet<int>();
        var counter = 0;
        foreach (var segment in layer.Segments)
        {
            // One counter shared by segments and markers checks cancellation only at items 0,
            // 4096, 8192 and so on.
            if ((counter++ & 4095) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            statistics.LastSegment = segment;
            var deltaX = segment.X2 - segment.X1;
            var deltaY = segment.Y2 - segment.Y1;
            // Added before the travel check, so travel moves count too; a move from (0,0) to (3,4)
            // adds 5, and Z is ignored.
            statistics.PathLengthMillimeters += Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            if (segment.Feature == GCodeFeatureKind.Travel)
            {
                statistics.TravelCount++;
                continue;
            }

            statistics.ExtrusionCount++;
            tools.Add(segment.ToolIndex);
            // Modes below Speed are not scanned; only finite values widen a range, so values 2, 5
            // and 1 give Minimum 1 and Maximum 5.
            for (var mode = GCodePreviewColorMode.Speed; (int)mode < statistics._metrics.Length; mode++)
            {
                if (GCodePreviewMetrics.CalculateColorMetric(mode, layer, segment, diameters) is { } value && double.IsFinite(value))
                {
                    var current = statistics._metrics[(int)mode];
                    statistics._metrics[(int)mode] = current is { } range
                        ? new GCodePreviewMetricRange(Math.Min(range.Minimum, value), Math.Max(range.Maximum, value))
                        : new GCodePreviewMetricRange(value, value);
                }
            }
        }

        foreach (var marker in layer.RetractionMarkers)
        {
            if ((counter++ & 4095) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            if (marker.Kind == GCodeRetractionKind.Retract)
            {
                statistics.RetractionCount++;
                statistics.RetractionAmountMillimeters += marker.AmountMillimeters;
            }
            else if (marker.Kind == GCodeRetractionKind.Unretract)
            {
                statistics.UnretractionCount++;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The SortedSet yields distinct tool indexes in ascending order, from extrusion segments
        // only.
        statistics.Tools = Array.AsReadOnly(tools.ToArray());
        return statistics;
    }
}
