namespace TorviNia.Geometry.Templates.NapkinRing;

using TorviNia.Geometry.Templates.HandStamp;
using Clipper2Lib;
using TorviNia.Core.Models;

/// <summary>One positioned glyph: its key, placement index, scalar text and
/// on-ring region.</summary>
public sealed record NapkinRingGlyph(string Key, int Index, string Scalar, Paths64 Region);

/// <summary>The name-fit measurement: height, whether it fits, and its position.</summary>
public sealed record NapkinRingNameFit(double Height, bool Ok, double X, double Y);

/// <summary>
/// Shared name-line decision: state, size, fit, placed glyphs, ink extent and
/// any missing glyphs.
/// </summary>
public sealed record NapkinRingNameLayout(
    HandStampTextLineState State,
    bool Auto,
    double? Height,
    NapkinRingNameFit? Fit,
    (double X, double Y)? Center,
    Paths64 Region,
    IReadOnlyList<NapkinRingGlyph> Glyphs,
    double InkWidth,
    double InkHeight,
    IReadOnlyList<HandStampMissingGlyph> Missing)
{
    /// <summary>An unset line: off, automatic, no fit, no region, no glyphs.</summary>
    public static NapkinRingNameLayout None { get; } = new(
        HandStampTextLineState.Off, true, null, null, null, new Paths64(),
        Array.Empty<NapkinRingGlyph>(), 0, 0, Array.Empty<HandStampMissingGlyph>());

    /// <summary>Glyphs are missing, and every one of them because no font was available.</summary>
    public bool FontUnavailable => Missing.Count > 0 && Missing.All(m => m.Kind == "nofont");

    /// <summary>The line is in the Ok state and has a non-empty region.</summary>
    public bool HasInk => State == HandStampTextLineState.Ok && Region.Count > 0;
}
