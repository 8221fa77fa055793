/*
 * Builds and places the meshes made by cutting a workspace object, and keeps the active plate's
 * features and slicing overrides consistent with the result. A cut side moves into the cut plane's
 * frame, is clipped against an axis-aligned box, is repaired and mapped back, and then becomes a
 * new item that keeps its world placement. Connector meshes are prisms or frustums, and dowels are
 * placed next to their source. Modifiers, seam anchors and surface marks move to the piece on
 * their side of the plane. Validation and snapshot helpers check the plate against the build
 * volume and copy its state for callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Brinelor.Desktop;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// Builds a closed connector solid: a ring of vertices at minimumDepth, a second ring at
    /// maximumDepth, and one centre point for each cap. The second ring is half the radius for
    /// Frustum, so the solid tapers. Square gives 4 segments, 10 vertices and 16 triangles (one per
    /// cap plus two side triangles per segment).
    /// </summary>
    private static CadMeshData CreateConnectorMesh(
		WorkspaceCutConnectorShape shape,
		WorkspaceCutConnectorStyle style,
		double rotationDegrees,
		System.Numerics.Vector3 center,
		System.Numerics.Vector3 normal,
		System.Numerics.Vector3 axisU,
		System.Numerics.Vector3 axisV,
		double radius,
		double minimumDepth,
		double maximumDepth)
    {
        int segments = GetConnectorSegmentCount(shape);
        // A Frustum halves only the far ring, so a 4 mm radius narrows to 2 mm at maximumDepth
        // while the near ring stays at 4 mm.
        double taperedRadius = style == WorkspaceCutConnectorStyle.Frustum ? radius * 0.5 : radius;
        double angle = rotationDegrees * Math.PI / 180.0;
        List<CadVector3> positions = new(segments * 2 + 2);
        for (int index = 0; index < segments; index++)
        {
            // rotationDegrees shifts the start angle of both rings by the same amount, so matching
            // vertices line up and each side face stays a flat quad.
            double theta = angle + Math.PI * 2 * index / segments;
            System.Numerics.Vector3 point = center
                + axisU * (float)(Math.Cos(theta) * radius)
                + axisV * (float)(Math.Sin(theta) * radius)
                + normal * (float)minimumDepth;
            positions.Add(ToCadVector(point));
        }
        for (int index = 0; index < segments; index++)
        {
            double theta = angle + Math.PI * 2 * index / segments;
            System.Numerics.Vector3 point = center
                + axisU * (float)(Math.Cos(theta) * taperedRadius)
                + axisV * (float)(Math.Sin(theta) * taperedRadius)
                + normal * (float)maximumDepth;
            positions.Add(ToCadVector(point));
        }
        // The two centre vertices come after both rings, so ring indices 0..segments-1 (near) and
        // segments..2*segments-1 (far) stay contiguous for the index arithmetic below.
        int lowerCenter = positions.Count;
        positions.Add(ToCadVector(center + normal * (float)minimumDepth));
        int upperCenter = positions.Count;
        positions.Add(ToCadVector(center + normal * (float)maximumDepth));
        // Each segment adds four triangles of three indices each, hence segments * 12.
        List<int> triangles = new(segments * 12);
        for (int index = 0; index < segments; index++)
        {
            // The modulo wraps the last segment back to vertex 0 and closes the ring.
            int next = (index + 1) % segments;
            int upper = segments + index;
            int upperNext = segments + next;
            // The near cap lists its vertices in the opposite order to the far cap, so the two
            // caps face away from each other.
            triangles.AddRange([lowerCenter, next, index]);
            triangles.AddRange([upperCenter, upper, upperNext]);
            triangles.AddRange([index, next, upperNext]);
            triangles.AddRange([index, upperNext, upper]);
        }
        // Every vertex gets a placeholder normal of (0,0,1); Rebuild recomputes the normals from
        // the triangles.
        return CadMeshNormalBuilder.Rebuild(new CadMeshData(
			positions.Select(position => new CadMeshVertex(position, new CadVector3(0, 0, 1), default(CadVector2))).ToArray(),
			triangles.ToArray()), 30, CancellationToken.None);
    }

    /// <summary>
    /// Circle uses 64 straight segments, so a circular connector is really a 64-sided prism; any
    /// other enum value throws.
    /// </summary>
    private static int GetConnectorSegmentCount(WorkspaceCutConnectorShape shape) =>
		shape switch
		{
			WorkspaceCutConnectorShape.Triangle => 3,
			WorkspaceCutConnectorShape.Square => 4,
			WorkspaceCutConnectorShape.Hexagon => 6,
			WorkspaceCutConnectorShape.Circle => 64,
			_ => throw new ArgumentOutOfRangeException(nameof(shape)),
		};

    private static CadVector3 ToCadVector(System.Numerics.Vector3 value) =>
		new(value.X, value.Y, value.Z);

    /// <summary>
    /// Moves a mesh into the cut plane's frame: each vertex is shifted so planePoint becomes the
    /// origin, then transformed by alignment. CreatePlaneCutSide undoes these steps in reverse
    /// order.
    /// </summary>
    private static CadMeshData TransformMeshToPlane(CadMeshData mesh, System.Numerics.Vector3 planePoint, System.Numerics.Matrix4x4 alignment)
    {
        CadMeshData transformed = new(mesh.Vertices.Select(vertex =>
        {
            System.Numerics.Vector3 position = System.Numerics.Vector3.Transform(ToVector3(vertex.Position) - planePoint, alignment);
            // Checked for each vertex, before M43 is added, so a non-finite alignment is reported
            // as an invalid matrix instead of producing NaN positions.
            if (!float.IsFinite(alignment.M43))
            {
                throw new InvalidOperationException("任意切割平面的对齐矩阵无效。");
            }
            position.Z += alignment.M43;
            return vertex with { Position = ToCadVector(position) };
        }).ToArray(), mesh.TriangleIndices.ToArray())
        {
            // Limits are carried over so the transformed mesh is validated against the same limits
            // as the input.
            Limits = mesh.Limits,
        };
        // Validation runs here, so a bad transform fails before any boolean work starts.
        transformed.Validate(CancellationToken.None);
        return transformed;
    }

    /// <summary>
    /// Keeps the part of a plane-frame mesh inside clippingBounds, repairs it, and maps it back
    /// into the object's local frame by undoing TransformMeshToPlane: remove the forward M43
    /// offset, apply inverseAlignment, add planePoint.
    /// </summary>
    private static CadMeshData CreatePlaneCutSide(
		CadMeshData planeMesh,
		ModelBounds clippingBounds,
		System.Numerics.Vector3 planePoint,
		System.Numerics.Matrix4x4 inverseAlignment,
		string sideName)
    {
        try
        {
            // The box from clippingBounds picks which side of the plane survives; callers pass a
            // different box for each side.
            CadMeshData clipped = CadMeshBoolean.Intersect(planeMesh, CreateAxisAlignedBox(clippingBounds), null);
            CadMeshData repaired = StlMeshRepair.Repair(clipped, CancellationToken.None);
            // The forward matrix is recovered only to read its M43, the Z offset that
            // TransformMeshToPlane added.
            System.Numerics.Matrix4x4.Invert(inverseAlignment, out System.Numerics.Matrix4x4 forwardAlignment);
            CadMeshData localMesh = new(repaired.Vertices.Select(vertex =>
            {
                System.Numerics.Vector3 position = System.Numerics.Vector3.Transform(
					ToVector3(vertex.Position) - new System.Numerics.Vector3(0, 0, forwardAlignment.M43),
					inverseAlignment);
                if (!float.IsFinite(inverseAlignment.M43))
                {
                    throw new InvalidOperationException("任意切割平面的逆对齐矩阵无效。");
                }
                position += planePoint;
                return vertex with { Position = ToCadVector(position) };
            }).ToArray(), repaired.TriangleIndices.ToArray())
            {
                Limits = repaired.Limits,
            };
            return CadMeshNormalBuilder.Rebuild(localMesh, 30, CancellationToken.None);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            throw new InvalidOperationException($"任意切割平面未生成有效的{sideName}闭合网格。", exception);
        }
    }

    /// <summary>
    /// Turns one cut side into a new item with its own id and name suffix. Its source bounds are
    /// recomputed from the new mesh and its transform is adjusted so the piece stays where it was
    /// in the world.
    /// </summary>
    private static WorkspaceItem CreateCutOutputItem(WorkspaceItem source, CadMeshData mesh, Guid id, string sideName)
    {
        ModelBounds bounds = GetBounds(mesh.Vertices.Select(vertex => vertex.Position), CancellationToken.None);
        return WithExactTransformedBounds(source with
        {
            Id = id,
            Name = source.Name + " " + sideName,
            Mesh = mesh,
            SourceBounds = bounds,
            Transform = PreserveWorldTransformAfterBoundsChange(source, bounds),
            SlicingOverrides = CopySortedOverrides(source.SlicingOverrides),
            TransformedBoundsCache = null,
        }, CancellationToken.None);
    }

    /// <summary>
    /// Places a dowel 5 units to the right of the source's world bounds, level with its MinY. With
    /// source MaxX 100, a dowel 10 wide and a build width of 220, it goes at x = 105.
    /// </summary>
    private WorkspaceItem CreateDowelOutputItem(WorkspaceItem source, CadMeshData mesh, int connectorIndex)
    {
        ModelBounds bounds = GetBounds(mesh.Vertices.Select(vertex => vertex.Position), CancellationToken.None);
        ModelBounds sourceBounds = GetTransformedBounds(source);
        double x = sourceBounds.MaxX + 5;
        double y = sourceBounds.MinY;
        // If the dowel would pass the build width, it moves below the source instead: x starts at
        // the source's MinX (clamped to 0) and y is 5 past its MaxY.
        if (x + bounds.Width > _buildVolume.Width)
        {
            x = Math.Max(0, sourceBounds.MinX);
            y = sourceBounds.MaxY + 5;
        }
        // If that position passes the build depth as well, it falls back to the plate origin.
        if (y + bounds.Depth > _buildVolume.Depth)
        {
            x = 0;
            y = 0;
        }

        SortedDictionary<string, string> overrides = CopySortedOverrides(source.SlicingOverrides);
        // The seam keys are dropped so the dowel does not inherit a seam position that belongs to
        // the source object.
        overrides.Remove("z_seam_type");
        overrides.Remove("z_seam_x");
        overrides.Remove("z_seam_y");
        return WithExactTransformedBounds(source with
        {
            Id = Guid.NewGuid(),
            Name = $"{source.Name} Dowel {connectorIndex}",
            Mesh = mesh,
            SourceBounds = bounds,
            Transform = ModelTransformState.Identity with
            {
                PositionX = x - bounds.MinX,
                PositionY = y - bounds.MinY,
                PositionZ = -bounds.MinZ,
            },
            SlicingOverrides = overrides,
            TransformedBoundsCache = null,
        }, CancellationToken.None);
    }

    /// <summary>
    /// Adjusts the position so the new bounds keep their world placement. The reference point is
    /// the XY centre at MinZ of the bounds. The shift between the old and new reference points is
    /// run through the source's rotation/scale matrix, and the difference from the raw shift is
    /// added to the position. If that matrix is identity, the two shifts are equal and the position
    /// does not change.
    /// </summary>
    private static ModelTransformState PreserveWorldTransformAfterBoundsChange(WorkspaceItem source, ModelBounds newBounds)
    {
        System.Numerics.Vector3 previousCenter = new(
			(float)((source.SourceBounds.MinX + source.SourceBounds.MaxX) / 2),
			(float)((source.SourceBounds.MinY + source.SourceBounds.MaxY) / 2),
			(float)source.SourceBounds.MinZ);
        System.Numerics.Vector3 nextCenter = new(
			(float)((newBounds.MinX + newBounds.MaxX) / 2),
			(float)((newBounds.MinY + newBounds.MaxY) / 2),
			(float)newBounds.MinZ);
        System.Numerics.Vector3 offset = nextCenter - previousCenter;
        System.Numerics.Vector3 transformedOffset = System.Numerics.Vector3.TransformNormal(offset, CreateRotationScaleMatrix(source.Transform));
        return source.Transform with
        {
            PositionX = source.Transform.PositionX + transformedOffset.X - offset.X,
            PositionY = source.Transform.PositionY + transformedOffset.Y - offset.Y,
            PositionZ = source.Transform.PositionZ + transformedOffset.Z - offset.Z,
        };
    }

    /// <summary>
    /// Re-parents each plate feature of the cut source to the piece on its side of the plane, or
    /// deletes it when that side has no piece. Face paints are always deleted, because they belong
    /// to the old mesh.
    /// </summary>
    private void RetargetFeaturesAfterPlaneCut(
		WorkspaceItem source,
		WorkspaceCutPlane plane,
		Guid? negativeId,
		Guid? positiveId)
    {
        ActivePlate.FacePaints.RemoveAll(paint => paint.ParentObjectId == source.Id);

        // The loop runs backwards, so RemoveAt does not shift entries that have not been visited
        // yet.
        for (int index = ActivePlate.Modifiers.Count - 1; index >= 0; index--)
        {
            WorkspaceModifier modifier = ActivePlate.Modifiers[index];
            if (modifier.ParentObjectId != source.Id)
            {
                continue;
            }

            // A modifier's side is decided by the centre of its bounds alone, so a modifier that
            // straddles the plane goes entirely to one piece.
            Guid? target = ResolveCutFeatureTarget(
				SignedWorldPointDistance(source, BoundsCenter(modifier.Bounds), plane),
				negativeId,
				positiveId);
            if (target is null)
            {
                ActivePlate.Modifiers.RemoveAt(index);
            }
            else
            {
                ActivePlate.Modifiers[index] = modifier with { ParentObjectId = target.Value };
            }
        }

        for (int index = ActivePlate.SeamAnchors.Count - 1; index >= 0; index--)
        {
            WorkspaceSeamAnchor anchor = ActivePlate.SeamAnchors[index];
            if (anchor.ParentObjectId != source.Id)
            {
                continue;
            }

            Guid? target = ResolveCutFeatureTarget(
				SignedWorldPointDistance(source, new WorkspacePoint3(anchor.X, anchor.Y, anchor.Z), plane),
				negativeId,
				positiveId);
            if (target is null)
            {
                ActivePlate.SeamAnchors.RemoveAt(index);
            }
            else
            {
                ActivePlate.SeamAnchors[index] = anchor with { ParentObjectId = target.Value };
            }
        }

        for (int index = ActivePlate.SurfaceMarks.Count - 1; index >= 0; index--)
        {
            WorkspaceSurfaceMark mark = ActivePlate.SurfaceMarks[index];
            if (mark.ParentObjectId != source.Id)
            {
                continue;
            }

            Guid? target = ResolveCutFeatureTarget(
				SignedWorldPointDistance(source, mark.Position, plane),
				negativeId,
				positiveId);
            if (target is null)
            {
                ActivePlate.SurfaceMarks.RemoveAt(index);
            }
            else
            {
                ActivePlate.SurfaceMarks[index] = mark with { ParentObjectId = target.Value };
            }
        }
    }

    /// <summary>
    /// Strips seam overrides from cut outputs that received no seam anchor in
    /// RetargetFeaturesAfterPlaneCut. Outputs that did receive one keep the seam settings copied
    /// from the source.
    /// </summary>
    private void ClearCutOutputsWithoutSeams(IEnumerable<Guid> outputIds)
    {
        HashSet<Guid> outputSet = outputIds.ToHashSet();
        HashSet<Guid> preservedSeams = ActivePlate.SeamAnchors
			.Where(anchor => outputSet.Contains(anchor.ParentObjectId))
			.Select(anchor => anchor.ParentObjectId)
			.ToHashSet();
        for (int index = 0; index < _items.Count; index++)
        {
            WorkspaceItem item = _items[index];
            if (!outputSet.Contains(item.Id) || preservedSeams.Contains(item.Id))
            {
                continue;
            }

            SortedDictionary<string, string> overrides = CopySortedOverrides(item.SlicingOverrides);
            overrides.Remove("z_seam_type");
            overrides.Remove("z_seam_x");
            overrides.Remove("z_seam_y");
            _items[index] = item with { SlicingOverrides = overrides };
        }
    }

    /// <summary>
    /// Converts the world point into the source's local frame with InverseTransformPosition,
    /// because the plane is stored in local coordinates.
    /// </summary>
    private static double SignedWorldPointDistance(WorkspaceItem source, WorkspacePoint3 worldPoint, WorkspaceCutPlane plane)
    {
        CadVector3 localPoint = InverseTransformPosition(source, new CadVector3(worldPoint.X, worldPoint.Y, worldPoint.Z));
        return SignedPlaneDistance(localPoint, plane.LocalPoint, plane.LocalNormal);
    }

    /// <summary>
    /// A dot product with the normal as given, not divided by its length. It is a true distance
    /// only for a unit normal, but the sign is correct for any normal. For example, point (0,0,3),
    /// plane point at the origin and normal (0,0,1) give 3, which is the positive side.
    /// </summary>
    private static double SignedPlaneDistance(CadVector3 point, WorkspacePoint3 planePoint, WorkspacePoint3 planeNormal) =>
		(point.X - planePoint.X) * planeNormal.X
		+ (point.Y - planePoint.Y) * planeNormal.Y
		+ (point.Z - planePoint.Z) * planeNormal.Z;

    /// <summary>
    /// Distances within 1e-6 of the plane count as on the plane and go to the negative piece if
    /// there is one, otherwise the positive one. A null id for the chosen side means the feature is
    /// removed.
    /// </summary>
    private static Guid? ResolveCutFeatureTarget(double distance, Guid? negativeId, Guid? positiveId)
    {
        const double tolerance = 0.000_001;
        if (distance < -tolerance)
        {
            return negativeId;
        }
        if (distance > tolerance)
        {
            return positiveId;
        }
        return negativeId ?? positiveId;
    }

    /// <summary>
    /// Converting to float can overflow: 1e39 becomes infinity and is rejected here, as is NaN,
    /// before it reaches the geometry kernel.
    /// </summary>
    private static System.Numerics.Vector3 ToVector3(WorkspacePoint3 point)
    {
        System.Numerics.Vector3 value = new((float)point.X, (float)point.Y, (float)point.Z);
        if (!float.IsFinite(value.X) || !float.IsFinite(value.Y) || !float.IsFinite(value.Z))
        {
            throw new ArgumentOutOfRangeException(nameof(point), "三维坐标超出几何内核可处理范围。");
        }
        return value;
    }

    private static System.Numerics.Vector3 ToVector3(CadVector3 point)
    {
        System.Numerics.Vector3 value = new((float)point.X, (float)point.Y, (float)point.Z);
        if (!float.IsFinite(value.X) || !float.IsFinite(value.Y) || !float.IsFinite(value.Z))
        {
            throw new ArgumentOutOfRangeException(nameof(point), "三维坐标超出几何内核可处理范围。");
        }
        return value;
    }

    /// <summary>
    /// Builds the clipping box as eight corners and twelve triangles, two per face. The bottom face
    /// is listed in the opposite order to the top face so each face points outward from the box.
    /// </summary>
    private static CadMeshData CreateAxisAlignedBox(ModelBounds bounds)
    {
        CadVector3[] positions =
        [
			new CadVector3(bounds.MinX, bounds.MinY, bounds.MinZ),
			new CadVector3(bounds.MaxX, bounds.MinY, bounds.MinZ),
			new CadVector3(bounds.MaxX, bounds.MaxY, bounds.MinZ),
			new CadVector3(bounds.MinX, bounds.MaxY, bounds.MinZ),
			new CadVector3(bounds.MinX, bounds.MinY, bounds.MaxZ),
			new CadVector3(bounds.MaxX, bounds.MinY, bounds.MaxZ),
			new CadVector3(bounds.MaxX, bounds.MaxY, bounds.MaxZ),
			new CadVector3(bounds.MinX, bounds.MaxY, bounds.MaxZ),
		];
        int[] triangles =
        [
			0, 2, 1, 0, 3, 2,
			4, 5, 6, 4, 6, 7,
			0, 1, 5, 0, 5, 4,
			3, 7, 6, 3, 6, 2,
			0, 4, 7, 0, 7, 3,
			1, 2, 6, 1, 6, 5,
		];
        return CadMeshNormalBuilder.Rebuild(new CadMeshData(
			positions.Select(position => new CadMeshVertex(position, new CadVector3(0, 0, 1), default(CadVector2))).ToArray(),
			triangles), 30, CancellationToken.None);
    }

    /// <summary>
    /// Returns the first failure in a fixed order: empty workspace, then objects, modifiers,
    /// surface marks, and overlaps. A success message is returned only when all checks pass.
    /// </summary>
    private WorkspaceValidation Validate(
		IReadOnlyList<ModelWorkspaceObject> objects,
		IReadOnlyList<WorkspaceModifierSnapshot> modifiers,
		IReadOnlyList<WorkspaceSurfaceMark> surfaceMarks,
		IReadOnlyList<WorkspaceObjectOverlap>? objectOverlaps = null)
    {
        if (objects.Count == 0)
        {
            return new WorkspaceValidation(false, "模型工作区为空");
        }

        // The low side allows 0.001 below zero, and the high side allows BridgeWallDrop beyond
        // each build dimension.
        ModelWorkspaceObject? outside = objects.FirstOrDefault(item =>
			item.Bounds.MinX < -0.001
			|| item.Bounds.MinY < -0.001
			|| item.Bounds.MinZ < -0.001
			|| item.Bounds.MaxX > _buildVolume.Width + BridgeWallDrop
			|| item.Bounds.MaxY > _buildVolume.Depth + BridgeWallDrop
			|| item.Bounds.MaxZ > _buildVolume.Height + BridgeWallDrop);
        if (outside is not null)
        {
            return new WorkspaceValidation(false, outside.Name + " 超出当前构建体积，必须移动、缩放或重新放置");
        }

        WorkspaceModifierSnapshot? outsideModifier = modifiers.FirstOrDefault(item =>
			item.Bounds.MinX < -0.001
			|| item.Bounds.MinY < -0.001
			|| item.Bounds.MinZ < -0.001
			|| item.Bounds.MaxX > _buildVolume.Width + BridgeWallDrop
			|| item.Bounds.MaxY > _buildVolume.Depth + BridgeWallDrop
			|| item.Bounds.MaxZ > _buildVolume.Height + BridgeWallDrop);
        if (outsideModifier is not null)
        {
            return new WorkspaceValidation(false, outsideModifier.Name + " 超出当前构建体积");
        }

        if (surfaceMarks.FirstOrDefault(mark =>
			mark.Position.X < -0.001
			|| mark.Position.Y < -0.001
			|| mark.Position.Z < -0.001
			|| mark.Position.X > _buildVolume.Width + BridgeWallDrop
			|| mark.Position.Y > _buildVolume.Depth + BridgeWallDrop
			|| mark.Position.Z > _buildVolume.Height + BridgeWallDrop) is not null)
        {
            return new WorkspaceValidation(false, "表面支撑标记超出当前构建体积");
        }

        if (objectOverlaps is not null && objectOverlaps.Count > 0)
        {
            // A resource-budget failure from overlap detection takes priority and is passed on as
            // the reason instead of the overlap list.
            ResourceBudgetException? resourceFailure = objectOverlaps.FirstOrDefault(overlap => overlap.ResourceFailure is not null)?.ResourceFailure;
            if (resourceFailure is not null)
            {
                return new WorkspaceValidation(false, resourceFailure.Reason.ToString()) { ResourceFailure = resourceFailure };
            }
            // At most three pairs are named, but the message reports the full count of overlapping
            // pairs.
            string examples = string.Join(", ", objectOverlaps.Take(3)
                .Select(item => item.FirstObjectName + " vs " + item.SecondObjectName));
            return new WorkspaceValidation(false,
                $"检测到 {objectOverlaps.Count} 组对象发生实体重叠：{examples}。Orca 会拒绝该作业，请分离对象或先执行布尔并集");
        }

        return new WorkspaceValidation(true, $"全部对象、修改器和表面标记位于 {_buildVolume.Width:0.#} × {_buildVolume.Depth:0.#} × {_buildVolume.Height:0.#} mm 构建体积内");
    }

    /// <summary>
    /// Copies each item into a read-only snapshot with its triangle count, world bounds, selection
    /// flags and owning group.
    /// </summary>
    private static List<ModelWorkspaceObject> CreateObjectSnapshots(WorkspacePlate plate)
    {
        // ToDictionary throws on a duplicate key, so each object id may belong to at most one
        // group.
        Dictionary<Guid, WorkspaceObjectGroup> groupsByMember = plate.Groups
            .SelectMany(group => group.MemberObjectIds.Select(id => new KeyValuePair<Guid, WorkspaceObjectGroup>(id, group)))
            .ToDictionary(entry => entry.Key, entry => entry.Value);
        return plate.Items.Select(item =>
        {
            groupsByMember.TryGetValue(item.Id, out WorkspaceObjectGroup? ownerGroup);
            // The overrides are copied with an ordinal comparer, so later edits to the item do not
            // change the snapshot.
            return new ModelWorkspaceObject(
				item.Id, item.Name, item.SourceFileName, item.Mesh.TriangleIndices.Length / 3, item.Transform,
				GetTransformedBounds(item),
				new Dictionary<string, string>(item.SlicingOverrides, StringComparer.Ordinal),
				plate.SelectedObjectIds.Contains(item.Id), ownerGroup?.Id, ownerGroup?.Name,
				item.IsVisible, plate.SelectedObjectId == item.Id);
        }).ToList();
    }

    private static WorkspaceModifierSnapshot[] CreateModifierSnapshots(WorkspacePlate plate) =>
		plate.Modifiers.Select(modifier => new WorkspaceModifierSnapshot(
			modifier.Id,
			modifier.ParentObjectId,
			modifier.Name,
			modifier.Role,
			modifier.Bounds,
			new Dictionary<string, string>(modifier.SlicingOverrides, StringComparer.Ordinal))).ToArray();

    private static WorkspaceMeshTopology MapTopology(StlMeshTopologyReport report) => new(
		report.VertexCount,
		report.TriangleCount,
		report.BoundaryEdgeCount,
		report.NonManifoldEdgeCount,
		report.InconsistentWindingEdgeCount,
		report.ConnectedComponentCount,
		report.SignedVolume);

    /// <summary>
    /// Keeps at most one seam anchor per object: any earlier anchor is removed, and the slicing
    /// overrides are set to a "back" seam at the new X and Y.
    /// </summary>
    private WorkspaceSeamAnchor SetSeamAnchorCore(WorkspaceItem selected, WorkspacePoint3 position)
    {
        ActivePlate.SeamAnchors.RemoveAll(anchor => anchor.ParentObjectId == selected.Id);
        WorkspaceSeamAnchor anchor = new(Guid.NewGuid(), selected.Id, position.X, position.Y, position.Z);
        ActivePlate.SeamAnchors.Add(anchor);
        // selected must still be in _items; otherwise FindIndex returns -1 and the indexer below
        // throws.
        int index = _items.FindIndex(item => item.Id == selected.Id);
        SortedDictionary<string, string> overrides = CopySortedOverrides(_items[index].SlicingOverrides);
        overrides["z_seam_type"] = "back";
        // "R" with the invariant culture writes a value that parses back to the same double, with
        // a dot decimal separator whatever the machine's locale.
        overrides["z_seam_x"] = position.X.ToString("R", CultureInfo.InvariantCulture);
        overrides["z_seam_y"] = position.Y.ToString("R", CultureInfo.InvariantCulture);
        _items[index] = _items[index] with { SlicingOverrides = overrides };
        return anchor;
    }

    private void ClearSeamOverrides(Guid objectId)
    {
        // An id that is not in _items is ignored instead of throwing.
        int index = _items.FindIndex(item => item.Id == objectId);
        if (index < 0)
        {
            return;
        }
        SortedDictionary<string, string> overrides = CopySortedOverrides(_items[index].SlicingOverrides);
        overrides.Remove("z_seam_type");
        overrides.Remove("z_seam_x");
        overrides.Remove("z_seam_y");
        _items[index] = _items[index] with { SlicingOverrides = overrides };
    }

    /// <summary>
    /// Guard for the interactive edit methods: they require a start state recorded earlier.
    /// </summary>
    private void EnsureInteractiveEdit()
    {
        if (_interactiveStartState is null)
        {
            throw new InvalidOperationException("尚未开始交互式编辑。");
        }
    }

    /// <summary>
    /// Accepts only finite coordinates and a brush radius from 0.5 to 50 inclusive. An invalid
    /// radius is also reported under the position parameter name.
    /// </summary>
    private static void ValidateSurfacePoint(WorkspacePoint3 position, double radius)
    {
        if (!double.IsFinite(position.X)
            || !double.IsFinite(position.Y)
            || !double.IsFinite(position.Z)
            || !double.IsFinite(radius)
            || radius is < 0.5 or > 50)
        {
            throw new ArgumentOutOfRangeException(nameof(position), "表面命中点或画笔半径无效。");
        }
    }
}
