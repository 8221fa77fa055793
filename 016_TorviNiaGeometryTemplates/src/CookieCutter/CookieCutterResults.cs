/*
 * Immutable result records: one holds the outcome of building an outer region as Clipper integer
 * paths, with its pieces, diagnostics and effective values, and derives from them whether the
 * result is valid and which single outer ring it has; the other reports a merge attempt.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

public sealed record CookieCutterOuterResult
{
    public required string Source { get; init; }
    public string? Key { get; init; }
    public IReadOnlyList<IReadOnlyList<CookieCutterPoint>> RawRings { get; init; } = [];
    public Paths64 Region { get; init; } = [];
    public IReadOnlyList<CookieCutterPiece> Pieces { get; init; } = [];
    public double Scale { get; init; } = 1;
    public CookieCutterBounds? SourceBounds { get; init; }
    public IReadOnlyList<CookieCutterDiagnostic> Diagnostics { get; init; } = [];
    public IReadOnlyDictionary<string, double> Effective { get; init; } =
        System.Collections.ObjectModel.ReadOnlyDictionary<string, double>.Empty;
    /// <summary>
    /// Bounds is recomputed from Region on every access, not stored.
    /// </summary>
    public CookieCutterBounds? Bounds => CookieCutterPlanar.Bounds(Region);
    public bool HasErrors => Diagnostics.Any(i => i.Level == CookieCutterDiagnosticLevel.Error);
    // exactly one outer, no holes
    public bool IsSingleOuter => Pieces.Count == 1 && Pieces[0].Holes.Count == 0;
    public bool IsValid => !HasErrors && IsSingleOuter;
    /// <summary>
    /// This is null unless there are no error diagnostics and exactly one piece without holes; two
    /// pieces, or one piece with a hole, both give null.
    /// </summary>
    public IReadOnlyList<CookieCutterPoint>? OuterRing => IsValid ? Pieces[0].Outer : null;
}

public sealed record CookieCutterMergeResult(
    bool Ok,
    CookieCutterMergeFailure Failure,
    int PieceCount,
    int HoleCount,
    IReadOnlyList<string> Taken,
    IReadOnlyList<CookieCutterPoint> Ring,
    IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings,
    IReadOnlyList<string> Ids);
