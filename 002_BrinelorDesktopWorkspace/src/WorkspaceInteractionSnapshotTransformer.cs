/*
 * Builds a preview snapshot that shows objects moved by extra matrices without recomputing the
 * baseline. Each post-transform is looked up by object id and applied to that object's bounds, its
 * preview triangles and its render meshes, while untouched entries pass through unchanged. The
 * result is a copy of the baseline, flagged as an interaction preview, with its overlap and
 * build-volume lists emptied.
 */
using System.Numerics;

namespace Brinelor.Desktop.Workspace;

/// 交互覆盖层：把对象回退的刚性增量确定性地施加到已完成 baseline 上。
/// 不克隆网格；只分配按对象索引共享的变换后的元数据。
public static class WorkspaceInteractionSnapshotTransformer
{
    public static ModelWorkspaceSnapshot Apply(
        ModelWorkspaceSnapshot baseline,
        IReadOnlyDictionary<Guid, Matrix4x4> postTransforms)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(postTransforms);
        // An empty map returns the baseline instance itself, not a flagged copy.
        if (postTransforms.Count == 0) return baseline;

        var transformsByObjectIndex = new Dictionary<int, Matrix4x4>();
        // ToArray runs this selector immediately, filling transformsByObjectIndex as a side
        // effect; the triangle pass below depends on that map, so this query must stay
        // materialised before that one runs.
        var objects = baseline.Objects.Select((item, index) =>
        {
            if (!postTransforms.TryGetValue(item.Id, out var post)) return item;
            EnsureFinite(post, item.Id);
            transformsByObjectIndex[index] = post;
            return item with { Bounds = TransformBounds(item.Bounds, post) };
        }).ToArray();
        // Preview triangles name their object by its position in Objects, so they are matched
        // through the index map rather than by id.
        var triangles = baseline.PreviewTriangles.Select(item =>
            !transformsByObjectIndex.TryGetValue(item.ObjectIndex, out var post) ? item
            : item with
            {
                First = TransformPoint(item.First, post),
                Second = TransformPoint(item.Second, post),
                Third = TransformPoint(item.Third, post),
            }).ToArray();
        var meshes = baseline.RenderMeshes.Select(item => !postTransforms.TryGetValue(item.ObjectId, out var post)
            ? item
            : item with { PostTransform = (item.PostTransform ?? Matrix4x4.Identity) * post }).ToArray();
        return baseline with
        {
            Objects = objects,
            PreviewTriangles = triangles,
            RenderMeshes = meshes,
            ObjectOverlaps = Array.Empty<WorkspaceObjectOverlap>(),
            BuildVolumeViolations = Array.Empty<WorkspaceBuildVolumeViolation>(),
            IsInteractionPreview = true,
        };
    }

    private static WorkspacePoint3 TransformPoint(WorkspacePoint3 point, Matrix4x4 transform)
    {
        var value = Vector3.Transform(new Vector3((float)point.X, (float)point.Y, (float)point.Z), transform);
        return new WorkspacePoint3(value.X, value.Y, value.Z);
    }

    /// <summary>
    /// The bounds become the axis-aligned box around all eight transformed corners, so a rotation
    /// can make them larger than the object's tight bounds.
    /// </summary>
    private static ModelBounds TransformBounds(ModelBounds bounds, Matrix4x4 transform)
    {
        var corners = new[]
        {
            new WorkspacePoint3(bounds.MinX, bounds.MinY, bounds.MinZ),
            new WorkspacePoint3(bounds.MinX, bounds.MinY, bounds.MaxZ),
            new WorkspacePoint3(bounds.MinX, bounds.MaxY, bounds.MinZ),
            new WorkspacePoint3(bounds.MinX, bounds.MaxY, bounds.MaxZ),
            new WorkspacePoint3(bounds.MaxX, bounds.MinY, bounds.MinZ),
            new WorkspacePoint3(bounds.MaxX, bounds.MinY, bounds.MaxZ),
            new WorkspacePoint3(bounds.MaxX, bounds.MaxY, bounds.MinZ),
            new WorkspacePoint3(bounds.MaxX, bounds.MaxY, bounds.MaxZ),
        }.Select(point => TransformPoint(point, transform)).ToArray();
        return new ModelBounds(
            corners.Min(point => point.X), corners.Min(point => point.Y), corners.Min(point => point.Z),
            corners.Max(point => point.X), corners.Max(point => point.Y), corners.Max(point => point.Z));
    }

    /// <summary>
    /// Checks all sixteen elements; any NaN or infinity aborts the whole Apply with the object's id
    /// in the message.
    /// </summary>
    private static void EnsureFinite(Matrix4x4 transform, Guid objectId)
    {
        if (!float.IsFinite(transform.M11) || !float.IsFinite(transform.M12)
            || !float.IsFinite(transform.M13) || !float.IsFinite(transform.M14)
            || !float.IsFinite(transform.M21) || !float.IsFinite(transform.M22)
            || !float.IsFinite(transform.M23) || !float.IsFinite(transform.M24)
            || !float.IsFinite(transform.M31) || !float.IsFinite(transform.M32)
            || !float.IsFinite(transform.M33) || !float.IsFinite(transform.M34)
            || !float.IsFinite(transform.M41) || !float.IsFinite(transform.M42)
            || !float.IsFinite(transform.M43) || !float.IsFinite(transform.M44))
            throw new InvalidOperationException($"对象 {objectId} 的临时预览矩阵包含非有限数值。");
    }
}
