/*
 * Keeps a JSON index of recent designs at IndexPath, newest first and capped at twelve entries.
 * Every public call takes one per-instance semaphore, so loads and updates on a single store never
 * interleave. Reading goes through LoadCoreAsync, which validates size and version, drops entries
 * whose file is gone, and turns read failures into a ReadFailed status with an empty list.
 * RecordAsync and RemoveAsync pass a change function to UpdateAsync. UpdateAsync reloads, applies
 * the change, and writes the result through a temporary file. Status reflects the outcome of the
 * last load or write.
 */
using System.Text.Json;

namespace Brinelor.Desktop.Cad;

/// <summary>Owns the global, bounded list of recently opened or saved CAD designs, newest first.</summary>
public sealed class RecentCadDesignStore
{
    private const int CurrentVersion = 1;
    private const int MaximumEntries = 12;
    private const int MaximumIndexBytes = 256 * 1024;
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
    /// <summary>
    /// The gate belongs to one instance. Two stores pointing at the same file do not coordinate
    /// with each other.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The default index lives under the user's local application data folder.
    /// </summary>
    public RecentCadDesignStore() : this(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brinelor Desktop Global", "recent-cad-designs.json")) { }

    public RecentCadDesignStore(string indexPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(indexPath);
        // A relative path is resolved once, against the current directory at construction time.
        IndexPath = System.IO.Path.GetFullPath(indexPath);
    }

    public string IndexPath { get; }
    /// <summary>
    /// The status stays NotLoaded until the first load or update.
    /// </summary>
    public RecentCadDesignStatus Status { get; private set; } = new(RecentCadDesignStatusCode.NotLoaded);

    /// <summary>
    /// Read errors of the kinds LoadCoreAsync catches do not throw; they come back as an empty list
    /// with Status set. Cancellation still throws.
    /// </summary>
    public async Task<IReadOnlyList<RecentCadDesignProject>> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await LoadCoreAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>Puts the design first (replacing any entry with the same path) and keeps at most 12.</summary>
    public async Task<IReadOnlyList<RecentCadDesignProject>> RecordAsync(string path, int objectCount,
        CancellationToken cancellationToken = default, Guid? projectId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The file must exist because its last write time and length are stored in the entry.
        ArgumentOutOfRangeException.ThrowIfNegative(objectCount);
        var fullPath = System.IO.Path.GetFullPath(path);
        var info = new FileInfo(fullPath);
        if (!info.Exists) throw new FileNotFoundException("设计文件不存在。", fullPath);
        // LastOpenedUtc is the current time, so on the next load this entry sorts first.
        var entry = new RecentCadDesignProject(fullPath, System.IO.Path.GetFileNameWithoutExtension(fullPath), objectCount,
            DateTimeOffset.UtcNow, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero), info.Length) { ProjectId = projectId };
        // Example: with twelve stored entries that include this path, filtering leaves eleven;
        // without it, Take keeps the eleven newest. Either way the new entry brings the total to
        // twelve.
        return await UpdateAsync(current => [entry, .. current.Where(x => !SamePath(x.Path, fullPath)).Take(MaximumEntries - 1)],
            cancellationToken).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<RecentCadDesignProject>> RemoveAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = System.IO.Path.GetFullPath(path);
        // The index is rewritten even when no entry matches the path.
        return UpdateAsync(current => [.. current.Where(x => !SamePath(x.Path, fullPath))], cancellationToken);
    }

    private async Task<IReadOnlyList<RecentCadDesignProject>> UpdateAsync(
        Func<IReadOnlyList<RecentCadDesignProject>, RecentCadDesignProject[]> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The change is applied to a fresh load taken under the gate, so one update cannot
            // overwrite another made on this instance. If the index was unreadable, the change
            // starts from an empty list and the write replaces the bad file.
            var projects = change(await LoadCoreAsync(cancellationToken).ConfigureAwait(false));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(IndexPath)!);
            // A unique temporary name keeps an interrupted earlier write from colliding with this
            // one.
            var temporary = IndexPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(
                    new RecentCadDesignIndex(CurrentVersion, projects), SerializerOptions), cancellationToken).ConfigureAwait(false);
                // The index is replaced only after serialization and the full write succeed, so a
                // failure leaves the previous index in place.
                File.Move(temporary, IndexPath, true);
            }
            finally
            {
                // This removes a temporary file left by a failed write or move. After a successful
                // move, the file no longer exists at that name.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            Status = new(projects.Length == 0 ? RecentCadDesignStatusCode.Empty : RecentCadDesignStatusCode.Loaded, projects.Length);
            return projects;
        }
        finally { _gate.Release(); }
    }

    /// <summary>An unreadable index is reported in Status and read as empty; entries whose file is
    /// gone are dropped.</summary>
    private async Task<IReadOnlyList<RecentCadDesignProject>> LoadCoreAsync(CancellationToken cancellationToken)
    {
        RecentCadDesignProject[] projects = [];
        try
        {
            if (File.Exists(IndexPath))
            {
                // The size is checked before parsing, so an oversized file is never read into
                // memory.
                if (new FileInfo(IndexPath).Length > MaximumIndexBytes)
                    throw new InvalidDataException("最近设计索引超过 256 KB 安全上限。");
                await using var stream = File.OpenRead(IndexPath);
                // A JSON literal null is treated as invalid instead of as an empty list.
                var index = await JsonSerializer.DeserializeAsync<RecentCadDesignIndex>(stream, SerializerOptions, cancellationToken)
                    .ConfigureAwait(false) ?? throw new InvalidDataException("最近设计索引为空。");
                if (index.Version != CurrentVersion)
                    throw new InvalidDataException($"最近设计索引版本 {index.Version} 不受支持。");
                // A null list or null entries are tolerated. Entries dropped here stay in the file
                // until the next update rewrites it.
                projects = [.. (index.Projects ?? []).Where(x => x is not null && File.Exists(x.Path))
                    .OrderByDescending(x => x.LastOpenedUtc).Take(MaximumEntries)];
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // Exceptions outside the four listed types, cancellation included, are not caught here
            // and propagate to the caller.
            Status = new(RecentCadDesignStatusCode.ReadFailed, 0, exception.Message);
            return [];
        }
        Status = new(projects.Length == 0 ? RecentCadDesignStatusCode.Empty : RecentCadDesignStatusCode.Loaded, projects.Length);
        return projects;
    }

    /// <summary>
    /// Windows paths compare case-insensitively so that the same file is not listed twice under
    /// different casing.
    /// </summary>
    private static bool SamePath(string left, string right) => string.Equals(left, right,
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// This is the on-disk shape. Projects is nullable so that an index without that property still
    /// loads.
    /// </summary>
    private sealed record RecentCadDesignIndex(int Version, IReadOnlyList<RecentCadDesignProject>? Projects);
}
