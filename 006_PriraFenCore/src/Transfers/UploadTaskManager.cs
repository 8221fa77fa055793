/*
 * Copies each source file into its own snapshot directory with a SHA-256 hash, records the set as
 * an upload transaction, and runs caller work inside an execution registered with the network
 * policy and the platform host. RunAsync goes through preparation, an in-memory duplicate check,
 * resume-or-create in the store, host registration and then execution, with nested finally blocks
 * undoing each stage. The active map and the async-local current execution are shared with
 * CancelAsync, IsRunning, ConfirmRecoveredAsync and ReconcileAsync, which skip or reject any
 * transaction still owned in this process or by the host.
 */
using PriraFen.Core.Connection;
using System.Collections.Concurrent;
using System.Security.Cryptography;
namespace PriraFen.Core.Transfers;
public sealed class UploadTaskManager
{
    private readonly NetworkActivityPolicy policy;
    private readonly UploadTransactionStore store;
    private readonly IUploadExecutionHost host;
    private readonly string filesDirectory;
    private readonly Func<bool>? consentAllowed;
    /// <summary>
    /// Executions running in this process, keyed by transaction id; RunAsync adds an entry before
    /// registration and removes it in its finally.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, UploadExecution> active = new();
    /// <summary>
    /// Flows across awaits inside execute, so a RunAsync call made from within execute sees it set
    /// and is rejected as nested.
    /// </summary>
    private readonly AsyncLocal<UploadExecution?> current = new();
    /// <summary>
    /// Used as a concurrent set of identity strings for RunAsync calls in progress; the byte value
    /// is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> admissions = new(StringComparer.Ordinal);
    public UploadTaskManager(NetworkActivityPolicy policy, UploadTransactionStore store, IUploadExecutionHost host, string filesDirectory, Func<bool>? consentAllowed = null)
    { this.policy = policy; this.store = store; this.host = host; this.filesDirectory = filesDirectory; this.consentAllowed = consentAllowed; }
    public UploadExecution? Current => current.Value;
    public Task<IReadOnlyList<UploadTransaction>> ReadTasksAsync(CancellationToken token = default) => store.ReadAllAsync(null, token, false);
    public bool IsRunning(Guid id) => active.ContainsKey(id);
    public async Task ConfirmRecoveredAsync(Guid id, string edition, string account, string region, string businessId, string receipt, CancellationToken token = default)
    {
        // The permit is captured before any await but is only passed to AdmitOrdinary after the
        // ownership and scope checks pass, just before the write.
        var permit = policy.CaptureOrdinary(); if (string.IsNullOrWhiteSpace(businessId) || string.IsNullOrWhiteSpace(receipt)) throw new ArgumentException("TRANSFER_RECEIPT_INVALID");
        bool owned = active.ContainsKey(id) || (await host.GetOwnedTransactionsAsync(token).ConfigureAwait(false)).Contains(id);
        if (owned) throw new InvalidOperationException("TRANSFER_OWNER_CONFLICT");
        UploadTransaction record = await store.ReadAsync(id, token).ConfigureAwait(false) ?? throw new InvalidDataException("TRANSFER_RECORD_MISSING");
        if (record.Edition != edition || record.AccountScope != account || record.Region != region) throw new InvalidOperationException("TRANSFER_RECORD_OWNER_CHANGED");
        policy.AdmitOrdinary(permit);
        // Saved against record.Version; every item and operation is forced to Completed and item
        // errors are cleared.
        await store.SaveAsync(record with { CommitReceipt = receipt, Items = record.Items.Select(x => x with { Phase = UploadPhase.Completed, BusinessFileId = businessId, Receipt = receipt, Error = null }).ToArray(),
            Operations = record.Operations.Select(x => x with { OwnerStopped = true, Phase = UploadPhase.Completed }).ToArray() }, record.Version, token).ConfigureAwait(false);
    }
    public async Task<T> RunAsync<T>(UploadDefinition definition, Func<UploadExecution, Task<T>> execute, CancellationToken preparationToken = default)
    {
        ArgumentNullException.ThrowIfNull(execute); if (Current is not null) throw new InvalidOperationException("TRANSFER_NESTED_TRANSACTION");
        var permit = policy.CaptureUploadPreparation(); var id = Guid.NewGuid();
        // Cancelled by either the caller token or the permit, and covers preparation, store reads
        // and host registration.
        using var preparing = CancellationTokenSource.CreateLinkedTokenSource(preparationToken, permit.Cancellation);
        var prepared = await PrepareAsync(id, definition.Files, preparing.Token).ConfigureAwait(false);
        var items = prepared; var preparedId = id; var recorded = false;
        // Order-sensitive key: edition E, account A, region R, kind K and files (H1, 10 bytes),
        // (H2, 20 bytes) give "E|A|R|K|H1:10;H2:20".
        var identity = definition.Edition + "|" + definition.AccountScope + "|" + definition.Region + "|" + definition.Kind + "|" + string.Join(";", items.Select(x => x.File.Sha256 + ":" + x.File.Length));
        // The outer try has not started yet, so the fresh snapshots are deleted here before
        // throwing.
        if (!admissions.TryAdd(identity, 0)) { DeletePreparedSnapshots(preparedId); throw new InvalidOperationException("TRANSFER_ALREADY_RUNNING"); }
        try
        {
            var records = await store.ReadAllAsync(null, preparing.Token, false).ConfigureAwait(false);
            var fixedIdentity = definition.IdempotentBusinessIdentity;
            // A fixed business identity reused with a different (hash, length) file sequence in
            // the same scope is refused.
            if (!string.IsNullOrEmpty(fixedIdentity) && records.Any(x => x.Edition == definition.Edition && x.AccountScope == definition.AccountScope && x.Region == definition.Region && x.Kind == definition.Kind &&
                x.IdempotentBusinessIdentity == fixedIdentity && !x.Items.Select(i => (i.File.Sha256, i.File.Length)).SequenceEqual(items.Select(i => (i.File.Sha256, i.File.Length)))))
                throw new InvalidOperationException("TRANSFER_BUSINESS_IDENTITY_CHANGED");
            var matching = records.Where(x => x.Edition == definition.Edition && x.AccountScope == definition.AccountScope && x.Region == definition.Region && x.Kind == definition.Kind && x.Outcome is UploadOutcome.NeedsReconciliation &&
                x.Items.Select(i => (i.File.Sha256, i.File.Length)).SequenceEqual(items.Select(i => (i.File.Sha256, i.File.Length)))).ToArray();
            // A record is resumable only with a non-empty fixed identity that matches and with
            // every operation owner-stopped; SingleOrDefault throws if more than one qualifies.
            var previous = matching.SingleOrDefault(x =>
            {
                var externalId = definition.IdempotentBusinessIdentity;
                return externalId is { Length: > 0 } && x.IdempotentBusinessIdentity == externalId && x.Operations.All(o => o.OwnerStopped);
            });
            // Example: two matching records, or one without a fixed identity, cannot be resumed
            // and are reported as unknown.
            if (matching.Any() && (previous is null || matching.Length != 1)) throw new InvalidOperationException("TRANSFER_PREVIOUS_RESULT_UNKNOWN");
            // New records are saved with expected version -1; a resumed record gets the new
            // snapshot files by index, which lines up because the file sequences were checked as
            // equal.
            var record = previous is null
                ? await store.SaveAsync(new UploadTransaction(id, definition.Edition, definition.AccountScope, definition.Region, definition.Kind,
                    items, Array.Empty<TransferOperation>(), 1, 0, false, true, null, definition.IdempotentBusinessIdentity), -1, preparing.Token).ConfigureAwait(false)
                : await store.SaveAsync(previous with { StopRequested = false, Items = previous.Items.Select((item, index) => item with { File = items[index].File }).ToArray() }, previous.Version, preparing.Token).ConfigureAwait(false);
            // From here the id is the stored record's id, and recorded stops the outer finally
            // from deleting the snapshots the record now refers to.
            id = record.Id; recorded = true;
            policy.AdmitUploadPreparation(permit);
            // The predicate is re-evaluated by the policy; without a consent callback only the
            // definition's identity check decides.
            using var network = policy.RegisterTransfer(id, () => definition.IdentityIsCurrent() && (consentAllowed?.Invoke() ?? true));
            IUploadHostLease? platform = null; UploadExecution? execution = null;
            try
            {
                platform = await host.RegisterAsync(new UploadHostRequest(id, definition.LocalDevice, definition.Kind, record.Items.Sum(x => x.File.Length)), preparing.Token).ConfigureAwait(false);
                // Without background support, the caller must have asked for foreground-only
                // running.
                if (!platform.SupportsBackground && !platform.ForegroundOnlyRequested) throw new InvalidOperationException("TRANSFER_FOREGROUND_ONLY");
                // A platform background lease may continue after process-local authority ends; ordinary execution remains bounded by the local permit.
                if (platform.SupportsBackground) network.MarkPlatformManaged(); else policy.AdmitUploadPreparation(permit);
                // Background-managed executions are not tied to the local permit's cancellation.
                execution = new UploadExecution(store, record, network, platform, definition.Files, platform.SupportsBackground ? CancellationToken.None : permit.Cancellation);
                // The execution is in active before RegisterAsync so CancelAsync can reach it
                // during registration; current is set only after.
                active.TryAdd(id, execution); await execution.RegisterAsync().ConfigureAwait(false); current.Value = execution;
                // The finally clears current, closes the execution and deletes snapshots only if
                // it completed; removal from active and lease disposal run even if closing throws.
                return await execute(execution).ConfigureAwait(false);
            }
            finally
            { current.Value = null; try { if (execution is not null) { await execution.CloseAsync().ConfigureAwait(false); if (execution.IsCompleted) DeleteConfirmedSnapshots(execution.Items); } } finally { active.TryRemove(id, out _); if (platform is not null) await platform.DisposeAsync().ConfigureAwait(false); } }
        }
        finally { admissions.TryRemove(identity, out _); if (!recorded) DeletePreparedSnapshots(preparedId); }
    }
    /// <summary>
    /// Removes the whole per-transaction snapshot tree; IO and access errors are only traced.
    /// </summary>
    private void DeletePreparedSnapshots(Guid id)
    {
        try { Directory.Delete(Path.Combine(filesDirectory, id.ToString("N")), true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceWarning("Unused upload snapshot cleanup deferred: {0}", ex.GetType().Name);
        }
    }
    /// <summary>
    /// Each source goes to files/&lt;id&gt;/&lt;itemId&gt;/&lt;name&gt;, so equal file names never
    /// collide, and CreateNew fails rather than overwrite.
    /// </summary>
    private async Task<UploadItem[]> PrepareAsync(Guid id, IReadOnlyList<string> paths, CancellationToken token)
    {
        // Rejected before any directory is created.
        if (paths.Count == 0) throw new ArgumentException("TRANSFER_FILES_EMPTY");
        var directory = Path.Combine(filesDirectory, id.ToString("N")); Directory.CreateDirectory(directory);
        var results = new List<UploadItem>();
        foreach (var source in paths)
        {
            token.ThrowIfCancellationRequested(); var itemId = Guid.NewGuid(); var itemDirectory = Path.Combine(directory, itemId.ToString("N")); Directory.CreateDirectory(itemDirectory);
            var destination = Path.Combine(itemDirectory, Path.GetFileName(source));
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true)) { await input.CopyToAsync(output, token).ConfigureAwait(false); await output.FlushAsync(token).ConfigureAwait(false); output.Flush(flushToDisk: true); }
            await using var snapshot = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            // Hashing the snapshot instead of the source ties the recorded hash to the bytes
            // actually kept; the hex is uppercase.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(snapshot, token).ConfigureAwait(false));
            results.Add(new UploadItem(itemId, new UploadFileIdentity(destination, Path.GetFileName(source), snapshot.Length, hash), true, UploadPhase.Prepared, null, null, null));
        }
        return results.ToArray();
    }
    private void DeleteConfirmedSnapshots(IEnumerable<UploadItem> items)
    {
        // The trailing separator stops a root of /x/files from matching /x/files2/a.
        var root = Path.GetFullPath(filesDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var item in items)
        {
            var path = Path.GetFullPath(item.File.Path);
            // Paths outside the files directory are skipped, compared case-insensitively on
            // Windows only.
            if (!path.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) continue;
            try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Owned retention cleanup cannot change its already confirmed system truth.
                System.Diagnostics.Trace.TraceWarning("Confirmed upload snapshot cleanup deferred: {0}", ex.GetType().Name);
            }
        }
    }
    /// <summary>
    /// Does nothing when the transaction is not running in this process.
    /// </summary>
    public async Task CancelAsync(Guid id) { if (active.TryGetValue(id, out var execution)) await execution.RequestStopAsync().ConfigureAwait(false); }
    public async Task ReconcileAsync(CancellationToken token = default)
    {
        // Policy revalidation runs before reading which transactions the host still owns.
        policy.RevalidateTransfers(); var owned = await host.GetOwnedTransactionsAsync(token).ConfigureAwait(false);
        foreach (var record in await store.ReadAllAsync(null, token, true).ConfigureAwait(false))
        {
            if (active.ContainsKey(record.Id) || owned.Contains(record.Id)) continue;
            // Completed records only need their snapshots removed.
            if (record.Outcome == UploadOutcome.Completed) { DeleteConfirmedSnapshots(record.Items); continue; }
            // Skipped when all operations are already owner-stopped and no item is Queued or
            // Running.
            if (!record.Operations.Any(x => !x.OwnerStopped) && !record.Items.Any(x => x.Phase is UploadPhase.Queued or UploadPhase.Running)) continue;
            // An undispatched operation returns to Queued, a dispatched one becomes
            // NeedsReconciliation; unfinished items become NeedsReconciliation if any operation
            // was dispatched, otherwise Queued.
            var updated = record with { Operations = record.Operations.Select(x => x.OwnerStopped ? x : x with { OwnerStopped = true,
                Phase = x.DispatchedAt is null ? UploadPhase.Queued : UploadPhase.NeedsReconciliation }).ToArray(),
                Items = record.Items.Select(x => x.Phase is UploadPhase.Completed ? x : x with { Phase = record.Operations.Any(o => o.DispatchedAt is not null) ? UploadPhase.NeedsReconciliation : UploadPhase.Queued }).ToArray() };
            // Optimistic save against the version that was read.
            await store.SaveAsync(updated, record.Version, token).ConfigureAwait(false);
        }
    }
}
