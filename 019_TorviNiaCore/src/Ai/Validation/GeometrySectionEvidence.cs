/*
 * Immutable records holding geometry evidence: overall bounds, cross-sections at a coordinate on a
 * named axis made of contours, optional circle fits per contour, and start–end material intervals.
 */
using System.Text.Json.Serialization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Ai.Validation;

public sealed record GeometryBounds(CadVector3 Minimum, CadVector3 Maximum);

public sealed record SectionCircle(CadVector2 Center, double Diameter, double MaximumArcResidual, double? FlatOffset, double? FlatNormalDegrees)
{
    public double ArcChordError { get; init; }
}

public sealed record SectionContour(
    bool IsHole,
    double Area,
    CadVector2 Minimum,
    CadVector2 Maximum,
    SectionCircle? Circle)
{
    /// <summary>
    /// Excluded from JSON, so serialized contours carry only area, extents and circle fit; defaults
    /// to an empty array rather than null.
    /// </summary>
    [JsonIgnore]
    public CadVector2[] Polygon { get; init; } = [];
}

public sealed record GeometrySection(string Axis, double Coordinate, string Status, SectionContour[] Contours, int UnresolvedEdges);
public sealed record MaterialInterval(double Start, double End);
