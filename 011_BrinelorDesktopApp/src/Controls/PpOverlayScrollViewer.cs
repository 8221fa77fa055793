/*
 * Draws a custom vertical thumb over a ScrollViewer taken from the template and keeps it in step
 * with scroll position and layout. Every scroll change sets :active and restarts a one-shot idle
 * timer that clears it after IdleDuration, while ArrangeOverride and scroll changes both call
 * UpdateThumb to size and place the thumb. A left-button drag on the thumb captures the pointer
 * and maps its vertical travel onto the scroll offset. A nested automation peer forwards scroll
 * calls to the inner ScrollViewer's peer and also presents the vertical position as a 0–100 range.
 * If PART_ScrollViewer or PART_OverlayThumb is absent, thumb updates and dragging do nothing.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Brinelor.Desktop.App.Controls;

/// <summary>带原生范围语义的悬浮垂直滚动条。</summary>
public sealed class PpOverlayScrollViewer : ContentControl
{
    /// <summary>
    /// Requested minimum thumb length in pixels; CalculateThumbHeight clamps it to the track
    /// height, so a value larger than the track cannot push the thumb past it.
    /// </summary>
    public static readonly StyledProperty<double> ThumbMinLengthProperty =
        AvaloniaProperty.Register<PpOverlayScrollViewer, double>(nameof(ThumbMinLength), 32);

    /// <summary>
    /// Read each time the idle timer restarts, so a new value applies from the next scroll or drag
    /// end.
    /// </summary>
    public static readonly StyledProperty<TimeSpan> IdleDurationProperty =
        AvaloniaProperty.Register<PpOverlayScrollViewer, TimeSpan>(
            nameof(IdleDuration), TimeSpan.FromSeconds(1));

    protected override AutomationPeer OnCreateAutomationPeer() => new OverlayScrollAutomationPeer(this);

    /// <summary>
    /// Reports itself as both a scroll provider and a range-value provider, so automation clients
    /// can drive scrolling either way.
    /// </summary>
    private sealed class OverlayScrollAutomationPeer(PpOverlayScrollViewer owner)
        : ControlAutomationPeer(owner), IScrollProvider, IRangeValueProvider
    {
        /// <summary>
        /// Looked up again on each access; it stays null until a template has supplied the inner
        /// ScrollViewer, which is why the getters below fall back to fixed values.
        /// </summary>
        private IScrollProvider? ScrollProvider =>
            owner._scrollViewer is { } sv ? CreatePeerForElement(sv)?.GetProvider<IScrollProvider>() : null;

        public bool HorizontallyScrollable => ScrollProvider?.HorizontallyScrollable ?? false;
        public bool VerticallyScrollable => ScrollProvider?.VerticallyScrollable ?? false;
        /// <summary>
        /// -1 is returned while there is no inner viewer; Value clamps it up to 0.
        /// </summary>
        public double HorizontalScrollPercent => ScrollProvider?.HorizontalScrollPercent ?? -1;
        public double VerticalScrollPercent => ScrollProvider?.VerticalScrollPercent ?? -1;
        public double HorizontalViewSize => ScrollProvider?.HorizontalViewSize ?? 100;
        public double VerticalViewSize => ScrollProvider?.VerticalViewSize ?? 100;
        public void Scroll(ScrollAmount horizontalAmount, ScrollAmount verticalAmount) =>
            (ScrollProvider ?? throw new InvalidOperationException("滚动视图尚未加载。"))
                .Scroll(horizontalAmount, verticalAmount);
        public void SetScrollPercent(double horizontalPercent, double verticalPercent) =>
            (ScrollProvider ?? throw new InvalidOperationException("滚动视图尚未加载。"))
                .SetScrollPercent(horizontalPercent, verticalPercent);
        /// <summary>
        /// Read-only when the control is disabled or nothing is vertically scrollable, including
        /// before the template loads.
        /// </summary>
        public bool IsReadOnly => !owner.IsEnabled || !VerticallyScrollable;
        public double Value => Math.Max(0, VerticalScrollPercent);
        public double Minimum => 0;
        public double Maximum => 100;
        /// <summary>
        /// Tracks the view size but never exceeds 5: a view size of 40 gives LargeChange 40 and
        /// SmallChange 5, and a view size of 3 gives both 3.
        /// </summary>
        public double SmallChange => Math.Min(5, LargeChange);
        public double LargeChange => VerticalViewSize;
        /// <summary>
        /// Range is checked before readiness, so a bad value throws ArgumentOutOfRangeException
        /// even when the viewer is read-only.
        /// </summary>
        public void SetValue(double value)
        {
            if (!double.IsFinite(value)
                || value < Minimum
                || value > Maximum)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            if (IsReadOnly)
            {
                throw new InvalidOperationException("滚动视图未就绪、已禁用或没有可滚动内容。");
            }

            // Horizontal is passed as -1, the scroll-provider value for leaving that axis where it
            // is.
            SetScrollPercent(-1, value);
        }
    }

    /// <summary>
    /// One-shot: its Tick handler stops it before clearing :active, and each restart resets the
    /// countdown.
    /// </summary>
    private readonly DispatcherTimer _idleTimer;
    private ScrollViewer? _scrollViewer;
    private Border? _thumb;
    /// <summary>
    /// Non-null only while a drag is in progress; the start Y is measured in this control's
    /// coordinates and pairs with the start offset for absolute mapping.
    /// </summary>
    private IPointer? _dragPointer;
    private double _dragStartY;
    private double _dragStartOffset;

    public PpOverlayScrollViewer()
    {
        AutomationProperties.SetIsControlElementOverride(this, true);
        _idleTimer = new DispatcherTimer();
        _idleTimer.Tick += (_, _) =>
        {
            _idleTimer.Stop();
            PseudoClasses.Set(":active", false);
        };
    }

    public double ThumbMinLength
    {
        get => GetValue(ThumbMinLengthProperty);
        set => SetValue(ThumbMinLengthProperty, value);
    }

    public TimeSpan IdleDuration
    {
        get => GetValue(IdleDurationProperty);
        set => SetValue(IdleDurationProperty, value);
    }

    /// <summary>
    /// 0 until the template provides a ScrollViewer.
    /// </summary>
    public double VerticalOffset => _scrollViewer?.Offset.Y ?? 0;

    /// <summary>
    /// Returns false without scrolling unless the viewer, this control and the target are all
    /// attached under the same top-level and the target's position can be translated. The target's
    /// top relative to the viewport is added to the current offset and clamped: offset 100, target
    /// at 250, extent 1000, viewport 400 gives maximum 600 and top 350, while a target at 700 would
    /// clamp to 600.
    /// </summary>
    public bool ScrollElementToTop(Control target)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (_scrollViewer is not { } scrollViewer
            || !this.IsAttachedToVisualTree()
            || !scrollViewer.IsAttachedToVisualTree()
            || !target.IsAttachedToVisualTree()
            || TopLevel.GetTopLevel(target) is not { } targetTopLevel
            || TopLevel.GetTopLevel(scrollViewer) is not { } viewportTopLevel
            || !ReferenceEquals(targetTopLevel, viewportTopLevel)
            || target.TranslatePoint(new Point(0, 0), scrollViewer) is not { } viewportOffset)
        {
            return false;
        }

        var maximum = Math.Max(0, scrollViewer.Extent.Height - scrollViewer.Viewport.Height);
        var top = Math.Clamp(scrollViewer.Offset.Y + viewportOffset.Y, 0, maximum);
        scrollViewer.Offset = new Vector(scrollViewer.Offset.X, top);
        return true;
    }

    public bool IsThumbDragging => _dragPointer is not null;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        // Unsubscribing from the previous parts before looking up new ones keeps a re-templated
        // control from holding handlers on old elements or subscribing twice.
        DetachTemplateParts();
        base.OnApplyTemplate(e);
        _scrollViewer = e.NameScope.Find<ScrollViewer>("PART_ScrollViewer");
        _thumb = e.NameScope.Find<Border>("PART_OverlayThumb");
        if (_scrollViewer is not null)
        {
            _scrollViewer.ScrollChanged += ScrollViewerOnScrollChanged;
        }

        if (_thumb is not null)
        {
            _thumb.PointerPressed += ThumbOnPointerPressed;
            _thumb.PointerMoved += ThumbOnPointerMoved;
            _thumb.PointerReleased += ThumbOnPointerReleased;
            _thumb.PointerCaptureLost += ThumbOnPointerCaptureLost;
        }

        UpdateThumb();
    }

    // 窗口缩小/内边距变化时 Bounds 已是新值但未触发滚动，需在布局后同步。
    protected override Size ArrangeOverride(Size finalSize)
    {
        var arranged = base.ArrangeOverride(finalSize);
        // The arranged height is passed in rather than Bounds.Height, so the thumb is sized
        // against the height just computed.
        UpdateThumb(arranged.Height);
        return arranged;
    }

    private void ScrollViewerOnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        PseudoClasses.Set(":active", true);
        _idleTimer.Interval = IdleDuration;
        // Stop before Start restarts the countdown, so continuous scrolling keeps :active set
        // until scrolling pauses for IdleDuration.
        _idleTimer.Stop();
        _idleTimer.Start();
        UpdateThumb();
    }

    private void ThumbOnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a drag; any other button, or missing parts, leaves the
        // event unhandled.
        if (_scrollViewer is null || _thumb is null
            || !e.GetCurrentPoint(_thumb).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _dragPointer = e.Pointer;
        _dragStartY = e.GetPosition(this).Y;
        _dragStartOffset = _scrollViewer.Offset.Y;
        // Capture keeps move and release events arriving after the pointer leaves the thumb.
        e.Pointer.Capture(_thumb);
        PseudoClasses.Set(":dragging", true);
        PseudoClasses.Set(":active", true);
        e.Handled = true;
    }

    private void ThumbOnPointerMoved(object? sender, PointerEventArgs e)
    {
        // Moves from any pointer other than the one that started the drag are ignored.
        if (!ReferenceEquals(_dragPointer, e.Pointer) || _scrollViewer is null
            || _thumb is null)
        {
            return;
        }

        // Thumb travel is scaled to scroll range: control height 400 and thumb 100 give track 300;
        // with maximum 600, a 150 px drag adds 300 to the start offset. The minimum of 1 avoids
        // dividing by zero when the thumb fills the control.
        var maximum = Math.Max(0, _scrollViewer.Extent.Height - _scrollViewer.Viewport.Height);
        var track = Math.Max(1, Bounds.Height - _thumb.Bounds.Height);
        var delta = e.GetPosition(this).Y - _dragStartY;
        // Computed from the start offset rather than added step by step, so rounding across many
        // moves does not accumulate.
        var offset = Math.Clamp(_dragStartOffset + delta / track * maximum, 0, maximum);
        _scrollViewer.Offset = new Vector(_scrollViewer.Offset.X, offset);
        e.Handled = true;
    }

    private void ThumbOnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!ReferenceEquals(_dragPointer, e.Pointer))
        {
            return;
        }

        e.Pointer.Capture(null);
        // EndDrag only clears state and restarts the timer, so reaching it again through capture
        // loss does no harm.
        EndDrag();
        e.Handled = true;
    }

    /// <summary>
    /// Any loss of capture ends the drag without a pointer check.
    /// </summary>
    private void ThumbOnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e) => EndDrag();

    private void EndDrag()
    {
        _dragPointer = null;
        PseudoClasses.Set(":dragging", false);
        _idleTimer.Interval = IdleDuration;
        _idleTimer.Stop();
        // Restarting here keeps the thumb active for IdleDuration after release instead of hiding
        // it at once.
        _idleTimer.Start();
    }

    private void UpdateThumb() => UpdateThumb(Bounds.Height);

    /// <summary>
    /// Hidden unless there is more than half a pixel to scroll. Extent 1000, viewport 400, height
    /// 400, minimum 32 give thumb 160, track 240, and at offset 300 a top margin of 300 / 600 × 240
    /// = 120.
    /// </summary>
    private void UpdateThumb(double height)
    {
        if (_scrollViewer is null || _thumb is null
            || height <= 0)
        {
            return;
        }

        var extent = _scrollViewer.Extent.Height;
        var viewport = _scrollViewer.Viewport.Height;
        var maximum = Math.Max(0, extent - viewport);
        var visible = extent > 0 && viewport > 0 && maximum > 0.5;
        _thumb.IsVisible = visible;
        if (!visible)
        {
            return;
        }

        var thumbHeight = CalculateThumbHeight(extent, viewport, height, ThumbMinLength);
        var track = Math.Max(0, height - thumbHeight);
        var top = maximum <= 0 ? 0 : _scrollViewer.Offset.Y / maximum * track;
        _thumb.MinHeight = thumbHeight;
        _thumb.Height = thumbHeight;
        // Position is applied as a top margin.
        _thumb.Margin = new Thickness(0, top, 0, 0);
    }

    /// <summary>计算滚动条长度，并保持低于视口时有效。</summary>
    /// <param name="extent">滚动内容总长度。</param>
    /// <param name="viewport">当前可视区域长度。</param>
    /// <param name="trackHeight">滚动条轨道高度。</param>
    /// <param name="requestedMinimumLength">调用方请求的最小滚动条长度。</param>
    /// <returns>适配当前轨道后的滚动条长度。</returns>
    internal static double CalculateThumbHeight(
        double extent,
        double viewport,
        double trackHeight,
        double requestedMinimumLength)
    {
        // Any non-finite or non-positive size yields 0; a non-finite minimum is treated as 0, and
        // a minimum above the track is cut to the track, so 32 on a 20 px track gives 20.
        if (!double.IsFinite(extent) || !double.IsFinite(viewport)
            || !double.IsFinite(trackHeight)
            || extent <= 0 || viewport <= 0 || trackHeight <= 0)
        {
            return 0;
        }

        var minimumThumbHeight = double.IsFinite(requestedMinimumLength)
            ? Math.Clamp(requestedMinimumLength, 0, trackHeight)
            : 0;
        // Proportional size: extent 10000, viewport 400, track 400 gives 16, which the final clamp
        // raises to the minimum, 32 by default.
        var viewportBasedHeight = viewport / extent * trackHeight;
        if (!double.IsFinite(viewportBasedHeight))
        {
            // A tiny positive extent can make the division overflow to infinity; the full track is
            // used in that case.
            viewportBasedHeight = trackHeight;
        }

        return Math.Clamp(viewportBasedHeight, minimumThumbHeight, trackHeight);
    }

    /// <summary>
    /// Fields are left set here, because OnApplyTemplate overwrites them right after.
    /// </summary>
    private void DetachTemplateParts()
    {
        if (_scrollViewer is not null)
        {
            _scrollViewer.ScrollChanged -= ScrollViewerOnScrollChanged;
        }

        if (_thumb is not null)
        {
            _thumb.PointerPressed -= ThumbOnPointerPressed;
            _thumb.PointerMoved -= ThumbOnPointerMoved;
            _thumb.PointerReleased -= ThumbOnPointerReleased;
            _thumb.PointerCaptureLost -= ThumbOnPointerCaptureLost;
        }
    }
}
