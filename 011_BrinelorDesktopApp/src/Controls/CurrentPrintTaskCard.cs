using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Business card that presents the current print task and its state-aware secondary action.
/// </summary>
public sealed class CurrentPrintTaskCard : TemplatedControl
{
    /// <summary>
    /// Gets or sets the semantic state of the current print target.
    /// </summary>
    public static readonly StyledProperty<PpCurrentPrintState> StateProperty =
        AvaloniaProperty.Register<CurrentPrintTaskCard, PpCurrentPrintState>(
            nameof(State),
            PpCurrentPrintState.Idle);

    /// <summary>
    /// Gets or sets the task or printer name displayed by the card.
    /// </summary>
    public static readonly StyledProperty<string> TaskNameProperty =
        AvaloniaProperty.Register<CurrentPrintTaskCard, string>(
            nameof(TaskName),
            string.Empty);

    /// <summary>
    /// Gets or sets the task progress percentage.
    /// </summary>
    public static readonly StyledProperty<double> ProgressProperty =
        AvaloniaProperty.Register<CurrentPrintTaskCard, double>(
            nameof(Progress));

    /// <summary>
    /// Gets or sets remaining-time text.
    /// </summary>
    public static readonly StyledProperty<string> RemainingTextProperty =
        AvaloniaProperty.Register<CurrentPrintTaskCard, string>(
            nameof(RemainingText),
            string.Empty);

    /// <summary>
    /// Gets or sets the state-aware action command.
    /// </summary>
    public static readonly StyledProperty<ICommand?> ActionCommandProperty =
        AvaloniaProperty.Register<CurrentPrintTaskCard, ICommand?>(nameof(ActionCommand));

    /// <summary>
    /// Gets or sets the optional action parameter.
    /// </summary>
    public static readonly StyledProperty<object?> ActionCommandParameterProperty =
        AvaloniaProperty.Register<CurrentPrintTaskCard, object?>(nameof(ActionCommandParameter));

    /// <summary>
    /// Gets or sets the null-result command used for the empty-state action.
    /// </summary>
    public static readonly StyledProperty<ICommand?> EmptyActionCommandProperty =
        AvaloniaProperty.Register<CurrentPrintTaskCard, ICommand?>(nameof(EmptyActionCommand));

    /// <summary>
    /// Class handler runs for every instance and on every State change, whether from local value,
    /// binding or style, keeping the pseudo-classes in step with State.
    /// </summary>
    static CurrentPrintTaskCard()
    {
        StateProperty.Changed.AddClassHandler<CurrentPrintTaskCard>(
            (card, _) => card.UpdateState());
    }

    /// <summary>
    /// Initializes a new current print task card.
    /// </summary>
    public CurrentPrintTaskCard()
    {
        // Forces the card to be reported as a control element, so assistive technology lists it
        // even though it is a templated container.
        AutomationProperties.SetIsControlElementOverride(this, true);
        // Change handlers fire only when the value changes, and a fresh card keeps the default
        // Idle without a change. Without this call no state pseudo-class would be set until State
        // is first changed.
        UpdateState();
    }

    /// <summary>
    /// Gets or sets the semantic print state.
    /// </summary>
    public PpCurrentPrintState State
    {
        get => GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    /// <summary>
    /// Gets or sets the displayed task name.
    /// </summary>
    public string TaskName
    {
        get => GetValue(TaskNameProperty);
        set => SetValue(TaskNameProperty, value);
    }

    /// <summary>
    /// Gets or sets the progress percentage.
    /// </summary>
    public double Progress
    {
        get => GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    /// <summary>
    /// Gets or sets the remaining-time text.
    /// </summary>
    public string RemainingText
    {
        get => GetValue(RemainingTextProperty);
        set => SetValue(RemainingTextProperty, value);
    }

    /// <summary>
    /// Gets or sets the state-aware action command.
    /// </summary>
    public ICommand? ActionCommand
    {
        get => GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the optional action parameter.
    /// </summary>
    public object? ActionCommandParameter
    {
        get => GetValue(ActionCommandParameterProperty);
        set => SetValue(ActionCommandParameterProperty, value);
    }

    /// <summary>
    /// Gets or sets the null-result command used for the empty-state action.
    /// </summary>
    public ICommand? EmptyActionCommand
    {
        get => GetValue(EmptyActionCommandProperty);
        set => SetValue(EmptyActionCommandProperty, value);
    }

    /// <summary>
    /// Sets one pseudo-class per enum member, named after the lower-cased member name; only the
    /// current State is true. For example, State Idle sets ":idle" and clears every other one.
    /// Adding a member adds a pseudo-class automatically; renaming one breaks styles that select
    /// the old name.
    /// </summary>
    private void UpdateState()
    {
        foreach (var state in Enum.GetValues<PpCurrentPrintState>())
        {
            // Invariant casing keeps pseudo-class names the same under every UI culture.
            PseudoClasses.Set(":" + state.ToString().ToLowerInvariant(), State == state);
        }
    }
}
