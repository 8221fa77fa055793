using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// A sketch pad for a <see cref="CadScribbleDocument"/>: the pointer draws with ActiveTool
/// (freehand strokes, lines, ellipses, rectangles, eraser strokes) in document millimetres (+X
/// right, +Y up) fitted into the control. Each finished element can be undone and redone.
/// DrawingStateChanged tells when a pointer stroke starts and ends; DraftChanged follows every
/// change of the drawing.
/// </summary>
public class PpScribbleCanvas : Control
{
    public static readonly StyledProperty<CadScribbleMode> ModeProperty =
        AvaloniaProperty.Register<PpScribbleCanvas, CadScribbleMode>(nameof(Mode));

    public static readonly StyledProperty<CadScribbleTool> ActiveToolProperty =
        AvaloniaProperty.Register<PpScribbleCanvas, CadScribbleTool>(nameof(ActiveTool));

    private const double DefaultSize = 100, DefaultStrokeWidth = 8, MinimumPointSpacing = .5;
    private readonly List<CadScribbleElement> _elements = [];
    private readonly Stack<CadScribbleElement[]> _undo = new();
    private readonly Stack<CadScribbleElement[]> _redo = new();
    private readonly List<CadVector2> _points = [];
    private double _width = DefaultSize, _height = DefaultSize;
    private IPointer? _pointer;

    static PpScribbleCanvas()
    {
        AffectsRender<PpScribbleCanvas>(ModeProperty);
        FocusableProperty.OverrideDefaultValue<PpScribbleCanvas>(true);
        ModeProperty.Changed.AddClassHandler<PpScribbleCanvas>((canvas, _) => canvas.DraftChanged?.Invoke(canvas, EventArgs.Empty));
    }

    public event EventHandler? DraftChanged;
    public event EventHandler<PpScribbleDrawingStateChangedEventArgs>? DrawingStateChanged;

