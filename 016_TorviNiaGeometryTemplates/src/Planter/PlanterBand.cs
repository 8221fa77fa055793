/*
 * Pairs a bottom and a top ring of Clipper2 integer points.
 */
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.Planter;

public sealed record PlanterBand(Point64[] Bottom, Point64[] Top);
