using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// The placeholder cover of a design template: a rounded tile (CoverRadius) in the colour named by
/// Tone (a PpSemanticTone name; others are grey), with the first letter of TemplateId.
/// </summary>
public class PpTemplateCover : Control
{
    public static readonly StyledProperty<string?> TemplateIdProperty =
        AvaloniaProperty.Register<PpTemplateCover, string?>(nameof(TemplateId));

    public static readonly StyledProperty<string?> ToneProperty =
        AvaloniaProperty.Register<PpTemplateCover, string?>(nameof(Tone));

    public static readonly StyledProperty<CornerRadius> CoverRadiusProperty =
        AvaloniaProperty.Register<PpTemplateCover, CornerRadius>(nameof(CoverRadius));

    static PpTemplateCover()
    {
        AffectsRender<PpTemplateCover>(TemplateIdProperty, ToneProperty, CoverRadiusProperty);
    }

    public string? TemplateId { get => GetValue(TemplateIdProperty); set => SetValue(TemplateIdProperty, value); }

    public string? Tone { get => GetValue(ToneProperty); set => SetValue(ToneProperty, value); }

    public CornerRadius CoverRadius { get => GetValue(CoverRadiusProperty); set => SetValue(CoverRadiusProperty, value); }

    public override void Render(DrawingContext context)
    {
        var tone = Enum.TryParse<PpSemanticTone>(Tone, true, out var parsed) ? parsed : PpSemanticTone.Neutral;
        var color = PpBadge.ToneColor(tone);
        var bounds = new Rect(Bounds.Size);
        context.DrawRectangle(new SolidColorBrush(color, 0.2), null, new RoundedRect(bounds, CoverRadius));
        if (string.IsNullOrEmpty(TemplateId)) return;
        var text = new FormattedText(TemplateId[..1].ToUpperInvariant(), System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Typeface.Default, Math.Max(1, bounds.Height * 0.4), new SolidColorBrush(color));
        context.DrawText(text, new Point((bounds.Width - text.Width) / 2, (bounds.Height - text.Height) / 2));
    }
}
