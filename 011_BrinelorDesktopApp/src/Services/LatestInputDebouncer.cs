/*
 * Delays each scheduled value and runs its callback only if no newer value or Cancel arrives
 * first. Each Schedule swaps in a fresh token source under the lock and cancels the previous one.
 * The background run clears the field only if it still holds its own source.
 */
namespace Brinelor.Desktop.App.Services;

/// <summary>Keeps latest-value semantics without using general object dictionaries.</summary>
internal sealed class LatestInputDebouncer<T> : IDisposable
{
    private readonly TimeSpan _delay;
    private readonly object _sync = new();
    private CancellationTokenSource? _source;

    public LatestInputDebouncer(TimeSpan delay)
    {
        if (delay < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delay));
        _delay = delay;
    }

    /// <summary>Schedules one value, cancelling any older pending value.</summary>
    public void Schedule(T value, Func<T, CancellationToken, Task> callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        var source = new CancellationTokenSource();
        CancellationTokenSource? previous;
        lock (_sync) { previous = _source; _source = source; }
        // The older run may already have disposed its source in its finally block, hence the
        // ignored ObjectDisposedException.
        try { previous?.Cancel(); } catch (ObjectDisposedException) { }
        // The task is discarded, so exceptions from the callback other than cancellation are not
        // observed here.
        _ = RunAsync(value, callback, source);
    }

    /// <summary>Cancels the pending value, if any.</summary>
    public void Cancel()
    {
        CancellationTokenSource? current;
        lock (_sync) { current = _source; _source = null; }
        try { current?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>Cancels pending work.</summary>
    public void Dispose() => Cancel();

    private async Task RunAsync(
        T value,
        Func<T, CancellationToken, Task> callback,
        CancellationTokenSource source)
    {
        try
        {
            await Task.Delay(_delay, source.Token);
            await callback(value, source.Token);
        }
        catch (OperationCanceledException) when (source.IsCancellationRequested)
        {
        }
        finally
        {
            // A newer Schedule may have replaced the field; only this run's own source is cleared.
            lock (_sync) if (ReferenceEquals(_source, source)) _source = null;
            source.Dispose();
        }
    }
}
