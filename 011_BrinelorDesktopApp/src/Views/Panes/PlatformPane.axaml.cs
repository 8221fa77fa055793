using Avalonia.Controls;

namespace Brinelor.Desktop.App.Views.Panes;

/// <summary>
/// Design page pane of the build platform: the printer the design is made for and the workspace plates (DataContext: the page's DesignPageViewModel).
/// </summary>
public partial class PlatformPane : UserControl
{
    public PlatformPane()
    {
        InitializeComponent();
    }
}
