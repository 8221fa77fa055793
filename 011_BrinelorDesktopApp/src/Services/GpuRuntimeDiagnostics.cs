using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// GPU diagnostics are opt-in and kept off the UI thread. The writer also
/// bounds state-change diagnostics, so an idle 3D scene cannot turn into a disk
/// write on every Render call. The log is a successful-shutdown marker: a hard
/// native driver death can still end the process before the OS flushes this
/// managed StreamWriter buffer, so it must not be treated as a crash record.
/// </summary>
internal static class GpuRuntimeDiagnostics
{
    /// <summary>
    /// Setting this variable to a file path is the only switch that enables the buffered status
    /// file; unset, empty or whitespace leaves diagnostics off.
    /// </summary>
    private const string StatusFileEnvironmentVariable = "BRINELOR_DESKTOP_GPU_STATUS_FILE";
    // TELRABEX has one process-wide Log. Lifecycle ownership is separate:
    // Program.Main owns the product listener, while the explicitly requested
    // GPU probe owns its buffered listener. Keep the ownership independent by
    // nesting acquisitions; every scope removes only the listener it added.
    private static BufferedSession? _session;

    /// <summary>
    /// Returns null when the status file is not requested or the session cannot be created, so
    /// callers must treat a null scope as "nothing to dispose".
    /// </summary>
    public static IDisposable? BeginSession()
    {
        var path = Environment.GetEnvironmentVariable(StatusFileEnvironmentVariable);
        if (String.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            var session = new BufferedSession(Path.GetFullPath(path));
            // The newest session becomes the one Report writes through; an older session keeps
            // running until disposed but no longer receives lines.
            _session = session;
            return session;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keep product diagnostics on the same source-confirmed prefixes without
    /// enabling the explicit GPU probe status file or its timer batches.
    /// </summary>
    public static IDisposable? BeginProductSession()
    {
        return new ProductSession();
    }

    public static void Report(string status)
    {
        // The variable is read on every call, so Report stays a no-op whenever the status file is
        // not requested, even if a listener is attached.
        var path = Environment.GetEnvironmentVariable(StatusFileEnvironmentVariable);
        if (String.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            var full = Path.GetFullPath(path);
            var line = FormattableString.Invariant($"{DateTimeOffset.Now:O}\t{status}{Environment.NewLine}");
            var current = _session;
            // Lines only go through the buffer when the live session writes the same full path and
            // is still open; otherwise they fall back to a direct synchronous append.
            if (current != null && current.Path == full && current.Enqueue(line))
            {
                return;
            }

            // The fallback creates the directory itself because no session may have done so.
            Directory.CreateDirectory(Path.GetDirectoryName(full)
                ?? throw new InvalidOperationException("GPU 诊断路径缺少目录。"));
            File.AppendAllText(full, line);
        }
        catch
        {
            // Diagnostics must never mask the fatal error being reported.
        }
    }

    /// <summary>
    /// Static and shared by every product session, so removing it by reference detaches the one
    /// instance that was added.
    /// </summary>
    private static readonly Action<LogLevels, string> RenderLog = static (level, message) =>
    {
        // Keep non-fatal render notices in ordinary UI logs. Product failures use
        // these source-confirmed prefixes, and license messages are startup-only.
        if ((message.Contains("RenderScene", StringComparison.Ordinal) ||
                message.Contains("SceneView.Render", StringComparison.Ordinal) ||
                message.Contains("Cannot render the scene", StringComparison.Ordinal) ||
                message.Contains("Skipping rendering because", StringComparison.Ordinal) ||
                message.Contains("DEVICE_LOST", StringComparison.OrdinalIgnoreCase)) &&
            !message.Contains("license", StringComparison.OrdinalIgnoreCase))
        {
            Report(FormattableString.Invariant($"GPU_RENDER_ERROR|level={level}|{message}"));
        }
    };

    private sealed class ProductSession : IDisposable
    {
        internal ProductSession() => Log.AddLogListener(RenderLog);

        public void Dispose() => Log.RemoveLogListener(RenderLog);
    }

    private sealed class BufferedSession : IDisposable
    {
        private readonly Task _writer;
        private readonly Action<LogLevels, string> _renderLog;
        private readonly ConcurrentQueue<string> _lines = new();
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Approximate queue length kept beside the ConcurrentQueue, whose Count is costly, to
        /// enforce the 16,384-line cap.
        /// </summary>
        private int _queued;
        private int _dropped;
        private int _closed;

        internal string Path { get; }

        internal BufferedSession(string path)
        {
            Path = path;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            _renderLog = (level, message) =>
            {
                // These prefixes are narrower than the product listener's: the probe records only
                // exceptions and skipped renders, never device-lost text alone.
                if ((message.Contains("Unhandled exception in SharpEngineSceneView.RenderScene:", StringComparison.Ordinal) ||
                        message.Contains("Exception in SceneView.Render:", StringComparison.Ordinal) ||
                        message.Contains("Cannot render the scene because", StringComparison.Ordinal) ||
                        message.Contains("Skipping rendering because", StringComparison.Ordinal)) &&
                    !message.Contains("license", StringComparison.OrdinalIgnoreCase))
                {
                    Report(FormattableString.Invariant($"GPU_RENDER_ERROR|level={level}|{message}"));
                }
            };
            Log.AddLogListener(_renderLog);
            // The writer owns the file stream and is the only thread writing to it, so enqueuers
            // never touch the file.
            _writer = Task.Run(async () =>
            {
                try
                {
                    using var output = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                    using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(50));
                    var batch = new StringBuilder();
                    while (true)
                    {
                        batch.Clear();
                        // At most 256 lines per pass bound the time between flushes while a
                        // backlog drains.
                        for (var count = 0; count < 256 && _lines.TryDequeue(out var line); count++)
                        {
                            Interlocked.Decrement(ref _queued);
                            batch.Append(line);
                        }

                        if (batch.Length > 0)
                        {
                            output.Write(batch);
                        }

                        // Flushing and the dropped-count summary happen only once the queue is
                        // empty, so a burst is written in batches before one flush.
                        if (_lines.IsEmpty)
                        {
                            var dropped = Interlocked.Exchange(ref _dropped, 0);
                            if (dropped > 0)
                            {
                                output.WriteLine(FormattableString.Invariant($"GPU_DIAGNOSTICS_DROPPED|count={dropped}"));
                            }

                            output.Flush();
                            // Cancellation is checked after draining and flushing, so lines queued
                            // before Dispose still reach the file.
                            if (_stop.IsCancellationRequested)
                            {
                                break;
                            }

                            try
                            {
                                // Waiting on the 50 ms timer keeps an idle session from spinning
                                // or writing to disk on every render.
                                await timer.WaitForNextTickAsync(_stop.Token);
                            }
                            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                            {
                                // The next pass drains late lines, flushes, and stops.
                            }
                        }
                    }
                }
                catch
                {
                    // Best effort diagnostics: the UI process must keep running.
                    Interlocked.Exchange(ref _closed, 1);
                }
            });
        }

        internal bool Enqueue(string line)
        {
            // A closed session rejects lines so the caller writes them directly instead of losing
            // them in a dead queue.
            if (Volatile.Read(ref _closed) != 0)
            {
                return false;
            }

            // Increment first, then undo on overflow, so concurrent callers never push the count
            // past 16,384; the excess is only counted as dropped.
            if (Interlocked.Increment(ref _queued) <= 16_384)
            {
                _lines.Enqueue(line);
            }
            else
            {
                Interlocked.Decrement(ref _queued);
                Interlocked.Increment(ref _dropped);
            }

            // Dropped lines still return true: the line was accounted for and must not also be
            // appended directly.
            return true;
        }

        public void Dispose()
        {
            // The listener is removed first so no new render messages arrive while the writer
            // drains.
            Log.RemoveLogListener(_renderLog);
            Interlocked.Exchange(ref _closed, 1);
            // Only the session that owns the single-writer buffer may close it.
            // A diagnostic writer can outlive its activation briefly while its
            // final batch drains; its disposal must not silence the principal.
            if (ReferenceEquals(_session, this))
            {
                _session = null;
            }
            _stop.Cancel();
            // Waits at most 2 seconds so shutdown never hangs on a stalled disk write.
            if (!_writer.Wait(TimeSpan.FromSeconds(2)))
            {
                // Never dispose the token source while the writer may still
                // await on it. The next completed tick observes cancellation,
                // flushes, and releases the handle.
                return;
            }
            _stop.Dispose();
        }
    }
}
