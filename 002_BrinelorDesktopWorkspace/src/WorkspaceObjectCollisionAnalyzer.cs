/*
 * Finds overlaps between pairs of placed mesh instances in two stages: a cheap test on
 * caller-supplied axis-aligned boxes, then, unless only that stage is requested, an exact triangle
 * test over per-object bounding volume hierarchies built from the transformed vertices. Analyze
 * drives the work. It prunes cached data for objects that are gone and walks every unordered pair.
 * It gets collision meshes through GetCollisionMesh, which checks a memory budget and caches by
 * object id. It then reuses or stores each pair result under a canonically ordered id pair plus
 * the two mesh versions. AnalyzePair looks for crossing non-coplanar triangles first and falls
 * back to ray-parity interior sampling to detect containment. Both caches and the version counter
 * are unsynchronized instance state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.Workspace;

/// <summary>Performs bounded collision analysis for placed model instances.</summary>
internal sealed class WorkspaceObjectCollisionAnalyzer
{
    /// <summary>
    /// Absolute slack in world units, applied after transformation. It is used for
    /// degenerate-normal checks, box comparisons, ray parameters and hit de-duplication. Squared
    /// (1e-10), it is the limit on a cross product's squared length below which a triangle counts
    /// as degenerate.
    /// </summary>
    private const float GeometryTolerance = 1.0e-5f;
    /// <summary>
    /// Limit on the combined number of distinct triangles collected on both objects. Once it is
    /// reached, the search stops, the index lists are dropped and both whole objects are
    /// highlighted instead.
    /// </summary>
    private const int MaximumPatchTriangles = 20_000;

    /// <summary>
    /// Keyed by object id. An entry is reused only while its source mesh reference, transform and
    /// source bounds still match the incoming render mesh.
    /// </summary>
    private readonly Dictionary<Guid, CollisionMesh> _meshCache = new();
    /// <summary>
    /// Keyed by the canonically ordered id pair. Null results are stored as well, so pairs whose
    /// boxes overlap but whose surfaces do not are not recomputed each call.
    /// </summary>
    private readonly Dictionary<ObjectPair, PairCacheEntry> _pairCache = new();
    private readonly ModelLoadPolicy _memoryPolicy;
    /// <summary>
    /// Pre-incremented for every rebuilt collision mesh, so rebuilding either mesh makes any pair
    /// entry recorded with the old version stale.
    /// </summary>
    private int _nextMeshVersion;

    internal WorkspaceObjectCollisionAnalyzer(ModelLoadPolicy? memoryPolicy = null)
    {
        _memoryPolicy = memoryPolicy ?? new ModelLoadPolicy();
    }

    internal IReadOnlyList<WorkspaceObjectOverlap> Analyze(
        IReadOnlyList<WorkspaceRenderMesh> meshes,
        IReadOnlyDictionary<Guid, ModelBounds> boundsByObject,
        bool fastOnly,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Immutable transform snapshots make cache invalidation an object-wise version comparison.
        HashSet<Guid> currentIds = meshes.Select(item => item.ObjectId).ToHashSet();
        // ToArray snapshots the keys because removing from a Dictionary while enumerating its Keys
        // collection throws.
        foreach (Guid id in _meshCache.Keys.Where(id => !currentIds.Contains(id)).ToArray())
        {
            _meshCache.Remove(id);
        }
        // A pair entry is dropped as soon as either of its objects has left the input list.
        foreach (ObjectPair pair in _pairCache.Keys.Where(pair =>
                     !currentIds.Contains(pair.First) || !currentIds.Contains(pair.Second)).ToArray())
        {
            _pairCache.Remove(pair);
        }

        var overlaps = new List<WorkspaceObjectOverlap>();
        // The inner loop starts at first + 1, so each unordered pair is visited once. Result
        // entries name the objects in input-list order.
        for (int first = 0; first < meshes.Count; first++)
        {
            WorkspaceRenderMesh firstMesh = meshes[first];
            // An object without fast bounds takes no part in any pair and produces no warning.
            if (!boundsByObject.TryGetValue(firstMesh.ObjectId, out ModelBounds firstFast))
            {
                continue;
            }

            for (int second = first + 1; second < meshes.Count; second++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                WorkspaceRenderMesh secondMesh = meshes[second];
                // Boxes that merely touch, or overlap by no more than the tolerance on some axis,
                // are skipped, so objects resting face to face never reach the precise stage.
                if (!boundsByObject.TryGetValue(secondMesh.ObjectId, out ModelBounds secondFast)
                    || !BoundsHavePositiveOverlap(firstFast, secondFast))
                {
                    continue;
                }

                // Fast-only results are imprecise whole-object warnings. They neither read nor
                // write the pair cache.
                if (fastOnly)
                {
                    overlaps.Add(CreateWholeObjectWarning(firstMesh, secondMesh, isPrecise: false));
                    continue;
                }

                // The second mesh is built only if the first succeeded. Both calls write the same
                // error variable, so the reported error always comes from whichever call failed.
                CollisionMesh? first3d = GetCollisionMesh(firstMesh, cancellationToken,
                    out ResourceBudgetException? firstResourceError);
                CollisionMesh? second3d = first3d == null
                    ? null
                    : GetCollisionMesh(secondMesh, cancellationToken, out firstResourceError);
                if (first3d == null || second3d == null)
                {
                    // Refusal by the memory budget still yields a whole-object warning, with the
                    // failure attached both as an exception and as its reason text.
                    overlaps.Add(CreateWholeObjectWarning(firstMesh, secondMesh, isPrecise: false) with
                    {
                        ResourceError = firstResourceError?.Reason.ToString(),
                        ResourceFailure = firstResourceError
                    });
                    continue;
                }

                // The key is independent of list order. With B listed before A and A < B, the key
                // is (A, B), firstIsCanonicalFirst is false and the versions are swapped so they
                // line up with the key.
                ObjectPair key = ObjectPair.Create(firstMesh.ObjectId, secondMesh.ObjectId);
                bool firstIsCanonicalFirst = key.First == firstMesh.ObjectId;
                int keyFirstVersion = firstIsCanonicalFirst ? first3d.Version : second3d.Version;
                int keySecondVersion = firstIsCanonicalFirst ? second3d.Version : first3d.Version;

                // A cached result counts only if both stored versions equal the current ones. A
                // rebuild of either mesh forces recomputation.
                if (_pairCache.TryGetValue(key, out PairCacheEntry cached)
                    && cached.FirstVersion == keyFirstVersion
                    && cached.SecondVersion == keySecondVersion)
                {
                    if (cached.Overlap != null)
                    {
                        // Cached overlaps are stored in key order and swapped back when the list's
                        // first object is the key's second.
                        overlaps.Add(firstIsCanonicalFirst
                            ? cached.Overlap
                            : Swap(cached.Overlap));
                    }
                    continue;
                }

                // The result is computed in list order for output, then converted to key order
                // before it is stored.
                WorkspaceObjectOverlap? computed = AnalyzePair(first3d, second3d, cancellationToken);
                WorkspaceObjectOverlap? canonical = firstIsCanonicalFirst || computed == null
                    ? computed
                    : Swap(computed);
                // The entry is written even when computed is null, which records that the pair has
                // no overlap.
                _pairCache[key] = new PairCacheEntry(keyFirstVersion, keySecondVersion, canonical);
                if (computed != null)
                {
                    overlaps.Add(computed);
                }
            }
        }

        return overlaps;
    }

    /// <summary>
    /// Returns null and sets resourceError when the memory policy refuses the projected allocation.
    /// On success the new mesh replaces any cached one for that object.
    /// </summary>
    private CollisionMesh? GetCollisionMesh(
        WorkspaceRenderMesh source,
        CancellationToken cancellationToken,
        out ResourceBudgetException? resourceError)
    {
        resourceError = null;
        cancellationToken.ThrowIfCancellationRequested();
        // The match needs the very same mesh instance (reference equality), not merely equal
        // content, along with an equal transform and equal source bounds.
        if (_meshCache.TryGetValue(source.ObjectId, out CollisionMesh? cached)
            && ReferenceEquals(cached.SourceMesh, source.Mesh)
            && cached.Transform == source.Transform
            && cached.SourceBounds == source.SourceBounds)
        {
            return cached;
        }

        long triangleCount = source.Mesh.TriangleIndices.Length / 3L;
        // A binary tree with n leaves has at most 2n - 1 nodes, so this bounds the node count even
        // though leaves hold up to 12 triangles. Max keeps the figure at least 1 for an empty
        // mesh.
        long nodeUpperBound = Math.Max(1, (2L * triangleCount) - 1L);
        // The estimate adds transformed positions, per-triangle boxes plus a 4-byte order entry
        // each, three times the node bound, and a fixed 8 MiB. For 1,000 vertices and 2,000
        // triangles: 12,000 + 56,000 + 3,999 × 3 × 40 = 479,880, plus 8,388,608, gives 8,936,488
        // bytes. checked makes an overflow throw instead of wrapping.
        long projectedBytes = checked((long)source.Mesh.Vertices.Length * System.Runtime.CompilerServices
                .Unsafe.SizeOf<Vector3>() +
            triangleCount * (System.Runtime.CompilerServices.Unsafe.SizeOf<TriangleBounds>() + 4L) +
            nodeUpperBound * 3L * System.Runtime.CompilerServices.Unsafe.SizeOf<BvhNode>() +
            8L * 1024L * 1024L);
        // On refusal nothing is cached, so the next call tries the budget again.
        if (!_memoryPolicy.TryEnsureResources(projectedBytes, out resourceError))
        {
            return null;
        }

        // Versions start at 1 and are unique per analyzer instance.
        CollisionMesh mesh = CollisionMesh.Create(source, ++_nextMeshVersion, cancellationToken);
        _meshCache[source.ObjectId] = mesh;
        return mesh;
    }

    /// <summary>
    /// Returns null when the meshes neither cross nor contain one another. Otherwise returns an
    /// overlap in the argument order.
    /// </summary>
    private static WorkspaceObjectOverlap? AnalyzePair(
        CollisionMesh first,
        CollisionMesh second,
        CancellationToken cancellationToken)
    {
        // Identical instances occupy the same volume; report them as a whole-object overlap.
        if (ReferenceEquals(first.SourceMesh, second.SourceMesh)
            && first.Transform == second.Transform
            && first.SourceBounds == second.SourceBounds)
        {
            // Returned without any triangle work.
            return CreateWholeObjectWarning(first.Source, second.Source, isPrecise: true);
        }

        // Terminating as soon as the patch cap is reached avoids spending seconds per frame proving
        // an exhaustive count of very large overlaps.
        var firstTriangles = new HashSet<int>();
        // Sets keep each triangle index once, even when it crosses several triangles of the other
        // mesh.
        var secondTriangles = new HashSet<int>();
        bool patchWasLimited = FindSurfaceIntersections(
            first,
            second,
            firstTriangles,
            secondTriangles,
            cancellationToken);

        // Triangles are added to both sets together, so a non-empty first set implies a non-empty
        // second.
        if (firstTriangles.Count > 0)
        {
            // When the cap was hit, the partial index lists are discarded and both highlight flags
            // are set. Otherwise the sorted indices are returned and neither whole object is
            // highlighted.
            return new WorkspaceObjectOverlap(
                first.Source.ObjectId,
                first.Source.Name,
                second.Source.ObjectId,
                second.Source.Name,
                patchWasLimited ? Array.Empty<int>() : firstTriangles.Order().ToArray(),
                patchWasLimited ? Array.Empty<int>() : secondTriangles.Order().ToArray(),
                patchWasLimited,
                patchWasLimited,
                IsPrecise: true);
        }

        // If no surface intersects but at least one object's representative interior ray lies inside
        // the other object, report containment without selecting untrusted marker geometry.
        bool firstInsideSecond = HasStrictInteriorSample(first, second, cancellationToken);
        // Both directions are tested. Either one alone is enough to report containment.
        bool secondInsideFirst = HasStrictInteriorSample(second, first, cancellationToken);
        if (!firstInsideSecond && !secondInsideFirst)
        {
            return null;
        }

        // The highlight flags mark only the object or objects found to lie inside the other.
        return new WorkspaceObjectOverlap(
            first.Source.ObjectId,
            first.Source.Name,
            second.Source.ObjectId,
            second.Source.Name,
            Array.Empty<int>(),
            Array.Empty<int>(),
            firstInsideSecond,
            secondInsideFirst,
            IsPrecise: true);
    }

    /// <summary>
    /// Dual traversal of both hierarchies using an explicit stack instead of recursion. It fills
    /// the two sets and returns true only when the triangle cap stopped it early.
    /// </summary>
    private static bool FindSurfaceIntersections(
        CollisionMesh first,
        CollisionMesh second,
        HashSet<int> firstTriangles,
        HashSet<int> secondTriangles,
        CancellationToken cancellationToken)
    {
        var pending = new Stack<(int FirstNode, int SecondNode)>();
        pending.Push((first.RootNode, second.RootNode));
        while (pending.TryPop(out (int FirstNode, int SecondNode) entry))
        {
            cancellationToken.ThrowIfCancellationRequested();
            BvhNode firstNode = first.Nodes[entry.FirstNode];
            BvhNode secondNode = second.Nodes[entry.SecondNode];
            // Node pairs whose boxes are separated by more than the tolerance cannot contain
            // crossing triangles and are pruned.
            if (!firstNode.Bounds.Intersects(secondNode.Bounds))
            {
                continue;
            }

            if (firstNode.IsLeaf && secondNode.IsLeaf)
            {
                // Leaf against leaf is brute force: at most 12 × 12 = 144 triangle pairs, each
                // filtered first by its own small boxes.
                for (int a = firstNode.Start; a < firstNode.Start + firstNode.Count; a++)
                {
                    int firstIndex = first.TriangleOrder[a];
                    TriangleBounds firstBounds = first.FacetBounds[firstIndex];
                    for (int b = secondNode.Start; b < secondNode.Start + secondNode.Count; b++)
                    {
                        int secondIndex = second.TriangleOrder[b];
                        // Coplanar contacts are discarded here, whatever TrianglesIntersect
                        // reports for them.
                        if (!firstBounds.Intersects(second.FacetBounds[secondIndex])
                            || !TrianglesIntersect(first.GetTriangle(firstIndex), second.GetTriangle(secondIndex),
                                out bool coplanar)
                            || coplanar)
                        {
                            continue;
                        }

                        firstTriangles.Add(firstIndex);
                        secondTriangles.Add(secondIndex);
                        // For example, 12,000 first-mesh triangles plus 8,000 second-mesh
                        // triangles reaches 20,000 and stops the search.
                        if (firstTriangles.Count + secondTriangles.Count >= MaximumPatchTriangles)
                        {
                            return true;
                        }
                    }
                }
                continue;
            }

            // At this point at most one node is a leaf. The non-leaf node is split, and when both
            // are internal the one with the larger box volume is split, which keeps the two sides
            // balanced in size.
            bool expandFirst = secondNode.IsLeaf
                || (!firstNode.IsLeaf && firstNode.Bounds.Volume >= secondNode.Bounds.Volume);
            if (expandFirst)
            {
                pending.Push((firstNode.Left, entry.SecondNode));
                pending.Push((firstNode.Right, entry.SecondNode));
            }
            else
            {
                pending.Push((entry.FirstNode, secondNode.Left));
                pending.Push((entry.FirstNode, secondNode.Right));
            }
        }

        return false;
    }

    /// <summary>
    /// Looks for a single point that is strictly inside both candidate and container by ray parity,
    /// trying the candidate's box center first and then points just off sampled faces.
    /// </summary>
    private static bool HasStrictInteriorSample(
        CollisionMesh candidate,
        CollisionMesh container,
        CancellationToken cancellationToken)
    {
        // The box center is cheap to try but may fall outside concave or hollow candidates, hence
        // the fallback samples below.
        Vector3 center = (candidate.Bounds.Minimum + candidate.Bounds.Maximum) / 2f;
        if (IsPointStrictlyInside(candidate, center, cancellationToken)
            && IsPointStrictlyInside(container, center, cancellationToken))
        {
            return true;
        }

        // Test offsets from regularly sampled triangle centroids. Tiny, source-unit offsets deliberately
        // avoid marker geometry resting exactly on a face and keep this heuristic invisibly small.
        int triangleCount = candidate.SourceMesh.TriangleIndices.Length / 3;
        // Samples about 24 faces. With 1,000 triangles the stride is 41, visiting indices 0, 41,
        // …, 984, which is 25 faces. Meshes under 24 triangles get every face.
        int stride = Math.Max(1, triangleCount / 24);
        Vector3 size = candidate.Bounds.Maximum - candidate.Bounds.Minimum;
        // Offset is 1e-4 of the largest extent, clamped to [5e-4, 2e-2]. A 100-unit object gives
        // 0.01, a 1-unit object rises to 5e-4, and a 1,000-unit object is capped at 0.02.
        float offsetDistance = Math.Clamp(Math.Max(size.X, Math.Max(size.Y, size.Z)) * 1.0e-4f, 5.0e-4f, 2.0e-2f);
        for (int index = 0; index < triangleCount; index += stride)
        {
            Triangle triangle = candidate.GetTriangle(index);
            Vector3 normal = Vector3.Cross(triangle.Second - triangle.First, triangle.Third - triangle.First);
            // Degenerate faces have no usable normal and are skipped.
            if (normal.LengthSquared() <= GeometryTolerance * GeometryTolerance)
            {
                continue;
            }

            normal = Vector3.Normalize(normal);
            Vector3 centroid = (triangle.First + triangle.Second + triangle.Third) / 3f;
            // Both sides of the face are tried because normal orientation is not relied on, so one
            // of the two samples should lie inside the candidate.
            foreach (Vector3 sample in new[] { centroid + (normal * offsetDistance), centroid - (normal * offsetDistance) })
            {
                if (IsPointStrictlyInside(candidate, sample, cancellationToken)
                    && IsPointStrictlyInside(container, sample, cancellationToken))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Even-odd test: counts distinct forward hits of one fixed ray against every triangle. An odd
    /// count means inside. Points on or within the tolerance of the mesh's box faces are rejected
    /// first.
    /// </summary>
    private static bool IsPointStrictlyInside(CollisionMesh mesh, Vector3 point, CancellationToken cancellationToken)
    {
        if (!mesh.Bounds.Contains(point, GeometryTolerance))
        {
            return false;
        }

        // An unusual but non-axis-aligned direction reduces the chance of grazing many edges. Use a
        // parity test rather than first-hit winding so an inconsistent model normal cannot flip it.
        Vector3 direction = Vector3.Normalize(new Vector3(1f, 0.37139f, 0.52917f));
        // The cost is linear in triangle count per query, with no use of the hierarchy.
        var distances = new List<float>();
        int triangleCount = mesh.SourceMesh.TriangleIndices.Length / 3;
        for (int index = 0; index < triangleCount; index++)
        {
            // Checks cancellation once every 1,024 triangles to keep overhead low.
            if (((index & 0x3ff) == 0))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Hits at or behind the origin, within the tolerance, are ignored so a point lying on
            // a face does not count that face.
            if (RayIntersectsTriangle(point, direction, mesh.GetTriangle(index), out float distance)
                && distance > GeometryTolerance)
            {
                distances.Add(distance);
            }
        }

        if (distances.Count == 0)
        {
            return false;
        }

        // Sorted distances closer than 8 × tolerance merge into one hit, so a ray through an edge
        // shared by two triangles counts once. For example, 1.0, 1.00003 and 2.5 give two hits,
        // which is even, so the point is outside. A run of close hits is measured from its first
        // kept value.
        distances.Sort();
        int uniqueHits = 0;
        float previous = float.NegativeInfinity;
        foreach (float distance in distances)
        {
            if (distance - previous > GeometryTolerance * 8f)
            {
                uniqueHits++;
                previous = distance;
            }
        }

        return (uniqueHits & 1) == 1;
    }

    /// <summary>
    /// Rejects by each triangle's plane in turn, then tests every edge of each triangle against the
    /// other triangle. coplanar is set when all six vertex-to-plane distances are within the
    /// tolerance.
    /// </summary>
    private static bool TrianglesIntersect(in Triangle first, in Triangle second, out bool coplanar)
    {
        coplanar = false;
        // Normals are left unnormalized. The signed distances below divide by their lengths to
        // become true distances.
        Vector3 firstNormal = Vector3.Cross(first.Second - first.First, first.Third - first.First);
        Vector3 secondNormal = Vector3.Cross(second.Second - second.First, second.Third - second.First);
        // A degenerate triangle never intersects anything.
        if (firstNormal.LengthSquared() <= GeometryTolerance * GeometryTolerance
            || secondNormal.LengthSquared() <= GeometryTolerance * GeometryTolerance)
        {
            return false;
        }

        float firstNormalLength = firstNormal.Length();
        float secondNormalLength = secondNormal.Length();
        float[] firstAgainstSecond =
        {
            Vector3.Dot(firstNormal, second.First - first.First) / firstNormalLength,
            Vector3.Dot(firstNormal, second.Second - first.First) / firstNormalLength,
            Vector3.Dot(firstNormal, second.Third - first.First) / firstNormalLength
        };
        // If all three vertices are strictly on one side of the other plane, the triangles cannot
        // touch.
        if (AllOnOneSide(firstAgainstSecond))
        {
            return false;
        }

        float[] secondAgainstFirst =
        {
            Vector3.Dot(secondNormal, first.First - second.First) / secondNormalLength,
            Vector3.Dot(secondNormal, first.Second - second.First) / secondNormalLength,
            Vector3.Dot(secondNormal, first.Third - second.First) / secondNormalLength
        };
        if (AllOnOneSide(secondAgainstFirst))
        {
            return false;
        }

        // Coplanarity needs both triangles flat against each other's planes, not just one.
        coplanar = firstAgainstSecond.All(value => Math.Abs(value) <= GeometryTolerance)
            && secondAgainstFirst.All(value => Math.Abs(value) <= GeometryTolerance);

        // Coplanar patches are intentionally excluded: adjacent STL faces on one plane are normal and
        // should not mark entire objects. Edge overlaps in non-coplanar triangles are still checked.
        if (coplanar)
        {
            return CoplanarTrianglesIntersect(first, second, firstNormal);
        }

        // In the non-coplanar case, contact exists when some edge of either triangle pierces the
        // other. Six segment tests cover all edges.
        return SegmentIntersectsTriangle(first.First, first.Second, second)
            || SegmentIntersectsTriangle(first.Second, first.Third, second)
            || SegmentIntersectsTriangle(first.Third, first.First, second)
            || SegmentIntersectsTriangle(second.First, second.Second, first)
            || SegmentIntersectsTriangle(second.Second, second.Third, first)
            || SegmentIntersectsTriangle(second.Third, second.First, first);
    }

    /// <summary>
    /// Values within the tolerance of zero count as on neither side, so a vertex touching the plane
    /// keeps the pair as a candidate.
    /// </summary>
    private static bool AllOnOneSide(IReadOnlyList<float> distances)
    {
        return distances.All(value => value > GeometryTolerance)
            || distances.All(value => value < -GeometryTolerance);
    }

    /// <summary>
    /// direction is end - start, unnormalized, so the returned parameter is the fraction along the
    /// segment. Only hits between the endpoints, widened by the tolerance, count.
    /// </summary>
    private static bool SegmentIntersectsTriangle(Vector3 start, Vector3 end, in Triangle triangle)
    {
        Vector3 direction = end - start;
        if (!RayIntersectsTriangle(start, direction, triangle, out float distance))
        {
            return false;
        }

        return distance >= -GeometryTolerance && distance <= 1f + GeometryTolerance;
    }

    /// <summary>
    /// Möller–Trumbore ray/triangle test. u and v are barycentric coordinates widened by the
    /// tolerance so edge hits count. distance is the ray parameter in multiples of direction's
    /// length and may be negative; callers filter it.
    /// </summary>
    private static bool RayIntersectsTriangle(
        Vector3 origin,
        Vector3 direction,
        in Triangle triangle,
        out float distance)
    {
        Vector3 edgeA = triangle.Second - triangle.First;
        Vector3 edgeB = triangle.Third - triangle.First;
        Vector3 pivot = Vector3.Cross(direction, edgeB);
        float determinant = Vector3.Dot(edgeA, pivot);
        // A near-zero determinant means the ray is parallel to the triangle's plane.
        if (Math.Abs(determinant) <= GeometryTolerance)
        {
            distance = 0;
            return false;
        }

        float inverseDeterminant = 1f / determinant;
        Vector3 toOrigin = origin - triangle.First;
        float u = Vector3.Dot(toOrigin, pivot) * inverseDeterminant;
        if (u < -GeometryTolerance || u > 1f + GeometryTolerance)
        {
            distance = 0;
            return false;
        }

        Vector3 qVector = Vector3.Cross(toOrigin, edgeA);
        float v = Vector3.Dot(direction, qVector) * inverseDeterminant;
        if (v < -GeometryTolerance || u + v > 1f + GeometryTolerance)
        {
            distance = 0;
            return false;
        }

        distance = Vector3.Dot(edgeB, qVector) * inverseDeterminant;
        return true;
    }

    /// <summary>
    /// Used only when both triangles lie in one plane. It projects to 2D and reports crossing edges
    /// or containment of one triangle by the other.
    /// </summary>
    private static bool CoplanarTrianglesIntersect(
        in Triangle first,
        in Triangle second,
        Vector3 normal)
    {
        // Drop the dominant normal axis and test edge crossings and containment in 2D.
        int dropAxis = Math.Abs(normal.X) > Math.Abs(normal.Y)
            ? (Math.Abs(normal.X) > Math.Abs(normal.Z) ? 0 : 2)
            : (Math.Abs(normal.Y) > Math.Abs(normal.Z) ? 1 : 2);

        // Projection drops the largest normal component, which keeps the projected triangles as
        // large as possible.
        Vector2[] a = { Project(first.First, dropAxis), Project(first.Second, dropAxis), Project(first.Third, dropAxis) };
        Vector2[] b = { Project(second.First, dropAxis), Project(second.Second, dropAxis), Project(second.Third, dropAxis) };
        // All nine edge pairs are checked.
        for (int firstEdge = 0; firstEdge < 3; firstEdge++)
        {
            for (int secondEdge = 0; secondEdge < 3; secondEdge++)
            {
                if (SegmentsIntersect2D(a[firstEdge], a[(firstEdge + 1) % 3],
                        b[secondEdge], b[(secondEdge + 1) % 3]))
                {
                    return true;
                }
            }
        }

        // Without crossing edges, overlap can only be full containment, and one vertex tested each
        // way detects that.
        return PointInTriangle2D(a[0], b) || PointInTriangle2D(b[0], a);
    }

    /// <summary>
    /// Straddle test: each segment's endpoints must lie on opposite sides of the other segment's
    /// line, or within the tolerance of it.
    /// </summary>
    private static bool SegmentsIntersect2D(
        Vector2 firstStart,
        Vector2 firstEnd,
        Vector2 secondStart,
        Vector2 secondEnd)
    {
        float a = Cross2D(firstEnd - firstStart, secondStart - firstStart);
        float b = Cross2D(firstEnd - firstStart, secondEnd - firstStart);
        float c = Cross2D(secondEnd - secondStart, firstStart - secondStart);
        float d = Cross2D(secondEnd - secondStart, firstEnd - secondStart);
        return a * b <= GeometryTolerance && c * d <= GeometryTolerance;
    }

    /// <summary>
    /// Inside when the three edge cross products do not disagree in sign. This works for either
    /// winding, and values within the tolerance count as on the edge.
    /// </summary>
    private static bool PointInTriangle2D(Vector2 point, IReadOnlyList<Vector2> triangle)
    {
        float a = Cross2D(triangle[1] - triangle[0], point - triangle[0]);
        float b = Cross2D(triangle[2] - triangle[1], point - triangle[1]);
        float c = Cross2D(triangle[0] - triangle[2], point - triangle[2]);
        bool hasNegative = a < -GeometryTolerance || b < -GeometryTolerance || c < -GeometryTolerance;
        bool hasPositive = a > GeometryTolerance || b > GeometryTolerance || c > GeometryTolerance;
        return !(hasNegative && hasPositive);
    }

    private static float Cross2D(Vector2 first, Vector2 second) => first.X * second.Y - first.Y * second.X;

    /// <summary>
    /// Requires overlap strictly greater than the tolerance on all three axes, compared in double
    /// precision.
    /// </summary>
    private static bool BoundsHavePositiveOverlap(ModelBounds first, ModelBounds second)
    {
        const double tolerance = GeometryTolerance;
        return Math.Min(first.MaxX, second.MaxX) - Math.Max(first.MinX, second.MinX) > tolerance
            && Math.Min(first.MaxY, second.MaxY) - Math.Max(first.MinY, second.MinY) > tolerance
            && Math.Min(first.MaxZ, second.MaxZ) - Math.Max(first.MinZ, second.MinZ) > tolerance;
    }

    /// <summary>
    /// Highlights both whole objects with no triangle lists. isPrecise separates box-only results
    /// from the identical-instance case.
    /// </summary>
    private static WorkspaceObjectOverlap CreateWholeObjectWarning(
        WorkspaceRenderMesh first,
        WorkspaceRenderMesh second,
        bool isPrecise)
    {
        return new WorkspaceObjectOverlap(
            first.ObjectId,
            first.Name,
            second.ObjectId,
            second.Name,
            Array.Empty<int>(),
            Array.Empty<int>(),
            true,
            true,
            isPrecise);
    }

    /// <summary>
    /// Swaps every side-specific field so the same overlap reads from the other object's point of
    /// view. ResourceError is copied by the with expression.
    /// </summary>
    private static WorkspaceObjectOverlap Swap(WorkspaceObjectOverlap overlap)
    {
        return new WorkspaceObjectOverlap(
            overlap.SecondObjectId,
            overlap.SecondObjectName,
            overlap.FirstObjectId,
            overlap.FirstObjectName,
            overlap.SecondTriangleIndices,
            overlap.FirstTriangleIndices,
            overlap.HighlightSecondObject,
            overlap.HighlightFirstObject,
            overlap.IsPrecise) with
        {
            ResourceError = overlap.ResourceError
        };
    }

    /// <summary>
    /// Narrows each double coordinate to float.
    /// </summary>
    private static Vector3 ToVector(TorviNia.Core.Models.CadVector3 value)
    {
        return new Vector3((float)value.X, (float)value.Y, (float)value.Z);
    }

    private static float ToRadians(double degrees)
    {
        return (float)(degrees * Math.PI / 180d);
    }

    /// <summary>
    /// Drops the given axis and keeps the other two in their usual order.
    /// </summary>
    private static Vector2 Project(Vector3 value, int dropAxis)
    {
        return dropAxis switch
        {
            0 => new Vector2(value.Y, value.Z),
            1 => new Vector2(value.X, value.Z),
            _ => new Vector2(value.X, value.Y)
        };
    }

    /// <summary>
    /// World-space copy of a render mesh for collision queries: transformed vertex positions, a box
    /// per triangle, and a hierarchy over a permutation of triangle indices. It keeps the source so
    /// caches can compare the mesh reference, transform and bounds.
    /// </summary>
    private sealed class CollisionMesh
    {
        private CollisionMesh(
            WorkspaceRenderMesh source,
            int version,
            Vector3[] positions,
            TriangleBounds[] triangleBounds,
            int[] triangleOrder,
            BvhNode[] nodes,
            int rootNode,
            TriangleBounds bounds)
        {
            Source = source;
            Version = version;
            Positions = positions;
            FacetBounds = triangleBounds;
            TriangleOrder = triangleOrder;
            Nodes = nodes;
            RootNode = rootNode;
            Bounds = bounds;
        }

        internal WorkspaceRenderMesh Source { get; }
        internal TorviNia.Core.Models.CadMeshData SourceMesh => Source.Mesh;
        internal ModelTransformState Transform => Source.Transform;
        internal ModelBounds SourceBounds => Source.SourceBounds;
        internal int Version { get; }
        /// <summary>
        /// Indexed like the source vertices, so the source's triangle indices address it directly.
        /// </summary>
        internal Vector3[] Positions { get; }
        internal TriangleBounds[] FacetBounds { get; }
        /// <summary>
        /// A permutation of triangle indices. Each node's Start and Count select a contiguous run
        /// of it.
        /// </summary>
        internal int[] TriangleOrder { get; }
        internal BvhNode[] Nodes { get; }
        internal int RootNode { get; }
        /// <summary>
        /// The root node's box, enclosing every transformed triangle.
        /// </summary>
        internal TriangleBounds Bounds { get; }

        /// <summary>
        /// Transforms all vertices, boxes every triangle, then builds the hierarchy. Cancellation
        /// is checked between chunks of each step.
        /// </summary>
        internal static CollisionMesh Create(
            WorkspaceRenderMesh source,
            int version,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Matrix4x4 transform = CreateTransform(source);
            int vertexCount = source.Mesh.Vertices.Length;
            var positions = new Vector3[vertexCount];
            for (int index = 0; index < vertexCount; index++)
            {
                // Checks cancellation once every 4,096 vertices.
                if ((index & 0xfff) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                positions[index] = Vector3.Transform(ToVector(source.Mesh.Vertices[index].Position), transform);
            }

            int triangleCount = source.Mesh.TriangleIndices.Length / 3;
            var triangleBounds = new TriangleBounds[triangleCount];
            var order = Enumerable.Range(0, triangleCount).ToArray();
            for (int triangle = 0; triangle < triangleCount; triangle++)
            {
                if ((triangle & 0x3ff) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                int vertexStart = triangle * 3;
                triangleBounds[triangle] = TriangleBounds.FromTriangle(
                    positions[source.Mesh.TriangleIndices[vertexStart]],
                    positions[source.Mesh.TriangleIndices[vertexStart + 1]],
                    positions[source.Mesh.TriangleIndices[vertexStart + 2]]);
            }

            // The capacity is only a starting size; the list grows as needed.
            var nodes = new List<BvhNode>(Math.Max(1, triangleCount / 4));
            int root = BuildNode(triangleBounds, order, nodes, 0, triangleCount, cancellationToken);
            return new CollisionMesh(source, version, positions, triangleBounds, order, nodes.ToArray(), root,
                nodes[root].Bounds);
        }

        /// <summary>
        /// Triangle i uses the index triple at 3i, 3i + 1 and 3i + 2, read against the transformed
        /// positions.
        /// </summary>
        internal Triangle GetTriangle(int triangleIndex)
        {
            int vertexStart = triangleIndex * 3;
            return new Triangle(
                Positions[SourceMesh.TriangleIndices[vertexStart]],
                Positions[SourceMesh.TriangleIndices[vertexStart + 1]],
                Positions[SourceMesh.TriangleIndices[vertexStart + 2]]);
        }

        /// <summary>
        /// Builds a node over order[start .. start + count) and returns its index. It reorders that
        /// range in place. The parent's slot is reserved before its children, so the first call's
        /// root is index 0 and parents precede children in the array.
        /// </summary>
        private static int BuildNode(
            IReadOnlyList<TriangleBounds> triangleBounds,
            int[] order,
            List<BvhNode> nodes,
            int start,
            int count,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Requires count of at least 1. The node box is the union of its triangle boxes.
            TriangleBounds bounds = triangleBounds[order[start]];
            for (int index = start + 1; index < start + count; index++)
            {
                if ((index & 0xfff) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                bounds = TriangleBounds.Union(bounds, triangleBounds[order[index]]);
            }

            int nodeIndex = nodes.Count;
            // A placeholder keeps the parent's index fixed while the children are appended. It is
            // overwritten before returning.
            nodes.Add(default);
            // Ranges of 12 or fewer triangles become leaves, marked by child indices of -1.
            if (count <= 12)
            {
                nodes[nodeIndex] = new BvhNode(bounds, start, count, Left: -1, Right: -1);
                return nodeIndex;
            }

            Vector3 size = bounds.Maximum - bounds.Minimum;
            // Splits along the longest box axis. Ties favour X, then Y.
            int axis = size.X >= size.Y && size.X >= size.Z
                ? 0
                : (size.Y >= size.Z ? 1 : 2);
            // The split value is the spatial midpoint of the node box along that axis, compared
            // with each triangle box's center.
            float pivot = Component((bounds.Minimum + bounds.Maximum) / 2f, axis);
            int left = start;
            int right = start + count - 1;
            // In-place two-pointer partition. Afterwards, centers in [start, left) lie below the
            // pivot and centers from left onward are at or above it.
            while (left <= right)
            {
                while (left <= right && Component(triangleBounds[order[left]].Center, axis) < pivot)
                {
                    if ((left & 0xfff) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    left++;
                }
                while (left <= right && Component(triangleBounds[order[right]].Center, axis) >= pivot)
                {
                    if ((right & 0xfff) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    right--;
                }
                if (left <= right)
                {
                    if ((left & 0xfff) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    (order[left], order[right]) = (order[right], order[left]);
                    left++;
                    right--;
                }
            }

            int firstCount = left - start;
            // Falls back to an even index split when either side holds fewer than an eighth. With
            // count 100, a 5/95 partition becomes 50/50. Because count > 12 makes count / 8 at
            // least 1, an empty side always triggers this, which guarantees progress when all
            // centers are equal.
            if (firstCount < count / 8 || count - firstCount < count / 8)
            {
                firstCount = count / 2;
            }

            int childLeft = BuildNode(triangleBounds, order, nodes, start, firstCount, cancellationToken);
            int childRight = BuildNode(triangleBounds, order, nodes, start + firstCount, count - firstCount,
                cancellationToken);
            // Internal nodes also keep their full range, though traversal reaches triangles only
            // through leaves.
            nodes[nodeIndex] = new BvhNode(bounds, start, count, childLeft, childRight);
            return nodeIndex;
        }

        /// <summary>
        /// System.Numerics composes row-vector transforms left to right. The pivot, at the XY
        /// center and minimum Z of the source bounds, is moved to the origin, then scaled, rotated
        /// about X, then Y, then Z, and moved back with the position offset added.
        /// </summary>
        private static Matrix4x4 CreateTransform(WorkspaceRenderMesh source)
        {
            ModelBounds sourceBounds = source.SourceBounds;
            ModelTransformState state = source.Transform;
            var renderingCenter = new Vector3(
                (float)((sourceBounds.MinX + sourceBounds.MaxX) / 2d),
                (float)((sourceBounds.MinY + sourceBounds.MaxY) / 2d),
                (float)sourceBounds.MinZ);
            return Matrix4x4.CreateTranslation(-renderingCenter)
                * Matrix4x4.CreateScale(
                    (float)state.EffectiveScaleX,
                    (float)state.EffectiveScaleY,
                    (float)state.EffectiveScaleZ)
                * Matrix4x4.CreateRotationX(ToRadians(state.RotationX))
                * Matrix4x4.CreateRotationY(ToRadians(state.RotationY))
                * Matrix4x4.CreateRotationZ(ToRadians(state.RotationZ))
                * Matrix4x4.CreateTranslation(
                    renderingCenter.X + (float)state.PositionX,
                    renderingCenter.Y + (float)state.PositionY,
                    renderingCenter.Z + (float)state.PositionZ);
        }

        private static float Component(Vector3 value, int axis)
        {
            return axis switch
            {
                0 => value.X,
                1 => value.Y,
                _ => value.Z
            };
        }
    }

    /// <summary>
    /// Create orders the two ids with Guid.CompareTo, so (A, B) and (B, A) produce the same key.
    /// </summary>
    private readonly record struct ObjectPair(Guid First, Guid Second)
    {
        internal static ObjectPair Create(Guid first, Guid second)
        {
            return first.CompareTo(second) <= 0 ? new ObjectPair(first, second) : new ObjectPair(second, first);
        }
    }

    /// <summary>
    /// Versions are stored in key order. A null Overlap records that the pair was analyzed and
    /// found clear.
    /// </summary>
    private sealed record PairCacheEntry(int FirstVersion, int SecondVersion, WorkspaceObjectOverlap? Overlap);

    private readonly record struct Triangle(Vector3 First, Vector3 Second, Vector3 Third);

    /// <summary>
    /// Start and Count address TriangleOrder. Left and Right index Nodes, and a negative Left marks
    /// a leaf.
    /// </summary>
    private readonly record struct BvhNode(TriangleBounds Bounds, int Start, int Count, int Left, int Right)
    {
        internal bool IsLeaf => Left < 0;
    }

    /// <summary>
    /// Axis-aligned box used for single triangles, hierarchy nodes and whole meshes alike.
    /// </summary>
    private readonly record struct TriangleBounds(Vector3 Minimum, Vector3 Maximum)
    {
        internal Vector3 Center => (Minimum + Maximum) / 2f;
        /// <summary>
        /// Negative extents are clamped to zero. A flat box, such as one around an axis-aligned
        /// triangle, has volume 0.
        /// </summary>
        internal float Volume
        {
            get
            {
                Vector3 extent = Maximum - Minimum;
                return Math.Max(0, extent.X) * Math.Max(0, extent.Y) * Math.Max(0, extent.Z);
            }
        }

        /// <summary>
        /// Inclusive, and widened by the tolerance: touching boxes, or boxes with a gap up to the
        /// tolerance, count as intersecting.
        /// </summary>
        internal bool Intersects(in TriangleBounds other)
        {
            return Minimum.X <= other.Maximum.X + GeometryTolerance
                && Maximum.X + GeometryTolerance >= other.Minimum.X
                && Minimum.Y <= other.Maximum.Y + GeometryTolerance
                && Maximum.Y + GeometryTolerance >= other.Minimum.Y
                && Minimum.Z <= other.Maximum.Z + GeometryTolerance
                && Maximum.Z + GeometryTolerance >= other.Minimum.Z;
        }

        /// <summary>
        /// Strict, and shrunk by the tolerance: points on or near the box faces are outside.
        /// </summary>
        internal bool Contains(Vector3 point, float tolerance)
        {
            return point.X > Minimum.X + tolerance && point.X < Maximum.X - tolerance
                && point.Y > Minimum.Y + tolerance && point.Y < Maximum.Y - tolerance
                && point.Z > Minimum.Z + tolerance && point.Z < Maximum.Z - tolerance;
        }

        internal static TriangleBounds FromTriangle(Vector3 first, Vector3 second, Vector3 third)
        {
            return new TriangleBounds(Vector3.Min(first, Vector3.Min(second, third)),
                Vector3.Max(first, Vector3.Max(second, third)));
        }

        internal static TriangleBounds Union(TriangleBounds first, TriangleBounds second)
        {
            return new TriangleBounds(Vector3.Min(first.Minimum, second.Minimum),
                Vector3.Max(first.Maximum, second.Maximum));
        }
    }
}
