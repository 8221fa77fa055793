using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// One bounded field correction offered for a PenHolder verification issue.
/// Carries every value the UI needs to describe the applied fix itself:
/// the structured issue <see cref="IssueCode"/>/<see cref="Field"/> plus
/// the bounded <see cref="Code"/> and its <see cref="Args"/>, the
/// human <see cref="Label"/>, the precise <see cref="Action"/>, the
/// post-apply result (<see cref="Complete"/> /
/// <see cref="Remaining"/> / <see cref="RemainingCount"/>).
/// </summary>
public sealed record PenHolderFix(
    string IssueCode, string Field, string Code,
    IReadOnlyList<string> Args, string Label, string Action,
    bool Complete, string Remaining, int RemainingCount);
