/*
 * Moves, rotates and scales a selection of workspace items, splits a mesh into connected triangle
 * groups, and keeps undo and redo snapshots of the plates. ApplySelectionTransform compares a
 * target transform for the primary item with its baseline and picks one of three cases: a plain
 * shift of every selected item, a full replacement for a lone item, or a group rotation and scale
 * about the centre of the selection's combined bounds. Each result is written back into _items by
 * Id and passed to UpdateAttachedFeaturesForTransform. UpdateSelected calls RecordUndoState before
 * changing anything, and RecordUndoState refuses to run while an interactive edit is open.
 */
using System.Numerics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Printing;
using Brinelor.Desktop.Shared;
using IOPath = System.IO.Path;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// Needs the primary Id in baselineItems and at least one selected Id present there; otherwise
    /// it throws before touching _items. refreshExactBounds and preserveSelectionCenter only take
    /// effect in the single-item case.
    /// </summary>
    private void ApplySelectionTransform(
        IReadOnlyList<WorkspaceItem> baselineItems,
        IReadOnlySet<Guid> selectedIds,
        Guid primaryId,
        ModelTransformState targetPrimaryTransform,
        bool refreshExactBounds,
        bool preserveSelectionCenter = false)
    {
        var baseline = baselineItems.FirstOrDefault(item => item.Id == primaryId)
            ?? throw new InvalidOperationException("选择集的主选对象不存在。");
        var selected = baselineItems.Where(item => selectedIds.Contains(item.Id)).ToArray();
        if (selected.Length == 0) throw new InvalidOperationException("当前选择集为空。");

        // When rotation and scale match, only position differs, so each selected item gets the
        // primary's position delta. Example: primary X goes from 10 to 15, so every member's X
        // grows by 5.
        var sameOrientation = HasSameRotationAndScale(baseline.Transform, targetPrimaryTransform);
        var translationX = targetPrimaryTransform.PositionX - baseline.Transform.PositionX;
        var translationY = targetPrimaryTransform.PositionY - baseline.Transform.PositionY;
        var translationZ = targetPrimaryTransform.PositionZ - baseline.Transform.PositionZ;
        Dictionary<Guid, WorkspaceItem> updated;
        if (sameOrientation)
        {
            updated = selected.ToDictionary(
                item => item.Id,
                item => item with
                {
                    Transform = item.Transform with
                    {
                        PositionX = item.Transform.PositionX + translationX,
                        PositionY = item.Transform.PositionY + translationY,
                        PositionZ = item.Transform.PositionZ + translationZ
                    },
                    TransformedBoundsCache = null
                });
        }
        else if (selected.Length == 1)
        {
            // Moves the target position so the object's source-bounds centre stays where it was,
            // instead of the change pivoting about the transform origin.
            if (preserveSelectionCenter)
                targetPrimaryTransform = PreserveObjectCenter(baseline, targetPrimaryTransform);
            var transformed = baseline with { Transform = targetPrimaryTransform, TransformedBoundsCache = null };
            // Without refreshExactBounds the cache is left null, to be worked out later.
            if (refreshExactBounds) transformed = WithExactTransformedBounds(transformed);
            updated = new Dictionary<Guid, WorkspaceItem> { [primaryId] = transformed };
        }
        else
        {
            // Per-axis ratio of the new effective scale to the old one. Example: baseline 2 and
            // target 3 give a factor of 1.5.
            var scaleFactorX = targetPrimaryTransform.EffectiveScaleX / baseline.Transform.EffectiveScaleX;
            var scaleFactorY = targetPrimaryTransform.EffectiveScaleY / baseline.Transform.EffectiveScaleY;
            var scaleFactorZ = targetPrimaryTransform.EffectiveScaleZ / baseline.Transform.EffectiveScaleZ;
            // Rejects a factor outside 0.01 to 100, and any member whose uniform scale times a
            // factor would leave that range. Example: a member at uniform scale 50 with a factor
            // of 3 would reach 150, so the whole change is refused.
            if (new[] { scaleFactorX, scaleFactorY, scaleFactorZ }.Any(scale => scale is < 0.01 or > 100) ||
                selected.Any(item => item.Transform.UniformScale * scaleFactorX is < 0.01 or > 100 ||
                                     item.Transform.UniformScale * scaleFactorY is < 0.01 or > 100 ||
                                     item.Transform.UniformScale * scaleFactorZ is < 0.01 or > 100))
            {
                throw new ArgumentOutOfRangeException(nameof(targetPrimaryTransform), "组合缩放会使成员超出 1% 到 10000% 的允许范围。");
            }

            // Undoing the baseline rotation and then applying the target rotation gives the
            // rotation that carries the primary from its old orientation to its new one; the same
            // delta is applied to every member's position.
            if (!Matrix4x4.Invert(CreateRotationMatrix(baseline.Transform), out var inverseBaselineRotation))
                throw new InvalidOperationException("无法反算组合的主选旋转。");
            var deltaRotation = inverseBaselineRotation * CreateRotationMatrix(targetPrimaryTransform);
            // Factors within 1e-7 of each other count as uniform scaling. In that case only the
            // uniform scale takes the factor and the per-axis scales are kept.
            var uniformScale = Math.Abs(scaleFactorX - scaleFactorY) <= 1e-7 && Math.Abs(scaleFactorX - scaleFactorZ) <= 1e-7;
            // The pivot is the centre of the union of the members' transformed bounds. Example:
            // combined X from 0 to 10 puts the pivot at X 5.
            var combined = GetCombinedBounds(selected);
            var fixedCenter = new Vector3(
                (float)((combined.MinX + combined.MaxX) / 2),
                (float)((combined.MinY + combined.MaxY) / 2),
                (float)((combined.MinZ + combined.MaxZ) / 2));
            // After rotating about the pivot, each member is shifted by the primary's own position
            // change.
            var translation = new Vector3(
                (float)(targetPrimaryTransform.PositionX - baseline.Transform.PositionX),
                (float)(targetPrimaryTransform.PositionY - baseline.Transform.PositionY),
                (float)(targetPrimaryTransform.PositionZ - baseline.Transform.PositionZ));
            updated = selected.ToDictionary(
                item => item.Id,
                item =>
                {
                    // Positions go through float for the Vector3 rotation and come back as
                    // float-precision values.
                    var position = Vector3.Transform(new Vector3((float)item.Transform.PositionX, (float)item.Transform.PositionY, (float)item.Transform.PositionZ) - fixedCenter, deltaRotation) +
                        fixedCenter + translation;
                    var combinedScale = item.Transform.UniformScale *
                        (uniformScale ? scaleFactorX : item.Transform.ScaleX * scaleFactorX / item.Transform.EffectiveScaleX);
                    // Each member's Euler angles grow by the primary's angle change and are then
                    // wrapped by NormalizeTransform; in the non-uniform case each per-axis scale
                    // is multiplied by its own factor.
                    return item with
                    {
                        Transform = NormalizeTransform(item.Transform with
                        {
                            PositionX = position.X,
                            PositionY = position.Y,
                            PositionZ = position.Z,
                            RotationX = item.Transform.RotationX + targetPrimaryTransform.RotationX - baseline.Transform.RotationX,
                            RotationY = item.Transform.RotationY + targetPrimaryTransform.RotationY - baseline.Transform.RotationY,
                            RotationZ = item.Transform.RotationZ + targetPrimaryTransform.RotationZ - baseline.Transform.RotationZ,
                            UniformScale = uniformScale ? combinedScale : item.Transform.UniformScale,
                            ScaleX = uniformScale ? item.Transform.ScaleX : item.Transform.ScaleX * scaleFactorX,
                            ScaleY = uniformScale ? item.Transform.ScaleY : item.Transform.ScaleY * scaleFactorY,
                            ScaleZ = uniformScale ? item.Transform.ScaleZ : item.Transform.ScaleZ * scaleFactorZ
                        }),
                        TransformedBoundsCache = null
                    };
                });
        }

        // Entries are matched to the live list by Id, so a member removed since the baseline was
        // taken raises an error.
        foreach (var (id, item) in updated)
        {
            var index = _items.FindIndex(candidate => candidate.Id == id);
            if (index < 0) throw new InvalidOperationException("选择集在变换期间发生了变化。");
            var previous = _items[index];
            _items[index] = item;
            UpdateAttachedFeaturesForTransform(previous, item);
        }
    }

    /// <summary>
    /// Maps the source-bounds centre through the old and the new transform and shifts the new
    /// position by the difference. Example: if the new transform would move the centre by (+2, 0,
    /// -1), the position is changed by (-2, 0, +1).
    /// </summary>
    private static ModelTransformState PreserveObjectCenter(WorkspaceItem baseline, ModelTransformState target)
    {
        var sourceCenter = new CadVector3(
            (baseline.SourceBounds.MinX + baseline.SourceBounds.MaxX) / 2,
            (baseline.SourceBounds.MinY + baseline.SourceBounds.MaxY) / 2,
            (baseline.SourceBounds.MinZ + baseline.SourceBounds.MaxZ) / 2);
        var previousCenter = TransformPosition(baseline, sourceCenter);
        var replacementCenter = TransformPosition(baseline with { Transform = target, TransformedBoundsCache = null }, sourceCenter);
        return target with
        {
            PositionX = target.PositionX + previousCenter.X - replacementCenter.X,
            PositionY = target.PositionY + previousCenter.Y - replacementCenter.Y,
            PositionZ = target.PositionZ + previousCenter.Z - replacementCenter.Z
        };
    }

    /// <summary>
    /// Needs at least one item, since it starts from items[0]; the rest widen the box axis by axis.
    /// </summary>
    private static ModelBounds GetCombinedBounds(IReadOnlyList<WorkspaceItem> items)
    {
        var bounds = GetTransformedBounds(items[0]);
        double minX = bounds.MinX, minY = bounds.MinY, minZ = bounds.MinZ, maxX = bounds.MaxX, maxY = bounds.MaxY, maxZ = bounds.MaxZ;
        for (var index = 1; index < items.Count; index++)
        {
            var itemBounds = GetTransformedBounds(items[index]);
            minX = Math.Min(minX, itemBounds.MinX); minY = Math.Min(minY, itemBounds.MinY); minZ = Math.Min(minZ, itemBounds.MinZ);
            maxX = Math.Max(maxX, itemBounds.MaxX); maxY = Math.Max(maxY, itemBounds.MaxY); maxZ = Math.Max(maxZ, itemBounds.MaxZ);
        }
        return new ModelBounds(minX, minY, minZ, maxX, maxY, maxZ);
    }

    /// <summary>
    /// Pivot at the X/Y centre of the source bounds but at the bottom (MinZ), not the vertical
    /// centre.
    /// </summary>
    private static Vector3 GetLocalTransformPivot(WorkspaceItem item) =>
        new((float)((item.SourceBounds.MinX + item.SourceBounds.MaxX) / 2),
            (float)((item.SourceBounds.MinY + item.SourceBounds.MaxY) / 2),
            (float)item.SourceBounds.MinZ);

    /// <summary>
    /// Union-find over triangles: two triangles join when any of their corners share a position,
    /// compared by coordinate value rather than vertex index, so split vertices at the same point
    /// still connect. Groups come out ordered by their lowest triangle index, and triangles within
    /// a group stay in ascending order.
    /// </summary>
    private static IReadOnlyList<int[]> FindTriangleComponents(CadMeshData mesh)
    {
        var triangleCount = mesh.TriangleIndices.Length / 3;
        var parent = Enumerable.Range(0, triangleCount).ToArray();
        var byPosition = new Dictionary<CadVector3, int>();
        for (var triangle = 0; triangle < triangleCount; triangle++)
        {
            var first = triangle * 3;
            for (var corner = 0; corner < 3; corner++)
            {
                var vertex = mesh.TriangleIndices[first + corner];
                var position = mesh.Vertices[vertex].Position;
                // The first triangle seen at a position becomes that position's representative;
                // each later triangle there is merged with it.
                if (!byPosition.TryGetValue(position, out var other)) byPosition[position] = triangle;
                else Union(other, triangle);
            }
        }

        return Enumerable.Range(0, triangleCount)
            .GroupBy(Find)
            .OrderBy(group => group.Min())
            .Select(group => group.ToArray())
            .ToArray();

        void Union(int left, int right)
        {
            var leftRoot = Find(left);
            var rightRoot = Find(right);
            // No rank is kept; the right root is simply hung under the left root.
            if (leftRoot != rightRoot) parent[rightRoot] = leftRoot;
        }
        int Find(int value)
        {
            while (parent[value] != value)
            {
                // Path halving: each visited node is pointed at its grandparent, shortening later
                // lookups.
                parent[value] = parent[parent[value]];
                value = parent[value];
            }
            return value;
        }
    }

    /// <summary>
    /// Copies only the vertices the given triangles use and renumbers them in first-use order.
    /// Example: a first triangle on source vertices 7, 3, 9 becomes 0, 1, 2. The new mesh keeps the
    /// source Limits, and its normals are rebuilt by CadMeshNormalBuilder.Rebuild with 30 as the
    /// second argument.
    /// </summary>
    private static CadMeshData CreateComponentMesh(CadMeshData source, IReadOnlyList<int> triangles)
    {
        var remap = new Dictionary<int, int>();
        var vertices = new List<CadMeshVertex>();
        // checked makes a huge triangle count throw OverflowException instead of wrapping to a
        // wrong array size.
        var indices = new int[checked(triangles.Count * 3)];
        var write = 0;
        foreach (var triangle in triangles)
        {
            var read = checked(triangle * 3);
            for (var corner = 0; corner < 3; corner++)
            {
                var sourceVertex = source.TriangleIndices[read + corner];
                if (!remap.TryGetValue(sourceVertex, out var targetVertex))
                {
                    targetVertex = vertices.Count;
                    remap[sourceVertex] = targetVertex;
                    vertices.Add(source.Vertices[sourceVertex]);
                }
                indices[write++] = targetVertex;
            }
        }
        return CadMeshNormalBuilder.Rebuild(
            new CadMeshData(vertices.ToArray(), indices) { Limits = source.Limits }, 30);
    }

    private static WorkspacePoint3 BoundsCenter(ModelBounds bounds) => new(
        (bounds.MinX + bounds.MaxX) / 2,
        (bounds.MinY + bounds.MaxY) / 2,
        (bounds.MinZ + bounds.MaxZ) / 2);

    /// <summary>
    /// Picks the part whose box is nearest to the point, where distance is zero inside a box; ties
    /// go to the smaller Guid. First throws on an empty dictionary.
    /// </summary>
    private static Guid FindClosestPart(
        WorkspacePoint3 point,
        IReadOnlyDictionary<Guid, ModelBounds> boundsByPart)
    {
        return boundsByPart
            .Select(entry => new { entry.Key, DistanceSquared = DistanceSquaredToBounds(point, entry.Value) })
            .OrderBy(entry => entry.DistanceSquared)
            .ThenBy(entry => entry.Key)
            .First().Key;
    }

    /// <summary>
    /// Clamping gives the nearest point in the box, so each delta is the gap outside it. Example:
    /// point X 5 with box X 0 to 2 gives dx 3, contributing 9.
    /// </summary>
    private static double DistanceSquaredToBounds(WorkspacePoint3 point, ModelBounds bounds)
    {
        var dx = point.X - Math.Clamp(point.X, bounds.MinX, bounds.MaxX);
        var dy = point.Y - Math.Clamp(point.Y, bounds.MinY, bounds.MaxY);
        var dz = point.Z - Math.Clamp(point.Z, bounds.MinZ, bounds.MaxZ);
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>
    /// The undo snapshot is taken before update runs, so it holds the state before the change.
    /// Exact bounds are rebuilt when the transform, the mesh reference or the source bounds change;
    /// attached features are updated only when the transform changes.
    /// </summary>
    private void UpdateSelected(
        Func<WorkspaceItem, WorkspaceItem> update)
    {
        var index = _items.FindIndex(item => item.Id == _selectedObjectId);
        if (index < 0) throw new InvalidOperationException("当前没有选中的模型对象。");
        RecordUndoState();
        var previous = _items[index];
        var updated = update(previous);
        if (previous.Transform != updated.Transform || !ReferenceEquals(previous.Mesh, updated.Mesh) ||
            previous.SourceBounds != updated.SourceBounds)
        {
            updated = WithExactTransformedBounds(updated with { TransformedBoundsCache = null });
        }
        _items[index] = updated;
        if (previous.Transform != updated.Transform) UpdateAttachedFeaturesForTransform(previous, updated);
    }

    /// <summary>
    /// A new edit cannot be recorded while an interactive edit is open. Pushing a snapshot discards
    /// the redo stack and increments Revision.
    /// </summary>
    private void RecordUndoState()
    {
        if (_interactiveStartState is not null)
            throw new InvalidOperationException("必须先提交或取消当前交互式编辑。");

        AddBounded(_undoHistory, CaptureState());
        _redoHistory.Clear();
        Revision++;
    }

    public Func<WorkspaceTaskIdentity?>? CaptureTaskIdentity { get; set; }
    internal WorkspaceTaskIdentity? RestoredTaskIdentity { get; private set; }

    /// <summary>
    /// Replaces a matching task identity in both undo and redo snapshots, matching by == on
    /// WorkspaceTaskIdentity.
    /// </summary>
    public void RewriteHistoryTaskIdentity(WorkspaceTaskIdentity previous, WorkspaceTaskIdentity saved)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(saved);
        foreach (var history in new[] { _undoHistory, _redoHistory })
            for (var index = 0; index < history.Count; index++)
                if (history[index].TaskIdentity == previous)
                    history[index] = history[index] with { TaskIdentity = saved };
    }

    /// <summary>
    /// The task identity comes from the CaptureTaskIdentity callback and is null when no callback
    /// is set.
    /// </summary>
    private WorkspaceHistoryState CaptureState() => new(
        _plates.Select(plate => plate.Clone()).ToArray(), _activePlateId, CaptureTaskIdentity?.Invoke());

    /// <summary>
    /// Puts clones into the live list, not the stored plates themselves, and exposes the snapshot's
    /// task identity through RestoredTaskIdentity.
    /// </summary>
    private void RestoreState(WorkspaceHistoryState state)
    {
        _plates.Clear();
        _plates.AddRange(state.Plates.Select(plate => plate.Clone()));
        _activePlateId = state.ActivePlateId;
        RestoredTaskIdentity = state.TaskIdentity;
    }

    /// <summary>
    /// Once the list is longer than MaximumHistoryStates, the oldest snapshot at index 0 is
    /// dropped.
    /// </summary>
    private static void AddBounded(List<WorkspaceHistoryState> history, WorkspaceHistoryState state)
    {
        history.Add(state);
        if (history.Count > MaximumHistoryStates) history.RemoveAt(0);
    }

    private static WorkspacePlate CreateEmptyPlate(string name) => new(
        Guid.NewGuid(), name, [], default, null, null, null, null, null, null);

    /// <summary>
    /// Blank names become "Plate N" from fallbackNumber; others are trimmed; both are limited to 80
    /// UTF-16 units by LimitUtf16.
    /// </summary>
    private static string NormalizePlateName(string name, int fallbackNumber)
        => PortableFileName.LimitUtf16(string.IsNullOrWhiteSpace(name) ? $"Plate {fallbackNumber}" : name.Trim(), 80);

    /// <summary>
    /// Compares the start snapshot's active plate with the current active plate field by field;
    /// returns false when that plate is no longer in the snapshot.
    /// </summary>
    private bool HasInteractiveStateChanged(WorkspaceHistoryState start)
    {
        var startPlate = start.Plates.FirstOrDefault(plate => plate.Id == start.ActivePlateId);
        return startPlate is not null && (
            startPlate.SelectedObjectId != ActivePlate.SelectedObjectId ||
            !startPlate.SelectedObjectIds.SetEquals(ActivePlate.SelectedObjectIds) ||
            !ItemsSemanticallyEqual(startPlate.Items, ActivePlate.Items) ||
            !startPlate.Modifiers.SequenceEqual(ActivePlate.Modifiers) ||
            !startPlate.SeamAnchors.SequenceEqual(ActivePlate.SeamAnchors) ||
            !startPlate.SurfaceMarks.SequenceEqual(ActivePlate.SurfaceMarks) ||
            !startPlate.FacePaints.SequenceEqual(ActivePlate.FacePaints) ||
            !GroupsSemanticallyEqual(startPlate.Groups, ActivePlate.Groups));
    }

    /// <summary>
    /// Every component must be finite, and each uniform, per-axis and effective scale must lie
    /// between 0.01 and 100 inclusive.
    /// </summary>
    private static void ValidateTransform(ModelTransformState transform)
    {
        var values = new[]
        {
            transform.PositionX, transform.PositionY, transform.PositionZ,
            transform.RotationX, transform.RotationY, transform.RotationZ,
            transform.UniformScale, transform.ScaleX, transform.ScaleY, transform.ScaleZ,
            transform.EffectiveScaleX, transform.EffectiveScaleY, transform.EffectiveScaleZ
        };
        if (values.Any(value => !double.IsFinite(value)) ||
            transform.UniformScale is < 0.01 or > 100 ||
            transform.ScaleX is < 0.01 or > 100 ||
            transform.ScaleY is < 0.01 or > 100 ||
            transform.ScaleZ is < 0.01 or > 100 ||
            transform.EffectiveScaleX is < 0.01 or > 100 ||
            transform.EffectiveScaleY is < 0.01 or > 100 ||
            transform.EffectiveScaleZ is < 0.01 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(transform));
        }
    }

    /// <summary>
    /// Only the three rotation angles are rewritten, through NormalizeDegrees; position and scale
    /// pass through unchanged.
    /// </summary>
    private static ModelTransformState NormalizeTransform(ModelTransformState transform) => transform with
    {
        RotationX = NormalizeDegrees(transform.RotationX),
        RotationY = NormalizeDegrees(transform.RotationY),
        RotationZ = NormalizeDegrees(transform.RotationZ)
    };
}
