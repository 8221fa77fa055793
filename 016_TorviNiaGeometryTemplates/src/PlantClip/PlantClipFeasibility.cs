/*
 * Immutable result shapes for a plant clip fit check: a positional seat record and a class whose
 * init-only properties are set once when the check is built, with Cover read through from
 * Coverage.
 */
namespace TorviNia.Geometry.Templates.PlantClip;

public sealed record PlantClipSeat(double Gap, string Part, double D, double Z0, double Z1, double Offset, bool Out, double Dx, double Dy, string At);

public sealed class PlantClipFitCheck
{
    public bool Use { get; init; }

    public PlantClipCoverage? Coverage { get; init; }

    /// <summary>
    /// Null whenever Coverage is null; otherwise mirrors the Cover value of Coverage.
    /// </summary>
    public string? Cover => Coverage?.Cover;

    public PlantClipGapMin? Current { get; init; }

    public PlantClipGapMin? Base { get; init; }

    public PlantClipGapMin? Spec { get; init; }

    public PlantClipSeat? Seat { get; init; }

    public string? Unknown { get; init; }

    public double Effective { get; init; }

    public double Eccentricity { get; init; }

    public IReadOnlyList<PlantClipGapPart> Parts { get; init; } = [];

    public double? NominalGap { get; init; }

    public (double Angle, string Unit)? Goal { get; init; }

    public (string State, string Why)? GoalState { get; init; }
}
