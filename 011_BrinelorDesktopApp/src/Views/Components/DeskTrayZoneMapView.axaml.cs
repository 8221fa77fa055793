/*
 * Avalonia user control whose content is defined entirely in its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Brinelor.Desktop.App.Views.Components;

public partial class DeskTrayZoneMapView : UserControl
{
    /// <summary>
    /// Loading the XAML here builds the child controls; skipping it leaves the control empty.
    /// </summary>
    public DeskTrayZoneMapView() => AvaloniaXamlLoader.Load(this);
}
