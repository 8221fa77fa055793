using Avalonia.Controls;

namespace Brinelor.Desktop.App.Views.Panes;

/// <summary>
/// Design page pane of the local print queue (DataContext: DesignPageViewModel).
/// </summary>
public partial class JobsPane : UserControl
{
    public JobsPane()
    {
        InitializeComponent();
    }
}
