/*
 * Positional records carrying version ranges for clip migrations: instance bounds, string-keyed
 * per-member body or material changes with differs flags, and added and removed member lists.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record PlantClipVersionPlan(
    int InstanceFrom,
    int InstanceTo,
    IReadOnlyDictionary<string, (int BodyFrom, int BodyTo, bool ClipBodyDiffers)> Members);

/// <summary>
/// RuleFrom is nullable, so a migration may have no starting rule while RuleTo always holds a
/// value.
/// </summary>
public sealed record PlantClipMigration(
    string At,
    string How,
    int? RuleFrom,
    int RuleTo,
    int InstanceFrom,
    int InstanceTo,
    IReadOnlyDictionary<string, (string MaterialFrom, string MaterialTo, bool MaterialDiffers,
        int BodyFrom, int BodyTo)> Members);

public sealed record PlantClipMemberPlan(
    string From,
    string To,
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Removed);
