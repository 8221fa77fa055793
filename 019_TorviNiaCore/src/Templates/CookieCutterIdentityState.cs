/*
 * Holds an identity verdict together with the saved, rebuilt and current role-to-signature maps.
 * It derives the ready, mismatch and migratable flags from the state and reason strings.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>角色身份的领域判断。输入是稳定号、签名和规则表；编辑器壳和测试只
/// 观察这里给出的身份状态，不直接解释 altIdKey 或签名字符串。</summary>
public sealed record CookieCutterIdentityState(
    string State, int Rule, string? Reason, bool StructureInvalid,
    IReadOnlyDictionary<string, string>? Saved,
    IReadOnlyDictionary<string, string>? Rebuilt,
    IReadOnlyDictionary<string, string>? Current)
{
    public bool Ready => State == "normal";
    public bool SignatureMismatch => Reason == "id.why.mismatch";
    public bool Migratable => (State is "pending" or "unknown") && !StructureInvalid;
    /// <summary>
    /// True only when a saved signature exists for the role and the current map holds an equal one.
    /// A missing role or a null map yields false.
    /// </summary>
    public bool SameSignature(string role) =>
        Saved?.GetValueOrDefault(role) is { } saved && Current?.GetValueOrDefault(role) == saved;
}
