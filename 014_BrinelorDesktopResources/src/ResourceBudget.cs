using System.Diagnostics;
using System.Globalization;

namespace Brinelor.Desktop.Resources;

/// <summary>
/// Process-wide memory budget: admits work against a system memory snapshot less what other work
/// has already reserved, and keeps the ledger of those reservations.
/// </summary>
public sealed class ResourceBudget
{
    private readonly Func<ResourceBudgetSnapshot> _readSnapshot;
    private readonly object _gate = new();
    private readonly List<Reservation> _reservations = [];
    private ResourceBudgetSnapshot? _monitored;

    public ResourceBudget(Func<ResourceBudgetSnapshot> readSnapshot)
    {
        ArgumentNullException.ThrowIfNull(readSnapshot);
        _readSnapshot = readSnapshot;
    }

    public static ResourceBudget Shared { get; } = new(ReadSystemSnapshot);

    /// <summary>Bytes held by live reservations; a reservation bound to a worker counts what the worker uses.</summary>
    public long ReservedBytes
    {
        get
        {
            lock (_gate)
            {
                return _reservations.Sum(reservation => reservation.CurrentBytes);
            }
        }
    }

    /// <summary>Reads the last monitored snapshot when a monitor runs, otherwise a fresh one.</summary>
    public bool IsUnderPressure
    {
        get
        {
            try
            {
                return (Volatile.Read(ref _monitored) ?? ReadSnapshot()).IsUnderPressure;
            }
            catch (ResourceBudgetException)
            {
                return false;
            }
        }
    }

    public ResourceBudgetSnapshot ReadSnapshot()
    {
        try
        {
            return _readSnapshot();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException or InvalidDataException)
        {
            throw new ResourceBudgetException(ResourceFailureReason.ProbeUnavailable, "Probe", innerException: exception);
        }
    }

