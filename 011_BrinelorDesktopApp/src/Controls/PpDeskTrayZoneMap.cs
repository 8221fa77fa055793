/*
 * Draws a plan built from flat x,y coordinate arrays, scaled to fit the control, with filled and
 * labelled zones, and lets the user pick a zone by pointer or arrow keys. Frame derives one scale
 * and centre from the Outline's bounding box, ToScreen maps model points into the control with y
 * flipped, and Polygon turns an array into a closed figure. Render and OnPointerPressed each
 * recompute Frame, so hit-testing uses the same mapping as drawing. Both input paths end in
 * Select, which runs SelectCommand and updates the automation help text; the control never writes
 * SelectedId, so the highlight moves only when that property is changed from outside.
 */
using System.Globalization;
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

/// Mappa del cassetto: impronta, apertura, appoggio e zone selezionabili.
public sealed class PpDeskTrayZoneMap : Control
{
    /// <summary>
    /// Each zone supplies Id, Polygon, Center, Size and IsFixed, and all of them are read during
    /// rendering, hit-testing or key navigation.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<PpDeskTrayZone>?> ZonesProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, IReadOnlyList<PpDeskTrayZone>?>(nameof(Zones));
    /// <summary>
    /// Flat array x0, y0, x1, y1 and so on; at least three points (six values) are needed,
    /// otherwise Render draws nothing at all, zones included. It also alone defines the fitting
    /// frame.
    /// </summary>
    public static readonly StyledProperty<double[]?> OutlineProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, double[]?>(nameof(Outline));
    public static readonly StyledProperty<double[]?> OpeningProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, double[]?>(nameof(Opening));
    public static readonly StyledProperty<double[]?> FloorProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, double[]?>(nameof(Floor));
    /// <summary>
    /// Drawn only when it holds exactly four values, as one thick line from (x1, y1) to (x2, y2).
    /// </summary>
    public static readonly StyledProperty<double[]?> NotchProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, double[]?>(nameof(Notch));
    /// <summary>
    /// When true, every zone gets a dashed outline, overriding the solid outline that fixed zones
    /// otherwise get.
    /// </summary>
    public static readonly StyledProperty<bool> IsCandidateProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, bool>(nameof(IsCandidate));
    /// <summary>
    /// Compared with each zone's Id by plain string equality, in drawing, focus ring and key
    /// navigation.
    /// </summary>
    public static readonly StyledProperty<string?> SelectedIdProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, string?>(nameof(SelectedId));
    /// <summary>
    /// Receives the zone Id string; it runs only if CanExecute returns true for that Id.
    /// </summary>
    public static readonly StyledProperty<ICommand?> SelectCommandProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, ICommand?>(nameof(SelectCommand));
    public static readonly StyledProperty<IBrush?> RimBrushProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, IBrush?>(nameof(RimBrush));
    public static readonly StyledProperty<IBrush?> ZoneBrushProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, IBrush?>(nameof(ZoneBrush));
    public static readonly StyledProperty<IBrush?> SelectedBrushProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, IBrush?>(nameof(SelectedBrush));
    public static readonly StyledProperty<IBrush?> DividerBrushProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, IBrush?>(nameof(DividerBrush));
    public static readonly StyledProperty<IBrush?> FixedBrushProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, IBrush?>(nameof(FixedBrush));
    public static readonly StyledProperty<IBrush?> TextBrushProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, IBrush?>(nameof(TextBrush));
    public static readonly StyledProperty<IBrush?> SelectedTextBrushProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, IBrush?>(nameof(SelectedTextBrush));
    public static readonly StyledProperty<IBrush?> FocusBrushProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, IBrush?>(nameof(FocusBrush));
    public static readonly StyledProperty<double> LabelSizeProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, double>(nameof(LabelSize), 11);
    public static readonly StyledProperty<double[]?> MarksProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, double[]?>(nameof(Marks));
    public static readonly StyledProperty<IBrush?> MarkBrushProperty = AvaloniaProperty.Register<PpDeskTrayZoneMap, IBrush?>(nameof(MarkBrush));

    public IReadOnlyList<PpDeskTrayZone>? Zones
    {
        get => GetValue(ZonesProperty);
        set => SetValue(ZonesProperty, value);
    }

    public double[]? Outline
    {
        get => GetValue(OutlineProperty);
        set => SetValue(OutlineProperty, value);
    }

