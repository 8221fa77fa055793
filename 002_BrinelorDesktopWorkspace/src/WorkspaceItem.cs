/*
 * Bundles one loaded mesh with its source bounds, transform, per-object slicing overrides,
 * optional cached bounds and visibility.
 */
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

internal sealed record WorkspaceItem(
	Guid Id,
	string Name,
	string SourceFileName,
	CadMeshData Mesh,
	ModelBounds SourceBounds,
	ModelTransformState Transform,
	IReadOnlyDictionary<string, string> SlicingOverrides,
	ModelBounds? TransformedBoundsCache = null,
	bool IsVisible = true);
