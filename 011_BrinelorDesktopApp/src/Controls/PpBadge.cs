using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// A small rounded label whose background follows its Tone; IsCompact tightens the padding. The
/// tone and ":compact" are also pseudo-classes for a control theme.
/// </summary>
public class PpBadge : ContentControl
{
    public static readonly StyledProperty<PpSemanticTone> ToneProperty =
        AvaloniaProperty.Register<PpBadge, PpSemanticTone>(nameof(Tone));

    public static readonly StyledProperty<bool> IsCompactProperty =
        AvaloniaProperty.Register<PpBadge, bool>(nameof(IsCompact));

    static PpBadge()
    {
        ToneProperty.Changed.AddClassHandler<PpBadge>((badge, _) => badge.ApplyTone());
        IsCompactProperty.Changed.AddClassHandler<PpBadge>((badge, _) => badge.ApplyTone());
    }

    public PpBadge()
    {
        CornerRadius = new CornerRadius(8);
        FontSize = 12;
        ApplyTone();
    }

    protected override Type StyleKeyOverride => typeof(ContentControl);

    public PpSemanticTone Tone
    {
        get => GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    public bool IsCompact
    {
        get => GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }

    private void ApplyTone()
    {
        foreach (var tone in Enum.GetValues<PpSemanticTone>())
            PseudoClasses.Set(":" + tone.ToString().ToLowerInvariant(), tone == Tone);
        PseudoClasses.Set(":compact", IsCompact);
        Padding = IsCompact ? new Thickness(6, 0) : new Thickness(8, 2);
        Background = new SolidColorBrush(ToneColor(Tone), 0.18);
    }

    /// <summary>The plain colour of a tone, used where no themed brush is given.</summary>
    internal static Color ToneColor(PpSemanticTone tone) => tone switch
    {
        PpSemanticTone.Brand => Color.FromRgb(0x1E, 0x6F, 0xF0),
        PpSemanticTone.Info => Color.FromRgb(0x1E, 0x88, 0xE5),
        PpSemanticTone.Notice => Color.FromRgb(0x8E, 0x44, 0xAD),
        PpSemanticTone.Success => Color.FromRgb(0x2E, 0x9E, 0x4F),
        PpSemanticTone.Warning => Color.FromRgb(0xE0, 0x8A, 0x00),
        PpSemanticTone.Danger => Color.FromRgb(0xD9, 0x30, 0x25),
        _ => Color.FromRgb(0x80, 0x80, 0x80),
    };
}

/// <summary>A badge-shaped status label (e.g. a device or job state).</summary>
public class PpStatusPill : PpBadge
{
}
