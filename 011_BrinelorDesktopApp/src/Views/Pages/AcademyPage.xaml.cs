/*
 * Builds academy cards in code instead of XAML. A resource card is a themed button whose content
 * stacks a clipped cover frame above a text panel; the frame layers a fallback icon under an
 * image. Everything reads Title, Summary, TypeLabel, IsAvailable and AutomationId from the card's
 * DataContext. Click, frame size changes and the image's load, unload and DataContext changes go
 * to event handlers. The stem-level template builds a new card for each item.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class AcademyPage : ContentPage
{
    /// <summary>
    /// Creates one card per call, with no DataContext of its own, so each binding resolves against
    /// whatever item the host assigns.
    /// </summary>
    private Control BuildResourceCard()
    {
        var button = new PpButton
        {
            Theme = (ControlTheme?)this.FindResource("Pp.Theme.Button.ContentCard"),
            [!InputElement.IsEnabledProperty] = new Binding("IsAvailable"),
            [!AutomationProperties.AutomationIdProperty] = new Binding("AutomationId"),
            [!AutomationProperties.NameProperty] = new Binding("Title"),
        };
        button.Click += AcademyResource_OnClick;

        var content = new StackPanel
        {
            [!StackPanel.SpacingProperty] = new DynamicResourceExtension("Pp.Space.12"),
        };
        button.Content = content;

        var border = new Border
        {
            Height = (double)this.FindResource("Pp.Card.AcademyResourceHeight")!,
            CornerRadius = (CornerRadius)this.FindResource("Pp.Radius.8")!,
            ClipToBounds = true,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("Pp.Brush.Brand.Surface"),
        };
        border.SizeChanged += AcademyCoverFrame_OnSizeChanged;
        content.Children.Add(border);

        // Grid children share one cell and later ones draw on top, so the image covers the icon
        // once it renders something.
        var coverHost = new Grid();
        border.Child = coverHost;

        var fallbackIcon = new PpIcon
        {
            [!SvgIcon.SourceProperty] = new DynamicResourceExtension("Pp.Icon.Academy.Video"),
            [!Layoutable.WidthProperty] = new DynamicResourceExtension("Pp.Icon.LG"),
            [!Layoutable.HeightProperty] = new DynamicResourceExtension("Pp.Icon.LG"),
            [!SvgIcon.ForegroundProperty] = new DynamicResourceExtension("Pp.Brush.Brand.Primary"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsDecorative = true,
        };
        coverHost.Children.Add(fallbackIcon);

        // No Source is set or bound here, so the cover stays empty, showing the icon, until the
        // handlers below supply one.
        var image = new Image
        {
            Stretch = Stretch.UniformToFill,
            [!AutomationProperties.NameProperty] = new Binding("Title"),
        };
        image.Loaded += AcademyCover_OnLoaded;
        image.Unloaded += AcademyCover_OnUnloaded;
        image.DataContextChanged += AcademyCover_OnDataContextChanged;
        coverHost.Children.Add(image);

        var textPanel = new StackPanel
        {
            [!StackPanel.SpacingProperty] = new DynamicResourceExtension("Pp.Space.4"),
        };
        var labelBadge = new PpBadge
        {
            Theme = (ControlTheme?)this.FindResource("Pp.Theme.Badge.Default"),
            Tone = PpSemanticTone.Brand,
            [!ContentControl.ContentProperty] = new Binding("TypeLabel"),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        textPanel.Children.Add(labelBadge);
        textPanel.Children.Add(new TextBlock
        {
            Theme = (ControlTheme?)this.FindResource("Pp.TextTheme.Subtitle"),
            [!TextBlock.TextProperty] = new Binding("Title"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!PpToolTip.TipProperty] = new Binding("Title"),
        });
        textPanel.Children.Add(new TextBlock
        {
            Theme = (ControlTheme?)this.FindResource("Pp.TextTheme.Meta"),
            [!TextBlock.TextProperty] = new Binding("Summary"),
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Pp.Brush.Text.Secondary"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        content.Children.Add(textPanel);

        return button;
    }

    private IDataTemplate BuildStemLevelTemplate()
    {
        // Both lambda arguments are ignored, so every stem-level item gets a fresh card from
        // BuildStemLevelCard.
        return new FuncDataTemplate<DesktopStemLevel>((_, _) => BuildStemLevelCard());
    }
}
