namespace Brinelor.Desktop.Workspace;

/// <summary>
/// A volume attached to a parent object, with its own role, bounds and
/// slicing overrides.
/// </summary>
internal sealed record WorkspaceModifier(
	Guid Id,
	Guid ParentObjectId,
	string Name,
	WorkspaceMeshRole Role,
	ModelBounds Bounds,
	IReadOnlyDictionary<string, string> SlicingOverrides);
