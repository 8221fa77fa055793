using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// An uncertain finding, kept apart from hits, with the Progress at which it arose.
/// </summary>
public sealed record ShimWedgePathMaybe(
    string Key,
    double Progress,
    string Phase,
    string Message,
    string With,
    string Field);

/// <summary>
/// Sampled progression along the wedge; SampleCount, Series, Breaks and Samples are separate lists,
/// and no check here ties their lengths together.
/// </summary>
public sealed record ShimWedgePath(
    int SampleCount,
    IReadOnlyList<ShimWedgePathHit> Hits,
    IReadOnlyList<ShimWedgePathMaybe> Maybes,
    IReadOnlyList<string> Unknown,
    IReadOnlyList<(double Progress, string Key)> Series,
    IReadOnlyList<double> Breaks,
    IReadOnlyList<double> Samples);

// The Shim Wedge's own layer-by-layer reading: Structure, Height, Contact and Path,
// each with its reasons, and Real.
public sealed record ShimWedgeStatus(
    string Structure,
    IReadOnlyList<string> StructureWhy,
    string Height,
    IReadOnlyList<string> HeightWhy,
    string Contact,
    IReadOnlyList<string> ContactWhy,
    string Path,
    IReadOnlyList<string> PathWhy,
    string Real);

// One field in the Shim Wedge's accepted evidence whose meaning moved since a context was
// saved.
public sealed record ShimWedgeEvidenceChange(
    string Key,
    string Name,
    string Group,
    string From,
    string To);
