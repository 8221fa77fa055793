using System.Collections.Generic;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// <para>A solid this headphone pole punctures (needs <c>Separation</c>=0 ⇒ overlap) — either a real
/// rib/lip the pole plunges through regardless of the gate, or a head earcup hit while the retract gate is on.
/// Head hits gate on retract because without it the pole is pulled away ⇒ no interference.</para>
/// <para>Geometry is in the <i>pick-up link</i> frame (origin = the pole's root pivot): the cup tracks rotate
/// about that root, so every overlap predicate resolves there. <see cref="Penetration"/> is the largest
/// component penetration depth — the interference volume proxy for an orthogonal-solid cup.
/// Segment / offset are carried when a pick <i>path</i> is swept; both are 0 for a single pose.</para>
/// <para><see cref="Shift"/> is the pick-direction shift the hit was found at — the axial distance forward it
/// takes for the two solids to separate at a fixed pose (<c>0</c> for a raise-path sweep). A strictly-raising
/// solid that meets the earcup still punctures <i>somewhere along</i> the rising arc (the cup sweeps forward
/// around the pivot as the link lifts), yet at <i>any single instant</i> those solids can be disjoint; the
/// shift records how far the pick moves to clear the collision, which <see cref="HeadphoneStand.PickPerpendicular"/>
/// reports but <i>does not</i> turn into a solid raise.</para>
/// </summary>
public sealed record HeadphoneStandHit(string Part, string Obstacle, string Kind, double Penetration, double Shift = 0);

/// <summary>
/// <para>The orthogonal gap a pose leaves between the pole's raised plate and a lateral toolbar <i>lip that
/// sticks out past the seat</i> (lip outer face proud at the disc OD, or the headrest attach lip directly under
/// the plate). On the raised arc these neighbour the plate from outboard and never engage the seat-cap overlap,
/// so <see cref="HeadphoneStandHit"/> never sees them; this is the per-pose clearance the path sweep min-reduces
/// to report the tightest laterally-adjacent separation along the pick (0 ⇔ touching). It is <i>separate</i>
/// from <see cref="HeadphoneStandHit"/> and the collision predicate — not a new hit kind.</para>
/// </summary>
public sealed record HeadphoneStandClearance(string Obstacle, string Kind, double Separation, string Part, double Shift);

/// <summary>
/// A multi-segment pick path: an ordered list of <c>(from, to)</c> root-local segments. A
/// straight-line pick (the pick-perpendicular <see cref="HeadphoneStandPickCheck.AlignedLift"/>) is a single
/// segment; the minimum-interference sweep emits the vertical arc-certain rise followed by an
/// <c>≤30°</c> out-step that retreats the rest/gate plate from the cup's Y stern. The path's
/// <c>Lift</c>/<c>Out</c> are its total displacement, reported in the check for the weigh-in
/// and the pairing logs. <see cref="HeadphoneStand.PickViaPath"/> / <see cref="HeadphoneStand.PickSegments"/>
/// sweep/drive any such list.
/// </summary>
public sealed record HeadphoneStandPickPath(
    double Lift, double Out,
    IReadOnlyList<(CadVector2 From, CadVector2 To)> Segments);

/// <summary>A collision found mid-path: the segment it first showed up on (<c>0</c> = the straight-line
/// seed, <c>1..n</c> the path segments), the fraction <paramref name="U"/> into that segment, and the pole
/// root-local displacement (<paramref name="Dy"/>, <paramref name="Dz"/>) reached — so the backup/retreat
/// schedule can report exactly how far the pole moved and what still hit it.</summary>
public sealed record HeadphoneStandPathHit(
    int Segment, double U, double Dy, double Dz, double Shift, HeadphoneStandHit Hit);

/// <summary>
/// The orthogonal bridge gap for <see cref="HeadphoneStand.LowTravelClearance"/>: in the root-local x=0 plane at
/// the same <c>ZLow</c> probe as the travel sweep. <c>Clearance</c> is the planar orthogonal separation between
/// headphone material and the toolbar surface under it (negative ⇒ overlap).
/// Empty solids ⇒ +inf. Never expressed in link/disc angle; never a waiver product.
/// </summary>
public sealed record HeadphoneStandLowClearance(
    double ZLow, double TopUnder, string? Under, double Clearance, string Basis,
    double Required, double NeedHp);
