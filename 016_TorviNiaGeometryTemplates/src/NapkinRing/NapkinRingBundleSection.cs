/*
 * An ellipse or circle section with its two radii, angle and centre, plus helpers that return
 * moved copies.
 */
namespace TorviNia.Geometry.Templates.NapkinRing;

public readonly record struct NapkinRingBundleSection(
    bool IsEllipse,
    double Ra,
    double Rb,
    double Angle,
    double Cx,
    double Cy)
{
    public bool IsCircle => Math.Abs(Ra - Rb) < 1e-12;

    public NapkinRingBundleSection At(double cx, double cy) => this with { Cx = cx, Cy = cy };

    /// <summary>
    /// Zero offsets return the same value instead of building a copy.
    /// </summary>
    public NapkinRingBundleSection Shifted(double dx, double dy) =>
        dx == 0 && dy == 0 ? this : this with { Cx = Cx + dx, Cy = Cy + dy };
}
