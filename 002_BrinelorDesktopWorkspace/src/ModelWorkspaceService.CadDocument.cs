using TorviNia.Core.Importing;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// The active plate's objects as CAD mesh objects, each baked into workspace coordinates and
    /// kept in its place on the plate. With updateMeshBounds the source bounds (the transform
    /// pivot) are measured from the mesh again instead of taken from the project.
    /// </summary>
    private static CadDocument ToCadDocument(
        WorkspaceProjectState state,
        bool updateMeshBounds,
        CancellationToken cancellationToken)
    {
        var plate = state.Plates.FirstOrDefault(candidate => candidate.Id == state.ActivePlateId)
            ?? throw new InvalidDataException("项目中没有活动 Plate。");
        var objects = new List<CadObject>(plate.Items.Count);
        foreach (var stored in plate.Items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = updateMeshBounds
                ? stored with { SourceBounds = GetBounds(stored.Mesh.Vertices.Select(vertex => vertex.Position), cancellationToken) }
                : stored;
            objects.Add(ImportedMeshFactory.Create(
                CreateTransformedMesh(item), item.Name, sharedTranslation: CadVector3.Zero,
                cancellationToken: cancellationToken));
        }
        return new CadDocument(objects, new HashSet<Guid>(), []);
    }
}
