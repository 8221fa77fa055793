/*
 * Immutable record of one contact, compared by value across all eight fields.
 */
namespace TorviNia.Geometry.Templates.PatternCoaster;

public sealed record PatternCoasterContact
    (string Name, double Z, double Area, PcShape S, bool Own, string Key, string Layer, int J);
