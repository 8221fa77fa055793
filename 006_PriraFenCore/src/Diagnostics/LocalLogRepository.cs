/*
 * Lists and tail-reads log files in one directory, exposing only names with the fixed prefix and
 * .txt suffix; ListLogFiles supplies names, and ReadTailAsync checks each name it is given again
 * before reading.
 */
namespace PriraFen.Core.Diagnostics;

public sealed record LocalLogFileInfo(string FileName, long Length, DateTime LastWriteTime);

public sealed record LocalLogTailResult(string Text, bool Truncated, long FileLength);

public sealed class LocalLogRepository
{
    private const string LogPrefix = "brinelorlog-";
    private const string LogSuffix = ".txt";

    private readonly string _logDirectory;

    public LocalLogRepository(string logDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);
        _logDirectory = Path.GetFullPath(logDirectory);
    }

    /// <summary>
    /// A missing directory gives an empty list; names sort in descending ordinal order.
    /// </summary>
    public IReadOnlyList<LocalLogFileInfo> ListLogFiles()
    {
        if (!Directory.Exists(_logDirectory))
            return Array.Empty<LocalLogFileInfo>();

        return Directory
            .EnumerateFiles(_logDirectory, $"{LogPrefix}*{LogSuffix}", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .Where(file => IsAllowedFileName(file.Name))
            .OrderByDescending(file => file.Name, StringComparer.Ordinal)
            .Select(file => new LocalLogFileInfo(file.Name, file.Length, file.LastWriteTime))
            .ToArray();
    }

    public async Task<LocalLogTailResult> ReadTailAsync(string fileName, int maxBytes, CancellationToken cancellationToken)
    {
        if (maxBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxBytes));

        // The name must be bare: no root, no separator, and nothing that Path.GetFileName would
        // strip, plus the prefix and suffix; any failure surfaces as access denied.
        if (string.IsNullOrWhiteSpace(fileName)
            || Path.IsPathRooted(fileName)
            || fileName.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) >= 0
            || !string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal)
            || !IsAllowedFileName(fileName))
        {
            throw new UnauthorizedAccessException("log file name is not allowed");
        }

        var fullPath = Path.GetFullPath(Path.Combine(_logDirectory, fileName));
        var root = Path.EndsInDirectorySeparator(_logDirectory)
            ? _logDirectory
            : _logDirectory + Path.DirectorySeparatorChar;
        // The trailing separator on root stops a sibling directory whose name only begins with the
        // log directory's name from passing this test.
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("log file path is outside log directory");

        // Sharing ReadWrite and Delete lets the tail be read while the file is still being written
        // or rotated.
        await using var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 4096,
            useAsync: true);

        var fileLength = stream.Length;
        // Example: a 10,000-byte file with maxBytes 4096 starts at byte 5904 and is marked
        // truncated; a file of 4096 bytes or less is read whole.
        var start = Math.Max(0L, fileLength - maxBytes);
        stream.Seek(start, SeekOrigin.Begin);

        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var text = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        var truncated = start > 0;
        // The seek usually lands mid-line, so text up to the first newline is dropped; with no
        // newline the text becomes empty, while FileLength still reports the size.
        if (truncated)
        {
            var firstCompleteLine = text.IndexOf('\n');
            text = firstCompleteLine >= 0
                ? text[(firstCompleteLine + 1)..]
                : string.Empty;
        }

        return new LocalLogTailResult(text, truncated, fileLength);
    }

    private static bool IsAllowedFileName(string fileName)
        => fileName.StartsWith(LogPrefix, StringComparison.Ordinal)
            && fileName.EndsWith(LogSuffix, StringComparison.Ordinal);
}
