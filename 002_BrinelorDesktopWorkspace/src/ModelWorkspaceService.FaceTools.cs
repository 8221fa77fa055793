/*
 * Supports the face tools of the model workspace: checking picked surface points, normals and
 * paint or selection arguments, and choosing triangles to paint through a per-mesh topology cache.
 * That cache holds each triangle's corners and unit normal, its edge-sharing neighbours and a
 * spatial index, and is built on demand or ahead of time under a semaphore. When an object's
 * transform changes, the modifiers, seam anchors and surface marks attached to it are moved from
 * the old pose to the new one. Small helpers copy slicing overrides, translate bounds and points,
 * write files atomically and apply a transform to the selection.
 */
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// Checks a lay-on-face pick. All six coordinates must be finite, the normal's squared length
    /// must be at least 1e-10, and the hit point must lie inside the object's transformed bounds
    /// grown on every side by a tolerance. The tolerance is the largest bounds extent times
    /// BridgeWallDrop, but never below 0.5, so small objects still accept slightly-off hits.
    /// </summary>
    private static void ValidateLayOnFaceInput(WorkspaceItem selected, WorkspacePoint3 surfacePoint, WorkspacePoint3 outwardNormal)
    {
        if (!double.IsFinite(surfacePoint.X) || !double.IsFinite(surfacePoint.Y)
            || !double.IsFinite(surfacePoint.Z) || !double.IsFinite(outwardNormal.X)
            || !double.IsFinite(outwardNormal.Y) || !double.IsFinite(outwardNormal.Z))
        {
            throw new ArgumentOutOfRangeException(nameof(surfacePoint), "选择面命中点或法线包含无效数值。");
        }
        var normalLengthSquared =
            outwardNormal.X * outwardNormal.X
            + outwardNormal.Y * outwardNormal.Y
            + outwardNormal.Z * outwardNormal.Z;
        if (normalLengthSquared < 1e-10)
        {
            throw new ArgumentOutOfRangeException(nameof(outwardNormal), "选择面法线长度为零。");
        }
        var bounds = GetTransformedBounds(selected);
        var tolerance = Math.Max(0.5, Math.Max(bounds.Width, Math.Max(bounds.Depth, bounds.Height)) * BridgeWallDrop);
        if (surfacePoint.X < bounds.MinX - tolerance || surfacePoint.X > bounds.MaxX + tolerance
            || surfacePoint.Y < bounds.MinY - tolerance || surfacePoint.Y > bounds.MaxY + tolerance
            || surfacePoint.Z < bounds.MinZ - tolerance || surfacePoint.Z > bounds.MaxZ + tolerance)
        {
            throw new ArgumentOutOfRangeException(nameof(surfacePoint), "选择面命中点不属于当前对象边界。");
        }
    }

    /// <summary>
    /// Plain Euclidean distance; for example (0,0,0) to (1,2,2) gives sqrt(9) = 3.
    /// </summary>
    private static double Distance(WorkspacePoint3 first, WorkspacePoint3 second)
    {
        var deltaX = first.X - second.X;
        var deltaY = first.Y - second.Y;
        var deltaZ = first.Z - second.Z;
        return Math.Sqrt(deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ);
    }

    /// <summary>
    /// Validates a paint stroke before any triangle is touched. Only a MaterialExtruder stroke
    /// carries an extruder number, which must be 1 to 15; support and seam strokes must pass 0.
    /// </summary>
    private static void ValidateFacePaintArguments(
        WorkspaceFacePaintKind kind,
        int triangleIndex,
        WorkspacePoint3 position,
        double radius,
        int extruderIndex)
    {
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }
        if (triangleIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(triangleIndex));
        }
        ValidateSurfacePoint(position, radius);
        var wrongChannel = kind == WorkspaceFacePaintKind.MaterialExtruder
            ? extruderIndex is < 1 or > 15
            : extruderIndex != 0;
        if (wrongChannel)
        {
            throw new ArgumentOutOfRangeException(
                nameof(extruderIndex),
                "逐面材料喷头索引必须位于 1–15；支撑和接缝标签固定使用 0。");
        }
    }

    /// <summary>
    /// The fill angle is in degrees and may be anywhere from 0 to 180 inclusive; NaN and infinities
    /// are rejected.
    /// </summary>
    private static void ValidateFaceSelectionArguments(
        WorkspaceFaceSelectionMode selectionMode,
        double fillAngleDegrees)
    {
        if (!Enum.IsDefined(selectionMode))
        {
            throw new ArgumentOutOfRangeException(nameof(selectionMode));
        }
        if (!double.IsFinite(fillAngleDegrees) || fillAngleDegrees is < 0 or > 180)
        {
            throw new ArgumentOutOfRangeException(nameof(fillAngleDegrees));
        }
    }

    /// <summary>
    /// Returns the triangle indexes a face tool acts on, chosen by selection mode and then filtered
    /// by orientation. Topology is fetched or built on the calling thread with no cancellation,
    /// unless PrepareFaceToolsAsync ran first. Only the upper bound of triangleIndex is checked
    /// here.
    /// </summary>
    private IReadOnlyList<int> SelectFaceTriangles(
        WorkspaceItem item,
        int triangleIndex,
        WorkspacePoint3 worldPosition,
        double worldRadius,
        WorkspaceFaceSelectionMode selectionMode,
        double fillAngleDegrees,
        bool verticalFacesOnly = false,
        bool horizontalFacesOnly = false)
    {
        var topology = GetFaceTopology(item.Mesh);
        if (triangleIndex >= topology.Adjacency.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(triangleIndex));
        }
        if (verticalFacesOnly && horizontalFacesOnly)
        {
            throw new ArgumentException("垂直表面与水平表面筛选不能同时启用。");
        }
        // The brush works in mesh-local space: the world hit point is moved back through the item
        // transform, and the world radius is divided by the smallest absolute axis scale. With
        // scales 2, 4 and 0.5 and a world radius of 1, the local radius is 2, so the brush covers
        // at least the world radius on every axis.
        var localPosition = ToVector3(InverseTransformPosition(item, new CadVector3(worldPosition.X, worldPosition.Y, worldPosition.Z)));
        var worldFactor = Math.Min(Math.Abs(item.Transform.EffectiveScaleX), Math.Min(Math.Abs(item.Transform.EffectiveScaleY), Math.Abs(item.Transform.EffectiveScaleZ)));
        var brushRadius = (float)(worldRadius / Math.Max(worldFactor, 1e-6));
        var brushSquared = brushRadius * brushRadius;
        var seedNormal = topology.Normals[triangleIndex];
        // The fill angle becomes a cosine for dot-product tests: 30° gives about 0.866, and 180°
        // gives -1, which accepts every neighbour.
        var angleCosine = (float)Math.Cos(fillAngleDegrees * Math.PI / 180.0);
        if (selectionMode == WorkspaceFaceSelectionMode.SingleTriangle)
        {
            return FilterFaceOrientation(item, topology, [triangleIndex], verticalFacesOnly, horizontalFacesOnly);
        }
        // Sphere mode first asks the spatial index for candidates within the local radius. It then
        // keeps only those whose world-space triangle lies within the world radius of the world
        // hit point, so non-uniform scaling does not change which triangles are taken.
        if (selectionMode == WorkspaceFaceSelectionMode.Sphere)
        {
            var worldBrushCenter = new System.Numerics.Vector3(
                (float)worldPosition.X,
                (float)worldPosition.Y,
                (float)worldPosition.Z);
            var worldRadiusSquared = (float)(worldRadius * worldRadius);
            return FilterFaceOrientation(item, topology, topology.SpatialIndex
                .Query(localPosition, brushRadius)
                .Where(index => DistanceSquaredToTriangle(
                    worldBrushCenter,
                    ToVector3(TransformPosition(item, ToCadVector(topology.First[index]))),
                    ToVector3(TransformPosition(item, ToCadVector(topology.Second[index]))),
                    ToVector3(TransformPosition(item, ToCadVector(topology.Third[index])))) <= worldRadiusSquared)
                .ToArray(), verticalFacesOnly, horizontalFacesOnly);
        }
        // Height-range mode ignores connectivity and scans every triangle, keeping those whose
        // world Z span overlaps the band from the hit point's Z up to Z plus the radius.
        if (selectionMode == WorkspaceFaceSelectionMode.HeightRange)
        {
            return FilterFaceOrientation(item, topology, Enumerable.Range(0, topology.Adjacency.Length)
                .Where(index => TriangleIntersectsHeightBand(
                    ToVector3(TransformPosition(item, ToCadVector(topology.First[index]))),
                    ToVector3(TransformPosition(item, ToCadVector(topology.Second[index]))),
                    ToVector3(TransformPosition(item, ToCadVector(topology.Third[index]))),
                    (float)worldPosition.Z,
                    (float)worldRadius))
                .ToArray(), verticalFacesOnly, horizontalFacesOnly);
        }
        // The other modes grow a breadth-first flood from the seed triangle across shared edges.
        // The seed is always selected. A neighbour is marked visited before it is tested, so a
        // triangle rejected when reached from one neighbour is not tested again from another.
        var selected = new List<int>();
        var queue = new Queue<int>();
        var visited = new bool[topology.Adjacency.Length];
        visited[triangleIndex] = true;
        queue.Enqueue(triangleIndex);
        while (queue.TryDequeue(out var current))
        {
            selected.Add(current);
            foreach (var neighbor in topology.Adjacency[current])
            {
                if (visited[neighbor])
                {
                    continue;
                }
                visited[neighbor] = true;
                // Brush mode keeps a neighbour only if its normal is within about 120° of the
                // seed's (dot ≥ -0.5) and one of its edges passes within the local brush radius of
                // the hit point. FillByAngle compares each neighbour with the triangle it was
                // reached from, not with the seed, so a gently curving surface can be followed far
                // past the angle. FillConnected takes the whole connected shell. Any other mode
                // yields only the seed.
                var shouldInclude = selectionMode switch
                {
                    WorkspaceFaceSelectionMode.Brush => System.Numerics.Vector3.Dot(seedNormal, topology.Normals[neighbor]) >= -0.5f
                        && DistanceSquaredToTriangleEdges(
                            localPosition,
                            topology.First[neighbor],
                            topology.Second[neighbor],
                            topology.Third[neighbor]) <= brushSquared,
                    WorkspaceFaceSelectionMode.FillByAngle => System.Numerics.Vector3.Dot(
                        topology.Normals[current],
                        topology.Normals[neighbor]) >= angleCosine,
                    WorkspaceFaceSelectionMode.FillConnected => true,
                    _ => false
                };
                if (shouldInclude)
                {
                    queue.Enqueue(neighbor);
                }
            }
        }
        return FilterFaceOrientation(item, topology, selected, verticalFacesOnly, horizontalFacesOnly);
    }

    /// <summary>
    /// Removes duplicate indexes, then optionally keeps only horizontal or only vertical faces. A
    /// face counts as horizontal when the Z component of its world normal is at least cos 45°
    /// (0.7071) in absolute value, so a 30° slope is vertical and a 60° slope is horizontal; every
    /// face that is not horizontal counts as vertical.
    /// </summary>
    private static IReadOnlyList<int> FilterFaceOrientation(
        WorkspaceItem item,
        FaceTopology topology,
        IEnumerable<int> triangleIndexes,
        bool verticalFacesOnly,
        bool horizontalFacesOnly)
    {
        var selected = triangleIndexes.Distinct().ToArray();
        if (!verticalFacesOnly && !horizontalFacesOnly)
        {
            return selected;
        }
        return selected.Where(index =>
        {
            var worldNormal = TransformNormal(item, ToCadVector(topology.Normals[index]));
            var horizontal = Math.Abs(worldNormal.Z) >= 0.7071067811865476;
            return horizontalFacesOnly ? horizontal : !horizontal;
        }).ToArray();
    }

    /// <summary>
    /// Topologies are cached per mesh instance, and the build runs only when the mesh has no entry
    /// yet. The token is used only by the build that fills the cache.
    /// </summary>
    private FaceTopology GetFaceTopology(
        CadMeshData mesh,
        CancellationToken cancellationToken = default)
    {
        return _faceTopologies.GetValue(
            mesh,
            source => BuildFaceTopology(source, cancellationToken));
    }

    /// <summary>
    /// True only when the object exists and its mesh topology is already cached, meaning face tools
    /// will not pause to build it.
    /// </summary>
    public bool AreFaceToolsReady(Guid objectId)
    {
        var item = _items.FirstOrDefault(item => item.Id == objectId);
        return item is not null && _faceTopologies.TryGetValue(item.Mesh, out _);
    }

    /// <summary>
    /// Builds an object's topology in the background ahead of use. The semaphore lets one
    /// preparation run at a time, and the cache is checked again after entering it so a mesh
    /// prepared by an earlier caller is not rebuilt. Before the build, the load policy is asked
    /// about an estimate of 440 per triangle; checked arithmetic makes an overflowing count throw
    /// instead of wrapping.
    /// </summary>
    public async Task PrepareFaceToolsAsync(Guid objectId, CancellationToken cancellationToken = default)
    {
        var mesh = _items.FirstOrDefault(item => item.Id == objectId)?.Mesh
            ?? throw new ArgumentOutOfRangeException(nameof(objectId));
        await _faceTopologyPreparation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_faceTopologies.TryGetValue(mesh, out _))
            {
                return;
            }
            var triangleCount = checked((long)mesh.TriangleIndices.Length / 3);
            _loadPolicy.EnsureAvailable(checked(triangleCount * 440L));
            await Task.Run(() => GetFaceTopology(mesh, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _faceTopologyPreparation.Release();
        }
    }

    /// <summary>
    /// Makes one pass over the triangles, storing corner positions and unit normals and linking
    /// triangles that share an edge, then builds the spatial index from the corners and registers
    /// it with WorkspaceExactQueries for this mesh.
    /// </summary>
    private static FaceTopology BuildFaceTopology(
        CadMeshData mesh,
        CancellationToken cancellationToken)
    {
        var triangleCount = mesh.TriangleIndices.Length / 3;
        var adjacency = new CompactFaceAdjacency(triangleCount);
        var first = new System.Numerics.Vector3[triangleCount];
        var second = new System.Numerics.Vector3[triangleCount];
        var third = new System.Numerics.Vector3[triangleCount];
        var normals = new System.Numerics.Vector3[triangleCount];
        var firstEdgeOwner = new Dictionary<FaceEdgeKey, int>(triangleCount * 2);
        for (var triangle = 0; triangle < triangleCount; triangle++)
        {
            // Cancellation is checked every 1024 triangles (when the low ten bits are zero), which
            // keeps large meshes responsive without checking on every triangle.
            if ((triangle & 1023) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            var offset = triangle * 3;
            var firstPoint = ToVector3(mesh.Vertices[mesh.TriangleIndices[offset]].Position);
            var secondPoint = ToVector3(mesh.Vertices[mesh.TriangleIndices[offset + 1]].Position);
            var thirdPoint = ToVector3(mesh.Vertices[mesh.TriangleIndices[offset + 2]].Position);
            first[triangle] = firstPoint;
            second[triangle] = secondPoint;
            third[triangle] = thirdPoint;
            var normal = System.Numerics.Vector3.Cross(secondPoint - firstPoint, thirdPoint - firstPoint);
            // A zero-area triangle has no usable cross product, so it gets +Z as its normal, which
            // keeps later dot products and the orientation filter finite.
            normals[triangle] = normal.LengthSquared() < 1e-10f
                ? System.Numerics.Vector3.UnitZ
                : System.Numerics.Vector3.Normalize(normal);
            // Edges are keyed by corner positions, not vertex indexes, so triangles that meet at
            // coincident but separately indexed vertices still become neighbours.
            AddFaceEdge(firstEdgeOwner, adjacency, triangle, firstPoint, secondPoint);
            AddFaceEdge(firstEdgeOwner, adjacency, triangle, secondPoint, thirdPoint);
            AddFaceEdge(firstEdgeOwner, adjacency, triangle, thirdPoint, firstPoint);
        }
        var spatialIndex = new FaceSpatialIndex(
            first,
            second,
            third,
            cancellationToken);
        WorkspaceExactQueries.Register(mesh, spatialIndex);
        return new FaceTopology(adjacency, first, second, third, normals, spatialIndex);
    }

    /// <summary>
    /// The first triangle to register an edge becomes its owner, and each later triangle with the
    /// same key is linked both ways to that owner only. Where three or more triangles share an
    /// edge, the later ones are not linked to each other. A triangle meeting its own key again, as
    /// in a degenerate triangle, is not linked to itself.
    /// </summary>
    private static void AddFaceEdge(
        Dictionary<FaceEdgeKey, int> firstEdgeOwner,
        CompactFaceAdjacency adjacency,
        int triangle,
        System.Numerics.Vector3 first,
        System.Numerics.Vector3 second)
    {
        var key = FaceEdgeKey.Create(first, second);
        if (!firstEdgeOwner.TryAdd(key, triangle))
        {
            var other = firstEdgeOwner[key];
            if (other != triangle)
            {
                adjacency.Add(other, triangle);
                adjacency.Add(triangle, other);
            }
        }
    }

    /// <summary>
    /// Distance from the point to the nearest of the triangle's three edges, not to its interior,
    /// so a point hovering over the middle of a large face can be farther than the brush radius.
    /// </summary>
    private static float DistanceSquaredToTriangleEdges(
        System.Numerics.Vector3 point,
        System.Numerics.Vector3 first,
        System.Numerics.Vector3 second,
        System.Numerics.Vector3 third) =>
        Math.Min(
            DistanceSquaredToSegment(point, first, second),
            Math.Min(
                DistanceSquaredToSegment(point, second, third),
                DistanceSquaredToSegment(point, third, first)));

    /// <summary>
    /// The band includes both ends: with height 10 and range 2, a triangle spanning Z 11 to 15
    /// qualifies (11 ≤ 12 and 15 ≥ 10), but one spanning 12.5 to 15 does not.
    /// </summary>
    private static bool TriangleIntersectsHeightBand(
        System.Numerics.Vector3 first,
        System.Numerics.Vector3 second,
        System.Numerics.Vector3 third,
        float height,
        float rangeHeight)
    {
        var minimum = Math.Min(first.Z, Math.Min(second.Z, third.Z));
        var maximum = Math.Max(first.Z, Math.Max(second.Z, third.Z));
        return minimum <= height + rangeHeight && maximum >= height;
    }

    /// <summary>
    /// Projects the point onto the segment and clamps the projection to the ends. For point (1,1,0)
    /// and a segment from the origin to (2,0,0), the parameter is 2/4 = 0.5, the closest point is
    /// (1,0,0), and the result is 1. A segment shorter than 1e-5 is treated as its start point.
    /// </summary>
    private static float DistanceSquaredToSegment(
        System.Numerics.Vector3 point,
        System.Numerics.Vector3 start,
        System.Numerics.Vector3 end)
    {
        var edge = end - start;
        var lengthSquared = edge.LengthSquared();
        if (lengthSquared < 1e-10f)
        {
            return System.Numerics.Vector3.DistanceSquared(point, start);
        }
        var parameter = Math.Clamp(System.Numerics.Vector3.Dot(point - start, edge) / lengthSquared, 0f, 1f);
        return System.Numerics.Vector3.DistanceSquared(point, start + edge * parameter);
    }

    /// <summary>
    /// Support blockers and enforcers share one channel, while material and seam paint each have
    /// their own, so paint of one kind can be compared only with paint in the same channel.
    /// </summary>
    private static bool IsSameFacePaintChannel(
        WorkspaceFacePaintKind first,
        WorkspaceFacePaintKind second) =>
        (first == WorkspaceFacePaintKind.MaterialExtruder
            && second == WorkspaceFacePaintKind.MaterialExtruder)
        || (first is WorkspaceFacePaintKind.SupportBlocker or WorkspaceFacePaintKind.SupportEnforcer
            && second is WorkspaceFacePaintKind.SupportBlocker or WorkspaceFacePaintKind.SupportEnforcer)
        || (first == WorkspaceFacePaintKind.Seam && second == WorkspaceFacePaintKind.Seam);

    /// <summary>
    /// The half-size is the mark radius plus the overlap margin, clamped to 0.5–50. Each side is
    /// then clamped into the build volume: radius 3 and margin 1 at X = 2 give X from 0 to 6.
    /// </summary>
    private ModelBounds CreateSurfaceMarkBounds(
        WorkspaceSurfaceMark mark,
        double overlapMargin = 0)
    {
        var margin = Math.Clamp(mark.Radius + overlapMargin, 0.5, 50);
        return new ModelBounds(
            Math.Clamp(mark.Position.X - margin, 0, _buildVolume.Width),
            Math.Clamp(mark.Position.Y - margin, 0, _buildVolume.Depth),
            Math.Clamp(mark.Position.Z - margin, 0, _buildVolume.Height),
            Math.Clamp(mark.Position.X + margin, 0, _buildVolume.Width),
            Math.Clamp(mark.Position.Y + margin, 0, _buildVolume.Depth),
            Math.Clamp(mark.Position.Z + margin, 0, _buildVolume.Height));
    }

    /// <summary>
    /// Skips the work when the transform did not change. Mark radii scale by the ratio of the
    /// representative scales, so going from 1.0 to 2.0 doubles them before clamping.
    /// </summary>
    private void UpdateAttachedFeaturesForTransform(
        WorkspaceItem before,
        WorkspaceItem after)
    {
        if (before.Transform == after.Transform)
        {
            return;
        }
        var radiusScale = after.Transform.RepresentativeScale
            / before.Transform.RepresentativeScale;
        RetargetAttachedFeatures(
            before.Id,
            point => RetargetPoint(before, after, point),
            radiusScale);
    }

    /// <summary>
    /// Moves every feature whose parent is the given object on the active plate, replacing each
    /// record with an updated copy.
    /// </summary>
    private void RetargetAttachedFeatures(
        Guid objectId,
        Func<WorkspacePoint3, WorkspacePoint3> retargetPoint,
        double radiusScale)
    {
        ArgumentNullException.ThrowIfNull(retargetPoint);
        for (var index = 0; index < ActivePlate.Modifiers.Count; index++)
        {
            var modifier = ActivePlate.Modifiers[index];
            if (modifier.ParentObjectId != objectId)
            {
                continue;
            }
            var bounds = modifier.Bounds;
            // A modifier box is moved by all eight corners and refitted as the axis-aligned box
            // around them, so a rotation can leave the box larger than before.
            var points = new[]
            {
                new WorkspacePoint3(bounds.MinX, bounds.MinY, bounds.MinZ),
                new WorkspacePoint3(bounds.MaxX, bounds.MinY, bounds.MinZ),
                new WorkspacePoint3(bounds.MinX, bounds.MaxY, bounds.MinZ),
                new WorkspacePoint3(bounds.MaxX, bounds.MaxY, bounds.MinZ),
                new WorkspacePoint3(bounds.MinX, bounds.MinY, bounds.MaxZ),
                new WorkspacePoint3(bounds.MaxX, bounds.MinY, bounds.MaxZ),
                new WorkspacePoint3(bounds.MinX, bounds.MaxY, bounds.MaxZ),
                new WorkspacePoint3(bounds.MaxX, bounds.MaxY, bounds.MaxZ)
            }.Select(retargetPoint).ToArray();
            ActivePlate.Modifiers[index] = modifier with
            {
                Bounds = new ModelBounds(
                    points.Min(point => point.X),
                    points.Min(point => point.Y),
                    points.Min(point => point.Z),
                    points.Max(point => point.X),
                    points.Max(point => point.Y),
                    points.Max(point => point.Z))
            };
        }
        for (var index = 0; index < ActivePlate.SeamAnchors.Count; index++)
        {
            var anchor = ActivePlate.SeamAnchors[index];
            if (anchor.ParentObjectId != objectId)
            {
                continue;
            }
            var retargeted = retargetPoint(new WorkspacePoint3(
                anchor.X,
                anchor.Y,
                anchor.Z));
            ActivePlate.SeamAnchors[index] = anchor with
            {
                X = retargeted.X,
                Y = retargeted.Y,
                Z = retargeted.Z
            };
            // Moving a seam anchor also writes its new X and Y into the parent object's z_seam_x
            // and z_seam_y overrides. The values use the round-trip "R" format in the invariant
            // culture, so they read back exactly whatever the user's locale.
            var itemIndex = _items.FindIndex(item => item.Id == objectId);
            var overrides = CopySortedOverrides(_items[itemIndex].SlicingOverrides);
            overrides["z_seam_x"] = retargeted.X.ToString(
                "R",
                System.Globalization.CultureInfo.InvariantCulture);
            overrides["z_seam_y"] = retargeted.Y.ToString(
                "R",
                System.Globalization.CultureInfo.InvariantCulture);
            _items[itemIndex] = _items[itemIndex] with
            {
                SlicingOverrides = overrides
            };
        }
        for (var index = 0; index < ActivePlate.SurfaceMarks.Count; index++)
        {
            var mark = ActivePlate.SurfaceMarks[index];
            if (mark.ParentObjectId != objectId)
            {
                continue;
            }
            // Mark radii stay within the same 0.5–50 range that CreateSurfaceMarkBounds uses for
            // its margin.
            ActivePlate.SurfaceMarks[index] = mark with
            {
                Position = retargetPoint(mark.Position),
                Radius = Math.Clamp(mark.Radius * radiusScale, 0.5, 50)
            };
        }
    }

    /// <summary>
    /// Goes from world space into the object's old local frame and back out through the new
    /// transform, so the point stays on the same spot of the model.
    /// </summary>
    private static WorkspacePoint3 RetargetPoint(
        WorkspaceItem before,
        WorkspaceItem after,
        WorkspacePoint3 point)
    {
        var local = InverseTransformPosition(
            before,
            new CadVector3(point.X, point.Y, point.Z));
        return ToPoint(TransformPosition(after, local));
    }

    /// <summary>
    /// Same as RetargetPoint, but the local position is mirrored inside the object's source bounds
    /// before the new transform is applied.
    /// </summary>
    private static WorkspacePoint3 RetargetReflectedPoint(
        WorkspaceItem before,
        WorkspaceItem after,
        WorkspacePoint3 point,
        WorkspaceMirrorAxis axis)
    {
        var local = InverseTransformPosition(
            before,
            new CadVector3(point.X, point.Y, point.Z));
        var reflected = ReflectLocalPosition(
            local,
            before.SourceBounds,
            axis);
        return ToPoint(TransformPosition(after, reflected));
    }

    /// <summary>
    /// Mirrors one coordinate about the centre of the bounds: with X bounds 0 to 10, 3 becomes 7,
    /// and a point on the centre plane does not move.
    /// </summary>
    private static CadVector3 ReflectLocalPosition(
        CadVector3 position,
        ModelBounds bounds,
        WorkspaceMirrorAxis axis) =>
        axis switch
        {
            WorkspaceMirrorAxis.X => position with
            {
                X = bounds.MinX + bounds.MaxX - position.X
            },
            WorkspaceMirrorAxis.Y => position with
            {
                Y = bounds.MinY + bounds.MaxY - position.Y
            },
            WorkspaceMirrorAxis.Z => position with
            {
                Z = bounds.MinZ + bounds.MaxZ - position.Z
            },
            _ => throw new ArgumentOutOfRangeException(nameof(axis))
        };

    /// <summary>
    /// Keys must be non-blank and use only ASCII letters, digits and underscores. Values must be
    /// non-null, at most 32768 characters, and contain no NUL, carriage return or line feed, so
    /// each entry stays on a single line.
    /// </summary>
    private static void ValidateSlicingOverride(string key, string value)
    {
        if (string.IsNullOrWhiteSpace(key)
            || key.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_'))
        {
            throw new ArgumentException("无效的对象级参数键：" + key, nameof(key));
        }
        ArgumentNullException.ThrowIfNull(value);
        if (value.Length > 32768 || value.IndexOfAny(['\0', '\r', '\n']) >= 0)
        {
            throw new ArgumentException(
                "对象级参数 " + key + " 包含无效值。",
                nameof(value));
        }
    }

    /// <summary>
    /// Returns a new dictionary sorted by ordinal key, so callers can change it without touching
    /// the item's existing overrides.
    /// </summary>
    private static SortedDictionary<string, string> CopySortedOverrides(
        IReadOnlyDictionary<string, string> source)
    {
        var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in source)
        {
            result.Add(key, value);
        }
        return result;
    }

    private static ModelBounds TranslateBounds(
        ModelBounds bounds,
        double x,
        double y,
        double z) =>
        new(
            bounds.MinX + x,
            bounds.MinY + y,
            bounds.MinZ + z,
            bounds.MaxX + x,
            bounds.MaxY + y,
            bounds.MaxZ + z);

    private static WorkspacePoint3 TranslatePoint(
        WorkspacePoint3 point,
        double x,
        double y,
        double z) =>
        new(point.X + x, point.Y + y, point.Z + z);

    private static async Task WriteAtomicallyAsync(
        string destinationPath,
        byte[] data,
        CancellationToken cancellationToken)
    {
        await DurableAtomicFile.WriteBytesAsync(
            destinationPath,
            data,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Needs a primary selection. The transform is validated before the undo state is recorded, so
    /// an invalid transform throws without adding an undo step. The normalized transform is then
    /// applied to the whole selection, working on a snapshot array of the items.
    /// </summary>
    private void UpdateSelectionTransform(ModelTransformState targetPrimaryTransform)
    {
        var objectId = _selectedObjectId
            ?? throw new InvalidOperationException("当前没有选中的模型对象。");
        ValidateTransform(targetPrimaryTransform);
        RecordUndoState();
        ApplySelectionTransform(
            _items.ToArray(),
            _selectedObjectIds,
            objectId,
            NormalizeTransform(targetPrimaryTransform),
            refreshExactBounds: true);
    }
}
