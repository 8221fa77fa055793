/*
 * Builds two Avalonia templates for the slicing page in code: a stacked summary of a workspace
 * modifier, and a three-column header for inspecting a selected slice layer. Most text and state
 * come from bindings resolved against each control's DataContext. Localized or workspace strings
 * come from markup extensions evaluated with the supplied service provider and applied through
 * ApplyMarkupValue. Secondary text brushes follow a theme resource.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage
{
    /// <summary>
    /// Each call returns a new control tree whose title binds to a "Title" property, so the data
    /// context is expected to expose one.
    /// </summary>
    private Control BuildWorkspaceModifierSummaryTemplate(IServiceProvider serviceProvider)
    {
        var titleText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Title"),
            FontWeight = FontWeight.SemiBold,
            FontSize = 11
        };

        var workspaceModifierSummaryText = new TextBlock
        {
            FontSize = 9,
            TextWrapping = TextWrapping.Wrap
        };
        // The extension's result may be either a binding or a plain value, so it goes through
        // ApplyMarkupValue rather than a direct assignment.
        ApplyMarkupValue(
            workspaceModifierSummaryText,
            TextBlock.TextProperty,
            new WorkspaceTextExtension("Modifier").ProvideValue(serviceProvider));
        // Binding to the resource observable lets the brush update when theme resources change
        // instead of keeping the value found at build time.
        workspaceModifierSummaryText.Bind(
            TextBlock.ForegroundProperty,
            workspaceModifierSummaryText.GetResourceObservable("Pp.Brush.Text.Secondary"));
        // The fixed automation id and the control-element override let UI automation locate this
        // summary text.
        AutomationProperties.SetAutomationId(workspaceModifierSummaryText, "WorkspaceModifierSummaryText");
        AutomationProperties.SetIsControlElementOverride(workspaceModifierSummaryText, true);

        return new StackPanel
        {
            Margin = new Thickness(2, 3, 2, 3),
            Children =
            {
                titleText,
                workspaceModifierSummaryText
            }
        };
    }

    private Control BuildSliceLayerInspectionHeaderTemplate(IServiceProvider serviceProvider)
    {
        // The auto, star and auto columns let the toggle and the detail stack keep their natural
        // widths, while the middle Z text takes the remaining space and trims with an ellipsis
        // when narrow.
        var sliders = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(0, GridUnitType.Auto),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(0, GridUnitType.Auto)
            },
            ColumnSpacing = 6,
            Margin = new Thickness(0, 2, 0, 2)
        };

        var singleLayerToggle = new PpCheckBox
        {
            Theme = (ControlTheme?)this.FindResource("Pp.Theme.CheckBox.Default"),
            [!ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding("ShowSingleLayerInspection"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The accessible name is a localized value, while the automation id below is bound so each
        // data item can supply its own.
        ApplyMarkupValue(
            singleLayerToggle,
            AutomationProperties.NameProperty,
            new LocExtension("Slice.ToggleLineVisibility").ProvideValue(serviceProvider));
        singleLayerToggle[!AutomationProperties.AutomationIdProperty] = new Avalonia.Data.Binding("ShowSingleLayerInspectionAutomationId");
        sliders.Children.Add(singleLayerToggle);

        sliders.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("SelectedSliceLayerZText"),
            [!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding("SelectedSliceLayerZColor"),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        var statsText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("SelectedSliceLayerStatsText"),
            FontSize = 9
        };
        statsText.Bind(TextBlock.ForegroundProperty, statsText.GetResourceObservable("Pp.Brush.Text.Secondary"));
        statsText.HorizontalAlignment = HorizontalAlignment.Right;

        sliders.Children.Add(new StackPanel
        {
            [Grid.ColumnProperty] = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("SelectedSliceLayerDetailText"),
                    FontSize = 9,
                    HorizontalAlignment = HorizontalAlignment.Right
                },
                statsText
            }
        });

        return sliders;
    }

    /// <summary>
    /// When the value is a binding, the property is bound to it and the method returns. Any other
    /// value, including null, is assigned directly with SetValue.
    /// </summary>
    private static void ApplyMarkupValue(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
            return;
        }

        target.SetValue(property, value);
    }
}
