/*
 * Holds a geometry check status, the number of comparisons made, an optional pair of triangle
 * indices and a comparison budget.
 */
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;

namespace TorviNia.Core.Exporting;

public sealed record CadMeshIntersectionReport(
    CadGeometryCheckStatus Status,
    long Comparisons,
    int? FirstTriangle = null,
    int? SecondTriangle = null)
{
    public long EffectiveComparisonBudget { get; init; }
}
