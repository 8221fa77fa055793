/*
 * Turns segments and layers into the numbers each preview colour mode uses, and finds a mode's
 * minimum and maximum across a set of layers. CalculateColorMetric picks one segment's or layer's
 * value and hands volumetric flow to CalculateVolumetricFlow. CalculateColorMetricRange merges the
 * ranges that GCodePreviewLayerStatistics gives for each layer. It keeps the result per layer
 * collection in a weak table, keyed by mode and by a text form of the filament diameters.
 */
using System.Runtime.CompilerServices;

namespace Brinelor.Desktop.Slicing;

public static class GCodePreviewMetrics
{
    public static double? CalculateVolumetricFlow(
        GCodePreviewSegment segment,
        IReadOnlyDictionary<int, double>? filamentDiameterByTool)
    {
        // Null results unless the tool's filament diameter is finite and within 0.5 to 5 mm, and
        // the segment's extrusion and commanded time are both finite and positive.
        if (filamentDiameterByTool is null ||
            !filamentDiameterByTool.TryGetValue(segment.ToolIndex, out double filamentDiameter) ||
            !double.IsFinite(filamentDiameter) ||
            filamentDiameter is < 0.5d or > 5d ||
            !double.IsFinite(segment.ExtrusionDeltaMillimeters) ||
            segment.ExtrusionDeltaMillimeters <= 0d ||
            !double.IsFinite(segment.CommandedMoveTimeSeconds) ||
            segment.CommandedMoveTimeSeconds <= 0d)
        {
            return null;
        }

        // Flow is extruded filament length times the filament's cross-section, divided by time. A
        // 1.75 mm filament has an area of about 2.405 mm², so 2 mm extruded in 0.5 s gives about
        // 9.62 mm³/s.
        double filamentArea = Math.PI * filamentDiameter * filamentDiameter / 4d;
        return segment.ExtrusionDeltaMillimeters * filamentArea / segment.CommandedMoveTimeSeconds;
    }

    public static double? CalculateColorMetric(
        GCodePreviewColorMode colorMode,
        GCodePreviewLayer layer,
        GCodePreviewSegment segment,
        IReadOnlyDictionary<int, double>? filamentDiameterByTool)
    {
        ArgumentNullException.ThrowIfNull(layer);

        // Null marks a value as unusable for colouring. Jerk and PressureAdvance accept zero,
        // while Speed, temperature, line width, layer height, layer time and acceleration need a
        // positive value.
        switch (colorMode)
        {
            case GCodePreviewColorMode.Speed:
                return segment.Speed > 0d ? segment.Speed : null;
            case GCodePreviewColorMode.Temperature:
                return segment.HotendTemperatureCelsius > 0d ? segment.HotendTemperatureCelsius : null;
            case GCodePreviewColorMode.Fan:
                return double.IsFinite(segment.FanPercent) ? Math.Clamp(segment.FanPercent, 0d, 100d) : null;
            case GCodePreviewColorMode.VolumetricFlow:
                return CalculateVolumetricFlow(segment, filamentDiameterByTool);
            case GCodePreviewColorMode.LineWidth:
                return segment.LineWidthMillimeters > 0d ? segment.LineWidthMillimeters : null;
            case GCodePreviewColorMode.LayerHeight:
                return double.IsFinite(layer.HeightMillimeters) && layer.HeightMillimeters > 0d
                    ? layer.HeightMillimeters
                    : null;
            case GCodePreviewColorMode.LayerTime:
                return double.IsFinite(layer.CommandedPlanarMotionTimeSeconds) &&
                       layer.CommandedPlanarMotionTimeSeconds > 0d
                    ? layer.CommandedPlanarMotionTimeSeconds
                    : null;
            case GCodePreviewColorMode.Acceleration:
                return double.IsFinite(segment.PrintAccelerationMillimetersPerSecondSquared) &&
                       segment.PrintAccelerationMillimetersPerSecondSquared > 0d
                    ? segment.PrintAccelerationMillimetersPerSecondSquared
                    : null;
            case GCodePreviewColorMode.Jerk:
                return double.IsFinite(segment.PrintJerkMillimetersPerSecond) &&
                       segment.PrintJerkMillimetersPerSecond >= 0d
                    ? segment.PrintJerkMillimetersPerSecond
                    : null;
            case GCodePreviewColorMode.PressureAdvance:
                return double.IsFinite(segment.PressureAdvance) && segment.PressureAdvance >= 0d
                    ? segment.PressureAdvance
                    : null;
            default:
                return null;
        }
    }
    /// <summary>
    /// Weak keys keep an entry only while its layer collection is alive. Lookup is by reference, so
    /// an equal but newly built list does not hit the cache.
    /// </summary>
    private static readonly ConditionalWeakTable<IEnumerable<GCodePreviewLayer>, MetricRangeCache> MetricRanges = new();

    public static (double Minimum, double Maximum) CalculateColorMetricRange(
        GCodePreviewColorMode colorMode,
        IEnumerable<GCodePreviewLayer> layers,
        IReadOnlyDictionary<int, double>? filamentDiameterByTool,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(layers);
        cancellationToken.ThrowIfCancellationRequested();
        // Feature and Fan skip the scan: Feature gives (0, 0), and Fan gives 0 to 100, matching
        // the clamp in CalculateColorMetric.
        if (colorMode == GCodePreviewColorMode.Feature)
            return (0, 0);
        if (colorMode == GCodePreviewColorMode.Fan)
            return (0, 100);

        // Pairs are sorted by tool and written in invariant round-trip form, so {1: 1.75, 0: 2.85}
        // becomes "0:2.85;1:1.75". Equal maps then share a key whatever their order or culture.
        string filamentKey = filamentDiameterByTool is null
            ? string.Empty
            : string.Join(
                ';',
                filamentDiameterByTool
                    .OrderBy(static pair => pair.Key)
                    .Select(static pair => $"{pair.Key}:{pair.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}"));
        var cache = MetricRanges.GetOrCreateValue(layers);
        var cacheKey = (colorMode, filamentKey);
        // Only the dictionary access is locked and the scan runs outside it, so two threads may
        // compute the same range and the later write stands.
        lock (cache.Values)
        {
            if (cache.Values.TryGetValue(cacheKey, out var cached))
                return cached;
        }

        double minimum = double.PositiveInfinity;
        double maximum = double.NegativeInfinity;
        int inspected = 0;
        foreach (var layer in layers)
        {
            // Cancellation is checked on the first layer and on every 256th after it.
            if ((inspected++ & 0xff) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            var statistics = GCodePreviewLayerStatistics.Get(layer, filamentDiameterByTool, cancellationToken);
            if (statistics.GetMetricRange(colorMode) is { } layerRange)
            {
                minimum = Math.Min(minimum, layerRange.Minimum);
                maximum = Math.Max(maximum, layerRange.Maximum);
            }
        }

        // If no layer reported a range, minimum stays infinite and the result falls back to (0,
        // 0).
        var range = double.IsFinite(minimum) ? (minimum, maximum) : (0.0, 0.0);
        lock (cache.Values)
        {
            // At 64 entries, the whole cache for this collection is cleared rather than one entry
            // being evicted.
            if (cache.Values.Count >= 64)
                cache.Values.Clear();
            cache.Values[cacheKey] = range;
        }
        return range;
    }

    private sealed class MetricRangeCache
    {
        public Dictionary<(GCodePreviewColorMode Mode, string Filaments), (double Minimum, double Maximum)> Values { get; } = new();
    }
}