    public double[]? Opening
    {
        get => GetValue(OpeningProperty);
        set => SetValue(OpeningProperty, value);
    }

    public double[]? Floor
    {
        get => GetValue(FloorProperty);
        set => SetValue(FloorProperty, value);
    }

    public double[]? Notch
    {
        get => GetValue(NotchProperty);
        set => SetValue(NotchProperty, value);
    }

    public bool IsCandidate
    {
        get => GetValue(IsCandidateProperty);
        set => SetValue(IsCandidateProperty, value);
    }

    public string? SelectedId
    {
        get => GetValue(SelectedIdProperty);
        set => SetValue(SelectedIdProperty, value);
    }

    public ICommand? SelectCommand
    {
        get => GetValue(SelectCommandProperty);
        set => SetValue(SelectCommandProperty, value);
    }

    public IBrush? RimBrush
    {
        get => GetValue(RimBrushProperty);
        set => SetValue(RimBrushProperty, value);
    }

    public IBrush? ZoneBrush
    {
        get => GetValue(ZoneBrushProperty);
        set => SetValue(ZoneBrushProperty, value);
    }

    public IBrush? SelectedBrush
    {
        get => GetValue(SelectedBrushProperty);
        set => SetValue(SelectedBrushProperty, value);
    }

    public IBrush? DividerBrush
    {
        get => GetValue(DividerBrushProperty);
        set => SetValue(DividerBrushProperty, value);
    }

    public IBrush? FixedBrush
    {
        get => GetValue(FixedBrushProperty);
        set => SetValue(FixedBrushProperty, value);
    }

    public IBrush? TextBrush
    {
        get => GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }

    public IBrush? SelectedTextBrush
    {
        get => GetValue(SelectedTextBrushProperty);
        set => SetValue(SelectedTextBrushProperty, value);
    }

    public IBrush? FocusBrush
    {
        get => GetValue(FocusBrushProperty);
        set => SetValue(FocusBrushProperty, value);
    }

    public double LabelSize
    {
        get => GetValue(LabelSizeProperty);
        set => SetValue(LabelSizeProperty, value);
    }

    /// Segmenti (x1, y1, x2, y2) disegnati come linee spesse.
    public double[]? Marks
    {
        get => GetValue(MarksProperty);
        set => SetValue(MarksProperty, value);
    }

    public IBrush? MarkBrush
    {
        get => GetValue(MarkBrushProperty);
        set => SetValue(MarkBrushProperty, value);
    }

    static PpDeskTrayZoneMap()
    {
        // Keyboard focus is included so the focus ring appears and disappears as focus enters or
        // leaves.
        AffectsRender<PpDeskTrayZoneMap>(ZonesProperty, OutlineProperty, OpeningProperty, FloorProperty, NotchProperty, IsCandidateProperty, SelectedIdProperty, RimBrushProperty, ZoneBrushProperty, SelectedBrushProperty, DividerBrushProperty, FixedBrushProperty, TextBrushProperty, SelectedTextBrushProperty, FocusBrushProperty, MarksProperty, MarkBrushProperty, IsKeyboardFocusWithinProperty);
        // Focusable by default so OnKeyDown receives arrow keys without extra setup.
        FocusableProperty.OverrideDefaultValue<PpDeskTrayZoneMap>(true);
    }

    public PpDeskTrayZoneMap()
    {
        // Keeps outlines, dashes and labels from painting outside the control when shapes reach
        // the edge.
        ClipToBounds = true;
    }

    /// <summary>
    /// Scales the Outline's bounding box to fit inside a 4-pixel margin, using the smaller axis
    /// ratio so the aspect is kept. Example: extent 200 by 100 in a 408 by 208 control gives
    /// min(400/200, 200/100) = 2, centre at the box middle.
    /// </summary>
    private (double Scale, double CenterX, double CenterY) Frame()
    {
        var ring = Outline;
        if (ring is null || ring.Length < 6)
        {
            return (1, 0, 0);
        }

        var minX = double.MaxValue;
        var maxX = double.MinValue;
        var minY = double.MaxValue;
        var maxY = double.MinValue;
        // Steps over x,y pairs; an odd trailing value is ignored.
        for (var index = 0; index + 1 < ring.Length; index += 2)
        {
            minX = Math.Min(minX, ring[index]);
            maxX = Math.Max(maxX, ring[index]);
            minY = Math.Min(minY, ring[index + 1]);
            maxY = Math.Max(maxY, ring[index + 1]);
        }

        const double Margin = 4;
        // A zero-width or zero-height extent is clamped to 1e-6 to avoid dividing by zero.
        var scale = Math.Min((Bounds.Width - (2 * Margin)) / Math.Max(maxX - minX, 1e-6), (Bounds.Height - (2 * Margin)) / Math.Max(maxY - minY, 1e-6));
        // A control narrower or shorter than the 8-pixel margin total gives a negative scale, so
        // it falls back to 1.
        if (!double.IsFinite(scale) || scale <= 0)
        {
            scale = 1;
        }

        return (scale, (minX + maxX) / 2, (minY + maxY) / 2);
    }

