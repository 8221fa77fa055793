/*
 * Avalonia user control whose content is defined entirely in its markup.
 */
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Views.Components;

public partial class DoorSignPatternToolsView : UserControl
{
    public DoorSignPatternToolsView()
    {
        // Loads the paired markup; without it the control renders empty.
        InitializeComponent();
    }
}
