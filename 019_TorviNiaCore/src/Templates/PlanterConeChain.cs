using System;

namespace TorviNia.Core.Templates;

/// <summary>A frustum planter: wall normal to the outer slope.</summary>
/// <remarks>
/// <para>
/// Coordinates: z runs from 0 at the outer floor up to Top at the rim; the
/// inner floor lies at Bottom.
/// </para>
/// <para>
/// The wall thickness is normal to the slope, so the horizontal thickness is
/// larger than the wall by a factor of 1/cos(a).
/// </para>
/// </remarks>
public sealed record PlanterConeChain(
    double MouthInner, double FloorInner, double Depth, double Wall, double Bottom)
{
    /// <summary>Slope of the inner surface (radial run per unit rise).</summary>
    public double K => (MouthInner - FloorInner) / (2 * Depth);

    /// <summary>Horizontal wall thickness.</summary>
    public double HorizontalWall => Wall * Math.Sqrt(1 + K * K);

    /// <summary>
    /// Rim height measured from the outer floor, so Depth is inner depth only.
    /// </summary>
    public double Top => Bottom + Depth;

    /// <summary>
    /// Linear in z with the inner floor at Bottom as origin, so z below Bottom (down to the outer
    /// floor at 0) extrapolates inward. Example: FloorInner 100, K 0.25, Bottom 10 gives radius
    /// 47.5 at z 0.
    /// </summary>
    public double InnerRadiusAt(double z) => FloorInner / 2 + K * (z - Bottom);
    public double OuterRadiusAt(double z) => InnerRadiusAt(z) + HorizontalWall;

    /// <summary>
    /// Evaluated at z 0, below the inner floor, so it follows the extended slope.
    /// </summary>
    public double OuterBottomDiameter => 2 * OuterRadiusAt(0);
    public double MouthOuterDiameter => 2 * OuterRadiusAt(Top);
    public double FloorRadius => InnerRadiusAt(Bottom);
}
