/*
 * Provides the durable write that device stores share. Bytes go to a uniquely named temporary file
 * in the destination's directory, are flushed to disk, and then replace the target with a move. A
 * second helper renames an existing file aside for diagnosis.
 */
namespace Brinelor.Desktop.Devices;

/// <summary>
/// 设备存储共用的 durable write 协议：同卷临时文件、字节 flush、目标文件替换。
/// </summary>
internal static class DeviceDurableStoreFile
{
    /// <summary>完整字节先进入同卷临时文件，flush 成功后替换目标；中途失败不会暴露半写文件。</summary>
    internal static async Task WriteBytesAsync(
        string destinationPath,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
    {
        var fullPath = Path.GetFullPath(destinationPath);
        var directoryPath = Path.GetDirectoryName(fullPath)
            ?? throw new ArgumentException("持久化路径缺少有效目录。", nameof(destinationPath));
        Directory.CreateDirectory(directoryPath);
        // The leading dot and GUID give each write a distinct temp name, and using the same
        // directory keeps the final move on one volume.
        var temporaryPath = Path.Combine(
            directoryPath,
            $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails rather than reuse an existing file; WriteThrough and the flushToDisk
            // flush push the bytes to storage before the move.
            await using (var stream = new FileStream(
                temporaryPath, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 16 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            // Cancellation after writing leaves the old target untouched, and the finally block
            // removes the temp file.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>把当前目标移动到独立 UTC 隔离名；磁盘访问失败时保持原路径不变。</summary>
    internal static void TryQuarantine(string path)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath)) return;
            // The new name is the full path plus ".corrupt-", a UTC timestamp to the millisecond
            // and a GUID, so repeated quarantines of the same path get distinct names.
            var destination = fullPath + ".corrupt-" +
                DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" +
                Guid.NewGuid().ToString("N");
            // With overwrite false, the move never replaces an existing file.
            File.Move(fullPath, destination, overwrite: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 隔离失败时保留原文件供诊断。
        }
    }
}
