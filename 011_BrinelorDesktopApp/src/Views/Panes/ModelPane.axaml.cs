using Avalonia.Controls;

namespace Brinelor.Desktop.App.Views.Panes;

/// <summary>
/// Design page pane above the viewport: the CAD editor title and the active design item (DataContext: DesignPageViewModel).
/// </summary>
public partial class ModelPane : UserControl
{
    public ModelPane()
    {
        InitializeComponent();
    }
}
