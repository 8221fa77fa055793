using System.Collections.Generic;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// Imported hand-stamp graphic: library key, display names, source path and
/// hashes, derivation and its hash, path count and symmetry flag. The namespace
/// is derived from the key.
/// </summary>
public sealed record HandStampGraphicDefinition(
    string Key, string NameKey, string Name, string SourcePath, string SourceSha256,
    string AppSourceSha256, string Derive, string DerivedSha256, int Paths, bool Asymmetric)
{
    /// <summary>
    /// Computed on each read, so a copy made with a different Key also gets the matching namespace.
    /// </summary>
    public string Namespace => HandStampGraphics.NamespaceOf(Key);
}

/// <summary>
/// Result of reading a graphic by key; Definition can be null, and Available carries the outcome.
/// </summary>
public sealed record HandStampGraphicRead(
    string Key,
    HandStampGraphicDefinition? Definition,
    bool Available,
    double Tolerance,
    TorviNia.Geometry.Templates.CookieCutter.CookieCutterAssetSvg? Svg,
    string DerivedSha256,
    IReadOnlyList<HandStampDiagnostic> Diagnostics);
