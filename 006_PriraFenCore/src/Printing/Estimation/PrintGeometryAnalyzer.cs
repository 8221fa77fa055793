/*
 * Transforms a triangle mesh by a matrix and, when its largest extent falls below a positive
 * minimum size, scales it up about the origin so that extent reaches that size. GetBounds and
 * GetDimensions stop at the scaled bounding box. Analyze goes further: it drops near-zero-area
 * faces, then derives volume, surface area and downward-facing area, and checks edge topology.
 * Topology works by snapping vertices to a grid, counting how many faces share each undirected
 * edge, and merging edge-sharing faces in a union-find to count connected components. Every
 * per-triangle loop checks the cancellation token.
 */
using System.Numerics;

namespace PriraFen.Core.Printing.Estimation;

internal static class PrintGeometryAnalyzer
{
    /// <summary>
    /// Above this many retained triangles, Analyze skips edge topology, so closedness stays null
    /// and one component is assumed.
    /// </summary>
    private const int TopologyTriangleLimit = 50_000;

    public static Vector3 GetDimensions(
        IReadOnlyList<Triangle3> sourceTriangles,
        float[][] meshMatrix,
        float minSize,
        CancellationToken cancellationToken)
    {
        // The bounds are already scaled, so the size comes out scaled too.
        var bounds = GetBounds(sourceTriangles, meshMatrix, minSize, cancellationToken);
        return bounds.Maximum - bounds.Minimum;
    }

    public static (Vector3 Minimum, Vector3 Maximum) GetBounds(
        IReadOnlyList<Triangle3> sourceTriangles,
        float[][] meshMatrix,
        float minSize,
        CancellationToken cancellationToken)
    {
        if (sourceTriangles.Count == 0) throw new PrintEstimateException("模型不包含三角形。");
        var transform = MeshMatrixConverter.FromNetworkRows(meshMatrix);
        if (minSize < 0 || !float.IsFinite(minSize))
            throw new PrintEstimateException("minSize 必须是有限非负数。");

        // Starting at +∞/−∞ lets the first vertex set both corners, and Include widens each axis
        // independently.
        var minimum = new Vector3(float.PositiveInfinity);
        var maximum = new Vector3(float.NegativeInfinity);
        foreach (var triangle in sourceTriangles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Include(ref minimum, ref maximum, Vector3.Transform(triangle.A, transform));
            Include(ref minimum, ref maximum, Vector3.Transform(triangle.B, transform));
            Include(ref minimum, ref maximum, Vector3.Transform(triangle.C, transform));
        }

        var bounds = maximum - minimum;
        var originalMaxSize = MathF.Max(bounds.X, MathF.Max(bounds.Y, bounds.Z));
        // This rejects a zero extent, where all vertices coincide, and a non-finite one, such as
        // one from infinite coordinates.
        if (originalMaxSize <= 0 || !float.IsFinite(originalMaxSize))
            throw new PrintEstimateException("模型尺寸为 0，所有三角面均为退化面。");
        // Scaling only enlarges. For example, a largest extent of 2 with minSize 10 gives scale 5,
        // while an extent of 12 or a minSize of 0 gives 1. Because scale is positive, multiplying
        // both corners keeps the minimum below the maximum.
        var scale = minSize > 0 && originalMaxSize < minSize ? minSize / originalMaxSize : 1f;
        return (minimum * scale, maximum * scale);
    }

