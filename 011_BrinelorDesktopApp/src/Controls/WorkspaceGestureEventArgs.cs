using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

/// <summary>Stage of a viewport gesture: one Started, any number of Updated, then Completed or Cancelled.</summary>
public enum WorkspaceGizmoGesturePhase
{
    Started,
    Updated,
    Completed,
    Cancelled
}

/// <summary>
/// A gizmo drag on an object. On Started the host answers through <see cref="Accepted"/>,
/// <see cref="UseUniformScale"/> and <see cref="ResolveScaleFactor"/>; Updated carries the drag
/// deltas for the mode and axis.
/// </summary>
public sealed class WorkspaceGizmoGestureEventArgs : EventArgs
{
    public WorkspaceGizmoGestureEventArgs(
        WorkspaceGizmoGesturePhase phase,
        WorkspaceGizmoMode mode,
        Guid objectId,
        double primaryDelta,
        double secondaryDelta,
        WorkspaceTransformAxis transformAxis)
    {
        Phase = phase;
        Mode = mode;
        ObjectId = objectId;
        PrimaryDelta = primaryDelta;
        SecondaryDelta = secondaryDelta;
        TransformAxis = transformAxis;
    }

    public WorkspaceGizmoGesturePhase Phase { get; }

    public WorkspaceGizmoMode Mode { get; }

    public Guid ObjectId { get; }

    public double PrimaryDelta { get; }

    public double SecondaryDelta { get; }

    public WorkspaceTransformAxis TransformAxis { get; }

    /// <summary>The host refuses a Started gesture by setting this to false.</summary>
    public bool Accepted { get; set; } = true;

    public bool UseUniformScale { get; set; }

    /// <summary>Maps the raw scale factor of a scale drag, e.g. to snap it; null leaves it as is.</summary>
    public Func<double, double>? ResolveScaleFactor { get; set; }
}

/// <summary>
/// A click on an object: ToggleSelection when the click adds to or removes from the selection,
/// HitPoint where the surface was hit, if known.
/// </summary>
public sealed class WorkspaceObjectSelectedEventArgs : EventArgs
{
    public WorkspaceObjectSelectedEventArgs(Guid objectId, bool toggleSelection, WorkspacePoint3? hitPoint)
    {
        ObjectId = objectId;
        ToggleSelection = toggleSelection;
        HitPoint = hitPoint;
    }

    public Guid ObjectId { get; }

    public bool ToggleSelection { get; }

    public WorkspacePoint3? HitPoint { get; }
}
