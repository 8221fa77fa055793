/*
 * Attaches tool tips to controls through an attached Tip property and opens them only while the
 * owning control has pointer hover or qualifying keyboard focus, instead of using Avalonia's own
 * hover timing. The first Tip change on a control creates a per-control interaction state, stores
 * it in a private attached property and turns off the framework tool tip service for that control.
 * It also records the state in a static list of weak references. The state listens to pointer,
 * focus and visual-tree events and recomputes whether the standard ToolTip.IsOpen flag should be
 * set. CloseAll walks the weak list, suspends each reachable state and prunes collected entries.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Styling;
using Avalonia.VisualTree;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpToolTip : AvaloniaObject
{
    /// <summary>
    /// Guards States, because EnsureInteractionState and CloseAll may be called from different
    /// threads.
    /// </summary>
    private static readonly object StatesGate = new();
    /// <summary>
    /// Weak references keep this registry from holding states alive; entries whose state was
    /// collected are removed lazily by CloseAll.
    /// </summary>
    private static readonly List<WeakReference<ToolTipInteractionState>> States = [];

    /// <summary>
    /// Private per-control slot holding at most one interaction state; EnsureInteractionState reads
    /// it so a control is never given or registered a second state.
    /// </summary>
    private static readonly AttachedProperty<ToolTipInteractionState?> InteractionStateProperty =
        AvaloniaProperty.RegisterAttached<PpToolTip, Control, ToolTipInteractionState?>(
            "InteractionState",
            null);

    /// <summary>
    /// A null or whitespace-only string clears the tip, and a ToolTip instance is used as given.
    /// Any other value is wrapped in a ToolTip with the default Pp tooltip theme.
    /// </summary>
    public static readonly AttachedProperty<object?> TipProperty =
        AvaloniaProperty.RegisterAttached<PpToolTip, Control, object?>(
            "Tip");

    /// <summary>
    /// Defaults to true, so focus from any source opens the tip; when false, only Tab or
    /// directional navigation does (see OnGotFocus).
    /// </summary>
    public static readonly AttachedProperty<bool> OpenOnProgrammaticFocusProperty =
        AvaloniaProperty.RegisterAttached<PpToolTip, Control, bool>(
            "OpenOnProgrammaticFocus",
            true);

    static PpToolTip()
    {
        // Every Tip change, including the first one, goes through OnTipChanged, which is where the
        // interaction state gets created.
        TipProperty.Changed.AddClassHandler<Control>(OnTipChanged);
    }

    private PpToolTip() { }

    public static void SetTip(Control control, object? value)
    {
        control.SetValue(TipProperty, value);
    }

    public static object? GetTip(Control control)
    {
        return control.GetValue(TipProperty);
    }

    public static void SetOpenOnProgrammaticFocus(Control control, bool value)
    {
        control.SetValue(OpenOnProgrammaticFocusProperty, value);
    }

    public static bool GetOpenOnProgrammaticFocus(Control control)
    {
        return control.GetValue(OpenOnProgrammaticFocusProperty);
    }

    /// <summary>
    /// Update calls this just before opening, so a reused ToolTip instance is freed from the
    /// presenter that held it last time. The Child equality check leaves alone a presenter that now
    /// hosts something else.
    /// </summary>
    internal static void DetachClosedPresenter(ToolTip toolTip)
    {
        // Release the presenter that still hosts this tool tip.
        if (toolTip.GetVisualParent() is ContentPresenter presenter && presenter.Child == toolTip)
        {
            presenter.Content = null;
            // Applies the null Content at once, so the presenter's Child no longer refers to the
            // tool tip before it is placed in a new popup.
            presenter.UpdateChild();
        }
    }

    public static void CloseAll()
    {
        lock (StatesGate)
        {
            // Iterates backward so RemoveAt on a collected entry does not shift indices that are
            // still to be visited.
            for (var i = States.Count - 1; i >= 0; i--)
            {
                if (States[i].TryGetTarget(out var state))
                {
                    // Suspend only controls that are accessible from this thread.
                    if (state.CanAccess)
                        state.Suspend();
                }
                else
                {
                    States.RemoveAt(i);
                }
            }
        }
    }

    private static void OnTipChanged(Control control, AvaloniaPropertyChangedEventArgs args)
    {
        // The state is created before the value is inspected, so even clearing Tip on a control
        // that never had one registers a state and disables the framework service.
        var state = EnsureInteractionState(control);
        var value = args.GetNewValue<object?>();

        // Example: null, "" and "   " all clear the tip; "Save" becomes a themed ToolTip.
        if (value is null || value is string text && string.IsNullOrWhiteSpace(text))
        {
            state.SetContent(null);
            return;
        }

        if (value is not ToolTip toolTip)
        {
            // Resource throws if the theme key is missing, so the Tip assignment fails instead of
            // showing an unstyled tip.
            toolTip = new ToolTip { Content = value, Theme = Resource<ControlTheme>("Pp.Theme.Tooltip.Default") };
        }

        state.SetContent(toolTip);
    }

    private static ToolTipInteractionState EnsureInteractionState(Control control)
    {
        var state = control.GetValue(InteractionStateProperty);
        if (state != null)
            return state;

        state = new ToolTipInteractionState(control);
        control.SetValue(InteractionStateProperty, state);

        // Disables Avalonia's built-in delay handling for this control, so only this state's
        // Update changes IsOpen.
        ToolTip.SetServiceEnabled(control, false);

        lock (StatesGate)
        {
            States.Add(new WeakReference<ToolTipInteractionState>(state));
        }

        return state;
    }

    /// <summary>
    /// Looks up an application-level resource under the default theme variant. It throws
    /// InvalidOperationException when there is no Application, or when the key is missing or holds
    /// another type.
    /// </summary>
    private static T Resource<T>(string key)
    {
        var app = Application.Current ?? throw new InvalidOperationException("Avalonia 应用尚未初始化。");
        return app.TryGetResource(key, ThemeVariant.Default, out var value) && value is T typed
            ? typed
            : throw new InvalidOperationException($"无法解析 Pp 资源：{key}");
    }

    /// <summary>
    /// Opens only the ToolTip whose own control currently receives
    /// pointer or keyboard interaction; losing either interaction closes
    /// that tooltip synchronously.
    /// </summary>
    private sealed class ToolTipInteractionState
    {
        private readonly Control _control;
        private bool _isAttached;
        private bool _isPointerInside;
        private bool _isKeyboardFocusInside;
        /// <summary>
        /// Set by Suspend (CloseAll or detach) and cleared by SetContent or by Resume on
        /// reattachment; while it is set, Tip is unset on the control and Update keeps the tip
        /// closed.
        /// </summary>
        private bool _isSuspended;
        private ToolTip? _toolTip;

        /// <summary>
        /// The event subscriptions tie the state's lifetime to the control's, which is why States
        /// can hold it only weakly.
        /// </summary>
        public ToolTipInteractionState(Control control)
        {
            _control = control;
            _isAttached = control.IsAttachedToVisualTree();

            control.PointerEntered += OnPointerEntered;
            control.PointerExited += OnPointerExited;
            control.GotFocus += OnGotFocus;
            control.LostFocus += OnLostFocus;
            control.AttachedToVisualTree += OnAttachedToVisualTree;
            control.DetachedFromVisualTree += OnDetachedFromVisualTree;
        }

        /// <summary>
        /// Closes, unsets the old tip, stores the new one and clears suspension, then reassigns and
        /// recomputes, so a suspended control shows its tip again once its content changes.
        /// </summary>
        public void SetContent(ToolTip? toolTip)
        {
            Close();
            Avalonia.Controls.ToolTip.SetTip(_control, null);
            _toolTip = toolTip;
            _isSuspended = false;
            if (_toolTip is not null)
                Avalonia.Controls.ToolTip.SetTip(_control, _toolTip);
            Update();
        }

        public void Update()
        {
            // Example: tip present, not suspended, attached, pointer inside and a top level found
            // gives true; a pointer exit with no keyboard focus gives false, and the tip closes
            // synchronously within that event.
            var shouldOpen =
                _toolTip is not null
                && !_isSuspended
                && _isAttached
                && (_isPointerInside || _isKeyboardFocusInside)
                && _control.IsAttachedToVisualTree()
                && TopLevel.GetTopLevel(_control) is not null;

            // IsOpen is written only when it differs, so repeated events neither reopen nor
            // re-close the tip.
            if (Avalonia.Controls.ToolTip.GetIsOpen(_control) != shouldOpen)
            {
                if (shouldOpen && _toolTip is not null)
                    DetachClosedPresenter(_toolTip);
                Avalonia.Controls.ToolTip.SetIsOpen(_control, shouldOpen);
            }
        }

        public bool CanAccess => _control.CheckAccess();

        public void Close()
        {
            if (Avalonia.Controls.ToolTip.GetIsOpen(_control))
                Avalonia.Controls.ToolTip.SetIsOpen(_control, false);
        }

        public void Suspend()
        {
            _isSuspended = true;
            Close();
            // Unsetting Tip as well as closing keeps the framework from showing the tip until
            // Resume restores it.
            Avalonia.Controls.ToolTip.SetTip(_control, null);
        }

        private void Resume()
        {
            _isSuspended = false;
            // Restores the stored tip only while Tip is still unset, so a value assigned in the
            // meantime is not overwritten.
            if (_toolTip is not null && Avalonia.Controls.ToolTip.GetTip(_control) is null)
                Avalonia.Controls.ToolTip.SetTip(_control, _toolTip);
        }

        private void OnPointerEntered(object? sender, PointerEventArgs e)
        {
            _isPointerInside = true;
            Update();
        }

        private void OnPointerExited(object? sender, PointerEventArgs e)
        {
            _isPointerInside = false;
            Update();
        }

        private void OnGotFocus(object? sender, FocusChangedEventArgs e)
        {
            // Example: with OpenOnProgrammaticFocus false, focus from a click or from code leaves
            // the keyboard flag unchanged and shows no tip.
            if (!GetOpenOnProgrammaticFocus(_control)
                && e.NavigationMethod is not (NavigationMethod.Tab or NavigationMethod.Directional))
            {
                return;
            }

            _isKeyboardFocusInside = true;
            Update();
        }

        private void OnLostFocus(object? sender, FocusChangedEventArgs e)
        {
            _isKeyboardFocusInside = false;
            Update();
        }

        private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            _isAttached = true;
            Resume();
            Update();
        }

        private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Clearing both interaction flags means a stale hover or focus cannot reopen the tip
            // after reattachment; Suspend closes it and unsets Tip until OnAttachedToVisualTree
            // resumes.
            _isAttached = false;
            _isPointerInside = false;
            _isKeyboardFocusInside = false;
            Suspend();
        }
    }
}
