/*
 * Keeps a JSON index of recently opened .3mf slicing projects, bounded in entry count, object
 * count and file size. Loading and recording both pass through a one-permit semaphore. Recording
 * rereads the index and puts the new entry first. It then drops any older entry with the same path
 * and rewrites the whole list through a temporary file that is moved over the index. Loading
 * discards entries whose file is gone or whose values are out of range, then sorts by last-opened
 * time, newest first. StatusMessage holds the outcome of the most recent successful load or record
 * for display.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Workspace;

/// <summary>
/// Serves both as the stored JSON shape and as the display model; the JsonIgnore properties are
/// computed on read and are never written.
/// </summary>
public sealed record RecentSlicingProject(
    string Path,
    string Name,
    int ObjectCount,
    DateTimeOffset LastOpenedUtc,
    DateTimeOffset LastModifiedUtc,
    long FileSizeBytes)
{
    [JsonIgnore]
    public string FileName => System.IO.Path.GetFileName(Path);
    [JsonIgnore]
    public string Summary => $"{ObjectCount} 个对象 · {FormatSize(FileSizeBytes)}";
    [JsonIgnore]
    public string LastOpenedText => $"最近打开 {LastOpenedUtc.ToLocalTime():MM-dd HH:mm}";
    [JsonIgnore]
    public string AutomationId
    {
        get
        {
            // The path is upper-cased before hashing, so paths differing only in case get the same
            // id, which matches the case-insensitive de-duplication in RecordAsync. Twelve hex
            // characters keep the first 6 bytes of the hash.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.ToUpperInvariant()));
            return "SlicingRecent_" + Convert.ToHexString(hash)[..12];
        }
    }

    private static string FormatSize(long size)
    {
        // The thresholds are binary: 1536 gives "1.5 KB" and 3145728 gives "3.0 MB". Sizes below
        // 1024, negatives included, are shown as whole bytes.
        string value = size switch { >= 1048576 => $"{size / 1024.0 / 1024.0:0.0} MB", >= 1024 => $"{size / 1024.0:0.0} KB", _ => $"{size} B" };
        return value;
    }
}

/// <summary>Owns the global, bounded registry of openable slicing projects.</summary>
public sealed class RecentSlicingProjectStore
{
    private const int CurrentVersion = 1;
    /// <summary>
    /// Applied both when reading the index and when recording an entry, so the list never exceeds
    /// this count.
    /// </summary>
    private const int MaximumEntries = 12;
    private const int MaximumObjects = 256;
    /// <summary>
    /// 262144 bytes. It is checked before reading the index and on the temporary file before it
    /// replaces the index.
    /// </summary>
    private const int MaximumIndexBytes = 256 * 1024;
    private const int MaximumNameLength = 160;
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
    private readonly string _indexPath;
    /// <summary>
    /// Serializes load and record within this instance only; separate instances or processes using
    /// the same file are not coordinated by it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RecentSlicingProjectStore() : this(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brinelor Desktop Global", "recent-slicing-projects.json")) { }

    public RecentSlicingProjectStore(string indexPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(indexPath);
        // The path is resolved once here, so a relative path is taken against the working
        // directory at construction time.
        _indexPath = System.IO.Path.GetFullPath(indexPath);
    }

    public string IndexPath => _indexPath;
    /// <summary>
    /// Left unchanged when a load or record throws, so it can still describe an earlier outcome.
    /// </summary>
    public string StatusMessage { get; private set; } = "尚未读取最近切片工程";

    public async Task<IReadOnlyList<RecentSlicingProject>> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await LoadCoreAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<RecentSlicingProject>> RecordAsync(string path, int objectCount,
        CancellationToken cancellationToken = default)
    {
        // The arguments are validated before waiting on the gate, so bad input throws without
        // reading or writing the index.
        var fullPath = ValidateProjectPath(path, requireExisting: true);
        if (objectCount is < 1 or > MaximumObjects)
            throw new ArgumentOutOfRangeException(nameof(objectCount), $"对象数必须为 1–{MaximumObjects}。");
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
            var info = new FileInfo(fullPath);
            // The display name is the trimmed file name truncated to 160 characters. The modified
            // time and size are read from the file as it is now.
            var entry = new RecentSlicingProject(fullPath,
                TruncateName(System.IO.Path.GetFileNameWithoutExtension(fullPath)), objectCount,
                DateTimeOffset.UtcNow, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero), info.Length);
            var updated = new List<RecentSlicingProject> { entry };
            // The current list is already newest-first, so the oldest entry is dropped. For
            // example, with 12 entries not including this path, 11 are kept behind the new one; if
            // this path was among them, its old entry is removed and the other 11 remain.
            updated.AddRange(current.Where(item =>
                    !string.Equals(item.Path, fullPath, StringComparison.OrdinalIgnoreCase))
                .Take(MaximumEntries - 1));
            var projects = updated.ToArray();
            // If the save throws, the exception propagates and StatusMessage keeps its previous
            // text.
            await SaveCoreAsync(projects, cancellationToken).ConfigureAwait(false);
            StatusMessage = $"已记录 {projects.Length} 个最近切片工程";
            return projects;
        }
        finally { _gate.Release(); }
    }

    private async Task<IReadOnlyList<RecentSlicingProject>> LoadCoreAsync(CancellationToken cancellationToken)
    {
        // A missing index counts as empty. An oversized, null or wrong-version index throws
        // instead of being treated as empty, as do JSON errors from the deserializer.
        if (!File.Exists(_indexPath))
        {
            StatusMessage = "尚无最近切片工程";
            return [];
        }
        var info = new FileInfo(_indexPath);
        if (info.Length > MaximumIndexBytes)
            throw new InvalidDataException("最近切片工程索引超过 256 KB 安全上限。");
        // FileShare.ReadWrite lets the file be read while another handle has it open for writing.
        await using var stream = new FileStream(_indexPath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite, 8192, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var index = await JsonSerializer.DeserializeAsync<RecentSlicingProjectIndex>(stream,
            SerializerOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("最近切片工程索引为空。");
        if (index.Version != CurrentVersion)
            throw new InvalidDataException($"最近切片工程索引版本 {index.Version} 不受支持。");
        // Each remaining entry is checked against the disk, so projects deleted or moved since
        // they were recorded disappear on the next load without the index being rewritten.
        var valid = index.Projects.Where(item =>
                item != null && item.Path.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase)
                && File.Exists(item.Path) && item.ObjectCount is >= 1 and <= MaximumObjects
                && item.FileSizeBytes >= 0)
            .OrderByDescending(static item => item.LastOpenedUtc).Take(MaximumEntries).ToArray();
        StatusMessage = valid.Length == 0 ? "尚无可用最近切片工程" :
            $"已读取 {valid.Length} 个最近切片工程";
        return valid;
    }

    private async Task SaveCoreAsync(IReadOnlyList<RecentSlicingProject> projects,
        CancellationToken cancellationToken)
    {
        var directory = System.IO.Path.GetDirectoryName(_indexPath);
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException("最近切片工程索引路径缺少有效目录。");
        Directory.CreateDirectory(directory);
        // The temporary file sits in the same directory, with a hidden-style dot prefix and a
        // fresh GUID. CreateNew fails rather than reusing an existing file.
        var temporaryPath = System.IO.Path.Combine(directory,
            $".{System.IO.Path.GetFileName(_indexPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write,
                             FileShare.None, 16384, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream,
                    new RecentSlicingProjectIndex(CurrentVersion, projects), SerializerOptions,
                    cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // FlushAsync empties the stream's buffer; Flush(flushToDisk: true) then asks the
                // OS to write the data through to the disk.
                stream.Flush(flushToDisk: true);
            }
            // An oversized result throws before the move, and the finally block removes the
            // temporary file, so the old index stays as it was.
            if (new FileInfo(temporaryPath).Length > MaximumIndexBytes)
                throw new InvalidDataException("最近切片工程索引超过 256 KB 安全上限。");
            // The existing index is replaced only after the complete new file has been written and
            // size-checked.
            File.Move(temporaryPath, _indexPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only cleans up
            // after a failure or cancellation.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private static string ValidateProjectPath(string path, bool requireExisting)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = System.IO.Path.GetFullPath(path);
        // The extension is checked on the resolved full path, ignoring case, so ".3MF" is
        // accepted.
        if (!full.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("最近切片工程必须为 .3mf 项目。", nameof(path));
        if (requireExisting && !File.Exists(full)) throw new FileNotFoundException("最近切片工程文件不存在。", full);
        return full;
    }

    private static string TruncateName(string value)
    {
        var normalized = value.Trim();
        // For example, a 200-character name after trimming keeps its first 160 characters.
        return normalized.Length <= MaximumNameLength ? normalized : normalized[..MaximumNameLength];
    }

    private sealed record RecentSlicingProjectIndex(int Version, IReadOnlyList<RecentSlicingProject> Projects);
}
