namespace TorviNia.Core.Templates;

/// <summary>
/// One entry of the emboss tool migration log: where and how, the rule and instance versions before
/// and after, and per member the geometry signatures (G0, G1), whether they matched, and the body
/// versions (B0, B1).
/// </summary>
public sealed record EmbossToolMigration(
    string At,
    string How,
    int? RuleFrom,
    int RuleTo,
    int InstanceFrom,
    int InstanceTo,
    IReadOnlyDictionary<string, (string G0, string G1, bool Same, int B0, int B1)> Members);
