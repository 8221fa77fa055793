/*
 * Drives a notice card's look through pseudo-classes and a computed message-visibility flag.
 * Setting State toggles one of four pseudo-classes for styles to match. Changing Title or Message
 * recomputes IsMessageVisible, so a message that only repeats the title is hidden. Progress, its
 * visibility flag, expansion and the two action slots are plain properties left for the template
 * to consume.
 */
#nullable enable
using System;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpWorkbenchNoticeCard : ContentControl
{
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<PpWorkbenchNoticeCard, string>(
            nameof(Title),
            "切片状态");

    public static readonly StyledProperty<string> MessageProperty =
        AvaloniaProperty.Register<PpWorkbenchNoticeCard, string>(
            nameof(Message),
            string.Empty);

    /// <summary>
    /// A read-only direct property backed by _isMessageVisible. Only UpdateMessageVisibility writes
    /// it, and SetAndRaise raises a change notification only when the value actually differs.
    /// </summary>
    public static readonly DirectProperty<PpWorkbenchNoticeCard, bool> IsMessageVisibleProperty =
        AvaloniaProperty.RegisterDirect<PpWorkbenchNoticeCard, bool>(
            nameof(IsMessageVisible),
            card => card.IsMessageVisible);

    public static readonly StyledProperty<PpWorkbenchNoticeState> StateProperty =
        AvaloniaProperty.Register<PpWorkbenchNoticeCard, PpWorkbenchNoticeState>(
            nameof(State),
            PpWorkbenchNoticeState.Information);

    public static readonly StyledProperty<double> ProgressProperty =
        AvaloniaProperty.Register<PpWorkbenchNoticeCard, double>(
            nameof(Progress));

    public static readonly StyledProperty<bool> IsProgressVisibleProperty =
        AvaloniaProperty.Register<PpWorkbenchNoticeCard, bool>(nameof(IsProgressVisible));

    /// <summary>
    /// Starts expanded and binds two-way, so an expander in the template can push its state back to
    /// the source.
    /// </summary>
    public static readonly StyledProperty<bool> IsExpandedProperty =
        AvaloniaProperty.Register<PpWorkbenchNoticeCard, bool>(
            nameof(IsExpanded),
            true,
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<object?> HeaderActionsProperty =
        AvaloniaProperty.Register<PpWorkbenchNoticeCard, object?>(nameof(HeaderActions));

    public static readonly StyledProperty<object?> ActionContentProperty =
        AvaloniaProperty.Register<PpWorkbenchNoticeCard, object?>(nameof(ActionContent));

    private bool _isMessageVisible;

    /// <summary>
    /// These handlers run only on actual changes. A card left at its defaults therefore has no
    /// pseudo-class set and IsMessageVisible false, which matches what the update methods produce
    /// for Information and an empty message.
    /// </summary>
    static PpWorkbenchNoticeCard()
    {
        StateProperty.Changed.AddClassHandler<PpWorkbenchNoticeCard>(
            static (card, change) => card.UpdateState(change.GetNewValue<PpWorkbenchNoticeState>()));
        TitleProperty.Changed.AddClassHandler<PpWorkbenchNoticeCard>(
            static (card, _) => card.UpdateMessageVisibility());
        MessageProperty.Changed.AddClassHandler<PpWorkbenchNoticeCard>(
            static (card, _) => card.UpdateMessageVisibility());
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new ControlAutomationPeer(this);

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public bool IsMessageVisible
    {
        get => _isMessageVisible;
        private set => SetAndRaise(IsMessageVisibleProperty, ref _isMessageVisible, value);
    }

    public PpWorkbenchNoticeState State
    {
        get => GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public double Progress
    {
        get => GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public bool IsProgressVisible
    {
        get => GetValue(IsProgressVisibleProperty);
        set => SetValue(IsProgressVisibleProperty, value);
    }

    public bool IsExpanded
    {
        get => GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public object? HeaderActions
    {
        get => GetValue(HeaderActionsProperty);
        set => SetValue(HeaderActionsProperty, value);
    }

    public object? ActionContent
    {
        get => GetValue(ActionContentProperty);
        set => SetValue(ActionContentProperty, value);
    }

    /// <summary>
    /// Exactly one of the four pseudo-classes is set for Running, Completed, Failed or Stale. Any
    /// other state, including Information, clears all four.
    /// </summary>
    private void UpdateState(PpWorkbenchNoticeState state)
    {
        PseudoClasses.Set(":running", state == PpWorkbenchNoticeState.Running);
        PseudoClasses.Set(":completed", state == PpWorkbenchNoticeState.Completed);
        PseudoClasses.Set(":failed", state == PpWorkbenchNoticeState.Failed);
        PseudoClasses.Set(":stale", state == PpWorkbenchNoticeState.Stale);
    }

    /// <summary>
    /// Both strings are trimmed before comparing, so Title "Done" with Message " Done " hides the
    /// message. A message that is empty or only whitespace is always hidden.
    /// </summary>
    private void UpdateMessageVisibility()
    {
        var title = Title.Trim();
        var message = Message.Trim();
        IsMessageVisible = message.Length > 0 && !string.Equals(title, message, StringComparison.Ordinal);
    }
}
