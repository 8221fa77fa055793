/*
 * Repairs a mesh by merging vertices that lie within a small distance of each other and dropping
 * degenerate or duplicated triangles. It then finds edges used by only one triangle. Where another
 * open-boundary vertex lies inside such an edge, the triangle is split so the edge meets that
 * vertex. Repair runs WeldVertices, then CountEdges, then for each triangle gathers on-edge
 * vertices through VertexSpatialIndex and TryGetPointOnSegmentAmount. The resulting polygon is
 * fanned from a new centroid vertex. The result is welded again and passed to
 * CadMeshNormalBuilder.Rebuild. New vertex and index arrays are built; the input's arrays are only
 * read.
 */
namespace TorviNia.Core.Exporting;

using TorviNia.Core.Geometry;
using TorviNia.Core.Models;

/// <summary>Repairs open mesh boundaries through conservative segment-internal vertex splitting.</summary>
public static class StlMeshRepair
{
    /// <summary>
    /// Weld distance and weld grid cell size. It equals the square root of 1/16,000,000, the
    /// squared limit used in TryGetPointOnSegmentAmount, so "on the segment" uses the same distance
    /// as welding.
    /// </summary>
    private const double Tolerance = 0.00025d;

    /// <summary>Repairs the supplied mesh and returns an independent repaired copy.</summary>
    public static CadMeshData Repair(
        CadMeshData mesh,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        mesh.Validate(cancellationToken);

        // Welding comes first so edges are compared by merged index. Without it, two coincident
        // vertices with different indices would make their shared edge count as two separate open
        // edges.
        CadMeshData welded = WeldVertices(mesh, cancellationToken);
        // Edges are undirected, so a closed two-sided edge gets a count of 2. A count of exactly 1
        // marks an open boundary edge.
        Dictionary<IndexEdge, int> edgeUsage = CountEdges(welded, cancellationToken);
        HashSet<IndexEdge> openEdges = edgeUsage
            .Where(static pair => pair.Value == 1)
            .Select(static pair => pair.Key)
            .ToHashSet();
        // Nothing to split, so the welded mesh only has its normals rebuilt.
        if (openEdges.Count == 0)
        {
            return CadMeshNormalBuilder.Rebuild(welded, 30d, cancellationToken);
        }

        // Only endpoints of open edges are candidates for insertion, so only they go into the
        // spatial index. The set is non-empty here, which VertexSpatialIndex needs because it
        // takes Min and Max of the positions.
        int[] openVertexIndices = openEdges
            .SelectMany(static edge => new[] { edge.First, edge.Second })
            .Distinct()
            .ToArray();
        // Centroid vertices are appended to the end, so existing indices stay valid for the welded
        // triangle indices.
        List<CadMeshVertex> vertices = welded.Vertices.ToList();
        List<int> triangles = new(welded.TriangleIndices.Length);
        VertexSpatialIndex spatialIndex = new(welded.Vertices, openVertexIndices);

        for (int offset = 0; offset < welded.TriangleIndices.Length; offset += 3)
        {
            // The offset steps by 3, so it is a multiple of 2048 only at multiples of 6144.
            // Cancellation is therefore checked once every 2048 triangles.
            if ((offset & 2047) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            int first = welded.TriangleIndices[offset];
            int second = welded.TriangleIndices[offset + 1];
            int third = welded.TriangleIndices[offset + 2];
            // The polygon follows the triangle's winding: first, then points inside first→second
            // ordered from first, then second, and so on. This keeps the fan triangles oriented
            // like the original.
            List<int> polygon = new() { first };
            AddBoundaryVertices(polygon, first, second);
            polygon.Add(second);
            AddBoundaryVertices(polygon, second, third);
            polygon.Add(third);
            AddBoundaryVertices(polygon, third, first);

            // No open edge of this triangle contained another vertex, so the triangle is kept
            // unchanged.
            if (polygon.Count == 3)
            {
                triangles.Add(first);
                triangles.Add(second);
                triangles.Add(third);
                continue;
            }

            CadVector3 firstPosition = vertices[first].Position;
            CadVector3 secondPosition = vertices[second].Position;
            CadVector3 thirdPosition = vertices[third].Position;
            // The centroid comes from the original three corners. Its normal is the original
            // triangle's unit normal, or zero if none exists.
            CadVector3 centroid = new(
                (firstPosition.X + secondPosition.X + thirdPosition.X) / 3d,
                (firstPosition.Y + secondPosition.Y + thirdPosition.Y) / 3d,
                (firstPosition.Z + secondPosition.Z + thirdPosition.Z) / 3d);
            int centroidIndex = vertices.Count;
            vertices.Add(new CadMeshVertex(
                centroid,
                CalculateNormal(firstPosition, secondPosition, thirdPosition),
                default));
            // Each consecutive polygon pair forms a triangle with the centroid, and the last pair
            // wraps to the first. One inserted vertex gives a 4-vertex polygon and 4 triangles in
            // place of 1.
            for (int boundaryIndex = 0; boundaryIndex < polygon.Count; boundaryIndex++)
            {
                triangles.Add(centroidIndex);
                triangles.Add(polygon[boundaryIndex]);
                triangles.Add(polygon[(boundaryIndex + 1) % polygon.Count]);
            }
        }

        // The second weld applies the same merge, degenerate and duplicate filtering to the fan
        // triangles. The original Limits are carried onto the result.
        return CadMeshNormalBuilder.Rebuild(
            WeldVertices(new CadMeshData(vertices.ToArray(), triangles.ToArray()) { Limits = mesh.Limits }, cancellationToken),
            30d,
            cancellationToken);

        // Appends every open-boundary vertex lying strictly inside the edge from startIndex to
        // endIndex, in order from start. It does nothing unless that undirected edge is open.
        void AddBoundaryVertices(
            ICollection<int> destination,
            int startIndex,
            int endIndex)
        {
            if (!openEdges.Contains(IndexEdge.Create(startIndex, endIndex)))
            {
                return;
            }

            CadVector3 start = vertices[startIndex].Position;
            CadVector3 end = vertices[endIndex].Position;
            List<(double Amount, int VertexIndex)> points = [];
            // QuerySegment returns candidates from nearby cells; the exact on-segment test
            // follows.
            foreach (int candidateIndex in spatialIndex.QuerySegment(start, end))
            {
                // Endpoints are already placed by the caller, so they must not be inserted again.
                if (candidateIndex == startIndex || candidateIndex == endIndex)
                {
                    continue;
                }

                if (TryGetPointOnSegmentAmount(
                    vertices[candidateIndex].Position,
                    start,
                    end,
                    out double amount))
                {
                    points.Add((amount, candidateIndex));
                }
            }

            // Sorting by parameter puts inserted vertices in order along the edge from start to
            // end, keeping the polygon boundary in sequence.
            foreach (int vertexIndex in points.OrderBy(static point => point.Amount).Select(static point => point.VertexIndex).Distinct())
            {
                destination.Add(vertexIndex);
            }
        }
    }

    /// <summary>
    /// Counts how many triangles use each undirected edge; both directions of an edge share one
    /// key.
    /// </summary>
    private static Dictionary<IndexEdge, int> CountEdges(
        CadMeshData mesh,
        CancellationToken cancellationToken)
    {
        Dictionary<IndexEdge, int> usage = new();
        void Add(int first, int second)
        {
            IndexEdge edge = IndexEdge.Create(first, second);
            usage[edge] = usage.GetValueOrDefault(edge) + 1;
        }

        for (int offset = 0; offset < mesh.TriangleIndices.Length; offset += 3)
        {
            if ((offset & 2047) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            Add(mesh.TriangleIndices[offset], mesh.TriangleIndices[offset + 1]);
            Add(mesh.TriangleIndices[offset + 1], mesh.TriangleIndices[offset + 2]);
            Add(mesh.TriangleIndices[offset + 2], mesh.TriangleIndices[offset]);
        }

        return usage;
    }

    /// <summary>
    /// Runs in two passes. First, each source vertex maps to the nearest already-kept vertex within
    /// Tolerance, or is kept itself; a merged vertex takes the kept vertex's data unchanged. Then
    /// triangles are remapped, and collapsed, degenerate and duplicate ones are dropped.
    /// </summary>
    private static CadMeshData WeldVertices(
        CadMeshData mesh,
        CancellationToken cancellationToken)
    {
        List<CadMeshVertex> vertices = [];
        VertexWeldIndex weldIndex = new(Tolerance);
        int[] remap = new int[mesh.Vertices.Length];
        for (int sourceIndex = 0; sourceIndex < mesh.Vertices.Length; sourceIndex++)
        {
            if ((sourceIndex & 2047) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            CadMeshVertex sourceVertex = mesh.Vertices[sourceIndex];
            // Only kept vertices are searched. Points chained each within Tolerance of the next
            // can still give several kept vertices.
            if (!weldIndex.TryFind(sourceVertex.Position, vertices, out int targetIndex))
            {
                targetIndex = vertices.Count;
                vertices.Add(sourceVertex);
                weldIndex.Add(sourceVertex.Position, targetIndex);
            }

            remap[sourceIndex] = targetIndex;
        }

        Dictionary<TriangleKey, TriangleRecord> triangleRecords = new();
        HashSet<TriangleKey> duplicateTriangles = new();
        for (int offset = 0; offset < mesh.TriangleIndices.Length; offset += 3)
        {
            if ((offset & 2047) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            int first = remap[mesh.TriangleIndices[offset]];
            int second = remap[mesh.TriangleIndices[offset + 1]];
            int third = remap[mesh.TriangleIndices[offset + 2]];
            // Equal indices mean the weld collapsed an edge; IsDegenerate covers geometrically
            // flat triangles.
            if (first == second
                || second == third
                || third == first
                || CadTriangleGeometry.IsDegenerate(vertices[first].Position, vertices[second].Position, vertices[third].Position))
            {
                continue;
            }

            // The sorted key matches the same three vertices in any order or winding.
            TriangleKey key = TriangleKey.Create(first, second, third);
            // Once a key is marked as a reversed pair, every later copy with that key is dropped
            // as well.
            if (duplicateTriangles.Contains(key))
            {
                continue;
            }

            // Parity of the order compared with sorted order. (1,2,3) gives 0 inversions → 1, and
            // (2,1,3) gives 1 → -1. (2,3,1) gives 2 → 1, since a rotation keeps the winding.
            int orientation = GetOrientation(first, second, third);
            if (triangleRecords.TryGetValue(key, out TriangleRecord existing))
            {
                if (existing.Orientation != orientation)
                {
                    // A face shared by a front and a back triangle is represented twice in reversed
                    // orientation. It is coincident, not a boundary between two valid solid regions,
                    // so both copies are removed.
                    triangleRecords.Remove(key);
                    duplicateTriangles.Add(key);
                }

                // A same-winding duplicate is skipped, and the first copy stays.
                continue;
            }

            triangleRecords[key] = new TriangleRecord(first, second, third, orientation);
        }

        int[] triangles = triangleRecords.Values
            .SelectMany(static triangle => new[] { triangle.First, triangle.Second, triangle.Third })
            .ToArray();
        CadMeshData welded = new(vertices.ToArray(), triangles) { Limits = mesh.Limits };
        welded.Validate(cancellationToken);
        return welded;
    }

    /// <summary>
    /// Projects point onto the line through start and end. It succeeds only if the parameter lies
    /// strictly between 0.000001 and 0.999999 and the perpendicular distance is at most 0.00025.
    /// Segments that short are rejected. Example: start (0,0,0), end (1,0,0), point (0.5,0.0001,0)
    /// gives amount 0.5 and squared offset 1e-8 ≤ 6.25e-8, so it succeeds.
    /// </summary>
    private static bool TryGetPointOnSegmentAmount(
        CadVector3 point,
        CadVector3 start,
        CadVector3 end,
        out double amount)
    {
        CadVector3 segment = end - start;
        double lengthSquared = Dot(segment, segment);
        if (lengthSquared <= 1d / 16_000_000d)
        {
            amount = 0d;
            return false;
        }

        amount = Dot(point - start, segment) / lengthSquared;
        if (amount <= 0.000001d || amount >= 0.999999d)
        {
            return false;
        }

        CadVector3 closest = start + new CadVector3(
            segment.X * amount,
            segment.Y * amount,
            segment.Z * amount);
        CadVector3 difference = point - closest;
        return Dot(difference, difference) <= 1d / 16_000_000d;
    }

    /// <summary>
    /// Falls back to a zero normal when no unit normal can be computed.
    /// </summary>
    private static CadVector3 CalculateNormal(CadVector3 first, CadVector3 second, CadVector3 third)
    {
        return CadTriangleGeometry.TryGetUnitNormal(first, second, third, out CadVector3 normal)
            ? normal
            : CadVector3.Zero;
    }

    private static double Dot(CadVector3 first, CadVector3 second) =>
        (first.X * second.X) + (first.Y * second.Y) + (first.Z * second.Z);

    /// <summary>
    /// Counts inversions among the three indices; an even count returns 1 and an odd count returns
    /// -1.
    /// </summary>
    private static int GetOrientation(int first, int second, int third)
    {
        int transpositions = 0;
        if (first > second)
        {
            transpositions++;
        }

        if (first > third)
        {
            transpositions++;
        }

        if (second > third)
        {
            transpositions++;
        }

        return transpositions % 2 == 0 ? 1 : -1;
    }

    private readonly record struct IndexEdge(int First, int Second)
    {
        /// <summary>
        /// Orders the pair so (a,b) and (b,a) give the same key.
        /// </summary>
        public static IndexEdge Create(int first, int second) =>
            first <= second ? new(first, second) : new(second, first);
    }

    private readonly record struct TriangleKey(int First, int Second, int Third)
    {
        public static TriangleKey Create(int first, int second, int third)
        {
            // The three indices are sorted on the stack, so no heap array is needed per triangle.
            Span<int> sorted = stackalloc int[3] { first, second, third };
            sorted.Sort();
            return new(sorted[0], sorted[1], sorted[2]);
        }
    }

    /// <summary>
    /// Keeps the original vertex order, so output triangles retain their winding while the key is
    /// sorted.
    /// </summary>
    private readonly record struct TriangleRecord(int First, int Second, int Third, int Orientation);

    /// <summary>
    /// Uniform grid with cell size equal to the tolerance. Any point within tolerance of a query
    /// lies in the same or an adjacent cell, so a 3×3×3 search finds it.
    /// </summary>
    private sealed class VertexWeldIndex
    {
        private readonly double _tolerance;
        private readonly Dictionary<WeldCellKey, List<int>> _cells = new();
        private readonly double _toleranceSquared;

        public VertexWeldIndex(double tolerance)
        {
            _tolerance = tolerance;
            _toleranceSquared = tolerance * tolerance;
        }

        public void Add(CadVector3 position, int index)
        {
            WeldCellKey cell = GetCell(position);
            if (!_cells.TryGetValue(cell, out List<int>? bucket))
            {
                bucket = [];
                _cells[cell] = bucket;
            }

            bucket.Add(index);
        }

        public bool TryFind(CadVector3 position, List<CadMeshVertex> vertices, out int index)
        {
            WeldCellKey cell = GetCell(position);
            double bestDistance = double.PositiveInfinity;
            int bestIndex = -1;
            for (int dX = -1; dX <= 1; dX++)
            for (int dY = -1; dY <= 1; dY++)
            for (int dZ = -1; dZ <= 1; dZ++)
            {
                WeldCellKey neighbor = new(cell.X + dX, cell.Y + dY, cell.Z + dZ);
                if (!_cells.TryGetValue(neighbor, out List<int>? bucket))
                {
                    continue;
                }

                foreach (int candidateIndex in bucket)
                {
                    CadVector3 difference = vertices[candidateIndex].Position - position;
                    double distance = Dot(difference, difference);
                    // Keeps the nearest candidate within tolerance. On equal distance, the first
                    // scanned candidate stays.
                    if (distance <= _toleranceSquared && distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestIndex = candidateIndex;
                    }
                }
            }

            index = bestIndex;
            return bestIndex >= 0;
        }

        /// <summary>
        /// The checked casts throw OverflowException for NaN coordinates or cell numbers beyond the
        /// long range.
        /// </summary>
        private WeldCellKey GetCell(CadVector3 position) => new(
            checked((long)Math.Floor(position.X / _tolerance)),
            checked((long)Math.Floor(position.Y / _tolerance)),
            checked((long)Math.Floor(position.Z / _tolerance)));
    }

    private readonly record struct WeldCellKey(long X, long Y, long Z)
    {
        public long X { get; init; } = X;

        public long Y { get; init; } = Y;

        public long Z { get; init; } = Z;
    }

    /// <summary>
    /// Grid over the open-boundary vertices, with its origin at their minimum corner. The cell size
    /// is the bounding-box diagonal divided by the cube root of the point count, at least 0.001.
    /// Example: 1000 points spanning a diagonal of 100 give cells of 10.
    /// </summary>
    private sealed class VertexSpatialIndex
    {
        private readonly CadVector3 _minimum;
        private readonly double _cellSize;
        private readonly Dictionary<CellKey, List<int>> _cells = new();

        public VertexSpatialIndex(
            IReadOnlyList<CadMeshVertex> vertices,
            IReadOnlyList<int> sourceIndices)
        {
            CadVector3[] positions = sourceIndices.Select(index => vertices[index].Position).ToArray();
            _minimum = new CadVector3(
                positions.Min(static position => position.X),
                positions.Min(static position => position.Y),
                positions.Min(static position => position.Z));
            CadVector3 maximum = new(
                positions.Max(static position => position.X),
                positions.Max(static position => position.Y),
                positions.Max(static position => position.Z));
            CadVector3 size = maximum - _minimum;
            double diagonal = Math.Sqrt(Dot(size, size));
            _cellSize = Math.Max(0.001d, diagonal / Math.Max(1d, Math.Cbrt(positions.Length)));

            for (int sourceOffset = 0; sourceOffset < sourceIndices.Count; sourceOffset++)
            {
                int sourceIndex = sourceIndices[sourceOffset];
                CellKey key = GetCell(vertices[sourceIndex].Position);
                if (!_cells.TryGetValue(key, out List<int>? bucket))
                {
                    bucket = [];
                    _cells[key] = bucket;
                }

                bucket.Add(sourceIndex);
            }
        }

        public HashSet<int> QuerySegment(CadVector3 start, CadVector3 end)
        {
            CadVector3 delta = end - start;
            double maximumDelta = Math.Max(
                Math.Abs(delta.X),
                Math.Max(Math.Abs(delta.Y), Math.Abs(delta.Z)));
            // Samples are spaced at most half a cell apart along the largest axis. With the 3×3×3
            // neighbourhood, this covers every cell the segment crosses plus a ring around it.
            // Example: maximumDelta 25 and cell size 10 give 5 intervals, sampled at amounts 0,
            // 0.2, …, 1.
            int samples = Math.Max(1, checked((int)Math.Ceiling(maximumDelta / (_cellSize * 0.5d))));
            HashSet<int> result = [];
            // Consecutive samples mostly share cells, so each cell is scanned only once per query.
            HashSet<CellKey> visitedCells = [];
            for (int sampleIndex = 0; sampleIndex <= samples; sampleIndex++)
            {
                double amount = sampleIndex / (double)samples;
                CadVector3 point = start + new CadVector3(
                    delta.X * amount,
                    delta.Y * amount,
                    delta.Z * amount);
                CadVector3 normalizedRelative = point - _minimum;
                CellKey center = new(
                    checked((int)Math.Floor(normalizedRelative.X / _cellSize)),
                    checked((int)Math.Floor(normalizedRelative.Y / _cellSize)),
                    checked((int)Math.Floor(normalizedRelative.Z / _cellSize)));
                for (int dX = -1; dX <= 1; dX++)
                for (int dY = -1; dY <= 1; dY++)
                for (int dZ = -1; dZ <= 1; dZ++)
                {
                    CellKey candidateCell = new(center.X + dX, center.Y + dY, center.Z + dZ);
                    if (!visitedCells.Add(candidateCell)
                        || !_cells.TryGetValue(candidateCell, out List<int>? bucket))
                    {
                        continue;
                    }

                    foreach (int vertexIndex in bucket)
                    {
                        result.Add(vertexIndex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Must use the same origin and cell size as the sampling in QuerySegment; otherwise
        /// queries would look in the wrong cells and miss vertices.
        /// </summary>
        private CellKey GetCell(CadVector3 position)
        {
            CadVector3 relative = position - _minimum;
            return new(
                checked((int)Math.Floor(relative.X / _cellSize)),
                checked((int)Math.Floor(relative.Y / _cellSize)),
                checked((int)Math.Floor(relative.Z / _cellSize)));
        }
    }

    private readonly record struct CellKey(int X, int Y, int Z)
    {
        public int X { get; init; } = X;

        public int Y { get; init; } = Y;

        public int Z { get; init; } = Z;
    }
}
