/*
 * Holds the outcome of building a hand-stamp solid: mesh, validity, components, volume, signature,
 * bounding box and problem lists, with box extents exposed as sizes.
 */
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.HandStamp;

public sealed record HandStampSolidResult(
    CadMeshData Mesh,
    bool Valid,
    int Components,
    double Volume,
    string Signature,
    HandStampBox3 Box,
    IReadOnlyList<string> Problems)
{
    public IReadOnlyList<double> Size => Box.Size;

    public IReadOnlyList<string> Faults { get; init; } = [];
}

public readonly record struct HandStampBox3(double X0, double X1, double Y0, double Y1, double Z0, double Z1)
{
    /// <summary>
    /// Per-axis extent, e.g. X0=1, X1=4 gives 3; each read builds a new list.
    /// </summary>
    public IReadOnlyList<double> Size => [X1 - X0, Y1 - Y0, Z1 - Z0];
}
