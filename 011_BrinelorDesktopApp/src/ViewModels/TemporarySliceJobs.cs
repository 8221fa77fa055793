/*
 * Exports a generated G-code file by streaming it into a uniquely named temporary file beside the
 * destination, then moving it over the destination. The manifest path must name an existing file,
 * or the export throws FileNotFoundException. Progress goes out as a percentage of the source
 * length through an optional callback, once per copied chunk and once at finalizing. A finally
 * block removes any temporary file that was not moved into place.
 */
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Jobs;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Carries export progress without exposing temporary-file details to callers.
/// </summary>
internal sealed record GCodeExportProgress(
    double Percent,
    string StageKey,
    IReadOnlyList<object?> Arguments);

/// <summary>
/// Copies a generated slice artifact without rereading it into memory.
/// </summary>
/// <remarks>
/// The destination is committed through a sibling temporary file and an atomic
/// move. If the user cancels before that final move, the destination remains
/// untouched and the temporary files are deleted.
/// </remarks>
internal static class GCodeArtifactExportCopier
{
    /// <summary>
    /// 256 KiB (262,144 bytes), used for both stream buffers and the copy buffer.
    /// </summary>
    private const int BufferSize = 256 * 1024;

    internal static async Task ExportAsync(
        string sourceGCodePath,
        string sourceManifestPath,
        string destinationGCodePath,
        Action<GCodeExportProgress>? reportProgress,
        CancellationToken cancellationToken)
    {
        // Null, empty or whitespace paths throw before any file system work.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceGCodePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceManifestPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationGCodePath);

        var gCodeSource = Path.GetFullPath(sourceGCodePath);
        var manifestSource = Path.GetFullPath(sourceManifestPath);
        var gCodeDestination = Path.GetFullPath(destinationGCodePath);
        // GetDirectoryName returns null for a root path such as "C:\", which throws here. The
        // directory is created before the source checks below, so it can remain even when those
        // checks fail.
        var directory = Path.GetDirectoryName(gCodeDestination)
            ?? throw new ArgumentException("The export path must include a directory.", nameof(destinationGCodePath));
        Directory.CreateDirectory(directory);

        var gCodeSourceInfo = new FileInfo(gCodeSource);
        var manifestSourceInfo = new FileInfo(manifestSource);
        if (!gCodeSourceInfo.Exists)
        {
            throw new FileNotFoundException("The source G-code file does not exist.", gCodeSource);
        }
        if (!manifestSourceInfo.Exists)
        {
            throw new FileNotFoundException("The source G-code manifest does not exist.", manifestSource);
        }

        // Clamping to at least 1 keeps Report from dividing by zero. For an empty source the total
        // is 1 and every report, Finalizing included, shows 0%.
        var totalBytes = Math.Max(1L, gCodeSourceInfo.Length);
        var completedBytes = 0L;
        string? gCodeTemporaryPath = null;
        try
        {
            // When source and destination resolve to the same path, no copy is made and the file
            // stays as it is.
            if (!PathsEqual(gCodeSource, gCodeDestination))
            {
                gCodeTemporaryPath = CreateTemporaryPath(gCodeDestination);
                // completedBytes is still 0 here, so 500 bytes copied of a 1000-byte file reports
                // 50%.
                await CopyFileAsync(
                    gCodeSource,
                    gCodeTemporaryPath,
                    copied => Report(
                        reportProgress,
                        completedBytes + copied,
                        totalBytes,
                        "Export.Progress.SavingFile",
                        Path.GetFileName(gCodeDestination)),
                    cancellationToken);
            }
            // The total is added even when the copy was skipped, so Finalizing reports 100% for a
            // non-empty file.
            completedBytes += gCodeSourceInfo.Length;

            // This is the last cancellation point. After it, the move and the final report run
            // regardless of the token.
            cancellationToken.ThrowIfCancellationRequested();

            if (gCodeTemporaryPath is not null)
            {
                // overwrite: true replaces an existing destination file.
                File.Move(gCodeTemporaryPath, gCodeDestination, overwrite: true);
                // Clearing the path marks the temporary file as consumed, so the finally block
                // does not try to delete it.
                gCodeTemporaryPath = null;
            }

            Report(reportProgress, completedBytes, totalBytes, "Export.Progress.Finalizing");
        }
        finally
        {
            // Runs on success, failure or cancellation, removing a partial temporary file left by
            // a failed copy or move.
            TryDeleteTemporaryFile(gCodeTemporaryPath);
        }
    }

    private static async Task CopyFileAsync(
        string sourcePath,
        string destinationPath,
        Action<long> reportCopiedBytes,
        CancellationToken cancellationToken)
    {
        // FileShare.Read lets others read the source during the copy but blocks writers.
        await using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // CreateNew throws if the temporary name already exists rather than appending to another
        // file. WriteThrough asks the OS to write through its cache.
        await using var destination = new FileStream(
            destinationPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            FileOptions.Asynchronous | FileOptions.WriteThrough);

        var buffer = new byte[BufferSize];
        var copiedBytes = 0L;
        while (true)
        {
            // A read of zero bytes means end of file. Cancellation during a read or write throws,
            // leaving the partial temporary file for the caller's finally block.
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            copiedBytes += read;
            // Reports the running total after every chunk, each at most 256 KiB.
            reportCopiedBytes(copiedBytes);
        }
        // Flushes before the streams are disposed, so the move only sees fully written data.
        await destination.FlushAsync(cancellationToken);
    }

    private static void Report(
        Action<GCodeExportProgress>? reportProgress,
        long completedBytes,
        long totalBytes,
        string stageKey,
        params object?[] arguments)
    {
        // 300 of 1000 bytes gives 30.0. The clamp caps the value at 100 if the file grew during
        // the copy, so 1200 of 1000 shows 100.
        var percent = Math.Clamp(completedBytes * 100.0 / totalBytes, 0.0, 100.0);
        reportProgress?.Invoke(new GCodeExportProgress(percent, stageKey, arguments));
    }

    private static string CreateTemporaryPath(string destinationPath)
    {
        // The GUID "N" format gives 32 hex digits with no dashes. The temporary file shares the
        // destination's directory.
        return destinationPath + $".brinelor-export-{Guid.NewGuid():N}.tmp";
    }

    private static bool PathsEqual(string left, string right)
    {
        // Comparison ignores case, so "A.gcode" and "a.gcode" count as the same path.
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDeleteTemporaryFile(string? path)
    {
        // Null means no temporary file is pending, either because no copy was made or because the
        // move already consumed it.
        if (path is null)
        {
            return;
        }

        // Only IOException and UnauthorizedAccessException are swallowed. Other exceptions from
        // File.Delete propagate.
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // A temporary export file is disposable and must not obscure the original result.
        }
        catch (UnauthorizedAccessException)
        {
            // The path was chosen and owned by Brinelor; keep cleanup best-effort.
        }
    }
}
