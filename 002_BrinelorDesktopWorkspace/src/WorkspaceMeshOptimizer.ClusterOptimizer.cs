/*
 * Averages mesh vertices that fall in the same cubic cell into one vertex, then rebuilds the
 * triangle list. The cell size comes from the allowed error, so no vertex moves further than that
 * limit. Vertices map to clusters, clusters give representative vertices, and triangles are
 * remapped to them, dropping collapsed or repeated ones. Only the representatives still referenced
 * are then kept. Output order follows first appearance in the source, so the same input always
 * yields the same mesh, and progress is reported at fixed percentages between stages.
 */
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

/// <summary>
/// 按体素簇对网格执行单次优化，并以确定性的顺序生成候选网格。
/// </summary>
internal static class WorkspaceMeshOptimizer
{
    /// <summary>异步生成网格优化候选，避免大模型优化阻塞界面。</summary>
    public static Task<(CadMeshData Mesh, double RelativeError)> OptimizeAsync(
        CadMeshData source,
        WorkspaceMeshOptimizationOptions options,
        IProgress<WorkspaceMeshOptimizationProgress>? progress,
        CancellationToken cancellationToken)
    {
        // These checks run on the caller's thread before Task.Run, because the method is not
        // async; bad arguments or an invalid source throw at once rather than faulting the
        // returned task.
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);

