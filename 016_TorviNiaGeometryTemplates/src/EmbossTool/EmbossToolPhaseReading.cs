namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// A phase boundary s — the smallest authored motion unit (one reveal, one
/// freeze, one push, one extraction, the two crossfade halves are separate
/// phases).
/// </summary>
/// <param name="Phase">The phase's stable id — the contract corpus's primary
/// key (e.g. <c>c-top-enter</c>).
/// </param>
/// <param name="Name">The phase's human name (e.g. <c>top enters</c>).
/// </param>
/// <param name="Fraction">The boundary's fraction of the progress interval
/// in <c>[0, 1]</c>.</param>
/// <param name="Segment">The state on (s, next boundary) — the state of
/// the phase this boundary starts.</param>
/// <param name="Depth">The committed depth just after the boundary, the
/// final boundary carrying the end row's depth; now × the model, never a
/// guess. Null where the path document does not yet carry a depth
/// evaluation.</param>
/// <param name="Pose">The pose just after the boundary, decided by the
/// same motion-and-pose evaluator the tool-path reader uses; null exactly
/// where <paramref name="Depth"/> is — no second tap, no UI-owned pose
/// state.</param>
public sealed record EmbossToolPhaseReading(
    string Phase,
    string Name,
    double Fraction,
    EmbossToolSegment Segment,
    double? Depth,
    EmbossToolPose? Pose);
