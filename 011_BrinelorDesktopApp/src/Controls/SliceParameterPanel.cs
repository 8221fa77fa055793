/*
 * A templated control with header, mode, parameter and footer content slots that derives two
 * layout heights from the height it is offered. Each measure pass decides compact mode from
 * CompactHeightBreakpoint, computes ConfigurationHeight from the ratio and the minimum and maximum
 * bounds, and sets AuxiliaryHeaderHeight to either the minimum or the maximum. Both values are
 * written with SetCurrentValue before the base measure, so a template that binds to them sees the
 * new values within the same pass.
 */
namespace Brinelor.Desktop.App.Controls;

using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

/// <summary>
/// Responsive layout container for mutually exclusive slice configuration modes.
/// </summary>
public sealed class SliceParameterPanel : TemplatedControl
{
    /// <summary>
    /// All numeric settings default to zero, so with nothing set the panel is never compact and
    /// ConfigurationHeight resolves to zero.
    /// </summary>
    public static readonly StyledProperty<double> CompactHeightBreakpointProperty =
        AvaloniaProperty.Register<SliceParameterPanel, double>(nameof(CompactHeightBreakpoint));

    public static readonly StyledProperty<double> AuxiliaryHeaderHeightProperty =
        AvaloniaProperty.Register<SliceParameterPanel, double>(nameof(AuxiliaryHeaderHeight));

    public static readonly StyledProperty<double> ConfigurationHeightRatioProperty =
        AvaloniaProperty.Register<SliceParameterPanel, double>(nameof(ConfigurationHeightRatio));

    public static readonly StyledProperty<double> ConfigurationMinimumHeightProperty =
        AvaloniaProperty.Register<SliceParameterPanel, double>(nameof(ConfigurationMinimumHeight));

    public static readonly StyledProperty<double> ConfigurationMaximumHeightProperty =
        AvaloniaProperty.Register<SliceParameterPanel, double>(nameof(ConfigurationMaximumHeight));

    /// <summary>
    /// This is an output of MeasureOverride, which recomputes it and overwrites it on every measure
    /// pass.
    /// </summary>
    public static readonly StyledProperty<double> ConfigurationHeightProperty =
        AvaloniaProperty.Register<SliceParameterPanel, double>(nameof(ConfigurationHeight));

    public static readonly StyledProperty<object?> HeaderContentProperty =
        AvaloniaProperty.Register<SliceParameterPanel, object?>(nameof(HeaderContent));

    public static readonly StyledProperty<object?> ModeContentProperty =
        AvaloniaProperty.Register<SliceParameterPanel, object?>(nameof(ModeContent));

    public static readonly StyledProperty<object?> ParameterContentProperty =
        AvaloniaProperty.Register<SliceParameterPanel, object?>(nameof(ParameterContent));

    public static readonly StyledProperty<object?> FooterContentProperty =
        AvaloniaProperty.Register<SliceParameterPanel, object?>(nameof(FooterContent));

    /// <summary>
    /// Height below which the panel switches to its compact layout.
    /// </summary>
    public double CompactHeightBreakpoint
    {
        get => GetValue(CompactHeightBreakpointProperty);
        set => SetValue(CompactHeightBreakpointProperty, value);
    }

    /// <summary>
    /// Current height budget for original header or compact mode navigation.
    /// </summary>
    public double AuxiliaryHeaderHeight
    {
        get => GetValue(AuxiliaryHeaderHeightProperty);
        set => SetValue(AuxiliaryHeaderHeightProperty, value);
    }

    protected override AutomationPeer? OnCreateAutomationPeer()
        => new ControlAutomationPeer(this);
    public double ConfigurationHeightRatio
    {
        get => GetValue(ConfigurationHeightRatioProperty);
        set => SetValue(ConfigurationHeightRatioProperty, value);
    }

    public double ConfigurationMinimumHeight
    {
        get => GetValue(ConfigurationMinimumHeightProperty);
        set => SetValue(ConfigurationMinimumHeightProperty, value);
    }

    public double ConfigurationMaximumHeight
    {
        get => GetValue(ConfigurationMaximumHeightProperty);
        set => SetValue(ConfigurationMaximumHeightProperty, value);
    }

    public double ConfigurationHeight
    {
        get => GetValue(ConfigurationHeightProperty);
        set => SetValue(ConfigurationHeightProperty, value);
    }

    /// <summary>
    /// Only the ratio, the two bounds and the breakpoint trigger a re-measure. ConfigurationHeight
    /// and AuxiliaryHeaderHeight are left out, and MeasureOverride itself writes them.
    /// </summary>
    static SliceParameterPanel()
    {
        AffectsMeasure<SliceParameterPanel>(
            ConfigurationHeightRatioProperty,
            ConfigurationMinimumHeightProperty,
            ConfigurationMaximumHeightProperty,
            CompactHeightBreakpointProperty);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An infinite height, such as inside a vertical scroller, never counts as compact.
        var compact = double.IsFinite(availableSize.Height)
            && availableSize.Height < CompactHeightBreakpoint;
        // Example: a height of 600 with a ratio of 0.4 gives 240. With an unbounded height the
        // maximum is used instead.
        var rootConstraint = double.IsFinite(availableSize.Height)
            ? availableSize.Height * ConfigurationHeightRatio
            : ConfigurationMaximumHeight;
        var configurationHeight = compact
            ? ConfigurationMinimumHeight
            : rootConstraint;

        // A compact layout gives the auxiliary header only the configuration minimum; otherwise it
        // gets the maximum.
        SetCurrentValue(AuxiliaryHeaderHeightProperty,
            compact ? ConfigurationMinimumHeight : ConfigurationMaximumHeight);
        // The upper bound is never below the minimum, which keeps Math.Clamp from throwing when
        // the maximum is set lower than the minimum. Example: 240 clamped between 120 and 200
        // yields 200, while in compact mode the minimum of 120 is kept.
        SetCurrentValue(ConfigurationHeightProperty,
            Math.Clamp(configurationHeight, ConfigurationMinimumHeight, Math.Max(ConfigurationMinimumHeight, ConfigurationMaximumHeight)));

        // The base measure runs last, so the template is measured after both heights have been
        // updated.
        return base.MeasureOverride(availableSize);
    }

    /// <summary>
    /// These four slots hold plain content values, and the control template decides how they are
    /// placed.
    /// </summary>
    public object? HeaderContent
    {
        get => GetValue(HeaderContentProperty);
        set => SetValue(HeaderContentProperty, value);
    }

    public object? ModeContent
    {
        get => GetValue(ModeContentProperty);
        set => SetValue(ModeContentProperty, value);
    }

    public object? ParameterContent
    {
        get => GetValue(ParameterContentProperty);
        set => SetValue(ParameterContentProperty, value);
    }

    public object? FooterContent
    {
        get => GetValue(FooterContentProperty);
        set => SetValue(FooterContentProperty, value);
    }

}
