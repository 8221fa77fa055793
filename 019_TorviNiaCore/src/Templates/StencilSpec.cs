namespace TorviNia.Core.Templates;

// The normalized parameter view for the stencil territory (DDD-A § 5.7, ADR 0199) — the one
// place the persisted raw String parameter map becomes a typed draft (ADR 0199 § 4). A pure
// core type: text, numbers, booleans, and the line-two choice only; family vocabulary stays
// out (ADR 0174), as does every font (ADR 0199 S-20: validation never reads font metrics from
// the bundle — the capped-height bound is a normalized-text sum).
public sealed record StencilSpec(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string> Raw,
    string Preset,
    IReadOnlyList<string> Members,
    StencilOuterSpec Outer,
    StencilPlateSpec Plate,
    StencilArtSpec Art,
    IReadOnlyList<StencilTextLineSpec> Lines,
    StencilBridgesSpec BridgeList,
    StencilHolesSpec HoleList,
    StencilPenSpec Pen,
    StencilPaperSpec Paper,
    StencilPathSpec Path,
    StencilObstacleSpec Obstacle,
    StencilMotionSpec Motion,
    StencilOutputSpec Output,
    StencilTraceSpec Trace,
    IReadOnlyList<string> ActiveKeys,
    IReadOnlyList<(string Field, string Message)> FieldErrors,
    IReadOnlyList<(string Field, string Message)> DormantErrors,
    IReadOnlyList<(string Field, string Message)> ContentErrors,
    IReadOnlyList<StencilBasicIssue> Issues)
{
    // The two physical text lines under the label; the line-two status is orthogonal and read
    // off `Lines[1]` (ADR 0218 § 2), not a third row of the layout.
    public StencilTextLineSpec Line(int line) => Lines[line == 2 ? 1 : 0];

    /// <summary>
    /// True if either line is on; line two alone is enough.
    /// </summary>
    public bool TextOn => Lines.Any(l => l.On);

    /// <summary>
    /// Ordinal set, so a slot used by both lines appears once and case differences stay distinct.
    /// </summary>
    public IReadOnlySet<string> TextSlots =>
        Lines.SelectMany(l => l.Slots).ToHashSet(StringComparer.Ordinal);

    // Geometry comes into existence only with basic validity and content in bounds (ADR 0199
    // S-21): a txtLong / edgeBudget issue skeletons, as there is no art/text to make outlines.
    public bool GeometryReady =>
        !FieldErrors.Any(e => StencilTemplateDefinition.FieldDependency(e.Field) == "geo") &&
        !Issues.Any(i => i.Code is "txtLong" or "edgeBudget") &&
        !Issues.Any(i => i.Code == "range" && i.Field is { } f &&
                         StencilTemplateDefinition.ContentKeys.Contains(f));

    // Fields resolvable in the registry (ADR 0199 S-12) — the render refusal lane.
    public IReadOnlyList<string> ReferenceErrors =>
        [.. FieldErrors.Where(e => StencilTemplateDefinition.FieldDependency(e.Field) == "ref").Select(e => e.Field)];

    // View-input failures (view angle / edition) — also the refusal lane for motion assertions.
    public IReadOnlyList<string> ViewErrors => Motion.InputErrors;

    public StencilFieldState Field(string key)
    {
        // An absent key leaves raw null, which sends the value lookup to the typed Values map
        // below.
        Raw.TryGetValue(key, out var raw);
        // A missing tuple has a null Message, so the lookup falls through to the dormant errors,
        // and an active field error always wins over a dormant one.
        var error = FieldErrors.FirstOrDefault(e => e.Field == key).Message
                    ?? DormantErrors.FirstOrDefault(e => e.Field == key).Message;
        // When raw text exists it is re-parsed rather than read from Values, so the state reflects
        // exactly what was saved, even if it failed to normalize.
        return new StencilFieldState(key, ActiveKeys.Contains(key),
            StencilTemplateDefinition.FieldDependency(key),
            raw is not null ? StencilParameterResolver.ParseNumber(raw) : StencilParameterResolver.N(Values, key),
            raw, error);
    }

    /// <summary>
    /// With duplicate ids the first match wins; an unknown id yields the type's default rather than
    /// throwing.
    /// </summary>
    public StencilBridge Bridge(string id) => BridgeList.Items.FirstOrDefault(b => b.Id == id);

    /// <summary>
    /// Same lookup rule as Bridge: first matching id, default when none.
    /// </summary>
    public StencilHole Hole(string id) => HoleList.Items.FirstOrDefault(h => h.Id == id);
}
