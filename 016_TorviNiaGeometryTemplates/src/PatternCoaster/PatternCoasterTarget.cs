/*
 * Immutable record holding a region name, a range, two strings and a double, with value-based
 * equality.
 */
namespace TorviNia.Geometry.Templates.PatternCoaster;

public sealed record PatternCoasterTarget(string Region, PcRange R, string K, string St, double V0);
