/*
 * Runs the popup that changes a numeric editor's value through decrease, increase, scrub and
 * restore buttons, passing each change to the owning editor's session. A left-button press on an
 * enabled step button makes one adjustment and starts a timer that repeats it. A press on the
 * scrub button starts a horizontal drag measured in top-level coordinates. The popup captures the
 * pointer for the gesture: release commits it through the owner, while capture loss, detachment or
 * template reapplication cancels it. After changes, button states and the error text are
 * recomputed from the owner.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class PpNumericAdjustmentPopup : TemplatedControl {
    private readonly PpNumericEditor _owner;
    /// <summary>
    /// Starts with the RepeatDelay resource interval (default 400 ms) on press; the first tick
    /// switches it to RepeatInterval (default 70 ms).
    /// </summary>
    private readonly DispatcherTimer _timer;
    private PpButton? _decrease;
    private PpButton? _increase;
    private PpButton? _scrub;
    private PpButton? _restore;
    private TextBlock? _error;
    private IPointer? _pointer;
    /// <summary>
    /// Set on press: -1 for decrease, 1 for increase, 0 for a scrub drag.
    /// </summary>
    private int _direction;
    /// <summary>
    /// Shift means a coarse step; it is reread on press and on every move, so repeat ticks use the
    /// latest value.
    /// </summary>
    private bool _coarse;
    private bool _repeating;

    public PpNumericAdjustmentPopup(PpNumericEditor owner) {
        _owner = owner;
        _timer = new DispatcherTimer();
        _timer.Tick += (_, _) => {
            // Ends and cancels the gesture if the pointer was released meanwhile or the owner
            // stopped accepting input.
            if (!HasGesture || !_owner.CanInteract) { StopGesture(cancel: true); return; }
            if (!_repeating) {
                _repeating = true;
                _timer.Interval = TimeSpan.FromMilliseconds(_owner.ResourceNumber("Pp.Numeric.RepeatInterval", 70));
            }
            _owner.Session.Adjust(_direction, _coarse);
            RefreshButtons();
        };
        // Tunnel routing lets the popup see presses before the buttons do. Release and move also
        // run for events a child already handled.
        AddHandler(PointerPressedEvent, Pressed, RoutingStrategies.Tunnel);
        AddHandler(PointerReleasedEvent, Released, RoutingStrategies.Tunnel, true);
        AddHandler(PointerMovedEvent, Moved, RoutingStrategies.Tunnel, true);
        AddHandler(KeyDownEvent, (_, e) => {
            if (_owner.RouteHistoryKey(e)) return;
            if (e.Key == Key.Escape) { _owner.CancelEdit(); e.Handled = true; }
        }, RoutingStrategies.Tunnel);
    }

    public bool HasGesture => _pointer is not null;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e) {
        // Cancels any live gesture and unhooks Click from the old parts, so handlers are not
        // attached twice when the template is reapplied.
        StopGesture(cancel: true);
        if (_decrease is not null) _decrease.Click -= DecreaseClick;
        if (_increase is not null) _increase.Click -= IncreaseClick;
        if (_restore is not null) _restore.Click -= RestoreClick;
        base.OnApplyTemplate(e);
        _decrease = e.NameScope.Find<PpButton>("PART_Decrease");
        _increase = e.NameScope.Find<PpButton>("PART_Increase");
        _scrub = e.NameScope.Find<PpButton>("PART_Scrub");
        _restore = e.NameScope.Find<PpButton>("PART_Restore");
        _error = e.NameScope.Find<TextBlock>("PART_Error");
        // Child automation ids derive from this base, e.g. "NumericEditor.Increase" when the owner
        // has no id.
        var id = AutomationProperties.GetAutomationId(_owner) ?? _owner.InputAutomationId ?? "NumericEditor";
        AutomationProperties.SetAutomationId(this, id + ".Adjustment");
        if (_decrease is not null) { AutomationProperties.SetAutomationId(_decrease, id + ".Decrease"); _decrease.Click += DecreaseClick; }
        if (_increase is not null) { AutomationProperties.SetAutomationId(_increase, id + ".Increase"); _increase.Click += IncreaseClick; }
        if (_scrub is not null) { AutomationProperties.SetAutomationId(_scrub, id + ".Scrub"); _scrub.Cursor = new Cursor(StandardCursorType.SizeWestEast); }
        if (_restore is not null) { AutomationProperties.SetAutomationId(_restore, id + ".Restore"); _restore.Click += RestoreClick; }
        if (_error is not null) {
            AutomationProperties.SetAutomationId(_error, id + ".PopupError");
            AutomationProperties.SetAccessibilityView(_error, AccessibilityView.Content);
        }
        RefreshButtons();
    }

    private void DecreaseClick(object? s, RoutedEventArgs e) => _owner.Nudge(-1, false);
    private void IncreaseClick(object? s, RoutedEventArgs e) => _owner.Nudge(1, false);
    /// <summary>
    /// Focuses the input before awaiting the restore.
    /// </summary>
    private async void RestoreClick(object? s, RoutedEventArgs e) {
        _owner.FocusInput();
        await _owner.RestoreOriginalAsync();
    }

    public void RefreshButtons() {
        // Lets the owner update the session before its limits are read below.
        _owner.Configure();
        if (_decrease is not null) _decrease.IsEnabled = _owner.CanInteract && _owner.Session.CanAdjust(-1);
        if (_increase is not null) _increase.IsEnabled = _owner.CanInteract && _owner.Session.CanAdjust(1);
        // Scrubbing stays possible while either direction still has room.
        if (_scrub is not null) _scrub.IsEnabled = _owner.CanInteract && (_owner.Session.CanAdjust(1) || _owner.Session.CanAdjust(-1));
        if (_restore is not null) {
            _restore.IsVisible = _owner.HasRestoreSupport && _owner.RestoreLayout == NumericRestoreLayout.PopupRow;
            _restore.IsEnabled = _owner.CanRestoreOriginal;
            _restore.Content = _owner.RestoreLabel;
            AutomationProperties.SetName(_restore, _owner.RestoreLabel);
        }
        if (_error is not null) {
            _error.Text = _owner.ErrorText;
            AutomationProperties.SetName(_error, _owner.ErrorText);
            _error.IsVisible = _owner.HasError && !_owner.UseInlinePopupError;
        }
    }

    private void Pressed(object? s, PointerPressedEventArgs e) {
        // Only one gesture at a time; presses from a second pointer are ignored until the first
        // ends.
        if (HasGesture || !_owner.CanInteract || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // The source may be an element inside a button, so the nearest PpButton among it and its
        // ancestors is used.
        var button = (e.Source as Visual)?.GetSelfAndVisualAncestors().OfType<PpButton>().FirstOrDefault();
        // Restore works only through its Click handler, never as a gesture.
        if (button is null || !button.IsEnabled || button == _restore) return;
        _owner.Configure();
        // A press on the scrub part leaves direction 0, so BeginDrag is used instead of Adjust.
        _direction = button == _decrease ? -1 : button == _increase ? 1 : 0;
        _coarse = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var success = _direction == 0
            ? _owner.Session.BeginDrag(e.GetPosition(TopLevel.GetTopLevel(_owner)).X, _coarse)
            : _owner.Session.Adjust(_direction, _coarse);
        // If the session refuses, nothing is captured and the event stays unhandled.
        if (!success) return;
        _pointer = e.Pointer;
        _pointer.Capture(this);
        PseudoClasses.Set(":adjusting", true);
        button.IsSelected = true;
        // Only step buttons auto-repeat. A drag changes the value through move events.
        if (_direction != 0) {
            _repeating = false;
            _timer.Interval = TimeSpan.FromMilliseconds(_owner.ResourceNumber("Pp.Numeric.RepeatDelay", 400));
            _timer.Start();
        }
        e.Handled = true;
    }

    private void Moved(object? s, PointerEventArgs e) {
        // Ignores pointers other than the captured one, including all pointers when no gesture is
        // active.
        if (_pointer != e.Pointer) return;
        _coarse = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (_direction == 0) _owner.Session.DragTo(e.GetPosition(TopLevel.GetTopLevel(_owner)).X, _coarse);
        e.Handled = true;
    }
    private void Released(object? s, PointerReleasedEventArgs e) {
        if (_pointer != e.Pointer || e.InitialPressMouseButton != MouseButton.Left) return;
        // Applies the release position before StopGesture, so the final drag position counts and
        // the session is not cancelled.
        if (_direction == 0) _owner.Session.DragTo(e.GetPosition(TopLevel.GetTopLevel(_owner)).X, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        StopGesture(cancel: false);
        _owner.FocusInput();
        _owner.CompleteAdjustment();
        e.Handled = true;
    }
    public void StopGesture(bool cancel) {
        // Read before clearing, so Cancel runs only when a gesture was active.
        var wasGesture = HasGesture;
        _timer.Stop();
        var pointer = _pointer;
        // Cleared before releasing capture. The capture-lost callback this triggers then finds no
        // gesture and does not cancel a committed release.
        _pointer = null;
        pointer?.Capture(null);
        PseudoClasses.Set(":adjusting", false);
        foreach (var button in new[] { _decrease, _increase, _scrub }) if (button is not null) button.IsSelected = false;
        if (cancel && wasGesture) _owner.Session.Cancel();
    }
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) {
        StopGesture(cancel: true);
        base.OnPointerCaptureLost(e);
    }
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
        StopGesture(cancel: true);
        base.OnDetachedFromVisualTree(e);
    }
}
