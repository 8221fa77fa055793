/*
 * Offers a title and four independent content slots for mode, legend, statistics and diagnostics.
 * The control holds no logic of its own, so where each slot appears is left to its control
 * template.
 */
#nullable enable
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpPreviewLegendPanel : ContentControl
{
    /// <summary>
    /// This fixed literal is the title when none is set; a binding or XAML value for Title replaces
    /// it.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<PpPreviewLegendPanel, string>(
            nameof(Title),
            "预览");

    /// <summary>
    /// Each slot accepts any object, such as a control or a data item rendered through a data
    /// template, and defaults to null.
    /// </summary>
    public static readonly StyledProperty<object?> ModeContentProperty =
        AvaloniaProperty.Register<PpPreviewLegendPanel, object?>(
            nameof(ModeContent));

    public static readonly StyledProperty<object?> LegendContentProperty =
        AvaloniaProperty.Register<PpPreviewLegendPanel, object?>(
            nameof(LegendContent));

    public static readonly StyledProperty<object?> StatisticsContentProperty =
        AvaloniaProperty.Register<PpPreviewLegendPanel, object?>(
            nameof(StatisticsContent));

    public static readonly StyledProperty<object?> DiagnosticContentProperty =
        AvaloniaProperty.Register<PpPreviewLegendPanel, object?>(
            nameof(DiagnosticContent));

    /// <summary>
    /// A plain ControlAutomationPeer exposes the panel to accessibility and UI automation tools as
    /// a generic control.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new ControlAutomationPeer(this);

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public object? ModeContent
    {
        get => GetValue(ModeContentProperty);
        set => SetValue(ModeContentProperty, value);
    }

    public object? LegendContent
    {
        get => GetValue(LegendContentProperty);
        set => SetValue(LegendContentProperty, value);
    }

    public object? StatisticsContent
    {
        get => GetValue(StatisticsContentProperty);
        set => SetValue(StatisticsContentProperty, value);
    }

    public object? DiagnosticContent
    {
        get => GetValue(DiagnosticContentProperty);
        set => SetValue(DiagnosticContentProperty, value);
    }
}
