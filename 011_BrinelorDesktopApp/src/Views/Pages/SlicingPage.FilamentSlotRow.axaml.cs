/*
 * Builds the control row for one filament slot on the slicing page: a radio button, a color field
 * and a material select box laid out in a three-column grid. Every binding uses a relative path
 * and no source, so the row only works when its DataContext supplies DisplayName, IsSelected,
 * ColorHex, MaterialOptions, SelectedMaterial and the automation-id properties. Accessible names
 * for the color and material controls come from a localized format extension that is invoked from
 * code with a small service provider.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage : ContentPage
{
    /// <summary>
    /// Returns a new, unattached grid each call; the caller supplies the slot item as its
    /// DataContext.
    /// </summary>
    private Control BuildFilamentSlotRow()
    {
        Grid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
        };
        // Spacing follows the theme resource through an observable, so it tracks the resource if
        // it changes.
        grid.Bind(
            Grid.ColumnSpacingProperty,
            grid.GetResourceObservable("Pp.Space.8"));

        PpRadioButton slotButton = new();
        grid.Children.Add(slotButton);
        slotButton.Theme = this.FindResource("Pp.Theme.Radio.Default") as ControlTheme;
        // The shared group name makes radio buttons in all rows built here mutually exclusive, and
        // the two-way IsChecked binding writes each change back to the item's IsSelected.
        slotButton.GroupName = "Tina3ProFilamentSlots";
        slotButton.Bind(
            ContentControl.ContentProperty,
            new Binding("DisplayName"));
        slotButton.Bind(
            ToggleButton.IsCheckedProperty,
            new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        slotButton.VerticalAlignment = VerticalAlignment.Center;
        slotButton.Bind(
            AutomationProperties.NameProperty,
            new Binding("DisplayName"));
        slotButton.Bind(
            AutomationProperties.AutomationIdProperty,
            new Binding("SlotAutomationId"));

        PpColorField colorField = new();
        grid.Children.Add(colorField);
        Grid.SetColumn(colorField, 1);
        colorField.Theme = this.FindResource("Pp.Theme.ColorField.Default") as ControlTheme;
        // Width comes from the control-height resource, so the field is as wide as a standard
        // control is tall.
        colorField.Bind(
            Layoutable.WidthProperty,
            colorField.GetResourceObservable("Pp.ControlHeight.MD"));
        colorField.Bind(
            PpColorField.ValueProperty,
            new Binding("ColorHex") { Mode = BindingMode.TwoWay });
        // Only the color swatch is shown; the hex text is hidden.
        colorField.IsValueTextVisible = false;
        colorField.Bind(
            PpColorField.InputAutomationIdProperty,
            new Binding("ColorInputAutomationId"));
        colorField.Bind(
            PpColorField.PaletteAutomationIdProperty,
            new Binding("ColorPaletteAutomationId"));
        ApplyLocalizedName(colorField, "Slice.SlotColor");

        PpSelectBox materialBox = new();
        grid.Children.Add(materialBox);
        Grid.SetColumn(materialBox, 2);
        materialBox.Theme = this.FindResource("Pp.Theme.SelectBox.Default") as ControlTheme;
        materialBox.Bind(
            ItemsControl.ItemsSourceProperty,
            new Binding("MaterialOptions"));
        materialBox.Bind(
            SelectingItemsControl.SelectedItemProperty,
            new Binding("SelectedMaterial") { Mode = BindingMode.TwoWay });
        ApplyLocalizedName(materialBox, "Slice.SlotMaterial");
        materialBox.Bind(
            AutomationProperties.AutomationIdProperty,
            new Binding("MaterialAutomationId"));

        return grid;
    }

    private static void ApplyLocalizedName(Control target, string key)
    {
        // ProvideValue is called by hand because no XAML loader runs here, so the target has to be
        // supplied explicitly.
        LocFormatExtension extension = new(key) { Path = "DisplayName" };
        object? value = extension.ProvideValue(
            new ValueTargetProvider(target, AutomationProperties.NameProperty));
        // The extension may return a binding, which is attached so the name can update, or a plain
        // value, which is set once.
        if (value is BindingBase binding)
        {
            target.Bind(AutomationProperties.NameProperty, binding);
            return;
        }

        target.SetValue(AutomationProperties.NameProperty, value);
    }

    /// <summary>
    /// Answers only IProvideValueTarget requests with itself and returns null for any other service
    /// type.
    /// </summary>
    private sealed class ValueTargetProvider : IServiceProvider, IProvideValueTarget
    {
        public ValueTargetProvider(object targetObject, AvaloniaProperty targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        public object? GetService(Type serviceType)
        {
            return serviceType == typeof(IProvideValueTarget) ? this : null;
        }
    }
}
