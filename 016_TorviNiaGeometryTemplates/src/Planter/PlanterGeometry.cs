/*
 * Computes geometric facts about planter meshes and builds simple solids from them.
 * LocalFingerprint reduces triangles to rounded, canonically ordered vertex text and hashes it
 * with SHA-256, so the result depends only on vertex positions and not on index or triangle order.
 * Translate, RotatedSize and Bounds move or measure vertex positions. Volume and SliceArea walk
 * the index buffer three entries at a time, so any trailing indices that do not fill a triangle
 * are ignored. Box emits a closed, outward-wound cuboid whose Volume equals its edge product.
 */
using System.Security.Cryptography;
using System.Text;
using Clipper2Lib;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// Geometría mecánica del planter: huella local determinista y utilidades de malla
/// (traslación, medidas, volumen, secciones y cajas).
/// </summary>
public static class PlanterGeometry
{
    /// <summary>Huella funcional local y fija: bytes mundo-independientes, cuantizados a 1 µm y ordenados (F22).</summary>
    public static string LocalFingerprint(CadMeshData localMesh)
    {
        ArgumentNullException.ThrowIfNull(localMesh);
        // Rounds to the nearest thousandth of a unit: 1.2345 becomes floor(1235.0) = 1235, and
        // -0.0005 becomes floor(0.0) = 0.
        static long Q(double v) => (long)Math.Floor(v * 1000.0 + 0.5);
        var tris = new List<string>(localMesh.TriangleIndices.Length / 3);
        var idx = localMesh.TriangleIndices;
        var p = new (long x, long y, long z)[3];
        for (var i = 0; i + 2 < idx.Length; i += 3)
        {
            for (var k = 0; k < 3; k++)
            {
                var v = localMesh.Vertices[idx[i + k]].Position;
                p[k] = (Q(v.X), Q(v.Y), Q(v.Z));
            }
            // rotar el menor vértice al inicio (ciclo) para canonicalizar el orden.
            var min = 0;
            for (var k = 1; k < 3; k++)
            {
                // Tuples compare lexicographically by x, then y, then z. Rotating instead of
                // sorting keeps the cyclic order, so a flipped triangle still hashes differently.
                if (p[k].CompareTo(p[min]) < 0)
                {
                    min = k;
                }
            }
            tris.Add(string.Join(";", Enumerable.Range(0, 3).Select(j => p[(min + j) % 3]).Select(v => $"{v.x},{v.y},{v.z}")));
        }
        // Ordinal sorting makes the hash independent of triangle order. Duplicate triangles are
        // kept, and an empty mesh hashes just the prefix.
        tris.Sort(StringComparer.Ordinal);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("F22|" + string.Join("|", tris))));
    }

    /// <summary>
    /// Keeps the first 16 hex characters, which is 64 bits of the digest.
    /// </summary>
    public static string ShortHash(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];

    /// <summary>
    /// Builds new vertex and index arrays. The `with` copy keeps each vertex's other fields and
    /// shifts only its position.
    /// </summary>
    public static CadMeshData Translate(CadMeshData mesh, CadVector3 d) =>
        new(mesh.Vertices.Select(v => v with { Position = new CadVector3(v.Position.X + d.X, v.Position.Y + d.Y, v.Position.Z + d.Z) }).ToArray(),
            (int[])mesh.TriangleIndices.Clone());

    /// <summary>
    /// Returns the extent along each axis after mapping positions through frame.Direction. An empty
    /// mesh yields negative infinity for each axis.
    /// </summary>
    public static IReadOnlyList<double> RotatedSize(CadMeshData mesh, CadRigidPose frame)
    {
        var mn = new[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
        var mx = new[] { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        foreach (var v in mesh.Vertices)
        {
            var p = frame.Direction(v.Position);
            var c = new[] { p.X, p.Y, p.Z };
            for (var i = 0; i < 3; i++)
            {
                mn[i] = Math.Min(mn[i], c[i]);
                mx[i] = Math.Max(mx[i], c[i]);
            }
        }
        return [mx[0] - mn[0], mx[1] - mn[1], mx[2] - mn[2]];
    }

    /// <summary>
    /// For an empty mesh, returns +∞ for Min and −∞ for Max.
    /// </summary>
    public static (CadVector3 Min, CadVector3 Max) Bounds(CadMeshData mesh)
    {
        var mnx = double.PositiveInfinity; var mny = mnx; var mnz = mnx;
        var mxx = double.NegativeInfinity; var mxy = mxx; var mxz = mxx;
        foreach (var v in mesh.Vertices)
        {
            mnx = Math.Min(mnx, v.Position.X); mxx = Math.Max(mxx, v.Position.X);
            mny = Math.Min(mny, v.Position.Y); mxy = Math.Max(mxy, v.Position.Y);
            mnz = Math.Min(mnz, v.Position.Z); mxz = Math.Max(mxz, v.Position.Z);
        }
        return (new CadVector3(mnx, mny, mnz), new CadVector3(mxx, mxy, mxz));
    }

    /// <summary>Volumen con signo de mallas cerradas (divergencia): Σ a·(b×c)/6.</summary>
    public static double Volume(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var sum = 0.0;
        var idx = mesh.TriangleIndices;
        for (var i = 0; i + 2 < idx.Length; i += 3)
        {
            var a = mesh.Vertices[idx[i]].Position;
            var b = mesh.Vertices[idx[i + 1]].Position;
            var c = mesh.Vertices[idx[i + 2]].Position;
            // This is the scalar triple product a·(b×c), expanded inline.
            sum += a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X);
        }
        // The sum is positive for outward winding. For example, Box(0,2,0,3,0,4) gives 24.
        return sum / 6.0;
    }

    /// <summary>Área de la sección de la malla por el plano n·p=d (plano proyectado 2D).</summary>
    public static double SliceArea(CadMeshData mesh, CadVector3 n, double d)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // Avoids an aux that is nearly parallel to n, which would make the cross product vanish.
        var aux = Math.Abs(n.X) < 0.9 ? new CadVector3(1, 0, 0) : new CadVector3(0, 1, 0);
        var e1 = Unit(Cross(n, aux)); var e2 = Cross(n, e1);
        double F(CadVector3 p) => n.X * p.X + n.Y * p.Y + n.Z * p.Z - d;
        (double, double) P2(CadVector3 p) => (p.X * e1.X + p.Y * e1.Y + p.Z * e1.Z, p.X * e2.X + p.Y * e2.Y + p.Z * e2.Z);
        var area = 0.0;
        var idx = mesh.TriangleIndices;
        for (var t = 0; t + 2 < idx.Length; t += 3)
        {
            var v = new[] { mesh.Vertices[idx[t]].Position, mesh.Vertices[idx[t + 1]].Position, mesh.Vertices[idx[t + 2]].Position };
            var cut = new List<CadVector3>();
            for (var i = 0; i < 3; i++)
            {
                var a = v[i]; var b = v[(i + 1) % 3];
                var fa = F(a); var fb = F(b);
                // A vertex lying exactly on the plane counts as the non-negative side. Each edge
                // therefore counts as cut only when it truly changes side.
                if ((fa >= 0) != (fb >= 0))
                {
                    // fa and fb have opposite signs here, so fa−fb is never zero and u lies within
                    // [0,1].
                    var u = fa / (fa - fb);
                    cut.Add(new CadVector3(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u, a.Z + (b.Z - a.Z) * u));
                }
            }
            // Triangles that miss the plane give no points. Any other count also yields no
            // segment.
            if (cut.Count != 2)
            {
                continue;
            }
            var p1 = P2(cut[0]); var p2 = P2(cut[1]);
            var nrm = Cross(v[1] - v[0], v[2] - v[0]);
            var nf = P2(nrm);
            // Orients each segment by the triangle's projected normal, so the segments of one
            // section loop run consistently.
            if (nf.Item1 * (p2.Item2 - p1.Item2) - nf.Item2 * (p2.Item1 - p1.Item1) < 0)
            {
                (p1, p2) = (p2, p1);
            }
            // Adds twice the signed shoelace area of each oriented segment. Over closed loops the
            // sum equals twice the enclosed area.
            area += p1.Item1 * p2.Item2 - p2.Item1 * p1.Item2;
        }
        return Math.Abs(area / 2.0);
    }

    private static CadVector3 Cross(CadVector3 a, CadVector3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    private static CadVector3 Unit(CadVector3 v)
    {
        var n = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        // Vectors shorter than 1e-15 are returned unscaled instead of being divided by a near-zero
        // length.
        return n < 1e-15 ? v : new CadVector3(v.X / n, v.Y / n, v.Z / n);
    }

    public static CadMeshData Box(double x0, double x1, double y0, double y1, double z0, double z1)
    {
        CadVector3 V(double x, double y, double z) => new(x, y, z);
        var faces = new[]
        {
            (new CadVector3(0, 0, -1), new[] { V(x0, y0, z0), V(x0, y1, z0), V(x1, y1, z0), V(x1, y0, z0) }),
            (new CadVector3(0, 0, 1), new[] { V(x0, y0, z1), V(x1, y0, z1), V(x1, y1, z1), V(x0, y1, z1) }),
            (new CadVector3(-1, 0, 0), new[] { V(x0, y0, z0), V(x0, y0, z1), V(x0, y1, z1), V(x0, y1, z0) }),
            (new CadVector3(1, 0, 0), new[] { V(x1, y0, z0), V(x1, y1, z0), V(x1, y1, z1), V(x1, y0, z1) }),
            (new CadVector3(0, -1, 0), new[] { V(x0, y0, z0), V(x1, y0, z0), V(x1, y0, z1), V(x0, y0, z1) }),
            (new CadVector3(0, 1, 0), new[] { V(x0, y1, z0), V(x0, y1, z1), V(x1, y1, z1), V(x1, y1, z0) }),
        };
        var vs = new List<CadMeshVertex>();
        var tris = new List<int>();
        foreach (var (n, q) in faces)
        {
            var b = vs.Count;
            vs.AddRange(q.Select(p => new CadMeshVertex(p, n, new CadVector2(0, 0))));
            // Fans each quad (b,b+1,b+2),(b,b+2,b+3). Separate vertices per face give 24 vertices
            // and 36 indices with flat normals.
            tris.AddRange([b, b + 1, b + 2, b, b + 2, b + 3]);
        }
        return new CadMeshData(vs.ToArray(), tris.ToArray());
    }
}
