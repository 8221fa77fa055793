/*
 * Pairs a validation identity and snapshot with geometry analysis; complete only once both
 * surfaces and topology were checked.
 */
namespace Brinelor.Desktop.Workspace;

public sealed record WorkspaceValidationResult(
    WorkspaceValidationIdentity Identity,
    ModelWorkspaceSnapshot Snapshot,
    QuickPrintGeometryAnalysis Geometry)
{
    public bool IsComplete => Geometry.SurfacesChecked && Geometry.TopologyChecked;
}
