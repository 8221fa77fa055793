using System.Collections.Generic;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>Planned version migration of a picture frame, with per-member tag mapping.</summary>
public sealed record PictureFrameVersionPlan(
    int InstanceFrom, int InstanceTo,
    IReadOnlyDictionary<string, (int TagFrom, int TagTo, bool Mapped)> Members);

/// <summary>One executed migration step.</summary>
public sealed record PictureFrameMigration(
    string At, string How,
    int? RuleFrom, int RuleTo,
    int InstanceFrom, int InstanceTo,
    IReadOnlyDictionary<string, (string TypeFrom, string TypeTo, bool Mapped, int TagFrom, int TagTo)> Members);
