using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>A declared shaft's fit against the declared bushing at one overlap.</summary>
public sealed record BushingShaftFit(BushingShaftOverlap Overlap, double Ds, double Cd, double Cr, string Source, double ShaftZ0, double ShaftZ1, BushingRadialClass? Class, double GapMin, double GapAt, string Why)
{
    /// <summary>Whether the fit could be evaluated.</summary>
    public bool Evaluated => !double.IsNaN(GapMin);
}
