namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>
/// A hanging hole against the material: its centre and radius, whether the centre is in material,
/// the net wall to the nearest boundary, that boundary's point and name, and the state
/// (ok, thin, touch, open, out).
/// </summary>
public sealed record HolidayPendantHoleCheck(
    string Id, string Name, (double X, double Y) C, double R, bool In, double Net, (double X, double Y) At,
    string Which, string State)
{
    public double Cx => C.X;
    public double Cy => C.Y;
}

/// <summary>
/// A bridge or spoke connection: its width, midpoint, the necks at both ends, the weakest of the
/// three, the field it belongs to, and the state (ok, thin, loose).
/// </summary>
public sealed record HolidayPendantConnCheck(
    string Kind, string Id, string Name, double W, (double X, double Y) At, double A, double B, double Neck,
    string Field, string State)
{
    /// <summary>The midpoint.</summary>
    public (double X, double Y) Q => At;
    /// <summary>End A joins nothing.</summary>
    public bool LooseA => A <= HolidayPendantEvaluator.Eps;
    /// <summary>End B joins nothing.</summary>
    public bool LooseB => B <= HolidayPendantEvaluator.Eps;
}

/// <summary>The floor left under the engraving: base thickness, engraving depth, floor and state (ok, thin, through).</summary>
public sealed record HolidayPendantFloor(double T, double Dp, double Floor, string State);

/// <summary>One emboss region: its area, the supported and overhanging areas, a point in it and its source name.</summary>
public sealed record HolidayPendantEmboss(double Area, double Support, double Over, (double X, double Y) Q, string Source);
