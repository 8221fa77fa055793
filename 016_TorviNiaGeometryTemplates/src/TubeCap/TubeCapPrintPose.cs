/*
 * Measures the overhanging area of a mesh for a chosen down direction: faces tilted more than 45
 * degrees toward down that do not sit on the bed.
 */
using System;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.TubeCap;

public static class TubeCapPrintPose
{
    public const double NoiseArea = 0.01;
    public const double BedDistance = 0.05;

    /// <summary>
    /// Sums the areas of triangles whose normal has a cosine above √0.5 with down, skipping slivers
    /// under NoiseArea and faces whose centroid lies within BedDistance of the bed; the normal's
    /// sign follows the triangle winding.
    /// </summary>
    public static double Overhang(CadMeshData mesh, CadVector3 down)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // The bed is the vertices' furthest extent along down; Max throws when there are no
        // vertices.
        double bed = mesh.Vertices.Max(v => Dot(v.Position, down));
        double limit = Math.Sqrt(0.5);
        double area = 0;
        int[] idx = mesh.TriangleIndices;
        for (int i = 0; i + 2 < idx.Length; i += 3)
        {
            CadVector3 a = mesh.Vertices[idx[i]].Position;
            CadVector3 b = mesh.Vertices[idx[i + 1]].Position;
            CadVector3 c = mesh.Vertices[idx[i + 2]].Position;
            double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
            double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
            double nx = (uy * vz) - (uz * vy), ny = (uz * vx) - (ux * vz), nz = (ux * vy) - (uy * vx);
            double length = Math.Sqrt((nx * nx) + (ny * ny) + (nz * nz));
            if (length < 1e-12 || ((nx * down.X) + (ny * down.Y) + (nz * down.Z)) / length <= limit + 1e-9) { continue; }
            // Half the length of the cross product is the triangle's area.
            double a2 = length / 2;
            if (a2 < NoiseArea) { continue; }
            CadVector3 centroid = new((a.X + b.X + c.X) / 3.0, (a.Y + b.Y + c.Y) / 3.0, (a.Z + b.Z + c.Z) / 3.0);
            if (Dot(centroid, down) >= bed - BedDistance) { continue; }
            area += a2;
        }

        return area;
    }

    private static double Dot(CadVector3 p, CadVector3 d) => (p.X * d.X) + (p.Y * d.Y) + (p.Z * d.Z);
}
