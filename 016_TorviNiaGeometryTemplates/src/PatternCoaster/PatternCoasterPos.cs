/*
 * Record pairing a shape with a kind, a name and a pattern flag; kind "band" makes a slab's domain
 * use its Band instead.
 */
namespace TorviNia.Geometry.Templates.PatternCoaster;

public sealed record PatternCoasterPos(string Kind, PcShape S, string Name, bool Pattern);
