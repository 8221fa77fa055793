/*
 * Avalonia user control whose visual content is defined in paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AiCadBuildSpacePicker : UserControl
{
    public AiCadBuildSpacePicker()
    {
        // Loads the XAML-defined content; without this call the control stays empty.
        InitializeComponent();
    }
}
