/*
 * Builds a horizontal color swatch with a text label entirely in code, plus a data template for
 * color part rows. Sizes, spacing and border brush follow theme resources dynamically, while the
 * swatch fill and text bind to the data context's Brush and Label values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage : ContentPage
{
    private Control BuildColorSwatchLabel()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        panel[!StackPanel.SpacingProperty] = new DynamicResourceExtension("Pp.Space.6");

        var swatch = new Border
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        swatch[!Layoutable.WidthProperty] = new DynamicResourceExtension("Pp.Icon.XS");
        swatch[!Layoutable.HeightProperty] = new DynamicResourceExtension("Pp.Icon.XS");
        // Looked up once when the control is built, so a later theme change won't update it; if
        // the resource is absent or not a CornerRadius, the default radius stays.
        if (this.TryFindResource("Pp.Radius.4", out var radius) && radius is CornerRadius cornerRadius)
        {
            swatch.CornerRadius = cornerRadius;
        }
        // Binding path resolves against whatever DataContext the hosting template supplies.
        swatch[!Border.BackgroundProperty] = new Binding("Brush");
        swatch[!Border.BorderBrushProperty] = new DynamicResourceExtension("Pp.Brush.Neutral.BorderCard");
        if (this.TryFindResource("Pp.Border.Hairline", out var thickness) && thickness is Thickness borderThickness)
        {
            swatch.BorderThickness = borderThickness;
        }
        panel.Children.Add(swatch);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        label[!TextBlock.TextProperty] = new Binding("Label");
        panel.Children.Add(label);

        return panel;
    }

    private IDataTemplate CreateColorPartRowTemplate()
    {
        // Both lambda arguments are discarded, so the row gets its data only through DataContext
        // bindings, not the item passed in.
        return new FuncDataTemplate<SliceColorPartRow>((_, _) => BuildColorPartRowContent());
    }
}