    public static MeshGeometry Analyze(
        IReadOnlyList<Triangle3> sourceTriangles,
        PrintEstimateSettings settings,
        CancellationToken cancellationToken)
    {
        if (sourceTriangles.Count == 0) throw new PrintEstimateException("模型不包含三角形。");
        var transform = MeshMatrixConverter.FromNetworkRows(settings.MeshMatrix);
        if (settings.MinSize < 0 || !float.IsFinite(settings.MinSize))
            throw new PrintEstimateException("minSize 必须是有限非负数。");

        // Transformed faces are kept so the second pass can scale and filter them without
        // transforming again.
        var transformed = new List<Triangle3>(sourceTriangles.Count);
        var originalMinimum = new Vector3(float.PositiveInfinity);
        var originalMaximum = new Vector3(float.NegativeInfinity);
        foreach (var triangle in sourceTriangles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = new Triangle3(
                Vector3.Transform(triangle.A, transform),
                Vector3.Transform(triangle.B, transform),
                Vector3.Transform(triangle.C, transform));
            transformed.Add(current);
            Include(ref originalMinimum, ref originalMaximum, current.A);
            Include(ref originalMinimum, ref originalMaximum, current.B);
            Include(ref originalMinimum, ref originalMaximum, current.C);
        }

        var originalBounds = originalMaximum - originalMinimum;
        var originalMaxSize = MathF.Max(originalBounds.X, MathF.Max(originalBounds.Y, originalBounds.Z));
        if (originalMaxSize <= 0 || !float.IsFinite(originalMaxSize))
        {
            throw new PrintEstimateException("模型尺寸为 0，所有三角面均为退化面。");
        }

        var minimumScale = settings.MinSize > 0 && originalMaxSize < settings.MinSize
            ? settings.MinSize / originalMaxSize
            : 1f;
        var minimum = new Vector3(float.PositiveInfinity);
        var maximum = new Vector3(float.NegativeInfinity);
        var scaledMaxSize = originalMaxSize * minimumScale;
        // The cross-product length below is twice the face area, and it is compared against this
        // threshold directly. The threshold grows with the square of model size: a scaled size of
        // 100 gives 1e-10, and the 1e-18 floor covers tiny models.
        var degenerateAreaThreshold = Math.Max(scaledMaxSize * scaledMaxSize * 1e-14, 1e-18);
        var retained = new List<Triangle3>(transformed.Count);
        var ignored = 0;
        foreach (var source in transformed)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An exact comparison is sound because minimumScale is assigned the literal 1f when no
            // scaling applies. This branch avoids rebuilding each face.
            var current = minimumScale == 1f
                ? source
                : new Triangle3(source.A * minimumScale, source.B * minimumScale, source.C * minimumScale);
            var area = Vector3.Cross(current.B - current.A, current.C - current.A).Length();
            if (area <= degenerateAreaThreshold)
            {
                ignored++;
                continue;
            }

            retained.Add(current);
            Include(ref minimum, ref maximum, current.A);
            Include(ref minimum, ref maximum, current.B);
            Include(ref minimum, ref maximum, current.C);
        }
        // The bounds check above can pass while every face still falls under the area threshold.
        if (retained.Count == 0) throw new PrintEstimateException("模型的所有三角形均为退化面。");

        // Volume is the sum of signed tetrahedra from a fixed origin to each face, where Dot(a,
        // Cross(b, c)) / 6 is one tetrahedron. Using a mesh vertex as origin keeps the vectors
        // short and limits float error. For a closed mesh the sum does not depend on the origin.
        var volumeOrigin = retained[0].A;
        var signedVolume = 0.0;
        foreach (var triangle in retained)
        {
            var a = triangle.A - volumeOrigin;
            var b = triangle.B - volumeOrigin;
            var c = triangle.C - volumeOrigin;
            signedVolume += Vector3.Dot(a, Vector3.Cross(b, c)) / 6.0;
        }
        // A negative total means the faces wind inward. Swapping B and C flips every normal, so
        // the normalZ tests below see outward-facing normals.
        if (signedVolume < 0)
        {
            for (var index = 0; index < retained.Count; index++)
            {
                var triangle = retained[index];
                retained[index] = new Triangle3(triangle.A, triangle.C, triangle.B);
            }
            signedVolume = -signedVolume;
        }

        var extent = maximum - minimum;
        var positionTolerance = Math.Max(scaledMaxSize * 1e-6f, 1e-7f);
        var modelArea = 0.0;
        var bottomArea = 0.0;
        foreach (var triangle in retained)
        {
            var doubleArea = Vector3.Cross(triangle.B - triangle.A, triangle.C - triangle.A);
            var area = (double)doubleArea.Length();
            var halfArea = area * 0.5;
            modelArea += halfArea;
            // normalZ is the Z part of the unit normal, for example −1 for a face pointing
            // straight down. The guard avoids dividing by a zero length.
            var normalZ = area <= 1e-18 ? 0.0 : doubleArea.Z / area;
            // A face counts as bottom when all three vertices lie within tolerance of the lowest
            // Z, meaning it rests on the lowest plane.
            var isBottom = MathF.Max(triangle.A.Z, MathF.Max(triangle.B.Z, triangle.C.Z)) <= minimum.Z + positionTolerance;
            // This accumulates the horizontal projection of faces whose normal is within 60° of
            // straight down, excluding bottom faces. For example, a face of area 4 with normalZ
            // −0.8 adds 3.2.
            if (normalZ < -0.5 && !isBottom) bottomArea += halfArea * Math.Abs(normalZ);
        }

        var warnings = new List<string>();
        if (ignored > 0) warnings.Add($"已在内存中忽略 {ignored} 个退化三角面。");

        bool? topologyClosed = null;
        var connectedComponents = 0;
        if (retained.Count <= TopologyTriangleLimit)
        {
            // The grid size is one millionth of the retained extent, with a floor of 1e-7.
            var tolerance = Math.Max(
                MathF.Max(extent.X, MathF.Max(extent.Y, extent.Z)) * 1e-6f,
                1e-7f);
            (topologyClosed, connectedComponents) = AnalyzeTopology(retained, tolerance, cancellationToken);
            if (topologyClosed == false) warnings.Add("模型网格非封闭；若截面仍有效，将降低估算可信度。");
        }
        else
        {
            // This component count is assumed, not measured.
            connectedComponents = 1;
            warnings.Add(
                $"三角面超过 {TopologyTriangleLimit}，跳过完整边拓扑；封闭性按采样轮廓近似。");
        }

