/*
 * Immutable records holding one mesh measurement (validity flags, edge and shell counts, bounds,
 * signed and optional volume, sections, self-intersection status) plus the evidence behind that
 * status.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Ai.Validation;

public sealed record GeometryMeshMeasurement(
    bool Finite,
    bool Watertight,
    int Triangles,
    int BoundaryEdges,
    int NonManifoldEdges,
    int InconsistentWindingEdges,
    int SurfaceShells,
    GeometryBounds Bbox,
    double SignedVolume,
    double? Volume,
    GeometrySection[] Sections,
    string SelfIntersectionStatus)
{
    /// <summary>
    /// Not a positional parameter, so it is only set through an object initializer.
    /// </summary>
    public GeometryIntersectionEvidence SelfIntersection { get; init; }
}

public sealed record GeometryIntersectionEvidence(
    string Status,
    string Method,
    long Comparisons,
    int? FirstTriangle,
    int? SecondTriangle,
    string? ErrorCode)
{
    /// <summary>
    /// Defaults to an empty array when no initializer supplies vertices.
    /// </summary>
    public CadVector3[] TriangleVertices { get; init; } = Array.Empty<CadVector3>();
}
