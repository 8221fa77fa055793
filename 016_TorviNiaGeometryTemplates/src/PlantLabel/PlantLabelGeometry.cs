using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.PlantLabel;

/// <summary>Mesh helpers for the plant-label object: the local mesh fingerprint,
/// translation, rotated extents, signed volume and an axis-aligned box builder.</summary>
public static class PlantLabelGeometry
{
    /// <summary>Translates every vertex position of a mesh by <paramref name="d"/>; the triangle
    /// indices are copied unchanged.</summary>
    public static CadMeshData Translate(CadMeshData mesh, CadVector3 d) =>
        new(mesh.Vertices.Select(v => v with { Position = new CadVector3(v.Position.X + d.X, v.Position.Y + d.Y, v.Position.Z + d.Z) }).ToArray(), (int[])mesh.TriangleIndices.Clone());

    /// <summary>Fingerprint of a part's local (pre-placement) mesh: every coordinate is quantized to
    /// Q(v) = floor(v*1000+0.5), each triangle is rotated so that its smallest vertex comes first, the
    /// triangle strings are sorted ordinally and the SHA-256 of "F21|" + the joined triangles is
    /// returned as lowercase hex.</summary>
    /// <param name="localMesh">the part's local-frame mesh.</param>
    public static string LocalFingerprint(CadMeshData localMesh)
    {
        System.ArgumentNullException.ThrowIfNull(localMesh);
        // Rounds half up at thousandths, so 1.2345 gives floor(1234.5+0.5) = 1235 and -0.0004
        // gives floor(0.1) = 0; a move smaller than 0.0005 can still change the fingerprint when
        // it crosses a rounding boundary.
        static long Q(double v) => (long)Math.Floor(v * 1000 + 0.5);
        var triangles = new List<string>(localMesh.TriangleIndices.Length / 3);
        var buffer = new (long X, long Y, long Z)[3];
        var indices = localMesh.TriangleIndices;
        // A trailing one or two indices that do not form a full triangle are ignored.
        for (var t = 0; t + 2 < indices.Length; t += 3)
        {
            for (var k = 0; k < 3; k++)
            {
                var p = localMesh.Vertices[indices[t + k]].Position;
                buffer[k] = (Q(p.X), Q(p.Y), Q(p.Z));
            }

            // The rotation starts at the first strictly smallest vertex.
            var mi = 0;
            for (var i = 1; i < 3; i++)
            {
                // Tuple comparison orders by X, then Y, then Z, so the rotation start is
                // independent of triangle order; a tie keeps the earlier vertex, and the cyclic
                // order is preserved so winding still counts.
                if (buffer[i].CompareTo(buffer[mi]) < 0)
                {
                    mi = i;
                }
            }

            // Invariant culture keeps negative signs and digits the same on every machine; a
            // culture with a different minus sign would change the hash.
            triangles.Add(string.Join(";", Enumerable.Range(0, 3).Select(j => buffer[(mi + j) % 3]).Select(p => $"{p.Item1.ToString(CultureInfo.InvariantCulture)},{p.Item2.ToString(CultureInfo.InvariantCulture)},{p.Item3.ToString(CultureInfo.InvariantCulture)}")));
        }

        // Ordinal sorting makes the result independent of triangle order in the index buffer;
        // duplicate triangles are kept, so a doubled triangle changes the hash.
        triangles.Sort(StringComparer.Ordinal);

        // The prefix is part of the hashed text, so changing it changes every fingerprint.
        var material = "F21|" + string.Join("|", triangles);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Returns the X, Y and Z extents of the mesh after turning each vertex by the frame's
    /// direction; with no vertices every entry is negative infinity minus positive infinity.
    /// </summary>
    public static IReadOnlyList<double> RotatedSize(CadMeshData mesh, CadRigidPose frame)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var minZ = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var maxZ = double.NegativeInfinity;
        foreach (var vertex in mesh.Vertices)
        {
            var p = frame.Direction(vertex.Position);
            minX = Math.Min(minX, p.X);
            maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y);
            maxY = Math.Max(maxY, p.Y);
            minZ = Math.Min(minZ, p.Z);
            maxZ = Math.Max(maxZ, p.Z);
        }

