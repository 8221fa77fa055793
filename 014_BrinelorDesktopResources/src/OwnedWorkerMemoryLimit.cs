using System.Diagnostics;
using System.Globalization;

namespace Brinelor.Desktop.Resources;

/// <summary>
/// A memory limit owned by the host for one worker process and its children (the worker's group).
/// While attached, the group's private bytes are sampled every 100 ms and the whole tree is killed
/// once they pass the limit; disposing stops the watch.
/// </summary>
public sealed class OwnedWorkerMemoryLimit : IDisposable
{
    private readonly Timer _watch;

    private OwnedWorkerMemoryLimit(Process process, long limitBytes)
    {
        LimitBytes = limitBytes;
        _watch = new Timer(_ =>
        {
            try
            {
                if (!process.HasExited && ReadGroupPrivateBytes(process) > limitBytes)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
            {
                // The worker exited between the check and the read or kill.
            }
        }, null, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));
    }

    public long LimitBytes { get; }

    public static OwnedWorkerMemoryLimit Attach(Process process, long limitBytes)
    {
        ArgumentNullException.ThrowIfNull(process);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limitBytes);
        if (process.HasExited)
        {
            throw new ResourceBudgetException(ResourceFailureReason.LaunchFailure, "WorkerMemoryLimit");
        }
        return new OwnedWorkerMemoryLimit(process, limitBytes);
    }

    /// <summary>Private bytes of the process alone.</summary>
    public static long ReadPrivateBytes(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        process.Refresh();
        return process.PrivateMemorySize64;
    }

    /// <summary>Private bytes of the process and, on Linux, of every process it started.</summary>
    public long ReadGroupPrivateBytes(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        long total = ReadPrivateBytes(process);
        if (OperatingSystem.IsLinux())
        {
            foreach (int child in ReadDescendants(process.Id))
            {
                try
                {
                    using var descendant = Process.GetProcessById(child);
                    total += descendant.PrivateMemorySize64;
                }
                catch (ArgumentException)
                {
                    // The child exited meanwhile.
                }
            }
        }
        return total;
    }

    public void Dispose() => _watch.Dispose();

    /// <summary>Children listed by /proc/&lt;pid&gt;/task/&lt;tid&gt;/children, followed down the tree.</summary>
    private static IEnumerable<int> ReadDescendants(int processId)
    {
        var pending = new Stack<int>([processId]);
        while (pending.TryPop(out int current))
        {
            string tasks = $"/proc/{current}/task";
            if (!Directory.Exists(tasks))
            {
                continue;
            }
            foreach (string task in Directory.EnumerateDirectories(tasks))
            {
                string text;
                try
                {
                    text = File.ReadAllText(Path.Combine(task, "children"));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                foreach (string entry in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (int.TryParse(entry, NumberStyles.None, CultureInfo.InvariantCulture, out int child))
                    {
                        yield return child;
                        pending.Push(child);
                    }
                }
            }
        }
    }
}
