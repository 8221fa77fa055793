using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Preview of a design template's outline: Geometry scaled to fit, filled when IsSolid and drawn
/// as an outline otherwise; BandGeometry (e.g. a cutter's band) is drawn over it translucent.
/// IsSelected draws in the brand colour.
/// </summary>
public class PpTemplateThumbnail : Control
{
    public static readonly StyledProperty<Geometry?> GeometryProperty =
        AvaloniaProperty.Register<PpTemplateThumbnail, Geometry?>(nameof(Geometry));

    public static readonly StyledProperty<Geometry?> BandGeometryProperty =
        AvaloniaProperty.Register<PpTemplateThumbnail, Geometry?>(nameof(BandGeometry));

    public static readonly StyledProperty<bool> IsSolidProperty =
        AvaloniaProperty.Register<PpTemplateThumbnail, bool>(nameof(IsSolid));

    public static readonly StyledProperty<bool> IsSelectedProperty =
        AvaloniaProperty.Register<PpTemplateThumbnail, bool>(nameof(IsSelected));

    static PpTemplateThumbnail()
    {
        AffectsRender<PpTemplateThumbnail>(GeometryProperty, BandGeometryProperty, IsSolidProperty, IsSelectedProperty);
        IsSelectedProperty.Changed.AddClassHandler<PpTemplateThumbnail>((thumbnail, change) =>
            thumbnail.PseudoClasses.Set(":selected", change.GetNewValue<bool>()));
    }

    public Geometry? Geometry { get => GetValue(GeometryProperty); set => SetValue(GeometryProperty, value); }
    public Geometry? BandGeometry { get => GetValue(BandGeometryProperty); set => SetValue(BandGeometryProperty, value); }
    public bool IsSolid { get => GetValue(IsSolidProperty); set => SetValue(IsSolidProperty, value); }
    public bool IsSelected { get => GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }

    public override void Render(DrawingContext context)
    {
        var geometry = Geometry;
        var band = BandGeometry;
        if (geometry is null && band is null) return;
        var box = geometry?.Bounds ?? band!.Bounds;
        if (geometry is not null && band is not null) box = box.Union(band.Bounds);
        if (box.Width <= 0 && box.Height <= 0) return;
        var scale = Math.Min(Bounds.Width / Math.Max(box.Width, 1e-9), Bounds.Height / Math.Max(box.Height, 1e-9));
        var brush = Brush(IsSelected ? "Pp.Brush.Brand.Primary" : "Pp.Brush.Text.Secondary", IsSelected ? Brushes.DodgerBlue : Brushes.Gray);
        using (context.PushTransform(Matrix.CreateTranslation(-box.X, -box.Y) * Matrix.CreateScale(scale, scale) *
                                     Matrix.CreateTranslation((Bounds.Width - box.Width * scale) / 2, (Bounds.Height - box.Height * scale) / 2)))
        {
            // The pen is in template units, so it is divided by the scale to stay one pixel wide.
            if (geometry is not null)
                context.DrawGeometry(IsSolid ? brush : null, IsSolid ? null : new Pen(brush, 1 / scale), geometry);
            if (band is not null)
                context.DrawGeometry(new SolidColorBrush(Colors.Gray, .35), null, band);
        }
    }

    private IBrush Brush(string key, IBrush fallback) => this.TryFindResource(key, out var value) && value is IBrush brush ? brush : fallback;
}
