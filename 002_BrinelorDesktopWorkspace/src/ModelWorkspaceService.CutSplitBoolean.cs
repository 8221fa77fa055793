/*
 * Implements plane cutting with optional connectors and groove, splitting into connected parts,
 * boolean operations on several objects, and automatic connector placement on a cut face. Each
 * operation checks its input and the 256-item limit across all plates before it changes `_items`.
 * It then calls RecordUndoState and puts the new items at the index of the item they replace.
 * Afterwards it moves plate features such as modifiers, seam anchors and surface marks onto the
 * new objects and resets the selection to them. Connector suggestion changes no state; it only
 * returns positions that the cut later validates again.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// 为单选模型在切割截面上按网格搜索候选位置，自动布局互不冲突的连接件。坐标基于切割截面局部平面。
    /// </summary>
    public IReadOnlyList<WorkspaceCutConnector> SuggestCutConnectors(
        WorkspaceCutPlane plane,
        WorkspaceCutConnector template,
        int count,
        double edgeMargin = 1d)
    {
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(template);
        if (count < 1 || count > 16)
        { throw new ArgumentOutOfRangeException(nameof(count), "自动布局连接件数量必须为 1–16。"); }
        if (!double.IsFinite(edgeMargin) || edgeMargin < 0d || edgeMargin > 50d)
        { throw new ArgumentOutOfRangeException(nameof(edgeMargin), "连接件边缘安全距离必须为 0–50 mm。"); }
        EnsureSingleSelection("连接件自动布局");
        var selected = GetSelected();
        // Both sides are forced on here so the plane passes validation whatever the caller chose
        // to keep; suggested connectors always assume a two-sided cut.
        var normalizedPlane = ValidateAndNormalizeCutPlane(selected, plane) with { KeepNegativeSide = true, KeepPositiveSide = true };
        var normalizedTemplate = ValidateAndNormalizeCutConnectorDefinition(template, 0, nameof(template));
        var planePoint = ToVector3(normalizedPlane.LocalPoint);
        var (axisU, axisV) = CreatePlaneBasis(ToVector3(normalizedPlane.LocalNormal));

        double minimumU = double.PositiveInfinity, maximumU = double.NegativeInfinity;
        double minimumV = double.PositiveInfinity, maximumV = double.NegativeInfinity;
        // Projects every mesh vertex onto the plane's U/V axes to get the rectangle the cut face
        // can occupy; this is the whole model's projected extent, not the exact section outline.
        foreach (var vertex in selected.Mesh.Vertices)
        {
            var offset = ToVector3(ToPoint(vertex.Position)) - planePoint;
            double u = Vector3.Dot(offset, axisU), v = Vector3.Dot(offset, axisV);
            minimumU = Math.Min(minimumU, u); maximumU = Math.Max(maximumU, u);
            minimumV = Math.Min(minimumV, v); maximumV = Math.Max(maximumV, v);
        }
        double radius = GetConnectorClearanceRadius(normalizedTemplate);
        double footprintRadius = radius + edgeMargin;
        // Shrinks the rectangle so a connector centre keeps its clearance radius plus margin
        // inside it, e.g. U in -20..20 with radius 3 and margin 1 becomes -16..16.
        minimumU += footprintRadius; maximumU -= footprintRadius; minimumV += footprintRadius; maximumV -= footprintRadius;
        if (minimumU > maximumU || minimumV > maximumV) { throw new InvalidOperationException("当前切割截面无法容纳该尺寸及边缘安全距离的连接件。"); }

        // Grid resolution grows with the requested count but never drops below 17: count 1 gives
        // max(17, 7) = 17, count 5 gives 3*6+1 = 19, and count 16 gives 4*6+1 = 25.
        int gridSize = Math.Max(17, (int)Math.Ceiling(Math.Sqrt(count)) * 6 + 1);
        // Capacity reserves one slot beyond the grid for the plane-origin candidate added just
        // below.
        var candidates = new List<WorkspaceCutConnector>(gridSize * gridSize + 1);
        // The plane point (0,0) is tried as an extra candidate only when it lies inside the shrunk
        // rectangle, so a centred single connector is possible even if no grid node hits it.
        if (minimumU <= 0d && maximumU >= 0d && minimumV <= 0d && maximumV >= 0d)
        {
            TryAddCutConnectorCandidate(candidates, selected, normalizedPlane, normalizedTemplate, planePoint, axisU, axisV, footprintRadius, 0d, 0d);
        }
        for (int row = 0; row < gridSize; row++)
        {
            double v = gridSize == 1 ? (minimumV + maximumV) / 2d : minimumV + (maximumV - minimumV) * row / (gridSize - 1);
            for (int column = 0; column < gridSize; column++)
            {
                double u = gridSize == 1 ? (minimumU + maximumU) / 2d : minimumU + (maximumU - minimumU) * column / (gridSize - 1);
                // Each grid node is handed to TryAddCutConnectorCandidate, and only the candidates
                // it accepts are added to the list, so the count below reflects accepted positions
                // only.
                TryAddCutConnectorCandidate(candidates, selected, normalizedPlane, normalizedTemplate, planePoint, axisU, axisV, footprintRadius, u, v);
            }
        }
        if (candidates.Count < count) { throw new InvalidOperationException($"当前切割截面只找到 {candidates.Count} 个有效候选，无法自动布局 {count} 个连接件。"); }
        // Two connectors must be at least one diameter plus 0.2 apart, e.g. radius 2.5 gives 5.2.
        double minimumSpacing = radius * 2d + 0.2;
        var selectedCandidates = new List<WorkspaceCutConnector>(count);
        // A single connector goes to the candidate nearest the plane point; for several, the
        // search starts from the farthest candidate, with ties broken by V and then U so the
        // result is deterministic.
        var firstCandidate = count == 1
            ? candidates
                .OrderBy(candidate => candidate.PlaneU * candidate.PlaneU + candidate.PlaneV * candidate.PlaneV)
                .ThenBy(candidate => candidate.PlaneV)
                .ThenBy(candidate => candidate.PlaneU)
                .First()
            : candidates
                .OrderByDescending(candidate => candidate.PlaneU * candidate.PlaneU + candidate.PlaneV * candidate.PlaneV)
                .ThenBy(candidate => candidate.PlaneV)
                .ThenBy(candidate => candidate.PlaneU)
                .First();
        selectedCandidates.Add(firstCandidate);
        // Greedy farthest-point spreading: each round picks the unused candidate whose distance to
        // its nearest chosen connector is largest, and skips any candidate closer than the minimum
        // spacing.
        while (selectedCandidates.Count < count)
        {
            var nextCandidate = candidates
                .Where(candidate => !selectedCandidates.Contains(candidate))
                .Select(candidate => new { Candidate = candidate, MinimumDistance = selectedCandidates.Min(existing => ConnectorDistance(existing, candidate)) })
                .Where(candidate => candidate.MinimumDistance >= minimumSpacing)
                .OrderByDescending(candidate => candidate.MinimumDistance)
                .ThenBy(candidate => candidate.Candidate.PlaneV)
                .ThenBy(candidate => candidate.Candidate.PlaneU)
                .Select(candidate => candidate.Candidate)
                .FirstOrDefault();
            // No remaining candidate is far enough from the chosen ones, so the layout cannot hold
            // the requested count.
            if (nextCandidate is null) { throw new InvalidOperationException($"当前切割截面无法在不冲突的条件下自动布局 {count} 个连接件，请减少数量或尺寸。"); }
            selectedCandidates.Add(nextCandidate);
        }
        // Sorting by V then U gives callers a stable row-major order regardless of the order in
        // which connectors were picked.
        var connectors = selectedCandidates
            .OrderBy(candidate => candidate.PlaneV)
            .ThenBy(candidate => candidate.PlaneU)
            .ToArray();
        // Runs the same validation that CutSelectedByPlane applies, so a returned layout is
        // checked against the plane before it is used.
        ValidateCutConnectors(selected, normalizedPlane, connectors, axisU, axisV);
        return connectors;
    }

    /// <summary>
    /// 使用任意平面切割唯一选中的模型，切割结果与新增连接件替换原对象。
    /// </summary>
    public WorkspacePlaneCutResult CutSelectedByPlane(WorkspaceCutPlane plane)
        => CutSelectedByPlane(plane, Array.Empty<WorkspaceCutConnector>());

    public WorkspacePlaneCutResult CutSelectedByPlane(WorkspaceCutPlane plane, IReadOnlyList<WorkspaceCutConnector> connectors)
        => CutSelectedByPlane(plane, connectors, null);

    public WorkspacePlaneCutResult CutSelectedByPlane(WorkspaceCutPlane plane, IReadOnlyList<WorkspaceCutConnector> connectors, WorkspaceCutGroove? groove)
    {
        ArgumentNullException.ThrowIfNull(plane); ArgumentNullException.ThrowIfNull(connectors);
        EnsureSingleSelection("任意平面切割");
        var selected = GetSelected();
        var normalizedPlane = ValidateAndNormalizeCutPlane(selected, plane);
        var planePoint = ToVector3(normalizedPlane.LocalPoint);
        var planeForward = ToVector3(normalizedPlane.LocalNormal);
        var (planeU, planeV) = CreatePlaneBasis(planeForward);
        // Connectors and groove are validated against the plane basis before any geometry is
        // built, so a bad definition throws while the workspace is still unchanged.
        var validatedConnectors = ValidateCutConnectors(selected, normalizedPlane, connectors, planeU, planeV);
        var validatedGroove = ValidateCutGroove(selected, normalizedPlane, connectors, groove, planeU, planeV);

        // Rotation that turns the plane normal into +Z; its inverse maps each cut half back into
        // the model's local space.
        var localUp = CreateVectorAlignmentRotation(planeForward, Vector3.UnitZ);
        if (!Matrix4x4.Invert(localUp, out var mappingBack)) { throw new InvalidOperationException("无法建立任意切割平面的局部坐标系。"); }
        var localMesh = TransformMeshToPlane(selected.Mesh, planePoint, localUp);

        // 局部网格现在位于切割平面坐标系：原截面位于 z=0，法线为 +Z。
        var localBounds = GetBounds(localMesh.Vertices.Select(vertex => vertex.Position));
        // Padding equals the largest model dimension plus 10, e.g. a 40x20x30 model gives 50, so
        // each half-space box fully encloses its side of the mesh.
        double extraZ = Math.Max(localBounds.Width, Math.Max(localBounds.Depth, localBounds.Height)) + 10d;
        // The negative box ends at z=0 and the positive box starts there; X and Y are padded too
        // so no part of the mesh falls outside either box.
        var negativeMesh = normalizedPlane.KeepNegativeSide ? CreatePlaneCutSide(localMesh, new ModelBounds(localBounds.MinX - extraZ, localBounds.MinY - extraZ, localBounds.MinZ - extraZ, localBounds.MaxX + extraZ, localBounds.MaxY + extraZ, 0), planePoint, mappingBack, "Negative") : null;
        var positiveMesh = normalizedPlane.KeepPositiveSide ? CreatePlaneCutSide(localMesh, new ModelBounds(localBounds.MinX - extraZ, localBounds.MinY - extraZ, 0, localBounds.MaxX + extraZ, localBounds.MaxY + extraZ, localBounds.MaxZ + extraZ), planePoint, mappingBack, "Positive") : null;
        var createdDowels = new List<CadMeshData>();
        if (validatedConnectors.Count > 0)
        {
            // Connectors join the two halves, so both sides must have been kept.
            if (negativeMesh is null || positiveMesh is null) { throw new InvalidOperationException("带连接件切割必须同时保留负侧和正侧。"); }
            ApplyCutConnectors(validatedConnectors, planeForward, planeU, planeV, ref negativeMesh, ref positiveMesh, createdDowels);
        }
        if (validatedGroove is not null)
        {
            if (negativeMesh is null || positiveMesh is null) { throw new InvalidOperationException("燕尾舌槽切割必须同时保留负侧和正侧。"); }
            ApplyCutGroove(selected.Mesh, validatedGroove, planeForward, ref negativeMesh, ref positiveMesh);
        }

        int resultingCount = (negativeMesh is not null ? 1 : 0) + (positiveMesh is not null ? 1 : 0) + createdDowels.Count;
        // The limit counts items on every plate; one is subtracted because the original is
        // removed, e.g. 250 existing items plus 2 halves and 4 dowels gives 255, which is allowed.
        if (_plates.Sum(plate => plate.Items.Count) - 1 + resultingCount > 256)
        {
            throw new InvalidOperationException($"切割后对象总数会超过 {256} 个项目上限。");
        }
        var outputs = new List<(WorkspaceItem Item, bool IsPositive)>(resultingCount);
        if (negativeMesh is not null)
        {
            outputs.Add((CreateCutOutputItem(selected, negativeMesh, selected.Id, "Negative"), true));
        }
        if (positiveMesh is not null)
        {
            // The positive half reuses the original id only when there is no negative half;
            // otherwise it gets a fresh id, so exactly one output carries the original id.
            var positiveId = outputs.Count == 0 ? selected.Id : Guid.NewGuid();
            outputs.Add((CreateCutOutputItem(selected, positiveMesh, positiveId, "Positive"), false));
        }
        var dowels = createdDowels.Select((mesh, index) => CreateDowelOutputItem(selected, mesh, index + 1)).ToArray();
        // Undo state is captured after all geometry is built and before `_items` is changed, so a
        // failed cut leaves nothing to undo.
        RecordUndoState();
        int previousIndex = _items.FindIndex(item => item.Id == selected.Id);
        _items.RemoveAt(previousIndex);
        var replacements = new List<WorkspaceItem>();
        replacements.AddRange(outputs.Select(output => output.Item));
        replacements.AddRange(dowels);
        var replacement = replacements.ToArray();
        // Outputs go into the original slot, halves first and then dowels, so the order of the
        // other items is kept.
        _items.InsertRange(previousIndex, replacement);

        var cutGroupId = outputs.FirstOrDefault(output => output.IsPositive).Item?.Id;
        var dowelGroupId = outputs.FirstOrDefault(output => !output.IsPositive).Item?.Id;
        RetargetFeaturesAfterPlaneCut(selected, normalizedPlane, cutGroupId, dowelGroupId);

        ClearCutOutputsWithoutSeams(replacement.Select(item => item.Id));

        _selectedObjectIds.Clear();
        _selectedObjectIds.UnionWith(replacement.Select(item => item.Id));
        ActivePlate.SelectedObjectId = outputs[0].Item.Id;
        // Triangle counts are index counts divided by three; a side that was not kept reports
        // zero.
        return new WorkspacePlaneCutResult(normalizedPlane, negativeMesh is not null ? negativeMesh.TriangleIndices.Length / 3 : 0, positiveMesh is not null ? positiveMesh.TriangleIndices.Length / 3 : 0, dowels.Length);
    }

    /// <summary>
    /// 修复当前模型后按三角形连通性拆分为多个独立对象。
    /// </summary>
    public ModelSplitResult SplitSelectedIntoParts()
    {
        EnsureSingleSelection("拆分零件");
        var selected = GetSelected();
        // The mesh is repaired first so that triangle connectivity, not stray vertices, decides
        // how many parts there are.
        var repaired = StlMeshRepair.Repair(selected.Mesh);
        var components = FindTriangleComponents(repaired);
        if (components.Count <= 1)
        {
            // A single connected component leaves the workspace unchanged and records no undo
            // step; only the triangle counts are reported.
            return new ModelSplitResult(repaired.TriangleIndices.Length / 3, new[] { repaired.TriangleIndices.Length / 3 });
        }
        if (_plates.Sum(plate => plate.Items.Count) - 1 + components.Count > 256)
        {
            throw new InvalidOperationException($"拆分后对象总数会超过 {256} 个项目上限。");
        }
        var parts = components.Select((triangleOffsets, index) =>
        {
            var mesh = CreateComponentMesh(repaired, triangleOffsets);
            // The first part keeps the original id and every other part gets a new id; each part
            // gets its own copy of the slicing overrides so later edits do not leak between parts.
            var part = selected with
            {
                Id = index == 0 ? selected.Id : Guid.NewGuid(), Name = $"{selected.Name} Part {index + 1}",
                Mesh = mesh,
                SourceBounds = GetBounds(mesh.Vertices.Select(vertex => vertex.Position)),
                SlicingOverrides = new Dictionary<string, string>(selected.SlicingOverrides, StringComparer.Ordinal),
                TransformedBoundsCache = null
            };
            // The part's source bounds are smaller than the original's, so the transform is
            // adjusted to keep the part at its original world position.
            part = part with { Transform = PreserveWorldTransformAfterBoundsChange(selected, part.SourceBounds) };
            return WithExactTransformedBounds(part);
        }).ToArray();
        RecordUndoState();
        int replaceIndex = _items.FindIndex(item => item.Id == selected.Id);
        _items.RemoveAt(replaceIndex);
        _items.InsertRange(replaceIndex, parts);
        // Face paints of the original are dropped rather than reassigned, since they belong to the
        // mesh that no longer exists.
        ActivePlate.FacePaints.RemoveAll(paint => paint.ParentObjectId == selected.Id);
        var partBounds = parts.ToDictionary(part => part.Id, GetTransformedBounds);
        // Modifiers, seam anchors and surface marks of the original move to whichever part
        // FindClosestPart picks from their position and the parts' transformed bounds.
        for (int modifierIndex = 0; modifierIndex < ActivePlate.Modifiers.Count; modifierIndex++)
        {
            var modifier = ActivePlate.Modifiers[modifierIndex];
            if (modifier.ParentObjectId == selected.Id)
            { ActivePlate.Modifiers[modifierIndex] = modifier with { ParentObjectId = FindClosestPart(BoundsCenter(modifier.Bounds), partBounds) }; }
        }
        for (int anchorIndex = 0; anchorIndex < ActivePlate.SeamAnchors.Count; anchorIndex++)
        {
            var anchor = ActivePlate.SeamAnchors[anchorIndex];
            if (anchor.ParentObjectId == selected.Id)
            { ActivePlate.SeamAnchors[anchorIndex] = anchor with { ParentObjectId = FindClosestPart(new WorkspacePoint3(anchor.X, anchor.Y, anchor.Z), partBounds) }; }
        }
        for (int markIndex = 0; markIndex < ActivePlate.SurfaceMarks.Count; markIndex++)
        {
            var mark = ActivePlate.SurfaceMarks[markIndex];
            if (mark.ParentObjectId == selected.Id)
            { ActivePlate.SurfaceMarks[markIndex] = mark with { ParentObjectId = FindClosestPart(mark.Position, partBounds) }; }
        }
        // Parts that ended up with no seam anchor lose their z-seam overrides below, so no seam
        // settings stay on a part without an anchor.
        var anchoredPartIds = ActivePlate.SeamAnchors.Where(anchor => parts.Any(part => part.Id == anchor.ParentObjectId)).Select(anchor => anchor.ParentObjectId).ToHashSet();
        for (int partIndex = replaceIndex; partIndex < replaceIndex + parts.Length; partIndex++)
        {
            if (!anchoredPartIds.Contains(_items[partIndex].Id))
            {
                var overrides = CopySortedOverrides(_items[partIndex].SlicingOverrides);
                overrides.Remove("z_seam_type");
                overrides.Remove("z_seam_x");
                overrides.Remove("z_seam_y");
                _items[partIndex] = _items[partIndex] with { SlicingOverrides = overrides };
            }
        }
        _selectedObjectIds.Clear(); _selectedObjectIds.UnionWith(parts.Select(item => item.Id)); ActivePlate.SelectedObjectId = parts[0].Id;
        return new ModelSplitResult(repaired.TriangleIndices.Length / 3, components.Select(component => component.Length).ToArray());
    }

    /// <summary>
    /// 对选中对象变换后的网格执行合并、差集或交集，结果以主对象替换全部参与运算的对象。
    /// </summary>
    public WorkspaceBooleanResult ApplyBooleanToSelection(BooleanOperationKind operation)
    {
        if (!Enum.IsDefined(operation)) { throw new ArgumentOutOfRangeException(nameof(operation)); }
        // The primary is the object in `_selectedObjectId`; it must be set and at least two
        // objects must be selected.
        if (_selectedObjectIds.Count < 2 || _selectedObjectId is not Guid primaryId) { throw new InvalidOperationException("对象布尔运算需要选择至少两个对象。"); }
        var primary = _items.First(item => item.Id == primaryId);
        var selected = new List<WorkspaceItem> { primary };
        // Operand order is the primary first, then the other selected items in workspace order;
        // the subtract and intersect calls receive them in this order.
        selected.AddRange(_items.Where(item => item.Id != primaryId && _selectedObjectIds.Contains(item.Id)));
        var operands = selected.ToArray();
        // Each operand's transform is applied into its mesh before the operation, which is why the
        // result below uses the identity transform.
        var repairedOperands = operands.Select(item => StlMeshRepair.Repair(CreateTransformedMesh(item))).ToArray();
        var resultMesh = operation switch
        {
            BooleanOperationKind.Union => UnionBooleanMeshes(repairedOperands),
            BooleanOperationKind.Subtract => SubtractBooleanMeshes(repairedOperands),
            BooleanOperationKind.Intersect => IntersectBooleanMeshes(repairedOperands),
            _ => throw new ArgumentOutOfRangeException(nameof(operation)),
        };
        resultMesh = StlMeshRepair.Repair(resultMesh);
        resultMesh = CadMeshNormalBuilder.Rebuild(resultMesh, 30);
        var bounds = GetBounds(resultMesh.Vertices.Select(vertex => vertex.Position));
        const double minimumResultDimension = 0.000001;
        // A result that is flat or empty along any axis (1e-6 or less) is rejected before anything
        // in the workspace is changed.
        if (bounds.Width <= minimumResultDimension || bounds.Depth <= minimumResultDimension || bounds.Height <= minimumResultDimension)
        {
            throw new InvalidOperationException("对象布尔结果已经退化，未修改工作区。");
        }
        string resultName = operation switch
        {
            BooleanOperationKind.Union => primary.Name + " Union",
            BooleanOperationKind.Subtract => primary.Name + " Difference",
            BooleanOperationKind.Intersect => primary.Name + " Intersection",
            _ => primary.Name + " Boolean Result",
        };
        var replacement = primary with { Name = resultName, Mesh = resultMesh, SourceBounds = bounds, Transform = ModelTransformState.Identity, SlicingOverrides = CopySortedOverrides(primary.SlicingOverrides), TransformedBoundsCache = null };
        replacement = WithExactTransformedBounds(replacement);
        var operandIds = operands.Select(item => item.Id).ToHashSet();
        int primaryIndex = _items.FindIndex(item => item.Id == primary.Id);
        // Counts the items before the primary that will survive removal, which is where the result
        // must go: in [A, X, P, B] with operands P and B the count is 2, giving [A, X, result].
        int leadingRemovedCount = _items.Take(primaryIndex).Count(item => !operandIds.Contains(item.Id));
        RecordUndoState();
        _items.RemoveAll(item => operandIds.Contains(item.Id));
        _items.Insert(leadingRemovedCount, replacement);
        // Features of every operand are moved onto the replacement's id, using the result mesh and
        // bounds.
        RetargetFeaturesAfterBoolean(operation, operands, replacement.Id, resultMesh, bounds);
        NormalizeGroups(ActivePlate);
        _selectedObjectId = replacement.Id;
        return new WorkspaceBooleanResult(operation, operands.Length, replacement.Id, resultMesh.TriangleIndices.Length / 3);
    }
}
