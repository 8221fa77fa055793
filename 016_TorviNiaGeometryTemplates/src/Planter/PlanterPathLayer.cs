using System;
using System.Collections.Generic;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.Planter;

/// One carrying layer's physical section: cross-section area, and (when two-sided) the inner void outline.
public sealed record PlanterPathLayer(
    string Name,
    double Za,
    double Zb,
    Func<double, IReadOnlyList<(double X, double Y)>> Section,
    Func<double, IReadOnlyList<(double X, double Y)>>? Inner = null,
    IReadOnlyList<IReadOnlyList<(double X, double Y)>>? Holes = null);
