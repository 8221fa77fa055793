/*
 * Per-reference clip results are grouped under a path kind, which derives its hits, its near
 * misses and an overall state from them, and a grow result collects kinds and hit pairs, flagging
 * Blocked from its State string.
 */
namespace TorviNia.Geometry.Templates.PlantClip;

public sealed record PlantClipPathRef(
    string Id,
    string Name,
    bool IsDisk,
    (double X, double Y) C,
    double R,
    (double X0, double Y0, double X1, double Y1)? Box,
    double Z0,
    double Z1)
{
}

public sealed record PlantClipPathResult(
    PlantClipPathRef Ref,
    string Role,
    IReadOnlyList<(double D0, double D1)> Intervals,
    bool Final,
    double? Gap,
    double End,
    string State,
    string Basis,
    bool Stop)
{
    public bool Hit => Intervals.Count > 0 || Final;
}

public sealed class PlantClipPathKind
{
    public required string Key { get; init; }
    public required string Role { get; init; }
    public required double S0 { get; init; }
    public required (double U0, double U1) U { get; init; }
    public required IReadOnlyList<PlantClipPathResult> Results { get; init; }
    public IEnumerable<PlantClipPathResult> Hits => Results.Where(r => r.Hit);

    public IEnumerable<PlantClipPathResult> Refs =>
        Results.Where(r => !r.Hit && r.Gap is double g && g <= 0 && r.Gap >= -0.5 && r.State is "style" or "touch");

    /// <summary>
    /// Ascending order makes the most negative gap win, so -0.3 beats -0.1; null when no near miss
    /// exists.
    /// </summary>
    public PlantClipPathResult? Min => Refs.OrderBy(r => r.Gap).FirstOrDefault();
    public bool Touch => Refs.Any(r => r.State == "touch");
    /// <summary>
    /// Any hit outranks touch, even alongside touching near misses.
    /// </summary>
    public string State => Hits.Any() ? "hit" : Touch ? "touch" : "ok";
}

public sealed record PlantClipGrow(
    IReadOnlyDictionary<string, PlantClipPathKind> Kinds,
    IReadOnlyList<(string Id, PlantClipPathResult Result)> Hits,
    string State,
    string NotApplicable)
{
    public bool Blocked => State == "blocked";
}
