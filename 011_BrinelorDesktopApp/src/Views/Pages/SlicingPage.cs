/*
 * Builds the print preparation status block in code and binds it to whatever data context it
 * inherits, using the properties Title, IsPreparing, StatusTone, StatusLabel, Description,
 * ActionCommand, HasAction and ActionLabel. Spacing, icon size and brushes follow live resource
 * lookups, while themes and font weight are read once when the block is built.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage : ContentPage
{
    /// <summary>
    /// Builds the print preparation status block: busy indicator or status badge,
    /// title and description, and the optional follow-up action button.
    /// </summary>
    private Control BuildPrintPreparationStatus()
    {
        var root = new StackPanel();
        // GetResourceObservable keeps the spacing in step if the resource changes later, for
        // example on a theme switch.
        root.Bind(StackPanel.SpacingProperty, root.GetResourceObservable("Pp.Space.4"));
        // The automation id follows the bound Title, so it changes whenever the title text
        // changes.
        root.Bind(AutomationProperties.AutomationIdProperty, new Binding("Title"));

        // The Auto column holds the indicator or badge, and the star column gives the texts the
        // remaining width.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        root.Children.Add(header);
        header.Bind(Grid.ColumnSpacingProperty, header.GetResourceObservable("Pp.Space.8"));

        var indicator = new LoadingIndicator();
        // No column is set, so the indicator sits in column 0 with the badge, and IsPreparing
        // decides which of the two is visible.
        header.Children.Add(indicator);
        indicator.Bind(WidthProperty, indicator.GetResourceObservable("Pp.Icon.SM"));
        indicator.Bind(HeightProperty, indicator.GetResourceObservable("Pp.Icon.SM"));
        // If the resource is missing or is not a ControlTheme, the as cast yields null.
        indicator.Theme = this.FindResource("Pp.Theme.LoadingIndicator.Default") as ControlTheme;
        indicator.Bind(LoadingIndicator.IsActiveProperty, new Binding("IsPreparing"));
        indicator.Bind(IsVisibleProperty, new Binding("IsPreparing"));

        var badge = new PpBadge();
        header.Children.Add(badge);
        badge.Theme = this.FindResource("Pp.Theme.Badge.Default") as ControlTheme;
        badge.Bind(PpBadge.ToneProperty, new Binding("StatusTone"));
        badge.IsCompact = true;
        badge.Bind(ContentControl.ContentProperty, new Binding("StatusLabel"));
        // The "!" prefix negates the bound value, so the badge shows only while IsPreparing is
        // false.
        badge.Bind(IsVisibleProperty, new Binding("!IsPreparing"));

        var texts = new StackPanel();
        header.Children.Add(texts);
        Grid.SetColumn(texts, 1);
        texts.Bind(StackPanel.SpacingProperty, texts.GetResourceObservable("Pp.Space.2"));

        var title = new TextBlock();
        texts.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Theme = this.FindResource("Pp.TextTheme.Caption") as ControlTheme;
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Pp.Brush.Text.Primary"));
        // The pattern check keeps the default weight when the resource is absent or not a
        // FontWeight.
        if (this.FindResource("Pp.FontWeight.SemiBold") is FontWeight semiBold)
        {
            title.FontWeight = semiBold;
        }

        var description = new TextBlock();
        texts.Children.Add(description);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Theme = this.FindResource("Pp.TextTheme.Meta") as ControlTheme;
        description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("Pp.Brush.Text.Body"));
        description.TextWrapping = TextWrapping.Wrap;

        var actionButton = new PpButton();
        root.Children.Add(actionButton);
        actionButton.Theme = this.FindResource("Pp.Theme.Button.BrandSoft") as ControlTheme;
        actionButton.HorizontalAlignment = HorizontalAlignment.Right;
        actionButton.Bind(Button.CommandProperty, new Binding("ActionCommand"));
        actionButton.Bind(IsVisibleProperty, new Binding("HasAction"));
        actionButton.Bind(AutomationProperties.NameProperty, new Binding("ActionLabel"));
        // This id is fixed, unlike the root's id, which is bound to Title.
        AutomationProperties.SetAutomationId(actionButton, "PrintPreparationActionButton");

        var actionText = new TextBlock();
        actionButton.Content = actionText;
        // The visible text and the automation name both come from ActionLabel.
        actionText.Bind(TextBlock.TextProperty, new Binding("ActionLabel"));

        // The block is returned unattached, and its bindings resolve once a parent supplies the
        // data context.
        return root;
    }
}
