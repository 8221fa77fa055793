/*
 * Lays out its children in a grid of equal-width columns, using as many columns as fit the
 * available width for the widest field it needs. MeasureOverride works out the column count and
 * the height of each row, and stores both in fields. ArrangeOverride then reads those fields, so
 * it depends on the measure pass that came before it. The field width estimate comes from
 * measuring each PpNumericEditor child's prefix, text and suffix. Changes to a child's text, or to
 * the gap, start a new measure.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpAdaptiveNumericPanel : Panel
{
    public static readonly StyledProperty<double> GapProperty =
        AvaloniaProperty.Register<PpAdaptiveNumericPanel, double>(nameof(Gap));

    public static readonly StyledProperty<double> MinimumFieldWidthProperty =
        AvaloniaProperty.Register<PpAdaptiveNumericPanel, double>(nameof(MinimumFieldWidth));

    static PpAdaptiveNumericPanel()
    {
        // Any change to Gap or MinimumFieldWidth runs measure again, because both feed the column
        // count.
        AffectsMeasure<PpAdaptiveNumericPanel>(GapProperty, MinimumFieldWidthProperty);
    }

    private double[] _rowHeights = Array.Empty<double>();
    private int _columns = 1;

    public PpAdaptiveNumericPanel()
    {
        // Removing the handler from children taken out of the collection stops their later edits
        // from invalidating this panel's layout.
        Children.CollectionChanged += (_, e) =>
        {
            if (e.OldItems is not null)
            {
                foreach (Control item in e.OldItems)
                {
                    item.PropertyChanged -= ChildChanged;
                }
            }

            if (e.NewItems is not null)
            {
                foreach (Control item in e.NewItems)
                {
                    item.PropertyChanged += ChildChanged;
                }
            }
        };
    }

    private void ChildChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == PpTextField.TextProperty || e.Property == PpTextField.PrefixTextProperty)
        {
            InvalidateMeasure();
        }
    }

    public double Gap
    {
        get => GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public double MinimumFieldWidth
    {
        get => GetValue(MinimumFieldWidthProperty);
        set => SetValue(MinimumFieldWidthProperty, value);
    }

    /// <summary>
    /// Width of one row that holds every child side by side, with one gap between each pair; 3
    /// children with field width 90 and gap 8 need 3*90 + 2*8 = 286.
    /// </summary>
    internal double RequiredRowWidth => Children.Count * RequiredFieldWidth() + Math.Max(0, Children.Count - 1) * Gap;

    private double RequiredFieldWidth()
    {
        // MinimumFieldWidth is the floor; children that are not PpNumericEditor add nothing here,
        // but they still take up columns during measure and arrange.
        double width = MinimumFieldWidth;
        foreach (PpNumericEditor field in Children.OfType<PpNumericEditor>())
        {
            var value = new TextBlock
            {
                Text = field.PrefixText + field.Text + field.SuffixText,
                FontFamily = field.InputFontFamily ?? field.FontFamily,
                FontSize = field.FontSize,
                FontWeight = field.FontWeight
            };
            // Measuring with infinite size gives the text's natural width on a single line.
            value.Measure(Size.Infinity);
            width = Math.Max(width,
                value.DesiredSize.Width
                + field.InputPadding.Left
                + field.InputPadding.Right
                + field.Margin.Left
                + field.Margin.Right
                + Gap * 2d
                + field.InputColumnSpacing * 5d);
        }
        return width;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Children.Count == 0)
        {
            return default;
        }

        var width = double.IsFinite(availableSize.Width) ? availableSize.Width : RequiredRowWidth;
        // The column count is floor((width + Gap) / (fieldWidth + Gap)), clamped to 1..child
        // count; width 300, Gap 8 and field width 90 give floor(308/98) = 3. Math.Max(1, ...)
        // keeps the divisor at least 1 when the widths and gap are zero.
        _columns = Math.Clamp((int)Math.Floor((width + Gap) / Math.Max(1, RequiredFieldWidth() + Gap)), 1, Children.Count);
        var fieldWidth = Math.Max(0, (width - (_columns - 1) * Gap) / _columns);
        // Ceiling division gives the row count: 5 children in 3 columns need (5 + 2) / 3 = 2 rows.
        _rowHeights = new double[(Children.Count + _columns - 1) / _columns];
        for (var index = 0; index < Children.Count; index++)
        {
            Children[index].Measure(new Size(fieldWidth, availableSize.Height));
            _rowHeights[index / _columns] = Math.Max(_rowHeights[index / _columns], Children[index].DesiredSize.Height);
        }
        return new Size(width, _rowHeights.Sum() + Math.Max(0, _rowHeights.Length - 1) * Gap);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var fieldWidth = Math.Max(0, (finalSize.Width - (_columns - 1) * Gap) / _columns);
        var y = 0d;
        for (var index = 0; index < Children.Count; index++)
        {
            var row = index / _columns;
            if (index > 0 && index % _columns == 0)
            {
                y += _rowHeights[row - 1] + Gap;
            }

            Children[index].Arrange(new Rect(index % _columns * (fieldWidth + Gap), y, fieldWidth, _rowHeights[row]));
        }
        return finalSize;
    }
}
