namespace TorviNia.Core.Templates;

/// <summary>
/// 实例迁移记录。说明:`RuleFrom` 在身份出现前为 null(「不可知」不是 1)。
/// </summary>
public sealed record PlantLabelMigration(
    string At, string How, int? RuleFrom, int RuleTo,
    int InstanceFrom, int InstanceTo,
    IReadOnlyDictionary<string, (string From, string To, bool Attachment, int InstanceFrom, int InstanceTo)> Members);
