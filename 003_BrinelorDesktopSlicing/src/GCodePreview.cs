/*
 * Immutable records holding G-code preview data: each layer's segments, timing, bed temperature
 * range, and its retraction and seam markers, plus per-feature totals.
 */
using System.Numerics;

namespace Brinelor.Desktop.Slicing;

public readonly record struct GCodeRetractionMarker(
    double X,
    double Y,
    double Z,
    int ToolIndex,
    GCodeRetractionKind Kind,
    double AmountMillimeters,
    int VisibleAfterSegmentCount);

public readonly record struct GCodeSeamMarker(
    double X,
    double Y,
    double Z,
    int ToolIndex,
    int VisibleAfterSegmentCount);

public sealed record GCodePreviewLayer(
    int Index,
    string SourceLabel,
    double Z,
    double HeightMillimeters,
    IReadOnlyList<GCodePreviewSegment> Segments,
    int MoveCount,
    double CommandedPlanarMotionTimeSeconds)
{
    /// <summary>
    /// The bed temperature bounds are nullable, and HasUnspecifiedBedTemperature is a separate
    /// flag, so a layer can hold a range and an unspecified case together.
    /// </summary>
    public double? MinimumBedTemperatureCelsius { get; init; }
    public double? MaximumBedTemperatureCelsius { get; init; }
    public bool HasUnspecifiedBedTemperature { get; init; }
    /// <summary>
    /// Both marker lists default to empty arrays, so a layer created without them has empty lists
    /// instead of null.
    /// </summary>
    public IReadOnlyList<GCodeRetractionMarker> RetractionMarkers { get; init; } = Array.Empty<GCodeRetractionMarker>();
    public IReadOnlyList<GCodeSeamMarker> SeamMarkers { get; init; } = Array.Empty<GCodeSeamMarker>();
}

public sealed record GCodePreviewFeatureSummary(
    GCodeFeatureKind Feature,
    double PathLengthMillimeters,
    double CommandedMotionTimeSeconds,
    int SegmentCount);
