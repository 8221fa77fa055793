/*
 * Holds a prepared load result for one plate: the snapshot and project state, together with the
 * owning service, the revision, and the collision and build-volume analyzers computed for it. Only
 * the snapshot and the properties are visible outside the assembly.
 */
namespace Brinelor.Desktop.Workspace;

public sealed class WorkspaceLoadCandidate
{
    internal WorkspaceLoadCandidate(
        ModelWorkspaceService owner,
        long revision,
        Guid plate,
        WorkspaceProjectState state,
        ModelWorkspaceSnapshot snapshot,
        WorkspaceObjectCollisionAnalyzer collisions,
        WorkspaceBuildVolumeViolationAnalyzer violations)
    {
        Owner = owner;
        Revision = revision;
        Plate = plate;
        State = state;
        Snapshot = snapshot;
        Collisions = collisions;
        Violations = violations;
    }

    internal WorkspaceObjectCollisionAnalyzer Collisions { get; }
    internal WorkspaceBuildVolumeViolationAnalyzer Violations { get; }
    internal ModelWorkspaceService Owner { get; }
    internal long Revision { get; }
    internal Guid Plate { get; }
    internal WorkspaceProjectState State { get; }
    internal bool Committed { get; set; }

    public ModelWorkspaceSnapshot Snapshot { get; }
    /// <summary>
    /// Reads State.Properties on every access rather than copying it.
    /// </summary>
    public IReadOnlyDictionary<string, string> Properties => State.Properties;
}
