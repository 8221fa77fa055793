/*
 * Defines Avalonia controls whose behaviour comes from overrides and tunnelled handlers. PpCard
 * uses its Kind to set pseudo-classes and focusability, and to decide whether a left click, Enter,
 * Space or an automation Invoke activates it. PpSelectionList catches right-button presses and
 * releases, context requests and Apps or Shift+F10 before its items see them. It turns each into
 * an ItemContextRequested event for the item under the pointer, and it can move focus back to the
 * selection after ItemsSource is replaced. PpContextMenu caps its height to the host window and
 * closes on Escape through a handler it adds to the host top level while open. PpSegmentedControl
 * and PpEqualSegmentsPanel split their width evenly among their items.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System;
using System.Linq;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpCard : ContentControl
{
    public static readonly StyledProperty<PpCardKind> KindProperty =
        AvaloniaProperty.Register<PpCard, PpCardKind>(nameof(Kind));

    public static readonly StyledProperty<bool> IsSelectedProperty =
        AvaloniaProperty.Register<PpCard, bool>(nameof(IsSelected));

    public static readonly RoutedEvent<Avalonia.Interactivity.RoutedEventArgs> ClickEvent =
        RoutedEvent.Register<PpCard, Avalonia.Interactivity.RoutedEventArgs>(
            nameof(Click),
            Avalonia.Interactivity.RoutingStrategies.Bubble);

    public event EventHandler<Avalonia.Interactivity.RoutedEventArgs>? Click
    {
        add => AddHandler(ClickEvent, value);
        remove => RemoveHandler(ClickEvent, value);
    }

    /// <summary>
    /// Class handlers keep the pseudo-classes in step with every later change to Kind or
    /// IsSelected; the constructor's own call covers the default values, which raise no change.
    /// </summary>
    static PpCard()
    {
        KindProperty.Changed.AddClassHandler<PpCard>((card, _) => card.UpdatePseudoClasses());
        IsSelectedProperty.Changed.AddClassHandler<PpCard>((card, _) => card.UpdatePseudoClasses());
    }

    public PpCard()
    {
        Focusable = true;
        // Marks the card as a control element so automation clients list it even though it is only
        // a ContentControl.
        AutomationProperties.SetIsControlElementOverride(this, true);
        UpdatePseudoClasses();
    }

    public PpCardKind Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public bool IsSelected
    {
        get => GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        // InitialPressMouseButton is the button that began the press, so only the release of a
        // left press activates the card; Static cards let the event pass untouched.
        if (Kind != PpCardKind.Static && e.InitialPressMouseButton == MouseButton.Left)
        {
            // Focus is taken before Activate so Click handlers already see the card focused.
            Focus();
            Activate();
            e.Handled = true;
        }
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);

        if (Kind != PpCardKind.Static && e.Key is Avalonia.Input.Key.Enter or Avalonia.Input.Key.Space)
        {
            Activate();
            e.Handled = true;
        }
    }

    private void Activate()
    {
        // Checked again here because the automation peer calls Activate directly, without going
        // through the pointer or key guards.
        if (!IsEffectivelyEnabled || Kind == PpCardKind.Static)
        {
            return;
        }

        if (Kind == PpCardKind.Selectable)
        {
            // The toggle happens before Click is raised, so handlers read the new IsSelected
            // value; Functional and Navigational cards only raise Click.
            IsSelected = !IsSelected;
        }

        RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(ClickEvent));
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new CardAutomationPeer(this);

    private void UpdatePseudoClasses()
    {
        PseudoClasses.Set(":static", Kind == PpCardKind.Static);
        PseudoClasses.Set(":functional", Kind == PpCardKind.Functional);
        PseudoClasses.Set(":navigational", Kind == PpCardKind.Navigational);
        PseudoClasses.Set(":selectable", Kind == PpCardKind.Selectable);
        PseudoClasses.Set(":selected", IsSelected);
        // Runs after the constructor sets Focusable to true, so a Static card ends up not
        // focusable.
        Focusable = Kind != PpCardKind.Static;
    }

    /// <summary>
    /// The peer exposes Invoke, so screen readers and UI automation can activate the card the same
    /// way a click does.
    /// </summary>
    private sealed class CardAutomationPeer(PpCard owner)
        : ControlAutomationPeer(owner), IInvokeProvider
    {
        public void Invoke()
        {
            EnsureEnabled();
            owner.Activate();
        }

        /// <summary>
        /// Static cards appear as a Group and every other kind appears as a Button.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() =>
            owner.Kind == PpCardKind.Static ? AutomationControlType.Group : AutomationControlType.Button;
    }
}

public sealed class PpSelectionList : ListBox
{
    /// <summary>
    /// Holds the source of the last right-button press, so the release can report the element that
    /// was pressed even if the pointer has moved.
    /// </summary>
    private object? _pendingContextSource;

    public PpSelectionList()
    {
        // Tunnel routing with handledEventsToo lets the list see these events before its items do,
        // and still see them after an item has marked them handled.
        AddHandler(
            Avalonia.Input.InputElement.PointerPressedEvent,
            OnPointerPressed,
            Avalonia.Interactivity.RoutingStrategies.Tunnel,
            handledEventsToo: true);
        AddHandler(
            Avalonia.Input.InputElement.PointerReleasedEvent,
            OnPointerReleased,
            Avalonia.Interactivity.RoutingStrategies.Tunnel,
            handledEventsToo: true);
        AddHandler(
            Avalonia.Input.InputElement.ContextRequestedEvent,
            OnContextRequested,
            Avalonia.Interactivity.RoutingStrategies.Tunnel,
            handledEventsToo: true);
    }

    /// <summary>
    /// 在替换列表内容之前保存真实焦点模态，并在新布局完成后恢复。
    /// 纯 UI 刷新使用该开关，普通业务列表切换仍使用标准焦点行为。
    /// </summary>
    public bool RestoresFocusOnItemsReplaced { get; set; }

    public event EventHandler<PpSelectionListItemContextRequestedEventArgs>? ItemContextRequested;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // Read before base.OnPropertyChanged, because replacing ItemsSource drops the focused
        // container and, with it, the keyboard focus.
        var restoreFocus = RestoresFocusOnItemsReplaced &&
            change.Property == ItemsSourceProperty &&
            IsKeyboardFocusWithin;
        // Records whether the focused control showed a keyboard focus visual, so the restored
        // focus can look the same.
        var focusVisible = restoreFocus &&
            (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control)
            ?.Classes.Contains(":focus-visible") == true;

        base.OnPropertyChanged(change);
        if (restoreFocus)
        {
            // Posted at Loaded priority so the new containers are built before focus is restored.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => RestoreSelectedFocus(focusVisible),
                Avalonia.Threading.DispatcherPriority.Loaded);
        }
    }

    private void RestoreSelectedFocus(bool visible)
    {
        // Nothing is done if focus came back on its own, if nothing is selected, or if the list
        // has left the visual tree.
        if (IsKeyboardFocusWithin ||
            SelectedItem is not { } selectedItem ||
            !this.IsAttachedToVisualTree())
        {
            return;
        }

        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        // If focus has fallen back to the TopLevel it counts as unowned and may be taken; any
        // other focused element is left alone.
        if (focused is not null and not TopLevel)
        {
            // A newly focused sibling wins; restoration never steals ownership later.
            return;
        }

        // The selected item is scrolled into view and laid out so that ContainerFromItem returns a
        // realised container; Directional focus shows the focus visual and Pointer focus does not.
        ScrollIntoView(selectedItem);
        UpdateLayout();
        (ContainerFromItem(selectedItem) as Control)?.Focus(
            visible ? NavigationMethod.Directional : NavigationMethod.Pointer);
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        // Apps and Shift+F10 are the keyboard ways to ask for a context menu; when no item or
        // subscriber is found, the key goes on to the normal ListBox handling.
        if (e.Key == Avalonia.Input.Key.Apps ||
            (e.Key == Avalonia.Input.Key.F10 &&
             e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift)))
        {
            if (RaiseItemContextRequested(e.Source, isKeyboardInvocation: true))
            {
                e.Handled = true;
                return;
            }
        }

        base.OnKeyDown(e);
    }

    private void OnContextRequested(object? sender, Avalonia.Input.ContextRequestedEventArgs eventArgs)
    {
        if (RaiseItemContextRequested(eventArgs.Source))
        {
            eventArgs.Handled = true;
        }
    }

    private void OnPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs eventArgs)
    {
        if (eventArgs.GetCurrentPoint(this).Properties.PointerUpdateKind ==
            Avalonia.Input.PointerUpdateKind.RightButtonPressed)
        {
            // Only a right press is recorded; the release handler reads this and then clears it.
            _pendingContextSource = eventArgs.Source;
        }
    }

    private void OnPointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs eventArgs)
    {
        // A release is reported when it is a right release or when a right press was recorded; the
        // field is cleared on every release so an old source never carries over to the next
        // gesture.
        var releasedSecondary =
            eventArgs.GetCurrentPoint(this).Properties.PointerUpdateKind ==
            Avalonia.Input.PointerUpdateKind.RightButtonReleased;
        var pressedSecondary = _pendingContextSource is not null;
        var source = _pendingContextSource ?? eventArgs.Source;
        _pendingContextSource = null;

        if ((releasedSecondary || pressedSecondary) && RaiseItemContextRequested(source))
        {
            eventArgs.Handled = true;
        }
    }

    private bool RaiseItemContextRequested(
        object? source,
        bool isKeyboardInvocation = false)
    {
        // Walks from the source up its visual ancestors to the nearest ListBoxItem. The item is
        // that container's Content, then its DataContext, and otherwise SelectedItem, as when the
        // list itself holds focus.
        var eventSource = source as Avalonia.Visual;
        var listBoxItem = source is Avalonia.Visual
            ? eventSource?.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault()
            : null;
        var item = listBoxItem?.Content ??
            listBoxItem?.DataContext ??
            SelectedItem;

        // Returning false leaves the input event unhandled so default processing goes on.
        if (item is null || ItemContextRequested is null)
        {
            return false;
        }

        // The anchor falls back to the list itself when no item container was hit.
        var anchor = listBoxItem ?? (Avalonia.Controls.Control)this;
        ItemContextRequested(this, new PpSelectionListItemContextRequestedEventArgs(
            item,
            anchor,
            isKeyboardInvocation)
        {
            Source = source
        });
        return true;
    }
}

public sealed class PpSelectionListItemContextRequestedEventArgs(
    object item,
    Avalonia.Controls.Control anchor,
    bool isKeyboardInvocation = false) : EventArgs
{
    /// <summary>
    /// Holds the raw input source the list resolved the item from, given through the initializer.
    /// </summary>
    public new object? Source { get; init; }
    public object Item { get; } = item;
    public Avalonia.Controls.Control Anchor { get; } = anchor;
    public bool IsKeyboardInvocation { get; } = isKeyboardInvocation;
}

public sealed class PpContextMenu : ContextMenu
{
    /// <summary>
    /// The default inset of 32 is taken off the host's client height when the menu's MaxHeight is
    /// worked out.
    /// </summary>
    public static readonly StyledProperty<double> MaxHeightInsetProperty =
        AvaloniaProperty.Register<PpContextMenu, double>(nameof(MaxHeightInset), 32);

    private Avalonia.Controls.TopLevel? _escapeHost;

    /// <summary>
    /// Registered once for every Popup, but it only acts on Windows and only when the popup's new
    /// child is a PpContextMenu.
    /// </summary>
    static PpContextMenu()
    {
        // 原生 Win32 popup 会绕开 Avalonia 的视口钳制与叠层；这里只影响 Pp 右键菜单。
        Avalonia.Controls.Primitives.Popup.ChildProperty.Changed.AddClassHandler<
            Avalonia.Controls.Primitives.Popup>(
            (popup, change) =>
            {
                if (OperatingSystem.IsWindows() &&
                    change.GetNewValue<Avalonia.Controls.Control?>() is PpContextMenu)
                {
                    popup.SetCurrentValue(
                        Avalonia.Controls.Primitives.Popup.ShouldUseOverlayLayerProperty,
                        true);
                }
            });
    }

    public PpContextMenu()
    {
        // Opening adds the Escape handler to the host and closing removes it, so the host holds
        // the handler only while the menu is open.
        Opened += OnMenuOpened;
        Closed += (_, _) => DetachEscapeHost();
    }

    private void OnMenuOpened(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        // Detaching first makes sure a reopen never adds a second handler or keeps an old host.
        DetachEscapeHost();
        _escapeHost = ResolveHostTopLevel();
        // Tunnel routing on the host lets Escape reach the menu before the focused element, and
        // handledEventsToo false leaves alone any Escape that something else has already handled.
        _escapeHost?.AddHandler(
            Avalonia.Input.InputElement.KeyDownEvent,
            OnHostKeyDown,
            Avalonia.Interactivity.RoutingStrategies.Tunnel,
            handledEventsToo: false);

        // PopupRoot 不继承窗口跟随 gutter；这里用真实工作区高度约束右键菜单。
        UpdateViewportMaxHeight();
        if (TopLevel.GetTopLevel(this) is Avalonia.Controls.Primitives.PopupRoot popupRoot)
        {
            // Win32 的 WS_EX_LAYERED 子窗与 DWM 窗口阴影叠成双层阴影；
            // 这里专门关闭菜单 popup 的 DWM 阴影，保留 Popup zIndex 作为叠层策略。
            popupRoot.TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
            popupRoot.Background = Avalonia.Media.Brushes.Transparent;
        }
    }

    private void OnHostKeyDown(object? sender, Avalonia.Input.KeyEventArgs args)
    {
        // The menu is only closed by an Escape that is still unhandled and arrives while the menu
        // is open.
        if (!IsOpen ||
            args.Key != Avalonia.Input.Key.Escape ||
            args.Handled)
        {
            return;
        }

        args.Handled = true;
        Close();
    }

    private void DetachEscapeHost()
    {
        _escapeHost?.RemoveHandler(
            Avalonia.Input.InputElement.KeyDownEvent,
            OnHostKeyDown);
        _escapeHost = null;
    }

    public double MaxHeightInset
    {
        get => GetValue(MaxHeightInsetProperty);
        set => SetValue(MaxHeightInsetProperty, value);
    }

    private Avalonia.Controls.TopLevel? ResolveHostTopLevel()
    {
        // The anchor is the menu's PlacementTarget, then the PlacementTarget of its parent Popup,
        // then the menu itself.
        var anchor = (Avalonia.Controls.Control?)PlacementTarget
            ?? (Parent as Avalonia.Controls.Primitives.Popup)?.PlacementTarget
            ?? this;
        return TopLevel.GetTopLevel(anchor);
    }

    private void UpdateViewportMaxHeight()
    {
        var host = ResolveHostTopLevel();
        if (host is null)
        {
            return;
        }

        // Both the inset and the result are clamped at zero; a client height of 800 with the
        // default inset gives a MaxHeight of 768.
        MaxHeight = Math.Max(0, host.ClientSize.Height - Math.Max(0, MaxHeightInset));
    }
}

public sealed class PpContextMenuSeparator : Separator;

public sealed class PpSegmentedControl : ListBox
{
    /// <summary>
    /// Holds the width of one segment, recomputed on each arrange and published through
    /// SegmentWidthProperty for styles to bind to.
    /// </summary>
    private double _segmentWidth;

    public PpSegmentedControl()
    {
        SelectionMode = SelectionMode.Single;
        Focusable = true;
    }

    public static readonly DirectProperty<PpSegmentedControl, double> SegmentWidthProperty =
        AvaloniaProperty.RegisterDirect<PpSegmentedControl, double>(
            nameof(SegmentWidth),
            control => control.SegmentWidth);

    public double SegmentWidth
    {
        get => _segmentWidth;
        private set => SetAndRaise(SegmentWidthProperty, ref _segmentWidth, value);
    }

    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
    {
        var count = ItemsView.Count;
        // Item counts outside 1 to 5, including an empty list, throw at arrange time.
        if (count is < 1 or > 5)
        {
            throw new InvalidOperationException("PpSegmentedControl 只接受 1 到 5 个选项。");
        }

        // The width inside the padding is split evenly: 300 wide with 10 padding on each side and
        // 3 items gives 93.33 per segment.
        SegmentWidth = Math.Max(
            0,
            (finalSize.Width - Padding.Left - Padding.Right) / count);
        return base.ArrangeOverride(finalSize);
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key is Avalonia.Input.Key.Left or Avalonia.Input.Key.Right or Avalonia.Input.Key.Up or Avalonia.Input.Key.Down)
        {
            var count = ItemsView.Count;
            if (count > 0)
            {
                // When nothing is selected (-1) the count starts from 0, so Right selects the
                // second item.
                var current = Math.Max(0, SelectedIndex);
                var delta = e.Key is Avalonia.Input.Key.Left or Avalonia.Input.Key.Up ? -1 : 1;
                // Adding count before the modulo makes the index wrap: with 4 items, Left from 0
                // gives (0 - 1 + 4) % 4 = 3.
                SelectedIndex = (current + delta + count) % count;
                e.Handled = true;
                return;
            }
        }

        base.OnKeyDown(e);
    }
}

public sealed class PpEqualSegmentsPanel : Panel
{
    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        var count = Children.Count;
        if (count == 0)
        {
            return default;
        }

        // With unbounded width each child is measured unconstrained. The panel then asks for the
        // widest child times the count, so every equal cell fits the widest one; three children
        // with the widest at 80 ask for 240.
        var cellWidth = double.IsInfinity(availableSize.Width)
            ? double.PositiveInfinity
            : Math.Max(0, availableSize.Width / count);
        var width = 0d;
        var height = 0d;
        foreach (var child in Children)
        {
            child.Measure(new Avalonia.Size(cellWidth, availableSize.Height));
            width = Math.Max(width, child.DesiredSize.Width);
            height = Math.Max(height, child.DesiredSize.Height);
        }

        // With a bounded width the panel takes all of it, whatever the children desire.
        return new Avalonia.Size(
            double.IsInfinity(availableSize.Width) ? width * count : availableSize.Width,
            height);
    }

    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
    {
        var count = Children.Count;
        if (count == 0)
        {
            return finalSize;
        }

        // The final width is split into equal cells: 300 across 3 children puts cells of 100 at x
        // = 0, 100 and 200, each at full height.
        var cellWidth = finalSize.Width / count;
        for (var i = 0; i < count; i++)
        {
            Children[i].Arrange(new Avalonia.Rect(i * cellWidth, 0, cellWidth, finalSize.Height));
        }

        return finalSize;
    }
}
