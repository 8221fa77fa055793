using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>A single pre-flight finding.</summary>
public sealed record CookieCutterDiagnostic(string Code, CookieCutterDiagnosticLevel Level,
    CookieCutterPoint? At = null)
{
    /// <summary>
    /// Null means the finding carries no count; every optional field below follows this rule, so a
    /// consumer reads only the ones a given Code fills in.
    /// </summary>
    public int? Count { get; init; }
    public double? Area { get; init; }
    public double? Angle { get; init; }
    public double? Length { get; init; }
    public string? Subject { get; init; }
    /// <summary>
    /// First and Second name the two rings involved when a finding concerns a pair, matching the
    /// ring names carried by CookieCutterRingOverlap.
    /// </summary>
    public string? First { get; init; }
    public string? Second { get; init; }
    public bool? Nested { get; init; }
    public string? Detail { get; init; }
    /// <summary>
    /// Null when the finding is not about overlaps; otherwise one entry per overlapping ring pair.
    /// </summary>
    public IReadOnlyList<CookieCutterRingOverlap>? Overlaps { get; init; }
}

/// <summary>Two rings detected as overlapping — mastik would fuse them, so they cannot stay
/// apart. Ring names are carried so a caller can target the repair.</summary>
public sealed record CookieCutterRingOverlap(string First, string Second, double Area,
    bool Nested, CookieCutterPoint? At);

/// <summary>A ring edge crossing another ring's edge or vertex.</summary>
public readonly record struct CookieCutterCrossing(CookieCutterPoint At, bool Overlap);

/// <summary>A vertex whose turn is steeper than the sanctioned sharpest (45°) with an edge
/// under the shortest kept needle, which adjacent cut-off reliably splinters into a
/// near-zero-width spike (mastik). Internal non-crossing spikes are admitted ingredients.</summary>
public readonly record struct CookieCutterSpike(CookieCutterPoint At, double AngleDegrees, double ShortEdge);

/// <summary>
/// Groups a ring's crossings and spikes so both lists travel together.
/// </summary>
public sealed record CookieCutterRingIssues(IReadOnlyList<CookieCutterCrossing> Crossings,
    IReadOnlyList<CookieCutterSpike> Spikes);
