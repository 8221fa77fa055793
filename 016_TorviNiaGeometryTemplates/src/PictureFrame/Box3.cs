/*
 * Axis-aligned 3D box with minimum and maximum bounds on each axis.
 */
namespace TorviNia.Geometry.Templates.PictureFrame;

internal readonly record struct Box3(double X0, double X1, double Y0, double Y1, double Z0, double Z1)
{
    /// <summary>
    /// Returns the largest per-axis separation: X spans 0..1 and 3..4 give 2, and the result is
    /// negative when the boxes overlap on every axis.
    /// </summary>
    public static double Gap(Box3 a, Box3 b) =>
        Math.Max(
            Math.Max(
                Math.Max(b.X0 - a.X1, a.X0 - b.X1),
                Math.Max(b.Y0 - a.Y1, a.Y0 - b.Y1)),
            Math.Max(b.Z0 - a.Z1, a.Z0 - b.Z1));
}
