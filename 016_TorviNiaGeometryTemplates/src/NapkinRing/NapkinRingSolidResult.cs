/*
 * Bundles a napkin ring plan with its generated mesh, validity checks, measured volume and
 * bounding box, and derives triangle count, analytic volume and extents from them.
 */
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.NapkinRing;

public sealed record NapkinRingSolidResult(
    NapkinRingSolidPlan Plan,
    CadMeshData Mesh,
    bool Valid,
    int Components,
    double Volume,
    HandStampBox3 Box,
    string Signature,
    IReadOnlyList<string> Problems)
{
    public IReadOnlyList<string> Faults { get; init; } = [];

    /// <summary>
    /// Three indices per triangle, so 36 indices give 12 triangles.
    /// </summary>
    public int TriangleCount => Mesh.TriangleIndices.Length / 3;

    public int SliceCount { get; init; }

    public double AnalyticVolume => Plan.AnalyticVolume;

    /// <summary>
    /// X, Y, Z extents as max minus min.
    /// </summary>
    public IReadOnlyList<double> Size => [Box.X1 - Box.X0, Box.Y1 - Box.Y0, Box.Z1 - Box.Z0];
}
