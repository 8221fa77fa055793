using System.Diagnostics;
using System.Globalization;

namespace Brinelor.Desktop.Resources;

/// <summary>
/// Keeps a worker process from outliving its host. With a configured host executable a guard
/// process (the host run with <c>--owned-worker-guard &lt;host pid&gt; &lt;worker pid&gt;</c>) watches
/// both and kills the worker's tree once the host is gone; without one the guard lives in this
/// process. While guarded, a worker is stopped once the budget reports critical memory pressure.
/// </summary>
public sealed class OwnedWorkerGuard : IDisposable
{
    private const string Argument = "--owned-worker-guard";
    private static string? _host;
    private readonly ResourceBudget _budget;
    private readonly Process? _guardProcess;
    private bool _disposed;

    private OwnedWorkerGuard(ResourceBudget budget, Process? guardProcess)
    {
        _budget = budget;
        _guardProcess = guardProcess;
    }

    public static void Configure(string executablePath)
    {
        string full = Path.GetFullPath(executablePath);
        if (!File.Exists(full))
        {
            throw new ArgumentException("The guard host executable was not found.", nameof(executablePath));
        }
        _host = full;
    }

    /// <summary>
    /// Returns false unless this process was started as a guard. As a guard it reports "ready",
    /// then waits until the worker exits (exit code 0) or the host exits, in which case it kills
    /// the worker's tree (exit code 0). Malformed arguments give exit code 2.
    /// </summary>
    public static bool TryRun(string[] args)
    {
        if (args.Length == 0 || args[0] != Argument)
        {
            return false;
        }
        if (args.Length != 3
            || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out int hostId)
            || !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out int workerId))
        {
            Environment.ExitCode = 2;
            return true;
        }
        Process host;
        Process worker;
        try
        {
            host = Process.GetProcessById(hostId);
            worker = Process.GetProcessById(workerId);
        }
        catch (ArgumentException)
        {
            // The host or the worker is already gone; a running worker without host is killed.
            try { Process.GetProcessById(workerId).Kill(entireProcessTree: true); }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { }
            Environment.ExitCode = 0;
            return true;
        }
        Console.Out.WriteLine("ready");
        Console.Out.Flush();
        while (!worker.HasExited)
        {
            if (host.HasExited)
            {
                try { worker.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                break;
            }
            Thread.Sleep(200);
        }
        Environment.ExitCode = 0;
        return true;
    }

    public static async Task<OwnedWorkerGuard> StartAsync(Process worker, ResourceBudget budget, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(worker);
        ArgumentNullException.ThrowIfNull(budget);
        if (_host is not { } host)
        {
            return new OwnedWorkerGuard(budget, null);
        }
        var startInfo = new ProcessStartInfo(host)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        startInfo.ArgumentList.Add(Argument);
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add(worker.Id.ToString(CultureInfo.InvariantCulture));
        Process guard = Process.Start(startInfo)
            ?? throw new ResourceBudgetException(ResourceFailureReason.LaunchFailure, "WorkerGuard");
        try
        {
            using var ready = CancellationTokenSource.CreateLinkedTokenSource(token);
            ready.CancelAfter(TimeSpan.FromSeconds(10));
            string? line = await guard.StandardOutput.ReadLineAsync(ready.Token).ConfigureAwait(false);
            if (line != "ready")
            {
                throw new ResourceBudgetException(ResourceFailureReason.LaunchFailure, "WorkerGuard");
            }
            return new OwnedWorkerGuard(budget, guard);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            Stop(guard);
            throw new ResourceBudgetException(ResourceFailureReason.LaunchFailure, "WorkerGuard");
        }
        catch
        {
            Stop(guard);
            throw;
        }
    }

    /// <summary>
    /// Throws when a running worker has lost its guard process, or when the system has reached
    /// critical memory pressure.
    /// </summary>
    public void EnsureAlive(Process worker)
    {
        ArgumentNullException.ThrowIfNull(worker);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_guardProcess is { HasExited: true } && !worker.HasExited)
        {
            throw new ResourceBudgetException(ResourceFailureReason.LaunchFailure, "WorkerGuard");
        }
        ResourceBudget.EnsureWorkerCanContinue(_budget.ReadSnapshot(), "WorkerGuard");
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        if (_guardProcess is not null)
        {
            Stop(_guardProcess);
        }
    }

    private static void Stop(Process guard)
    {
        try
        {
            if (!guard.HasExited)
            {
                guard.Kill();
            }
        }
        catch (InvalidOperationException)
        {
        }
        guard.Dispose();
    }
}
