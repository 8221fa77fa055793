using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>Result of resolving a blank outline to a clean region (integer units). <see cref="IsValid"/>
/// means there is a real surface; callers gate on that rather than on the presence of <see cref="Region"/>.</summary>
public sealed record StencilOuterResult
{
    /// <summary>
    /// Identifies where the outline came from; it is the only member a caller must set.
    /// </summary>
    public required string Source { get; init; }
    /// <summary>
    /// An empty key is the default when none is given.
    /// </summary>
    public string Key { get; init; } = "";
    /// <summary>
    /// The outline rings as given, before they are cleaned into Region.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<CookieCutterPoint>> RawRings { get; init; } = [];
    /// <summary>
    /// Defaults to an empty region, so Area and Bounds can always be read without a null check.
    /// </summary>
    public Paths64 Region { get; init; } = new();
    public IReadOnlyList<CookieCutterPiece> Pieces { get; init; } = [];
    /// <summary>
    /// Defaults to 1.0, meaning no rescaling.
    /// </summary>
    public double Scale { get; init; } = 1.0;
    /// <summary>
    /// Null when no corner radius was applied.
    /// </summary>
    public double? EffectiveCornerRadius { get; init; }
    /// <summary>
    /// Any nonzero count of self-crossings makes IsValid false even with no error issue.
    /// </summary>
    public int CrossingCount { get; init; }
    /// <summary>
    /// Only issues marked as errors affect HasErrors; the rest are notes.
    /// </summary>
    public IReadOnlyList<StencilIssue> Issues { get; init; } = [];

    /// <summary>Area of the outer region.</summary>
    public double Area => CookieCutterPlanar.Area(Region);

    /// <summary>Outer region bounds.</summary>
    public CookieCutterBounds? Bounds => CookieCutterPlanar.Bounds(Region);

    /// <summary>True when any issue is an error.</summary>
    public bool HasErrors => Issues.Any(i => i.IsError);

    /// <summary>True only when the blank is a clean, single, hole-free region with no self-intersection.</summary>
    public bool IsValid => !HasErrors && CrossingCount == 0 && Pieces.Count == 1 && Pieces[0].Holes.Count == 0;
}
