/*
 * Bundles the interval lists that relate a stamp box to a target, both for the whole box and for
 * each part, and answers lookups by relation kind. Of reads the box-level lists, and PartsAt and
 * PartsAny search the per-part relations in Parts. Both pick a part's list through Select, which
 * follows the same kind mapping as Of.
 */
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

public sealed class HandStampBoxRelation
{
    /// <summary>
    /// Each argument is stored as given, with no null check or copy, so callers must pass non-null
    /// lists. Error is null when there is no error triple.
    /// </summary>
    internal HandStampBoxRelation(IReadOnlyList<CookieCutterInterval> hit, IReadOnlyList<CookieCutterInterval> poss,
        IReadOnlyList<CookieCutterInterval> touch, IReadOnlyList<CookieCutterInterval> ptouch,
        IReadOnlyList<CookieCutterInterval> cover, IReadOnlyList<CookieCutterInterval> shrink,
        IReadOnlyList<HandStampPart> used, IReadOnlyList<HandStampPartRelation> parts,
        IReadOnlyList<HandStampPart> joint, IReadOnlyList<HandStampJointEvidence> evidence,
        (double X, double Y, double Z)? error)
    {
        Hit = hit;
        Poss = poss;
        Touch = touch;
        PTouch = ptouch;
        Cover = cover;
        Shrink = shrink;
        Used = used;
        Parts = parts;
        Joint = joint;
        Evidence = evidence;
        Error = error;
    }

    public IReadOnlyList<CookieCutterInterval> Hit { get; }
    public IReadOnlyList<CookieCutterInterval> Poss { get; }
    public IReadOnlyList<CookieCutterInterval> Touch { get; }
    public IReadOnlyList<CookieCutterInterval> PTouch { get; }
    public IReadOnlyList<CookieCutterInterval> Cover { get; }
    public IReadOnlyList<CookieCutterInterval> Shrink { get; }
    public IReadOnlyList<HandStampPart> Used { get; }
    public IReadOnlyList<HandStampPartRelation> Parts { get; }
    public IReadOnlyList<HandStampPart> Joint { get; }
    public IReadOnlyList<HandStampJointEvidence> Evidence { get; }
    public (double X, double Y, double Z)? Error { get; }

    /// <summary>
    /// Any kind other than Hit, Poss or Touch falls to PTouch. Cover and Shrink cannot be reached
    /// through this method.
    /// </summary>
    public IReadOnlyList<CookieCutterInterval> Of(HandStampRelationKind kind) => kind switch
    {
        HandStampRelationKind.Hit => Hit,
        HandStampRelationKind.Poss => Poss,
        HandStampRelationKind.Touch => Touch,
        _ => PTouch,
    };

    /// <summary>
    /// Returns the parts whose list for the kind matches d according to CookieCutterIntervals.Any,
    /// in the order of Parts.
    /// </summary>
    public IReadOnlyList<HandStampPart> PartsAt(HandStampRelationKind kind, double d)
    {
        var set = Parts
            .Where(p => CookieCutterIntervals.Any(Select(p, kind), d))
            .Select(p => p.Part)
            .ToList();
        // When joint parts exist, non-joint matches win. If joint A and non-joint B both match,
        // the result is [B]. If only A matches, it is [A].
        return Joint.Count > 0 && set.Any(p => !p.IsJoint)
            ? [.. set.Where(p => !p.IsJoint)]
            : [.. set];
    }

    /// <summary>
    /// Lists every part with a non-empty list for the kind, without the joint filtering that
    /// PartsAt applies.
    /// </summary>
    public IReadOnlyList<HandStampPart> PartsAny(HandStampRelationKind kind) =>
        [.. Parts.Where(p => Select(p, kind).Count > 0).Select(p => p.Part)];

    /// <summary>
    /// Per-part counterpart of Of, with the same PTouch fallback for other kinds.
    /// </summary>
    private static IReadOnlyList<CookieCutterInterval> Select(HandStampPartRelation p, HandStampRelationKind kind) =>
        kind switch
        {
            HandStampRelationKind.Hit => p.Hit,
            HandStampRelationKind.Poss => p.Poss,
            HandStampRelationKind.Touch => p.Touch,
            _ => p.PTouch,
        };
}
