/*
 * Code-behind for an Avalonia user control whose layout comes entirely from its paired markup
 * file.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Components;

/// <summary>Shared storage-box cell-map inspection view.</summary>
public partial class StorageBoxCellMapView : UserControl
{
    public StorageBoxCellMapView()
    {
        // Loads that markup, which builds the control's visual children.
        InitializeComponent();
    }
}
