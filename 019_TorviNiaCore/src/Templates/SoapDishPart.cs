using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// One solid part of a soap dish member: its tag, name and member role, the axis it is extruded along
/// ('x', 'y', 'z', or 'c' for an explicit convex solid), the extrusion range A0 to A1, the outer
/// outline and holes, the convex solid for axis 'c', and the solid pieces it is built from.
/// </summary>
public sealed class SoapDishPart
{
    public required string Tag { get; init; }
    public required string Role { get; init; }
    public required char Axis { get; init; }
    public string Name { get; init; } = "";
    public CadVector2[] Outer { get; init; } = Array.Empty<CadVector2>();
    public IReadOnlyList<CadVector2[]> Holes { get; init; } = Array.Empty<CadVector2[]>();
    public double A0 { get; init; }
    public double A1 { get; init; }
    public SoapDishSolid? Convex { get; init; }
    public IReadOnlyList<SoapDishSolid> Pieces { get; init; } = Array.Empty<SoapDishSolid>();
    /// <summary>The ring this part was cut from, for parts built by <see cref="SoapDishPolygons.Ring"/>.</summary>
    public SoapDishRingSpec? RingSpec { get; init; }
}
