/*
 * Page view model for the design page: activation forwards the cancellation token to the
 * workspace's design activation, and the class keeps no state of its own.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed class DesignPageViewModel : DesktopPageViewModel
{
    public DesignPageViewModel(MainWindowViewModel workspace)
        : base(workspace, "design", "设计")
    {
    }

    internal override Task ActivateAsync(CancellationToken cancellationToken) => Workspace.ActivateDesignPageAsync(cancellationToken);
}
