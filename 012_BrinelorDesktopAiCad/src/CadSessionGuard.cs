/*
 * Tracks CAD work stages with marker files in the app data CAD folder, so that a later launch can
 * tell whether an earlier session left stages unfinished. Begin writes a JSON marker per
 * normalized stage name and counts repeated begins per path in memory. Complete lowers that count
 * and deletes the file only when no begins remain open. HasUncleanSession and ClearAll both skip
 * markers this instance holds open, so they act only on files left by other or earlier sessions.
 * The conservative classifier reports every previous exit as unknown.
 */
using System.IO;
using System.Text.Json;

namespace Brinelor.Desktop.AiCad;

public sealed record CadPreviousExitDecision(CadPreviousExitDisposition Disposition, string Reason);

public sealed class ConservativeCadPreviousExitClassifier : ICadPreviousExitClassifier
{
    public CadPreviousExitDecision Classify(DateTimeOffset markerStartedUtc)
        => new(CadPreviousExitDisposition.Unknown, "platform-unavailable");
}

public sealed partial class CadSessionGuard
{
    /// <summary>
    /// This is the upper bound on a serialized marker; Begin refuses to write anything larger.
    /// </summary>
    private const int MaximumMarkerBytes = 8 * 1024;
    private const string MarkerPattern = "cad-session-*.json";
    private static readonly TimeSpan MaximumMarkerAge = TimeSpan.FromHours(24);
    private readonly object syncRoot = new();
    /// <summary>
    /// Maps each marker path to the number of Begin calls not yet completed by this instance, keyed
    /// with ordinal, case-sensitive comparison.
    /// </summary>
    private readonly Dictionary<string, int> activeMarkers = new(StringComparer.Ordinal);
    private readonly string markerDirectory;
    /// <summary>
    /// The single-file legacy marker does not match MarkerPattern, so enumeration lists it
    /// separately and never twice.
    /// </summary>
    private readonly string legacyMarkerPath;

    private IDesktopAiCadHost host;
    private ICadPreviousExitClassifier previousExitClassifier;

    public CadSessionGuard(IDesktopAiCadHost host, ICadPreviousExitClassifier previousExitClassifier)
    {
        this.host = host;
        this.previousExitClassifier = previousExitClassifier;
        markerDirectory = Path.Combine(host.AppDataDirectory, "CAD");
        legacyMarkerPath = Path.Combine(host.AppDataDirectory, "CAD", "cad-last-session.json");
    }

    public bool HasUncleanSession
    {
        get
        {
            string[] paths;
            // Paths are snapshotted under the lock, but each marker is examined with the lock
            // released, so file inspection does not hold up Begin or Complete.
            lock (syncRoot)
                paths = EnumerateMarkerPaths().ToArray();
            foreach (var path in paths)
            {
                lock (syncRoot)
                {
                    // Markers this instance currently holds open belong to the live session, not
                    // to a leftover one.
                    if (activeMarkers.ContainsKey(path))
                        continue;
                }
                if (IsCurrentUncleanMarker(path))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Runs the synchronous scan on the thread pool; the token only cancels before the work starts.
    /// </summary>
    public Task<bool> HasUncleanSessionAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => HasUncleanSession, cancellationToken);

    public void Begin(string stage)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stage);
        var normalized = NormalizeStage(stage);
        lock (syncRoot)
        {
            Directory.CreateDirectory(markerDirectory);
            var path = GetMarkerPath(normalized);
            var marker = new CadSessionMarker(
                normalized,
                DateTimeOffset.UtcNow,
                host.Options.AppVersion,
                host.Options.BuildNumber,
                host.Options.Edition);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(marker);
            if (bytes.Length > MaximumMarkerBytes)
                throw new InvalidOperationException("CAD 会话标记超过大小限制。");
            // The temporary name starts with a dot and ends in .tmp, so it never matches
            // MarkerPattern and a half-written file is never enumerated as a marker.
            var temporaryPath = Path.Combine(markerDirectory, $".cad-session-{Guid.NewGuid():N}.tmp");
            try
            {
                // CreateNew, WriteThrough and an explicit disk flush push the bytes to disk before
                // the move publishes them.
                using (var stream = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    4096,
                    FileOptions.WriteThrough))
                {
                    stream.Write(bytes);
                    stream.Flush(flushToDisk: true);
                }
                // Publishes the file under the stage's marker name, replacing any earlier marker
                // for that stage with a fresh start time.
                File.Move(temporaryPath, path, overwrite: true);
                // The count is added only after the move succeeds. Example: two Begin("Export")
                // calls give a count of 2.
                activeMarkers[path] = activeMarkers.GetValueOrDefault(path) + 1;
            }
            finally
            {
                // Removes the temporary file when writing or moving failed partway.
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
        }
    }

    public void Complete(string stage)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stage);
        lock (syncRoot)
        {
            try
            {
                var path = GetMarkerPath(NormalizeStage(stage));
                // Example: after two Begin calls for a stage, the first Complete only lowers the
                // count to 1 and keeps the file; the second Complete deletes it.
                if (activeMarkers.TryGetValue(path, out var activeCount) && activeCount > 1)
                {
                    activeMarkers[path] = activeCount - 1;
                    return;
                }
                // This path is also reached for stages never begun here, and it still deletes any
                // existing marker file for that stage.
                activeMarkers.Remove(path);
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, so a failed delete does not propagate to
                // the caller.
                AiCadLog.Warning(ex, "[CAD] 清除会话标记失败: {ErrorType}", ex.GetType().Name);
            }
        }
    }

    public void ClearAll()
    {
        lock (syncRoot)
        {
            foreach (var path in EnumerateMarkerPaths())
            {
                if (activeMarkers.ContainsKey(path))
                    continue;
                // Each delete is tried separately, so one failure does not stop the remaining
                // deletes.
                try
                {
                    File.Delete(path);
                }
                catch (Exception ex)
                {
                    AiCadLog.Warning(ex, "[CAD] 清除全部会话标记失败: {ErrorType}", ex.GetType().Name);
                }
            }
        }
    }

    private IEnumerable<string> EnumerateMarkerPaths()
    {
        // The legacy marker is yielded first when it exists, even if the CAD folder does not.
        if (File.Exists(legacyMarkerPath))
            yield return legacyMarkerPath;
        if (!Directory.Exists(markerDirectory))
            yield break;
        foreach (var path in Directory.EnumerateFiles(
                     markerDirectory,
                     MarkerPattern,
                     SearchOption.TopDirectoryOnly))
            yield return path;
    }

    private string GetMarkerPath(string stage)
        => Path.Combine(markerDirectory, $"cad-session-{stage}.json");

    private static string NormalizeStage(string stage)
    {
        // Keeps only ASCII letters, digits, hyphen and underscore, then the first 64 of those, so
        // path separators cannot reach the file name. Example: "Export STEP #2" becomes
        // "ExportSTEP2". Inputs that differ only in dropped characters share one marker.
        var normalized = new string(stage
            .Where(character => char.IsAsciiLetterOrDigit(character) ||
                                character is '-' or '_')
            .Take(64)
            .ToArray());
        // Input made only of other characters, such as "***", throws.
        if (normalized.Length == 0)
            throw new ArgumentException("CAD 会话阶段名称无效。", nameof(stage));
        return normalized;
    }

    private string CurrentEdition()
        => host.Options.Edition;

    private sealed record CadSessionMarker(
        string Stage,
        DateTimeOffset StartedUtc,
        string AppVersion,
        string BuildNumber,
        string Edition);
}
