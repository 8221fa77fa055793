using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>A relation object at an arc-length position, with the Δ owed to reach/pass it.</summary>
public readonly record struct HandStampPhaseAt(HandStampPhase Phase, double T, double Delta);

/// <summary>One table row resolved at a path position: the state plus the parts of the row.</summary>
public sealed record HandStampRowAt(
    HandStampRelationObject Target,
    HandStampContactState State,
    IReadOnlyList<HandStampPart> Parts,
    HandStampUnknownWhy? Why);

/// <summary>"I am away from <see cref="Target"/> by <see cref="Intervals"/>".</summary>
public sealed record HandStampAway(
    HandStampRelationObject Target,
    IReadOnlyList<CookieCutterInterval> Intervals);

/// <summary>Position record: everything formatted at one position, carrying the position's
/// <see cref="KnownState"/>.</summary>
public sealed class HandStampPathAt
{
    internal HandStampPathAt(
        double s,
        HandStampPhaseAt? phase,
        double? zWork,
        HandStampContactState state,
        HandStampContactState knownState,
        IReadOnlyList<HandStampRowAt> rows,
        IReadOnlyList<HandStampRelationObject> off,
        IReadOnlyList<HandStampAway> away,
        bool inputInvalid)
    {
        // Collections are stored as given, not copied, so the caller must not mutate them after
        // construction.
        S = s;
        PhaseAt = phase;
        ZWork = zWork;
        State = state;
        KnownState = knownState;
        Rows = rows;
        Off = off;
        Away = away;
        InputInvalid = inputInvalid;
    }

    /// <summary>Arc-length position being formatted.</summary>
    public double S { get; }

    /// <summary>Phase and Δ at the position, or <c>null</c> when there is none.</summary>
    public HandStampPhaseAt? PhaseAt { get; }

    /// <summary>Δ of <see cref="PhaseAt"/>; <c>null</c> when there is no phase.</summary>
    public double? Delta => PhaseAt?.Delta;

    /// <summary>Absolute work height at <see cref="S"/>, or <c>null</c> when it could not be sampled.</summary>
    public double? ZWork { get; }

    /// <summary>The joint contact state at the position.</summary>
    public HandStampContactState State { get; }

    /// <summary>The state the position's sentences are looked up under.</summary>
    public HandStampContactState KnownState { get; }

    /// <summary>Every accepted table row with its position state, in accepted order.</summary>
    public IReadOnlyList<HandStampRowAt> Rows { get; }

    /// <summary>The objects the position is off.</summary>
    public IReadOnlyList<HandStampRelationObject> Off { get; }

    /// <summary>The "I am away from a specific support by …" clauses, with their intervals.</summary>
    public IReadOnlyList<HandStampAway> Away { get; }

    /// <summary>A record at the position referenced an invalid input.</summary>
    public bool InputInvalid { get; }

    /// <summary>The accepted rows whose state is known, in order.</summary>
    public IReadOnlyList<HandStampRowAt> Known => [.. Rows.Where(r => r.State != HandStampContactState.Unknown)];

    /// <summary>The accepted rows whose state is unknown.</summary>
    public IReadOnlyList<HandStampRowAt> Unknown => [.. Rows.Where(static r => r.State == HandStampContactState.Unknown)];

    /// <summary>Rows in <paramref name="state"/>.</summary>
    public IReadOnlyList<HandStampRowAt> By(HandStampContactState state) =>
        [.. Rows.Where(r => r.State == state && state != HandStampContactState.Unknown)];

    /// <summary>The row of <paramref name="obj"/>, or <c>null</c>.</summary>
    public HandStampRowAt? Row(HandStampRelationObject obj) => Rows.FirstOrDefault(r => r.Target == obj);
}
