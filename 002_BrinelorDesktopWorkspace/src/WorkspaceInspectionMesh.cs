/*
 * Finds overlaps between named meshes by wrapping each one as a render mesh and passing the set to
 * the shared collision analyzer. Each mesh is validated, and its axis-aligned bounds are taken
 * from the minimum and maximum vertex coordinates. The bounds are stored by object id and attached
 * to a render mesh with an identity transform and fixed settings.
 */
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

/// <summary>当前检查作用域内的稳定网格窗口。</summary>
public sealed record WorkspaceInspectionMesh(Guid ObjectId, string Name, CadMeshData Mesh);

/// <summary>把稳定网格签名适配到既有原生接口碰撞。</summary>
public static class WorkspaceNativeGeometryChecks
{
    /// <summary>分析受限网格窗口内的原生单元重叠。</summary>
    public static IReadOnlyList<WorkspaceObjectOverlap> AnalyzeOverlaps(
        IReadOnlyList<WorkspaceInspectionMesh> objects,
        CancellationToken cancellationToken = default)
    {
        // Inputs with more than 1000 objects are rejected before any mesh is validated.
        if (objects.Count > 1000)
        {
            throw new InvalidDataException("检查对象数量超限。");
        }

        var bounds = new Dictionary<Guid, ModelBounds>();
        var renderMeshes = new List<WorkspaceRenderMesh>();
        foreach (var item in objects)
        {
            item.Mesh.Validate(cancellationToken);
            // Min and Max throw InvalidOperationException on an empty vertex list.
            var modelBounds = new ModelBounds(
                item.Mesh.Vertices.Min(v => v.Position.X),
                item.Mesh.Vertices.Min(v => v.Position.Y),
                item.Mesh.Vertices.Min(v => v.Position.Z),
                item.Mesh.Vertices.Max(v => v.Position.X),
                item.Mesh.Vertices.Max(v => v.Position.Y),
                item.Mesh.Vertices.Max(v => v.Position.Z));
            // Add throws on a repeated ObjectId, so ids must be unique.
            bounds.Add(item.ObjectId, modelBounds);
            renderMeshes.Add(new WorkspaceRenderMesh(
                item.ObjectId,
                item.Name,
                item.Mesh,
                modelBounds,
                ModelTransformState.Identity,
                false,
                null,
                1d,
                false,
                null));
        }

        return new WorkspaceObjectCollisionAnalyzer(null).Analyze(
            renderMeshes,
            bounds,
            false,
            cancellationToken);
    }
}
