/*
 * Immutable records for stop zones: radii, areas, a touch flag and a list of radial zones, each
 * flagged inner or not.
 */
using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

public readonly record struct BearingHousingRadialZone(double Ri, double Ro, double Area, bool Inner);

public sealed record BearingHousingStopZones(
    double Ci,
    double Co,
    bool Touch,
    double Ai,
    double Ao,
    double Overlap,
    double SplitGap,
    IReadOnlyList<BearingHousingRadialZone> Outside,
    double AreaTotal,
    double AreaAllowed,
    double AreaOutside)
{
    /// <summary>
    /// Delegates to BearingHousingContact.RingArea with radii a and b, always passing this record's
    /// SplitGap.
    /// </summary>
    public double Area(double a, double b) => BearingHousingContact.RingArea(a, b, SplitGap);
}
