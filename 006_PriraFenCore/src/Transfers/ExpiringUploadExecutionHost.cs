/*
 * Lets an upload hold a system background task for a transaction until the scheduler expires it or
 * the lease is disposed. RegisterAsync claims the transaction id in a shared dictionary, has an
 * Entry begin a scheduler task whose expiry callback cancels the lease's Stopping token and ends
 * that task, and returns an OwnedLease. Disposing the lease ends the system task and frees the
 * dictionary slot, and those slots are what GetOwnedTransactionsAsync reports. Entry's lock makes
 * the scheduler's EndAsync run at most once per entry, whether expiry, disposal or a failed start
 * asks first.
 */
using System.Collections.Concurrent;
using PriraFen.Core.Connection;

namespace PriraFen.Core.Transfers;

using System.Globalization;

/// <summary>Owns exactly one upload lease and finishes when it expires.</summary>
public sealed class ExpiringUploadExecutionHost(
    NetworkActivityPolicy policy,
    IUploadBackgroundTaskScheduler scheduler
    ) : IUploadExecutionHost
{
    NetworkActivityPolicy currentPolicy = policy;
    IUploadBackgroundTaskScheduler currentScheduler = scheduler;

    /// <summary>
    /// Keyed by transaction id. An entry stays listed after its task expires, until its lease or a
    /// failed registration removes it.
    /// </summary>
    readonly ConcurrentDictionary<Guid, Entry> entries = new();

    public async Task<IUploadHostLease> RegisterAsync(
        UploadHostRequest request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Checked before any entry exists, so a deferred upload leaves no dictionary slot or
        // scheduler task behind.
        if (!currentPolicy.AllowsUploadPreparation)
            throw new NetworkActivityDeferredException();

        var entry = new Entry(currentScheduler);
        if (!entries.TryAdd(request.TransactionId, entry))
        {
            // The duplicate entry was never started, so disposing it only cancels and frees its
            // token source, because EndAsync finds no task id to end.
            await entry.DisposeAsync().ConfigureAwait(false);
            throw new InvalidOperationException(
                "TRANSFER_ALREADY_REGISTERED");
        }

        try
        {
            await entry.StartAsync(request.TransactionId, token)
                .ConfigureAwait(false);
            return new OwnedLease(this, request.TransactionId, entry);
        }
        catch
        {
            // Any failure after the slot was claimed, including the cancellation StartAsync raises
            // after its task began, ends any recorded system task and frees the id for a later
            // registration.
            try
            {
                await entry.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                entries.TryRemove(request.TransactionId, out _);
            }
            throw;
        }
    }

    public Task<IReadOnlySet<Guid>> GetOwnedTransactionsAsync(
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Copies the keys at call time, so later registrations or disposals do not change the
        // returned set.
        return Task.FromResult<IReadOnlySet<Guid>>(
            entries.Keys.ToHashSet());
    }

    sealed class OwnedLease(
        ExpiringUploadExecutionHost owner,
        Guid id,
        Entry entry) : IUploadHostLease
    {
        public string SystemTaskId => entry.SystemTaskId;
        public string Executor => entry.Executor;
        public bool SupportsBackground => true;
        public CancellationToken Stopping => entry.Stopping;
        public void Report(int completed, int total) { }

        public async ValueTask DisposeAsync()
        {
            try
            {
                await entry.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                // Removes the slot only if the id still maps to this entry, so it cannot drop a
                // different entry under the same id. It runs even if ending the system task
                // throws.
                owner.entries.TryRemove(
                    new KeyValuePair<Guid, Entry>(id, entry));
            }
        }
    }

    /// <summary>
    /// State for one scheduler task. taskId holds the id until an end starts, endTask is the single
    /// end operation, and finishRequested records an end that was asked for before the id arrived.
    /// </summary>
    sealed class Entry : IAsyncDisposable
    {
        readonly IUploadBackgroundTaskScheduler scheduler;
        readonly object sync = new();
        readonly CancellationTokenSource stopping = new();
        long? taskId;
        Task? endTask;
        bool finishRequested;
        bool stopped;
        bool disposed;

        public Entry(IUploadBackgroundTaskScheduler scheduler)
        {
            this.scheduler = scheduler;
            Stopping = stopping.Token;
        }

        public string SystemTaskId { get; private set; } = string.Empty;

        public string Executor => scheduler.Executor;

        public CancellationToken Stopping { get; }

        public async Task StartAsync(
            Guid transaction, CancellationToken token)
        {
            // If Expire runs before the id is stored, EndAsync only sets finishRequested, and the
            // check below ends the task once the id is known.
            var id = await scheduler.BeginAsync(
                "upload-" + transaction.ToString("N"),
                Expire,
                token).ConfigureAwait(false);
            // A null id counts as a refusal, and there is no task to end.
            if (id is null)
                throw new InvalidOperationException(
                    "TRANSFER_SYSTEM_REGISTRATION_REJECTED");

            bool finishNow;
            lock (sync)
            {
                taskId = id;
                SystemTaskId = id.Value.ToString(
                    CultureInfo.InvariantCulture);
                finishNow = finishRequested;
            }

            if (finishNow)
                await EndAsync().ConfigureAwait(false);
            // Example: Expire fired during BeginAsync, so the task is ended above and Stopping is
            // already cancelled. The throw sends RegisterAsync into its cleanup instead of
            // returning an already stopped lease.
            token.ThrowIfCancellationRequested();
            Stopping.ThrowIfCancellationRequested();
        }

        void Stop()
        {
            // The stopped flag makes Expire and DisposeAsync cancel only once. A callback failure
            // is traced by type name and not rethrown, so the ending steps after Stop still run.
            lock (sync)
            {
                if (stopped) return;
                stopped = true;
                try
                {
                    stopping.Cancel();
                }
                catch (AggregateException error)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        "Upload expiration cancellation callback failed: {0}",
                        error.GetType().Name);
                }
            }
        }

        void Expire()
        {
            Stop();
            // Not awaited. Failures while ending are only traced in EndAfterExpirationAsync.
            _ = EndAfterExpirationAsync();
        }

        async Task EndAfterExpirationAsync()
        {
            try
            {
                await EndAsync().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "Upload background task release failed: {0}",
                    error.GetType().Name);
            }
        }

        Task EndAsync()
        {
            lock (sync)
            {
                finishRequested = true;
                // Only the first call with a recorded id starts the end. It clears taskId, and
                // later callers await the same endTask. With no id yet, the result is a completed
                // task and StartAsync finishes the job.
                if (taskId is long id && endTask is null)
                {
                    taskId = null;
                    endTask = EndSystemTaskAsync(id);
                }
                return endTask ?? Task.CompletedTask;
            }
        }

        async Task EndSystemTaskAsync(long id) =>
            await scheduler.EndAsync(id).ConfigureAwait(false);

        public async ValueTask DisposeAsync()
        {
            Stop();
            try
            {
                await EndAsync().ConfigureAwait(false);
            }
            finally
            {
                // The token source is disposed once, after the end was attempted, even if ending
                // threw.
                lock (sync)
                {
                    if (!disposed)
                    {
                        disposed = true;
                        stopping.Dispose();
                    }
                }
            }
        }
    }
}
