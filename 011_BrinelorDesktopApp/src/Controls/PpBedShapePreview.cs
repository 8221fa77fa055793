/*
 * Draws a read-only preview of a bed outline. Each render draws a faint framed background, then
 * validates PointsText with the editor's TryValidate and, if the shape is valid, fills and strokes
 * the polygon scaled to fit the control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpBedShapePreview : Control
{
    public static readonly StyledProperty<string> PointsTextProperty =
        AvaloniaProperty.Register<PpBedShapePreview, string>(nameof(PointsText));

    static PpBedShapePreview()
    {
        // A new PointsText only invalidates the visual; validation and scaling run again inside
        // Render.
        PointsTextProperty.Changed.AddClassHandler<PpBedShapePreview>((preview, _) => preview.InvalidateVisual());
    }

    public string PointsText
    {
        get => GetValue(PointsTextProperty);
        set => SetValue(PointsTextProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Bounds is positioned relative to the parent, so a rect starting at the origin is built
        // from its size; deflating by 1 keeps the 1-pixel border inside the control.
        var bounds = new Rect(Bounds.Size);
        context.DrawRectangle(
            new SolidColorBrush(Color.FromArgb(18, 44, 91, 255)),
            new Pen(new SolidColorBrush(Color.FromArgb(90, 104, 128, 160)), 1),
            bounds.Deflate(1));
        // Invalid text leaves just the background; the localized error message is discarded.
        if (!PpBedShapeEditor.TryValidate(PointsText, out var points, out _)) return;

        var minX = points.Min(point => point.X);
        var maxX = points.Max(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxY = points.Max(point => point.Y);
        // One uniform scale keeps the aspect ratio, with a 10-pixel margin on each side;
        // Math.Max(1, …) avoids dividing by a zero extent. For a 220×120 control and points
        // spanning 200×100, the scale is min(200/200, 100/100) = 1.
        var scale = Math.Min((Bounds.Width - 20) / Math.Max(1, maxX - minX),
            (Bounds.Height - 20) / Math.Max(1, maxY - minY));
        // Y is flipped so larger bed Y is drawn higher; with the numbers above, point (0,0) lands
        // at (10, 110).
        Point Project(Point point) => new(10 + (point.X - minX) * scale,
            Bounds.Height - 10 - (point.Y - minY) * scale);

        var geometry = new StreamGeometry();
        using (var figureContext = geometry.Open())
        {
            figureContext.BeginFigure(Project(points[0]), isFilled: true);
            for (var index = 1; index < points.Count; index++)
                figureContext.LineTo(Project(points[index]));
            figureContext.EndFigure(isClosed: true);
        }
        context.DrawGeometry(
            new SolidColorBrush(Color.FromArgb(42, 44, 91, 255)),
            new Pen(new SolidColorBrush(Color.FromRgb(44, 91, 255)), 2),
            geometry);
    }
}