        options.Validate();
        source.Validate(CancellationToken.None);
        // Passing the token to Task.Run means an already-cancelled token yields a cancelled task
        // without running Optimize.
        return Task.Run(
            () => Optimize(source, options, progress, cancellationToken),
            cancellationToken);
    }

    /// <summary>合并同一体素内的顶点并删除重复或退化的三角面。</summary>
    private static (CadMeshData Mesh, double RelativeError) Optimize(
        CadMeshData source,
        WorkspaceMeshOptimizationOptions options,
        IProgress<WorkspaceMeshOptimizationProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new WorkspaceMeshOptimizationProgress(
            4,
            WorkspaceMeshOptimizationStage.ReadingSource));

        // 误差上限作为立方体体素对角线，因此体素边长需要除以 sqrt(3)。
        double clusterSize = options.MaximumErrorMillimeters / Math.Sqrt(3);
        // Clusters are indexed in first-seen order; clusterByKey finds a cell's index, and
        // oldToNew records each source vertex's cluster.
        var clusters = new List<ClusterAccumulator>();
        var clusterByKey = new Dictionary<ClusterKey, int>();
        int[] oldToNew = new int[source.Vertices.Length];

        for (int vertexIndex = 0; vertexIndex < source.Vertices.Length; vertexIndex++)
        {
            // The mask is true every 16384 vertices, including index 0. The long arithmetic keeps
            // 35 * index from overflowing int; halfway through, progress is 5 + 17 = 22.
            if ((vertexIndex & 0x3FFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new WorkspaceMeshOptimizationProgress(
                    5 + (int)(35L * vertexIndex / source.Vertices.Length),
                    WorkspaceMeshOptimizationStage.MergingVertices));
            }

            CadMeshVertex vertex = source.Vertices[vertexIndex];
            ClusterKey key = ClusterKey.Create(vertex.Position, clusterSize);
            if (!clusterByKey.TryGetValue(key, out int clusterIndex))
            {
                clusterIndex = clusters.Count;
                clusterByKey.Add(key, clusterIndex);
                clusters.Add(new ClusterAccumulator());
            }

            clusters[clusterIndex].Add(vertex);
            oldToNew[vertexIndex] = clusterIndex;
        }

        progress?.Report(new WorkspaceMeshOptimizationProgress(
            42,
            WorkspaceMeshOptimizationStage.CalculatingRepresentatives));
        // Each representative has the same index as its cluster, so oldToNew also indexes into
        // this array.
        CadMeshVertex[] representatives = clusters.Select(cluster => cluster.CreateVertex()).ToArray();

        // An average of points inside a cube stays inside it, so each distance should not exceed
        // the cell diagonal; this pass measures the real maximum that is returned to the caller.
        double maximumSquaredError = 0;
        for (int vertexIndex = 0; vertexIndex < source.Vertices.Length; vertexIndex++)
        {
            if ((vertexIndex & 0x3FFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            CadVector3 original = source.Vertices[vertexIndex].Position;
            CadVector3 representative = representatives[oldToNew[vertexIndex]].Position;
            double dx = original.X - representative.X;
            double dy = original.Y - representative.Y;
            double dz = original.Z - representative.Z;
            maximumSquaredError = Math.Max(
                maximumSquaredError,
                (dx * dx) + (dy * dy) + (dz * dz));
        }

        double actualError = Math.Sqrt(maximumSquaredError);
        // The small tolerance absorbs floating-point rounding in the division by sqrt(3) and in
        // the averages.
        if (actualError > options.MaximumErrorMillimeters + 0.0000001)
        {
            throw new InvalidOperationException("网格优化候选超过用户指定的最大几何误差，已拒绝该候选。");
        }

        progress?.Report(new WorkspaceMeshOptimizationProgress(
            62,
            WorkspaceMeshOptimizationStage.RemovingTriangles));
        var simplifiedIndices = new List<int>(source.TriangleIndices.Length);
        var retainedTriangles = new HashSet<TriangleKey>();
        // Each triangle is three consecutive entries in TriangleIndices.
        int triangleCount = source.TriangleIndices.Length / 3;
        for (int triangle = 0; triangle < triangleCount; triangle++)
        {
            // Cancellation and progress are checked every 8192 triangles, and progress moves from
            // 62 to 86.
            if ((triangle & 0x1FFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new WorkspaceMeshOptimizationProgress(
                    62 + (int)(25L * triangle / triangleCount),
                    WorkspaceMeshOptimizationStage.RemovingTriangles));
            }

            int offset = triangle * 3;
            int first = oldToNew[source.TriangleIndices[offset]];
            int second = oldToNew[source.TriangleIndices[offset + 1]];
            int third = oldToNew[source.TriangleIndices[offset + 2]];
            // Triangles are dropped when two corners landed in the same cluster, or when
            // CadTriangleGeometry.IsDegenerate rejects the merged positions.
            if (first == second || second == third || first == third
                || CadTriangleGeometry.IsDegenerate(
                    representatives[first].Position,
                    representatives[second].Position,
                    representatives[third].Position))
            {
                continue;
            }

            // The sorted key treats the same three clusters in any order as one triangle; only the
            // first occurrence is kept, with its own winding.
            TriangleKey key = TriangleKey.Create(first, second, third);
            if (retainedTriangles.Add(key))
            {
                simplifiedIndices.Add(first);
                simplifiedIndices.Add(second);
                simplifiedIndices.Add(third);
            }
        }

        // Fewer than three indices means no triangle survived.
        if (simplifiedIndices.Count < 3)
        {
            throw new InvalidOperationException("当前误差设置会移除全部有效三角面，请减小最大几何误差。");
        }

        progress?.Report(new WorkspaceMeshOptimizationProgress(
            90,
            WorkspaceMeshOptimizationStage.CompactingVertices));
        // Despite its name, newToOld maps a representative index to its compact index, with -1 for
        // one not yet seen. Indices 4, 2, 4 become 0, 1, 0, and representatives no triangle uses
        // are left out.
        int[] newToOld = Enumerable.Repeat(-1, representatives.Length).ToArray();
        var retainedVertices = new List<CadMeshVertex>();
        for (int index = 0; index < simplifiedIndices.Count; index++)
        {
            int oldRepresentative = simplifiedIndices[index];
            int compactIndex = newToOld[oldRepresentative];
            if (compactIndex < 0)
            {
                compactIndex = retainedVertices.Count;
                newToOld[oldRepresentative] = compactIndex;
                retainedVertices.Add(representatives[oldRepresentative]);
            }

            simplifiedIndices[index] = compactIndex;
        }

        var candidate = new CadMeshData(retainedVertices.ToArray(), simplifiedIndices.ToArray());
        // The finished candidate goes through the same validation as the source before it is
        // returned.
        candidate.Validate(CancellationToken.None);
        progress?.Report(new WorkspaceMeshOptimizationProgress(
            100,
            WorkspaceMeshOptimizationStage.CandidateReady));
        return (candidate, actualError);
    }

    /// <summary>位置和纹理坐标使用算数平均，法线累加后归一化；法线为零时退回到上向量以保证几何完整性。</summary>
    private sealed class ClusterAccumulator
    {
        /// <summary>
        /// Sums are kept in double and divided by _count only in CreateVertex. Each accumulator
        /// receives at least one vertex when its cluster is created, so _count is never zero there.
        /// </summary>
        private double _positionX;
        private double _positionY;
        private double _positionZ;
        private double _normalX;
        private double _normalY;
        private double _normalZ;
        private double _textureX;
        private double _textureY;
        private int _count;

        /// <summary>将参与合并的原始顶点属性累加到当前体素内。</summary>
        public void Add(CadMeshVertex vertex)
        {
            _positionX += vertex.Position.X;
            _positionY += vertex.Position.Y;
            _positionZ += vertex.Position.Z;
            _normalX += vertex.Normal.X;
            _normalY += vertex.Normal.Y;
            _normalZ += vertex.Normal.Z;
            _textureX += vertex.TextureCoordinate.X;
            _textureY += vertex.TextureCoordinate.Y;
            _count++;
        }

        /// <summary>计算合并后的代表顶点，并把平均法线重新归一化。</summary>
        public CadMeshVertex CreateVertex()
        {
            // Normals are summed without weights, so opposite normals cancel. For example, (0,0,1)
            // plus (0,0,-1) gives length 0, which falls back to (0,0,1).
            double normalLength = Math.Sqrt((_normalX * _normalX) + (_normalY * _normalY) + (_normalZ * _normalZ));
            CadVector3 normal = normalLength <= 1e-20
                ? new CadVector3(0, 0, 1)
                : new CadVector3(_normalX / normalLength, _normalY / normalLength, _normalZ / normalLength);
            return new CadMeshVertex(
                new CadVector3(_positionX / _count, _positionY / _count, _positionZ / _count),
                normal,
                new CadVector2(_textureX / _count, _textureY / _count));
        }
    }

    /// <summary>以误差对角线长度除以 sqrt(3) 所得的边长进行空间哈希分簇。</summary>
    private readonly record struct ClusterKey(long X, long Y, long Z)
    {
        /// <summary>将浮点坐标转换为确定性的体素整数坐标。</summary>
        public static ClusterKey Create(CadVector3 position, double cellSize) => new(
            checked((long)Math.Floor(position.X / cellSize)),
            checked((long)Math.Floor(position.Y / cellSize)),
            checked((long)Math.Floor(position.Z / cellSize)));
    }

    /// <summary>以排序后的顶点索引构成三角面键，用于删除重复三角面。</summary>
    private readonly record struct TriangleKey(int First, int Second, int Third)
    {
        /// <summary>创建不区分绕序的三角面键，同时保留确定性的顶点组合。</summary>
        public static TriangleKey Create(int first, int second, int third)
        {
            // Three compare-and-swap steps sort the values in ascending order. For (5,2,3): the
            // first swap gives (2,5,3), the second gives (2,3,5), and the last leaves it
            // unchanged.
            if (first > second)
            {
                (first, second) = (second, first);
            }

            if (second > third)
            {
                (second, third) = (third, second);
            }

            if (first > second)
            {
                (first, second) = (second, first);
            }

            return new TriangleKey(first, second, third);
        }
    }
}
