/*
 * Page view models for the queue and history pages. Both activate through the same workspace
 * jobs-page call, so opening either page runs the same activation. Only the queue page also holds
 * a delete confirmation. It is built once in the constructor from the same workspace and never
 * replaced.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed class QueuePageViewModel : DesktopPageViewModel
{
    public QueuePageViewModel(MainWindowViewModel workspace)
        : base(workspace, "queue", "队列")
    {
        DeleteConfirmation = new QueueDeleteConfirmationViewModel(workspace);
    }

    /// <summary>
    /// The confirmation the page shows before a queued job is deleted.
    /// </summary>
    public QueueDeleteConfirmationViewModel DeleteConfirmation { get; }

    internal override Task ActivateAsync(CancellationToken cancellationToken) => Workspace.ActivateJobsPageAsync(cancellationToken);
}

public sealed class HistoryPageViewModel : DesktopPageViewModel
{
    public HistoryPageViewModel(MainWindowViewModel workspace)
        : base(workspace, "history", "历史")
    {
    }

    internal override Task ActivateAsync(CancellationToken cancellationToken) => Workspace.ActivateJobsPageAsync(cancellationToken);
}
