/*
 * Page view model for the academy page: activation forwards the cancellation token to the
 * workspace's academy activation, and the class keeps no state of its own.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed class AcademyPageViewModel : DesktopPageViewModel
{
    public AcademyPageViewModel(MainWindowViewModel workspace)
        : base(workspace, "academy", "学院")
    {
    }

    internal override Task ActivateAsync(CancellationToken cancellationToken) => Workspace.ActivateAcademyPageAsync(cancellationToken);
}
