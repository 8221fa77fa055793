/*
 * Two immutable records with value equality hold strap and obstacle settings, each with Use and
 * Bad flags.
 */
namespace TorviNia.Geometry.Templates.PlantClip;

public sealed record PlantClipStrap(bool Use, string Source, bool Bad, bool Known, double B, double T, double Hw, double Hh, double Hl, string Order, string PlantLoop, double? Lb, double? Lt, double? La, bool LaBlank);
/// <summary>
/// Box is an optional tuple of three min and max pairs, and it may be null.
/// </summary>
public sealed record PlantClipObstacle(bool Use, bool Bad, (double Min, double Max, double ZMin, double ZMax, double YMin, double YMax)? Box);
