/*
 * Builds a flat-shaded triangle mesh from a body's face rings, and also provides a rounded,
 * order-independent SHA-256 fingerprint of a mesh, a signed volume, and a 24-vertex axis-aligned
 * box mesh. Body creates one Welder per call and passes every face vertex through it, so
 * coordinates shared by neighbouring faces become identical values. That lets the exact Same
 * comparison find repeated ring points. Each face keeps its own copies of its ring points and its
 * own normal, so welding merges positions but never vertex entries. Add orients every fan triangle
 * against that face normal.
 */
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.ShimWedge;

/// <summary>
/// ShimWedge’s deterministic mesh foundation. Face vertices are welded at
/// <c>1e-7</c>, and face rings are fanned into triangles whose winding
/// follows the face normal.
/// </summary>
public static class ShimWedgeGeometry
{
    /// <summary>
    /// Smaller than the welder's 1e-6 cell size, so any point within tolerance lies in the same or
    /// an adjacent cell.
    /// </summary>
    private const double WeldTolerance = 1e-7;

    public static CadMeshData Body(ShimWedgeBody body)
    {
        ArgumentNullException.ThrowIfNull(body);
        Welder welder = new();
        List<CadVector3> points = new();
        List<CadVector3> normals = new();
        List<int> indices = new();
        foreach (ShimWedgeFace face in body.Faces)
        {
            // Welded copies of the face ring; collapse consecutive duplicates
            // and drop a closing repeat.
            List<CadVector3> ring = new();
            foreach (CadVector3 vertex in face.Points)
            {
                CadVector3 q = welder.Get(vertex);
                // Exact comparison works only because welded points within tolerance come back as
                // the first stored instance.
                if (ring.Count == 0 || !Same(ring[^1], q))
                {
                    ring.Add(q);
                }
            }

            // A ring given as A,B,C,A loses its trailing A; the loop also strips further repeats,
            // so A,B,A,A ends as A,B and is then skipped.
            while (ring.Count > 1 && Same(ring[0], ring[^1]))
            {
                ring.RemoveAt(ring.Count - 1);
            }

            // Rings with fewer than three distinct points give no triangles and add no vertices.
            if (ring.Count < 3)
            {
                continue;
            }

            // The face's normal is shared by every ring vertex and decides
            // the winding of each fan triangle.
            CadVector3 normal = face.Normal;

            // Rings without collinear corners fan from vertex 0; a ring with
            // a collinear corner fans from its average center.
            int start = points.Count;
            foreach (CadVector3 p in ring)
            {
                points.Add(p);
                normals.Add(normal);
            }

            // A fan from vertex 0 through a straight corner would give a zero-area triangle. A
            // square with one edge midpoint (5 points) instead gets an added centre vertex and 5
            // triangles.
            if (!HasCollinear(ring))
            {
                for (int i = 1; i + 1 < ring.Count; i++)
                {
                    Add(indices, start, start + i, start + i + 1, points, normal);
                }
            }
            else
            {
                // The fan center is the average of the ring points.
                CadVector3 center = new(
                    ring.Average(p => p.X),
                    ring.Average(p => p.Y),
                    ring.Average(p => p.Z));
                int centerIndex = points.Count;
                points.Add(center);
                normals.Add(normal);
                for (int i = 0; i < ring.Count; i++)
                {
                    // The modulo closes the fan, so the last triangle joins the final ring point
                    // back to ring point 0.
                    Add(indices, centerIndex, start + i, start + (i + 1) % ring.Count, points, normal);
                }
            }
        }

        CadMeshVertex[] vertices = new CadMeshVertex[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            vertices[i] = new CadMeshVertex(points[i], normals[i], default);
        }

        return new CadMeshData(vertices, indices.ToArray());
    }

    private static void Add(List<int> indices, int a, int b, int c, List<CadVector3> p, CadVector3 n)
    {
        CadVector3 u = Sub(p[b], p[a]), v = Sub(p[c], p[a]);
        CadVector3 cross = new(
            u.Y * v.Z - u.Z * v.Y,
            u.Z * v.X - u.X * v.Z,
            u.X * v.Y - u.Y * v.X);
        // A non-negative dot product keeps a,b,c; otherwise c and b swap. A degenerate triangle,
        // with a zero cross product, keeps its given order.
        if (cross.X * n.X + cross.Y * n.Y + cross.Z * n.Z >= 0)
        {
            indices.AddRange(new[] { a, b, c });
        }
        else
        {
            indices.AddRange(new[] { a, c, b });
        }
    }

