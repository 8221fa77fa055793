/*
 * Builds, in code rather than markup, the templates for a list of devices and a list of completed
 * checks. Each item template creates fresh controls for every realized item. A device item stacks
 * a bound display name over a status line, and a check item puts a round success badge with a
 * check mark beside wrapping bound text. Spacing, sizes and brushes follow resource changes
 * through resource observables, while text themes and the corner radius are read once from the
 * application resources when each item is built.
 */
namespace Brinelor.Desktop.App.Controls;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

public sealed partial class SendDeviceDialogContent : UserControl
{

    /// <summary>
    /// The template ignores both of its arguments, so its bindings resolve against the item's
    /// DataContext.
    /// </summary>
    internal static IDataTemplate DeviceItemTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildDeviceItem());

    /// <summary>
    /// A new StackPanel is made on each call, so no panel is shared between lists.
    /// </summary>
    internal static ITemplate<Panel?> DeviceItemsPanel { get; } =
        new FuncTemplate<Panel?>(() => new StackPanel());

    internal static IDataTemplate CheckItemTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildCheckItem());

    internal static ITemplate<Panel?> CheckItemsPanel { get; } =
        new FuncTemplate<Panel?>(() => new StackPanel());

    private static Control BuildDeviceItem()
    {
        var panel = new StackPanel { MinWidth = 0d };
        panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.2"));

        // FindResource gives null when the key is missing, and "as" then leaves the default theme
        // in place.
        var name = new TextBlock
        {
            Theme = FindResource("Pp.TextTheme.CaptionStrong") as ControlTheme,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The relative path expects each item to expose a Device with a DisplayName.
        name.Bind(TextBlock.TextProperty, new Binding("Device.DisplayName"));
        panel.Children.Add(name);

        var status = new TextBlock
        {
            Theme = FindResource("Pp.TextTheme.Meta") as ControlTheme,
        };
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("Pp.Brush.Text.Secondary"));
        panel.Children.Add(status);

        return panel;
    }

    private static Control BuildCheckItem()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(1d, GridUnitType.Star),
            },
        };
        grid.Bind(Grid.ColumnSpacingProperty, grid.GetResourceObservable("Pp.Space.8"));

        var badge = new Border();
        badge.Bind(Layoutable.WidthProperty, badge.GetResourceObservable("Pp.ControlHeight.XS"));
        badge.Bind(Layoutable.HeightProperty, badge.GetResourceObservable("Pp.ControlHeight.XS"));
        // The radius is applied only when the resource exists and is a CornerRadius, and it is
        // read once rather than tracked.
        if (FindResource("Pp.Radius.Full") is CornerRadius radius)
        {
            badge.CornerRadius = radius;
        }
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("Pp.Brush.Success.Bg"));

        var mark = new TextBlock
        {
            Theme = FindResource("Pp.TextTheme.Meta") as ControlTheme,
            Text = "✓",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        mark.Bind(TextBlock.ForegroundProperty, mark.GetResourceObservable("Pp.Brush.Success.Base"));
        badge.Child = mark;
        grid.Children.Add(badge);

        var message = new TextBlock
        {
            Theme = FindResource("Pp.TextTheme.CaptionStrong") as ControlTheme,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Column 1 is the star column, so the text takes the width left after the Auto badge
        // column and wraps within it.
        Grid.SetColumn(message, 1);
        message.Bind(TextBlock.TextProperty, new Binding("Text"));
        grid.Children.Add(message);

        return grid;
    }

    private static object? FindResource(string key)
    {
        var app = Application.Current;
        // Null is returned both when no Application is running and when the key is not found.
        return app is not null && app.TryFindResource(key, out var value) ? value : null;
    }
}
