/*
 * Builds one row of a color-part list: a color swatch, a part label, a face count and a filament
 * slot picker in a four-column grid, all bound to the row's data context. Theme values come either
 * from live resource observables or from static resources resolved once through the service
 * provider.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage : ContentPage
{
    private partial class XamlClosure_70
    {
        /// <summary>
        /// The service provider must resolve every static resource and localization extension used
        /// below, because ProvideValue is called on it while the row is built.
        /// </summary>
        public static object Build_2(IServiceProvider serviceProvider)
        {
            // Only the second column is star-sized, so the label gets whatever width the other
            // three leave and is the one part that shrinks on narrow rows.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            // GetResourceObservable keeps these values tied to the resource, so they follow it if
            // it changes after the row exists.
            row.Bind(Grid.ColumnSpacingProperty, row.GetResourceObservable("Pp.Space.6"));
            row.Bind(Layoutable.MarginProperty, row.GetResourceObservable("Pp.Thickness.Inset2"));
            row.Bind(AutomationProperties.AutomationIdProperty, new Binding("RowAutomationId"));

            // The swatch is given no column, so it sits in column 0.
            var swatch = new Border();
            row.Children.Add(swatch);
            swatch.Bind(Layoutable.WidthProperty, swatch.GetResourceObservable("Pp.Icon.XS"));
            swatch.Bind(Layoutable.HeightProperty, swatch.GetResourceObservable("Pp.Icon.XS"));
            swatch.SetValue(Border.CornerRadiusProperty, new StaticResourceExtension("Pp.Radius.4").ProvideValue(serviceProvider));
            swatch.VerticalAlignment = VerticalAlignment.Center;
            // If SelectedSlotOption is null or the path fails, the fallback gives a transparent
            // background.
            swatch.Bind(Border.BackgroundProperty, new Binding("SelectedSlotOption.ColorHex") { FallbackValue = "Transparent" });
            swatch.Bind(Border.BorderBrushProperty, swatch.GetResourceObservable("Pp.Brush.Neutral.BorderCard"));
            swatch.SetValue(Border.BorderThicknessProperty, new StaticResourceExtension("Pp.Border.Hairline").ProvideValue(serviceProvider));

            var label = new TextBlock();
            row.Children.Add(label);
            Grid.SetColumn(label, 1);
            label.Bind(TextBlock.TextProperty, new Binding("PartLabel"));
            label.SetValue(StyledElement.ThemeProperty, new StaticResourceExtension("Pp.TextTheme.Micro").ProvideValue(serviceProvider));
            label.VerticalAlignment = VerticalAlignment.Center;
            // Trimming takes effect because column 1 limits the width, and the tooltip repeats
            // PartLabel so the full text stays reachable.
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.Bind(PpToolTip.TipProperty, new Binding("PartLabel"));
            label.Bind(AutomationProperties.AutomationIdProperty, new Binding("LabelAutomationId"));

            var faceCount = new TextBlock();
            row.Children.Add(faceCount);
            Grid.SetColumn(faceCount, 2);
            var faceCountText = new LocFormatExtension("Slice.FaceCount")
            {
                Path = "TriangleCount"
            }.ProvideValue(serviceProvider);
            // The localization extension may yield a binding or a finished value, so both cases
            // are handled; a binding keeps the text following TriangleCount.
            if (faceCountText is BindingBase faceCountBinding)
                faceCount.Bind(TextBlock.TextProperty, faceCountBinding);
            else
                faceCount.SetValue(TextBlock.TextProperty, faceCountText);
            faceCount.SetValue(StyledElement.ThemeProperty, new StaticResourceExtension("Pp.TextTheme.Micro").ProvideValue(serviceProvider));
            faceCount.VerticalAlignment = VerticalAlignment.Center;
            faceCount.Bind(TextBlock.ForegroundProperty, faceCount.GetResourceObservable("Pp.Brush.Text.Secondary"));

            var slotSelect = new PpSelectBox();
            row.Children.Add(slotSelect);
            Grid.SetColumn(slotSelect, 3);
            slotSelect.SetValue(StyledElement.ThemeProperty, new StaticResourceExtension("Pp.Theme.SelectBox.Default").ProvideValue(serviceProvider));
            slotSelect.Bind(Layoutable.WidthProperty, slotSelect.GetResourceObservable("Pp.NumericWidth.Select"));
            slotSelect.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilamentSlotOptions"));
            // TwoWay writes the user's pick back to SelectedSlotOption, which also drives the
            // swatch background above.
            slotSelect.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSlotOption") { Mode = BindingMode.TwoWay });
            var slotName = new LocFormatExtension("Slice.ColorPart.SlotName")
            {
                Path = "Name"
            }.ProvideValue(serviceProvider);
            // This uses the same binding-or-value handling to give the picker an accessible name
            // from Name.
            if (slotName is BindingBase slotNameBinding)
                slotSelect.Bind(AutomationProperties.NameProperty, slotNameBinding);
            else
                slotSelect.SetValue(AutomationProperties.NameProperty, slotName);
            slotSelect.Bind(AutomationProperties.AutomationIdProperty, new Binding("SelectAutomationId"));
            // Each item is built by Build_3 with the same service provider, and the cast yields
            // null if the result is not a Control.
            slotSelect.ItemTemplate = new FuncDataTemplate<FilamentSlotOption>((_, _) => Build_3(serviceProvider) as Control);

            return row;
        }
    }
}
