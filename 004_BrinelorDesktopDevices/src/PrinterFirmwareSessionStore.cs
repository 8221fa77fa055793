/*
 * Keeps pending firmware update requests, at most one per device and channel, in memory and
 * mirrors them to a JSON file. Every public call takes a single-slot semaphore and loads the file
 * lazily on first use. Save and Get also drop expired entries, and any change rewrites the whole
 * file. The file holds a schema version plus each request as a string encoded by
 * FirmwareSessionCodec. Files that fail to read or parse are quarantined instead of raising
 * errors.
 */
using System.Text.Json;
using PriraFen.Core.Printers.Firmware;

namespace Brinelor.Desktop.Devices;

/// <summary>打印机固件升级会话的设备本地持久缓存。</summary>
public sealed class PrinterFirmwareSessionStore
{
    private const int SchemaVersion = 1;
    private const int MaximumSessions = 32;
    private const long MaximumStoreBytes = 128L * 1024L;
    private static readonly TimeSpan SessionLifetime = FirmwareMonitorPolicy.ConfirmationWindow;
    private readonly string _storePath;
    /// <summary>
    /// Serializes every public call; EnsureLoadedAsync, SaveCoreAsync and RemoveExpired assume it
    /// is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, FirmwareUpdateRequest> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Set after the first load attempt even when it fails, so a missing or bad file is never
    /// re-read.
    /// </summary>
    private bool _loaded;

    public PrinterFirmwareSessionStore(string? storePath = null)
    {
        _storePath = Path.GetFullPath(storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brinelor Desktop Global",
            "firmware-sessions.json"));
    }

    public async Task SaveAsync(FirmwareUpdateRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The wait happens before try, so a cancelled wait never releases a slot it did not take.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            RemoveExpired(DateTimeOffset.UtcNow);
            // A newer request for the same device and channel replaces the old one.
            _sessions[Key(request.DeviceId, request.Channel)] = request;
            if (_sessions.Count > MaximumSessions)
            {
                // Evicts the oldest entries by submission time; with 33 entries, one is removed,
                // leaving 32.
                foreach (var key in _sessions.OrderBy(pair => pair.Value.SubmittedAtUtc).Take(_sessions.Count - MaximumSessions).Select(pair => pair.Key).ToArray())
                    _sessions.Remove(key);
            }
            await SaveCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<FirmwareUpdateRequest?> GetAsync(string deviceId, FirmwareChannel channel, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            // The file is rewritten only when pruning removed something.
            var changed = RemoveExpired(DateTimeOffset.UtcNow);
            _sessions.TryGetValue(Key(deviceId, channel), out var request);
            if (changed) await SaveCoreAsync(cancellationToken).ConfigureAwait(false);
            return request;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Checks Motor before Wifi, so a device with both returns Motor; each lookup takes the gate
    /// separately.
    /// </summary>
    public async Task<FirmwareUpdateRequest?> GetAnyAsync(string deviceId, CancellationToken cancellationToken = default)
        => await GetAsync(deviceId, FirmwareChannel.Motor, cancellationToken).ConfigureAwait(false)
            ?? await GetAsync(deviceId, FirmwareChannel.Wifi, cancellationToken).ConfigureAwait(false);

    public async Task RemoveAsync(FirmwareUpdateRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            // Matches by device and channel only, so any stored request for that pair is removed.
            if (_sessions.Remove(Key(request.DeviceId, request.Channel))) await SaveCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (_loaded) return;
        // Empty or over-128 KB files are skipped without quarantine, leaving the store empty.
        if (File.Exists(_storePath) && new FileInfo(_storePath).Length is > 0 and <= MaximumStoreBytes)
        {
            try
            {
                var data = await File.ReadAllBytesAsync(_storePath, cancellationToken).ConfigureAwait(false);
                var raw = JsonSerializer.Deserialize<PersistedStore>(data);
                // A different schema version is ignored, not quarantined, and is overwritten on
                // the next save.
                if (raw?.SchemaVersion == SchemaVersion)
                {
                    // Reads at most 33 non-blank entries; a later entry with the same key replaces
                    // an earlier one, and null decodes are skipped.
                    foreach (var encoded in (raw.Sessions ?? []).Where(value => !string.IsNullOrWhiteSpace(value)).Take(MaximumSessions + 1))
                    {
                        var request = FirmwareSessionCodec.Deserialize(encoded);
                        if (request is not null) _sessions[Key(request.DeviceId, request.Channel)] = request;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or FormatException or NotSupportedException)
            {
                // Entries decoded before the failure stay in memory.
                TryQuarantine();
            }
        }
        _loaded = true;
    }

    private async Task SaveCoreAsync(CancellationToken cancellationToken)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new PersistedStore(
            SchemaVersion,
            _sessions.Values.OrderBy(request => request.SubmittedAtUtc).Select(FirmwareSessionCodec.Serialize).ToArray()),
            new JsonSerializerOptions { WriteIndented = true });
        // The size check runs before writing, so an oversized result leaves the existing file
        // untouched.
        if (json.Length > MaximumStoreBytes) throw new InvalidDataException("固件会话缓存超过 128 KB 限制。");
        await DeviceDurableStoreFile.WriteBytesAsync(_storePath, json, cancellationToken).ConfigureAwait(false);
    }

    private bool RemoveExpired(DateTimeOffset now)
    {
        // A default submission time counts as expired; otherwise only an age strictly greater than
        // the window expires.
        var expired = _sessions.Where(pair => pair.Value.SubmittedAtUtc == default || now - pair.Value.SubmittedAtUtc > SessionLifetime).Select(pair => pair.Key).ToArray();
        foreach (var key in expired) _sessions.Remove(key);
        return expired.Length > 0;
    }

    private void TryQuarantine()
    {
        DeviceDurableStoreFile.TryQuarantine(_storePath);
    }

    private static string Key(string deviceId, FirmwareChannel channel)
        => $"{deviceId}\n{channel}";

    private sealed record PersistedStore(int SchemaVersion, IReadOnlyList<string> Sessions);
}
