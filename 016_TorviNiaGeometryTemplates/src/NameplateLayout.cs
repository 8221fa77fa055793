using System.Collections.Generic;
using System.Numerics;

namespace TorviNia.Geometry.Templates;

/// <summary>A mounting hole: centre, radius and relative position.</summary>
public sealed record NameplateHole(
    double X,
    double Y,
    double Radius,
    string Position);

/// <summary>
/// The resolved layout of a nameplate: outline, body, holes, border regions, lettering and artwork as polygon rings.
/// </summary>
public sealed record NameplateLayout(
    Vector2[][] Main,
    Vector2[][] Body,
    IReadOnlyList<Vector2[]> HoleRings,
    IReadOnlyList<NameplateHole> Holes,
    IReadOnlyList<Vector2[][]> BorderRegions,
    bool HasBorder,
    double BorderWidth,
    Vector2[][] Lettering,
    double TextHeight,
    Vector2[][] Artwork);
