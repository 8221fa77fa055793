/*
 * Bed-placement, orientation, analysis, repair and cut-preview operations for the selected
 * workspace objects. Each mutating operation finds the selected item in _items by Id, builds a
 * replacement item and writes it back to the same index. RecordUndoState is called just before
 * that write, and attached features are then moved to follow the new transform. The analysis paths
 * share a per-mesh topology cache and check a load policy before each topology pass. The async
 * auto-orientation runs its search on a worker and then checks that the workspace has not changed
 * before it applies the result.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Exporting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// Swaps the item at the selected item's index for its mirrored copy. The selected item must
    /// still be in _items, because FindIndex returns -1 otherwise and the indexer then throws. Each
    /// face paint of this object that has a height band gets its Second and Third values swapped.
    /// Attached features are moved by reflecting their points across the same axis.
    /// </summary>
    private void ApplyMirroredItem(WorkspaceItem selected, WorkspaceItem mirrored, WorkspaceMirrorAxis axis)
    {
        RecordUndoState();
        var selectedIndex = _items.FindIndex(item => item.Id == selected.Id);
        _items[selectedIndex] = mirrored;
        for (var i=0;i<ActivePlate.FacePaints.Count;i++)
        {
            var paint = ActivePlate.FacePaints[i];
            if (paint.ParentObjectId != selected.Id || paint.HeightBand is null)
            {
                continue;
            }

            ActivePlate.FacePaints[i] = paint with
            {
                HeightBand = paint.HeightBand with { Second = paint.HeightBand.Third, Third = paint.HeightBand.Second }
            };
        }

        RetargetAttachedFeatures(
            selected.Id,
            point => RetargetReflectedPoint(selected, mirrored, point, axis),
            1d);
    }


    /// <summary>
    /// Moves the combined bounds of the selection so their XY center sits on the build-volume
    /// center and their lowest point rests at Z = 0. For example, with a width of 220 and bounds X
    /// 10..50, dx = 110 − 30 = 80, and MinZ 5 gives dz = −5.
    /// </summary>
    public void PlaceSelectedOnBedAndCenter()
    {
        var objects = _items.Where(item => _selectedObjectIds.Contains(item.Id)).ToArray();
        if (objects.Length == 0)
        {
            throw new InvalidOperationException("当前没有选中的模型对象。");
        }

        var bounds = GetCombinedBounds(objects);
        TranslateSelected(
            _buildVolume.Width / 2d - (bounds.MinX + bounds.MaxX) / 2d,
            _buildVolume.Depth / 2d - (bounds.MinY + bounds.MaxY) / 2d,
            -bounds.MinZ);
    }


    /// <summary>
    /// Does the same XY centering as PlaceSelectedOnBedAndCenter but passes 0 for Z, so the height
    /// is unchanged.
    /// </summary>
    public void CenterSelectedOnBed()
    {
        var objects = _items.Where(item => _selectedObjectIds.Contains(item.Id)).ToArray();
        if (objects.Length == 0)
        {
            throw new InvalidOperationException("当前没有选中的模型对象。");
        }

        var bounds = GetCombinedBounds(objects);
        TranslateSelected(
            _buildVolume.Width / 2d - (bounds.MinX + bounds.MaxX) / 2d,
            _buildVolume.Depth / 2d - (bounds.MinY + bounds.MaxY) / 2d,
            0d);
    }


    /// <summary>
    /// Lowers or raises the whole selection together, so its lowest combined point lands on Z = 0.
    /// X and Y are unchanged.
    /// </summary>
    public void DropSelectedToBed()
    {
        var objects = _items.Where(item => _selectedObjectIds.Contains(item.Id)).ToArray();
        if (objects.Length == 0)
        {
            throw new InvalidOperationException("当前没有选中的模型对象。");
        }

        TranslateSelected(0d, 0d, -GetCombinedBounds(objects).MinZ);
    }


    public AutoOrientationResult AutoOrientSelected()
    {
        EnsureSingleSelection("自动定向");
        var selected = GetSelected();
        // The default token means this synchronous search cannot be cancelled.
        var best = FindFlatOrientation(selected, default);
        return ApplyFlatOrientation(selected, best);
    }

    public async Task<AutoOrientationResult> AutoOrientSelectedAsync(CancellationToken cancellationToken = default)
    {
        EnsureSingleSelection("自动定向");
        var selected = GetSelected();
        // The revision, plate and selection are captured before the background search. Applying
        // its result is only valid if none of them changed while it ran.
        var revision = Revision;
        var plate = _activePlateId;
        var best = await Task.Run(() => FindFlatOrientation(selected, cancellationToken), cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // The ReferenceEquals check also rejects a same-Id item that was replaced by a new
        // instance during the search. In any of these cases the call throws instead of applying a
        // stale orientation.
        if (revision != Revision || plate != _activePlateId || _selectedObjectIds.Count != 1 || !_selectedObjectIds.Contains(selected.Id) || !ReferenceEquals(selected,GetSelected()))
        {
            throw new InvalidOperationException("自动躺平期间模型已变化，请重新操作。");
        }

        return ApplyFlatOrientation(selected, best);
    }

    private AutoOrientationResult ApplyFlatOrientation(WorkspaceItem selected, OrientationCandidate best)
    {
        // Placement is computed before RecordUndoState. If it throws, no undo entry is recorded
        // and _items is unchanged.
        var placed = PlaceItemOnBedAndCenter(best.Item);

        RecordUndoState();
        var index = _items.FindIndex(item => item.Id == selected.Id);
        _items[index] = placed;
        UpdateAttachedFeaturesForTransform(selected, placed);

        return new AutoOrientationResult(
            placed.Transform.RotationX,
            placed.Transform.RotationY,
            placed.Transform.RotationZ,
            best.EstimatedSupportArea);
    }

    /// <summary>
    /// Rotates the selected item so the picked face's outward normal points straight down (−Z),
    /// then drops it onto the bed. It returns the new Euler angles, plus the picked point's new Z
    /// and how closely the face now points downward.
    /// </summary>
    public LayOnFaceResult LaySelectedFaceOnBed(WorkspacePoint3 surfacePoint, WorkspacePoint3 outwardNormal)
    {
        EnsureSingleSelection("选择面落盘");
        var selected = GetSelected();
        ValidateLayOnFaceInput(selected, surfacePoint, outwardNormal);

        var targetNormal = Vector3.Normalize(new Vector3((float)outwardNormal.X, (float)outwardNormal.Y, (float)outwardNormal.Z));

        var m1 = CreateRotationMatrix(selected.Transform);

        // The alignment rotation is applied after the item's current rotation, because
        // System.Numerics multiplies row vectors, so m1 * r0v2 means m1 first. The composed matrix
        // is then converted back to XYZ Euler angles.
        var r0v2 = CreateVectorAlignmentRotation(targetNormal, -Vector3.UnitZ); // Straightforward fromTo

        var r0v2Euler = ExtractXyzRotation(m1 * r0v2);

        var next1 = selected.Transform with { RotationX = r0v2Euler.Item1, RotationY = r0v2Euler.Item2, RotationZ = r0v2Euler.Item3 };
        var itemCopy0 = selected with { Transform = next1, TransformedBoundsCache = null };
        var candidateItemV2 = itemCopy0;
        var exactBoundsV2 = GetExactTransformedBounds(candidateItemV2);

        // Shifts the item up or down by its exact bounds' MinZ, so its lowest point after the
        // rotation rests on Z = 0.
        var nextV3 = candidateItemV2.Transform with { PositionZ = candidateItemV2.Transform.PositionZ - exactBoundsV2.MinZ };
        var itemCopyV3 = candidateItemV2 with { Transform = nextV3, TransformedBoundsCache = null };
        var candidateItem = itemCopyV3;

        candidateItem = WithExactTransformedBounds(candidateItem);

        // The picked point is mapped into item space through the old transform and then back out
        // through the new one, giving its final world height.
        var itemSurfacePoint = InverseTransformPosition(selected, new CadVector3(surfacePoint.X, surfacePoint.Y, surfacePoint.Z));

        if (!Matrix4x4.Invert(m1, out var m1Inv)) throw new InvalidOperationException("无法反算选择面的原始法线。");
        // The world normal is taken back into item space with the inverse of the old rotation,
        // then sent forward through the candidate transform. normalZ then comes out near 1 when
        // the face points fully downward.
        var n0 = Vector3.Normalize(Vector3.TransformNormal(targetNormal, m1Inv));
        var rotatedOutwardNormal = TransformNormal(candidateItem, new CadVector3(n0.X, n0.Y, n0.Z));
        var rotatedSurfacePoint = TransformPosition(candidateItem, itemSurfacePoint);
        var normalZ = -rotatedOutwardNormal.Z;

        RecordUndoState();
        var index = _items.FindIndex(item => item.Id == selected.Id);
        _items[index] = candidateItem;
        UpdateAttachedFeaturesForTransform(selected, candidateItem);

        return new LayOnFaceResult(
            candidateItem.Transform.RotationX,
            candidateItem.Transform.RotationY,
            candidateItem.Transform.RotationZ,
            rotatedSurfacePoint.Z,
            normalZ);
    }

    public WorkspaceMeshTopology AnalyzeSelectedMesh(IProgress<WorkspaceMeshAnalysisProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        EnsureSingleSelection("网格诊断");
        // Asks the load policy for room in proportion to the triangle count, 440 per triangle,
        // before running analysis. For example, 10,000 triangles request 4,400,000.
        _loadPolicy.EnsureAvailable((long)(GetSelected().Mesh.TriangleIndices.Length / 3)*440L,0);
        // Progress reports from the mesh analyzer are converted into workspace progress values
        // field by field. When no progress sink is given, nothing is forwarded.
        var mappedProgress = progress is null ? null : new InlineProgress<StlMeshTopologyProgress>(value=>progress.Report(new WorkspaceMeshAnalysisProgress(value.Percent,value.Stage,value.CompletedItems,value.TotalItems)));
        return MapTopology(StlMeshAdvancedRepair.AnalyzeReadOnly(GetSelected().Mesh, mappedProgress, cancellationToken));
    }

    public QuickPrintGeometryAnalysis AnalyzeQuickPrintGeometry(
        double overhangAngleDegrees = 45,
        double minimumRegionArea = 1,
        CancellationToken cancellationToken = default) => AnalyzeQuickPrintGeometryCore(overhangAngleDegrees, minimumRegionArea, cancellationToken);

    /// <summary>
    /// Totals topology and surface statistics over every item on the active plate. The
    /// includeTopology and includeSurfaces flags let a caller skip either pass. A
    /// validatedSnapshot, when given, supplies the build volume and fit result without creating a
    /// new snapshot.
    /// </summary>
    private QuickPrintGeometryAnalysis AnalyzeQuickPrintGeometryCore(
        double overhangAngleDegrees,
        double minimumRegionArea,
        CancellationToken cancellationToken,
        bool includeTopology = true,
        bool includeSurfaces = true,
        ModelWorkspaceSnapshot? validatedSnapshot = null)
    {
        if (overhangAngleDegrees <= 0 || overhangAngleDegrees >= 90)
        {
            throw new ArgumentOutOfRangeException(nameof(overhangAngleDegrees));
        }

        if (minimumRegionArea < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumRegionArea));
        }

        var snapshot = validatedSnapshot ?? CreateSnapshot(cancellationToken);
        var totalVertices = 0;
        var totalTriangles = 0;
        var totalBoundaryEdges = 0;
        var totalNonManifoldEdges = 0;
        var totalInconsistentWindingEdges = 0;
        var totalComponents = 0;
        double totalVolume = 0;
        var negativeVolumeObjects = 0;
        var overhangRegions = 0;
        double overhangArea = 0;
        double largestOverhang = 0;
        var floatingObjects = 0;
        var insufficientContactObjects = 0;
        double bedContactArea = 0;
        // An item's face counts as overhang only when its normal is within (angle − 0.5)° of
        // straight down. With 45°, the threshold is −cos(44.5°) ≈ −0.713, so a face whose normal
        // is exactly 45° from down (normalZ ≈ −0.707) is skipped.
        var downwardThreshold = -Math.Cos((Math.Max(0, overhangAngleDegrees - 0.5) *
            Math.PI / 180));

        foreach (var item in ActivePlate.Items.ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // With topology skipped, an all-zero topology is used, so the totals and
            // negative-volume count stay at zero.
            var topology = includeTopology ? GetMeshTopology(item.Mesh, cancellationToken) : new WorkspaceMeshTopology(0,0,0,0,0,0,0d);
            totalVertices += topology.VertexCount;
            totalTriangles += topology.TriangleCount;
            totalBoundaryEdges += topology.BoundaryEdgeCount;
            totalNonManifoldEdges += topology.NonManifoldEdgeCount;
            totalInconsistentWindingEdges += topology.InconsistentWindingEdgeCount;
            totalComponents += topology.ConnectedComponentCount;
            totalVolume += topology.SignedVolume;
            // A small tolerance keeps near-zero signed volumes from being counted as inverted
            // objects.
            if (topology.SignedVolume < -0.000001)
            {
                negativeVolumeObjects++;
            }

            if (!includeSurfaces)
            {
                continue;
            }

            var surfaces = AnalyzeGeometrySurfaces(
                item,
                downwardThreshold,
                minimumRegionArea,
                cancellationToken
                );
            overhangRegions += surfaces.OverhangRegionAreas.Count;
            overhangArea += surfaces.OverhangRegionAreas.Sum();
            bedContactArea += surfaces.BedContactArea;
            // An item whose transformed bottom is more than 0.05 above the bed is counted as
            // floating. Only grounded items are then checked for having under 0.1 of contact area.
            if (GetTransformedBounds(item).MinZ > 0.05)
                floatingObjects++;
            else if (surfaces.BedContactArea < 0.1)
                insufficientContactObjects++;
            if (surfaces.OverhangRegionAreas.Count > 0)
            {
                largestOverhang = Math.Max(
                largestOverhang,
                surfaces.OverhangRegionAreas.Max());
            }
        }

        return new QuickPrintGeometryAnalysis(
            snapshot.BuildVolume,
            snapshot.Validation.Fits,
            snapshot.Validation.Message,
            new WorkspaceMeshTopology(
                totalVertices,
                totalTriangles,
                totalBoundaryEdges,
                totalNonManifoldEdges,
                totalInconsistentWindingEdges,
                totalComponents,
                totalVolume),
            negativeVolumeObjects,
            overhangRegions,
            overhangArea,
            largestOverhang)
            {
                SurfacesChecked = includeSurfaces,
                TopologyChecked = includeTopology,
                FloatingObjectCount = floatingObjects,
                InsufficientBedContactObjectCount = insufficientContactObjects,
                BedContactArea = bedContactArea
            };
    }

    /// <summary>
    /// Topology is cached per mesh. The analysis itself runs outside the lock, so two callers may
    /// compute the same mesh at once. The re-check before Add makes the first stored result win and
    /// keeps Add from throwing on a duplicate key.
    /// </summary>
    private WorkspaceMeshTopology GetMeshTopology(CadMeshData mesh, CancellationToken cancellationToken)
    {
        lock (_meshTopologySync)
        {
            if (_meshTopologies.TryGetValue(mesh, out var cached))
            {
                return cached;
            }
        }

        _loadPolicy.EnsureAvailable((long)(mesh.TriangleIndices.Length / 3)*440L,0);
        var result = MapTopology(StlMeshAdvancedRepair.AnalyzeReadOnly(
            mesh,
            null,
            cancellationToken));
        lock(_meshTopologySync)
        {
            if(_meshTopologies.TryGetValue(mesh,out var cached))
            {
                return cached;
            }
            _meshTopologies.Add(mesh,result);
        }
        return result;
    }

    /// <summary>
    /// Finds downward-facing overhang regions and bed-contact area for one item, using its rotation
    /// and scale without translation. Each vertex is measured relative to a pivot at the bottom
    /// center of the source bounds, which maps to the origin.
    /// </summary>
    private static GeometrySurfaceAnalysis AnalyzeGeometrySurfaces(
        WorkspaceItem item,
        double downwardThreshold,
        double minimumRegionArea,
        CancellationToken cancellationToken)
    {
        var mesh = item.Mesh;
        var indices = mesh.TriangleIndices;
        var rotationScale = CreateRotationScaleMatrix(item.Transform);
        var pivot = new CadVector3(
            (item.SourceBounds.MinX + item.SourceBounds.MaxX) / 2,
            (item.SourceBounds.MinY + item.SourceBounds.MaxY) / 2,
            item.SourceBounds.MinZ);

        CadVector3 TransformUnscaled(CadVector3 point)
        {
            var input = new Vector3(
                (float)(point.X - pivot.X),
                (float)(point.Y - pivot.Y),
                (float)(point.Z - pivot.Z));
            var output = Vector3.Transform(input, rotationScale);
            return new CadVector3(output.X, output.Y, output.Z);
        }

        var collector = new OverhangRegionCollector();
        double bedContactArea = 0;
        for (var offset = 0; offset < indices.Length; offset += 3)
        {
            // Offsets advance by 3 and are checked against 8191, so cancellation is polled only
            // when the offset is a multiple of 8192. That happens once every 8192 triangles.
            if ((offset & 0x1fff) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var first = indices[offset];
            var second = indices[offset + 1];
            var third = indices[offset + 2];
            var v0 = TransformUnscaled(mesh.Vertices[first].Position);
            var v1 = TransformUnscaled(mesh.Vertices[second].Position);
            var v2 = TransformUnscaled(mesh.Vertices[third].Position);
            var edgeA = new Vector3(
                (float)(v1.X - v0.X),
                (float)(v1.Y - v0.Y),
                (float)(v1.Z - v0.Z));
            var edgeB = new Vector3(
                (float)(v2.X - v0.X),
                (float)(v2.Y - v0.Y),
                (float)(v2.Z - v0.Z));
            var cross = Vector3.Cross(edgeA, edgeB);
            var doubledArea = cross.Length();
            // Degenerate triangles with almost no area are skipped, which also avoids dividing by
            // zero when normalizing.
            if (doubledArea <= 0.00000001)
            {
                continue;
            }

            var normalZ = cross.Z / doubledArea;
            var centroidZ = (v0.Z + v1.Z + v2.Z) / 3;
            // A triangle touches the bed only when all three vertices are within 0.05 of Z = 0.
            // Its contribution, |cross.Z| / 2, is its area projected onto the XY plane.
            var bedContact = v0.Z <= 0.05 && v1.Z <= 0.05 && v2.Z <= 0.05;
            if (bedContact)
            {
                bedContactArea += Math.Abs(cross.Z) / 2;
            }

            // Triangles not steep enough, touching the bed, or centered at bed height are never
            // overhang, so only the remaining faces reach the region collector.
            if (normalZ > downwardThreshold || bedContact || centroidZ <= 0.05)
            {
                continue;
            }

            collector.AddFace(v0, v1, v2, doubledArea / 2, normalZ);
        }

        // The collector groups the faces into regions using the mesh indices and the same vertex
        // transform. It keeps regions of at least minimumRegionArea.
        return new GeometrySurfaceAnalysis(collector.SelectAreas(
            minimumRegionArea,
            indices,
            index => TransformUnscaled(mesh.Vertices[index].Position),
            cancellationToken), bedContactArea);
    }

    /// <summary>
    /// Uses default options: fill planar holes up to a diameter of 10 and orient closed components,
    /// in the order the repair options constructor takes them.
    /// </summary>
    public MeshRepairResult RepairSelected() => RepairSelected(new WorkspaceMeshRepairOptions(true, 10d, true));

    public MeshRepairResult RepairSelected(WorkspaceMeshRepairOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        EnsureSingleSelection("网格修复");
        var selected = GetSelected();
        var repairResult = StlMeshAdvancedRepair.Repair(selected.Mesh,
            new StlMeshAdvancedRepairOptions(options.FillPlanarHoles,options.MaximumHoleDiameter,options.OrientClosedComponents));
        var repaired = repairResult.Mesh;
        var index = _items.FindIndex(item => item.Id == selected.Id);
        var repairedBounds = GetBounds(
        repaired.Vertices.Select(vertex => vertex.Position));
        // New source bounds come from the repaired vertices, and the transform is recomputed so
        // the object keeps its world position even though its local bounds moved.
        var repairedItem = selected with
        {
            Mesh = repaired,
            SourceBounds = repairedBounds,
            // Repair can rebuild and drop unreferenced geometry; preserve world pose without baking it permanently.
            Transform = PreserveWorldTransformAfterBoundsChange(selected, repairedBounds),
            TransformedBoundsCache = null
        };
        repairedItem = WithExactTransformedBounds(repairedItem);
        var result = new MeshRepairResult(
            repairResult.Before.TriangleCount,
            repairResult.After.TriangleCount,
            MapTopology(repairResult.Before),
            MapTopology(repairResult.After),
            repairResult.FilledHoleCount,
            repairResult.FlippedTriangleCount);
        // The undo entry is recorded only after repair and the result have been built
        // successfully. Face paints for the object are then dropped, since the repaired mesh's
        // triangles no longer line up with them.
        RecordUndoState();
        _items[index] = repairedItem;
        ActivePlate.FacePaints.RemoveAll(paint => paint.ParentObjectId == selected.Id);
        return result;
    }

    /// <summary>
    /// Cuts the selection with a horizontal plane through the middle of its local source bounds.
    /// For example, bounds Z 0..20 give zCut = 10, with the plane through the XY center and normal
    /// +Z.
    /// </summary>
    public ModelCutResult CutSelectedAtLocalMidplane()
    {
        var bounds = GetSelected().SourceBounds;
        var zCut = (bounds.MinZ + bounds.MaxZ) / 2;
        var result = CutSelectedByPlane(new WorkspaceCutPlane(new WorkspacePoint3((bounds.MinX + bounds.MaxX) / 2, (bounds.MinY + bounds.MaxY) / 2, zCut), new WorkspacePoint3(0, 0, 1), true, true));
        return new ModelCutResult(zCut, result.NegativeTriangles, result.PositiveTriangles);
    }

    public WorkspaceCutPlanePreview CreateCutPlanePreview(WorkspaceCutPlane plane) => CreateCutPlanePreview(plane, Array.Empty<WorkspaceCutConnector>());

    public WorkspaceCutPlanePreview CreateCutPlanePreview(WorkspaceCutPlane plane, IReadOnlyList<WorkspaceCutConnector> connectors)
        => CreateCutPlanePreview(plane, connectors, null);

    /// <summary>
    /// Validates the plane, connectors and groove in item-local space. It builds a square plane
    /// patch around the plane point and transforms its corners, a normal marker and the connector
    /// circles into world space for display.
    /// </summary>
    public WorkspaceCutPlanePreview CreateCutPlanePreview(WorkspaceCutPlane plane, IReadOnlyList<WorkspaceCutConnector> connectors, WorkspaceCutGroove? groove)
    {
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(connectors);
        EnsureSingleSelection("任意平面预览");
        var selected = GetSelected();
        var validatedPlane = ValidateAndNormalizeCutPlane(selected, plane);
        var center = ToVector3(validatedPlane.LocalPoint);
        var normal = ToVector3(validatedPlane.LocalNormal);
        var (axisU, axisV) = CreatePlaneBasis(normal);
        var validatedConnectors = ValidateCutConnectors(selected, validatedPlane, connectors, axisU, axisV);
        var validatedGroove = ValidateCutGroove(selected, validatedPlane, connectors, groove, axisU, axisV);
        var size = Math.Max(selected.SourceBounds.Width,
                   Math.Max(selected.SourceBounds.Depth,
                            selected.SourceBounds.Height));
        // Half-width of the square patch: 95% of the item's largest source dimension, but never
        // below 5. Size 40 gives 38, and size 4 gives 5.
        var extent = (float)Math.Max(5, size * 0.95);
        var localCorners = new[]
        {
            center - axisU * extent - axisV * extent,
            center + axisU * extent - axisV * extent,
            center + axisU * extent + axisV * extent,
            center - axisU * extent + axisV * extent
        };
        var worldCenter = ToPoint(TransformPosition(selected, new CadVector3(center.X, center.Y, center.Z)));
        var worldCorners = localCorners
            .Select(corner => ToPoint(TransformPosition(selected, new CadVector3(corner.X, corner.Y, corner.Z))))
            .ToArray();
        var worldNormal = TransformNormal(selected, new CadVector3(normal.X, normal.Y, normal.Z));
        // The normal marker's length scales with the patch and the object scale, with a floor of
        // 8. For example, extent 38 at scale 1 gives 13.3.
        var markerLength = Math.Max(8, extent * selected.Transform.RepresentativeScale * 0.35);
        var worldTip = new WorkspacePoint3(
            worldCenter.X + worldNormal.X * markerLength,
            worldCenter.Y + worldNormal.Y * markerLength,
            worldCenter.Z + worldNormal.Z * markerLength);
        var worldU = TransformNormal(selected, new CadVector3(axisU.X, axisU.Y, axisU.Z));
        var worldV = TransformNormal(selected, new CadVector3(axisV.X, axisV.Y, axisV.Z));
        var worldAxisU = new WorkspacePoint3(worldU.X, worldU.Y, worldU.Z);
        var worldAxisV = new WorkspacePoint3(worldV.X, worldV.Y, worldV.Z);
        var connectorPreviews = validatedConnectors.Select(connector =>
        {
            var worldCenter = ToPoint(TransformPosition(selected, new CadVector3(connector.LocalCenter.X, connector.LocalCenter.Y, connector.LocalCenter.Z)));
            // Snap connectors are drawn at their clearance radius, and other types at half their
            // size. Both are scaled by the object's representative scale, because the radius is in
            // local units.
            var localRadius = connector.Connector.Type == WorkspaceCutConnectorType.Snap
                ? GetConnectorClearanceRadius(connector.Connector)
                : connector.Connector.Size / 2;
            return new WorkspaceCutConnectorPreview(connector.Connector, worldCenter, localRadius * selected.Transform.RepresentativeScale, worldAxisU, worldAxisV);
        }).ToArray();
        var groovePreview = validatedGroove is null ? null : CreateCutGroovePreview(selected, validatedGroove, extent);
        return new WorkspaceCutPlanePreview(
            selected.Id,
            validatedPlane,
            worldCenter,
            worldCorners[0],
            worldCorners[1],
            worldCorners[2],
            worldCorners[3],
            worldTip,
            connectorPreviews,
            groovePreview);
    }
}
