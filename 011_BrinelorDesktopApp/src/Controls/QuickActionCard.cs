using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Primary navigation card for a high-frequency Home action such as opening a design or printer.
/// </summary>
public sealed class QuickActionCard : PpBusinessNavigationCard
{
    /// <summary>
    /// Gets or sets the primary action label.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<QuickActionCard, string>(
            nameof(Title),
            string.Empty);

    /// <summary>
    /// Gets or sets the secondary explanatory label.
    /// </summary>
    public static readonly StyledProperty<string> SubtitleProperty =
        AvaloniaProperty.Register<QuickActionCard, string>(
            nameof(Subtitle),
            string.Empty);

    /// <summary>
    /// Gets or sets the resource key representing the action icon.
    /// </summary>
    public static readonly StyledProperty<string?> IconSourceProperty =
        AvaloniaProperty.Register<QuickActionCard, string?>(
            nameof(IconSource));

    /// <summary>
    /// Initializes a new quick action card.
    /// </summary>
    public QuickActionCard()
    {
    }

    /// <summary>
    /// Gets or sets the primary action label.
    /// </summary>
    public string Title
    {
        // When no explicit automation name is set, the navigation card peer announces this title.
        // An empty title therefore leaves the button with no spoken name.
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>
    /// Gets or sets the secondary explanatory label.
    /// </summary>
    public string Subtitle
    {
        get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    /// <summary>
    /// Gets or sets the resource key representing the action icon.
    /// </summary>
    public string? IconSource
    {
        // A resource key, not an image; the card never resolves it. Null, the default, means no
        // key is given.
        get => GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }
}
