/*
 * Turns a world-space mesh into a CadObject whose mesh is rescaled into a unit box around the
 * origin, with the world size and placement moved into the object's transform. Create writes the
 * local vertices into a new array, while CreateOwned overwrites the given mesh's vertex array and
 * uses fixed defaults; both run CreateCore, which validates, measures bounds, rescales and builds
 * the transform.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Importing;

public static class ImportedMeshFactory
{
    /// <summary>
    /// Floor for each scale component, so flat meshes avoid division by zero: X 10, Y 4 and no Z
    /// extent give scale (10, 4, 0.001) and local z 0.
    /// </summary>
    private const double MinimumSize = 0.001d;

    public static CadObject Create(
        CadMeshData worldMesh,
        string name,
        string colorHex = "#36C6D3",
        CadMaterialData? materialData = null,
        CadVector3? sharedTranslation = null,
        CancellationToken cancellationToken = default)
    {
        return CreateCore(
            worldMesh,
            name,
            colorHex,
            materialData,
            sharedTranslation,
            ownsVertices: false,
            cancellationToken);
    }

    public static CadObject CreateOwned(
        CadMeshData worldMesh,
        string name,
        CancellationToken cancellationToken = default)
    {
        return CreateCore(
            worldMesh,
            name,
            "#36C6D3",
            null,
            null,
            ownsVertices: true,
            cancellationToken);
    }

    private static CadObject CreateCore(
        CadMeshData worldMesh,
        string name,
        string colorHex,
        CadMaterialData? materialData,
        CadVector3? sharedTranslation,
        bool ownsVertices,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(worldMesh);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        worldMesh.Validate(cancellationToken);
        // Bounding-box pass; cancellation is polled every 4096 vertices, first at index 4096.
        var min = worldMesh.Vertices[0].Position;
        var max = min;
        for (var index = 1; index < worldMesh.Vertices.Length; index++)
        {
            if ((index & 4095) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var position = worldMesh.Vertices[index].Position;
            min = new(Math.Min(min.X, position.X), Math.Min(min.Y, position.Y), Math.Min(min.Z, position.Z));
            max = new(Math.Max(max.X, position.X), Math.Max(max.Y, position.Y), Math.Max(max.Z, position.Z));
        }

        var rawSize = new CadVector3(max.X - min.X, max.Y - min.Y, max.Z - min.Z);
        // Only a mesh whose points all coincide is rejected; flat or linear meshes pass and rely
        // on MinimumSize.
        if (rawSize.X <= 0d && rawSize.Y <= 0d && rawSize.Z <= 0d)
        {
            throw new InvalidDataException("导入网格没有有效尺寸。");
        }

        var actualSize = new CadVector3(
            Math.Max(rawSize.X, MinimumSize),
            Math.Max(rawSize.Y, MinimumSize),
            Math.Max(rawSize.Z, MinimumSize));
        var worldCenter = new CadVector3((min.X + max.X) / 2d, (min.Y + max.Y) / 2d, (min.Z + max.Z) / 2d);
        // With ownsVertices, the caller's array is overwritten with local coordinates, each (p -
        // center) / size and so within [-0.5, 0.5].
        var localVertices = ownsVertices ? worldMesh.Vertices : new CadMeshVertex[worldMesh.Vertices.Length];
        for (var index = 0; index < localVertices.Length; index++)
        {
            if ((index & 4095) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var vertex = worldMesh.Vertices[index];
            localVertices[index] = vertex with
            {
                Position = new CadVector3(
                    (vertex.Position.X - worldCenter.X) / actualSize.X,
                    (vertex.Position.Y - worldCenter.Y) / actualSize.Y,
                    (vertex.Position.Z - worldCenter.Z) / actualSize.Z)
            };
        }

        var localMesh = new CadMeshData(localVertices, worldMesh.TriangleIndices)
        {
            Limits = worldMesh.Limits
        };
        localMesh.Validate(cancellationToken);
        // By default the object is centred on x and y and rests on z = 0: bounds (2,2,5) to
        // (4,6,9) give centre (3,4,7), translation (-3,-4,-5), position (0,0,2) and scale (2,4,4).
        // Passing one sharedTranslation to several objects shifts them all equally, keeping their
        // relative placement.
        var translation = sharedTranslation ?? new CadVector3(
            -((min.X + max.X) / 2d),
            -((min.Y + max.Y) / 2d),
            -min.Z);
        return new CadObject
        {
            Id = Guid.NewGuid(),
            Name = name.Trim(),
            ShapeKind = CadShapeKind.Combined,
            ShapeDefinitionId = "generated.mesh",
            Role = CadObjectRole.Solid,
            Transform = new CadTransform(worldCenter + translation, CadVector3.Zero, actualSize),
            MeshData = localMesh,
            Appearance = new CadAppearance(colorHex, 1d, materialData)
        };
    }
}
