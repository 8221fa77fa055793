using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// A brush stroke or single-click surface pick (measure, lay on face, workplane) on an object:
/// the hit position, surface normal if known and triangle index, with the brush radius in use.
/// </summary>
public sealed class WorkspaceSurfacePaintEventArgs : EventArgs
{
    public WorkspaceSurfacePaintEventArgs(
        WorkspaceGizmoGesturePhase phase,
        WorkspaceGizmoMode mode,
        Guid objectId,
        WorkspacePoint3 position,
        double brushRadius,
        WorkspacePoint3? normal,
        int triangleIndex)
    {
        Phase = phase;
        Mode = mode;
        ObjectId = objectId;
        Position = position;
        BrushRadius = brushRadius;
        Normal = normal;
        TriangleIndex = triangleIndex;
    }

    public WorkspaceGizmoGesturePhase Phase { get; }

    public WorkspaceGizmoMode Mode { get; }

    public Guid ObjectId { get; }

    public WorkspacePoint3 Position { get; }

    public double BrushRadius { get; }

    public WorkspacePoint3? Normal { get; }

    public int TriangleIndex { get; }
}

/// <summary>The objects a finished box selection covers; empty when it covers none.</summary>
public sealed class WorkspaceObjectsBoxSelectedEventArgs : EventArgs
{
    public WorkspaceObjectsBoxSelectedEventArgs(IReadOnlyList<Guid> objectIds)
    {
        ObjectIds = objectIds;
    }

    public IReadOnlyList<Guid> ObjectIds { get; }
}

/// <summary>A right click in the viewport: ObjectId is the object under the pointer, or null on empty space.</summary>
public sealed class WorkspaceContextMenuRequestedEventArgs : EventArgs
{
    public WorkspaceContextMenuRequestedEventArgs(Guid? objectId)
    {
        ObjectId = objectId;
    }

    public Guid? ObjectId { get; }
}
