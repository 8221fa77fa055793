/*
 * Describes one mesh for slicing: path, overrides, role, extruder index and optional face-paint
 * lists, defaulting to a model on extruder 0.
 */
namespace Brinelor.Desktop.Workspace;

public sealed record WorkspaceSliceObject(
    Guid ObjectId,
    string Name,
    string ModelPath,
    IReadOnlyDictionary<string, string> SlicingOverrides,
    WorkspaceMeshRole Role = WorkspaceMeshRole.Model,
    int ExtruderIndex = 0,
    IReadOnlyList<WorkspaceFacePaint>? SupportFacePaints = null,
    IReadOnlyList<WorkspaceFacePaint>? MaterialFacePaints = null);
