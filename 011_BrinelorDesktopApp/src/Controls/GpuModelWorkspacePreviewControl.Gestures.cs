// Pointer-gesture helpers of the GPU workspace preview (plane picking, move/rotation deltas, gizmo hit,
// box-selection rectangle, rotation guide), written from their callers in .PointerInput.cs and the software
// control's forms (ModelWorkspacePreviewControl.HitTestAndDrag.cs), with the camera ray in place of the 2D projection.
using System;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Brinelor.Desktop.App.Editor;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using Point = Avalonia.Point;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    /// <summary>
    /// Where the camera ray under the pointer meets the CAD plane Z = z; null when the ray runs
    /// parallel to the plane or the plane lies behind the camera.
    /// </summary>
    private WorkspacePoint3? TryGetPointOnCadPlane(Point position, double z)
    {
        if (!_gpuReady || _sceneView?.SceneView.IsInitialized != true)
            return null;
        var ray = _sceneView.SceneView.GetRayFromCamera((float)position.X, (float)position.Y, true);
        var origin = CadCoordinateSystem.YUpToCad(ray.Position);
        var direction = CadCoordinateSystem.YUpToCad(ray.Direction);
        if (Math.Abs(direction.Z) < 1e-6f)
            return null;
        var distance = (z - origin.Z) / direction.Z;
        return distance < 0
            ? null
            : new WorkspacePoint3(origin.X + direction.X * distance, origin.Y + direction.Y * distance, z);
    }

    /// <summary>
    /// Total world X/Y offset from the press point, both taken on the plane of the press.
    /// </summary>
    private (double X, double Y) CalculateMoveDelta(Point position) =>
        _dragStartOnPlane is { } start && TryGetPointOnCadPlane(position, start.Z) is { } current
            ? (current.X - start.X, current.Y - start.Y)
            : (0d, 0d);

    private void UpdateBoxSelectionVisual()
    {
        var rectangle = OrcaViewportInteractionPolicy.CreateSelectionRectangle(
            _boxSelectionStart.X, _boxSelectionStart.Y, _boxSelectionCurrent.X, _boxSelectionCurrent.Y);
        Canvas.SetLeft(_boxSelectionRectangle, rectangle.Left);
        Canvas.SetTop(_boxSelectionRectangle, rectangle.Top);
        _boxSelectionRectangle.Width = rectangle.Right - rectangle.Left;
        _boxSelectionRectangle.Height = rectangle.Bottom - rectangle.Top;
        _boxSelectionRectangle.IsVisible = _isBoxSelecting;
    }

    /// <summary>
    /// The axis of the nearest gizmo node under the pointer. Gizmo nodes draw on the overlay layer,
    /// so a gizmo hit wins over any model in front of it.
    /// </summary>
    private WorkspaceTransformAxis? TryHitGizmo(Point position)
    {
        if (!_gpuReady || _sceneView?.SceneView.IsInitialized != true || _gizmoNodeAxes.Count == 0)
            return null;
        var ray = _sceneView.SceneView.GetRayFromCamera((float)position.X, (float)position.Y, true);
        foreach (var hit in _sceneView.Scene.GetAllHitObjects(ray).OrderBy(hit => hit.DistanceToRayOrigin))
        {
            if (hit.HitSceneNode is { } node && _gizmoNodeAxes.TryGetValue(node, out var axis))
                return axis;
        }
        return null;
    }

    /// <summary>
    /// Pointer angle in the rotation plane of the axis, measured as the software control does: in
    /// the skewed basis of the projected 0° and 90° ring points, which undoes the ellipse of the
    /// projected circle. A normalized radius of 1 is on the ring.
    /// </summary>
    private bool TryGetRotationPointer(
        WorkspaceTransformAxis axis,
        Point pointer,
        out double angleDegrees,
        out double normalizedRadius)
    {
        angleDegrees = 0;
        normalizedRadius = 0;
        if (Snapshot is not { } snapshot)
            return false;
        var geometry = GetSelectionRotationGeometry(snapshot);
        var center = _dragSelectionPivot ?? geometry.Center;
        if (ProjectCadPoint(ToCadVector(center)) is not { } screenCenter ||
            ProjectCadPoint(ToCadVector(OrcaViewportInteractionPolicy.CreateRotationPlanePoint(center, axis, geometry.Radius, 0))) is not { } first ||
            ProjectCadPoint(ToCadVector(OrcaViewportInteractionPolicy.CreateRotationPlanePoint(center, axis, geometry.Radius, 90))) is not { } second)
            return false;
        var xAxis = first - screenCenter;
        var yAxis = second - screenCenter;
        var point = pointer - screenCenter;
        var determinant = xAxis.X * yAxis.Y - yAxis.X * xAxis.Y;
        // An edge-on ring has parallel axes on screen and no planar angle.
        if (Math.Abs(determinant) < 0.0001)
            return false;
        var x = (point.X * yAxis.Y - yAxis.X * point.Y) / determinant;
        var y = (xAxis.X * point.Y - point.X * xAxis.Y) / determinant;
        angleDegrees = Math.Atan2(y, x) * 180 / Math.PI;
        normalizedRadius = Math.Sqrt(x * x + y * y);
        return double.IsFinite(angleDegrees) && double.IsFinite(normalizedRadius);
    }

    private static Vector3 ToCadVector(WorkspacePoint3 point) => new((float)point.X, (float)point.Y, (float)point.Z);

    /// <summary>
    /// Rotation delta of the dragged axis from the drag-start angle (snapped by the pointer's band);
    /// an edge-on ring gives no rotation.
    /// </summary>
    private (double Primary, double Secondary) CalculatePlanarRotationDelta(Point position)
    {
        if (!TryGetRotationPointer(_dragAxis, position, out var pointerAngle, out var normalizedRadius))
        {
            ReportRotationGuide(null);
            return (0d, 0d);
        }
        _rotationPreviewAngleDegrees = OrcaViewportInteractionPolicy.CalculatePlanarRotationDegrees(
            _rotationStartAngleDegrees, pointerAngle, normalizedRadius);
        ReportRotationGuide(_dragAxis, normalizedRadius);
        return (_rotationPreviewAngleDegrees, 0d);
    }

    private void UpdateRotationGuidePointer(Point pointer)
    {
        if (GizmoMode != WorkspaceGizmoMode.Rotate || Snapshot is not { } snapshot ||
            GetVisibleSelectedObject(snapshot) is null)
        {
            ReportRotationGuide(null);
            return;
        }
        // While hovering, the guide follows the axis under the pointer; during a drag, or a
        // pending drag, it stays on the dragged axis.
        var axis = (!_isDragging && !_isObjectDragPending)
            ? TryHitGizmo(pointer) ?? TransformAxis
            : _dragAxis;
        if (axis is WorkspaceTransformAxis.X or WorkspaceTransformAxis.Y or WorkspaceTransformAxis.Z &&
            TryGetRotationPointer(axis, pointer, out _, out var normalizedRadius))
        {
            ReportRotationGuide(axis, normalizedRadius);
        }
        else ReportRotationGuide(null);
    }
}
