/*
 * Measures a finished mesh by casting rays through it and reading distances between surfaces. It
 * also checks every vertex in plan view against the rounded outline. Hits is the shared ray
 * caster. The other measures place an origin from a route's section or the model's mount data,
 * then combine either the first hit in each X direction or the first two hits along one direction.
 */
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CableOrganizer;

/// <summary>Black-box measurement helpers for tests and business constraints.</summary>
public static class CableOrganizerMeasures
{
    /// <summary>
    /// Takes the smallest RoundedRectInside value over all vertices, using only X and Y. An empty
    /// mesh gives positive infinity.
    /// </summary>
    public static double OutlineWorst(CableOrganizerModel model, CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        var halfWidth = model.W / 2;
        var halfDepth = model.Dp / 2;
        var worst = double.PositiveInfinity;
        foreach (var vertex in mesh.Vertices)
            worst = Math.Min(worst, CableOrganizerParameterResolver.RoundedRectInside(vertex.Position.X, vertex.Position.Y, -halfWidth, halfWidth, -halfDepth, halfDepth, model.Rb));
        return worst;
    }

    /// <summary>
    /// Runs a Möller–Trumbore test on every triangle without back-face culling. t counts multiples
    /// of direction's length, and only t ≥ 0 is kept. The 1e-12 slack on u and v lets a ray through
    /// a shared edge hit both triangles, so sorted values closer than 1e-7 are collapsed into one.
    /// </summary>
    public static IReadOnlyList<double> Hits(CadMeshData mesh, CadVector3 origin, CadVector3 direction)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var hits = new List<double>();
        var idx = mesh.TriangleIndices;
        for (var i = 0; i < idx.Length; i += 3)
        {
            var a = mesh.Vertices[idx[i]].Position;
            var b = mesh.Vertices[idx[i + 1]].Position;
            var c = mesh.Vertices[idx[i + 2]].Position;
            var ex = b.X - a.X; var ey = b.Y - a.Y; var ez = b.Z - a.Z;
            var fx = c.X - a.X; var fy = c.Y - a.Y; var fz = c.Z - a.Z;
            var px = direction.Y * fz - direction.Z * fy;
            var py = direction.Z * fx - direction.X * fz;
            var pz = direction.X * fy - direction.Y * fx;
            var determinant = ex * px + ey * py + ez * pz;
            // The ray is nearly parallel to the triangle's plane.
            if (Math.Abs(determinant) < 1e-14) continue;
            var inverse = 1 / determinant;
            var sx = origin.X - a.X; var sy = origin.Y - a.Y; var sz = origin.Z - a.Z;
            var u = (sx * px + sy * py + sz * pz) * inverse;
            if (u < -1e-12 || u > 1 + 1e-12) continue;
            var qx = sy * ez - sz * ey;
            var qy = sz * ex - sx * ez;
            var qz = sx * ey - sy * ex;
            var v = (direction.X * qx + direction.Y * qy + direction.Z * qz) * inverse;
            if (v < -1e-12 || u + v > 1 + 1e-12) continue;
            var t = (fx * qx + fy * qy + fz * qz) * inverse;
            if (t >= 0) hits.Add(t);
        }
        hits.Sort();
        var result = new List<double>(hits.Count);
        foreach (var value in hits) if (result.Count == 0 || value - result[^1] > 1e-7) result.Add(value);
        return result;
    }

    /// <summary>
    /// The origin must lie in the open hole. The first hit each way is then the nearest wall, and
    /// their sum is the width across X at height Zc. A direction with no hit throws at the [0]
    /// index.
    /// </summary>
    public static double HoleDiameter(CadMeshData mesh, CableOrganizerRoute route, double y = 0)
    {
        ArgumentNullException.ThrowIfNull(route);
        var z = route.Section.Zc;
        var origin = new CadVector3(route.X, y, z);
        var positive = Hits(mesh, origin, new CadVector3(1, 0, 0))[0];
        var negative = Hits(mesh, origin, new CadVector3(-1, 0, 0))[0];
        return positive + negative;
    }

    public static double EntryWidth(CadMeshData mesh, CableOrganizerRoute route, double y = 0)
    {
        ArgumentNullException.ThrowIfNull(route);
        var section = route.Section;
        // Height is midway between ZUp and Top - Re, or ZUp itself when that gap is negative. For
        // example, ZUp 5, Top 8 and Re 1 give z = 6.
        var z = section.ZUp + Math.Max(0, section.Top - section.Re - section.ZUp) / 2;
        var origin = new CadVector3(route.X, y, z);
        return Hits(mesh, origin, new CadVector3(1, 0, 0))[0] + Hits(mesh, origin, new CadVector3(-1, 0, 0))[0];
    }

    public static double Residual(CadMeshData mesh, CableOrganizerRoute route, double y = 0)
    {
        ArgumentNullException.ThrowIfNull(route);
        // The ray starts below z = 0 and points up. hits[1] - hits[0] is the length of the first
        // solid run it crosses, and fewer than two hits throws.
        var hits = Hits(mesh, new CadVector3(route.X, y, -1), new CadVector3(0, 0, 1));
        return hits[1] - hits[0];
    }

    public static double SolidBetween(CadMeshData mesh, CableOrganizerRoute left, CableOrganizerRoute right, double y = 0)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        // Starting from left.X at the lower of the two centre heights, the first +X hit and the
        // next one bound the first solid run to the right.
        var z = Math.Min(left.Section.Zc, right.Section.Zc);
        var hits = Hits(mesh, new CadVector3(left.X, y, z), new CadVector3(1, 0, 0));
        return hits[1] - hits[0];
    }

    public static (double Width, double Center) MountHole(CadMeshData mesh, CableOrganizerModel model, double side)
    {
        ArgumentNullException.ThrowIfNull(model);
        var center = side * model.MountX!.Value;
        var z = model.EarThickness / 2;
        var positive = Hits(mesh, new CadVector3(center, 0, z), new CadVector3(1, 0, 0))[0];
        var negative = Hits(mesh, new CadVector3(center, 0, z), new CadVector3(-1, 0, 0))[0];
        // The centre is the nominal one shifted by half the hit imbalance. Walls at 10 and 12.4
        // around a nominal 11 give positive 1.4 and negative 1.0, so width 2.4 and centre 11.2.
        return (negative + positive, center + ((positive - negative) / 2));
    }
}
