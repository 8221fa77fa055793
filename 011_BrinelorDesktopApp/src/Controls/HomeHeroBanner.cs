/*
 * Displays a quick-print banner whose text, action command and automation id are all exposed as
 * styled properties. Each CLR property is a thin wrapper over GetValue and SetValue, so values set
 * from styles, bindings or code all land in the same property store. The class has no behaviour
 * beyond that and one automation setting made in its constructor.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// 首页快捷打印入口条，强调主按钮「开始快速打印」。
/// </summary>
public sealed class HomeHeroBanner : TemplatedControl
{
    /// <summary>标题属性。</summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<HomeHeroBanner, string>(nameof(Title), defaultValue: "快速打印");

    /// <summary>副标题属性。</summary>
    public static readonly StyledProperty<string> SubtitleProperty =
        AvaloniaProperty.Register<HomeHeroBanner, string>(nameof(Subtitle), defaultValue: string.Empty);

    /// <summary>操作按钮文本属性。</summary>
    public static readonly StyledProperty<string> ActionTextProperty =
        AvaloniaProperty.Register<HomeHeroBanner, string>(nameof(ActionText), defaultValue: "开始快速打印");

    /// <summary>操作命令属性。</summary>
    public static readonly StyledProperty<ICommand?> ActionCommandProperty =
        AvaloniaProperty.Register<HomeHeroBanner, ICommand?>(nameof(ActionCommand));

    /// <summary>操作按钮自动化标识属性。</summary>
    public static readonly StyledProperty<string?> ActionAutomationIdProperty =
        AvaloniaProperty.Register<HomeHeroBanner, string?>(nameof(ActionAutomationId), defaultValue: "HomeQuickPrintButton");

    /// <summary>
    /// The constructor only adjusts automation; every visible value comes from the registered
    /// property defaults until something overrides them.
    /// </summary>
    public HomeHeroBanner()
    {
        // Forces UI automation to report the banner itself as a control element.
        AutomationProperties.SetIsControlElementOverride(this, true);
    }

    /// <summary>标题。</summary>
    public string Title
    {
        // Falls back to the registered default title when nothing has been set.
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>副标题。</summary>
    public string Subtitle
    {
        // Subtitle defaults to an empty string rather than null.
        get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    /// <summary>操作按钮文本。</summary>
    public string ActionText
    {
        // Falls back to the registered default button text when nothing has been set.
        get => GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    /// <summary>操作命令。</summary>
    public ICommand? ActionCommand
    {
        // Null by default.
        get => GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }

    /// <summary>操作按钮自动化标识。</summary>
    public string? ActionAutomationId
    {
        // Nullable even though the registered default is a non-empty id, so a binding can clear
        // it.
        get => GetValue(ActionAutomationIdProperty);
        set => SetValue(ActionAutomationIdProperty, value);
    }
}
