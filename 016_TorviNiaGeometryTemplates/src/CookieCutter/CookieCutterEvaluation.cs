using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// Result of evaluating the frozen record. Fields marked P are the writable projection the visible
/// CookieCutter actions populate (status codes, numeric parameters, the part/envelope geometry, the
/// per-part signatures and connected relations). They default to an empty result; the evaluator
/// fills them from the resolved facts.
/// </summary>
public sealed class CookieCutterEvaluation
{
    /// <summary>
    /// The object initializer must supply this, so evaluation always has a value map. A value
    /// missing from it is not filled in here.
    /// </summary>
    public required IReadOnlyDictionary<string, TemplateParameterValue> Values { get; init; }
    /// <summary>
    /// This must be supplied at construction, just like Values. It holds the spec the evaluation
    /// was run against.
    /// </summary>
    public required CookieCutterSpec Spec { get; init; }
    /// <summary>The raw (unchanged) parameter values.</summary>
    public IReadOnlyDictionary<string, string>? Raw { get; init; }

    /// <summary>
    /// A new evaluation is never valid until the evaluator sets Drawable, because Drawable starts
    /// false. Pending overrides everything else. Notes never affect validity; only issues with
    /// IsError block it.
    /// </summary>
    public bool IsValid => !Pending && Drawable && !Issues.Any(i => i.IsError);
    /// <summary>
    /// This is lazily filtered. Enumerating it while Issues is being appended to throws, as with
    /// any List enumeration.
    /// </summary>
    public IEnumerable<CookieCutterIssue> Errors => Issues.Where(i => i.IsError);
    /// <summary>
    /// Notes and Errors split Issues with no overlap, so together they cover every issue exactly
    /// once.
    /// </summary>
    public IEnumerable<CookieCutterIssue> Notes => Issues.Where(i => !i.IsError);

    /// <summary>
    /// This defaults to 1 when the initializer does not set it.
    /// </summary>
    public int Rule { get; init; } = 1;
    /// <summary>
    /// When no device is given at construction, the default device applies.
    /// </summary>
    public CookieCutterDevice Device { get; init; } = CookieCutterDevice.Default;
    /// <summary>
    /// This list is the single source for Errors, Notes, Codes and Validation. Those views are
    /// recomputed on every read, so issues added after a read show up on the next read but not in
    /// sequences already materialised.
    /// </summary>
    public List<CookieCutterIssue> Issues { get; } = new();

    /// <summary>P: the operator has not yet chosen a member (default state).</summary>
    public bool Pending { get; internal set; }
    /// <summary>P: false when the outline or inputs could not be drawn faithfully.</summary>
    public bool Drawable { get; internal set; }
    /// <summary>P: the legacy mode/standard catalogue (inside envelope, folds, live table).</summary>
    public CookieCutterModel? Model { get; internal set; }
    /// <summary>P: the SIZE1/SIZE2 envelope rectangle; SIZE3 is the remaining Z.</summary>
    public CookieCutterBox? EnvelopeBox { get; internal set; }
    /// <summary>P: the legacy auto-standard path was used (FINN on, outline none).</summary>
    public bool Default90 { get; internal set; }
    /// <summary>P: the legacy standard-5 copy lengths (in then out of the envelope).</summary>
    public CookieCutterDims? Dims { get; internal set; }
    /// <summary>
    /// This starts as an empty array, not null, so callers can enumerate it before the evaluator
    /// assigns members.
    /// </summary>
    public IReadOnlyList<string> Members { get; internal set; } = Array.Empty<string>();
    /// <summary>P: TYPE-IIb wraps the shell HEIGHT with its fixed e/f pairs, or null.</summary>
    public (double Height, double ThinE, double? ThinF, double? ThickE, double ThickF)? Thin { get; internal set; }
    /// <summary>P: the origin the selected member was placed at, or null when N/A/pending.</summary>
    public CookieCutterPosition? Position { get; internal set; }
    /// <summary>P: the material-list code, or why none was supplied.</summary>
    public CookieCutterMaterialResult? Material { get; internal set; }
    /// <summary>
    /// This stays null unless the evaluator supplies the foot sizes. Consumers must handle the
    /// absent case rather than reading zeros.
    /// </summary>
    public (double FootLength, double FootWidth, double FootHeight)? Handle { get; internal set; }
    /// <summary>The four-digit outline number the outline alternates select.</summary>
    public int Edges { get; internal set; }

    /// <summary>
    /// P: the per-part signatures the legacy stores as hidden UDA codes (newUDAStr). CC-T16. The
    /// visible view's State compares them against its own to find that a change needs a rebuild.
    /// </summary>
    public IReadOnlyDictionary<string, string> Signatures =>
        Parts.ToDictionary(p => p.Key, p => p.Value.Signature, StringComparer.Ordinal);

    /// <summary>The resolved member by role, or null for a pending/unavailable choice.</summary>
    public CookieCutterMemberResult? Part(string role) =>
        Parts.TryGetValue(role, out var part) ? part : null;

    /// <summary>P: the legacy bounding box the traceability work packet records.</summary>
    public IReadOnlyList<double> EnvelopeSize { get; internal set; } = [0.0, 0.0, 0.0];
    /// <summary>P: the resolved member parts by role (cutter/forming, stamp/male, pocket/female).</summary>
    public IReadOnlyDictionary<string, CookieCutterMemberResult> Parts { get; internal set; }
        = new Dictionary<string, CookieCutterMemberResult>(StringComparer.Ordinal);
    /// <summary>P: the legacy CC-R connection outcome (CC-R15, CC8, CC-T34): approved contacts or a
    /// fatal gap violation, baked into the package or pending reapproval. Not connected by default.</summary>
    public CookieCutterRelationOutcome Relations { get; internal set; } = CookieCutterRelationOutcome.NotConnected(false);

    /// <summary>P: the result visibility/status (CC-S). The same object every bind is derived from.</summary>
    public CookieCutterStatus Status { get; } = new();
    /// <summary>P: the result evidence (CC-S), keyed by parameter name.</summary>
    public Dictionary<string, CookieCutterEvidence> Evidence { get; }
        = new(StringComparer.Ordinal);

    /// <summary>P: the frozen-facts triple the record publishes for cutter/stamp display (UI-4).</summary>
    public CookieCutterRecordFacts Facts =>
        new(Part("cutter")?.Signature, Part("stamp")?.Signature, IsValid);

    /// <summary>P: every diagnostic (errors AND notes) in their operator formats.</summary>
    public IReadOnlyList<string> Codes =>
    [
        .. Issues.Select(i => $"{i.Level[0]}:{i.Code}")
    ];

    /// <summary>P: the parameter-level error records the caller maps to named fields.</summary>
    public IReadOnlyList<TemplateValidationIssue> Validation =>
    [
        .. Errors.Select(i => new TemplateValidationIssue(i.Field ?? "o.L", i.NativeCode, i.Message))
    ];

    /// <summary>
    /// The IO occurrence envelope (CC-T22) in print millimetres for the given role.
    /// </summary>
    public IReadOnlyList<double> OutputEnvelope(string role) =>
        CookieCutterGenerator.OutputEnvelope(this, role);
}
