using System;
using System.Linq;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// One bolt or screw of the subframe, its parts-database part, and -- for a screw --
/// the collar nut on the far side of its seat wall.
/// </summary>
public sealed record BearingHousingHardwareItem
{
    /// <summary>
    /// Key, Group and Name are required, so every object initializer must set them or the code does
    /// not compile.
    /// </summary>
    public required string Key { get; init; }
    public required string Group { get; init; }
    public BearingHousingHardwareKind Kind { get; init; }
    public BearingHousingCellAxis Axis { get; init; }
    public double U { get; init; }
    public double V { get; init; }
    public required string Name { get; init; }
    public bool InProduct { get; init; }

    /// <summary><c>BOLT</c> or <c>SCREW</c>: the PartsDB family the item is filed under.</summary>
    public string Member { get; init; } = null!;

    // ---------- the fastener, in machine space ----------

    /// <summary>The whole part: head top to tip (screw) or to the nut's far face (bolt).</summary>
    public double Length { get; init; } = double.NaN;

    /// <summary>Where the head seats: the outer face of the proximal wall.</summary>
    public double HeadSeat { get; init; } = double.NaN;

    /// <summary>Toward the screw tip (+1) or the bolt nut (-1).</summary>
    public int Sign { get; init; }

    /// <summary>Along machine: the head, the shank the wall clears, and the thread it bites.</summary>
    public BearingHousingSpan? Head { get; init; }
    public BearingHousingSpan? Shank { get; init; }
    public BearingHousingSpan? Tool { get; init; }

    /// <summary>Where the screw ends (bolts have none).</summary>
    public double Tip { get; init; } = double.NaN;
    /// <summary>
    /// The radii default to NaN rather than zero, so an unset radius stays detectable with
    /// double.IsNaN. Any comparison with NaN is false, so a range or size test on an unset value
    /// never passes.
    /// </summary>
    public double ShankRadius { get; init; } = double.NaN;
    public double HeadRadius { get; init; } = double.NaN;
    public double ToolRadius { get; init; } = double.NaN;

    // ---------- the nut, in machine space ----------

    /// <summary>Where the nut seats on the far wall's outer face.</summary>
    public double NutFace { get; init; } = double.NaN;

    public int NutSide { get; init; }
    /// <summary>
    /// This span is the only source Range has for a bolt.
    /// </summary>
    public BearingHousingSpan? NutRange { get; init; }
    public double NutAcrossFlats { get; init; } = double.NaN;
    public double NutRotation { get; init; } = double.NaN;

    /// <summary>
    /// Range reads these spans through Value, so a screw needs Head and Shank set and a bolt needs
    /// NutRange set. Reading Range otherwise throws InvalidOperationException. For a screw, Range
    /// takes the outer ends of both spans: a head at 0..8 and a shank at 8..40 give 0..40.
    /// </summary>
    public bool IsScrew => Kind == BearingHousingHardwareKind.Screw;

    /// <summary>Along machine: the screw's head and shank together, or the bolt's nut range.</summary>
    public BearingHousingSpan Range => IsScrew
        ? new BearingHousingSpan(Math.Min(Head!.Value.Lo, Shank!.Value.Lo), Math.Max(Head.Value.Hi, Shank.Value.Hi))
        : NutRange!.Value;
}

/// <summary>
/// One solid of the parts database, with its role, its box, whether it is in the product, and its group.
/// </summary>
public sealed record BearingHousingEnvelopePart(
    string Key,
    string Name,
    TorviNia.Core.Models.CadPartPurpose Role,
    HandStampBox3 Box,
    bool InProduct,
    string Group);
