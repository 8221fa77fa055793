/*
 * Builds the horizontal items panel and the per-item button template for a list of shapes that can
 * be added in the design page. Each item is a button wrapped in a panel. The button's command,
 * enabled state and compact mode come from the toolbar on the hosting ItemsControl's data context,
 * while its shape parameter and automation id come from the item itself. Localized text, icon,
 * name and tooltip come from design text lookups.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : Avalonia.Controls.ContentPage
{
    private static ITemplate<Panel?> CreateShapeItemsPanel()
    {
        return new FuncTemplate<Panel?>(() =>
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            // Spacing follows the resource key as a live observable, so it updates when the
            // resource changes.
            panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.4"));
            return panel;
        });
    }

    private IDataTemplate CreateShapeItemTemplate()
    {
        return new FuncDataTemplate<object?>((_, _) =>
        {
            // With a fully transparent background the panel still takes part in hit testing, so
            // its tooltip can show while the button itself is disabled by CanAddShape.
            var panel = new Panel
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
            };
            panel.Bind(PpToolTip.TipProperty, ToolbarBinding("DisabledToolTip"));

            var button = new PpButton();
            panel.Children.Add(button);

            // If the theme resource is missing, the button keeps its default theme.
            if (this.TryFindResource("Pp.Theme.Button.NativeTool", out var theme))
            {
                button.Theme = theme as ControlTheme;
            }

            button.Bind(PpButton.IsCompactProperty, ToolbarBinding("IsCompact"));
            button.Bind(Button.CommandProperty, ToolbarBinding("AddShapeCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding("Shape"));
            button.Bind(InputElement.IsEnabledProperty, ToolbarBinding("CanAddShape"));
            Apply(button, PpButton.IconSourceProperty, DesignText("CadShapeIcon"));
            Apply(button, ContentControl.ContentProperty, DesignText("CadShape"));
            Apply(button, AutomationProperties.NameProperty, DesignText("CadShape"));
            Apply(button, PpToolTip.TipProperty, DesignText("CadShape"));
            button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            return panel;
        });
    }

    /// <summary>
    /// The item's own data context is the shape item, so toolbar values are reached through the
    /// nearest ItemsControl ancestor, for example "IsCompact" becomes
    /// "DataContext.Toolbar.IsCompact".
    /// </summary>
    private static Binding ToolbarBinding(string property)
    {
        return new Binding($"DataContext.Toolbar.{property}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }

    private static object? DesignText(string key) => new DesignTextExtension(key).ProvideValue(null!);

    /// <summary>
    /// A design text lookup may yield either a binding or a plain value, so this binds the first
    /// and assigns the second directly.
    /// </summary>
    private static void Apply(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
