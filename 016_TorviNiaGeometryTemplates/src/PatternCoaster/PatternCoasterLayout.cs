/*
 * Plain immutable records with value equality describing a floor and a rim cut.
 */
namespace TorviNia.Geometry.Templates.PatternCoaster;

public sealed record PatternCoasterFloor(double T, IReadOnlyList<(string Name, double L)> List, double Min, double? Engrave);

public sealed record PatternCoasterRimCut(double Inner, double Outer, double W);
