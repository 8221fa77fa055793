/*
 * Lays children out row by row in equal-width columns, fitting as many columns as the minimum item
 * width allows, up to MaximumColumns. Every row gets the height of the tallest child. Measure
 * keeps that row height for Arrange, and Arrange keeps the column count that Up and Down
 * navigation steps by.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Schmaler Auswahlbereich mit fester Reihenfolge: auf engen Panels entsteht eine
/// einzelne, stets vollständig verfügbare Spalte statt fragmentierter Breiten.
/// </summary>
public sealed class PpTemplateChoicePanel : Panel, INavigableContainer
{
    public static readonly StyledProperty<int> MaximumColumnsProperty =
        AvaloniaProperty.Register<PpTemplateChoicePanel, int>(nameof(MaximumColumns), 4);
    public static readonly StyledProperty<double> MinimumItemWidthProperty =
        AvaloniaProperty.Register<PpTemplateChoicePanel, double>(nameof(MinimumItemWidth), 56);
    public static readonly StyledProperty<double> MinimumWideItemWidthProperty =
        AvaloniaProperty.Register<PpTemplateChoicePanel, double>(nameof(MinimumWideItemWidth), 104);
    private double _rowHeight;

    public int MaximumColumns { get => GetValue(MaximumColumnsProperty); set => SetValue(MaximumColumnsProperty, value); }
    public double MinimumItemWidth { get => GetValue(MinimumItemWidthProperty); set => SetValue(MinimumItemWidthProperty, value); }
    public double MinimumWideItemWidth { get => GetValue(MinimumWideItemWidthProperty); set => SetValue(MinimumWideItemWidthProperty, value); }
    /// <summary>
    /// The count is the width divided by the minimum item width, rounded down and clamped to
    /// 1..MaximumColumns; the wide minimum applies only when MaximumColumns is 2. For example,
    /// width 200 with maximum 4 and minimum 56 gives 3, while maximum 2 with wide minimum 104 gives
    /// 1.
    /// </summary>
    private int Columns(double width) => Math.Max(1, Math.Min(MaximumColumns,
        double.IsFinite(width) ? (int)(width / Math.Max(1, MaximumColumns == 2 ? MinimumWideItemWidth : MinimumItemWidth)) : MaximumColumns));
    static PpTemplateChoicePanel() => AffectsMeasure<PpTemplateChoicePanel>(MaximumColumnsProperty, MinimumItemWidthProperty, MinimumWideItemWidthProperty);

    protected override Size MeasureOverride(Size availableSize)
    {
        var columns = Columns(availableSize.Width);
        // Under unbounded width the panel asks for exactly its columns' minimum widths.
        var width = double.IsFinite(availableSize.Width) ? availableSize.Width : columns * Math.Max(1, MaximumColumns == 2 ? MinimumWideItemWidth : MinimumItemWidth);
        _rowHeight = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(width / columns, double.PositiveInfinity));
            _rowHeight = Math.Max(_rowHeight, child.DesiredSize.Height);
        }
        var rows = (int)Math.Ceiling(Children.Count / (double)columns);
        return new Size(width, rows * _rowHeight);
    }

    /// <summary>
    /// Reuses the row height from the last measure but recomputes the column count from the final
    /// width.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = Columns(finalSize.Width);
        _columns = columns;
        var itemWidth = finalSize.Width / columns;
        for (var i = 0; i < Children.Count; i++)
            Children[i].Arrange(new Rect((i % columns) * itemWidth, (i / columns) * _rowHeight, itemWidth, _rowHeight));
        return finalSize;
    }

    /// <summary>
    /// A source that is not a child leads to the first child, except that Last still leads to the
    /// last. A step past either end wraps when asked, otherwise it returns null. For example, with
    /// 5 children and 3 columns, Down from index 4 gives 7, which wraps to 2.
    /// </summary>
    IInputElement? INavigableContainer.GetControl(NavigationDirection direction, IInputElement? from, bool wrap)
    {
        var count = Children.Count;
        if (count == 0) return null;
        var parsed = from as Control;
        var index = parsed is null ? -1 : Children.IndexOf(parsed);
        var delta = direction switch { NavigationDirection.Previous or NavigationDirection.Left => -1, NavigationDirection.Next or NavigationDirection.Right => 1,
            NavigationDirection.Up => -_columns, NavigationDirection.Down => _columns, _ => (int?)null };
        var next = direction switch { NavigationDirection.First => 0, NavigationDirection.Last => count - 1,
            _ when index < 0 => 0, _ when delta is { } d => index + d, _ => -1 };
        if (delta is not null && index >= 0 && (next < 0 || next >= count))
            next = wrap ? ((next % count) + count) % count : -1;
        return next < 0 ? null : Children[next];
    }
    /// <summary>
    /// Stays 1 until the first arrange, so Up and Down move one child at a time until then.
    /// </summary>
    private int _columns = 1;
}
