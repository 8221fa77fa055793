/*
 * Avalonia user control whose constructor builds its layout from the paired XAML markup.
 */
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Views.Components;
public partial class PenHolderMapView : UserControl
{
    public PenHolderMapView()
    {
        InitializeComponent();
    }
}
