/*
 * Immutable records carry solver results: a pairwise clearance check, a hit found at some progress
 * along a moving part's path, and a pull outcome that can hold several such hits. Unset numeric
 * fields default to NaN, and NaN never equals itself, so test them with double.IsNaN.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record ToothbrushRackPair(
        string A, string B, string Kind, string Mover, double Gap, double Overlap,
        bool Envelope, string EnvelopeWhy, double EnvelopeDiameter);

public sealed record ToothbrushRackPathHit(
        double Progress, string Mover, string Obstacle, string Other, double Amount,
        double Overlap = double.NaN, bool Envelope = false, string EnvelopeWhy = null,
        double EnvelopeDiameter = double.NaN, int ObstacleIndex = 0)
{
    /// <summary>
    /// Matches exactly three obstacle labels, case-sensitively; any other string, including null,
    /// gives false.
    /// </summary>
    public bool IsBrush => Obstacle is "brushHandle" or "brushHandleExt" or "brushHead";
    public bool IsCeiling => Obstacle == "ceiling";
}

public sealed record ToothbrushRackPull(
        string State,
        double Rise = double.NaN,
        double Base = double.NaN,
        int Direction = -1,
        double Away = 0,
        double ExitHalf = double.NaN,
        int Samples = 0,
        ToothbrushRackPathHit Hit = null,
        ToothbrushRackPathHit Maybe = null,
        ToothbrushRackPathHit Close = null,
        double NeedTop = double.NaN,
        IReadOnlyList<double> Tried = null,
        string RaiseWhy = null,
        ToothbrushRackPathHit RaiseHit = null);
