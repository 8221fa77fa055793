using System.Collections.Generic;

namespace TorviNia.Core.Templates;

// 房器规则/实例/成员身份的【只读判定】与【固定迁移计划】（纯计算，无副作用）。

/// <summary>已保存 vs 重建实例 身份的判定结果（只读）。</summary>
public sealed record PlanterIdentityState(
    string State,          // normal | pending | unknown | conflict
    int Rule,              // PlanterRuleVersion
    string Reason,         // 状态的子原因
    bool StructureInvalid, // true 则本实例永不迁移
    IReadOnlyDictionary<string, string> Saved,   // member_domain_signatures 已保存
    IReadOnlyDictionary<string, string> Rebuilt, // 从 references 重建的 domain_signatures
    IReadOnlyDictionary<string, string> Current) // current_domain_signatures
{
    // 唯有 normal 时才就绪。
    public bool Ready => State == "normal";

    // migratable = pending∨unknown，且 !structure_invalid；conflict 不可迁移。
    public bool Migratable => State is "pending" or "unknown" && !StructureInvalid;

    // 已保存签名存在且与当前签名一致（即未被用户改动过）时为 true。
    public bool SameSignature(string role)
        => Saved.GetValueOrDefault(role) is { } s && Current?.GetValueOrDefault(role) == s;
}

/// <summary>固定迁移计划（实例版本 + Members）。</summary>
public sealed record PlanterVersionPlan(
    int InstanceFrom,
    int InstanceTo,
    IReadOnlyDictionary<string, (int RuleFrom, int RuleTo, bool StructureChanged)> Members);

/// <summary>固定迁移计划的六个字段 + Members。</summary>
public sealed record PlanterMigration(
    string At,
    string How,
    int? RuleFrom,         // 缺失时为 null（不虚构 1）
    int RuleTo,
    int InstanceFrom,
    int InstanceTo,
    IReadOnlyDictionary<string, (string RuleFrom, string RuleTo, bool StructureChanged, int InstanceFrom, int InstanceTo)> Members);
// Members：每个成员的 RuleFrom/RuleTo/StructureChanged 及 InstanceFrom/InstanceTo。

/// <summary>结构语义域成员差——同角色但结构指纹不等。</summary>
public sealed record PlanterMemberPlan(
    string From,
    string To,
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Removed);
