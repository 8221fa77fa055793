/*
 * Code-behind for a user control whose constructor only loads its markup-defined content.
 */
using Avalonia;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AssemblyToolbar : UserControl
{
    public AssemblyToolbar()
    {
        InitializeComponent();
    }
}
