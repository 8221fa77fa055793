// Event arguments raised by the workspace preview controls (GPU and software). The file is added:
// the controls raise them and SlicingPage handles GizmoAxisSelected; members are those used.
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

/// <summary>A gizmo axis handle was clicked; the host makes it the active transform axis.</summary>
public sealed class WorkspaceGizmoAxisSelectedEventArgs(WorkspaceTransformAxis axis) : EventArgs
{
    public WorkspaceTransformAxis Axis { get; } = axis;
}

/// <summary>
/// A prime tower drag on the build plate: the tower's build-plate position (mm) for the phase;
/// Cancelled carries the start position.
/// </summary>
public sealed class WorkspacePrimeTowerMoveEventArgs(WorkspaceGizmoGesturePhase phase, double x, double y) : EventArgs
{
    public WorkspaceGizmoGesturePhase Phase { get; } = phase;

    public double X { get; } = x;

    public double Y { get; } = y;
}

/// <summary>A CAD topology element was picked in the GPU preview; the host toggles its selection.</summary>
public sealed class CadTopologySelectionEventArgs(TorviNia.Core.Operations.CadTopologySelectionBinding binding) : EventArgs
{
    public TorviNia.Core.Operations.CadTopologySelectionBinding Binding { get; } = binding;
}
