/*
 * Holds check codes, heading and reason text, and a consistency flag.
 */
namespace TorviNia.Geometry.Templates.BearingHousing;

public sealed record BearingHousingRecheck(
    IReadOnlyList<string> Codes,
    IReadOnlyList<string> NativeCodes,
    string Heads,
    string Why,
    bool BodyConsistent);