        return new MeshGeometry(
            retained,
            minimum,
            maximum,
            extent,
            modelArea,
            Math.Abs(signedVolume),
            bottomArea,
            topologyClosed,
            connectedComponents,
            ignored,
            warnings);
    }

    /// <summary>
    /// Closed means every distinct edge is used by exactly two faces. An edge on one face (a
    /// boundary) or on three or more faces makes it false. Winding is not compared, because edge
    /// keys are undirected.
    /// </summary>
    private static (bool Closed, int ConnectedComponents) AnalyzeTopology(
        IReadOnlyList<Triangle3> triangles,
        float tolerance,
        CancellationToken cancellationToken)
    {
        var edges = new Dictionary<EdgeKey, EdgeState>(triangles.Count * 2);
        var disjoint = new DisjointSet(triangles.Count);
        for (var index = 0; index < triangles.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var triangle = triangles[index];
            // Vertices rounding to the same grid cell share a key, so slightly mismatched
            // coordinates still join. Points straddling a cell boundary can still split.
            var a = Quantize(triangle.A, tolerance);
            var b = Quantize(triangle.B, tolerance);
            var c = Quantize(triangle.C, tolerance);
            AddEdge(edges, new EdgeKey(a, b), index, disjoint);
            AddEdge(edges, new EdgeKey(b, c), index, disjoint);
            AddEdge(edges, new EdgeKey(c, a), index, disjoint);
        }

        var closed = edges.Values.All(value => value.Count == 2);
        // The component count is the number of distinct roots across all faces.
        var components = Enumerable.Range(0, triangles.Count)
            .Select(disjoint.Find)
            .Distinct()
            .Count();
        return (closed, components);
    }

    private static void AddEdge(
        Dictionary<EdgeKey, EdgeState> edges,
        EdgeKey edge,
        int faceIndex,
        DisjointSet disjointSet)
    {
        // Each later face sharing an edge is unioned with the edge's first face, so all of them
        // end up in one set.
        if (edges.TryGetValue(edge, out var state))
        {
            disjointSet.Union(state.FirstFace, faceIndex);
            // The dictionary stores a copy of the struct, so the incremented state must be written
            // back.
            edges[edge] = state with { Count = state.Count + 1 };
        }
        else edges[edge] = new EdgeState(1, faceIndex);
    }

    /// <summary>
    /// Quantize divides by the tolerance and rounds to the nearest integer. For example, with
    /// tolerance 1e-4, x = 0.12346 becomes 1234.6 and then 1235.
    /// </summary>
    private static VertexKey Quantize(Vector3 value, float tolerance)
    {
        return new VertexKey(
            (long)Math.Round(value.X / tolerance),
            (long)Math.Round(value.Y / tolerance),
            (long)Math.Round(value.Z / tolerance));
    }

    private static void Include(ref Vector3 minimum, ref Vector3 maximum, Vector3 value)
    {
        minimum = Vector3.Min(minimum, value);
        maximum = Vector3.Max(maximum, value);
    }

    /// <summary>
    /// The comparison is lexicographic on X, then Y, then Z, and serves only to order edge
    /// endpoints.
    /// </summary>
    private readonly record struct VertexKey(long X, long Y, long Z) : IComparable<VertexKey>
    {
        public int CompareTo(VertexKey other)
        {
            var compare = X.CompareTo(other.X);
            if (compare != 0) return compare;
            compare = Y.CompareTo(other.Y);
            return compare != 0 ? compare : Z.CompareTo(other.Z);
        }
    }

    private readonly record struct EdgeKey
    {
        public EdgeKey(VertexKey left, VertexKey right)
        {
            // Ordering the endpoints makes (a, b) and (b, a) the same key. That lets two faces
            // traversing an edge in opposite directions match.
            if (left.CompareTo(right) <= 0)
            {
                A = left;
                B = right;
            }
            else
            {
                A = right;
                B = left;
            }
        }

        public VertexKey A { get; }

        public VertexKey B { get; }
    }

    /// <summary>
    /// Count is the number of faces using the edge, and FirstFace is the index of the first of
    /// them.
    /// </summary>
    private readonly record struct EdgeState(int Count, int FirstFace);

    private sealed class DisjointSet
    {
        private readonly int[] parents;

        public DisjointSet(int count)
        {
            // Each face starts as its own root.
            parents = Enumerable.Range(0, count).ToArray();
        }

        public int Find(int value)
        {
            while (parents[value] != value)
            {
                // Path halving points each visited node at its grandparent, which shortens later
                // finds.
                parents[value] = parents[parents[value]];
                value = parents[value];
            }

            return value;
        }

        public void Union(int left, int right)
        {
            var leftRoot = Find(left);
            var rightRoot = Find(right);
            // No rank is kept, so the right root is always attached under the left root.
            if (leftRoot != rightRoot) parents[rightRoot] = leftRoot;
        }
    }
}
