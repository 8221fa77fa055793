/*
 * Holds the plain data for knob-pull templates: immutable records for bearing, board contact,
 * seat, chain part and environment, plus mutable result classes for the chain, finger and
 * position. Measurements on these classes start as NaN, so an unset value stays visible and
 * spreads through any arithmetic that uses it. Members with internal setters can be changed only
 * inside this assembly, while init-only and required members are fixed once the object is built.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record KnobPullBearing(double High, double Low, double Nominal, bool Exact);

public sealed record KnobPullBoardContact(double Area, double Full, bool Unknown, double Offset);

public sealed record KnobPullSeat(double Area, double Ring, string On, double Offset);

public sealed record KnobPullChainPart(string Name, string State, IReadOnlyList<string> Why);

/// <summary>
/// Gathers chain results. The lists and the dictionary are created empty with the object and cannot
/// be replaced, only filled.
/// </summary>
public sealed class KnobPullChain
{
    public bool Known { get; internal set; }
    public bool Thread { get; internal set; }
    public KnobPullSeat Head { get; internal set; }
    public KnobPullSeat HeadOnWasher { get; internal set; }
    public List<string> Why { get; } = [];
    public List<string> Unknown { get; } = [];
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive and culture-independent, so "Nut" and "nut" are
    /// separate entries.
    /// </summary>
    public Dictionary<string, KnobPullChainPart> Parts { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// NaN marks a value not yet computed; the derived properties below read these fields directly,
    /// so they stay NaN until their inputs are set.
    /// </summary>
    public double T { get; internal set; } = double.NaN;
    public double W { get; internal set; } = double.NaN;
    public double L { get; internal set; } = double.NaN;
    public double S { get; internal set; } = double.NaN;
    public double M { get; internal set; } = double.NaN;
    public double B { get; internal set; } = double.NaN;
    public double YHead { get; internal set; } = double.NaN;
    public double YTip { get; internal set; } = double.NaN;
    public double NutEnd { get; internal set; } = double.NaN;
    /// <summary>
    /// With YTip 12 and NutEnd 10 this gives 2; if NutEnd is 13 it gives -1, since nothing here
    /// clamps the sign.
    /// </summary>
    public double Protrusion => YTip - NutEnd;
    public double Clearance => B - YTip;
    public double V1 { get; internal set; } = double.NaN;
    public double V2 { get; internal set; } = double.NaN;
    public double YU1 { get; internal set; } = double.NaN;
    public double YU2 { get; internal set; } = double.NaN;
    /// <summary>
    /// Clamps a reversed span to zero, so V1 3 and V2 1 give 0. Math.Max returns NaN when either
    /// input is NaN, so EFull stays NaN until both ends are set.
    /// </summary>
    public double EFull => Math.Max(0, V2 - V1);
    public double E { get; internal set; } = double.NaN;
}

/// <summary>
/// All members are init-only, so a grip is fixed once built, and any value not supplied stays NaN.
/// </summary>
public sealed class KnobPullGrip
{
    public double RMin { get; init; } = double.NaN;
    public double RMax { get; init; } = double.NaN;
    public double Neck { get; init; } = double.NaN;

    public double Surround { get; init; } = double.NaN;
    public double Margin { get; init; } = double.NaN;
    public double MarginTip { get; init; } = double.NaN;
    public double BackClearance { get; init; } = double.NaN;
    public double BackAtFillet { get; init; } = double.NaN;
    public double Reach { get; init; } = double.NaN;
    public double ValleyDepth { get; init; } = double.NaN;
    public double Chord { get; init; } = double.NaN;
    public double SpanX { get; init; } = double.NaN;
    public double SpanZ { get; init; } = double.NaN;

    public double Opening { get; init; } = double.NaN;
    public double Straight { get; init; } = double.NaN;
    public double Under { get; init; } = double.NaN;
    public double UnderAtFillet { get; init; } = double.NaN;
}

public sealed class KnobPullFinger
{
    public double Ft { get; init; }
    public double Fw { get; init; }
    public double Fd { get; init; }
    public double Penetration { get; internal set; }
    public double BoardGap { get; internal set; }
    public string HitName { get; internal set; } = "";
    /// <summary>
    /// Unlike the NaN fields, this starts at positive infinity, and its paired name starts empty
    /// until code in this assembly assigns both.
    /// </summary>
    public double Clearance { get; internal set; } = double.PositiveInfinity;
    public string ClearanceName { get; internal set; } = "";
    public double Side { get; internal set; } = double.PositiveInfinity;
    public string SideName { get; internal set; } = "";
    public double Rh { get; internal set; } = double.NaN;
    public double RTip { get; internal set; } = double.NaN;
    public double Rc { get; internal set; } = double.NaN;
    public double Yc { get; internal set; } = double.NaN;
    public double YBottom { get; internal set; } = double.NaN;
    public double YTop { get; internal set; } = double.NaN;
    public double HalfWidth { get; internal set; } = double.NaN;
    public double HalfThickness { get; internal set; } = double.NaN;
    public double Round { get; internal set; } = double.NaN;
}

public sealed class KnobPullPocketMetrics
{
    public double Residual { get; init; }
    public CadVector2 ResidualAt { get; init; }
    public double Channel { get; init; }
    public double? EdgeAngle { get; init; }
    public double? Rotation { get; init; }
    public bool? Fits { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a metrics object built without exit points enumerates
    /// nothing.
    /// </summary>
    public IReadOnlyList<CadVector2> ExitPoints { get; init; } = Array.Empty<CadVector2>();
    public KnobPullBearing? Bearing { get; init; }
    /// <summary>
    /// Board must be given at construction; the other measures here may be left at zero or null.
    /// </summary>
    public required KnobPullBoardContact Board { get; init; }
    public double OuterArea { get; init; }
}

public sealed record KnobPullEnvironment(double? Sb, double? Depth, bool Through, double? Limit);

public sealed class KnobPullPosition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required double X { get; init; }
    public required double Phi { get; init; }
    public required string Entry { get; init; }
    public required KnobPullOuter Outer { get; init; }
    /// <summary>
    /// These members start null or zero and can be filled only by code in this assembly, after the
    /// required identity fields above are set.
    /// </summary>
    public KnobPullHole? Hole { get; internal set; }
    public double Dx { get; internal set; }
    public double? HoleClearance { get; internal set; }
    public KnobPullPocketMetrics? Metrics { get; internal set; }
    public double? EdgeOut { get; internal set; }
}
