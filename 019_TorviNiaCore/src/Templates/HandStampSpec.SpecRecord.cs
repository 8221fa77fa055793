/*
 * Holds one resolved hand.stamp document and derives per-field views from it. The derived
 * properties ask HandStampTemplateDefinition for each field's dependency kind and content keys.
 * Field merges raw text, resolved values, active keys and both error lists into one state.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// Resolved <c>hand.stamp</c> document: parameter values + active sections + members.
/// </summary>
public sealed record HandStampSpec(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string> Raw,
    string Preset,
    IReadOnlyList<string> Members,
    HandStampOuterSpec Outer,
    HandStampFaceSpec Face,
    HandStampArtSpec Art,
    IReadOnlyList<HandStampTextLineSpec> Lines,
    HandStampBodySpec Body,
    HandStampPaperSpec Paper,
    HandStampObstacleSpec Obstacle,
    bool HandUse,
    HandStampMotionSpec Motion,
    HandStampOutputSpec Output,
    HandStampTraceSpec Trace,
    IReadOnlyList<string> ActiveKeys,
    IReadOnlyList<(string Field, string Message)> FieldErrors,
    IReadOnlyList<(string Field, string Message)> DormantErrors,
    IReadOnlyList<(string Field, string Message)> ContentErrors,
    IReadOnlyList<HandStampBasicIssue> Issues)
{
    /// <summary>
    /// Any argument other than 2 selects the first entry, so Line(0), Line(1) and Line(5) all
    /// return Lines[0].
    /// </summary>
    public HandStampTextLineSpec Line(int line) => Lines[line == 2 ? 1 : 0];
    public bool TextOn => Lines.Any(l => l.On);
    /// <summary>
    /// Merges every line's slots into one set, dropping duplicates by case-sensitive ordinal
    /// comparison; it is rebuilt on each access.
    /// </summary>
    public IReadOnlySet<string> TextSlots =>
        Lines.SelectMany(l => l.Slots).ToHashSet(StringComparer.Ordinal);

    /// True when no geometry-dependency error and no text-length or content-range issue is present.
    public bool GeometryReady =>
        !FieldErrors.Any(e => HandStampTemplateDefinition.FieldDependency(e.Field) == "geo")
        && !Issues.Any(i => i.Code == "txtLong" || (i.Code == "range" && HandStampTemplateDefinition.ContentKeys.Contains(i.Field!)));

    /// Fields whose errors are unresolved references.
    public IReadOnlyList<string> ReferenceErrors =>
        FieldErrors.Where(e => HandStampTemplateDefinition.FieldDependency(e.Field) == "ref").Select(e => e.Field).ToList();

    public HandStampFieldState Field(string key)
    {
        // When the key has no raw entry, value stays null.
        _ = Raw.TryGetValue(key, out var value);
        // With no match, FirstOrDefault yields a default tuple whose Message is null, so the
        // search falls through to dormant errors; a field error wins over a dormant one.
        var error = FieldErrors.FirstOrDefault(e => e.Field == key).Message
            ?? DormantErrors.FirstOrDefault(e => e.Field == key).Message;
        // With no raw text, Value comes from the resolved Values; otherwise the raw string is
        // parsed.
        return new HandStampFieldState(
            Key: key,
            Active: ActiveKeys.Contains(key),
            Dependency: HandStampTemplateDefinition.FieldDependency(key),
            Value: value is null ? HandStampParameterResolver.N(Values, key) : HandStampParameterResolver.ParseNumber(value),
            Raw: value,
            Error: error);
    }
}
