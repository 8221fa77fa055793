/*
 * Edits the selected object's material paint records, surface marks and seam anchors on the active
 * plate, and applies transforms and mirroring to it. Brush painting and height-band painting both
 * reduce hits to (triangle, subdivision path, height band) cells. ApplyMaterialCells folds those
 * cells into each triangle's stack of existing records, checks each cell against
 * MaximumFacePaintsPerPlate, and writes removals and additions to ActivePlate.FacePaints only at
 * the end. Public edits either call RecordUndoState before changing plate lists or run inside an
 * interactive edit via EnsureInteractiveEdit; TryApplyMaterialPaintBatch throws if an interactive
 * edit is still open. Mirroring builds a new mesh with negated coordinates and swapped winding,
 * and the async variant applies it only if revision, plate, selection and mesh are unchanged.
 */
using Brinelor.Desktop.Resources;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Collections.Immutable;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// Moves each candidate triangle's corners to world space, subdivides the triangle, and keeps
    /// only leaves whose nearest point lies inside the brush sphere. Comparing squared distance
    /// against sq avoids a square root. A triangle with several hit leaves produces several cells
    /// with the same index and different paths. All cells carry no height band, and the return
    /// value is ApplyMaterialCells' count of changed cells.
    /// </summary>
    private int PaintSubdividedMaterialCells(
        WorkspaceItem item,
        IReadOnlyList<int> triangleIndexes,
        WorkspacePoint3 worldPosition,
        double worldRadius,
        int extruderIndex)
    {
        // Topology is indexed by triangle index, with First, Second and Third holding the three
        // corners.
        var topology = GetFaceTopology(item.Mesh);
        var world = new Vector3((float)worldPosition.X, (float)worldPosition.Y, (float)worldPosition.Z);
        float sq = (float)(worldRadius * worldRadius);
        var triangles = new List<(int Index, string Path)>();
        foreach (var ti in triangleIndexes)
        {
            var a = TransformPosition(item, ToCadVector(topology.First[ti]));
            var b = TransformPosition(item, ToCadVector(topology.Second[ti]));
            var c = TransformPosition(item, ToCadVector(topology.Third[ti]));
            var pa = new WorkspacePoint3(a.X, a.Y, a.Z);
            var pb = new WorkspacePoint3(b.X, b.Y, b.Z);
            var pc = new WorkspacePoint3(c.X, c.Y, c.Z);
            // Depth is chosen per triangle, so under the same brush a long triangle is split more
            // finely than a small one.
            var depth = ResolveMaterialBrushSubdivisionDepth(pa, pb, pc, worldRadius);
            // 只取与笔刷球相交的三角面子单元。
            foreach (var leaf in WorkspaceFacePaintTessellator.EnumerateLeaves(pa, pb, pc, depth))
            {
                if (DistanceSquaredToTriangle(
                    world,
                    ToVector3(leaf.First),
                    ToVector3(leaf.Second),
                    ToVector3(leaf.Third)) <= sq)
                {
                    triangles.Add((ti, leaf.SubdivisionPath));
                }
            }
        }
        return ApplyMaterialCells(item, triangles.Select(cell => (cell.Index, cell.Path, (WorkspacePaintHeightBand)null)), extruderIndex);
    }
    /// <summary>
    /// Produces one whole-face cell (empty path) per triangle. A triangle whose world Z range lies
    /// fully inside [minimum, minimum + height] gets a null band, so it is painted whole. Any other
    /// triangle gets a band holding its corner heights and both limits. Example: minimum 10, height
    /// 5, corners at Z 11, 12 and 14 lie within 10..15, so the band is null; a corner at 16 would
    /// create a band object.
    /// </summary>
    private int PaintHeightBand(
        WorkspaceItem item,
        IReadOnlyList<int> triangles,
        double minimum,
        double height,
        int extruder)
    {
        var topology = GetFaceTopology(item.Mesh);
        return ApplyMaterialCells(item, triangles.Select(index =>
        {
            var a = TransformPosition(item, ToCadVector(topology.First[index])).Z;
            var b = TransformPosition(item, ToCadVector(topology.Second[index])).Z;
            var c = TransformPosition(item, ToCadVector(topology.Third[index])).Z;
            var maximum = minimum + height;
            var band = Math.Min(a, Math.Min(b, c)) >= minimum
                && Math.Max(a, Math.Max(b, c)) <= maximum
                ? null
                : new WorkspacePaintHeightBand(a, b, c, minimum, maximum);
            return (index, "", band);
        }), extruder);
    }
    /// <summary>
    /// Cells are deduplicated and grouped by triangle index. Each triangle's existing
    /// MaterialExtruder records for this object form a stack in plate order, read bottom to top.
    /// The return value counts cells that changed something, so one triangle with several leaf
    /// paths can add more than one.
    /// </summary>
    private int ApplyMaterialCells(
        WorkspaceItem item,
        IEnumerable<(int Index, string Path, WorkspacePaintHeightBand? HeightBand)> cells,
        int extruder)
    {
        // The lookup yields an empty sequence for a triangle with no records, so unpainted
        // triangles start with an empty stack.
        var sameObject = ActivePlate.FacePaints
            .Where(paint => paint.ParentObjectId == item.Id &&
                            paint.Kind == WorkspaceFacePaintKind.MaterialExtruder)
            .ToLookup(paint => paint.TriangleIndex);
        // removed collects ids of plate records to delete. added is keyed by id so that a record
        // created earlier in this call and then replaced is just taken back out, rather than also
        // being queued for removal.
        var removed = new HashSet<Guid>();
        var added = new Dictionary<Guid, WorkspaceFacePaint>();
        var changedTriangleCount = 0;
        foreach (var group in cells.Distinct().GroupBy(cell => cell.Index))
        {
            // 一个三角面的多层叠涂必须作为完整栈编辑；只向首个记录写入会留下隐藏的底层记录。
            var stack = sameObject[group.Key].ToList();
            foreach (var cell in group)
            {
                // 栈顶覆盖时会形成不操作部件的完整路径前缀。相邻网格命中或笔刷过渡区的
                // 继承路径可以各自独立，直接把它们折叠会把操作当前路径的记录误删。
                var lastIndex = stack.FindLastIndex(paint => paint.SubdivisionPath == cell.Path &&
                    paint.HeightBand == cell.HeightBand);
                var existing = lastIndex >= 0 ? stack[lastIndex] : null;
                // A record above the match, belonging to another extruder, whose path is a prefix
                // of the cell path or has the cell path as a prefix, overlaps the same region and
                // would hide it. Example: "01" on extruder 2 below "0" on extruder 3; repainting
                // "01" with 2 is covered, so a new top record is needed.
                var covered = stack.Skip(lastIndex + 1).Any(paint =>
                    paint.ExtruderIndex != extruder &&
                    (paint.SubdivisionPath.StartsWith(cell.Path, StringComparison.Ordinal) ||
                     cell.Path.StartsWith(paint.SubdivisionPath, StringComparison.Ordinal)));
                // The cell is skipped when the visible result already equals the extruder. That
                // holds when the matching record has it, or when there is no match and the
                // extruder is 0, and nothing of another extruder overlaps above. Skipped cells are
                // not counted.
                if ((existing?.ExtruderIndex ?? 0) == extruder && !covered)
                {
                    continue;
                }
                // 普通槽位的基底记录可以合法地没有子路径和高度带，不能仅凭两者为空就判为默认。
                var needsRecord = extruder != 0 || cell.Path.Length != 0 || cell.HeightBand is not null;
                // When no record is needed, every record with this exact path and band is dropped
                // whatever its extruder.
                var dropped = stack.Where(paint => (paint.ExtruderIndex == extruder || !needsRecord) &&
                    paint.SubdivisionPath == cell.Path &&
                    paint.HeightBand == cell.HeightBand).ToList();
                // The capacity check projects the plate count after this cell: pending adds minus
                // pending removals, less the records this cell replaces, plus one when a new record
                // is needed.
                var estimatedCount = ActivePlate.FacePaints.Count - removed.Count + added.Count -
                    dropped.Count + (needsRecord ? 1 : 0);
                // An over-limit cell is skipped and flagged, but cells already processed in this
                // call stay applied, and later cells that need no new record can still succeed.
                if (estimatedCount > MaximumFacePaintsPerPlate)
                {
                    FacePaintCapacityReached = true;
                    continue;
                }
                // Only records with the same extruder, path and height band are dropped from the
                // working stack and the plate, so the new record lands on top and records for other
                // extruders stay below it; when no record is written, those with the same path and
                // height band are dropped as well.
                foreach (var old in dropped)
                {
                    // A record created earlier in this call only needs to leave added; any other
                    // record is already on the plate and is queued for removal.
                    if (!added.Remove(old.Id))
                    {
                        removed.Add(old.Id);
                    }
                }
                // Keeps the working stack in step, so later cells for the same triangle see the
                // records this cell dropped or added.
                stack.RemoveAll(paint => dropped.Contains(paint));
                if (needsRecord)
                {
                    var paint = new WorkspaceFacePaint(
                        Guid.NewGuid(),
                        item.Id,
                        WorkspaceFacePaintKind.MaterialExtruder,
                        group.Key,
                        extruder,
                        cell.Path,
                        cell.HeightBand);
                    added.Add(paint.Id, paint);
                    // Adding to the end puts the new record on top, where a later FindLastIndex
                    // for the same path and band finds it first.
                    stack.Add(paint);
                }
                // 触达确认按实际命中的面数向下游推导覆盖等级，而不是把整次笔刷统一计为 100%。
                changedTriangleCount++;
            }
        }
        // New records are appended after the removals, so they sit above the triangle's older
        // records in plate order the next time the stacks are built.
        ActivePlate.FacePaints.RemoveAll(paint => removed.Contains(paint.Id));
        ActivePlate.FacePaints.AddRange(added.Values);
        return changedTriangleCount;
    }

    /// <summary>
    /// Halves the longest edge per level until it is no larger than the target leaf size, which is
    /// a quarter of the radius but never below 0.35. Depth is capped at 4. Example: edge 10, radius
    /// 2 gives target 0.5; 10, 5, 2.5 and 1.25 each exceed it, so depth stops at the cap of 4. With
    /// radius 40 the target is 10, and depth stays 0.
    /// </summary>
    private static int ResolveMaterialBrushSubdivisionDepth(
        WorkspacePoint3 first,
        WorkspacePoint3 second,
        WorkspacePoint3 third,
        double radius)
    {
        // 目标叶子尺寸由笔刷球直径决定，不能把过程场的整段有效衰减距离当作
        // 画面笔刷尺寸；否则较大的记忆笔刷会对所有夹具网格产生过度细分。
        var triangleSize = Math.Max(Distance(first, second), Math.Max(Distance(second, third), Distance(third, first)));
        var targetLeafSize = Math.Max(0.35, radius / 4);
        var depth = 0;
        while (depth < 4 && triangleSize / Math.Pow(2, depth) > targetLeafSize)
        {
            depth++;
        }
        return depth;
    }
    /// <summary>
    /// Counts matching records first so that no undo state is recorded when there is nothing to
    /// clear; returns how many were removed.
    /// </summary>
    public int ClearSelectedMaterialFacePaints()
    {
        var selected = GetSelected();
        var removedCount = ActivePlate.FacePaints.Count(paint =>
            paint.ParentObjectId == selected.Id &&
            paint.Kind == WorkspaceFacePaintKind.MaterialExtruder);
        if (removedCount == 0)
        {
            return 0;
        }
        RecordUndoState();
        ActivePlate.FacePaints.RemoveAll(paint =>
            paint.ParentObjectId == selected.Id &&
            paint.Kind == WorkspaceFacePaintKind.MaterialExtruder);
        return removedCount;
    }

    /// <summary>
    /// The source must be 1–15 and the target 0–15; equal slots return 0 without recording undo.
    /// Returns the number of matching records, including any that were deleted instead of remapped.
    /// </summary>
    public int RemapSelectedMaterialFacePaints(int sourceExtruderIndex, int targetExtruderIndex)
    {
        if (sourceExtruderIndex is < 1 or > 15)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceExtruderIndex));
        }
        if (targetExtruderIndex is < 0 or > 15)
        {
            throw new ArgumentOutOfRangeException(nameof(targetExtruderIndex));
        }
        if (sourceExtruderIndex == targetExtruderIndex)
        {
            return 0;
        }
        var selected = GetSelected();
        var matches = ActivePlate.FacePaints.Where(paint =>
            paint.ParentObjectId == selected.Id &&
            paint.Kind == WorkspaceFacePaintKind.MaterialExtruder &&
            paint.ExtruderIndex == sourceExtruderIndex).ToArray();
        if (matches.Length == 0)
        {
            return 0;
        }

        RecordUndoState();
        var matchedIds = matches.Select(source => source.Id).ToHashSet();
        // 方案容器是 required init 列表；需要非空槽位记录时复用原 Guid 替换整条记录，
        // 目标槽位 0 则直接删除基础记录，避免写入非法空值补丁或复制副本再删除源。
        var paints = ActivePlate.FacePaints;
        // Walking backward lets RemoveAt delete entries without shifting indexes that are still to
        // be visited.
        for (var index = paints.Count - 1; index >= 0; index--)
        {
            var paint = paints[index];
            if (!matchedIds.Contains(paint.Id))
            {
                continue;
            }
            // Only records with no part or the "main" part are deleted for slot 0; records for
            // other parts stay in place with extruder 0.
            if (targetExtruderIndex == 0 && (paint.Part is null || paint.Part == "main"))
            {
                paints.RemoveAt(index);
                continue;
            }
            // The with-copy keeps Id and list position, so ordering within the triangle's stack is
            // unchanged.
            paints[index] = paint with { ExtruderIndex = targetExtruderIndex };
        }
        return matches.Length;
    }

    /// <summary>
    /// Validates every batch before touching the plate, so an invalid batch throws with nothing
    /// changed. It then replaces all face paint records of any kind on the listed triangles with
    /// one whole-face record per triangle. Returns true for an empty list, and false with no change
    /// when the projected count exceeds the plate limit.
    /// </summary>
    public bool TryApplyMaterialPaintBatch(IReadOnlyList<WorkspaceMaterialPaintBatch> batches)
    {
        ArgumentNullException.ThrowIfNull(batches);
        if (_interactiveStartState is not null)
        {
            throw new InvalidOperationException("必须先提交或取消当前交互式编辑。");
        }

        var prepared = new List<(
            int ObjectIndex,
            HashSet<int> Triangles,
            int Extruder,
            IReadOnlyDictionary<string, string> Overrides,
            string Part,
            HashSet<int> SecondaryTriangles,
            string SecondaryPart)>();
        foreach (var batch in batches)
        {
            ArgumentNullException.ThrowIfNull(batch);
            ArgumentNullException.ThrowIfNull(batch.Triangles);
            var index = _items.FindIndex(item => item.Id == batch.ObjectId);
            if (index < 0)
            {
                throw new ArgumentException("涂色对象不在当前平台。", nameof(batches));
            }
            if (batch.ExtruderIndex is < 1 or > 15)
            {
                throw new ArgumentOutOfRangeException(nameof(batches), "材料槽位超出范围。");
            }
            if (batch.Part is not null &&
                (!WorkspaceFacePaint.IsValidPartKey(batch.Part) || batch.Part == "main"))
            {
                throw new ArgumentException("颜色部件键无效。", nameof(batches));
            }
            // Rejects a second batch for the same object, since its triangle set would overlap the
            // first in the replacement step.
            if (prepared.Any(entry => entry.ObjectIndex == index))
            {
                throw new ArgumentException("同一对象只能出现一次。", nameof(batches));
            }
            var triangleCount = _items[index].Mesh.TriangleIndices.Length / 3;
            var triangles = batch.Triangles.ToHashSet();
            if (triangles.Count == 0 || triangles.Any(triangle => triangle < 0 || triangle >= triangleCount))
            {
                throw new ArgumentOutOfRangeException(nameof(batches), "涂色三角面超出对象网格。");
            }
            if (batch.SlicingOverrides is not null)
            {
                foreach (var (propertyKey, propertyValue) in batch.SlicingOverrides)
                {
                    ValidateSlicingOverride(propertyKey, propertyValue);
                }
            }
            // An empty or missing secondary list means no secondary part. Otherwise it must be a
            // subset of the main triangles and carry a valid non-main part key.
            var secondaryTriangles = batch.SecondaryTriangles is { Count: > 0 }
                ? batch.SecondaryTriangles.ToHashSet()
                : null;
            if (secondaryTriangles is not null &&
                (batch.SecondaryPart is null ||
                 !WorkspaceFacePaint.IsValidPartKey(batch.SecondaryPart) ||
                 batch.SecondaryPart == "main" ||
                 !secondaryTriangles.IsSubsetOf(triangles)))
            {
                throw new ArgumentException("次级颜色部件键或三角面无效。", nameof(batches));
            }
            prepared.Add((
                index,
                triangles,
                batch.ExtruderIndex,
                batch.SlicingOverrides,
                batch.Part,
                secondaryTriangles,
                batch.SecondaryPart));
        }
        if (prepared.Count == 0)
        {
            return true;
        }

        var objectIds = prepared.ToDictionary(entry => _items[entry.ObjectIndex].Id, entry => entry.Triangles);
        // Projected count is the current records, minus those on triangles about to be replaced,
        // plus one per listed triangle. Example: 100 records, 10 of them on listed triangles, and
        // 25 triangles gives 115. Like the RemoveAll below, this counts records of any kind.
        if (ActivePlate.FacePaints.Count - ActivePlate.FacePaints.Count(paint =>
                objectIds.TryGetValue(paint.ParentObjectId, out var triangles) &&
                triangles.Contains(paint.TriangleIndex)) + prepared.Sum(entry => entry.Triangles.Count) >
            MaximumFacePaintsPerPlate)
        {
            return false;
        }

        RecordUndoState();
        ActivePlate.FacePaints.RemoveAll(paint =>
            objectIds.TryGetValue(paint.ParentObjectId, out var triangles) &&
            triangles.Contains(paint.TriangleIndex));
        foreach (var (objectIndex, triangles, extruder, overrides, part, secondaryTriangles, secondaryPart) in prepared)
        {
            var item = _items[objectIndex];
            // Ascending order makes the appended records' plate order independent of the HashSet's
            // enumeration order.
            foreach (var triangle in triangles.Order())
            {
                ActivePlate.FacePaints.Add(new WorkspaceFacePaint(
                    Guid.NewGuid(),
                    item.Id,
                    WorkspaceFacePaintKind.MaterialExtruder,
                    triangle,
                    extruder,
                    "",
                    null,
                    secondaryTriangles?.Contains(triangle) == true ? secondaryPart : part));
            }
            if (overrides is { Count: > 0 })
            {
                // Batch overrides are layered over a copy of the item's existing overrides; keys
                // with the same name take the batch value.
                var merged = CopySortedOverrides(item.SlicingOverrides);
                foreach (var (propertyKey, propertyValue) in overrides)
                {
                    merged[propertyKey] = propertyValue;
                }
                _items[objectIndex] = item with { SlicingOverrides = merged };
            }
        }
        return true;
    }
    /// <summary>
    /// A mark is erased when its centre is within the brush radius plus half the mark's own radius.
    /// Example: radius 3 and mark radius 2 reach 4 units. Only marks of the given kind and extruder
    /// are matched.
    /// </summary>
    public bool EraseSurfaceMarkKindInteractive(
        WorkspaceSurfaceMarkKind kind,
        WorkspacePoint3 position,
        double radius,
        int extruderIndex = 0)
    {
        EnsureInteractiveEdit();
        ValidateSurfacePoint(position, radius);
        var selected = GetSelected();
        var removed = ActivePlate.SurfaceMarks.RemoveAll(mark =>
            mark.ParentObjectId == selected.Id &&
            mark.Kind == kind &&
            mark.ExtruderIndex == extruderIndex &&
            Distance(mark.Position, position) <= radius + (mark.Radius * 0.5));
        return removed > 0;
    }

    /// <summary>
    /// Removes every face paint record of any kind on the chosen triangles, across all subdivision
    /// paths and height bands.
    /// </summary>
    public bool EraseFacePaintInteractive(
        int triangleIndex,
        WorkspacePoint3 position,
        double radius,
        WorkspaceFaceSelectionMode selectionMode = WorkspaceFaceSelectionMode.Brush,
        double fillAngleDegrees = 30,
        bool verticalFacesOnly = false,
        bool horizontalFacesOnly = false)
    {
        EnsureInteractiveEdit();
        ValidateSurfacePoint(position, radius);
        ValidateFaceSelectionArguments(selectionMode, fillAngleDegrees);
        var selected = GetSelected();
        if (triangleIndex < 0 || triangleIndex >= selected.Mesh.TriangleIndices.Length / 3)
        {
            throw new ArgumentOutOfRangeException(nameof(triangleIndex));
        }
        var selectedTriangles = SelectFaceTriangles(
            selected,
            triangleIndex,
            position,
            radius,
            selectionMode,
            fillAngleDegrees,
            verticalFacesOnly,
            horizontalFacesOnly).ToHashSet();
        var removed = ActivePlate.FacePaints.RemoveAll(paint =>
            paint.ParentObjectId == selected.Id && selectedTriangles.Contains(paint.TriangleIndex));
        return removed > 0;
    }

    /// <summary>
    /// The anchor position is clamped into the selected object's transformed bounding box on each
    /// axis before it is stored.
    /// </summary>
    public WorkspaceSeamAnchor SetSeamAnchorInteractive(WorkspacePoint3 position)
    {
        EnsureInteractiveEdit();
        ValidateSurfacePoint(position, 1);
        var selected = GetSelected();
        var bounds = GetTransformedBounds(selected);
        var clamped = new WorkspacePoint3(
            Math.Clamp(position.X, bounds.MinX, bounds.MaxX),
            Math.Clamp(position.Y, bounds.MinY, bounds.MaxY),
            Math.Clamp(position.Z, bounds.MinZ, bounds.MaxZ));
        return SetSeamAnchorCore(selected, clamped);
    }

    /// <summary>
    /// Erases marks of every kind within radius plus half their own radius, and anchors within
    /// radius plus 2. Removing any anchor also clears the object's seam overrides.
    /// </summary>
    public bool EraseSurfaceFeaturesInteractive(WorkspacePoint3 position, double radius)
    {
        EnsureInteractiveEdit();
        ValidateSurfacePoint(position, radius);
        var selected = GetSelected();
        var removedMarks = ActivePlate.SurfaceMarks.RemoveAll(mark =>
            mark.ParentObjectId == selected.Id &&
            Distance(mark.Position, position) <= radius + (mark.Radius * 0.5));
        var removedAnchors = ActivePlate.SeamAnchors.RemoveAll(anchor =>
            anchor.ParentObjectId == selected.Id &&
            Distance(new WorkspacePoint3(anchor.X, anchor.Y, anchor.Z), position) <= radius + 2) > 0;
        if (removedAnchors)
        {
            ClearSeamOverrides(selected.Id);
        }
        return removedMarks > 0 || removedAnchors;
    }

    /// <summary>
    /// Returns false without recording undo when the selected object has no anchor.
    /// </summary>
    public bool RemoveSelectedSeamAnchor()
    {
        var selected = GetSelected();
        if (ActivePlate.SeamAnchors.All(anchor => anchor.ParentObjectId != selected.Id))
        {
            return false;
        }
        RecordUndoState();
        ActivePlate.SeamAnchors.RemoveAll(anchor => anchor.ParentObjectId == selected.Id);
        ClearSeamOverrides(selected.Id);
        return true;
    }
    public void SetSelectedTransform(ModelTransformState transform)
    {
        ValidateTransform(transform);
        UpdateSelectionTransform(NormalizeTransform(transform));
    }

    /// <summary>
    /// The interactive edit opened here is cancelled on every path, including when snapshot
    /// creation throws.
    /// </summary>
    public ModelWorkspaceSnapshot CreateNumericTransformPreview(
        ModelWorkspaceSnapshot baseline,
        ModelTransformState transform)
    {
        BeginInteractiveEdit();
        try
        {
            SetSelectedTransformInteractive(transform, false);
            return CreateInteractiveSnapshot(baseline);
        }
        finally
        {
            CancelInteractiveEdit();
        }
    }
    public void TranslateSelected(double x, double y, double z)
    {
        var selected = GetSelected();
        var transform = selected.Transform with
        {
            PositionX = selected.Transform.PositionX + x,
            PositionY = selected.Transform.PositionY + y,
            PositionZ = selected.Transform.PositionZ + z
        };
        UpdateSelectionTransform(transform);
    }
    public void RotateSelected(double xDegrees, double yDegrees, double zDegrees)
    {
        var selected = GetSelected();
        var transform = selected.Transform with
        {
            RotationX = NormalizeDegrees(selected.Transform.RotationX + xDegrees),
            RotationY = NormalizeDegrees(selected.Transform.RotationY + yDegrees),
            RotationZ = NormalizeDegrees(selected.Transform.RotationZ + zDegrees)
        };
        UpdateSelectionTransform(transform);
    }
    /// <summary>
    /// The scaled result is clamped to 0.01–100; for example, 50 × 4 is stored as 100.
    /// </summary>
    public void ScaleSelected(double factor)
    {
        if (!double.IsFinite(factor) || factor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(factor));
        }
        var selected = GetSelected();
        var transform = selected.Transform with
        {
            UniformScale = Math.Clamp(selected.Transform.UniformScale * factor, 0.01, 100)
        };
        UpdateSelectionTransform(transform);
    }
    public void MirrorSelected(WorkspaceMirrorAxis axis)
    {
        EnsureSingleSelection("镜像");
        if (!Enum.IsDefined(axis))
        {
            throw new ArgumentOutOfRangeException(nameof(axis));
        }

        var selected = GetSelected();
        var mirrored = CreateMirroredItem(selected, axis);
        ApplyMirroredItem(selected, mirrored, axis);
    }

    /// <summary>
    /// Captures revision, plate id and selection before the background work. The mesh and its face
    /// topology are computed on the thread pool, and the topology result is discarded here. After
    /// the await, any change to those values or to the selected mesh object throws instead of
    /// applying a stale mirror.
    /// </summary>
    public async Task MirrorSelectedAsync(
        WorkspaceMirrorAxis axis,
        CancellationToken cancellationToken = default)
    {
        EnsureSingleSelection("镜像");
        if (!Enum.IsDefined(axis))
        {
            throw new ArgumentOutOfRangeException(nameof(axis));
        }

        var selected = GetSelected();
        var observedRevision = Revision;
        var observedPlateId = _activePlateId;
        var mirrored = await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var candidate = CreateMirroredItem(selected, axis);
            GetFaceTopology(candidate.Mesh, cancellationToken);
            return candidate;
        }, cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();
        if (Revision != observedRevision ||
            _activePlateId != observedPlateId ||
            _selectedObjectId != selected.Id ||
            !ReferenceEquals(GetSelected().Mesh, selected.Mesh))
        {
            throw new InvalidOperationException("镜像生成期间模型已改变，请重试。");
        }

        ApplyMirroredItem(selected, mirrored, axis);
    }

    /// <summary>
    /// Negates the position and normal component on the chosen axis, for X and Y; any other axis
    /// throws.
    /// </summary>
    private static WorkspaceItem CreateMirroredItem(
        WorkspaceItem selected,
        WorkspaceMirrorAxis axis)
    {
        TorviNia.Core.Models.CadMeshVertex[] vertices = [.. selected.Mesh.Vertices.Select(vertex => axis switch
        {
            WorkspaceMirrorAxis.X => vertex with
            {
                Position = vertex.Position with { X = -vertex.Position.X },
                Normal = vertex.Normal with { X = -vertex.Normal.X }
            },
            WorkspaceMirrorAxis.Y => vertex with
            {
                Position = vertex.Position with { Y = -vertex.Position.Y },
                Normal = vertex.Normal with { Y = -vertex.Normal.Y }
            },
            _ => throw new ArgumentOutOfRangeException(nameof(axis))
        })];
        int[] indices = [.. selected.Mesh.TriangleIndices];
        // 镜像会反转三角面绕序，只翻转局部坐标会把内外表面交错。
        // 交换相邻索引可保持局部表面与水密边定向，随后由几何体重建方向化法线。
        for (var offset = 0; offset < indices.Length; offset += 3)
        {
            (indices[offset + 1], indices[offset + 2]) = (indices[offset + 2], indices[offset + 1]);
        }
        // Normals are rebuilt from the re-wound mesh, and the original Limits are carried over.
        var mirrored = CadMeshNormalBuilder.Rebuild(new TorviNia.Core.Models.CadMeshData(vertices, indices)
        {
            Limits = selected.Mesh.Limits
        });
        // Source bounds are recomputed from the mirrored vertices, because negating one axis
        // changes the untransformed box.
        var mirroredItem = selected with
        {
            Mesh = mirrored,
            SourceBounds = GetBounds(mirrored.Vertices.Select(vertex => vertex.Position))
        };
        // 几何已经烘焙了镜像，清空变换缓存强制重新计算世界包围盒。
        return WithExactTransformedBounds(mirroredItem with
        {
            TransformedBoundsCache = null
        });
    }
}
