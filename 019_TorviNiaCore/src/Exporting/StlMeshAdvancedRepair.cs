/*
 * Builds topology reports for triangle meshes and repairs them in three ways: it merges vertices
 * that share a position, closes small flat convex boundary loops with triangle fans, and makes
 * winding consistent. Every public entry first runs NormalizeTopology, because the edge matching
 * in AnalyzeNormalized, BuildEdges and the fill and orient passes relies on touching triangles
 * sharing indices. Repair runs StlMeshRepair.Repair and normalization, takes a before report,
 * optionally fills holes, optionally orients components (repeating repair and normalization after
 * each), then calls CadMeshNormalBuilder.Rebuild and takes an after report. Progress uses one
 * scale: indexing covers 0–30, edge work 30–88, volume 88–99 and completion 100.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Exporting;

/// <summary>
/// 对已解析的 STL 生成拓扑诊断，并对小型平面凸边界孔执行补面。
/// </summary>
public static class StlMeshAdvancedRepair
{
    /// <summary>
    /// Caps the walk in TryCreateBoundaryLoop and the loop length accepted for a cap; longer
    /// boundary loops stay open.
    /// </summary>
    private const int MaximumBoundaryLoopVertices = 512;
    /// <summary>
    /// FillPlanarConvexHoles stops after this many caps in one call, even when boundary edges
    /// remain.
    /// </summary>
    private const int MaximumFilledHoles = 64;

    /// <summary>
    /// 先修复并统一顶点，再分析 STL 的拓扑。
    /// </summary>
    public static StlMeshTopologyReport Analyze(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // Unlike AnalyzeReadOnly, this runs StlMeshRepair.Repair first, so the report describes
        // the repaired mesh rather than the input as given, and it reports no progress.
        return AnalyzeNormalized(NormalizeTopology(StlMeshRepair.Repair(mesh)));
    }

    /// <summary>
    /// 以不修改原网格的方式做拓扑分析。
    /// </summary>
    public static StlMeshTopologyReport AnalyzeReadOnly(
        CadMeshData mesh,
        IProgress<StlMeshTopologyProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        cancellationToken.ThrowIfCancellationRequested();
        // Validation comes before NormalizeTopology, which indexes oldToCanonical directly with
        // each triangle index.
        mesh.Validate(cancellationToken);
        // NormalizeTopology only reads mesh and builds new vertex and index arrays, so the
        // analysis runs on that copy; the shared progress sink sees 0–30 here and 30–100 in
        // AnalyzeNormalized.
        var normalizedForInspection = NormalizeTopology(mesh, progress, cancellationToken);
        return AnalyzeNormalized(normalizedForInspection, progress, cancellationToken);
    }

    /// <summary>
    /// 执行统一去重、自动小孔补面、受支持连通体方向修复和最终拓扑快照。
    /// </summary>
    public static StlMeshAdvancedRepairResult Repair(
        CadMeshData mesh,
        StlMeshAdvancedRepairOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // A null options value means both switches are on and the hole limit is 10 mm.
        options ??= new StlMeshAdvancedRepairOptions(true, 10d, true);
        // NaN and infinities fail IsFinite first; finite values must lie in 0.1–1000, so 0.05 or
        // 1500 both throw before any work starts.
        if (!double.IsFinite(options.MaximumHoleDiameter)
            || options.MaximumHoleDiameter is < 0.1 or > 1000d)
            throw new ArgumentOutOfRangeException(nameof(options), "自动填孔最大直径必须位于 0.1–1000 mm。");
        cancellationToken.ThrowIfCancellationRequested();

        // The before report and every later pass work on merged positions; without this step,
        // edges shared by touching triangles would carry different indices and count as boundary
        // edges.
        var current = NormalizeTopology(StlMeshRepair.Repair(mesh, cancellationToken), cancellationToken: cancellationToken);
        var before = AnalyzeNormalized(current, cancellationToken: cancellationToken);
        var filledHoles = 0;
        // Filling is skipped when the before report finds no edge used by only one triangle, since
        // there would be no loop to trace.
        if (options.FillPlanarHoles && before.BoundaryEdgeCount > 0)
        {
            (current, filledHoles) = FillPlanarConvexHoles(
                current,
                options.MaximumHoleDiameter,
                cancellationToken);
            // Repair and normalization run again on the capped mesh, so the orientation pass and
            // the after report start from the same kind of input as the before report.
            current = NormalizeTopology(StlMeshRepair.Repair(current, cancellationToken), cancellationToken: cancellationToken);
        }

        var orientedComponents = 0;
        if (options.OrientClosedComponents)
        {
            (current, orientedComponents) = OrientComponents(current, cancellationToken);
            current = NormalizeTopology(StlMeshRepair.Repair(current, cancellationToken), cancellationToken: cancellationToken);
        }

        // The rebuilt mesh is what gets returned, but the after report is taken on a normalized
        // copy of it, so its vertex count can differ from the returned mesh when Rebuild's output
        // repeats positions.
        current = CadMeshNormalBuilder.Rebuild(
            current,
            30d,
            cancellationToken);
        var after = AnalyzeNormalized(
            NormalizeTopology(current, cancellationToken: cancellationToken),
            cancellationToken: cancellationToken);
        // filledHoles counts the caps added, and orientedComponents holds the number of triangles
        // that OrientComponents reports as reversed.
        return new StlMeshAdvancedRepairResult(
            current,
            before,
            after,
            filledHoles,
            orientedComponents);
    }


    /// <summary>
    /// Collapses vertices whose positions are equal as dictionary keys into one index, keeping the
    /// first vertex's full data, and rewrites the triangle indices to match. For vertices [A, B,
    /// A2], where A2 sits at A's position, canonical becomes [A, B] and oldToCanonical becomes [0,
    /// 1, 0], so triangle (2, 1, 0) becomes (0, 1, 0). Only exact key equality merges; nearly equal
    /// positions stay separate.
    /// </summary>
    private static CadMeshData NormalizeTopology(
        CadMeshData mesh,
        IProgress<StlMeshTopologyProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var canonical = new List<CadMeshVertex>();
        var positionToIndex = new Dictionary<CadVector3, int>();
        var oldToCanonical = new int[mesh.Vertices.Length];
        var vertexInterval = CalculateReportInterval(mesh.Vertices.Length);
        ReportProgress(progress, StlMeshTopologyAnalysisStage.PreparingVertexIndex, 0, 0, mesh.Vertices.Length);
        for (var index = 0; index < mesh.Vertices.Length; index++)
        {
            // Progress here spans 0–20, scaled by vertices done; Checkpoint also checks for
            // cancellation at each reporting step.
            Checkpoint(
                progress,
                index,
                vertexInterval,
                StlMeshTopologyAnalysisStage.PreparingVertexIndex,
                0,
                20,
                mesh.Vertices.Length,
                cancellationToken);
            var vertex = mesh.Vertices[index];
            if (!positionToIndex.TryGetValue(vertex.Position, out var canonicalIndex))
            {
                canonicalIndex = canonical.Count;
                canonical.Add(vertex);
                positionToIndex[vertex.Position] = canonicalIndex;
            }
            oldToCanonical[index] = canonicalIndex;
        }

        var indices = new int[mesh.TriangleIndices.Length];
        var triangleInterval = CalculateReportInterval(indices.Length);
        for (var index = 0; index < indices.Length; index++)
        {
            Checkpoint(
                progress,
                index,
                triangleInterval,
                StlMeshTopologyAnalysisStage.PreparingVertexIndex,
                20,
                30,
                indices.Length,
                cancellationToken);
            // Triangle order and count stay the same; only the vertex that each index points at
            // changes, to its canonical one.
            indices[index] = oldToCanonical[mesh.TriangleIndices[index]];
        }

        cancellationToken.ThrowIfCancellationRequested();
        ReportProgress(progress, StlMeshTopologyAnalysisStage.PreparingVertexIndex, 30, indices.Length, indices.Length);
        // Limits is copied from the source, so Validate runs against the same Limits as the input.
        var normalized = new CadMeshData(canonical.ToArray(), indices)
        {
            Limits = mesh.Limits
        };
        normalized.Validate(cancellationToken);
        return normalized;
    }

    /// <summary>
    /// Counts boundary, non-manifold and inconsistently wound edges, connected pieces and the
    /// signed volume, using one pass over triangles and one over distinct edges. It assumes shared
    /// corners already share indices, which NormalizeTopology provides; otherwise every edge would
    /// count once and appear as a boundary.
    /// </summary>
    private static StlMeshTopologyReport AnalyzeNormalized(
        CadMeshData mesh,
        IProgress<StlMeshTopologyProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var triangleCount = mesh.TriangleIndices.Length / 3;
        // Triangles joined through any shared edge, including edges used three or more times, fall
        // into one component; a triangle that shares no edge stays its own component.
        var components = new TriangleDisjointSet(triangleCount);
        var edges = new Dictionary<EdgeKey, EdgeAnalysis>();
        var edgeInterval = CalculateReportInterval(triangleCount);
        ReportProgress(progress, StlMeshTopologyAnalysisStage.AnalyzingTriangleEdges, 30, 0, triangleCount);

        for (var triangle = 0; triangle < triangleCount; triangle++)
        {
            Checkpoint(
                progress,
                triangle,
                edgeInterval,
                StlMeshTopologyAnalysisStage.AnalyzingTriangleEdges,
                30,
                75,
                triangleCount,
                cancellationToken);
            var offset = triangle * 3;
            AddUndirectedEdge(mesh.TriangleIndices[offset], mesh.TriangleIndices[offset + 1]);
            AddUndirectedEdge(mesh.TriangleIndices[offset + 1], mesh.TriangleIndices[offset + 2]);
            AddUndirectedEdge(mesh.TriangleIndices[offset + 2], mesh.TriangleIndices[offset]);

            // The first use of an edge stores its direction in the First fields and the second use
            // in the Second fields; later uses only raise Count.
            void AddUndirectedEdge(int start, int end)
            {
                var key = EdgeKey.Create(start, end);
                if (!edges.TryGetValue(key, out var edge))
                {
                    edges[key] = new EdgeAnalysis(1, triangle, start, end, 0, 0);
                    return;
                }

                // Each later user is merged with the first triangle recorded on the edge, which
                // puts every user of the edge in one set.
                components.Union(edge.FirstTriangle, triangle);
                edges[key] = edge.Count == 1
                    ? edge with { Count = 2, SecondStart = start, SecondEnd = end }
                    : edge with { Count = edge.Count + 1 };
            }
        }

        var boundaryEdges = 0;
        var nonManifoldEdges = 0;
        var inconsistentEdges = 0;
        var edgeEvaluationInterval = CalculateReportInterval(edges.Count);
        var checkedEdges = 0;
        ReportProgress(progress, StlMeshTopologyAnalysisStage.SummarizingTopology, 75, 0, edges.Count);
        foreach (var pair in edges.Values)
        {
            Checkpoint(
                progress,
                checkedEdges,
                edgeEvaluationInterval,
                StlMeshTopologyAnalysisStage.SummarizingTopology,
                75,
                88,
                edges.Count,
                cancellationToken);
            // Count 2 with opposite directions is the consistent manifold case; it matches no
            // branch and adds to no counter.
            switch (pair.Count)
            {
                case 1:
                    boundaryEdges++;
                    break;
                case > 2:
                    nonManifoldEdges++;
                    break;
                // Two triangles that walk a shared edge the same way, for example both from 4 to
                // 7, have opposite winding across it; a consistently wound pair walks 4→7 and 7→4.
                case 2 when pair.FirstStart == pair.SecondStart
                    && pair.FirstEnd == pair.SecondEnd:
                    inconsistentEdges++;
                    break;
            }
            checkedEdges++;
        }

        // Passing null for triangles sums every triangle; for a closed mesh the sign follows the
        // winding, and on an open mesh the sum still runs but depends on where the origin lies.
        var volume = CalculateSignedVolume(
            mesh,
            triangles: null,
            progress: progress,
            progressStart: 88,
            progressEnd: 99,
            cancellationToken: cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Completion is reported at 100 after the volume stage ends at 99.
        ReportProgress(progress, StlMeshTopologyAnalysisStage.Completed, 100, triangleCount, triangleCount);
        return new StlMeshTopologyReport(
            mesh.Vertices.Length,
            triangleCount,
            boundaryEdges,
            nonManifoldEdges,
            inconsistentEdges,
            components.ComponentCount,
            volume);
    }

    /// <summary>
    /// Traces closed loops of boundary edges and closes each loop that passes TryCreateBoundaryLoop
    /// and TryCreatePlanarConvexCap with a fan of triangles around a new centroid vertex. Loops
    /// that fail any test are left open. The vertex and index arrays are copied into lists, so the
    /// source mesh's arrays are not changed.
    /// </summary>
    private static (CadMeshData Mesh, int FilledHoles) FillPlanarConvexHoles(
        CadMeshData mesh,
        double maximumDiameter,
        CancellationToken cancellationToken = default)
    {
        // Keeps only edges used by exactly one triangle and stores that single directed use, so
        // the cap can later wind opposite to it.
        var undirected = BuildEdges(mesh, cancellationToken).Where(static entry => entry.Value.Count == 1)
            .ToDictionary(static entry => entry.Key, static entry => entry.Value[0]);
        // Boundary adjacency: each vertex lists the other ends of its boundary edges, so a vertex
        // on exactly one simple hole has two entries.
        var neighbors = new Dictionary<int, List<int>>();
        foreach (var edge in undirected.Keys)
        {
            AddNeighbor(edge.First, edge.Second);
            AddNeighbor(edge.Second, edge.First);
        }
        void AddNeighbor(int vertex, int neighbor)
        {
            if (!neighbors.TryGetValue(vertex, out var values))
            {
                values = [];
                neighbors[vertex] = values;
            }
            values.Add(neighbor);
        }

        // An edge leaves this set once it is traced, whether its loop succeeds or not, so the
        // outer loop always shrinks the set and ends.
        var remaining = undirected.Keys.ToHashSet();
        var vertices = mesh.Vertices.ToList();
        var indices = mesh.TriangleIndices.ToList();
        var filledHoles = 0;
        while (remaining.Count > 0 && filledHoles < MaximumFilledHoles)
        {
            // HashSet order is unspecified, so the loop tried first, and which 64 loops get filled
            // when there are more, depends on hashing.
            var seed = remaining.First();
            // The length check also rejects a loop that tracing returned, because
            // TryCreateBoundaryLoop can return one vertex more than MaximumBoundaryLoopVertices.
            if (!TryCreateBoundaryLoop(seed, neighbors, remaining, out var loop)
                || loop.Length is < 3 or > MaximumBoundaryLoopVertices
                || !TryCreatePlanarConvexCap(mesh, loop, maximumDiameter, out var centroid))
            {
                // 不删除未知边界环的顶点或面，让调用方继续看到开放边并人工处理。
                remaining.Remove(seed);
                continue;
            }

            var centroidIndex = vertices.Count;
            // The centroid vertex gets a zero normal and a default third field; it is appended
            // after all existing vertices, so its index equals the old vertex count.
            vertices.Add(new CadMeshVertex(centroid, CadVector3.Zero, default));
            var sourceEdge = undirected[EdgeKey.Create(loop[0], loop[1])];
            // The loop's direction comes from where tracing started, not from the surrounding
            // winding, so the stored direction of the first boundary edge decides which way the
            // whole fan turns.
            var sourceMatchesCap = sourceEdge.Start == loop[0] && sourceEdge.End == loop[1];
            for (var index = 0; index < loop.Length; index++)
            {
                var start = loop[index];
                var end = loop[(index + 1) % loop.Length];
                // 补面的边方向与原有边界边的方向相反。
                if (sourceMatchesCap)
                {
                    // Example: the surface triangle walks edge 3→8 and the loop runs 3, 8, …; the
                    // cap triangle is (centroid, 8, 3), which walks 8→3, so the edge becomes a
                    // consistent manifold pair.
                    indices.Add(centroidIndex);
                    indices.Add(end);
                    indices.Add(start);
                }
                else
                {
                    // Here the surface walks loop[1]→loop[0], so keeping the loop order already
                    // gives the opposite direction.
                    indices.Add(centroidIndex);
                    indices.Add(start);
                    indices.Add(end);
                }
            }
            filledHoles++;
        }

        var filled = new CadMeshData(vertices.ToArray(), indices.ToArray())
        {
            Limits = mesh.Limits
        };
        filled.Validate(cancellationToken);
        return (filled, filledHoles);
    }

    /// <summary>
    /// Walks the boundary graph from seed.Second, away from seed.First, until it returns to
    /// seed.First, collecting vertices in walk order. It fails when a vertex lacks exactly two
    /// distinct boundary neighbours, when a step needs an edge that is no longer in remaining, or
    /// when the guard runs out; edges removed before a failure stay removed.
    /// </summary>
    private static bool TryCreateBoundaryLoop(
        EdgeKey seed,
        IReadOnlyDictionary<int, List<int>> neighbors,
        ISet<EdgeKey> remaining,
        out int[] loop)
    {
        var vertices = new List<int> { seed.First };
        var previous = seed.First;
        var current = seed.Second;
        remaining.Remove(seed);
        for (var guard = 0; guard < MaximumBoundaryLoopVertices; guard++)
        {
            vertices.Add(current);
            // A vertex where two holes touch has four boundary neighbours, and the walk ends there
            // because the next step would be ambiguous.
            if (!neighbors.TryGetValue(current, out var currentNeighbors)
                || currentNeighbors.Distinct().Count() != 2)
            {
                loop = [];
                return false;
            }
            // With two distinct neighbours, the one that is not previous is the way forward.
            var next = currentNeighbors.First(vertex => vertex != previous);
            // Reaching seed.First closes the loop, and at least three vertices are needed to
            // accept it.
            if (next == vertices[0])
            {
                loop = [.. vertices];
                return loop.Length >= 3;
            }
            var nextEdge = EdgeKey.Create(current, next);
            // If the edge cannot be removed, an earlier trace already consumed it, so this loop
            // cannot be completed.
            if (!remaining.Remove(nextEdge))
            {
                loop = [];
                return false;
            }
            previous = current;
            current = next;
        }
        loop = [];
        return false;
    }

    /// <summary>
    /// Accepts a loop only when it is small, non-degenerate, flat and convex, and returns the
    /// average of its vertices as the fan centre. For the square (0,0,0), (1,0,0), (1,1,0),
    /// (0,1,0): the diameter is √2≈1.414, the Newell normal (0,0,2) normalizes to (0,0,1), the
    /// tolerance is 1.414e-4, every point lies on the plane, the projection is onto XY, and every
    /// turn cross product is 1. It succeeds with centroid (0.5, 0.5, 0).
    /// </summary>
    private static bool TryCreatePlanarConvexCap(
        CadMeshData mesh,
        IReadOnlyList<int> loop,
        double maximumDiameter,
        out CadVector3 centroid)
    {
        var points = loop.Select(index => mesh.Vertices[index].Position).ToArray();
        centroid = new CadVector3(
            points.Average(static point => point.X),
            points.Average(static point => point.Y),
            points.Average(static point => point.Z));
        // The diameter is the largest distance between any two loop points, found by an O(n²) scan
        // bounded by the loop limit.
        var diameter = 0d;
        for (var first = 0; first < points.Length; first++)
            for (var second = first + 1; second < points.Length; second++)
                diameter = Math.Max(diameter, Length(points[second] - points[first]));
        // Loops wider than the limit, or collapsed to about a point, are refused.
        if (diameter > maximumDiameter || diameter <= 1e-6) return false;

        // The Newell sum's length is twice the loop's area in its plane, so a near-zero length
        // means there is no area to cap.
        var normal = CalculateNewellNormal(points);
        var normalLength = Length(normal);
        if (normalLength <= 1e-6) return false;
        normal = new CadVector3(normal.X / normalLength, normal.Y / normalLength, normal.Z / normalLength);
        // The flatness tolerance scales with size: a 10 mm loop may deviate 0.001 from the plane,
        // and below a diameter of 0.1 the floor of 1e-5 applies.
        var planarityTolerance = Math.Max(1e-5, diameter * 0.0001);
        var capCenter = centroid;
        if (points.Any(point => Math.Abs(Dot(point - capCenter, normal)) > planarityTolerance)) return false;
        // Dropping the normal's largest component projects the loop onto the coordinate plane it
        // is least tilted from, which keeps the 2D shape from collapsing.
        var droppedAxis = LargestAbsoluteAxis(normal);
        double? expectedSign = null;
        // Each step checks the turn at b between three consecutive points; all non-collinear turns
        // must share one sign, so a concave or self-crossing loop fails.
        for (var index = 0; index < points.Length; index++)
        {
            var a = Project(points[index], droppedAxis);
            var b = Project(points[(index + 1) % points.Length], droppedAxis);
            var c = Project(points[(index + 2) % points.Length], droppedAxis);
            var cross = (b.First - a.First) * (c.Second - b.Second) - (b.Second - a.Second) * (c.First - b.First);
            // Collinear triples are skipped, so extra points along a straight side do not break
            // the convexity test.
            if (Math.Abs(cross) <= 1e-9) continue;
            expectedSign ??= Math.Sign(cross);
            if (Math.Sign(cross) != expectedSign.Value) return false;
        }
        // If every turn was collinear, no sign was recorded and the loop is rejected.
        return expectedSign.HasValue;
    }

    /// <summary>
    /// Makes winding agree across shared edges with a breadth-first walk over each connected piece,
    /// then reverses closed pieces whose signed volume is negative. Only edges used by exactly two
    /// triangles link triangles, so boundary and non-manifold edges add no orientation constraint.
    /// </summary>
    private static (CadMeshData Mesh, int OrientedComponents) OrientComponents(
        CadMeshData mesh,
        CancellationToken cancellationToken = default)
    {
        var triangleCount = mesh.TriangleIndices.Length / 3;
        var edges = BuildEdges(mesh, cancellationToken);
        var graph = Enumerable.Range(0, triangleCount).Select(_ => new List<(int Triangle, bool SameDirection)>()).ToArray();
        foreach (var uses in edges.Values.Where(static uses => uses.Count == 2))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // When both uses have the same start and end, the pair disagrees, so one of the two
            // triangles must be reversed.
            var sameDirection = uses[0].Start == uses[1].Start && uses[0].End == uses[1].End;
            graph[uses[0].Triangle].Add((uses[1].Triangle, sameDirection));
            graph[uses[1].Triangle].Add((uses[0].Triangle, sameDirection));
        }

        // Null marks a triangle not yet visited; false and true record whether it must be reversed
        // relative to its component's start triangle.
        var flipped = new bool?[triangleCount];
        var components = new List<int[]>();
        for (var start = 0; start < triangleCount; start++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (flipped[start] is not null) continue;
            var queue = new Queue<int>();
            var component = new List<int>();
            flipped[start] = false;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var current = queue.Dequeue();
                component.Add(current);
                foreach (var relation in graph[current])
                {
                    // Example: current is not flipped and shares an edge walked the same way, so
                    // the neighbour gets true; had current been flipped, the same edge would give
                    // false. The first assignment wins, so on a non-orientable piece later
                    // conflicting edges are ignored.
                    var desiredFlip = flipped[current]!.Value ^ relation.SameDirection;
                    if (flipped[relation.Triangle] is not null) continue;
                    flipped[relation.Triangle] = desiredFlip;
                    queue.Enqueue(relation.Triangle);
                }
            }
            components.Add(component.ToArray());
        }

        var indices = mesh.TriangleIndices.ToArray();
        // Flips are applied to a copy of the indices; mesh itself keeps its original winding.
        foreach (var triangle in Enumerable.Range(0, triangleCount).Where(index => flipped[index] == true))
            SwapTriangle(indices, triangle);
        foreach (var component in components)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var componentSet = component.ToHashSet();
            // A component counts as closed when every edge touching it is used exactly twice; the
            // edge counts come from the unflipped mesh, and flips do not change them.
            var componentIsClosed = edges.Values
                .Where(uses => uses.Any(use => componentSet.Contains(use.Triangle)))
                .All(uses => uses.Count == 2);
            if (!componentIsClosed)
                continue;

            // The volume is summed with the flipped indices but the original vertex positions.
            var signedVolume = CalculateSignedVolume(mesh, component, indices, cancellationToken: cancellationToken);
            // Zero or positive volume keeps the component; negative volume means its consistent
            // winding faces inward, so every triangle in it is reversed and its flag toggled.
            if (signedVolume is >= 0) continue;
            foreach (var triangle in component)
            {
                SwapTriangle(indices, triangle);
                flipped[triangle] = !flipped[triangle];
            }
        }
        var oriented = new CadMeshData(mesh.Vertices.ToArray(), indices)
        {
            Limits = mesh.Limits
        };
        oriented.Validate(cancellationToken);
        // The returned count is the number of triangles whose final flag is true, meaning reversed
        // relative to the input, not the number of components.
        return (oriented, flipped.Count(static value => value == true));
    }

    /// <summary>
    /// Groups every directed triangle edge under its undirected key, keeping each use with its
    /// triangle and direction; the length of each list is how many triangles share that edge.
    /// </summary>
    private static Dictionary<EdgeKey, List<DirectedEdge>> BuildEdges(
        CadMeshData mesh,
        CancellationToken cancellationToken = default)
    {
        var edges = new Dictionary<EdgeKey, List<DirectedEdge>>();
        for (var triangle = 0; triangle < mesh.TriangleIndices.Length / 3; triangle++)
        {
            // Cancellation is checked once every 2048 triangles, at indices whose low eleven bits
            // are zero.
            if ((triangle & 2047) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            var offset = triangle * 3;
            AddEdge(mesh.TriangleIndices[offset], mesh.TriangleIndices[offset + 1]);
            AddEdge(mesh.TriangleIndices[offset + 1], mesh.TriangleIndices[offset + 2]);
            AddEdge(mesh.TriangleIndices[offset + 2], mesh.TriangleIndices[offset]);

            void AddEdge(int start, int end)
            {
                var key = EdgeKey.Create(start, end);
                if (!edges.TryGetValue(key, out var uses))
                {
                    uses = [];
                    edges[key] = uses;
                }
                uses.Add(new DirectedEdge(triangle, start, end));
            }
        }
        return edges;
    }

    private static int CountTriangleComponents(
        int triangleCount,
        IReadOnlyDictionary<EdgeKey, List<DirectedEdge>> edges)
    {
        var connections = Enumerable.Range(0, triangleCount)
            .Select(_ => new HashSet<int>())
            .ToArray();
        foreach (var uses in edges.Values)
        {
            for (var first = 0; first < uses.Count; first++)
                for (var second = first + 1; second < uses.Count; second++)
                {
                    connections[uses[first].Triangle].Add(uses[second].Triangle);
                    connections[uses[second].Triangle].Add(uses[first].Triangle);
                }
        }

        var visited = new bool[triangleCount];
        var components = 0;
        for (var start = 0; start < triangleCount; start++)
        {
            if (visited[start]) continue;
            components++;
            var queue = new Queue<int>();
            visited[start] = true;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                foreach (var next in connections[current].Where(index => !visited[index]))
                {
                    visited[next] = true;
                    queue.Enqueue(next);
                }
            }
        }
        return components;
    }

    /// <summary>
    /// Sums the signed volumes of the tetrahedra formed by the origin and each triangle. For the
    /// face (1,0,0), (0,1,0), (0,0,1), p2×p3 is (1,0,0) and p1·(1,0,0)/6 gives 1/6; swapping two
    /// corners gives −1/6. triangles limits the sum to the listed triangles, and indicesOverride
    /// replaces mesh.TriangleIndices, as OrientComponents does with its flipped copy.
    /// </summary>
    private static double CalculateSignedVolume(
        CadMeshData mesh,
        int[]? triangles,
        int[]? indicesOverride = null,
        IProgress<StlMeshTopologyProgress>? progress = null,
        double progressStart = 0,
        double progressEnd = 0,
        CancellationToken cancellationToken = default)
    {
        var indices = indicesOverride ?? mesh.TriangleIndices;
        var triangleCount = triangles?.Length ?? indices.Length / 3;
        var interval = CalculateReportInterval(triangleCount);
        // Without a progress sink, no stage reports are sent, and cancellation is checked directly
        // at the same intervals.
        if (progress is not null)
            ReportProgress(progress, StlMeshTopologyAnalysisStage.CalculatingVolume, progressStart, 0, triangleCount);
        var volume = 0d;
        for (var index = 0; index < triangleCount; index++)
        {
            if (progress is not null)
                Checkpoint(
                    progress,
                    index,
                    interval,
                    StlMeshTopologyAnalysisStage.CalculatingVolume,
                    progressStart,
                    progressEnd,
                    triangleCount,
                    cancellationToken);
            else if (index % interval == 0)
                cancellationToken.ThrowIfCancellationRequested();
            // When triangles is given, index walks that list; otherwise index is the triangle
            // number itself.
            var triangle = triangles?[index] ?? index;
            var offset = triangle * 3;
            var p1 = mesh.Vertices[indices[offset]].Position;
            var p2 = mesh.Vertices[indices[offset + 1]].Position;
            var p3 = mesh.Vertices[indices[offset + 2]].Position;
            volume += Dot(p1, Cross(p2, p3)) / 6d;
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (progress is not null)
            ReportProgress(progress, StlMeshTopologyAnalysisStage.CalculatingVolume, progressEnd, triangleCount, triangleCount);
        return volume;
    }

    /// <summary>
    /// Uses at least 2048 items between checks, or about 24 checks for large inputs: 100000 items
    /// give 4166, while 10000 items give 2048 and report at 0, 2048, 4096, 6144 and 8192.
    /// </summary>
    private static int CalculateReportInterval(int totalItems)
        => Math.Max(2048, totalItems / 24);

    /// <summary>
    /// Maps a fraction of work into a stage's slice: 50 of 200 items in the 30–75 slice gives 30 +
    /// 45 × 0.25 = 41.25. With no items it returns the slice end, and the ratio is clamped to 0–1.
    /// </summary>
    private static double ScaleProgress(int completedItems, int totalItems, double start, double end)
    {
        if (totalItems <= 0) return end;
        var ratio = Math.Clamp(completedItems / (double)totalItems, 0, 1);
        return start + (end - start) * ratio;
    }

    private static void Checkpoint(
        IProgress<StlMeshTopologyProgress>? progress,
        int completedItems,
        int reportInterval,
        StlMeshTopologyAnalysisStage stage,
        double progressStart,
        double progressEnd,
        int totalItems,
        CancellationToken cancellationToken)
    {
        // Only multiples of the interval report, so item 0 always does and each stage's start is
        // sent before any work.
        if (completedItems % reportInterval != 0)
            return;

        cancellationToken.ThrowIfCancellationRequested();
        ReportProgress(
            progress,
            stage,
            ScaleProgress(completedItems, totalItems, progressStart, progressEnd),
            completedItems,
            totalItems);
    }

    /// <summary>
    /// Clamps percent to 0–100 and sends nothing when progress is null.
    /// </summary>
    private static void ReportProgress(
        IProgress<StlMeshTopologyProgress>? progress,
        StlMeshTopologyAnalysisStage stage,
        double percent,
        int completedItems,
        int totalItems)
    {
        progress?.Report(new StlMeshTopologyProgress(
            stage,
            Math.Clamp(percent, 0, 100),
            completedItems,
            totalItems));
    }

    /// <summary>
    /// Swapping the last two indices reverses the triangle's winding and keeps its first corner in
    /// place.
    /// </summary>
    private static void SwapTriangle(int[] indices, int triangle)
    {
        var offset = triangle * 3;
        (indices[offset + 1], indices[offset + 2]) = (indices[offset + 2], indices[offset + 1]);
    }

    /// <summary>
    /// Orders the two indices so both directions of an edge map to one key: Create(5, 2) and
    /// Create(2, 5) both give (2, 5).
    /// </summary>
    private readonly record struct EdgeKey(int First, int Second)
    {
        public static EdgeKey Create(int first, int second)
            => first < second ? new(first, second) : new(second, first);
    }

    /// <summary>
    /// One directed use of an edge by one triangle.
    /// </summary>
    private readonly record struct DirectedEdge(int Triangle, int Start, int End);

    /// <summary>
    /// Running summary of an undirected edge: its use count, the first triangle that used it, and
    /// the directions of its first two uses, which decide whether a shared edge is consistently
    /// wound.
    /// </summary>
    private readonly record struct EdgeAnalysis(
        int Count,
        int FirstTriangle,
        int FirstStart,
        int FirstEnd,
        int SecondStart,
        int SecondEnd);

    /// <summary>
    /// Union-find over triangle indices with union by rank and path compression; ComponentCount
    /// tracks the number of separate sets.
    /// </summary>
    private sealed class TriangleDisjointSet
    {
        private readonly int[] _parents;
        private readonly byte[] _ranks;
        public TriangleDisjointSet(int count)
        {
            _parents = Enumerable.Range(0, count).ToArray();
            _ranks = new byte[count];
            // Each triangle starts alone, so the count begins at count and falls by one for each
            // merge of distinct sets.
            ComponentCount = count;
        }

        public int ComponentCount { get; private set; }

        public void Union(int first, int second)
        {
            var firstRoot = Find(first);
            var secondRoot = Find(second);
            // Elements that are already joined change nothing, so the count only drops for real
            // merges.
            if (firstRoot == secondRoot) return;
            // 按秩合并，而不是总把第二个根接到第一个根下面。
            if (_ranks[firstRoot] < _ranks[secondRoot])
            {
                _parents[firstRoot] = secondRoot;
            }
            else
            {
                _parents[secondRoot] = firstRoot;
                if (_ranks[firstRoot] == _ranks[secondRoot])
                    _ranks[firstRoot]++;
            }
            ComponentCount--;
        }

        /// <summary>
        /// First finds the root, then points every node on the walked path straight at it, so later
        /// lookups are short.
        /// </summary>
        private int Find(int value)
        {
            var root = value;
            while (_parents[root] != root) root = _parents[root];
                // 路径压缩保留按秩合并的次线性迭代分析路径。
            while (_parents[value] != value)
            {
                var next = _parents[value];
                _parents[value] = root;
                value = next;
            }
            return root;
        }
    }

    /// <summary>
    /// Newell's method: the sums over loop edges give a normal that stays stable for slightly
    /// non-planar or partly collinear loops, and its length is twice the enclosed area.
    /// </summary>
    private static CadVector3 CalculateNewellNormal(CadVector3[] points)
    {
        double x = 0, y = 0, z = 0;
        for (var index = 0; index < points.Length; index++)
        {
            var current = points[index];
            var next = points[(index + 1) % points.Length];
            x += (current.Y - next.Y) * (current.Z + next.Z);
            y += (current.Z - next.Z) * (current.X + next.X);
            z += (current.X - next.X) * (current.Y + next.Y);
        }
        return new CadVector3(x, y, z);
    }

    /// <summary>
    /// Ties favour X over Y and Y over Z: (1,1,0) gives 0 and (0,1,1) gives 1.
    /// </summary>
    private static int LargestAbsoluteAxis(CadVector3 vector)
    {
        var x = Math.Abs(vector.X);
        var y = Math.Abs(vector.Y);
        var z = Math.Abs(vector.Z);
        return x >= y && x >= z ? 0 : y >= z ? 1 : 2;
    }

    /// <summary>
    /// Keeps the two coordinates other than droppedAxis, in their usual order.
    /// </summary>
    private static (double First, double Second) Project(CadVector3 point, int droppedAxis)
        => droppedAxis switch
        {
            0 => (point.Y, point.Z),
            1 => (point.X, point.Z),
            _ => (point.X, point.Y),
        };

    private static CadVector3 Cross(CadVector3 first, CadVector3 second)
        => new(
            first.Y * second.Z - first.Z * second.Y,
            first.Z * second.X - first.X * second.Z,
            first.X * second.Y - first.Y * second.X);

    private static double Dot(CadVector3 first, CadVector3 second)
        => first.X * second.X + first.Y * second.Y + first.Z * second.Z;

    private static double Length(CadVector3 vector)
        => Math.Sqrt(Dot(vector, vector));
}