    private static CadVector3 Sub(CadVector3 a, CadVector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    private static bool Same(CadVector3 a, CadVector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;

    private static bool HasCollinear(List<CadVector3> ring)
    {
        for (int i = 0; i < ring.Count; i++)
        {
            CadVector3 prev = ring[(i + ring.Count - 1) % ring.Count], cur = ring[i], next = ring[(i + 1) % ring.Count];
            CadVector3 u = Sub(cur, prev), v = Sub(next, cur);
            CadVector3 cr = new(u.Y * v.Z - u.Z * v.Y, u.Z * v.X - u.X * v.Z, u.X * v.Y - u.Y * v.X);
            double lu = Math.Sqrt(u.X * u.X + u.Y * u.Y + u.Z * u.Z), lv = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            // Relative test: the cross-product length is compared with the product of the two edge
            // lengths, with a floor of 1, so short edges still use an absolute 1e-12 bound.
            if (Math.Sqrt(cr.X * cr.X + cr.Y * cr.Y + cr.Z * cr.Z) <= 1e-12 * Math.Max(1.0, lu * lv))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Deterministic FLOAT-ONLY mesh fingerprint over the local mesh.</summary>
    public static string LocalFingerprint(CadMeshData localMesh)
    {
        ArgumentNullException.ThrowIfNull(localMesh);
        // Rounds to thousandths with halves going up: 0.0125 gives 13, while -0.0125 gives
        // floor(-12.0) = -12.
        static long Q(double v) => (long)Math.Floor((v * 1000.0) + 0.5);
        List<string> triangles = new(localMesh.TriangleIndices.Length / 3);
        int[] idx = localMesh.TriangleIndices;
        // Indices beyond the last full group of three are ignored.
        for (int s = 0; s + 2 < idx.Length; s += 3)
        {
            (long, long, long)[] verts = new (long, long, long)[3];
            for (int k = 0; k < 3; k++)
            {
                CadVector3 w = localMesh.Vertices[idx[s + k]].Position;
                verts[k] = (Q(w.X), Q(w.Y), Q(w.Z));
            }

            // Picks the lexicographically smallest quantised vertex.
            int mi = 0;
            for (int k = 1; k < 3; k++)
            {
                if (verts[k].CompareTo(verts[mi]) < 0)
                {
                    mi = k;
                }
            }

            // Rotating, rather than sorting, the three vertices makes the string independent of
            // the starting vertex but not of the winding, so a flipped triangle changes the
            // fingerprint.
            triangles.Add(string.Join(";", Enumerable.Range(0, 3)
                .Select(j => verts[(mi + j) % 3])
                .Select(p => p.Item1 + "," + p.Item2 + "," + p.Item3)));
        }

        // Ordinal sorting makes the hash independent of triangle order; duplicate triangles remain
        // and still count.
        triangles.Sort(StringComparer.Ordinal);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("F20|" + string.Join("|", triangles))));
    }

    /// <summary>Signed volume of a closed mesh; outward windings give a positive value.</summary>
    public static double Volume(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        double sum = 0;
        int[] idx = mesh.TriangleIndices;
        for (int s = 0; s + 2 < idx.Length; s += 3)
        {
            CadVector3 v0 = mesh.Vertices[idx[s]].Position, v1 = mesh.Vertices[idx[s + 1]].Position, v2 = mesh.Vertices[idx[s + 2]].Position;
            // Scalar triple product v0·(v1×v2), six times the signed volume of the tetrahedron
            // from the origin; on a closed mesh the origin terms cancel.
            sum += (v0.X * ((v1.Y * v2.Z) - (v1.Z * v2.Y)))
                 - (v0.Y * ((v1.X * v2.Z) - (v1.Z * v2.X)))
                 + (v0.Z * ((v1.X * v2.Y) - (v1.Y * v2.X)));
        }

        return sum / 6.0;
    }

    /// <summary>Axis-aligned box (12 triangles) for draft-bounds checks.</summary>
    public static CadMeshData Box(double x0, double x1, double y0, double y1, double z0, double z1)
    {
        // With x0<x1, y0<y1 and z0<z1, each quad winds counterclockwise seen from outside. For
        // example, the bottom's first triangle has cross-product z = -(x1-x0)(y1-y0), which
        // matches its -Z normal, so Volume returns a positive result.
        static CadVector3 V(double x, double y, double z) => new(x, y, z);
        (CadVector3 Normal, CadVector3[] Quad)[] faces =
        {
            (new CadVector3(0, 0, -1), new[] { V(x0, y0, z0), V(x0, y1, z0), V(x1, y1, z0), V(x1, y0, z0) }),
            (new CadVector3(0, 0, 1), new[] { V(x0, y0, z1), V(x1, y0, z1), V(x1, y1, z1), V(x0, y1, z1) }),
            (new CadVector3(-1, 0, 0), new[] { V(x0, y0, z0), V(x0, y0, z1), V(x0, y1, z1), V(x0, y1, z0) }),
            (new CadVector3(1, 0, 0), new[] { V(x1, y0, z0), V(x1, y1, z0), V(x1, y1, z1), V(x1, y0, z1) }),
            (new CadVector3(0, -1, 0), new[] { V(x0, y0, z0), V(x1, y0, z0), V(x1, y0, z1), V(x0, y0, z1) }),
            (new CadVector3(0, 1, 0), new[] { V(x0, y1, z0), V(x0, y1, z1), V(x1, y1, z1), V(x1, y1, z0) })
        };
        List<CadMeshVertex> vertices = new();
        List<int> indices = new();
        foreach ((CadVector3 normal, CadVector3[] quad) in faces)
        {
            int baseIndex = vertices.Count;
            vertices.AddRange(quad.Select(q => new CadMeshVertex(q, normal, default)));
            // Splits each quad along its 0–2 diagonal into triangles (0,1,2) and (0,2,3), giving
            // 24 vertices and 36 indices in total.
            indices.AddRange(new[] { baseIndex, baseIndex + 1, baseIndex + 2, baseIndex, baseIndex + 2, baseIndex + 3 });
        }

        return new CadMeshData(vertices.ToArray(), indices.ToArray());
    }

    /// <summary>
    /// Welds vertices so points within tolerance collapse onto the first
    /// stored one.
    /// </summary>
    private sealed class Welder
    {
        /// <summary>
        /// Maps integer cell coordinates to the points first stored in that cell.
        /// </summary>
        private readonly Dictionary<(long, long, long), List<CadVector3>> _cells = new();

        public CadVector3 Get(CadVector3 p)
        {
            // Cells are keyed on the floor of the coordinates scaled by 1e6;
            // the neighboring cells are searched for a stored vertex within
            // tolerance, otherwise the point is stored in its own cell.
            long kx = (long)Math.Floor(p.X * 1e6);
            long ky = (long)Math.Floor(p.Y * 1e6);
            long kz = (long)Math.Floor(p.Z * 1e6);
            // Searching all 27 neighbouring cells catches matches across a cell boundary, such as
            // x = 0.99999995e-6 and 1.00000001e-6.
            for (long dx = -1; dx <= 1; dx++)
            {
                for (long dy = -1; dy <= 1; dy++)
                {
                    for (long dz = -1; dz <= 1; dz++)
                    {
                        if (_cells.TryGetValue((kx + dx, ky + dy, kz + dz), out List<CadVector3>? bucket))
                        {
                            foreach (CadVector3 q in bucket)
                            {
                                if (Math.Abs(q.X - p.X) <= WeldTolerance
                                    && Math.Abs(q.Y - p.Y) <= WeldTolerance
                                    && Math.Abs(q.Z - p.Z) <= WeldTolerance)
                                {
                                    // The first match found is returned, so later points snap onto
                                    // earlier ones and the result depends on the order of the
                                    // input.
                                    return q;
                                }
                            }
                        }
                    }
                }
            }

            if (!_cells.TryGetValue((kx, ky, kz), out List<CadVector3>? home))
            {
                _cells[(kx, ky, kz)] = home = new List<CadVector3>();
            }

            // The point is stored only after no match is found, so each stored point is the
            // representative for its neighbourhood.
            home.Add(p);
            return p;
        }
    }
}
