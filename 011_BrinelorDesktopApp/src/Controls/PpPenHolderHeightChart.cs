/*
 * Draws a bar chart of PpPenHolderBar items in a front panel and, when side bars exist, a narrower
 * side panel to its right, with both panels sharing one vertical scale. Layout computes the panel
 * rectangles and pixels per height unit, and Render and OnPointerPressed both use it, so clicks
 * hit the bars where they were drawn. Clicks and arrow keys go through Select, which runs
 * SelectCommand and updates the automation help text. The highlight follows SelectedId, which the
 * control never sets itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpPenHolderHeightChart : Control
{
    public static readonly StyledProperty<IReadOnlyList<PpPenHolderBar>?> FrontBarsProperty = AvaloniaProperty.Register<PpPenHolderHeightChart, IReadOnlyList<PpPenHolderBar>?>(nameof(FrontBars));
    public static readonly StyledProperty<IReadOnlyList<PpPenHolderBar>?> SideBarsProperty = AvaloniaProperty.Register<PpPenHolderHeightChart, IReadOnlyList<PpPenHolderBar>?>(nameof(SideBars));
    public static readonly StyledProperty<string?> SelectedIdProperty = AvaloniaProperty.Register<PpPenHolderHeightChart, string?>(nameof(SelectedId));
    public static readonly StyledProperty<System.Windows.Input.ICommand?> SelectCommandProperty = AvaloniaProperty.Register<PpPenHolderHeightChart, System.Windows.Input.ICommand?>(nameof(SelectCommand));
    public static readonly StyledProperty<IBrush?> FrontBrushProperty = AvaloniaProperty.Register<PpPenHolderHeightChart, IBrush?>(nameof(FrontBrush));
    public static readonly StyledProperty<IBrush?> BackBrushProperty = AvaloniaProperty.Register<PpPenHolderHeightChart, IBrush?>(nameof(BackBrush));
    public static readonly StyledProperty<IBrush?> WallBrushProperty = AvaloniaProperty.Register<PpPenHolderHeightChart, IBrush?>(nameof(WallBrush));
    public static readonly StyledProperty<IBrush?> SelectedBrushProperty = AvaloniaProperty.Register<PpPenHolderHeightChart, IBrush?>(nameof(SelectedBrush));
    public static readonly StyledProperty<IBrush?> TextBrushProperty = AvaloniaProperty.Register<PpPenHolderHeightChart, IBrush?>(nameof(TextBrush));
    public static readonly StyledProperty<IBrush?> LineBrushProperty = AvaloniaProperty.Register<PpPenHolderHeightChart, IBrush?>(nameof(LineBrush));
    public static readonly StyledProperty<IBrush?> FocusBrushProperty = AvaloniaProperty.Register<PpPenHolderHeightChart, IBrush?>(nameof(FocusBrush));
    public static readonly StyledProperty<double> LabelSizeProperty = AvaloniaProperty.Register<PpPenHolderHeightChart, double>(nameof(LabelSize), 11);

    /// <summary>
    /// Horizontal space between the two panels; it is also used as the miter limit of the pens.
    /// </summary>
    private const double Gap = 10;
    /// <summary>
    /// Margin on every side of the drawing area.
    /// </summary>
    private const double Pad = 4;

    public IReadOnlyList<PpPenHolderBar>? FrontBars { get => GetValue(FrontBarsProperty); set => SetValue(FrontBarsProperty, value); }
    public IReadOnlyList<PpPenHolderBar>? SideBars { get => GetValue(SideBarsProperty); set => SetValue(SideBarsProperty, value); }
    public string? SelectedId { get => GetValue(SelectedIdProperty); set => SetValue(SelectedIdProperty, value); }
    public System.Windows.Input.ICommand? SelectCommand { get => GetValue(SelectCommandProperty); set => SetValue(SelectCommandProperty, value); }
    public IBrush? FrontBrush { get => GetValue(FrontBrushProperty); set => SetValue(FrontBrushProperty, value); }
    public IBrush? BackBrush { get => GetValue(BackBrushProperty); set => SetValue(BackBrushProperty, value); }
    public IBrush? WallBrush { get => GetValue(WallBrushProperty); set => SetValue(WallBrushProperty, value); }
    public IBrush? SelectedBrush { get => GetValue(SelectedBrushProperty); set => SetValue(SelectedBrushProperty, value); }
    public IBrush? TextBrush { get => GetValue(TextBrushProperty); set => SetValue(TextBrushProperty, value); }
    public IBrush? LineBrush { get => GetValue(LineBrushProperty); set => SetValue(LineBrushProperty, value); }
    public IBrush? FocusBrush { get => GetValue(FocusBrushProperty); set => SetValue(FocusBrushProperty, value); }
    public double LabelSize { get => GetValue(LabelSizeProperty); set => SetValue(LabelSizeProperty, value); }

    static PpPenHolderHeightChart()
    {
        // A change to any listed property repaints the control; IsKeyboardFocusWithin is included
        // so the focus outline appears and disappears.
        AffectsRender<PpPenHolderHeightChart>(
            FrontBarsProperty,
            SideBarsProperty,
            SelectedIdProperty,
            FrontBrushProperty,
            BackBrushProperty,
            WallBrushProperty,
            SelectedBrushProperty,
            TextBrushProperty,
            LineBrushProperty,
            FocusBrushProperty,
            LabelSizeProperty,
            InputElement.IsKeyboardFocusWithinProperty);
        // Focusable by default so the control can receive the arrow keys handled in OnKeyDown.
        InputElement.FocusableProperty.OverrideDefaultValue<PpPenHolderHeightChart>(true);
    }

    public PpPenHolderHeightChart()
    {
        // Keeps labels and outlines drawn near the edges from spilling outside the control.
        ClipToBounds = true;
    }

    /// <summary>
    /// Reserves a strip of LabelSize + 2 above the plot for labels. Example: bounds 408x100 with
    /// LabelSize 11 give width 400 and height 100 - 8 - 13 = 79; with side bars, front width is
    /// (400 - 10) * 0.65 = 253.5 and the side panel width is 136.5.
    /// </summary>
    private (Rect Front, Rect? Side, double Scale) Layout()
    {
        var width = Math.Max(1, Bounds.Width - Pad * 2);
        var height = Math.Max(1, Bounds.Height - Pad * 2 - LabelSize - 2);
        var hasSide = SideBars is { Count: > 0 };
        var frontWidth = hasSide ? (width - Gap) * 0.65 : width;
        // Tallest bar across both lists, at least 1, with 1 used when both lists are empty; a
        // tallest bar of 158 in the 79-pixel height gives 0.5 pixels per unit.
        var scale = Math.Max(1, new[] { FrontBars, SideBars }.Where(b => b != null).SelectMany(b => b!).Select(b => b.Height).DefaultIfEmpty(1).Max());
        var ft = new Rect(Pad, Pad + LabelSize + 2, frontWidth, height);
        Rect? tp = hasSide
            ? new Rect(Pad + frontWidth + Gap, Pad + LabelSize + 2, width - frontWidth - Gap, height)
            : null;
        return (ft, tp, height / scale);
    }

    /// <summary>
    /// Horizontal extent from the smallest A0 to the largest A1; callers check Count &gt; 0 first
    /// because Min and Max throw on an empty list.
    /// </summary>
    private static (double Min, double Max) Span(IReadOnlyList<PpPenHolderBar> bars)
    {
        return (bars.Min(b => b.A0), bars.Max(b => b.A1));
    }

    /// <summary>
    /// Maps A0..A1 linearly onto the area width and anchors the bar to the bottom. Example: span
    /// 0..200 with area X 4 and width 400 gives unit 2, so A0 50 and A1 100 map to left 104 and
    /// right 204. The tiny floor avoids division by zero when all bars share one position, and the
    /// width is never below 1 pixel.
    /// </summary>
    private Rect BarRect(PpPenHolderBar bar, Rect area, (double Min, double Max) span, double scale)
    {
        var unit = area.Width / Math.Max(0.000001, span.Max - span.Min);
        var left = area.X + (bar.A0 - span.Min) * unit;
        var right = area.X + (bar.A1 - span.Min) * unit;
        var heightPixels = bar.Height * scale;
        return new Rect(left, area.Bottom - heightPixels, Math.Max(1, right - left), heightPixels);
    }

    /// <summary>
    /// Each panel is drawn with its own horizontal span but with the shared vertical scale.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var l = Layout();
        var front = FrontBars;
        if (front is { Count: > 0 })
            Draw(context, front, l.Front, l.Scale);
        if (l.Side is { } sideArea)
        {
            var side = SideBars;
            if (side is { Count: > 0 })
                Draw(context, side, sideArea, l.Scale);
        }
    }

    private void Draw(DrawingContext context, IReadOnlyList<PpPenHolderBar> bars, Rect area, double scale)
    {
        var span = Span(bars);
        // Back bars paint first, then front bars, then every other kind, so front bars cover back
        // bars where they overlap.
        foreach (var bar in bars.OrderBy(b => b.Kind switch { "back" => 0, "front" => 1, _ => 2 }))
        {
            var rect = BarRect(bar, area, span, scale);
            // Walls are never highlighted, even when their Id matches.
            var selected = bar.Kind != "wall" && bar.Id == SelectedId;
            var fill = selected ? SelectedBrush : bar.Kind switch { "back" => BackBrush, "wall" => WallBrush, _ => FrontBrush };
            context.DrawRectangle(fill, null, rect);
            if (selected && IsKeyboardFocusWithin)
                context.DrawRectangle(null, new Pen(FocusBrush, 2, lineJoin: PenLineJoin.Miter, miterLimit: Gap), rect);

            var text = Text(bar.Label, TextBrush);
            // Only non-wall, non-back bars wide enough for their text get a label above them, and
            // it is never placed higher than the reserved label strip.
            if (bar.Kind != "wall" && rect.Width >= text.Width + 2 && bar.Kind != "back")
                context.DrawText(text, new Point(rect.X + (rect.Width - text.Width) / 2, Math.Max(area.Y - text.Height, rect.Y - text.Height - 1)));
        }

        // Wall labels are drawn in a second pass so later bars cannot cover them; walls with empty
        // labels are skipped.
        foreach (var wall in bars.Where(b => b.Kind == "wall" && b.Label.Length > 0))
        {
            var rect = BarRect(wall, area, span, scale);
            var text = Text(wall.Label, TextBrush);
            context.DrawText(text, new Point(rect.X + rect.Width / 2 - text.Width / 2, Math.Max(0, rect.Y - text.Height - 1)));
        }

        // Baseline along the bottom of the panel.
        context.DrawLine(new Pen(LineBrush, 1, lineJoin: PenLineJoin.Miter, miterLimit: Gap), new Point(area.X, area.Bottom), new Point(area.Right, area.Bottom));
    }

    /// <summary>
    /// Builds a label in the current UI culture with the default font at LabelSize.
    /// </summary>
    private FormattedText Text(string text, IBrush? brush)
    {
        return new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default),
            LabelSize,
            brush);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var l = Layout();
        var point = e.GetPosition(this);
        PpPenHolderBar? target = null;
        // The front panel is tested before the side panel, and ??= keeps the first hit. A missing
        // side panel becomes a zero-width Rect and is skipped.
        foreach (var (bars, area) in new[] { (FrontBars, l.Front), (SideBars, l.Side ?? default) })
        {
            if (bars is not { Count: > 0 } || area.Width <= 0)
                continue;
            var span = Span(bars);
            // Non-back bars are tested first, which matches the paint order that leaves them on
            // top. Walls are ignored, and a hit counts anywhere from the bar top down to the
            // baseline.
            target ??= bars
                .Where(b => b.Kind != "wall")
                .OrderBy(b => b.Kind == "back" ? 1 : 0)
                .FirstOrDefault(b =>
                {
                    var rect = BarRect(b, area, span, l.Scale);
                    return point.X >= rect.X && point.X <= rect.Right && point.Y >= rect.Y && point.Y <= area.Bottom;
                });
        }

        if (target is null)
            return;

        // Takes focus so the outline shows and the arrow keys work after a click.
        Focus();
        Select(target.Id);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Only front non-wall bars are navigable, with non-back bars first and each group ordered
        // left to right by A0.
        var bars = (FrontBars ?? []).Where(b => b.Kind != "wall").OrderBy(b => b.Kind == "back" ? 1 : 0).ThenBy(b => b.A0).ToArray();
        if (bars.Length == 0)
            return;

        // With no selection, current is -1, so Right gives 0 and Left gives -2, which is clamped
        // to 0.
        var current = Array.FindIndex(bars, b => b.Id == SelectedId);
        int? next = e.Key switch
        {
            Key.Right => current + 1,
            Key.Left => current - 1,
            Key.Up => bars.Length - 1,
            Key.Down => 0,
            _ => null,
        };
        if (next is null)
            return;

        next = Math.Clamp(next.Value, 0, bars.Length - 1);
        // Example: with three bars and current 2, Right gives 3, which is clamped back to 2; the
        // key is left unhandled so it can bubble.
        if (next == current)
            return;

        Select(bars[next.Value].Id);
        e.Handled = true;
    }

    private void Select(string id)
    {
        // The command runs only when CanExecute returns true, but the help text is updated either
        // way, with the id formatted into a localized string.
        if (SelectCommand?.CanExecute(id) == true)
            SelectCommand.Execute(id);
        AutomationProperties.SetHelpText(this, ControlLanguageSubscription.ResolveTexts().Format("PenHolder.HeightChart.Current", id));
    }
}
