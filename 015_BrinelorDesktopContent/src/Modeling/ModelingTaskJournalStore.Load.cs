using System.Text.Json;

namespace Brinelor.Desktop.Content.Modeling;

public sealed partial class ModelingTaskJournalStore
{
    /// <summary>
    /// Reads the journal under the held gate. A missing file is an empty journal; an oversized,
    /// unreadable or invalid one is quarantined and read as empty, so a damaged journal never
    /// blocks new tasks.
    /// </summary>
    private async Task<IReadOnlyList<ModelingTaskJournalEntry>> LoadUnlockedAsync(CancellationToken cancellationToken)
    {
        if(!File.Exists(_path))return [];
        try
        {
            if(new FileInfo(_path).Length>MaximumBytes)throw new InvalidDataException("建模任务 journal 超过安全上限。");
            var bytes=await File.ReadAllBytesAsync(_path,cancellationToken).ConfigureAwait(false);
            var entries=JsonSerializer.Deserialize<List<ModelingTaskJournalEntry>>(bytes,_options)??throw new InvalidDataException("建模任务 journal 为空。");
            Validate(entries);return entries;
        }
        catch(Exception exception) when(exception is JsonException or InvalidDataException or NullReferenceException)
        {
            QuarantineCorruptFile(exception);return [];
        }
    }
}
