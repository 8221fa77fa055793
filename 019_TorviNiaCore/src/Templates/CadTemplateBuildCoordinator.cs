namespace TorviNia.Core.Templates;

/// <summary>Serializes detached template builds onto one background worker and publishes only acceptable newest results.</summary>
public sealed class CadTemplateBuildCoordinator<TSnapshot> : IDisposable where TSnapshot : class
{
    private readonly TemplateEditSession<TSnapshot> _session;
    /// <summary>
    /// Each call receives the ticket from the session's BeginBuild and a token linked to its token,
    /// and a cancelled token ends the attempt without any event.
    /// </summary>
    private readonly Func<TemplateBuildTicket, CancellationToken, Task<CadTemplateBuildOutcome<TSnapshot>>> _build;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<Action, Task> _marshal;
    private readonly TimeSpan _debounce;
    private readonly object _gate = new();
    /// <summary>
    /// Lets only one drain loop run builds at a time. A second drain waits here and then finds the
    /// pending slot already emptied.
    /// </summary>
    private readonly SemaphoreSlim _slot = new(1, 1);
    private CancellationTokenSource? _debounceCts;
    private string? _pending;
    private bool _running;
    private CancellationTokenSource? _runCts;
    private bool _disposed;
    /// <summary>
    /// Starts completed so WhenIdleAsync returns at once before the first request. Request replaces
    /// it only after it has completed.
    /// </summary>
    private TaskCompletionSource _idle = CreateIdle(completed: true);

    /// <summary>
    /// Creates a coordinator. <paramref name="delay"/> and <paramref name="marshal"/> default to
    /// <see cref="Task.Delay(TimeSpan, CancellationToken)"/> and a synchronous invoke for deterministic Core tests.
    /// </summary>
    public CadTemplateBuildCoordinator(
        TemplateEditSession<TSnapshot> session,
        Func<TemplateBuildTicket, CancellationToken, Task<CadTemplateBuildOutcome<TSnapshot>>> build,
        TimeSpan debounce,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<Action, Task>? marshal = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _build = build ?? throw new ArgumentNullException(nameof(build));
        ArgumentOutOfRangeException.ThrowIfLessThan(debounce, TimeSpan.Zero);
        _debounce = debounce;
        _delay = delay ?? Task.Delay;
        _marshal = marshal ?? (static action => { action(); return Task.CompletedTask; });
    }

    /// <summary>Raised on the marshal context after every attempt, including rejected/same-snapshot results.</summary>
    public event Action<TemplateBuildTicket, CadTemplateBuildOutcome<TSnapshot>, bool>? Completed;

    /// <summary>Raised on the marshal context after a build exception; the exception never marks volume ready.</summary>
    public event Action<TemplateBuildTicket, Exception>? Failed;

    /// <summary>True while a pending fingerprint or queued/running task remains. Only the latest pending one survives.</summary>
    public bool IsBusy
    {
        get { lock (_gate) return _pending != null || _running || _debounceCts != null; }
    }

