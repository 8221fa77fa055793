/*
 * Declares four immutable value-equality records: a conflict tag, and three poses keyed by integer
 * step.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Name may be omitted and is then null.
/// </summary>
public sealed record SpongeRackConflict(string Tag, string? Name = null);
public sealed record SpongeRackPathPose(int Step, CadVector3 Move);
public sealed record SpongeRackHangPose(int Step, CadVector3 Move);
public sealed record SpongeRackScrewPose(int Step, double First, double Second);
