/*
 * Builds, in code, one validation footnote row for the Send-to-Device prompt: a two-column grid
 * with a round "!" badge on the left and a title over a wrapped message on the right. Brushes,
 * sizes and spacing are bound through resource observables, so they follow later resource changes.
 * Text themes and the corner radius are looked up once from application resources and simply
 * skipped when absent.
 */
using Telrabex.SharpEngine.Common;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Send-to-Device prompt content with validation footnotes.
/// </summary>
public sealed partial class SendDeviceDialogContent : UserControl
{
    /// <summary>
    /// Builds one validation footnote row: a round danger badge beside a title and a wrapped message.
    /// </summary>
    private static Control BuildValidationFootnote()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // The resource observable resolves from the grid's own place in the tree, so spacing
        // updates if the resource changes after the row is built.
        grid.Bind(Grid.ColumnSpacingProperty, grid.GetResourceObservable("Pp.Space.8"));

        var badge = new Border();
        grid.Children.Add(badge);
        badge.Bind(Layoutable.WidthProperty, badge.GetResourceObservable("Pp.ControlHeight.XS"));
        badge.Bind(Layoutable.HeightProperty, badge.GetResourceObservable("Pp.ControlHeight.XS"));
        // The radius is read once. If the key is missing or is not a CornerRadius, the badge keeps
        // square corners.
        if (TryFindStaticResource("Pp.Radius.Full", out var radius) && radius is CornerRadius cornerRadius)
        {
            badge.CornerRadius = cornerRadius;
        }
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("Pp.Brush.Danger.Bg"));

        var badgeText = new TextBlock();
        badge.Child = badgeText;
        ApplyStaticTheme(badgeText, "Pp.TextTheme.Meta");
        badgeText.Text = "!";
        badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("Pp.Brush.Danger.Base"));
        badgeText.HorizontalAlignment = HorizontalAlignment.Center;
        badgeText.VerticalAlignment = VerticalAlignment.Center;

        var details = new StackPanel();
        grid.Children.Add(details);
        Grid.SetColumn(details, 1);
        details.Bind(StackPanel.SpacingProperty, details.GetResourceObservable("Pp.Space.2"));

        var title = new TextBlock();
        details.Children.Add(title);
        ApplyStaticTheme(title, "Pp.TextTheme.CaptionStrong");
        // The "Title" and "Message" paths resolve against the row's inherited DataContext, so each
        // row shows one item's fields.
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Pp.Brush.Danger.Deep"));

        var message = new TextBlock();
        details.Children.Add(message);
        ApplyStaticTheme(message, "Pp.TextTheme.Meta");
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("Pp.Brush.Danger.Base"));
        // The message sits in the star column, so long text wraps and grows the row downward
        // instead of widening it.
        message.TextWrapping = TextWrapping.Wrap;

        return grid;
    }

    private static void ApplyStaticTheme(StyledElement element, string key)
    {
        // If the key is missing or the value is not a ControlTheme, the element keeps its default
        // theme.
        if (TryFindStaticResource(key, out var value) && value is ControlTheme theme)
        {
            element.Theme = theme;
        }
    }

    private static bool TryFindStaticResource(string key, out object? value)
    {
        value = null;
        // Without a running Application this returns false and leaves value null.
        return Application.Current is { } application && application.TryFindResource(key, out value);
    }
}
