/*
 * Immutable record holding roller dimensions, an engraved flag and Clipper2 integer-path texture.
 */
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// Record equality compares Texture by reference, not by its path contents.
/// </summary>
public sealed record EmbossToolRollerInput(double Radius, double Length, double Depth, bool Engraved, double BoreDiameter, Paths64 Texture);
