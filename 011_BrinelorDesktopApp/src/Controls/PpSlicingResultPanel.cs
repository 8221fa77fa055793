/*
 * Provides a title plus header, summary, details and footer content slots. The control has no
 * behavior of its own, and how the slots are laid out comes from its control template.
 */
#nullable enable
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpSlicingResultPanel : ContentControl
{
    /// <summary>
    /// This fixed literal is the title when none is set; a binding or XAML value for Title replaces
    /// it.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<PpSlicingResultPanel, string>(
            nameof(Title),
            "切片结果");

    /// <summary>
    /// Like the other three slots, this one takes any object, such as a control or a data item
    /// shown through a data template, and defaults to null.
    /// </summary>
    public static readonly StyledProperty<object?> HeaderContentProperty =
        AvaloniaProperty.Register<PpSlicingResultPanel, object?>(
            nameof(HeaderContent));

    public static readonly StyledProperty<object?> SummaryContentProperty =
        AvaloniaProperty.Register<PpSlicingResultPanel, object?>(
            nameof(SummaryContent));

    public static readonly StyledProperty<object?> DetailsContentProperty =
        AvaloniaProperty.Register<PpSlicingResultPanel, object?>(
            nameof(DetailsContent));

    public static readonly StyledProperty<object?> FooterContentProperty =
        AvaloniaProperty.Register<PpSlicingResultPanel, object?>(
            nameof(FooterContent));

    /// <summary>
    /// A generic ControlAutomationPeer makes the panel reachable by accessibility and UI automation
    /// tools.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new ControlAutomationPeer(this);

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public object? HeaderContent
    {
        get => GetValue(HeaderContentProperty);
        set => SetValue(HeaderContentProperty, value);
    }

    public object? SummaryContent
    {
        get => GetValue(SummaryContentProperty);
        set => SetValue(SummaryContentProperty, value);
    }

    public object? DetailsContent
    {
        get => GetValue(DetailsContentProperty);
        set => SetValue(DetailsContentProperty, value);
    }

    public object? FooterContent
    {
        get => GetValue(FooterContentProperty);
        set => SetValue(FooterContentProperty, value);
    }
}
