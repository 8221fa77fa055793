/*
 * Turns an advanced geometry definition into one mesh-backed object, either by modifying an
 * existing object or by building a new surface. All the work happens in world space: a stored mesh
 * is expanded through its transform by ToWorld, a mesh-less primitive goes through the caller's
 * compiler delegate, and a new surface comes straight from the builder. FromWorld then folds the
 * world-space result into a unit-sized mesh around the origin and moves the removed center and
 * extent into the object's transform. Cancellation is checked between stages and once per vertex.
 */
using System.Linq;
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Geometry;

/// <summary>对已有对象执行高级网格处理或生成曲面，并把输出统一归一化为网格对象。</summary>
public static class CadAdvancedGeometryExecutor
{
    /// <param name="primitiveWorldMesh">供非网格基础形状生成世界网格的编译器。</param>
    public static CadObject Execute(
        CadAdvancedGeometryDefinition definition, CadObject? source,
        string name, CadObjectRole role, Func<CadObject, CadMeshData>? primitiveWorldMesh = null,
        CancellationToken cancellationToken = default)
    {
        CadMeshData worldProduct;
        if (source is not null)
        {
            CadMeshData input;
            if (source.MeshData is null)
            {
                // A null delegate and a delegate that returns null both end in the same exception.
                input = primitiveWorldMesh?.Invoke(source)
                    ?? throw new InvalidOperationException("基础形状网格编译器不可用。");
            }
            else
            {
                input = ToWorld(source, cancellationToken);
            }
            // The modifier receives the world-space mesh together with the source's original
            // transform and id.
            worldProduct = CadAdvancedMeshModifier.Apply(
                input, definition, source.Transform, source.Id, cancellationToken);
        }
        else
        {
            worldProduct = CadAdvancedSurfaceBuilder.Build(definition, cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();
        var result = FromWorld(worldProduct, name, role, cancellationToken);
        // When a source exists, the new object takes over its Id, appearance, lock and visibility,
        // while name and role still come from the arguments.
        return source is null ? result : result with
        {
            Id = source.Id,
            Appearance = source.Appearance,
            IsLocked = source.IsLocked,
            IsVisible = source.IsVisible
        };
    }

    /// <summary>把非退化的世界空间网格归一化到单位中心变换并写回变换项。</summary>
    public static CadObject FromWorld(CadMeshData mesh, string name, CadObjectRole role = CadObjectRole.Solid,
        CancellationToken cancellationToken = default)
    {
        mesh.Validate(cancellationToken);
        var positions = mesh.Vertices.Select(vertex =>
            CadAdvancedSurfaceBuilder.Vector(vertex.Position)).ToArray();
        var min = new Vector3(
            positions.Min(p => p.X), positions.Min(p => p.Y), positions.Min(p => p.Z));
        var max = new Vector3(
            positions.Max(p => p.X), positions.Max(p => p.Y), positions.Max(p => p.Z));
        var size = max - min;
        var center = (max + min) / 2f;
        // Each axis must span at least 0.001 units because the extent becomes a divisor below, so
        // a perfectly flat mesh is rejected.
        if (size.X < 0.001f || size.Y < 0.001f || size.Z < 0.001f)
            throw new InvalidDataException("生成网格包围盒退化。");

        var normalizedVertices = new CadMeshVertex[mesh.Vertices.Length];
        for (var index = 0; index < normalizedVertices.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Positions are divided by size, so normals are multiplied by size to stay
            // perpendicular; for example, size (2,1,1) turns normal (0.6,0.8,0) into (1.2,0.8,0)
            // before renormalizing.
            var localNormal = CadAdvancedSurfaceBuilder.Vector(mesh.Vertices[index].Normal) * size;
            if (localNormal.LengthSquared() < 1e-16f)
                throw new InvalidDataException("生成网格含零法线。");
            // With bounds (0,0,0) to (4,2,2), the center is (2,1,1) and the size is (4,2,2), so
            // corner (4,2,2) maps to (0.5,0.5,0.5); every position lands within -0.5..0.5.
            normalizedVertices[index] = mesh.Vertices[index] with
            {
                Position = CadAdvancedSurfaceBuilder.Cad((positions[index] - center) / size),
                Normal = CadAdvancedSurfaceBuilder.Cad(Vector3.Normalize(localNormal))
            };
        }

        // The center and size taken out of the vertices are stored in the new transform alongside
        // a zero vector, and the index array is copied so the result shares no buffer with the
        // input.
        var result = CadObject.Create(CadShapeKind.Combined, name) with
        {
            Role = role,
            PrimitiveParameters = null,
            Transform = new CadTransform(
                CadAdvancedSurfaceBuilder.Cad(center), CadVector3.Zero,
                CadAdvancedSurfaceBuilder.Cad(size)),
            MeshData = new CadMeshData(normalizedVertices, (int[])mesh.TriangleIndices.Clone())
        };
        return result;
    }

    public static CadMeshData ToWorld(CadObject source,
        CancellationToken cancellationToken = default)
    {
        var local = source.MeshData ?? throw new InvalidDataException("对象没有持久化网格。");
        local.Validate(cancellationToken);
        source.Transform.Validate();
        var worldMatrix = source.Transform.CreateMatrix();
        // The inverse is needed only for the normal matrix, but a singular transform stops the
        // conversion here.
        if (!Matrix4x4.Invert(worldMatrix, out var localMatrix))
            throw new InvalidDataException("对象变换不可逆。");
        // The transpose of the inverse keeps normals perpendicular under non-uniform scale, and
        // TransformNormal ignores translation.
        var normalMatrix = Matrix4x4.Transpose(localMatrix);
        var worldVertices = new CadMeshVertex[local.Vertices.Length];
        for (var index = 0; index < worldVertices.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var normal = Vector3.TransformNormal(
                CadAdvancedSurfaceBuilder.Vector(local.Vertices[index].Normal), normalMatrix);
            if (normal.LengthSquared() < 1e-16f) throw new InvalidDataException("对象含零法线。");
            worldVertices[index] = local.Vertices[index] with
            {
                Position = CadAdvancedSurfaceBuilder.Cad(Vector3.Transform(
                    CadAdvancedSurfaceBuilder.Vector(local.Vertices[index].Position), worldMatrix)),
                Normal = CadAdvancedSurfaceBuilder.Cad(Vector3.Normalize(normal))
            };
        }
        var indices = (int[])local.TriangleIndices.Clone();
        // A negative determinant means the transform mirrors the mesh and reverses triangle
        // winding; swapping the last two indices of each triangle, so 0,1,2 becomes 0,2,1,
        // restores the original facing.
        if (worldMatrix.GetDeterminant() < 0)
        {
            for (var offset = 0; offset < indices.Length; offset += 3)
                (indices[offset + 1], indices[offset + 2]) = (indices[offset + 2], indices[offset + 1]);
        }
        return new CadMeshData(worldVertices, indices);
    }
}
