/*
 * Two immutable positional records that only carry reference-check results, with no logic or
 * validation.
 */
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

public sealed record PhotoPlaqueSpaceRel(
    string St,
    double Nom,
    PhotoPlaqueRange Range,
    string? Why = null);

/// <summary>
/// Record equality compares the Hull list by reference, so two results holding equal points in
/// different lists are unequal.
/// </summary>
public sealed record PhotoPlaqueRefsResult(
    IReadOnlyList<PhotoPlaqueVec2> Hull,
    PhotoPlaqueSpaceRel Space,
    PhotoPlaqueRefRel Obstacle,
    PhotoPlaqueRefRel Light,
    PhotoPlaqueSupportResult Desk,
    bool DeskUnknown);
