/*
 * Splits one painted object into closed per-extruder solids, and combines, subtracts or intersects
 * lists of meshes while skipping pairs whose bounding boxes do not overlap. After a boolean,
 * modifiers, surface marks and one seam anchor are moved onto the result only if a point test
 * against its triangles says they lie inside or on it; face paints are dropped. That point test
 * first checks distance to every triangle, then counts crossings of one ray. Cut planes are
 * checked and given a unit normal before use, and a plane basis can be built from a normal.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// 将一个对象的真实喷头意图编译为一个或多个独立封闭的 3MF 零件。
    /// 与对象喷头不同的涂色按喷头分组，高优先涂色体积保存为独立零件，
    /// 并从基础体积中差集，使各喷头区域保持完整闭合。
    /// 画笔或颜色边界落在较细结构内部时会失败，而不是生成残缺零件。
    /// </summary>
    private IReadOnlyList<MaterialPaintPartition> CreateMaterialPaintPartitions(
        WorkspaceItem item,
        CadMeshData transformed,
        IReadOnlyList<WorkspaceSurfaceMark> materialMarks)
    {
        // The object's own extruder is the base; marks naming that same extruder are dropped
        // below, since the base volume already prints with it.
        int baseExtruderIndex = ResolveObjectExtruderIndex(item);
        // Each mark keeps its list position so every extruder group records its latest mark.
        // Groups are ordered newest first, so later paint carves first and wins shared volume.
        // Example: base 0 and marks [E1, E2, E1] give E1 (last index 2) and then E2 (last index
        // 1).
        MaterialPaintGroup[] materialGroups = [.. materialMarks
            .Select((mark, index) => (Mark: mark, Index: index))
            .Where(entry => entry.Mark.ExtruderIndex != baseExtruderIndex)
            .GroupBy(entry => entry.Mark.ExtruderIndex)
            .Select(group => new MaterialPaintGroup(
                group.Key,
                group.Max(entry => entry.Index),
                [.. group.Select(entry => entry.Mark)]))
            .OrderByDescending(group => group.LastPaintIndex)];

        // No mark asks for a different extruder, so the object stays a single partition.
        if (materialGroups.Length == 0)
        {
            return [CreateDefaultMaterialPartition(item, transformed)];
        }

        // The base shrinks each pass, so a later group only gets volume that no newer group has
        // already claimed.
        var remainingBase = transformed;
        var overlayPartitions = new List<MaterialPaintPartition>(materialGroups.Length);
        foreach (var group in materialGroups)
        {
            var overlay = UnionSurfaceMarkMeshes(group.Marks);
            try
            {
                // The intersect must run against the current base before the subtract removes that
                // region. Swapping the two lines would leave the overlay empty.
                var overlayDisplay = RebuildBooleanResult(CadMeshBoolean.Intersect(remainingBase, overlay));
                remainingBase = RebuildBooleanResult(CadMeshBoolean.Subtract(remainingBase, overlay));
                // Each partition gets its own copy of the overrides, so setting extruder_nr here
                // does not change the item or the other partitions.
                var overrides = CopySortedOverrides(item.SlicingOverrides);
                overrides["extruder_nr"] = group.ExtruderIndex.ToString(CultureInfo.InvariantCulture);
                // GroupBy keeps source order, so Marks[^1] is the group's newest mark, and its Id
                // names the partition.
                overlayPartitions.Add(new MaterialPaintPartition(
                    group.Marks[^1].Id,
                    $"{item.Name} · Extruder {group.ExtruderIndex + 1}",
                    overlayDisplay,
                    overrides,
                    group.ExtruderIndex));
            }
            catch (InvalidOperationException exception)
            {
                // Any boolean failure for this group is rethrown as one user-facing message, with
                // the cause kept as the inner exception.
                throw new InvalidOperationException(
                    $"喷头 {group.ExtruderIndex + 1} 的涂色区域无法形成独立闭合实体；" +
                    "请减小画笔、避开极薄壁，整对象换喷头请使用对象级 extruder_nr。",
                    exception);
            }
        }

        var baseOverrides = CopySortedOverrides(item.SlicingOverrides);
        baseOverrides["extruder_nr"] = baseExtruderIndex.ToString(CultureInfo.InvariantCulture);
        // The base partition comes first and reuses the item's Id. Overlays follow, sorted by
        // extruder number rather than by paint order.
        var partitions = new List<MaterialPaintPartition>(overlayPartitions.Count + 1)
        {
            new(item.Id, $"{item.Name} · Extruder {baseExtruderIndex + 1}", remainingBase,
                baseOverrides, baseExtruderIndex)
        };
        partitions.AddRange(overlayPartitions.OrderBy(partition => partition.ExtruderIndex));
        return partitions;
    }

    /// <summary>
    /// A missing extruder_nr means extruder 0. A value that is not an integer, or is outside 0–15,
    /// throws instead of falling back.
    /// </summary>
    private static int ResolveObjectExtruderIndex(WorkspaceItem item)
    {
        if (!item.SlicingOverrides.TryGetValue("extruder_nr", out var value))
            return 0;
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var extruder) ||
            extruder is < 0 or > 15)
            throw new InvalidOperationException("对象级 extruder_nr 必须是 0–15 的整数。");
        return extruder;
    }

    private static CadMeshData UnionBooleanMeshes(
        IReadOnlyList<CadMeshData> meshes)
    {
        // 先并入边界重叠的体积；不相连的体积保留为独立封闭对象。
        var components = meshes.ToList();
        // After each merge the scan restarts from the start, because the merged mesh has a larger
        // box and may now overlap earlier pieces. Example: A touches B and B touches C, but A
        // misses C; A∪B is made first, then joined with C on the next pass.
        bool merged;
        do
        {
            merged = false;
            for (int first = 0; first < components.Count && !merged; first++)
            {
                for (int second = first + 1; second < components.Count; second++)
                {
                    if (!BoundsHavePositiveOverlap(components[first], components[second]))
                    {
                        continue;
                    }
                    components[first] = CadMeshBoolean.Union(components[first], components[second]);
                    components.RemoveAt(second);
                    merged = true;
                    break;
                }
            }
        } while (merged);

        // Pieces that never overlapped are concatenated into one mesh, with no boolean between
        // them.
        return components.Count == 1 ? components[0] : CombineMeshData(components);
    }

    private static CadMeshData SubtractBooleanMeshes(
        IReadOnlyList<CadMeshData> meshes)
    {
        // The first mesh is the base, so the list must hold at least one mesh.
        var result = meshes[0];
        var changed = false;
        // Mixed selections can contain unrelated islands. An island in the
        // subtract set cannot remove any material from the base, so it is
        // skipped; if nothing overlaps at all, the operation fails.
        foreach (var subtractMesh in meshes.Skip(1))
        {
            // Each subtraction is tested against the running result, so a piece that only
            // overlapped already-removed material is also skipped.
            if (!BoundsHavePositiveOverlap(result, subtractMesh))
            {
                continue;
            }
            result = CadMeshBoolean.Subtract(result, subtractMesh);
            changed = true;
        }

        // The operation fails only when no subtract piece overlapped at all; one overlapping piece
        // is enough.
        return changed
            ? result
            : throw new InvalidOperationException("主对象与其它选中对象没有可用的差集重叠体积。");
    }

    private static CadMeshData IntersectBooleanMeshes(
        IReadOnlyList<CadMeshData> meshes)
    {
        var result = meshes[0];
        foreach (var operand in meshes.Skip(1))
        {
            // The overlap test uses the shrinking result, so a later operand can fail even if it
            // overlapped the first mesh.
            if (!BoundsHavePositiveOverlap(result, operand))
            {
                throw new InvalidOperationException("选中对象之间没有共同的交集体积。");
            }
            result = CadMeshBoolean.Intersect(result, operand);
        }
        return result;
    }

    private static CadMeshData CombineMeshData(IEnumerable<CadMeshData> meshes)
    {
        var vertices = new List<CadMeshVertex>();
        var indices = new List<int>();
        foreach (var mesh in meshes)
        {
            // Indices are shifted by the vertex count so far. Example: if the first mesh has 8
            // vertices, the second mesh's index 0 becomes 8.
            var vertexOffset = vertices.Count;
            vertices.AddRange(mesh.Vertices);
            indices.AddRange(mesh.TriangleIndices.Select(index => index + vertexOffset));
        }
        // The combined mesh is validated under the desktop limits before it is returned.
        var result = new CadMeshData([.. vertices], [.. indices]) { Limits = CadMeshLimits.Desktop };
        result.Validate();
        return result;
    }

    private static bool BoundsHavePositiveOverlap(CadMeshData first, CadMeshData second)
    {
        // Overlap must be strictly above epsilon on all three axes, so boxes that only touch do
        // not count. Example: X ranges [0,1] and [1,2] overlap by 0, which gives false.
        var firstBounds = GetBounds(first.Vertices.Select(vertex => vertex.Position));
        var secondBounds = GetBounds(second.Vertices.Select(vertex => vertex.Position));
        const double epsilon = 1e-6;
        return Math.Min(firstBounds.MaxX, secondBounds.MaxX) - Math.Max(firstBounds.MinX, secondBounds.MinX) > epsilon
            && Math.Min(firstBounds.MaxY, secondBounds.MaxY) - Math.Max(firstBounds.MinY, secondBounds.MinY) > epsilon
            && Math.Min(firstBounds.MaxZ, secondBounds.MaxZ) - Math.Max(firstBounds.MinZ, secondBounds.MinZ) > epsilon;
    }

    private void RetargetFeaturesAfterBoolean(
        BooleanOperationKind operation,
        IReadOnlyList<WorkspaceItem> operands,
        Guid resultId,
        CadMeshData resultMesh,
        ModelBounds resultBounds)
    {
        // Every operand's features are taken off the plate. Only those that pass the source filter
        // and the inside test come back, reparented to the result.
        var operandIds = operands.Select(item => item.Id).ToHashSet();
        // Except for a union, only features of the first operand that remain
        // inside the result are transferred; features of the other operands
        // are dropped with those operands.
        var featureSourceIds = operation != BooleanOperationKind.Union
            ? new HashSet<Guid> { operands[0].Id }
            : operandIds;
        // The matching modifiers are copied before RemoveAll changes the list. A modifier is kept
        // only if the centre of its bounds lies inside or on the result.
        var sourceModifiers = ActivePlate.Modifiers
            .Where(modifier => operandIds.Contains(modifier.ParentObjectId))
            .ToArray();
        ActivePlate.Modifiers.RemoveAll(modifier => operandIds.Contains(modifier.ParentObjectId));
        ActivePlate.Modifiers.AddRange(sourceModifiers
            .Where(modifier => featureSourceIds.Contains(modifier.ParentObjectId) &&
                               IsPointInsideOrOnMesh(resultMesh, resultBounds, BoundsCenter(modifier.Bounds)))
            .Select(modifier => modifier with { ParentObjectId = resultId }));

        // Surface marks follow the same steps as modifiers, but the test uses the mark's own
        // position.
        var sourceMarks = ActivePlate.SurfaceMarks
            .Where(mark => operandIds.Contains(mark.ParentObjectId))
            .ToArray();
        ActivePlate.SurfaceMarks.RemoveAll(mark => operandIds.Contains(mark.ParentObjectId));
        ActivePlate.SurfaceMarks.AddRange(sourceMarks
            .Where(mark => featureSourceIds.Contains(mark.ParentObjectId) && IsPointInsideOrOnMesh(resultMesh, resultBounds, mark.Position))
            .Select(mark => mark with { ParentObjectId = resultId }));

        // Face paints sit on an old mesh lineage and cannot be reconstructed
        // onto the new boolean topology safely, so they are removed.
        ActivePlate.FacePaints.RemoveAll(paint => operandIds.Contains(paint.ParentObjectId));

        // The object can keep at most one seam anchor. It is the first one inside the result,
        // searched in operand order and then in list order.
        var anchors = ActivePlate.SeamAnchors
            .Where(anchor => operandIds.Contains(anchor.ParentObjectId))
            .ToArray();
        ActivePlate.SeamAnchors.RemoveAll(anchor => operandIds.Contains(anchor.ParentObjectId));
        var seam = operands
            .Where(operand => featureSourceIds.Contains(operand.Id))
            .SelectMany(operand => anchors.Where(anchor => anchor.ParentObjectId == operand.Id))
            .FirstOrDefault(anchor => IsPointInsideOrOnMesh(resultMesh, resultBounds, new WorkspacePoint3(anchor.X, anchor.Y, anchor.Z)));
        if (seam is not null)
        {
            seam = seam with { ParentObjectId = resultId };
            ActivePlate.SeamAnchors.Add(seam);
        }

        // The result item must already be in _items; if it is not, FindIndex returns -1 and the
        // indexer throws.
        var itemIndex = _items.FindIndex(item => item.Id == resultId);
        var overrides = CopySortedOverrides(_items[itemIndex].SlicingOverrides);
        // Old seam keys are always cleared, so a dropped anchor does not leave a stale seam
        // position behind.
        overrides.Remove("z_seam_type");
        overrides.Remove("z_seam_x");
        overrides.Remove("z_seam_y");
        if (seam is not null)
        {
            // A surviving anchor is written as a back seam at its X/Y. The round-trip "R" format
            // keeps the exact double values.
            overrides["z_seam_type"] = "back";
            overrides["z_seam_x"] = seam.X.ToString("R", CultureInfo.InvariantCulture);
            overrides["z_seam_y"] = seam.Y.ToString("R", CultureInfo.InvariantCulture);
        }
        _items[itemIndex] = _items[itemIndex] with { SlicingOverrides = overrides };
    }

    /// <summary>
    /// Tests a point against the actual triangle skin, not the object box.
    /// A point within the boundary tolerance of any triangle counts as inside;
    /// otherwise the parity of the crossings of a single ray decides.
    /// </summary>
    private static bool IsPointInsideOrOnMesh(CadMeshData mesh, ModelBounds bounds, WorkspacePoint3 point)
    {
        // The tolerance grows with the largest extent, but never falls below BridgeWallDrop.
        var extent = Math.Max(bounds.Width, Math.Max(bounds.Depth, bounds.Height));
        var boundaryTolerance = Math.Max(BridgeWallDrop, extent * 1e-7);
        // Points outside the bounds widened by the tolerance are rejected without looking at any
        // triangle.
        if (point.X < bounds.MinX - boundaryTolerance || point.X > bounds.MaxX + boundaryTolerance ||
            point.Y < bounds.MinY - boundaryTolerance || point.Y > bounds.MaxY + boundaryTolerance ||
            point.Z < bounds.MinZ - boundaryTolerance || point.Z > bounds.MaxZ + boundaryTolerance)
        {
            return false;
        }

        // The test runs in float precision because Vector3 is single precision.
        var testPoint = new Vector3((float)point.X, (float)point.Y, (float)point.Z);
        var boundaryToleranceSquared = (float)(boundaryTolerance * boundaryTolerance);
        // First pass: a point within the tolerance of any triangle counts as on the surface and
        // returns at once.
        for (var index = 0; index < mesh.TriangleIndices.Length; index += 3)
        {
            var a = ToVector3(ToPoint(mesh.Vertices[mesh.TriangleIndices[index]].Position));
            var b = ToVector3(ToPoint(mesh.Vertices[mesh.TriangleIndices[index + 1]].Position));
            var c = ToVector3(ToPoint(mesh.Vertices[mesh.TriangleIndices[index + 2]].Position));
            if (DistanceSquaredToTriangle(testPoint, a, b, c) <= boundaryToleranceSquared)
            {
                return true;
            }
        }

        // An oblique ray avoids axis-grid collisions on machine-generated,
        // identical exact vertices. Duplicate crossings at an edge or vertex
        // are merged so those boundary cases do not flip inside/outside.
        var direction = Vector3.Normalize(new Vector3(1f, 0.371f, 0.529f));
        // Hits closer than 0.0001 along the ray are treated as one crossing.
        var hitDistances = new List<float>();
        for (var index = 0; index < mesh.TriangleIndices.Length; index += 3)
        {
            var a = ToVector3(ToPoint(mesh.Vertices[mesh.TriangleIndices[index]].Position));
            var b = ToVector3(ToPoint(mesh.Vertices[mesh.TriangleIndices[index + 1]].Position));
            var c = ToVector3(ToPoint(mesh.Vertices[mesh.TriangleIndices[index + 2]].Position));
            if (TryIntersectRayTriangle(testPoint, direction, a, b, c, out var distance) &&
                hitDistances.All(existing => Math.Abs(existing - distance) > 0.0001f))
            {
                hitDistances.Add(distance);
            }
        }
        // An odd number of distinct crossings means the point is inside a closed surface.
        return hitDistances.Count % 2 == 1;
    }

    /// <summary>
    /// Finds the closest point on the triangle by working out which region holds the projection:
    /// one of three corners, one of three edges, or the face itself. It returns the squared
    /// distance to that closest point.
    /// </summary>
    private static float DistanceSquaredToTriangle(Vector3 point, Vector3 first, Vector3 second, Vector3 third)
    {
        var edgeOne = second - first;
        var edgeTwo = third - first;
        var firstOffset = point - first;
        var d1 = Vector3.Dot(edgeOne, firstOffset);
        var d2 = Vector3.Dot(edgeTwo, firstOffset);
        // The projection falls before both edges leaving the first corner, so the first corner is
        // the closest point.
        if (d1 <= 0f && d2 <= 0f)
        {
            return Vector3.DistanceSquared(point, first);
        }

        var secondOffset = point - second;
        var d3 = Vector3.Dot(edgeOne, secondOffset);
        var d4 = Vector3.Dot(edgeTwo, secondOffset);
        // The projection lies past the second corner on edge one and not toward the third corner,
        // so the second corner is the closest point.
        if (d3 >= 0f && d4 <= d3)
        {
            return Vector3.DistanceSquared(point, second);
        }

        var vc = d1 * d4 - d3 * d2;
        // The projection lies in the region of edge first–second. v is the fraction along that
        // edge, between 0 and 1.
        if (vc <= 0f && d1 >= 0f && d3 <= 0f)
        {
            var v = d1 / (d1 - d3);
            return Vector3.DistanceSquared(point, first + v * edgeOne);
        }

        var thirdOffset = point - third;
        var d5 = Vector3.Dot(edgeOne, thirdOffset);
        var d6 = Vector3.Dot(edgeTwo, thirdOffset);
        // The projection lies beyond the third corner on both edges, so the third corner is the
        // closest point.
        if (d6 >= 0f && d5 <= d6)
        {
            return Vector3.DistanceSquared(point, third);
        }

        var vb = d5 * d2 - d1 * d6;
        // The projection lies in the region of edge first–third, and w is the fraction along edge
        // two.
        if (vb <= 0f && d2 >= 0f && d6 <= 0f)
        {
            var w = d2 / (d2 - d6);
            return Vector3.DistanceSquared(point, first + w * edgeTwo);
        }

        var va = d3 * d6 - d5 * d4;
        // The projection lies in the region of edge second–third, and w is measured from the
        // second corner toward the third.
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
        {
            var w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
            return Vector3.DistanceSquared(point, second + w * (third - second));
        }

        // The projection falls inside the face. The barycentric weights come from the three region
        // sums, so v1 + w1 is at most 1.
        var denominator = 1f / (va + vb + vc);
        var v1 = vb * denominator;
        var w1 = vc * denominator;
        var closest = first + edgeOne * v1 + edgeTwo * w1;
        return Vector3.DistanceSquared(point, closest);
    }

    private static bool TryIntersectRayTriangle(Vector3 origin, Vector3 direction, Vector3 first, Vector3 second, Vector3 third, out float distance)
    {
        var edgeOne = second - first;
        var edgeTwo = third - first;
        var pVector = Vector3.Cross(direction, edgeTwo);
        var determinant = Vector3.Dot(edgeOne, pVector);
        // A near-zero determinant means the ray runs parallel to the triangle's plane, so it is
        // counted as a miss.
        if (MathF.Abs(determinant) < 1e-7f)
        {
            distance = 0f;
            return false;
        }

        var inverseDeterminant = 1f / determinant;
        var originOffset = origin - first;
        var u = inverseDeterminant * Vector3.Dot(originOffset, pVector);
        // The barycentric limits allow about 1e-7 of slack, so hits on shared edges are not lost
        // to float error.
        if (u is < -1e-7f or > 1.0000001f)
        {
            distance = 0f;
            return false;
        }

        var qVector = Vector3.Cross(originOffset, edgeOne);
        var v = inverseDeterminant * Vector3.Dot(direction, qVector);
        if (v < -1e-7f || u + v > 1.0000001f)
        {
            distance = 0f;
            return false;
        }

        distance = inverseDeterminant * Vector3.Dot(edgeTwo, qVector);
        // Only hits strictly in front of the origin count. This keeps the start point from being
        // counted as a crossing.
        return distance > 1e-7f;
    }
    private static WorkspaceCutPlane ValidateAndNormalizeCutPlane(WorkspaceItem selected, WorkspaceCutPlane plane)
    {
        var point = plane.LocalPoint;
        var normal = plane.LocalNormal;
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z) ||
            !double.IsFinite(normal.X) || !double.IsFinite(normal.Y) || !double.IsFinite(normal.Z))
        {
            throw new ArgumentOutOfRangeException(nameof(plane), "切割平面包含无效数值。");
        }
        if (!plane.KeepNegativeSide && !plane.KeepPositiveSide)
        {
            throw new ArgumentException("切割平面必须至少保留一侧。", nameof(plane));
        }
        // The normal is first divided by its largest absolute component, so squaring cannot
        // overflow or underflow. Example: (3,0,4) becomes (0.75,0,1), which has length 1.25,
        // giving (0.6,0,0.8).
        var magnitude = Math.Max(Math.Abs(normal.X), Math.Max(Math.Abs(normal.Y), Math.Abs(normal.Z)));
        if (magnitude <= 1e-10)
        {
            throw new ArgumentOutOfRangeException(nameof(plane), "切割平面法线长度为零。");
        }
        var x = normal.X / magnitude;
        var y = normal.Y / magnitude;
        var z = normal.Z / magnitude;
        var length = Math.Sqrt(x * x + y * y + z * z);
        var unitNormal = new WorkspacePoint3(x / length, y / length, z / length);

        var bounds = selected.SourceBounds;
        var extent = Math.Max(bounds.Width, Math.Max(bounds.Depth, bounds.Height));
        // The base point may sit slightly outside the source bounds, by a tolerance that grows
        // with the object's size.
        var tolerance = Math.Max(BridgeWallDrop, extent * BridgeWallDrop);
        if (point.X < bounds.MinX - tolerance || point.X > bounds.MaxX + tolerance ||
            point.Y < bounds.MinY - tolerance || point.Y > bounds.MaxY + tolerance ||
            point.Z < bounds.MinZ - tolerance || point.Z > bounds.MaxZ + tolerance)
        {
            throw new ArgumentOutOfRangeException(nameof(plane), "切割平面基点不在当前对象的局部边界内。");
        }

        // A plane that does not intersect the actual mesh would either discard
        // the whole model or leave it unchanged. Both outcomes are data loss or
        // a false success from the perspective of the designer.
        var minDistance = double.PositiveInfinity;
        // Signed distances of all vertices show whether the plane leaves material on both sides.
        var maxDistance = double.NegativeInfinity;
        foreach (var vertex in selected.Mesh.Vertices)
        {
            var distance = SignedPlaneDistance(vertex.Position, point, unitNormal);
            minDistance = Math.Min(minDistance, distance);
            maxDistance = Math.Max(maxDistance, distance);
        }
        var intersectionTolerance = Math.Max(1e-6, extent * 1e-7);
        // If every vertex is on one side, within the tolerance, the cut is refused. Example:
        // distances from 0.5 to 2 give a minimum of 0.5, which is at least -tolerance, so it
        // throws.
        if (minDistance >= -intersectionTolerance || maxDistance <= intersectionTolerance)
        {
            throw new InvalidOperationException("切割平面没有穿过模型实体，请调整平面位置或方向。");
        }

        return new WorkspaceCutPlane(point, unitNormal,
            plane.KeepNegativeSide, plane.KeepPositiveSide);
    }

    private static (Vector3 AxisX, Vector3 AxisY) CreatePlaneBasis(Vector3 normal)
    {
        // Z is used as the reference unless the normal is close to Z; Y is used then, because a
        // cross product with a nearly parallel vector would come out near zero. The two returned
        // axes are unit length, at right angles to each other and to the normal.
        var reference = MathF.Abs(normal.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitY;
        var x = Vector3.Normalize(Vector3.Cross(reference, normal));
        var y = Vector3.Normalize(Vector3.Cross(normal, x));
        return (x, y);
    }
}