    private Point ToScreen(double x, double y, (double Scale, double CenterX, double CenterY) frame)
    {
        // The frame centre lands on the control centre and y is subtracted so larger model y goes
        // up. With scale 2, centre (100, 50) and a 408 by 208 control, point (200, 100) maps to
        // (404, 4), exactly at the margin.
        return new Point(Bounds.Width / 2 + ((x - frame.CenterX) * frame.Scale), Bounds.Height / 2 - ((y - frame.CenterY) * frame.Scale));
    }

    /// <summary>
    /// Returns null for fewer than three points; otherwise builds a new closed, filled figure on
    /// every call, used for drawing and for hit-testing alike.
    /// </summary>
    private StreamGeometry? Polygon(double[]? points, (double Scale, double CenterX, double CenterY) frame)
    {
        if (points is null || points.Length < 6)
        {
            return null;
        }

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(ToScreen(points[0], points[1], frame), isFilled: true);
            for (var index = 2; index + 1 < points.Length; index += 2)
            {
                context.LineTo(ToScreen(points[index], points[index + 1], frame));
            }

            context.EndFigure(isClosed: true);
        }

        return geometry;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var ring = Outline;
        if (ring is null || ring.Length < 6)
        {
            return;
        }

        var frame = Frame();
        var rim = Polygon(Outline, frame);
        if (rim is not null)
        {
            context.DrawGeometry(RimBrush, null, rim);
        }

        var open = Polygon(Opening, frame);
        if (open is not null)
        {
            context.DrawGeometry(null, new Pen(DividerBrush!, 1, DashStyle.Dash), open);
        }

        var floor = Polygon(Floor, frame);
        if (floor is not null)
        {
            context.DrawGeometry(DividerBrush, null, floor);
        }

        // Zones draw in list order, so a later zone paints over an earlier one where they overlap.
        foreach (var zone in Zones ?? [])
        {
            var shape = Polygon(zone.Polygon, frame);
            if (shape is null)
            {
                continue;
            }

            var selected = zone.Id == SelectedId;
            // The candidate style wins over the fixed style; ordinary zones get no outline at all.
            var pen = IsCandidate ? new Pen(FixedBrush!, 1.2, DashStyle.Dash) : zone.IsFixed ? new Pen(FixedBrush!, 1.5) : null;
            context.DrawGeometry(selected ? SelectedBrush : ZoneBrush, pen, shape);
            var center = zone.Center;
            var anchor = ToScreen(center.X, center.Y, frame);
            var brush = selected ? SelectedTextBrush : TextBrush;
            var name = Text(zone.Id, brush, bold: true);
            var dimensions = Text(zone.Size, brush, bold: false);
            var box = shape.Bounds;
            // Label fit is tested against the shape's bounding box. Example: name 20 by 14, size
            // 40 by 14, box 50 by 30: 30 >= 14 + 14 + 2 and 50 >= 40 + 4, so both lines are drawn;
            // a box 25 wide would show only the name, and one under 22 wide nothing.
            if (box.Height >= name.Height + dimensions.Height + 2 && box.Width >= Math.Max(name.Width, dimensions.Width) + 4)
            {
                // The two lines are centred together on the zone's Center, not on the box middle.
                var top = anchor.Y - ((name.Height + dimensions.Height) / 2);
                context.DrawText(name, new Point(anchor.X - (name.Width / 2), top));
                context.DrawText(dimensions, new Point(anchor.X - (dimensions.Width / 2), top + name.Height));
            }
            else if (box.Width >= name.Width + 2 && box.Height >= name.Height)
            {
                context.DrawText(name, new Point(anchor.X - (name.Width / 2), anchor.Y - (name.Height / 2)));
            }
        }

