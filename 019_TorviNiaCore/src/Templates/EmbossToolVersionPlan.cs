namespace TorviNia.Core.Templates;

/// <summary>
/// Version plan of one emboss tool edit or confirm: instance versions before and after, per member
/// (old, next, migration-only bump), and whether the plan counts as a pure migration.
/// </summary>
public sealed record EmbossToolVersionPlan(
    int InstanceFrom,
    int InstanceTo,
    IReadOnlyDictionary<string, (int From, int To, bool Migrated)> Members,
    bool Migrated);
