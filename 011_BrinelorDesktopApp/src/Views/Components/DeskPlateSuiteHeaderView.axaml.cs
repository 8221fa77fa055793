/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Views.Components;

public partial class DeskPlateSuiteHeaderView : UserControl
{
    public DeskPlateSuiteHeaderView()
    {
        InitializeComponent();
    }
}
