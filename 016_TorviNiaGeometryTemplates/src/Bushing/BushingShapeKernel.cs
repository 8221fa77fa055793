/*
 * Records for reporting a triangle mesh's topology check and the solid built from it.
 * BushingMeshTopology takes counts from a mesh analysis and derives validity from them, plus two
 * lists in the same order: readable messages and short fault codes. BushingMeshCheck wraps a
 * topology with an export-gate outcome and appends one entry to each list when the gate fails.
 * BushingSolidResult bundles one role's mesh with its volumes, bounding box, profile and check.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Bushing;

public sealed record BushingMeshTopology(
    int VertexCount,
    int TriangleCount,
    bool NonFinite,
    int OpenEdges,
    int NonManifoldEdges,
    int DuplicateFaces,
    double Volume,
    int Components,
    HandStampBox3 Box)
{
    /// <summary>
    /// Closed looks only at open edges, so a mesh can be Closed yet not Valid.
    /// </summary>
    public bool Closed => OpenEdges == 0;
    /// <summary>
    /// Signed volume must be positive, so a closed mesh wound inside-out, which gives negative
    /// volume, fails here.
    /// </summary>
    public bool Valid => !NonFinite && OpenEdges == 0 && NonManifoldEdges == 0 && DuplicateFaces == 0 && Volume > 0d;

    public IReadOnlyList<string> Problems
    {
        get
        {
            var result = new List<string>();
            if (NonFinite)
            {
                result.Add("非有限坐标");
            }
            if (OpenEdges > 0)
            {
                result.Add(OpenEdges.ToString(CultureInfo.InvariantCulture) + " 条未成对边（不封闭）");
            }
            if (NonManifoldEdges > 0)
            {
                result.Add(NonManifoldEdges.ToString(CultureInfo.InvariantCulture) + " 条边被多于两个面同向使用（非流形或只有线接触）");
            }
            if (DuplicateFaces > 0)
            {
                result.Add(DuplicateFaces.ToString(CultureInfo.InvariantCulture) + " 个重复面");
            }
            // Written as !(Volume > 0d) so that a NaN volume is also reported, which Volume <= 0d
            // would miss.
            if (!(Volume > 0d))
            {
                result.Add("有向体积不为正（" + Volume.ToString("0.###", CultureInfo.InvariantCulture) + "）");
            }
            return result;
        }
    }

    public IReadOnlyList<string> Faults
    {
        get
        {
            var results = new List<string>();
            if (NonFinite)
            {
                results.Add("mesh.nonFinite");
            }
            if (OpenEdges > 0)
            {
                results.Add("mesh.open");
            }
            if (NonManifoldEdges > 0)
            {
                results.Add("mesh.nonManifold");
            }
            if (DuplicateFaces > 0)
            {
                results.Add("mesh.duplicate");
            }
            if (!(Volume > 0d))
            {
                results.Add("mesh.volume");
            }
            return results;
        }
    }
}

public sealed record BushingMeshCheck(BushingMeshTopology Topology, bool ExportGatePassed, string ExportGateMessage)
{
    public bool Valid => Topology.Valid && ExportGatePassed;
    /// <summary>
    /// A mesh that passes topology but fails the gate still yields one fault, "mesh.export", and
    /// Valid is false.
    /// </summary>
    public IReadOnlyList<string> Faults => ExportGatePassed ? Topology.Faults : [.. Topology.Faults, "mesh.export"];
    public IReadOnlyList<string> Problems => ExportGatePassed ? Topology.Problems : [.. Topology.Problems, ExportGateMessage];
}

public sealed record BushingSolidResult(
    string Role,
    CadMeshData Mesh,
    bool Valid,
    int Components,
    double Volume,
    double AnalyticVolume,
    HandStampBox3 Box,
    string Signature,
    IReadOnlyList<string> Problems)
{
    public IReadOnlyList<string> Faults { get; init; } = Array.Empty<string>();
    public bool Supported { get; init; } = true;
    public int Segments { get; init; }
    /// <summary>
    /// NaN default makes every ordered comparison false until a value is set.
    /// </summary>
    public double InnerScale { get; init; } = double.NaN;
    public double? PolygonVolume { get; init; }
    public required BushingProfile Profile { get; init; }
    public BushingMeshCheck Check { get; init; }
    public BushingIndexedMesh Indexed { get; init; }

    /// <summary>
    /// Three indices per triangle: 36 indices give 12 triangles.
    /// </summary>
    public int TriangleCount => Mesh.TriangleIndices.Length / 3;
    public IReadOnlyList<double> Size => Box.Size;
    /// <summary>
    /// True only for a valid solid whose component count is not exactly one, such as two disjoint
    /// shells.
    /// </summary>
    public bool Island => Valid && Components != 1;
}
