/*
 * Builds, in code, one row of a selectable list of feature inputs: a name button, a tone badge, a
 * hidden marker and a remove button in four grid columns. Per-row values bind to the row's own
 * data item, while commands and page-wide flags come from the data context of the enclosing
 * PpSelectionList through ListBinding. Localized texts go through SetLocalized, which needs the
 * service provider passed to the builder.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Input;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Microsoft.Extensions.DependencyInjection;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    /// <summary>
    /// Reads no item data itself; every value is bound, so the row follows whatever item becomes
    /// its DataContext.
    /// </summary>
    private Control BuildFeatureInputRow(IServiceProvider serviceProvider)
    {
        // The star column takes the leftover width, so a long name is trimmed with an ellipsis
        // instead of pushing the badge and buttons out of view.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto")
        };
        // Bound to the resource rather than read once, so the spacing follows later resource
        // changes.
        row.Bind(Grid.ColumnSpacingProperty, row.GetResourceObservable("Pp.Space.4"));

        // Selects the input; the caption shows its name.
        var selectButton = new PpButton
        {
            Theme = this.FindResource("Pp.Theme.Button.DesignTreeRow") as ControlTheme
        };
        row.Children.Add(selectButton);
        // The command comes from the list's view model, while the parameter is only the item's Id.
        selectButton.Bind(Button.CommandProperty, ListBinding("ViewModel.SelectInputCommand"));
        selectButton.Bind(Button.CommandParameterProperty, new Binding("Id"));
        selectButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        selectButton.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));
        selectButton.Bind(PpToolTip.TipProperty, new Binding("DisplayName"));
        // BoolConverters.And makes the button enabled only when the item's IsEnabled and the
        // list-level IsInteractive are both true; either one false disables it.
        selectButton.Bind(InputElement.IsEnabledProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("IsEnabled"),
                ListBinding("ViewModel.IsInteractive")
            }
        });

        var caption = new TextBlock
        {
            Theme = this.FindResource("Pp.TextTheme.Caption") as ControlTheme,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        caption.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        selectButton.Content = caption;

        var badge = new PpBadge
        {
            Theme = this.FindResource("Pp.Theme.Badge.Default") as ControlTheme,
            IsCompact = true
        };
        row.Children.Add(badge);
        Grid.SetColumn(badge, 1);
        badge.Bind(PpBadge.ToneProperty, new Binding("Tone"));
        badge.Bind(ContentControl.ContentProperty, new Binding("BadgeText"));

        // Shown while the input is hidden.
        var hiddenIcon = new PpIcon();
        row.Children.Add(hiddenIcon);
        Grid.SetColumn(hiddenIcon, 2);
        hiddenIcon.Bind(SvgIcon.SourceProperty, hiddenIcon.GetResourceObservable("Pp.Icon.Action.VisibilityOff"));
        hiddenIcon.Bind(Layoutable.WidthProperty, hiddenIcon.GetResourceObservable("Pp.Icon.SM"));
        hiddenIcon.Bind(Layoutable.HeightProperty, hiddenIcon.GetResourceObservable("Pp.Icon.SM"));
        hiddenIcon.Bind(Visual.IsVisibleProperty, new Binding("IsHidden"));
        // The icon shows no text, so it gets a localized automation name for screen readers.
        SetLocalized(hiddenIcon, AutomationProperties.NameProperty, "Control.Hidden", serviceProvider);

        var removeButton = new PpIconButton
        {
            Theme = this.FindResource("Pp.Theme.IconButton.Default") as ControlTheme,
            Size = PpIconButtonSize.Inline24
        };
        row.Children.Add(removeButton);
        Grid.SetColumn(removeButton, 3);
        removeButton.Bind(Visual.IsVisibleProperty, new Binding("CanRemove"));
        // The button is shown per item through CanRemove, but enabled only while the list's view
        // model is editable.
        removeButton.Bind(InputElement.IsEnabledProperty, ListBinding("ViewModel.IsEditable"));
        removeButton.Bind(Button.CommandProperty, ListBinding("ViewModel.RemoveInputCommand"));
        // An empty path passes the whole data item, unlike the select button, which passes only
        // its Id.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        removeButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("RemoveAutomationId"));
        // The same key feeds both the automation name and the tooltip.
        SetLocalized(removeButton, PpIconButton.AutomationNameProperty, "Design.Feature.RemoveInput", serviceProvider);
        SetLocalized(removeButton, PpToolTip.TipProperty, "Design.Feature.RemoveInput", serviceProvider);

        var closeIcon = new PpIcon();
        closeIcon.Bind(SvgIcon.SourceProperty, closeIcon.GetResourceObservable("Pp.Icon.Window.Close"));
        closeIcon.Bind(Layoutable.WidthProperty, closeIcon.GetResourceObservable("Pp.Icon.SM"));
        closeIcon.Bind(Layoutable.HeightProperty, closeIcon.GetResourceObservable("Pp.Icon.SM"));
        removeButton.Content = closeIcon;

        return row;
    }

    /// <summary>
    /// Prefixes the path with DataContext and resolves it on the nearest PpSelectionList ancestor,
    /// so "ViewModel.IsEditable" reads DataContext.ViewModel.IsEditable of that list; it resolves
    /// only once the row sits inside such a list.
    /// </summary>
    private static Binding ListBinding(string path)
    {
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(PpSelectionList)
            }
        };
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        var value = new LocExtension(key).ProvideValue(serviceProvider);
        // The extension may return a binding, which must be bound, or a plain value, which is set
        // directly.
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
