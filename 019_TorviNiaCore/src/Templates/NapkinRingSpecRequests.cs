/*
 * Holds the resolved napkin ring content and derives read-only views from it: whether geometry can
 * be built, error keys grouped by dependency tag, and the state of a single field. FieldErrors are
 * routed by NapkinRingTemplateDefinition.FieldDependency, so a field's tag ("geo", "ref" or "chk")
 * decides which view reports it. Field joins the raw text, the errors and the numeric values for
 * one key.
 */
using TorviNia.Core.Geometry;

namespace TorviNia.Core.Templates;

public sealed record NapkinRingTraceSpec(
    bool Use,
    bool Keep,
    CookieCutterTraceReference Reference);

/// <summary>
/// Content of the napkin ring maker. It keeps every authored value beside its
/// numeric view, together with the errors and issues found for it.
/// </summary>
public sealed record NapkinRingSpec(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string> Raw,
    string Preset,
    string Style,
    IReadOnlyList<string> Members,
    NapkinRingBoreSpec Bore,
    NapkinRingPlaqueSpec Plaque,
    NapkinRingReliefSpec Relief,
    NapkinRingBorderSpec Border,
    NapkinRingNameSpec Name,
    string Layout,
    NapkinRingArtSpec Art,
    NapkinRingNapkinSpec Napkin,
    NapkinRingMotionSpec Motion,
    NapkinRingOutputSpec Output,
    NapkinRingTraceSpec Trace,
    IReadOnlyList<string> ActiveKeys,
    IReadOnlyList<(string Key, string Message)> FieldErrors,
    IReadOnlyList<(string Key, string Message)> DormantErrors,
    IReadOnlyList<(string Key, string Message)> ContentErrors,
    IReadOnlyList<NapkinRingBasicIssue> Issues)
{
    public bool IsPlain => Style == "plain";
    public bool IsEllipse => Bore.Ellipse;
    public bool Neg => Relief.Neg;
    public bool TextOn => Name.On;
    public bool ContentOn => Name.On || Art.On || Border.On;
    public IReadOnlySet<string> TextSlots => Name.Slots;
    /// <summary>
    /// Recomputed on every read, because the property calls NapkinRingMechanics.Chain with this
    /// record each time and nothing is cached.
    /// </summary>
    public NapkinRingChain Chain => NapkinRingMechanics.Chain(this);

    /// <summary>
    /// Geometry is blocked by a "geo" field error, by any of four issue codes, or by a "range"
    /// issue on a content key; a "range" issue whose Field is null does not block it.
    /// </summary>
    public bool GeometryReady =>
        !FieldErrors.Any(e =>
            NapkinRingTemplateDefinition.FieldDependency(e.Key) == "geo") &&
        !Issues.Any(i =>
            i.Code is "txtLong" or "ellSwap" or "ellExtreme" or "filBig") &&
        !Issues.Any(i =>
            i.Code == "range" &&
            i.Field is { } f &&
            NapkinRingTemplateDefinition.ContentKeys.Contains(f));

    public IReadOnlyList<string> ReferenceErrors =>
    [
        .. FieldErrors
            .Where(e => NapkinRingTemplateDefinition.FieldDependency(e.Key) == "ref")
            .Select(e => e.Key),
    ];

    public IReadOnlyList<string> ViewErrors => Motion.InputErrors;

    public IReadOnlyList<string> CheckErrors =>
    [
        .. FieldErrors
            .Where(e => NapkinRingTemplateDefinition.FieldDependency(e.Key) == "chk")
            .Select(e => e.Key),
    ];

    public NapkinRingFieldState Field(string key)
    {
        var raw = Raw.TryGetValue(key, out var text) ? text : null;
        // FieldErrors win over DormantErrors. FirstOrDefault on a tuple list returns a default
        // tuple with a null Message, so ?? falls through, and the message is null when neither
        // list has the key.
        var message = FieldErrors.FirstOrDefault(e => e.Key == key).Message ??
                      DormantErrors.FirstOrDefault(e => e.Key == key).Message;
        // Authored text, when present, takes precedence over the stored value and is parsed again
        // here; Values is read only when Raw has no entry for the key.
        var value = raw is null
            ? NapkinRingParameterResolver.N(Values, key)
            : NapkinRingParameterResolver.ParseNumber(raw);
        return new NapkinRingFieldState(
            key,
            ActiveKeys.Contains(key),
            NapkinRingTemplateDefinition.FieldDependency(key),
            value,
            raw,
            message);
    }
}
