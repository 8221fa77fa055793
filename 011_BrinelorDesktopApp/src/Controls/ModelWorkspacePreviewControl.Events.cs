// Events of the software preview control. The file is added: its code raises these events,
// declared as in GpuModelWorkspacePreviewControl (same names and argument types).
using System;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl : Control
{
    public event EventHandler<WorkspaceObjectSelectedEventArgs>? ObjectSelected;
    public event EventHandler<WorkspaceObjectsBoxSelectedEventArgs>? ObjectsBoxSelected;
    public event EventHandler? SelectionClearRequested;
    public event EventHandler<WorkspaceGizmoGestureEventArgs>? GizmoGesture;
    public event EventHandler<WorkspaceGizmoAxisSelectedEventArgs>? GizmoAxisSelected;
    public event EventHandler<WorkspaceContextMenuRequestedEventArgs>? ContextMenuRequested;
    public event EventHandler? CameraOrientationChanged;
    public event EventHandler<WorkspaceSurfacePaintEventArgs>? SurfacePaint;
    public event EventHandler<WorkspacePrimeTowerMoveEventArgs>? PrimeTowerMove;
    public event EventHandler<WorkspaceFrameEventArgs>? FrameRendered;
}
