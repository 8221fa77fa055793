/*
 * Holds one face's artwork as polygon sets, with an optional QR block and named measures.
 */
using System.Numerics;

namespace TorviNia.Geometry.Templates.DeskPlate;

public sealed record DeskPlateFaceArt(
    string Face,
    Vector2[][] Outline,
    Vector2[][] Text,
    Vector2[][] Pattern,
    Vector2[][] BorderBands,
    bool RoundedBorder,
    Vector2[][] QrModules,
    NameplateRectangle? QrBlock,
    IReadOnlyDictionary<string, double> Measures);
