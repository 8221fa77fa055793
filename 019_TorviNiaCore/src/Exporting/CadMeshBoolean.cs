/*
 * Computes union, subtraction and intersection of indexed triangle meshes, and checks meshes for
 * crossings, distance and self-intersection. For a Boolean operation, each mesh becomes a list of
 * polygons, and each list is built into a BSP tree by CsgNode. One tree is clipped against the
 * other, and the surviving polygons are turned back into a mesh with per-face normals. Every
 * Boolean call owns one BooleanExecutionContext, which counts work units and checks cancellation,
 * elapsed time and result size, throwing a complexity exception when a budget runs out. Union of
 * several meshes merges overlapping pairs one at a time, returns the outer mesh directly when one
 * mesh holds the other, and appends whatever stays disjoint. The assembly and self-intersection
 * checks reuse TriangleGeometry, a bounding-volume tree and exact triangle tests, and report an
 * unknown result instead of throwing when their comparison budget runs out.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using TorviNia.Core.Models;

namespace TorviNia.Core.Exporting;

/// <summary>
/// Performs deterministic Boolean operations on indexed triangle meshes.
/// </summary>
public static class CadMeshBoolean
{
    /// <summary>Runtime complexity limits for interactive CSG on a small mobile device.</summary>
    private const int MaximumInteractiveObjects = 128;
    /// <summary>
    /// These limits drive AssessComplexity together with the object and shell limits. Passing any
    /// one of them makes it return Unsupported without estimating the pair cost.
    /// </summary>
    private const int MaximumInteractiveTriangles = 2_500_000;
    private const int MaximumInteractiveVertices = 6_000_000;
    private const int MaximumInteractiveShells = 4096;
    public const long MinimumSelfIntersectionBudget = 200_000L;
    /// <summary>
    /// Absolute length tolerance used by bounding-box overlap, box containment, ray-box padding,
    /// sliver detection and the touch test. For two boxes to share volume they must overlap by more
    /// than this on every axis.
    /// </summary>
    private const double MinimumAltitude = 1e-6;

    /// <summary>
    /// Classifies a set of meshes before any Boolean work is done. It validates each mesh, totals
    /// triangles and vertices, and counts connected shells. It then sums triangle-count products
    /// over only the pairs whose bounding boxes share volume. Example: meshes of 1,000, 2,000 and
    /// 500 triangles where only the first two overlap give 2,000,000 broad-phase operations.
    /// </summary>
    public static CadBooleanComplexityAssessment AssessComplexity(
        IReadOnlyList<CadMeshData> meshes)
    {
        ArgumentNullException.ThrowIfNull(meshes);
        // Fewer than two meshes throws ArgumentException, so every assessment covers at least one
        // possible pair.
        if (meshes.Count < 2)
        {
            throw new ArgumentException("布尔运算至少需要两个网格。", nameof(meshes));
        }

        long triangles = 0, vertices = 0;
        foreach (CadMeshData mesh in meshes)
        {
            ArgumentNullException.ThrowIfNull(mesh);
            mesh.Validate();
            // Dividing by 3L keeps the sum in long, so many large meshes cannot overflow before
            // the limit check below.
            triangles += mesh.TriangleIndices.Length / 3L;
            vertices += mesh.Vertices.Length;
        }
        // The hard limits are checked before shell counting, which builds a dictionary per mesh,
        // so oversized input skips that cost. Shells are reported as 0 and the pair cost as
        // long.MaxValue because neither was computed.
        if (meshes.Count > MaximumInteractiveObjects || triangles > MaximumInteractiveTriangles ||
            vertices > MaximumInteractiveVertices)
        {
            // The totals can exceed int range on this path, so they are clamped instead of cast.
            return new CadBooleanComplexityAssessment(
                CadBooleanComplexityLevel.Unsupported, meshes.Count,
                SaturatingToInt(triangles), SaturatingToInt(vertices), 0, long.MaxValue);
        }

        // Shells are summed mesh by mesh, and the loop returns as soon as the running total passes
        // 4096, so a huge count does not force every mesh to be scanned.
        int shells = 0;
        foreach (CadMeshData mesh in meshes)
        {
            shells += CountConnectedShells(mesh);

            if (shells > MaximumInteractiveShells)
            {
                // Casting to int is in range here because the earlier check already capped
                // triangles at 2,500,000 and vertices at 6,000,000.
                return new CadBooleanComplexityAssessment(
                    CadBooleanComplexityLevel.Unsupported, meshes.Count, (int)triangles, (int)vertices,
                    shells, long.MaxValue);
            }
        }

        // Rough cost of pairwise clipping: the sum, over every unordered pair that shares
        // bounding-box volume, of the product of the two triangle counts.
        long broadPhaseOperations = 0;
        for (int first = 0; first < meshes.Count; first++)
        {
            for (int second = first + 1; second < meshes.Count; second++)
            {
                // Disjoint pairs add nothing, which matches UnionMany appending disjoint meshes
                // without clipping them.
                if (!MeshesHaveSharedVolume(meshes[first], meshes[second]))
                {
                    continue;
                }

                long firstTriangles = meshes[first].TriangleIndices.Length / 3L;
                long secondTriangles = meshes[second].TriangleIndices.Length / 3L;
                // Saturating arithmetic keeps the sum at long.MaxValue instead of wrapping to a
                // negative value.
                broadPhaseOperations = SaturatingAdd(
                    broadPhaseOperations, SaturatingMultiply(firstTriangles, secondTriangles));
            }
        }

        // Any single threshold marks the job Complex, and all four must stay below their
        // thresholds for Standard. Example: 20 meshes of 100 triangles each are Complex because
        // the mesh count is at least 16, even though they hold only 2,000 triangles.
        bool slow = triangles >= 45_000 || shells >= 80 || meshes.Count >= 16 ||
                    broadPhaseOperations >= 120_000_000;
        return new CadBooleanComplexityAssessment(
            slow ? CadBooleanComplexityLevel.Complex : CadBooleanComplexityLevel.Standard,
            meshes.Count, (int)triangles, (int)vertices, shells, broadPhaseOperations);
    }

    /// <summary>
    /// Unions two indexed meshes using closed BSP solids with adaptive split planes.
    /// The operation is read-only and produces a normalized mesh.
    /// </summary>
    public static CadMeshData Union(
        CadMeshData first,
        CadMeshData second,
        CadBooleanExecutionOptions? options = null)
    {
        // Wraps the two meshes in a two-element list, so they get the same validation, containment
        // shortcut and execution budget as a longer list.
        return UnionMany([first, second], options);
    }

    /// <summary>
    /// Unions an arbitrary list of indexed meshes into one normalized mesh.
    /// Overlapping objects are combined pairwise, cheapest estimated pair first, while
    /// disjoint pieces are appended without deforming their original surfaces.
    /// </summary>
    public static CadMeshData UnionMany(
        IReadOnlyList<CadMeshData> meshes, CadBooleanExecutionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(meshes);
        if (meshes.Count < 2)
        {
            throw new ArgumentException("布尔联合至少需要两个网格。", nameof(meshes));
        }

        // One context serves the whole call. Its stopwatch starts here, so the time budget also
        // covers validation and the containment tests.
        var context = new BooleanExecutionContext(options);
        // Validates every mesh and rejects the call when the total triangle count exceeds
        // MaximumInputTriangles.
        context.ValidateInputs(meshes);
        // With exactly two meshes, no overlap search is done. The pair always goes through the
        // containment test and then Execute, even when the bounding boxes are disjoint.
        if (meshes.Count == 2)
        {
            CadMeshData source0 = meshes[0], source1 = meshes[1];
            // Both meshes need a usable triangle. Without one, the containment test's GetTriangles
            // and Execute's polygon conversion would have nothing to work on.
            if (!ContainsNonDegenerateTriangle(source0) || !ContainsNonDegenerateTriangle(source1))
            {
                throw new InvalidDataException("布尔网格不包含有效的非退化三角形。");
            }

            context.Report("merging", 0, 1);
            // Containment is tried first. When one mesh lies wholly inside the other, the outer
            // mesh instance is returned unchanged, with no BSP clipping and no re-triangulation.
            CadMeshData result = TryResolveContainedUnion(source0, source1, context, out CadMeshData? contained)
                ? contained!
                : Execute(
                    source0, source1, "联合", static (left, right) => left.Union(right), context);
            context.Report("finalizing", 1, 1);
            return result;
        }

        var working = new List<CadMeshData>(meshes.Count);
        foreach (CadMeshData mesh in meshes)
        {
            // A checkpoint per mesh lets cancellation and the time limit take effect while a long
            // list is still being validated.
            context.Checkpoint();
            mesh.Validate();
            if (!ContainsNonDegenerateTriangle(mesh))
            {
                throw new InvalidDataException("布尔网格不包含有效的非退化三角形。");
            }

            working.Add(mesh);
        }

        int initialUnits = working.Count;
        int completedMerges = 0;
        // Each pass merges one overlapping pair into the lower index and removes the higher index,
        // so the list shrinks by one. The loop ends when no two remaining meshes share
        // bounding-box volume. Because firstIndex is always less than secondIndex, removing
        // secondIndex leaves firstIndex in place.
        while (TryFindCheapestOverlappingPair(working, out int firstIndex, out int secondIndex))
        {
            // The total is the merge count if every mesh ends up in one piece. When some pieces
            // stay disjoint, completedMerges finishes below this total.
            context.Report("merging", completedMerges, Math.Max(initialUnits - 1, 1));
            CadMeshData merged;
            if (TryResolveContainedUnion(working[firstIndex], working[secondIndex], context, out CadMeshData? contained))
            {
                merged = contained!;
            }
            else
            {
                merged = Execute(working[firstIndex], working[secondIndex], "联合",
                    static (left, right) => left.Union(right),
                    context);
            }

            // The merged mesh can have larger bounds than either operand, so the next search
            // rechecks every pair, including pairs that were disjoint before.
            working[firstIndex] = merged;
            working.RemoveAt(secondIndex);
            completedMerges++;
        }

        context.Report("finalizing", completedMerges, Math.Max(initialUnits - 1, 1));
        // Remaining pieces that never overlapped are appended with offset indices rather than
        // clipped, so their surfaces stay as they were.
        return working.Count == 1 ? working[0] : CombineMeshes(working);
    }

    /// <summary>
    /// Combines multiple already-watertight compatible side shells into one indexed mesh
    /// without deforming or re-triangulating either shell.
    /// </summary>
    public static CadMeshData CombineWatertightShells(IReadOnlyList<CadMeshData> meshes)
    {
        ArgumentNullException.ThrowIfNull(meshes);
        if (meshes.Count < 2)
        {
            throw new ArgumentException("壳体组合至少需要两个网格。", nameof(meshes));
        }

        // Each shell must pass StlMeshValidator on its own before anything is combined.
        foreach (CadMeshData mesh in meshes)
        {
            StlMeshValidator.Validate(mesh);
        }

        // No clipping happens here. The shells are appended in list order, and the combined mesh
        // is validated again.
        CadMeshData result = CombineMeshes(meshes);
        StlMeshValidator.Validate(result);
        return result;
    }

    /// <summary>
    /// Subtracts <paramref name="hole"/> from <paramref name="solid"/> and returns a normalized
    /// indexed mesh. The input meshes are never modified.
    /// </summary>
    public static CadMeshData Subtract(
        CadMeshData solid,
        CadMeshData hole,
        CadBooleanExecutionOptions? options = null)
    {
        // Wraps the pair in a two-element list so the same budget and sequential logic apply.
        return SubtractMany([solid, hole], options);
    }

    /// <summary>
    /// Subtracts the remaining meshes from the first mesh sequentially to produce one closed result.
    /// Each intermediate result is validated before the next operand is applied.
    /// </summary>
    public static CadMeshData SubtractMany(
        IReadOnlyList<CadMeshData> meshes, CadBooleanExecutionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(meshes);
        if (meshes.Count < 2)
        {
            throw new ArgumentException("布尔差集至少需要两个网格。", nameof(meshes));
        }

        var context = new BooleanExecutionContext(options);
        context.ValidateInputs(meshes);
        // The first mesh is the running result, and each later mesh is subtracted from it in list
        // order. For A, B, C the result is (A − B) − C.
        CadMeshData result = meshes[0];
        for (int index = 1; index < meshes.Count; index++)
        {
            context.Report("subtracting", index - 1, meshes.Count - 1);
            // There is no containment shortcut or disjoint skip here. Each operand goes through
            // Execute, which throws when the running result becomes empty, for example when a
            // later mesh encloses it entirely.
            result = Execute(
                result, meshes[index], "差集", static (left, right) => left.Subtract(right), context);
        }

        context.Report("finalizing", meshes.Count - 1, meshes.Count - 1);
        return result;
    }

    /// <summary>
    /// Intersects two closed meshes using the same bounded BSP execution as union and
    /// subtraction. The input meshes are never modified.
    /// </summary>
    public static CadMeshData Intersect(
        CadMeshData first,
        CadMeshData second,
        CadBooleanExecutionOptions? options = null)
    {
        return IntersectMany([first, second], options);
    }

    /// <summary>
    /// Intersects the supplied meshes sequentially. Each intermediate result is a validated,
    /// normalized indexed mesh before the next operand participates.
    /// </summary>
    public static CadMeshData IntersectMany(
        IReadOnlyList<CadMeshData> meshes, CadBooleanExecutionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(meshes);
        if (meshes.Count < 2)
        {
            throw new ArgumentException("布尔交集至少需要两个网格。", nameof(meshes));
        }

        var context = new BooleanExecutionContext(options);
        context.ValidateInputs(meshes);
        // As with subtraction, each step feeds the next, so A, B, C gives (A ∩ B) ∩ C.
        CadMeshData result = meshes[0];
        for (int index = 1; index < meshes.Count; index++)
        {
            context.Report("intersecting", index - 1, meshes.Count - 1);
            // Intersecting meshes that do not overlap leaves no polygons, so Execute throws
            // InvalidOperationException instead of returning an empty mesh.
            result = Execute(
                result, meshes[index], "交集", static (left, right) => left.Intersect(right), context);
        }

        context.Report("finalizing", meshes.Count - 1, meshes.Count - 1);
        return result;
    }

    /// <summary>
    /// Converts both meshes to polygon lists, applies the BSP operation, checks the polygon count
    /// against the result budget, and triangulates the result. An empty polygon list on either
    /// input, or an empty result, is an error rather than an empty mesh.
    /// </summary>
    private static CadMeshData Execute(
        CadMeshData first,
        CadMeshData second,
        string operationName,
        Func<CsgSolid, CsgSolid, CsgSolid> operation,
        BooleanExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        first.Validate();
        second.Validate();

        // Degenerate triangles are dropped during conversion, so a mesh made only of them gives an
        // empty list and fails the check below.
        List<CsgPolygon> firstPolygons = ToPolygons(first, context);
        List<CsgPolygon> secondPolygons = ToPolygons(second, context);
        if (firstPolygons.Count == 0 || secondPolygons.Count == 0)
        {
            throw new InvalidDataException("布尔网格不包含有效的非退化三角形。");
        }

        // The CsgSolid constructor only stores the polygons. The BSP trees are built inside the
        // operation, from clones, so these lists are not changed.
        var firstSolid = new CsgSolid(firstPolygons, context);
        var secondSolid = new CsgSolid(secondPolygons, context);
        CsgSolid resultSolid = operation(firstSolid, secondSolid);
        if (resultSolid.Polygons.Count == 0)
        {
            throw new InvalidOperationException($"所选对象没有可用的布尔{operationName}结果。");
        }

        // Also runs a checkpoint, so a timeout or cancellation during clipping is raised before
        // the possibly large conversion back to a mesh.
        context.ValidateResult(resultSolid.Polygons.Count);
        return ToMesh(resultSolid.Polygons, context);
    }

    /// <summary>
    /// Triangles with cross-product length at or below 1e-10 (squared, 1e-20) are skipped, because
    /// CsgPlane.FromPoints would throw on them.
    /// </summary>
    private static List<CsgPolygon> ToPolygons(
        CadMeshData mesh, BooleanExecutionContext context)
    {
        // Capacity is one polygon per triangle, which is the most this loop can add.
        var polygons = new List<CsgPolygon>(mesh.TriangleIndices.Length / 3);
        for (int index = 0; index < mesh.TriangleIndices.Length; index += 3)
        {
            // One work unit per source triangle, including skipped ones, so scanning a large
            // degenerate mesh still counts against the budget.
            context.AddWork();
            CadVector3 first = mesh.Vertices[mesh.TriangleIndices[index]].Position;
            CadVector3 second = mesh.Vertices[mesh.TriangleIndices[index + 1]].Position;
            CadVector3 third = mesh.Vertices[mesh.TriangleIndices[index + 2]].Position;
            if (IsDegenerate(first, second, third))
            {
                continue;
            }

            // Source normals travel through the BSP stage, where splits interpolate them and flips
            // negate them. ToMesh writes each polygon's plane normal instead, so these normals
            // never reach the output.
            var vertices = new CsgVertex[3];
            for (int vertex = 0; vertex < 3; vertex++)
            {
                CadMeshVertex source = mesh.Vertices[mesh.TriangleIndices[index + vertex]];
                vertices[vertex] = new CsgVertex(source.Position, source.Normal);
            }

            polygons.Add(new CsgPolygon(vertices));
        }

        return polygons;
    }

    /// <summary>
    /// Emits three fresh vertices per output triangle, so no vertex is shared between triangles. A
    /// polygon with n vertices gives n − 2 triangles. Example: a pentagon v0..v4 yields (v0,v1,v2),
    /// (v0,v2,v3) and (v0,v3,v4), which is 9 vertices and 9 indices.
    /// </summary>
    private static CadMeshData ToMesh(
        IReadOnlyList<CsgPolygon> polygons, BooleanExecutionContext context)
    {
        var vertices = new List<CadMeshVertex>();
        var indices = new List<int>();

        // Every vertex of a polygon gets that polygon's plane normal, so the output has flat
        // shading per face.
        void AddVertex(CsgVertex vertex, CadVector3 polygonNormal)
        {
            vertices.Add(new CadMeshVertex(vertex.Position, polygonNormal, default));
        }

        foreach (CsgPolygon polygon in polygons)
        {
            // Work is charged per polygon vertex because output size grows with vertex count.
            context.AddWork(polygon.Vertices.Count);
            // Triangle fan: vertices must be ordered v0,v1,v2.
            for (int vertex = 2; vertex < polygon.Vertices.Count; vertex++)
            {
                int baseIndex = vertices.Count;
                AddVertex(polygon.Vertices[0], polygon.Plane.Normal);
                AddVertex(polygon.Vertices[vertex - 1], polygon.Plane.Normal);
                AddVertex(polygon.Vertices[vertex], polygon.Plane.Normal);
                indices.Add(baseIndex);
                indices.Add(baseIndex + 1);
                indices.Add(baseIndex + 2);
            }
        }

        // The mesh is validated before it is returned, so an intermediate result that fails
        // CadMeshData.Validate stops a chained operation at this step.
        var result = new CadMeshData(vertices.ToArray(), indices.ToArray());
        result.Validate();
        return result;
    }

    /// <summary>
    /// Returns at the first triangle that is not degenerate, and returns false for a mesh with no
    /// triangles.
    /// </summary>
    private static bool ContainsNonDegenerateTriangle(CadMeshData mesh)
    {
        for (int index = 0; index < mesh.TriangleIndices.Length; index += 3)
        {
            CadVector3 first = mesh.Vertices[mesh.TriangleIndices[index]].Position;
            CadVector3 second = mesh.Vertices[mesh.TriangleIndices[index + 1]].Position;
            CadVector3 third = mesh.Vertices[mesh.TriangleIndices[index + 2]].Position;
            if (!IsDegenerate(first, second, third))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Splits a mesh into pieces joined through shared corner positions, using union-find. Corners
    /// match by quantized position, not by index, and touching at a single point is enough to join
    /// two triangles. Returns the same instance when there is at most one triangle or one group.
    /// Otherwise returns one submesh per group, in order of each group's first triangle.
    /// </summary>
    private static CadMeshData[] SplitConnectedShells(
        CadMeshData mesh, BooleanExecutionContext context)
    {
        int triangleCount = mesh.TriangleIndices.Length / 3;
        if (triangleCount <= 1)
        {
            return [mesh];
        }

        // Every triangle starts as its own root. Ranks fit in a byte because a rank of r needs at
        // least 2^r members.
        int[] parents = Enumerable.Range(0, triangleCount).ToArray();
        var ranks = new byte[triangleCount];
        // Maps each quantized position to the first triangle seen there. Later triangles at that
        // point are joined to that first owner, so all triangles around the point end up in one
        // set.
        var cornerOwners = new Dictionary<PositionKey, int>();
        for (int triangle = 0; triangle < triangleCount; triangle++)
        {
            context.AddWork(3);
            int cornerStart = triangle * 3;
            for (int corner = 0; corner < 3; corner++)
            {
                var key = PositionKey.From(
                    mesh.Vertices[mesh.TriangleIndices[cornerStart + corner]].Position);
                if (cornerOwners.TryGetValue(key, out int other))
                {
                    UnionSets(parents, ranks, triangle, other);
                }
                else
                {
                    cornerOwners.Add(key, triangle);
                }
            }
        }

        // FindRoot also compresses paths while the groups are formed, so the parents array changes
        // here, but the roots it returns stay correct.
        IGrouping<int, int>[] groups = Enumerable.Range(0, triangleCount)
            .GroupBy(triangle => FindRoot(parents, triangle))
            .ToArray();
        if (groups.Length == 1)
        {
            return [mesh];
        }

        return groups.Select(group => CreateSubmesh(mesh, group, context)).ToArray();
    }

    /// <summary>
    /// Counts the same groups as SplitConnectedShells without building submeshes. Returns 0 for a
    /// mesh with no triangles and 1 for a single triangle.
    /// </summary>
    private static int CountConnectedShells(CadMeshData mesh)
    {
        int triangleCount = mesh.TriangleIndices.Length / 3;
        if (triangleCount <= 1)
        {
            return triangleCount;
        }

        var parents = Enumerable.Range(0, triangleCount).ToArray();
        var ranks = new byte[triangleCount];
        var cornerOwners = new Dictionary<PositionKey, int>();
        for (int triangle = 0; triangle < triangleCount; triangle++)
        {
            int cornerStart = triangle * 3;
            for (int corner = 0; corner < 3; corner++)
            {
                var key = PositionKey.From(
                    mesh.Vertices[mesh.TriangleIndices[cornerStart + corner]].Position);
                if (cornerOwners.TryGetValue(key, out int other))
                {
                    UnionSets(parents, ranks, triangle, other);
                }
                else
                {
                    cornerOwners.Add(key, triangle);
                }
            }
        }

        // The number of distinct roots is the number of corner-connected shells.
        return Enumerable.Range(0, triangleCount)
            .Select(triangle => FindRoot(parents, triangle)).Distinct().Count();
    }

    /// <summary>
    /// Clamps only upward. The counts passed in are non-negative, and anything above int.MaxValue
    /// becomes int.MaxValue.
    /// </summary>
    private static int SaturatingToInt(long value) =>
        value > int.MaxValue ? int.MaxValue : (int)value;

    /// <summary>
    /// Detects overflow by division before multiplying, which holds for non-negative operands such
    /// as triangle counts. A zero operand skips the test and avoids division by zero. Example: 4e18
    /// × 3 fails because 4e18 &gt; long.MaxValue / 3 ≈ 3.07e18, so the result is long.MaxValue.
    /// </summary>
    private static long SaturatingMultiply(long first, long second) =>
        first != 0 && second != 0 && first > long.MaxValue / second
            ? long.MaxValue : first * second;

    /// <summary>
    /// Assumes second is non-negative. The sum is clamped when first is already within second of
    /// long.MaxValue.
    /// </summary>
    private static long SaturatingAdd(long first, long second) =>
        first > long.MaxValue - second ? long.MaxValue : first + second;

    /// <summary>
    /// Copies the chosen triangles into a new mesh. Source vertex indices are remapped in order of
    /// first use, and vertices the group does not use are dropped. Example: triangles using indices
    /// (7,3,9) and (3,9,12) produce vertices [7,3,9,12] and indices 0,1,2,1,2,3.
    /// </summary>
    private static CadMeshData CreateSubmesh(
        CadMeshData source,
        IEnumerable<int> triangles,
        BooleanExecutionContext context)
    {
        var vertices = new List<CadMeshVertex>();
        var indices = new List<int>();
        var map = new Dictionary<int, int>();
        foreach (int triangle in triangles)
        {
            context.AddWork(3);
            int sourceStart = triangle * 3;
            for (int corner = 0; corner < 3; corner++)
            {
                int sourceIndex = source.TriangleIndices[sourceStart + corner];
                if (!map.TryGetValue(sourceIndex, out int mapped))
                {
                    mapped = vertices.Count;
                    map.Add(sourceIndex, mapped);
                    vertices.Add(source.Vertices[sourceIndex]);
                }

                indices.Add(mapped);
            }
        }

        var submesh = new CadMeshData(vertices.ToArray(), indices.ToArray());
        submesh.Validate();
        return submesh;
    }

    /// <summary>
    /// Picks, among pairs whose bounding boxes share volume, the one with the smallest
    /// triangle-count product. Because the comparison is strict, ties keep the earliest pair in
    /// scan order. Returns false with both indices at −1 when no pair overlaps. Bounds are
    /// recomputed from every vertex for each pair on each call.
    /// </summary>
    private static bool TryFindCheapestOverlappingPair(
        List<CadMeshData> groups,
        out int firstIndex,
        out int secondIndex)
    {
        firstIndex = -1;
        secondIndex = -1;
        var best = long.MaxValue;
        for (int first = 0; first < groups.Count; first++)
        {
            for (int second = first + 1; second < groups.Count; second++)
            {
                if (!MeshesHaveSharedVolume(groups[first], groups[second]))
                {
                    continue;
                }

                // Each count is cast to long before multiplying, so large counts cannot overflow
                // int.
                var estimate = (long)(groups[first].TriangleIndices.Length / 3) *
                               (long)(groups[second].TriangleIndices.Length / 3);
                if (estimate < best)
                {
                    best = estimate;
                    firstIndex = first;
                    secondIndex = second;
                }
            }
        }

        return firstIndex >= 0;
    }

    /// <summary>
    /// Requires more than MinimumAltitude of overlap on every axis, so boxes that only touch face
    /// to face count as disjoint. Example: X ranges [0,1] and [1,2] overlap by 0 and fail. [0,1]
    /// and [0.5,2] overlap by 0.5 and pass on X.
    /// </summary>
    private static bool MeshesHaveSharedVolume(CadMeshData first, CadMeshData second)
    {
        (CadVector3 firstMinimum, CadVector3 firstMaximum) = GetBounds(first);
        (CadVector3 secondMinimum, CadVector3 secondMaximum) = GetBounds(second);
        return Math.Min(firstMaximum.X, secondMaximum.X) - Math.Max(firstMinimum.X, secondMinimum.X) > MinimumAltitude &&
               Math.Min(firstMaximum.Y, secondMaximum.Y) - Math.Max(firstMinimum.Y, secondMinimum.Y) > MinimumAltitude &&
               Math.Min(firstMaximum.Z, secondMaximum.Z) - Math.Max(firstMinimum.Z, secondMinimum.Z) > MinimumAltitude;
    }

    /// <summary>
    /// Tests whether the first mesh contains the second before the reverse. When both tests would
    /// pass, as for identical meshes, the first mesh is returned.
    /// </summary>
    private static bool TryResolveContainedUnion(
        CadMeshData first,
        CadMeshData second,
        BooleanExecutionContext context,
        out CadMeshData? result)
    {
        if (IsMeshStrictlyContained(first, second, context))
        {
            result = first;
            return true;
        }

        if (IsMeshStrictlyContained(second, first, context))
        {
            result = second;
            return true;
        }

        result = null;
        return false;
    }

    /// <summary>
    /// Runs three checks, cheapest first: box containment with tolerance, then no crossing between
    /// any pair of surface triangles, then a ray-parity test on one inner vertex. With no surface
    /// crossings, that one point decides for the whole inner mesh. Touching surfaces count as
    /// crossing, so touching meshes go through full BSP union instead.
    /// </summary>
    private static bool IsMeshStrictlyContained(
        CadMeshData outer, CadMeshData inner, BooleanExecutionContext context)
    {
        if (!ContainsBounds(GetBounds(outer), GetBounds(inner)))
        {
            return false;
        }

        TriangleGeometry[] outerTriangles = GetTriangles(outer, context);
        TriangleGeometry[] innerTriangles = GetTriangles(inner, context);
        if (MeshesHaveSurfaceIntersection(outerTriangles, innerTriangles, context))
        {
            return false;
        }

        // GetTriangles throws when no triangle is usable, so index 0 always exists here.
        return IsPointInsideMesh(innerTriangles[0].First, outerTriangles, context);
    }

    /// <summary>
    /// The tolerance lets the inner box reach up to MinimumAltitude past the outer box on each side
    /// and still count as contained.
    /// </summary>
    private static bool ContainsBounds(
        (CadVector3 Minimum, CadVector3 Maximum) outer,
        (CadVector3 Minimum, CadVector3 Maximum) inner) =>
        inner.Minimum.X >= outer.Minimum.X - MinimumAltitude &&
        inner.Minimum.Y >= outer.Minimum.Y - MinimumAltitude &&
        inner.Minimum.Z >= outer.Minimum.Z - MinimumAltitude &&
        inner.Maximum.X <= outer.Maximum.X + MinimumAltitude &&
        inner.Maximum.Y <= outer.Maximum.Y + MinimumAltitude &&
        inner.Maximum.Z <= outer.Maximum.Z + MinimumAltitude;

    /// <summary>
    /// Builds geometry for every non-degenerate triangle and charges one work unit per source
    /// triangle. A mesh with none throws InvalidDataException rather than returning an empty array.
    /// </summary>
    private static TriangleGeometry[] GetTriangles(
        CadMeshData mesh, BooleanExecutionContext context)
    {
        var triangles = new List<TriangleGeometry>(mesh.TriangleIndices.Length / 3);
        for (int index = 0; index < mesh.TriangleIndices.Length; index += 3)
        {
            context.AddWork();
            CadVector3 first = mesh.Vertices[mesh.TriangleIndices[index]].Position;
            CadVector3 second = mesh.Vertices[mesh.TriangleIndices[index + 1]].Position;
            CadVector3 third = mesh.Vertices[mesh.TriangleIndices[index + 2]].Position;
            if (!IsDegenerate(first, second, third))
            {
                triangles.Add(TriangleGeometry.Create(first, second, third));
            }
        }

        if (triangles.Count == 0)
        {
            throw new InvalidDataException("布尔网格不包含有效的非退化三角形。");
        }

        return triangles.ToArray();
    }

    /// <summary>
    /// Compares every triangle pair directly, so the cost is the product of both counts. Returns at
    /// the first intersecting pair.
    /// </summary>
    private static bool MeshesHaveSurfaceIntersection(
        IReadOnlyList<TriangleGeometry> first,
        IReadOnlyList<TriangleGeometry> second,
        BooleanExecutionContext context)
    {
        long comparisons = 0;
        foreach (TriangleGeometry triangleA in first)
        {
            foreach (TriangleGeometry triangleB in second)
            {
                comparisons++;
                // Work is only charged for pairs whose boxes overlap, so this bitmask forces a
                // checkpoint every 2,048 comparisons. That keeps cancellation and the time limit
                // active across long runs of rejected pairs.
                if ((comparisons & 2047) == 0)
                {
                    context.Checkpoint();
                }

                if (!BoundsOverlap(triangleA, triangleB))
                {
                    continue;
                }

                context.AddWork();
                if (TrianglesIntersect(triangleA, triangleB))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Inclusive overlap with MinimumAltitude slack: boxes separated by a gap no wider than the
    /// slack still count as overlapping, unlike MeshesHaveSharedVolume.
    /// </summary>
    private static bool BoundsOverlap(TriangleGeometry first, TriangleGeometry second) =>
        first.Maximum.X >= second.Minimum.X - MinimumAltitude &&
        second.Maximum.X >= first.Minimum.X - MinimumAltitude &&
        first.Maximum.Y >= second.Minimum.Y - MinimumAltitude &&
        second.Maximum.Y >= first.Minimum.Y - MinimumAltitude &&
        first.Maximum.Z >= second.Minimum.Z - MinimumAltitude &&
        second.Maximum.Z >= first.Minimum.Z - MinimumAltitude;

    /// <summary>
    /// First checks whether the planes are nearly parallel, which holds when the squared cross of
    /// the normals is at most 1e-12 times the product of their squared lengths (sine of the angle
    /// at most 1e-6). If the second triangle also lies within 1e-6 of the first plane, a 2D overlap
    /// test decides. Otherwise each of the six edges is tested against the opposite triangle.
    /// </summary>
    private static bool TrianglesIntersect(TriangleGeometry first, TriangleGeometry second)
    {
        CadVector3 firstNormal = Cross(first.Second - first.First, first.Third - first.First);
        CadVector3 secondNormal = Cross(second.Second - second.First, second.Third - second.First);
        CadVector3 intersectionDirection = Cross(firstNormal, secondNormal);
        double denominator = Dot(firstNormal, firstNormal) * Dot(secondNormal, secondNormal);

        if (Dot(intersectionDirection, intersectionDirection) <= 1e-12 * denominator)
        {
            // planeDistance uses the unnormalized normal, so comparing its square to 1e-12 times
            // the squared normal length means an absolute distance of at most 1e-6.
            double planeDistance = Dot(firstNormal, second.First - first.First);
            double firstLength2 = Dot(firstNormal, firstNormal);
            if (planeDistance * planeDistance <= 1e-12 * firstLength2)
            {
                return CoplanarTrianglesOverlap(first, second, firstNormal);
            }
        }

        return SegmentIntersectsTriangle(first.First, first.Second, second) ||
               SegmentIntersectsTriangle(first.Second, first.Third, second) ||
               SegmentIntersectsTriangle(first.Third, first.First, second) ||
               SegmentIntersectsTriangle(second.First, second.Second, first) ||
               SegmentIntersectsTriangle(second.Second, second.Third, first) ||
               SegmentIntersectsTriangle(second.Third, second.First, first);
    }

    /// <summary>
    /// Projects both triangles onto the coordinate plane that drops the normal's largest component.
    /// This keeps the projected triangles as large as possible and never flattens them to segments.
    /// Overlap means either some pair of edges meets, or one triangle's first vertex lies inside
    /// the other.
    /// </summary>
    private static bool CoplanarTrianglesOverlap(
        TriangleGeometry first, TriangleGeometry second, CadVector3 planeNormal)
    {
        double absX = Math.Abs(planeNormal.X);
        double absY = Math.Abs(planeNormal.Y);
        double absZ = Math.Abs(planeNormal.Z);
        // Ties prefer X over Y and Y over Z. Example: normal (0,0,1) drops Z and projects onto XY.
        int droppedAxis = absX >= absY && absX >= absZ ? 0 : absY >= absZ ? 1 : 2;

        Point2 Project(CadVector3 point) => droppedAxis switch
        {
            0 => new Point2(point.Y, point.Z),
            1 => new Point2(point.X, point.Z),
            _ => new Point2(point.X, point.Y)
        };

        Point2[] firstPoints =
        [
            Project(first.First), Project(first.Second), Project(first.Third)
        ];
        Point2[] secondPoints =
        [
            Project(second.First), Project(second.Second), Project(second.Third)
        ];

        for (int first1 = 0; first1 < 3; first1++)
        {
            for (int second1 = 0; second1 < 3; second1++)
            {
                if (SegmentsIntersect2D(
                    firstPoints[first1],
                    firstPoints[(first1 + 1) % 3],
                    secondPoints[second1],
                    secondPoints[(second1 + 1) % 3]))
                {
                    return true;
                }
            }
        }

        return PointInTriangle2D(firstPoints[0], secondPoints) ||
               PointInTriangle2D(secondPoints[0], firstPoints);
    }

    /// <summary>
    /// A proper crossing needs each segment's endpoints strictly on opposite sides of the other's
    /// line. Otherwise it checks for an endpoint lying on the other segment, so touching at an
    /// endpoint or collinear overlap also counts. The tolerance is absolute and applies to twice
    /// the signed area.
    /// </summary>
    private static bool SegmentsIntersect2D(
        Point2 firstStart, Point2 firstEnd, Point2 secondStart, Point2 secondEnd)
    {
        const double planarEpsilon = 1e-9;
        double d1 = Cross2D(firstStart, firstEnd, secondStart);
        double d2 = Cross2D(firstStart, firstEnd, secondEnd);
        double d3 = Cross2D(secondStart, secondEnd, firstStart);
        double d4 = Cross2D(secondStart, secondEnd, firstEnd);

        if (((d1 > planarEpsilon && d2 < -planarEpsilon) ||
             (d1 < -planarEpsilon && d2 > planarEpsilon)) &&
            ((d3 > planarEpsilon && d4 < -planarEpsilon) ||
             (d3 < -planarEpsilon && d4 > planarEpsilon)))
        {
            return true;
        }

        return (Math.Abs(d1) <= planarEpsilon && PointOnSegment2D(secondStart, firstStart, firstEnd)) ||
               (Math.Abs(d2) <= planarEpsilon && PointOnSegment2D(secondEnd, firstStart, firstEnd)) ||
               (Math.Abs(d3) <= planarEpsilon && PointOnSegment2D(firstStart, secondStart, secondEnd)) ||
               (Math.Abs(d4) <= planarEpsilon && PointOnSegment2D(firstEnd, secondStart, secondEnd));
    }

    /// <summary>
    /// Checks only the bounding box of the segment. This is enough because every caller first
    /// confirms the point is collinear within tolerance.
    /// </summary>
    private static bool PointOnSegment2D(Point2 point, Point2 start, Point2 end)
    {
        const double epsilon = 1e-9;
        return point.X >= Math.Min(start.X, end.X) - epsilon &&
               point.X <= Math.Max(start.X, end.X) + epsilon &&
               point.Y >= Math.Min(start.Y, end.Y) - epsilon &&
               point.Y <= Math.Max(start.Y, end.Y) + epsilon;
    }

    /// <summary>
    /// Rejects the point only when the signed areas mix signs, so either winding works and points
    /// on an edge count as inside. Example: triangle (0,0),(1,0),(0,1) gives areas 0.2, 0.6, 0.2
    /// for (0.2,0.2), which is inside, and 1 and −1 for (1,1), which is outside.
    /// </summary>
    private static bool PointInTriangle2D(
        Point2 point, IReadOnlyList<Point2> triangle)
    {
        const double epsilon = 1e-9;
        double area1 = Cross2D(triangle[0], triangle[1], point);
        double area2 = Cross2D(triangle[1], triangle[2], point);
        double area3 = Cross2D(triangle[2], triangle[0], point);
        bool hasNegative = area1 < -epsilon || area2 < -epsilon || area3 < -epsilon;
        bool hasPositive = area1 > epsilon || area2 > epsilon || area3 > epsilon;
        return !(hasNegative && hasPositive);
    }

    /// <summary>
    /// Twice the signed area of (first, second, point). It is positive when point lies to the left
    /// of the direction from first to second.
    /// </summary>
    private static double Cross2D(Point2 first, Point2 second, Point2 point) =>
        (second.X - first.X) * (point.Y - first.Y)
        - (second.Y - first.Y) * (point.X - first.X);

    /// <summary>
    /// Ray-triangle test using barycentric coordinates u and v and the segment parameter t. A hit
    /// must fall inside the triangle and within the segment, t in [0,1], with tolerance, so
    /// touching edges and endpoints count. A segment parallel to the plane gives a near-zero
    /// determinant and returns false, which is why coplanar cases use the 2D test instead.
    /// </summary>
    private static bool SegmentIntersectsTriangle(
        CadVector3 start, CadVector3 end, TriangleGeometry triangle)
    {
        CadVector3 direction = end - start;
        CadVector3 firstEdge = triangle.Second - triangle.First;
        CadVector3 secondEdge = triangle.Third - triangle.First;
        CadVector3 p = Cross(direction, secondEdge);
        double determinant = Dot(firstEdge, p);
        const double epsilon = 1e-9;
        if (Math.Abs(determinant) <= epsilon)
        {
            return false;
        }

        double inverse = 1.0 / determinant;
        CadVector3 translated = start - triangle.First;
        double u = inverse * Dot(translated, p);
        if (u < -epsilon || u > 1.0 + epsilon)
        {
            return false;
        }

        CadVector3 q = Cross(translated, firstEdge);
        double v = inverse * Dot(direction, q);
        if (v < -epsilon || u + v > 1.0 + epsilon)
        {
            return false;
        }

        double t = inverse * Dot(secondEdge, q);
        return t >= -epsilon && t <= 1.0 + epsilon;
    }

    /// <summary>
    /// Casts rays in three fixed directions, none along an axis, and counts how many triangles each
    /// ray crosses. An odd count is one inside vote. Two of three votes are needed, so one ray
    /// miscounted by grazing an edge or vertex is outvoted. All three rays are always cast, and
    /// each triangle test costs one work unit.
    /// </summary>
    private static bool IsPointInsideMesh(
        CadVector3 point, IReadOnlyList<TriangleGeometry> triangles, BooleanExecutionContext context)
    {
        CadVector3[] directions =
        [
            new(1.0, 0.371390676, 0.173205081),
            new(0.271828182, 1.0, 0.414213562),
            new(0.618033989, 0.141421356, 1.0)
        ];

        int insideVotes = 0;
        foreach (CadVector3 direction in directions)
        {
            int intersections = 0;
            foreach (TriangleGeometry triangle in triangles)
            {
                context.AddWork();
                if (RayIntersectsTriangle(point, direction, triangle))
                {
                    intersections++;
                }
            }

            if (intersections % 2 == 1)
            {
                insideVotes++;
            }
        }

        return insideVotes >= 2;
    }

    /// <summary>
    /// Same voting as IsPointInsideMesh, but it queries the bounding-volume tree and stops once two
    /// votes agree, so it casts two or three rays.
    /// </summary>
    private static bool IsPointInsideTree(
        CadVector3 point, TriangleBoundsTree tree, BooleanExecutionContext context)
    {
        CadVector3[] directions =
        [
            new(1.0, 0.371390676, 0.173205081),
            new(0.271828182, 1.0, 0.414213562),
            new(0.618033989, 0.141421356, 1.0)
        ];

        int insideVotes = 0;
        int outsideVotes = 0;
        foreach (CadVector3 direction in directions)
        {
            if (tree.CountRayHits(point, direction, context) % 2 == 1)
            {
                insideVotes++;
            }
            else
            {
                outsideVotes++;
            }

            if (insideVotes >= 2 || outsideVotes >= 2)
            {
                break;
            }
        }

        return insideVotes >= 2;
    }

    /// <summary>
    /// Same test as SegmentIntersectsTriangle, except t has no upper bound and must be above
    /// epsilon. Only hits strictly ahead of the origin count, so a triangle passing through the
    /// origin itself is not counted.
    /// </summary>
    private static bool RayIntersectsTriangle(
        CadVector3 origin, CadVector3 direction, TriangleGeometry triangle)
    {
        CadVector3 firstEdge = triangle.Second - triangle.First;
        CadVector3 secondEdge = triangle.Third - triangle.First;
        CadVector3 p = Cross(direction, secondEdge);
        double determinant = Dot(firstEdge, p);
        const double epsilon = 1e-9;
        if (Math.Abs(determinant) <= epsilon)
        {
            return false;
        }

        double inverse = 1.0 / determinant;
        CadVector3 translated = origin - triangle.First;
        double u = inverse * Dot(translated, p);
        if (u < -epsilon || u > 1.0 + epsilon)
        {
            return false;
        }

        CadVector3 q = Cross(translated, firstEdge);
        double v = inverse * Dot(direction, q);
        if (v < -epsilon || u + v > 1.0 + epsilon)
        {
            return false;
        }

        double t = inverse * Dot(secondEdge, q);
        return t > epsilon;
    }

    /// <summary>
    /// Reads Vertices[0] first, so it expects at least one vertex. It scans every vertex, including
    /// any that no triangle uses, so such vertices also widen the bounds.
    /// </summary>
    private static (CadVector3 Minimum, CadVector3 Maximum) GetBounds(
        CadMeshData mesh)
    {
        CadVector3 start = mesh.Vertices[0].Position;
        double minimumX = start.X, minimumY = start.Y, minimumZ = start.Z;
        double maximumX = start.X, maximumY = start.Y, maximumZ = start.Z;
        for (int index = 1; index < mesh.Vertices.Length; index++)
        {
            CadVector3 position = mesh.Vertices[index].Position;
            minimumX = Math.Min(minimumX, position.X);
            minimumY = Math.Min(minimumY, position.Y);
            minimumZ = Math.Min(minimumZ, position.Z);
            maximumX = Math.Max(maximumX, position.X);
            maximumY = Math.Max(maximumY, position.Y);
            maximumZ = Math.Max(maximumZ, position.Z);
        }

        return (new CadVector3(minimumX, minimumY, minimumZ), new CadVector3(maximumX, maximumY, maximumZ));
    }

    /// <summary>
    /// Appends meshes in order, offsetting each mesh's indices by the number of vertices already
    /// added. Example: after a 4-vertex mesh, index 0 of the next mesh becomes 4.
    /// </summary>
    private static CadMeshData CombineMeshes(IEnumerable<CadMeshData> meshes)
    {
        var vertices = new List<CadMeshVertex>();
        var indices = new List<int>();
        foreach (CadMeshData mesh in meshes)
        {
            int vertexOffset = vertices.Count;
            vertices.AddRange(mesh.Vertices);
            indices.AddRange(mesh.TriangleIndices.Select(index => index + vertexOffset));
        }

        var result = new CadMeshData(vertices.ToArray(), indices.ToArray());
        result.Validate();
        return result;
    }

    /// <summary>
    /// Uses path halving: each visited node is pointed at its grandparent, which shortens later
    /// searches.
    /// </summary>
    private static int FindRoot(int[] parents, int value)
    {
        while (parents[value] != value)
        {
            parents[value] = parents[parents[value]];
            value = parents[value];
        }
        return value;
    }

    /// <summary>
    /// Union by rank. The lower-ranked root is attached under the higher one, and rank grows only
    /// when the two ranks are equal, which keeps trees shallow.
    /// </summary>
    private static void UnionSets(int[] parents, byte[] ranks, int first, int second)
    {
        int firstRoot = FindRoot(parents, first);
        int secondRoot = FindRoot(parents, second);
        if (firstRoot == secondRoot)
        {
            return;
        }

        if (ranks[firstRoot] < ranks[secondRoot])
        {
            (firstRoot, secondRoot) = (secondRoot, firstRoot);
        }

        parents[secondRoot] = firstRoot;
        if (ranks[firstRoot] == ranks[secondRoot])
        {
            ranks[firstRoot]++;
        }
    }

    private static CadVector3 Add(CadVector3 first, CadVector3 second) =>
        new(first.X + second.X, first.Y + second.Y, first.Z + second.Z);

    private static CadVector3 Scale(CadVector3 value, double scale) =>
        new(value.X * scale, value.Y * scale, value.Z * scale);

    private static double Dot(CadVector3 first, CadVector3 second) =>
        first.X * second.X + first.Y * second.Y + first.Z * second.Z;

    /// <summary>
    /// Right-handed cross product. For a triangle wound counter-clockwise as seen from outside,
    /// (second − first) × (third − first) points outward.
    /// </summary>
    private static CadVector3 Cross(CadVector3 first, CadVector3 second) => new(
        first.Y * second.Z - first.Z * second.Y,
        first.Z * second.X - first.X * second.Z,
        first.X * second.Y - first.Y * second.X);

    /// <summary>
    /// The squared cross length is the squared doubled area, so the threshold means a doubled area
    /// of at most 1e-10 in absolute units. Example: (0,0,0), (1e-6,0,0), (0,1e-5,0) gives 1e-11,
    /// squared 1e-22, so the triangle is degenerate.
    /// </summary>
    private static bool IsDegenerate(
        CadVector3 first, CadVector3 second, CadVector3 third)
    {
        CadVector3 normal = Cross(second - first, third - first);
        return Dot(normal, normal) <= 1e-20;
    }

    /// <summary>
    /// Uses the same 1e-10 threshold as IsDegenerate, so any triangle that passes IsDegenerate can
    /// be normalized without throwing.
    /// </summary>
    private static CadVector3 Normalize(CadVector3 value)
    {
        double length = Math.Sqrt(Dot(value, value));
        if (length <= 1e-10)
        {
            throw new InvalidDataException("布尔网格包含退化多边形。");
        }

        return Scale(value, 1.0 / length);
    }

    /// <summary>
    /// Used for interpolated vertex normals, where opposite normals can cancel. Interpolating
    /// (0,0,1) and (0,0,−1) at 0.5 gives the zero vector instead of an exception.
    /// </summary>
    private static CadVector3 NormalizeOrZero(CadVector3 value)
    {
        double length = Math.Sqrt(Dot(value, value));
        return length <= 1e-10 ? CadVector3.Zero : Scale(value, 1.0 / length);
    }

    /// <summary>
    /// Looks for an edge of first whose endpoints lie on opposite sides of second's plane, each by
    /// more than tolerance. The point where that edge crosses the plane must also lie inside second
    /// by more than tolerance from each of its edges. Grazing, touching, and crossings right at an
    /// edge therefore do not count. Only edges of first are tested, so callers try both argument
    /// orders.
    /// </summary>
    private static bool AssemblyProperCross(
        TriangleGeometry first, TriangleGeometry second, double tolerance)
    {
        CadVector3 normal = Cross(second.Second - second.First, second.Third - second.First);
        double normalLength = Math.Sqrt(Dot(normal, normal));
        CadVector3[] corners = [first.First, first.Second, first.Third];
        for (int edge = 0; edge < 3; edge++)
        {
            CadVector3 start = corners[edge];
            CadVector3 end = corners[(edge + 1) % 3];
            // Dividing by the normal length gives true signed distances, so tolerance is in the
            // mesh's length units.
            double startDistance = Dot(start - second.First, normal) / normalLength;
            double endDistance = Dot(end - second.First, normal) / normalLength;
            if ((startDistance > tolerance && endDistance < -tolerance) ||
                (endDistance > tolerance && startDistance < -tolerance))
            {
                // The interpolation factor is the fraction of the edge before the plane. Example:
                // distances 2 and −1 give 2 / 3 along the edge.
                CadVector3 crossing = start + AssemblyScale(
                    end - start, startDistance / (startDistance - endDistance));
                CadVector3 firstEdge = second.Second - second.First;
                CadVector3 secondEdge = second.Third - second.First;
                CadVector3 offset = crossing - second.First;
                double firstEdgeSquared = Dot(firstEdge, firstEdge);
                double secondEdgeSquared = Dot(secondEdge, secondEdge);
                double edgeDot = Dot(firstEdge, secondEdge);
                double offsetFirst = Dot(offset, firstEdge);
                double offsetSecond = Dot(offset, secondEdge);
                double determinant = firstEdgeSquared * secondEdgeSquared - edgeDot * edgeDot;
                // u and v solve for the crossing as first + u·firstEdge + v·secondEdge using the
                // Gram determinant. The determinant is the squared doubled area, so its root is
                // the doubled area.
                double u = (offsetFirst * secondEdgeSquared - offsetSecond * edgeDot) / determinant;
                double v = (offsetSecond * firstEdgeSquared - offsetFirst * edgeDot) / determinant;
                double doubleArea = Math.Sqrt(determinant);
                double thirdEdgeLength = Math.Sqrt(AssemblyLengthSquared(second.Third - second.Second));
                // u times the doubled area over the length of secondEdge is the distance from the
                // crossing to that edge's line. The same pattern with v and with 1 − u − v gives
                // the distances to the other two edges.
                if (u * doubleArea / Math.Sqrt(secondEdgeSquared) > tolerance &&
                    v * doubleArea / Math.Sqrt(firstEdgeSquared) > tolerance &&
                    (1.0 - u - v) * doubleArea / thirdEdgeLength > tolerance)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Per-axis gap between two boxes, zero where they overlap, combined into a squared Euclidean
    /// distance.
    /// </summary>
    private static double AssemblyBoundsDistanceSquared(TriangleGeometry first, TriangleGeometry second)
    {
        double dx = Math.Max(0, Math.Max(first.Minimum.X - second.Maximum.X, second.Minimum.X - first.Maximum.X));
        double dy = Math.Max(0, Math.Max(first.Minimum.Y - second.Maximum.Y, second.Minimum.Y - first.Maximum.Y));
        double dz = Math.Max(0, Math.Max(first.Minimum.Z - second.Maximum.Z, second.Minimum.Z - first.Maximum.Z));
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>
    /// Minimum over six point-to-triangle and nine edge-to-edge distances. For triangles that do
    /// not cross, this is their exact separation. For crossing triangles it can be positive, which
    /// is why MeasureAssemblySurfaceDistance rules out crossings first.
    /// </summary>
    private static double AssemblyTriangleDistanceSquared(TriangleGeometry first, TriangleGeometry second)
    {
        CadVector3[] firstCorners = [first.First, first.Second, first.Third];
        CadVector3[] secondCorners = [second.First, second.Second, second.Third];
        double best = double.PositiveInfinity;
        foreach (CadVector3 corner in firstCorners)
        {
            best = Math.Min(best, AssemblyPointTriangleSquared(corner, second));
        }

        foreach (CadVector3 corner in secondCorners)
        {
            best = Math.Min(best, AssemblyPointTriangleSquared(corner, first));
        }

        for (int firstEdge = 0; firstEdge < 3; firstEdge++)
        {
            for (int secondEdge = 0; secondEdge < 3; secondEdge++)
            {
                best = Math.Min(best, AssemblySegmentsSquared(
                    firstCorners[firstEdge], firstCorners[(firstEdge + 1) % 3],
                    secondCorners[secondEdge], secondCorners[(secondEdge + 1) % 3]));
            }
        }

        return best;
    }

    /// <summary>
    /// Finds which region of the triangle is closest to the point: one of the three corners, one of
    /// the three edges, or the interior. It uses dot products with the edges and checks the regions
    /// in that order. The squared distance to the closest point in that region is returned.
    /// </summary>
    private static double AssemblyPointTriangleSquared(CadVector3 point, TriangleGeometry triangle)
    {
        CadVector3 ab = triangle.Second - triangle.First;
        CadVector3 ac = triangle.Third - triangle.First;
        CadVector3 ap = point - triangle.First;
        double d1 = Dot(ab, ap);
        double d2 = Dot(ac, ap);
        if (d1 <= 0 && d2 <= 0)
        {
            return Dot(ap, ap);
        }

        CadVector3 bp = point - triangle.Second;
        double d3 = Dot(ab, bp);
        double d4 = Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3)
        {
            return Dot(bp, bp);
        }

        // vc, vb and va are unnormalized barycentric coordinates. A non-positive value puts the
        // projection outside the opposite edge.
        double vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0)
        {
            return AssemblyLengthSquared(point - (triangle.First + AssemblyScale(ab, d1 / (d1 - d3))));
        }

        CadVector3 cp = point - triangle.Third;
        double d5 = Dot(ab, cp);
        double d6 = Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6)
        {
            return Dot(cp, cp);
        }

        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0)
        {
            return AssemblyLengthSquared(point - (triangle.First + AssemblyScale(ac, d2 / (d2 - d6))));
        }

        double va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
        {
            return AssemblyLengthSquared(point - (triangle.Second + AssemblyScale(
                triangle.Third - triangle.Second, (d4 - d3) / (d4 - d3 + d5 - d6))));
        }

        return AssemblyLengthSquared(point - (triangle.First +
            AssemblyScale(ab, vb / (va + vb + vc)) + AssemblyScale(ac, vc / (va + vb + vc))));
    }

    /// <summary>
    /// Finds the closest parameters s on the first segment and t on the second, clamped to [0,1],
    /// then recomputes the other parameter after clamping. Nearly parallel segments (denominator at
    /// most 1e-24) start from s = 0. Callers pass edges of non-degenerate triangles, so neither
    /// squared length is zero.
    /// </summary>
    private static double AssemblySegmentsSquared(
        CadVector3 firstStart, CadVector3 firstEnd, CadVector3 secondStart, CadVector3 secondEnd)
    {
        CadVector3 firstDirection = firstEnd - firstStart;
        CadVector3 secondDirection = secondEnd - secondStart;
        CadVector3 offset = firstStart - secondStart;
        double firstSquared = Dot(firstDirection, firstDirection);
        double directionDot = Dot(firstDirection, secondDirection);
        double secondSquared = Dot(secondDirection, secondDirection);
        double firstOffset = Dot(firstDirection, offset);
        double secondOffset = Dot(secondDirection, offset);
        double denominator = firstSquared * secondSquared - directionDot * directionDot;
        double s = denominator > 1e-24
            ? Math.Clamp((directionDot * secondOffset - secondSquared * firstOffset) / denominator, 0, 1)
            : 0;
        double t = (directionDot * s + secondOffset) / secondSquared;
        if (t < 0)
        {
            t = 0;
            s = Math.Clamp(-firstOffset / firstSquared, 0, 1);
        }
        else if (t > 1)
        {
            t = 1;
            s = Math.Clamp((directionDot - firstOffset) / firstSquared, 0, 1);
        }

        return AssemblyLengthSquared(offset + AssemblyScale(firstDirection, s) - AssemblyScale(secondDirection, t));
    }

    private static double AssemblyLengthSquared(CadVector3 value) => Dot(value, value);

    private static CadVector3 AssemblyScale(CadVector3 value, double factor) =>
        new(value.X * factor, value.Y * factor, value.Z * factor);

    /// <summary>
    /// Snaps coordinates to a 1e-6 grid so corners from different vertex entries can be compared
    /// exactly. Points within 5e-7 can still land on different keys when they straddle a rounding
    /// boundary. Example: 0.1234564 maps to 123456 and 0.1234566 to 123457.
    /// </summary>
    private readonly record struct PositionKey(long X, long Y, long Z)
    {
        private const double Quantization = 1_000_000.0;

        /// <summary>
        /// In a checked context, casting a NaN or out-of-range double to long throws
        /// OverflowException instead of producing a wrapped key.
        /// </summary>
        public static PositionKey From(CadVector3 value) => checked(new PositionKey(
            (long)Math.Round(value.X * Quantization),
            (long)Math.Round(value.Y * Quantization),
            (long)Math.Round(value.Z * Quantization)));
    }

    /// <summary>
    /// A triangle's corners with their axis-aligned bounds cached, so box tests need no
    /// recomputation.
    /// </summary>
    private readonly record struct TriangleGeometry(
        CadVector3 First,
        CadVector3 Second,
        CadVector3 Third,
        CadVector3 Minimum,
        CadVector3 Maximum)
    {
        public static TriangleGeometry Create(
            CadVector3 first, CadVector3 second, CadVector3 third) =>
            new(
                first,
                second,
                third,
                new CadVector3(
                    Math.Min(first.X, Math.Min(second.X, third.X)),
                    Math.Min(first.Y, Math.Min(second.Y, third.Y)),
                    Math.Min(first.Z, Math.Min(second.Z, third.Z))),
                new CadVector3(
                    Math.Max(first.X, Math.Max(second.X, third.X)),
                    Math.Max(first.Y, Math.Max(second.Y, third.Y)),
                    Math.Max(first.Z, Math.Max(second.Z, third.Z))));
    }

    /// <summary>A point projected onto a coordinate plane.</summary>
    private readonly record struct Point2(double X, double Y);

    /// <summary>
    /// Runs shared geometric construction under one cooperative time and work budget.
    /// </summary>
    private sealed class BooleanExecutionContext
    {
        /// <summary>
        /// Work units between automatic checkpoints. Time and cancellation are checked at most
        /// about this often through AddWork.
        /// </summary>
        private const long CheckpointInterval = 1_024;
        private readonly CadBooleanExecutionOptions _options;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private long _workUnits;
        private long _nextCheckpoint = CheckpointInterval;

        /// <summary>
        /// A null options value falls back to InteractiveDefault. Every budget must be positive,
        /// otherwise the constructor throws ArgumentOutOfRangeException.
        /// </summary>
        public BooleanExecutionContext(CadBooleanExecutionOptions? options)
        {
            _options = options ?? CadBooleanExecutionOptions.InteractiveDefault;
            if (_options.MaximumDuration <= TimeSpan.Zero || _options.MaximumInputTriangles <= 0 ||
                _options.MaximumWorkUnits <= 0 || _options.MaximumResultPolygons <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(options), "布尔运算的时间和复杂度预算必须为正数。");
            }
        }

        /// <summary>
        /// Validates each mesh and compares the total triangle count with MaximumInputTriangles
        /// before any geometry is built.
        /// </summary>
        public void ValidateInputs(IReadOnlyList<CadMeshData> meshes)
        {
            long triangles = 0;
            foreach (CadMeshData mesh in meshes)
            {
                ArgumentNullException.ThrowIfNull(mesh);
                mesh.Validate();
                triangles += mesh.TriangleIndices.Length / 3L;
            }

            if (triangles > _options.MaximumInputTriangles)
            {
                throw CreateComplexityException($"输入包含 {triangles} 个三角形，超过移动端安全上限 {_options.MaximumInputTriangles}。");
            }

            Checkpoint();
        }

        /// <summary>
        /// A checkpoint runs only when the total crosses the next threshold, which then moves 1,024
        /// units past the current total. Example: 1,000 plus 30 reaches 1,030, so the next
        /// threshold becomes 2,054. An overrun of the work limit can therefore surface up to one
        /// interval late.
        /// </summary>
        public void AddWork(long amount = 1)
        {
            _workUnits += amount;
            if (_workUnits >= _nextCheckpoint)
            {
                _nextCheckpoint = _workUnits + CheckpointInterval;
                Checkpoint();
            }
        }

        /// <summary>
        /// Checks cancellation first, then elapsed time, then total work. Cancellation throws
        /// OperationCanceledException, and the other two throw the complexity exception.
        /// </summary>
        public void Checkpoint()
        {
            _options.CancellationToken.ThrowIfCancellationRequested();
            if (_stopwatch.Elapsed > _options.MaximumDuration)
            {
                throw CreateComplexityException($"计算时间超过 {_options.MaximumDuration.TotalSeconds:0} 秒。");
            }

            if (_workUnits > _options.MaximumWorkUnits)
            {
                throw CreateComplexityException(
                    $"网格切分工作量超过 {_options.MaximumWorkUnits} 个安全单元。");
            }
        }

        /// <summary>
        /// Caps how many polygons an intermediate or final result may hold. Both Execute and
        /// CsgNode.Build call this.
        /// </summary>
        public void ValidateResult(int polygonCount)
        {
            Checkpoint();
            if (polygonCount > _options.MaximumResultPolygons)
            {
                throw CreateComplexityException(
                    $"中间网格包含 {polygonCount} 个多边形，超过移动端安全上限 {_options.MaximumResultPolygons}。");
            }
        }

        public void Report(string phase, int completedSteps, int totalSteps)
        {
            // Always observe cancellation here, even when the caller supplied no progress
            // sink or the operation has crossed no work-unit interval since the previous checkpoint.
            Checkpoint();
            // The progress sink is optional. Each report carries the phase, step counts,
            // cumulative work units and elapsed time.
            _options.Progress?.Report(new CadBooleanProgress(
                phase, completedSteps, totalSteps, _workUnits, _stopwatch.Elapsed));
        }

        /// <summary>
        /// Puts the detail between a fixed leading and trailing message, so every budget failure
        /// has the same framing.
        /// </summary>
        private static CadBooleanComplexityException CreateComplexityException(string detail) =>
            new("模型布尔运算过于复杂，已安全停止。" +
                detail + "请把文字稍微加深到主体内、减少文字长度，或分批组合后重试。");
    }

    /// <summary>
    /// An immutable set of polygons. Each operation clones both sides into fresh BSP trees and
    /// returns a new solid, so neither operand is changed.
    /// </summary>
    private sealed class CsgSolid(
        IReadOnlyList<CsgPolygon> polygons, BooleanExecutionContext context)
    {
        public IReadOnlyList<CsgPolygon> Polygons { get; } = polygons;

        /// <summary>
        /// Follows the identity A − B = ~(~A ∪ B). After A is inverted, the steps are the same as
        /// Union's, and the final invert turns the result back to facing outward.
        /// </summary>
        public CsgSolid Subtract(CsgSolid other)
        {
            var first = new CsgNode(Polygons.Select(polygon => polygon.Clone()), context);
            var second = new CsgNode(other.Polygons.Select(polygon => polygon.Clone()), context);
            first.Invert();
            first.ClipTo(second);
            second.ClipTo(first);
            second.Invert();
            second.ClipTo(first);
            second.Invert();
            first.Build(second.AllPolygons());
            first.Invert();
            return new CsgSolid(first.AllPolygons(), context);
        }

        public CsgSolid Union(CsgSolid other)
        {
            var first = new CsgNode(Polygons.Select(polygon => polygon.Clone()), context);
            var second = new CsgNode(other.Polygons.Select(polygon => polygon.Clone()), context);
            // Clipping each tree against the other removes the parts of each surface that lie
            // inside the other solid. The invert, clip and invert of the second tree removes its
            // faces that are coplanar with faces kept in the first, so a shared face appears once.
            first.ClipTo(second);
            second.ClipTo(first);
            second.Invert();
            second.ClipTo(first);
            second.Invert();
            // The second tree's surviving polygons are added into the first tree, which reuses its
            // existing split planes.
            first.Build(second.AllPolygons());
            return new CsgSolid(first.AllPolygons(), context);
        }

        public CsgSolid Intersect(CsgSolid other)
        {
            var first = new CsgNode(Polygons.Select(polygon => polygon.Clone()), context);
            var second = new CsgNode(other.Polygons.Select(polygon => polygon.Clone()), context);
            // Follows the identity A ∩ B = ~(~A ∪ ~B). A is inverted first, and B is inverted
            // after being clipped by ~A. The final invert makes the result face outward again.
            first.Invert();
            second.ClipTo(first);
            second.Invert();
            first.ClipTo(second);
            second.ClipTo(first);
            first.Build(second.AllPolygons());
            first.Invert();
            return new CsgSolid(first.AllPolygons(), context);
        }
    }

    /// <summary>
    /// A BSP node: one split plane, the polygons lying in it, and optional front and back children.
    /// Every recursive method passes its depth to EnsureDepth, so trees deeper than 512 levels
    /// throw InvalidOperationException instead of overflowing the stack.
    /// </summary>
    private sealed class CsgNode
    {
        private const int MaximumTreeDepth = 512;
        private readonly BooleanExecutionContext _context;
        private readonly List<CsgPolygon> _polygons = [];
        private CsgPlane? _plane;
        private CsgNode? _front;
        private CsgNode? _back;

        public CsgNode(BooleanExecutionContext context)
        {
            _context = context;
        }

        public CsgNode(IEnumerable<CsgPolygon> polygons, BooleanExecutionContext context)
        {
            _context = context;
            Build(polygons);
        }

        public CsgNode Clone() => Clone(0);

        /// <summary>
        /// Deep copy of planes, polygons and children, so flipping or clipping the copy leaves this
        /// tree as it was.
        /// </summary>
        private CsgNode Clone(int depth)
        {
            EnsureDepth(depth);
            var node = new CsgNode(_context) { _plane = _plane?.Clone() };
            node._polygons.AddRange(_polygons.Select(polygon => polygon.Clone()));
            node._front = _front?.Clone(depth + 1);
            node._back = _back?.Clone(depth + 1);
            return node;
        }

        public void Invert() => Invert(0);

        /// <summary>
        /// Flips every polygon and plane and swaps the children, so the tree then describes the
        /// complement of the solid. Charges one unit per polygon plus one per node.
        /// </summary>
        private void Invert(int depth)
        {
            EnsureDepth(depth);
            _context.AddWork(_polygons.Count + 1);
            foreach (CsgPolygon polygon in _polygons)
            {
                polygon.Flip();
            }

            _plane?.Flip();
            _front?.Invert(depth + 1);
            _back?.Invert(depth + 1);
            (_front, _back) = (_back, _front);
        }

        /// <summary>Returns polygons from the supplied collection that are outside this BSP.</summary>
        public List<CsgPolygon> ClipPolygons(IEnumerable<CsgPolygon> polygons) =>
            ClipPolygons(polygons, 0);

        /// <summary>
        /// Sends each polygon down the tree, splitting it at each plane. Polygons coplanar with a
        /// plane go to front when they face the same way and to back otherwise. A node without a
        /// plane was built from nothing, so it returns copies unchanged.
        /// </summary>
        private List<CsgPolygon> ClipPolygons(IEnumerable<CsgPolygon> polygons, int depth)
        {
            EnsureDepth(depth);
            _context.Checkpoint();
            if (_plane is null)
            {
                CsgPolygon[] copies = polygons.Select(polygon => polygon.Clone()).ToArray();
                _context.AddWork(copies.Length);
                return copies.ToList();
            }

            var front = new List<CsgPolygon>();
            var back = new List<CsgPolygon>();
            foreach (CsgPolygon polygon in polygons)
            {
                _context.AddWork();
                _plane.SplitPolygon(polygon, front, back, front, back, _context);
            }

            if (_front is not null)
            {
                front = _front.ClipPolygons(front, depth + 1);
            }

            if (_back is not null)
            {
                back = _back.ClipPolygons(back, depth + 1);
            }
            else
            {
                // With no back child, the region behind this plane is inside the solid, so
                // fragments there are removed.
                back.Clear();
            }

            front.AddRange(back);
            return front;
        }

        public void ClipTo(CsgNode other) => ClipTo(other, 0);

        /// <summary>
        /// Replaces each node's own polygons with the parts outside other, across the whole tree.
        /// The planes and tree shape stay unchanged.
        /// </summary>
        private void ClipTo(CsgNode other, int depth)
        {
            EnsureDepth(depth);
            _context.Checkpoint();
            List<CsgPolygon> clipped = other.ClipPolygons(_polygons);
            _polygons.Clear();
            _polygons.AddRange(clipped);
            _front?.ClipTo(other, depth + 1);
            _back?.ClipTo(other, depth + 1);
        }

        public List<CsgPolygon> AllPolygons() => AllPolygons(0);

        /// <summary>
        /// Returns clones of the polygons in node, front, back order, so later changes to the
        /// result do not affect the tree.
        /// </summary>
        private List<CsgPolygon> AllPolygons(int depth)
        {
            EnsureDepth(depth);
            _context.AddWork(_polygons.Count + 1);
            var result = _polygons.Select(polygon => polygon.Clone()).ToList();
            if (_front is not null)
            {
                result.AddRange(_front.AllPolygons(depth + 1));
            }

            if (_back is not null)
            {
                result.AddRange(_back.AllPolygons(depth + 1));
            }

            return result;
        }

        public void Build(IEnumerable<CsgPolygon> source) => Build(source, 0);

        /// <summary>
        /// Adds polygons to the tree. A node keeps its plane once chosen, so later Build calls,
        /// such as the merge step of Union, file new polygons under the existing splits. Polygons
        /// coplanar with the plane stay at this node in either orientation.
        /// </summary>
        private void Build(IEnumerable<CsgPolygon> source, int depth)
        {
            EnsureDepth(depth);
            _context.Checkpoint();
            CsgPolygon[] polygons = source.ToArray();
            _context.AddWork(polygons.Length);
            if (polygons.Length == 0)
            {
                return;
            }

            // A plane is only chosen when the node has none, which happens on the first non-empty
            // build.
            _plane ??= SelectSplitPlane(polygons);

            var front = new List<CsgPolygon>();
            var back = new List<CsgPolygon>();
            foreach (CsgPolygon polygon in polygons)
            {
                _context.AddWork();
                _plane.SplitPolygon(polygon, _polygons, _polygons, front, back, _context);
            }

            // Counts this node's polygons plus those still waiting for the subtrees, so a split
            // that multiplies fragments is stopped early.
            _context.ValidateResult(_polygons.Count + front.Count + back.Count);
            if (front.Count > 0)
            {
                _front ??= new CsgNode(_context);
                _front.Build(front, depth + 1);
            }

            if (back.Count > 0)
            {
                _back ??= new CsgNode(_context);
                _back.Build(back, depth + 1);
            }
        }

        /// <summary>
        /// Samples up to eight polygons spread evenly across the list. Each sample's plane is
        /// scored as four times the spanning count plus the front-back imbalance, and the lowest
        /// score wins. Example: with 100 polygons the samples are 0, 12, 25, 37, 50, 62, 75, 87. A
        /// plane with 3 spanning, 40 front and 50 back scores 22.
        /// </summary>
        private CsgPlane SelectSplitPlane(IReadOnlyList<CsgPolygon> polygons)
        {
            int stride = Math.Min(polygons.Count, 8);
            var bestPlane = polygons[0].Plane;
            long bestScore = long.MaxValue;
            for (int sample = 0; sample < stride; sample++)
            {
                int index = sample * polygons.Count / stride;
                CsgPlane plane = polygons[index].Plane;
                int front = 0, back = 0, spanning = 0;
                foreach (CsgPolygon polygon in polygons)
                {
                    _context.AddWork();
                    switch (plane.ClassifyPolygon(polygon))
                    {
                        case CsgPlane.Front: front++; break;
                        case CsgPlane.Back: back++; break;
                        case CsgPlane.Spanning: spanning++; break;
                    }
                }

                long score = (long)spanning * 4 + Math.Abs(front - back);
                if (score < bestScore)
                {
                    bestScore = score;
                    bestPlane = plane;
                    // A plane with no spanning polygons and an imbalance of at most one cannot be
                    // beaten by the score, so sampling stops.
                    if (spanning == 0 && Math.Abs(front - back) <= 1)
                    {
                        break;
                    }
                }
            }

            // Returns a copy because Invert flips the node's plane and each polygon's plane
            // separately. A shared instance would be flipped twice and end up unchanged.
            return bestPlane.Clone();
        }

        /// <summary>
        /// Depth grows by one per tree level. The limit bounds recursion in Clone, Invert, ClipTo,
        /// ClipPolygons, AllPolygons and Build.
        /// </summary>
        private static void EnsureDepth(int depth)
        {
            if (depth > MaximumTreeDepth)
            {
                throw new InvalidOperationException("布尔网格 BSP 深度超过安全上限，请简化模型后重试。");
            }
        }
    }

    /// <summary>
    /// A convex polygon in one plane with at least three vertices, wound counter-clockwise when
    /// seen from the side its plane normal points to.
    /// </summary>
    private sealed class CsgPolygon
    {
        public CsgPolygon(IEnumerable<CsgVertex> vertices) : this(vertices, null)
        {
        }

        public CsgPolygon(IEnumerable<CsgVertex> vertices, CsgPlane? plane)
        {
            Vertices = vertices.ToList();
            if (Vertices.Count < 3)
            {
                throw new InvalidDataException("布尔多边形至少需要三个顶点。");
            }

            // Split fragments pass their parent's plane. This avoids recomputing a plane from
            // their first three vertices, which could be nearly collinear and make FromPoints
            // throw.
            Plane = plane ?? CsgPlane.FromPoints(
                Vertices[0].Position, Vertices[1].Position, Vertices[2].Position);
        }

        public List<CsgVertex> Vertices { get; }
        public CsgPlane Plane { get; private set; }

        /// <summary>
        /// Copies the vertices and the plane, so flipping the clone leaves the original unchanged.
        /// </summary>
        public CsgPolygon Clone() => new(Vertices.Select(vertex => vertex.Clone()), Plane.Clone());

        /// <summary>
        /// Reverses the winding and negates the vertex normals and the plane, so the polygon keeps
        /// a consistent orientation after it faces the other way.
        /// </summary>
        public void Flip()
        {
            Vertices.Reverse();
            for (int index = 0; index < Vertices.Count; index++)
            {
                Vertices[index] = Vertices[index].Flip();
            }

            Plane.Flip();
        }
    }

    /// <summary>
    /// A plane stored as a unit normal and W, the dot of the normal with a point on the plane.
    /// Front and Back are bit flags, and Spanning equals Front OR Back, so OR-ing the vertex
    /// classes gives the polygon's class. Points within 1e-5 of the plane count as on it.
    /// </summary>
    private sealed class CsgPlane
    {
        internal const int Coplanar = 0;
        internal const int Front = 1;
        internal const int Back = 2;
        internal const int Spanning = 3;
        private const double Epsilon = 1e-5;

        private CsgPlane(CadVector3 normal, double w)
        {
            Normal = normal;
            W = w;
        }

        public CadVector3 Normal { get; private set; }
        public double W { get; private set; }

        /// <summary>
        /// The normal follows the right-hand rule from the winding. Degenerate points make
        /// Normalize throw InvalidDataException.
        /// </summary>
        public static CsgPlane FromPoints(CadVector3 first, CadVector3 second, CadVector3 third)
        {
            CadVector3 normal = Normalize(Cross(second - first, third - first));
            return new CsgPlane(normal, Dot(normal, first));
        }

        public CsgPlane Clone() => new(Normal, W);

        public void Flip()
        {
            Normal = Scale(Normal, -1.0);
            W = -W;
        }

        /// <summary>
        /// ORs the vertex classes: all on the plane gives Coplanar, any vertex on both sides gives
        /// Spanning.
        /// </summary>
        public int ClassifyPolygon(CsgPolygon polygon)
        {
            int result = Coplanar;
            foreach (CsgVertex vertex in polygon.Vertices)
            {
                double distance = Dot(Normal, vertex.Position) - W;
                result |= distance < -Epsilon ? Back : distance > Epsilon ? Front : Coplanar;
            }

            return result;
        }

        /// <summary>
        /// Classifies each vertex and routes the whole polygon, or splits it when it spans the
        /// plane. Example: distances +1, −1, +2 cut edge 0–1 at 0.5 and edge 1–2 at 1/3. This gives
        /// a front quad (v0, i01, i12, v2) and a back triangle (i01, v1, i12). Build passes the
        /// same list for both coplanar outputs so the node keeps them, and ClipPolygons passes
        /// front and back.
        /// </summary>
        public void SplitPolygon(
            CsgPolygon polygon,
            ICollection<CsgPolygon> coplanarFront,
            ICollection<CsgPolygon> coplanarBack,
            ICollection<CsgPolygon> front,
            ICollection<CsgPolygon> back,
            BooleanExecutionContext context)
        {
            context.AddWork(polygon.Vertices.Count);
            int polygonType = Coplanar;
            var types = new int[polygon.Vertices.Count];
            for (int index = 0; index < polygon.Vertices.Count; index++)
            {
                double distance = Dot(Normal, polygon.Vertices[index].Position) - W;
                int type = distance < -Epsilon ? Back : distance > Epsilon ? Front : Coplanar;
                polygonType |= type;
                types[index] = type;
            }

            switch (polygonType)
            {
                case Coplanar:
                    // A coplanar polygon facing the same way as this plane counts as front, and
                    // one facing the opposite way counts as back.
                    if (Dot(Normal, polygon.Plane.Normal) > 0)
                    {
                        coplanarFront.Add(polygon.Clone());
                    }
                    else
                    {
                        coplanarBack.Add(polygon.Clone());
                    }

                    break;
                case Front:
                    front.Add(polygon.Clone());
                    break;
                case Back:
                    back.Add(polygon.Clone());
                    break;
                case Spanning:
                    context.AddWork(polygon.Vertices.Count * 2);
                    var frontVertices = new List<CsgVertex>();
                    var backVertices = new List<CsgVertex>();
                    for (int index = 0; index < polygon.Vertices.Count; index++)
                    {
                        int nextIndex = (index + 1) % polygon.Vertices.Count;
                        int type = types[index];
                        int nextType = types[nextIndex];
                        CsgVertex vertex = polygon.Vertices[index];
                        CsgVertex nextVertex = polygon.Vertices[nextIndex];
                        if (type != Back)
                        {
                            // Vertices on the plane go into both fragments, so the two halves
                            // share the cut edge.
                            frontVertices.Add(vertex.Clone());
                        }

                        if (type != Front)
                        {
                            backVertices.Add(vertex.Clone());
                        }

                        if ((type | nextType) == Spanning)
                        {
                            CadVector3 delta = nextVertex.Position - vertex.Position;
                            double denominator = Dot(Normal, delta);
                            if (Math.Abs(denominator) < Epsilon)
                            {
                                continue;
                            }

                            // amount is the fraction along the edge where the signed distance
                            // reaches zero, measured from vertex toward nextVertex.
                            double amount = (W - Dot(Normal, vertex.Position)) / denominator;
                            CsgVertex intersection = vertex.Interpolate(nextVertex, amount);
                            frontVertices.Add(intersection);
                            backVertices.Add(intersection.Clone());
                        }
                    }

                    // A fragment needs three vertices to form a polygon. Anything smaller is
                    // dropped.
                    if (frontVertices.Count >= 3)
                    {
                        front.Add(new CsgPolygon(frontVertices, polygon.Plane.Clone()));
                    }

                    if (backVertices.Count >= 3)
                    {
                        back.Add(new CsgPolygon(backVertices, polygon.Plane.Clone()));
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Immutable position and normal. Flip and Interpolate return new instances.
    /// </summary>
    private sealed class CsgVertex(CadVector3 position, CadVector3 normal)
    {
        public CadVector3 Position { get; } = position;
        public CadVector3 Normal { get; } = normal;

        public CsgVertex Clone() => new(Position, Normal);

        public CsgVertex Flip() => new(Position, Scale(Normal, -1.0));

        /// <summary>
        /// Position is interpolated linearly. The normal is interpolated and renormalized, falling
        /// back to zero when the two normals cancel.
        /// </summary>
        public CsgVertex Interpolate(CsgVertex other, double amount)
        {
            var position = Add(Position, Scale(other.Position - Position, amount));
            var normal = NormalizeOrZero(
                Add(Normal, Scale(other.Normal - Normal, amount)));
            return new CsgVertex(position, normal);
        }
    }

    /// <summary>
    /// Static AABB bounding-volume hierarchy over triangles. It is immutable after construction.
    /// </summary>
    private sealed class TriangleBoundsTree
    {
        /// <summary>
        /// Maximum triangles per leaf. Larger ranges are split at the median.
        /// </summary>
        private const int LeafSize = 8;
        private readonly TriangleGeometry[] _triangles;
        /// <summary>
        /// Permutation of triangle indices. Each leaf refers to a contiguous range of it, and
        /// Select reorders it during construction.
        /// </summary>
        private readonly int[] _order;
        /// <summary>
        /// Box centers per axis, kept as separate arrays so Select can partition on one axis by
        /// indexing a key array.
        /// </summary>
        private readonly double[][] _centroids;
        /// <summary>
        /// Flat node list with the root at index 0. Interior nodes store the indices of their
        /// children.
        /// </summary>
        private readonly List<Node> _nodes;
        private readonly CancellationToken _token;

        /// <summary>
        /// A leaf has Count &gt; 0 and covers order[Start, Start + Count). An interior node has
        /// Count 0 and valid Left and Right.
        /// </summary>
        private readonly record struct Node(
            CadVector3 Minimum,
            CadVector3 Maximum,
            int Left,
            int Right,
            int Start,
            int Count)
        {
            public bool IsLeaf => Count > 0;
        }

        /// <summary>
        /// Construction is skipped for an empty triangle array. The tree then has no nodes, and
        /// every query returns at once.
        /// </summary>
        public TriangleBoundsTree(TriangleGeometry[] triangles, CancellationToken token)
        {
            _triangles = triangles;
            _token = token;
            _order = Enumerable.Range(0, triangles.Length).ToArray();
            _centroids = new double[3][];
            for (int axis = 0; axis < 3; axis++)
            {
                _centroids[axis] = new double[triangles.Length];
            }

            for (int i = 0; i < triangles.Length; i++)
            {
                _centroids[0][i] = (triangles[i].Minimum.X + triangles[i].Maximum.X) * 0.5;
                _centroids[1][i] = (triangles[i].Minimum.Y + triangles[i].Maximum.Y) * 0.5;
                _centroids[2][i] = (triangles[i].Minimum.Z + triangles[i].Maximum.Z) * 0.5;
            }

            // Rough capacity guess. The list still grows if more nodes are needed.
            _nodes = new List<Node>(Math.Max(1, triangles.Length / LeafSize * 2));
            if (triangles.Length != 0)
            {
                Build(0, triangles.Length);
            }
        }

        public TriangleGeometry this[int index] => _triangles[index];

        /// <summary>
        /// Replaces result with the indices of triangles whose boxes overlap the query box, widened
        /// by slack. The traversal uses a fixed 64-entry stack. Median splits keep the depth near
        /// log2 of count / 8, well under that size for int-sized arrays.
        /// </summary>
        public void Overlapping(
            CadVector3 minimum, CadVector3 maximum, double slack, List<int> result)
        {
            result.Clear();
            if (_nodes.Count == 0)
            {
                return;
            }

            Span<int> stack = stackalloc int[64];
            int cursor = 0;
            stack[cursor++] = 0;
            while (cursor > 0)
            {
                Node node = _nodes[stack[--cursor]];
                if (!BoxesOverlap(node.Minimum, node.Maximum, minimum, maximum, slack))
                {
                    continue;
                }

                if (node.IsLeaf)
                {
                    for (int position = node.Start; position < node.Start + node.Count; position++)
                    {
                        int index = _order[position];
                        if (BoxesOverlap(_triangles[index].Minimum, _triangles[index].Maximum, minimum, maximum, slack))
                        {
                            result.Add(index);
                        }
                    }
                }
                else
                {
                    stack[cursor++] = node.Left;
                    stack[cursor++] = node.Right;
                }
            }
        }

        /// <summary>
        /// Counts triangles hit by the ray from origin, descending only into boxes the padded ray
        /// test accepts. Each exact triangle test costs one work unit on the supplied context.
        /// </summary>
        public int CountRayHits(
            CadVector3 origin, CadVector3 direction, BooleanExecutionContext context)
        {
            if (_nodes.Count == 0)
            {
                return 0;
            }

            int hits = 0;
            Span<int> stack = stackalloc int[64];
            int cursor = 0;
            stack[cursor++] = 0;
            while (cursor > 0)
            {
                Node node = _nodes[stack[--cursor]];
                if (!RayHitsBox(origin, direction, node.Minimum, node.Maximum))
                {
                    continue;
                }

                if (node.IsLeaf)
                {
                    for (int position = node.Start; position < node.Start + node.Count; position++)
                    {
                        context.AddWork();
                        if (RayIntersectsTriangle(origin, direction, _triangles[_order[position]]))
                        {
                            hits++;
                        }
                    }
                }
                else
                {
                    stack[cursor++] = node.Left;
                    stack[cursor++] = node.Right;
                }
            }

            return hits;
        }

        /// <summary>
        /// Branch-and-bound search for the squared distance from the query triangle to the nearest
        /// tree triangle. best is shared across calls, so each query prunes against the smallest
        /// distance found so far. work is also shared: the search returns false once it passes
        /// limit, keeping the best value found. Cancellation is checked every 1,024 exact tests.
        /// </summary>
        public bool Nearest(
            TriangleGeometry query, ref double best, ref long work, long limit)
        {
            if (_nodes.Count == 0)
            {
                return true;
            }

            Span<int> stack = stackalloc int[64];
            int cursor = 0;
            stack[cursor++] = 0;
            while (cursor > 0)
            {
                Node node = _nodes[stack[--cursor]];
                if (BoxDistanceSquared(node.Minimum, node.Maximum, query.Minimum, query.Maximum) >= best)
                {
                    continue;
                }

                if (node.IsLeaf)
                {
                    for (int position = node.Start; position < node.Start + node.Count; position++)
                    {
                        TriangleGeometry triangle = _triangles[_order[position]];
                        if (BoxDistanceSquared(triangle.Minimum, triangle.Maximum, query.Minimum, query.Maximum) >= best)
                        {
                            continue;
                        }

                        if (++work > limit)
                        {
                            return false;
                        }

                        if ((work & 1023) == 0)
                        {
                            _token.ThrowIfCancellationRequested();
                        }

                        best = Math.Min(
                            best, AssemblyTriangleDistanceSquared(query, triangle));
                    }
                }
                else
                {
                    Node left = _nodes[node.Left], right = _nodes[node.Right];
                    double leftDistance = BoxDistanceSquared(
                        left.Minimum, left.Maximum, query.Minimum, query.Maximum);
                    double rightDistance = BoxDistanceSquared(
                        right.Minimum, right.Maximum, query.Minimum, query.Maximum);
                    // The nearer child is pushed last so it pops first, which tightens best sooner
                    // and prunes more of the farther child.
                    if (leftDistance > rightDistance)
                    {
                        stack[cursor++] = node.Left;
                        stack[cursor++] = node.Right;
                    }
                    else
                    {
                        stack[cursor++] = node.Right;
                        stack[cursor++] = node.Left;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reserves the node's slot before building the children, so a parent's index is always
        /// below its children's and the root sits at 0. The range is split at its median along the
        /// axis where box centers spread widest. Example: 20 triangles split 10 and 10, and each
        /// half then splits into two leaves of 5.
        /// </summary>
        private int Build(int start, int end)
        {
            _token.ThrowIfCancellationRequested();
            (CadVector3 minimum, CadVector3 maximum) = Bounds(start, end);
            int nodeIndex = _nodes.Count;
            int count = end - start;
            if (count <= LeafSize)
            {
                _nodes.Add(new Node(minimum, maximum, -1, -1, start, count));
                return nodeIndex;
            }

            _nodes.Add(default);
            double minimumX = double.MaxValue, minimumY = double.MaxValue, minimumZ = double.MaxValue;
            double maximumX = double.MinValue, maximumY = double.MinValue, maximumZ = double.MinValue;
            for (int position = start; position < end; position++)
            {
                int triangle = _order[position];
                minimumX = Math.Min(minimumX, _centroids[0][triangle]);
                maximumX = Math.Max(maximumX, _centroids[0][triangle]);
                minimumY = Math.Min(minimumY, _centroids[1][triangle]);
                maximumY = Math.Max(maximumY, _centroids[1][triangle]);
                minimumZ = Math.Min(minimumZ, _centroids[2][triangle]);
                maximumZ = Math.Max(maximumZ, _centroids[2][triangle]);
            }

            double rangeX = maximumX - minimumX, rangeY = maximumY - minimumY, rangeZ = maximumZ - minimumZ;
            int axis = rangeX >= rangeY && rangeX >= rangeZ ? 0 : rangeY >= rangeZ ? 1 : 2;
            int middle = start + count / 2;
            Select(_centroids[axis], start, end, middle);
            int left = Build(start, middle);
            int right = Build(middle, end);
            _nodes[nodeIndex] = new Node(minimum, maximum, left, right, start, 0);
            return nodeIndex;
        }

        /// <summary>
        /// Quickselect with a Hoare partition on _order, keyed by the given axis. Afterwards,
        /// positions before k hold keys no greater than those from k onward. The ranges are not
        /// fully sorted.
        /// </summary>
        private void Select(double[] keys, int start, int end, int k)
        {
            int low = start, high = end - 1;
            while (low < high)
            {
                double pivot = keys[_order[(low + high) >>> 1]];
                int left = low, right = high;
                while (left <= right)
                {
                    while (keys[_order[left]] < pivot)
                    {
                        left++;
                    }

                    while (keys[_order[right]] > pivot)
                    {
                        right--;
                    }

                    if (left <= right)
                    {
                        (_order[left], _order[right]) = (_order[right], _order[left]);
                        left++;
                        right--;
                    }
                }

                if (k <= right)
                {
                    high = right;
                }
                else if (k >= left)
                {
                    low = left;
                }
                else
                {
                    // Positions between right and left hold keys equal to the pivot, so k is
                    // already in place.
                    return;
                }
            }
        }

        /// <summary>
        /// Union of the triangle boxes in order[start, end). Build only calls it on non-empty
        /// ranges.
        /// </summary>
        private (CadVector3 Minimum, CadVector3 Maximum) Bounds(int start, int end)
        {
            double minimumX = double.MaxValue, minimumY = double.MaxValue, minimumZ = double.MaxValue;
            double maximumX = double.MinValue, maximumY = double.MinValue, maximumZ = double.MinValue;
            for (int position = start; position < end; position++)
            {
                TriangleGeometry triangle = _triangles[_order[position]];
                minimumX = Math.Min(minimumX, triangle.Minimum.X);
                minimumY = Math.Min(minimumY, triangle.Minimum.Y);
                minimumZ = Math.Min(minimumZ, triangle.Minimum.Z);
                maximumX = Math.Max(maximumX, triangle.Maximum.X);
                maximumY = Math.Max(maximumY, triangle.Maximum.Y);
                maximumZ = Math.Max(maximumZ, triangle.Maximum.Z);
            }

            return (
                new CadVector3(minimumX, minimumY, minimumZ),
                new CadVector3(maximumX, maximumY, maximumZ));
        }
    }

    /// <summary>
    /// Inclusive box overlap, widened by slack on both sides of every axis.
    /// </summary>
    private static bool BoxesOverlap(
        CadVector3 aMinimum, CadVector3 aMaximum, CadVector3 bMinimum, CadVector3 bMaximum,
        double slack) =>
        aMaximum.X >= bMinimum.X - slack && bMaximum.X >= aMinimum.X - slack &&
        aMaximum.Y >= bMinimum.Y - slack && bMaximum.Y >= aMinimum.Y - slack &&
        aMaximum.Z >= bMinimum.Z - slack && bMaximum.Z >= aMinimum.Z - slack;

    /// <summary>
    /// Squared distance between two boxes, taken from the per-axis gaps. Example: X ranges [0,1]
    /// and [3,4] with Y and Z overlapping give 4.
    /// </summary>
    private static double BoxDistanceSquared(
        CadVector3 aMinimum, CadVector3 aMaximum, CadVector3 bMinimum, CadVector3 bMaximum)
    {
        double dx = Math.Max(0, Math.Max(aMinimum.X - bMaximum.X, bMinimum.X - aMaximum.X));
        double dy = Math.Max(0, Math.Max(aMinimum.Y - bMaximum.Y, bMinimum.Y - aMaximum.Y));
        double dz = Math.Max(0, Math.Max(aMinimum.Z - bMaximum.Z, bMinimum.Z - aMaximum.Z));
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>
    /// Pads the box by MinimumAltitude plus 1e-8 of its largest extent, so rays that graze a face
    /// still reach the exact triangle test. Starting near at 0 rejects boxes wholly behind the
    /// origin.
    /// </summary>
    private static bool RayHitsBox(
        CadVector3 origin, CadVector3 direction, CadVector3 minimum, CadVector3 maximum)
    {
        double extent = MinimumAltitude + 1e-8 * Math.Max(
            maximum.X - minimum.X, Math.Max(maximum.Y - minimum.Y, maximum.Z - minimum.Z));
        double near = 0, far = double.PositiveInfinity;
        return ClipRaySlab(origin.X, direction.X, minimum.X - extent, maximum.X + extent, ref near, ref far) &&
               ClipRaySlab(origin.Y, direction.Y, minimum.Y - extent, maximum.Y + extent, ref near, ref far) &&
               ClipRaySlab(origin.Z, direction.Z, minimum.Z - extent, maximum.Z + extent, ref near, ref far);
    }

    /// <summary>
    /// Finds pairs of nonadjacent triangles that intersect. It is intended for
    /// bounded validation of indexed meshes.
    /// </summary>
    /// <summary>
    /// Smallest distance between the surfaces of two placed part meshes: 0 when a triangle of one
    /// properly crosses a triangle of the other, otherwise the nearest triangle pair found through
    /// the bounds tree. More exact triangle-pair tests than the budget leave the distance null.
    /// </summary>
    public static CadSurfaceDistanceResult MeasureAssemblySurfaceDistance(
        CadMeshData first, CadMeshData second, int budget, CancellationToken token = default)
    {
        // The measurement runs in two phases that share one work counter, so budget caps the exact
        // triangle-pair tests across both.
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        // Skips degenerate triangles. The index + 2 guard ignores a trailing partial triple, and
        // the mesh is not validated here.
        TriangleGeometry[] Triangles(CadMeshData mesh)
        {
            var list = new List<TriangleGeometry>(mesh.TriangleIndices.Length / 3);
            for (int index = 0; index + 2 < mesh.TriangleIndices.Length; index += 3)
            {
                CadVector3 a = mesh.Vertices[mesh.TriangleIndices[index]].Position;
                CadVector3 b = mesh.Vertices[mesh.TriangleIndices[index + 1]].Position;
                CadVector3 c = mesh.Vertices[mesh.TriangleIndices[index + 2]].Position;
                if (!IsDegenerate(a, b, c)) list.Add(TriangleGeometry.Create(a, b, c));
            }
            return list.ToArray();
        }

        TriangleGeometry[] firstTriangles = Triangles(first), secondTriangles = Triangles(second);
        // Either side without a usable triangle gives no distance, with evidence "empty".
        if (firstTriangles.Length == 0 || secondTriangles.Length == 0)
            return new CadSurfaceDistanceResult(null, false, 0, "empty");
        // Only the second mesh is put into the tree, and every triangle of the first mesh queries
        // it.
        var tree = new TriangleBoundsTree(secondTriangles, token);
        long work = 0;
        var candidates = new List<int>();
        // Surfaces that cross each other are at distance 0; grazing contact is left to the nearest
        // search below, which measures it as (close to) 0 as well.
        foreach (TriangleGeometry triangle in firstTriangles)
        {
            // Candidates are second-mesh triangles whose boxes come within MinimumAltitude of this
            // triangle's box.
            tree.Overlapping(triangle.Minimum, triangle.Maximum, MinimumAltitude, candidates);
            foreach (int index in candidates)
            {
                if (++work > budget) return new CadSurfaceDistanceResult(null, false, work, "budget");
                if ((work & 1023) == 0) token.ThrowIfCancellationRequested();
                // Both argument orders are tried because AssemblyProperCross only tests the edges
                // of its first argument.
                if (AssemblyProperCross(triangle, tree[index], MinimumAltitude) ||
                    AssemblyProperCross(tree[index], triangle, MinimumAltitude))
                    return new CadSurfaceDistanceResult(0, true, work, "cross");
            }
        }

        // best starts at infinity and is shared across all queries, so later triangles prune
        // against earlier results.
        double best = double.PositiveInfinity;
        foreach (TriangleGeometry triangle in firstTriangles)
        {
            if (!tree.Nearest(triangle, ref best, ref work, budget))
                return new CadSurfaceDistanceResult(null, false, work, "budget");
        }

        double distance = Math.Sqrt(best);
        // A separation of at most MinimumAltitude is reported as distance 0 with the touch flag
        // set.
        bool touch = distance <= MinimumAltitude;
        return new CadSurfaceDistanceResult(touch ? 0 : distance, touch, work, "nearest");
    }

    /// <summary>
    /// Interference of two placed item meshes: Interference when their surfaces cross or one lies
    /// inside the other, ContactOrNear when the surfaces touch, NoInterferenceDetected when they
    /// are apart, Unknown when the work budget runs out first.
    /// </summary>
    public static CadInterferenceResult InspectAssemblyPair(
        CadMeshData first, CadMeshData second, CancellationToken token = default)
    {
        // Default budgets apply, with the caller's token. The work limit passed on is
        // MaximumWorkUnits clamped to int range.
        var options = new CadBooleanExecutionOptions { CancellationToken = token };
        var distance = MeasureAssemblySurfaceDistance(first, second,
            (int)Math.Min(int.MaxValue, options.MaximumWorkUnits), token);
        // A null distance, from an exhausted budget or an empty mesh, gives Unknown and carries
        // the measurement's evidence.
        if (distance.DistanceMm is not { } gap)
            return new CadInterferenceResult(CadInterferenceStatus.Unknown, distance.Evidence, null, distance.Comparisons);
        if (distance.Evidence == "cross")
            return new CadInterferenceResult(CadInterferenceStatus.Interference, "surfaces-cross", 0, distance.Comparisons);
        // Containment is only checked when the surfaces are apart. Touching pairs are reported as
        // contact without that check.
        if (!distance.SurfacesTouch)
        {
            // Apart surfaces still interfere when one body holds the other whole.
            try
            {
                // A fresh context starts its own time and work budgets for the ray tests. Both
                // meshes passed the same degenerate filter above, so GetTriangles finds triangles.
                var context = new BooleanExecutionContext(options);
                TriangleGeometry[] firstTriangles = GetTriangles(first, context), secondTriangles = GetTriangles(second, context);
                // Since the surfaces do not cross, one vertex of a mesh being inside the other
                // means the whole mesh is inside. Each mesh is tested against the other.
                if (IsPointInsideMesh(secondTriangles[0].First, firstTriangles, context) ||
                    IsPointInsideMesh(firstTriangles[0].First, secondTriangles, context))
                    return new CadInterferenceResult(CadInterferenceStatus.Interference, "contained", gap, distance.Comparisons);
            }
            catch (CadBooleanComplexityException)
            {
                return new CadInterferenceResult(CadInterferenceStatus.Unknown, "budget", gap, distance.Comparisons);
            }
            return new CadInterferenceResult(CadInterferenceStatus.NoInterferenceDetected, "apart", gap, distance.Comparisons);
        }
        return new CadInterferenceResult(CadInterferenceStatus.ContactOrNear, "contact", gap, distance.Comparisons);
    }

    /// <summary>
    /// Caps the check at 1,000,000 triangles. More than that gives an Unknown report without
    /// testing any pair.
    /// </summary>
    public static CadMeshIntersectionReport InspectSelfIntersections(
        CadMeshData mesh,
        long? maximumComparisons = null,
        CancellationToken cancellationToken = default) =>
        InspectSelfIntersectionsWithinCapacity(
            mesh, 1_000_000, maximumComparisons, cancellationToken);

    /// <summary>
    /// Sweeps the triangles along X and tests each pair whose boxes overlap. Pairs that share
    /// corners count only when they fold onto each other. More triangles than the capacity, or
    /// more pair tests than the budget, leave the result unknown.
    /// </summary>
    private static CadMeshIntersectionReport InspectSelfIntersectionsWithinCapacity(
        CadMeshData mesh,
        int maximumTriangles,
        long? maximumComparisons,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        int count = mesh.TriangleIndices.Length / 3;
        // With no budget given, 50,000,000 pair tests are allowed. A negative budget gives Unknown
        // at once.
        long budget = maximumComparisons ?? 50_000_000L;
        if (count > maximumTriangles || budget < 0)
            return new CadMeshIntersectionReport(CadGeometryCheckStatus.Unknown, 0) { EffectiveComparisonBudget = budget };
        var triangles = new TriangleGeometry[count];
        var keys = new PositionKey[count * 3];
        // Slivers have an altitude at most MinimumAltitude. They are skipped on both sides of
        // every pair, so they can never cause a failure.
        var slivers = new bool[count];
        for (int index = 0; index < count; index++)
        {
            CadVector3 first = mesh.Vertices[mesh.TriangleIndices[index * 3]].Position;
            CadVector3 second = mesh.Vertices[mesh.TriangleIndices[index * 3 + 1]].Position;
            CadVector3 third = mesh.Vertices[mesh.TriangleIndices[index * 3 + 2]].Position;
            triangles[index] = TriangleGeometry.Create(first, second, third);
            keys[index * 3] = PositionKey.From(first);
            keys[index * 3 + 1] = PositionKey.From(second);
            keys[index * 3 + 2] = PositionKey.From(third);
            slivers[index] = IsSliver(first, second, third);
        }

        // Sorting by minimum X lets the inner loop stop early: once a triangle starts past i's
        // maximum X plus slack, every later one does too.
        int[] order = Enumerable.Range(0, count).OrderBy(index => triangles[index].Minimum.X).ToArray();
        Span<int> firstShared = stackalloc int[3];
        Span<int> secondShared = stackalloc int[3];
        long comparisons = 0;
        for (int a = 0; a < order.Length; a++)
        {
            int i = order[a];
            if (slivers[i]) continue;
            for (int b = a + 1; b < order.Length; b++)
            {
                int j = order[b];
                if (triangles[j].Minimum.X > triangles[i].Maximum.X + MinimumAltitude) break;
                if (slivers[j] || !BoundsOverlap(triangles[i], triangles[j])) continue;
                // The reported count excludes the test that would have gone over budget.
                if (++comparisons > budget)
                    return new CadMeshIntersectionReport(CadGeometryCheckStatus.Unknown, comparisons - 1) { EffectiveComparisonBudget = budget };
                if ((comparisons & 2047) == 0) cancellationToken.ThrowIfCancellationRequested();
                // Corners match by quantized position, not by index, so two vertex entries at the
                // same point count as a shared corner.
                int shared = SharedCorners(keys, i, j, firstShared, secondShared);
                // Three shared corners means the same triangle appears twice, which counts as
                // intersecting. Two shared corners are tested for a fold along the hinge, and one
                // for overlap around that corner. With none shared, the plane-separation test runs
                // before the exact triangle test.
                bool intersects = shared switch
                {
                    3 => true,
                    2 => SharedEdgeOverlap(triangles[i], triangles[j], firstShared[..2], secondShared[..2]),
                    1 => SharedVertexOverlap(triangles[i], triangles[j], firstShared[0], secondShared[0]),
                    _ => !PlaneSeparated(triangles[i], triangles[j]) && !PlaneSeparated(triangles[j], triangles[i])
                        && TrianglesIntersect(triangles[i], triangles[j])
                };
                if (intersects)
                    return new CadMeshIntersectionReport(CadGeometryCheckStatus.Fail, comparisons, Math.Min(i, j), Math.Max(i, j)) { EffectiveComparisonBudget = budget };
            }
        }

        return new CadMeshIntersectionReport(CadGeometryCheckStatus.Pass, comparisons) { EffectiveComparisonBudget = budget };
    }

    /// <summary>
    /// True when all three corners of other lie strictly on one side of plane's plane. The slack is
    /// the larger of MinimumAltitude and 1e-8 of the longest edge of either triangle. Example: a
    /// longest edge of 1,000 gives slack 1e-5. A zero or NaN normal length returns false, so the
    /// pair is not rejected.
    /// </summary>
    private static bool PlaneSeparated(TriangleGeometry plane, TriangleGeometry other)
    {
        CadVector3 normal = Cross(plane.Second - plane.First, plane.Third - plane.First);
        double normalLength = Length(normal);
        if (!(normalLength > 0))
        {
            return false;
        }

        double size = Math.Max(
            Math.Max(
                Length(plane.Second - plane.First),
                Math.Max(Length(plane.Third - plane.Second), Length(plane.First - plane.Third))),
            Math.Max(
                Length(other.Second - other.First),
                Math.Max(Length(other.Third - other.Second), Length(other.First - other.Third))));
        double slack = Math.Max(MinimumAltitude, 1e-8 * size);
        double distance0 =
            Dot(normal, other.First - plane.First) / normalLength;
        double distance1 =
            Dot(normal, other.Second - plane.First) / normalLength;
        double distance2 =
            Dot(normal, other.Third - plane.First) / normalLength;
        return (distance0 > slack && distance1 > slack && distance2 > slack) ||
               (distance0 < -slack && distance1 < -slack && distance2 < -slack);
    }

    /// <summary>Returns the number of corners two triangles share and records their corner indices.</summary>
    private static int SharedCorners(
        PositionKey[] keys, int first, int second, Span<int> firstShared,
        Span<int> secondShared)
    {
        // Each corner of first is matched at most once, because of the break, so the count never
        // exceeds three.
        int count = 0;
        for (int a = 0; a < 3; a++)
        {
            for (int b = 0; b < 3; b++)
            {
                if (keys[first * 3 + a] == keys[second * 3 + b])
                {
                    firstShared[count] = a;
                    secondShared[count] = b;
                    count++;
                    break;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// The cross length over the longest edge is the triangle's altitude to that edge. Example:
    /// (0,0,0), (1,0,0), (0.5,1e-7,0) has altitude 1e-7, so it is a sliver. A zero or NaN longest
    /// edge also counts as a sliver.
    /// </summary>
    private static bool IsSliver(CadVector3 a, CadVector3 b, CadVector3 c)
    {
        double longest = Math.Max(Length(b - a), Math.Max(Length(c - a), Length(c - b)));
        return !(longest > 0) ||
               Length(Cross(b - a, c - a)) / longest <= MinimumAltitude;
    }

    private static CadVector3 Corner(TriangleGeometry triangle, int index) =>
        index switch
        {
            0 => triangle.First,
            1 => triangle.Second,
            _ => triangle.Third
        };

    private static double Length(CadVector3 value) => Math.Sqrt(Dot(value, value));

    /// <summary>
    /// Tests whether two triangles sharing an edge lie in one plane on the same side of that edge.
    /// </summary>
    private static bool SharedEdgeOverlap(
        TriangleGeometry first,
        TriangleGeometry second,
        ReadOnlySpan<int> firstShared,
        ReadOnlySpan<int> secondShared)
    {
        // The shared corners form the hinge. The apex of each triangle is its one corner not on
        // the hinge.
        CadVector3 firstAnchor = Corner(first, firstShared[0]);
        CadVector3 firstOtherHinge = Corner(first, firstShared[1]);
        // Corner indices sum to 3, so 3 minus the two shared indices gives the third. Example:
        // shared 0 and 2 give apex 1.
        CadVector3 firstApex = Corner(first, 3 - firstShared[0] - firstShared[1]);
        CadVector3 secondApex = Corner(second, 3 - secondShared[0] - secondShared[1]);
        CadVector3 hinge = firstOtherHinge - firstAnchor;
        CadVector3 normal = Cross(hinge, firstApex - firstAnchor);
        double normalLength = Length(normal);
        double size = Math.Max(Length(hinge), Math.Max(Length(firstApex - firstAnchor), Length(secondApex - firstAnchor)));
        if (normalLength <= 0 || size <= 0)
        {
            return false;
        }

        // An apex more than 1e-7 times size off the first plane means the faces meet at an angle
        // along the hinge, which is not an overlap.
        if (Math.Abs(Dot(normal, secondApex - firstAnchor)) / normalLength > 1e-7 * size)
        {
            return false;
        }

        // Measures the second apex's side of the hinge relative to the first apex. A positive
        // value puts both apexes on the same side, so the faces fold onto each other.
        double inside = Dot(normal, Cross(hinge, secondApex - firstAnchor)) / normalLength;
        return inside > 1e-7 * size * Length(hinge);
    }

    /// <summary>
    /// Tests whether two triangles sharing one corner overlap around that corner.
    /// </summary>
    private static bool SharedVertexOverlap(
        TriangleGeometry first, TriangleGeometry second, int firstCorner, int secondCorner)
    {
        // Wrap an angle into [0, 2π).
        double Wrap(double angle)
        {
            // The remainder can be negative in C#, so one 2π is added back.
            angle %= 2 * Math.PI;
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        // Builds both corner wedges from the shared vertex: e1 and fA for the first triangle, fB
        // and fC for the second.
        CadVector3 anchor = Corner(first, firstCorner);
        CadVector3 e1 = Corner(first, (firstCorner + 1) % 3) - anchor;
        CadVector3 fA = Corner(first, (firstCorner + 2) % 3) - anchor;
        CadVector3 fB = Corner(second, (secondCorner + 1) % 3) - anchor;
        CadVector3 fC = Corner(second, (secondCorner + 2) % 3) - anchor;

        CadVector3 normalA = Cross(e1, fA);
        CadVector3 normalB = Cross(fB, fC);
        double a = Length(normalA);
        double b = Length(normalB);
        if (a <= 0 || b <= 0)
        {
            return false;
        }

        // When the planes are not parallel, they meet along the direction axisCross. The faces
        // overlap near the corner when that direction, in either sense, lies strictly inside both
        // wedges.
        CadVector3 axisCross = Cross(normalA, normalB);
        if (Length(axisCross) > 1e-12 * a * b)
        {
            return (InsideCorner(normalA, e1, fA, axisCross) &&
                    InsideCorner(normalB, fB, fC, axisCross)) ||
                   (InsideCorner(normalA, e1, fA, Scale(axisCross, -1)) &&
                    InsideCorner(normalB, fB, fC, Scale(axisCross, -1)));
        }

        // Coplanar: compare the angular sectors spanned by both corners.
        CadVector3 u0 = Scale(e1, 1.0 / Length(e1));
        // u0, u2 and normalA form a right-handed frame, so fA has an angle in (0, π) and the first
        // wedge spans [0, da].
        CadVector3 u2 = Cross(normalA, u0);

        // Angle captures u2 as a variable, so it sees the normalized value assigned on the next
        // line.
        double Angle(CadVector3 w) => Math.Atan2(Dot(w, u2), Dot(w, u0));
        u2 = Scale(u2, 1.0 / Length(u2));
        double da = Wrap(Angle(fA));
        double bStart;
        double bSpan;
        // When the normals oppose, the second wedge is traversed from fC to fB so its span is also
        // measured counter-clockwise about normalA.
        if (Dot(normalA, normalB) > 0)
        {
            bStart = Wrap(Angle(fB));
            bSpan = Wrap(Angle(fC) - Angle(fB));
        }
        else
        {
            bStart = Wrap(Angle(fC));
            bSpan = Wrap(Angle(fB) - Angle(fC));
        }

        // Overlap is tested against [0, da] and again against that range shifted by 2π, which
        // covers a second wedge that wraps past 2π. Example: da = π/2, bStart = π/4, bSpan = π/2
        // overlap by π/4.
        double Overlap(double low, double high) =>
            Math.Max(0, Math.Min(high, bStart + bSpan) - Math.Max(low, bStart));
        return Overlap(0, da) > 1e-9 || Overlap(2 * Math.PI, 2 * Math.PI + da) > 1e-9;
    }

    private static bool InsideCorner(CadVector3 normal, CadVector3 a, CadVector3 b, CadVector3 w)
    {
        // w must lie strictly between a and b, going counter-clockwise about normal. The slack
        // scales with the vector lengths, so the test does not depend on units.
        double slack = 1e-9 * Length(normal) * Length(w);
        return Dot(normal, Cross(a, w)) > slack * Length(a) &&
               Dot(normal, Cross(w, b)) > slack * Length(b);
    }

    /// <summary>
    /// Narrows the ray's [near, far] parameter range to this axis slab. A direction component below
    /// 1e-300 counts as parallel, and then the origin must already lie within the slab. The range
    /// being empty after any axis means a miss.
    /// </summary>
    private static bool ClipRaySlab(
        double origin, double direction, double low, double high, ref double near, ref double far)
    {
        if (Math.Abs(direction) < 1e-300)
        {
            return origin >= low && origin <= high;
        }

        double t0 = (low - origin) / direction, t1 = (high - origin) / direction;
        if (t0 > t1)
        {
            (t0, t1) = (t1, t0);
        }

        near = Math.Max(near, t0);
        far = Math.Min(far, t1);
        return near <= far;
    }
}
