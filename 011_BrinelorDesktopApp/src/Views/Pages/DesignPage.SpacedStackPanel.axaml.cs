/*
 * Builds a stack panel whose gap between children comes from a shared resource rather than a fixed
 * number.
 */
using System.Buffers;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using AvaRectangle = Avalonia.Controls.Shapes.Rectangle;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{

    private static StackPanel BuildSpacedStackPanel()
    {
        var panel = new StackPanel();
        // Binding, not a one-time lookup, lets the spacing follow the "Pp.Space.8" resource as the
        // panel's resource scope supplies or changes it.
        panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.8"));
        return panel;
    }
}
