/*
 * Keeps a catalog of printers that merges remembered devices from a JSON store, cloud-account
 * devices, LAN discovery results and enumerated USB serial ports into one immutable snapshot, and
 * keeps the user's selection and last successful connection. A refresh starts cloud and local
 * reads in parallel. It commits interim snapshots without saving, then commits and saves once both
 * reads finish. Every public mutation takes `_gate` and replaces `_snapshot` under `_sync`. It
 * then calls `SaveAsync` and raises `Changed`. `SaveAsync` writes only remembered devices, and
 * skips the write when nothing but timestamps changed.
 */
using System.Diagnostics;
using System.Text.Json;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices;

public sealed partial class PrinterDeviceCatalog
{
    /// <summary>
    /// Written into every saved catalog record.
    /// </summary>
    private const int SchemaVersion = 4;
    /// <summary>
    /// Upper bound on the serialized store: 1024 × 1024 = 1,048,576 bytes. A larger catalog makes
    /// `SaveAsync` throw instead of writing.
    /// </summary>
    private const long MaximumStoreBytes = 1024 * 1024;

    /// <summary>
    /// Local network scanner. When it also implements the incremental interface, refreshes publish
    /// partial results while the scan is still running.
    /// </summary>
    private readonly IPrinterDiscoveryService _discovery;
    private readonly IPrinterCloudDeviceGateway _cloud;
    private readonly string _storePath;
    /// <summary>
    /// Serializes snapshot mutations, their save and their `Changed` event, so two commits never
    /// interleave between building a snapshot and writing it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Serializes whole refreshes. A second `RefreshAsync` waits until the first has also finished
    /// its cleanup.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// LAN devices from recent completed scans with a count of consecutive completed scans that
    /// missed them. Guarded by locking the dictionary itself, not `_sync`.
    /// </summary>
    private readonly Dictionary<string, (DiscoveredPrinter Device, int MissedScans)> _recentLocal =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards `_snapshot` and the USB port fields. It is only held for in-memory work, never across
    /// an await.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// A device absent from this many consecutive completed scans is still reported. The next miss
    /// drops it.
    /// </summary>
    public const int LocalDiscoveryMissTolerance = 2;

    private PrinterDeviceCatalogSnapshot _snapshot = PrinterDeviceCatalogSnapshot.Empty;
    /// <summary>
    /// Remembered devices keyed by stable id, case-insensitive. `SaveAsync` rebuilds it from what
    /// it wrote, so entries added here only last if the matching device is remembered in the
    /// snapshot.
    /// </summary>
    private Dictionary<string, PersistedDevice> _persisted = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// USB ports offered to `Merge`: each with a serial number, verified or hinted where possible,
    /// and de-duplicated by stable id.
    /// </summary>
    private IReadOnlyList<SerialPortCandidate> _usbCandidates = [];
    /// <summary>
    /// Raw port list from the last `UpdateUsbCandidates` call, kept so `RememberUsbAsync` can
    /// record what the OS reported before verification.
    /// </summary>
    private IReadOnlyList<SerialPortCandidate> _enumeratedUsbPorts = [];
    /// <summary>
    /// Per port name: the enumerated port as it looked when verified, and the verified port
    /// carrying the confirmed serial number and machine type. An entry is dropped once that port
    /// reappears with a different display name or serial.
    /// </summary>
    private readonly Dictionary<string, (SerialPortCandidate Previous, SerialPortCandidate Verified)>
        _verifiedUsbPorts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// JSON of the last written catalog with timestamps cleared. `SaveAsync` compares against it to
    /// skip writes that would change only timestamps.
    /// </summary>
    private string? _lastPersistenceFingerprint;
    /// <summary>
    /// While set, every save throws and the store file is left untouched.
    /// </summary>
    private bool _hasUnsupportedStoreVersion;