        return [maxX - minX, maxY - minY, maxZ - minZ];
    }

    /// <summary>Signed volume of a closed mesh (sum of tetrahedra off the origin).</summary>
    public static double Volume(CadMeshData mesh)
    {
        System.ArgumentNullException.ThrowIfNull(mesh);
        var total = 0d;
        var indices = mesh.TriangleIndices;
        for (var t = 0; t + 2 < indices.Length; t += 3)
        {
            var a = mesh.Vertices[indices[t]].Position;
            var b = mesh.Vertices[indices[t + 1]].Position;
            var c = mesh.Vertices[indices[t + 2]].Position;
            // This is the scalar triple product a·(b×c), six times the tetrahedron volume; outward
            // counter-clockwise winding gives a positive total, and an open mesh gives a value
            // that depends on where the origin is.
            total += (a.X * (b.Y * c.Z - b.Z * c.Y)) - (a.Y * (b.X * c.Z - b.Z * c.X)) + (a.Z * (b.X * c.Y - b.Y * c.X));
        }

        return total / 6d;
    }

    /// <summary>Axis-aligned box spanning [<paramref name="x0"/>, <paramref name="x1"/>] ×
    /// [<paramref name="y0"/>, <paramref name="y1"/>] × [<paramref name="z0"/>, <paramref name="z1"/>]:
    /// six faces of four vertices each with their face normal, two triangles per face.</summary>
    public static CadMeshData Box(double x0, double x1, double y0, double y1, double z0, double z1)
    {
        static CadVector3 V(double x, double y, double z) => new(x, y, z);
        (CadVector3 Normal, CadVector3[] Corners)[] faces =
        {
            (new CadVector3(0, 0, -1), new[] { V(x0, y0, z0), V(x0, y1, z0), V(x1, y1, z0), V(x1, y0, z0) }),
            (new CadVector3(0, 0, 1), new[] { V(x0, y0, z1), V(x1, y0, z1), V(x1, y1, z1), V(x0, y1, z1) }),
            (new CadVector3(-1, 0, 0), new[] { V(x0, y0, z0), V(x0, y0, z1), V(x0, y1, z1), V(x0, y1, z0) }),
            (new CadVector3(1, 0, 0), new[] { V(x1, y0, z0), V(x1, y1, z0), V(x1, y1, z1), V(x1, y0, z1) }),
            (new CadVector3(0, -1, 0), new[] { V(x0, y0, z0), V(x1, y0, z0), V(x1, y0, z1), V(x0, y0, z1) }),
            (new CadVector3(0, 1, 0), new[] { V(x0, y1, z0), V(x0, y1, z1), V(x1, y1, z1), V(x1, y1, z0) }),
        };
        var vertices = new List<CadMeshVertex>();
        var indices = new List<int>();
        foreach (var (normal, corners) in faces)
        {
            // Each face gets its own four vertices so the corners carry that face's normal; the
            // box has 24 vertices and 36 indices.
            var start = vertices.Count;
            vertices.AddRange(corners.Select(q => new CadMeshVertex(q, normal)));
            indices.AddRange(new int[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }

        return new(vertices.ToArray(), indices.ToArray());
    }
}

/// <summary>A plant-label issue note: field, code, message, level and the tab/group it belongs to.</summary>
public sealed record PlantLabelNote(string Field, string Code, string Message, string Level, string Tab, string Group);

/// <summary>The plant-label issue context: related titles (`Also`), an optional path key, and the
/// tab/group home of the issues (defaults `shape`/`main`).</summary>
public sealed record PlantLabelIssueContext(
    IReadOnlyList<string>? Also = null,
    string? PathKey = null,
    string Tab = "shape",
    string Group = "main");

/// <summary>A typed plant-label text problem: its kind, the characters involved and an optional detail.</summary>
public sealed record PlantLabelTextProblem(string Kind, IReadOnlyList<string> Characters, string? Detail = null);
