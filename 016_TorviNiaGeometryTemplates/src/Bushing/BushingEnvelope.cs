using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// Axis-aligned envelopes of bushing meshes, optionally after the 3×3 row-major output rotation of
/// <see cref="BushingOutput.CheckMatrix"/>.
/// </summary>
public static class BushingEnvelope
{
    /// <summary>The mesh's box as it lies; an empty mesh gives an inverted (infinite) box.</summary>
    public static HandStampBox3 Box(CadMeshData mesh) => Box(mesh, null);

    /// <summary>The box of the mesh's vertices after rotating them by <paramref name="matrix"/>.</summary>
    public static HandStampBox3 Box(CadMeshData mesh, IReadOnlyList<double>? matrix)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        double x0 = double.PositiveInfinity, y0 = double.PositiveInfinity, z0 = double.PositiveInfinity;
        double x1 = double.NegativeInfinity, y1 = double.NegativeInfinity, z1 = double.NegativeInfinity;
        foreach (var vertex in mesh.Vertices)
        {
            var p = matrix is null ? vertex.Position : Rotate(matrix, vertex.Position);
            x0 = Math.Min(x0, p.X); x1 = Math.Max(x1, p.X);
            y0 = Math.Min(y0, p.Y); y1 = Math.Max(y1, p.Y);
            z0 = Math.Min(z0, p.Z); z1 = Math.Max(z1, p.Z);
        }
        return new HandStampBox3(x0, x1, y0, y1, z0, z1);
    }

    /// <summary>Row-major 3×3 matrix times the vector.</summary>
    public static CadVector3 Rotate(IReadOnlyList<double> matrix, CadVector3 v)
    {
        ArgumentNullException.ThrowIfNull(matrix);
        return new CadVector3(
            matrix[0] * v.X + matrix[1] * v.Y + matrix[2] * v.Z,
            matrix[3] * v.X + matrix[4] * v.Y + matrix[5] * v.Z,
            matrix[6] * v.X + matrix[7] * v.Y + matrix[8] * v.Z);
    }

    public static HandStampBox3 Union(HandStampBox3 a, HandStampBox3 b) => new(
        Math.Min(a.X0, b.X0), Math.Max(a.X1, b.X1),
        Math.Min(a.Y0, b.Y0), Math.Max(a.Y1, b.Y1),
        Math.Min(a.Z0, b.Z0), Math.Max(a.Z1, b.Z1));

    public static IReadOnlyList<double> SizeOf(HandStampBox3 box) => box.Size;
}
