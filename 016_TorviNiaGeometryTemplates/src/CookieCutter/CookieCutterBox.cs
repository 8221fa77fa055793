/*
 * Axis-aligned box held as lower and upper bounds per axis, shifted or merged into new values.
 */
namespace TorviNia.Geometry.Templates.CookieCutter;

public readonly record struct CookieCutterBox(double X0, double X1, double Y0, double Y1, double Z0, double Z1)
{
    public IReadOnlyList<double> Size => [X1 - X0, Y1 - Y0, Z1 - Z0];

    public CookieCutterBox ShiftZ(double dz) => this with { Z0 = Z0 + dz, Z1 = Z1 + dz };

    /// <summary>
    /// Per-axis min and max: X 0–2 merged with 1–5 gives 0–5.
    /// </summary>
    public CookieCutterBox Union(CookieCutterBox o) => new(Math.Min(X0, o.X0), Math.Max(X1, o.X1),
        Math.Min(Y0, o.Y0), Math.Max(Y1, o.Y1), Math.Min(Z0, o.Z0), Math.Max(Z1, o.Z1));
}
