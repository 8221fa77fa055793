namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// One row of the selected-member closed-loop path panel (P4): a pure-query snapshot of one phase
/// for one relating object, holding the constrained relation's falsified value (§3.3) plus the
/// nominal-ℝ relations from that same path (§3.6). No rubric sentences here — the observer derives
/// every interpretation; the planner only transports intervals, layers, and a proven error (§3.8).
/// </summary>
public sealed record CookieCutterPathRow(
    int Index,
    CookieCutterPhaseId Phase,
    CookieCutterRelationObject Target,
    CookieCutterMember Member,
    bool Hold,
    bool Unknown,
    string Why,
    // The constrained (barrier-clear) relation sets.
    IReadOnlyList<CookieCutterInterval> Hit,
    IReadOnlyList<CookieCutterInterval> Poss,
    IReadOnlyList<CookieCutterInterval> Touch,
    IReadOnlyList<CookieCutterInterval> PTouch,
    IReadOnlyList<CookieCutterInterval> Cover,
    IReadOnlyList<CookieCutterInterval> Shrink,
    IReadOnlyList<CookieCutterLayerRef> Used,
    // §3.6 nominal-ℝ relations of the displaced member against THIS row's object: empty + non-null ⇒
    // deeply enveloped; null ⇒ doesn't apply (not enveloped). Null when the pocket geometry is exact.
    CookieCutterRelationError? Error,
    IReadOnlyList<CookieCutterInterval>? NominalHit,
    IReadOnlyList<CookieCutterInterval>? NominalTouch,
    // Nominal deficit where positive; shown as "-gap₀", never clamped to Touch.
    double? Gap0)
{
    /// <summary>
    /// Precedence is Unknown, then Hit, Possible, Touch, PossibleTouch, so the strongest set
    /// containing x wins. Unknown short-circuits even when the interval sets are populated.
    /// </summary>
    public CookieCutterContactState StateAt(double x)
    {
        if (Unknown) return CookieCutterContactState.Unknown;
        if (CookieCutterIntervals.Any(Hit, x)) return CookieCutterContactState.Hit;
        if (CookieCutterIntervals.Any(Poss, x)) return CookieCutterContactState.Possible;
        if (CookieCutterIntervals.Any(Touch, x)) return CookieCutterContactState.Touch;
        if (CookieCutterIntervals.Any(PTouch, x)) return CookieCutterContactState.PossibleTouch;
        return CookieCutterContactState.Clear;
    }

    /// <summary>The nominal-ℝ state at <paramref name="x"/> for this row's object, or <c>null</c> when the relation
    /// doesn't apply (not enveloped / exact pocket partition). Hit dominates Touch per §3.1.</summary>
    public CookieCutterContactState? NominalAt(double x)
    {
        // Both Error and NominalHit must be non-null for the nominal relation to apply. An empty
        // NominalHit still yields Clear rather than null.
        if (Error is null || NominalHit is null) return null;
        if (CookieCutterIntervals.Any(NominalHit, x)) return CookieCutterContactState.Hit;
        // NominalTouch is dereferenced on the premise that it is set whenever NominalHit is set. A
        // null NominalTouch alongside a non-null NominalHit throws here.
        if (CookieCutterIntervals.Any(NominalTouch!, x)) return CookieCutterContactState.Touch;
        return CookieCutterContactState.Clear;
    }

    /// <summary>
    /// Worst ranks by which sets are non-empty, not by position, and puts PossibleTouch ahead of
    /// Touch. StateAt checks Touch first, so a point lying in both sets reads Touch there.
    /// </summary>
    public CookieCutterContactState Worst =>
        Unknown ? CookieCutterContactState.Unknown :
        Hit.Count > 0 ? CookieCutterContactState.Hit :
        Poss.Count > 0 ? CookieCutterContactState.Possible :
        PTouch.Count > 0 ? CookieCutterContactState.PossibleTouch :
        Touch.Count > 0 ? CookieCutterContactState.Touch :
        CookieCutterContactState.Clear;

    /// <summary>
    /// Every target other than Support and Obstacle maps to "cutter", including any value added to
    /// the enum later.
    /// </summary>
    public string Kind => Target switch
    {
        CookieCutterRelationObject.Support => "sp",
        CookieCutterRelationObject.Obstacle => "ob",
        _ => "cutter"
    };

    /// <summary>The same-blank Hit∪Possible joint at this cell (empty unless enveloping/encased), with its
    /// intersection layers. The observer derives the topology vocabulary from it alone.</summary>
    public IReadOnlyList<CookieCutterInterval> Joint { get; init; } = [];
    /// <summary>
    /// Defaults to empty, like Joint, so rows built without the init setters still enumerate
    /// safely.
    /// </summary>
    public IReadOnlyList<CookieCutterLayerRef> JointLayers { get; init; } = [];
}

/// <summary>One member's expected soft-friction band over displacement (§3.7): barrier-clear Touch or
/// PossibleTouch from the member-to-membership source relation — never imposed membership.</summary>
public sealed record CookieCutterSoftBand(
    CookieCutterMember Member,
    IReadOnlyList<CookieCutterInterval> Expected);
