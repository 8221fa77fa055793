/*
 * Immutable record of a check's status, error code, optional floor height and depth, triangle
 * counts, areas and work counters.
 */
namespace TorviNia.Core.Ai.Validation;
public sealed record GeometryDimpleFloorResult(
    string Status,
    string ErrorCode,
    double? FloorZ,
    double? Depth,
    int InspectedTriangles,
    int FloorTriangles,
    double OpeningArea,
    double CoveredArea)
{
    /// <summary>
    /// Init-only, so these counters stay zero unless set in an object initializer when the record
    /// is built.
    /// </summary>
    public long ClipOperations { get; init; }

    public long ProjectionComparisons { get; init; }
}
