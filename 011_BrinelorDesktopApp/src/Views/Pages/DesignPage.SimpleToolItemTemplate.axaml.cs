/*
 * Turns each item of a tool list into a PpButton inside a WrapPanel, themed by a resource key
 * looked up when the button is made and bound by property name to the item's Label, IsSelected,
 * Command and AutomationId.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    private const string SimpleToolButtonThemeKey = "Pp.Theme.Button.SimpleTool";

    private static readonly IDataTemplate SimpleToolItemTemplate =
        new FuncDataTemplate<object>((_, _) => CreateSimpleToolButton());

    private static readonly ITemplate<Panel?> SimpleToolItemsPanel =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static PpButton CreateSimpleToolButton()
    {
        var button = new PpButton();

        // Without a running application, the key, or a ControlTheme under it, the button keeps its
        // default theme.
        if (Application.Current is { } app
            && app.TryFindResource(SimpleToolButtonThemeKey, out var theme)
            && theme is ControlTheme controlTheme)
        {
            button.Theme = controlTheme;
        }

        // Label feeds both visible content and accessible name.
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(PpButton.IsSelectedProperty, new Binding("IsSelected"));
        button.Bind(Button.CommandProperty, new Binding("Command"));
        button.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        return button;
    }
}
