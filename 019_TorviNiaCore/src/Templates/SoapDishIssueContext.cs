namespace TorviNia.Core.Templates;

/// <summary>Structured context of a soap dish issue: related fields, the fix rule, and the progress where it arises.</summary>
public sealed record SoapDishIssueContext(
    IReadOnlyList<string>? Also = null,
    string? FixGen = null,
    double Progress = double.NaN);
