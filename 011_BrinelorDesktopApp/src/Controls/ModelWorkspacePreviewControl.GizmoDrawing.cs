/*
 * Draws the workspace preview's overlays (cut-connector outlines, surface brush cursor,
 * build-volume axes and the move/rotate/scale gizmo) and maps pointer positions back to gizmo
 * handles. CreateGizmoGeometry turns the selection bounds, pivot and rotation geometry into
 * screen-space points. DrawGizmo and HitTestGizmo both build that geometry, so drawing and picking
 * use the same handle layout. DrawGizmo passes the drag rotation geometry and pivot overrides,
 * while HitTestGizmo does not, so during a drag the picked positions can differ from the drawn
 * ones. Handle sizes and pick distances are fixed pixel values, independent of zoom.
 */
#pragma warning disable IDE0005
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Brinelor.Desktop.Workspace;
using System;
using System.Collections.Generic;
using System.Linq;
using Brinelor.Desktop.App.Editor;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl : Control
{
    /// <summary>
    /// Builds a regular polygon in world space: 3, 4 or 6 corners for the matching shapes and 32
    /// for any other shape, which approximates a circle. The points lie in the plane through Center
    /// spanned by AxisU and AxisV, and those axes' lengths scale the result. No closing point is
    /// repeated. Example: a Square with rotation 0 and Radius 2 puts index 1 at angle π/2, so u = 0
    /// and v = 2, giving Center + 2·AxisV.
    /// </summary>
    private static WorkspacePoint3[] CreateCutConnectorOutline(WorkspaceCutConnectorPreview preview)
    {
        var segments = preview.Connector.Shape switch
        {
            WorkspaceCutConnectorShape.Triangle => 3,
            WorkspaceCutConnectorShape.Square => 4,
            WorkspaceCutConnectorShape.Hexagon => 6,
            _ => 32
        };
        // Degrees to radians, so the first corner sits at the connector's rotation angle rather
        // than at angle 0.
        var rotation = preview.Connector.RotationDegrees * Math.PI / 180.0;
        var points = new WorkspacePoint3[segments];
        for (var index = 0; index < segments; index++)
        {
            // Corners are spaced evenly by 2π/segments and offset by the rotation.
            var angle = rotation + (Math.PI * 2.0 * index / segments);
            var u = Math.Cos(angle) * preview.Radius;
            var v = Math.Sin(angle) * preview.Radius;
            points[index] = new WorkspacePoint3(
                preview.Center.X + preview.AxisU.X * u + preview.AxisV.X * v,
                preview.Center.Y + preview.AxisU.Y * u + preview.AxisV.Y * v,
                preview.Center.Z + preview.AxisU.Z * u + preview.AxisV.Z * v);
        }

        return points;
    }

    /// <summary>
    /// Returns without drawing unless the mode passes IsSurfacePaintMode and a surface point is
    /// present. The colour cases below only take effect for modes that pass that check.
    /// </summary>
    private static void DrawBrushCursor(DrawingContext context, Projection projection, WorkspaceGizmoMode mode, WorkspacePoint3? surfacePoint, double brushRadius)
    {
        if (!IsSurfacePaintMode(mode) || surfacePoint is not { } value)
        {
            return;
        }

        var color = mode switch
        {
            WorkspaceGizmoMode.SupportEnforcerPaint => Color.Parse("#2AA66D"),
            WorkspaceGizmoMode.SupportBlockerPaint => Color.Parse("#D75B5B"),
            WorkspaceGizmoMode.MaterialPaint => Color.Parse("#B64BD6"),
            WorkspaceGizmoMode.Measure => Color.Parse("#F29B38"),
            WorkspaceGizmoMode.ErasePaint => Color.Parse("#64748B"),
            WorkspaceGizmoMode.LayOnFace => Color.Parse("#2F7CF6"),
            WorkspaceGizmoMode.Workplane => Color.Parse("#8A67E8"),
            _ => Color.Parse("#2F7CF6")
        };
        var center = projection.ToScreen(projection.Project(value));
        // Pick and placement modes use a fixed 8 px marker. The other modes scale the brush radius
        // to screen pixels and clamp it to 5..28. Example: brushRadius 4 at Scale 3 gives 6.6 px,
        // while brushRadius 20 gives 33, which is clamped to 28.
        var radius = mode is WorkspaceGizmoMode.Measure or WorkspaceGizmoMode.Workplane
            or WorkspaceGizmoMode.LayOnFace
            ? 8
            : Math.Clamp(brushRadius * projection.Scale * 0.55, 5, 28);
        var pen = new Pen(new SolidColorBrush(color), 2, DashStyle.Dash);
        // The vertical radius is 0.72 of the horizontal one, so the ring is flattened. Two 8 px
        // strokes then mark the exact hit point as a cross.
        context.DrawEllipse(null, pen, center, radius, radius * 0.72);
        context.DrawLine(pen, new Point(center.X - 4, center.Y), new Point(center.X + 4, center.Y));
        context.DrawLine(pen, new Point(center.X, center.Y - 4), new Point(center.X, center.Y + 4));
    }

    private static void DrawAxes(DrawingContext context, BuildVolume volume, Projection projection)
    {
        // Each axis is at most 25 world units long and never longer than the volume's extent on
        // that axis. Example: a Width of 20 gives a 20-unit X arrow.
        var origin = projection.ToScreen(projection.Project(0, 0, 0));
        var xEnd = projection.ToScreen(projection.Project(Math.Min(25, volume.Width), 0, 0));
        var yEnd = projection.ToScreen(projection.Project(0, Math.Min(25, volume.Depth), 0));
        var zEnd = projection.ToScreen(projection.Project(0, 0, Math.Min(25, volume.Height)));

        DrawAxisArrow(context, origin, xEnd, "#E34D59");
        DrawAxisArrow(context, origin, yEnd, "#36A269");
        DrawAxisArrow(context, origin, zEnd, "#347CE1");
        // The origin dot is drawn after the three arrows so it sits on top of their shared start.
        context.DrawEllipse(new SolidColorBrush(Color.Parse("#435268")), null, origin, 2.5, 2.5);
    }

    private static void DrawAxisArrow(DrawingContext context, Point origin, Point end, string color)
    {
        var pen = new Pen(new SolidColorBrush(Color.Parse(color)), 2);
        context.DrawLine(pen, origin, end);
        // The arrowhead is two strokes from the tip back to a point 7 px behind it, each offset
        // 3.5 px along the screen-space normal.
        Vector delta = end - origin;
        // The 0.001 floor prevents division by zero when both ends project to the same pixel. In
        // that case direction is the zero vector and both head strokes collapse onto the tip.
        var length = Math.Max(0.001, delta.Length);
        var direction = delta / length;
        var normal = new Vector(-direction.Y, direction.X);
        var arrowBase = end - (direction * 7);
        context.DrawLine(pen, end, arrowBase + (normal * 3.5));
        context.DrawLine(pen, end, arrowBase - (normal * 3.5));
    }

    private void DrawGizmo(DrawingContext context, ModelWorkspaceSnapshot snapshot, Projection projection, WorkspaceGizmoMode mode, WorkspaceTransformAxis axis, WorkspaceTransformAxis? hoverAxis)
    {
        // Gizmo is only shown when there is a visible selected object.
        if (GetVisibleSelectedObject(snapshot) is null)
        {
            return;
        }

        // Pivot priority is _transientVisualPivot, then _dragSelectionPivot, then the centre of
        // the selection bounds inside CreateGizmoGeometry. _dragRotationGeometry, when set,
        // replaces the rotation geometry computed from the snapshot.
        var geometry = CreateGizmoGeometry(
            snapshot,
            projection,
            _dragRotationGeometry,
            _transientVisualPivot ?? _dragSelectionPivot,
            ScaleAxisHandlesEnabled);
        // A hovered axis takes precedence over the current axis for highlighting.
        var activeAxis = hoverAxis ?? axis;

        var dark = new Pen(new SolidColorBrush(Color.Parse("#2F7CF6")), 2.5)
        {
            DashStyle = null
        };

        // In Rotate mode the centre marker sits at the rotation geometry's centre, which can
        // differ from the move/scale pivot.
        var center = mode == WorkspaceGizmoMode.Rotate ? geometry.RotationCenter : geometry.Center;
        context.DrawEllipse(new SolidColorBrush(Color.Parse("#FFFFFF")), dark, center, 5, 5);

        switch (mode)
        {
            case WorkspaceGizmoMode.Move:
                // Plane squares are drawn before the arrows, so the arrows paint over them where
                // they overlap.
                DrawPlaneHandle(context, geometry.XYPlane, "#F2C94C", activeAxis == WorkspaceTransformAxis.XY);
                DrawPlaneHandle(context, geometry.XZPlane, "#C36BE0", activeAxis == WorkspaceTransformAxis.XZ);
                DrawPlaneHandle(context, geometry.YZPlane, "#43B6C7", activeAxis == WorkspaceTransformAxis.YZ);
                DrawGizmoArrow(context, geometry.Center, geometry.XHandle, "#E34D59", activeAxis == WorkspaceTransformAxis.X);
                DrawGizmoArrow(context, geometry.Center, geometry.YHandle, "#36A269", activeAxis == WorkspaceTransformAxis.Y);
                DrawGizmoArrow(context, geometry.Center, geometry.ZHandle, "#2F7CF6", activeAxis == WorkspaceTransformAxis.Z);
                break;
            case WorkspaceGizmoMode.Rotate:
                // While the rotation dial is visible it replaces the rings and handles entirely,
                // using the drag axis and the start and preview angles.
                if (IsRotationDialVisible)
                {
                    DrawRotationDial(
                        context,
                        geometry,
                        _dragAxis,
                        _rotationStartAngleDegrees,
                        _rotationPreviewAngleDegrees);
                    break;
                }

                // One point on each ring is chosen as a grab handle. HitTestGizmo uses the same
                // selection, so the drawn handle is the one that can be picked.
                var rotationHandleIndices = SelectRotationHandleIndices(geometry);
                DrawGizmoRing(context, geometry.XRing, "#E34D59", activeAxis == WorkspaceTransformAxis.X);
                DrawGizmoRing(context, geometry.YRing, "#36A269", activeAxis == WorkspaceTransformAxis.Y);
                DrawGizmoRing(context, geometry.ZRing, "#2F7CF6", activeAxis == WorkspaceTransformAxis.Z);
                DrawRotationHandle(context, geometry.XRing, rotationHandleIndices.X, "#E34D59", activeAxis == WorkspaceTransformAxis.X);
                DrawRotationHandle(context, geometry.YRing, rotationHandleIndices.Y, "#36A269", activeAxis == WorkspaceTransformAxis.Y);
                DrawRotationHandle(context, geometry.ZRing, rotationHandleIndices.Z, "#2F7CF6", activeAxis == WorkspaceTransformAxis.Z);
                break;
            case WorkspaceGizmoMode.Scale:
                // The footprint outline is always drawn in Scale mode, and the uniform corner
                // boxes follow it whether or not per-axis handles are enabled.
                DrawPolyline(context, geometry.ScaleFootprint, "#58C7C9", 2);
                if (ScaleAxisHandlesEnabled)
                {
                    DrawScaleAxis(context, geometry.XScaleHandles, "#E34D59", activeAxis == WorkspaceTransformAxis.X);
                    DrawScaleAxis(context, geometry.YScaleHandles, "#63B72E", activeAxis == WorkspaceTransformAxis.Y);
                    // Z is drawn as a line from the centre to a single box, while X and Y each use
                    // a segment with a box at both ends.
                    DrawScaleHandle(context, geometry.Center, geometry.ZScaleHandle, "#2F7CF6", activeAxis == WorkspaceTransformAxis.Z);
                }

                foreach (var handle in geometry.UniformScaleHandles)
                {
                    DrawScaleBox(context, handle, "#27BFC2", activeAxis == WorkspaceTransformAxis.Uniform);
                }
                break;
            default:
                // Modes without their own gizmo show only a 12 px ring around the centre.
                context.DrawEllipse(null, dark, geometry.Center, 12, 12);
                break;
        }
    }

    private WorkspaceTransformAxis? HitTestGizmo(ModelWorkspaceSnapshot snapshot, Projection projection, Point point, WorkspaceGizmoMode mode)
    {
        // Only Move, Rotate and Scale can be picked, and only while a visible object is selected.
        // Otherwise the result is null.
        if (GetVisibleSelectedObject(snapshot) is null || mode is not (WorkspaceGizmoMode.Move or WorkspaceGizmoMode.Rotate or WorkspaceGizmoMode.Scale))
        {
            return null;
        }

        // Built without the drag overrides, so it uses the bounds centre and the rotation geometry
        // computed from the snapshot.
        var geometry = CreateGizmoGeometry(snapshot, projection, scaleAxisHandlesEnabled: ScaleAxisHandlesEnabled);
        if (mode == WorkspaceGizmoMode.Move)
        {
            // Plane squares are tested before the axis arrows, so a point inside a square picks
            // the plane even if it is also near an arrow.
            if (ContainsPoint(geometry.XYPlane, point)) return WorkspaceTransformAxis.XY;
            if (ContainsPoint(geometry.XZPlane, point)) return WorkspaceTransformAxis.XZ;
            if (ContainsPoint(geometry.YZPlane, point)) return WorkspaceTransformAxis.YZ;
        }

        if (mode == WorkspaceGizmoMode.Scale)
        {
            // Each test uses a 12 px radius around the handle centres. Uniform corners are checked
            // first, so they win where they overlap X or Y boxes.
            if (geometry.UniformScaleHandles.Any(handle => DistanceOnScreen(point, handle) <= 12)) return WorkspaceTransformAxis.Uniform;
            if (geometry.XScaleHandles.Any(handle => DistanceOnScreen(point, handle) <= 12)) return WorkspaceTransformAxis.X;
            if (geometry.YScaleHandles.Any(handle => DistanceOnScreen(point, handle) <= 12)) return WorkspaceTransformAxis.Y;
            // Z is only pickable when per-axis handles are enabled. It also accepts points within
            // 7 px of the line from the centre to the Z box.
            if (ScaleAxisHandlesEnabled
                && (DistanceOnScreen(point, geometry.ZScaleHandle) <= 12
                    || DistanceToSegment(point, geometry.Center, geometry.ZScaleHandle) <= 7))
            {
                return WorkspaceTransformAxis.Z;
            }

            // Scale mode ends here and never falls through to the arrow or ring tests.
            return null;
        }

        // This loop only returns for Move. In Rotate mode it runs without matching, and control
        // reaches the ring tests.
        foreach (var candidate in new[]
        {
            (Axis: WorkspaceTransformAxis.X, Handle: geometry.XHandle),
            (Axis: WorkspaceTransformAxis.Y, Handle: geometry.YHandle),
            (Axis: WorkspaceTransformAxis.Z, Handle: geometry.ZHandle)
        })
        {
            var axis = candidate.Axis;
            var handle = candidate.Handle;
            // An arrow is hit within 11 px of its tip or within 7 px of its shaft. X is tested
            // before Y and Y before Z, so X wins where they overlap.
            if (mode == WorkspaceGizmoMode.Move && (DistanceOnScreen(point, handle) <= 11 || DistanceToSegment(point, geometry.Center, handle) <= 7))
            {
                return axis;
            }
        }

        if (mode == WorkspaceGizmoMode.Rotate)
        {
            var indices = SelectRotationHandleIndices(geometry);
            foreach (var candidate in new[]
            {
                (Axis: WorkspaceTransformAxis.X, Handle: geometry.XRing[indices.X]),
                (Axis: WorkspaceTransformAxis.Y, Handle: geometry.YRing[indices.Y]),
                (Axis: WorkspaceTransformAxis.Z, Handle: geometry.ZRing[indices.Z])
            })
            {
                var axis = candidate.Axis;
                var handle = candidate.Handle;
                // Ring grab handles use a generous 24 px radius and are checked before the ring
                // lines themselves.
                if (DistanceOnScreen(point, handle) <= 24)
                {
                    return axis;
                }
            }

            // Otherwise the nearest ring is taken. OrderBy is a stable sort, so X wins over Y and
            // Y over Z on equal distances.
            var closest = new[]
            {
                (Axis: WorkspaceTransformAxis.X, Distance: DistanceToPolyline(point, geometry.XRing)),
                (Axis: WorkspaceTransformAxis.Y, Distance: DistanceToPolyline(point, geometry.YRing)),
                (Axis: WorkspaceTransformAxis.Z, Distance: DistanceToPolyline(point, geometry.ZRing))
            }.OrderBy(item => item.Distance).First();
            // That nearest ring only counts if it lies within 10 px.
            if (closest.Distance <= 10)
            {
                return closest.Axis;
            }
        }

        return null;
    }

    private static GizmoGeometry CreateGizmoGeometry(
        ModelWorkspaceSnapshot snapshot,
        Projection projection,
        OrcaRotationGeometry? rotationGeometryOverride = null,
        WorkspacePoint3? selectionPivotOverride = null,
        bool scaleAxisHandlesEnabled = true)
    {
        var bounds = OrcaViewportInteractionPolicy.CalculateSelectionBounds(snapshot);
        var centerX = (bounds.MinX + bounds.MaxX) / 2;
        var centerY = (bounds.MinY + bounds.MaxY) / 2;
        var centerZ = (bounds.MinZ + bounds.MaxZ) / 2;
        // The handle length is 0.55 of the largest bounds dimension, clamped to 14..38 world
        // units. Examples: 40×20×10 gives 22, a 100-unit side gives 38, and a 10-unit cube gives
        // 14.
        var length = Math.Clamp(Math.Max(bounds.Width, Math.Max(bounds.Depth, bounds.Height)) * 0.55, 14, 38);
        // The plane squares span from 0.15 to 0.34 of the handle length along each of their two
        // axes. With length 22 that is 3.3 to 7.48 units.
        var offset = length * 0.15;
        var handleOffset = length * 0.34;
        // The scale margin is 0.08 of the larger horizontal size, clamped to 3..8. Example: a
        // width of 40 gives 3.2.
        var xy = Math.Clamp(Math.Max(bounds.Width, bounds.Depth) * 0.08, 3, 8);
        var visualPivot = selectionPivotOverride ?? new WorkspacePoint3(centerX, centerY, centerZ);
        // After this point the centre coordinates are the pivot's. The arrows, planes, Z scale
        // handle and the fixed coordinate of the X/Y scale handles follow the pivot, while the
        // footprint and scale extents still use the raw bounds.
        centerX = visualPivot.X;
        centerY = visualPivot.Y;
        centerZ = visualPivot.Z;
        // The rotation rings use their own geometry and centre, independent of the pivot above.
        var rotationGeometry = rotationGeometryOverride ?? OrcaViewportInteractionPolicy.CalculateSelectionRotationGeometry(snapshot);
        var rotationCenterWorld = rotationGeometry.Center;
        Point ToScreen(double x, double y, double z) => projection.ToScreen(projection.Project(x, y, z));
        Point[] ToScreenAll(WorkspacePoint3[] points) => points.Select(item => projection.ToScreen(projection.Project(item))).ToArray();
        // The footprint lies on the bounds' bottom (MinZ), grown by the margin. It repeats its
        // first point so a polyline closes the rectangle.
        var footprint = new[]
        {
            ToScreen(bounds.MinX - xy, bounds.MinY - xy, bounds.MinZ),
            ToScreen(bounds.MaxX + xy, bounds.MinY - xy, bounds.MinZ),
            ToScreen(bounds.MaxX + xy, bounds.MaxY + xy, bounds.MinZ),
            ToScreen(bounds.MinX - xy, bounds.MaxY + xy, bounds.MinZ),
            ToScreen(bounds.MinX - xy, bounds.MinY - xy, bounds.MinZ)
        };

        var center = projection.ToScreen(projection.Project(visualPivot));
        var rotationCenter = projection.ToScreen(projection.Project(rotationCenterWorld));
        var xHandle = ToScreen(centerX + length, centerY, centerZ);
        var yHandle = ToScreen(centerX, centerY + length, centerZ);
        var zHandle = ToScreen(centerX, centerY, centerZ + length);
        var xyPlane = ToScreenAll(new[]
        {
            new WorkspacePoint3(centerX + offset, centerY + offset, centerZ),
            new WorkspacePoint3(centerX + handleOffset, centerY + offset, centerZ),
            new WorkspacePoint3(centerX + handleOffset, centerY + handleOffset, centerZ),
            new WorkspacePoint3(centerX + offset, centerY + handleOffset, centerZ)
        });
        var xzPlane = ToScreenAll(new[]
        {
            new WorkspacePoint3(centerX + offset, centerY, centerZ + offset),
            new WorkspacePoint3(centerX + handleOffset, centerY, centerZ + offset),
            new WorkspacePoint3(centerX + handleOffset, centerY, centerZ + handleOffset),
            new WorkspacePoint3(centerX + offset, centerY, centerZ + handleOffset)
        });
        var yzPlane = ToScreenAll(new[]
        {
            new WorkspacePoint3(centerX, centerY + offset, centerZ + offset),
            new WorkspacePoint3(centerX, centerY + handleOffset, centerZ + offset),
            new WorkspacePoint3(centerX, centerY + handleOffset, centerZ + handleOffset),
            new WorkspacePoint3(centerX, centerY + offset, centerZ + handleOffset)
        });
        // One ring per axis, each built from the shared rotation geometry and its world centre.
        var xRing = CreateRotationRing(WorkspaceTransformAxis.X, projection, rotationGeometry, rotationCenterWorld);
        var yRing = CreateRotationRing(WorkspaceTransformAxis.Y, projection, rotationGeometry, rotationCenterWorld);
        var zRing = CreateRotationRing(WorkspaceTransformAxis.Z, projection, rotationGeometry, rotationCenterWorld);
        // When per-axis handles are disabled these arrays are empty. DrawScaleAxis then returns
        // early and the hit-test Any calls find nothing.
        var xScale = scaleAxisHandlesEnabled
            ? new[]
            {
                ToScreen(bounds.MinX - xy, centerY, bounds.MinZ),
                ToScreen(bounds.MaxX + xy, centerY, bounds.MinZ)
            }
            : Array.Empty<Point>();
        var yScale = scaleAxisHandlesEnabled
            ? new[]
            {
                ToScreen(centerX, bounds.MinY - xy, bounds.MinZ),
                ToScreen(centerX, bounds.MaxY + xy, bounds.MinZ)
            }
            : Array.Empty<Point>();
        // When disabled, the Z handle collapses onto the pivot. It is neither drawn nor tested in
        // that state.
        var zScale = scaleAxisHandlesEnabled
            ? ToScreen(centerX, centerY, bounds.MaxZ + xy)
            : projection.ToScreen(projection.Project(visualPivot));
        // The four distinct footprint corners, without the repeated closing point.
        var uniform = new[]
        {
            footprint[0],
            footprint[1],
            footprint[2],
            footprint[3]
        };
        return new GizmoGeometry(center, rotationCenter, xHandle, yHandle, zHandle, xyPlane, xzPlane, yzPlane, xRing, yRing, zRing, xScale, yScale, zScale, uniform, footprint);
    }

    private static void DrawGizmoArrow(DrawingContext context, Point start, Point end, string color, bool emphasized)
    {
        DrawAxisArrow(context, start, end, color);
        // The tip dot grows from 4.5 to 6 px and gains an outline when emphasized.
        context.DrawEllipse(new SolidColorBrush(Color.Parse(color)), emphasized ? new Pen(new SolidColorBrush(Color.Parse("#FFFFFF")), 2) : null, end, emphasized ? 6 : 4.5, emphasized ? 6 : 4.5);
    }

    private static void DrawScaleHandle(DrawingContext context, Point start, Point end, string color, bool emphasized)
    {
        // The shaft widens from 3 to 5 px when emphasized, and the box at its end grows from 10 to
        // 13 px with an outline.
        context.DrawLine(new Pen(new SolidColorBrush(Color.Parse(color)), emphasized ? 5 : 3), start, end);
        double size = emphasized ? 13 : 10;
        context.DrawRectangle(new SolidColorBrush(Color.Parse(color)), emphasized ? new Pen(new SolidColorBrush(Color.Parse("#FFFFFF")), 1.5) : null, new Rect(end.X - size / 2, end.Y - size / 2, size, size));
    }

    private static void DrawScaleAxis(DrawingContext context, IReadOnlyList<Point> handles, string color, bool emphasized)
    {
        // Axes with fewer than two points are skipped. Only the first two points are used.
        if (handles.Count < 2)
        {
            return;
        }

        context.DrawLine(new Pen(new SolidColorBrush(Color.Parse(color)), emphasized ? 4 : 2.2), handles[0], handles[1]);
        DrawScaleBox(context, handles[0], color, emphasized);
        DrawScaleBox(context, handles[1], color, emphasized);
    }

    private static void DrawScaleBox(DrawingContext context, Point handle, string color, bool emphasized)
    {
        // The box is centred on the handle point, 10 px square or 13 px with an outline when
        // emphasized.
        double size = emphasized ? 13 : 10;
        context.DrawRectangle(new SolidColorBrush(Color.Parse(color)), emphasized ? new Pen(new SolidColorBrush(Color.Parse("#FFFFFF")), 1.5) : null, new Rect(handle.X - size / 2, handle.Y - size / 2, size, size));
    }
}
