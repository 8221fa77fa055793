using System.Text.Json;

namespace Brinelor.Desktop.Devices;

public sealed partial class PrinterDeviceCatalog
{
    /// <summary>
    /// Restores the remembered devices from the store. A missing file gives an empty catalog; a
    /// file too large or not readable as a catalog is quarantined; a file from a newer schema is
    /// kept untouched and blocks every later write.
    /// </summary>
    private void Load()
    {
        if (!File.Exists(_storePath)) return;
        PersistedCatalog? persisted;
        try
        {
            if (new FileInfo(_storePath).Length > MaximumStoreBytes)
            {
                TryQuarantine();
                return;
            }
            persisted = JsonSerializer.Deserialize<PersistedCatalog>(File.ReadAllBytes(_storePath));
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            TryQuarantine();
            return;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return;
        }
        if (persisted?.Devices is null)
        {
            TryQuarantine();
            return;
        }
        if (persisted.SchemaVersion > SchemaVersion)
        {
            _hasUnsupportedStoreVersion = true;
            return;
        }
        _persisted = persisted.Devices.ToDictionary(device => device.StableId, StringComparer.OrdinalIgnoreCase);
        _lastPersistenceFingerprint = CreatePersistenceFingerprint(persisted);
        _snapshot = new PrinterDeviceCatalogSnapshot(
            persisted.Devices.Select(device => CreateRememberedDevice(device, null)).ToArray(),
            persisted.SelectedStableId,
            persisted.UpdatedAtUtc,
            LastConnectedStableId: persisted.LastConnectedStableId,
            LastConnectedProtocol: persisted.LastConnectedProtocol);
    }
}