        var notch = Notch;
        if (notch is not null && notch.Length == 4)
        {
            context.DrawLine(new Pen(FixedBrush!, 3), ToScreen(notch[0], notch[1], frame), ToScreen(notch[2], notch[3], frame));
        }

        var marks = Marks;
        if (marks is not null && marks.Length >= 4)
        {
            // Values are taken in groups of four; a shorter leftover group is skipped. MarkBrush
            // falls back to FixedBrush when unset.
            for (var index = 0; index + 3 < marks.Length; index += 4)
            {
                context.DrawLine(new Pen(MarkBrush ?? FixedBrush!, 3), ToScreen(marks[index], marks[index + 1], frame), ToScreen(marks[index + 2], marks[index + 3], frame));
            }
        }

        // The ring goes only around the zone matching SelectedId; with no match nothing extra is
        // drawn.
        if (IsKeyboardFocusWithin)
        {
            var current = Zones?.FirstOrDefault(zone => zone.Id == SelectedId);
            var focused = Polygon(current?.Polygon, frame);
            if (focused is not null)
            {
                context.DrawGeometry(null, new Pen(FocusBrush!, 2), focused);
            }
        }
    }

    /// <summary>
    /// Both label lines use the default font family at LabelSize, bold only for the name.
    /// </summary>
    private FormattedText Text(string text, IBrush? brush, bool bold) =>
        new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(FontFamily.Default, FontStyle.Normal, bold ? FontWeight.Bold : FontWeight.Normal, FontStretch.Normal), LabelSize, brush);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var frame = Frame();
        var point = e.GetPosition(this);
        // Picks the first zone in list order whose filled shape contains the point, which where
        // zones overlap is the one drawn underneath.
        var zone = (Zones ?? []).FirstOrDefault(candidate => Polygon(candidate.Polygon, frame)?.FillContains(point) == true);
        // A press outside every zone is left unhandled and does not take focus.
        if (zone is null)
        {
            return;
        }

        // Focus first, so the focus ring is drawn around the newly selected zone.
        Focus();
        Select(zone.Id);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var zones = Zones;
        if (zones is null || zones.Count == 0)
        {
            return;
        }

        // With no matching selection, navigation starts from the first zone.
        var current = zones.FirstOrDefault(zone => zone.Id == SelectedId) ?? zones[0];
        // Up means larger model y, matching the flip in ToScreen.
        var (dx, dy) = e.Key switch
        {
            Key.Left => (-1.0, 0.0),
            Key.Right => (1.0, 0.0),
            Key.Up => (0.0, 1.0),
            Key.Down => (0.0, -1.0),
            _ => (0.0, 0.0),
        };
        if (dx == 0 && dy == 0)
        {
            return;
        }

        // Only zones strictly ahead along the pressed direction are candidates. The score is
        // sideways offset plus half the forward distance. Example with Right: a zone at offset
        // (10, 0) scores 5, one at (2, 8) scores 8 + 1 = 9, so the first wins. Ties keep list
        // order.
        var (cx, cy) = current.Center;
        // Vicino nella direzione premuta: peso minore all'avanzamento, preferenza all'asse.
        var target = zones.Where(z => z.Id != current.Id).Select(zone => (Zone: zone, Dx: zone.Center.X - cx, Dy: zone.Center.Y - cy)).Where(z => (z.Dx * dx) + (z.Dy * dy) > 1e-6).OrderBy(z => Math.Abs(z.Dx * dy) + Math.Abs(z.Dy * dx) + ((z.Dx * dx) + (z.Dy * dy)) * 0.5).Select(z => z.Zone).FirstOrDefault();
        // Nothing ahead leaves the key unhandled so it can continue to other handlers.
        if (target is null)
        {
            return;
        }

        Select(target.Id);
        e.Handled = true;
    }

    /// <summary>
    /// The help text is updated even when the command does not run, so it reports the requested Id
    /// rather than confirmed state.
    /// </summary>
    private void Select(string id)
    {
        if (SelectCommand?.CanExecute(id) == true)
        {
            SelectCommand.Execute(id);
        }

        AutomationProperties.SetHelpText(this, Desktop.App.Services.ControlLanguageSubscription.ResolveTexts().Format("DeskTray.ZoneMap.Current", id));
    }
}