    public PrinterDeviceCatalog(
        IPrinterDiscoveryService discovery,
        IPrinterCloudDeviceGateway? cloud = null,
        string? storePath = null)
    {
        // The cloud gateway falls back to a null implementation, but discovery has no fallback and
        // must be supplied.
        _discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
        _cloud = cloud ?? new NullPrinterCloudDeviceGateway();
        // Resolved to a full path once so later writes do not depend on the process's current
        // directory.
        _storePath = Path.GetFullPath(storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brinelor Desktop Global",
            "printer-devices.json"));
        Load();
    }

    public event EventHandler<PrinterDeviceCatalogSnapshot>? Changed;

    public PrinterDeviceCatalogSnapshot Snapshot
    {
        // Snapshots are replaced wholesale, so returning the reference under the lock hands out a
        // consistent, unchanging view.
        get { lock (_sync) return _snapshot; }
    }

    /// <summary>
    /// Keeps the older two-argument call working by forwarding to the options overload with
    /// `PrinterDeviceCatalogRefreshOptions.Legacy`.
    /// </summary>
    public async Task<PrinterDeviceCatalogSnapshot> RefreshAsync(
        TimeSpan discoveryDuration,
        CancellationToken cancellationToken = default)
        => await RefreshAsync(
                discoveryDuration,
                PrinterDeviceCatalogRefreshOptions.Legacy,
                cancellationToken)
            .ConfigureAwait(false);

    public async Task<PrinterDeviceCatalogSnapshot> RefreshAsync(
        TimeSpan discoveryDuration,
        PrinterDeviceCatalogRefreshOptions options,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative scan window is rejected before the refresh gate is taken.
        if (discoveryDuration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(discoveryDuration));
        // Serialize the whole refresh lifecycle.
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Linked to the caller's token so a failure in one branch can cancel the other branch's
        // still-running work without cancelling the caller's source.
        using var refreshCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // From here on both scans, interim commits and the final save observe the linked token.
        cancellationToken = refreshCancellation.Token;
        try
        {
            // Cloud reading starts first and runs alongside the local scan. When cloud devices are
            // excluded, the cloud input is an empty list that is already completed.
            var cloudTask = options.IncludeCloudDevices
                ? ReadCloudSafelyAsync(cancellationToken)
                : Task.FromResult<IReadOnlyList<CloudPrinterDevice>>([]);
            // With an incremental scanner, each batch is committed at once with `persist: false`,
            // so the UI sees devices appear without a disk write per batch. A plain scanner only
            // yields its final list.
            var localTask = options.IncludeLocalNetwork
                ? _discovery is IIncrementalPrinterDiscoveryService scanner
                    ? scanner.ScanIncrementallyAsync(
                        discoveryDuration,
                        async (devices, token) =>
                        {
                            // Batches arriving before the cloud read finishes reuse the cloud
                            // devices already in the snapshot, marked offline, so interim commits
                            // do not drop cloud-linked entries.
                            IReadOnlyList<CloudPrinterDevice> currentCloud =
                                cloudTask.IsCompletedSuccessfully
                                    ? cloudTask.Result
                                    : GetCurrentCloudDevices();
                            // Interim batches pass `completedScan: false`. They add recently seen
                            // devices missing from the batch, but never age or reset miss counts.
                            await CommitRefreshAsync(
                                    WithRecentLocal(devices, false),
                                    currentCloud,
                                    options,
                                    token,
                                    persist: false)
                                .ConfigureAwait(false);
                        },
                        cancellationToken)
                    : _discovery.ScanAsync(discoveryDuration, cancellationToken)
                : Task.FromResult<IReadOnlyList<DiscoveredPrinter>>([]);

            Exception? primaryFailure = null;
            try
            {
                // Awaited before the cloud result so the final local list is known first. Only
                // this completed list updates `_recentLocal`.
                var local = await localTask.ConfigureAwait(false);
                if (options.IncludeLocalNetwork)
                    local = WithRecentLocal(local, true);
                // If the cloud read is still pending, local results are shown now with the
                // snapshot's offline cloud view instead of waiting for the cloud.
                if (!cloudTask.IsCompleted)
                {
                    await CommitRefreshAsync(
                            local,
                            GetCurrentCloudDevices(),
                            options,
                            cancellationToken,
                            persist: false)
                        .ConfigureAwait(false);
                }
                // The last commit saves to disk (default `persist`) and its snapshot is the
                // method's result.
                var cloud = await cloudTask.ConfigureAwait(false);
                return await CommitRefreshAsync(
                        local,
                        cloud,
                        options,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Cancelling the linked source stops the sibling task. The original exception is
                // rethrown after cleanup waits for both tasks.
                primaryFailure = exception;
                refreshCancellation.Cancel();
                throw;
            }
            finally
            {
                // Waiting for both tasks keeps any scan or cloud call from still running after
                // `_refreshGate` is released.
                try
                {
                    await Task.WhenAll(localTask, cloudTask)
                        .ConfigureAwait(false);
                }
                catch (Exception exception) when (primaryFailure is not null)
                {
                    // Preserve the real local/cloud refresh failure. Cleanup
                    // records only a closed type name.
                    Trace.TraceWarning(
                        "Device refresh cleanup: {0}",
                        exception.GetType().Name);
                }
            }
        }
        finally
        {
            // Released in the outer `finally` so a failed or cancelled refresh never blocks later
            // refreshes.
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Merges a scan result with recently seen LAN devices. On a completed scan it resets seen
    /// devices to zero misses, ages the rest and drops those past the tolerance. The returned list
    /// is the scan in order, followed by remembered devices the scan lacked. Example with tolerance
    /// 2: a printer last seen in scan N is still returned after N+1 (misses 1) and N+2 (misses 2),
    /// and is removed and absent after N+3.
    /// </summary>
    private IReadOnlyList<DiscoveredPrinter> WithRecentLocal(
        IReadOnlyList<DiscoveredPrinter> scanned, bool completedScan)
    {
        lock (_recentLocal)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var printer in scanned)
            {
                seen.Add(printer.Record.DeviceId);
                if (completedScan)
                    _recentLocal[printer.Record.DeviceId] = (printer, 0);
            }
            if (completedScan)
            {
                // Copied to an array first because the loop modifies `_recentLocal` while walking
                // its keys.
                foreach (var id in _recentLocal.Keys.Where(id => !seen.Contains(id)).ToArray())
                {
                    var entry = _recentLocal[id];
                    if (entry.MissedScans >= LocalDiscoveryMissTolerance)
                        _recentLocal.Remove(id);
                    else
                        _recentLocal[id] = (entry.Device, entry.MissedScans + 1);
                }
            }
            // Devices present in the scan are never duplicated from the cache. The scanned copy
            // wins because it is fresher.
            return scanned.Concat(_recentLocal
                .Where(pair => !seen.Contains(pair.Key)).Select(pair => pair.Value.Device))
                .ToArray();
        }
    }

    /// <summary>
    /// Rebuilds cloud entries from the current snapshot's cloud-linked devices with the online flag
    /// forced false. Used while a live cloud result is unavailable.
    /// </summary>
    private IReadOnlyList<CloudPrinterDevice> GetCurrentCloudDevices() =>
        Snapshot.Devices
            .Where(device => device.CloudDeviceId is not null)
            .Select(device => new CloudPrinterDevice(
                device.CloudDeviceId!,
                device.SerialNumber,
                device.DisplayName,
                device.MachineType,
                false,
                device.LastSeenAtUtc))
            .ToArray();

    /// <summary>
    /// Builds and publishes a snapshot from given local and cloud inputs, plus the current USB
    /// candidates only when local scanning is enabled. The previous selection survives if its id is
    /// still a device or candidate. Otherwise the first device in sorted order is selected, or none
    /// when the list is empty.
    /// </summary>
    private async Task<PrinterDeviceCatalogSnapshot> CommitRefreshAsync(
        IReadOnlyList<DiscoveredPrinter> local,
        IReadOnlyList<CloudPrinterDevice> cloud,
        PrinterDeviceCatalogRefreshOptions options,
        CancellationToken cancellationToken,
        bool persist = true)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var localInput = local;
            var cloudInput = cloud;
            var usbInput = options.IncludeLocalNetwork
                ? _usbCandidates
                : Array.Empty<SerialPortCandidate>();
            // `Merge` may add to `_persisted` when new LAN devices are auto-remembered. This runs
            // under `_gate`, like the other writers of that dictionary.
            var (devices, candidates) = Merge(localInput, cloudInput, usbInput, options, DateTimeOffset.UtcNow);
            string? selectedStableId;
            lock (_sync)
            {
                selectedStableId = devices.Any(device =>
                        string.Equals(
                            device.StableId,
                            _snapshot.SelectedStableId,
                            StringComparison.OrdinalIgnoreCase))
                        || candidates.Any(candidate =>
                            string.Equals(
                                candidate.StableId,
                                _snapshot.SelectedStableId,
                                StringComparison.OrdinalIgnoreCase))
                    ? _snapshot.SelectedStableId
                    : devices.FirstOrDefault()?.StableId;
                // Last-connected id and protocol are carried over unchanged; a refresh never
                // alters them.
                _snapshot = new PrinterDeviceCatalogSnapshot(
                    devices,
                    selectedStableId,
                    DateTimeOffset.UtcNow,
                    candidates,
                    _snapshot.LastConnectedStableId,
                    _snapshot.LastConnectedProtocol);
            }
            // Interim commits skip saving, so a cancelled refresh leaves the store as it was
            // before the refresh.
            if (persist)
                await SaveAsync(cancellationToken).ConfigureAwait(false);
            // `Changed` is raised and the result returned from a fresh read of `Snapshot`, still
            // inside `_gate`, so no other gated mutation can run between them.
            Changed?.Invoke(this, Snapshot);
            return Snapshot;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Records a device that just connected with a verified protocol. It marks the device
    /// remembered, selects it, and stores it as the last connection with that protocol, then saves.
    /// </summary>
    public async Task RememberSuccessfulConnectionAsync(
        ManagedPrinterDevice device,
        BelrarenProtocolKind protocol,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Undefined enum values and `Unsupported` are refused so the store never records a
        // protocol that was not proven to work.
        if (!Enum.IsDefined(protocol) || protocol == BelrarenProtocolKind.Unsupported)
            throw new ArgumentException(
                "不保存未验证的连接协议。", nameof(protocol));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_sync)
            {
                // This lookup compares stable ids with case-sensitive equality, unlike the other
                // lookups in this class.
                var previous = _snapshot.Devices
                    .FirstOrDefault(item => item.StableId == device.StableId);
                // A name or cloud id already in the catalog, such as a user rename, beats the
                // values on the passed device.
                var remembered = device with
                {
                    IsRemembered = true,
                    DisplayName = previous?.DisplayName ?? device.DisplayName,
                    CloudDeviceId = previous?.CloudDeviceId ?? device.CloudDeviceId,
                };
                // The device is removed and appended at the end without re-sorting. The next
                // refresh restores the usual order.
                _snapshot = _snapshot with
                {
                    Devices = _snapshot.Devices
                        .Where(item => item.StableId != remembered.StableId)
                        .Append(remembered)
                        .ToArray(),
                    SelectedStableId = remembered.StableId,
                    LastConnectedStableId = remembered.StableId,
                    LastConnectedProtocol = protocol,
                };
            }
            await SaveAsync(cancellationToken).ConfigureAwait(false);
            Changed?.Invoke(this, Snapshot);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns false without saving when no device has the id, compared case-insensitively.
    /// Candidates cannot be selected here. The id is stored as passed, not as the device spells it.
    /// </summary>
    public async Task<bool> SelectAsync(string stableId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stableId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_sync)
            {
                if (!_snapshot.Devices.Any(device => string.Equals(device.StableId, stableId, StringComparison.OrdinalIgnoreCase)))
                    return false;
                _snapshot = _snapshot with { SelectedStableId = stableId };
            }
            await SaveAsync(cancellationToken).ConfigureAwait(false);
            Changed?.Invoke(this, Snapshot);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Replaces the USB port list without committing a snapshot. The new ports appear in devices or
    /// candidates on the next refresh commit.
    /// </summary>
    public void UpdateUsbCandidates(IReadOnlyList<SerialPortCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        lock (_sync)
        {
            _enumeratedUsbPorts = candidates.ToArray();
            // A verified port stays verified only while the OS still reports the same port name
            // with the same display name and serial number as at verification time. Any change
            // discards the verification.
            foreach (var name in _verifiedUsbPorts.Keys.ToArray())
            {
                var previous = _verifiedUsbPorts[name].Previous;
                if (!candidates.Any(port =>
                        string.Equals(
                            port.PortName,
                            name,
                            StringComparison.OrdinalIgnoreCase)
                        && port.DisplayName == previous.DisplayName
                        && port.SerialNumber == previous.SerialNumber))
                    _verifiedUsbPorts.Remove(name);
            }
            // Each port becomes its verified version, or a version hinted from a remembered
            // device. Ports still lacking a serial number are dropped, and ports sharing a stable
            // id keep only the first.
            _usbCandidates = candidates
                .Select(port => _verifiedUsbPorts.TryGetValue(port.PortName, out var verified)
                    ? verified.Verified
                    : ResolveRememberedUsbHint(port, candidates))
                .Where(candidate => !string.IsNullOrWhiteSpace(candidate.SerialNumber))
                .GroupBy(candidate => StableId(candidate.SerialNumber!, candidate.PortName),
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
        }
    }

    /// <summary>
    /// Lets a remembered USB device be recognized again from its saved enumeration hint. A hint
    /// with a serial number matches a port with that serial, but only when exactly one enumerated
    /// port reports it. A hint without one must equal the whole port record. The port takes the
    /// saved serial and machine type only when exactly one remembered device matches. With zero or
    /// several matches it is returned unchanged.
    /// </summary>
    private SerialPortCandidate ResolveRememberedUsbHint(
        SerialPortCandidate port,
        IReadOnlyList<SerialPortCandidate> candidates)
    {
        var matches = _persisted.Values
            .Where(saved => saved.UsbEnumerationHint is not null && (
                !string.IsNullOrWhiteSpace(saved.UsbEnumerationHint.SerialNumber)
                    ? string.Equals(
                        port.SerialNumber,
                        saved.UsbEnumerationHint.SerialNumber,
                        StringComparison.OrdinalIgnoreCase)
                      && candidates.Count(item => string.Equals(
                          item.SerialNumber,
                          saved.UsbEnumerationHint.SerialNumber,
                          StringComparison.OrdinalIgnoreCase)) == 1
                    : port == saved.UsbEnumerationHint))
            .ToArray();
        // Example: if two ports both report the saved serial, the count check fails for every
        // hint, `matches` is empty, and the port keeps its own data.
        return matches.Length == 1
            ? port with
            {
                SerialNumber = matches[0].SerialNumber,
                MachineType = matches[0].MachineType,
            }
            : port;
    }

    /// <summary>
    /// Promotes a discovered candidate to a remembered device, selects it and removes it from the
    /// candidate list. Returns false when no candidate has the id.
    /// </summary>
    public async Task<bool> AddCandidateAsync(string stableId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stableId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PrinterDeviceCandidate? candidate;
            lock (_sync)
                candidate = _snapshot.Candidates.FirstOrDefault(item =>
                    string.Equals(item.StableId, stableId, StringComparison.OrdinalIgnoreCase));
            if (candidate is null)
                return false;

            var persisted = PersistedDevice.FromCandidate(candidate);
            // Stored before saving because `SaveAsync` writes devices flagged remembered, and this
            // entry is where a later merge rebuilds them from.
            _persisted[persisted.StableId] = persisted;
            lock (_sync)
            {
                // Passing the candidate marks the new device locally reachable, with the
                // candidate's endpoint and discovery data.
                var remembered = CreateRememberedDevice(persisted, candidate);
                // Uses the same ordering as `Merge`'s device sort, minus its stable-id tiebreak.
                var devices = _snapshot.Devices
                    .Where(device => !string.Equals(device.StableId, stableId, StringComparison.OrdinalIgnoreCase))
                    .Append(remembered)
                    .OrderByDescending(device => device.IsOnline)
                    .ThenBy(device => device.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                _snapshot = _snapshot with
                {
                    Devices = devices,
                    SelectedStableId = stableId,
                    DiscoveredCandidates = _snapshot.Candidates
                        .Where(item => !string.Equals(item.StableId, stableId, StringComparison.OrdinalIgnoreCase))
                        .ToArray(),
                };
            }
            await SaveAsync(cancellationToken).ConfigureAwait(false);
            Changed?.Invoke(this, Snapshot);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Remembers a USB device once its serial number and machine type are confirmed over the given
    /// port, and selects it. The stable id comes from the trimmed serial, or the port name if the
    /// serial is blank. A blank display name falls back to the machine type.
    /// </summary>
    public async Task<bool> RememberUsbAsync(
        string serialNumber,
        string displayName,
        string machineType,
        SerialPortCandidate port,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serialNumber);
        ArgumentException.ThrowIfNullOrWhiteSpace(machineType);
        ArgumentNullException.ThrowIfNull(port);
        var stableId = StableId(serialNumber, port.PortName);
        var candidate = new PrinterDeviceCandidate(
            stableId,
            serialNumber.Trim(),
            string.IsNullOrWhiteSpace(displayName) ? machineType : displayName.Trim(),
            machineType.Trim(),
            PrinterLocalConnectionKind.Usb,
            port.PortName,
            DateTimeOffset.UtcNow,
            null,
            port with
            {
                SerialNumber = serialNumber.Trim(),
                MachineType = machineType.Trim(),
            });

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var persisted = PersistedDevice.FromCandidate(candidate);
            lock (_sync)
            {
                SerialPortCandidate sourceHint;
                // If the caller passes back the already verified port, the hint is the
                // pre-verification enumeration. Otherwise it is the currently enumerated port with
                // that exact name, or the passed port itself. This keeps the hint equal to what
                // enumeration will report next time, which `ResolveRememberedUsbHint` and
                // `UpdateUsbCandidates` compare against.
                sourceHint = _verifiedUsbPorts.TryGetValue(
                        port.PortName,
                        out var verified)
                    && port == verified.Verified
                    ? verified.Previous
                    : _enumeratedUsbPorts.FirstOrDefault(item =>
                          item.PortName == port.PortName) ?? port;
                // Placed in `_persisted` before saving because `SaveAsync` takes each device's USB
                // hint from that dictionary.
                persisted = persisted with { UsbEnumerationHint = sourceHint };
                _persisted[stableId] = persisted;
                // Lets the next `UpdateUsbCandidates` keep the verified serial for this port while
                // its enumeration stays unchanged.
                _verifiedUsbPorts[port.PortName] = (sourceHint, candidate.UsbPort);
                // Any older candidate on the same port is replaced, so a port never offers two
                // identities.
                _usbCandidates = _usbCandidates
                    .Where(item => !string.Equals(
                        item.PortName,
                        port.PortName,
                        StringComparison.OrdinalIgnoreCase))
                    .Append(candidate.UsbPort)
                    .ToArray();
                // Cloud link and remote online state of an existing device with this id are kept.
                // The new local record would otherwise clear them.
                var currentRemote = _snapshot.Devices.FirstOrDefault(device =>
                    string.Equals(device.StableId, stableId, StringComparison.OrdinalIgnoreCase));
                var remembered = CreateRememberedDevice(persisted, candidate) with
                {
                    CloudDeviceId = currentRemote?.CloudDeviceId,
                    IsRemoteOnline = currentRemote?.IsRemoteOnline ?? false,
                };
                var devices = _snapshot.Devices
                    .Where(device => !string.Equals(device.StableId, stableId, StringComparison.OrdinalIgnoreCase))
                    .Append(remembered)
                    .OrderByDescending(device => device.IsOnline)
                    .ThenBy(device => device.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                _snapshot = _snapshot with
                {
                    Devices = devices,
                    SelectedStableId = stableId,
                };
            }
            await SaveAsync(cancellationToken).ConfigureAwait(false);
            Changed?.Invoke(this, Snapshot);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Changes only the connection preference of the device with this id. Returns false, without
    /// saving, when no device matches.
    /// </summary>
    public async Task<bool> SetConnectionPreferenceAsync(
        string stableId, PrinterConnectionPreference preference, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stableId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var changed = false;
            lock (_sync)
            {
                // The tuple assigns `changed` as a side effect. `ToArray` runs the projection
                // fully before `changed` is checked.
                var devices = _snapshot.Devices.Select(device =>
                    string.Equals(device.StableId, stableId, StringComparison.OrdinalIgnoreCase)
                        ? (changed = true, device with { ConnectionPreference = preference }).Item2
                        : device).ToArray();
                if (!changed)
                    return false;
                _snapshot = _snapshot with { Devices = devices };
            }
            await SaveAsync(cancellationToken).ConfigureAwait(false);
            Changed?.Invoke(this, Snapshot);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Accepts names of 1 to 32 characters after trimming; anything else, including null, returns
    /// false without taking the gate.
    /// </summary>
    public async Task<bool> RenameAsync(string stableId, string displayName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stableId);
        var normalized = displayName?.Trim() ?? string.Empty;
        if (normalized.Length is < 1 or > 32)
            return false;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ManagedPrinterDevice? current;
            lock (_sync)
                current = _snapshot.Devices.FirstOrDefault(item =>
                    string.Equals(item.StableId, stableId, StringComparison.OrdinalIgnoreCase));
            if (current is null)
                return false;
            // Cloud-linked devices are renamed on the service first. If the service rejects the
            // name, the local catalog is left unchanged. Exceptions from the gateway pass through.
            if (current.CloudDeviceId is not null &&
                !await _cloud.RenameDeviceAsync(current.CloudDeviceId, normalized, cancellationToken).ConfigureAwait(false))
                return false;

            lock (_sync)
            {
                _snapshot = _snapshot with
                {
                    Devices = _snapshot.Devices.Select(item =>
                        string.Equals(item.StableId, stableId, StringComparison.OrdinalIgnoreCase)
                            ? item with { DisplayName = normalized }
                            : item).ToArray(),
                };
            }
            await SaveAsync(cancellationToken).ConfigureAwait(false);
            Changed?.Invoke(this, Snapshot);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removes a remembered or cloud-linked device. Devices that are only discovered or only hinted
    /// cannot be removed and yield false.
    /// </summary>
    public async Task<bool> RemoveAsync(string stableId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stableId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ManagedPrinterDevice? current;
            lock (_sync)
                current = _snapshot.Devices.FirstOrDefault(device =>
                    string.Equals(device.StableId, stableId, StringComparison.OrdinalIgnoreCase));
            if (current is null || (current.CloudDeviceId is null && !current.IsRemembered))
                return false;
            // Cloud removal must succeed before anything local changes, so a failed call leaves
            // the device in place.
            if (current.CloudDeviceId is not null &&
                !await _cloud.RemoveDeviceAsync(current.CloudDeviceId, cancellationToken).ConfigureAwait(false))
                return false;

            // Without this, the next refresh merge would recreate the device from its remembered
            // record.
            _persisted.Remove(stableId);
            lock (_sync)
            {
                var devices = _snapshot.Devices.Where(device =>
                    !string.Equals(device.StableId, stableId, StringComparison.OrdinalIgnoreCase)).ToArray();
                // Inside the `with` block `_snapshot` is still the old snapshot. A removed
                // selection moves to the first remaining device, and a removed last connection
                // clears both its id and protocol.
                _snapshot = _snapshot with
                {
                    Devices = devices,
                    SelectedStableId = string.Equals(_snapshot.SelectedStableId, stableId, StringComparison.OrdinalIgnoreCase)
                        ? devices.FirstOrDefault()?.StableId
                        : _snapshot.SelectedStableId,
                    LastConnectedStableId = string.Equals(_snapshot.LastConnectedStableId, stableId, StringComparison.OrdinalIgnoreCase)
                        ? null
                        : _snapshot.LastConnectedStableId,
                    LastConnectedProtocol = string.Equals(_snapshot.LastConnectedStableId, stableId, StringComparison.OrdinalIgnoreCase)
                        ? null
                        : _snapshot.LastConnectedProtocol,
                };
            }
            await SaveAsync(cancellationToken).ConfigureAwait(false);
            Changed?.Invoke(this, Snapshot);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns the live cloud list. Listed transport, parse and timeout errors fall back to the
    /// snapshot's cloud-linked devices marked offline. Cancellation and any other exception
    /// propagate to the refresh.
    /// </summary>
    private async Task<IReadOnlyList<CloudPrinterDevice>> ReadCloudSafelyAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _cloud.GetDevicesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or System.Net.Sockets.SocketException or
                JsonException or InvalidDataException or TimeoutException)
        {
            // A local scan remains the truth for local USB/LAN reachability.
            // A cloud outage is retained as a clearly marked offline remote
            // fact and must never rewrite local transport evidence.
            lock (_sync)
            {
                return _snapshot.Devices
                    .Where(device => device.CloudDeviceId is not null)
                    .Select(device => new CloudPrinterDevice(
                        device.CloudDeviceId!, device.SerialNumber, device.DisplayName,
                        device.MachineType, false, device.LastSeenAtUtc))
                    .ToArray();
            }
        }
    }

    /// <summary>
    /// Rebuilds devices in layers keyed by stable id: remembered records first, then cloud data,
    /// then LAN results, then USB ports, with later layers overriding reachability fields. Unknown
    /// LAN and USB devices become candidates instead of devices unless the options allow
    /// auto-remembering. Devices sort online first, then by name, then by id. Candidates are
    /// de-duplicated by id, keeping the first (LAN before USB), and sorted by name.
    /// </summary>
    private (IReadOnlyList<ManagedPrinterDevice> Devices, IReadOnlyList<PrinterDeviceCandidate> Candidates) Merge(
        IReadOnlyList<DiscoveredPrinter> local,
        IReadOnlyList<CloudPrinterDevice> cloud,
        IReadOnlyList<SerialPortCandidate> usb,
        PrinterDeviceCatalogRefreshOptions options,
        DateTimeOffset now)
    {
        var byStableId = new Dictionary<string, ManagedPrinterDevice>(StringComparer.OrdinalIgnoreCase);
        var candidates = new List<PrinterDeviceCandidate>();
        foreach (var saved in _persisted.Values)
            byStableId[saved.StableId] = CreateRememberedDevice(saved, null);

        foreach (var item in cloud)
        {
            // Cloud ids come from the serial, or the cloud device id when the serial is blank.
            // Example: serial " ab12 " gives "AB12".
            var stableId = StableId(item.SerialNumber, item.CloudDeviceId);
            byStableId.TryGetValue(stableId, out var existing);
            var preference = _persisted.TryGetValue(stableId, out var saved)
                ? saved.ConnectionPreference
                : PrinterConnectionPreference.Automatic;
            // A display name already present wins over the cloud name, and a blank cloud name
            // falls back to the serial. Local reachability and remembered state carry over from
            // the remembered layer.
            byStableId[stableId] = new ManagedPrinterDevice(
                stableId,
                item.SerialNumber,
                existing?.DisplayName ?? (string.IsNullOrWhiteSpace(item.DisplayName) ? item.SerialNumber : item.DisplayName),
                string.IsNullOrWhiteSpace(item.MachineType) ? existing?.MachineType ?? string.Empty : item.MachineType,
                existing?.LocalIpAddress,
                item.CloudDeviceId,
                existing?.IsLocalReachable ?? false,
                item.IsOnline,
                item.LastActivityAtUtc ?? now,
                preference,
                existing?.LocalDiscovery,
                existing?.IsRemembered ?? false,
                existing?.LocalConnectionKind,
                existing?.LocalEndpoint,
                existing?.UsbPort);
        }

        foreach (var printer in local)
        {
            // Both arguments are the discovery id, so a LAN printer's stable id is always its
            // trimmed, upper-cased device id.
            var stableId = StableId(printer.Record.DeviceId, printer.Record.DeviceId);
            byStableId.TryGetValue(stableId, out var existing);
            // A new printer becomes a candidate unless new devices are auto-remembered, or it is
            // the last successfully connected device, which stays a device so it does not vanish.
            if (existing is null && !options.RememberNewLocalDevices &&
                !string.Equals(stableId, Snapshot.LastConnectedStableId, StringComparison.OrdinalIgnoreCase))
            {
                candidates.Add(CreateLanCandidate(stableId, printer));
                continue;
            }
            // An existing device's preference wins. If there is none, the remembered preference
            // applies, and otherwise Automatic.
            var preference = existing?.ConnectionPreference ??
                (_persisted.TryGetValue(stableId, out var saved) ? saved.ConnectionPreference : PrinterConnectionPreference.Automatic);
            // LAN data always marks the device locally reachable at the discovered address and
            // clears any USB port from earlier layers.
            byStableId[stableId] = new ManagedPrinterDevice(
                stableId,
                printer.Record.DeviceId,
                existing?.DisplayName ?? printer.Record.Name,
                string.IsNullOrWhiteSpace(printer.Record.MachineType) ? existing?.MachineType ?? string.Empty : printer.Record.MachineType,
                printer.RemoteAddress,
                existing?.CloudDeviceId,
                true,
                existing?.IsRemoteOnline ?? false,
                printer.SeenAtUtc,
                preference,
                printer,
                existing?.IsRemembered ?? options.RememberNewLocalDevices,
                PrinterLocalConnectionKind.Lan,
                printer.RemoteAddress,
                null);
            // Auto-remembered devices are only added to `_persisted` when absent, so existing
            // saved names and preferences are not overwritten.
            if (options.RememberNewLocalDevices && !_persisted.ContainsKey(stableId))
                _persisted[stableId] = PersistedDevice.FromCandidate(CreateLanCandidate(stableId, printer));
        }

        // Ports without a serial cannot produce a stable id and are skipped.
        foreach (var port in usb.Where(candidate => !string.IsNullOrWhiteSpace(candidate.SerialNumber)))
        {
            var stableId = StableId(port.SerialNumber!, port.PortName);
            byStableId.TryGetValue(stableId, out var existing);
            if (existing is null)
            {
                candidates.Add(new PrinterDeviceCandidate(
                    stableId,
                    port.SerialNumber!,
                    port.DisplayName,
                    port.MachineType ?? string.Empty,
                    PrinterLocalConnectionKind.Usb,
                    port.PortName,
                    now,
                    null,
                    port));
                continue;
            }

            // A matched USB port overrides a LAN result for the same id, so USB becomes the local
            // connection and the last-seen time is now.
            byStableId[stableId] = existing with
            {
                IsLocalReachable = true,
                LocalConnectionKind = PrinterLocalConnectionKind.Usb,
                LocalEndpoint = port.PortName,
                UsbPort = port,
                LastSeenAtUtc = now,
            };
        }

        var devices = byStableId.Values
            .OrderByDescending(device => device.IsOnline)
            .ThenBy(device => device.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(device => device.StableId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return (devices, candidates
            .GroupBy(candidate => candidate.StableId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(candidate => candidate.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray());
    }

    /// <summary>
    /// The machine type comes from `ResolvedMachineType`, not the raw record field that `Merge`
    /// uses for devices.
    /// </summary>
    private static PrinterDeviceCandidate CreateLanCandidate(string stableId, DiscoveredPrinter candidate) =>
        new(stableId, candidate.Record.DeviceId, candidate.Record.Name, candidate.ResolvedMachineType,
            PrinterLocalConnectionKind.Lan, candidate.RemoteAddress, candidate.SeenAtUtc, candidate, null);

    /// <summary>
    /// Turns a saved record into a device that is always remembered and never remote-online. With a
    /// candidate, the device is locally reachable with the candidate's endpoint, time and discovery
    /// data; without one, it uses the saved values and is unreachable.
    /// </summary>
    private static ManagedPrinterDevice CreateRememberedDevice(PersistedDevice saved, PrinterDeviceCandidate? candidate) =>
        new(
            saved.StableId,
            saved.SerialNumber,
            saved.DisplayName,
            saved.MachineType,
            candidate?.ConnectionKind == PrinterLocalConnectionKind.Lan ? candidate.Endpoint : saved.LocalIpAddress,
            saved.CloudDeviceId,
            candidate is not null,
            false,
            candidate?.LastSeenAtUtc ?? saved.LastSeenAtUtc,
            saved.ConnectionPreference,
            candidate?.LocalDiscovery,
            true,
            candidate?.ConnectionKind ?? saved.LocalConnectionKind,
            candidate?.Endpoint ?? saved.LocalEndpoint,
            candidate?.UsbPort);

    /// <summary>
    /// Writes remembered devices, selection and last connection to the store, unless only
    /// timestamps changed since the last write. After a successful write, `_persisted` is replaced
    /// with exactly what was written.
    /// </summary>
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The message is kept as Chinese text shown to the user.
        if (_hasUnsupportedStoreVersion)
            throw new IOException(
                "打印机目录由更新版本创建，请使用更新版本管理设备；原文件已保留。");
        PrinterDeviceCatalogSnapshot snapshot;
        // Read once so the whole record comes from one consistent snapshot.
        snapshot = Snapshot;
        var persisted = new PersistedCatalog(
            SchemaVersion,
            snapshot.SelectedStableId,
            snapshot.UpdatedAtUtc,
            snapshot.Devices
                .Where(device => device.IsRemembered)
                .Select(device => new PersistedDevice(
                    device.StableId,
                    device.SerialNumber,
                    device.DisplayName,
                    device.MachineType,
                    device.LocalIpAddress,
                    device.LastSeenAtUtc,
                    device.ConnectionPreference,
                    device.LocalConnectionKind,
                    device.LocalEndpoint,
                    device.CloudDeviceId,
                    _persisted.GetValueOrDefault(device.StableId)?.UsbEnumerationHint))
                .ToArray(),
            snapshot.LastConnectedStableId,
            snapshot.LastConnectedProtocol);
        // Ignore timestamp churn from unchanged topology. Any other persisted
        // field still forces a new durable snapshot.
        var fingerprint = CreatePersistenceFingerprint(persisted);
        // The fingerprint is stored only after a successful write, so a failed or cancelled write
        // is retried on the next save.
        if (string.Equals(fingerprint, _lastPersistenceFingerprint, StringComparison.Ordinal))
            return;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(persisted, new JsonSerializerOptions { WriteIndented = true });
        // The size limit is checked before anything touches the file.
        if (bytes.Length > MaximumStoreBytes)
            throw new InvalidDataException("打印机目录缓存超过 1 MB。限制。");
        await DeviceDurableStoreFile.WriteBytesAsync(_storePath, bytes, cancellationToken).ConfigureAwait(false);
        _persisted = persisted.Devices.ToDictionary(device => device.StableId, StringComparer.OrdinalIgnoreCase);
        _lastPersistenceFingerprint = fingerprint;
    }

    /// <summary>
    /// Clears the catalog time and each device's last-seen time, and sorts devices by id.
    /// Re-sorting or timestamp-only changes then give the same string, while renames, preference,
    /// selection or hint changes do not.
    /// </summary>
    private static string CreatePersistenceFingerprint(PersistedCatalog persisted) => JsonSerializer.Serialize(
        persisted with
        {
            UpdatedAtUtc = default,
            Devices = persisted.Devices
                .Select(device => device with { LastSeenAtUtc = default })
                .OrderBy(device => device.StableId, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
        });

    private void TryQuarantine() => DeviceDurableStoreFile.TryQuarantine(_storePath);

    /// <summary>
    /// Uses the serial number when present, otherwise the fallback, trimmed and upper-cased.
    /// Example: `StableId("", " com3 ")` returns "COM3".
    /// </summary>
    private static string StableId(string serialNumber, string fallback)
        => string.IsNullOrWhiteSpace(serialNumber) ? fallback.Trim().ToUpperInvariant() : serialNumber.Trim().ToUpperInvariant();

    /// <summary>
    /// Shape of the JSON store file. The last-connected fields default to null when a saved file
    /// lacks them.
    /// </summary>
    private sealed record PersistedCatalog(
        int SchemaVersion,
        string? SelectedStableId,
        DateTimeOffset UpdatedAtUtc,
        IReadOnlyList<PersistedDevice> Devices,
        string? LastConnectedStableId = null,
        BelrarenProtocolKind? LastConnectedProtocol = null);

    /// <summary>
    /// One remembered device in the store. `UsbEnumerationHint` is the port as enumerated before
    /// verification, used to recognize the device again.
    /// </summary>
    private sealed record PersistedDevice(
        string StableId,
        string SerialNumber,
        string DisplayName,
        string MachineType,
        string? LocalIpAddress,
        DateTimeOffset LastSeenAtUtc,
        PrinterConnectionPreference ConnectionPreference,
        PrinterLocalConnectionKind? LocalConnectionKind = null,
        string? LocalEndpoint = null,
        string? CloudDeviceId = null,
        SerialPortCandidate? UsbEnumerationHint = null)
    {
        /// <summary>
        /// Starts with Automatic preference and no USB hint. The IP address field is filled only
        /// for LAN candidates, while the endpoint is kept for both kinds.
        /// </summary>
        public static PersistedDevice FromCandidate(PrinterDeviceCandidate candidate) => new(
            candidate.StableId,
            candidate.SerialNumber,
            candidate.DisplayName,
            candidate.MachineType,
            candidate.ConnectionKind == PrinterLocalConnectionKind.Lan ? candidate.Endpoint : null,
            candidate.LastSeenAtUtc,
            PrinterConnectionPreference.Automatic,
            candidate.ConnectionKind,
            candidate.Endpoint);
    }
}
