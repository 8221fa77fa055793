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
    private static void DrawPolyline(DrawingContext context, IReadOnlyList<Point> points, string color, double thickness)
    {
        var brush1 = new SolidColorBrush(Color.Parse(color));
        Pen pen = new Pen(brush1.ToImmutable(), thickness, null, PenLineCap.Flat, PenLineJoin.Miter, 10.0);
        // Fewer than two points draw nothing.
        for (var i = 1; i < points.Count; i++)
        {
            context.DrawLine(pen, points[i - 1], points[i]);
        }
    }

    /// <summary>
    /// Emphasized rings use a thicker stroke; the drawing is otherwise identical to DrawPolyline.
    /// </summary>
    private static void DrawGizmoRing(DrawingContext context, IReadOnlyList<Point> points, string color, bool emphasized)
    {
        var brush1 = new SolidColorBrush(Color.Parse(color));
        Pen pen = new Pen(brush1.ToImmutable(), (emphasized ? 2.5 : 1.7), null, PenLineCap.Flat, PenLineJoin.Miter, 10.0);
        for (var i = 1; i < points.Count; i++)
        {
            context.DrawLine(pen, points[i - 1], points[i]);
        }
    }

    private static RotationHandleIndices SelectRotationHandleIndices(GizmoGeometry gizmo)
    {
        var center = new Vector2((float)gizmo.RotationCenter.X, (float)gizmo.RotationCenter.Y);
        // Shared by the three local calls, which run in X, Y, Z order. Each axis sees the points
        // already picked for earlier axes, so the pick depends on this order.
        List<Vector2> occupied = new List<Vector2>(3);
        return new RotationHandleIndices(SelectRotationEntryIndex(WorkspaceTransformAxis.X, gizmo.XRing), SelectRotationEntryIndex(WorkspaceTransformAxis.Y, gizmo.YRing), SelectRotationEntryIndex(WorkspaceTransformAxis.Z, gizmo.ZRing));

        int SelectRotationEntryIndex(WorkspaceTransformAxis axis, IReadOnlyList<Point> ring)
        {
            // The policy sees at most 64 samples, matching the ring size used by
            // DrawRotationHandle.
            var points = ring.Take(64).Select((Point point) => new Vector2((float)point.X, (float)point.Y)).ToArray();
            var num = OrcaViewportInteractionPolicy.SelectRotationEntryIndex(axis, points, center, occupied);
            occupied.Add(points[num]);
            return num;
        }
    }

    private static void DrawRotationHandle(DrawingContext context, IReadOnlyList<Point> ring, int index, string color, bool emphasized)
    {
        // Wraps any index into 0..63 so negative or overshooting indices still hit the 64-point
        // ring. For example, -1 becomes 63 and 64 becomes 0.
        int num = (index % 64 + 64) % 64;
        var point = ring[num];
        // The tangent is taken from the next and previous samples, with +63 standing for -1 modulo
        // 64. Length is floored at 0.001 so a collapsed ring does not divide by zero.
        Vector vector = (Vector)(ring[(num + 1) % 64] - ring[(num + 63) % 64]);
        var num2 = Math.Max(0.001, vector.Length);
        Vector vector2 = vector / num2;
        Vector vector3 = new Vector(0.0 - vector2.Y, vector2.X);
        double num3 = (emphasized ? 16 : 14);
        double num4 = (emphasized ? 7 : 6);
        var brush1 = new SolidColorBrush(Color.Parse(color));
        var brush2 = brush1;
        var brush3 = brush1;
        ImmutablePen immutablePen = new Pen(new SolidColorBrush(Color.Parse("#FFFFFF")).ToImmutable(), (emphasized ? 1.4 : 0.8), null, PenLineCap.Flat, PenLineJoin.Miter, 10.0).ToImmutable();
        // Two triangles point both ways along the tangent, and the square drawn last sits on top
        // of their bases.
        DrawPolygon(context, new Point[3]
        {
            point + vector2 * num3,
            point + vector3 * num4,
            point - vector3 * num4
        }, brush2, immutablePen);
        DrawPolygon(context, new Point[3]
        {
            point - vector2 * num3,
            point + vector3 * num4,
            point - vector3 * num4
        }, brush3, immutablePen);
        double num5 = (emphasized ? 11 : 9);
        context.DrawRectangle(brush1, new Pen(new SolidColorBrush(Color.Parse("#FFFFFF")).ToImmutable(), (emphasized ? 1.5 : 1.0), null, PenLineCap.Flat, PenLineJoin.Miter, 10.0).ToImmutable(), new Rect(point.X - num5 / 2.0, point.Y - num5 / 2.0, num5, num5), 1.5, 1.5);
    }

    private static void DrawRotationDial(DrawingContext context, GizmoGeometry gizmo, WorkspaceTransformAxis axis, double startAngleDegrees, double deltaAngleDegrees)
    {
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
        // 65 samples (0..64) repeat the 0° point at 360° so the polyline closes.
        Point[] points2 = Enumerable.Range(0, 65).Select((int index) => PointOnProjectedRing(gizmo.RotationCenter, ring, index * 360.0 / 64.0, 1.0)).ToArray();
        // The wide dark stroke is drawn first and the thin white one on top, giving an outlined
        // line.
        DrawPolyline(context, points2, "#526176", 2.8);
        DrawPolyline(context, points2, "#FFFFFF", 1.15);
        Pen pen = new Pen(new SolidColorBrush(Color.Parse("#526176")).ToImmutable(), 2.2, null, PenLineCap.Flat, PenLineJoin.Miter, 10.0);
        Pen pen2 = new Pen(new SolidColorBrush(Color.Parse("#FFFFFF")).ToImmutable(), 1.05, null, PenLineCap.Flat, PenLineJoin.Miter, 10.0);
        var brush = new SolidColorBrush(Color.Parse("#526176"));
        brush.Opacity = 0.65;
        Pen pen3 = new Pen(brush.ToImmutable(), 2.3, null, PenLineCap.Flat, PenLineJoin.Miter, 10.0);
        var brush2 = new SolidColorBrush(Color.Parse("#FFFFFF"));
        brush2.Opacity = 0.92;
        Pen pen4 = new Pen(brush2.ToImmutable(), 1.05, null, PenLineCap.Flat, PenLineJoin.Miter, 10.0);
        // 72 ticks at 5° steps; even ticks (every 10°) reach 1.1 of the radius, odd ones 1.05.
        for (var i = 0; i < 72; i++)
        {
            Point point = PointOnProjectedRing(gizmo.RotationCenter, ring, i * 5, 1.0);
            Point point2 = PointOnProjectedRing(gizmo.RotationCenter, ring, i * 5, (i % 2 == 0) ? 1.1 : 1.05);
            context.DrawLine(pen, point, point2);
            context.DrawLine(pen2, point, point2);
        }
        // Eight spokes every 45°, covering the middle third of the radius (1/3 to 2/3).
        for (var j = 0; j < 8; j++)
        {
            Point point3 = PointOnProjectedRing(gizmo.RotationCenter, ring, j * 45, 0.3333333333333333);
            Point point4 = PointOnProjectedRing(gizmo.RotationCenter, ring, j * 45, 0.6666666666666666);
            context.DrawLine(pen3, point3, point4);
            context.DrawLine(pen4, point3, point4);
        }
        context.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#59636F")).ToImmutable(), 1.2, null, PenLineCap.Flat, PenLineJoin.Miter, 10.0), gizmo.RotationCenter, PointOnProjectedRing(gizmo.RotationCenter, ring, startAngleDegrees, 1.15));
        var num = startAngleDegrees + deltaAngleDegrees;
        // About one segment per 3° of sweep, never fewer than 2. For example, a delta of 100°
        // gives ceil(33.3) = 34 segments and 35 points.
        var arcSegments = Math.Max(2, (int)Math.Ceiling(Math.Abs(deltaAngleDegrees) / 3.0));
        Point[] points = Enumerable.Range(0, arcSegments + 1).Select((int index) => PointOnProjectedRing(gizmo.RotationCenter, ring, startAngleDegrees + deltaAngleDegrees * (double)index / (double)arcSegments, 1.15)).ToArray();
        DrawPolyline(context, points, color, 3.0);
        Point point5 = PointOnProjectedRing(gizmo.RotationCenter, ring, num, 1.15);
        Point[] ring2 = Enumerable.Range(0, 65).Select((int index) => PointOnProjectedRing(gizmo.RotationCenter, ring, index * 360.0 / 64.0, 1.15)).ToArray();
        // Maps the end angle to the nearest of the 64 ring samples, wrapped for negatives. For
        // example, 95° gives round(16.9) = 17, and -10° gives round(-1.8) = -2, which becomes 62.
        var handleIndex = ((int)Math.Round(num / 360.0 * 64.0) % 64 + 64) % 64;
        DrawRotationHandle(context, ring2, handleIndex, color, emphasized: true);
        // The format shows an explicit sign and at most one decimal; zero prints as "0".
        FormattedText formattedText = new FormattedText($"{axis}: {deltaAngleDegrees:+0.#;-0.#;0}°", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 13.0, new SolidColorBrush(Color.Parse("#FFFFFF")).ToImmutable());
        // The label sits right of the end point when that point is left of or at the center,
        // otherwise left of it, so it extends away from the dial center.
        double num2 = ((point5.X <= gizmo.RotationCenter.X) ? (point5.X + 12.0) : (point5.X - formattedText.Width - 18.0));
        double num3 = point5.Y - formattedText.Height - 8.0;
        // If the label would end closer than 6 px to the top edge, it moves below the end point.
        if (num3 < 6.0)
        {
            num3 = point5.Y + 8.0;
        }
        Point location = new Point(num2, num3);
        context.DrawRectangle(new SolidColorBrush(Color.Parse("#D9272F3A")).ToImmutable(), null, new Rect(location.X - 6.0, location.Y - 3.0, formattedText.Width + 12.0, formattedText.Height + 6.0), 4.0, 4.0);
        context.DrawText(formattedText, location);
    }

    private static Point PointOnProjectedRing(Point center, IReadOnlyList<Point> ring, double degrees, double scale)
    {
        var num = degrees * Math.PI / 180.0;
        Vector vector = (Vector)(ring[0] - center);
        // The ring is sampled at 64 even steps, so index 16 lies a quarter turn from index 0. The
        // two offsets act as conjugate semi-axes of the projected ellipse, and the ring needs more
        // than 16 points.
        Vector vector2 = (Vector)(ring[16] - center);
        return center + (vector * Math.Cos(num) + vector2 * Math.Sin(num)) * scale;
    }

    private static void DrawPlaneHandle(DrawingContext context, IReadOnlyList<Point> points, string color, bool emphasized)
    {
        var brush1 = new SolidColorBrush(Color.Parse(color));
        brush1.Opacity = (emphasized ? 0.55 : 0.28);
        var brush = brush1;
        DrawPolygon(context, points, brush.ToImmutable(), new Pen(new SolidColorBrush(Color.Parse(color)).ToImmutable(), (emphasized ? 2.5 : 1.2), null, PenLineCap.Flat, PenLineJoin.Miter, 10.0).ToImmutable());
    }

    private static bool ContainsPoint(IReadOnlyList<Point> polygon, Point point)
    {
        var flag = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var point2 = polygon[i];
            var point3 = polygon[j];
            // Even-odd ray cast to the right of the point. Pairs straddling the point's Y never
            // have equal Y values, so the division is never by zero. Horizontal edges are skipped,
            // and an empty polygon returns false.
            if (point2.Y > point.Y != point3.Y > point.Y && point.X < (point3.X - point2.X) * (point.Y - (double)point2.Y) / (point3.Y - (double)point2.Y) + (double)point2.X)
            {
                flag = !flag;
            }
        }
        return flag;
    }

    private static double DistanceToPolyline(Point point, IReadOnlyList<Point> points)
    {
        // Fewer than two points leave double.MaxValue, so such a polyline never counts as a hit.
        double num = double.MaxValue;
        for (var i = 1; i < points.Count; i++)
        {
            num = Math.Min(num, DistanceToSegment(point, points[i - 1], points[i]));
        }
        return num;
    }

    private static double DistanceToSegment(Point point, Point start, Point end)
    {
        var num = end.X - (double)start.X;
        var num2 = end.Y - (double)start.Y;
        var num3 = num * num + num2 * num2;
        // Near-zero length segments fall back to point distance to avoid dividing by a tiny
        // squared length.
        if (num3 <= 1E-06)
        {
            return DistanceOnScreen(point, start);
        }
        // The projection parameter is clamped to [0,1] so the nearest point stays on the segment,
        // not its infinite line.
        var t = Math.Clamp((((double)point.X - start.X) * num + ((double)point.Y - start.Y) * num2) / num3, 0.0, 1.0);
        return DistanceOnScreen(point, new Point(start.X + num * t, start.Y + num2 * t));
    }

    private static void DrawPolygon(DrawingContext context, IReadOnlyList<Point> points, IBrush brush, IPen? pen)
    {
        var streamGeometry = new StreamGeometry();
        using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
        {
            // Requires at least one point; an empty list throws here.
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
    /// Rotates about Z by heading, then tilts by attitude. The result is screen X, screen Y and
    /// depth along the view direction; angles are in radians.
    /// </summary>
    private static ProjectedPoint ProjectWorld(double x, double y, double z, double heading, double attitude)
    {
        var num = Math.Cos(heading);
        var num2 = Math.Sin(heading);
        var num3 = Math.Cos(attitude);
        var num4 = Math.Sin(attitude);
        var num5 = x * num2 - y * num;
        return new ProjectedPoint(x * num + y * num2, num5 * num4 - z * num3, num5 * num3 + z * num4);
    }

    internal static SoftwareProjectedPoint ProjectBuildPoint(WorkspacePoint3 point, float heading, float attitude)
    {
        // Inputs are degrees; they are negated and converted to radians before projecting.
        ProjectedPoint projectedPoint = ProjectWorld(point.X, point.Y, point.Z, (0.0 - heading) * Math.PI / 180.0, (0.0 - attitude) * Math.PI / 180.0);
        return new SoftwareProjectedPoint(projectedPoint.X, projectedPoint.Y, projectedPoint.Depth);
    }

    private static double AverageDepth(WorkspacePreviewTriangle triangle, Projection projection)
    {
        // The depth is the mean of the three vertex depths, a single value per triangle for
        // ordering.
        return (projection.Project(triangle.First).Depth + projection.Project(triangle.Second).Depth + projection.Project(triangle.Third).Depth) / 3.0;
    }

    internal static bool IsDepthCloserToCamera(double candidateDepth, double currentDepth)
    {
        // Larger depth means nearer the viewer, so the depth test keeps the maximum.
        return candidateDepth > currentDepth;
    }

    private static ModelWorkspaceObject? GetVisibleSelectedObject(ModelWorkspaceSnapshot snapshot)
    {
        ModelWorkspaceObject selectedObject = snapshot.SelectedObject;
        if (selectedObject != null && selectedObject.IsVisible)
        {
            return selectedObject;
        }
        // Falls back to the first visible object in the selected id set when the primary selection
        // is null or hidden.
        return snapshot.Objects.FirstOrDefault((ModelWorkspaceObject item) => item.IsVisible && snapshot.SelectedObjectIds.Contains(item.Id));
    }

    private (WorkspacePreviewTriangle[] Triangles, FaceSpatialIndex FaceIndex) BuildPendingTierGeometry(ModelWorkspaceSnapshot snapshot, CancellationToken token)
    {
        // The Fast tier passes a limit of 100000 and every other tier 300000.
        return BuildSoftwareGeometry(snapshot, token, (_pendingSoftwareTier == DisplayQualityTier.Fast) ? 100000 : 300000);
    }

    private void InvalidateSoftwarePresentation(object? sender, EventArgs eventArgs)
    {
        InvalidateVisual();
    }

    private void SetSoftwareFrameContext()
    {
        // Skips submission while hidden, without a snapshot, or at zero size.
        if (IsVisible && Snapshot != null && base.Bounds.Width > 0.0 && base.Bounds.Height > 0.0)
        {
            ModelWorkspaceSnapshot snapshot = Snapshot;
            ModelWorkspaceSnapshot source = snapshot;
            Rect bounds = base.Bounds;
            // A 54 px margin on every side, so the usable area is 108 px smaller in each
            // dimension. For example, 800×600 gives 692×492.
            var usable = new Rect(bounds.Size).Deflate(54.0);
            SubmitSoftwareFrame(source, CreateProjection(snapshot, usable));
        }
    }

    private SoftwareFrame BuildSoftwareFrame(SoftwareFrameRequest request, CancellationToken token)
    {
        return BuildSoftwareFrame(request.Key, request.Suppressed, request.Selection, token);
    }

    private void OnSoftwareFrameFailed(SoftwareFrameRequest request, Exception exception)
    {
        ReportSoftwareFrameFailure(request.Key.Snapshot, exception);
    }

    private double Resource(string key, double fallback)
    {
        // Falls back when the key is missing or the value is not a double.
        if (this.TryFindResource(key, ActualThemeVariant, out var value) && value is double result)
        {
            return result;
        }
        return fallback;
    }

    private uint ColorResource(string key, Color fallback)
    {
        // Non-brush values and missing keys both use the fallback color.
        Color result = (this.TryFindResource(key, ActualThemeVariant, out var value) ? (value as ISolidColorBrush)?.Color ?? fallback : fallback);
        // Packs the color as 0xAARRGGBB with alpha forced opaque; any resource alpha is dropped.
        // For example, R=0x12, G=0x34, B=0x56 gives 0xFF123456.
        return 4278190080u | ((uint)result.R << 16) | ((uint)result.G << 8) | result.B;
    }

    private sealed class SoftwareViewportAutomationPeer : ControlAutomationPeer, IValueProvider
    {
        private ModelWorkspacePreviewControl _owner;

        public SoftwareViewportAutomationPeer(ModelWorkspacePreviewControl owner)
            : base(owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// The automation value is read-only, so SetValue always throws.
        /// </summary>
        bool IValueProvider.IsReadOnly => true;

        string? IValueProvider.Value => _owner.GetAutomationSelectionCenter();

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
