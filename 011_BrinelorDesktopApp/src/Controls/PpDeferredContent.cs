/*
 * Creates an expensive child subtree from ContentTemplate only when it is needed. That happens
 * either when IsContentRequested becomes true, or, with LoadWhenInViewport, when the control comes
 * within one of its own heights of the visible area. Viewport checks come from two sources: the
 * control's own EffectiveViewportChanged and, if one exists, the ScrollChanged event of the
 * nearest ancestor ScrollViewer. Both handlers pass through IsInPrefetchRange and
 * EnsureContentCreated. Creation happens at most once, and it then drops both subscriptions and
 * raises ContentCreated.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// 把开销较高的 UI 子树推迟到需要时再创建。
/// </summary>
public sealed class PpDeferredContent : Decorator
{
    public static readonly StyledProperty<IDataTemplate?> ContentTemplateProperty =
        AvaloniaProperty.Register<PpDeferredContent, IDataTemplate?>(nameof(ContentTemplate));

    public static readonly StyledProperty<bool> IsContentRequestedProperty =
        AvaloniaProperty.Register<PpDeferredContent, bool>(nameof(IsContentRequested));

    public static readonly StyledProperty<bool> LoadWhenInViewportProperty =
        AvaloniaProperty.Register<PpDeferredContent, bool>(nameof(LoadWhenInViewport));

    /// <summary>
    /// The nearest ancestor viewer is captured at attach time and held only while content is
    /// pending; otherwise it is null.
    /// </summary>
    private ScrollViewer? _scrollViewer;

    public IDataTemplate? ContentTemplate
    {
        get => GetValue(ContentTemplateProperty);
        set => SetValue(ContentTemplateProperty, value);
    }

    public bool IsContentRequested
    {
        get => GetValue(IsContentRequestedProperty);
        set => SetValue(IsContentRequestedProperty, value);
    }

    public bool LoadWhenInViewport
    {
        get => GetValue(LoadWhenInViewportProperty);
        set => SetValue(LoadWhenInViewportProperty, value);
    }

    public bool IsContentCreated => Child is not null;

    public event EventHandler? ContentCreated;

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Subscriptions are made only here, so LoadWhenInViewport must already be true when the
        // control joins the tree; turning it on later starts no watching.
        if (LoadWhenInViewport && !IsContentCreated)
        {
            _scrollViewer = this.FindAncestorOfType<ScrollViewer>();
            EffectiveViewportChanged += OnEffectiveViewportChanged;
            // 只有内容还没创建时才挂 ScrollChanged，
            // 创建完内容后立即解绑，避免后续布局/滚动噪声继续混进回调通路。
            if (_scrollViewer is not null)
            {
                _scrollViewer.ScrollChanged += OnScrollChanged;
            }
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Both handlers and the viewer reference are released, and a later reattach subscribes
        // again if content is still missing.
        UnsubscribeScroll();
        base.OnDetachedFromVisualTree(e);
    }

    // 区域包含滚动时的兜底判定：用自己相对视口的位置做同一套区域测试。
    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        var scroll = _scrollViewer;
        if (scroll is null)
        {
            return;
        }

        // TranslatePoint gives this control's origin in the viewer's coordinates, and negating it
        // expresses the viewport in this control's own coordinates. For example, an origin at (0,
        // 300) puts the viewport top at -300. A null result means no load.
        var position = this.TranslatePoint(default, scroll);
        if (position is { } offset && IsInPrefetchRange(new Rect(-offset.X, -offset.Y, scroll.Viewport.Width, scroll.Viewport.Height), Bounds.Size))
        {
            EnsureContentCreated();
        }
    }

    private void UnsubscribeScroll()
    {
        if (_scrollViewer is not null)
        {
            _scrollViewer.ScrollChanged -= OnScrollChanged;
        }

        EffectiveViewportChanged -= OnEffectiveViewportChanged;
        _scrollViewer = null;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Either property may be set last, so the request is honoured once both are present;
        // setting IsContentRequested back to false never removes a created Child.
        if (change.Property == IsContentRequestedProperty || change.Property == ContentTemplateProperty)
        {
            if (IsContentRequested)
            {
                EnsureContentCreated();
            }
        }
    }

    internal void EnsureContentCreated()
    {
        // An existing Child makes repeat calls from any of the three triggers no-ops; a missing
        // template leaves the request pending until a template arrives.
        if (Child is not null || ContentTemplate is null)
        {
            return;
        }

        // 用 TemplateContent.Load 拿 (Control + NameScope)，把 NameScope 显式挂在产出的 Control 上，
        // 否则找不到模板里的 named 控件，事件会静默丢失。
        Control? control;
        if (ContentTemplate is Avalonia.Markup.Xaml.Templates.DataTemplate xamlTemplate)
        {
            var result = Avalonia.Markup.Xaml.Templates.TemplateContent.Load(xamlTemplate.Content)
                ?? throw new InvalidOperationException("延迟内容模板未创建控件。");
            control = result.Result;
            NameScope.SetNameScope(control, result.NameScope);
        }
        else
        {
            // Non-XAML templates receive the current DataContext as their data item.
            control = ContentTemplate.Build(DataContext);
        }

        // Child is assigned before unsubscribing and raising the event, so ContentCreated handlers
        // already see IsContentCreated as true.
        Child = control ?? throw new InvalidOperationException("延迟内容模板未创建控件。");

        UnsubscribeScroll();
        ContentCreated?.Invoke(this, EventArgs.Empty);
    }

    internal static bool IsInPrefetchRange(Rect viewport, Size size)
    {
        if (size.Width <= 0d || size.Height <= 0d || viewport.Width <= 0d || viewport.Height <= 0d)
        {
            return false;
        }

        // The viewport grows by one control height above and below. With a 50-high control and a
        // viewport covering -130..-30, the inflated span -180..20 overlaps 0..50, so content
        // loads.
        var region = new Rect(size);
        return region.Intersects(viewport.Inflate(new Thickness(0d, size.Height)));
    }

    private void OnEffectiveViewportChanged(object? sender, EffectiveViewportChangedEventArgs e)
    {
        if (!LoadWhenInViewport)
        {
            return;
        }

        if (IsInPrefetchRange(e.EffectiveViewport, Bounds.Size))
        {
            EnsureContentCreated();
        }
    }
}
