/*
 * Immutable record of one named check at a point, with its state and reason.
 */
namespace TorviNia.Geometry.Templates.PatternCoaster;

public sealed record PatternCoasterHostCheck(string Id, string Name, (double X, double Y) At, double M, string State, string Why);
