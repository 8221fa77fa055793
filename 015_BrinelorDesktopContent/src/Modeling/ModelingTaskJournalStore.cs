/*
 * Keeps a small JSON journal of submitted online modeling tasks on disk. It holds at most 100
 * entries, newest first. Each public operation waits on a semaphore that is shared by every store
 * pointing at the same full path, moves a legacy file into place when needed, and then loads the
 * journal. Write operations also validate the entries and replace the file atomically through a
 * temporary file in the same directory. RecoveryNotice holds a message for the caller when a
 * migration or quarantine has happened.
 */
using System.Text.Json;

namespace Brinelor.Desktop.Content.Modeling;

public sealed record ModelingTaskJournalEntry(string TaskId,string TemplateId,DateTimeOffset SubmittedAt,string Region,string AccountFingerprint,PriraFen.Modeling.Contracts.ModelingStatus LastStatus,IReadOnlyList<string> FileSha256Summaries);
public sealed partial class ModelingTaskJournalStore
{
    /// <summary>
    /// The limit applies to the serialized UTF-8 bytes and is checked before anything touches the
    /// disk.
    /// </summary>
    private const int MaximumBytes = 512*1024;
    /// <summary>
    /// The gates are static and keyed case-insensitively by full path, so separate instances in the
    /// process that target the same file are serialized against each other. Gates are never removed
    /// from the dictionary.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string,SemaphoreSlim> PathGates = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _path; private readonly string? _legacyPath; private readonly SemaphoreSlim _gate; private readonly JsonSerializerOptions _options=new(JsonSerializerDefaults.Web){WriteIndented=true,MaxDepth=16};
    /// <summary>
    /// The legacy location is used only when no explicit path is given. GetFullPath makes relative
    /// and absolute spellings of the same file share one gate.
    /// </summary>
    public ModelingTaskJournalStore(string? path=null){_path=Path.GetFullPath(path??DesktopUserDataPaths.ModelingTaskJournalPath);_legacyPath=path is null?Path.GetFullPath(DesktopUserDataPaths.LegacyModelingTaskJournalPath):null;_gate=PathGates.GetOrAdd(_path,static _=>new SemaphoreSlim(1,1));}
    public string? RecoveryNotice { get; private set; }
    public async Task EnsureWritableAsync(CancellationToken cancellationToken=default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Writing back what was just loaded fails early on a missing directory, missing
        // permissions or entries that fail validation.
        try{MigrateLegacyFileIfNeeded();var loaded=await LoadUnlockedAsync(cancellationToken).ConfigureAwait(false);await WriteUnlockedAsync(loaded,cancellationToken).ConfigureAwait(false);}finally{_gate.Release();}
    }
    public async Task<IReadOnlyList<ModelingTaskJournalEntry>> LoadAsync(CancellationToken cancellationToken=default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try{MigrateLegacyFileIfNeeded();return await LoadUnlockedAsync(cancellationToken).ConfigureAwait(false);}finally{_gate.Release();}
    }
    public async Task UpsertAsync(ModelingTaskJournalEntry entry,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(entry); await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // An entry with the same TaskId (ordinal comparison) is replaced. The list is then
        // re-sorted by SubmittedAt, newest first, and cut to 100. With 100 stored entries, a new
        // entry older than all of them is therefore dropped.
        try{MigrateLegacyFileIfNeeded();var entries=(await LoadUnlockedAsync(cancellationToken).ConfigureAwait(false)).ToList();entries.RemoveAll(item=>item.TaskId==entry.TaskId);entries.Add(entry);entries=entries.OrderByDescending(static item=>item.SubmittedAt).Take(100).ToList();await WriteUnlockedAsync(entries,cancellationToken).ConfigureAwait(false);}finally{_gate.Release();}
    }
    private async Task WriteUnlockedAsync(IReadOnlyCollection<ModelingTaskJournalEntry> entries,CancellationToken cancellationToken)
    {
        Validate(entries);var bytes=JsonSerializer.SerializeToUtf8Bytes(entries,_options);if(bytes.Length>MaximumBytes)throw new InvalidDataException("建模任务 journal 超过安全上限。");
        var parent=Path.GetDirectoryName(_path)??throw new InvalidOperationException("建模任务 journal 路径缺少父目录。");Directory.CreateDirectory(parent);
        // The temporary file sits in the journal's own directory and is then moved over the
        // target, so readers never see a half-written journal. The finally block removes the
        // temporary file when the write or move fails; after a successful move it no longer
        // exists.
        var temporary=Path.Combine(parent,$".{Guid.NewGuid():N}.part");try{await File.WriteAllBytesAsync(temporary,bytes,cancellationToken).ConfigureAwait(false);File.Move(temporary,_path,overwrite:true);}finally{TryDelete(temporary);}
    }
    private void MigrateLegacyFileIfNeeded()
    {
        // Migration happens only with the default path, only while the new file is absent and only
        // when a legacy file exists. An existing new journal is never overwritten.
        if(_legacyPath is null||File.Exists(_path)||!File.Exists(_legacyPath))return;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)??throw new InvalidOperationException("建模任务 journal 路径缺少父目录。"));
        File.Move(_legacyPath,_path);
        RecoveryNotice="已将在线建模任务恢复记录迁移到统一用户数据目录。";
    }
    private void QuarantineCorruptFile(Exception exception)
    {
        if(!File.Exists(_path))return;
        // A millisecond timestamp plus a GUID keeps repeated quarantines of the same file from
        // colliding.
        var target=$"{_path}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
        try
        {
            File.Move(_path,target);
            RecoveryNotice=$"已隔离损坏的在线建模任务恢复记录：{Path.GetFileName(target)}（{exception.GetType().Name}）。";
        }
        catch(Exception ioException) when(ioException is IOException or UnauthorizedAccessException)
        {
            // If the move fails, the corrupt file stays in place and only the notice records what
            // happened.
            RecoveryNotice="在线建模任务恢复记录已判定损坏，但无法隔离（"+ioException.GetType().Name+"）。";
        }
    }
    private static void TryDelete(string path){try{if(File.Exists(path))File.Delete(path);}catch(Exception exception) when(exception is IOException or UnauthorizedAccessException){}}
    private static void Validate(IReadOnlyCollection<ModelingTaskJournalEntry> entries)
    {
        // Valid entries have a GUID task id, a non-blank template and region, a 64-hex-character
        // account fingerprint, and at most two 64-hex-character file hashes. Uri.IsHexDigit
        // accepts both upper and lower case.
        if(entries.Count>100 || entries.Any(static entry=>!Guid.TryParse(entry.TaskId,out _)||String.IsNullOrWhiteSpace(entry.TemplateId)||String.IsNullOrWhiteSpace(entry.Region)||entry.AccountFingerprint.Length!=64||!entry.AccountFingerprint.All(Uri.IsHexDigit)||entry.FileSha256Summaries.Count>2||entry.FileSha256Summaries.Any(static hash=>hash.Length!=64||!hash.All(Uri.IsHexDigit))))throw new InvalidDataException("建模任务 journal 包含无效或敏感范围外的数据。");
    }
}
