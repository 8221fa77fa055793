/*
 * Fit result: an overshoot amount, a location label and an optional point.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

public sealed record PlanterRoundRectFit(
    double Over, string Where, (double X, double Y)? At);
