/*
 * Builds, in code, a vertical pair of buttons that switch the page to the general design, bound by
 * property name to the DataContext the panel inherits. The two buttons differ only in theme
 * resource, and IsIconOnly decides which one is shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    /// <summary>
    /// For any boolean IsIconOnly value exactly one child is visible, because the two visibility
    /// bindings negate each other while content, command, enabled state and automation bindings are
    /// identical.
    /// </summary>
    private Control BuildDesignModeButtons()
    {
        // The StackPanel defaults to vertical orientation, and a hidden child takes no layout
        // space, so only one button slot appears.
        return new StackPanel
        {
            Children =
            {
                new PpButton
                {
                    // A leading "!" in a binding path negates the bound boolean. So this button
                    // shows when IsIconOnly is false, and it is disabled while IsGeneralDesign is
                    // true, so the mode already active can't be chosen again.
                    Theme = (ControlTheme)this.FindResource("Pp.Theme.Button.DesignSoft")!,
                    [!Visual.IsVisibleProperty] = new Binding("!IsIconOnly"),
                    [!ContentControl.ContentProperty] = new Binding("General"),
                    [!Button.CommandProperty] = new Binding("SetGeneralDesignCommand"),
                    [!Button.IsEnabledProperty] = new Binding("!IsGeneralDesign"),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    [!Avalonia.Automation.AutomationProperties.NameProperty] = new Binding("General"),
                    [!Avalonia.Automation.AutomationProperties.AutomationIdProperty] = new Binding("AutomationId")
                },
                new PpButton
                {
                    Theme = (ControlTheme)this.FindResource("Pp.Theme.Button.DesignDanger")!,
                    [!Visual.IsVisibleProperty] = new Binding("IsIconOnly"),
                    [!ContentControl.ContentProperty] = new Binding("General"),
                    [!Button.CommandProperty] = new Binding("SetGeneralDesignCommand"),
                    [!Button.IsEnabledProperty] = new Binding("!IsGeneralDesign"),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    [!Avalonia.Automation.AutomationProperties.NameProperty] = new Binding("General"),
                    [!Avalonia.Automation.AutomationProperties.AutomationIdProperty] = new Binding("AutomationId")
                }
            }
        };
    }
}