    /// <summary>
    /// Bytes that new work may still use: available physical and reclaimable memory (or three
    /// quarters of installed memory less the group's use under virtual-memory admission), capped
    /// by the commit and process limits when measured, less what is already reserved.
    /// </summary>
    public static long CalculateAvailable(ResourceBudgetSnapshot snapshot, long reservedBytes)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        long available = snapshot.UsesVirtualMemoryAdmission
            ? snapshot.InstalledBytes / 4L * 3L - snapshot.GroupUsedBytes
            : snapshot.AvailablePhysicalBytes + snapshot.ReclaimablePhysicalBytes;
        if (snapshot.AvailableCommitBytes is { } commit)
        {
            available = Math.Min(available, commit);
        }
        if (snapshot.ProcessLimitAvailableBytes is { } processLimit)
        {
            available = Math.Min(available, processLimit);
        }
        return Math.Max(0, available - Math.Max(0, reservedBytes));
    }

    /// <summary>Stops a running worker's stage once the system reaches critical memory pressure.</summary>
    public static void EnsureWorkerCanContinue(ResourceBudgetSnapshot snapshot, string stage)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.MemoryPressure == MemoryPressureLevel.Critical)
        {
            throw new ResourceBudgetException(ResourceFailureReason.MemoryBudgetExceeded, stage,
                diagnostic: CreateDiagnostic(stage, snapshot, reservedBytes: null, "CriticalPressure"));
        }
    }

    public void EnsureAvailable(long bytes, string stage)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        lock (_gate)
        {
            Admit(bytes, stage);
        }
    }

    public Reservation Reserve(long bytes, string stage, CancellationToken token = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        token.ThrowIfCancellationRequested();
        lock (_gate)
        {
            Admit(bytes, stage);
            var reservation = new Reservation(this, bytes, stage);
            _reservations.Add(reservation);
            return reservation;
        }
    }

    /// <summary>Samples the snapshot once a second so frequent pressure reads need no probe.</summary>
    public IDisposable MonitorCurrentProcess()
    {
        var timer = new Timer(_ =>
        {
            try
            {
                Volatile.Write(ref _monitored, ReadSnapshot());
            }
            catch (ResourceBudgetException)
            {
                Volatile.Write(ref _monitored, null);
            }
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        return new ProcessMonitor(this, timer);
    }

    private void Admit(long bytes, string stage)
    {
        var snapshot = ReadSnapshot();
        long reserved = _reservations.Sum(reservation => reservation.CurrentBytes);
        long available = CalculateAvailable(snapshot, reserved);
        string? rejection = snapshot.MemoryPressure == MemoryPressureLevel.Critical && bytes > 0
            ? "CriticalPressure"
            : bytes > available ? "RequiredExceedsAvailable" : null;
        if (rejection is not null)
        {
            throw new ResourceBudgetException(ResourceFailureReason.MemoryBudgetExceeded, stage, bytes, available,
                CreateDiagnostic(stage, snapshot, reserved, rejection));
        }
    }

    private static ResourceBudgetDiagnostic CreateDiagnostic(
        string stage,
        ResourceBudgetSnapshot snapshot,
        long? reservedBytes,
        string rejection) => new(
            stage,
            snapshot.MemoryPressure,
            CalculateAvailable(snapshot, reservedBytes ?? 0),
            reservedBytes,
            InteractiveReservedBytes: null,
            snapshot.AvailablePhysicalBytes,
            snapshot.ReclaimablePhysicalBytes,
            snapshot.GroupUsedBytes,
            snapshot.AvailableCommitBytes,
            snapshot.ProcessLimitAvailableBytes,
            rejection);

    /// <summary>
    /// Linux: /proc/meminfo (MemTotal, MemAvailable) and, inside a limited cgroup v2, the group's
    /// memory.current and memory.max. Elsewhere the runtime's view of physical memory.
    /// Pressure is Critical under 5% available, Elevated under 15%.
    /// </summary>
    internal static ResourceBudgetSnapshot ReadSystemSnapshot()
    {
        long installed;
        long available;
        long groupUsed = 0;
        long? processLimitAvailable = null;
        if (OperatingSystem.IsLinux())
        {
            var meminfo = File.ReadLines("/proc/meminfo")
                .Select(line => line.Split(':', 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0].Trim(), parts => parts[1].Trim(), StringComparer.Ordinal);
            installed = ReadKibibytes(meminfo, "MemTotal");
            available = ReadKibibytes(meminfo, "MemAvailable");
            if (TryReadCgroupValue("memory.current") is { } current)
            {
                groupUsed = current;
                if (TryReadCgroupValue("memory.max") is { } max)
                {
                    processLimitAvailable = Math.Max(0, max - current);
                }
            }
        }
        else
        {
            var info = GC.GetGCMemoryInfo();
            installed = info.TotalAvailableMemoryBytes;
            available = Math.Max(0, info.TotalAvailableMemoryBytes - info.MemoryLoadBytes);
        }
        if (installed <= 0)
        {
            throw new InvalidDataException("Installed memory could not be read.");
        }
        double share = (double)available / installed;
        return new ResourceBudgetSnapshot(installed, available, groupUsed, ProcessLimitAvailableBytes: processLimitAvailable)
        {
            MemoryPressure = share < 0.05 ? MemoryPressureLevel.Critical
                : share < 0.15 ? MemoryPressureLevel.Elevated
                : MemoryPressureLevel.Normal
        };
    }

    private static long ReadKibibytes(IReadOnlyDictionary<string, string> meminfo, string key)
    {
        if (!meminfo.TryGetValue(key, out var text))
        {
            throw new InvalidDataException("/proc/meminfo lacks " + key + ".");
        }
        return checked(long.Parse(text.Split(' ', 2)[0], NumberStyles.None, CultureInfo.InvariantCulture) * 1024L);
    }

    /// <summary>Null when the file is missing or holds "max" (no limit).</summary>
    private static long? TryReadCgroupValue(string name)
    {
        var path = Path.Combine("/sys/fs/cgroup", name);
        if (!File.Exists(path))
        {
            return null;
        }
        var text = File.ReadAllText(path).Trim();
        return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    private sealed class ProcessMonitor(ResourceBudget budget, Timer timer) : IDisposable
    {
        public void Dispose()
        {
            timer.Dispose();
            Volatile.Write(ref budget._monitored, null);
        }
    }

    /// <summary>
    /// Bytes held in the budget until disposed. Once bound to a worker process it counts the
    /// worker's measured bytes instead of the fixed estimate.
    /// </summary>
    public sealed class Reservation : IDisposable
    {
        private readonly ResourceBudget _owner;
        private Func<long>? _readWorkerBytes;
        private long _allocatedBytes;
        private bool _disposed;

        internal Reservation(ResourceBudget owner, long bytes, string stage)
        {
            _owner = owner;
            Bytes = bytes;
            Stage = stage;
        }

        public long Bytes { get; }

        public string Stage { get; }

        internal long CurrentBytes
        {
            get
            {
                if (_readWorkerBytes is not { } read)
                {
                    return Bytes;
                }
                try
                {
                    return Math.Max(0, read());
                }
                catch (Exception exception) when (exception is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
                {
                    return Bytes;
                }
            }
        }

        public void BindWorker(Process process, Func<long> readWorkerBytes)
        {
            ArgumentNullException.ThrowIfNull(process);
            ArgumentNullException.ThrowIfNull(readWorkerBytes);
            // An exited worker holds no memory, so it counts as zero.
            _readWorkerBytes = () => process.HasExited ? 0 : readWorkerBytes();
        }

        /// <summary>Creates an object whose size is charged to this reservation; more than was reserved is refused.</summary>
        public T Allocate<T>(long bytes, Func<T> create)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(bytes);
            ArgumentNullException.ThrowIfNull(create);
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (checked(_allocatedBytes + bytes) > Bytes)
            {
                throw new ResourceBudgetException(ResourceFailureReason.MemoryBudgetExceeded, Stage,
                    bytes, Bytes - _allocatedBytes);
            }
            var created = create();
            _allocatedBytes += bytes;
            return created;
        }

        public void Dispose()
        {
            lock (_owner._gate)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                _owner._reservations.Remove(this);
            }
        }
    }
}
