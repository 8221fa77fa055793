/*
 * Immutable record pairing a cookie-cutter interval and name with layer names, material, center
 * and occupy Z value pairs, and XY basis entries.
 */
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Stencil;

public sealed record StencilJointEvidence(
    CookieCutterInterval Interval,
    string Name,
    IReadOnlyList<string> Layers,
    double MaterialZ0,
    double MaterialZ1,
    double CenterZ0,
    double CenterZ1,
    double OccupyZ0,
    double OccupyZ1,
    IReadOnlyList<StencilXyBasis> XyBasis);
