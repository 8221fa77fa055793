/*
 * Adds interactive transforms, slicing overrides, modifier volumes, seam anchors, surface marks
 * and face paint to the workspace service. The interactive methods (rotation, drop to bed, surface
 * marks, face paint) need an edit already opened, so that `_interactiveStartState` holds a
 * snapshot. They change state in place, and `CommitInteractiveEdit` then pushes that one snapshot
 * onto the undo stack, while `CancelInteractiveEdit` restores it. Most modifier edits instead call
 * `RecordUndoState` right before changing the active plate, and only after their arguments pass
 * validation. Override edits build a replacement dictionary and swap it in through `with`, rather
 * than changing the item's own dictionary. Marks and paints live in shared per-plate lists, so
 * each query filters them by the selected item's id.
 */
using System.Numerics;
using TorviNia.Core.Models;
using System.Collections.Generic;
using System.IO.Compression;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// Builds the new orientation from the transform held in the start snapshot, not from the live
    /// item. `deltaDegrees` is therefore the total rotation since the gesture began: calling with
    /// 10 and then 20 leaves the object turned 20 degrees, not 30.
    /// </summary>
    public void SetSelectedWorldRotationInteractive(WorkspaceTransformAxis axis, double deltaDegrees)
    {
        // Only the three single axes are accepted; any other enum value throws before the snapshot
        // is read.
        if (axis is not (WorkspaceTransformAxis.X or WorkspaceTransformAxis.Y or WorkspaceTransformAxis.Z))
        {
            throw new ArgumentOutOfRangeException(nameof(axis));
        }

        // NaN and infinities are rejected, because they would poison the rotation matrix and the
        // extracted angles.
        if (!double.IsFinite(deltaDegrees))
        {
            throw new ArgumentOutOfRangeException(nameof(deltaDegrees));
        }

        // Throws when no interactive edit has been started.
        var startState = _interactiveStartState
            ?? throw new InvalidOperationException("尚未开始交互式编辑。");
        // `First` throws if the active plate or the primary selection is absent from the snapshot.
        WorkspacePlate plate = startState.Plates.First(plate => plate.Id == _activePlateId);
        Guid primaryId = plate.SelectedObjectId
            ?? throw new InvalidOperationException("交互式编辑缺少主选对象。");
        WorkspaceItem item = plate.Items.First(item => item.Id == primaryId);

        // Rotate around the fixed global X/Y/Z axes after the object's current
        // orientation. This is deliberately independent of local rotation order.
        Matrix4x4 delta = axis switch
        {
            WorkspaceTransformAxis.X => Matrix4x4.CreateRotationX(ToRadians(deltaDegrees)),
            WorkspaceTransformAxis.Y => Matrix4x4.CreateRotationY(ToRadians(deltaDegrees)),
            _ => Matrix4x4.CreateRotationZ(ToRadians(deltaDegrees))
        };
        (double rotationX, double rotationY, double rotationZ) = ExtractXyzRotation(
            CreateRotationMatrix(item.Transform) * delta);

        // Position, scale and any other transform fields come unchanged from the snapshot; only
        // the three Euler angles are replaced by the ones extracted from the combined matrix.
        var state = item.Transform with
        {
            RotationX = rotationX,
            RotationY = rotationY,
            RotationZ = rotationZ
        };
        SetSelectedTransformInteractive(state, true);
    }


    /// <summary>
    /// Shifts every selected item by one common Z offset, so that the lowest point of their
    /// combined bounds lands on Z = 0 and their relative heights are kept. If the group's MinZ is
    /// 3.2, each item moves by -3.2; if it is -1.5, each item is raised by 1.5. Returns false when
    /// nothing is selected or the offset is within 1e-6 of zero.
    /// </summary>
    public bool DropSelectedToBedInteractive()
    {
        EnsureInteractiveEdit();
        // Reads the live `_items` list, not the start snapshot, so repeated calls during one edit
        // stay correct: after the first drop the offset is zero.
        var selectedItems = _items.Where(item => _selectedObjectIds.Contains(item.Id)).ToArray();
        if (selectedItems.Length == 0)
        {
            return false;
        }

        double dropOffset = -GetCombinedBounds(selectedItems).MinZ;
        if (Math.Abs(dropOffset) <= 0.000001)
        {
            return false;
        }

        foreach (var selectedItem in selectedItems)
        {
            // The index is looked up again by id because `selectedItems` is a detached array,
            // while `_items` is being replaced entry by entry.
            int index = _items.FindIndex(item => item.Id == selectedItem.Id);
            // The cached transformed bounds are shifted by the same Z offset instead of being
            // recomputed; a missing cache stays null.
            var updated = selectedItem with
            {
                Transform = selectedItem.Transform with { PositionZ = selectedItem.Transform.PositionZ + dropOffset },
                TransformedBoundsCache = selectedItem.TransformedBoundsCache is { } bounds
                    ? TranslateBounds(bounds, 0, 0, dropOffset)
                    : null
            };
            _items[index] = updated;
            // Gets both the old and the new record, so features tied to the item can be moved by
            // the same change.
            UpdateAttachedFeaturesForTransform(selectedItem, updated);
        }

        return true;
    }

    /// <summary>
    /// The field is cleared before anything else, so every path ends the edit. An edit with no
    /// change still restores its snapshot and returns false, leaving undo history and `Revision`
    /// untouched.
    /// </summary>
    public bool CommitInteractiveEdit()
    {
        var startState = _interactiveStartState;
        _interactiveStartState = null;
        if (startState is null || !HasInteractiveStateChanged(startState))
        {
            if (startState is not null)
            {
                RestoreState(startState);
            }
            return false;
        }

        // Bounds are refreshed once at commit, so a whole gesture is measured against its final
        // transform.
        RefreshSelectedTransformedBounds();
        // The snapshot taken when the edit began becomes a single undo entry for the whole
        // gesture. Any new edit clears the redo stack.
        AddBounded(_undoHistory, startState);
        _redoHistory.Clear();
        // `Revision` advances only when a change is committed.
        Revision++;
        return true;
    }

    /// <summary>
    /// Returns false when no edit is open; otherwise it puts back the snapshot, discarding every
    /// interactive change.
    /// </summary>
    public bool CancelInteractiveEdit()
    {
        var startState = _interactiveStartState;
        _interactiveStartState = null;
        if (startState is null)
        {
            return false;
        }

        RestoreState(startState);
        return true;
    }

    /// <summary>
    /// Validates first, then returns early without going through `UpdateSelected` when the key
    /// already holds an ordinally equal value.
    /// </summary>
    public void SetSelectedSlicingOverride(string key, string value)
    {
        ValidateSlicingOverride(key, value);
        if (GetSelected().SlicingOverrides.TryGetValue(key, out string? current) &&
            string.Equals(current, value, StringComparison.Ordinal))
        {
            return;
        }

        UpdateSelected(item =>
        {
            // The new value goes into the dictionary returned by `CopySortedOverrides`, which is
            // then attached to a new item record.
            SortedDictionary<string, string> copy = CopySortedOverrides(item.SlicingOverrides);
            copy[key] = value;
            return item with { SlicingOverrides = copy };
        });
    }

    /// <summary>
    /// An absent key returns false before `UpdateSelected` is reached.
    /// </summary>
    public bool RemoveSelectedSlicingOverride(string key)
    {
        if (!GetSelected().SlicingOverrides.ContainsKey(key))
        {
            return false;
        }

        UpdateSelected(item =>
        {
            SortedDictionary<string, string> copy = CopySortedOverrides(item.SlicingOverrides);
            copy.Remove(key);
            return item with { SlicingOverrides = copy };
        });
        return true;
    }

    /// <summary>
    /// The empty replacement uses ordinal key comparison, like the other override dictionaries
    /// built in this class.
    /// </summary>
    public void ClearSelectedSlicingOverrides()
    {
        if (GetSelected().SlicingOverrides.Count == 0)
        {
            return;
        }

        UpdateSelected(item => item with
        {
            SlicingOverrides = new Dictionary<string, string>(StringComparer.Ordinal)
        });
    }

    /// <summary>
    /// Calls `RecordUndoState` once, before clearing overrides on every item and every modifier of
    /// every plate, not only the active one. It does so even when all of them are already empty.
    /// </summary>
    public void ClearProjectSlicingOverrides()
    {
        RecordUndoState();
        foreach (WorkspacePlate plate in _plates)
        {
            for (int i = 0; i < plate.Items.Count; i++)
            {
                plate.Items[i] = plate.Items[i] with
                {
                    SlicingOverrides = new Dictionary<string, string>()
                };
            }

            for (int i = 0; i < plate.Modifiers.Count; i++)
            {
                plate.Modifiers[i] = plate.Modifiers[i] with
                {
                    SlicingOverrides = new Dictionary<string, string>()
                };
            }
        }
    }

    /// <summary>
    /// Only modifier roles are allowed, never `Model`. The box is centred on the selected object's
    /// transformed bounds, and each side is 60% of the object's, with a minimum of 1. For bounds 20
    /// × 10 × 1 the box is 12 × 6 × 1, because 0.6 is raised to 1.
    /// </summary>
    public Guid AddModifierBox(WorkspaceMeshRole role)
    {
        if (role is WorkspaceMeshRole.Model)
        {
            throw new ArgumentOutOfRangeException(nameof(role));
        }

        // The capacity check and bounds work run before `RecordUndoState`, so a rejected call
        // leaves no undo entry.
        EnsureModifierCapacity();
        WorkspaceItem selected = GetSelected();
        ModelBounds bounds = GetTransformedBounds(selected);
        double width = Math.Max(1.0, bounds.Width * 0.6);
        double depth = Math.Max(1.0, bounds.Depth * 0.6);
        double height = Math.Max(1.0, bounds.Height * 0.6);
        double centerX = (bounds.MinX + bounds.MaxX) / 2.0;
        double centerY = (bounds.MinY + bounds.MaxY) / 2.0;
        double centerZ = (bounds.MinZ + bounds.MaxZ) / 2.0;
        var modifierBounds = new ModelBounds(
            centerX - width / 2.0,
            centerY - depth / 2.0,
            centerZ - height / 2.0,
            centerX + width / 2.0,
            centerY + depth / 2.0,
            centerZ + height / 2.0);

        // A new parameter modifier starts with a `wall_line_count` of "4"; enforcers and blockers
        // start with no overrides.
        IReadOnlyDictionary<string, string> initialOverrides = role is WorkspaceMeshRole.ParameterModifier
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["wall_line_count"] = "4"
            }
            : new Dictionary<string, string>(StringComparer.Ordinal);
        RecordUndoState();
        // The display name is chosen from the role, and the modifier's parent is the selected
        // item's id.
        var modifier = new WorkspaceModifier(
            Guid.NewGuid(),
            selected.Id,
            role switch
            {
                WorkspaceMeshRole.ParameterModifier => "Parameter Modifier",
                WorkspaceMeshRole.SupportEnforcer => "Support Enforcer",
                WorkspaceMeshRole.SupportBlocker => "Support Blocker",
                _ => "Modifier"
            },
            role,
            modifierBounds,
            initialOverrides);
        ActivePlate.Modifiers.Add(modifier);
        return modifier.Id;
    }

    /// <summary>
    /// Creates a flattened slab modifier spanning the full horizontal footprint
    /// of the active object.
    /// </summary>
    public Guid AddHeightRangeModifier(double startHeight, double endHeight)
    {
        // Capacity and height-range validation both happen before undo is recorded, so invalid
        // heights leave history unchanged.
        EnsureModifierCapacity();
        WorkspaceItem selected = GetSelected();
        ModelBounds modifierBounds = CreateHeightRangeBounds(
            GetTransformedBounds(selected),
            startHeight,
            endHeight);
        RecordUndoState();
        var modifier = new WorkspaceModifier(
            Guid.NewGuid(),
            selected.Id,
            CreateHeightRangeName(startHeight, endHeight),
            WorkspaceMeshRole.ParameterModifier,
            modifierBounds,
            new Dictionary<string, string>(StringComparer.Ordinal));
        ActivePlate.Modifiers.Add(modifier);
        return modifier.Id;
    }

    /// <summary>
    /// Rewrites the bounds of one project-owned height-range modifier. The
    /// parent object is the workspace selection rather than arbitrary serialized
    /// identity, so stale records cannot be redirected to another model.
    /// </summary>
    public void UpdateHeightRangeModifier(Guid modifierId, double startHeight, double endHeight)
    {
        // This lookup throws if the id is not on the active plate or if the modifier is not a
        // parameter modifier.
        int index = FindEditableParameterModifierIndex(modifierId);
        WorkspaceItem selected = GetSelected();
        WorkspaceModifier current = ActivePlate.Modifiers[index];
        // Rejects a modifier whose parent is not the current selection.
        if (current.ParentObjectId != selected.Id)
        {
            throw new InvalidOperationException("只能编辑当前单选对象所属的参数修改器。");
        }

        // The bounds are rebuilt from the object's current transformed bounds, so an update also
        // follows any movement of the object since the modifier was created.
        ModelBounds replacement = CreateHeightRangeBounds(
            GetTransformedBounds(selected),
            startHeight,
            endHeight);
        string replacementName = CreateHeightRangeName(startHeight, endHeight);
        // When both the bounds and the formatted name already match, the call returns without
        // adding an undo entry.
        if (current.Bounds == replacement && string.Equals(current.Name, replacementName, StringComparison.Ordinal))
        {
            return;
        }

        RecordUndoState();
        ActivePlate.Modifiers[index] = current with
        {
            Name = replacementName,
            Bounds = replacement
        };
    }

    /// <summary>
    /// Same flow as the selected-item override setter, but it works on a parameter modifier of the
    /// active plate and records undo itself.
    /// </summary>
    public void SetModifierSlicingOverride(Guid modifierId, string key, string value)
    {
        ValidateSlicingOverride(key, value);
        int index = FindEditableParameterModifierIndex(modifierId);
        WorkspaceModifier modifier = ActivePlate.Modifiers[index];
        if (modifier.SlicingOverrides.TryGetValue(key, out string? current) &&
            string.Equals(current, value, StringComparison.Ordinal))
        {
            return;
        }

        RecordUndoState();
        SortedDictionary<string, string> copy = CopySortedOverrides(modifier.SlicingOverrides);
        copy[key] = value;
        ActivePlate.Modifiers[index] = modifier with { SlicingOverrides = copy };
    }

    /// <summary>
    /// An absent key returns false without recording undo.
    /// </summary>
    public bool RemoveModifierSlicingOverride(Guid modifierId, string key)
    {
        int index = FindEditableParameterModifierIndex(modifierId);
        WorkspaceModifier modifier = ActivePlate.Modifiers[index];
        if (!modifier.SlicingOverrides.ContainsKey(key))
        {
            return false;
        }

        RecordUndoState();
        SortedDictionary<string, string> copy = CopySortedOverrides(modifier.SlicingOverrides);
        copy.Remove(key);
        ActivePlate.Modifiers[index] = modifier with { SlicingOverrides = copy };
        return true;
    }

    /// <summary>
    /// Does nothing when there are no overrides; otherwise it records undo and installs an empty
    /// ordinal dictionary.
    /// </summary>
    public void ClearModifierSlicingOverrides(Guid modifierId)
    {
        int index = FindEditableParameterModifierIndex(modifierId);
        WorkspaceModifier modifier = ActivePlate.Modifiers[index];
        if (modifier.SlicingOverrides.Count == 0)
        {
            return;
        }

        RecordUndoState();
        ActivePlate.Modifiers[index] = modifier with
        {
            SlicingOverrides = new Dictionary<string, string>(StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Unlike the override edits, this removes a modifier of any role; an unknown id returns false
    /// with no undo entry.
    /// </summary>
    public bool DeleteModifier(Guid modifierId)
    {
        int index = ActivePlate.Modifiers.FindIndex(modifier => modifier.Id == modifierId);
        if (index < 0)
        {
            return false;
        }

        RecordUndoState();
        ActivePlate.Modifiers.RemoveAt(index);
        return true;
    }

    /// <summary>
    /// An empty list returns early, so no undo entry is recorded.
    /// </summary>
    public void ClearModifiers()
    {
        if (ActivePlate.Modifiers.Count == 0)
        {
            return;
        }

        RecordUndoState();
        ActivePlate.Modifiers.Clear();
    }

    /// <summary>
    /// Caps each plate at 256 modifiers. The check runs before each add, so the two add methods
    /// never push the count past 256.
    /// </summary>
    private void EnsureModifierCapacity()
    {
        if (ActivePlate.Modifiers.Count >= 256)
        {
            throw new InvalidOperationException(
                "当前 Plate 的修改器数量已达到 256 个上限。");
        }
    }

    /// <summary>
    /// Shared guard for override and height-range edits. It throws when the id is not on the active
    /// plate, and when the modifier is an enforcer or blocker, which take no slicing overrides.
    /// </summary>
    private int FindEditableParameterModifierIndex(Guid modifierId)
    {
        int index = ActivePlate.Modifiers.FindIndex(modifier => modifier.Id == modifierId);
        if (index < 0)
        {
            throw new InvalidOperationException("指定参数修改器不在当前 Plate。");
        }

        if (ActivePlate.Modifiers[index].Role != WorkspaceMeshRole.ParameterModifier)
        {
            throw new InvalidOperationException("支撑增强体或屏蔽体不接受切片参数覆盖。");
        }

        return index;
    }

    /// <summary>
    /// Heights are measured from the object's MinZ, and the slab covers the object's full X and Y
    /// extent. With MinZ 5 and height 20, a range of 2 to 8 gives Z 7 to 13. The rule is 0 ≤ start
    /// &lt; end ≤ height, with 1e-6 of slack at the top so a range that ends exactly at the top
    /// survives rounding. Any failure is reported against `endHeight`.
    /// </summary>
    private static ModelBounds CreateHeightRangeBounds(
        ModelBounds objectBounds,
        double startHeight,
        double endHeight)
    {
        if (!double.IsFinite(startHeight) ||
            !double.IsFinite(endHeight) ||
            startHeight < 0 ||
            endHeight <= startHeight ||
            endHeight > objectBounds.Height + 0.000001)
        {
            throw new ArgumentOutOfRangeException(
                nameof(endHeight),
                $"高度范围必须满足 0 ≤ 起点 < 终点 ≤ 当前对象高度 {objectBounds.Height:0.###} mm。");
        }

        return new ModelBounds(
            objectBounds.MinX,
            objectBounds.MinY,
            objectBounds.MinZ + startHeight,
            objectBounds.MaxX,
            objectBounds.MaxY,
            objectBounds.MinZ + endHeight);
    }

    /// <summary>
    /// Formats with at most two decimals under the invariant culture, so 2.5 and 10 give "Height
    /// Range 2.5–10 mm". Update compares this exact string to decide whether anything changed.
    /// </summary>
    private static string CreateHeightRangeName(double startHeight, double endHeight)
    {
        return "Height Range "
            + startHeight.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
            + "–"
            + endHeight.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
            + " mm";
    }

    /// <summary>
    /// Non-finite input throws. Otherwise X and Y are clamped into the object's transformed
    /// footprint and Z is set to its top, so x = 60 against X bounds 0..50 gives 50. Undo is
    /// recorded before `SetSeamAnchorCore` runs.
    /// </summary>
    public WorkspaceSeamAnchor SetSelectedSeamAnchor(double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y))
        {
            throw new ArgumentOutOfRangeException(nameof(x));
        }

        WorkspaceItem item = GetSelected();
        ModelBounds bounds = GetTransformedBounds(item);
        double clampedX = Math.Clamp(x, bounds.MinX, bounds.MaxX);
        double clampedY = Math.Clamp(y, bounds.MinY, bounds.MaxY);
        RecordUndoState();
        return SetSeamAnchorCore(item, new WorkspacePoint3(clampedX, clampedY, bounds.MaxZ));
    }

    public bool AddSurfaceMarkInteractive(
        WorkspaceSurfaceMarkKind kind,
        WorkspacePoint3 position,
        double radius,
        int extruderIndex = 0)
    {
        // Needs an open interactive edit; the mark becomes part of that gesture's single undo
        // entry.
        EnsureInteractiveEdit();
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }
        // Material marks need an extruder from 1 to 15, and every other kind must use 0. Both
        // checks throw the same message.
        if (kind == WorkspaceSurfaceMarkKind.MaterialExtruder && extruderIndex is < 1 or > 15)
        {
            throw new ArgumentOutOfRangeException(
                nameof(extruderIndex),
                "材料涂刷喷头索引必须位于 1–15；支撑标记固定使用 0。");
        }
        if (kind != WorkspaceSurfaceMarkKind.MaterialExtruder && extruderIndex != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(extruderIndex),
                "材料涂刷喷头索引必须位于 1–15；支撑标记固定使用 0。");
        }

        ValidateSurfacePoint(position, radius);
        WorkspaceItem selected = GetSelected();
        ModelBounds bounds = GetTransformedBounds(selected);
        // A point more than 0.25 outside the object's transformed bounds on any axis is ignored,
        // and the method returns false instead of throwing.
        if (position.X < bounds.MinX - 0.25 || position.X > bounds.MaxX + 0.25 ||
            position.Y < bounds.MinY - 0.25 || position.Y > bounds.MaxY + 0.25 ||
            position.Z < bounds.MinZ - 0.25 || position.Z > bounds.MaxZ + 0.25)
        {
            return false;
        }

        // Only for material marks: this object's material marks within 0.55 × the larger of the
        // two radii are collected to be replaced, whatever their extruder.
        WorkspaceSurfaceMark[] coveredMaterialMarks = kind == WorkspaceSurfaceMarkKind.MaterialExtruder
            ? [.. ActivePlate.SurfaceMarks.Where(mark =>
                mark.ParentObjectId == selected.Id &&
                mark.Kind == WorkspaceSurfaceMarkKind.MaterialExtruder &&
                Distance(mark.Position, position) < Math.Max(radius, mark.Radius) * 0.55)]
            : [];
        // The marks about to be replaced count as freed slots, so a replacing stroke can still
        // succeed on a full plate.
        if (ActivePlate.SurfaceMarks.Count - coveredMaterialMarks.Length >= MaximumSurfaceMarksPerPlate)
        {
            return false;
        }

        // A mark of the same kind and extruder closer than 0.55 × the larger radius rejects the
        // new mark. With radius 2 and an existing radius-2 mark 1 unit away, 1 < 1.1, so the call
        // returns false. A different extruder at that spot is replaced instead.
        double minimumDistance = radius * 0.55;
        if (ActivePlate.SurfaceMarks.Any(mark =>
            mark.ParentObjectId == selected.Id &&
            mark.Kind == kind &&
            mark.ExtruderIndex == extruderIndex &&
            Distance(mark.Position, position) < Math.Max(minimumDistance, mark.Radius * 0.55)))
        {
            return false;
        }

        // Removal happens only after both rejection checks pass, so a rejected call leaves the
        // list unchanged.
        foreach (WorkspaceSurfaceMark covered in coveredMaterialMarks)
        {
            ActivePlate.SurfaceMarks.Remove(covered);
        }
        ActivePlate.SurfaceMarks.Add(new WorkspaceSurfaceMark(
            Guid.NewGuid(),
            selected.Id,
            kind,
            position,
            radius,
            extruderIndex));
        return true;
    }

    /// <summary>
    /// Returns the number of paint records added or replaced. Material paint is sent by selection
    /// mode: height range goes to band painting, brush and sphere go to subdivided cells, and the
    /// other modes paint whole triangles. The remaining code handles the non-material kinds, one
    /// record per triangle.
    /// </summary>
    public int AddFacePaintInteractive(
        WorkspaceFacePaintKind kind,
        int triangleIndex,
        WorkspacePoint3 position,
        double radius,
        int extruderIndex = 0,
        WorkspaceFaceSelectionMode selectionMode = WorkspaceFaceSelectionMode.Brush,
        double fillAngleDegrees = 30,
        bool verticalFacesOnly = false,
        bool horizontalFacesOnly = false)
    {
        EnsureInteractiveEdit();
        ValidateFacePaintArguments(kind, triangleIndex, position, radius, extruderIndex);
        ValidateFaceSelectionArguments(selectionMode, fillAngleDegrees);
        WorkspaceItem selected = GetSelected();
        IReadOnlyList<int> selectedTriangleList = SelectFaceTriangles(
            selected,
            triangleIndex,
            position,
            radius,
            selectionMode,
            fillAngleDegrees,
            verticalFacesOnly,
            horizontalFacesOnly);
        // An empty triangle selection returns 0 before any branch changes state.
        if (selectedTriangleList.Count == 0)
        {
            return 0;
        }

        if (kind == WorkspaceFacePaintKind.MaterialExtruder &&
            selectionMode == WorkspaceFaceSelectionMode.HeightRange)
        {
            return PaintHeightBand(
                selected,
                selectedTriangleList,
                position.Z,
                radius,
                extruderIndex);
        }

        if (kind == WorkspaceFacePaintKind.MaterialExtruder &&
            (selectionMode is WorkspaceFaceSelectionMode.Brush or WorkspaceFaceSelectionMode.Sphere))
        {
            return PaintSubdividedMaterialCells(
                selected,
                selectedTriangleList,
                position,
                radius,
                extruderIndex);
        }

        if (kind == WorkspaceFacePaintKind.MaterialExtruder)
        {
            // Each whole triangle is passed as a cell with an empty control fingerprint and no
            // height band.
            IEnumerable<(int CellTriangleIndex, string ControlFingerprint, WorkspacePaintHeightBand? HeightBand)> sourceCells =
                selectedTriangleList.Select(index => (index, "", (WorkspacePaintHeightBand?)null));
            return ApplyMaterialCells(
                selected,
                sourceCells,
                extruderIndex);
        }

        HashSet<int> selectedTriangles = [.. selectedTriangleList];
        // Paints on this object and the selected triangles that share a channel with the new kind,
        // according to `IsSameFacePaintChannel`.
        WorkspaceFacePaint[] covered = ActivePlate.FacePaints
            .Where(paint => paint.ParentObjectId == selected.Id &&
                            selectedTriangles.Contains(paint.TriangleIndex) &&
                            IsSameFacePaintChannel(paint.Kind, kind))
            .ToArray();
        // Of those, the ones that already match kind and extruder exactly; they are kept and not
        // counted as changes.
        int coveredSelection = covered.Count(paint => paint.Kind == kind &&
                                                     paint.ExtruderIndex == extruderIndex);
        int added = selectedTriangleList.Count - coveredSelection;
        // Projects the final count as the current count, minus the differing paints to be removed,
        // plus the additions. With 100 paints, 5 covered of which 2 match, and 8 selected
        // triangles, the result is 100 - 3 + 6 = 103. Over the limit, nothing is changed and 0 is
        // returned.
        if (ActivePlate.FacePaints.Count - covered.Length + coveredSelection + added > MaximumFacePaintsPerPlate)
        {
            return 0;
        }

        // Removes only covered paints that differ in kind or extruder, so exact matches keep their
        // ids.
        foreach (WorkspaceFacePaint paint in covered.Where(paint =>
            paint.Kind != kind || paint.ExtruderIndex != extruderIndex))
        {
            ActivePlate.FacePaints.Remove(paint);
        }

        // The set is built after the removal, so it holds only exact matches; those triangles are
        // skipped when adding.
        HashSet<int> existing = [
            .. ActivePlate.FacePaints
                .Where(paint => paint.ParentObjectId == selected.Id &&
                                paint.Kind == kind &&
                                paint.ExtruderIndex == extruderIndex &&
                                selectedTriangles.Contains(paint.TriangleIndex))
                .Select(paint => paint.TriangleIndex)
        ];
        foreach (int index in selectedTriangleList.Where(value => !existing.Contains(value)))
        {
            ActivePlate.FacePaints.Add(new WorkspaceFacePaint(
                Guid.NewGuid(),
                selected.Id,
                kind,
                index,
                extruderIndex));
        }

        // Counts additions plus replaced paints: in the example above, 6 + 3 = 9.
        return added + covered.Length - coveredSelection;
    }

    /// <summary>
    /// An exact whole-triangle lookup by object, triangle, kind and extruder, with no subdivision.
    /// </summary>
    public bool IsSelectedFacePainted(
        WorkspaceFacePaintKind kind,
        int triangleIndex,
        int extruderIndex = 0)
    {
        WorkspaceItem selected = GetSelected();
        return ActivePlate.FacePaints.Any(paint => paint.ParentObjectId == selected.Id &&
                                                   paint.TriangleIndex == triangleIndex &&
                                                   paint.Kind == kind &&
                                                   paint.ExtruderIndex == extruderIndex);
    }

    /// <summary>
    /// Answers whether the sub-triangle cell nearest the hit point carries the given extruder. An
    /// out-of-range triangle index returns false.
    /// </summary>
    public bool IsSelectedMaterialCellPainted(
        int triangleIndex,
        WorkspacePoint3 position,
        double radius,
        int extruderIndex)
    {
        WorkspaceItem selected = GetSelected();
        FaceTopology topology = GetFaceTopology(selected.Mesh, CancellationToken.None);
        if (triangleIndex < 0 || triangleIndex >= topology.First.Length)
        {
            return false;
        }
        // The mesh vertices are moved into world space so they match the world-space hit position.
        CadVector3 worldFirst = TransformPosition(selected, ToCadVector(topology.First[triangleIndex]));
        CadVector3 worldSecond = TransformPosition(selected, ToCadVector(topology.Second[triangleIndex]));
        CadVector3 worldThird = TransformPosition(selected, ToCadVector(topology.Third[triangleIndex]));
        var first = new WorkspacePoint3(worldFirst.X, worldFirst.Y, worldFirst.Z);
        var second = new WorkspacePoint3(worldSecond.X, worldSecond.Y, worldSecond.Z);
        var third = new WorkspacePoint3(worldThird.X, worldThird.Y, worldThird.Z);
        WorkspaceFacePaint[] sourcePaints = ActivePlate.FacePaints
            .Where(paint => paint.ParentObjectId == selected.Id &&
                            paint.Kind == WorkspaceFacePaintKind.MaterialExtruder &&
                            paint.TriangleIndex == triangleIndex)
            .ToArray();
        int sourceStoredDepth = WorkspaceFacePaintTessellator.ResolveDepth(sourcePaints);
        int brushDepth = ResolveMaterialBrushSubdivisionDepth(first, second, third, radius);
        // Takes the deeper of the brush's depth and the depth already stored, so the cells checked
        // are at least as fine as the existing paint.
        int depth = Math.Max(brushDepth, sourceStoredDepth);
        Vector3 hit = new((float)position.X, (float)position.Y, (float)position.Z);
        // Picks the leaf cell with the smallest squared distance to the hit point.
        WorkspaceFacePaintTriangle nearestCell = WorkspaceFacePaintTessellator
            .EnumerateLeaves(first, second, third, depth, sourcePaints)
            .MinBy(candidate => DistanceSquaredToTriangle(
                hit,
                ToVector3(candidate.First),
                ToVector3(candidate.Second),
                ToVector3(candidate.Third)));
        // An unpainted leaf counts as extruder 0, so asking about 0 returns true on bare surface.
        return (nearestCell.Paint?.ExtruderIndex ?? 0) == extruderIndex;
    }

    /// <summary>
    /// For material brush, sphere and height-range modes, erasing means painting extruder 0 over
    /// the affected cells, and the result is true when any cell changed. For other kinds or modes,
    /// it removes whole-triangle records matching the kind and extruder exactly.
    /// </summary>
    public bool EraseFacePaintKindInteractive(
        WorkspaceFacePaintKind kind,
        int triangleIndex,
        WorkspacePoint3 position,
        double radius,
        int extruderIndex = 0,
        WorkspaceFaceSelectionMode selectionMode = WorkspaceFaceSelectionMode.Brush,
        double fillAngleDegrees = 30,
        bool verticalFacesOnly = false,
        bool horizontalFacesOnly = false)
    {
        EnsureInteractiveEdit();
        ValidateFacePaintArguments(kind, triangleIndex, position, radius, extruderIndex);
        ValidateFaceSelectionArguments(selectionMode, fillAngleDegrees);
        WorkspaceItem selected = GetSelected();
        IReadOnlyList<int> selectedTriangleList = SelectFaceTriangles(
            selected,
            triangleIndex,
            position,
            radius,
            selectionMode,
            fillAngleDegrees,
            verticalFacesOnly,
            horizontalFacesOnly);
        // The `is` pattern groups Brush and Sphere together, so the kind check applies to both
        // modes.
        if (kind == WorkspaceFacePaintKind.MaterialExtruder &&
            selectionMode is WorkspaceFaceSelectionMode.Brush or WorkspaceFaceSelectionMode.Sphere)
        {
            return PaintSubdividedMaterialCells(
                selected,
                selectedTriangleList,
                position,
                radius,
                0) > 0;
        }
        if (kind == WorkspaceFacePaintKind.MaterialExtruder &&
            selectionMode == WorkspaceFaceSelectionMode.HeightRange)
        {
            return PaintHeightBand(selected, selectedTriangleList, position.Z, radius, 0) > 0;
        }
        HashSet<int> triangleIndexes = [.. selectedTriangleList];
        return ActivePlate.FacePaints.RemoveAll(paint => paint.ParentObjectId == selected.Id &&
                                                         paint.Kind == kind &&
                                                         paint.ExtruderIndex == extruderIndex &&
                                                         triangleIndexes.Contains(paint.TriangleIndex)) > 0;
    }

    public bool EraseMaterialFacePaintInteractive(
        int triangleIndex,
        WorkspacePoint3 position,
        double radius,
        WorkspaceFaceSelectionMode selectionMode = WorkspaceFaceSelectionMode.Brush,
        double fillAngleDegrees = 30,
        bool verticalFacesOnly = false,
        bool horizontalFacesOnly = false)
    {
        EnsureInteractiveEdit();
        // The caller's paint extruder index is not the erase operation's identity.  Every
        // selected mode removes material paint on all extruders; filter only the material
        // kind so a valid Support Enforcer/Blocker on the same face is preserved.
        ValidateFacePaintArguments(
            WorkspaceFacePaintKind.MaterialExtruder,
            triangleIndex,
            position,
            radius,
            1);
        ValidateFaceSelectionArguments(selectionMode, fillAngleDegrees);
        WorkspaceItem selected = GetSelected();
        IReadOnlyList<int> selectedTriangleList = SelectFaceTriangles(
            selected,
            triangleIndex,
            position,
            radius,
            selectionMode,
            fillAngleDegrees,
            verticalFacesOnly,
            horizontalFacesOnly);
        // Brush and sphere erase subdivided cells by painting them with extruder 0.
        if (selectionMode is WorkspaceFaceSelectionMode.Brush or WorkspaceFaceSelectionMode.Sphere)
        {
            return PaintSubdividedMaterialCells(
                selected,
                selectedTriangleList,
                position,
                radius,
                0) > 0;
        }
        // Height-range erase clears the band around the hit Z through the same band painter, again
        // with extruder 0.
        if (selectionMode == WorkspaceFaceSelectionMode.HeightRange)
        {
            return PaintHeightBand(selected, selectedTriangleList, position.Z, radius, 0) > 0;
        }
        // Other modes drop whole-triangle material records on these triangles for every extruder,
        // and leave support paints untouched.
        HashSet<int> triangleIndexes = [.. selectedTriangleList];
        return ActivePlate.FacePaints.RemoveAll(paint => paint.ParentObjectId == selected.Id &&
                                                         paint.Kind == WorkspaceFacePaintKind.MaterialExtruder &&
                                                         triangleIndexes.Contains(paint.TriangleIndex)) > 0;
    }
}
