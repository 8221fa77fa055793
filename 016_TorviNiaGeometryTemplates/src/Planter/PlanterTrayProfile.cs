/*
 * Carries a tray's resolved sizes and outlines. A value applies to only one shape or mode is left
 * as NaN when it does not apply, and the derived members select values according to Shape.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

public sealed class PlanterTrayProfile
{
    public required double Ht { get; init; }
    public required double Wall { get; init; }
    public required double Bottom { get; init; }
    /// <summary>
    /// The total height is the floor thickness plus the wall height.
    /// </summary>
    public double H => Bottom + Ht;
    public required string Shape { get; init; }
    /// <summary>
    /// For a round tray both half-extents and the corner radius equal Ri.
    /// </summary>
    public double Hx => Shape == "round" ? Ri : L / 2;
    public double Hy => Shape == "round" ? Ri : W / 2;
    public double CornerRadius => Shape == "round" ? Ri : Math.Max(0, R);
    public double Ri { get; init; } = double.NaN;
    public double Ro { get; init; } = double.NaN;
    public double L { get; init; } = double.NaN;
    public double W { get; init; } = double.NaN;
    public double R { get; init; } = double.NaN;
    public double Rout { get; init; } = double.NaN;
    public double G { get; init; } = double.NaN;
    public double ZRim { get; init; } = double.NaN;
    public double ZMax { get; init; } = double.NaN;
    public double RPot { get; init; } = double.NaN;
    public bool Below { get; init; }
    public required IReadOnlyList<(double X, double Y)>? Inner { get; init; }
    public required IReadOnlyList<(double X, double Y)> Outer { get; init; }
    /// <summary>
    /// Pairs the analytic area with the area of the outline that is actually built: a circle
    /// against its 96-sided polygon, or the rounded-rectangle formula against the Inner polygon, or
    /// 0 when Inner is null.
    /// </summary>
    public (double Exact, double Boolean) InnerArea => Shape == "round" ? (Math.PI * Ri * Ri, PlanterPlanar.RegularPolygonArea(96, Ri)) : (PlanterPlanar.RoundRectArea(L / 2, W / 2, Math.Max(0, R)), Inner is null ? 0 : Math.Abs(PlanterPlanar.Area(Inner)));
}
