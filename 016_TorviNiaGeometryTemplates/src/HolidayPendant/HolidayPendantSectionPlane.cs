/*
 * Immutable record of an id, a normal vector, two doubles and a flag, compared by value.
 */
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.HolidayPendant;

public sealed record HolidayPendantSectionPlane(
    string Id,
    CadVector3 Normal,
    double D,
    bool Horizontal,
    double At
);
