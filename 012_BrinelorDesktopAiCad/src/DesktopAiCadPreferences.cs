/*
 * Stores string preferences as one JSON object in a single file and loads them into a cache on
 * first access. Every public call takes the same lock, so threads see one consistent map. Writes
 * copy the cached map, persist the copy and only then swap it into the cache, so a failed write
 * leaves the cache unchanged.
 */
using System.Text.Json;

namespace Brinelor.Desktop.AiCad;

/// <summary>本地 AI CAD 偏好</summary>
public sealed class DesktopAiCadPreferences
{
    private Dictionary<string, string>? values;
    private readonly object sync = new();

    public DesktopAiCadPreferences(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        FilePath = filePath;
    }

    public string FilePath { get; }

    public string Get(string key, string fallback)
    {
        lock (sync)
        {
            return Load().TryGetValue(key, out var value)
                ? value
                : fallback;
        }
    }

    public void Set(string key, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        lock (sync)
        {
            var next = new Dictionary<string, string>(Load(), StringComparer.Ordinal)
            {
                [key] = value
            };
            Persist(next);
            values = next;
        }
    }

    public void Remove(string key)
    {
        lock (sync)
        {
            // A missing key returns at once, without rewriting the file.
            if (!Load().ContainsKey(key))
                return;
            var next = new Dictionary<string, string>(Load(), StringComparer.Ordinal);
            next.Remove(key);
            Persist(next);
            values = next;
        }
    }

    private Dictionary<string, string> Load()
    {
        if (values is not null)
            return values;
        try
        {
            // A file whose JSON is literally null becomes an empty map through the ?? fallback.
            values = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(FilePath)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            AiCadLog.Warning("[AI CAD] 偏好文件不可读，已回退为空 {ErrorType}", ex.GetType().Name);
            // The empty map stays cached, so the read is not retried and the next Set writes this
            // map over the unreadable file.
            values = [];
        }

        // Recopies the loaded map with an ordinal comparer, so key lookups are case-sensitive
        // however the map was built.
        values = new Dictionary<string, string>(values, StringComparer.Ordinal);
        return values;
    }

    private void Persist(Dictionary<string, string> next)
    {
        var directory = Path.GetDirectoryName(FilePath)!;
        Directory.CreateDirectory(directory);
        // The staging file sits in the same directory under a random, dot-prefixed name, so the
        // final move replaces the target in one step.
        var staging = Path.Combine(
            directory,
            "." + Path.GetFileName(FilePath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew fails instead of overwriting if a file with the staging name already
            // exists.
            using (var stream = new FileStream(
                staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, next);
                // Flush(true) pushes the data to disk before the rename replaces the target.
                stream.Flush(true);
            }
            File.Move(staging, FilePath, overwrite: true);
        }
        catch
        {
            // A cleanup IOException is ignored so that the original exception is rethrown.
            try { File.Delete(staging); }
            catch (IOException)
            {
            }
            throw;
        }
    }
}
