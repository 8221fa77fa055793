// PreparePlanarMoveProjection, written from its two callers in .PointerInput.cs (object and gizmo press) and the
// fields it fills (_dragPlaneScreenXVector/_dragPlaneScreenYVector beside _dragStartOnPlane).
using Brinelor.Desktop.Workspace;
using Point = Avalonia.Point;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl
{
    /// <summary>
    /// Called right after the press point was taken on the drag plane: records the world X/Y step
    /// on that plane for one pixel to the right and one pixel down from the press, so the drag has
    /// the plane's screen basis at the press. Both stay null when the press missed the plane or a
    /// neighbouring ray does.
    /// </summary>
    private void PreparePlanarMoveProjection(Point position)
    {
        _dragPlaneScreenXVector = null;
        _dragPlaneScreenYVector = null;
        if (_dragStartOnPlane is not { } start)
            return;
        if (TryGetPointOnCadPlane(new Point(position.X + 1, position.Y), start.Z) is { } right)
            _dragPlaneScreenXVector = new WorkspacePoint3(right.X - start.X, right.Y - start.Y, 0);
        if (TryGetPointOnCadPlane(new Point(position.X, position.Y + 1), start.Z) is { } down)
            _dragPlaneScreenYVector = new WorkspacePoint3(down.X - start.X, down.Y - start.Y, 0);
    }
}
