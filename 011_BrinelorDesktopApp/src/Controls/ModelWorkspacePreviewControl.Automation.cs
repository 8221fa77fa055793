using System.Globalization;
using Avalonia;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl
{
    /// <summary>True while an object move/rotate/scale drag is pending or running (GPU control's form).</summary>
    public bool IsObjectTransformGestureActive => _isObjectDragPending || _isDragging;

    /// <summary>
    /// Automation value of the software viewport: the control-pixel position "x,y" of the centre
    /// of the selection's bounds (the gizmo pivot); null without a visible selected object.
    /// </summary>
    internal string? GetAutomationSelectionCenter()
    {
        if (Snapshot is not { } snapshot || GetVisibleSelectedObject(snapshot) is null)
        {
            return null;
        }

        var bounds = OrcaViewportInteractionPolicy.CalculateSelectionBounds(snapshot);
        var projection = _dragProjection ?? CreateProjection(snapshot, new Rect(Bounds.Size).Deflate(54));
        var center = projection.ToScreen(projection.Project(
            (bounds.MinX + bounds.MaxX) / 2, (bounds.MinY + bounds.MaxY) / 2, (bounds.MinZ + bounds.MaxZ) / 2));
        return string.Create(CultureInfo.InvariantCulture, $"{center.X:0.##},{center.Y:0.##}");
    }
}
