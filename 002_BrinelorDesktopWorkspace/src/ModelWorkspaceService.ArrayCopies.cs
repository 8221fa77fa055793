/*
 * Builds array copies of the selected objects on the active plate, plus the geometry, bounds,
 * validation and comparison helpers that support them. CreateArrayCopies gets per-copy placement
 * from two caller-supplied delegates, one for whole items and one for single points. It checks the
 * selection, group completeness and per-plate limits before building anything. It then builds
 * every new item, modifier, seam anchor, surface mark, face paint and group in local lists, and
 * commits them only after RecordUndoState. Rotation helpers turn an item or a point about a
 * center, and the bounds helpers compute or cache the box each item occupies after its transform.
 */
using System.Globalization;
using System.Numerics;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// instanceCount includes the originals, so copyCount = instanceCount - 1 and both delegates
    /// are called with indexes 1..copyCount. For example, 3 selected objects with instanceCount 4
    /// give 3 copy sets and 9 new items.
    /// </summary>
    private WorkspaceArrayResult CreateArrayCopies(
        WorkspaceArrayKind kind,
        int instanceCount,
        Func<int, WorkspaceItem, ModelTransformState> transformItem,
        Func<int, WorkspacePoint3, WorkspacePoint3> transformPoint)
    {
        // Sources keep the order of _items, not the order of selection, so copies are appended in
        // that order.
        var sources = _items.Where(item => _selectedObjectIds.Contains(item.Id)).ToArray();
        if (sources.Length == 0)
        {
            throw new InvalidOperationException("阵列至少需要选中一个源对象。");
        }

        // A group counts as selected if any member is selected. Partial groups are rejected
        // because the group copy below maps every member id through idMap, which only holds source
        // ids.
        var selectedGroups = ActivePlate.Groups.Where(group => group.MemberObjectIds.Any(_selectedObjectIds.Contains)).ToArray();
        if (selectedGroups.Any(group => group.MemberObjectIds.Any(id => !_selectedObjectIds.Contains(id))))
        {
            throw new InvalidOperationException("必须完整选中逻辑组的全部成员才能创建阵列。");
        }

        var copyCount = instanceCount - 1;
        // Arithmetic is done in long and checked. The project-wide total (all plates, not just the
        // active one) may reach exactly 256; for example, 250 existing objects plus 3 sources × 2
        // copy sets = 256 passes, while one more copy set fails.
        var createdItemCount = checked((long)sources.Length * copyCount);
        var totalAfterCopy = checked(_plates.Sum(plate => plate.Items.Count) + createdItemCount);
        if (totalAfterCopy > 256)
        {
            throw new InvalidOperationException(
                $"阵列将使项目达到 {totalAfterCopy} 个对象，超过 {256} 个上限。");
        }

        var sourceIds = sources.Select(item => item.Id).ToHashSet();
        // Features attached to any source are gathered once here and filtered per source inside
        // the loop.
        var sourceModifiers = ActivePlate.Modifiers.Where(modifier => sourceIds.Contains(modifier.ParentObjectId)).ToArray();
        var sourceSeams = ActivePlate.SeamAnchors.Where(anchor => sourceIds.Contains(anchor.ParentObjectId)).ToArray();
        var sourceMarks = ActivePlate.SurfaceMarks.Where(mark => sourceIds.Contains(mark.ParentObjectId)).ToArray();
        var sourcePaints = ActivePlate.FacePaints.Where(paint => sourceIds.Contains(paint.ParentObjectId)).ToArray();

        // All limit checks run before any list is changed, so a throw leaves the workspace exactly
        // as it was.
        EnsureArrayFeatureCapacity(ActivePlate.Modifiers.Count, sourceModifiers.Length, copyCount, 256, "修改器");
        EnsureArrayFeatureCapacity(ActivePlate.SeamAnchors.Count, sourceSeams.Length, copyCount, 256, "接缝锚点");
        EnsureArrayFeatureCapacity(ActivePlate.SurfaceMarks.Count, sourceMarks.Length, copyCount, MaximumSurfaceMarksPerPlate, "表面标记");
        EnsureArrayFeatureCapacity(ActivePlate.FacePaints.Count, sourcePaints.Length, copyCount, MaximumFacePaintsPerPlate, "逐面标签");

        // The earlier limit check bounds createdItemCount, so the checked int cast fits.
        var newItems = new List<WorkspaceItem>(checked((int)createdItemCount));
        var newModifiers = new List<WorkspaceModifier>(sourceModifiers.Length * copyCount);
        var newSeams = new List<WorkspaceSeamAnchor>(sourceSeams.Length * copyCount);
        var newMarks = new List<WorkspaceSurfaceMark>(sourceMarks.Length * copyCount);
        var newPaints = new List<WorkspaceFacePaint>(sourcePaints.Length * copyCount);
        var newGroups = new List<WorkspaceObjectGroup>(selectedGroups.Length * copyCount);

        for (var instanceIndex = 1; instanceIndex <= copyCount; instanceIndex++)
        {
            // A fresh id map per copy set gives every copy new Guids. The group copies of the same
            // set reuse this map, so their members point at that set's objects.
            var idMap = sources.ToDictionary(static item => item.Id, _ => Guid.NewGuid());
            foreach (var source in sources)
            {
                var newId = idMap[source.Id];
                // The z_seam keys written below go into this collection, which becomes the new
                // item's SlicingOverrides.
                var overrides = CopySortedOverrides(source.SlicingOverrides);
                foreach (var anchor in sourceSeams.Where(anchor => anchor.ParentObjectId == source.Id))
                {
                    var anchorPosition = transformPoint(instanceIndex, new WorkspacePoint3(anchor.X, anchor.Y, anchor.Z));
                    newSeams.Add(anchor with
                    {
                        Id = Guid.NewGuid(),
                        ParentObjectId = newId,
                        X = anchorPosition.X,
                        Y = anchorPosition.Y,
                        Z = anchorPosition.Z
                    });
                    // Positions are stored with the round-trip "R" format and the invariant
                    // culture. If a source has several anchors, the last anchor's position is the
                    // one left in the overrides.
                    overrides["z_seam_x"] = anchorPosition.X.ToString("R", CultureInfo.InvariantCulture);
                    overrides["z_seam_y"] = anchorPosition.Y.ToString("R", CultureInfo.InvariantCulture);
                }

                // The copied cache is cleared because it describes the source's placement; exact
                // bounds for the new transform are computed when the item is added.
                var newItem = source with
                {
                    Id = newId,
                    Name = $"{source.Name} Array {instanceIndex}",
                    Transform = NormalizeTransform(transformItem(instanceIndex, source)),
                    SlicingOverrides = overrides,
                    TransformedBoundsCache = null
                };
                newItems.Add(WithExactTransformedBounds(newItem));

                foreach (var modifier in sourceModifiers.Where(modifier => modifier.ParentObjectId == source.Id))
                {
                    newModifiers.Add(modifier with
                    {
                        Id = Guid.NewGuid(),
                        ParentObjectId = newId,
                        Name = $"{modifier.Name} Array {instanceIndex}",
                        Bounds = TransformArrayBounds(modifier.Bounds, point => transformPoint(instanceIndex, point))
                    });
                }

                foreach (var mark in sourceMarks.Where(mark => mark.ParentObjectId == source.Id))
                {
                    newMarks.Add(mark with
                    {
                        Id = Guid.NewGuid(),
                        ParentObjectId = newId,
                        Position = transformPoint(instanceIndex, mark.Position)
                    });
                }

                // Face paints only change owner; they carry no position to transform.
                foreach (var paint in sourcePaints.Where(paint => paint.ParentObjectId == source.Id))
                {
                    newPaints.Add(paint with
                    {
                        Id = Guid.NewGuid(),
                        ParentObjectId = newId
                    });
                }
            }

            foreach (var group in selectedGroups)
            {
                newGroups.Add(new WorkspaceObjectGroup(
                    Guid.NewGuid(),
                    $"{group.Name} Array {instanceIndex}",
                    group.MemberObjectIds.Select(id => idMap[id]).ToArray()));
            }
        }

        // The undo snapshot is taken after all copies are built but before the first mutation, so
        // undo returns to the pre-array state.
        RecordUndoState();
        _items.AddRange(newItems);
        ActivePlate.Modifiers.AddRange(newModifiers);
        ActivePlate.SeamAnchors.AddRange(newSeams);
        ActivePlate.SurfaceMarks.AddRange(newMarks);
        ActivePlate.FacePaints.AddRange(newPaints);
        ActivePlate.Groups.AddRange(newGroups);
        var createdObjectIds = newItems.Select(item => item.Id).ToArray();
        // New ids are added to the existing selection, so the sources remain selected alongside
        // their copies.
        _selectedObjectIds.UnionWith(createdObjectIds);

        return new WorkspaceArrayResult(kind, sources.Length, instanceCount, createdObjectIds);
    }

    /// <summary>
    /// The pivot is the bottom center of SourceBounds (XY midpoint, MinZ), and Position is the
    /// offset of that pivot. The world pivot is rotated about center, then the local pivot is
    /// subtracted again. Example: pivot (0,0,0), position (10,0,0), center at origin, 90° about Z
    /// gives position (0,10,0). The math runs in float, so results carry single precision.
    /// </summary>
    private static ModelTransformState RotateArrayItem(
        WorkspaceItem item,
        WorkspacePoint3 center,
        Matrix4x4 rotation)
    {
        var localCenter = new Vector3(
            (float)((item.SourceBounds.MinX + item.SourceBounds.MaxX) / 2d),
            (float)((item.SourceBounds.MinY + item.SourceBounds.MaxY) / 2d),
            (float)item.SourceBounds.MinZ);
        var currentPosition = localCenter + new Vector3(
            (float)item.Transform.PositionX,
            (float)item.Transform.PositionY,
            (float)item.Transform.PositionZ);
        var centerVector = new Vector3((float)center.X, (float)center.Y, (float)center.Z);
        var rotatedPosition = centerVector + Vector3.Transform(currentPosition - centerVector, rotation);
        // With System.Numerics row vectors, this product applies the item's own rotation first and
        // the array rotation second; the combined matrix is then split back into X/Y/Z angles.
        var (rotationX, rotationY, rotationZ) = ExtractXyzRotation(CreateRotationMatrix(item.Transform) * rotation);
        return item.Transform with
        {
            PositionX = rotatedPosition.X - localCenter.X,
            PositionY = rotatedPosition.Y - localCenter.Y,
            PositionZ = rotatedPosition.Z - localCenter.Z,
            RotationX = rotationX,
            RotationY = rotationY,
            RotationZ = rotationZ
        };
    }

    /// <summary>
    /// Rotates a single point about center; this is the same float math used for the item pivot
    /// above.
    /// </summary>
    private static WorkspacePoint3 RotateArrayPoint(WorkspacePoint3 point, WorkspacePoint3 center, Matrix4x4 rotation)
    {
        var centerVector = new Vector3((float)center.X, (float)center.Y, (float)center.Z);
        var rotated = centerVector + Vector3.Transform(new Vector3((float)point.X, (float)point.Y, (float)point.Z) - centerVector, rotation);
        return new WorkspacePoint3(rotated.X, rotated.Y, rotated.Z);
    }

    /// <summary>
    /// Degrees are converted with ToRadians; any axis value other than X, Y or Z throws.
    /// </summary>
    private static Matrix4x4 CreateAxisRotation(TransformAxis axis, double degrees)
    {
        var radians = ToRadians(degrees);
        return axis switch
        {
            TransformAxis.X => Matrix4x4.CreateRotationX(radians),
            TransformAxis.Y => Matrix4x4.CreateRotationY(radians),
            TransformAxis.Z => Matrix4x4.CreateRotationZ(radians),
            _ => throw new ArgumentOutOfRangeException(nameof(axis))
        };
    }

    /// <summary>
    /// Maps all eight corners and takes their min and max. A unit square centered on the origin
    /// turned 45° about Z yields a half-width of about 0.707 instead of 0.5.
    /// </summary>
    private static ModelBounds TransformArrayBounds(ModelBounds bounds, Func<WorkspacePoint3, WorkspacePoint3> transform)
    {
        var corners = new[]
        {
            transform(new WorkspacePoint3(bounds.MinX, bounds.MinY, bounds.MinZ)),
            transform(new WorkspacePoint3(bounds.MaxX, bounds.MinY, bounds.MinZ)),
            transform(new WorkspacePoint3(bounds.MinX, bounds.MaxY, bounds.MinZ)),
            transform(new WorkspacePoint3(bounds.MaxX, bounds.MaxY, bounds.MinZ)),
            transform(new WorkspacePoint3(bounds.MinX, bounds.MinY, bounds.MaxZ)),
            transform(new WorkspacePoint3(bounds.MaxX, bounds.MinY, bounds.MaxZ)),
            transform(new WorkspacePoint3(bounds.MinX, bounds.MaxY, bounds.MaxZ)),
            transform(new WorkspacePoint3(bounds.MaxX, bounds.MaxY, bounds.MaxZ))
        };
        return new ModelBounds(
            corners.Min(point => point.X),
            corners.Min(point => point.Y),
            corners.Min(point => point.Z),
            corners.Max(point => point.X),
            corners.Max(point => point.Y),
            corners.Max(point => point.Z));
    }

    /// <summary>
    /// Accepts 2 to 256 inclusive; a count of 1 would produce no copies.
    /// </summary>
    private static void ValidateArrayInstanceCount(int count, string parameterName)
    {
        if (count < 2 || count > 256)
        {
            throw new ArgumentOutOfRangeException(parameterName, $"阵列实例数必须位于 2 到 {256} 之间。");
        }
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static void ValidateFiniteArrayValue(double value, string parameterName)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(parameterName, "阵列数值必须是有限数。");
        }
    }

    /// <summary>
    /// Any non-finite coordinate of the center rejects the whole point.
    /// </summary>
    private static void ValidateFiniteArrayPoint(WorkspacePoint3 point, string parameterName)
    {
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z))
        {
            throw new ArgumentOutOfRangeException(parameterName, "阵列中心必须使用有限数值。");
        }
    }

    /// <summary>
    /// Example: 250 existing anchors, 3 on the sources and 3 copy sets give 259, which exceeds 256
    /// and throws.
    /// </summary>
    private static void EnsureArrayFeatureCapacity(int existingCount, int sourceCount, int copySetCount, int maximum, string featureName)
    {
        var total = checked(existingCount + ((long)sourceCount * copySetCount));
        if (total > maximum)
        {
            throw new InvalidOperationException($"阵列会使当前 Plate 的{featureName}达到 {total} 个，超过 {maximum} 个上限。");
        }
    }

    /// <summary>
    /// Looks up the single _selectedObjectId, not the selection set, and throws if no item matches.
    /// </summary>
    private WorkspaceItem GetSelected()
    {
        return _items.FirstOrDefault(item => item.Id == _selectedObjectId) ?? throw new InvalidOperationException("当前没有选中的模型对象。");
    }

    /// <summary>
    /// Requires exactly one id in the selection set; both zero and several fail.
    /// </summary>
    private void EnsureSingleSelection(string operationName)
    {
        if (_selectedObjectIds.Count != 1)
        {
            throw new InvalidOperationException(operationName + "需要单选一个未组合对象。");
        }
    }

    /// <summary>
    /// Uses the cached box when present, otherwise falls back to the corner-based estimate.
    /// </summary>
    private static ModelBounds GetTransformedBounds(WorkspaceItem item)
    {
        return item.TransformedBoundsCache ?? GetConservativeTransformedBounds(item);
    }

    /// <summary>
    /// Cancellation is checked on entry and again inside GetBounds. With all three rotations at
    /// zero, the corner-based result is used. Otherwise every mesh vertex is moved relative to the
    /// bottom-center pivot, rotated and scaled, then shifted back and offset by Position. The
    /// vertex sequence is lazy and is enumerated only by GetBounds.
    /// </summary>
    private static ModelBounds GetExactTransformedBounds(
        WorkspaceItem item,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (item.Transform.RotationX == 0d
            && item.Transform.RotationY == 0d
            && item.Transform.RotationZ == 0d)
        {
            return GetConservativeTransformedBounds(item);
        }

        var pivot = new CadVector3(
            (item.SourceBounds.MinX + item.SourceBounds.MaxX) / 2,
            (item.SourceBounds.MinY + item.SourceBounds.MaxY) / 2,
            item.SourceBounds.MinZ);
        var rotationScale = CreateRotationScaleMatrix(item.Transform);
        var vertices = item.Mesh.Vertices.Select(vertex =>
        {
            var position = vertex.Position;
            Vector3 rotated = Vector3.Transform(
                new Vector3(
                    (float)(position.X - pivot.X),
                    (float)(position.Y - pivot.Y),
                    (float)(position.Z - pivot.Z)),
                rotationScale);
            return new CadVector3(
                rotated.X + pivot.X + item.Transform.PositionX,
                rotated.Y + pivot.Y + item.Transform.PositionY,
                rotated.Z + pivot.Z + item.Transform.PositionZ);
        });
        return GetBounds(vertices, cancellationToken);
    }

    /// <summary>
    /// Transforms the eight corners of SourceBounds through TransformPosition and boxes the
    /// results.
    /// </summary>
    private static ModelBounds GetConservativeTransformedBounds(WorkspaceItem item)
    {
        var bounds = item.SourceBounds;
        return GetBounds(new[]
        {
            new CadVector3(bounds.MinX, bounds.MinY, bounds.MinZ),
            new CadVector3(bounds.MaxX, bounds.MinY, bounds.MinZ),
            new CadVector3(bounds.MinX, bounds.MaxY, bounds.MinZ),
            new CadVector3(bounds.MaxX, bounds.MaxY, bounds.MinZ),
            new CadVector3(bounds.MinX, bounds.MinY, bounds.MaxZ),
            new CadVector3(bounds.MaxX, bounds.MinY, bounds.MaxZ),
            new CadVector3(bounds.MinX, bounds.MaxY, bounds.MaxZ),
            new CadVector3(bounds.MaxX, bounds.MaxY, bounds.MaxZ)
        }.Select(corner => TransformPosition(item, corner)));
    }

    /// <summary>
    /// Returns a copy of the item with its cache filled; the input record is left as is.
    /// </summary>
    private static WorkspaceItem WithExactTransformedBounds(
        WorkspaceItem item,
        CancellationToken cancellationToken = default)
    {
        return item with { TransformedBoundsCache = GetExactTransformedBounds(item, cancellationToken) };
    }

    /// <summary>
    /// Recomputes every item on every plate, whether or not it already has a cache.
    /// </summary>
    private void RefreshAllTransformedBounds()
    {
        foreach (var plate in _plates)
        {
            for (var index = 0; index < plate.Items.Count; index++)
            {
                plate.Items[index] = WithExactTransformedBounds(plate.Items[index]);
            }
        }
    }

    /// <summary>
    /// Fills the cache only for selected items in _items whose cache is still null; filled caches
    /// are left as they are.
    /// </summary>
    private void RefreshSelectedTransformedBounds()
    {
        for (var index = 0; index < _items.Count; index++)
        {
            if (_selectedObjectIds.Contains(_items[index].Id) && _items[index].TransformedBoundsCache is null)
            {
                _items[index] = WithExactTransformedBounds(_items[index]);
            }
        }
    }

    /// <summary>
    /// Uses exact floating-point equality with no tolerance.
    /// </summary>
    private static bool HasSameRotationAndScale(ModelTransformState first, ModelTransformState second)
    {
        return first.RotationX == second.RotationX
               && first.RotationY == second.RotationY
               && first.RotationZ == second.RotationZ
               && first.UniformScale == second.UniformScale
               && first.ScaleX == second.ScaleX
               && first.ScaleY == second.ScaleY
               && first.ScaleZ == second.ScaleZ;
    }

    /// <summary>
    /// Order-sensitive comparison that nulls the cache on both sides, so differing cached boxes
    /// alone never make two lists unequal.
    /// </summary>
    private static bool ItemsSemanticallyEqual(
        IReadOnlyList<WorkspaceItem> first,
        IReadOnlyList<WorkspaceItem> second)
    {
        return first.Count == second.Count
               && first.Zip(second).All(pair =>
                   pair.First with { TransformedBoundsCache = null }
                   == pair.Second with { TransformedBoundsCache = null });
    }

    /// <summary>
    /// Order-sensitive by position; names compare ordinally and member ids must match in the same
    /// order.
    /// </summary>
    private static bool GroupsSemanticallyEqual(
        IReadOnlyList<WorkspaceObjectGroup> first,
        IReadOnlyList<WorkspaceObjectGroup> second)
    {
        return first.Count == second.Count
               && first.Zip(second).All(pair =>
                   pair.First.Id == pair.Second.Id
                   && string.Equals(pair.First.Name, pair.Second.Name, StringComparison.Ordinal)
                   && pair.First.MemberObjectIds.SequenceEqual(pair.Second.MemberObjectIds));
    }

    /// <summary>
    /// Removes member ids whose items no longer exist, then drops groups left with fewer than two
    /// members. It also prunes the selection set; a stale single selection falls back to the last
    /// item's id, or null if the plate is empty.
    /// </summary>
    private static void NormalizeGroups(WorkspacePlate plate)
    {
        var existingIds = plate.Items.Select(item => item.Id).ToHashSet();
        var normalized = plate.Groups
            .Select(group => group with
            {
                MemberObjectIds = group.MemberObjectIds.Where(existingIds.Contains).ToArray()
            })
            .Where(group => group.MemberObjectIds.Count >= 2)
            .ToArray();
        plate.Groups.Clear();
        plate.Groups.AddRange(normalized);
        plate.SelectedObjectIds.RemoveWhere(id => !existingIds.Contains(id));
        if (plate.SelectedObjectId is { } selectedId && !existingIds.Contains(selectedId))
        {
            plate.SelectedObjectId = plate.Items.LastOrDefault()?.Id;
        }
    }
}
