using System;
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// One hole of the module (cfsmbb-v1 §3.1). Index is the position in the exported hole list. Ray and the margins are
/// filled in after construction.
/// </summary>
public sealed record PlanterHole(
    int Index,
    string Name,
    (double X, double Y) Center,
    double Radius,
    IReadOnlyList<(double X, double Y)> Polygon)
{
    /// <summary>Margin against the edge (§3.3.2 D-2); NaN until it is filled in.</summary>
    public double EdgeMargin { get; set; } = double.NaN;

    /// <summary>Margin against the polygon (§3.3.3); NaN until it is filled in.</summary>
    public double PolygonMargin { get; set; } = double.NaN;

    /// <summary>Release direction entries, or empty when none is set (§3.3.4).</summary>
    public IReadOnlyList<string> Ray { get; set; } = Array.Empty<string>();

    /// <summary>Connection flag (§3.3.4); null when not determined.</summary>
    public bool? Connected { get; set; }
}
