/*
 * A content control for a transform panel that holds a title, a subtitle, and two extra content
 * slots, one for tool content and one for the footer, all set as styled properties for its
 * template to place.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpTransformInspector : ContentControl
{
    /// <summary>
    /// The title defaults to a non-empty literal, so an inspector with no Title set still shows a
    /// heading; the subtitle defaults to empty.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<PpTransformInspector, string>(nameof(Title), "变换");
    public static readonly StyledProperty<string> SubtitleProperty =
        AvaloniaProperty.Register<PpTransformInspector, string>(nameof(Subtitle), string.Empty);
    public static readonly StyledProperty<object?> ToolContentProperty =
        AvaloniaProperty.Register<PpTransformInspector, object?>(nameof(ToolContent));
    public static readonly StyledProperty<object?> FooterContentProperty =
        AvaloniaProperty.Register<PpTransformInspector, object?>(nameof(FooterContent));

    /// <summary>
    /// Supplies a plain ControlAutomationPeer, so accessibility tools see the inspector as its own
    /// element.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new ControlAutomationPeer(this);

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    /// <summary>
    /// Can hold any object, such as a control or a data item that the template presents.
    /// </summary>
    public object? ToolContent
    {
        get => GetValue(ToolContentProperty);
        set => SetValue(ToolContentProperty, value);
    }

    public object? FooterContent
    {
        get => GetValue(FooterContentProperty);
        set => SetValue(FooterContentProperty, value);
    }
}
