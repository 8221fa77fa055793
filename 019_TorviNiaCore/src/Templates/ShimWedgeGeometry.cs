using System;
using System.Collections.Generic;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>Spatial relation of a wedge-contact sample to a butt-plane grip/datum pad.</summary>
public sealed record ShimWedgeCellContact(string Kind, int Groove, double Area, double DMin, double DMax,
    IReadOnlyList<CadVector2> Polygon, bool Parallel, string Class);
public sealed record ShimWedgeContactSegment(CadVector2 A, CadVector2 B, string Kind);
/// <summary>One marked wedge-contact position <c>Q</c> on the butt plane.</summary>
public sealed record ShimWedgeContactPoint(CadVector2 Q, string Kind, bool Cross = false);
/// <summary>How a wedge position on the butt plane relates to the holding pad — its surface, its clearance (+ gap, − interference), its kind and groove. <c>InPad</c> is whether it is inside the pad footprint at all; the rest are meaningful only when <c>InPad</c>.</summary>
public sealed record ShimWedgeCenter(bool InPad, double Surface = double.NaN, double Diff = double.NaN,
    string Kind = "", int Groove = -1)
{
    /// <summary>
    /// The three flags never overlap. Diff exactly -0.005 counts as Near, not Interfering, and a
    /// gap above 0.005 sets none of them. A NaN Diff also leaves all three false, because every
    /// comparison with NaN is false.
    /// </summary>
    public bool Interfering => InPad && Diff < -0.005;            // the wedge would cut into material beyond the tolerance
    /// <summary>
    /// A tolerance of 1e-7 absorbs rounding noise, so a computed Diff of 3e-9 still counts as
    /// touching rather than near.
    /// </summary>
    public bool Touch       => InPad && Math.Abs(Diff) <= 1e-7;
    /// <summary>
    /// Near covers clearances larger than 1e-7 up to 0.005 on either side, for example a Diff of
    /// 0.002 or -0.004.
    /// </summary>
    public bool Near        => InPad && Math.Abs(Diff) >  1e-7 && Math.Abs(Diff) <= 0.005;  // hairline clearance
}
/// <summary>One piece of the wedge edge: a line between <c>A</c> / <c>B</c> with gaps <c>Da</c> / <c>Db</c>, tagged by what it belongs to.</summary>
public sealed record ShimWedgeEdgePiece(CadVector2 A, CadVector2 B, double Da, double Db, string Kind, int Groove, double Length);
