/*
 * Builds in code the design page's quick-design template picker: one card-style button per
 * template, and the responsive panel that lays those buttons out. Looks come from theme and
 * resource keys found on the page. Data comes through bindings to each item's Id, Tone and
 * AutomationId, while the enabled state comes from the enclosing ItemsControl. Template names
 * reach both the accessible name and the visible caption through one helper that accepts either a
 * binding or a plain value.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    private Control BuildQuickDesignTemplateButton()
    {
        var button = new PpButton
        {
            Theme = this.FindResource("Pp.Theme.Button.DesignTemplate") as ControlTheme,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        button.AddHandler(
            Button.ClickEvent,
            QuickDesignTemplate_OnClick,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The button's own DataContext is the template item, so the binding climbs to the nearest
        // ItemsControl to reach the picker-wide IsTemplatePickerEnabled flag on its DataContext.
        button.Bind(
            InputElement.IsEnabledProperty,
            new Binding("DataContext.QuickDesign.IsTemplatePickerEnabled")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
        ApplyTemplateName(button, AutomationProperties.NameProperty);
        button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        var content = new StackPanel();
        button.Content = content;
        // A resource observable, unlike the one-time FindResource calls, keeps the spacing updated
        // if the resource value changes later.
        content.Bind(StackPanel.SpacingProperty, content.GetResourceObservable("Pp.Space.2"));

        var cover = new PpTemplateCover();
        content.Children.Add(cover);
        cover.Theme = this.FindResource("Pp.Theme.TemplateCover.Default") as ControlTheme;
        cover.Bind(Layoutable.HeightProperty, cover.GetResourceObservable("Pp.ControlHeight.XL"));
        cover.SetValue(PpTemplateCover.CoverRadiusProperty, this.FindResource("Pp.Radius.8"));
        cover.Bind(PpTemplateCover.TemplateIdProperty, new Binding("Id"));
        cover.Bind(PpTemplateCover.ToneProperty, new Binding("Tone"));
        // With hit testing off, pointer input passes through the cover to the button, so a press
        // on the picture still clicks the card.
        cover.IsHitTestVisible = false;

        var title = new TextBlock();
        content.Children.Add(title);
        title.Theme = this.FindResource("Pp.TextTheme.Micro") as ControlTheme;
        ApplyTemplateName(title, TextBlock.TextProperty);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.HorizontalAlignment = HorizontalAlignment.Center;

        return button;
    }

    private PpResponsiveCardPanel BuildQuickDesignTemplatePanel()
    {
        var panel = new PpResponsiveCardPanel();
        // All three column counts are 2, so the width thresholds below switch between identical
        // layouts. Template priority lets a later local value override these defaults.
        panel.SetValue(PpResponsiveCardPanel.CompactColumnsProperty, 2, BindingPriority.Template);
        panel.SetValue(PpResponsiveCardPanel.RegularColumnsProperty, 2, BindingPriority.Template);
        panel.SetValue(PpResponsiveCardPanel.ReferenceColumnsProperty, 2, BindingPriority.Template);
        panel.SetValue(
            PpResponsiveCardPanel.RegularThresholdProperty,
            this.FindResource("Pp.Grid.RegularThreshold"),
            BindingPriority.Template);
        panel.SetValue(
            PpResponsiveCardPanel.ReferenceThresholdProperty,
            this.FindResource("Pp.Grid.ReferenceThreshold"),
            BindingPriority.Template);
        panel.Bind(PpResponsiveCardPanel.ColumnGapProperty, panel.GetResourceObservable("Pp.Space.8"));
        panel.Bind(PpResponsiveCardPanel.RowGapProperty, panel.GetResourceObservable("Pp.Space.8"));
        panel.SetValue(PpResponsiveCardPanel.AutoItemHeightProperty, true, BindingPriority.Template);
        panel.Bind(PpResponsiveCardPanel.ItemHeightProperty, panel.GetResourceObservable("Pp.ControlHeight.XL"));
        return panel;
    }

    /// <summary>
    /// The extension may return a binding or a finished value, and each needs a different call. A
    /// binding tracks later changes, while a value is set once.
    /// </summary>
    private static void ApplyTemplateName(AvaloniaObject target, AvaloniaProperty property)
    {
        // MarkupTarget tells the extension which object and property the result is meant for.
        var value = new TemplateNameExtension().ProvideValue(new MarkupTarget(target, property));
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
