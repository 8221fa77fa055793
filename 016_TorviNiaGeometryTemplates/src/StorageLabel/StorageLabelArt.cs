using System.Numerics;

namespace TorviNia.Geometry.Templates.StorageLabel;

/// <summary>
/// Closed outlines of a storage label's text, pattern and badge, together with report
/// measures and notes. The All bodies are a derived view for geometry checks, not a
/// claim that the material is connected.
/// </summary>
public sealed record StorageLabelArt(
    Vector2[][] Text,
    Vector2[][] Pattern,
    Vector2[][] Badge,
    IReadOnlyDictionary<string, double> Measures,
    IReadOnlyList<string> Notes)
{
    /// <summary>All closed outlines, for geometry checks. Not a connectivity claim.</summary>
    public Vector2[][] All => [.. Text, .. Pattern, .. Badge];
}
