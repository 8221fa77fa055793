/*
 * Provides a templated wizard frame: a numbered step list, a content slot, Previous/Next/Close
 * buttons and an optional resize grip. Styled properties hold the wizard's state, and static class
 * handlers re-run RebuildSteps, UpdateButtons or UpdateBlockedState whenever a relevant property
 * changes, so pseudo-classes and button state stay in step with it. Template parts are looked up
 * in OnApplyTemplate, and any of them may be absent. Navigation runs through the built-in
 * MoveNext/MovePrevious unless PreviousCommand or NextCommand is set; in that case the click
 * handlers leave navigation to the caller and use only the matching Is*Enabled flag for
 * enablement.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpWizardShell : TemplatedControl
{
    /// <summary>
    /// Step titles in display order. Changing this rebuilds StepItems, and an empty list makes
    /// CanMoveNext false.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<string>> StepsProperty =
        AvaloniaProperty.Register<PpWizardShell, IReadOnlyList<string>>(nameof(Steps), Array.Empty<string>());

    /// <summary>
    /// Zero-based index of the active step. It is not clamped, so a value past the last index marks
    /// every item Completed and none Current.
    /// </summary>
    public static readonly StyledProperty<int> CurrentStepProperty =
        AvaloniaProperty.Register<PpWizardShell, int>(nameof(CurrentStep), 0);

    public static readonly StyledProperty<object?> StepContentProperty =
        AvaloniaProperty.Register<PpWizardShell, object?>(nameof(StepContent));

    public static readonly StyledProperty<bool> IsLoadingProperty =
        AvaloniaProperty.Register<PpWizardShell, bool>(nameof(IsLoading), false);

    public static readonly StyledProperty<string> BlockingReasonProperty =
        AvaloniaProperty.Register<PpWizardShell, string>(nameof(BlockingReason), string.Empty);

    public static readonly StyledProperty<bool> IsCompactProperty =
        AvaloniaProperty.Register<PpWizardShell, bool>(nameof(IsCompact), false);

    /// <summary>
    /// Size and minimum size of the dialog area, in device-independent units. The resize grip
    /// changes DialogWidth and DialogHeight and never takes them below the minimums.
    /// </summary>
    public static readonly StyledProperty<double> DialogWidthProperty =
        AvaloniaProperty.Register<PpWizardShell, double>(nameof(DialogWidth), 1000);

    public static readonly StyledProperty<double> DialogHeightProperty =
        AvaloniaProperty.Register<PpWizardShell, double>(nameof(DialogHeight), 660);

    public static readonly StyledProperty<double> MinimumDialogWidthProperty =
        AvaloniaProperty.Register<PpWizardShell, double>(nameof(MinimumDialogWidth), 720);

    public static readonly StyledProperty<double> MinimumDialogHeightProperty =
        AvaloniaProperty.Register<PpWizardShell, double>(nameof(MinimumDialogHeight), 520);

    public static readonly StyledProperty<bool> IsResizableProperty =
        AvaloniaProperty.Register<PpWizardShell, bool>(nameof(IsResizable), false);

    public static readonly StyledProperty<bool> CanCloseWhileLoadingProperty =
        AvaloniaProperty.Register<PpWizardShell, bool>(nameof(CanCloseWhileLoading), false);

    public static readonly StyledProperty<ICommand?> PreviousCommandProperty =
        AvaloniaProperty.Register<PpWizardShell, ICommand?>(nameof(PreviousCommand));

    public static readonly StyledProperty<ICommand?> NextCommandProperty =
        AvaloniaProperty.Register<PpWizardShell, ICommand?>(nameof(NextCommand));

    public static readonly StyledProperty<ICommand?> CloseCommandProperty =
        AvaloniaProperty.Register<PpWizardShell, ICommand?>(nameof(CloseCommand));

    public static readonly StyledProperty<bool> IsPreviousEnabledProperty =
        AvaloniaProperty.Register<PpWizardShell, bool>(nameof(IsPreviousEnabled), true);

    public static readonly StyledProperty<bool> IsNextEnabledProperty =
        AvaloniaProperty.Register<PpWizardShell, bool>(nameof(IsNextEnabled), true);

    /// <summary>
    /// When this is empty or whitespace, UpdateButtons picks one of two built-in labels depending
    /// on whether the current step is the last one.
    /// </summary>
    public static readonly StyledProperty<string> NextTextProperty =
        AvaloniaProperty.Register<PpWizardShell, string>(nameof(NextText), string.Empty);

    /// <summary>
    /// Default automation ids for the three buttons; a host can override them per instance.
    /// </summary>
    public static readonly StyledProperty<string?> PreviousAutomationIdProperty =
        AvaloniaProperty.Register<PpWizardShell, string?>(nameof(PreviousAutomationId), "PpWizardPreviousButton");

    public static readonly StyledProperty<string?> NextAutomationIdProperty =
        AvaloniaProperty.Register<PpWizardShell, string?>(nameof(NextAutomationId), "PpWizardNextButton");

    public static readonly StyledProperty<string?> CloseAutomationIdProperty =
        AvaloniaProperty.Register<PpWizardShell, string?>(nameof(CloseAutomationId), "PpWizardCloseButton");

    public static readonly RoutedEvent<RoutedEventArgs> ClosedEvent =
        RoutedEvent.Register<PpWizardShell, RoutedEventArgs>(nameof(Closed), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<RoutedEventArgs> CompletedEvent =
        RoutedEvent.Register<PpWizardShell, RoutedEventArgs>(nameof(Completed), RoutingStrategies.Bubble);

    /// <summary>
    /// Template parts found in OnApplyTemplate. Each stays null when the template lacks it, and
    /// every use checks for null first.
    /// </summary>
    private PpButton? _previousButton;
    private PpButton? _nextButton;
    private PpIconButton? _closeButton;
    private Thumb? _resizeGrip;

    public ICommand? CloseCommand
    {
        get => GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }

    /// <summary>
    /// Class handlers run for every instance, so any change to these properties refreshes step
    /// items, pseudo-classes or buttons without per-instance subscriptions.
    /// </summary>
    static PpWizardShell()
    {
        StepsProperty.Changed.AddClassHandler<PpWizardShell>((wizard, _) => wizard.RebuildSteps());
        // Moving CurrentStep recolours the whole step list, because the state of each item depends
        // on its position relative to the current index.
        CurrentStepProperty.Changed.AddClassHandler<PpWizardShell>((wizard, _) => wizard.RebuildSteps());
        IsLoadingProperty.Changed.AddClassHandler<PpWizardShell>((wizard, value) =>
        {
            wizard.PseudoClasses.Set(":loading", value.GetNewValue<bool>());
            wizard.UpdateButtons();
        });
        IsCompactProperty.Changed.AddClassHandler<PpWizardShell>((wizard, value) => wizard.PseudoClasses.Set(":compact", value.GetNewValue<bool>()));
        BlockingReasonProperty.Changed.AddClassHandler<PpWizardShell>((wizard, _) => wizard.UpdateBlockedState());
        PreviousCommandProperty.Changed.AddClassHandler<PpWizardShell>((wizard, _) => wizard.UpdateButtons());
        NextCommandProperty.Changed.AddClassHandler<PpWizardShell>((wizard, _) => wizard.UpdateButtons());
        IsPreviousEnabledProperty.Changed.AddClassHandler<PpWizardShell>((wizard, _) => wizard.UpdateButtons());
        IsNextEnabledProperty.Changed.AddClassHandler<PpWizardShell>((wizard, _) => wizard.UpdateButtons());
        NextTextProperty.Changed.AddClassHandler<PpWizardShell>((wizard, _) => wizard.UpdateButtons());
        CanCloseWhileLoadingProperty.Changed.AddClassHandler<PpWizardShell>((wizard, _) => wizard.UpdateButtons());
    }

    /// <summary>
    /// Makes the shell focusable so OnKeyDown can receive Escape, and exposes it as a control
    /// element to automation.
    /// </summary>
    public PpWizardShell()
    {
        StepItems = new ObservableCollection<PpWizardStepItem>();
        Focusable = true;
        AutomationProperties.SetIsControlElementOverride(this, true);
        // With the default empty Steps this leaves StepItems empty. No template parts exist yet,
        // so the UpdateButtons call inside it changes nothing.
        RebuildSteps();
    }

    /// <summary>
    /// Bound by the template to draw the step indicator. It is cleared and refilled on each rebuild
    /// and never patched in place.
    /// </summary>
    public ObservableCollection<PpWizardStepItem> StepItems { get; }

    public IReadOnlyList<string> Steps
    {
        get => GetValue(StepsProperty);
        set => SetValue(StepsProperty, value);
    }

    public int CurrentStep
    {
        get => GetValue(CurrentStepProperty);
        set => SetValue(CurrentStepProperty, value);
    }

    public object? StepContent
    {
        get => GetValue(StepContentProperty);
        set => SetValue(StepContentProperty, value);
    }

    public bool IsLoading
    {
        get => GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public string BlockingReason
    {
        get => GetValue(BlockingReasonProperty);
        set => SetValue(BlockingReasonProperty, value);
    }

    public bool IsCompact
    {
        get => GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }

    public double DialogWidth
    {
        get => GetValue(DialogWidthProperty);
        set => SetValue(DialogWidthProperty, value);
    }

    public double DialogHeight
    {
        get => GetValue(DialogHeightProperty);
        set => SetValue(DialogHeightProperty, value);
    }

    public double MinimumDialogWidth
    {
        get => GetValue(MinimumDialogWidthProperty);
        set => SetValue(MinimumDialogWidthProperty, value);
    }

    public double MinimumDialogHeight
    {
        get => GetValue(MinimumDialogHeightProperty);
        set => SetValue(MinimumDialogHeightProperty, value);
    }

    public bool IsResizable
    {
        get => GetValue(IsResizableProperty);
        set => SetValue(IsResizableProperty, value);
    }

    public bool CanCloseWhileLoading
    {
        get => GetValue(CanCloseWhileLoadingProperty);
        set => SetValue(CanCloseWhileLoadingProperty, value);
    }

    public ICommand? PreviousCommand
    {
        get => GetValue(PreviousCommandProperty);
        set => SetValue(PreviousCommandProperty, value);
    }

    public ICommand? NextCommand
    {
        get => GetValue(NextCommandProperty);
        set => SetValue(NextCommandProperty, value);
    }

    public bool IsPreviousEnabled
    {
        get => GetValue(IsPreviousEnabledProperty);
        set => SetValue(IsPreviousEnabledProperty, value);
    }

    public bool IsNextEnabled
    {
        get => GetValue(IsNextEnabledProperty);
        set => SetValue(IsNextEnabledProperty, value);
    }

    public string NextText
    {
        get => GetValue(NextTextProperty);
        set => SetValue(NextTextProperty, value);
    }

    public string? PreviousAutomationId
    {
        get => GetValue(PreviousAutomationIdProperty);
        set => SetValue(PreviousAutomationIdProperty, value);
    }

    public string? NextAutomationId
    {
        get => GetValue(NextAutomationIdProperty);
        set => SetValue(NextAutomationIdProperty, value);
    }

    public string? CloseAutomationId
    {
        get => GetValue(CloseAutomationIdProperty);
        set => SetValue(CloseAutomationIdProperty, value);
    }

    /// <summary>
    /// True only when nothing is loading, no blocking reason is set and at least one step exists.
    /// </summary>
    public bool CanMoveNext => !IsLoading && string.IsNullOrWhiteSpace(BlockingReason) && Steps.Count > 0;

    public event EventHandler<RoutedEventArgs>? Closed
    {
        add => AddHandler(ClosedEvent, value);
        remove => RemoveHandler(ClosedEvent, value);
    }

    public event EventHandler<RoutedEventArgs>? Completed
    {
        add => AddHandler(CompletedEvent, value);
        remove => RemoveHandler(CompletedEvent, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        // Unhooks handlers from parts of any earlier template before new ones are found, so
        // re-templating leaves no handlers on old parts and never subscribes twice.
        DetachTemplateParts();
        base.OnApplyTemplate(e);
        _previousButton = e.NameScope.Find<PpButton>("PART_PreviousButton");
        _nextButton = e.NameScope.Find<PpButton>("PART_NextButton");
        _closeButton = e.NameScope.Find<PpIconButton>("PART_CloseButton");
        _resizeGrip = e.NameScope.Find<Thumb>("PART_ResizeGrip");

        if (_previousButton is not null)
        {
            _previousButton.Click += PreviousButtonOnClick;
        }

        if (_nextButton is not null)
        {
            _nextButton.Click += NextButtonOnClick;
        }

        if (_closeButton is not null)
        {
            _closeButton.Click += CloseButtonOnClick;
        }

        if (_resizeGrip is not null)
        {
            _resizeGrip.DragDelta += ResizeGripOnDragDelta;
        }

        // Applies the current state to the new buttons right away, because property changes made
        // before the template existed had no parts to update.
        UpdateButtons();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape follows the same rule as the close button's enablement but raises Closed
        // directly, so CloseCommand is not consulted on this path.
        if (e.Key == Key.Escape && (!IsLoading || CanCloseWhileLoading))
        {
            RaiseEvent(new RoutedEventArgs(ClosedEvent));
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    /// <summary>
    /// Advances one step or, on the last step, raises Completed instead. Example: with three steps
    /// and CurrentStep 2, 2 &gt;= 3 - 1, so Completed is raised and CurrentStep stays 2.
    /// </summary>
    public void MoveNext()
    {
        // A false result from TryCommit stops the move before any other check runs.
        if (!NumericEditorScope.TryCommit(this))
        {
            return;
        }

        if (!CanMoveNext)
        {
            return;
        }

        if (CurrentStep >= Steps.Count - 1)
        {
            RaiseEvent(new RoutedEventArgs(CompletedEvent));
            return;
        }

        // The property change already runs RebuildSteps, which calls UpdateButtons. The explicit
        // call below repeats that refresh.
        CurrentStep++;
        UpdateButtons();
    }

    public void MovePrevious()
    {
        // Blocked while loading and at the first step, so CurrentStep never drops below zero
        // through this method.
        if (IsLoading || CurrentStep <= 0)
        {
            return;
        }

        CurrentStep--;
        UpdateButtons();
    }

    /// <summary>
    /// Assigns each item a one-based number and a state by comparing its index with CurrentStep.
    /// Example: Steps A, B, C with CurrentStep 1 give (1, A, Completed), (2, B, Current), (3, C,
    /// Upcoming).
    /// </summary>
    private void RebuildSteps()
    {
        StepItems.Clear();
        for (var index = 0; index < Steps.Count; index++)
        {
            var state = index < CurrentStep
                ? PpWizardStepState.Completed
                : index == CurrentStep
                    ? PpWizardStepState.Current
                    : PpWizardStepState.Upcoming;
            StepItems.Add(new PpWizardStepItem(index + 1, Steps[index], state));
        }

        UpdateButtons();
    }

    private void UpdateBlockedState()
    {
        // The :blocked pseudo-class lets styles show the blocking reason. The same whitespace test
        // also drives CanMoveNext.
        PseudoClasses.Set(":blocked", !string.IsNullOrWhiteSpace(BlockingReason));
        UpdateButtons();
    }

    /// <summary>
    /// Recomputes enablement, label and loading state for every template part that exists. It is
    /// safe to call before the template is applied.
    /// </summary>
    private void UpdateButtons()
    {
        if (_previousButton is not null)
        {
            // With a bound command, the host decides through IsPreviousEnabled; otherwise the
            // shell's own rule applies, which is not at the first step. Loading disables the
            // button either way.
            _previousButton.IsEnabled = PreviousCommand is not null
                ? IsPreviousEnabled && !IsLoading
                : CurrentStep > 0 && !IsLoading;
        }

        if (_nextButton is not null)
        {
            _nextButton.IsEnabled = NextCommand is not null
                ? IsNextEnabled && !IsLoading
                : CanMoveNext;
            // With no steps, Steps.Count - 1 is -1 and CurrentStep 0 is at least that, so the
            // finishing label is chosen.
            _nextButton.Content = string.IsNullOrWhiteSpace(NextText)
                ? CurrentStep >= Steps.Count - 1 ? "完成" : "下一步"
                : NextText;
            _nextButton.IsLoading = IsLoading;
        }

        if (_closeButton is not null)
        {
            // Mirrors the guard in CloseButtonOnClick and OnKeyDown, so the button looks disabled
            // exactly when a close would be ignored.
            _closeButton.IsEnabled = !IsLoading || CanCloseWhileLoading;
        }
    }

    /// <summary>
    /// Navigates only when no PreviousCommand is set. With a command set, this handler does nothing
    /// and leaves the move to the host.
    /// </summary>
    private void PreviousButtonOnClick(object? sender, RoutedEventArgs e)
    {
        if (PreviousCommand is null)
        {
            MovePrevious();
        }
    }

    private void NextButtonOnClick(object? sender, RoutedEventArgs e)
    {
        // Marks the click handled when TryCommit fails, so the built-in move does not run.
        if (!NumericEditorScope.TryCommit(this))
        {
            e.Handled = true;
            return;
        }

        if (NextCommand is null)
        {
            MoveNext();
        }
    }

    /// <summary>
    /// The loading guard is repeated here in case a click arrives before the enablement update has
    /// taken effect.
    /// </summary>
    private void CloseButtonOnClick(object? sender, RoutedEventArgs e)
    {
        if (IsLoading && !CanCloseWhileLoading)
        {
            return;
        }

        // A set CloseCommand takes precedence. If it refuses to execute, nothing happens and
        // Closed is not raised.
        if (CloseCommand is { } command)
        {
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }

            return;
        }

        RaiseEvent(new RoutedEventArgs(ClosedEvent));
    }

    /// <summary>
    /// Grows or shrinks the dialog by the drag offset, within the minimum size and 48 units less
    /// than the shell's own bounds.
    /// </summary>
    private void ResizeGripOnDragDelta(object? sender, VectorEventArgs e)
    {
        if (!IsResizable)
        {
            return;
        }

        // Taking Math.Max keeps the upper bound at or above the minimum, because Math.Clamp throws
        // when min exceeds max. Example: Bounds.Width 700 gives max(720, 652) = 720, which pins
        // the width at 720.
        var availableWidth = Math.Max(MinimumDialogWidth, Bounds.Width - 48);
        var availableHeight = Math.Max(MinimumDialogHeight, Bounds.Height - 48);
        // Example: DialogWidth 1000, drag X +200, Bounds.Width 1200 gives Clamp(1200, 720, 1152) =
        // 1152.
        DialogWidth = Math.Clamp(DialogWidth + e.Vector.X, MinimumDialogWidth, availableWidth);
        DialogHeight = Math.Clamp(DialogHeight + e.Vector.Y, MinimumDialogHeight, availableHeight);
        e.Handled = true;
    }

    /// <summary>
    /// Removes exactly the handlers that OnApplyTemplate adds, one per part that was found.
    /// </summary>
    private void DetachTemplateParts()
    {
        if (_previousButton is not null)
        {
            _previousButton.Click -= PreviousButtonOnClick;
        }

        if (_nextButton is not null)
        {
            _nextButton.Click -= NextButtonOnClick;
        }

        if (_closeButton is not null)
        {
            _closeButton.Click -= CloseButtonOnClick;
        }

        if (_resizeGrip is not null)
        {
            _resizeGrip.DragDelta -= ResizeGripOnDragDelta;
        }
    }
}
