using Avalonia.Controls;

namespace Brinelor.Desktop.App.Views.Panes;

/// <summary>
/// Design page pane of the selected template and its parameter summary (DataContext: DesignPageViewModel).
/// </summary>
public partial class ParametersPane : UserControl
{
    public ParametersPane()
    {
        InitializeComponent();
    }
}
