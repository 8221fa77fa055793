/*
 * Keeps a JSON ledger of local print jobs on disk and moves each job through a fixed table of
 * allowed states. Every public operation holds one async lock and reads the whole ledger, changes
 * it, then writes all of it back. Each write goes to a temporary file that then replaces the
 * ledger. The durable enqueue path copies the G-code and manifest into a per-job artifact folder
 * and checks the copy's SHA-256 before the job is recorded. Loading re-checks those owned copies
 * and clears leftover staging folders. Deleting or submitting a job renames its artifact folder
 * aside and removes it only after the ledger write succeeds.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Jobs;

/// <summary>Persistent, queue-only local print ledger. It never implies hardware execution.</summary>
public sealed class PrintJobLedgerStore
{
    /// <summary>
    /// WriteUnsafeAsync keeps only this many records, choosing the most recently updated; older
    /// ones are dropped on the next write.
    /// </summary>
    private const int MaximumRecordCount = 1000;

    /// <summary>
    /// The constructor reads this variable when no explicit path is given; a blank or whitespace
    /// value is treated as unset.
    /// </summary>
    public const string FilePathEnvironmentVariable = "BRINELOR_JOB_LEDGER_PATH";

    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Lets one operation run at a time within this instance; every method with the Unsafe suffix
    /// assumes its caller already holds this lock.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and the enum converter
    /// stores states as names rather than numbers.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public PrintJobLedgerStore(string? filePath = null, TimeProvider? timeProvider = null)
    {
        var environmentPath = Environment.GetEnvironmentVariable(FilePathEnvironmentVariable);
        // Path precedence is the explicit argument, then a non-blank environment variable, then a
        // fixed jobs file under the local application data folder.
        var selectedPath = filePath ?? (string.IsNullOrWhiteSpace(environmentPath) ? null : environmentPath) ??
                           Path.Combine(
                               Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "Brinelor Desktop Global", "jobs", "print-jobs.json");
        // Making the path absolute once keeps FilePath, ArtifactRootPath and the artifact-root
        // checks stable even if the working directory changes later.
        FilePath = Path.GetFullPath(selectedPath);
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public string FilePath { get; }

    /// <summary>
    /// Owned artifact copies live in an artifacts folder next to the ledger file, so moving the
    /// ledger path moves the artifact store with it.
    /// </summary>
    public string ArtifactRootPath =>
        Path.Combine(Path.GetDirectoryName(FilePath)!, "artifacts");

    /// <summary>
    /// Set only when a corrupt ledger has been moved aside during a read; nothing shown clears it,
    /// so it holds the most recent recovery.
    /// </summary>
    public PrintJobLedgerRecovery? LastRecovery { get; private set; }

    /// <summary>
    /// Besides returning the jobs, a load repairs the ledger: active jobs whose owned files are
    /// missing or altered are marked Failed, and leftover staging folders are removed.
    /// </summary>
    public async Task<IReadOnlyList<LocalPrintJobRecord>> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var records = await ReadUnsafeAsync(cancellationToken).ConfigureAwait(false);
            // Runs before the temporary-folder cleanup so the checked record paths point at final
            // artifact folders, never at dot-prefixed staging names.
            var changed = await ReconcileOwnedArtifactsUnsafeAsync(records, cancellationToken).ConfigureAwait(false);
            CleanupTemporaryArtifactDirectoriesUnsafe();
            // The ledger is rewritten only when reconciliation changed a record; a plain load
            // leaves the file untouched.
            if (changed)
            {
                await WriteUnsafeAsync(records, cancellationToken).ConfigureAwait(false);
            }

            // Returns a newest-first array copy, so callers cannot change the list that was just
            // persisted.
            return records.OrderByDescending(static record => record.UpdatedAtUtc).ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Queues a job that keeps pointing at the caller's original files; no copy is made and no
    /// artifact folder is owned.
    /// </summary>
    public async Task<LocalPrintJobRecord> EnqueueAsync(
        PrintJobDraft draft,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the lock is taken, so a bad draft never waits behind other ledger
        // work.
        ValidateDraft(draft, requireManifest: true);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var records = await ReadUnsafeAsync(cancellationToken).ConfigureAwait(false);

            // At most one active job exists per ArtifactId; a repeat enqueue returns the existing
            // record unchanged and writes nothing.
            var existing = records.FirstOrDefault(record =>
                record.IsActive && string.Equals(record.ArtifactId, draft.ArtifactId, StringComparison.Ordinal));
            if (existing is not null)
            {
                return existing;
            }

            var now = _timeProvider.GetUtcNow();
            // CreateRecord turns the given paths into absolute paths and leaves the artifact
            // folder empty, which marks the job as not owning a copy.
            var record = CreateRecord(draft, LocalPrintJobState.Queued, now);
            records.Add(record);
            await WriteUnsafeAsync(records, cancellationToken).ConfigureAwait(false);
            return record;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Copies the manifest-attested artifact into an immutable app-owned store before persisting it.
    /// Selected source paths are therefore never retained after this method returns.
    /// </summary>
    public Task<LocalPrintJobRecord> EnqueueDurableAsync(
        PrintJobDraft draft,
        CancellationToken cancellationToken = default) =>
        EnqueueDurableAsync(draft, string.Empty, string.Empty, cancellationToken);

    /// <summary>
    /// Copies the attested artifact and stores its replay-time target identity atomically.
    /// </summary>
    public async Task<LocalPrintJobRecord> EnqueueDurableAsync(
        PrintJobDraft draft,
        string targetStableId,
        string targetName,
        CancellationToken cancellationToken = default)
    {
        // Order matters: validate, deduplicate, check the sources, copy into a staging folder,
        // verify the hash, rename the folder into place, then persist. A failure at any step
        // leaves no record and no owned folder behind.
        ValidateDraft(draft, requireManifest: true);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var records = await ReadUnsafeAsync(cancellationToken).ConfigureAwait(false);
            // A duplicate is returned before any file is touched, so a second call for an active
            // artifact copies nothing.
            if (records.FirstOrDefault(record =>
                record.IsActive && string.Equals(record.ArtifactId, draft.ArtifactId, StringComparison.Ordinal)) is { } existing)
            {
                return existing;
            }

            // Missing or zero-length sources are rejected before any folder is created.
            EnsureReadableSourceFile(draft.GCodePath, "G-code");
            EnsureReadableSourceFile(draft.ManifestPath, "manifest");

            // The same identifier names the job and its artifact folder, so the record and folder
            // can be matched later.
            var jobId = Guid.NewGuid().ToString("N");
            var ownedArtifactDirectory = Path.Combine(ArtifactRootPath, jobId);
            // The dot prefix and .tmp suffix match the pattern
            // CleanupTemporaryArtifactDirectoriesUnsafe deletes at load, so a crash mid-copy
            // leaves nothing permanent.
            var stagingDirectory = Path.Combine(ArtifactRootPath, $".{jobId}.tmp");
            Directory.CreateDirectory(ArtifactRootPath);
            Directory.CreateDirectory(stagingDirectory);
            try
            {
                // Only file names are kept; if the G-code and manifest share a name, the second
                // copy fails because CopyFileDurablyAsync opens its target with CreateNew.
                var gcodeFileName = Path.GetFileName(draft.GCodePath);
                var manifestFileName = Path.GetFileName(draft.ManifestPath);
                var stagedGCodePath = Path.Combine(stagingDirectory, gcodeFileName);
                var stagedManifestPath = Path.Combine(stagingDirectory, manifestFileName);
                await CopyFileDurablyAsync(draft.GCodePath, stagedGCodePath, cancellationToken)
                    .ConfigureAwait(false);

                // Hash the exact copied bytes, not the original selected file.
                var copiedHash = await CalculateSha256Async(stagedGCodePath, cancellationToken).ConfigureAwait(false);
                // CalculateSha256Async returns lowercase hex, and the case-insensitive compare
                // lets a manifest hash written in uppercase still match.
                if (!string.Equals(copiedHash, draft.GCodeSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("G-code SHA-256 与切片 manifest 不一致，未加入打印队列。");
                }

                // The manifest is copied only after the hash passes, so a rejected job never
                // spends time copying it.
                await CopyFileDurablyAsync(draft.ManifestPath, stagedManifestPath, cancellationToken)
                    .ConfigureAwait(false);
                // Renaming the whole staging folder makes both files appear in the final folder
                // together; the final folder never holds half a copy.
                Directory.Move(stagingDirectory, ownedArtifactDirectory);
                var now = _timeProvider.GetUtcNow();
                // The record stores the owned copies' paths, so later dispatch reads app-owned
                // files and not the user's originals.
                var ownedDraft = draft with
                {
                    GCodePath = Path.Combine(ownedArtifactDirectory, gcodeFileName),
                    ManifestPath = Path.Combine(ownedArtifactDirectory, manifestFileName),
                };
                // CreateRecord always sets an empty target identity; it is replaced here with the
                // trimmed values, so surrounding spaces are never stored.
                var record = CreateRecord(
                    ownedDraft,
                    LocalPrintJobState.Queued,
                    now,
                    jobId,
                    ownedArtifactDirectory) with
                {
                    TargetStableId = targetStableId.Trim(),
                    TargetName = targetName.Trim(),
                };
                records.Add(record);
                try
                {
                    await WriteUnsafeAsync(records, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // If the ledger cannot be written, the already-renamed folder would not be
                    // tracked by any record, so it is removed before the error is passed on.
                    Directory.Delete(ownedArtifactDirectory, recursive: true);
                    throw;
                }

                return record;
            }
            finally
            {
                // After a successful rename the staging path no longer exists; it is still present
                // only when a copy, the hash check or the rename failed.
                if (Directory.Exists(stagingDirectory))
                {
                    Directory.Delete(stagingDirectory, recursive: true);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Binds no stable target identity; it passes an empty string, which Trim keeps empty.
    /// </summary>
    public async Task<LocalPrintJobRecord> BeginDispatchAsync(
        PrintJobDraft draft,
        string? preferredJobId,
        string targetName,
        CancellationToken cancellationToken = default) =>
        await BeginDispatchAsync(draft, preferredJobId, targetName, string.Empty, cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Begins dispatch and atomically binds the replay-time target identity in the same ledger
    /// mutation.
    /// </summary>
    public async Task<LocalPrintJobRecord> BeginDispatchAsync(
        PrintJobDraft draft,
        string? preferredJobId,
        string targetName,
        string targetStableId,
        CancellationToken cancellationToken = default)
    {
        // The manifest is optional here, so a job can start dispatch directly from a G-code path
        // without having been queued first.
        ValidateDraft(draft, requireManifest: false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var records = await ReadUnsafeAsync(cancellationToken).ConfigureAwait(false);

            // Without a preferred id, the active job for the same artifact is reused. With one,
            // the match is by JobId among all records, whatever their state.
            var index = preferredJobId is null
                ? records.FindIndex(record =>
                    record.IsActive && string.Equals(record.ArtifactId, draft.ArtifactId, StringComparison.Ordinal))
                : records.FindIndex(record => string.Equals(record.JobId, preferredJobId, StringComparison.Ordinal));

            var now = _timeProvider.GetUtcNow();
            LocalPrintJobRecord submitting;
            // A found record must be Queued to move to Submitting. If no record matches, even when
            // a preferred id was given, a new Submitting record is created, and no transition
            // check applies to it.
            if (index >= 0)
            {
                EnsureTransition(records[index].State, LocalPrintJobState.Submitting);
                // The target name is stored as given, while the stable identity is trimmed.
                submitting = records[index] with
                {
                    State = LocalPrintJobState.Submitting,
                    UpdatedAtUtc = now,
                    TargetName = targetName,
                    TargetStableId = targetStableId.Trim(),
                    Message = "正在执行发送前检查",
                    MessageCode = "jobs.preflight",
                };
                records[index] = submitting;
            }
            else
            {
                // A record created here owns no artifact folder and has no queued message; its
                // message fields are set right after.
                submitting = CreateRecord(draft, LocalPrintJobState.Submitting, now) with
                {
                    TargetName = targetName,
                    TargetStableId = targetStableId.Trim(),
                    Message = "正在执行发送前检查",
                    MessageCode = "jobs.preflight",
                };
                records.Add(submitting);
            }

            await WriteUnsafeAsync(records, cancellationToken).ConfigureAwait(false);
            return submitting;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Success moves the job to Submitted and failure to Failed; both are allowed only from
    /// Submitting. A failed dispatch gets a null message code unless the caller supplies one.
    /// </summary>
    public Task<LocalPrintJobRecord> CompleteDispatchAsync(
        string jobId,
        bool success,
        string protocol,
        string? remoteName,
        string message,
        CancellationToken cancellationToken = default,
        string? messageCode = null) =>
        TransitionAsync(
            jobId,
            success ? LocalPrintJobState.Submitted : LocalPrintJobState.Failed,
            protocol,
            remoteName,
            message,
            cancellationToken,
            messageCode ?? (success ? "jobs.submitted" : null));

    /// <summary>
    /// Marks a USB print finished, moving Submitting to Completed; it records a fixed USB protocol
    /// name and keeps the existing remote name.
    /// </summary>
    public Task<LocalPrintJobRecord> CompleteUsbPrintAsync(
        string jobId,
        string message,
        CancellationToken cancellationToken = default) =>
        TransitionAsync(
            jobId,
            LocalPrintJobState.Completed,
            "LegacyRepRapUsb",
            null,
            message,
            cancellationToken,
            "usb.completed");

    /// <summary>
    /// Ends a USB print as Cancelled, allowed from Queued or Submitting, and keeps the existing
    /// remote name.
    /// </summary>
    public Task<LocalPrintJobRecord> StopUsbPrintAsync(
        string jobId,
        string message,
        CancellationToken cancellationToken = default) =>
        TransitionAsync(
            jobId,
            LocalPrintJobState.Cancelled,
            "LegacyRepRapUsb",
            null,
            message,
            cancellationToken,
            "usb.stopped");

    /// <summary>
    /// Unlike CompleteDispatchAsync, this also gives up the job's owned artifact copy once the
    /// submission is recorded.
    /// </summary>
    public async Task<LocalPrintJobRecord> CompleteQueuedDispatchAsync(
        string jobId,
        string protocol,
        string? remoteName,
        string message,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var records = await ReadUnsafeAsync(cancellationToken).ConfigureAwait(false);
            var index = records.FindIndex(record => string.Equals(record.JobId, jobId, StringComparison.Ordinal));
            if (index < 0)
            {
                throw new KeyNotFoundException("Print job was not found: " + jobId);
            }

            var current = records[index];
            // Only a Submitting job can become Submitted; any other state throws before any folder
            // is moved.
            EnsureTransition(current.State, LocalPrintJobState.Submitted);
            // The artifact folder is renamed aside, not deleted, so it can be put back if the
            // ledger write below fails.
            var stagedDeleteDirectory = StageOwnedArtifactForDeletionUnsafe(current, "submitted");
            var submitted = current with
            {
                State = LocalPrintJobState.Submitted,
                UpdatedAtUtc = _timeProvider.GetUtcNow(),
                GCodePath = current.OwnsQueueArtifact ? string.Empty : current.GCodePath,
                ManifestPath = current.OwnsQueueArtifact ? string.Empty : current.ManifestPath,
                QueueArtifactDirectory = string.Empty,
                Protocol = protocol.Length > 0 ? protocol : current.Protocol,
                RemoteName = remoteName ?? current.RemoteName,
                Message = message,
                MessageCode = "jobs.submitted",
            };
            records[index] = submitted;
            try
            {
                await WriteUnsafeAsync(records, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Puts the folder back under its recorded path, so the unchanged ledger on disk
                // still matches the files.
                RestoreStagedArtifactUnsafe(stagedDeleteDirectory, current.QueueArtifactDirectory);
                throw;
            }

            // Deletion happens only after the new state is on disk; if the process stops first,
            // the dot-prefixed staged folder is removed at the next load.
            DeleteStagedArtifactUnsafe(stagedDeleteDirectory);
            return submitted;
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<LocalPrintJobRecord> ReturnQueuedDispatchAsync(
        string jobId,
        string protocol,
        string? remoteName,
        string message,
        CancellationToken cancellationToken = default,
        string? messageCode = null) =>
        TransitionAsync(jobId, LocalPrintJobState.Queued, protocol, remoteName, message, cancellationToken, messageCode);

    public Task<LocalPrintJobRecord> CancelAsync(
        string jobId,
        string message,
        CancellationToken cancellationToken = default) =>
        TransitionAsync(jobId, LocalPrintJobState.Cancelled, string.Empty, null, message, cancellationToken, "jobs.cancelled");

    /// <summary>
    /// Removes a job from the local queue by marking it Cancelled, allowed from Queued or
    /// Submitting, and discards any owned copy. No device is contacted.
    /// </summary>
    public async Task<LocalPrintJobRecord> DeleteQueuedAsync(
        string jobId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var records = await ReadUnsafeAsync(cancellationToken).ConfigureAwait(false);
            var index = records.FindIndex(record => string.Equals(record.JobId, jobId, StringComparison.Ordinal));
            if (index < 0)
            {
                throw new KeyNotFoundException("Print job was not found: " + jobId);
            }

            var current = records[index];
            EnsureTransition(current.State, LocalPrintJobState.Cancelled);
            var stagedDeleteDirectory = StageOwnedArtifactForDeletionUnsafe(current, "delete");
            var deleted = current with
            {
                State = LocalPrintJobState.Cancelled,
                UpdatedAtUtc = _timeProvider.GetUtcNow(),
                GCodePath = string.Empty,
                ManifestPath = string.Empty,
                QueueArtifactDirectory = string.Empty,
                Message = "本地删除；未访问设备",
                MessageCode = "jobs.deleted",
            };
            records[index] = deleted;
            try
            {
                await WriteUnsafeAsync(records, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                RestoreStagedArtifactUnsafe(stagedDeleteDirectory, current.QueueArtifactDirectory);
                throw;
            }

            DeleteStagedArtifactUnsafe(stagedDeleteDirectory);
            return deleted;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Shared by every transition that changes only state and message fields. Artifact folders are
    /// never touched here, so owned copies stay on disk after Failed, Completed or Cancelled.
    /// </summary>
    private async Task<LocalPrintJobRecord> TransitionAsync(
        string jobId,
        LocalPrintJobState nextState,
        string protocol,
        string? remoteName,
        string message,
        CancellationToken cancellationToken,
        string? messageCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var records = await ReadUnsafeAsync(cancellationToken).ConfigureAwait(false);
            var index = records.FindIndex(record => string.Equals(record.JobId, jobId, StringComparison.Ordinal));
            if (index < 0)
            {
                throw new KeyNotFoundException("Print job was not found: " + jobId);
            }

            EnsureTransition(records[index].State, nextState);
            var updated = records[index] with
            {
                State = nextState,
                UpdatedAtUtc = _timeProvider.GetUtcNow(),
                Protocol = protocol.Length > 0 ? protocol : records[index].Protocol,
                RemoteName = remoteName ?? records[index].RemoteName,
                Message = message,
                MessageCode = messageCode,
            };
            records[index] = updated;
            await WriteUnsafeAsync(records, cancellationToken).ConfigureAwait(false);
            return updated;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Caller must hold the gate. A missing file or a JSON null both give an empty list, so a first
    /// run starts with an empty ledger.
    /// </summary>
    private async Task<List<LocalPrintJobRecord>> ReadUnsafeAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(FilePath))
        {
            return [];
        }

        try
        {
            await using var stream = new FileStream(
                FilePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var records = await JsonSerializer.DeserializeAsync<List<LocalPrintJobRecord>>(
                stream, _jsonOptions, cancellationToken).ConfigureAwait(false);
            return records ?? [];
        }
        catch (JsonException)
        {
            // Fail closed: never silently overwrite an unreadable legacy queue.
            var corruptPath = Path.Combine(
                Path.GetDirectoryName(FilePath)!,
                $"{Path.GetFileNameWithoutExtension(FilePath)}.corrupt-{_timeProvider.GetUtcNow():yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json");
            File.Move(FilePath, corruptPath);
            LastRecovery = new PrintJobLedgerRecovery(corruptPath, _timeProvider.GetUtcNow());
            // Returning an empty list lets the caller's next write start a fresh ledger beside the
            // preserved corrupt file.
            return [];
        }
    }

    /// <summary>
    /// Caller must hold the gate. Writing to a uniquely named temporary file and then replacing the
    /// ledger means readers see the old file or the new one, never a half-written one.
    /// </summary>
    private async Task WriteUnsafeAsync(
        IReadOnlyList<LocalPrintJobRecord> records,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(FilePath)!;
        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(FilePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew refuses an existing file, and WriteThrough asks the OS to write through
            // its cache.
            await using (var stream = new FileStream(
                temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 64 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                // Trimming happens at write time. For example, with 1005 records, the 5 with the
                // oldest UpdatedAtUtc are left out of the file.
                var bounded = records
                    .OrderByDescending(static record => record.UpdatedAtUtc)
                    .Take(MaximumRecordCount)
                    .ToArray();
                await JsonSerializer.SerializeAsync(stream, bounded, _jsonOptions, cancellationToken)
                    .ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // Runs only after the stream is closed, so the moved file is complete.
            File.Move(temporaryPath, FilePath, overwrite: true);
        }
        finally
        {
            // The temporary file remains only when serializing or moving failed; it is removed so
            // failed writes leave no clutter.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// A new id is generated unless one is passed, so the durable path can reuse its folder name.
    /// Only Queued records get the default queued message and the jobs.queued code.
    /// </summary>
    private static LocalPrintJobRecord CreateRecord(
        PrintJobDraft draft,
        LocalPrintJobState state,
        DateTimeOffset now,
        string? jobId = null,
        string queueArtifactDirectory = "") =>
        new(
            jobId ?? Guid.NewGuid().ToString("N"),
            draft.ArtifactId,
            Path.GetFullPath(draft.GCodePath),
            string.IsNullOrWhiteSpace(draft.ManifestPath) ? string.Empty : Path.GetFullPath(draft.ManifestPath),
            draft.GCodeSha256,
            draft.ModelName,
            draft.MachineType,
            state,
            now,
            now,
            string.Empty,
            string.Empty,
            string.Empty,
            state == LocalPrintJobState.Queued ? "已加入本地队列，尚未访问设备" : string.Empty,
            QueueArtifactDirectory: queueArtifactDirectory,
            TargetStableId: string.Empty)
        {
            MessageCode = state == LocalPrintJobState.Queued ? "jobs.queued" : null,
        };

    /// <summary>
    /// Checks only active jobs that own a copy. A job is marked Failed if its folder lies outside
    /// the artifact root, a file is missing, the G-code hash differs, or reading hits an I/O,
    /// access or data error. Returns whether any record changed.
    /// </summary>
    private async Task<bool> ReconcileOwnedArtifactsUnsafeAsync(
        List<LocalPrintJobRecord> records,
        CancellationToken cancellationToken)
    {
        var changed = false;
        for (var index = 0; index < records.Count; index++)
        {
            var record = records[index];
            if (!record.IsActive || !record.OwnsQueueArtifact)
            {
                continue;
            }

            string? failure = null;
            string? failureCode = null;
            try
            {
                // A folder path outside the artifact root throws InvalidDataException, which the
                // catch below turns into a files-unavailable failure.
                EnsurePathWithinArtifactRoot(record.QueueArtifactDirectory);
                if (!File.Exists(record.GCodePath) || !File.Exists(record.ManifestPath))
                {
                    failure = "队列文件缺失，任务已停止";
                    failureCode = "jobs.files_missing";
                }
                else
                {
                    var actualHash = await CalculateSha256Async(record.GCodePath, cancellationToken)
                        .ConfigureAwait(false);
                    if (!string.Equals(actualHash, record.GCodeSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        failure = "队列 G-code 校验失败，任务已停止";
                        failureCode = "jobs.hash_mismatch";
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                failure = "队列文件不可用，任务已停止：" + ex.Message;
                failureCode = "jobs.files_unavailable";
            }

            if (failure is not null)
            {
                // Failed is set directly, without going through EnsureTransition.
                records[index] = record with
                {
                    State = LocalPrintJobState.Failed,
                    UpdatedAtUtc = _timeProvider.GetUtcNow(),
                    Message = failure,
                    MessageCode = failureCode,
                };
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Caller must hold the gate. Failures are ignored, so one locked folder does not stop the
    /// load.
    /// </summary>
    private void CleanupTemporaryArtifactDirectoriesUnsafe()
    {
        if (!Directory.Exists(ArtifactRootPath))
        {
            return;
        }

        // Any staging directory found at load time is an interrupted write. Records are only returned
        // after reconciliation, so this cannot delete a file still referenced by an active ledger entry.
        foreach (var directory in Directory.EnumerateDirectories(ArtifactRootPath, ".*.tmp"))
        {
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (IOException)
            {
                // A locked orphan is removed on a later startup rather than blocking the queue.
            }
            catch (UnauthorizedAccessException)
            {
                // A locked orphan is removed on a later startup rather than blocking the queue.
            }
        }
    }

    /// <summary>
    /// Returns null when the job owns no copy or its folder is already gone; the restore and delete
    /// helpers then do nothing. The reason text only makes the staged name easier to recognise.
    /// </summary>
    private string? StageOwnedArtifactForDeletionUnsafe(LocalPrintJobRecord current, string reason)
    {
        if (!current.OwnsQueueArtifact || !Directory.Exists(current.QueueArtifactDirectory))
        {
            return null;
        }

        var artifactDirectory = Path.GetFullPath(current.QueueArtifactDirectory);
        // Rejects any recorded folder outside the artifact root before it is renamed.
        EnsurePathWithinArtifactRoot(artifactDirectory);
        var stagedPath = Path.Combine(ArtifactRootPath, $".{current.JobId}.{reason}-{Guid.NewGuid():N}.tmp");
        Directory.Move(artifactDirectory, stagedPath);
        return stagedPath;
    }

    /// <summary>
    /// Moves the staged folder back to the path stored in the record; this is called only after the
    /// ledger write failed.
    /// </summary>
    private static void RestoreStagedArtifactUnsafe(string? stagedDirectory, string originalDirectory)
    {
        if (stagedDirectory is not null && Directory.Exists(stagedDirectory))
        {
            Directory.Move(stagedDirectory, originalDirectory);
        }
    }

    private static void DeleteStagedArtifactUnsafe(string? stagedDeleteDirectory)
    {
        if (stagedDeleteDirectory is not null && Directory.Exists(stagedDeleteDirectory))
        {
            Directory.Delete(stagedDeleteDirectory, recursive: true);
        }
    }

    private void EnsurePathWithinArtifactRoot(string path)
    {
        // A trailing separator is added to both paths before the prefix test. For example, a root
        // ending in artifacts does not accept a sibling named artifacts2, because artifacts2 plus
        // a separator does not begin with artifacts plus a separator.
        var root = Path.GetFullPath(ArtifactRootPath).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("队列文件目录越过了本地任务存储边界。");
        }
    }

    /// <summary>
    /// The path is made absolute before the checks, so the exception names the exact file that was
    /// tested.
    /// </summary>
    private static void EnsureReadableSourceFile(string path, string label)
    {
        var full = Path.GetFullPath(path);
        if (!File.Exists(full))
        {
            throw new FileNotFoundException(label + " 文件不存在。", full);
        }

        var information = new FileInfo(full);
        // A zero-length file is rejected, since an empty G-code or manifest cannot be a real
        // sliced job.
        if (information.Length <= 0)
        {
            throw new InvalidDataException(label + " 文件为空。未加入打印队列。");
        }
    }

    /// <summary>
    /// The destination must not already exist. After the async flush, Flush(true) asks the OS to
    /// write the copied bytes to disk before the caller renames or hashes them.
    /// </summary>
    private static async Task CopyFileDurablyAsync(
        string sourcePath,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        await using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var destination = new FileStream(
            destinationPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 128 * 1024,
            FileOptions.Asynchronous | FileOptions.WriteThrough);
        await source.CopyToAsync(destination, 128 * 1024, cancellationToken).ConfigureAwait(false);
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        destination.Flush(flushToDisk: true);
    }

    private static async Task<string> CalculateSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var digest = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken)
            .ConfigureAwait(false);
        // The hex text is lowercase, for example a digest starting with bytes 0xAB 0x01 gives
        // ab01.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// The manifest path is required only when asked for. ModelName is not checked, so it may be
    /// empty or null.
    /// </summary>
    private static void ValidateDraft(PrintJobDraft draft, bool requireManifest)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentException.ThrowIfNullOrWhiteSpace(draft.ArtifactId);
        ArgumentException.ThrowIfNullOrWhiteSpace(draft.GCodePath);
        if (requireManifest)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(draft.ManifestPath);
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(draft.GCodeSha256);
        ArgumentException.ThrowIfNullOrWhiteSpace(draft.MachineType);
    }

    /// <summary>
    /// Only Queued and Submitting can be left. Submitted, Failed, Completed and Cancelled are
    /// final, so any later transition throws. Queued can move only to Submitting or Cancelled.
    /// </summary>
    private static void EnsureTransition(LocalPrintJobState current, LocalPrintJobState next)
    {
        var allowed = (current, next) switch
        {
            (LocalPrintJobState.Queued, LocalPrintJobState.Submitting) => true,
            (LocalPrintJobState.Queued, LocalPrintJobState.Cancelled) => true,
            (LocalPrintJobState.Submitting, LocalPrintJobState.Queued) => true,
            (LocalPrintJobState.Submitting, LocalPrintJobState.Submitted) => true,
            (LocalPrintJobState.Submitting, LocalPrintJobState.Failed) => true,
            (LocalPrintJobState.Submitting, LocalPrintJobState.Completed) => true,
            (LocalPrintJobState.Submitting, LocalPrintJobState.Cancelled) => true,
            _ => false,
        };

        if (!allowed)
        {
            throw new InvalidOperationException($"Illegal print job transition: {current} -> {next}");
        }
    }
}
