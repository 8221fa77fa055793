/*
 * Builds the temporary overlays for a pick session on a canvas above the preview: round number
 * badges placed at projected world points, and a text tip that follows the pointer. Each overlay
 * is added to _brepPickOverlays and to the canvas. Two geometry helpers find the halfway point
 * along a polyline's length and join open polylines into one closed loop, with a 0.05 tolerance.
 * The rest exposes styled properties, the automation peer and a build-plate opacity that depends
 * on whether the rotation dial is showing.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Brinelor.Desktop.Workspace;
using System.Numerics;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl
{
    // Number badges (the panel's label convention) over each region's
    // dominant flat face, inside its own flat-fill colour.
    private void AddNumber(Canvas canvas, Vector3 world, int number, IBrush background, IBrush foreground, double size)
    {
        var point = ProjectTopologyPoint(world);
        // A NaN or infinite projection gets no badge, so no control is placed at an invalid canvas
        // position.
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) return;
        Control overlay = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2d),
            Background = background,
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Foreground = foreground,
                FontSize = Token("Pp.FontSize.Micro", size * .7),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        AutomationProperties.SetAutomationId(overlay, "Design.Viewport.BrepPickNumber." + number);
        // Subtracting half the size centres the circle on the point: size 20 at (100,50) puts the
        // top-left corner at (90,40).
        Canvas.SetLeft(overlay, point.X - size / 2);
        Canvas.SetTop(overlay, point.Y - size / 2);
        _brepPickOverlays.Add(overlay); canvas.Children.Add(overlay);
    }
    private void AddBrepPickTip(Canvas canvas, Point pointer, string text)
    {
        // CONTRACT.DESIGN.md Surfaces — pick-session viewport chrome. The
        // tip is an inverse surface; geometry follows the pointer.
        IBrush Brush(string key, IBrush fallback)
            => this.TryFindResource(key, ActualThemeVariant, out var raw) && raw is IBrush brush
                ? brush : fallback;
        // Brushes are resolved for the current theme variant; black and white are used when a key
        // is missing or is not a brush.
        var background = Brush("Pp.Brush.Inverse.ToastBackground", Brushes.Black);
        var foreground = Brush("Pp.Brush.Text.OnPrimary", Brushes.White);
        var padding = this.TryFindResource("Pp.Thickness.Tooltip", out var raw2) && raw2 is Thickness thickness
            ? thickness : new Thickness(8, 6);
        // The tip sits diagonally past the pick tolerance so it does not cover what is under the
        // pointer: tolerance 6 plus spacing 4 moves a pointer at (200,120) to a tip at (210,130).
        var offset = BrepPickTolerance() + Token("Pp.Space.4", 4d);
        Control overlay = new Border
        {
            Background = background,
            Padding = padding,
            CornerRadius = Token("Pp.Radius.6", new CornerRadius(6)),
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = text,
                Foreground = foreground,
                FontSize = Token("Pp.FontSize.Meta", 12d)
            }
        };
        AutomationProperties.SetAutomationId(overlay, "Design.Viewport.BrepPickTip");
        // The name repeats the tip text, so assistive technology reads the same message.
        AutomationProperties.SetName(overlay, text);
        Canvas.SetLeft(overlay, pointer.X + offset);
        Canvas.SetTop(overlay, pointer.Y + offset);
        _brepPickOverlays.Add(overlay);
        canvas.Children.Add(overlay);
    }

    /// <summary>
    /// Measures the total length in one pass, then walks the segments until half of it is reached.
    /// For (0,0,0),(2,0,0),(2,4,0), the total is 6 and half is 3; after walking 2, t=(3-2)/4=0.25,
    /// giving (2,1,0). An empty list gives zero, and one point or only zero-length segments give
    /// the last point.
    /// </summary>
    private static Vector3 Midpoint(IReadOnlyList<Vector3> polyline)
    {
        if (polyline.Count == 0) return Vector3.Zero;
        double total = 0;
        for (var i = 1; i < polyline.Count; i++) total += Vector3.Distance(polyline[i - 1], polyline[i]);
        var half = total / 2;
        double walked = 0;
        for (var i = 1; i < polyline.Count; i++)
        {
            var length = Vector3.Distance(polyline[i - 1], polyline[i]);
            // Requiring a length above zero avoids dividing by zero on repeated points.
            if (walked + length >= half && length > 0)
                return Vector3.Lerp(polyline[i - 1], polyline[i], (float)((half - walked) / length));
            walked += length;
        }
        return polyline[^1];
    }

    // Joins open polylines end to end into one closed loop; null when the
    // pieces do not chain or the chain does not close.
    internal static IReadOnlyList<Vector3>? ChainLoop(IReadOnlyList<IReadOnlyList<Vector3>> lines)
    {
        // Pieces with fewer than two points are dropped, and each piece is copied so that Reverse
        // below never changes the caller's lists.
        var remaining = lines.Where(x => x.Count >= 2).Select(x => x.ToList()).ToList();
        if (remaining.Count == 0) return null;
        var loop = new List<Vector3>(remaining[0]);
        remaining.RemoveAt(0);
        while (remaining.Count > 0)
        {
            // Greedy: takes the first remaining piece with either end within 0.05 of the loop's
            // current end.
            var index = remaining.FindIndex(x =>
                Vector3.Distance(x[0], loop[^1]) <= .05f || Vector3.Distance(x[^1], loop[^1]) <= .05f);
            if (index < 0) return null;
            var next = remaining[index];
            remaining.RemoveAt(index);
            // A piece matched by its far end is reversed so it continues forward; Skip(1) then
            // drops the shared joint point.
            if (Vector3.Distance(next[^1], loop[^1]) <= .05f) next.Reverse();
            loop.AddRange(next.Skip(1));
        }
        // The closing point stays in the list at both ends. A single piece that already closes on
        // itself is returned as it is.
        return Vector3.Distance(loop[0], loop[^1]) <= .05f ? loop : null;
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new GpuModelWorkspacePreviewAutomationPeer(this);

    public bool IsBuildPlateVisible
    {
        get => GetValue(IsBuildPlateVisibleProperty);
        set => SetValue(IsBuildPlateVisibleProperty, value);
    }

    public double RotationPlateOpacity
    {
        get => GetValue(RotationPlateOpacityProperty);
        set => SetValue(RotationPlateOpacityProperty, value);
    }

    internal bool IsRotationDialVisible
        => GizmoMode == WorkspaceGizmoMode.Rotate && _dragMode == WorkspaceGizmoMode.Rotate
           && (_isObjectDragPending || _isDragging)
           && Snapshot is { } snapshot && GetVisibleSelectedObject(snapshot) is not null;

    internal bool IsBuildPlateActuallyVisible => IsBuildPlateVisible;

    internal double EffectiveBuildPlateOpacity
        => IsBuildPlateVisible ? (IsRotationDialVisible ? RotationPlateOpacity : 1d) : 0d;

    public event EventHandler<WorkspaceRotationGuideEventArgs>? RotationGuideChanged;

    private void ReportRotationGuide(WorkspaceTransformAxis? axis, double? radius = null)
    {
        var args = _rotationGuide.Update(axis, radius);
        // Subscribers hear only the changes that the guide tracker reports.
        if (args is not null) RotationGuideChanged?.Invoke(this, args);
    }

    public bool ObservationOnly
    {
        get => GetValue(ObservationOnlyProperty);
        set => SetValue(ObservationOnlyProperty, value);
    }

    public bool ScaleAxisHandlesEnabled
    {
        get => GetValue(ScaleAxisHandlesEnabledProperty);
        set => SetValue(ScaleAxisHandlesEnabledProperty, value);
    }
}
