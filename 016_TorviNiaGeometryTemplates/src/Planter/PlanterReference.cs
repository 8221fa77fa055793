/*
 * Immutable record with a planter reference's shape, source, optional sizes, area or polygon
 * outline, cover text, and fit result with where and at position.
 */
namespace TorviNia.Geometry.Templates.Planter;

public sealed record PlanterReference(
    bool Used,
    string Shape,
    string Source,
    double? Hx,
    double? Hy,
    double? Radius,
    (double X, double Y)? Area,
    IReadOnlyList<(double X, double Y)>? Polygon,
    double? Hz,
    bool HzBad,
    string Cover,
    double? Ht,
    string Unknown,
    bool? Fits,
    double? Over,
    string Where,
    (double X, double Y)? At,
    string Lim,
    string CoverText)
{
}
