namespace TorviNia.Core.Templates;

/// <summary>
/// The usable label area of one target: its kind ("pad" or flat), the span along the front (U0 to
/// U1), the height span (Z0 to Z1), the label plane, the cell depth, the cells it covers, and for a
/// pad the semi-axes of the front arc and whether that arc is a circle.
/// </summary>
public sealed record PenHolderLabelArea(
    string Target,
    string Kind,
    double U0,
    double U1,
    double Z0,
    double Z1,
    double YPlane,
    double Depth,
    IReadOnlyList<string> Cells,
    double PadA,
    double PadB,
    bool PadCircle)
{
    public double Width => U1 - U0;
    public double Height => Z1 - Z0;

    /// <summary>
    /// Distance from the front apex of the arc back to the wall at u; 0 at the apex and PadB at the
    /// ends of the arc.
    /// </summary>
    public double GapAt(double u)
    {
        var t = PadA > 0 ? Math.Clamp(u / PadA, -1, 1) : 0;
        var wall = PadCircle
            ? Math.Sqrt(Math.Max(0, PadA * PadA - u * u))
            : PadB * Math.Sqrt(Math.Max(0, 1 - t * t));
        return PadB - wall;
    }
}
