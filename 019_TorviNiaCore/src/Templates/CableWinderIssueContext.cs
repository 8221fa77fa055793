namespace TorviNia.Core.Templates;

/// <summary>The gap/end/deficit description attached to an overlap or winding-fit rejection.</summary>
/// <remarks>Every field is optional.</remarks>
public sealed record CableWinderIssueContext(
    IReadOnlyList<string>? Also = null,
    string? End = null,
    string? FixGen = null,
    double Deficit = 0,
    double Current = 0,
    string? Where = null);
