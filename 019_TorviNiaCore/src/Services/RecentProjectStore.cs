/*
 * Keeps up to five recent-project entries as a camel-case JSON array in one file. Every load and
 * change runs under a one-permit semaphore, so operations on a single instance never interleave
 * their read-modify-write. Record places the new entry first and drops stored entries with the
 * same token, Replace also drops the old token, Remove filters one token out, and each of them
 * re-sorts by LastAccessedUtc and caps the list. The WithChanges variants also return the stored
 * entries that were dropped. A missing, unreadable or malformed file loads as empty, and saves
 * write a temporary file that is then moved over the store.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Services;

public sealed class RecentProjectStore : IDisposable
{
    /// <summary>
    /// The cap is applied both when loading and on every Record or Replace.
    /// </summary>
    private const int MaximumEntries = 5;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private readonly string _storePath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _disposed;

    public RecentProjectStore(string storePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storePath);
        // A full path ensures that SaveCoreAsync can get a directory even from a bare file name.
        _storePath = Path.GetFullPath(storePath);
    }

    public async Task<IReadOnlyList<RecentProjectEntry>> LoadAsync(
        CancellationToken cancellationToken = default)
    {
        // The disposed check comes before WaitAsync because Dispose disposes the semaphore.
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await LoadCoreAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<RecentProjectEntry>> RecordAsync(
        RecentProjectEntry entry,
        CancellationToken cancellationToken = default)
    {
        return (await RecordWithChangesAsync(entry, cancellationToken).ConfigureAwait(false)).Entries;
    }

    public async Task<RecentProjectChangeSet> RecordWithChangesAsync(
        RecentProjectEntry entry, CancellationToken cancellationToken = default)
    {
        // Validation runs before taking the gate, so bad input throws without waiting or touching
        // the file.
        Validate(entry);
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
            // The new entry is listed first, and any stored entry with the same ordinal token is
            // dropped, so a reopened project appears only once.
            var updated = new List<RecentProjectEntry> { entry };
            updated.AddRange(existing.Where(
                item => !string.Equals(item.LocationToken, entry.LocationToken, StringComparison.Ordinal)));
            var candidates = updated.ToArray();
            // The sort is stable, so on equal timestamps the new entry stays ahead. Up to five
            // loaded entries plus the new one give at most six, and Take drops the oldest, which
            // can be the new entry itself if it is older than all the others.
            var limited = candidates
                .OrderByDescending(item => item.LastAccessedUtc)
                .Take(MaximumEntries)
                .ToArray();
            var retainedTokens = limited.Select(item => item.LocationToken)
                .ToHashSet(StringComparer.Ordinal);
            // Removed lists only stored entries whose token was not kept, so an entry superseded
            // by the same token is not reported as removed.
            var removed = existing.Where(item => !retainedTokens.Contains(item.LocationToken)).ToArray();
            await SaveCoreAsync(limited, cancellationToken).ConfigureAwait(false);
            return new RecentProjectChangeSet(limited, removed);
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<RecentProjectEntry>> RemoveAsync(
        string locationToken,
        CancellationToken cancellationToken = default)
    {
        return (await RemoveWithChangesAsync(locationToken, cancellationToken).ConfigureAwait(false)).Entries;
    }

    public async Task<RecentProjectChangeSet> RemoveWithChangesAsync(
        string locationToken, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(locationToken);
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
            var updated = entries.Where(
                item => !string.Equals(item.LocationToken, locationToken, StringComparison.Ordinal)).ToArray();
            var removed = entries.Where(
                item => string.Equals(item.LocationToken, locationToken, StringComparison.Ordinal)).ToArray();
            // The file is rewritten even when no entry matched, in which case removed is empty.
            await SaveCoreAsync(updated, cancellationToken).ConfigureAwait(false);
            return new RecentProjectChangeSet(updated, removed);
        }
        finally { _gate.Release(); }
    }

    public async Task<RecentProjectChangeSet> ReplaceWithChangesAsync(
        string oldLocationToken, RecentProjectEntry replacement,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(oldLocationToken);
        Validate(replacement);
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
            var updated = new List<RecentProjectEntry> { replacement };
            // Both the old token and the replacement's token are filtered out, so renaming onto a
            // token that is already stored leaves one entry.
            updated.AddRange(existing.Where(item =>
                !string.Equals(item.LocationToken, oldLocationToken, StringComparison.Ordinal) &&
                !string.Equals(item.LocationToken, replacement.LocationToken, StringComparison.Ordinal)));
            var candidates = updated.ToArray();
            var limited = candidates
                .OrderByDescending(item => item.LastAccessedUtc)
                .Take(MaximumEntries)
                .ToArray();
            var retainedTokens = limited.Select(item => item.LocationToken)
                .ToHashSet(StringComparer.Ordinal);
            var removed = existing.Where(item => !retainedTokens.Contains(item.LocationToken)).ToArray();
            await SaveCoreAsync(limited, cancellationToken).ConfigureAwait(false);
            return new RecentProjectChangeSet(limited, removed);
        }
        finally { _gate.Release(); }
    }

    private async Task<IReadOnlyList<RecentProjectEntry>> LoadCoreAsync(
        CancellationToken cancellationToken)
    {
        // A missing file yields an empty list and is not created here.
        if (!File.Exists(_storePath)) return [];
        try
        {
            await using var stream = new FileStream(
                _storePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 16 * 1024, FileOptions.Asynchronous);
            var loaded = await JsonSerializer.DeserializeAsync<RecentProjectEntry[]>(
                    stream, SerializerOptions, cancellationToken)
                .ConfigureAwait(false) ?? [];
            // A valid JSON array of wrongly-typed entries may load, but the UI
            // must never expose a partially corrupt recent-file record.
            return loaded
                .Where(IsValid)
                .GroupBy(item => item.LocationToken, StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(item => item.LastAccessedUtc).First())
                .OrderByDescending(item => item.LastAccessedUtc)
                .Take(MaximumEntries)
                .ToArray();
        }
        catch (JsonException) { return []; }
        catch (InvalidDataException) { return []; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private async Task SaveCoreAsync(
        IReadOnlyCollection<RecentProjectEntry> entries, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_storePath);
        // This throws when the full path has no directory part, as with a filesystem root.
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("最近项目存储路径缺少目录。");
        }
        Directory.CreateDirectory(directory);
        // The temporary file sits in the same directory with a random name and is opened with
        // CreateNew, so a name collision fails instead of overwriting.
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(_storePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(
                temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 16 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, entries, SerializerOptions, cancellationToken)
                    .ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // FileOptions.WriteThrough covers the common filesystem path; this
                // synchronous fallback makes the intended durability explicit.
                stream.Flush(flushToDisk: true);
            }
            // The move overwrites the store, so readers see either the old file or the complete
            // new one.
            File.Move(temporaryPath, _storePath, overwrite: true);
        }
        finally
        {
            // If serialization or the move failed, the leftover temporary file is deleted, and
            // after a successful move nothing exists at that path.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private static void Validate(RecentProjectEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!IsValid(entry))
        {
            throw new ArgumentException("最近项目记录缺少文件位置或显示名称。", nameof(entry));
        }
    }

    /// <summary>
    /// The same rule checks caller input and loaded entries, with display names limited to 240
    /// characters.
    /// </summary>
    private static bool IsValid(RecentProjectEntry? entry) =>
        entry is not null &&
        !string.IsNullOrWhiteSpace(entry.LocationToken) &&
        !string.IsNullOrWhiteSpace(entry.DisplayName) &&
        entry.DisplayName.Length <= 240;

    public void Dispose()
    {
        // Repeated calls do nothing, and Dispose does not acquire the gate.
        if (_disposed) return;
        _disposed = true;
        _gate.Dispose();
        GC.SuppressFinalize(this);
    }
}
