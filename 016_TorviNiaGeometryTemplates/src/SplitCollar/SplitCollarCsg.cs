/*
 * Carries the outcome of building one split-collar solid (mesh, validity, component count, volume,
 * box, problems) alongside a congruence record comparing vertex counts; derived properties read
 * through the mesh, box and check.
 */
namespace TorviNia.Geometry.Templates.SplitCollar;
public sealed record SplitCollarSolidResult(string Role, TorviNia.Core.Models.CadMeshData Mesh, bool Valid, int Components, double Volume, TorviNia.Geometry.Templates.HandStamp.HandStampBox3 Box, string Signature, System.Collections.Generic.IReadOnlyList<string> Problems)
{
    public System.Collections.Generic.IReadOnlyList<string> Faults { get; init; } = System.Array.Empty<string>();
    public bool Supported { get; init; } = true;
    public bool HoleBreak { get; init; }
    public bool LugDetached { get; init; }
    public required SplitCollarSection Section { get; init; }
    public System.Collections.Generic.IReadOnlyList<SplitCollarSolidHole> Holes { get; init; } = System.Array.Empty<SplitCollarSolidHole>();
    public int HoleSides { get; init; }
    public double PolygonVolume { get; init; } = double.NaN;
    public SplitCollarMeshCheck Check { get; init; }
    /// <summary>
    /// Null whenever Check is unset, because the null-conditional access propagates null.
    /// </summary>
    public SplitCollarIndexedMesh Indexed => Check?.Indexed;
    /// <summary>
    /// Indices come in triples, so 36 indices give 12 triangles.
    /// </summary>
    public int TriangleCount => Mesh.TriangleIndices.Length / 3;
    public System.Collections.Generic.IReadOnlyList<double> Size => Box.Size;
    /// <summary>
    /// True only for a valid solid that is not exactly one piece, such as 2 components.
    /// </summary>
    public bool Island => Valid && Components != 1;
}
public sealed record SplitCollarCongruence(bool Congruent, int Missing, int VertexCount, int OtherVertexCount);
