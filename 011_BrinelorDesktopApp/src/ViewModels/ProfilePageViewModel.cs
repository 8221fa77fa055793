/*
 * Page view model for the profile page: activation forwards the cancellation token to the
 * workspace's profile activation, and the class keeps no state of its own.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed class ProfilePageViewModel : DesktopPageViewModel
{
    public ProfilePageViewModel(MainWindowViewModel workspace)
        : base(workspace, "profile", "我的")
    {
    }

    internal override Task ActivateAsync(CancellationToken cancellationToken) => Workspace.ActivateProfilePageAsync(cancellationToken);
}
