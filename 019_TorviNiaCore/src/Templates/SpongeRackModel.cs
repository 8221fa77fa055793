namespace TorviNia.Core.Templates;

public sealed record SpongeRackHangPlan(double Lift, double Start);

public sealed record SpongeRackHangHit(
    double Progress, string? Part, string? Tag, string? Obstacle,
    bool IsObstacle, double Penetration);

public sealed record SpongeRackHangCheck(SpongeRackHangHit? Hit, int Samples, bool FinalHit);

/// <summary>One edge solid, with the obstacle flag.</summary>
public sealed record SpongeRackEdgeSolid(SpongeRackSolid Solid, string Name, bool IsObstacle);
public sealed record SpongeRackObstacle(
    bool Near, double Depth, double Projection, double Thickness,
    double Y0, double Y1, double Z0, double Z1);

/// <summary>
/// Built payload for an edge.  Values that are not yet known are NaN.
/// </summary>
public sealed class SpongeRackEdge
{
    public required string Shape { get; init; }
    /// <summary>
    /// Thickness uses null rather than NaN to mean absent.
    /// </summary>
    public double? Thickness { get; init; }
    /// <summary>
    /// Unknown values start as NaN rather than zero, so check them with double.IsNaN; comparing
    /// them with == is always false.
    /// </summary>
    public double YNear { get; internal set; } = double.NaN;
    public double ZTop { get; internal set; } = double.NaN;
    /// <summary>
    /// Unlike its neighbours, Bulge starts at 0 instead of NaN, so an unset bulge cannot be told
    /// apart from a computed zero.
    /// </summary>
    public double Bulge { get; internal set; }
    public SpongeRackObstacle? Obstacle { get; internal set; }
    /// <summary>
    /// Starts as an empty list so that callers can enumerate the solids before any are assigned.
    /// </summary>
    public IReadOnlyList<SpongeRackEdgeSolid> Solids { get; internal set; } = [];
    public double EntryWidth { get; internal set; } = double.NaN;
    public double Loose { get; internal set; } = double.NaN;
    public double Tilt { get; internal set; } = double.NaN;
}

/// <summary>Hanger ears with arms joined by a bridge.</summary>
public sealed record SpongeRackEars(
    double[] Xs,
    double Distance,
    double Width,
    double Depth,
    double ArmThickness,
    double BridgeThickness,
    double ZE,
    double Gap);
