/*
 * Turns a world-space mesh into a one-object preview document. The mesh's bounding box is
 * measured, and each vertex is shifted by the box center and divided by the box size, so the
 * stored mesh fits a unit cube around the origin. The object's transform carries that center as
 * translation and that size as scale.
 */
using System.IO;
using TorviNia.Core.Models;

namespace TorviNia.Core.Exporting;

public static class StlPreviewDocumentFactory
{
    public static CadDocument Create(CadMeshData worldMesh)
    {
        ArgumentNullException.ThrowIfNull(worldMesh);
        worldMesh.Validate();
        var positions = worldMesh.Vertices.Select(static vertex => vertex.Position).ToArray();
        var minimum = new CadVector3(positions.Min(static position => position.X), positions.Min(static position => position.Y), positions.Min(static position => position.Z));
        var maximum = new CadVector3(positions.Max(static position => position.X), positions.Max(static position => position.Y), positions.Max(static position => position.Z));
        var size = new CadVector3(maximum.X - minimum.X, maximum.Y - minimum.Y, maximum.Z - minimum.Z);
        // A flat mesh, with zero extent on any axis, is rejected because each axis is later
        // divided by its extent.
        if (size.X <= 0 || size.Y <= 0 || size.Z <= 0) throw new InvalidDataException("STL 预览网格尺寸无效。");
        var center = new CadVector3((minimum.X + maximum.X) / 2, (minimum.Y + maximum.Y) / 2, (minimum.Z + maximum.Z) / 2);
        // Example: X spanning 2 to 6 gives size 4 and center 4, so a vertex at X 6 becomes 0.5.
        var normalizedVertices = worldMesh.Vertices.Select(vertex => vertex with
        {
            Position = new CadVector3((vertex.Position.X - center.X) / size.X, (vertex.Position.Y - center.Y) / size.Y, (vertex.Position.Z - center.Z) / size.Z)
        }).ToArray();
        // The index array is cloned so the preview does not share it with the input mesh.
        var normalizedMesh = new CadMeshData(normalizedVertices, (int[])worldMesh.TriangleIndices.Clone());
        var meshObject = new CadObject
        {
            Id = Guid.NewGuid(),
            Name = "已验证 STL 预览",
            ShapeKind = CadShapeKind.Combined,
            ShapeDefinitionId = "generated.mesh",
            Role = CadObjectRole.Solid,
            Transform = new CadTransform(center, CadVector3.Zero, size),
            MeshData = normalizedMesh,
            Appearance = new CadAppearance("#36C6D3", 1d, null)
        };
        return new CadDocument([meshObject], new HashSet<Guid>(), []);
    }
}
