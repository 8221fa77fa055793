using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Brinelor.Desktop.App.Views.Components;

/// <summary>
/// Code-behind for the height colour-change panel; bindings resolve against the inherited
/// DataContext.
/// </summary>
public class HeightColorChangeSettingsView : UserControl
{
    internal UserControl HeightColorChangeRoot;

    public HeightColorChangeSettingsView()
    {
        InitializeComponent();
    }

    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load( this);
        }
        var nameScope = this.FindNameScope();
        HeightColorChangeRoot = nameScope?.Find<UserControl>("HeightColorChangeRoot");
    }
}
