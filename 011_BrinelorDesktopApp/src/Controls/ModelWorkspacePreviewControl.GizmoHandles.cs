/*
 * Draws and hit-tests the transform gizmo of the software-rendered model preview, and links that
 * preview to projection, snapshots, theme resources and automation. Rotation rings arrive as lists
 * of screen points. SelectRotationHandleIndices picks one handle slot per axis and
 * DrawRotationHandle draws a handle at a slot. Given a start angle and a delta, DrawRotationDial
 * rebuilds a ring as an ellipse from two of its points and draws ticks, the swept arc and a label
 * on it. ContainsPoint and DistanceToPolyline test points against the same screen shapes, and
 * ProjectWorld turns world coordinates into a rotated X, Y and depth.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using Vector = Avalonia.Vector;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class ModelWorkspacePreviewControl : Control
{
    /// <summary>
    /// Strokes each pair of consecutive points and never joins the last point back to the first, so
    /// a closed ring needs its start point repeated at the end; fewer than two points draws
    /// nothing.
    /// </summary>
    private static void DrawPolyline(DrawingContext context, IReadOnlyList<Point> points, string color, double thickness)
    {
        var brush = new SolidColorBrush(Color.Parse(color));
        Pen pen = new Pen(brush.ToImmutable(), thickness, null, PenLineCap.Flat, PenLineJoin.Miter, 10.0);
        for (var i = 1; i < points.Count; i++)
        {
            context.DrawLine(pen, points[i - 1], points[i]);
        }
    }

    /// <summary>
    /// Same segment-by-segment stroke as DrawPolyline, with the width chosen by emphasis (2.5
    /// versus 1.7).
    /// </summary>
    private static void DrawGizmoRing(DrawingContext context, IReadOnlyList<Point> points, string color, bool emphasized)
    {
        var brush = new SolidColorBrush(Color.Parse(color));
        Pen pen = new Pen(brush.ToImmutable(), (emphasized ? 2.5 : 1.7), null, PenLineCap.Flat, PenLineJoin.Miter, 10.0);
        for (var i = 1; i < points.Count; i++)
        {
            context.DrawLine(pen, points[i - 1], points[i]);
        }
    }

    /// <summary>
    /// The axes are resolved in the order X, Y, Z against one shared occupied list, so each later
    /// axis sees the entry points already taken and can avoid them.
    /// </summary>
    private static RotationHandleIndices SelectRotationHandleIndices(GizmoGeometry gizmo)
    {
        var center = new Vector2((float)gizmo.RotationCenter.X, (float)gizmo.RotationCenter.Y);
        List<Vector2> occupied = new List<Vector2>(3);
        return new RotationHandleIndices(SelectRotationEntryIndex(WorkspaceTransformAxis.X, gizmo.XRing), SelectRotationEntryIndex(WorkspaceTransformAxis.Y, gizmo.YRing), SelectRotationEntryIndex(WorkspaceTransformAxis.Z, gizmo.ZRing));

        int SelectRotationEntryIndex(WorkspaceTransformAxis axis, IReadOnlyList<Point> ring)
        {
            // Only the first 64 ring points are offered, which matches the 64-slot wrapping used
            // by DrawRotationHandle.
            var points = ring.Take(64).Select((Point point) => new Vector2((float)point.X, (float)point.Y)).ToArray();
            var entryIndex = OrcaViewportInteractionPolicy.SelectRotationEntryIndex(axis, points, center, occupied);
            occupied.Add(points[entryIndex]);
            return entryIndex;
        }
    }

    private static void DrawRotationHandle(DrawingContext context, IReadOnlyList<Point> ring, int index, string color, bool emphasized)
    {
        // Wraps any index, negative ones included, into 0..63; for example -1 gives ((-1 % 64) +
        // 64) % 64 = 63.
        int wrappedIndex = (index % 64 + 64) % 64;
        var point = ring[wrappedIndex];
        // The tangent is a central difference between the neighbouring slots on both sides,
        // wrapping around, so the ring must hold at least 64 points.
        Vector tangent = (Vector)(ring[(wrappedIndex + 1) % 64] - ring[(wrappedIndex + 63) % 64]);
        // Floors the length so a ring collapsed to a single point does not divide by zero.
        var length = Math.Max(0.001, tangent.Length);
        Vector direction = tangent / length;
        // Rotates the direction by 90 degrees to get the sideways axis for the arrow bases.
        Vector normal = new Vector(0.0 - direction.Y, direction.X);
        double arrowLength = (emphasized ? 16 : 14);
        double arrowHalfWidth = (emphasized ? 7 : 6);
        var brush = new SolidColorBrush(Color.Parse(color));
        var forwardBrush = brush;
        var backwardBrush = brush;
        ImmutablePen immutablePen = new Pen(new SolidColorBrush(Color.Parse("#FFFFFF")).ToImmutable(), (emphasized ? 1.4 : 0.8), null, PenLineCap.Flat, PenLineJoin.Miter, 10.0).ToImmutable();
        // Two triangles share a base across the ring and point in opposite directions along the
        // tangent, forming a double-headed arrow.
        DrawPolygon(context, new Point[3]
        {
            point + direction * arrowLength,
            point + normal * arrowHalfWidth,
            point - normal * arrowHalfWidth
        }, forwardBrush, immutablePen);
        DrawPolygon(context, new Point[3]
        {
            point - direction * arrowLength,
            point + normal * arrowHalfWidth,
            point - normal * arrowHalfWidth
        }, backwardBrush, immutablePen);
        double squareSize = (emphasized ? 11 : 9);
        // A rounded square centred on the slot is drawn last so it sits above both arrowheads.
        context.DrawRectangle(brush, new Pen(new SolidColorBrush(Color.Parse("#FFFFFF")).ToImmutable(), (emphasized ? 1.5 : 1.0), null, PenLineCap.Flat, PenLineJoin.Miter, 10.0).ToImmutable(), new Rect(point.X - squareSize / 2.0, point.Y - squareSize / 2.0, squareSize, squareSize), 1.5, 1.5);
    }

    private static void DrawRotationDial(DrawingContext context, GizmoGeometry gizmo, WorkspaceTransformAxis axis, double startAngleDegrees, double deltaAngleDegrees)
    {
        // Any axis other than X or Y falls through to the Z ring and colour.
        var ring = axis switch
        {
            WorkspaceTransformAxis.X => gizmo.XRing,
            WorkspaceTransformAxis.Y => gizmo.YRing,
            _ => gizmo.ZRing,
        };
        var color = axis switch
        {
            WorkspaceTransformAxis.X => "#E34D59",
            WorkspaceTransformAxis.Y => "#36A269",
            _ => "#2F7CF6",
        };
        // 65 samples from 0 to 360 degrees inclusive, so the last sample equals the first and the
        // polyline closes.
        Point[] ringPoints = Enumerable.Range(0, 65).Select((int index) => PointOnProjectedRing(gizmo.RotationCenter, ring, index * 360.0 / 64.0, 1.0)).ToArray();
        // A thick stroke with a thinner white stroke on top gives the ring an outlined look; the
        // tick and spoke pens below use the same pairing.
        DrawPolyline(context, ringPoints, "#526176", 2.8);
        DrawPolyline(context, ringPoints, "#FFFFFF", 1.15);
        Pen tickPen = new Pen(new SolidColorBrush(Color.Parse("#526176")).ToImmutable(), 2.2, null, PenLineCap.Flat, PenLineJoin.Miter, 10.0);
        Pen tickHighlightPen = new Pen(new SolidColorBrush(Color.Parse("#FFFFFF")).ToImmutable(), 1.05, null, PenLineCap.Flat, PenLineJoin.Miter, 10.0);
        var spokeBrush = new SolidColorBrush(Color.Parse("#526176"));
        spokeBrush.Opacity = 0.65;
        Pen spokePen = new Pen(spokeBrush.ToImmutable(), 2.3, null, PenLineCap.Flat, PenLineJoin.Miter, 10.0);
        var spokeHighlightBrush = new SolidColorBrush(Color.Parse("#FFFFFF"));
        spokeHighlightBrush.Opacity = 0.92;
        Pen spokeHighlightPen = new Pen(spokeHighlightBrush.ToImmutable(), 1.05, null, PenLineCap.Flat, PenLineJoin.Miter, 10.0);
        // 72 ticks, one every 5 degrees; even ticks (every 10 degrees) reach 1.1 of the radius and
        // odd ones 1.05.
        for (var i = 0; i < 72; i++)
        {
            Point tickStart = PointOnProjectedRing(gizmo.RotationCenter, ring, i * 5, 1.0);
            Point tickEnd = PointOnProjectedRing(gizmo.RotationCenter, ring, i * 5, (i % 2 == 0) ? 1.1 : 1.05);
            context.DrawLine(tickPen, tickStart, tickEnd);
            context.DrawLine(tickHighlightPen, tickStart, tickEnd);
        }
        // Eight spokes every 45 degrees, running from one third to two thirds of the radius.
        for (var j = 0; j < 8; j++)
        {
            Point spokeStart = PointOnProjectedRing(gizmo.RotationCenter, ring, j * 45, 0.3333333333333333);
            Point spokeEnd = PointOnProjectedRing(gizmo.RotationCenter, ring, j * 45, 0.6666666666666666);
            context.DrawLine(spokePen, spokeStart, spokeEnd);
            context.DrawLine(spokeHighlightPen, spokeStart, spokeEnd);
        }
        // Marks the start angle with a line from the centre out past the ring to 1.15 of the
        // radius.
        context.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#59636F")).ToImmutable(), 1.2, null, PenLineCap.Flat, PenLineJoin.Miter, 10.0), gizmo.RotationCenter, PointOnProjectedRing(gizmo.RotationCenter, ring, startAngleDegrees, 1.15));
        var endAngleDegrees = startAngleDegrees + deltaAngleDegrees;
        // About one segment per 3 degrees swept, at least two; a delta of 10 gives ceil(3.33) = 4
        // segments and 5 points, and a delta of 0 gives 2 segments that all sit on one point.
        var arcSegments = Math.Max(2, (int)Math.Ceiling(Math.Abs(deltaAngleDegrees) / 3.0));
        Point[] points = Enumerable.Range(0, arcSegments + 1).Select((int index) => PointOnProjectedRing(gizmo.RotationCenter, ring, startAngleDegrees + deltaAngleDegrees * (double)index / (double)arcSegments, 1.15)).ToArray();
        DrawPolyline(context, points, color, 3.0);
        Point endPoint = PointOnProjectedRing(gizmo.RotationCenter, ring, endAngleDegrees, 1.15);
        Point[] handleRing = Enumerable.Range(0, 65).Select((int index) => PointOnProjectedRing(gizmo.RotationCenter, ring, index * 360.0 / 64.0, 1.15)).ToArray();
        // Converts the end angle into a 64-slot index; 90 degrees gives 16, and -45 degrees gives
        // round(-8) = -8, wrapped to 56.
        var handleIndex = ((int)Math.Round(endAngleDegrees / 360.0 * 64.0) % 64 + 64) % 64;
        DrawRotationHandle(context, handleRing, handleIndex, color, emphasized: true);
        // The format prints an explicit sign and at most one decimal, with zero shown as plain 0,
        // for example "X: +12.5°".
        FormattedText formattedText = new FormattedText($"{axis}: {deltaAngleDegrees:+0.#;-0.#;0}°", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 13.0, new SolidColorBrush(Color.Parse("#FFFFFF")).ToImmutable());
        // The label goes to the right of the end point when that point is at or left of the centre
        // and to its left otherwise, so it sits on the outer side of the dial.
        double labelX = ((endPoint.X <= gizmo.RotationCenter.X) ? (endPoint.X + 12.0) : (endPoint.X - formattedText.Width - 18.0));
        double labelY = endPoint.Y - formattedText.Height - 8.0;
        // A label that would start within 6 pixels of the top is moved below the end point.
        if (labelY < 6.0)
        {
            labelY = endPoint.Y + 8.0;
        }
        Point location = new Point(labelX, labelY);
        // The rounded background is padded by 6 on each side horizontally and 3 vertically around
        // the text.
        context.DrawRectangle(new SolidColorBrush(Color.Parse("#D9272F3A")).ToImmutable(), null, new Rect(location.X - 6.0, location.Y - 3.0, formattedText.Width + 12.0, formattedText.Height + 6.0), 4.0, 4.0);
        context.DrawText(formattedText, location);
    }

    /// <summary>
    /// Treats ring[0] and ring[16], a quarter of 64 slots, as the projected 0 and 90 degree radii,
    /// so any angle maps to center + (u·cos + v·sin)·scale on the ellipse; the ring needs at least
    /// 17 points, and scale 1 lies on the ring.
    /// </summary>
    private static Point PointOnProjectedRing(Point center, IReadOnlyList<Point> ring, double degrees, double scale)
    {
        var radians = degrees * Math.PI / 180.0;
        Vector startOffset = (Vector)(ring[0] - center);
        Vector quarterOffset = (Vector)(ring[16] - center);
        return center + (startOffset * Math.Cos(radians) + quarterOffset * Math.Sin(radians)) * scale;
    }

    /// <summary>
    /// The fill uses 0.55 opacity when emphasized and 0.28 otherwise, while the outline keeps the
    /// colour fully opaque.
    /// </summary>
    private static void DrawPlaneHandle(DrawingContext context, IReadOnlyList<Point> points, string color, bool emphasized)
    {
        var brush1 = new SolidColorBrush(Color.Parse(color));
        brush1.Opacity = (emphasized ? 0.55 : 0.28);
        var brush = brush1;
        DrawPolygon(context, points, brush.ToImmutable(), new Pen(new SolidColorBrush(Color.Parse(color)).ToImmutable(), (emphasized ? 2.5 : 1.2), null, PenLineCap.Flat, PenLineJoin.Miter, 10.0).ToImmutable());
    }

    /// <summary>
    /// Even-odd ray casting: counts how many edges a horizontal ray going right from the point
    /// crosses, and an odd count means inside; an empty polygon returns false.
    /// </summary>
    private static bool ContainsPoint(IReadOnlyList<Point> polygon, Point point)
    {
        var inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var vertex = polygon[i];
            var previous = polygon[j];
            // The first test requires the edge to straddle the point's Y, which also keeps the
            // divisor nonzero in the intersection X.
            if (vertex.Y > point.Y != previous.Y > point.Y && point.X < (previous.X - vertex.X) * (point.Y - (double)vertex.Y) / (previous.Y - (double)vertex.Y) + (double)vertex.X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>
    /// Returns double.MaxValue when there are fewer than two points, so such a shape never counts
    /// as near.
    /// </summary>
    private static double DistanceToPolyline(Point point, IReadOnlyList<Point> points)
    {
        double distance = double.MaxValue;
        for (var i = 1; i < points.Count; i++)
        {
            distance = Math.Min(distance, DistanceToSegment(point, points[i - 1], points[i]));
        }
        return distance;
    }

    /// <summary>
    /// Projects the point onto the segment and clamps the parameter to the segment; start (0,0),
    /// end (10,0) and point (15,3) give t = 1.5, clamped to 1, so the distance to (10,0) is about
    /// 5.83.
    /// </summary>
    private static double DistanceToSegment(Point point, Point start, Point end)
    {
        var dx = end.X - (double)start.X;
        var dy = end.Y - (double)start.Y;
        var lengthSquared = dx * dx + dy * dy;
        // A near-zero-length segment is measured as a single point, which avoids dividing by zero.
        if (lengthSquared <= 1E-06)
        {
            return DistanceOnScreen(point, start);
        }
        var t = Math.Clamp((((double)point.X - start.X) * dx + ((double)point.Y - start.Y) * dy) / lengthSquared, 0.0, 1.0);
        return DistanceOnScreen(point, new Point(start.X + dx * t, start.Y + dy * t));
    }

    /// <summary>
    /// Builds one closed, filled figure from the points in order; the list must not be empty
    /// because points[0] starts the figure.
    /// </summary>
    private static void DrawPolygon(DrawingContext context, IReadOnlyList<Point> points, IBrush brush, IPen? pen)
    {
        var streamGeometry = new StreamGeometry();
        using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
        {
            streamGeometryContext.BeginFigure(points[0], isFilled: true);
            foreach (Point item in points.Skip(1))
            {
                streamGeometryContext.LineTo(item, isStroked: true);
            }
            streamGeometryContext.EndFigure(isClosed: true);
        }
        context.DrawGeometry(brush, pen, streamGeometry);
    }

    private static ProjectedPoint ProjectWorld(WorkspacePoint3 point, double heading, double attitude)
    {
        return ProjectWorld(point.X, point.Y, point.Z, heading, attitude);
    }

    /// <summary>
    /// Rotates by heading around the vertical axis, then tilts by attitude; with both angles at
    /// zero the result is (x, -z) with depth -y.
    /// </summary>
    private static ProjectedPoint ProjectWorld(double x, double y, double z, double heading, double attitude)
    {
        var cosHeading = Math.Cos(heading);
        var sinHeading = Math.Sin(heading);
        var cosAttitude = Math.Cos(attitude);
        var sinAttitude = Math.Sin(attitude);
        var rotatedY = x * sinHeading - y * cosHeading;
        return new ProjectedPoint(x * cosHeading + y * sinHeading, rotatedY * sinAttitude - z * cosAttitude, rotatedY * cosAttitude + z * sinAttitude);
    }

    internal static SoftwareProjectedPoint ProjectBuildPoint(WorkspacePoint3 point, float heading, float attitude)
    {
        // Converts the angles from degrees to radians and negates them before projecting.
        ProjectedPoint projectedPoint = ProjectWorld(point.X, point.Y, point.Z, (0.0 - heading) * Math.PI / 180.0, (0.0 - attitude) * Math.PI / 180.0);
        return new SoftwareProjectedPoint(projectedPoint.X, projectedPoint.Y, projectedPoint.Depth);
    }

    /// <summary>
    /// Mean of the three projected vertex depths, giving one depth per triangle.
    /// </summary>
    private static double AverageDepth(WorkspacePreviewTriangle triangle, Projection projection)
    {
        return (projection.Project(triangle.First).Depth + projection.Project(triangle.Second).Depth + projection.Project(triangle.Third).Depth) / 3.0;
    }

    /// <summary>
    /// Under this depth convention a larger value is nearer the camera.
    /// </summary>
    internal static bool IsDepthCloserToCamera(double candidateDepth, double currentDepth)
    {
        return candidateDepth > currentDepth;
    }

    /// <summary>
    /// Prefers the primary selection when it is visible; otherwise returns the first visible
    /// object, in snapshot order, whose id is among the selected ids, or null when there is none.
    /// </summary>
    private static ModelWorkspaceObject? GetVisibleSelectedObject(ModelWorkspaceSnapshot snapshot)
    {
        ModelWorkspaceObject selectedObject = snapshot.SelectedObject;
        if (selectedObject != null && selectedObject.IsVisible)
        {
            return selectedObject;
        }
        return snapshot.Objects.FirstOrDefault((ModelWorkspaceObject item) => item.IsVisible && snapshot.SelectedObjectIds.Contains(item.Id));
    }

    private (WorkspacePreviewTriangle[] Triangles, FaceSpatialIndex FaceIndex) BuildPendingTierGeometry(ModelWorkspaceSnapshot snapshot, CancellationToken token)
    {
        // The Fast tier passes a limit of 100000 and any other tier passes 300000.
        return BuildSoftwareGeometry(snapshot, token, (_pendingSoftwareTier == DisplayQualityTier.Fast) ? 100000 : 300000);
    }

    private void InvalidateSoftwarePresentation(object? sender, EventArgs eventArgs)
    {
        InvalidateVisual();
    }

    private void SetSoftwareFrameContext()
    {
        // Skips the frame while the control is hidden, has no snapshot, or has zero width or
        // height.
        if (IsVisible && Snapshot != null && base.Bounds.Width > 0.0 && base.Bounds.Height > 0.0)
        {
            ModelWorkspaceSnapshot snapshot = Snapshot;
            ModelWorkspaceSnapshot source = snapshot;
            Rect bounds = base.Bounds;
            // Local bounds shrunk by 54 on every side; an 800 by 600 control gives a 692 by 492
            // area starting at (54, 54).
            var usable = new Rect(bounds.Size).Deflate(54.0);
            SubmitSoftwareFrame(source, CreateProjection(snapshot, usable));
        }
    }

    private SoftwareFrame BuildSoftwareFrame(SoftwareFrameRequest request, CancellationToken token)
    {
        return BuildSoftwareFrame(request.Key, request.Suppressed, request.Selection, token);
    }

    /// <summary>
    /// Forwards the failure together with the snapshot the request was built for.
    /// </summary>
    private void OnSoftwareFrameFailed(SoftwareFrameRequest request, Exception exception)
    {
        ReportSoftwareFrameFailure(request.Key.Snapshot, exception);
    }

    private double Resource(string key, double fallback)
    {
        // A resource that is missing, or is not a double (an integer, for example), yields the
        // fallback.
        if (this.TryFindResource(key, ActualThemeVariant, out var value) && value is double result)
        {
            return result;
        }
        return fallback;
    }

    private uint ColorResource(string key, Color fallback)
    {
        // Only a solid-colour brush resource supplies a colour; anything else falls back.
        Color result = (this.TryFindResource(key, ActualThemeVariant, out var value) ? (value as ISolidColorBrush)?.Color ?? fallback : fallback);
        // Packs the colour as 0xAARRGGBB with alpha forced to 0xFF, so R 0x12, G 0x34, B 0x56
        // gives 0xFF123456 and the resource's own alpha is dropped.
        return 4278190080u | ((uint)result.R << 16) | ((uint)result.G << 8) | result.B;
    }

    /// <summary>
    /// Exposes the software viewport to automation as a custom control whose value is read-only
    /// text supplied by the owner.
    /// </summary>
    private sealed class SoftwareViewportAutomationPeer : ControlAutomationPeer, IValueProvider
    {
        private ModelWorkspacePreviewControl _owner;

        public SoftwareViewportAutomationPeer(ModelWorkspacePreviewControl owner)
            : base(owner)
        {
            _owner = owner;
        }

        bool IValueProvider.IsReadOnly => true;

        string? IValueProvider.Value => _owner.GetAutomationSelectionCenter();

        /// <summary>
        /// Writes are always refused, consistent with IsReadOnly returning true.
        /// </summary>
        void IValueProvider.SetValue(string value) =>
            throw new InvalidOperationException("软件预览坐标只读。");

        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Custom;
    }

    private sealed partial record SoftwareFrameKey(
        ModelWorkspaceSnapshot Snapshot,
        Projection Projection,
        IReadOnlyList<WorkspacePreviewTriangle> Triangles,
        IReadOnlyList<string> Colors,
        double Section,
        Matrix4x4 Transient,
        bool Dragging,
        int Width,
        int Height,
        double RasterScale,
        long ErrorAppearanceVersion,
        ulong InputTimestamp);
}
