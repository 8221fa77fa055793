/*
 * Selection, moving an object between plates, two-step mesh optimization, grouping and interactive
 * transforms for the workspace service. These methods share the selected-id set, the active
 * plate's primary id (SelectedObjectId) and the interactive start snapshot. Mutating methods
 * validate first and call RecordUndoState only just before changing state, so a rejected request
 * leaves the undo history alone. Optimization builds a candidate asynchronously and applies it
 * only if the source object is unchanged. Interactive edits require BeginInteractiveEdit first,
 * and each transform update is computed from that captured snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Models;
using Brinelor.Desktop.Shared;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    public bool MoveSelectedToPlate(Guid targetPlateId)
    {
        // Moving requires at most one selected id; groups and multi-selections must be reduced
        // first.
        if (_selectedObjectIds.Count > 1) throw new InvalidOperationException("多对象或组必须先解组并收缩到单选，才能移动到其他 Plate。");
        var source = ActivePlate;
        var target = _plates.FirstOrDefault(plate => plate.Id == targetPlateId);
        // The active plate's primary selection is the item moved; with no primary, FindIndex
        // yields -1 and the method returns false on the next line.
        var sourceIndex = source.Items.FindIndex(item => item.Id == source.SelectedObjectId);
        // An unknown target, the same plate, or a missing primary returns false before any undo
        // entry is recorded.
        if (target == null || target.Id == source.Id || sourceIndex < 0) return false;
        var movedSurfaceMarkCount = source.SurfaceMarks.Count(mark => mark.ParentObjectId == source.Items[sourceIndex].Id);
        // Capacity is checked before RecordUndoState so a rejected move changes nothing. For
        // example, a target holding the maximum minus 2 marks rejects an item that owns 3.
        if (target.SurfaceMarks.Count + movedSurfaceMarkCount > MaximumSurfaceMarksPerPlate)
            throw new InvalidOperationException($"目标 Plate 的表面支撑标记将超过 {MaximumSurfaceMarksPerPlate} 个。");
        var movedFacePaintCount = source.FacePaints.Count(paint => paint.ParentObjectId == source.Items[sourceIndex].Id);
        if (target.FacePaints.Count + movedFacePaintCount > MaximumFacePaintsPerPlate)
            throw new InvalidOperationException($"目标 Plate 的逐面标签将超过 {MaximumFacePaintsPerPlate} 个。");
        RecordUndoState();
        var item = source.Items[sourceIndex];
        var movedItem = PlaceItemOnBedAndCenter(item);
        // The deltas are the world offset PlaceItemOnBedAndCenter applied. Attached modifiers,
        // seam anchors and surface marks are shifted by the same amount to stay on the object: an
        // item re-centred from X=10 to X=110 gives deltaX=100, so an anchor at X=12 becomes 112.
        var deltaX = movedItem.Transform.PositionX - item.Transform.PositionX;
        var deltaY = movedItem.Transform.PositionY - item.Transform.PositionY;
        var deltaZ = movedItem.Transform.PositionZ - item.Transform.PositionZ;
        source.Items.RemoveAt(sourceIndex);
        // The source plate's primary falls back to its last remaining item, or null when the plate
        // is now empty, and its selection set is rebuilt to just that id.
        source.SelectedObjectId = source.Items.LastOrDefault()?.Id;
        source.SelectedObjectIds.Clear();
        if (source.SelectedObjectId is { } selectedId) source.SelectedObjectIds.Add(selectedId);
        // Runs after the removal, so it sees the source items without the moved object.
        NormalizeGroups(source);
        target.Items.Add(movedItem);
        var modifiers = source.Modifiers.Where(modifier => modifier.ParentObjectId == item.Id).ToArray();
        source.Modifiers.RemoveAll(modifier => modifier.ParentObjectId == item.Id);
        // Modifier bounds are translated by the same delta, since they are stored in world
        // coordinates alongside the item.
        target.Modifiers.AddRange(modifiers.Select(modifier => modifier with { Bounds = TranslateBounds(modifier.Bounds, deltaX, deltaY, deltaZ) }));
        var seamAnchors = source.SeamAnchors.Where(anchor => anchor.ParentObjectId == item.Id).ToArray();
        source.SeamAnchors.RemoveAll(anchor => anchor.ParentObjectId == item.Id);
        target.SeamAnchors.AddRange(seamAnchors.Select(anchor => anchor with { X = anchor.X + deltaX, Y = anchor.Y + deltaY, Z = anchor.Z + deltaZ }));
        if (seamAnchors.Length != 0)
        {
            // AddRange appended the translated anchors, so the last entry is one of this object's
            // anchors after the move.
            var copiedSeamAnchor = target.SeamAnchors[^1];
            var overrides = CopySortedOverrides(movedItem.SlicingOverrides);
            // Seam coordinates are written with "R" and the invariant culture so the override text
            // round-trips regardless of locale.
            overrides["z_seam_x"] = copiedSeamAnchor.X.ToString("R", CultureInfo.InvariantCulture);
            overrides["z_seam_y"] = copiedSeamAnchor.Y.ToString("R", CultureInfo.InvariantCulture);
            // Items[^1] is the moved item added above; it is replaced so its overrides carry the
            // translated seam position.
            target.Items[^1] = movedItem with { SlicingOverrides = overrides };
        }
        var marks = source.SurfaceMarks.Where(mark => mark.ParentObjectId == item.Id).ToArray();
        source.SurfaceMarks.RemoveAll(mark => mark.ParentObjectId == item.Id);
        target.SurfaceMarks.AddRange(marks.Select(mark => mark with { Position = TranslatePoint(mark.Position, deltaX, deltaY, deltaZ) }));
        var faces = source.FacePaints.Where(paint => paint.ParentObjectId == item.Id).ToArray();
        source.FacePaints.RemoveAll(paint => paint.ParentObjectId == item.Id);
        // Face paints are moved as they are, with no delta applied.
        target.FacePaints.AddRange(faces);
        // The moved object becomes the sole selection on the target, and the target becomes the
        // active plate.
        target.SelectedObjectId = item.Id;
        target.SelectedObjectIds.Clear();
        target.SelectedObjectIds.Add(item.Id);
        _activePlateId = target.Id;
        return true;
    }

    public void SetBuildVolume(BuildVolume buildVolume)
    {
        // Rejects NaN, infinities, and zero or negative dimensions.
        if (!double.IsFinite(buildVolume.Width) || !double.IsFinite(buildVolume.Depth) || !double.IsFinite(buildVolume.Height) || buildVolume.Width <= 0 || buildVolume.Depth <= 0 || buildVolume.Height <= 0) throw new ArgumentOutOfRangeException(nameof(buildVolume));
        _buildVolume = buildVolume;
    }

    public WorkspaceMeshOptimizationBlockReason? GetSelectedMeshOptimizationBlockReason()
    {
        // Optimization needs exactly one selected id and a primary.
        if (_selectedObjectIds.Count != 1 || _selectedObjectId is not { } selectedId) return WorkspaceMeshOptimizationBlockReason.SelectOneObject;
        var item = _items.First(item => item.Id == selectedId);
        // Triangle count is the index count divided by 3: 2997 indices give 999 triangles, which
        // is below the 1000 floor.
        if (item.Mesh.TriangleIndices.Length / 3 < 1000) return WorkspaceMeshOptimizationBlockReason.TriangleCountTooLow;
        // Face paints or surface marks attached to the object block optimization.
        if (ActivePlate.FacePaints.Any(item => item.ParentObjectId == selectedId) || ActivePlate.SurfaceMarks.Any(item => item.ParentObjectId == selectedId)) return WorkspaceMeshOptimizationBlockReason.FaceMarksPresent;
        return null;
    }

    public async Task<WorkspaceMeshOptimizationCandidate> CreateSelectedMeshOptimizationCandidateAsync(WorkspaceMeshOptimizationOptions options, IProgress<WorkspaceMeshOptimizationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var blockReason = GetSelectedMeshOptimizationBlockReason();
        if (blockReason is not null) throw new InvalidOperationException(blockReason.Value.ToString());
        var source = GetSelected();
        // Revision is captured before awaiting so ApplyMeshOptimizationCandidate can detect edits
        // made while optimization ran.
        var sourceRevision = Revision;
        var (mesh, maximumError) = await WorkspaceMeshOptimizer.OptimizeAsync(source.Mesh, options, progress, cancellationToken).ConfigureAwait(false);
        // Face topology for the new mesh is built on the thread pool under the same cancellation
        // token.
        await Task.Run(() => GetFaceTopology(mesh, cancellationToken), cancellationToken).ConfigureAwait(false);
        // The candidate keeps the original mesh reference and revision for the staleness check,
        // plus the requested and achieved maximum error.
        return new WorkspaceMeshOptimizationCandidate(source.Id, source.Name, source.Mesh, mesh, sourceRevision, options.MaximumErrorMillimeters, maximumError);
    }

    public void ApplyMeshOptimizationCandidate(WorkspaceMeshOptimizationCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // A candidate that does not reduce the triangle count is refused.
        if (candidate.OptimizedTriangleCount >= candidate.OriginalTriangleCount) throw new InvalidOperationException("该误差设置没有减少三角面，请提高允许误差后重新生成候选。");
        var index = _items.FindIndex(item => item.Id == candidate.SourceObjectId);
        // The candidate is stale if the object was removed, any revision change happened, or its
        // mesh reference was replaced.
        if (index < 0 || candidate.SourceRevision != Revision || !ReferenceEquals(_items[index].Mesh, candidate.SourceMesh)) throw new InvalidOperationException("原模型在候选生成后已经改变，请重新生成优化候选。");
        // Marks added after the candidate was generated also block applying it.
        if (ActivePlate.FacePaints.Any(item => item.ParentObjectId == candidate.SourceObjectId) || ActivePlate.SurfaceMarks.Any(item => item.ParentObjectId == candidate.SourceObjectId)) throw new InvalidOperationException("当前对象新增了逐面标记，不能应用已生成的优化候选。");
        var item = _items[index];
        var bounds = GetBounds(candidate.OptimizedMesh.Vertices.Select(vertex => vertex.Position));
        // The " [optimized]" suffix is appended only once. Source bounds are recomputed from the
        // new vertices, and the transform is adjusted to keep the world placement. The bounds
        // cache is nulled before WithExactTransformedBounds runs.
        var optimized = WithExactTransformedBounds(item with { Name = item.Name.EndsWith(" [optimized]", StringComparison.Ordinal) ? item.Name : item.Name + " [optimized]", Mesh = candidate.OptimizedMesh, SourceBounds = bounds, Transform = PreserveWorldTransformAfterBoundsChange(item, bounds), TransformedBoundsCache = null });
        RecordUndoState();
        // Drops the cached topology keyed by the old mesh reference.
        _faceTopologies.Remove(item.Mesh);
        _items[index] = optimized;
    }

    public bool Select(Guid id, WorkspaceSelectionMode mode = WorkspaceSelectionMode.Replace)
    {
        // Undefined modes and ids not among the items return false without touching the selection.
        if (!Enum.IsDefined(mode) || _items.All(item => item.Id != id)) return false;
        var group = ActivePlate.Groups.FirstOrDefault(item => item.MemberObjectIds.Contains(id));
        // Clicking any member of a group affects every member of that group.
        var affected = group?.MemberObjectIds.ToArray() ?? [id];
        switch (mode)
        {
            case WorkspaceSelectionMode.Replace:
                _selectedObjectIds.Clear();
                _selectedObjectIds.UnionWith(affected);
                ActivePlate.SelectedObjectId = id;
                break;
            case WorkspaceSelectionMode.Add:
                var previousPrimary = ActivePlate.SelectedObjectId;
                // In Add mode the existing primary is kept while it is still selected; otherwise
                // the clicked id becomes primary.
                var wasPrimarySelected = previousPrimary is { } existingId && _selectedObjectIds.Contains(existingId);
                _selectedObjectIds.UnionWith(affected);
                if (!wasPrimarySelected) ActivePlate.SelectedObjectId = id;
                break;
            case WorkspaceSelectionMode.Toggle:
                // Toggle removes the ids only when every affected id is already selected; a partly
                // selected group is completed instead.
                if (affected.All(_selectedObjectIds.Contains))
                {
                    _selectedObjectIds.ExceptWith(affected);
                    // The primary falls back to the last item, in item order, that is still
                    // selected, or null if none remain.
                    ActivePlate.SelectedObjectId = _selectedObjectIds.Contains(id) ? id : _items.LastOrDefault(item => _selectedObjectIds.Contains(item.Id))?.Id;
                }
                else
                {
                    _selectedObjectIds.UnionWith(affected);
                    ActivePlate.SelectedObjectId = id;
                }
                break;
        }
        return true;
    }

    public bool ClearSelection()
    {
        // Returns false when there is nothing to clear.
        if (_selectedObjectIds.Count == 0 && ActivePlate.SelectedObjectId is null) return false;
        _selectedObjectIds.Clear();
        ActivePlate.SelectedObjectId = null;
        return true;
    }

    public bool SelectMany(IEnumerable<Guid> objectIds)
    {
        ArgumentNullException.ThrowIfNull(objectIds);
        // Unknown ids are dropped silently and duplicates collapse in the set.
        var requestedIds = objectIds.Where(id => _items.Any(item => item.Id == id)).ToHashSet();
        // Any group touching the request is expanded to all of its members.
        foreach (var group in ActivePlate.Groups.Where(group => group.MemberObjectIds.Any(requestedIds.Contains))) requestedIds.UnionWith(group.MemberObjectIds);
        // The previous primary is kept if still requested; otherwise it becomes the last requested
        // item in item order, or null for an empty request.
        var primaryId = ActivePlate.SelectedObjectId is { } previous && requestedIds.Contains(previous) ? previous : _items.LastOrDefault(item => requestedIds.Contains(item.Id))?.Id;
        // Returns false when both the set and the primary are already as requested.
        if (_selectedObjectIds.SetEquals(requestedIds) && ActivePlate.SelectedObjectId == primaryId) return false;
        _selectedObjectIds.Clear();
        _selectedObjectIds.UnionWith(requestedIds);
        ActivePlate.SelectedObjectId = primaryId;
        return true;
    }

    public bool SelectAllModels()
    {
        var identifiers = _items.Select(item => item.Id).ToArray();
        if (identifiers.Length == 0) return false;
        _selectedObjectIds.Clear();
        _selectedObjectIds.UnionWith(identifiers);
        // The last item becomes the primary.
        ActivePlate.SelectedObjectId = identifiers[^1];
        return true;
    }

    public bool RenameObject(Guid id, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var index = _items.FindIndex(item => item.Id == id);
        if (index < 0) return false;
        // Trims, strips control characters and keeps at most 120 characters: "  Part\tA  " becomes
        // "PartA".
        var cleaned = new string(name.Trim().Where(character => !char.IsControl(character)).Take(120).ToArray());
        // A name made only of control characters passes the first check but is empty after
        // cleaning.
        if (string.IsNullOrWhiteSpace(cleaned)) throw new ArgumentException("对象名称不能为空。", nameof(name));
        // An unchanged name returns false without recording undo.
        if (string.Equals(_items[index].Name, cleaned, StringComparison.Ordinal)) return false;
        RecordUndoState();
        _items[index] = _items[index] with { Name = cleaned };
        return true;
    }

    public bool SetObjectVisibility(Guid id, bool isVisible)
    {
        var index = _items.FindIndex(item => item.Id == id);
        if (index < 0 || _items[index].IsVisible == isVisible) return false;
        RecordUndoState();
        _items[index] = _items[index] with { IsVisible = isVisible };
        return true;
    }

    public bool SetPrimarySelected(Guid id)
    {
        // Only an id that is already selected can become primary.
        if (!_selectedObjectIds.Contains(id) || _items.All(item => item.Id != id) || ActivePlate.SelectedObjectId == id) return false;
        ActivePlate.SelectedObjectId = id;
        return true;
    }

    public WorkspaceObjectGroup GroupSelected(string? name = null)
    {
        // Member ids follow item order; selected ids that are not items are left out.
        var selected = _items.Where(item => _selectedObjectIds.Contains(item.Id)).Select(item => item.Id).ToArray();
        if (selected.Length < 2) throw new InvalidOperationException("组合至少需要选中两个对象。");
        var intersectingGroups = ActivePlate.Groups.Where(group => group.MemberObjectIds.Any(_selectedObjectIds.Contains)).ToArray();
        // A group can be regrouped only if all of its members are selected.
        if (intersectingGroups.Any(group => group.MemberObjectIds.Any(id => !_selectedObjectIds.Contains(id)))) throw new InvalidOperationException("必须完整选中旧组的全部成员才能重新组合。");
        // A default name counts existing groups, so with 2 groups it is "Group 3"; a given name is
        // limited to 80 UTF-16 units.
        var cleaned = string.IsNullOrWhiteSpace(name) ? $"Group {ActivePlate.Groups.Count + 1}" : Brinelor.Desktop.Shared.PortableFileName.LimitUtf16(name.Trim(), 80);
        RecordUndoState();
        // Intersecting old groups are replaced by the new one, so each selected object ends up in
        // this group alone.
        ActivePlate.Groups.RemoveAll(group => intersectingGroups.Any(existing => existing.Id == group.Id));
        var created = new WorkspaceObjectGroup(Guid.NewGuid(), cleaned, selected);
        ActivePlate.Groups.Add(created);
        return created;
    }

    public IReadOnlyList<Guid> UngroupSelected()
    {
        // Every group touching the selection is removed, even if only one of its members is
        // selected.
        var removed = ActivePlate.Groups.Where(group => group.MemberObjectIds.Any(_selectedObjectIds.Contains)).ToArray();
        if (removed.Length == 0) return [];
        RecordUndoState();
        var removedIds = removed.Select(group => group.Id).ToHashSet();
        ActivePlate.Groups.RemoveAll(group => removedIds.Contains(group.Id));
        return removed.Select(group => group.Id).ToArray();
    }

    public void BeginInteractiveEdit()
    {
        // GetSelected is called before the snapshot is taken; its result is not kept.
        GetSelected();
        if (_interactiveStartState is not null) throw new InvalidOperationException("已有交互式编辑正在进行。");
        // The snapshot is the baseline for all later interactive updates, and the capacity flag is
        // reset for the new edit.
        _interactiveStartState = CaptureState();
        FacePaintCapacityReached = false;
    }

    public bool FacePaintCapacityReached { get; private set; }

    public IReadOnlyList<WorkspaceFacePaint> CaptureFacePaints() => ActivePlate.FacePaints.ToArray();

    public void SetSelectedTransformInteractive(ModelTransformState transform, bool preserveSelectionCenter = false)
    {
        var startState = _interactiveStartState ?? throw new InvalidOperationException("尚未开始交互式编辑。");
        ValidateTransform(transform);
        // Positions come from the snapshot, not the current items, so repeated drag updates do not
        // accumulate.
        var startPlate = startState.Plates.First(plate => plate.Id == _activePlateId);
        var primaryId = startPlate.SelectedObjectId ?? throw new InvalidOperationException("交互式编辑缺少主选对象。");
        var startItem = startPlate.Items.First(item => item.Id == primaryId);
        var normalizedTransform = NormalizeTransform(transform);
        // Returning to the start transform restores the whole snapshot instead of applying an
        // identical transform.
        if (normalizedTransform == startItem.Transform)
        {
            RestoreState(startState);
            return;
        }
        ApplySelectionTransform(startPlate.Items, startPlate.SelectedObjectIds, primaryId, normalizedTransform, false, preserveSelectionCenter);
    }
}
