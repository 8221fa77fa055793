using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// One solid role's result: the mesh plus the QA metrics, signature, and
/// problem list shown in review.
/// </summary>
public sealed record BearingHousingSolidResult(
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
    /// <summary>Faults recorded for the solid.</summary>
    public IReadOnlyList<string> Faults { get; init; } = Array.Empty<string>();

    /// <summary>True when the solid is supported.</summary>
    public bool Supported { get; init; } = true;

    /// <summary>The mesh's triangle count.</summary>
    public int TriangleCount => Mesh.TriangleIndices.Length / 3;

    /// <summary>The solid's size (dx, dy, dz) in mm.</summary>
    public IReadOnlyList<double> Size => Box.Size;
}
