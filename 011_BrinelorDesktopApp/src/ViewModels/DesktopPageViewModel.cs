/*
 * Defines the pages the main window switches between: each holds its workspace, a fixed key and
 * title, and an IsActive flag. Activation defaults to an already completed task; the home and
 * library pages instead forward it, with the cancellation token, to their own activation methods
 * on the workspace.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace Brinelor.Desktop.App.ViewModels;

public abstract partial class DesktopPageViewModel : ObservableObject
{
    protected DesktopPageViewModel(MainWindowViewModel workspace, string key, string title)
    {
        Workspace = workspace;
        Key = key;
        Title = title;
    }

    public MainWindowViewModel Workspace
    {
        get;
    }

    public string Key
    {
        get;
    }

    public string Title
    {
        get;
    }

    [ObservableProperty]
    private bool _isActive;

    /// <summary>
    /// Subclasses that do not override this activate instantly with no work.
    /// </summary>
    internal virtual Task ActivateAsync(System.Threading.CancellationToken cancellationToken)
        => Task.CompletedTask;
}

public sealed class HomePageViewModel : DesktopPageViewModel
{
    public HomePageViewModel(MainWindowViewModel workspace) : base(workspace, "home", "首页")
    {
    }

    internal override Task ActivateAsync(System.Threading.CancellationToken cancellationToken)
        => Workspace.ActivateHomePageAsync(cancellationToken);
}

public sealed class LibraryPageViewModel : DesktopPageViewModel
{
    public LibraryPageViewModel(MainWindowViewModel workspace) : base(workspace, "library", "模型库")
    {
    }

    internal override Task ActivateAsync(System.Threading.CancellationToken cancellationToken)
        => Workspace.ActivateLibraryPageAsync(cancellationToken);
}
