/*
 * Two immutable result records: one for a per-tool check with a block-hit flag and hit list, one
 * summarizing a layout's occupancy, need against available space, and feasibility.
 */
namespace TorviNia.Core.Templates;

public sealed record CableOrganizerTool(
    double Radius,
    double Z0,
    double ToBlock,
    bool BlockHit,
    IReadOnlyList<string> Hits)
{
    /// <summary>
    /// True only when BlockHit is false and Hits is empty.
    /// </summary>
    public bool Ok => !BlockHit && Hits.Count == 0;
}

public sealed record CableOrganizerLayout
{
    public required string Kind { get; init; }
    public double SumOccupancy { get; init; }
    public double SumHole { get; init; }
    public double Projection { get; init; }
    public double EndUsedForNeed { get; init; }
    public double Need { get; init; }
    public double Available { get; init; }
    public double? Usable { get; init; }
    public bool Feasible { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an initializer that leaves it unset still gets an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<double> CenterDistances { get; init; }
        = Array.Empty<double>();
}
