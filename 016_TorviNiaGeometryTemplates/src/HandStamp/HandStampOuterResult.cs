/*
 * Holds the result of building a hand stamp's outer shape, with input rings, clipped region,
 * pieces and diagnostics; area, bounds and validity are derived from these stored values on each
 * read.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

public sealed record HandStampOuterResult
{
    public required string Source { get; init; }
    public string Key { get; init; }
    public IReadOnlyList<IReadOnlyList<CookieCutterPoint>> RawRings { get; init; } =
        Array.Empty<IReadOnlyList<CookieCutterPoint>>();
    public Paths64 Region { get; init; } = new();
    public IReadOnlyList<CookieCutterPiece> Pieces { get; init; } = Array.Empty<CookieCutterPiece>();
    public double Scale { get; init; } = 1.0;
    public CookieCutterBounds? SourceBounds { get; init; }
    public double? EffectiveCornerRadius { get; init; }
    public int CrossingCount { get; init; }
    public IReadOnlyList<HandStampDiagnostic> Diagnostics { get; init; } =
        Array.Empty<HandStampDiagnostic>();

    /// <summary>
    /// Recomputed from Region on every access rather than stored.
    /// </summary>
    public double Area => CookieCutterPlanar.Area(Region);
    public CookieCutterBounds? Bounds => CookieCutterPlanar.Bounds(Region);
    public bool HasErrors => Diagnostics.Any(d => d.IsError);
    /// <summary>
    /// True only with no error diagnostics, zero crossings and exactly one hole-free piece; the
    /// count check runs first, so Pieces[0] is never read on an empty list.
    /// </summary>
    public bool IsValid =>
        !HasErrors && CrossingCount == 0 && Pieces.Count == 1 && Pieces[0].Holes.Count == 0;
}
