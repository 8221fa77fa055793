/*
 * Holds an axis-aligned box as min and max bounds per axis, which can be shrunk inward and checked
 * for positive extent.
 */
namespace TorviNia.Geometry.Templates.FlowerFrog;

/// <summary>Αξονοευθυγραμμισμένο περιέχον bounding-box.</summary>
public sealed record FlowerFrogBox(double X0, double X1, double Y0, double Y1, double Z0, double Z1)
{
    /// <summary>
    /// Each face moves inward by e, so each extent drops by 2e: X 0..3 with e = 1 becomes 1..2.
    /// </summary>
    public FlowerFrogBox Shrink(double e) =>
        new(X0 + e, X1 - e, Y0 + e, Y1 - e, Z0 + e, Z1 - e);

    /// <summary>
    /// Each extent must exceed 1e-7, so shrinking by half a side or more makes the box invalid.
    /// </summary>
    public bool Valid => X1 > X0 + 1e-7 && Y1 > Y0 + 1e-7 && Z1 > Z0 + 1e-7;
}
