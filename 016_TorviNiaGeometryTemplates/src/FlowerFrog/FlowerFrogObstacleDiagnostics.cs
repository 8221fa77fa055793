/*
 * Declares two immutable positional records that group hole-section and obstacle values.
 */
namespace TorviNia.Geometry.Templates.FlowerFrog;

public sealed record FlowerFrogHoleSection(double Gap, double Z, double R, string Section, bool Face);
public sealed record FlowerFrogObstacleAt(string State, double Gz, double D3, bool Checked);
