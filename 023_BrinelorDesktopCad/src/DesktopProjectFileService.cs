/*
 * Opens and saves CAD project files. Loading takes a shared I/O lease, then sniffs the first four
 * bytes for a ZIP signature. When the signature is found, it checks the archive's size, entry
 * count and a small manifest whose "format" must be "selritiax" before handing the stream to the
 * archive loader. Every other file goes to the legacy loader with the same budget and lease,
 * including a ZIP whose manifest lacks that value. Saving normalizes the target name, writes the
 * archive to a uniquely named temporary file beside it, and moves that file over the target only
 * after the write succeeds. A separate helper retries a file replacement a bounded number of times
 * when one specific Windows error occurs.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Reports a failed cleanup by exception type name and HResult only, tagged with an id generated
/// once per save call.
/// </summary>
public sealed record DesktopProjectCleanupDiagnostic(
    Guid OperationId,
    string ErrorType,
    int HResult);
/// <summary>
/// Saved is false with a null diagnostic when the large-project confirmation declines. A non-null
/// diagnostic comes back instead of an exception when a cancelled save could not delete its
/// temporary file.
/// </summary>
public sealed record DesktopProjectSaveResult(
    bool Saved,
    DesktopProjectCleanupDiagnostic? CleanupDiagnostic);

public static class DesktopProjectFileService
{
    /// <summary>
    /// Resolves a relative path against the current directory before fixing the extension, so
    /// "proj.selritia" becomes a full path ending in "proj.selritiax". The comparison ignores case,
    /// so ".SELRITIA" matches too.
    /// </summary>
    public static string NormalizePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.GetFullPath(path);
        var extension = Path.GetExtension(full);
        // Both accepted extensions become .selritiax; any other name keeps its extension and gets
        // .selritiax appended, e.g. "a.txt" becomes "a.txt.selritiax".
        return extension.Equals(".selritia", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".selritiax", StringComparison.OrdinalIgnoreCase)
                ? Path.ChangeExtension(full, ".selritiax")
                : full + ".selritiax";
    }
    public static async Task<CadProjectSnapshot> LoadAsync(
        string path,
        CadProjectResourceBudget? budget = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var executors = DesktopCadGeometryWorker.CreateExecutors();
        // The caller's budget is copied with mobile assets turned off. Its boolean and profile
        // executors are wrapped so that each call receives this load's cancellation token. The
        // advanced executor passes through unchanged.
        var projectBudget = (budget ?? CadProjectResourceBudget.Default) with
        {
            MobileDesignAssets = false,
            LegacyCacheExecutors = new CadDesignExecutors(
            executors.Boolean is null ? null :
            (editor, operation, ids) => executors.Boolean(
                editor,
                operation,
                ids,
                cancellationToken),
            executors.Profile is null ? null :
            (definition, name, role, transform) =>
                executors.Profile(
                    definition,
                    name,
                    role,
                    transform,
                    cancellationToken),
            executors.Advanced)
        };
        // Validated before the lease is taken, so an invalid budget fails without waiting on or
        // holding the shared coordinator.
        projectBudget.Validate();
        // The lease is held for the whole read and is also passed to the legacy loader. It is
        // released only after the file stream is disposed, because the inner finally runs first.
        var lease = await ProjectIoCoordinator.Shared
            .AcquireAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            FileStream? file = null;
            try
            {
                file = new(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 64 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);
                // Fewer than four bytes cannot be a ZIP local-file signature ("PK" then 3, 4), so
                // a short or empty file goes to the legacy loader.
                var header = new byte[4];
                var read = await file.ReadAtLeastAsync(
                    header,
                    header.Length,
                    throwOnEndOfStream: false,
                    cancellationToken).ConfigureAwait(false);
                // Rewinds after the signature read so the probe archive starts at byte zero.
                file.Position = 0;
                var isContainer = read == 4
                    && header.AsSpan().SequenceEqual(new byte[] { (byte)'P', (byte)'K', 3, 4 });
                if (isContainer)
                {
                    // The compressed-size limit is applied to the whole file, and only to
                    // ZIP-signed input.
                    if (file.Length > projectBudget.MaximumCompressedBytes)
                    {
                        throw new InvalidDataException("工程压缩输入超限。");
                    }

                    // leaveOpen keeps the stream usable after this probe archive is disposed,
                    // since the chosen loader reads it again from the start.
                    using (var archive = new ZipArchive(
                               file,
                               ZipArchiveMode.Read,
                               leaveOpen: true))
                    {
                        // Metadata entries are allowed on top of the content-entry limit, so the
                        // count is compared against their sum.
                        if (archive.Entries.Count
                            > projectBudget.MaximumEntries
                                + DesktopProjectArchive.MaximumMetadataEntries)
                        {
                            throw new InvalidDataException("工程条目数量超限。");
                        }

                        var manifestEntry = archive.GetEntry("manifest.json");
                        if (manifestEntry is null)
                        {
                            throw new InvalidDataException("工程缺少清单。");
                        }
                        // The declared length is checked first and the real byte count afterwards,
                        // because the length in a ZIP header can disagree with the data actually
                        // read.
                        if (manifestEntry.Length > 4096)
                        {
                            throw new InvalidDataException("工程清单超限。");
                        }
                        using var manifestStream = manifestEntry.Open();
                        // One byte more than the limit is requested, so a manifest longer than
                        // 4096 bytes shows up as a byteCount of 4097 rather than being silently
                        // cut. A shorter stream simply returns fewer bytes.
                        var buffer = new byte[4097];
                        var byteCount = await manifestStream.ReadAtLeastAsync(
                            buffer,
                            buffer.Length,
                            throwOnEndOfStream: false,
                            cancellationToken)
                            .ConfigureAwait(false);
                        if (byteCount > 4096 || byteCount != manifestEntry.Length)
                        {
                            throw new InvalidDataException("工程清单实际长度超限或不符。");
                        }
                        using var manifestDocument = JsonDocument.Parse(buffer.AsMemory(0, byteCount));
                        // A manifest without a "format" equal to "selritiax" sends the file down
                        // the legacy path instead of failing. A non-string value makes GetString
                        // throw.
                        isContainer = manifestDocument.RootElement.TryGetProperty(
                            "format",
                            out var container)
                            && container.GetString() == "selritiax";
                    }
                }
                // Rewinds again after the archive probe so that either loader reads from the first
                // byte.
                file.Position = 0;
                return isContainer
                    ? await DesktopProjectArchive.LoadAsync(
                        file,
                        projectBudget,
                        cancellationToken).ConfigureAwait(false)
                    : await CadProjectPersistencePrimitives
                        .LoadLegacyWithinLeaseAsync(
                            file,
                            projectBudget,
                            lease,
                            cancellationToken)
                        .ConfigureAwait(false);
            }
            finally
            {
                if (file is not null)
                {
                    await file.DisposeAsync();
                }
            }
        }
        finally
        {
            lease.Dispose();
        }
    }
    /// <summary>
    /// Uses 314,572,800 bytes (300 MiB) as the large-project warning threshold, installs no
    /// pre-readback hook, and cleans up with File.Delete.
    /// </summary>
    public static Task<DesktopProjectSaveResult> SaveAtomicAsync(
        CadProjectSnapshot snapshot,
        string path,
        CadProjectResourceBudget? budget = null,
        Func<long, CancellationToken, Task<bool>>? confirmLargeProject = null,
        CancellationToken cancellationToken = default)
        => SaveCoreAsync(
            snapshot,
            path,
            budget ?? CadProjectResourceBudget.Default,
            confirmLargeProject,
            314_572_800,
            null,
            File.Delete,
            cancellationToken);

    internal static async Task<DesktopProjectSaveResult> SaveCoreAsync(
        CadProjectSnapshot snapshot,
        string path,
        CadProjectResourceBudget budget,
        Func<long, CancellationToken, Task<bool>>? confirmLargeProject,
        long warningBytes,
        Func<string, Task>? beforeReadback,
        Action<string> deleteTemporary,
        CancellationToken cancellationToken)
    {
        var target = NormalizePath(path);
        var directory = Path.GetDirectoryName(target);
        if (string.IsNullOrWhiteSpace(directory)
            || !Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException("保存目录不存在。");
        }

        // The temporary file sits in the target's own directory, so the final move stays on one
        // volume. Its name carries a leading dot, the process id and a GUID, e.g.
        // ".a.selritiax.4120-<32 hex digits>.tmp", so concurrent saves do not share a file.
        var temporary = Path.Combine(
            directory,
            $".{Path.GetFileName(target)}.{Environment.ProcessId}-{Guid.NewGuid():N}.tmp");
        // One id per call, attached to any cleanup diagnostic this save returns.
        var failureOperation = Guid.NewGuid();
        var fileError = false;
        var temporaryDeleted = false;
        try
        {
            try
            {
                if (!await DesktopProjectArchive.SaveAsync(
                    snapshot,
                    temporary,
                    budget,
                    confirmLargeProject,
                    warningBytes,
                    cancellationToken,
                    finalizeBeforeReadbackAsync: beforeReadback).ConfigureAwait(false))
                {
                    // A declined large project leaves the target untouched.
                    return new DesktopProjectSaveResult(false, null);
                }
                // This is the last cancellation point. A save cancelled up to here leaves the
                // existing target untouched; after it, the move always runs.
                cancellationToken.ThrowIfCancellationRequested();
                // overwrite: true lets the finished temporary file replace an existing project in
                // one call.
                File.Move(temporary, target, overwrite: true);
                return new DesktopProjectSaveResult(true, null);
            }
            catch (OperationCanceledException)
            {
                // Marks the failure so the finally block knows a temporary file may still exist.
                fileError = true;
                try
                {
                    deleteTemporary(temporary);
                    temporaryDeleted = true;
                }
                catch (Exception cleanup)
                {
                    // When the cleanup itself fails, the cancellation becomes an unsaved result
                    // carrying the cleanup error. The finally block then makes one more delete
                    // attempt, because temporaryDeleted is still false.
                    return new(false, new(
                        failureOperation,
                        cleanup.GetType().Name,
                        cleanup.HResult));
                }
                // With the temporary file gone, the original cancellation propagates unchanged.
                throw;
            }
            catch (Exception cause)
            {
                if (!fileError)
                {
                    // The finally block deletes the temporary file before the failure propagates.
                    fileError = true;
                    throw new IOException("工程或图纸保存失败。", cause);
                }

                try
                {
                    deleteTemporary(temporary);
                    temporaryDeleted = true;
                    throw new IOException("保存失败，已清理临时文件。", cause);
                }
                catch (IOException) when (cause is IOException)
                {
                    return new(false, new(
                        failureOperation,
                        cause.GetType().Name,
                        cause.HResult));
                }
                catch (Exception cleanup)
                {
                    var diagnostic = new DesktopProjectCleanupDiagnostic(
                        failureOperation,
                        cleanup.GetType().Name,
                        cleanup.HResult);
                    Trace.TraceWarning(
                        "Project atomic save cleanup quarantined as {0}, HResult {1:X8}",
                        diagnostic.ErrorType,
                        diagnostic.HResult);
                    return new(false, diagnostic);
                }
            }
        }
        finally
        {
            // Runs after a failure whose temporary file no cleanup above has deleted.
            if (fileError && !temporaryDeleted)
            {
                // Failures here are only traced, so a second cleanup error cannot replace the
                // exception or result already leaving the method.
                try
                {
                    deleteTemporary(temporary);
                }
                catch (Exception cleanup)
                {
                    Trace.TraceWarning(
                        "Project atomic save follow-up cleanup quarantined as {0}, HResult {1:X8}",
                        cleanup.GetType().Name,
                        cleanup.HResult);
                }
            }
        }
    }

    internal static async Task ReplaceVerifiedAsync(
        string temporary,
        string target,
        CancellationToken cancellationToken,
        Action<string, string>? replace = null)
    {
        // Attempts are counted from 1, and the filter admits a retry only while attempt < 4. At
        // most four replacements are therefore tried, and an error on the fourth propagates.
        for (var attempt = 1; ; attempt++)
        {
            // Cancellation is checked before every attempt, retries included.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (replace is null)
                {
                    // No backup name is given, so no copy of the previous target is kept.
                    File.Replace(temporary, target, destinationBackupFileName: null);
                }
                else
                {
                    // A supplied delegate is used in place of File.Replace and gets the same retry
                    // handling.
                    replace(temporary, target);
                }
                return;
            }
            catch (IOException exception)
                when (OperatingSystem.IsWindows()
                    && exception.HResult == unchecked((int)0x80070497)
                    && attempt < 4)
            {
                // Each file is opened with FileShare.None and closed at once. If another handle
                // still holds either file, this open throws from inside the catch, which ends the
                // retries with that error.
                using (File.Open(temporary, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
                using (File.Open(target, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
                Trace.TraceWarning(
                    "Project atomic replacement contention, attempt {0}, HResult {1:X8}",
                    attempt,
                    exception.HResult);
                // Yields instead of sleeping, so the next attempt is deferred without a fixed
                // delay.
                await Task.Yield();
            }
        }
    }
}
