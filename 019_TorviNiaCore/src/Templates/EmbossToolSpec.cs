/*
 * Holds one resolved emboss tool template: parsed values, raw text, sub-specs for each area, and
 * the error and issue lists gathered while resolving. The derived members answer readiness
 * questions by filtering those lists by field dependency category or chain key. Units, Chain and
 * HwChain pass the record to resolver and mechanics helpers on every access. Field combines raw
 * text, parsed value and the first matching error for one key.
 */
namespace TorviNia.Core.Templates;

public sealed record EmbossToolSpec(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string> Raw,
    string Preset,
    string Style,
    IReadOnlyList<string> Members,
    EmbossToolOuterSpec Outer,
    EmbossToolToolSpec Tool,
    EmbossToolRollerSpec Roller,
    EmbossToolYokeSpec Yoke,
    EmbossToolArtSpec Art,
    IReadOnlyList<EmbossToolTextLineSpec> Lines,
    EmbossToolArraySpec Array,
    EmbossToolCycleSpec Cycle,
    EmbossToolHardwareSpec Hardware,
    EmbossToolMaterialSpec Material,
    EmbossToolSupportSpec Support,
    EmbossToolObstacleSpec Obstacle,
    EmbossToolMotionSpec Motion,
    EmbossToolOutputSpec Output,
    EmbossToolTraceSpec Trace,
    IReadOnlyList<string> ActiveKeys,
    IReadOnlyList<(string Key, string Message)> FieldErrors,
    IReadOnlyList<(string Key, string Message)> DormantErrors,
    IReadOnlyList<(string Key, string Message)> ContentErrors,
    IReadOnlyList<EmbossToolBasicIssue> Issues)
{
    public bool IsRoller => Style == "S02";

    public bool Neg => Tool.Neg;

    /// <summary>
    /// Only 2 selects the second entry, and any other number, such as 1, 0 or 5, returns Lines[0].
    /// </summary>
    public EmbossToolTextLineSpec Line(int line) => Lines[line == 2 ? 1 : 0];

    public bool TextOn => Lines.Any(static l => l.On);

    public IReadOnlySet<string> TextSlots => Lines.SelectMany(static l => l.Slots)
        .ToHashSet(StringComparer.Ordinal);

    public IReadOnlyList<EmbossToolUnit> Units => EmbossToolParameterResolver.UnitsOf(this);

    public EmbossToolChain Chain(bool hasTexture = true) => EmbossToolMechanics.Chain(this, hasTexture);

    public EmbossToolHwChain HwChain(EmbossToolChain chain) => EmbossToolMechanics.HwChain(Hardware, chain);

    /// <summary>
    /// Geometry is blocked by any "geo" field error, a "txtLong" or "edgeBudget" issue, or a
    /// "range" issue on a content key.
    /// </summary>
    public bool GeometryReady => !FieldErrors.Any(static e => EmbossToolTemplateDefinition.FieldDependency(e.Key) == "geo")
        && !Issues.Any(static i => i.Code is "txtLong" or "edgeBudget")
        && !Issues.Any(static i => i.Code == "range"
            && i.Field is { } key && EmbossToolTemplateDefinition.ContentKeys.Contains(key));

    /// <summary>
    /// Non-roller styles are never chain-ready, whatever their errors.
    /// </summary>
    public bool ChainReady => IsRoller && !FieldErrors.Any(static e => EmbossToolParameterResolver.IsChainKey(e.Key));

    public IReadOnlyList<string> ReferenceErrors => [.. FieldErrors
        .Where(static e => EmbossToolTemplateDefinition.FieldDependency(e.Key) == "ref")
        .Select(static e => e.Key)];

    public IReadOnlyList<string> ViewErrors => Motion.InputErrors;

    public EmbossToolFieldState Field(string key)
    {
        var raw = Raw.TryGetValue(key, out var text) ? text : null;
        // With no matching key, FirstOrDefault returns a default tuple whose Message is null, so
        // ?? falls through from field errors to dormant errors.
        var message = FieldErrors.FirstOrDefault(e => e.Key == key).Message
            ?? DormantErrors.FirstOrDefault(e => e.Key == key).Message;
        // Raw text, when present, is reparsed so the value matches what was entered; otherwise the
        // resolved value is read.
        var value = raw is not null ? EmbossToolParameterResolver.ParseNumber(raw) : EmbossToolParameterResolver.N(Values, key);
        return new(key, ActiveKeys.Contains(key), EmbossToolTemplateDefinition.FieldDependency(key), value, raw, message);
    }
}