    /// <summary>Requests a debounced build, cancelling the previously scheduled pending build.</summary>
    public void Request(string inputFingerprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inputFingerprint);
        CancellationTokenSource scheduled;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _pending = inputFingerprint;
            // Cancelling the older debounce makes its DebounceAsync see that it no longer owns the
            // field, so it does not drain.
            _debounceCts?.Cancel();
            _debounceCts = scheduled = new CancellationTokenSource();
            // Any waiter on the old completed task has already been released, so a new uncompleted
            // task is needed for this busy period.
            if (_idle.Task.IsCompleted) _idle = CreateIdle(completed: false);
        }
        // Fire-and-forget: errors from the session or marshal delegate inside this chain are not
        // observed here.
        _ = DebounceAsync(scheduled);
    }

    /// <summary>Drops pending input, cancels scheduled and running builds, and permits future requests.</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            _pending = null;
            _debounceCts?.Cancel();
            _debounceCts = null;
            _runCts?.Cancel();
            // Does not clear _running, so an in-flight build keeps the idle task incomplete until
            // the drain loop exits.
            SignalIdleIfQuiet();
        }
    }

    /// <summary>Completes when no debounce, pending, or running build remains.</summary>
    public Task WhenIdleAsync()
    {
        lock (_gate) return _idle.Task;
    }

    /// <summary>Stops future processing and cancels every scheduled or running build.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _pending = null;
            _debounceCts?.Cancel();
            _debounceCts = null;
            SignalIdleIfQuiet();
        }
    }

    private async Task DebounceAsync(CancellationTokenSource cts)
    {
        var observed = false;
        // A zero debounce skips the delay call, so the drain starts on the caller's thread until
        // its first await.
        try { if (_debounce > TimeSpan.Zero) await _delay(_debounce, cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        finally
        {
            lock (_gate)
            {
                // Only the newest scheduled source still matches the field, so of several rapid
                // requests just the last one drains.
                observed = ReferenceEquals(_debounceCts, cts);
                if (observed) _debounceCts = null;
            }
            cts.Dispose();
        }
        if (observed) await DrainAsync().ConfigureAwait(false);
    }

    private async Task DrainAsync()
    {
        await _slot.WaitAsync().ConfigureAwait(false);
        try
        {
            while (true)
            {
                string? fingerprint;
                lock (_gate)
                {
                    // After Dispose this reads as empty even if a request raced in, so the loop
                    // stops instead of building.
                    fingerprint = _disposed ? null : _pending;
                    _pending = null;
                    // Clears _running and signals idle under the same lock that Request uses, so a
                    // new request cannot slip between them unseen.
                    if (fingerprint is null) { _running = false; SignalIdleIfQuiet(); return; }
                    _running = true;
                    _runCts = new CancellationTokenSource();
                }
                try { await RunOneAsync(fingerprint).ConfigureAwait(false); }
                finally { lock (_gate) { _runCts?.Dispose(); _runCts = null; } }
            }
        }
        finally { _slot.Release(); }
    }

    private async Task RunOneAsync(string fingerprint)
    {
        (TemplateBuildTicket ticket, CancellationToken token) request;
        CancellationTokenSource run;
        lock (_gate) run = _runCts!;
        request = await MarshalAsync(() => _session.BeginBuild(fingerprint)).ConfigureAwait(false);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(request.token, run.Token);
        Exception? error;
        CadTemplateBuildOutcome<TSnapshot> outcome;
        try { outcome = await _build(request.ticket, linked.Token).ConfigureAwait(false); error = null; }
        catch (OperationCanceledException) when (linked.Token.IsCancellationRequested) { return; }
        catch (Exception exception) { error = exception; outcome = default!; }
        if (error is null)
        {
            var accepted = await MarshalAsync(() =>
            {
                // Acceptance is decided on the marshal context, so the _disposed check and the
                // session update happen in one step there.
                var completed = !_disposed && !run.IsCancellationRequested && _session.TryAccept(request.ticket, outcome.Snapshot, outcome.ChecksPassed, outcome.Capabilities);
                Completed?.Invoke(request.ticket, outcome, completed);
                return completed;
            }).ConfigureAwait(false);
            _ = accepted;
            return;
        }
        var failed = request.ticket;
        await _marshal(() =>
        {
            if (failed is not null && !_disposed) _session.TryFail(failed);
            Failed?.Invoke(failed!, error);
        }).ConfigureAwait(false);
    }

    private async Task<T> MarshalAsync<T>(Func<T> action)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A throwing action faults the completion instead of the marshal delegate, so the
        // exception reaches the awaiting build loop.
        await _marshal(() => { try { completion.SetResult(action()); } catch (Exception exception) { completion.SetException(exception); } }).ConfigureAwait(false);
        return await completion.Task.ConfigureAwait(false);
    }

    private void SignalIdleIfQuiet()
    {
        if (_pending is null && !_running && _debounceCts is null) _idle.TrySetResult();
    }

    private static TaskCompletionSource CreateIdle(bool completed)
    {
        var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (completed) source.SetResult();
        return source;
    }
}
