namespace TorviNia.Core.Templates;

/// <summary>判读结果是数据本身：State 与实际发现。readiness/migratable 是派生观察。</summary>
public sealed record PlantLabelIdentityState(
    string State, int Rule, string Reason, bool StructureInvalid,
    IReadOnlyDictionary<string, string> Saved,
    IReadOnlyDictionary<string, string> Rebuilt,
    IReadOnlyDictionary<string, string> Current)
{
    /// <summary>readiness:可印制(只说这一格)。</summary>
    public bool Ready => State == "normal";

    /// <summary>待迁移或不可知,且结构有效时可迁移。</summary>
    public bool Migratable =>
        State is "pending" or "unknown" && !StructureInvalid;

    /// <summary>该角色的保存值存在且与当前值相同。</summary>
    public bool SameSignature(string role) =>
        Saved.GetValueOrDefault(role) is { } value && Current?.GetValueOrDefault(role) == value;
}
