/*
 * Immutable records for an identity check, a version migration plan and its audit trail. The check
 * keeps saved, rebuilt and current string maps keyed by role, and derives Ready and Migratable
 * from State and StructureInvalid.
 */
namespace TorviNia.Core.Templates;

/// <param name="State">normal / pending / unknown</param>
/// <param name="Rule">判定所引的规则号。</param>
public sealed record PatternCoasterIdentityState(
    string State, int Rule, string Reason, bool StructureInvalid,
    IReadOnlyDictionary<string, string> Saved,
    IReadOnlyDictionary<string, string> Rebuilt,
    IReadOnlyDictionary<string, string> Current)
{
    /// <summary>
    /// Not a constructor parameter, so it is set only through an object initializer or a
    /// with-expression; otherwise it keeps its default.
    /// </summary>
    public string Detail { get; init; }

    /// <summary>状态为 normal 时判“实例已规范”。</summary>
    public bool Ready => State == "normal";

    /// <summary>状态为 pending 或 unknown 且结构合格时可迁移。</summary>
    public bool Migratable => State is "pending" or "unknown" && !StructureInvalid;

    /// <summary>
    /// True only when Saved holds a non-null value for the role and Current is non-null and holds
    /// an equal (ordinal) string. For example, Saved {a:"x"} with Current null gives false.
    /// </summary>
    public bool SameSignature(string role) =>
        Saved.GetValueOrDefault(role) is { } saved
        && Current?.GetValueOrDefault(role) == saved;
}

/// <summary>迁移计划：实例与各成员的版本从/到及是否回写。</summary>
public sealed record PatternCoasterVersionPlan(
    int InstanceFrom, int InstanceTo,
    IReadOnlyDictionary<string, (int From, int To, bool Writeback)> Members);

/// <summary>迁移的审计留痕。</summary>
public sealed record PatternCoasterMigration(
    string At, string How, int? RuleFrom, int RuleTo,
    int InstanceFrom, int InstanceTo,
    IReadOnlyDictionary<string, (string From, string To, bool Recomputed, int RuleFrom, int RuleTo)> Members);
