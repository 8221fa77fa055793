/*
 * Page view model for the device page: activation forwards the cancellation token to the
 * workspace's device activation, and the class keeps no state of its own.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed class DevicePageViewModel : DesktopPageViewModel
{
    public DevicePageViewModel(MainWindowViewModel workspace)
        : base(workspace, "device", "设备")
    {
    }

    internal override Task ActivateAsync(CancellationToken cancellationToken) => Workspace.ActivateDevicePageAsync(cancellationToken);
}
