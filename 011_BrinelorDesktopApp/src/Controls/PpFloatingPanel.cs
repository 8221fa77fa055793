/*
 * Positions and shows a temporary panel next to an anchor rectangle inside a viewport. A host sets
 * the anchor, viewport and size inputs. Any change to them recomputes the panel's left, top and
 * height cap through CalculatePlacement, and the results are published as read-only properties for
 * the template to bind. Setting IsOpen toggles visibility, and on opening the control re-places
 * the panel and then moves focus into it. Escape or RequestClose clears IsOpen, raises
 * CloseRequested and hands focus to FocusReturnTarget.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// App-wide temporary panel surface with one anchor-derived placement rule.
/// </summary>
public sealed class PpFloatingPanel : TemplatedControl
{
    /// <summary>
    /// The default binding mode is one-way, so closing from inside the control does not push false
    /// back to a bound source; hosts learn of the close through CloseRequested instead.
    /// </summary>
    public static readonly StyledProperty<bool> IsOpenProperty = AvaloniaProperty.Register<PpFloatingPanel, bool>(nameof(IsOpen), false, false, Avalonia.Data.BindingMode.OneWay);
    public static readonly StyledProperty<object?> HeaderContentProperty = AvaloniaProperty.Register<PpFloatingPanel, object?>(nameof(HeaderContent), null, false, Avalonia.Data.BindingMode.OneWay);
    public static readonly StyledProperty<object?> PanelContentProperty = AvaloniaProperty.Register<PpFloatingPanel, object?>(nameof(PanelContent), null, false, Avalonia.Data.BindingMode.OneWay);
    public static readonly StyledProperty<object?> FooterContentProperty = AvaloniaProperty.Register<PpFloatingPanel, object?>(nameof(FooterContent), null, false, Avalonia.Data.BindingMode.OneWay);
    public static readonly StyledProperty<Control?> FocusReturnTargetProperty = AvaloniaProperty.Register<PpFloatingPanel, Control?>(nameof(FocusReturnTarget), null, false, Avalonia.Data.BindingMode.OneWay);
    /// <summary>
    /// Anchor and viewport geometry all start at 0, and each change triggers UpdatePlacement
    /// through the class handlers in the static constructor.
    /// </summary>
    public static readonly StyledProperty<double> AnchorXProperty = AvaloniaProperty.Register<PpFloatingPanel, double>(nameof(AnchorX), 0);
    public static readonly StyledProperty<double> AnchorYProperty = AvaloniaProperty.Register<PpFloatingPanel, double>(nameof(AnchorY), 0);
    public static readonly StyledProperty<double> AnchorWidthProperty = AvaloniaProperty.Register<PpFloatingPanel, double>(nameof(AnchorWidth), 0);
    public static readonly StyledProperty<double> AnchorHeightProperty = AvaloniaProperty.Register<PpFloatingPanel, double>(nameof(AnchorHeight), 0);
    public static readonly StyledProperty<double> ViewportWidthProperty = AvaloniaProperty.Register<PpFloatingPanel, double>(nameof(ViewportWidth), 0);
    public static readonly StyledProperty<double> ViewportHeightProperty = AvaloniaProperty.Register<PpFloatingPanel, double>(nameof(ViewportHeight), 0);
    /// <summary>
    /// Default sizing is a 236-wide panel, an 8 gap from the anchor, a 520 height cap and a 32
    /// inset subtracted from the viewport height.
    /// </summary>
    public static readonly StyledProperty<double> PanelWidthProperty = AvaloniaProperty.Register<PpFloatingPanel, double>(nameof(PanelWidth), 236);
    public static readonly StyledProperty<double> AnchorGapProperty = AvaloniaProperty.Register<PpFloatingPanel, double>(nameof(AnchorGap), 8);
    public static readonly StyledProperty<double> PanelMaxHeightProperty = AvaloniaProperty.Register<PpFloatingPanel, double>(nameof(PanelMaxHeight), 520);
    public static readonly StyledProperty<double> MaxHeightInsetProperty = AvaloniaProperty.Register<PpFloatingPanel, double>(nameof(MaxHeightInset), 32);
    /// <summary>
    /// The outputs are read-only direct properties, written only by UpdatePlacement through
    /// SetAndRaise so template bindings see each change.
    /// </summary>
    public static readonly DirectProperty<PpFloatingPanel, double> PanelLeftProperty =
        AvaloniaProperty.RegisterDirect<PpFloatingPanel, double>(nameof(PanelLeft), panel => panel.PanelLeft);
    public static readonly DirectProperty<PpFloatingPanel, double> PanelTopProperty =
        AvaloniaProperty.RegisterDirect<PpFloatingPanel, double>(nameof(PanelTop), panel => panel.PanelTop);
    public static readonly DirectProperty<PpFloatingPanel, double> EffectiveMaxHeightProperty =
        AvaloniaProperty.RegisterDirect<PpFloatingPanel, double>(nameof(EffectiveMaxHeight), panel => panel.EffectiveMaxHeight);

    /// <summary>
    /// These backing fields stay at 0 until the first UpdatePlacement call that sees a finite
    /// viewport.
    /// </summary>
    private double _panelLeft;
    private double _panelTop;
    private double _effectiveMaxHeight;

    static PpFloatingPanel()
    {
        // The handlers are registered once for the whole class. Content and FocusReturnTarget
        // changes do not re-place the panel; only the geometry properties below do.
        IsOpenProperty.Changed.AddClassHandler<PpFloatingPanel>((panel, change) => panel.OnOpenChanged(change.GetNewValue<bool>()));
        AnchorXProperty.Changed.AddClassHandler<PpFloatingPanel>((panel, _) => panel.UpdatePlacement());
        AnchorYProperty.Changed.AddClassHandler<PpFloatingPanel>((panel, _) => panel.UpdatePlacement());
        AnchorWidthProperty.Changed.AddClassHandler<PpFloatingPanel>((panel, _) => panel.UpdatePlacement());
        AnchorHeightProperty.Changed.AddClassHandler<PpFloatingPanel>((panel, _) => panel.UpdatePlacement());
        ViewportWidthProperty.Changed.AddClassHandler<PpFloatingPanel>((panel, _) => panel.UpdatePlacement());
        ViewportHeightProperty.Changed.AddClassHandler<PpFloatingPanel>((panel, _) => panel.UpdatePlacement());
        PanelWidthProperty.Changed.AddClassHandler<PpFloatingPanel>((panel, _) => panel.UpdatePlacement());
        AnchorGapProperty.Changed.AddClassHandler<PpFloatingPanel>((panel, _) => panel.UpdatePlacement());
        PanelMaxHeightProperty.Changed.AddClassHandler<PpFloatingPanel>((panel, _) => panel.UpdatePlacement());
        MaxHeightInsetProperty.Changed.AddClassHandler<PpFloatingPanel>((panel, _) => panel.UpdatePlacement());
    }

    public PpFloatingPanel()
    {
        // IsOpen starts false, so no change handler runs at construction; the control must be
        // hidden here to match that state.
        IsVisible = false;
    }

    public event EventHandler? CloseRequested;

    public bool IsOpen
    {
        get => GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public object? HeaderContent
    {
        get => GetValue(HeaderContentProperty);
        set => SetValue(HeaderContentProperty, value);
    }

    public object? PanelContent
    {
        get => GetValue(PanelContentProperty);
        set => SetValue(PanelContentProperty, value);
    }

    public object? FooterContent
    {
        get => GetValue(FooterContentProperty);
        set => SetValue(FooterContentProperty, value);
    }

    public Control? FocusReturnTarget
    {
        get => GetValue(FocusReturnTargetProperty);
        set => SetValue(FocusReturnTargetProperty, value);
    }

    public double AnchorX
    {
        get => GetValue(AnchorXProperty);
        set => SetValue(AnchorXProperty, value);
    }

    public double AnchorY
    {
        get => GetValue(AnchorYProperty);
        set => SetValue(AnchorYProperty, value);
    }

    public double AnchorWidth
    {
        get => GetValue(AnchorWidthProperty);
        set => SetValue(AnchorWidthProperty, value);
    }

    public double AnchorHeight
    {
        get => GetValue(AnchorHeightProperty);
        set => SetValue(AnchorHeightProperty, value);
    }

    public double ViewportWidth
    {
        get => GetValue(ViewportWidthProperty);
        set => SetValue(ViewportWidthProperty, value);
    }

    public double ViewportHeight
    {
        get => GetValue(ViewportHeightProperty);
        set => SetValue(ViewportHeightProperty, value);
    }

    public double PanelWidth
    {
        get => GetValue(PanelWidthProperty);
        set => SetValue(PanelWidthProperty, value);
    }

    public double AnchorGap
    {
        get => GetValue(AnchorGapProperty);
        set => SetValue(AnchorGapProperty, value);
    }

    public double PanelMaxHeight
    {
        get => GetValue(PanelMaxHeightProperty);
        set => SetValue(PanelMaxHeightProperty, value);
    }

    public double MaxHeightInset
    {
        get => GetValue(MaxHeightInsetProperty);
        set => SetValue(MaxHeightInsetProperty, value);
    }

    public double PanelLeft => _panelLeft;

    public double PanelTop => _panelTop;

    public double EffectiveMaxHeight => _effectiveMaxHeight;

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new ControlAutomationPeer(this);
    }

    /// <summary>
    /// The panel goes to the left of the anchor, flips to the right if it would cross the left
    /// edge, then is clamped into the viewport. For an anchor of (300,100,40,40), an 800x600
    /// viewport, width 236, cap 520, gap 8 and inset 32: the height is 520, x is 56, and y is
    /// clamped from 100 down to 80. The result is (56,80,236,520).
    /// </summary>
    public static Rect CalculatePlacement(Rect anchor, Size viewport, double width, double maxHeight, double gap, double heightInset)
    {
        // The height cap is the smaller of maxHeight and the viewport height less the inset, and
        // never below 0.
        var effectiveMaxHeight = Math.Max(0, Math.Min(maxHeight, viewport.Height - heightInset));
        var x = anchor.X - gap - width;
        // For example, an anchor at X 100 gives 100-8-236 = -144, so the panel flips to
        // anchor.Right + gap.
        if (x < 0)
        {
            x = anchor.Right + gap;
        }

        // When the panel is wider than the viewport, the upper bound collapses to 0 and the panel
        // sits at the left edge.
        x = Math.Clamp(x, 0, Math.Max(0, viewport.Width - width));
        // The top aligns with the anchor's top but is pulled up so the full capped height stays
        // inside the viewport.
        var y = Math.Clamp(anchor.Y, 0, Math.Max(0, viewport.Height - effectiveMaxHeight));
        return new Rect(x, y, width, effectiveMaxHeight);
    }

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        base.OnKeyDown(eventArgs);
        // The base handler runs first. Escape is acted on only while open, and marking it handled
        // keeps ancestors from also reacting to it.
        if (eventArgs.Key != Key.Escape || !IsOpen)
        {
            return;
        }

        RequestClose();
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Clearing IsOpen first hides the panel via OnOpenChanged before listeners run. There is no
    /// guard, so calling this while closed still raises CloseRequested and moves focus.
    /// </summary>
    public void RequestClose()
    {
        IsOpen = false;
        CloseRequested?.Invoke(this, EventArgs.Empty);
        FocusReturnTarget?.Focus();
    }

    private void OnOpenChanged(bool isOpen)
    {
        IsVisible = isOpen;
        if (!isOpen)
        {
            return;
        }

        UpdatePlacement();
        // Focus is deferred through the dispatcher so the search runs after the current work, once
        // the panel has been made visible. If no focusable descendant is found, the panel itself
        // takes focus.
        Dispatcher.UIThread.Post(() =>
        {
            // Descendants are searched in visual-tree order. IsVisible checks only each control's
            // own flag.
            var firstFocusable = this.GetVisualDescendants()
                .OfType<Control>()
                .FirstOrDefault(control => control.Focusable && control.IsEffectivelyEnabled && control.IsVisible) ?? this;
            firstFocusable.Focus();
        });
    }

    private void UpdatePlacement()
    {
        // A NaN or infinite viewport leaves the last computed placement untouched; negative sizes
        // are clamped to 0 below instead.
        if (!double.IsFinite(ViewportWidth) || !double.IsFinite(ViewportHeight))
        {
            return;
        }

        // Sizes, gap and inset are clamped to be non-negative, while AnchorX and AnchorY pass
        // through unchanged.
        var placement = CalculatePlacement(
            new Rect(AnchorX, AnchorY, Math.Max(0, AnchorWidth), Math.Max(0, AnchorHeight)),
            new Size(Math.Max(0, ViewportWidth), Math.Max(0, ViewportHeight)),
            Math.Max(0, PanelWidth),
            Math.Max(0, PanelMaxHeight),
            Math.Max(0, AnchorGap),
            Math.Max(0, MaxHeightInset));

        // SetAndRaise raises a change only when the stored value actually differs.
        SetAndRaise(PanelLeftProperty, ref _panelLeft, placement.X);
        SetAndRaise(PanelTopProperty, ref _panelTop, placement.Y);
        SetAndRaise(EffectiveMaxHeightProperty, ref _effectiveMaxHeight, placement.Height);
    }
}
