namespace TorviNia.Core.Models;

/// <summary>
/// A named logical group of document objects; ParentGroupId nests it under another group.
/// </summary>
public sealed record CadGroup(
    Guid Id,
    string Name,
    IReadOnlyList<Guid> MemberObjectIds,
    bool IsLocked = false,
    bool IsSelected = false)
{
    public Guid? ParentGroupId { get; init; }
    public bool IsBooleanDisabled { get; init; }
    /// <summary>Where the group stands in the edit history; only committed groups count as design.</summary>
    public string LifecycleState { get; init; } = CadHistoryLifecycleStates.Committed;
}

/// <summary>Lifecycle states of history-tracked document entries.</summary>
public static class CadHistoryLifecycleStates
{
    public const string Committed = "committed";
}
