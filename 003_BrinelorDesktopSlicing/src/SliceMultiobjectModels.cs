/*
 * Immutable records carrying each object's model path, setting overrides, extruder, placement and
 * painted triangle facets into a slice request.
 */
using Brinelor.Desktop.PaintGeometry;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// Omitted optional arguments leave overrides, transform and both facet lists null and the extruder
/// index at 0.
/// </summary>
public sealed record SliceObjectInput(
    Guid ObjectId,
    string ModelPath,
    IReadOnlyDictionary<string, string>? Overrides = null,
    int ExtruderIndex = 0,
    SliceObjectTransform? Transform = null,
    IReadOnlyList<SliceSupportFacet>? SupportFacets = null,
    IReadOnlyList<SliceMaterialFacet>? MaterialFacets = null);

public sealed record SliceSupportFacet(int TriangleIndex, SliceSupportFacetKind Kind);

public sealed record SliceMaterialFacet(
    int TriangleIndex,
    int ExtruderIndex,
    string SubdivisionPath = "",
    SlicePaintHeightBand? HeightBand = null);

public sealed record SlicePaintHeightBand(
    double First,
    double Second,
    double Third,
    double Minimum,
    double Maximum)
{
    /// <summary>
    /// Builds a MaterialPaintPartition.Band from the same five values and returns its IsValid, so
    /// both types share one validity rule.
    /// </summary>
    public bool IsValid => new MaterialPaintPartition.Band(
        First,
        Second,
        Third,
        Minimum,
        Maximum).IsValid;
}

public sealed record SliceObjectTransform(
    double PivotX,
    double PivotY,
    double PivotZ,
    double PositionX,
    double PositionY,
    double PositionZ,
    double RotationX,
    double RotationY,
    double RotationZ,
    double UniformScale)
{
    /// <summary>
    /// Per-axis scales default to 1 unless set in an initializer, separately from the UniformScale
    /// constructor value.
    /// </summary>
    public double ScaleX { get; init; } = 1d;
    public double ScaleY { get; init; } = 1d;
    public double ScaleZ { get; init; } = 1d;
}
