/*
 * Prunes the top-level subdirectories of a storage root so they stay within a policy's limits on
 * count, total size and age. ScheduleCleanup throttles work per full root path, using the two
 * shared dictionaries across calls: it allows one background run at a time and none until six
 * hours after the last start. Cleanup first sizes every subdirectory, then walks them oldest
 * first. It deletes each one past the protected age while the root is still over a limit and
 * reports what it removed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Brinelor.Desktop.Slicing;

public static class SlicingStorageRetention
{
    /// <summary>
    /// Keys are compared case-insensitively, so paths that differ only in case share one throttle
    /// slot and one running flag.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> NextCleanupUtc =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, byte> RunningCleanups =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(6);

    public static SlicingStoragePolicy ReadyPolicy { get; } = new(
        MaximumDirectories: 120,
        MaximumBytes: 20L * 1024 * 1024 * 1024,
        MaximumAge: TimeSpan.FromDays(45),
        MinimumProtectedAge: TimeSpan.FromDays(1));

    public static SlicingStoragePolicy JobPolicy { get; } = new(
        MaximumDirectories: 60,
        MaximumBytes: 5L * 1024 * 1024 * 1024,
        MaximumAge: TimeSpan.FromDays(14),
        MinimumProtectedAge: TimeSpan.FromDays(1));

    public static void ScheduleCleanup(string rootDirectory, SlicingStoragePolicy policy)
    {
        var root = Path.GetFullPath(rootDirectory);
        var now = DateTimeOffset.UtcNow;
        if (NextCleanupUtc.TryGetValue(root, out var nextCleanup) && nextCleanup > now)
            return;
        // TryAdd acts as the lock; a concurrent caller that loses the race returns without
        // starting a second run.
        if (!RunningCleanups.TryAdd(root, 0))
            return;
        // The next slot is set before the task starts, so a run that fails or is slow still blocks
        // new runs for a full interval.
        NextCleanupUtc[root] = now.Add(CleanupInterval);
        _ = Task.Run(() =>
        {
            try
            {
                // Only file system, access and overflow errors are absorbed here; the finally
                // clears the running flag either way, so later calls can schedule again.
                Cleanup(root, policy);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or OverflowException)
            {
            }
            finally
            {
                RunningCleanups.TryRemove(root, out _);
            }
        });
    }

    public static SlicingStorageCleanupResult Cleanup(
        string rootDirectory,
        SlicingStoragePolicy policy,
        DateTimeOffset? nowUtc = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        ArgumentNullException.ThrowIfNull(policy);
        // The protected age must be below the maximum age (one day against 45 days in
        // ReadyPolicy); otherwise no directory could ever be old enough to delete by age.
        if (policy.MaximumDirectories < 1 || policy.MaximumBytes < 1 ||
            policy.MaximumAge <= TimeSpan.Zero ||
            policy.MinimumProtectedAge < TimeSpan.Zero ||
            policy.MinimumProtectedAge >= policy.MaximumAge)
        {
            throw new ArgumentOutOfRangeException(nameof(policy));
        }

        var root = Path.GetFullPath(rootDirectory);
        if (!Directory.Exists(root))
            return new(0, 0);

        // Passing nowUtc lets a caller fix the clock that ages are measured against.
        var now = nowUtc ?? DateTimeOffset.UtcNow;
        var entries = new List<DirectoryUsage>();
        foreach (var path in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly))
        {
            try
            {
                var info = new DirectoryInfo(path);
                // Reparse points are neither counted nor deleted, so a link out of the root is
                // never followed.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                    continue;
                // If sizing or reading a directory throws an IO or access error, that directory is
                // left out of the totals and never deleted.
                entries.Add(new DirectoryUsage(path, info.LastWriteTimeUtc, GetDirectorySize(path)));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }

        var totalBytes = entries.Sum(item => item.Bytes);
        var remainingDirectories = entries.Count;
        var removedDirectories = 0;
        var removedBytes = 0L;
        foreach (var item in entries.OrderBy(item => item.LastWriteUtc))
        {
            var age = now - item.LastWriteUtc;
            // Directories younger than the protected age are kept even when limits are exceeded,
            // so the root can stay over its limits.
            if (age < policy.MinimumProtectedAge) continue;

            // The checks use running totals, so deletion stops once all three limits hold. For
            // example, with 121 directories under 20 GiB and none older than 45 days, only the
            // oldest unprotected one is removed, which brings the count to 120.
            var overLimit = age > policy.MaximumAge ||
                remainingDirectories > policy.MaximumDirectories ||
                totalBytes > policy.MaximumBytes;
            if (!overLimit) continue;

            try
            {
                Directory.Delete(item.Path, recursive: true);
                // Totals change only after a successful delete; after a failed delete the next
                // oldest directory is still considered against the same totals.
                remainingDirectories--;
                totalBytes -= item.Bytes;
                removedDirectories++;
                removedBytes += item.Bytes;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }

        // Counts only the deletions that succeeded.
        return new(removedDirectories, removedBytes);
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and sums file lengths, skipping reparse
    /// points. Checked addition throws OverflowException past long.MaxValue; Cleanup does not catch
    /// that, so it ends the whole run.
    /// </summary>
    private static long GetDirectorySize(string directory)
    {
        var total = 0L;
        var pending = new Stack<string>();
        pending.Push(directory);
        while (pending.TryPop(out var path))
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(path))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    continue;
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    pending.Push(entry);
                    continue;
                }

                checked
                {
                    total += new FileInfo(entry).Length;
                }
            }
        }

        return total;
    }

    /// <summary>
    /// Snapshot of one top-level directory, taken before any deletion starts.
    /// </summary>
    private sealed record DirectoryUsage(string Path, DateTimeOffset LastWriteUtc, long Bytes);
}
