using Clipper2Lib;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// A named napkin-ring box layer: its name, its Z range and its region.
/// </summary>
public sealed record NapkinRingBoxLayer(
    string Name,
    double Z0,
    double Z1,
    Paths64 Region);
