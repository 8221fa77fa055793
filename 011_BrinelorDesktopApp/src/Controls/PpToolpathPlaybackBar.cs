/*
 * Offers four object-valued slots for play, speed, timeline and status content. All arrangement
 * and interaction is left to the control template and to whatever is placed in the slots.
 */
#nullable enable

using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls.Primitives;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpToolpathPlaybackBar : TemplatedControl
{
    /// <summary>
    /// Slots default to null and have no change handlers, so assigning content only updates the
    /// property for the template to pick up.
    /// </summary>
    public static readonly StyledProperty<object?> PlayContentProperty =
        AvaloniaProperty.Register<PpToolpathPlaybackBar, object?>(
            nameof(PlayContent));

    public static readonly StyledProperty<object?> SpeedContentProperty =
        AvaloniaProperty.Register<PpToolpathPlaybackBar, object?>(
            nameof(SpeedContent));

    public static readonly StyledProperty<object?> TimelineContentProperty =
        AvaloniaProperty.Register<PpToolpathPlaybackBar, object?>(
            nameof(TimelineContent));

    public static readonly StyledProperty<object?> StatusContentProperty =
        AvaloniaProperty.Register<PpToolpathPlaybackBar, object?>(
            nameof(StatusContent));

    /// <summary>
    /// Returning a ControlAutomationPeer exposes the bar to automation tools as a generic control.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new ControlAutomationPeer(this);

    public object? PlayContent
    {
        get => GetValue(PlayContentProperty);
        set => SetValue(PlayContentProperty, value);
    }

    public object? SpeedContent
    {
        get => GetValue(SpeedContentProperty);
        set => SetValue(SpeedContentProperty, value);
    }

    public object? TimelineContent
    {
        get => GetValue(TimelineContentProperty);
        set => SetValue(TimelineContentProperty, value);
    }

    public object? StatusContent
    {
        get => GetValue(StatusContentProperty);
        set => SetValue(StatusContentProperty, value);
    }
}
