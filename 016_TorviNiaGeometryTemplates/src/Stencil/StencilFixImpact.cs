using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;
/// <summary>Plochy a objem jsou po výjmutí a proložkách; null = geometrii nelze spočítat.</summary>
public sealed record StencilFixImpact(
        double? AreaBefore, double? AreaAfter,
        double? VolumeBefore, double? VolumeAfter,
        int BridgesBefore, int BridgesAfter,
        double GapBefore, double GapAfter, bool Geometry);
