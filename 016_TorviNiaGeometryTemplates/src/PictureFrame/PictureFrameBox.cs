namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>
/// An axis-aligned box with a label: its extent given as intervals on
/// the three axes (x, y, z).
/// </summary>
public sealed record PictureFrameBox(
    string N,
    double X0, double X1,
    double Y0, double Y1,
    double Z0, double Z1)
{
    /// <summary>
    /// Stop, Seat and Exp default to false unless set at initialization.
    /// </summary>
    public bool Stop { get; init; }

    public bool Seat { get; init; }

    public bool Exp { get; init; }

    /// <summary>
    /// Null when the box has no raised top; otherwise holds an X value paired with a Top value.
    /// </summary>
    public (double Z0, double Sl)? Top { get; init; }

    /// <summary>
    /// The bounding coordinate along each axis, 0 being X.
    /// </summary>
    public double Lo(int ax) => ax switch { 0 => X0, 1 => Y0, _ => Z0 };

    /// <summary>
    /// The other end of <see cref="Lo"/>.
    /// </summary>
    public double Hi(int ax) => ax switch { 0 => X1, 1 => Y1, _ => Z1 };
}
