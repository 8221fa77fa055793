/*
 * Builds in code the items panels and item templates that DevicePage's lists use: uniform grids
 * with a fixed column count, and text templates whose bindings read Title, Description or Label
 * from each item's data context, with styles taken from resource lookups.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DevicePage : ContentPage
{
    /// <summary>
    /// Each realization yields a new grid, so lists never share a panel, and items fill three
    /// columns row by row.
    /// </summary>
    private static ITemplate<Panel?> CreateThreeColumnItemsPanel()
        => new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 3 });

    private static ITemplate<Panel?> CreateFourColumnItemsPanel()
        => new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 4 });

    private IDataTemplate CreateSummaryItemTemplate()
        => new FuncDataTemplate<object?>((_, _) =>
        {
            var panel = new StackPanel();
            // Spacing follows the resource through an observable, whereas themes are read once
            // when the item is built, and a missing theme key leaves Theme null.
            panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.4"));

            var title = new TextBlock
            {
                Theme = this.FindResource("Pp.TextTheme.Subtitle") as ControlTheme
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            var description = new TextBlock
            {
                Theme = this.FindResource("Pp.TextTheme.Meta") as ControlTheme,
                TextWrapping = TextWrapping.Wrap
            };
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            // The secondary brush is bound rather than set once, so the text picks up a changed
            // resource value.
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("Pp.Brush.Text.Secondary"));
            panel.Children.Add(description);

            return panel;
        });

    private IDataTemplate CreateCaptionItemTemplate()
        => new FuncDataTemplate<object?>((_, _) =>
        {
            var caption = new TextBlock
            {
                Theme = this.FindResource("Pp.TextTheme.Caption") as ControlTheme,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            caption.Bind(TextBlock.TextProperty, new Binding("Label"));
            return caption;
        });
}
