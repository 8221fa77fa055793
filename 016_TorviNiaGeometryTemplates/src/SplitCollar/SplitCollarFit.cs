namespace TorviNia.Geometry.Templates.SplitCollar;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Shaft-keyed relation between the cutter and the closing member.
///
/// Zero Overlap is an intended closed cantilever; positive overlap is a
/// crushing interference; negative overlap is a nominal gap. The live split
/// separation only opens/closes that gap and never changes this derivation.
/// </summary>
public sealed record SplitCollarShaftFit(
    SplitCollarRelationClass Class,
    double Cd,
    double Cr,
    double Overlap,
    SplitCollarShaftCoverage? Coverage,
    double GapZ,
    string CoverageText,
    string Why)
{
    public bool Off => Class == SplitCollarRelationClass.Off;
    /// <summary>
    /// Evaluated needs a coverage result and an overlap above 1e-6, so a zero-overlap closed
    /// cantilever and any nominal gap both read as not evaluated.
    /// </summary>
    public bool Evaluated => Coverage is not null && Overlap > 1e-6;
    public bool FullWidth => Coverage == SplitCollarShaftCoverage.Full;

    /// <summary>
    /// Each coverage maps to a fixed display key, and a missing coverage gives a null key rather
    /// than "none".
    /// </summary>
    public string? CoverageKey => Coverage switch
    {
        SplitCollarShaftCoverage.Full => "full",
        SplitCollarShaftCoverage.Partial => "partial",
        SplitCollarShaftCoverage.TouchEnd => "touchEnd",
        SplitCollarShaftCoverage.None => "none",
        _ => null,
    };
}

/// <summary>Closed hole-diameter relation. CloseTol is the closing-load line; nut-turn seating is not made an assumption here.</summary>
public sealed record SplitCollarHoleFit(double Ch, SplitCollarRelationClass Class, string Why);

/// <summary>Closed axial grip E and overlap = max(E - gap, 0).</summary>
public sealed record SplitCollarLengthFit(double E, double Overlap, bool Full, bool Flush, string Why);

/// <summary>Global-envelope containment/interference diagnostics, separate from host-inclusive layout overlap.</summary>
public sealed record SplitCollarSupportDomain(IReadOnlyList<string> Violations)
{
    /// <summary>
    /// The support domain is ok only when no violation was recorded.
    /// </summary>
    public bool Ok => Violations.Count == 0;
}

/// <summary>All live proof records for the fitted envelope. Washer/standard-size/turn proofs remain owned by the closed-hold doc.</summary>
public sealed record SplitCollarFastenerChecks(
    SplitCollarHoleFit Hole,
    SplitCollarSupportDomain Support,
    SplitCollarLengthFit Length,
    IReadOnlyList<SplitCollarBearingResult> Bearing)
{
    /// <summary>
    /// Bearing is complete only when every bolt has full head and nut bearing; an empty list counts
    /// as complete because All returns true.
    /// </summary>
    public bool BearingComplete => Bearing.All(b => b.Head.Full && b.Nut.Full);
}
