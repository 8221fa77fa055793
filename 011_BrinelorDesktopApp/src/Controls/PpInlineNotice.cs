using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// A notice line inside a page or panel: Message shown wrapped on a background that follows Kind.
/// </summary>
public class PpInlineNotice : ContentControl
{
    public static readonly StyledProperty<string?> MessageProperty =
        AvaloniaProperty.Register<PpInlineNotice, string?>(nameof(Message));

    public static readonly StyledProperty<PpNoticeKind> KindProperty =
        AvaloniaProperty.Register<PpInlineNotice, PpNoticeKind>(nameof(Kind));

    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap };

    static PpInlineNotice()
    {
        MessageProperty.Changed.AddClassHandler<PpInlineNotice>((notice, _) => notice._text.Text = notice.Message);
        KindProperty.Changed.AddClassHandler<PpInlineNotice>((notice, _) => notice.ApplyKind());
    }

    public PpInlineNotice()
    {
        Padding = new Thickness(12, 8);
        CornerRadius = new CornerRadius(6);
        Content = _text;
        ApplyKind();
    }

    protected override Type StyleKeyOverride => typeof(ContentControl);

    public string? Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public PpNoticeKind Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    private void ApplyKind()
    {
        foreach (var kind in Enum.GetValues<PpNoticeKind>())
            PseudoClasses.Set(":" + kind.ToString().ToLowerInvariant(), kind == Kind);
        var tone = Kind switch
        {
            PpNoticeKind.Warning => PpSemanticTone.Warning,
            PpNoticeKind.Danger => PpSemanticTone.Danger,
            PpNoticeKind.Success => PpSemanticTone.Success,
            _ => PpSemanticTone.Info,
        };
        Background = new SolidColorBrush(PpBadge.ToneColor(tone), 0.12);
    }
}
