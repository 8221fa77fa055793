/*
 * Builds in code the visuals for one warning entry: a two-column grid with a round badge showing
 * "!" beside a stacked title and message. Sizes, spacing and brushes are bound to resource
 * observables so they follow later resource or theme changes. Corner radius and text themes are
 * read once through FindStaticResource from the application's resources for its current theme
 * variant.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class SendDeviceDialogContent : UserControl
{
    public SendDeviceDialogContent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private static Control BuildWarningItem()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        // Spacing comes from a resource observable rather than a fixed value, so it updates if the
        // resource changes.
        grid.Bind(Grid.ColumnSpacingProperty, grid.GetResourceObservable("Pp.Space.8"));

        var badge = new Border();
        badge.Bind(Layoutable.WidthProperty, badge.GetResourceObservable("Pp.ControlHeight.XS"));
        badge.Bind(Layoutable.HeightProperty, badge.GetResourceObservable("Pp.ControlHeight.XS"));
        // Read once, not bound: if the key is missing or not a CornerRadius, the badge keeps its
        // default corners.
        if (FindStaticResource("Pp.Radius.Full") is CornerRadius radius)
        {
            badge.CornerRadius = radius;
        }
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("Pp.Brush.Warning.Bg"));

        var badgeText = new TextBlock
        {
            Theme = FindStaticResource("Pp.TextTheme.Meta") as ControlTheme,
            Text = "!",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("Pp.Brush.Warning.Base"));
        badge.Child = badgeText;
        grid.Children.Add(badge);

        var textStack = new StackPanel();
        Grid.SetColumn(textStack, 1);
        textStack.Bind(StackPanel.SpacingProperty, textStack.GetResourceObservable("Pp.Space.2"));

        var titleText = new TextBlock
        {
            Theme = FindStaticResource("Pp.TextTheme.CaptionStrong") as ControlTheme
        };
        // Resolved against the inherited DataContext, so the hosting item must supply Title and
        // Message properties.
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("Pp.Brush.Warning.Deep"));
        textStack.Children.Add(titleText);

        var messageText = new TextBlock
        {
            Theme = FindStaticResource("Pp.TextTheme.Meta") as ControlTheme,
            TextWrapping = TextWrapping.Wrap
        };
        messageText.Bind(TextBlock.TextProperty, new Binding("Message"));
        messageText.Bind(TextBlock.ForegroundProperty, messageText.GetResourceObservable("Pp.Brush.Warning.Deep"));
        textStack.Children.Add(messageText);

        grid.Children.Add(textStack);
        return grid;
    }

    private static Panel BuildWarningItemsPanel()
    {
        // Plain StackPanel with no spacing, so any gap between warning items must come from
        // elsewhere.
        return new StackPanel();
    }

    private static object? FindStaticResource(string key)
    {
        var app = Application.Current;
        // Returns null when there is no running Application or the key is absent for the active
        // theme variant; callers then leave the property unset or at its default.
        if (app is not null && app.TryGetResource(key, app.ActualThemeVariant, out var value))
        {
            return value;
        }

        return null;
    }
}
