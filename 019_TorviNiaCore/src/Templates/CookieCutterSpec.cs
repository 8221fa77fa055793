/*
 * Holds a resolved cookie-cutter template: its parameter values, raw text, per-section specs, and
 * separate lists of field, dormant and content errors plus issues. Derived properties sort field
 * errors by the dependency kind that CookieCutterTemplateDefinition.FieldDependency gives each
 * key. Field builds one key's state from the raw text, the resolved values and the errors.
 */
namespace TorviNia.Core.Templates;

public sealed record CookieCutterSpec(
    IReadOnlyDictionary<string, TemplateParameterValue> Values, IReadOnlyDictionary<string, string> Raw,
    string Preset, string Structure, IReadOnlyList<string> Members, CookieCutterOuterSpec Outer,
    CookieCutterInnerSpec Inner, CookieCutterTextSpec Text, CookieCutterCutterSpec Cutter, CookieCutterStampSpec Stamp,
    CookieCutterMaterialSpec Material, CookieCutterSupportSpec Support, CookieCutterObstacleSpec Obstacle,
    bool HandUse, CookieCutterMotionSpec Motion, CookieCutterOutputSpec Output, CookieCutterTraceSpec Trace,
    IReadOnlyList<string> ActiveKeys, IReadOnlyList<(string Key, string Code)> FieldErrors,
    IReadOnlyList<(string Key, string Code)> DormantErrors, IReadOnlyList<(string Key, string Code)> ContentErrors,
    IReadOnlyList<CookieCutterBasicIssue> Issues)
{
    public bool IsS02 => Structure == "S02";

    /// <summary>
    /// Geometry stays blocked by any "geo" field error, any "txtLong" issue, or a "range" issue on
    /// a content key.
    /// </summary>
    public bool GeometryReady => !FieldErrors.Any(e =>
        CookieCutterTemplateDefinition.FieldDependency(e.Key) == "geo") &&
        !Issues.Any(i => i.Code == "txtLong" ||
            (i.Code == "range" && i.Field is { } f && CookieCutterTemplateDefinition.ContentKeys.Contains(f)));

    public IReadOnlyList<string> ReferenceErrors => [.. FieldErrors.Where(e =>
        CookieCutterTemplateDefinition.FieldDependency(e.Key) == "ref").Select(e => e.Key)];

    public CookieCutterFieldState Field(string key)
    {
        var raw = Raw.TryGetValue(key, out var source) ? source : null;
        // Tuple FirstOrDefault gives a null Code on no match, so field errors win and dormant
        // errors are only the fallback.
        var error = FieldErrors.FirstOrDefault(e => e.Key == key).Code
            ?? DormantErrors.FirstOrDefault(e => e.Key == key).Code;
        // Raw text, when present, goes through ParseNumber in preference to the resolved value.
        var effective = raw is not null
            ? CookieCutterParameterResolver.ParseNumber(raw)
            : CookieCutterParameterResolver.N(Values, key);
        return new(key, ActiveKeys.Contains(key),
            CookieCutterTemplateDefinition.FieldDependency(key), effective, raw, error);
    }
}
