/*
 * Runs a list of named asynchronous shutdown steps at most once and in order. Each step gets a
 * timeout, five seconds unless one is passed in. A failure or timeout is handed to the report
 * callback before the next step starts.
 */
namespace Brinelor.Desktop.App;

internal sealed class RuntimeShutdown
{
    private readonly Action<string, Exception> _report;
    private readonly TimeSpan? _stepTimeout;
    private readonly object _sync = new();
    private Task? _task;

    public RuntimeShutdown(Action<string, Exception> report, TimeSpan? stepTimeout = null)
    {
        _report = report;
        _stepTimeout = stepTimeout;
    }

    public Task RunAsync(
        params (string Name, Func<Task> Step)[] steps)
    {
        // The first call's task is kept under the lock, so later calls get that same task and
        // their own steps are never run.
        lock (_sync) return _task ??= RunCoreAsync(steps);
    }

    private async Task RunCoreAsync(
        (string Name, Func<Task> Step)[] steps)
    {
        foreach (var step in steps)
        {
            try
            {
                var task = step.Step();
                // Reading the exception of a step that faults marks it observed, which matters
                // when WaitAsync has already timed out and nothing else awaits that task.
                _ = task.ContinueWith(
                    completed => completed.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion
                        | TaskContinuationOptions.NotOnCanceled
                        | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                await task.WaitAsync(_stepTimeout ?? TimeSpan.FromSeconds(5))
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                try { _report(step.Name, exception); }
                catch { /* subscriber failure must not interrupt shutdown */ }
            }
        }
    }
}
