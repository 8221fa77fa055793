/*
 * Settings activation runs the workspace call inline and then returns a completed task. The
 * placeholder page supplies only its base strings and does not override activation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed class SettingsPageViewModel : DesktopPageViewModel
{
    public SettingsPageViewModel(MainWindowViewModel workspace)
        : base(workspace, "settings", "设置")
    {
    }

    internal override Task ActivateAsync(CancellationToken cancellationToken)
    {
        Workspace.ActivateSettingsPage();
        return Task.CompletedTask;
    }
}

public sealed class PlaceholderPageViewModel : DesktopPageViewModel
{
    public PlaceholderPageViewModel(MainWindowViewModel workspace)
        : base(workspace, "placeholder", "页面不可用")
    {
    }
}
