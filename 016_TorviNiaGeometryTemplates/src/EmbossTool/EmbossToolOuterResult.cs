using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>The outline of a module: the raw rings as given, the clipped region, and the planar pieces that region
/// splits into, together with the issues found while building it.</summary>
public sealed record EmbossToolOuterResult
{
    public required string Source { get; init; }
    /// <summary>
    /// Key has no default, so it is null until it is set.
    /// </summary>
    public string Key { get; init; }
    /// <summary>The outline rings as given, before clipping.</summary>
    public IReadOnlyList<IReadOnlyList<CookieCutterPoint>> RawRings { get; init; } = Array.Empty<IReadOnlyList<CookieCutterPoint>>();
    /// <summary>The clipped region of the outline.</summary>
    public Paths64 Region { get; init; } = new();
    /// <summary>Planar outers and their holes; a valid outline has exactly one outer and no hole.</summary>
    public IReadOnlyList<CookieCutterPiece> Pieces { get; init; } = Array.Empty<CookieCutterPiece>();
    public double Scale { get; init; } = 1d;
    public double? EffectiveCornerRadius { get; init; }
    /// <summary>Self-crossings on the unclipped path; 0 means a simple closed loop.</summary>
    public int CrossingCount { get; init; }
    public IReadOnlyList<EmbossToolIssue> Issues { get; init; } = Array.Empty<EmbossToolIssue>();

    /// <summary>
    /// Area and Bounds are recomputed from Region on every read, not stored.
    /// </summary>
    public double Area => CookieCutterPlanar.Area(Region);
    public CookieCutterBounds? Bounds => CookieCutterPlanar.Bounds(Region);
    public bool HasErrors => Issues.Any(i => i.IsError);
    /// <summary>
    /// Any error, any self-crossing, more than one piece or any hole makes the outline invalid.
    /// Each of these would leave the module without a single simple region to build on.
    /// </summary>
    public bool IsValid => !HasErrors && CrossingCount == 0 && Pieces.Count == 1 && Pieces[0].Holes.Count == 0;
}
