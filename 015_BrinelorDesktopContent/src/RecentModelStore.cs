/*
 * Keeps a capped JSON index of recently opened STL files and returns it newest first. LoadAsync
 * and RecordAsync each hold one semaphore while they work, so their reads and writes of the index
 * never overlap within one instance. LoadCoreAsync reads the file and drops entries whose STL is
 * gone or fails validation. RecordAsync then puts the new entries in front and writes the result
 * through SaveCoreAsync, which writes a temporary file next to the index and moves it over the
 * index. Every load or record that does not throw sets StatusMessage.
 */
using System.IO;
using System.Text.Json;

namespace Brinelor.Desktop.Content;

/// <summary>
/// Stores recently opened STL paths under the current Windows account.
/// </summary>
public sealed class RecentModelStore
{
    private const int CurrentVersion = 1;
    private const int MaximumEntries = 20;
    private const int MaximumInputPaths = 64;
    private const int MaximumNameLength = 160;
    /// <summary>
    /// Equals 256 KB. It is checked before the index is read and again before a newly written index
    /// replaces the old one.
    /// </summary>
    private const int MaximumIndexBytes = 262_144;
    /// <summary>
    /// Equals 256 MB. An STL file outside the range of 1 byte to this size is rejected.
    /// </summary>
    private const long MaximumStlBytes = 256L * 1024 * 1024;
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
    private readonly string _indexPath;
    /// <summary>
    /// A single-permit semaphore, so only one load or record at a time can touch the index file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Initializes a store in the user's local application data folder.
    /// </summary>
    public RecentModelStore()
      : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brinelor Desktop Global",
            "recent-models.json"))
    {
    }

    /// <summary>
    /// Gets the latest user-facing recent-file status.
    /// </summary>
    public string StatusMessage { get; private set; } = "尚未读取最近模型";

    /// <summary>
    /// Initializes a store at a caller-owned index path.
    /// </summary>
    public RecentModelStore(string indexPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(indexPath);
        // Storing the absolute path keeps IndexPath stable and gives SaveCoreAsync a directory to
        // write into.
        _indexPath = Path.GetFullPath(indexPath);
    }

    /// <summary>
    /// Gets the validated absolute index path.
    /// </summary>
    public string IndexPath => _indexPath;

    /// <summary>
    /// Loads the newest existing models and compacts missing entries.
    /// </summary>
    /// <param name="cancellationToken">Observed while waiting for file access.</param>
    public async Task<IReadOnlyList<RecentModelFile>> LoadAsync(
        CancellationToken cancellationToken = default)
    {
        // The wait is outside the try, so a wait that is cancelled does not release a permit it
        // never took.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await LoadCoreAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Records explicitly imported STL paths and returns the compacted list.
    /// </summary>
    public async Task<IReadOnlyList<RecentModelFile>> RecordAsync(
        IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (paths.Count is < 1 or > MaximumInputPaths)
        {
            throw new ArgumentOutOfRangeException(
                nameof(paths), "一次必须记录 1–64 个 STL。");
        }
        // Paths are validated before the gate is taken, so bad input throws without reading the
        // index. Distinct keeps the first spelling of paths that differ only in case.
        var fullPaths = paths.Select(static path => ValidateModelPath(path, true))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow;
            // Subtracting the input index in ticks gives each new entry a distinct time, so a
            // later descending sort keeps the input order. For example, the first path gets now
            // and the second gets now minus 1 tick.
            var newEntries = fullPaths.Select((path, index) =>
                CreateEntry(path, now.AddTicks(-index))).ToArray();
            var recordedPaths = new HashSet<string>(fullPaths, StringComparer.OrdinalIgnoreCase);
            // New entries come first, followed by existing entries that were not re-recorded,
            // capped at 20. For example, 3 new entries plus 19 loaded entries with one overlap
            // gives 3 + 18 = 21 entries, which is cut to 20.
            var updated = newEntries.Concat(existing.Where(item => !recordedPaths.Contains(item.Path)))
                .Take(MaximumEntries).ToArray();
            await SaveCoreAsync(updated, cancellationToken).ConfigureAwait(false);
            StatusMessage = $"已记录 {updated.Length} 个最近模型";
            return updated;
        }
        finally { _gate.Release(); }
    }

    private async Task<IReadOnlyList<RecentModelFile>> LoadCoreAsync(
        CancellationToken cancellationToken)
    {
        // A missing index means no history yet, not an error.
        if (!File.Exists(_indexPath))
        {
            StatusMessage = "暂无最近模型。";
            return [];
        }
        var info = new FileInfo(_indexPath);
        // The size is checked before the file is opened, so an oversized index is never parsed.
        if (info.Length > MaximumIndexBytes)
        {
            throw new InvalidDataException("最近模型索引超过 256 KB 安全上限。");
        }
        await using var stream = new FileStream(_indexPath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite, 16384, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // A JSON null document becomes an empty index at the current version.
        var index = await JsonSerializer.DeserializeAsync<RecentModelIndex>(
            stream, SerializerOptions, cancellationToken).ConfigureAwait(false)
            ?? new RecentModelIndex(CurrentVersion, []);
        // Older and current versions are read as they are; only a newer version is rejected.
        if (index.Version > CurrentVersion)
        {
            throw new InvalidDataException($"最近模型索引版本 {index.Version} 超过支持范围。");
        }
        // Each entry is normalized twice, once to filter and once to get the value. The second
        // pass rechecks the file, so an entry that fails there yields null, which the next Where
        // removes.
        var models = index.Models.Where(item => TryNormalizeExistingModel(item, out _))
            .Select(item => { TryNormalizeExistingModel(item, out var normalized); return normalized!; })
            .Where(static item => item is not null)
            .OrderByDescending(static item => item.LastOpenedUtc).Take(MaximumEntries).ToArray();
        // A count mismatch covers entries dropped as invalid and entries cut by the 20-entry cap.
        if (models.Length != index.Models.Count)
        {
            StatusMessage = $"已清理缺失或非法的最近模型；当前 {models.Length} 个。";
        }
        else
        {
            StatusMessage = $"已加载 {models.Length} 个最近模型。";
        }
        return models;
    }

    private async Task SaveCoreAsync(
        IReadOnlyList<RecentModelFile> models, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_indexPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("最近模型索引路径缺少有效目录。");
        }
        Directory.CreateDirectory(directory);
        // The leading dot and the GUID give a name that FileMode.CreateNew will not find already
        // taken. Keeping the file in the same directory lets the move replace the index directly.
        var temporaryPath = Path.Combine(directory,
            $".{Path.GetFileName(_indexPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 16384, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream,
                    new RecentModelIndex(CurrentVersion, models), SerializerOptions,
                    cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Forces buffered data to storage before the move, so the index is never replaced
                // by a file that was only partly written.
                stream.Flush(flushToDisk: true);
            }
            // Prevents installing an index that LoadCoreAsync would refuse to read.
            if (new FileInfo(temporaryPath).Length > MaximumIndexBytes)
            {
                throw new InvalidDataException("最近模型索引超过 256 KB 安全上限。");
            }
            // If the move succeeds, the temporary file no longer exists; if anything fails, the
            // finally block deletes it.
            File.Move(temporaryPath, _indexPath, overwrite: true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    private static bool TryNormalizeExistingModel(
        RecentModelFile item, out RecentModelFile? normalized)
    {
        normalized = null;
        try
        {
            // An entry with no open time cannot be sorted, so it counts as invalid.
            if (item is null || item.LastOpenedUtc == default) return false;
            var fullPath = ValidateModelPath(item.Path, true);
            var info = new FileInfo(fullPath);
            // The size and modified time are refreshed from disk. A blank name falls back to the
            // file name without its extension.
            normalized = item with
            {
                Path = fullPath,
                Name = TruncateName(string.IsNullOrWhiteSpace(item.Name)
                    ? Path.GetFileNameWithoutExtension(fullPath) : item.Name),
                LastModifiedUtc = info.LastWriteTimeUtc,
                FileSizeBytes = info.Length
            };
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException
            or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    private static RecentModelFile CreateEntry(string path, DateTimeOffset lastOpenedUtc)
    {
        var info = new FileInfo(path);
        return new RecentModelFile(path, TruncateName(Path.GetFileNameWithoutExtension(path)),
            lastOpenedUtc, info.LastWriteTimeUtc, info.Length);
    }

    private static string ValidateModelPath(string path, bool requireExisting)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        // The extension check runs on the full path, so the file name itself must end in .stl.
        if (!fullPath.EndsWith(".stl", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("最近模型必须为 .stl 文件。", nameof(path));
        }
        if (requireExisting)
        {
            var info = new FileInfo(fullPath);
            if (!info.Exists) throw new FileNotFoundException("最近模型文件不存在。", fullPath);
            if (info.Length is <= 0 or > MaximumStlBytes)
            {
                throw new InvalidDataException("最近模型为空或超过 256 MB 安全上限。");
            }
        }
        return fullPath;
    }

    private static string TruncateName(string value)
    {
        var trimmed = value.Trim();
        // Names are cut to at most 160 characters after trimming.
        return trimmed.Length <= MaximumNameLength ? trimmed : trimmed[..MaximumNameLength];
    }

    private sealed record RecentModelIndex(
        int Version,
        IReadOnlyList<RecentModelFile> Models);
}
