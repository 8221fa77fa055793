/*
 * Builds parts of the design page in code: a vertical stack whose spacing follows a theme
 * resource, and a two-column row that pairs hint text with a select box. The row's controls bind
 * by name to DesignHint, Options, SelectedOption and AutomationId, so its data context must expose
 * those.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    private Control BuildSpacingPanel()
    {
        return new StackPanel
        {
            [!StackPanel.SpacingProperty] = new DynamicResourceExtension("Pp.Space.6")
        };
    }

    /// <summary>
    /// Two star columns split the width evenly between the hint and the select box.
    /// </summary>
    private Control BuildDesignRow()
    {
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            [!Grid.ColumnSpacingProperty] = new DynamicResourceExtension("Pp.Space.8"),
            Children =
            {
                new TextBlock
                {
                    // The theme is looked up once, when the row is built, unlike the dynamic
                    // spacing; if the resource is missing or is not a ControlTheme, the `as` cast
                    // yields null.
                    Theme = this.FindResource("Pp.TextTheme.DesignHelp") as ControlTheme,
                    [!TextBlock.TextProperty] = new Binding("DesignHint"),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                },
                new PpSelectBox
                {
                    [Grid.ColumnProperty] = 1,
                    Theme = this.FindResource("Pp.Theme.SelectBox.Design") as ControlTheme,
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Options"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedOption"),
                    [!AutomationProperties.NameProperty] = new Binding("DesignHint"),
                    [!AutomationProperties.AutomationIdProperty] = new Binding("AutomationId")
                }
            }
        };
    }
}
