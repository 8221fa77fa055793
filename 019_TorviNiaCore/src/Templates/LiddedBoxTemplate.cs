/*
 * Immutable records carry the dimensions of a lidded box template: slide-fit measurements, a knob,
 * grip ribs and the cells laid out inside. Apart from one derived length, they only hold values
 * and check nothing.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record LiddedBoxSlideFit
{
    public double Ts { get; init; }
    public double Cn { get; init; }
    public double Cl { get; init; }
    public double Ca { get; init; }
    public double Tro { get; init; }
    public double Tp { get; init; }
    public double Tlip { get; init; }
    public double Slot { get; init; }
    public double XPost { get; init; }
    public double Wp { get; init; }
    public double YF { get; init; }
    public double YB { get; init; }
    /// <summary>
    /// Recomputed on each read, so it follows YF and YB after a with-expression; YF 2 and YB 50
    /// give 48.
    /// </summary>
    public double Lp => YB - YF;
    public double Engagement { get; init; }
    public double ZPlate { get; init; }
    public double ZTop { get; init; }
    public double YRail0 { get; init; }
    public double Safe { get; init; }
    public double RailBase { get; init; }
    /// <summary>
    /// Null when absent; otherwise an unnamed pair of doubles, as is SlotCut.
    /// </summary>
    public (double, double)? Tab { get; init; }
    public (double, double)? SlotCut { get; init; }
    public double LipInner { get; init; }
}

public sealed record LiddedBoxKnob(double D, double H);

public sealed record LiddedBoxGripRibs(int Count, double Width, double Height);

/// <summary>
/// Center is stored rather than derived from Polygon, so nothing here keeps the two in agreement.
/// </summary>
public sealed record LiddedBoxCell(string Id, CadVector2[] Polygon, double Width, double Depth, bool Locked, CadVector2 Center);
