using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// The sleeve's minimum wall thickness <see cref="W"/> and the segment
/// <see cref="At"/> where it was found. <see cref="Ties"/> lists the
/// segments that tie that minimum; <see cref="List"/> is the full set
/// of segments.
/// </summary>
public sealed record BushingWallMinimum(double W, BushingWallPoint At,
    IReadOnlyList<BushingWallPoint> Ties, IReadOnlyList<BushingWallPoint> List)
{
    /// <summary>True when every listed segment ties the minimum.</summary>
    public bool Uniform => Ties.Count == List.Count;
}
