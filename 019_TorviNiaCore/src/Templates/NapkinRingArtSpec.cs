/*
 * Immutable record that carries the napkin ring art settings: flags, source, optional graphic,
 * items or SVG, and nullable numeric adjustments.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// As a positional record, equality compares every parameter, and with-expressions copy it while
/// changing only the chosen fields.
/// </summary>
public sealed record NapkinRingArtSpec(
    bool Enabled,
    bool On,
    string Source,
    string? GraphicKey,
    HandStampGraphicEntry? Graphic,
    IReadOnlyList<CookieCutterItem>? Items,
    bool ItemsReadable,
    CookieCutterSvgReference? Svg,
    double? Dx,
    double? Dy,
    double? Scale,
    double? Rotation,
    double? LineWidth);
