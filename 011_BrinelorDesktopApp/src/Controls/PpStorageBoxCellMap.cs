/*
 * Draws rectangular cells inside a rounded cavity outline, scaled to fit the control, and lets the
 * user pick a cell with the pointer or the arrow keys. Frame fits the cavity into the bounds, and
 * ToScreen maps each cell's cavity-centred, upward-Y coordinates into that frame. Render,
 * hit-testing and the focus outline all use ToScreen, so they stay aligned. Picking a cell runs
 * SelectCommand with the cell id but never writes SelectedId, so the highlight moves only when
 * SelectedId is changed from outside.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Controls;

/// <summary>Konkrete pp_v1 Mündungsfelder in ihrer exakten Rechtecklage.</summary>
public sealed class PpStorageBoxCellMap : Control
{
    public static readonly StyledProperty<IReadOnlyList<PpStorageBoxCell>?> CellsProperty = AvaloniaProperty.Register<PpStorageBoxCellMap, IReadOnlyList<PpStorageBoxCell>?>(nameof(Cells));
    public static readonly StyledProperty<double> CavityWidthProperty = AvaloniaProperty.Register<PpStorageBoxCellMap, double>(nameof(CavityWidth));
    public static readonly StyledProperty<double> CavityDepthProperty = AvaloniaProperty.Register<PpStorageBoxCellMap, double>(nameof(CavityDepth));
    public static readonly StyledProperty<double> InnerRadiusProperty = AvaloniaProperty.Register<PpStorageBoxCellMap, double>(nameof(InnerRadius));
    /// <summary>
    /// Compared with each cell Id by plain string equality. A value that matches no cell draws no
    /// highlight, and keyboard navigation then starts from the first cell.
    /// </summary>
    public static readonly StyledProperty<string?> SelectedIdProperty = AvaloniaProperty.Register<PpStorageBoxCellMap, string?>(nameof(SelectedId));
    public static readonly StyledProperty<ICommand?> SelectCommandProperty = AvaloniaProperty.Register<PpStorageBoxCellMap, ICommand?>(nameof(SelectCommand));
    public static readonly StyledProperty<IBrush?> CellBrushProperty = AvaloniaProperty.Register<PpStorageBoxCellMap, IBrush?>(nameof(CellBrush));
    public static readonly StyledProperty<IBrush?> SelectedBrushProperty = AvaloniaProperty.Register<PpStorageBoxCellMap, IBrush?>(nameof(SelectedBrush));
    public static readonly StyledProperty<IBrush?> DividerBrushProperty = AvaloniaProperty.Register<PpStorageBoxCellMap, IBrush?>(nameof(DividerBrush));
    public static readonly StyledProperty<IBrush?> FixedBrushProperty = AvaloniaProperty.Register<PpStorageBoxCellMap, IBrush?>(nameof(FixedBrush));
    public static readonly StyledProperty<IBrush?> TextBrushProperty = AvaloniaProperty.Register<PpStorageBoxCellMap, IBrush?>(nameof(TextBrush));
    public static readonly StyledProperty<IBrush?> SelectedTextBrushProperty = AvaloniaProperty.Register<PpStorageBoxCellMap, IBrush?>(nameof(SelectedTextBrush));
    public static readonly StyledProperty<IBrush?> FocusBrushProperty = AvaloniaProperty.Register<PpStorageBoxCellMap, IBrush?>(nameof(FocusBrush));
    public static readonly StyledProperty<double> LabelSizeProperty = AvaloniaProperty.Register<PpStorageBoxCellMap, double>(nameof(LabelSize), 11);

    public IReadOnlyList<PpStorageBoxCell>? Cells { get => GetValue(CellsProperty); set => SetValue(CellsProperty, value); }
    public double CavityWidth { get => GetValue(CavityWidthProperty); set => SetValue(CavityWidthProperty, value); }
    public double CavityDepth { get => GetValue(CavityDepthProperty); set => SetValue(CavityDepthProperty, value); }
    public double InnerRadius { get => GetValue(InnerRadiusProperty); set => SetValue(InnerRadiusProperty, value); }
    public string? SelectedId { get => GetValue(SelectedIdProperty); set => SetValue(SelectedIdProperty, value); }
    public ICommand? SelectCommand { get => GetValue(SelectCommandProperty); set => SetValue(SelectCommandProperty, value); }
    public IBrush? CellBrush { get => GetValue(CellBrushProperty); set => SetValue(CellBrushProperty, value); }
    public IBrush? SelectedBrush { get => GetValue(SelectedBrushProperty); set => SetValue(SelectedBrushProperty, value); }
    public IBrush? DividerBrush { get => GetValue(DividerBrushProperty); set => SetValue(DividerBrushProperty, value); }
    public IBrush? FixedBrush { get => GetValue(FixedBrushProperty); set => SetValue(FixedBrushProperty, value); }
    public IBrush? TextBrush { get => GetValue(TextBrushProperty); set => SetValue(TextBrushProperty, value); }
    public IBrush? SelectedTextBrush { get => GetValue(SelectedTextBrushProperty); set => SetValue(SelectedTextBrushProperty, value); }
    public IBrush? FocusBrush { get => GetValue(FocusBrushProperty); set => SetValue(FocusBrushProperty, value); }
    public double LabelSize { get => GetValue(LabelSizeProperty); set => SetValue(LabelSizeProperty, value); }

    static PpStorageBoxCellMap()
    {
        // IsKeyboardFocusWithin is in this list so the focus outline appears and disappears as
        // focus changes.
        AffectsRender<PpStorageBoxCellMap>(CellsProperty, CavityWidthProperty, CavityDepthProperty, InnerRadiusProperty, SelectedIdProperty,
            CellBrushProperty, SelectedBrushProperty, DividerBrushProperty, FixedBrushProperty, TextBrushProperty,
            SelectedTextBrushProperty, FocusBrushProperty, IsKeyboardFocusWithinProperty);
        // The control is focusable by default so it can receive the arrow keys handled in
        // OnKeyDown.
        FocusableProperty.OverrideDefaultValue<PpStorageBoxCellMap>(true);
    }

    public PpStorageBoxCellMap() => ClipToBounds = true;

    /// <summary>
    /// Returns pixels per cavity unit and the top-left corner of the centred cavity. The scale is
    /// the smaller of the two axis fits after a 4-pixel margin per side, which keeps the aspect
    /// ratio. For example, bounds 208×108 and cavity 100×50 give min(2, 2) = 2 and origin (4, 4).
    /// </summary>
    private (double Scale, double X, double Y) Frame()
    {
        var width = System.Math.Max(CavityWidth, 0.000001);
        var height = System.Math.Max(CavityDepth, 0.000001);
        const double pad = 4;
        var scale = System.Math.Min((Bounds.Width - pad * 2) / width, (Bounds.Height - pad * 2) / height);
        // Bounds smaller than the margins, or a non-finite fit, fall back to one pixel per unit.
        if (!double.IsFinite(scale) || scale <= 0) scale = 1.0;
        return (scale, (Bounds.Width - width * scale) / 2, (Bounds.Height - height * scale) / 2);
    }

    /// <summary>
    /// X is shifted by half the cavity width. Y is flipped, so the cell's upper edge Y1 becomes the
    /// rectangle top. For example, cavity 100×60, scale 2, origin (4, 4) and a cell spanning X
    /// 0..20 and Y 10..30 give x = 4 + 50·2 = 104, y = 4 + (30 − 30)·2 = 4, size 40×40.
    /// </summary>
    private Rect ToScreen(PpStorageBoxCell cell)
    {
        var (scale, left, top) = Frame();
        var width = CavityWidth;
        var height = CavityDepth;
        var x = left + (cell.X0 + width / 2) * scale;
        var y = top + (height / 2 - cell.Y1) * scale;
        return new Rect(x, y, (cell.X1 - cell.X0) * scale, (cell.Y1 - cell.Y0) * scale);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var cells = Cells;
        if (cells is not { Count: > 0 } || CavityWidth <= 0 || CavityDepth <= 0) return;
        var (scale, left, top) = Frame();
        var cavity = new Rect(left, top, CavityWidth * scale, CavityDepth * scale);
        // The corner radius is capped at half the shorter cavity side, the largest that a rounded
        // rectangle can take.
        var radius = System.Math.Min(InnerRadius * scale, System.Math.Min(cavity.Width, cavity.Height) / 2);
        var shape = new RectangleGeometry(cavity, radius, radius);
        // The cavity is filled with the divider brush first, so any gap between cell rectangles
        // shows as a divider.
        context.DrawGeometry(DividerBrush, null, shape);
        using (context.PushGeometryClip(shape))
        {
            foreach (var cell in cells)
            {
                var rect = ToScreen(cell);
                var selected = cell.Id == SelectedId;
                // Fixed cells get a 1.5-pixel outline. Deflating by 0.75, half the stroke, keeps
                // that outline inside the cell rectangle.
                context.DrawRectangle(selected ? SelectedBrush : CellBrush,
                    cell.IsFixed ? new Pen(FixedBrush, 1.5) : null, rect.Deflate(cell.IsFixed ? 0.75 : 0));
                var brush = selected ? SelectedTextBrush : TextBrush;
                var id = Text(cell.Id, brush, true);
                var detail = Text(cell.Size, brush, false);
                // The id and the size are shown only when there are 2 pixels of spare height and 4
                // of spare width. Otherwise the bold id alone is centred if it fits, and a cell
                // too small for either stays unlabelled.
                if (rect.Height >= id.Height + detail.Height + 2 && rect.Width >= System.Math.Max(id.Width, detail.Width) + 4)
                {
                    var y = rect.Center.Y - (id.Height + detail.Height) / 2;
                    context.DrawText(id, new Point(rect.Center.X - id.Width / 2, y));
                    context.DrawText(detail, new Point(rect.Center.X - detail.Width / 2, y + id.Height));
                }
                else if (rect.Width >= id.Width + 2 && rect.Height >= id.Height)
                    context.DrawText(id, new Point(rect.Center.X - id.Width / 2, rect.Center.Y - id.Height / 2));
            }
        }
        // The focus outline is drawn after the clip is released, so the rounded corners do not cut
        // it. It appears only when SelectedId names an existing cell.
        if (IsKeyboardFocusWithin)
        {
            var focus = Cells.FirstOrDefault(c => c.Id == SelectedId);
            if (focus is not null) context.DrawRectangle(null, new Pen(FocusBrush, 2), ToScreen(focus).Deflate(1));
        }
    }

    private FormattedText Text(string text, IBrush? brush, bool bold)
        => new(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, bold ? FontWeight.Bold : FontWeight.Normal), LabelSize, brush);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetPosition(this);
        // The first cell in list order whose rectangle contains the point wins. A press outside
        // every cell is left unhandled and does not take focus.
        var cell = Cells?.FirstOrDefault(c => ToScreen(c).Contains(point));
        if (cell is null) return;
        Focus();
        Select(cell.Id);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var cells = Cells;
        if (cells is not { Count: > 0 }) return;
        var current = cells.FirstOrDefault(c => c.Id == SelectedId) ?? cells[0];
        // Up maps to positive Y because cell coordinates grow upward, the opposite of screen
        // coordinates.
        var (dx, dy) = e.Key switch
        {
            Key.Left => (-1.0, 0.0),
            Key.Right => (1.0, 0.0),
            Key.Up => (0.0, 1.0),
            Key.Down => (0.0, -1.0),
            _ => (0.0, 0.0)
        };
        if (dx == 0 && dy == 0) return;
        var cx = (current.X0 + current.X1) / 2;
        var cy = (current.Y0 + current.Y1) / 2;
        // Only cells whose centres lie ahead along the arrow are candidates. Each is scored by its
        // sideways offset plus half its forward distance, so a cell in line beats a nearer one off
        // to the side. Moving right, a cell 10 ahead on the same row scores 0 + 5 = 5, and one 6
        // ahead and 4 up scores 4 + 3 = 7. The stable OrderBy gives ties to the earlier cell in
        // the list.
        var next = cells.Where(c => c.Id != current.Id)
            .Select(c => new { Cell = c, X = (c.X0 + c.X1) / 2 - cx, Y = (c.Y0 + c.Y1) / 2 - cy })
            .Where(c => c.X * dx + c.Y * dy > 1e-6)
            .OrderBy(c => System.Math.Abs(c.X * dy) + System.Math.Abs(c.Y * dx) + (c.X * dx + c.Y * dy) * .5)
            .Select(c => c.Cell).FirstOrDefault();
        if (next is null) return;
        Select(next.Id);
        e.Handled = true;
    }

    /// <summary>
    /// Runs the command only when it accepts the id. The accessible help text is updated in either
    /// case, from the localized "StorageBox.CellMap.Current" text filled with the id.
    /// </summary>
    private void Select(string id)
    {
        if (SelectCommand?.CanExecute(id) == true) SelectCommand.Execute(id);
        AutomationProperties.SetHelpText(this, ControlLanguageSubscription.ResolveTexts().Format("StorageBox.CellMap.Current", id));
    }
}
