namespace TorviNia.Core.Templates;

/// <summary>预写迁移计划:实例版本的起止与各成员的版本起止。</summary>
public sealed record PlantLabelVersionPlan(
    int InstanceFrom, int InstanceTo,
    IReadOnlyDictionary<string, (int From, int To, bool Attachment)> Members);