    public CadScribbleMode Mode { get => GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
    public CadScribbleTool ActiveTool { get => GetValue(ActiveToolProperty); set => SetValue(ActiveToolProperty, value); }

    /// <summary>Shows a saved draft, or an empty pad for null; the undo history starts over.</summary>
    public void LoadDocument(CadScribbleDocument? document)
    {
        CancelStroke();
        _elements.Clear();
        _undo.Clear();
        _redo.Clear();
        _width = document is { Width: > 0 } ? document.Width : DefaultSize;
        _height = document is { Height: > 0 } ? document.Height : DefaultSize;
        if (document is not null)
        {
            _elements.AddRange(document.Elements);
            SetCurrentValue(ModeProperty, document.Mode);
        }
        InvalidateVisual();
    }

    public CadScribbleDocument CreateDocument() => new()
    {
        Width = _width,
        Height = _height,
        Mode = Mode,
        Elements = [.. _elements]
    };

    public void Undo()
    {
        if (_undo.Count == 0) return;
        _redo.Push([.. _elements]);
        Replace(_undo.Pop());
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push([.. _elements]);
        Replace(_redo.Pop());
    }

    /// <summary>Empties the pad; the cleared drawing can be brought back with Undo.</summary>
    public void Clear()
    {
        CancelStroke();
        if (_elements.Count == 0) return;
        _undo.Push([.. _elements]);
        _redo.Clear();
        Replace([]);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_pointer is not null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _pointer = e.Pointer;
        e.Pointer.Capture(this);
        _points.Clear();
        _points.Add(ToDocument(e.GetPosition(this)));
        Focus();
        DrawingStateChanged?.Invoke(this, new PpScribbleDrawingStateChangedEventArgs(true));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_pointer != e.Pointer) return;
        var point = ToDocument(e.GetPosition(this));
        if (ActiveTool is CadScribbleTool.Freehand or CadScribbleTool.Eraser)
        {
            // Samples closer than half a millimetre add nothing to the stroke.
            var last = _points[^1];
            if (Math.Abs(point.X - last.X) + Math.Abs(point.Y - last.Y) >= MinimumPointSpacing) _points.Add(point);
        }
        else
        {
            if (_points.Count > 1) _points[1] = point; else _points.Add(point);
        }
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_pointer != e.Pointer) return;
        _pointer = null;
        e.Pointer.Capture(null);
        if (CurrentElement() is { } element)
        {
            _undo.Push([.. _elements]);
            _redo.Clear();
            _elements.Add(element);
        }
        _points.Clear();
        InvalidateVisual();
        DrawingStateChanged?.Invoke(this, new PpScribbleDrawingStateChangedEventArgs(false));
        DraftChanged?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        CancelStroke();
    }

    public override void Render(DrawingContext context)
    {
        var (scale, origin) = Layout();
        var paper = new Rect(origin.X, origin.Y, _width * scale, _height * scale);
        context.FillRectangle(Brushes.White, paper);
        context.DrawRectangle(null, new Pen(Brushes.LightGray, 1), paper);
        using (context.PushClip(paper))
        {
            foreach (var element in _elements) Draw(context, element, scale);
            if (CurrentElement() is { } drawing) Draw(context, drawing, scale);
        }
    }

    private void Draw(DrawingContext context, CadScribbleElement element, double scale)
    {
        var points = element.Points.Select(ToControl).ToArray();
        if (points.Length == 0) return;
        var eraser = element.Tool == CadScribbleTool.Eraser;
        // Shapes are drawn with the fixed 1 mm line; strokes with their own width.
        var width = element.Tool is CadScribbleTool.Freehand or CadScribbleTool.Eraser ? element.StrokeWidth : 1;
        var pen = new Pen(eraser ? Brushes.White : Brushes.Black, Math.Max(1, width * scale), lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        switch (element.Tool)
        {
            case CadScribbleTool.Line when points.Length > 1:
                context.DrawLine(pen, points[0], points[1]);
                break;
            case CadScribbleTool.Rectangle when points.Length > 1:
                context.DrawRectangle(null, pen, new Rect(points[0], points[1]).Normalize());
                break;
            case CadScribbleTool.Ellipse when points.Length > 1:
                var box = new Rect(points[0], points[1]).Normalize();
                context.DrawEllipse(null, pen, box.Center, box.Width / 2, box.Height / 2);
                break;
            case CadScribbleTool.Freehand or CadScribbleTool.Eraser:
                var geometry = new StreamGeometry();
                using (var stream = geometry.Open())
                {
                    stream.BeginFigure(points[0], false);
                    foreach (var point in points.Skip(1)) stream.LineTo(point);
                    if (points.Length == 1) stream.LineTo(points[0]);
                    stream.EndFigure(false);
                }
                context.DrawGeometry(null, pen, geometry);
                break;
        }
    }

    /// <summary>The element under the pointer; shapes keep their two corners normalised min/max.</summary>
    private CadScribbleElement? CurrentElement()
    {
        if (_points.Count == 0) return null;
        var tool = ActiveTool;
        if (tool is CadScribbleTool.Freehand or CadScribbleTool.Eraser)
            return new CadScribbleElement { Tool = tool, Points = [.. _points], StrokeWidth = DefaultStrokeWidth };
        if (_points.Count < 2 || _points[0] == _points[1]) return null;
        var (a, b) = (_points[0], _points[1]);
        CadVector2[] points = tool == CadScribbleTool.Line ? [a, b]
            : [new CadVector2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)), new CadVector2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y))];
        return new CadScribbleElement { Tool = tool, Points = points, StrokeWidth = 1 };
    }

    private void CancelStroke()
    {
        var pointer = _pointer;
        _pointer = null;
        pointer?.Capture(null);
        if (pointer is null) return;
        _points.Clear();
        InvalidateVisual();
        DrawingStateChanged?.Invoke(this, new PpScribbleDrawingStateChangedEventArgs(false));
    }

    private void Replace(CadScribbleElement[] elements)
    {
        _elements.Clear();
        _elements.AddRange(elements);
        InvalidateVisual();
        DraftChanged?.Invoke(this, EventArgs.Empty);
    }

    private (double Scale, Point Origin) Layout()
    {
        var scale = Math.Max(1e-6, Math.Min(Bounds.Width / _width, Bounds.Height / _height));
        return (scale, new Point((Bounds.Width - _width * scale) / 2, (Bounds.Height - _height * scale) / 2));
    }

    private CadVector2 ToDocument(Point point)
    {
        var (scale, origin) = Layout();
        var x = Math.Clamp((point.X - origin.X) / scale, 0, _width);
        var y = Math.Clamp(_height - (point.Y - origin.Y) / scale, 0, _height);
        return new CadVector2(x, y);
    }

    private Point ToControl(CadVector2 point)
    {
        var (scale, origin) = Layout();
        return new Point(origin.X + point.X * scale, origin.Y + (_height - point.Y) * scale);
    }
}
