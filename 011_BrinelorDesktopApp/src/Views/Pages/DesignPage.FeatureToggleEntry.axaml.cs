/*
 * Builds the design page's feature toggle controls in code rather than markup. Each check box uses
 * the default check box theme, and its checked state binds two-way to the data context's
 * IsChecked. The full entry adds a dependencies text and a danger notice, which shows only while
 * HasBlockedReason is true. Markup extensions evaluated against a caller-supplied service provider
 * supply the localized labels, and SetProvided applies each result.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    /// <summary>
    /// The Label binding feeds both the visible content and the accessible name, so assistive tools
    /// announce the same text that is shown.
    /// </summary>
    private Control BuildFeatureToggle()
    {
        var checkBox = new PpCheckBox
        {
            Theme = this.FindResource("Pp.Theme.CheckBox.Default") as ControlTheme,
            [!ContentControl.ContentProperty] = new Binding("Label"),
            [!ToggleButton.IsCheckedProperty] = new Binding("IsChecked") { Mode = BindingMode.TwoWay },
            [!AutomationProperties.NameProperty] = new Binding("Label"),
            [!AutomationProperties.AutomationIdProperty] = new Binding("AutomationId")
        };
        return checkBox;
    }

    private Control BuildFeatureEntry(IServiceProvider serviceProvider)
    {
        var content = new StackPanel();
        // Binding to the resource observable keeps the spacing in step with later changes to the
        // Pp.Space.4 resource.
        content.Bind(StackPanel.SpacingProperty, content.GetResourceObservable("Pp.Space.4"));
        var checkBox = new PpCheckBox
        {
            Theme = this.FindResource("Pp.Theme.CheckBox.Default") as ControlTheme,
            [!ToggleButton.IsCheckedProperty] = new Binding("IsChecked") { Mode = BindingMode.TwoWay },
            [!AutomationProperties.AutomationIdProperty] = new Binding("AutomationId")
        };
        // ProvideValue may return either a binding or a plain value, so SetProvided decides how to
        // apply it.
        SetProvided(checkBox, ContentControl.ContentProperty, new DesignTextExtension("FeatureName").ProvideValue(serviceProvider));
        SetProvided(checkBox, AutomationProperties.NameProperty, new DesignTextExtension("FeatureName").ProvideValue(serviceProvider));
        content.Children.Add(checkBox);
        var dependenciesText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DependenciesText"),
            Theme = this.FindResource("Pp.TextTheme.DesignHelp") as ControlTheme,
            TextWrapping = TextWrapping.Wrap
        };
        SetProvided(dependenciesText, AutomationProperties.NameProperty, new LocExtension("Feature.Dependencies").ProvideValue(serviceProvider));
        content.Children.Add(dependenciesText);
        var blockedNotice = new PpInlineNotice
        {
            Kind = PpNoticeKind.Danger,
            Theme = this.FindResource("Pp.Theme.InlineNotice.Design") as ControlTheme,
            [!PpInlineNotice.MessageProperty] = new Binding("BlockedReason"),
            [!Visual.IsVisibleProperty] = new Binding("HasBlockedReason"),
            [!AutomationProperties.AutomationIdProperty] = new Binding("AutomationId")
        };
        content.Children.Add(blockedNotice);
        return content;
    }

    private Control BuildColumnsPanel()
    {
        var panel = new UniformGrid();
        // With Rows fixed at 1 and Columns unset, every child is placed in a single row; Template
        // priority still lets a local value override it.
        panel.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
        panel.Bind(UniformGrid.ColumnSpacingProperty, panel.GetResourceObservable("Pp.Space.8"));
        return panel;
    }

    /// <summary>
    /// Binding results are attached with Bind, while any other result, including null, is assigned
    /// directly.
    /// </summary>
    private static void SetProvided(AvaloniaObject target, AvaloniaProperty property, object? value)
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
