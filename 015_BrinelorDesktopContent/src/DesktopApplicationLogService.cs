/*
 * Appends log entries as one JSON object per line to a daily file under a log directory, doing the
 * file work on a background task. WriteAsync checks its arguments, counts the write as pending and
 * passes it to WriteCoreAsync. WriteCoreAsync sanitizes and serializes the entry. It then takes a
 * semaphore shared by every instance that uses the same directory, rotates a full file, prunes old
 * files and appends the line. FlushAsync waits until the pending count falls to zero, and writes
 * refused above the cap are reported in the next entry.
 */
using System.Text.Json;
using Brinelor.Desktop.Content.Diagnostics;

namespace Brinelor.Desktop.Content;

public sealed class DesktopApplicationLogService
{
    private const int MaximumEventNameLength = 96;
    private const int MaximumDetailLength = 4096;
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Keyed case-insensitively by full path, so all instances aimed at one directory share a
    /// single semaphore and their rotation, pruning and appends never interleave within the
    /// process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> DirectoryGates =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static, so every instance in the process stamps the same id on its entries.
    /// </summary>
    public static string SessionId { get; } = Guid.NewGuid().ToString("N");
    private int _pending;
    private int _dropped;
    public DesktopApplicationLogService(string? logDirectory = null)
    {
        // GetFullPath normalizes the path, so two spellings of the same folder map to the same
        // gate key.
        LogDirectory = Path.GetFullPath(logDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brinelor Desktop Global", "logs"));
        _gate = DirectoryGates.GetOrAdd(LogDirectory, _ => new SemaphoreSlim(1, 1));
    }

    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Polls every 10 ms, and writes started after the call keep it waiting too; cancellation
        // surfaces as an exception from Task.Delay.
        while (Volatile.Read(ref _pending) != 0)
            await Task.Delay(10, cancellationToken).ConfigureAwait(false);
    }

    public string LogDirectory { get; }
    /// <summary>
    /// Uses the local date, so the name changes at local midnight, while rotated names use UTC.
    /// </summary>
    public string CurrentLogPath => Path.Combine(LogDirectory, $"brinelor-desktop-{DateTimeOffset.Now:yyyyMMdd}.jsonl");
    public Task WriteAsync(string level, string eventName, string detail = "", CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(level);
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);
        if (eventName.Length > MaximumEventNameLength) throw new ArgumentOutOfRangeException(nameof(eventName));
        cancellationToken.ThrowIfCancellationRequested();
        // Caps in-flight writes at 2048: a write that takes the count to 2049 undoes its
        // increment, is counted as dropped, and returns a completed task, so the caller sees no
        // error.
        if (Interlocked.Increment(ref _pending) > 2048)
        {
            Interlocked.Decrement(ref _pending);
            Interlocked.Increment(ref _dropped);
            return Task.CompletedTask;
        }
        return Task.Run(async () =>
        {
            // Decrementing in finally keeps FlushAsync from waiting forever when a write throws or
            // is cancelled.
            try { await WriteCoreAsync(level, eventName, detail, cancellationToken).ConfigureAwait(false); }
            finally { Interlocked.Decrement(ref _pending); }
        });
    }

    private async Task WriteCoreAsync(string level, string eventName, string detail, CancellationToken cancellationToken)
    {
        var sanitizedDetail = DiagnosticPrivacy.Sanitize(detail, MaximumDetailLength);
        // Exchange reads and resets the drop counter in one step, so each dropped write is
        // reported in exactly one entry.
        var line = JsonSerializer.Serialize(new DesktopLogEntry(
            DateTimeOffset.UtcNow,
            DiagnosticPrivacy.Sanitize(level.Trim(), 32),
            DiagnosticPrivacy.Sanitize(eventName.Trim(), MaximumEventNameLength),
            sanitizedDetail,
            SessionId,
            Interlocked.Exchange(ref _dropped, 0)));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(LogDirectory);
            LocalDiagnosticStore.EnsureSafePath(LogDirectory, CurrentLogPath);
            // At 10 MB (10,485,760 bytes) the file is renamed with a UTC timestamp and a GUID, so
            // the append below starts a fresh file under the same name.
            if (File.Exists(CurrentLogPath) && new FileInfo(CurrentLogPath).Length >= 10L * 1024 * 1024)
                File.Move(CurrentLogPath, Path.Combine(LogDirectory, $"brinelor-desktop-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.jsonl"));
            long total = 0;
            // Walks newest first with a running size total: once it passes 100 MB every older file
            // is deleted, as is any file older than 7 days, except the current one; with 60, 30
            // and 20 MB files the totals are 60, 90 and 110, so only the last goes.
            foreach (var file in LocalDiagnosticStore.SafeFiles(LogDirectory, "brinelor-desktop-*.jsonl").Select(path => new FileInfo(path)).OrderByDescending(file => file.LastWriteTimeUtc))
            {
                total += file.Length;
                if (file.FullName != CurrentLogPath && (total > 100L * 1024 * 1024 || file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-7)))
                {
                    try { file.Delete(); }
                    catch (IOException) { }
                }
            }
            // FileShare.Read lets others read the log while it is being appended.
            await using var stream = new FileStream(CurrentLogPath, FileMode.Append, FileAccess.Write, FileShare.Read, 16 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous);
            // No BOM, so an append never puts BOM bytes mid-file.
            await using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
            await writer.WriteLineAsync(line.AsMemory(), cancellationToken).ConfigureAwait(false);
            await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// DroppedEvents holds the number of writes refused since the previous entry was built.
    /// </summary>
    private sealed record DesktopLogEntry(DateTimeOffset TimestampUtc, string Level, string Event, string Detail, string SessionId, int DroppedEvents);
}
