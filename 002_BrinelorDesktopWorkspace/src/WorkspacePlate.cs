/*
 * Holds one plate's mutable contents: items, modifiers, seam anchors, surface marks, face paints,
 * groups and the current selection. The constructor copies every passed sequence into new
 * collections, so later edits to the plate do not change the caller's sequences. Clone goes
 * through the same constructor, giving a plate with its own collections that still hold the same
 * element instances.
 */
namespace Brinelor.Desktop.Workspace;

internal sealed class WorkspacePlate
{
	public WorkspacePlate(
		Guid id,
		string name,
		IEnumerable<WorkspaceItem> items,
		Guid? selectedObjectId,
		IEnumerable<WorkspaceModifier>? modifiers = null,
		IEnumerable<WorkspaceSeamAnchor>? seamAnchors = null,
		IEnumerable<WorkspaceSurfaceMark>? surfaceMarks = null,
		IEnumerable<WorkspaceFacePaint>? facePaints = null,
		IEnumerable<Guid>? selectedObjectIds = null,
		IEnumerable<WorkspaceObjectGroup>? groups = null)
	{
		Id = id;
		Name = name;
		Items = [.. items];
		SelectedObjectId = selectedObjectId;
		// A null selection set becomes empty, and duplicate Ids collapse into one entry.
		SelectedObjectIds = selectedObjectIds is null
			? []
			: [.. selectedObjectIds];
		// If only a single selection is given, it seeds the set. For example, a null set with a
		// selected Id X yields {X}. A non-empty set is kept as passed, even if it lacks X.
		if (SelectedObjectIds.Count == 0 && selectedObjectId is { } selected)
		{
			SelectedObjectIds.Add(selected);
		}

		Modifiers = modifiers is null ? [] : [.. modifiers];
		SeamAnchors = seamAnchors is null ? [] : [.. seamAnchors];
		SurfaceMarks = surfaceMarks is null ? [] : [.. surfaceMarks];
		FacePaints = facePaints is null ? [] : [.. facePaints];
		Groups = groups is null ? [] : [.. groups];
	}

	public Guid Id { get; }

	public string Name { get; set; }

	public List<WorkspaceItem> Items { get; }

	public Guid? SelectedObjectId { get; set; }

	public HashSet<Guid> SelectedObjectIds { get; }

	public List<WorkspaceModifier> Modifiers { get; }

	public List<WorkspaceSeamAnchor> SeamAnchors { get; }

	public List<WorkspaceSurfaceMark> SurfaceMarks { get; }

	public List<WorkspaceFacePaint> FacePaints { get; }

	public List<WorkspaceObjectGroup> Groups { get; }

	public WorkspacePlate Clone()
	{
		return new WorkspacePlate(
			Id,
			Name,
			Items,
			SelectedObjectId,
			Modifiers,
			SeamAnchors,
			SurfaceMarks,
			FacePaints,
			SelectedObjectIds,
			Groups);
	}
}
