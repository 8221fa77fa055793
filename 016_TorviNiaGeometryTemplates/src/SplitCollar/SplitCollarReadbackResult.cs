
/*
 * Immutable record holding one split-collar readback: its source, per-member readings, three
 * scalar values, gap readings, ear lengths, an optional bore reading and a measurement error.
 */
namespace TorviNia.Geometry.Templates.SplitCollar;

public sealed record SplitCollarReadbackResult
{
    public required SplitCollarReadbackSource Source { get; init; }

    public required IReadOnlyList<SplitCollarMemberReading> Members { get; init; }

    public required double Zs { get; init; }
    public required double Xm { get; init; }
    public required double Xl { get; init; }

    public required SplitCollarGapReading GapRing { get; init; }

    public required SplitCollarGapReading GapLug { get; init; }

    /// <summary>
    /// Nullable, unlike GapRing and GapLug, so a readback may leave this and the next two gap
    /// readings unset.
    /// </summary>
    public SplitCollarGapReading? GapRingNeg { get; init; }

    public SplitCollarGapReading? GapLugNeg { get; init; }

    public SplitCollarGapReading? Bridge { get; init; }

    public required IReadOnlyList<double> EarLengths { get; init; }

    public SplitCollarBoreReading? Bore { get; init; }
    /// <summary>
    /// Required, so an object initializer that omits it does not compile.
    /// </summary>
    public required double MeasurementError { get; init; }
}
