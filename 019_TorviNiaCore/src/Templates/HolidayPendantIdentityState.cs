namespace TorviNia.Core.Templates;

/// <summary>
/// 구성원 이름 서명의 현재 상태. 저장된 서명, 다시 빌드한 서명, 현재 치수로 계산한 서명을 함께 둔다.
/// </summary>
public sealed record HolidayPendantIdentityState(string State, int Rule, string Reason, bool StructureInvalid,
    IReadOnlyDictionary<string, string> Saved, IReadOnlyDictionary<string, string>? Rebuilt, IReadOnlyDictionary<string, string>? Current)
{
    public string? Detail { get; init; }

    /// <summary>
    /// Only an exact, case-sensitive "normal" counts as ready.
    /// </summary>
    public bool Ready => State == "normal";

    /// <summary>
    /// Only a "pending" or "unknown" state can migrate, and never while the structure is invalid;
    /// the "or" belongs to the pattern, so the "&amp;&amp;" covers both states.
    /// </summary>
    public bool Migratable => State is "pending" or "unknown" && !StructureInvalid;

    /// <summary>저장된 서명과 현재 서명이 같은지 본다. 저장된 서명이 없으면 <c>false</c>.</summary>
    public bool SameSignature(string role) =>
        Saved.GetValueOrDefault(role) is { } saved && Current?.GetValueOrDefault(role) == saved;
}
