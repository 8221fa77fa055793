using System;
using System.Threading;
using Avalonia.Threading;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Runs an editor commit on the UI thread. On the UI thread the commit runs at once, inside the
/// current pass (e.g. a data grid preparing its rows); from another thread it is queued to the UI
/// thread and dropped if the token is cancelled before it runs.
/// </summary>
internal static class PpCommitDispatcher
{
    public static void InvokeOnUiThreadWithinDataGridPreparePass(Action action, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
            return;

        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (!cancellationToken.IsCancellationRequested)
                action();
        });
    }
}
