namespace TorviNia.Core.Templates;

/// <summary>
/// SVG import options for a bookmark role: millimetres per SVG unit, or the length to fit the short
/// side to; null leaves either unset.
/// </summary>
public sealed record BookmarkSvgOptions(double? MillimetersPerUnit = null, double? FitShortSide = null);
