/*
 * Value-type 3D box stored as a pair of bounds per axis.
 */
namespace TorviNia.Geometry.Templates.Stencil;

public readonly record struct StencilBox3(double X0, double X1, double Y0, double Y1, double Z0, double Z1)
{
    /// <summary>
    /// Per-axis extents in x, y, z order, each the second bound minus the first.
    /// </summary>
    public IReadOnlyList<double> Size => [X1 - X0, Y1 - Y0, Z1 - Z0];
}
