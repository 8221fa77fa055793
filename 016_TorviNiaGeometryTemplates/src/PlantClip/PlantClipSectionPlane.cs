/*
 * Immutable section plane with an identifier, a normal, D, a horizontal flag and an At value.
 */
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.PlantClip;

public sealed record PlantClipSectionPlane(
    string Id,
    CadVector3 Normal,
    double D,
    bool Horizontal,
    double At);
