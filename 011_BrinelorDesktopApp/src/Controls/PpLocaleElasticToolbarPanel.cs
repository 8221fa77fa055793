/*
 * Lays out child controls left to right with a gap between them, each one centred vertically, and
 * decides whether the row fits. Measuring first resets every PpButton to its full form, adds up
 * the widths plus the gaps, and compares the total with AvailableWidth (or the incoming width)
 * minus HorizontalInset. If the row is too wide, the panel sets IsCompact, which also toggles the
 * :compact pseudo-class, switches the buttons to compact and measures again. Arrange then places
 * the children at their last desired sizes.
 */
namespace Brinelor.Desktop.App.Controls;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

/// <summary>
/// Arranges toolbar buttons in one row and switches them to their compact
/// presentation only when the complete set would overflow the available width.
/// </summary>
public sealed class PpLocaleElasticToolbarPanel : Panel
{
    public static readonly StyledProperty<double> AvailableWidthProperty =
        AvaloniaProperty.Register<PpLocaleElasticToolbarPanel, double>(nameof(AvailableWidth));

    public static readonly StyledProperty<double> GapProperty =
        AvaloniaProperty.Register<PpLocaleElasticToolbarPanel, double>(nameof(Gap), 4);

    public static readonly StyledProperty<double> HorizontalInsetProperty =
        AvaloniaProperty.Register<PpLocaleElasticToolbarPanel, double>(nameof(HorizontalInset), 32);

    /// <summary>
    /// A read-only direct property backed by _isCompact. Only MeasureOverride changes it, and its
    /// private setter raises the change notification itself.
    /// </summary>
    public static readonly DirectProperty<PpLocaleElasticToolbarPanel, bool> IsCompactProperty =
        AvaloniaProperty.RegisterDirect<PpLocaleElasticToolbarPanel, bool>(
            nameof(IsCompact),
            panel => panel.IsCompact);

    private bool _isCompact;

    static PpLocaleElasticToolbarPanel()
    {
        AffectsMeasure<PpLocaleElasticToolbarPanel>(AvailableWidthProperty, GapProperty, HorizontalInsetProperty);
    }

    /// <summary>
    /// Available width supplied by the containing row. When unset, the panel
    /// falls back to the incoming measurement constraint.
    /// </summary>
    public double AvailableWidth
    {
        get => GetValue(AvailableWidthProperty);
        set => SetValue(AvailableWidthProperty, value);
    }

    /// <summary>
    /// Separation between sibling toolbar buttons in logical pixels.
    /// </summary>
    public double Gap
    {
        get => GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    /// <summary>
    /// Horizontal space reserved from AvailableWidth before comparing
    /// the measured button row.
    /// </summary>
    public double HorizontalInset
    {
        get => GetValue(HorizontalInsetProperty);
        set => SetValue(HorizontalInsetProperty, value);
    }

    /// <summary>
    /// True while the measured button row exceeds the available width.
    /// </summary>
    public bool IsCompact
    {
        get => _isCompact;
        private set
        {
            // Skipping unchanged values avoids a redundant change notification and pseudo-class
            // update on every measure pass.
            if (_isCompact == value)
            {
                return;
            }

            var previous = _isCompact;
            _isCompact = value;
            RaisePropertyChanged(IsCompactProperty, previous, value);
            PseudoClasses.Set(":compact", value);
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Buttons are measured in full form first. Otherwise a row left compact by the previous
        // pass could never widen again.
        SetButtonsCompact(false);
        var fullSize = MeasureChildren(availableSize.Height);
        var constraint = ResolveConstraint(availableSize.Width);
        // With no finite constraint the row cannot overflow. Example: AvailableWidth 300 minus an
        // inset of 32 gives 268, while three buttons 100 wide with a gap of 4 need 308, so the
        // panel turns compact.
        IsCompact = double.IsFinite(constraint) && fullSize.Width > constraint;

        if (!IsCompact)
        {
            return fullSize;
        }

        SetButtonsCompact(true);
        return MeasureChildren(availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var x = 0.0;
        // A negative gap is treated as zero, the same as in MeasureChildren, so arrange uses the
        // spacing that was measured.
        var gap = Math.Max(0, Gap);

        foreach (var child in Children.OfType<Control>())
        {
            var width = child.DesiredSize.Width;
            child.Arrange(new Rect(
                x,
                Math.Max(0, (finalSize.Height - child.DesiredSize.Height) / 2),
                width,
                child.DesiredSize.Height));
            x += width + gap;
        }

        return finalSize;
    }

    private Size MeasureChildren(double availableHeight)
    {
        var width = 0.0;
        var height = 0.0;
        var gap = Math.Max(0, Gap);
        // Children get unlimited width so each one reports its natural width. A negative finite
        // height is clamped to zero.
        var childHeight = double.IsFinite(availableHeight)
            ? Math.Max(0, availableHeight)
            : double.PositiveInfinity;

        foreach (var child in Children.OfType<Control>())
        {
            child.Measure(new Size(double.PositiveInfinity, childHeight));
            width += child.DesiredSize.Width;
            height = Math.Max(height, child.DesiredSize.Height);
        }

        var count = Children.Count;
        if (count > 1)
        {
            width += gap * (count - 1);
        }

        return new Size(width, height);
    }

    private double ResolveConstraint(double measuredWidth)
    {
        // A zero or negative AvailableWidth, including its default of zero, counts as unset.
        var declaredWidth = AvailableWidth > 0 ? AvailableWidth : measuredWidth;
        if (!double.IsFinite(declaredWidth))
        {
            return double.PositiveInfinity;
        }

        // The result never drops below zero, and a negative inset reserves nothing.
        return Math.Max(0, declaredWidth - Math.Max(0, HorizontalInset));
    }

    private void SetButtonsCompact(bool compact)
    {
        foreach (var button in Children.OfType<PpButton>())
        {
            button.IsCompact = compact;
        }
    }
}
