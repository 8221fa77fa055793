/*
 * Hosts a dialog built from styled properties, a control template with named parts, and two
 * bubbling routed events, Confirmed and Closed. The static constructor's class handlers turn
 * property changes into pseudo-classes, backdrop and button enablement, and an accessible name.
 * OnApplyTemplate finds the named parts and hooks their pointer and click handlers, unhooking the
 * previous parts first. Opening schedules a Loaded-priority callback that hooks Escape on the top
 * level, focuses a button chosen by Kind and resets scrolling; closing unhooks it. Escape, the
 * backdrop and the cancel and close buttons all go through Close, which refuses while loading
 * unless CanCancelWhileLoading is set.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Metadata;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class PpDialogHost : TemplatedControl
{
    public static readonly StyledProperty<string> FooterSummaryProperty =
        AvaloniaProperty.Register<PpDialogHost, string>(nameof(FooterSummary), string.Empty);

    public string FooterSummary
    {
        get => GetValue(FooterSummaryProperty);
        set => SetValue(FooterSummaryProperty, value);
    }

    public object? SecondaryActionContent
    {
        get => GetValue(SecondaryActionContentProperty);
        set => SetValue(SecondaryActionContentProperty, value);
    }

    public static readonly StyledProperty<bool> IsOpenProperty =
        AvaloniaProperty.Register<PpDialogHost, bool>(nameof(IsOpen));

    public static readonly StyledProperty<PpDialogKind> KindProperty =
        AvaloniaProperty.Register<PpDialogHost, PpDialogKind>(nameof(Kind));

    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<PpDialogHost, string>(nameof(Title), string.Empty);

    public static readonly StyledProperty<string> MessageProperty =
        AvaloniaProperty.Register<PpDialogHost, string>(nameof(Message), string.Empty);

    public static readonly StyledProperty<string> ConfirmTextProperty =
        AvaloniaProperty.Register<PpDialogHost, string>(nameof(ConfirmText), "确认");

    public static readonly StyledProperty<string> CancelTextProperty =
        AvaloniaProperty.Register<PpDialogHost, string>(nameof(CancelText), "取消");

    public static readonly StyledProperty<bool> IsLoadingProperty =
        AvaloniaProperty.Register<PpDialogHost, bool>(nameof(IsLoading));

    /// <summary>
    /// When false, IsLoading blocks every close path: Close returns early, Escape is swallowed, the
    /// backdrop only refocuses cancel, and the cancel and close buttons are disabled.
    /// </summary>
    public static readonly StyledProperty<bool> CanCancelWhileLoadingProperty =
        AvaloniaProperty.Register<PpDialogHost, bool>(nameof(CanCancelWhileLoading));

    public static readonly StyledProperty<bool> HasErrorProperty =
        AvaloniaProperty.Register<PpDialogHost, bool>(nameof(HasError));

    public static readonly StyledProperty<string> ErrorTextProperty =
        AvaloniaProperty.Register<PpDialogHost, string>(nameof(ErrorText), string.Empty);

    public static readonly StyledProperty<object?> DetailContentProperty =
        AvaloniaProperty.Register<PpDialogHost, object?>(nameof(DetailContent));

    public static readonly StyledProperty<object?> SecondaryActionContentProperty =
        AvaloniaProperty.Register<PpDialogHost, object?>(nameof(SecondaryActionContent));

    public static readonly StyledProperty<double> DialogWidthProperty =
        AvaloniaProperty.Register<PpDialogHost, double>(nameof(DialogWidth), 400d);

    /// <summary>
    /// Only read in ConfirmButtonOnClick, where a false value keeps Confirmed from being raised.
    /// </summary>
    public static readonly StyledProperty<bool> IsConfirmEnabledProperty =
        AvaloniaProperty.Register<PpDialogHost, bool>(nameof(IsConfirmEnabled), true);

    public static readonly StyledProperty<string> ConfirmAutomationIdProperty =
        AvaloniaProperty.Register<PpDialogHost, string>(nameof(ConfirmAutomationId), "PpDialogConfirmButton");

    public static readonly StyledProperty<string> CancelAutomationIdProperty =
        AvaloniaProperty.Register<PpDialogHost, string>(nameof(CancelAutomationId), "PpDialogCancelButton");

    /// <summary>
    /// Raising Confirmed does not change IsOpen, so a handler has to set IsOpen or call Close to
    /// dismiss the dialog.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> ConfirmedEvent =
        RoutedEvent.Register<PpDialogHost, RoutedEventArgs>(nameof(Confirmed), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<RoutedEventArgs> ClosedEvent =
        RoutedEvent.Register<PpDialogHost, RoutedEventArgs>(nameof(Closed), RoutingStrategies.Bubble);

    /// <summary>
    /// Template parts stay null until OnApplyTemplate finds them, or if the template lacks them, so
    /// every use is null-guarded.
    /// </summary>
    private Border? _backdrop;
    private PpButton? _confirmButton;
    private PpButton? _cancelButton;
    private PpIconButton? _closeButton;
    /// <summary>
    /// The top level whose KeyDown currently has TopLevelOnKeyDown attached; it is non-null only
    /// while that subscription exists.
    /// </summary>
    private TopLevel? _topLevel;
    /// <summary>
    /// Calls RefreshAccessibleName again through the callback passed in the constructor, and
    /// supplies the localized texts that the name is read from.
    /// </summary>
    private readonly ControlLanguageSubscription _language;

    public static readonly StyledProperty<bool> CompactProperty =
        AvaloniaProperty.Register<PpDialogHost, bool>(nameof(Compact));

    public static readonly StyledProperty<bool> ActionsSeparatorProperty =
        AvaloniaProperty.Register<PpDialogHost, bool>(nameof(ActionsSeparator), true);

    public static readonly StyledProperty<string> ErrorAutomationIdProperty =
        AvaloniaProperty.Register<PpDialogHost, string>(nameof(ErrorAutomationId), "PpDialogErrorNotice");

    /// <summary>
    /// Class handlers run for every instance on each value change. A CanCancelWhileLoading change
    /// recomputes button enablement using the current IsLoading, and HasError and ErrorText both
    /// feed the same error check.
    /// </summary>
    static PpDialogHost()
    {
        IsOpenProperty.Changed.AddClassHandler<PpDialogHost>(static (dialog, value) => dialog.OnOpenChanged(value.GetNewValue<bool>()));
        KindProperty.Changed.AddClassHandler<PpDialogHost>(static (dialog, _) => dialog.UpdatePseudoClasses());
        IsLoadingProperty.Changed.AddClassHandler<PpDialogHost>(static (dialog, value) => dialog.OnLoadingChanged(value.GetNewValue<bool>()));
        CanCancelWhileLoadingProperty.Changed.AddClassHandler<PpDialogHost>(static (dialog, _) => dialog.UpdateLoadingState(dialog.IsLoading));
        HasErrorProperty.Changed.AddClassHandler<PpDialogHost>(static (dialog, _) => dialog.UpdateErrorState());
        ErrorTextProperty.Changed.AddClassHandler<PpDialogHost>(static (dialog, _) => dialog.UpdateErrorState());
        CompactProperty.Changed.AddClassHandler<PpDialogHost>(static (dialog, _) => dialog.UpdatePseudoClasses());
        ActionsSeparatorProperty.Changed.AddClassHandler<PpDialogHost>(static (dialog, _) => dialog.UpdatePseudoClasses());
    }

    private void UpdateErrorState()
    {
        // Either source turns the error state on. For example, HasError false with ErrorText "x"
        // still sets :error, and only both being off clears it.
        PseudoClasses.Set(":error", HasError || !string.IsNullOrWhiteSpace(ErrorText));
    }

    public PpDialogHost()
    {
        // Created before RefreshAccessibleName runs, because that method reads _language.Texts.
        _language = new ControlLanguageSubscription(this, RefreshAccessibleName);
        // Lets the control take focus itself, so OnKeyDown can receive Escape.
        Focusable = true;
        AutomationProperties.SetIsControlElementOverride(this, true);
        // Class handlers fire only on changes, not on default values, so the initial name and
        // pseudo-classes are applied here.
        RefreshAccessibleName();
        UpdatePseudoClasses();
    }

    public bool IsOpen
    {
        get => GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public PpDialogKind Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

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

    public string ConfirmText
    {
        get => GetValue(ConfirmTextProperty);
        set => SetValue(ConfirmTextProperty, value);
    }

    public string CancelText
    {
        get => GetValue(CancelTextProperty);
        set => SetValue(CancelTextProperty, value);
    }

    public bool IsLoading
    {
        get => GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public bool CanCancelWhileLoading
    {
        get => GetValue(CanCancelWhileLoadingProperty);
        set => SetValue(CanCancelWhileLoadingProperty, value);
    }

    public bool HasError
    {
        get => GetValue(HasErrorProperty);
        set => SetValue(HasErrorProperty, value);
    }

    public string ErrorText
    {
        get => GetValue(ErrorTextProperty);
        set => SetValue(ErrorTextProperty, value);
    }

    [Content]
    public object? DetailContent
    {
        get => GetValue(DetailContentProperty);
        set => SetValue(DetailContentProperty, value);
    }

    public double DialogWidth
    {
        get => GetValue(DialogWidthProperty);
        set => SetValue(DialogWidthProperty, value);
    }

    public bool IsConfirmEnabled
    {
        get => GetValue(IsConfirmEnabledProperty);
        set => SetValue(IsConfirmEnabledProperty, value);
    }

    public string ConfirmAutomationId
    {
        get => GetValue(ConfirmAutomationIdProperty);
        set => SetValue(ConfirmAutomationIdProperty, value);
    }

    public string CancelAutomationId
    {
        get => GetValue(CancelAutomationIdProperty);
        set => SetValue(CancelAutomationIdProperty, value);
    }

    /// <summary>
    /// Compact and ActionsSeparator only set the ":compact" and ":actions-separator"
    /// pseudo-classes, for the dialog theme to tighten spacing and show the rule above the actions.
    /// </summary>
    public bool Compact
    {
        get => GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }

    public bool ActionsSeparator
    {
        get => GetValue(ActionsSeparatorProperty);
        set => SetValue(ActionsSeparatorProperty, value);
    }

    public string ErrorAutomationId
    {
        get => GetValue(ErrorAutomationIdProperty);
        set => SetValue(ErrorAutomationIdProperty, value);
    }

    public event EventHandler<RoutedEventArgs>? Confirmed
    {
        add => AddHandler(ConfirmedEvent, value);
        remove => RemoveHandler(ConfirmedEvent, value);
    }

    public event EventHandler<RoutedEventArgs>? Closed
    {
        add => AddHandler(ClosedEvent, value);
        remove => RemoveHandler(ClosedEvent, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        // Unhooks handlers from the old parts before the fields are overwritten, so re-templating
        // leaves no stale or duplicate subscriptions.
        DetachTemplateParts();

        base.OnApplyTemplate(e);

        _backdrop = e.NameScope.Find<Border>("PART_Backdrop");
        _confirmButton = e.NameScope.Find<PpButton>("PART_ConfirmButton");
        _cancelButton = e.NameScope.Find<PpButton>("PART_CancelButton");
        _closeButton = e.NameScope.Find<PpIconButton>("PART_CloseButton");

        // IsLoading may have changed before the parts existed, so the cancel and close enablement
        // is brought up to date here.
        UpdateLoadingState(IsLoading);

        if (_backdrop is not null)
        {
            // The backdrop is enabled only while open, matching what OnOpenChanged maintains
            // afterwards.
            _backdrop.IsEnabled = IsOpen;
            _backdrop.PointerReleased += BackdropOnPointerReleased;
        }

        if (_confirmButton is not null)
        {
            _confirmButton.Click += ConfirmButtonOnClick;
        }

        if (_cancelButton is not null)
        {
            _cancelButton.Click += CancelButtonOnClick;
        }

        if (_closeButton is not null)
        {
            // The close button shares the cancel handler, so both are subject to the same
            // BlocksClose and IsOpen checks inside Close.
            _closeButton.Click += CancelButtonOnClick;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape is marked handled while open even when closing is blocked, so the key doesn't
        // reach outer handlers during loading.
        if (IsOpen && e.Key == Key.Escape)
        {
            if (!BlocksClose)
            {
                Close();
            }

            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Drops the top-level KeyDown subscription so a removed dialog no longer reacts to Escape
        // in its old window.
        DetachTopLevelKeyHandling();

        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Returns without raising Closed when the dialog is already closed or closing is blocked.
    /// Setting IsOpen false runs OnOpenChanged synchronously before Closed is raised. Setting
    /// IsOpen directly from outside raises no Closed event.
    /// </summary>
    public void Close()
    {
        if (!IsOpen || BlocksClose)
        {
            return;
        }

        IsOpen = false;
        RaiseEvent(new RoutedEventArgs(ClosedEvent));
    }

    private void OnOpenChanged(bool isOpen)
    {
        // Keeps :open, backdrop enablement and the accessible name in step with IsOpen in both
        // directions.
        PseudoClasses.Set(":open", isOpen);

        if (_backdrop is not null)
        {
            _backdrop.IsEnabled = isOpen;
        }

        RefreshAccessibleName();
        if (!isOpen)
        {
            DetachTopLevelKeyHandling();
            return;
        }

        // Reset once now and again in the posted callback, after the Loaded-priority dispatch has
        // run.
        ResetBodyScroll();
        // Deferred to Loaded priority, after the template has been applied, so the button fields
        // can be found and focused. IsOpen is checked again because the dialog may close before
        // the callback runs.
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsOpen)
            {
                return;
            }

            AttachTopLevelKeyHandling();

            // Danger dialogs put initial focus on cancel, and all other kinds on confirm. If the
            // part is missing, the null-conditional call skips focusing.
            if (Kind == PpDialogKind.Danger)
            {
                _cancelButton?.Focus();
            }
            else
            {
                _confirmButton?.Focus();
            }

            ResetBodyScroll();
        }, DispatcherPriority.Loaded);
    }

    private void ResetBodyScroll()
    {
        // Covers every ScrollViewer in the dialog's visual tree, including ones inside
        // DetailContent. Only the vertical offset is zeroed; the horizontal offset is kept.
        foreach (var scrollViewer in this.GetVisualDescendants().OfType<ScrollViewer>())
        {
            if (scrollViewer.Offset.Y != 0)
            {
                scrollViewer.Offset = new Avalonia.Vector(scrollViewer.Offset.X, 0);
            }
        }
    }

    private void RefreshAccessibleName()
    {
        // Chooses between two localized text keys by IsOpen. It runs from the constructor, on
        // every open change and on each language refresh.
        AutomationProperties.SetName(this, _language.Texts[IsOpen ? "Control.DialogOpen" : "Control.DialogClosed"]);
    }

    private void AttachTopLevelKeyHandling()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // Does nothing when already hooked to the same top level. Otherwise the old subscription
        // is removed first, so at most one exists.
        if (ReferenceEquals(topLevel, _topLevel))
        {
            return;
        }

        DetachTopLevelKeyHandling();

        _topLevel = topLevel;
        if (_topLevel is not null)
        {
            _topLevel.KeyDown += TopLevelOnKeyDown;
        }
    }

    private void DetachTopLevelKeyHandling()
    {
        if (_topLevel is null)
        {
            return;
        }

        _topLevel.KeyDown -= TopLevelOnKeyDown;
        _topLevel = null;
    }

    /// <summary>
    /// Handles Escape raised anywhere in the top level, including when focus is outside this
    /// control, with the same blocked-close rule as OnKeyDown.
    /// </summary>
    private void TopLevelOnKeyDown(object? sender, KeyEventArgs e)
    {
        if (!IsOpen || e.Key != Key.Escape)
        {
            return;
        }

        if (!BlocksClose)
        {
            Close();
        }

        e.Handled = true;
    }

    private void UpdatePseudoClasses()
    {
        // Normal and Danger are mutually exclusive, and any other Kind value sets neither
        // pseudo-class.
        PseudoClasses.Set(":normal", Kind == PpDialogKind.Normal);
        PseudoClasses.Set(":danger", Kind == PpDialogKind.Danger);
        PseudoClasses.Set(":compact", Compact);
        PseudoClasses.Set(":actions-separator", ActionsSeparator);
    }

    private void OnLoadingChanged(bool isLoading)
    {
        PseudoClasses.Set(":loading", isLoading);
        UpdateLoadingState(isLoading);
    }

    private void UpdateLoadingState(bool isLoading)
    {
        // Uses the same condition as BlocksClose, so the buttons are disabled exactly when Close
        // would refuse. The confirm button's enablement is not touched here.
        var cancelDisabled = isLoading && !CanCancelWhileLoading;
        if (_cancelButton is not null)
        {
            _cancelButton.IsEnabled = !cancelDisabled;
        }

        if (_closeButton is not null)
        {
            _closeButton.IsEnabled = !cancelDisabled;
        }
    }

    private bool BlocksClose => IsLoading && !CanCancelWhileLoading;

    private void BackdropOnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Reacts only when the press lands on the backdrop itself, not when it bubbles up from
        // content placed inside it.
        if (!ReferenceEquals(e.Source, _backdrop))
        {
            return;
        }

        // Only a Normal dialog that isn't blocked closes on a backdrop click. Danger dialogs, or a
        // blocked close, move focus to cancel instead, and the event is handled either way.
        if (Kind == PpDialogKind.Normal && !BlocksClose)
        {
            Close();
            e.Handled = true;
            return;
        }

        _cancelButton?.Focus();
        e.Handled = true;
    }

    private void ConfirmButtonOnClick(object? sender, RoutedEventArgs e)
    {
        // IsLoading blocks Confirmed regardless of CanCancelWhileLoading. IsEffectivelyEnabled
        // also stops it when this control or an ancestor is disabled.
        if (IsOpen && IsConfirmEnabled && !IsLoading && IsEffectivelyEnabled)
        {
            RaiseEvent(new RoutedEventArgs(ConfirmedEvent));
        }
    }

    private void CancelButtonOnClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Removes the handlers but leaves the fields set; OnApplyTemplate overwrites them immediately
    /// afterwards.
    /// </summary>
    private void DetachTemplateParts()
    {
        if (_backdrop is not null)
        {
            _backdrop.PointerReleased -= BackdropOnPointerReleased;
        }

        if (_confirmButton is not null)
        {
            _confirmButton.Click -= ConfirmButtonOnClick;
        }

        if (_cancelButton is not null)
        {
            _cancelButton.Click -= CancelButtonOnClick;
        }

        if (_closeButton is not null)
        {
            _closeButton.Click -= CancelButtonOnClick;
        }
    }
}
