/*
 * Keeps each upload transaction as one JSON file named by its id. The record type works out its
 * overall outcome, checks its own shape, and returns changed copies for stop and claim requests.
 * Callers read a record, make a new copy with RequestStop or Claim, and pass that copy to
 * SaveAsync with the version they read. The store rejects stale versions and changed ownership
 * fields, then replaces the file through a flushed temporary file.
 */
using System.Text.Json;

namespace PriraFen.Core.Transfers;

public sealed record UploadTransaction(
    Guid Id,
    string Edition,
    string AccountScope,
    string Region,
    string Kind,
    UploadItem[] Items,
    TransferOperation[] Operations,
    int Schema = 1,
    long Version = 0,
    bool StopRequested = false,
    bool CommitRequired = true,
    string? CommitReceipt = null,
    string? IdempotentBusinessIdentity = null)
{
    /// <summary>
    /// The checks run in priority order: completion, then work still owned or in flight, then
    /// reconciliation, then stop and failure cases. With no required items the All test passes
    /// vacuously, so any non-empty record that has its commit receipt (when one is needed) counts
    /// as Completed.
    /// </summary>
    public UploadOutcome Outcome
    {
        get
        {
            if (Items.Where(x => x.Required).All(x => x.Phase == UploadPhase.Completed) && Items.Length > 0 &&
                (!CommitRequired || CommitReceipt != null)) return UploadOutcome.Completed;
            if ((StopRequested && Operations.Any(x => !x.OwnerStopped)) ||
                Operations.Any(x => !x.OwnerStopped && x.Phase is UploadPhase.Registered or UploadPhase.Transferring) ||
                Items.Any(x => x.Phase is UploadPhase.Registered or UploadPhase.Transferring)) return UploadOutcome.Active;
            if (Items.Any(x => x.Phase == UploadPhase.NeedsReconciliation) ||
                Operations.Any(x => x.Phase == UploadPhase.NeedsReconciliation)) return UploadOutcome.NeedsReconciliation;
            bool partially = Items.Any(x => x.Phase == UploadPhase.Completed);
            // After a stop with nothing completed, only an all-cancelled item list yields
            // Cancelled; any other leftover phase needs reconciliation.
            if (StopRequested) return partially
                ? UploadOutcome.PartiallyCompleted
                : Items.All(x => x.Phase == UploadPhase.Cancelled)
                    ? UploadOutcome.Cancelled
                    : UploadOutcome.NeedsReconciliation;
            // A required item that failed or needs the user gives PartiallyCompleted when some
            // other item has already completed.
            if (Items.Any(x => x.Required && x.Phase is UploadPhase.NeedsUserAction or UploadPhase.Failed))
                return partially ? UploadOutcome.PartiallyCompleted : UploadOutcome.NeedsUserAction;
            return UploadOutcome.Pending;
        }
    }

    /// <summary>
    /// Throws InvalidDataException with a code naming the layer that failed: record shape and
    /// unique ids, then the operation-to-item mapping, then each file fingerprint, whose hash must
    /// be exactly 64 hex digits.
    /// </summary>
    public void Validate()
    {
        if (Schema != 1 || Id == Guid.Empty || Version < 0 || Items is null || Operations is null ||
            Items.Any(x => x is null || x.Id == Guid.Empty || x.File is null || !Enum.IsDefined(x.Phase)) ||
            Operations.Any(x => x is null || x.Id == Guid.Empty || x.ItemIds is null || !Enum.IsDefined(x.Phase)) ||
            Items.Length == 0 || Items.Select(x => x.Id).Distinct().Count() != Items.Length ||
            Operations.Select(x => x.Id).Distinct().Count() != Operations.Length)
            throw new InvalidDataException("TRANSFER_RECORD_INVALID");
        var ids = Items.Select(x => x.Id).ToHashSet();
        // Each operation must name at least one item, with no repeats, and only items that exist
        // in this record.
        foreach (var operation in Operations)
            if (operation.ItemIds.Length == 0 || operation.ItemIds.Distinct().Count() != operation.ItemIds.Length ||
                operation.ItemIds.Any(x => !ids.Contains(x))) throw new InvalidDataException("TRANSFER_MAPPING_INVALID");
        foreach (var item in Items)
            if (string.IsNullOrWhiteSpace(item.File.Path) || string.IsNullOrWhiteSpace(item.File.Name) ||
                item.File.Length < 0 || item.File.Sha256 is null || item.File.Sha256.Length != 64 ||
                !item.File.Sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("TRANSFER_FINGERPRINT_INVALID");
    }

    /// <summary>
    /// Returns a stopped copy. An item is cancelled only if its phase sorts before Registered and
    /// no operation that is still owned (OwnerStopped false) lists it; items held by an owned
    /// operation are left unchanged.
    /// </summary>
    public UploadTransaction RequestStop()
    {
        return this with
        {
            StopRequested = true,
            Items = [.. Items.Select(x => x.Phase < UploadPhase.Registered &&
                !Operations.Any(o => !o.OwnerStopped && o.ItemIds.Contains(x.Id)) ? x with { Phase = UploadPhase.Cancelled } : x)]
        };
    }

    /// <summary>
    /// Hands a Prepared, owner-stopped operation to a new executor, with expectedEpoch acting as a
    /// compare-and-set token. For example, epoch 3 becomes 4, and once that claim is saved a
    /// claimant still passing 3 fails. Single throws if the id is missing or duplicated.
    /// </summary>
    public UploadTransaction Claim(Guid operationId, string executor, long expectedEpoch)
    {
        var operation = Operations.Single(x => x.Id == operationId);
        if (StopRequested || !operation.OwnerStopped || operation.OwnerEpoch != expectedEpoch ||
            operation.Phase != UploadPhase.Prepared) throw new InvalidOperationException("TRANSFER_OWNER_CONFLICT");
        return this with
        {
            Operations = [.. Operations.Select(x => x.Id == operationId
                ? x with { Executor = executor, OwnerEpoch = checked(expectedEpoch + 1), OwnerStopped = false, Phase = UploadPhase.Registered }
                : x)]
        };
    }
}

public sealed class UploadTransactionStore
{
    private static readonly JsonSerializerOptions json = new() { WriteIndented = true };
    private string directory;
    /// <summary>
    /// Serializes reads and saves within this store instance only; it does not cover other
    /// instances or processes using the same directory.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public UploadTransactionStore(string directory) => this.directory = directory;
    private string PathFor(Guid id) => Path.Combine(directory, id.ToString("N") + ".json");

    public async Task<UploadTransaction?> ReadAsync(Guid id, CancellationToken token = default)
    {
        await gate.WaitAsync(token);
        try { return await ReadCoreAsync(id, token); }
        finally { gate.Release(); }
    }
    private async Task<UploadTransaction?> ReadCoreAsync(Guid id, CancellationToken token)
    {
        string path = PathFor(id);
        // A missing file yields null rather than an error. Content naming a different id, or
        // failing validation, throws.
        if (!File.Exists(path)) return null;
        var document = JsonSerializer.Deserialize<UploadTransaction>(await File.ReadAllBytesAsync(path, token), json) ?? throw new InvalidDataException("TRANSFER_RECORD_EMPTY");
        if (document.Id != id) throw new InvalidDataException("TRANSFER_RECORD_ID_MISMATCH");
        document.Validate();
        return document;
    }

    public async Task<IReadOnlyList<UploadTransaction>> ReadAllAsync(Action<string>? invalidRecord = null,
        CancellationToken token = default, bool requireComplete = false)
    {
        token.ThrowIfCancellationRequested();
        if (!Directory.Exists(directory)) return [];
        var result = new List<UploadTransaction>();
        foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
        {
            // Files whose base name is not an N-format Guid are skipped silently.
            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out var id)) continue;
            // Each file takes the gate on its own, so records may be saved between reads. An
            // unreadable record is reported by id and skipped, unless requireComplete makes the
            // whole scan fail.
            try { if (await ReadAsync(id, token) is { } document) result.Add(document); }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException)
            {
                invalidRecord?.Invoke(id.ToString("N"));
                if (requireComplete) throw new InvalidDataException("TRANSFER_RECONCILIATION_INCOMPLETE", ex);
            }
        }
        token.ThrowIfCancellationRequested();
        return result;
    }

    public async Task<UploadTransaction> SaveAsync(UploadTransaction transaction, long expectedVersion, CancellationToken token = default)
    {
        // Validation runs before the gate is taken, so a malformed record neither waits on the
        // gate nor touches the file.
        transaction.Validate();
        await gate.WaitAsync(token);
        try
        {
            var current = await ReadCoreAsync(transaction.Id, token);
            // A record not yet on disk counts as version -1. The first save therefore passes -1
            // and stores Version 0; the next save must pass 0 and stores 1.
            if ((current?.Version ?? -1) != expectedVersion) throw new InvalidOperationException("TRANSFER_RECORD_VERSION_CONFLICT");
            // Account scope, region and edition cannot change once a record is stored.
            if (current != null && (current.AccountScope != transaction.AccountScope || current.Region != transaction.Region ||
                current.Edition != transaction.Edition)) throw new InvalidOperationException("TRANSFER_RECORD_OWNER_CHANGED");
            var next = transaction with { Version = checked(expectedVersion + 1) };
            Directory.CreateDirectory(directory);
            // A unique temporary name keeps writers from sharing a file, and CreateNew fails
            // rather than overwrite an existing one.
            string temporary = PathFor(transaction.Id) + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, FileOptions.Asynchronous))
                {
                    await JsonSerializer.SerializeAsync(stream, next, json, token);
                    await stream.FlushAsync(token);
                    // Flush(true) pushes the data to disk before the move replaces the stored
                    // file.
                    stream.Flush(true);
                }
                // Cancellation after writing still abandons the save, and the finally block
                // removes the temporary file.
                token.ThrowIfCancellationRequested();
                // The move with overwrite replaces the stored record in a single step.
                File.Move(temporary, PathFor(transaction.Id), true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            return next;
        }
        finally { gate.Release(); }
    }
}
