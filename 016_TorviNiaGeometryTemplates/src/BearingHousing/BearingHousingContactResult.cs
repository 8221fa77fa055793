/*
 * Holds one stop face's contact result: its spec and clipped zones, the contact kind, analytic
 * areas zeroed for a non-touching face, the formula text, and polygon areas left null without a
 * material section.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

public sealed record BearingHousingContactResult
{
    public required BearingHousingStopFaceSpec Spec { get; init; }
    public required BearingHousingStopZones Zones { get; init; }
    public bool Touching => Spec.Touching;
    public required BearingHousingContactKind Kind { get; init; }
    public required double Area { get; init; }
    public required double Allowed { get; init; }
    public required double Outside { get; init; }
    public required IReadOnlyList<BearingHousingRadialZone> OutsideZones { get; init; }
    public required string Formula { get; init; }
    /// <summary>圖遮罩交集面積(standalone 版 _plAreaIn/_plAreaOut 對應)。無圖遮罩時 null。</summary>
    public double? PolyArea { get; init; }
    public double? PolyAllowed { get; init; }
    /// <summary>
    /// Total polygon area minus its in-band part; null when either is null.
    /// </summary>
    public double? PolyOutside { get; init; }
}
