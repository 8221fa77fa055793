using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.ShimWedge;

/// <summary>
/// Computes ShimWedge’s print-pose envelope in a named pose frame and
/// reports overhang area for the diagnostic line.
/// </summary>
public static class ShimWedgePrintPose
{
    /// <summary>
    /// Overhang triangles smaller than this area are ignored as noise.
    /// </summary>
    public const double NoiseArea = 0.01;
    public const double BedDistance = 0.05;

    /// <summary>The X, Y and Z extents of the mesh in the pose frame.</summary>
    public static double[] Envelope(CadMeshData mesh, string pose)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        CadRigidPose frame = ShimWedgeTemplateDefinition.PoseFrame(pose);
        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
        foreach (CadMeshVertex v in mesh.Vertices)
        {
            // Only the frame's rotation is applied; since extents are differences, any translation
            // would cancel anyway.
            CadVector3 p = frame.Direction(v.Position);
            minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
            minZ = Math.Min(minZ, p.Z); maxZ = Math.Max(maxZ, p.Z);
        }

        return new[] { maxX - minX, maxY - minY, maxZ - minZ };
    }

    /// <summary>
    /// Overhang area: faces of at least <see cref="NoiseArea"/> whose normal
    /// lies within 45 degrees of <paramref name="down"/>, excluding faces
    /// within <see cref="BedDistance"/> of the bed.
    /// </summary>
    public static double Overhang(CadMeshData mesh, CadVector3 down)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // maxH is the lowest point along down, i.e. the bed height; Max throws on an empty vertex
        // list.
        double maxH = mesh.Vertices.Max(v => (v.Position.X * down.X) + (v.Position.Y * down.Y) + (v.Position.Z * down.Z));
        // down is assumed unit length; a longer vector scales the dot products and changes both
        // the angle test and the heights.
        double cos45 = Math.Sqrt(0.5);
        double overhang = 0;
        int[] idx = mesh.TriangleIndices;
        for (int s = 0; s + 2 < idx.Length; s += 3)
        {
            CadVector3 a = mesh.Vertices[idx[s]].Position, b = mesh.Vertices[idx[s + 1]].Position, c = mesh.Vertices[idx[s + 2]].Position;
            double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z, vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            double area = Math.Sqrt((nx * nx) + (ny * ny) + (nz * nz));
            // A face counts only when its normal is strictly more than 45° from horizontal toward
            // down; faces exactly at 45° are excluded by the 1e-9 margin.
            if (area < 1e-12 || (((nx * down.X) + (ny * down.Y) + (nz * down.Z)) / area) <= cos45 + 1e-9)
            {
                continue;
            }

            double triangleArea = area / 2;
            if (triangleArea < NoiseArea)
            {
                continue;
            }

            CadVector3 centroid = new((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
            double height = (centroid.X * down.X) + (centroid.Y * down.Y) + (centroid.Z * down.Z);
            // Faces whose centroid is within BedDistance of the bed rest on it and are not
            // overhangs.
            if (height >= maxH - BedDistance)
            {
                continue;
            }

            overhang += triangleArea;
        }

        return overhang;
    }
}
