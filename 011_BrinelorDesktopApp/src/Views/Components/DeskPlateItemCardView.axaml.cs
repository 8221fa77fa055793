/*
 * Avalonia user control whose constructor loads its layout from the paired XAML markup.
 */
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Views.Components;

public partial class DeskPlateItemCardView : UserControl
{
    public DeskPlateItemCardView()
    {
        InitializeComponent();
    }
}
