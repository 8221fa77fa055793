using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>One stroke of a driven path: its arc-length span and its points.</summary>
public sealed record StencilPathStroke(double S0, double S1, IReadOnlyList<CookieCutterPoint> Points)
{
    /// <summary>
    /// Length is the arc-length span and is not computed from the points.
    /// </summary>
    public double Length => S1 - S0;
    /// <summary>
    /// First and Last throw on a stroke with no points.
    /// </summary>
    public CookieCutterPoint First => Points[0];
    public CookieCutterPoint Last => Points[^1];
}

public sealed class StencilPathGeometry
{
    public bool Ok { get; init; }
    public bool Off { get; init; }                 // no path at all (not an error)
    public bool Stale { get; init; }               // fingerprint mismatch
    public bool Bad { get; init; }                 // present but ignored
    public string? Why { get; init; }
    public IReadOnlyList<CookieCutterPoint> Points { get; init; } = [];
    public double Length { get; init; }
    /// <summary>The matched target; null when the driven path matches none.</summary>
    public string? Target { get; init; }
    /// <summary>
    /// Split means the same target was matched on strokes that the tip does not join.
    /// </summary>
    public bool Split { get; init; }               // same target on strokes not joined by the tip
    public IReadOnlyList<StencilPathStroke> Strokes { get; init; } = [];
    public string Source { get; init; } = "";
}

// ONE class per arc-length run along the tip-rooted path.
public readonly record struct StencilPathRun(double S0, double S1, StencilPenClass Class);

// A witness sample on a driven path.
public sealed record StencilPathWitness(
    int Stroke,                  // index into StencilPathStroke
    double S,                    // arc-length s of the sample
    CookieCutterPoint At,        // witness point
    double Sd,
    double Clearance,            // min face clearance at that sample
    double Run0,                 // adjacent arc-length run [Run0,Run1)
    double Run1);
