/*
 * Builds Avalonia controls in code for the design page: a feature row, a text header and a
 * captioned select box. Each builder resolves theme and text markup extensions through the given
 * service provider and hands the result to SetOrBind. SetOrBind binds the value when the extension
 * yields a binding and sets it directly otherwise. Per-item properties bind to the row's own data
 * context. Commands and enabled state are read from the nearest ItemsControl's DataContext through
 * FromItemsControl.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    private static Control BuildFeatureRow(IServiceProvider serviceProvider)
    {
        var row = new PpFeatureRow();
        SetOrBind(row, StyledElement.ThemeProperty,
            new StaticResourceExtension("Pp.Theme.FeatureRow.Default").ProvideValue(serviceProvider));
        SetOrBind(row, PpFeatureRow.TitleProperty,
            new DesignTextExtension("FeatureName").ProvideValue(serviceProvider));
        SetOrBind(row, PpFeatureRow.DetailProperty,
            new DesignTextExtension("FeatureImpact", "DependencyNames").ProvideValue(serviceProvider));
        row[!PpFeatureRow.StateTextProperty] = new Binding("StateText");
        row[!PpFeatureRow.IsFeatureEnabledProperty] = new Binding("IsEnabled");
        row[!PpFeatureRow.HasErrorProperty] = new Binding("HasError");
        row[!PpFeatureRow.IsEditingProperty] = new Binding("IsEditing");
        // Both commands come from the ancestor list's view model, not from the item, so one
        // command instance serves every row; the item's Feature is sent as the parameter instead.
        row[!PpFeatureRow.EditCommandProperty] = FromItemsControl("DataContext.Features.EditCommand");
        row[!PpFeatureRow.ToggleCommandProperty] = FromItemsControl("DataContext.Features.ToggleCommand");
        row[!PpFeatureRow.CommandParameterProperty] = new Binding("Feature");
        row[!PpFeatureRow.EditAutomationIdProperty] = new Binding("EditAutomationId");
        row[!PpFeatureRow.ToggleAutomationIdProperty] = new Binding("ToggleAutomationId");
        // Disables the whole row, including its edit and toggle actions, whenever the ancestor's
        // Features.IsEnabled is false, regardless of the item's own IsEnabled.
        row[!InputElement.IsEnabledProperty] = FromItemsControl("DataContext.Features.IsEnabled");
        return row;
    }

    private static Control BuildCadBooleanHeader(IServiceProvider serviceProvider)
    {
        var header = new TextBlock();
        SetOrBind(header, TextBlock.TextProperty,
            new DesignTextExtension("CadBoolean").ProvideValue(serviceProvider));
        return header;
    }

    private static Control BuildSelectSetting(IServiceProvider serviceProvider)
    {
        // The indexer assigns the dynamic resources as bindings, so spacing and margin follow
        // later resource changes.
        var panel = new StackPanel
        {
            [!StackPanel.SpacingProperty] = new DynamicResourceExtension("Pp.Space.4").ProvideValue(serviceProvider),
            [!Layoutable.MarginProperty] = new DynamicResourceExtension("Pp.Thickness.Card").ProvideValue(serviceProvider),
        };
        // Alias for the panel's children; items appear in the order added, caption above select
        // box.
        var builder = panel.Children;

        var caption = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Title"),
            TextWrapping = TextWrapping.Wrap,
        };
        SetOrBind(caption, StyledElement.ThemeProperty,
            new StaticResourceExtension("Pp.TextTheme.Caption").ProvideValue(serviceProvider));
        builder.Add(caption);

        // Value is bound TwoWay so the user's choice writes back to the item, while Source
        // supplies the options.
        var selectBox = new PpSelectBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Source"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("Value")
            {
                Mode = BindingMode.TwoWay,
            },
            [!AutomationProperties.NameProperty] = new Binding("Title"),
            [!AutomationProperties.AutomationIdProperty] = new Binding("AutomationId"),
        };
        SetOrBind(selectBox, StyledElement.ThemeProperty,
            new StaticResourceExtension("Pp.Theme.SelectBox.Design").ProvideValue(serviceProvider));
        builder.Add(selectBox);

        return panel;
    }

    private static Binding FromItemsControl(string path)
    {
        // FindAncestor with AncestorType ItemsControl resolves the path against the nearest
        // ItemsControl above the target.
        return new Binding(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        };
    }

    private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        // Markup extensions may return a binding rather than a plain value, and assigning that
        // object with SetValue would not apply it as a binding.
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
