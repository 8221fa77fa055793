/*
 * Builds the controls for a tool list: a wrapping panel host, a themed tool button and a caption
 * text block. Their bindings name no source, so they read Child, IsSelected, Command, AutomationId
 * and Text from each control's data context.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    private static Control CreateToolPanel()
    {
        return new WrapPanel();
    }

    private Control CreateToolButton()
    {
        var button = new PpButton
        {
            Theme = this.FindResource("Pp.Theme.Button.SimpleTool") as ControlTheme
        };
        button.Bind(ContentControl.ContentProperty, new Binding("Child"));
        button.Bind(PpButton.IsSelectedProperty, new Binding("IsSelected"));
        button.Bind(Button.CommandProperty, new Binding("Command"));
        // The accessible name comes from the same Child value that the button displays.
        button.Bind(AutomationProperties.NameProperty, new Binding("Child"));
        button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        return button;
    }

    private static Control CreateToolCaption()
    {
        var caption = new TextBlock();
        caption.Bind(TextBlock.TextProperty, new Binding("Text"));
        return caption;
    }
}
