/*
 * Builds, in code, the item panels and data templates that this panel's item lists use: vertical
 * stacks spaced from theme resources, a wrapping panel, themed buttons bound to each item's Label,
 * Command, IsEnabled and AutomationId, and bullet-style help lines. The list-row and soft-button
 * templates share one button builder and differ only in theme key and stretching.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.ViewModels.Workspace;
using Application = Avalonia.Application;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AiCadDesignPanel : UserControl
{

    private ITemplate<Panel?> CreateDesignListItemsPanel() => CreateSpacedStackItemsPanel("Pp.Space.2");

    private ITemplate<Panel?> CreateDesignActionItemsPanel() => CreateSpacedStackItemsPanel("Pp.Space.4");

    private static ITemplate<Panel?> CreateWrapItemsPanel() => new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// List rows keep their natural width, while soft buttons stretch across the panel.
    /// </summary>
    private IDataTemplate CreateDesignListRowTemplate() =>
        CreateDesignButtonTemplate("Pp.Theme.Button.DesignListRow", stretch: false);

    private IDataTemplate CreateDesignSoftButtonTemplate() =>
        CreateDesignButtonTemplate("Pp.Theme.Button.DesignSoft", stretch: true);

    private IDataTemplate CreateHelpLineTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock
            {
                Theme = this.FindResource("Pp.TextTheme.DesignHelp") as ControlTheme
            };
            // A path-less binding takes the item itself, so an item "Save" shows as "· Save".
            text.Bind(TextBlock.TextProperty, new Binding { StringFormat = "· {0}" });
            text.TextWrapping = TextWrapping.Wrap;
            return text;
        });
    }

    private static ITemplate<Panel?> CreateSpacedStackItemsPanel(string spacingKey)
    {
        return new FuncTemplate<Panel?>(() =>
        {
            var panel = new StackPanel();
            // Bound to a resource observable rather than read once, so spacing follows later
            // resource changes.
            panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable(spacingKey));
            return panel;
        });
    }

    private IDataTemplate CreateDesignButtonTemplate(string themeKey, bool stretch)
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var button = new PpButton
            {
                Theme = this.FindResource(themeKey) as ControlTheme
            };
            if (stretch)
            {
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            // Bindings resolve by property name against each item's DataContext.
            button.Bind(ContentControl.ContentProperty, new Binding("Label"));
            button.Bind(Button.CommandProperty, new Binding("Command"));
            button.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            // Label doubles as the accessible name, keeping screen-reader text in step with the
            // visible text.
            button.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
            return button;
        });
    }
}
