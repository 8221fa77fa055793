/*
 * Copies, arrays, deletes and auto-arranges objects on the active plate, keeping each object's
 * attached features (modifiers, seam anchors, surface marks and face paints, linked by
 * ParentObjectId) in step with it. Duplication and the array builders validate input before they
 * touch state. The array builders pass per-instance transform and point functions to a shared
 * copier. Both arrange methods first gather objects into units, with all members of a group
 * forming one unit that has combined bounds. They then compute every moved item before
 * RecordUndoState and write the items back only after that.
 */
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    public Guid DuplicateSelected()
    {
        EnsureSingleSelection("单对象复制");
        var selected = GetSelected();
        // Limits are checked before anything changes: the copy adds one mark per mark the source
        // owns, so the plate total afterwards is the current count plus this number; face paints
        // are checked the same way below.
        var markCount = ActivePlate.SurfaceMarks.Count(mark => mark.ParentObjectId == selected.Id);
        if (ActivePlate.SurfaceMarks.Count + markCount > MaximumSurfaceMarksPerPlate)
        {
            throw new InvalidOperationException($"复制对象会使当前 Plate 的表面支撑标记超过 {MaximumSurfaceMarksPerPlate} 个。");
        }
        var faceCount = ActivePlate.FacePaints.Count(paint => paint.ParentObjectId == selected.Id);
        if (ActivePlate.FacePaints.Count + faceCount > MaximumFacePaintsPerPlate)
        {
            throw new InvalidOperationException($"复制对象会使当前 Plate 的逐面标签超过 {MaximumFacePaintsPerPlate} 个。");
        }
        var bounds = GetTransformedBounds(selected);
        var targetX = selected.Transform.PositionX + bounds.Width + 5d;
        var targetY = selected.Transform.PositionY;
        // The copy goes 5 mm to the right of the source; if that passes the build width it drops a
        // row instead. Example: MaxX 190 and width 20 on a 200 mm plate give 190 + 20 + 5 = 215 >
        // 200, so X stays and Y grows by depth + 5.
        if (bounds.MaxX + bounds.Width + 5d > _buildVolume.Width)
        {
            targetX = selected.Transform.PositionX;
            targetY += bounds.Depth + 5d;
        }
        // Undo is recorded only after both limit checks pass, so a rejected copy leaves no undo
        // entry.
        RecordUndoState();
        // The cached bounds are shifted by the same offset rather than recomputed from the new
        // transform.
        var copy = selected with
        {
            Id = Guid.NewGuid(),
            Name = $"{selected.Name} Copy",
            Transform = selected.Transform with { PositionX = targetX, PositionY = targetY },
            TransformedBoundsCache = TranslateBounds(bounds, targetX - selected.Transform.PositionX, targetY - selected.Transform.PositionY, 0d)
        };
        // These deltas move every attached feature by the same offset as the object itself.
        var deltaX = targetX - selected.Transform.PositionX;
        var deltaY = targetY - selected.Transform.PositionY;
        // ToArray snapshots the matches because the loop adds to the same list it filters;
        // enumerating the live list while adding to it would throw.
        foreach (var modifier in ActivePlate.Modifiers.Where(modifier => modifier.ParentObjectId == selected.Id).ToArray())
        {
            ActivePlate.Modifiers.Add(modifier with
            {
                Id = Guid.NewGuid(),
                ParentObjectId = copy.Id,
                Name = $"{modifier.Name} Copy",
                Bounds = TranslateBounds(modifier.Bounds, deltaX, deltaY, 0d)
            });
        }
        // Only the first anchor owned by the source is copied. When there is one, the copy's
        // z_seam_x and z_seam_y overrides are rewritten to the moved anchor, formatted round-trip
        // with invariant culture so the text parses back to the same double in any locale.
        var anchor = ActivePlate.SeamAnchors.FirstOrDefault(anchor => anchor.ParentObjectId == selected.Id);
        if (anchor is not null)
        {
            var copiedAnchor = anchor with
            {
                Id = Guid.NewGuid(),
                ParentObjectId = copy.Id,
                X = anchor.X + deltaX,
                Y = anchor.Y + deltaY
            };
            ActivePlate.SeamAnchors.Add(copiedAnchor);
            var overrides = CopySortedOverrides(copy.SlicingOverrides);
            overrides["z_seam_x"] = copiedAnchor.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            overrides["z_seam_y"] = copiedAnchor.Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            copy = copy with { SlicingOverrides = overrides };
        }
        foreach (var mark in ActivePlate.SurfaceMarks.Where(mark => mark.ParentObjectId == selected.Id).ToArray())
        {
            ActivePlate.SurfaceMarks.Add(mark with
            {
                Id = Guid.NewGuid(),
                ParentObjectId = copy.Id,
                Position = TranslatePoint(mark.Position, deltaX, deltaY, 0d)
            });
        }
        foreach (var paint in ActivePlate.FacePaints.Where(paint => paint.ParentObjectId == selected.Id).ToArray())
        {
            // Face paints hold no position, so only their id and owner change.
            ActivePlate.FacePaints.Add(paint with { Id = Guid.NewGuid(), ParentObjectId = copy.Id });
        }
        // The copy becomes the selected object and its id is returned.
        _items.Add(copy);
        _selectedObjectId = copy.Id;
        return copy.Id;
    }

    public WorkspaceArrayResult CreateLinearArray(TransformAxis axis, int count, double spacing)
    {
        // Enum.IsDefined rejects integers cast to TransformAxis before the lambdas run, so their
        // default arms are only a guard.
        if (!Enum.IsDefined(axis))
            throw new ArgumentOutOfRangeException(nameof(axis));
        ValidateArrayInstanceCount(count, nameof(count));
        ValidateFiniteArrayValue(spacing, nameof(spacing));
        // Instance index i is offset by spacing * i along the chosen axis, for both the item
        // transform and attached points; with spacing 10, index 3 moves 30 mm.
        return CreateArrayCopies(
            WorkspaceArrayKind.Linear,
            count,
            (instanceIndex, item) => axis switch
            {
                TransformAxis.X => item.Transform with { PositionX = item.Transform.PositionX + spacing * instanceIndex },
                TransformAxis.Y => item.Transform with { PositionY = item.Transform.PositionY + spacing * instanceIndex },
                TransformAxis.Z => item.Transform with { PositionZ = item.Transform.PositionZ + spacing * instanceIndex },
                _ => throw new ArgumentOutOfRangeException(nameof(axis))
            },
            (instanceIndex, point) => axis switch
            {
                TransformAxis.X => new WorkspacePoint3(point.X + spacing * instanceIndex, point.Y, point.Z),
                TransformAxis.Y => new WorkspacePoint3(point.X, point.Y + spacing * instanceIndex, point.Z),
                TransformAxis.Z => new WorkspacePoint3(point.X, point.Y, point.Z + spacing * instanceIndex),
                _ => throw new ArgumentOutOfRangeException(nameof(axis))
            });
    }

    public WorkspaceArrayResult CreateCircularArray(
        TransformAxis axis,
        int count,
        double angleDegrees,
        WorkspacePoint3 center)
    {
        if (!Enum.IsDefined(axis))
            throw new ArgumentOutOfRangeException(nameof(axis));
        ValidateArrayInstanceCount(count, nameof(count));
        ValidateFiniteArrayValue(angleDegrees, nameof(angleDegrees));
        ValidateFiniteArrayPoint(center, nameof(center));
        // Instance index i is rotated by angleDegrees * i about center around the chosen axis;
        // with angle 90, index 2 is turned 180 degrees.
        return CreateArrayCopies(
            WorkspaceArrayKind.Circular,
            count,
            (instanceIndex, item) => RotateArrayItem(item, center, CreateAxisRotation(axis, angleDegrees * instanceIndex)),
            (instanceIndex, point) => RotateArrayPoint(point, center, CreateAxisRotation(axis, angleDegrees * instanceIndex)));
    }

    public WorkspaceArrayResult CreateGridArray(int countX, int countY, double spacingX, double spacingY)
    {
        if (countX < 1)
            throw new ArgumentOutOfRangeException(nameof(countX));
        if (countY < 1)
            throw new ArgumentOutOfRangeException(nameof(countY));
        // The product is taken as a checked long so large counts cannot overflow int before the 2
        // to 256 range test; a 1 × 1 grid is rejected because it would add no copies.
        var totalInstances = checked((long)countX * countY);
        if (totalInstances is < 2 or > 256)
            throw new ArgumentOutOfRangeException(nameof(countX), "网格阵列实例数必须位于 2 到 256 之间。");
        ValidateFiniteArrayValue(spacingX, nameof(spacingX));
        ValidateFiniteArrayValue(spacingY, nameof(spacingY));
        // Offsets are listed row by row, skipping the origin cell, which is the source itself. For
        // 3 × 2 that gives five entries: (sX,0), (2sX,0), (0,sY), (sX,sY), (2sX,sY).
        var offsets = new List<WorkspacePoint3>(checked((int)totalInstances - 1));
        for (var row = 0; row < countY; row++)
            for (var column = 0; column < countX; column++)
                if (column != 0 || row != 0)
                    offsets.Add(new WorkspacePoint3(spacingX * column, spacingY * row, 0d));
        return CreateArrayCopies(
            WorkspaceArrayKind.Grid,
            checked((int)totalInstances),
            (instanceIndex, item) =>
            {
                // The lambdas read offsets[instanceIndex - 1], so they expect indices from 1 up to
                // total - 1, matching the list length; grid copies move in X and Y only.
                var offset = offsets[instanceIndex - 1];
                return item.Transform with
                {
                    PositionX = item.Transform.PositionX + offset.X,
                    PositionY = item.Transform.PositionY + offset.Y
                };
            },
            (instanceIndex, point) =>
            {
                var offset = offsets[instanceIndex - 1];
                return new WorkspacePoint3(point.X + offset.X, point.Y + offset.Y, point.Z);
            });
    }

    public bool DeleteSelected()
    {
        // Only selected ids that still match a workspace item are deleted; if none match, nothing
        // changes and no undo entry is made.
        var deletingIds = _items
            .Where(item => _selectedObjectIds.Contains(item.Id))
            .Select(item => item.Id)
            .ToHashSet();
        if (deletingIds.Count == 0)
            return false;
        RecordUndoState();
        _items.RemoveAll(item => deletingIds.Contains(item.Id));
        // Features are removed by owner id so none are left pointing at a deleted object.
        ActivePlate.Modifiers.RemoveAll(modifier => deletingIds.Contains(modifier.ParentObjectId));
        ActivePlate.SeamAnchors.RemoveAll(anchor => deletingIds.Contains(anchor.ParentObjectId));
        ActivePlate.SurfaceMarks.RemoveAll(mark => deletingIds.Contains(mark.ParentObjectId));
        ActivePlate.FacePaints.RemoveAll(paint => deletingIds.Contains(paint.ParentObjectId));
        NormalizeGroups(ActivePlate);
        // Selection falls to the last remaining item, or null when the workspace is now empty.
        _selectedObjectId = _items.LastOrDefault()?.Id;
        return true;
    }

    public WorkspaceArrangementResult ArrangeAll()
    {
        if (_items.Count == 0)
        {
            throw new InvalidOperationException("模型工作区为空。");
        }
        var units = new List<ArrangementUnit>();
        var handled = new HashSet<Guid>();
        // The handled set makes each group become one unit, added when its first member is
        // reached, so members move together and keep their relative layout.
        foreach (var seed in _items)
        {
            if (!handled.Add(seed.Id))
            {
                continue;
            }
            var group = ActivePlate.Groups.FirstOrDefault(candidate => candidate.MemberObjectIds.Contains(seed.Id));
            var members = group is null
                ? new[] { seed }
                : _items.Where(item => group.MemberObjectIds.Contains(item.Id)).ToArray();
            handled.UnionWith(members.Select(item => item.Id));
            var footprint = GetCombinedBounds(members);
            // The 0.0001 mm tolerance absorbs floating-point error in this and the later bounds
            // comparisons.
            if (footprint.Height > _buildVolume.Height + 0.0001)
            {
                throw new InvalidOperationException(
                    $"“{seed.Name}”高度为 {footprint.Height:0.##} mm，超过机器最大成型高度 {_buildVolume.Height:0.##} mm。请先缩小或重新放置模型。");
            }
            if (footprint.Width > _buildVolume.Width + 0.0001
                || footprint.Depth > _buildVolume.Depth + 0.0001)
            {
                throw new InvalidOperationException(
                    $"“{seed.Name}”旋转、缩放后的占地为 {footprint.Width:0.##} × {footprint.Depth:0.##} mm，" +
                    $"超过 {_buildVolume.Width:0.##} × {_buildVolume.Depth:0.##} mm 打印平台。请先缩小或旋转模型。");
            }
            units.Add(new ArrangementUnit(members, footprint));
        }
        // Every column count from 1 to the unit count is tried with a 5 mm gap. Layouts that fit
        // are ranked by the larger of their width or depth fill fractions (smallest wins), then by
        // how balanced the two fractions are, then by area, then by how square the row and column
        // split is. If none fits, nothing has moved yet.
        var candidate = Enumerable.Range(1, units.Count)
            .Select(columns => CreateArrangementCandidate(units, columns, 5d))
            .Where(candidate => candidate.Width <= _buildVolume.Width + 0.0001
                && candidate.Depth <= _buildVolume.Depth + 0.0001)
            .OrderBy(candidate => Math.Max(candidate.Width / _buildVolume.Width, candidate.Depth / _buildVolume.Depth))
            .ThenBy(candidate => Math.Abs(candidate.Width / _buildVolume.Width - candidate.Depth / _buildVolume.Depth))
            .ThenBy(candidate => candidate.Width * candidate.Depth)
            .ThenBy(candidate => Math.Abs(candidate.Columns - candidate.Rows)).FirstOrDefault()
            ?? throw new InvalidOperationException(
                $"{_items.Count} 个模型在保持 {5d:0.##} mm 净间距时，无法完整放入 {_buildVolume.Width:0.##} × {_buildVolume.Depth:0.##} mm 打印平台。" +
                "请缩小模型、减少数量或手动调整方向；原位置已保持不变。");
        // The chosen layout is centred; a 120 mm wide layout on a 200 mm plate starts at X 40.
        var offsetX = (_buildVolume.Width - candidate.Width) / 2d;
        var offsetY = (_buildVolume.Depth - candidate.Depth) / 2d;
        var updates = new List<(WorkspaceItem Before, WorkspaceItem After)>(_items.Count);
        foreach (var placement in candidate.Placements)
        {
            var deltaX = offsetX + placement.MinX - placement.Unit.Bounds.MinX;
            var deltaY = offsetY + placement.MinY - placement.Unit.Bounds.MinY;
            // deltaZ drops each unit so its lowest point sits at Z 0.
            var deltaZ = -placement.Unit.Bounds.MinZ;
            foreach (var before in placement.Unit.Items)
            {
                var after = before with
                {
                    Transform = before.Transform with
                    {
                        PositionX = before.Transform.PositionX + deltaX,
                        PositionY = before.Transform.PositionY + deltaY,
                        PositionZ = before.Transform.PositionZ + deltaZ
                    },
                    TransformedBoundsCache = TranslateBounds(GetTransformedBounds(before), deltaX, deltaY, deltaZ)
                };
                // Each moved item is checked again against the full build volume before anything
                // is committed, and one failure cancels the whole arrangement.
                var movedBounds = GetTransformedBounds(after);
                if (movedBounds.MinX < -0.0001
                    || movedBounds.MinY < -0.0001
                    || movedBounds.MinZ < -0.0001
                    || movedBounds.MaxX > _buildVolume.Width + 0.0001
                    || movedBounds.MaxY > _buildVolume.Depth + 0.0001
                    || movedBounds.MaxZ > _buildVolume.Height + 0.0001)
                {
                    throw new InvalidOperationException($"候选布局没有完整通过打印空间校验，自动摆放已取消，原位置保持不变。");
                }
                updates.Add((before, after));
            }
        }
        // Undo is recorded and items are replaced only after every update has passed, so the
        // workspace ends either fully arranged or unchanged.
        RecordUndoState();
        foreach (var update in updates)
        {
            var index = _items.FindIndex(candidate => candidate.Id == update.Before.Id);
            _items[index] = update.After;
            UpdateAttachedFeaturesForTransform(update.Before, update.After);
        }
        return new WorkspaceArrangementResult(_items.Count, units.Count, candidate.Rows, candidate.Columns, 5d, candidate.Width, candidate.Depth);
    }

    public WorkspacePartialArrangementResult ArrangeWithinPlatform()
    {
        if (_items.Count == 0)
        {
            throw new InvalidOperationException("模型工作区为空。");
        }
        var units = new List<ArrangementUnit>();
        var handled = new HashSet<Guid>();
        foreach (var seed in _items)
        {
            if (!handled.Add(seed.Id))
            {
                continue;
            }
            var group = ActivePlate.Groups.FirstOrDefault(candidate => candidate.MemberObjectIds.Contains(seed.Id));
            var members = group is null
                ? new[] { seed }
                : _items.Where(item => group.MemberObjectIds.Contains(item.Id)).ToArray();
            handled.UnionWith(members.Select(item => item.Id));
            units.Add(new ArrangementUnit(members, GetCombinedBounds(members)));
        }
        // Unlike ArrangeAll, oversize units raise no error here: a unit too big in any dimension
        // is never placed inside and goes straight to staging.
        var fittingUnits = units.Where(unit =>
            unit.Bounds.Height <= _buildVolume.Height + 0.0001
            && unit.Bounds.Width <= _buildVolume.Width + 0.0001
            && unit.Bounds.Depth <= _buildVolume.Depth + 0.0001).ToList();
        ArrangementCandidate? candidate = null;
        var count = fittingUnits.Count;
        // Tries the first count fitting units in workspace order, dropping one from the end each
        // time until a layout fits; if even one unit fails, count ends at 0 and candidate stays
        // null.
        for (; count > 0; count--)
        {
            candidate = TryArrangeUnitsInsidePlatform(fittingUnits.Take(count).ToArray());
            if (candidate is not null)
            {
                break;
            }
        }
        // inside is the prefix that was arranged; every other unit, including oversize ones, is
        // outside.
        var inside = fittingUnits.Take(count).ToHashSet();
        var outside = units.Where(unit => !inside.Contains(unit)).ToArray();
        var updates = new List<(WorkspaceItem Before, WorkspaceItem After)>(_items.Count);
        if (candidate is not null)
        {
            var originX = (_buildVolume.Width - candidate.Width) / 2d;
            var originY = (_buildVolume.Depth - candidate.Depth) / 2d;
            foreach (var placement in candidate.Placements)
            {
                // Units are shifted in X and Y only here; Z is kept.
                MoveUnit(placement.Unit, originX + placement.MinX - placement.Unit.Bounds.MinX, originY + placement.MinY - placement.Unit.Bounds.MinY);
            }
        }
        // Outside units are lined up 10 mm beyond the plate's right edge, starting at Y 0 and
        // spaced by each unit's depth plus 5 mm. Depths 30 and 40 put the units at Y 0 and 35.
        var stagingY = 0d;
        var stagingX = _buildVolume.Width + 10d;
        foreach (var unit in outside)
        {
            MoveUnit(unit, stagingX - unit.Bounds.MinX, stagingY - unit.Bounds.MinY);
            stagingY += unit.Bounds.Depth + 5d;
        }
        // MoveUnit only collects before and after pairs, so the undo state recorded here is still
        // the old layout.
        RecordUndoState();
        foreach (var (before, after) in updates)
        {
            var index = _items.FindIndex(candidate => candidate.Id == before.Id);
            _items[index] = after;
            UpdateAttachedFeaturesForTransform(before, after);
        }
        // Returns how many objects were placed inside and the names of the objects left in
        // staging.
        return new WorkspacePartialArrangementResult(
            inside.Sum(unit => unit.Items.Count),
            outside.SelectMany(unit => unit.Items).Select(item => item.Name).ToArray());

        // Local helper that captures updates; it builds moved copies with shifted cached bounds
        // but leaves _items unchanged.
        void MoveUnit(ArrangementUnit unit, double deltaX, double deltaY)
        {
            foreach (var before in unit.Items)
            {
                var after = before with
                {
                    Transform = before.Transform with
                    {
                        PositionX = before.Transform.PositionX + deltaX,
                        PositionY = before.Transform.PositionY + deltaY
                    },
                    TransformedBoundsCache = TranslateBounds(GetTransformedBounds(before), deltaX, deltaY, 0d)
                };
                updates.Add((before, after));
            }
        }
    }

}
