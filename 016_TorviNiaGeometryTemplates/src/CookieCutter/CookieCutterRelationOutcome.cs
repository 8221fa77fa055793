/*
 * Relation result: connection flag, fit and path states, issues, plus optional detail and reasons
 * that default to empty strings.
 */
namespace TorviNia.Geometry.Templates.CookieCutter;

public sealed record CookieCutterRelationOutcome(
    bool Connected,
    string FitState,
    string PathState,
    IReadOnlyList<CookieCutterIssue> Issues)
{
    public object? Detail { get; init; }
    public string FitWhy { get; init; } = "";
    public string PathWhy { get; init; } = "";
    public bool HasPossible { get; init; }

    /// <summary>
    /// No issues; fit reads pending only if s02 is true, else na.
    /// </summary>
    public static CookieCutterRelationOutcome NotConnected(bool s02) => new(
        false,
        s02 ? "pending" : "na",
        "pending",
        Array.Empty<CookieCutterIssue>());
}
