namespace TorviNia.Core.Templates;

/// <summary>
/// Version plan of one bookmark edit or confirm: instance versions before and after, each member's
/// body versions and whether it was advanced by a confirmed migration, and whether the instance
/// settles.
/// </summary>
public sealed record BookmarkVersionPlan(
    int InstanceFrom,
    int InstanceTo,
    IReadOnlyDictionary<string, (int From, int To, bool Confirmed)> Members,
    bool Settle);
