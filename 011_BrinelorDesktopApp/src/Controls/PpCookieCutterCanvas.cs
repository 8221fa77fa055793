using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// The shared 2D editing canvas of the cookie cutter, hand stamp, stencil, emboss tool, napkin
/// ring and bookmark sessions. It draws the session's CookieCutter2DViewModel (its DataContext)
/// in world millimetres (Y up, CookieCutterCanvasMapping) over a millimetre grid, and turns
/// pointer and key input into the canvas events the 2D bridges forward to the editor: with the
/// Select tool a press on a node or a target selects it and a drag moves it, a double click on
/// the selected target's outline inserts a node, a press on nothing clears the selection; with a
/// drawing tool a click adds a point and a double click (or Enter) finishes the stroke.
/// </summary>
public class PpCookieCutterCanvas : Control
{
    private const double Margin = 24;
    private const double HitRadius = 7;
    private const double DragThreshold = 3;

    private CookieCutter2DViewModel? _view;
    private CookieCutterCanvasMapping _mapping = new(1, 0, 0, 0, 0, 1);
    private (string TargetId, int PathIndex, int NodeIndex, CookieCutterPoint Start, Point Press)? _press;
    private bool _dragging;

    static PpCookieCutterCanvas()
    {
        FocusableProperty.OverrideDefaultValue<PpCookieCutterCanvas>(true);
        ClipToBoundsProperty.OverrideDefaultValue<PpCookieCutterCanvas>(true);
    }

    public event EventHandler<CookieCutterCanvasPointEventArgs>? PointAdded;
    public event EventHandler<CookieCutterCanvasFinishEventArgs>? StrokeFinishRequested;
    public event EventHandler<CookieCutterCanvasSelectEventArgs>? SelectRequested;
    public event EventHandler<CookieCutterCanvasDragEventArgs>? DragStarted;
    public event EventHandler<CookieCutterCanvasDragEventArgs>? DragMoved;
    public event EventHandler<CookieCutterCanvasDragEventArgs>? DragEnded;
    public event EventHandler<CookieCutterCanvasInsertNodeEventArgs>? InsertNodeRequested;
    public event EventHandler<CookieCutterCanvasPointEventArgs>? EmptyClicked;
    public event EventHandler<CookieCutterCanvasCommandEventArgs>? CommandRequested;
    public event EventHandler? EscapeRequested;

    /// <summary>Maps keys to editor shortcuts for the bridges that block global commands.</summary>
    internal EditorShortcutPolicy ShortcutPolicy { get; set; } = EditorShortcutPolicy.Current;

    /// <summary>
    /// Grid step in millimetres for a view span: the 1-2-5 step that gives at least 8 cells, never
    /// below 0.1 mm. For example a 100 mm span gives 10 mm, a 30 mm span 2 mm.
    /// </summary>
    public static double GridSpacingMillimeters(double span)
    {
        if (!double.IsFinite(span) || span <= 0) return 1;
        var raw = span / 8;
        var decade = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var step = decade;
        foreach (var factor in new[] { 1d, 2d, 5d })
        {
            if (factor * decade <= raw) step = factor * decade;
        }
        return Math.Max(0.1, Math.Round(step, 6));
    }

    /// <summary>
    /// Keys the canvas consumes: Enter finishes the stroke, Escape cancels, Backspace removes the
    /// last stroke point, Delete removes the selected node or selection, and the command key with Z
    /// or Y undoes or redoes inside the 2D session. Returns false for every other key.
    /// </summary>
    public bool HandleKey(Key key, KeyModifiers modifiers)
    {
        var command = ShortcutPolicy.CommandModifier;
        if (modifiers == KeyModifiers.None)
        {
            switch (key)
            {
                case Key.Enter:
                    StrokeFinishRequested?.Invoke(this, new CookieCutterCanvasFinishEventArgs(CookieCutterFinishTrigger.EnterKey));
                    return true;
                case Key.Escape:
                    EscapeRequested?.Invoke(this, EventArgs.Empty);
                    return true;
                case Key.Back when _view?.StrokePoints.Count > 0:
                    RaiseCommand(CookieCutterCanvasCommand.RemoveLastPoint);
                    return true;
                case Key.Delete:
                case Key.Back:
                    RaiseCommand(_view?.SelectedNode is not null
                        ? CookieCutterCanvasCommand.DeleteNode
                        : CookieCutterCanvasCommand.DeleteSelection);
                    return true;
            }
            return false;
        }
        if (modifiers == command && key == Key.Z)
        {
            RaiseCommand(CookieCutterCanvasCommand.Undo);
            return true;
        }
        if ((modifiers == command && key == Key.Y) || (modifiers == (command | KeyModifiers.Shift) && key == Key.Z))
        {
            RaiseCommand(CookieCutterCanvasCommand.Redo);
            return true;
        }
        return false;
    }

