/*
 * Pairs a member's derived cells with the solid built from them.
 */
namespace TorviNia.Geometry.Templates.BearingHousing;

public sealed record BearingHousingMemberGeometry(
    BearingHousingMemberCells Cells,
    BearingHousingSolidResult Solid);
