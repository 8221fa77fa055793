/*
 * Writes a CAD project snapshot to disk so that the target path only receives a file that has
 * already been written, flushed, read back and compared. The public and internal overloads funnel
 * into SaveCoreAsync, choosing plain JSON or the compressed codec, a resource budget, a size
 * warning threshold and optional callbacks. SaveCoreAsync holds a per-path I/O lease and a
 * host-services scope for the whole save. It writes to a hidden temporary file beside the target,
 * validates it and publishes it through a publication transaction inside the expert-workflow host
 * commit. On any failure it discards a newly created target, deletes the temporary file and
 * rethrows.
 */
using System.Text.Json;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

public static partial class CadProjectFileService
{
    public static async Task SaveAtomicAsync(
        CadProjectSnapshot snapshot,
        string path,
        CadProjectResourceBudget budget,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(budget);
        // Validation runs before the lease is taken, so an invalid budget fails without touching
        // the file system.
        budget.Validate();
        // This budgeted overload writes the uncompressed JSON format and passes the budget both to
        // the preflight check and to the later readback.
        await SaveCoreAsync(snapshot, path, null, false, null, 314572800L, cancellationToken, budget).ConfigureAwait(false);
    }

    public static async Task SaveAtomicAsync(CadDocument document, string path, CancellationToken cancellationToken = default)
        => await SaveAtomicAsync(CadProjectSnapshot.CreateCompatibility(document), path, beforeReadback: null, cancellationToken).ConfigureAwait(false);

    public static async Task SaveAtomicAsync(CadProjectSnapshot snapshot, string path, CancellationToken cancellationToken = default)
        => await SaveAtomicAsync(snapshot, path, beforeReadback: null, cancellationToken).ConfigureAwait(false);

    internal static async Task SaveAtomicAsync(
        CadDocument document,
        string path,
        Func<string, CancellationToken, Task>? beforeReadback,
        CancellationToken cancellationToken = default)
        => await SaveAtomicAsync(CadProjectSnapshot.CreateCompatibility(document), path, beforeReadback, cancellationToken).ConfigureAwait(false);

    internal static async Task SaveAtomicAsync(
        CadProjectSnapshot snapshot,
        string path,
        Func<string, CancellationToken, Task>? beforeReadback,
        CancellationToken cancellationToken = default)
        => await SaveCoreAsync(snapshot, path, beforeReadback, compressed: false, confirmLargeProject: null, 314572800L, cancellationToken).ConfigureAwait(false);

    public static Task<bool> SaveCompressedAtomicAsync(
        CadProjectSnapshot snapshot,
        string path,
        Func<long, CancellationToken, Task<bool>>? confirmLargeProject = null,
        CancellationToken cancellationToken = default)
        => SaveCoreAsync(snapshot, path, null, compressed: true, confirmLargeProject, 314572800L, cancellationToken);

    public static Task<bool> SaveCompressedWithDiagnosticsAsync(
        CadProjectSnapshot snapshot,
        string path,
        Action<Exception> cleanupDiagnostic,
        Func<long, CancellationToken, Task<bool>>? confirmLargeProject = null,
        CancellationToken cancellationToken = default)
        => SaveCoreAsync(
            snapshot,
            path,
            null,
            compressed: true,
            confirmLargeProject,
            314572800L,
            cancellationToken,
            null,
            null,
            cleanupDiagnostic);

    internal static Task<bool> SaveCompressedAtomicAsync(
        CadProjectSnapshot snapshot,
        string path,
        Func<long, CancellationToken, Task<bool>>? confirmLargeProject,
        long warningThreshold,
        CancellationToken cancellationToken = default)
        => SaveCoreAsync(snapshot, path, null, compressed: true, confirmLargeProject, warningThreshold, cancellationToken);

    public static Task<bool> SaveCompressedAtomicAsync(
        CadProjectSnapshot snapshot,
        string path,
        CadProjectResourceBudget budget,
        Func<long, CancellationToken, Task<bool>>? confirmLargeProject = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(budget);
        budget.Validate();
        return SaveCoreAsync(snapshot, path, null, compressed: true, confirmLargeProject, 314572800L, cancellationToken, budget);
    }

