namespace TorviNia.Core.Templates;

/// <summary>M/D hex nut (ISO 4032); Sf across-flats, E optional minimum thickness.</summary>
public sealed record KnobPullNut(
    double Sf,
    double M,
    double D,
    double? E,
    double ENominal,
    double? Nb)
{
    /// <summary>
    /// When E is null the nominal thickness ENominal stands in, and Nominal reports that case.
    /// </summary>
    public double EEffective => E ?? ENominal;
    public bool Nominal => E is null;
}

/// <summary>ISO 4762 cylindrical-head screw M.L.</summary>
public sealed record KnobPullScrew(
    double D,
    double L,
    double Dk,
    double K,
    double? U1,
    double? U2);

public sealed record KnobPullWasher(double? W, double? Wo, double? Wi);

public sealed record KnobPullBoard(double T, double Dh, double? P0);

/// <summary>Chosen outer envelope of a knob + pull profile. Pure geometry (mm) centered on the knob
/// axis. <see cref="Kind"/> "circ": radius R. Kind "rect": Hw×Hd rectangle, rounded in every
/// corner by Rr.</summary>
public sealed record KnobPullOuter(string Kind, double R, double Hw, double Hd, double Rr)
{
    /// <summary>
    /// Positive inside the outline, zero on it, negative outside; for "circ" with R = 10 the point
    /// (6, 8) gives 0.
    /// </summary>
    public double SignedDistance(double x, double z) => Kind == "circ"
        ? R - Math.Sqrt((x * x) + (z * z))
        : KnobPullPolygons.SignedDistanceRoundedRectangle(x, z, Hw, Hd, Rr);

    /// <summary>
    /// Distance from the axis to the outline along angle th; any Kind other than "circ" is treated
    /// as the rounded rectangle.
    /// </summary>
    public double Ray(double th) => Kind == "circ"
        ? R
        : KnobPullPolygons.RayRoundedRectangle(th, Hw, Hd, Rr);

    /// <summary>
    /// circleSegments only affects the circle; the rounded rectangle always uses 16.
    /// </summary>
    public TorviNia.Core.Models.CadVector2[] Polygon(int circleSegments = 192) => Kind == "circ"
        ? KnobPullPolygons.Circle(0, 0, R, circleSegments)
        : KnobPullPolygons.RoundedRectangle(Hw, Hd, Rr, 0, 0, 16);
}

/// <summary>A solver-resolved M-screw opening in the top cap (drawing + cut sizing).</summary>
public sealed record KnobPullHole(string Id, double X, double R);
