using Avalonia;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Views.Components;

/// <summary>
/// Code-behind for the height colour-change panel; bindings resolve against the inherited
/// DataContext.
/// </summary>
public partial class HeightColorChangeSettingsView : UserControl
{
    // InitializeComponent and the HeightColorChangeRoot field are generated from the .axaml
    // (x:Class, x:Name) by Avalonia's name generator.
    public HeightColorChangeSettingsView()
    {
        InitializeComponent();
    }
}
