/*
 * Rebuilds vertex normals for a mesh that has been validated. If the index buffer is exactly 0, 1,
 * 2, … with one vertex per triangle corner, each corner gets its triangle's unit face normal.
 * Otherwise the code computes area-weighted face normals and lists the triangles at each vertex.
 * It then splits each vertex's triangles into clusters that are joined through shared edges at
 * that vertex and whose normals lie within the crease angle. Each cluster becomes its own output
 * vertex, whose normal is the normalised sum of the cluster's weighted normals, and the indices
 * are rewritten to point at it. The result is validated again.
 */
using System.IO;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;

namespace TorviNia.Core.Exporting;

/// <summary>
/// 为三角形网格重建带折痕控制的顶点法线。共享顶点不会自动使软硬表面相互混合。
/// </summary>
public static class CadMeshNormalBuilder
{
    public const double DefaultCreaseAngleDegrees = 30d;

    public static CadMeshData Rebuild(
        CadMeshData mesh,
        double creaseAngleDegrees = DefaultCreaseAngleDegrees,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        mesh.Validate(cancellationToken);

        // Zero is allowed and 180 is not. At 0° the cosine is 1, so only exactly parallel faces
        // merge. At the default 30° the cosine is about 0.866.
        if (!double.IsFinite(creaseAngleDegrees) || creaseAngleDegrees < 0 || creaseAngleDegrees >= 180)
        {
            throw new ArgumentOutOfRangeException(nameof(creaseAngleDegrees), "法线折痕角必须位于 0° 到 180° 之间。");
        }

        // 已经为每个三角形展开顶点的网格直接使用各三角形的平面法线，不再经过折痕共享合并。
        if (IsExpandedTriangleMesh(mesh, cancellationToken))
        {
            return RebuildExpandedTriangleMesh(mesh, cancellationToken);
        }

        int triangleCount = mesh.TriangleIndices.Length / 3;
        var triangleNormals = new CadVector3[triangleCount];
        var weightedFaceNormals = new CadVector3[triangleCount];
        var trianglesByVertex = Enumerable.Range(0, mesh.Vertices.Length)
            .Select(_ => new List<int>())
            .ToArray();

        for (int triangle = 0; triangle < triangleCount; triangle++)
        {
            // The mask checks for cancellation once every 1024 triangles, which keeps the
            // per-triangle cost low.
            if ((triangle & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();

            int first = triangle * 3;
            int a = mesh.TriangleIndices[first];
            int b = mesh.TriangleIndices[first + 1];
            int c = mesh.TriangleIndices[first + 2];
            // The unnormalised cross product has a length of twice the triangle's area, so larger
            // faces weigh more in the vertex sums later.
            CadVector3 faceNormal = Cross(
                mesh.Vertices[b].Position - mesh.Vertices[a].Position,
                mesh.Vertices[c].Position - mesh.Vertices[a].Position);

            // Degenerate triangles are rejected here, before the face normal is divided by its
            // length.
            if (CadTriangleGeometry.IsDegenerate(
                    mesh.Vertices[a].Position,
                    mesh.Vertices[b].Position,
                    mesh.Vertices[c].Position))
            {
                throw new InvalidDataException("法线重建前的网格仍包含退化三角形。");
            }

            double length = Math.Sqrt(Dot(faceNormal, faceNormal));
            weightedFaceNormals[triangle] = faceNormal;
            triangleNormals[triangle] = Scale(faceNormal, 1 / length);
            trianglesByVertex[a].Add(triangle);
            trianglesByVertex[b].Add(triangle);
            trianglesByVertex[c].Add(triangle);
        }

        // A candidate joins a cluster when the dot product of its unit normal and the current
        // triangle's unit normal is at least this cosine, that is, when the angle between them is
        // at most the crease angle.
        double creaseCosine = Math.Cos(creaseAngleDegrees * Math.PI / 180d);
        // The output can hold more vertices than the input, because a vertex on a crease is split
        // once per cluster. A vertex used by no triangle produces no output vertex at all.
        var convertedVertices = new List<CadMeshVertex>(mesh.Vertices.Length);
        var convertedIndices = new int[mesh.TriangleIndices.Length];

        for (int vertex = 0; vertex < trianglesByVertex.Length; vertex++)
        {
            if ((vertex & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();

            var unassigned = trianglesByVertex[vertex].ToHashSet();
            while (unassigned.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A cluster is the connected component of the "shares an edge and is within the
                // crease angle" relation, so its members do not depend on which triangle seeds it.
                // Only the fallback normal and the order of output vertices do.
                int seed = unassigned.First();
                unassigned.Remove(seed);
                var cluster = new List<int> { seed };
                var pending = new Queue<int>();
                pending.Enqueue(seed);

                while (pending.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int current = pending.Dequeue();
                    // The loop takes a snapshot because the set is changed inside it.
                    foreach (int candidate in unassigned.ToArray())
                    {
                        if (Dot(triangleNormals[current], triangleNormals[candidate])
                            < creaseCosine)
                        {
                            continue;
                        }
                        if (!ShareEdgeAtVertex(
                                mesh.TriangleIndices,
                                current,
                                candidate,
                                vertex))
                        {
                            continue;
                        }

                        unassigned.Remove(candidate);
                        cluster.Add(candidate);
                        pending.Enqueue(candidate);
                    }
                }

                CadVector3 weightedSum = cluster
                    .Select(triangle => weightedFaceNormals[triangle])
                    .Aggregate(CadVector3.Zero, Add);
                double sumLength = Math.Sqrt(Dot(weightedSum, weightedSum));
                // If the weighted normals nearly cancel out, the seed triangle's unit normal is
                // used so that no zero-length normal is produced.
                CadVector3 normal = sumLength <= 1e-10
                    ? triangleNormals[seed]
                    : Scale(weightedSum, 1 / sumLength);

                var source = mesh.Vertices[vertex];
                int converted = convertedVertices.Count;
                // The `with` copy keeps every other vertex field and replaces only the normal.
                convertedVertices.Add(source with { Normal = normal });

                foreach (int triangle in cluster)
                {
                    int first = triangle * 3;
                    for (int slot = 0; slot < 3; slot++)
                    {
                        if (mesh.TriangleIndices[first + slot] == vertex)
                        {
                            convertedIndices[first + slot] = converted;
                        }
                    }
                }
            }
        }

        // Every index slot is overwritten. Each triangle is listed under each of its vertices, and
        // every listed triangle ends up in exactly one cluster of that vertex.
        var rebuilt = mesh with
        {
            Vertices = convertedVertices.ToArray(),
            TriangleIndices = convertedIndices
        };
        rebuilt.Validate(cancellationToken);
        return rebuilt;
    }

    /// <summary>
    /// For example, two triangles over six vertices with indices 0, 1, 2, 3, 4, 5 count as
    /// expanded. The same mesh with indices 0, 1, 2, 2, 1, 3 does not.
    /// </summary>
    private static bool IsExpandedTriangleMesh(CadMeshData mesh, CancellationToken token)
    {
        if (mesh.Vertices.Length != mesh.TriangleIndices.Length) return false;

        for (int index = 0; index < mesh.TriangleIndices.Length; index++)
        {
            if ((index & 0x0fff) == 0) token.ThrowIfCancellationRequested();
            if (mesh.TriangleIndices[index] != index) return false;
        }

        return true;
    }

    private static CadMeshData RebuildExpandedTriangleMesh(
        CadMeshData mesh,
        CancellationToken token)
    {
        var vertices = new CadMeshVertex[mesh.Vertices.Length];
        for (int first = 0; first < vertices.Length; first += 3)
        {
            if ((first & 0x2fff) == 0) token.ThrowIfCancellationRequested();

            if (!CadTriangleGeometry.TryGetUnitNormal(
                    mesh.Vertices[first].Position,
                    mesh.Vertices[first + 1].Position,
                    mesh.Vertices[first + 2].Position,
                    out CadVector3 normal))
            {
                throw new InvalidDataException("法线重建前的网格仍包含退化三角形。");
            }

            vertices[first] = mesh.Vertices[first] with { Normal = normal };
            vertices[first + 1] = mesh.Vertices[first + 1] with { Normal = normal };
            vertices[first + 2] = mesh.Vertices[first + 2] with { Normal = normal };
        }

        token.ThrowIfCancellationRequested();
        // The indices are kept unchanged. The crease angle has no effect on this path.
        return mesh with { Vertices = vertices };
    }

    /// <summary>
    /// The test collects the two other corners of the first triangle and reports whether the second
    /// triangle has either of them besides the pivot. For example, at vertex 5, triangles (5, 7, 9)
    /// and (5, 9, 12) share the edge 5–9, so the result is true.
    /// </summary>
    private static bool ShareEdgeAtVertex(
        int[] indices,
        int firstTriangle,
        int secondTriangle,
        int vertexIndex)
    {
        Span<int> firstNeighbors = stackalloc int[2];
        int count = 0;

        int firstStart = firstTriangle * 3;
        for (int slot = 0; slot < 3; slot++)
        {
            int vertex = indices[firstStart + slot];
            if (vertex != vertexIndex) firstNeighbors[count++] = vertex;
        }

        int secondStart = secondTriangle * 3;
        for (int slot = 0; slot < 3; slot++)
        {
            int vertex = indices[secondStart + slot];
            if (vertex != vertexIndex && (vertex == firstNeighbors[0] || vertex == firstNeighbors[1]))
                return true;
        }

        return false;
    }

    private static CadVector3 Add(CadVector3 first, CadVector3 second) =>
        new(first.X + second.X, first.Y + second.Y, first.Z + second.Z);

    private static CadVector3 Scale(CadVector3 value, double scale) =>
        new(value.X * scale, value.Y * scale, value.Z * scale);

    private static double Dot(CadVector3 first, CadVector3 second) =>
        first.X * second.X + first.Y * second.Y + first.Z * second.Z;

    private static CadVector3 Cross(CadVector3 first, CadVector3 second) => new(
        first.Y * second.Z - first.Z * second.Y,
        first.Z * second.X - first.X * second.Z,
        first.X * second.Y - first.Y * second.X);
}
