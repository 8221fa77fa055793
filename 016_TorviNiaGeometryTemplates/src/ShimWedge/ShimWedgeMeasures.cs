using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.ShimWedge;

/// <summary>
/// Independent measures of a built mesh for the verification report. The
/// outer bounding box, the groove centers/widths (between X-facing walls
/// inside the X bounds), the top Z, the bottom contact area (downward
/// normals at the Z minimum), and the volume come straight from
/// triangles/vertices — not from the build arithmetic.
/// </summary>
public sealed record ShimWedgeMeasured(
    double[] Size,
    double Volume,
    IReadOnlyList<double> GrooveCenters,
    IReadOnlyList<double> GrooveWidths,
    double TopZ,
    double BottomArea);

/// <summary>
/// Computes the <see cref="ShimWedgeMeasured"/> derivations from a built
/// mesh: the outer bounding box, the groove intervals between X-facing
/// walls, and the downward-normal bottom area.
/// </summary>
public static class ShimWedgeMeasures
{
    /// <summary>
    /// Measures an already-built mesh — the independent arithmetic the
    /// verification report uses instead of the build spec.
    /// </summary>
    public static ShimWedgeMeasured Measure(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // An empty mesh leaves these extremes untouched, giving meaningless negative sizes and an
        // infinite-looking TopZ.
        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
        foreach (CadMeshVertex v in mesh.Vertices)
        {
            CadVector3 p = v.Position;
            minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
            minZ = Math.Min(minZ, p.Z); maxZ = Math.Max(maxZ, p.Z);
        }

        SortedSet<double> caps = new(), grooves = new();
        double bottom = 0;
        int[] idx = mesh.TriangleIndices;
        for (int s = 0; s + 2 < idx.Length; s += 3)
        {
            CadVector3 a = mesh.Vertices[idx[s]].Position, b = mesh.Vertices[idx[s + 1]].Position, c = mesh.Vertices[idx[s + 2]].Position;
            double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z, vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            double area = Math.Sqrt((nx * nx) + (ny * ny) + (nz * nz));
            // Degenerate triangles have no usable normal and are left out of every measure.
            if (area < 1e-12)
            {
                continue;
            }

            // After this, area holds twice the triangle area (the cross product length), hence the
            // halving below.
            nx /= area; ny /= area; nz /= area;
            // Bottom contact: a strictly downward face whose whole triangle
            // lies on the build plane.
            if (nz < -0.999999999
                && Math.Abs(a.Z - minZ) < 1e-6
                && Math.Abs(b.Z - minZ) < 1e-6
                && Math.Abs(c.Z - minZ) < 1e-6)
            {
                bottom += area / 2;
            }

            double cx = (a.X + b.X + c.X) / 3;
            // Only walls facing exactly ±X count, and the outer walls at the X bounds are left
            // out.
            if (Math.Abs(Math.Abs(nx) - 1) > 1e-9 || cx <= minX + 1e-6 || cx >= maxX - 1e-6)
            {
                continue;
            }

            // Rounding merges the many triangles of one wall into a single X key.
            double kx = Math.Round(cx, 6);
            if (nx > 0)
            {
                // A +X-facing wall is a groove's left edge; the first -X wall to its right closes
                // it.
                caps.Add(kx);
            }
            else
            {
                grooves.Add(kx);
            }
        }

        List<double> centers = new(), widths = new();
        List<double> smallerBounds = grooves.ToList();
        foreach (double capBound in caps)
        {
            // With no closing wall to the right, the left edge is dropped and no groove is
            // reported.
            double capUpper = smallerBounds.FirstOrDefault(v => v > capBound, double.NaN);
            if (double.IsNaN(capUpper))
            {
                continue;
            }

            centers.Add((capBound + capUpper) / 2);
            widths.Add(capUpper - capBound);
        }

        return new ShimWedgeMeasured(new[] { maxX - minX, maxY - minY, maxZ - minZ }, ShimWedgeGeometry.Volume(mesh), centers, widths, maxZ, bottom);
    }
}
