/*
 * Positional record for one model in the workspace: its source, triangle count, transform, bounds,
 * slicing overrides, and selection, group and visibility flags.
 */
namespace Brinelor.Desktop.Workspace;

public sealed record ModelWorkspaceObject(
    Guid Id,
    string Name,
    string SourceFileName,
    int TriangleCount,
    ModelTransformState Transform,
    ModelBounds Bounds,
    IReadOnlyDictionary<string, string> SlicingOverrides,
    bool IsSelected = false,
    Guid? GroupId = null,
    string? GroupName = null,
    bool IsVisible = true,
    bool IsPrimarySelected = false);
