using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// One contract row under the local progress, grouped and named by its own
/// kind — the attained row row first, then its units. Follows the path's
/// state word through the grammar-defined corrections (mirror, rotation,
/// ease); a row held away reads no published pose (rotation = north,
/// mirror = no) and no interval (nothing moves) — the held form and the
/// roll-axis reading are UI presentation derived from
/// <see cref="NoInterval"/> and the UI's own committed state.
/// </summary>
/// <param name="Name">The row's human name (<c>centres</c>, <c>arrow-L</c>,
/// <c>top</c>, …) — the stable key shared with every tool reader.</param>
/// <param name="Id">The row's machine id.</param>
/// <param name="Kind">The row's contract kind.</param>
/// <param name="Class">The relation class.</param>
/// <param name="State">The path's state word followed, corrections
/// applied.</param>
/// <param name="Why">The reason, one fact wide at most — the seed not yet
/// armed, the transition not yet run, the watch held, the final silence;
/// never a second pose; null on the plain row.</param>
/// <param name="Gap">The gap, printed; null where the row has none.</param>
/// <param name="Tau">The transition constant, printed; null where the row
/// has no transition.</param>
/// <param name="Basis">The honest shaping surface — which authored object
/// holds the part (<c>h 21+h 22</c>, <c>h 17</c>).</param>
/// <param name="NoInterval">True where the row has no interval — a held
/// away row, an unarmed seed, a watch not held: nothing moves there.
/// </param>
public sealed record EmbossToolRowReading(
    string Name,
    string Id,
    EmbossToolRowKind Kind,
    EmbossToolRelationClass Class,
    EmbossToolPathState State,
    string? Why,
    double? Gap,
    double? Tau,
    string? Basis,
    bool NoInterval);

/// <summary>
/// A row out from behind the shell recess, authored in whole carte units on
/// the press path: the authored intent that carries no normalised
/// fraction — out is a launch of the step, not a fraction of it. Its
/// orientation is its own press-direction stance (the centred leak
/// direction over the block's corrected stance, refraction honest on the
/// family), never the stack's: the stack around it reads corrected but its
/// kind reads as intent (vanilla-from-corrected), which is why the away
/// group sits between the named groups.
/// </summary>
/// <param name="Name">The row's human name.</param>
/// <param name="NoInterval">True on the held form — the not-yet-authored
/// lines <c>h 24</c> read join to join: one row, no carte, still joined to
/// the line it joins at its tip (the gap keeps its word).</param>
/// <param name="Hold">True where <c>h 26</c> holds the row steady at the
/// recess — an authored hold silence, not absent sensing, not a stuck
/// animation: a heartbeat remains between the gate stamp and the hold, and
/// the row stands scaled-down normal and axis-aligned with the block.
/// </param>
public sealed record EmbossToolAwayRow(
    string Name,
    bool NoInterval,
    bool Hold);

/// <summary>
/// The emboss tool path in the canonical reading the UI presents: a progress
/// scalar s — an input, not a clock — over the contract's phase boundaries,
/// with one overlay reading per evaluated transport identity. Pure sensing
/// mechanics: no UI commit, no side effect; the overlay completes back along
/// the inverse motion — no inverse authoring. Each overlay names the single
/// authored motion that carries its instance, its kind's widget reading,
/// its carte (the part's own <c>k 37/38/39/40</c> translated rigidly:
/// preserved shape, corners and extents through the translation and still
/// the shell's pose — the one documented minting variance: at rotation 0 the
/// shell corner rides the shell, off rotation 0 the shell reads the
/// manifest's cardinal-along-print stance as a point-symmetry artefact over
/// the carte, never an imputed rotation), its origin and repeat; which
/// overlays are present depends on the segment (step 1), and direction —
/// leak or launch — on the component.
/// </summary>
/// <param name="S">The progress scalar in <c>[0, 1]</c> — an input.</param>
/// <param name="Phase">The phase's stable id the traversal is on, empty on
/// the emitted-rows-only span before the first authored phase — clean
/// absent state, never a synthesised phase.</param>
/// <param name="PhaseName">The phase's human name, empty on the same
/// span.</param>
/// <param name="Fraction">The current phase's boundary fraction (k 55); on
/// the empty span, the first boundary's.</param>
/// <param name="State">The state of the current segment — under raised
/// gates, the phase state they already clamped into, never their own
/// word.</param>
/// <param name="KnownState">The state of the current segment as the
/// authoring guarantees it — under raised gates, the same as
/// <paramref name="State"/>: the receiving endpoint defines the motion, so
/// hold changes no word.</param>
/// <param name="Who">The state names responsible for the current state —
/// names kept deliberately off the path's truly overlapping release, with
/// the relation's direction and exact shift where the state is named; empty
/// on the non-telemetry span.</param>
/// <param name="Unknown">The emitted rows in state — the seams, with their
/// generation types and gaps; empty on the non-telemetry span.</param>
/// <param name="Known">The README's known-state word (c, h, or both)
/// carried by the emitted manifest; zero on the non-telemetry span.</param>
/// <param name="Rows">Up to four row overlays — top, fill, feed, along —
/// in whichever of them the component places.</param>
/// <param name="Away">Up to three away-row overlays — centres, arrow-L,
/// arrow-R — behind the shell recess: the <c>h 24</c> read held, not
/// armed, until the away carrier's out clears the bevels; one reading per
/// joined literal held (the arrow pair share one held reading), a plain
/// centre declining its own.</param>
/// <param name="Depth">The row's committed depth, mm, the lines' centred
/// depth and the arrows' <c>u 2</c> fill including the carte's depth key
/// <c>k 43</c>, through the step's <c>u 1</c> multiply — now × the model,
/// never the printed integer; null on the non-telemetry span.</param>
/// <param name="Pose">The path's committed pose — the network-select
/// rotation the shell carries (<c>h 3</c> and friends) and the
/// <c>u 3</c> mirror (the lines centred, the arrows off them); null on
/// the non-telemetry span.</param>
public sealed record EmbossToolPathReading(
    double S,
    string Phase,
    string PhaseName,
    double Fraction,
    EmbossToolPathState State,
    EmbossToolPathState KnownState,
    string? Who,
    IReadOnlyList<string> Unknown,
    int Known,
    IReadOnlyList<EmbossToolRowReading> Rows,
    IReadOnlyList<EmbossToolAwayRow> Away,
    double? Depth,
    EmbossToolPose? Pose);
