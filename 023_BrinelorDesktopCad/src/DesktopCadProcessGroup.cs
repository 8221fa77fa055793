using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Brinelor.Desktop.Cad;

/// <summary>The CAD sidecar owns a private POSIX process group; callers must clean that whole group.</summary>
public static class DesktopCadProcessGroup
{
    private static readonly ConcurrentDictionary<int, byte> Active = new();
    private const int SigKill = 9;
    private const int Esrch = 3;

    /// <summary>Prefix for every `python3 -c` prelude: new group plus orphan watchdog.</summary>
    public const string PythonPrelude =
        "import os,threading,time;" +
        "os.setpgrp();" +
        "_pp=os.getppid();" +
        "threading.Thread(target=lambda:any(time.sleep(1) or (os.getppid()!=_pp and os.killpg(0,9)) for _ in iter(int,1)),daemon=True).start();";

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    static DesktopCadProcessGroup()
    {
        // Last-chance cleanup of groups still tracked when this process exits normally.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            foreach (var pid in Active.Keys) KillGroup(pid);
        };
    }

    /// <summary>Registers a running sidecar. Call after `Start()`.</summary>
    public static void Track(Process process) => Active[process.Id] = 0;

    /// <summary>Immediately SIGKILL the sidecar process and every descendant in its group.</summary>
    public static bool Reap(Process process, TimeSpan wait)
    {
        var group = process.Id;
        try
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            // Windows relies on the process-tree kill above.
            if (OperatingSystem.IsWindows())
                return process.WaitForExit((int)wait.TotalMilliseconds);
            // Windows has no child process group.
            var stopwatch = Stopwatch.StartNew();
            do
            {
                // SIGKILL is resent every pass so processes that join the group while waiting are
                // also killed.
                KillGroup(group);
                // Success needs both the leader exited and the whole group gone, since descendants
                // can outlive the leader.
                if (process.WaitForExit(50) && GroupGone(group)) return true;
            } while (stopwatch.Elapsed <= wait);
            return false;
        }
        finally
        {
            // Untracked on every path, including timeout, so the exit hook does not later signal a
            // group id that may have been reused.
            Active.TryRemove(group, out _);
        }
    }

    /// <summary>True when the POSIX process group is empty (ESRCH). Always true on Windows.</summary>
    public static bool GroupGone(int group)
    {
        if (OperatingSystem.IsWindows()) return true;
        // A negative pid addresses the whole group; signal 0 only probes whether any member still
        // exists.
        if (kill(-group, 0) == 0) return false;
        // Any error other than ESRCH, such as a permission error, counts as still present.
        return Marshal.GetLastWin32Error() == Esrch;
    }

    private static void KillGroup(int group)
    {
        if (!OperatingSystem.IsWindows()) kill(-group, SigKill);
    }

    /// <summary>Resident memory in bytes of a process, its descendants and its process group, or null when it cannot be read.</summary>
    public static long? TryResidentBytes(int rootPid)
    {
        try
        {
            using var ps = Process.Start(new ProcessStartInfo("/bin/ps", "-A -o pid=,ppid=,pgid=,rss=")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            var output = ps.StandardOutput.ReadToEnd();
            ps.WaitForExit(2000);
            var rows = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(parts => parts.Length == 4)
                .Select(parts => (Pid: int.Parse(parts[0]), Parent: int.Parse(parts[1]), Group: int.Parse(parts[2]), RssKb: long.Parse(parts[3])))
                .ToArray();
            if (rows.Length == 0) return null;
            var tree = new HashSet<int> { rootPid };
            var grew = true;
            // Repeats until a pass adds nothing, so descendants are found whatever order ps lists
            // them in.
            while (grew)
            {
                grew = false;
                foreach (var row in rows)
                    if (tree.Contains(row.Parent) && tree.Add(row.Pid)) grew = true;
            }
            // Also counts group members whose parent chain was broken by reparenting; ps reports
            // RSS in kilobytes.
            return rows.Where(row => tree.Contains(row.Pid) || row.Group == rootPid).Sum(row => row.RssKb) * 1024L;
        }
        catch (Exception e) when (e is IOException or FormatException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>Sum resident memory for a process and descendants; 0 when unavailable.</summary>
    public static long ResidentBytes(int rootPid) => TryResidentBytes(rootPid) ?? 0;
    public static bool Kill(Process process, TimeSpan wait) => Reap(process, wait);

    /// <summary>Drains the reader, returning the last `limit` characters and the total number of characters read.</summary>
    public static async Task<(string tail, long total)> DrainTailAsync(StreamReader reader, int limit)
    {
        var tail = new System.Text.StringBuilder();
        var buffer = new char[8192];
        long total = 0;
        int n;
        while ((n = await reader.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            total += n;
            tail.Append(buffer, 0, n);
            // Trims only past twice the limit so removal happens rarely, while at least limit
            // characters are always kept.
            if (tail.Length > limit * 2)
                tail.Remove(0, tail.Length - limit);
        }
        // Total counts every character read, not just the returned tail.
        return (tail.Length > limit ? tail.ToString(tail.Length - limit, limit) : tail.ToString(), total);
    }
}
