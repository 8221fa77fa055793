using Avalonia.Controls;

namespace Brinelor.Desktop.App.Views.Components;

/// <summary>The door-sign import editor; its content is DoorSignImportEditorView.axaml.</summary>
public partial class DoorSignImportEditorView : UserControl
{
    public DoorSignImportEditorView()
    {
        InitializeComponent();
    }
}
