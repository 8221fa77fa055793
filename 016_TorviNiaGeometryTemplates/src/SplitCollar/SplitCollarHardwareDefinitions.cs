// SplitCollarHardwareDefinitions.cs — Y-extruded straight fastener cylinders + square-tube nut prisms.
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// A Y-parallel closed cylinder of the given radius, spanning [Y0, Y1], centred at model-axis
/// position (X, Z).
/// </summary>
public sealed record SplitCollarCylinderY(double X, double Z, double Radius, double Y0, double Y1);

/// <summary>
/// A Y-parallel closed square tube around a centre at model-axis position (X, Z), spanning
/// [Y0, Y1], with its outer corners at CircumRadius and flat sides AcrossFlats apart, plus a
/// coaxial circular through-hole of radius HoleRadius.
/// </summary>
public sealed record SplitCollarNutPrism(
    double X, double Z, double CircumRadius, double AcrossFlats,
    double Y0, double Y1, double HoleRadius);

/// <summary>
/// One screw axis (head + shank) and its paired nut, all Y-parallel, on the given
/// <see cref="Side"/> (≤ 0 is the negative-X side, otherwise the positive-X side).
/// </summary>
public sealed record SplitCollarFastenerGroup(
    int Side,
    double Xb,
    double Zc,
    SplitCollarCylinderY Head,
    SplitCollarCylinderY Shank,
    SplitCollarNutPrism Nut)
{
    /// <summary>
    /// Side zero counts as the negative-X side, matching the record summary, so a group built with
    /// Side 0 gets "screwNegX" and "nutNegX" rather than a separate centre role.
    /// </summary>
    public string ScrewRole => Side <= 0 ? "screwNegX" : "screwPosX";
    /// <summary>
    /// Uses the same Side test as ScrewRole, so a screw and its paired nut always carry matching
    /// NegX or PosX suffixes; changing one condition without the other would split a group across
    /// sides.
    /// </summary>
    public string NutRole => Side <= 0 ? "nutNegX" : "nutPosX";
}

/// <summary>One hardware item of a split-collar band half.</summary>
public sealed record SplitCollarHardwareItem(
    string Role,
    SplitCollarHardwareKind Kind,
    int Side,
    string Name,
    SplitCollarFastenerGroup Group);

/// <summary>
/// One part box of a split-collar half, with its key, name, purpose and whether it belongs to the product.
/// </summary>
public sealed record SplitCollarEnvelopePart(
    string Key,
    string Name,
    CadPartPurpose Role,
    HandStampBox3 Box,
    bool InProduct);
