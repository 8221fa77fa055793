/*
 * Replaces a file by first writing its whole content to a hidden temporary file in the
 * destination's own directory. That file is forced to disk, and only then is it moved over the
 * destination with overwrite. WriteBytesAsync passes a byte-writing callback to WriteAsync.
 * WriteAsync handles the temporary file's naming, flushing, moving and cleanup.
 */
namespace Brinelor.Desktop.Workspace;

/// <summary>同卷临时文件 + 刷新 + 覆盖移动，以原子方式替换目标文件。</summary>
internal static class DurableAtomicFile
{
    internal static Task WriteBytesAsync(string destinationPath, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        return WriteAsync(destinationPath, async (temporaryPath, token) =>
        {
            // CreateNew fails instead of reusing an existing file, and the GUID in the name makes
            // a collision unlikely.
            await using var stream = new FileStream(
                temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 65536, FileOptions.Asynchronous | FileOptions.WriteThrough);
            await stream.WriteAsync(data, token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);
            stream.Flush(flushToDisk: true);
        }, cancellationToken);
    }

    internal static async Task WriteAsync(string destinationPath, Func<string, CancellationToken, Task> writeTemporaryAsync, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentNullException.ThrowIfNull(writeTemporaryAsync);
        var fullPath = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new ArgumentException("Destination must include a directory.", nameof(destinationPath));
        Directory.CreateDirectory(directory);
        // The temporary file stays in the destination directory, so the final move never crosses a
        // volume. For model.bin the name is .model.bin.<32 hex digits>.tmp.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await writeTemporaryAsync(temporaryPath, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Reopens the temporary file and flushes it again, so the content is on disk before
            // the move even if the callback wrote without flushing.
            await FlushExistingFileAsync(temporaryPath, cancellationToken).ConfigureAwait(false);
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path is gone. After a failure or cancellation
            // the leftover file is deleted and the destination is left unchanged.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private static async Task FlushExistingFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Write, FileShare.None,
            bufferSize: 1, FileOptions.Asynchronous | FileOptions.WriteThrough);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        stream.Flush(flushToDisk: true);
    }
}
