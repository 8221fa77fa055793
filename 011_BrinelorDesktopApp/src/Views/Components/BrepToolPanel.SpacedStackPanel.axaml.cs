/*
 * Forwards the union and cut routed handlers as argument-free events raised by the panel, and
 * builds stack panels whose spacing tracks the Pp.Space.8 resource.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Brinelor.Desktop.App.Views.Components;

public sealed partial class BrepToolPanel : UserControl
{
    public event EventHandler? BoolUnionRequested;
    public event EventHandler? BoolCutRequested;

    void OnBoolUnion(object? sender, RoutedEventArgs e) => BoolUnionRequested?.Invoke(this, EventArgs.Empty);
    void OnBoolCut(object? sender, RoutedEventArgs e) => BoolCutRequested?.Invoke(this, EventArgs.Empty);

    internal static StackPanel CreateSpacedStackPanel()
    {
        var panel = new StackPanel();
        // Binding to the resource observable, instead of reading the value once, lets the spacing
        // follow later changes to that resource.
        panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.8"));
        return panel;
    }
}
