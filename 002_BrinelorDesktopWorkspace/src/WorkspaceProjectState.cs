/*
 * Groups a project's build volume, plates, active plate Id and properties.
 */
namespace Brinelor.Desktop.Workspace;

internal sealed record WorkspaceProjectState(
	BuildVolume BuildVolume,
	IReadOnlyList<WorkspacePlate> Plates,
	Guid ActivePlateId,
	IReadOnlyDictionary<string, string> Properties);
