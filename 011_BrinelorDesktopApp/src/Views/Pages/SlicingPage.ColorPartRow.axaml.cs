/*
 * Builds, in code, one row of the slicing page that shows a coloured model part: a swatch, the
 * part name, its face count, and a filament slot picker spanning the row below. Every control
 * binds by path against the row's inherited data context, so the same builder serves any item
 * exposing those property names. Three helpers apply values in different ways: BindResource
 * follows resource changes live, SetStaticResource copies a value once when the row is built, and
 * SetMarkupValue accepts whatever a localisation markup extension produced.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage : ContentPage
{
    /// <summary>
    /// Строка цветной части: образец цвета слота, имя части, число граней и выбор слота филамента.
    /// </summary>
    private Grid BuildColorPartRow(IServiceProvider serviceProvider)
    {
        // Column 1 takes the leftover width, so only the name shrinks when space is tight; row 1
        // holds the picker alone.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        BindResource(grid, Grid.ColumnSpacingProperty, "Pp.Space.6");
        BindResource(grid, Grid.RowSpacingProperty, "Pp.Space.4");
        BindResource(grid, Layoutable.MarginProperty, "Pp.Thickness.Inset2");
        grid.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        var swatch = new Border { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(swatch);
        BindResource(swatch, Layoutable.WidthProperty, "Pp.Icon.XS");
        BindResource(swatch, Layoutable.HeightProperty, "Pp.Icon.XS");
        SetStaticResource(swatch, Border.CornerRadiusProperty, "Pp.Radius.4");
        // With no selected slot the binding yields transparent, leaving only the hairline border
        // as an empty outline.
        swatch.Bind(Border.BackgroundProperty, new Binding("SelectedSlot.Brush") { FallbackValue = Brushes.Transparent });
        BindResource(swatch, Border.BorderBrushProperty, "Pp.Brush.Neutral.BorderCard");
        SetStaticResource(swatch, Border.BorderThicknessProperty, "Pp.Border.Hairline");

        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        grid.Children.Add(nameText);
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        SetStaticResource(nameText, StyledElement.ThemeProperty, "Pp.TextTheme.Micro");
        nameText.Bind(PpToolTip.TipProperty, new Binding("Name"));
        nameText.Bind(AutomationProperties.AutomationIdProperty, new Binding("NameAutomationId"));

        var faceCountText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(faceCountText);
        Grid.SetColumn(faceCountText, 2);
        // The markup extension is evaluated by hand here, and SetMarkupValue copes with either a
        // binding or a plain value as its result.
        SetMarkupValue(faceCountText, TextBlock.TextProperty,
            new LocFormatExtension("Slice.FaceCount") { Path = "TriangleCount" }.ProvideValue(serviceProvider));
        SetStaticResource(faceCountText, StyledElement.ThemeProperty, "Pp.TextTheme.Micro");
        BindResource(faceCountText, TextBlock.ForegroundProperty, "Pp.Brush.Text.Secondary");

        var slotSelect = new PpSelectBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<FilamentSlotOption>((_, _) => BuildFilamentSlotOptionContent(serviceProvider)),
        };
        grid.Children.Add(slotSelect);
        Grid.SetRow(slotSelect, 1);
        Grid.SetColumnSpan(slotSelect, 3);
        SetStaticResource(slotSelect, StyledElement.ThemeProperty, "Pp.Theme.SelectBox.Default");
        slotSelect.Bind(ItemsControl.ItemsSourceProperty, new Binding("SlotOptions"));
        // Two-way, so a pick writes back to SelectedSlot, which in turn recolours the swatch
        // through its Brush binding.
        slotSelect.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSlot") { Mode = BindingMode.TwoWay });
        SetMarkupValue(slotSelect, AutomationProperties.NameProperty,
            new LocFormatExtension("Slice.ColorPart.SlotName") { Path = "Name" }.ProvideValue(serviceProvider));
        slotSelect.Bind(AutomationProperties.AutomationIdProperty, new Binding("SlotAutomationId"));

        return grid;
    }

    /// <summary>
    /// The observable pushes a new value whenever the resource under this key changes, for example
    /// on a theme switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    private void SetStaticResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The lookup starts from the page, not the target, and runs once; a missing key leaves the
        // property at its default without error.
        if (this.TryFindResource(key, out var value))
        {
            target.SetValue(property, value);
        }
    }

    private static void SetMarkupValue(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        // A binding is attached so it tracks its source; any other result, including null, is
        // stored as a fixed value.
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
