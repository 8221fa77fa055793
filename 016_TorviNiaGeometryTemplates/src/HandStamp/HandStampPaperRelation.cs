/*
 * Describes how a stamp relates to the paper: its scope state, an optional unknown reason,
 * extents, a gap with its Z error band, and coverage. It also holds a box relation row, the
 * material parts and the overlaps.
 */
namespace TorviNia.Geometry.Templates.HandStamp;

public sealed class HandStampPaperRelation
{
    /// <summary>
    /// The list properties start empty, so MaterialGap, MaterialLow and FaceOver can be read even
    /// when no init sets them.
    /// </summary>
    internal HandStampPaperRelation(HandStampReferenceScope state, HandStampUnknownWhy? why = null)
    {
        State = state;
        Why = why;
        Over = [];
        MaterialWho = [];
        HitWho = [];
    }

    public HandStampReferenceScope State { get; }
    public HandStampUnknownWhy? Why { get; }
    public double X0 { get; internal init; }
    public double X1 { get; internal init; }
    public double Y0 { get; internal init; }
    public double Y1 { get; internal init; }
    public double Z { get; internal init; }
    public double ErrorZ { get; internal init; }
    public double Gap { get; internal init; }
    /// <summary>
    /// The band is Gap ± ErrorZ. For example, Gap 2 with ErrorZ 0.5 gives GapLo 1.5 and GapHi 2.5.
    /// </summary>
    public double GapLo => Gap - ErrorZ;
    public double GapHi => Gap + ErrorZ;
    public HandStampGapClass Class { get; internal init; }
    public HandStampPaperCoverage Coverage { get; internal init; }
    public double OverlapArea { get; internal init; }
    public double ContactArea { get; internal init; }
    public double InkArea { get; internal init; }
    public HandStampBoxRelation Row { get; internal init; }
    public HandStampGapClass Material { get; internal init; }
    public IReadOnlyList<HandStampPart> MaterialWho { get; internal init; }
    public IReadOnlyList<HandStampPaperOverlap> Over { get; internal init; }
    /// <summary>
    /// Both values come from the first entry of Over and are null when Over is empty.
    /// </summary>
    public double? MaterialGap => Over.Count > 0 ? Over[0].Gap : null;
    public HandStampPart? MaterialLow => Over.Count > 0 ? Over[0].Part : null;
    public IReadOnlyList<HandStampPart> HitWho { get; internal init; }

    /// <summary>
    /// True only for Full or Partial coverage.
    /// </summary>
    public bool FaceOver => Coverage is HandStampPaperCoverage.Full
        or HandStampPaperCoverage.Partial;
}
