/*
 * Manages a folder of per-attempt working directories for prepared models. Each slice attempt gets
 * a fresh directory named from a filtered prefix and a GUID. Deletions first pass an ownership
 * check that accepts only paths strictly inside the root. Stale cleanup removes top-level
 * directories and files whose last write is older than a retention window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.Services;

/// <summary>准备模型媒体库：每次切片独占GUID目录。</summary>
internal sealed class PreparedModelStorage
{
    private readonly string _rootWithSeparator;

    internal PreparedModelStorage(string? root = null)
    {
        Root = Path.GetFullPath(root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brinelor Desktop Global", "prepared-models"));
        // The trailing separator makes the ownership check reject the root itself and sibling
        // folders that only share its name as a prefix, such as prepared-models-old.
        _rootWithSeparator = Root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    internal string Root { get; }

    internal string CreateAttemptDirectory(string prefix)
    {
        // Only ASCII letters, digits, hyphen and underscore remain, so "plate 1!" becomes plate1;
        // a null prefix, or one with nothing left, falls back to slice.
        var safePrefix = string.Concat((prefix ?? string.Empty).Where(character =>
            char.IsAsciiLetterOrDigit(character) || character == '-' || character == '_'));
        if (string.IsNullOrWhiteSpace(safePrefix)) safePrefix = "slice";
        var directory = Path.Combine(Root, $"{safePrefix}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        return directory;
    }

    internal bool TryDeleteAttemptDirectory(string? directory)
    {
        if (!TryResolveOwnedPath(directory, out var owned) || !Directory.Exists(owned)) return false;
        try { Directory.Delete(owned, recursive: true); return true; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Deletes the directory that holds the model file, so it succeeds only when the model sits
    /// inside an attempt directory below the root.
    /// </summary>
    internal bool TryDeleteAttemptForModel(string? modelPath)
        => !string.IsNullOrWhiteSpace(modelPath) && TryDeleteAttemptDirectory(Path.GetDirectoryName(Path.GetFullPath(modelPath)));

    internal int CleanupStale(DateTimeOffset now, TimeSpan retention)
        => CleanupStale(now, retention, CancellationToken.None);

    /// <summary>
    /// Runs the scan on the thread pool; cancellation surfaces as an OperationCanceledException
    /// rather than a partial count.
    /// </summary>
    internal Task<int> CleanupStaleAsync(DateTimeOffset now, TimeSpan retention, CancellationToken cancellationToken = default)
        => Task.Run(() => CleanupStale(now, retention, cancellationToken), cancellationToken);

    private int CleanupStale(DateTimeOffset now, TimeSpan retention, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(Root)) return 0;
        var removed = 0;
        // IO and access errors while enumerating end the scan quietly and return the count removed
        // so far.
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(Root, "*", SearchOption.TopDirectoryOnly))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // With a seven-day retention, an entry last written eight days ago is removed and
                // one written six days ago is kept.
                if (now - Directory.GetLastWriteTimeUtc(directory) < retention) continue;
                removed += TryDeleteAttemptDirectory(directory) ? 1 : 0;
            }

            foreach (var file in Directory.EnumerateFiles(Root, "*", SearchOption.TopDirectoryOnly))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (now - File.GetLastWriteTimeUtc(file) < retention) continue;
                try { File.Delete(file); removed++; }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return removed;
    }

    private bool TryResolveOwnedPath(string? path, out string owned)
    {
        owned = null!;
        if (string.IsNullOrWhiteSpace(path)) return false;
        var full = Path.GetFullPath(path);
        // The comparison ignores case, so a path that differs from the root only in letter case
        // still counts as owned.
        if (!full.StartsWith(_rootWithSeparator, StringComparison.OrdinalIgnoreCase)) return false;
        owned = full;
        return true;
    }
}
