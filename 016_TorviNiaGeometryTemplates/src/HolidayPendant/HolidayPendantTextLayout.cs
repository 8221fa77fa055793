using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>
/// Rozloženie jedného reťazca.
/// </summary>
public sealed record HolidayPendantTextLayout(
    IReadOnlyList<HolidayPendantGlyph> Glyphs,
    double Width,
    double Height,
    (double MinX, double MinY, double MaxX, double MaxY) Box,
    double Scale,
    int Chars,
    IReadOnlyList<string> UnionChars);