    private void RaiseCommand(CookieCutterCanvasCommand command) =>
        CommandRequested?.Invoke(this, new CookieCutterCanvasCommandEventArgs(command));

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_view is not null) _view.PropertyChanged -= View_OnPropertyChanged;
        _view = DataContext as CookieCutter2DViewModel;
        if (_view is not null) _view.PropertyChanged += View_OnPropertyChanged;
        InvalidateVisual();
    }

    private void View_OnPropertyChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

    /// <summary>The view's bounds (else the drawn content, else 100 mm about the origin) fitted into the control.</summary>
    private CookieCutterCanvasMapping CreateMapping()
    {
        var world = _view?.ViewBounds
            ?? CookieCutterWorldRect.FromPoints(AllPoints())
            ?? new CookieCutterWorldRect(-50, -50, 50, 50);
        var width = Math.Max(1, Bounds.Width - 2 * Margin);
        var height = Math.Max(1, Bounds.Height - 2 * Margin);
        var spanX = Math.Max(world.Width, 1e-3);
        var spanY = Math.Max(world.Height, 1e-3);
        var scale = Math.Min(width / spanX, height / spanY);
        return new CookieCutterCanvasMapping(
            scale, Bounds.Width / 2, Bounds.Height / 2,
            (world.MinX + world.MaxX) / 2, (world.MinY + world.MaxY) / 2, Math.Max(spanX, spanY));
    }

    private IEnumerable<CookieCutterPoint> AllPoints()
    {
        if (_view is null) yield break;
        foreach (var ring in _view.Rings) foreach (var p in ring.Points) yield return p;
        foreach (var item in _view.Items) foreach (var path in item.Paths) foreach (var p in path) yield return p;
        foreach (var path in _view.NodePaths) foreach (var p in path.Points) yield return p;
        foreach (var p in _view.StrokePoints) yield return p;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        context.FillRectangle(Brushes.White, new Rect(Bounds.Size));
        if (_view is null) return;
        _mapping = CreateMapping();
        DrawGrid(context);

        var outline = new Pen(Brushes.DimGray, 1.5);
        var selected = new Pen(Brushes.DodgerBlue, 2.5);
        var reference = new Pen(Brushes.DarkGray, 1, new ImmutableDashStyle(new double[] { 4, 3 }, 0));
        var fill = new SolidColorBrush(Color.FromArgb(60, 30, 144, 255));

        foreach (var region in _view.AllowedRegions) DrawPath(context, region, true, Brushes.Transparent, reference);
        foreach (var region in _view.FaceRegions.Concat(_view.BorderRegions)) DrawPath(context, region, true, null, outline);
        foreach (var ring in _view.Rings)
            DrawPath(context, ring.Points, true, null, ring.External ? reference : ring.Selected ? selected : outline);
        foreach (var item in _view.Items)
        {
            var pen = item.IsSelected ? selected : outline;
            foreach (var path in item.Paths)
                DrawPath(context, path, item.Kind != CookieCutterItemKind.OpenLine,
                    item.Kind == CookieCutterItemKind.Fill ? fill : null, pen);
        }
        foreach (var region in _view.TextRegions) DrawPath(context, region, true, fill, outline);
        foreach (var bridge in _view.Bridges) DrawPath(context, bridge.Outline, true, fill, bridge.IsSelected ? selected : outline);
        foreach (var hole in _view.Holes)
        {
            var center = _mapping.ToView(hole.Center);
            var radius = hole.Diameter / 2 * _mapping.Scale;
            context.DrawEllipse(null, outline, center, radius, radius);
        }

        // Nodes of the selected target, the selected node filled.
        for (var pathIndex = 0; pathIndex < _view.NodePaths.Count; pathIndex++)
        {
            var path = _view.NodePaths[pathIndex];
            DrawPath(context, path.Points, path.IsClosed, null, selected);
            for (var nodeIndex = 0; nodeIndex < path.Points.Count; nodeIndex++)
            {
                var isSelected = _view.SelectedNode is { } node && node.PathIndex == pathIndex && node.NodeIndex == nodeIndex;
                context.DrawEllipse(isSelected ? Brushes.DodgerBlue : Brushes.White, selected, _mapping.ToView(path.Points[nodeIndex]), 4, 4);
            }
        }

        // The stroke being drawn.
        if (_view.StrokePoints.Count > 0)
        {
            var strokePen = new Pen(Brushes.OrangeRed, 2);
            DrawPath(context, _view.StrokePoints, false, null, strokePen);
            foreach (var point in _view.StrokePoints)
                context.DrawEllipse(Brushes.OrangeRed, null, _mapping.ToView(point), 3, 3);
        }
    }

    private void DrawGrid(DrawingContext context)
    {
        var step = GridSpacingMillimeters(_mapping.Span);
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), 1);
        var min = _mapping.ToWorld(new Point(0, Bounds.Height));
        var max = _mapping.ToWorld(new Point(Bounds.Width, 0));
        if (step * _mapping.Scale < 4) return;
        for (var x = Math.Ceiling(min.X / step) * step; x <= max.X; x += step)
        {
            var a = _mapping.ToView(new CookieCutterPoint(x, min.Y));
            context.DrawLine(pen, new Point(a.X, 0), new Point(a.X, Bounds.Height));
        }
        for (var y = Math.Ceiling(min.Y / step) * step; y <= max.Y; y += step)
        {
            var a = _mapping.ToView(new CookieCutterPoint(min.X, y));
            context.DrawLine(pen, new Point(0, a.Y), new Point(Bounds.Width, a.Y));
        }
    }

    private void DrawPath(DrawingContext context, IReadOnlyList<CookieCutterPoint> points, bool closed, IBrush? brush, IPen pen)
    {
        if (points.Count < 2) return;
        var geometry = new StreamGeometry();
        using (var builder = geometry.Open())
        {
            builder.SetFillRule(FillRule.EvenOdd);
            builder.BeginFigure(_mapping.ToView(points[0]), brush is not null);
            for (var i = 1; i < points.Count; i++) builder.LineTo(_mapping.ToView(points[i]));
            builder.EndFigure(closed);
        }
        context.DrawGeometry(brush, pen, geometry);
    }

    private string? SelectedTargetId =>
        _view?.Rings.FirstOrDefault(ring => ring.Selected)?.Id
        ?? _view?.Items.FirstOrDefault(item => item.IsSelected)?.Id
        ?? _view?.Bridges.FirstOrDefault(bridge => bridge.IsSelected)?.Id;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_view is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Focus();
        var position = e.GetPosition(this);
        var world = _mapping.ToWorld(position);
        e.Handled = true;

        if (_view.Tool is not (CookieCutterCanvasTool.Select or CookieCutterCanvasTool.None))
        {
            if (e.ClickCount >= 2)
                StrokeFinishRequested?.Invoke(this, new CookieCutterCanvasFinishEventArgs(CookieCutterFinishTrigger.DoubleClick));
            else
                PointAdded?.Invoke(this, new CookieCutterCanvasPointEventArgs(world));
            return;
        }

        var selectedTarget = SelectedTargetId;
        if (selectedTarget is not null && HitNode(position) is { } node)
        {
            SelectRequested?.Invoke(this, new CookieCutterCanvasSelectEventArgs(selectedTarget, node.PathIndex, node.NodeIndex));
            _press = (selectedTarget, node.PathIndex, node.NodeIndex, world, position);
            e.Pointer.Capture(this);
            return;
        }
        if (selectedTarget is not null && e.ClickCount >= 2 && HitSegment(position) is { } segment)
        {
            InsertNodeRequested?.Invoke(this, new CookieCutterCanvasInsertNodeEventArgs(selectedTarget, segment.PathIndex, segment.SegmentIndex, world));
            return;
        }
        if (HitTarget(position) is { } target)
        {
            SelectRequested?.Invoke(this, new CookieCutterCanvasSelectEventArgs(target, -1, -1));
            _press = (target, -1, -1, world, position);
            e.Pointer.Capture(this);
            return;
        }
        EmptyClicked?.Invoke(this, new CookieCutterCanvasPointEventArgs(world));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_press is not { } press) return;
        var position = e.GetPosition(this);
        if (!_dragging)
        {
            if (Math.Abs(position.X - press.Press.X) < DragThreshold && Math.Abs(position.Y - press.Press.Y) < DragThreshold) return;
            _dragging = true;
            DragStarted?.Invoke(this, CreateDrag(press, press.Start, e.KeyModifiers));
        }
        DragMoved?.Invoke(this, CreateDrag(press, _mapping.ToWorld(position), e.KeyModifiers));
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_press is { } press && _dragging)
            DragEnded?.Invoke(this, CreateDrag(press, _mapping.ToWorld(e.GetPosition(this)), e.KeyModifiers));
        _press = null;
        _dragging = false;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        _press = null;
        _dragging = false;
    }

    private static CookieCutterCanvasDragEventArgs CreateDrag(
        (string TargetId, int PathIndex, int NodeIndex, CookieCutterPoint Start, Point Press) press,
        CookieCutterPoint current, KeyModifiers modifiers) =>
        new(press.TargetId, press.PathIndex, press.NodeIndex, press.Start, current, modifiers.HasFlag(KeyModifiers.Shift));

    private CookieCutterNodeRef? HitNode(Point position)
    {
        for (var pathIndex = 0; pathIndex < _view!.NodePaths.Count; pathIndex++)
        {
            var points = _view.NodePaths[pathIndex].Points;
            for (var nodeIndex = 0; nodeIndex < points.Count; nodeIndex++)
            {
                if (Distance(_mapping.ToView(points[nodeIndex]), position) <= HitRadius)
                    return new CookieCutterNodeRef(pathIndex, nodeIndex);
            }
        }
        return null;
    }

    private (int PathIndex, int SegmentIndex)? HitSegment(Point position)
    {
        for (var pathIndex = 0; pathIndex < _view!.NodePaths.Count; pathIndex++)
        {
            var path = _view.NodePaths[pathIndex];
            var count = path.IsClosed ? path.Points.Count : path.Points.Count - 1;
            for (var i = 0; i < count; i++)
            {
                var a = _mapping.ToView(path.Points[i]);
                var b = _mapping.ToView(path.Points[(i + 1) % path.Points.Count]);
                if (SegmentDistance(position, a, b) <= HitRadius) return (pathIndex, i);
            }
        }
        return null;
    }

    /// <summary>The topmost target under the point: items and bridges before rings; inside a closed path or near an open one.</summary>
    private string? HitTarget(Point position)
    {
        foreach (var bridge in _view!.Bridges.Reverse())
            if (Contains(bridge.Outline, position)) return bridge.Id;
        foreach (var item in _view.Items.Reverse())
        {
            foreach (var path in item.Paths)
            {
                if (item.Kind == CookieCutterItemKind.OpenLine ? NearPath(path, position) : Contains(path, position) || NearPath(path, position))
                    return item.Id;
            }
        }
        foreach (var ring in _view.Rings.Reverse())
            if (!ring.External && (Contains(ring.Points, position) || NearPath(ring.Points, position))) return ring.Id;
        return null;
    }

    private bool Contains(IReadOnlyList<CookieCutterPoint> ring, Point position)
    {
        var inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            var a = _mapping.ToView(ring[i]);
            var b = _mapping.ToView(ring[j]);
            if ((a.Y > position.Y) != (b.Y > position.Y)
                && position.X < (b.X - a.X) * (position.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    private bool NearPath(IReadOnlyList<CookieCutterPoint> path, Point position)
    {
        for (var i = 1; i < path.Count; i++)
            if (SegmentDistance(position, _mapping.ToView(path[i - 1]), _mapping.ToView(path[i])) <= HitRadius) return true;
        return false;
    }

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static double SegmentDistance(Point p, Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var length = dx * dx + dy * dy;
        var t = length <= 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length, 0, 1);
        return Distance(p, new Point(a.X + t * dx, a.Y + t * dy));
    }
}
