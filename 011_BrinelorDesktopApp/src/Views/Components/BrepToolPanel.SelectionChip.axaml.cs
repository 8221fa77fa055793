/*
 * Builds, in code, the chip shown for one selected item: a badge, a trimmed label and a remove
 * button in a three-column grid. Item data comes from bindings on the chip's data context (Label,
 * Badge, AutomationId, RemoveAutomationId). Brushes, sizes and padding are bound to resource
 * observables so they follow resource changes, while corner radii and text themes are read once
 * when the chip is built. The remove button calls a command found on the nearest enclosing
 * UserControl and passes the item itself.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Components;

/// <summary>Selection-scoped BREP tool strip.</summary>
public sealed partial class BrepToolPanel : UserControl
{

    /// <summary>Builds one selection entry: badge, label and a remove button.</summary>
    private Control BuildSelectionChip(IServiceProvider services)
    {
        var chip = new Border { CornerRadius = Resource<CornerRadius>("Pp.Radius.8") };
        BindResource(chip, Border.BackgroundProperty, "Pp.Brush.Neutral.Surface");
        BindResource(chip, Decorator.PaddingProperty, "Pp.Thickness.BadgeCompact");
        chip.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        chip.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        // The Auto columns size the badge and button to their content, so the star column gives
        // the label only the remaining width and its ellipsis trimming applies when space runs
        // short.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        chip.Child = layout;
        BindResource(layout, Grid.ColumnSpacingProperty, "Pp.Space.8");

        var badge = new Border
        {
            CornerRadius = Resource<CornerRadius>("Pp.Radius.Full"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(badge, Layoutable.WidthProperty, "Pp.Icon.MD");
        BindResource(badge, Layoutable.HeightProperty, "Pp.Icon.MD");
        BindResource(badge, Border.BackgroundProperty, "Pp.Brush.Brand.Primary");

        var badgeText = new TextBlock
        {
            Theme = Resource<ControlTheme>("Pp.TextTheme.Micro"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        BindResource(badgeText, TextBlock.ForegroundProperty, "Pp.Brush.Text.OnPrimary");
        badge.Child = badgeText;
        layout.Children.Add(badge);

        var label = new TextBlock
        {
            Theme = Resource<ControlTheme>("Pp.TextTheme.Caption"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(label, 1);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // The tooltip repeats the full label because the visible text may be cut off.
        label.Bind(PpToolTip.TipProperty, new Binding("Label"));
        layout.Children.Add(label);

        var remove = new PpIconButton
        {
            Theme = Resource<ControlTheme>("Pp.Theme.IconButton.Default"),
            Size = PpIconButtonSize.Inline24,
        };
        Grid.SetColumn(remove, 2);
        // The command lives on the ancestor UserControl's data context, not the item's, so this
        // binding only resolves once the chip is in the visual tree under that control.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveBrepSelectionCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // A path-less binding yields the data context itself, so the command receives the item
        // being removed.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        // Each LocExtension result goes through ApplyValue, so it works whether ProvideValue
        // returns a binding or a plain value.
        ApplyValue(remove, PpIconButton.AutomationNameProperty, new LocExtension("Brep.Selection.Remove").ProvideValue(services));
        ApplyValue(remove, PpToolTip.TipProperty, new LocExtension("Brep.Selection.Remove").ProvideValue(services));
        remove.Bind(AutomationProperties.AutomationIdProperty, new Binding("RemoveAutomationId"));

        var icon = new PpIcon();
        BindResource(icon, SvgIcon.SourceProperty, "Pp.Icon.Window.Close");
        BindResource(icon, Layoutable.WidthProperty, "Pp.Icon.SM");
        BindResource(icon, Layoutable.HeightProperty, "Pp.Icon.SM");
        remove.Content = icon;
        layout.Children.Add(remove);

        return chip;
    }

    /// <summary>
    /// Resolved once from this control when called, so later resource changes do not reach values
    /// read this way.
    /// </summary>
    private T Resource<T>(string key) => (T)this.FindResource(key)!;

    /// <summary>
    /// Unlike Resource, the observable pushes a new value whenever the resource under this key
    /// changes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));

    private static void ApplyValue(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
