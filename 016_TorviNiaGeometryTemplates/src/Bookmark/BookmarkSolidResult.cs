/*
 * Holds a generated bookmark mesh together with its checks: validity, component count, measured
 * and analytic volume, bounding box, signature and problems.
 */
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Bookmark;

public sealed record BookmarkSolidResult(
    CadMeshData Mesh, bool Valid, int Components, double Volume, double AnalyticVolume,
    HandStampBox3 Box, string Signature, IReadOnlyList<string> Problems)
{
    public IReadOnlyList<string> Faults { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Three indices per triangle.
    /// </summary>
    public int TriangleCount => Mesh.TriangleIndices.Length / 3;
    public int PieceCount { get; init; }
    /// <summary>
    /// Box extents in X, Y, Z.
    /// </summary>
    public IReadOnlyList<double> Size => new double[] { Box.X1 - Box.X0, Box.Y1 - Box.Y0, Box.Z1 - Box.Z0 };
}
