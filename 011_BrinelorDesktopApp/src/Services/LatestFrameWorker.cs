/*
 * Runs build-then-publish jobs one at a time on a thread-pool loop, keeping at most one pending
 * job that newer submissions replace. Submit, Cancel and the loop share state under one lock: the
 * epoch, the pending item, and the key of the active and last finished job. A request whose key
 * matches the running or last finished job is dropped. Dropped, replaced, cancelled and completed
 * requests are all handed to the release callback. A change of epoch, or Cancel, cancels the
 * running job's token and forgets both keys.
 */
namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Executes one latest-frame job at a time and lets a pending job replace older pending work.
/// </summary>
internal sealed class LatestFrameWorker<TRequest, TResult>
{
    private readonly object _gate = new();
    private readonly Func<TRequest, CancellationToken, TResult> _build;
    private readonly Func<TRequest, TResult, CancellationToken, Task> _publish;
    private readonly Action<Exception> _failed;
    private readonly Action<TRequest>? _releaseRequest;
    private readonly Action<TRequest, Exception>? _requestFailed;
    /// <summary>
    /// Holds only the newest waiting job; its stored epoch is not read again once queued.
    /// </summary>
    private (TRequest Request, object Key, object Epoch)? _pending;
    private object? _epoch;
    private object? _activeKey;
    /// <summary>
    /// Key of the last job that finished without cancellation, so resubmitting the same key while
    /// idle is a no-op.
    /// </summary>
    private object? _finishedKey;
    private CancellationTokenSource? _activeCancellation;
    private bool _running;
    /// <summary>
    /// Task of the current loop; replaced each time Submit starts a new loop.
    /// </summary>
    private Task _completion = Task.CompletedTask;

    public LatestFrameWorker(
        Func<TRequest, CancellationToken, TResult> build,
        Func<TRequest, TResult, CancellationToken, Task> publish,
        Action<Exception> failed,
        Action<TRequest>? releaseRequest = null,
        Action<TRequest, Exception>? requestFailed = null)
    {
        _build = build;
        _publish = publish;
        _failed = failed;
        _releaseRequest = releaseRequest;
        _requestFailed = requestFailed;
    }

    /// <summary>Completes when the running worker loop has no more pending jobs.</summary>
    public Task Completion
    {
        get { lock (_gate) return _completion; }
    }

    public void Submit(TRequest request, object key, object epoch)
    {
        lock (_gate)
        {
            // A new epoch cancels the running job and clears both keys, so even a repeated key is
            // rebuilt afterwards.
            if (!Equals(_epoch, epoch))
            {
                _epoch = epoch;
                _activeCancellation?.Cancel();
                _activeKey = _finishedKey = null;
            }
            // Duplicate key: the running or finished job already covers it. For example,
            // Submit(r2, k) while k runs releases r2 and also discards any pending job.
            if (Equals(_activeKey, key) ||
                (_activeKey is null && Equals(_finishedKey, key)))
            {
                if (_pending is { } pending) _releaseRequest?.Invoke(pending.Request);
                _pending = null;
                _releaseRequest?.Invoke(request);
                return;
            }
            if (_pending is { } replaced) _releaseRequest?.Invoke(replaced.Request);
            _pending = (request, key, epoch);
            // An existing loop will pick up the pending item; otherwise a new loop starts.
            if (_running) return;
            _running = true;
            _completion = Task.Run(RunAsync);
        }
    }

    /// <summary>Cancels active and pending jobs for backend replacement or disposal.</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            _epoch = null;
            if (_pending is { } pending) _releaseRequest?.Invoke(pending.Request);
            _pending = null;
            _activeKey = _finishedKey = null;
            _activeCancellation?.Cancel();
        }
    }

    private async Task RunAsync()
    {
        while (true)
        {
            (TRequest Request, object Key, object Epoch) item;
            CancellationTokenSource cancellation;
            lock (_gate)
            {
                // The loop only ends inside the lock, so a concurrent Submit either sees _running
                // still true or starts a fresh loop.
                if (_pending is not { } pending)
                {
                    _running = false;
                    break;
                }
                item = pending;
                _pending = null;
                _activeKey = item.Key;
                // Each job gets its own token source, which Submit and Cancel reach through
                // _activeCancellation.
                _activeCancellation = cancellation = new CancellationTokenSource();
            }
            try
            {
                TResult result;
                try
                {
                    result = _build(item.Request, cancellation.Token);
                }
                catch (Exception ex) when (!cancellation.IsCancellationRequested &&
                                            Brinelor.Desktop.Resources.ResourceFailurePolicy.CanRetry(ex))
                {
                    await Task.Delay(100, cancellation.Token).ConfigureAwait(false);
                    result = _build(item.Request, cancellation.Token);
                }
                // A cancellation that arrived during the build skips publishing.
                cancellation.Token.ThrowIfCancellationRequested();
                await _publish(item.Request, result, cancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Failures after cancellation are treated as cancellation and not reported.
                if (!cancellation.IsCancellationRequested)
                {
                    _failed(ex);
                    _requestFailed?.Invoke(item.Request, ex);
                }
            }
            finally
            {
                _releaseRequest?.Invoke(item.Request);
                lock (_gate)
                {
                    // Only an uncancelled job records its key as finished; the source is disposed
                    // after being unlinked under the lock, so Cancel never touches a disposed one.
                    if (!cancellation.IsCancellationRequested) _finishedKey = item.Key;
                    _activeKey = null;
                    _activeCancellation = null;
                    cancellation.Dispose();
                }
                // Clears the captured request before the next iteration.
                item = default!;
            }
        }
    }
}
