/*
 * Lays out children in a grid of same-width cards, with the column count chosen from the panel's
 * width. Widths at or above ReferenceThreshold use ReferenceColumns, those at or above
 * RegularThreshold use RegularColumns, and narrower widths use CompactColumns. The result is
 * capped by MaximumColumns. Measure and arrange both work out the columns and card width from the
 * same width, so they agree. Each row's height is either the fixed ItemHeight or, with
 * AutoItemHeight, the tallest desired height among that row's cards, with ItemHeight as the floor.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Brinelor.Desktop.App.Controls;

/// <summary>Measure-first responsive card layout with deterministic column constraints.</summary>
public sealed class PpResponsiveCardPanel : Panel
{
    public static readonly StyledProperty<int> CompactColumnsProperty =
        AvaloniaProperty.Register<PpResponsiveCardPanel, int>(nameof(CompactColumns), 4);

    public static readonly StyledProperty<int> RegularColumnsProperty =
        AvaloniaProperty.Register<PpResponsiveCardPanel, int>(nameof(RegularColumns), 5);

    public static readonly StyledProperty<int> ReferenceColumnsProperty =
        AvaloniaProperty.Register<PpResponsiveCardPanel, int>(nameof(ReferenceColumns), 6);

    public static readonly StyledProperty<double> RegularThresholdProperty =
        AvaloniaProperty.Register<PpResponsiveCardPanel, double>(nameof(RegularThreshold), 1160);

    public static readonly StyledProperty<double> ReferenceThresholdProperty =
        AvaloniaProperty.Register<PpResponsiveCardPanel, double>(nameof(ReferenceThreshold), 1280);

    public static readonly StyledProperty<double> ColumnGapProperty =
        AvaloniaProperty.Register<PpResponsiveCardPanel, double>(nameof(ColumnGap), 16);

    public static readonly StyledProperty<double> RowGapProperty =
        AvaloniaProperty.Register<PpResponsiveCardPanel, double>(nameof(RowGap), 16);

    public static readonly StyledProperty<double> ItemHeightProperty =
        AvaloniaProperty.Register<PpResponsiveCardPanel, double>(nameof(ItemHeight), 280);

    public static readonly StyledProperty<bool> AutoItemHeightProperty =
        AvaloniaProperty.Register<PpResponsiveCardPanel, bool>(nameof(AutoItemHeight));

    public static readonly StyledProperty<int> MaximumColumnsProperty =
        AvaloniaProperty.Register<PpResponsiveCardPanel, int>(nameof(MaximumColumns), int.MaxValue);

    static PpResponsiveCardPanel()
    {
        // Any layout setting change triggers a new measure, which also leads to a new arrange.
        AffectsMeasure<PpResponsiveCardPanel>(
            CompactColumnsProperty, RegularColumnsProperty, ReferenceColumnsProperty, RegularThresholdProperty,
            ReferenceThresholdProperty, ColumnGapProperty, RowGapProperty, ItemHeightProperty,
            AutoItemHeightProperty, MaximumColumnsProperty);
    }

    public int CompactColumns { get => GetValue(CompactColumnsProperty); set => SetValue(CompactColumnsProperty, value); }
    public int RegularColumns { get => GetValue(RegularColumnsProperty); set => SetValue(RegularColumnsProperty, value); }
    public int ReferenceColumns { get => GetValue(ReferenceColumnsProperty); set => SetValue(ReferenceColumnsProperty, value); }
    public double RegularThreshold { get => GetValue(RegularThresholdProperty); set => SetValue(RegularThresholdProperty, value); }
    public double ReferenceThreshold { get => GetValue(ReferenceThresholdProperty); set => SetValue(ReferenceThresholdProperty, value); }
    public double ColumnGap { get => GetValue(ColumnGapProperty); set => SetValue(ColumnGapProperty, value); }
    public double RowGap { get => GetValue(RowGapProperty); set => SetValue(RowGapProperty, value); }
    public double ItemHeight { get => GetValue(ItemHeightProperty); set => SetValue(ItemHeightProperty, value); }
    public bool AutoItemHeight { get => GetValue(AutoItemHeightProperty); set => SetValue(AutoItemHeightProperty, value); }
    public int MaximumColumns { get => GetValue(MaximumColumnsProperty); set => SetValue(MaximumColumnsProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Under an unbounded width, such as inside a horizontal scroller, the last arranged width
        // is used instead. Before the first arrange that width is 0, so the cards measure at width
        // 0.
        var width = double.IsFinite(availableSize.Width)
            ? Math.Max(0, availableSize.Width)
            : Math.Max(0, Bounds.Width);
        var columns = ResolveColumns(width);
        var itemWidth = ResolveItemWidth(width, columns);
        var itemHeight = Math.Max(0, ItemHeight);

        foreach (var child in Children)
            child.Measure(new Size(itemWidth, AutoItemHeight ? double.PositiveInfinity : itemHeight));

        // Example: 7 children in 5 columns give 2 rows. With the default fixed height, the total
        // is 280 + 16 + 280 = 576.
        var rowCount = columns == 0 ? 0 : (int)Math.Ceiling(Children.Count / (double)columns);
        var totalHeight = rowCount == 0 ? 0 : (rowCount - 1) * Math.Max(0, RowGap);
        for (var row = 0; row < rowCount; row++)
            totalHeight += ResolveRowHeight(row, columns);

        return new Size(width, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var width = Math.Max(0, finalSize.Width);
        var columns = ResolveColumns(width);
        var itemWidth = ResolveItemWidth(width, columns);
        var itemHeight = Math.Max(0, ItemHeight);
        var gap = Math.Max(0, ColumnGap);
        var rowGap = Math.Max(0, RowGap);
        var y = 0.0;

        // Row heights come from the DesiredSize values left by the last measure, so auto heights
        // depend on measure having run first. The x position is column × (card width + gap); y
        // moves down only after a row's last column has been placed.
        for (var index = 0; index < Children.Count; index++)
        {
            var row = index / columns;
            var column = index % columns;
            itemHeight = ResolveRowHeight(row, columns);
            Children[index].Arrange(new Rect(column * (itemWidth + gap), y, itemWidth, itemHeight));
            if (column == columns - 1)
                y += itemHeight + rowGap;
        }

        return finalSize;
    }

    /// <summary>
    /// Only the children in the given row are scanned; the upper bound is capped at Children.Count
    /// so a partial last row is handled.
    /// </summary>
    private double ResolveRowHeight(int row, int columns)
    {
        var height = Math.Max(0, ItemHeight);
        if (AutoItemHeight)
        {
            for (var index = row * columns; index < Math.Min(Children.Count, (row + 1) * columns); index++)
                height = Math.Max(height, Children[index].DesiredSize.Height);
        }

        return height;
    }

    /// <summary>
    /// Example with the defaults: width 1200 is below 1280 but at least 1160, so 5 columns are
    /// used. The clamp keeps the result at least 1, even when MaximumColumns or the chosen count is
    /// zero or negative.
    /// </summary>
    private int ResolveColumns(double width)
    {
        var requested = width >= ReferenceThreshold
            ? ReferenceColumns
            : width >= RegularThreshold ? RegularColumns : CompactColumns;
        return Math.Max(1, Math.Min(Math.Max(1, MaximumColumns), requested));
    }

    /// <summary>
    /// There are columns − 1 gaps. Example: width 1200 with 5 columns and a gap of 16 gives (1200 −
    /// 64) / 5 = 227.2 per card. If the gaps alone exceed the width, the width is clamped to 0.
    /// </summary>
    private double ResolveItemWidth(double width, int columns)
    {
        var availableWidth = width - Math.Max(0, ColumnGap) * (columns - 1);
        return Math.Max(0, availableWidth / columns);
    }
}
