/*
 * Immutable records describe pieces of a solid: layers and walls span heights Z0 to Z1 over
 * Clipper integer geometry, while caps sit at one Z.
 */
using System.Numerics;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.PlantLabel;

public sealed record PlantLabelLayer(
    string Name,
    double Z0,
    double Z1,
    Paths64 Region);

public sealed record PlantLabelWall(
    Point64 A,
    Point64 B,
    double Z0,
    double Z1);

public sealed record PlantLabelCap(
    double Z,
    bool Up,
    Paths64 Region);
