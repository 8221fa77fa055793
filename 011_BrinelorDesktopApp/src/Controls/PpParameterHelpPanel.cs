/*
 * Templated panel that exposes a title, a description and metadata text for a parameter's help;
 * its template decides the layout.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls.Primitives;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpParameterHelpPanel : TemplatedControl
{
    /// <summary>
    /// Supplies a plain control automation peer so that accessibility tools can see the panel.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new ControlAutomationPeer(this);

    /// <summary>
    /// When the title is not set, it falls back to a fixed literal rather than a text from the
    /// localization service.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<PpParameterHelpPanel, string>(nameof(Title), "参数说明");

    public static readonly StyledProperty<string> DescriptionProperty =
        AvaloniaProperty.Register<PpParameterHelpPanel, string>(nameof(Description), string.Empty);

    public static readonly StyledProperty<string> MetadataProperty =
        AvaloniaProperty.Register<PpParameterHelpPanel, string>(nameof(Metadata), string.Empty);

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public string Metadata
    {
        get => GetValue(MetadataProperty);
        set => SetValue(MetadataProperty, value);
    }
}