    /// <summary>
    /// Returns true when the file is published and false only when the recovery filter below
    /// absorbs a validation failure. A declined large-project confirmation throws
    /// OperationCanceledException rather than returning false.
    /// </summary>
    internal static async Task<bool> SaveCoreAsync(
        CadProjectSnapshot snapshot,
        string path,
        Func<string, CancellationToken, Task>? beforeReadback,
        bool compressed,
        Func<long, CancellationToken, Task<bool>>? confirmLargeProject,
        long warningThreshold,
        CancellationToken cancellationToken,
        CadProjectResourceBudget? budget = null,
        Action<string>? deleteTemporary = null,
        Action<Exception>? cleanupDiagnostic = null)
    {
        ProjectIoCoordinator.Lease projectLease = default;
        string? pendingNewTarget = null;
        string? directory = null;
        CadTemplateProjectHostServices? hostServices = null;
        try
        {
            // The lease is taken first and released last in the outer finally, so no other
            // coordinated operation on the same path overlaps any step of the save.
            projectLease = await ProjectIoCoordinator.AcquireAsync(path, cancellationToken).ConfigureAwait(false);
            hostServices = CadTemplateProjectHostServices.BeginScope();
            if (compressed)
            {
                // The checked cast throws OverflowException instead of wrapping if the byte count
                // does not fit in a long.
                var snapshotBytes = checked((long)snapshot.PayloadUtf8ByteCount);
                // For example, a payload one byte over the threshold is cancelled when no callback
                // is given or when the callback returns false. Uncompressed saves skip this prompt
                // entirely.
                if (snapshotBytes > warningThreshold
                    && (confirmLargeProject is null || !await confirmLargeProject(snapshotBytes, cancellationToken).ConfigureAwait(false)))
                    throw new OperationCanceledException("项目保存已取消");
            }
            directory = Path.GetDirectoryName(path);
            // A bare file name such as "a.proj" has an empty directory part, so the directory is
            // taken from the full path, which resolves against the current directory.
            if (string.IsNullOrWhiteSpace(directory)) directory = Path.GetDirectoryName(Path.GetFullPath(path));
            var directoryPath = directory!;
            var preflightBudget = budget ?? defaultBudget;
            // Without an explicit budget, compressed saves keep the default budget but raise its
            // byte limit to the codec's compressed maximum.
            if (compressed && budget is null)
            {
                preflightBudget = defaultBudget with { MaximumBytes = CadCompressedProjectCodec.MaximumCompressedBytes };
            }
            await PreflightSaveResourceAsync(snapshot, compressed, directoryPath, path, preflightBudget, cancellationToken).ConfigureAwait(false);
            var compressedPayloadStarted = false;

            // The GUID gives each attempt a unique name, and CreateNew throws rather than
            // overwrite a file that already exists there.
            var temporaryPath = Path.Combine(directory!, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
            // Null means the target already existed. A non-null value marks a target this save
            // would create, which the catch block removes on failure and which also selects
            // Publish over the in-place path.
            pendingNewTarget = File.Exists(path) ? null : path;
            try
            {
                await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    if (compressed)
                    {
                        compressedPayloadStarted = true;
                        await CadCompressedProjectCodec.WriteSnapshotAsync(stream, snapshot, budget, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        var payload = CadProjectFile.CreateV3(snapshot);
                        await JsonSerializer.SerializeAsync(stream, payload, CadProjectJson.Options, cancellationToken).ConfigureAwait(false);
                    }
                    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                    // Flushing to disk before the readback means validation reads the bytes the OS
                    // has persisted, not just buffered data.
                    stream.Flush(flushToDisk: true);
                }
                var written = new FileInfo(temporaryPath);
                if (written.Length > MaximumProjectFileBytes)
                    throw new InvalidDataException("项目文件超过大小上限。");
                // The file is checked against the schema and then fully reloaded with the same
                // budget that the preflight used.
                await ValidateSchemaAsync(temporaryPath, compressed, preflightBudget, cancellationToken).ConfigureAwait(false);

                var reloaded = await LoadCoreAsync(temporaryPath, preflightBudget, cancellationToken, retainTemplateReview: false).ConfigureAwait(false);
                // XOR fails when exactly one side uses reserved host entries, so the readback must
                // keep that flag in either direction.
                if (snapshot.UsesReservedHostEntries ^ reloaded.UsesReservedHostEntries)
                    throw new InvalidDataException("保存回读校验没有保留专家环境，未发布到项目路径。");
                if (!reloaded.Document.IsEquivalentTo(snapshot.Document))
                    throw new InvalidDataException("保存回读校验失败，文件没有被发布。");
                if (beforeReadback is not null) await beforeReadback(temporaryPath, cancellationToken).ConfigureAwait(false);
                DotnetRuntimeProjectSchema.Validate(reloaded.Document);
                var publishedFileIdentity = cadProjectFileIdentityReader(temporaryPath);
                var publication = new ProjectPublicationTransaction(path, temporaryPath, publishedFileIdentity);
                ProjectPublicationAttempt? attempt = null;
                try
                {
                    attempt = ProjectPublicationRecovery.BeginPublication(path);
                    var completion = await ExpertWorkflowHostContract.CommitAsync(
                        snapshot.UsesReservedHostEntries,
                        async () =>
                        {
                            // In-place publication is used only for compressed saves over an
                            // existing file. New targets and JSON saves go through Publish.
                            if (compressedPayloadStarted && pendingNewTarget is null)
                            {
                                await publication.PublishInPlaceAsync(cancellationToken);
                            }
                            else
                            {
                                publication.Publish();
                            }
                            await ExpertWorkflowHostProjectWriter.CloseWriterReservationAsync(path, snapshot.UsesReservedHostEntries, cancellationToken);
                            return true;
                        },
                        publication.CreateCheckpoint());
                    // Recovery is resolved right after the commit returns, before its completion
                    // is observed, and is cleared only after observation succeeds.
                    ProjectPublicationRecovery.ResolveAfterPublication(attempt);
                    await ObserveHostCompletionAsync(completion).ConfigureAwait(false);
                    ProjectPublicationRecovery.Clear(attempt);
                    // Returns true once the save has been published.
                    return true;
                }
                catch (InvalidOperationException validationException)
                when (attempt is not null
                    && ProjectPublicationRecovery.TryRecoverValidationFailure(attempt, validationException))
                {
                    return false;
                }
                finally
                {
                    // Cleanup is registered with the transaction and also attempted directly, so
                    // the temporary file is removed whether publication succeeded or not.
                    publication.RequestTemporaryCleanup(_ => DeleteTemporary(temporaryPath, deleteTemporary), DiagnoseCleanup);
                    await DeleteTemporaryAsync(temporaryPath, deleteTemporary, path, cleanupDiagnostic).ConfigureAwait(false);
                }
            }
            catch
            {
                // The pending target is copied and cleared before discarding, so the discard works
                // on the local copy.
                var newTargetToRemove = pendingNewTarget;
                if (newTargetToRemove is not null && ReferenceEquals(pendingNewTarget, newTargetToRemove)) pendingNewTarget = null;
                await DiscardFailedPublicationAsync(newTargetToRemove, path, cleanupDiagnostic).ConfigureAwait(false);
                await DeleteTemporaryAsync(temporaryPath, deleteTemporary, path, cleanupDiagnostic).ConfigureAwait(false);
                // The bare throw rethrows the original exception with its stack trace after
                // cleanup.
                throw;
            }
        }
        finally
        {
            // The host scope is disposed and the lease released even when acquisition or an
            // earlier step threw.
            hostServices?.Dispose();
            await projectLease.DisposeAsync();
        }
    }
}
