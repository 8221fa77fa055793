/*
 * Avalonia user control whose constructor only loads its markup layout.
 */
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Views.Components;

public partial class SystemTextEditorView : UserControl
{
    public SystemTextEditorView()
    {
        // Builds the child controls from the markup; without it the control shows nothing.
        InitializeComponent();
    }
}
