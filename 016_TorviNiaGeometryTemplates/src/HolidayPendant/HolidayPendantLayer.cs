using Clipper2Lib;

namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>
/// One layer of the pendant: its tag, display name, lower and upper Z, the Clipper2 paths of its
/// outline and the regions found in it.
/// </summary>
public sealed record HolidayPendantLayer(
    string Tag,
    string Name,
    double Z0,
    double Z1,
    Paths64 Paths,
    IReadOnlyList<HolidayPendantRegion> Regions);
