namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>Positions of the mechanism in cutting.</summary>
/// <param name="CutterHeight">The effective height of the tool over the bed.</param>
/// <param name="DisplayD">The cutting coordinate of d.</param>
/// <param name="DiagnosticB">The contact coordinate of b.</param>
/// <param name="StampStart">The position of the stamp start.</param>
/// <param name="CutTravel">The travel of the cut final segment.</param>
/// <param name="StampTravel">The travel of the stamp final segment.</param>
public sealed record CookieCutterPositions(
    double Zc,
    double Lift,
    double CutterHeight,
    double Relief,
    double DisplayD,
    double DiagnosticB,
    double StampStart,
    double CutTravel,
    double StampTravel,
    double TipZ,
    bool DemoPosition);
