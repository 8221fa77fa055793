using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// One foot of the linked module chain (cfsmbb-v1 §3.5.1 F-7). Index is the position in the exported foot list; Top and
/// Bottom are this foot's previous/next seat curves in the shared world frame.
/// </summary>
public sealed record PlanterFoot(
    int Index,
    string Name,
    (double X, double Y) Center,
    (double X, double Y) U,
    (double X, double Y) V,
    double Theta,
    IReadOnlyList<(double X, double Y)> Top,
    IReadOnlyList<(double X, double Y)> Bottom)
{
    /// <summary>Margin of this foot; NaN until it is filled in.</summary>
    public double Margin { get; set; } = double.NaN;
}
