namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Runs at most one refresh at a time. Only the newest request is kept: a newer schedule replaces
/// an unstarted one and may cancel the one in flight. Starts are spaced at least the minimum
/// interval apart unless forced.
/// </summary>
internal sealed class CadPreviewRefreshScheduler
{
    private readonly TimeSpan _minimumInterval;
    private readonly object _syncRoot = new();
    private CancellationTokenSource? _currentLifetime;
    private CancellationTokenSource? _delayWake;
    private CancellationTokenSource? _currentRefreshCancellation;
    private Func<CancellationToken, Task>? _pendingRefresh;
    private DateTimeOffset? _lastStartedAt;
    private bool _hasPendingRefresh;
    private bool _forceImmediate;
    private Task _processingTask = Task.CompletedTask;

    public CadPreviewRefreshScheduler(TimeSpan minimumInterval)
    {
        // Zero is allowed and means no spacing between starts.
        if (minimumInterval < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumInterval));
        }

        _minimumInterval = minimumInterval;
    }

    public Task ScheduleAsync(
        Func<CancellationToken, Task> refresh,
        bool forceImmediate = false)
    {
        ArgumentNullException.ThrowIfNull(refresh);
        CancellationTokenSource? wakeDelay = null;
        CancellationTokenSource? cancelCurrent = null;
        Task processingTask;

        lock (_syncRoot)
        {
            _pendingRefresh = refresh;
            _hasPendingRefresh = true;
            // The force flag is OR-ed in, so a forced request is not lost when a plain request
            // replaces its delegate before it runs.
            _forceImmediate |= forceImmediate;

            // A disposition change is superseded by any later request and
            // never waits for a source-change trailing delay.
            if (forceImmediate)
            {
                wakeDelay = _delayWake;
            }

            // A forced refresh obsoletes the in-flight regeneration at once.
            // Without a force the refresh must still cross the source-change
            // trailing window, or it could out-race that window and let the
            // deferred stale generation win. Past the window a newer source
            // request may obsolete the in-flight regeneration and start the
            // newest request immediately.
            if (_currentRefreshCancellation is not null &&
                (forceImmediate ||
                 (_lastStartedAt is { } startedAt &&
                  DateTimeOffset.UtcNow - startedAt >= _minimumInterval)))
            {
                cancelCurrent = _currentRefreshCancellation;
            }

            // A loop is started only when none is live. Every caller gets the same task, and it
            // completes when the queue drains.
            if (_currentLifetime is null)
            {
                var lifetime = new CancellationTokenSource();
                _currentLifetime = lifetime;
                _processingTask = ProcessAsync(lifetime);
            }

            processingTask = _processingTask;
        }

        // Cancelling outside the lock keeps callbacks registered on these tokens from running
        // while the lock is held.
        TryCancel(wakeDelay);
        TryCancel(cancelCurrent);
        return processingTask;
    }

    /// <summary>
    /// Cancelling the lifetime also ends the in-flight refresh through its linked token. Nulling
    /// the fields first makes the old loop see that it no longer owns the lifetime, so it exits.
    /// </summary>
    public void CancelPending()
    {
        CancellationTokenSource? lifetime;
        CancellationTokenSource? delayWake;

        lock (_syncRoot)
        {
            lifetime = _currentLifetime;
            delayWake = _delayWake;
            _currentLifetime = null;
            _delayWake = null;
            _currentRefreshCancellation = null;
            _pendingRefresh = null;
            _hasPendingRefresh = false;
            _forceImmediate = false;
        }

        TryCancel(delayWake);
        TryCancel(lifetime);
    }

    private async Task ProcessAsync(CancellationTokenSource lifetime)
    {
        // The yield makes the first turn run after ScheduleAsync has released the lock and
        // returned the task.
        await Task.Yield();
        try
        {
            while (true)
            {
                Func<CancellationToken, Task>? refresh = null;
                CancellationTokenSource? refreshCancellation = null;
                var remainingDelay = TimeSpan.Zero;

                lock (_syncRoot)
                {
                    // Only the current lifetime may run. A loop whose lifetime was replaced or
                    // cleared exits without touching shared state.
                    if (!ReferenceEquals(_currentLifetime, lifetime))
                    {
                        return;
                    }

                    if (!_hasPendingRefresh || _pendingRefresh is null)
                    {
                        _currentLifetime = null;
                        return;
                    }

                    if (!_forceImmediate &&
                        _lastStartedAt is { } startedAt)
                    {
                        // For example, a 200 ms interval with a start 50 ms ago leaves 150 ms to
                        // wait. A first request or a forced one has no wait.
                        remainingDelay = _minimumInterval - (DateTimeOffset.UtcNow - startedAt);
                    }

                    if (remainingDelay <= TimeSpan.Zero)
                    {
                        refresh = _pendingRefresh;
                        _hasPendingRefresh = false;
                        _forceImmediate = false;
                        // The start time is recorded before the refresh runs, so the interval is
                        // measured between starts, not from when a refresh ends.
                        _lastStartedAt = DateTimeOffset.UtcNow;
                        refreshCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                            lifetime.Token);
                        _currentRefreshCancellation = refreshCancellation;
                    }
                }

                if (refresh is not null)
                {
                    try
                    {
                        await refresh(refreshCancellation!.Token);
                    }
                    catch (OperationCanceledException)
                        when (refreshCancellation!.IsCancellationRequested &&
                              !lifetime.IsCancellationRequested)
                    {
                        // A cancellation internal to the replaced request
                        // cannot abort the scheduler; the new request is the
                        // next loop turn.
                    }
                    finally
                    {
                        lock (_syncRoot)
                        {
                            // The reference check keeps this from clearing a newer source set by
                            // another turn.
                            if (ReferenceEquals(_currentRefreshCancellation, refreshCancellation))
                            {
                                _currentRefreshCancellation = null;
                            }
                        }

                        refreshCancellation!.Dispose();
                    }

                    continue;
                }

                // A fresh linked source for each wait lets a forced schedule wake just this delay
                // without cancelling the lifetime.
                using var delayWake = CancellationTokenSource.CreateLinkedTokenSource(
                    lifetime.Token);
                lock (_syncRoot)
                {
                    if (!ReferenceEquals(_currentLifetime, lifetime))
                    {
                        return;
                    }

                    _delayWake = delayWake;
                }

                try
                {
                    await Task.Delay(remainingDelay, delayWake.Token);
                }
                catch (OperationCanceledException) when (!lifetime.IsCancellationRequested)
                {
                    // A schedule request (or scheduler disposal handled by the
                    // outer catch below) interrupted the delay. Loop and
                    // observe either a pending refresh or clean shutdown.
                }
                finally
                {
                    lock (_syncRoot)
                    {
                        if (ReferenceEquals(_delayWake, delayWake))
                        {
                            _delayWake = null;
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // CancelPending won the lifetime race; it already cleared the
            // pending request and every shared wake-up source.
        }
        finally
        {
            lock (_syncRoot)
            {
                // State is reset only if this loop still owns it, so a loop started after
                // CancelPending is not wiped.
                if (ReferenceEquals(_currentLifetime, lifetime))
                {
                    _currentLifetime = null;
                    _delayWake = null;
                    _currentRefreshCancellation = null;
                    _pendingRefresh = null;
                    _hasPendingRefresh = false;
                    _forceImmediate = false;
                }
            }

            lifetime.Dispose();
        }
    }

    private static void TryCancel(CancellationTokenSource? cancellation)
    {
        if (cancellation is null)
        {
            return;
        }

        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The cancellation source completed and its owner disposed it
            // between this method's snapshot and its use. There is no delay
            // or regeneration left to interrupt.
        }
    }
}
