/*
 * Describes a device build box and the records a clip layout carries: members pair a solid with
 * its fingerprint, pose and sizes, reading Volume from the solid, and gap records hold clearances
 * with their z spans.
 */
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.PlantClip;

public sealed record PlantClipDevice(string Name, double X, double Y, double Z)
{
    /// <summary>
    /// R formatting round-trips each double, so devices that differ in any coordinate get distinct
    /// keys.
    /// </summary>
    public string Key => $"{Name}|{X:R}|{Y:R}|{Z:R}";
    /// <summary>
    /// Each axis gets 1e-9 slack, so a size of 100.0000000005 still fits 100; a size list with
    /// fewer than three entries throws.
    /// </summary>
    public bool Fits(IReadOnlyList<double> size) => size[0] <= X + 1e-9 && size[1] <= Y + 1e-9 && size[2] <= Z + 1e-9;
    public static PlantClipDevice Default { get; } = new(PlantClipParameterResolver.Phrase("device.name", "100", "100", "100"), 100, 100, 100);
}

public sealed class PlantClipMember
{
    public required string Role { get; init; }
    public required string Name { get; init; }
    public required PlanterSolid Solid { get; init; }
    public required string Fingerprint { get; init; }
    public required IReadOnlyList<double> Size { get; init; }
    public required string Pose { get; init; }
    public required IReadOnlyList<double> PrintSize { get; init; }
    public double Volume => Solid.Volume;
}

public sealed record PlantClipGapPart(double Gap, string By, string Part, double D, double Z0, double Z1);
public sealed record PlantClipGapMin(double Gap, string By, string Part, string PartName, double D, IReadOnlyList<(double Z0, double Z1)> Zs, string Loc, string At);
