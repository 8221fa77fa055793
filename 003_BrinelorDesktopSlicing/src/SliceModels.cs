/*
 * Records for slicing progress updates and for reported issues, which carry an optional title and
 * technical details set through initializers.
 */
namespace Brinelor.Desktop.Slicing;

public sealed record SliceProgress(SliceStage Stage, double Percent, string Message);

public sealed record SliceIssue(
    string Code,
    SliceIssueSeverity Severity,
    string Message)
{
    public string? UserTitle { get; init; }
    public string? TechnicalDetails { get; init; }
}
