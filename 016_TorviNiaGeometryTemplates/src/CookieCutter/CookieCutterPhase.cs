using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>One phase of the tool as a straight segment of limited displacement.</summary>
/// <param name="Id">The phase identity.</param>
/// <param name="Mover">Who moves in the phase.</param>
/// <param name="Length">Phase displacement per one pressing period.</param>
/// <param name="Z0">The logical coordinate at the phase start.</param>
/// <param name="Rows">The rows of the phase.</param>
/// <param name="Soft">The soft path; <see langword="null"/> when absent.</param>
public sealed record CookieCutterPhase(
    CookieCutterPhaseId Id,
    CookieCutterMember Mover,
    double Length,
    double Z0,
    bool Mirror,
    IReadOnlyList<CookieCutterPathRow> Rows,
    CookieCutterSoftBand? Soft)
{
    /// <summary>The model code of the phase.</summary>
    public string Code => Id switch
    {
        CookieCutterPhaseId.Cut => "cut",
        CookieCutterPhaseId.Stamp => "stamp",
        CookieCutterPhaseId.StampUp => "stampUp",
        _ => "cutUp",
    };
}
