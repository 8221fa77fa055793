/*
 * Tracks one upload transaction's persisted state while its requests run. Every change goes
 * through UpdateAsync, which runs one at a time under a one-slot semaphore and replaces the cached
 * record with what the store saves. UseRequests sets an async-flow intent that IntentFor matches
 * against outgoing requests. A send is bracketed by BeforeSendAsync, which records an operation
 * before authorizing the request on the network lease, and AfterSendAsync, which settles that
 * operation. CloseAsync settles unfinished items and operations, then cancels and disposes the
 * linked token source.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PriraFen.Core.Connection;

namespace PriraFen.Core.Transfers;

public sealed record UploadFileIdentity(string Path, string Name, long Length, string Sha256);

/// <summary>
/// Matches decides whether an outgoing request belongs to this intent, and ItemIds are the items
/// the request works for.
/// </summary>
internal sealed record UploadRequestIntent(string Purpose, string BusinessKey, Func<HttpRequestMessage, bool> Matches, TimeSpan Timeout, IReadOnlyCollection<Guid> ItemIds);

public sealed class UploadExecution
{
    private readonly UploadTransactionStore store;
    private readonly TransferNetworkLease network;
    private readonly IUploadHostLease platform;
    /// <summary>
    /// Linked to the network lease, the host stopping token and the foreground token, so cancelling
    /// any of them cancels Token.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// AsyncLocal, so an intent set in one async flow is seen by that flow and the flows it starts,
    /// but not by other concurrent flows.
    /// </summary>
    private readonly AsyncLocal<UploadRequestIntent?> requestIntent = new();
    private readonly Dictionary<string, UploadItem> sourceFiles;
    private UploadTransaction record;

    internal UploadExecution(UploadTransactionStore store, UploadTransaction record, TransferNetworkLease network, IUploadHostLease platform, IReadOnlyList<string> sources, CancellationToken foregroundOnly)
    {
        this.store = store;
        this.record = record;
        this.network = network;
        this.platform = platform;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(network.Cancellation, platform.Stopping, foregroundOnly);
        // sources[i] is paired with Items[i]. More sources than items throws on the index, and two
        // sources with the same full path make ToDictionary throw.
        sourceFiles = sources.Select((path, index) => (path, item: record.Items[index]))
            .ToDictionary(x => Path.GetFullPath(x.path), x => x.item, OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    }

    public Guid Id => record.Id;
    public IReadOnlyList<UploadItem> Items => record.Items;
    internal bool IsCompleted => record.Outcome == UploadOutcome.Completed;
    public CancellationToken Token => lifetime.Token;
    /// <summary>
    /// Falls back to an exact ordinal match on the stored path. Single throws when no item matches
    /// or when several do.
    /// </summary>
    public UploadItem FileFor(string originalPath) => sourceFiles.TryGetValue(Path.GetFullPath(originalPath), out var item)
        ? item
        : record.Items.Single(x => string.Equals(x.File.Path, originalPath, StringComparison.Ordinal));
    /// <summary>
    /// A null itemIds means all items. Disposing the scope restores the previous intent, so nested
    /// scopes unwind in order.
    /// </summary>
    public IDisposable UseRequests(string purpose, string businessKey, Func<HttpRequestMessage, bool> matches, TimeSpan timeout, IReadOnlyCollection<Guid>? itemIds = null)
    {
        var previous = requestIntent.Value;
        requestIntent.Value = new(purpose, businessKey, matches, timeout, itemIds ?? record.Items.Select(x => x.Id).ToArray());
        return new Scope(() => requestIntent.Value = previous);
    }
    internal UploadRequestIntent? IntentFor(HttpRequestMessage request) => requestIntent.Value is { } intent && intent.Matches(request) ? intent : null;

    /// <summary>
    /// Builds a throwaway request only so the current intent's predicate can be run against this
    /// method and URI.
    /// </summary>
    public bool OwnsRequest(HttpMethod method, Uri uri)
    {
        using var request = new HttpRequestMessage(method, uri);
        return IntentFor(request) is not null;
    }

    /// <summary>
    /// Passes the current Version as the expected version. If update throws, nothing is saved and
    /// record stays unchanged.
    /// </summary>
    private async Task UpdateAsync(Func<UploadTransaction, UploadTransaction> update)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try { record = await store.SaveAsync(update(record), record.Version).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Completed items stay as they are. The rest become Queued when the host supports background
    /// work, otherwise RemoteWork.
    /// </summary>
    internal Task RegisterAsync() => UpdateAsync(x => x with
    {
        Items = x.Items.Select(i => i.Phase == UploadPhase.Completed ? i : i with { Phase = platform.SupportsBackground ? UploadPhase.Queued : UploadPhase.RemoteWork }).ToArray()
    });

    public async Task<Guid> BeforeSendAsync(HttpRequestMessage request, string purpose, string businessKey, IReadOnlyCollection<Guid> itemIds, TimeSpan timeout)
    {
        Token.ThrowIfCancellationRequested();
        if (timeout <= TimeSpan.Zero) { throw new ArgumentOutOfRangeException(nameof(timeout)); }
        // An empty itemIds list, or any id not found in Items, is rejected.
        if (itemIds.Count == 0 || itemIds.Any(id => !record.Items.Any(i => i.Id == id))) { throw new InvalidOperationException("TRANSFER_ITEM_UNKNOWN"); }
        var operation = new TransferOperation(Guid.NewGuid(), itemIds.ToArray(), purpose, businessKey, UploadPhase.Sending, platform.Executor, platform.SystemTaskId, 1, false, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow + timeout, null, null);
        // Throwing inside the lambda aborts the save, so a stop request leaves no operation
        // recorded.
        await UpdateAsync(x => x.StopRequested ? throw new OperationCanceledException("TRANSFER_STOP_REQUESTED") : x with
        {
            Operations = [.. x.Operations, operation],
            Items = x.Items.Select(i => itemIds.Contains(i.Id) && i.Phase != UploadPhase.Completed ? i with { Phase = UploadPhase.Sending } : i).ToArray()
        }).ConfigureAwait(false);
        // Authorization happens only after the operation is persisted, so an authorized request
        // always has a saved operation behind it.
        network.Authorize(request.Method, request.RequestUri);
        request.Options.Set(NetworkPolicyHandler.Transfer, network);
        return operation.Id;
    }

    /// <summary>
    /// Sets Recovered when a response arrived, otherwise Unknown. A status of 201 is stored as
    /// "201". An unknown operationId changes no operation, but the record is still saved.
    /// </summary>
    public Task AfterSendAsync(Guid operationId, bool responseReceived, int? statusCode = null) => UpdateAsync(x => x with
    {
        Operations = x.Operations.Select(o => o.Id != operationId ? o : o with
        {
            OwnerStopped = true,
            Phase = responseReceived ? UploadPhase.Recovered : UploadPhase.Unknown,
            Receipt = statusCode?.ToString(System.Globalization.CultureInfo.InvariantCulture)
        }).ToArray()
    });

    public async Task ConfirmItemAsync(Guid itemId, string? businessFileId, string receipt)
    {
        if (string.IsNullOrWhiteSpace(receipt) || !record.Items.Any(x => x.Id == itemId)) { throw new ArgumentException("TRANSFER_RECEIPT_INVALID"); }
        await UpdateAsync(x => x with
        {
            Items = x.Items.Select(i => i.Id == itemId ? i with { Phase = UploadPhase.Completed, BusinessFileId = businessFileId, Receipt = receipt, Error = null } : i).ToArray()
        }).ConfigureAwait(false);
        // Counts from the just-saved record. For example, 2 of 3 items completed reports (2, 3).
        platform.Report(record.Items.Count(x => x.Phase == UploadPhase.Completed), record.Items.Length);
    }

    /// <summary>
    /// Not async, so blank receipt text throws at the call rather than returning a faulted task.
    /// </summary>
    public Task ConfirmCommitAsync(string receipt) => string.IsNullOrWhiteSpace(receipt)
        ? throw new ArgumentException("TRANSFER_COMMIT_INVALID")
        : UpdateAsync(x => x with { CommitReceipt = receipt });

    internal async Task RequestStopAsync()
    {
        // Stop is persisted before cancelling, so a concurrent BeforeSendAsync refuses through
        // StopRequested.
        await UpdateAsync(x => x.RequestStop()).ConfigureAwait(false);
        network.CancelSource(lifetime);
    }

    internal async Task CloseAsync()
    {
        // Unfinished items become Unknown if any operation had the Database purpose, else
        // Cancelled if a stop was requested, else Interrupted. Operations become Completed when
        // the outcome completed, and dispatched unfinished ones become Unknown. The finally block
        // cancels and disposes even if the save fails.
        try { await UpdateAsync(x => x with
        {
            Operations = x.Operations.Select(o => o with
            {
                OwnerStopped = true,
                Phase = x.Outcome == UploadOutcome.Completed ? UploadPhase.Completed : o.DispatchedAt.HasValue && o.Phase != UploadPhase.Completed ? UploadPhase.Unknown : o.Phase
            }).ToArray(),
            Items = x.Items.Select(i => i.Phase == UploadPhase.Completed ? i : i with
            {
                Phase = x.Operations.Any(o => o.Purpose == TransferDecisions.Database) ? UploadPhase.Unknown : x.StopRequested ? UploadPhase.Cancelled : UploadPhase.Interrupted
            }).ToArray()
        }).ConfigureAwait(false); }
        finally { network.CancelSource(lifetime); lifetime.Dispose(); }
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        private int disposed;
        /// <summary>
        /// The exchange lets restore run only on the first Dispose, even when Dispose is called
        /// concurrently.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref disposed, 1) == 0) { restore(); } }
    }
}
