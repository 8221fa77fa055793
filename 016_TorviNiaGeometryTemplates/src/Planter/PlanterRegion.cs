/*
 * Polygon region: an outer ring, hole rings and its area.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

public sealed record PlanterRegion(
    IReadOnlyList<(double X, double Y)> Outer,
    IReadOnlyList<IReadOnlyList<(double X, double Y)>> Holes,
    double Area);
