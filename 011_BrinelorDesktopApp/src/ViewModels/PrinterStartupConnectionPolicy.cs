using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Which remembered printer the app connects to by itself at start-up.</summary>
internal static class PrinterStartupConnectionPolicy
{
    /// <summary>
    /// The printer last connected, when it is still the selected one, is locally reachable and is
    /// not the device already connected (matched by serial number or discovery id); else null.
    /// </summary>
    public static ManagedPrinterDevice? Select(
        PrinterDeviceCatalogSnapshot snapshot,
        string? startupStableId,
        string? selectedStableId,
        string? connectedDeviceId)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (string.IsNullOrWhiteSpace(startupStableId)
            || !string.Equals(startupStableId, selectedStableId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var device = snapshot.Devices.FirstOrDefault(item =>
            string.Equals(item.StableId, startupStableId, StringComparison.OrdinalIgnoreCase));
        if (device is null || !device.IsLocalReachable)
        {
            return null;
        }

        var alreadyConnected = connectedDeviceId is not null
            && (string.Equals(device.SerialNumber, connectedDeviceId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(device.LocalDiscovery?.Record.DeviceId, connectedDeviceId, StringComparison.OrdinalIgnoreCase));
        return alreadyConnected ? null : device;
    }
}
