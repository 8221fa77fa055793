/*
 * Holds per-unit print output and measurement records, and a check that a mesh splits into exactly
 * the expected number of edge-connected shells whose bounding boxes all stand apart. Triangles
 * sharing an edge are merged with union-find, each shell's axis-aligned box is grown from its
 * triangles, and then every pair of boxes is tested for a gap on some axis. The shell grouping
 * must finish before the boxes are built, because the boxes are keyed by each triangle's final
 * root.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace TorviNia.Core.Ai.Validation;

public sealed record CadPrintUnitOutput(
    Guid ObjectId,
    string Name,
    int Batch,
    CadVector3 Translation,
    CadMeshData Mesh,
    bool Valid,
    CadEnhancedCheck[] Checks);

public sealed record CadPrintUnitMeasurement(
    Guid ObjectId,
    string Name,
    double Width,
    double Depth,
    double Height,
    CadVector3 PrintTranslation,
    bool Valid);

internal static class GeometryShellSeparation
{
    /// <summary>
    /// A gap on an axis must exceed 0.000001 to count; boxes that touch or sit closer than this are
    /// not separated.
    /// </summary>
    private const double NumericalEpsilon = 0.000001;
    /// <summary>
    /// Returns true only if the shell count equals expectedShells and is at least two, every pair
    /// of boxes is apart, and the pair count stays within maximumComparisons.
    /// </summary>
    public static bool IsStrictlySeparated(
        CadMeshData mesh,
        int expectedShells,
        long maximumComparisons,
        CancellationToken cancellationToken)
    {
        // Integer division, so any trailing indices that do not make a whole triangle are ignored.
        int triangleCount = mesh.TriangleIndices.Length / 3;
        // Union-find forest: a negative entry marks a root and its magnitude is the set size, so
        // -1 is a lone triangle.
        int[] parents = Enumerable.Repeat(-1, triangleCount).ToArray();
        // Welds vertices by exact position equality, so copies at identical coordinates share an
        // id, while points that differ by any amount do not.
        Dictionary<CadVector3, int> vertexIds = [];
        // Maps an undirected welded-vertex pair to the first triangle that used that edge.
        Dictionary<(int A, int B), int> edges = [];
        int Vertex(int offset)
        {
            CadVector3 position = mesh.Vertices[mesh.TriangleIndices[offset]].Position;
            if (vertexIds.TryGetValue(position, out int id))
            {
                return id;
            }
            id = vertexIds.Count;
            vertexIds.Add(position, id);
            return id;
        }

        // Walks to the root, then points every node on the path straight at it, so later lookups
        // are short.
        int Find(int id)
        {
            int root = id;
            while (parents[root] >= 0)
            {
                root = parents[root];
            }

            while (id != root)
            {
                int next = parents[id];
                parents[id] = root;
                id = next;
            }

            return root;
        }

        // The first triangle on an edge is only recorded; each later triangle on the same edge is
        // merged into that first triangle's set.
        void Edge(int a, int b, int triangle)
        {
            (int A, int B) key = a < b ? (a, b) : (b, a);
            if (!edges.TryGetValue(key, out int first))
            {
                edges.Add(key, triangle);
                return;
            }

            int firstRoot = Find(first);
            int currentRoot = Find(triangle);
            if (firstRoot == currentRoot)
            {
                return;
            }

            // Sizes are stored as negatives, so the larger number is the smaller set; the swap
            // keeps the bigger set as the root. For roots at -5 and -2 there is no swap, the
            // merged root becomes -7, and the other root points to it.
            if (parents[firstRoot] > parents[currentRoot])
            {
                (firstRoot, currentRoot) = (currentRoot, firstRoot);
            }

            parents[firstRoot] += parents[currentRoot];
            parents[currentRoot] = firstRoot;
        }

        for (int triangle = 0; triangle < triangleCount; triangle++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int a = Vertex(triangle * 3);
            int b = Vertex(triangle * 3 + 1);
            int c = Vertex(triangle * 3 + 2);
            Edge(a, b, triangle);
            Edge(b, c, triangle);
            Edge(c, a, triangle);
        }

        // Built only after all merges, so Find returns each triangle's final shell root.
        Dictionary<int, GeometryBounds> boundsByShell = [];
        for (int triangle = 0; triangle < triangleCount; triangle++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int shell = Find(triangle);
            for (int corner = 0; corner < 3; corner++)
            {
                CadVector3 point = mesh.Vertices[mesh.TriangleIndices[triangle * 3 + corner]].Position;
                boundsByShell[shell] = boundsByShell.TryGetValue(shell, out GeometryBounds current)
                    ? new GeometryBounds(
                        new CadVector3(Math.Min(current.Minimum.X, point.X), Math.Min(current.Minimum.Y, point.Y), Math.Min(current.Minimum.Z, point.Z)),
                        new CadVector3(Math.Max(current.Maximum.X, point.X), Math.Max(current.Maximum.Y, point.Y), Math.Max(current.Maximum.Z, point.Z)))
                    : new GeometryBounds(point, point);
            }
        }

        // An empty mesh gives zero shells and fails here; a single shell also fails, even when one
        // was expected.
        if (boundsByShell.Count != expectedShells || boundsByShell.Count < 2)
        {
            return false;
        }

        GeometryBounds[] bounds = boundsByShell.Values.ToArray();
        // n shells need n(n-1)/2 pair tests; for 4 shells that is 6, and with a limit of 5 the
        // sixth test returns false.
        long comparisons = 0;
        for (int first = 0; first < bounds.Length; first++)
        {
            for (int second = first + 1; second < bounds.Length; second++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (++comparisons > maximumComparisons)
                {
                    return false;
                }

                GeometryBounds a = bounds[first];
                GeometryBounds b = bounds[second];
                // True when no axis shows a gap larger than epsilon. For a.Maximum.X = 10 and
                // b.Minimum.X = 10.0000005 the gap is 5e-7, so X does not separate them.
                if (!(b.Minimum.X - a.Maximum.X > NumericalEpsilon) &&
                    !(a.Minimum.X - b.Maximum.X > NumericalEpsilon) &&
                    !(b.Minimum.Y - a.Maximum.Y > NumericalEpsilon) &&
                    !(a.Minimum.Y - b.Maximum.Y > NumericalEpsilon) &&
                    !(b.Minimum.Z - a.Maximum.Z > NumericalEpsilon) &&
                    !(a.Minimum.Z - b.Maximum.Z > NumericalEpsilon))
                {
                    return false;
                }
            }
        }

        return true;
    }
}
