/*
 * Static helpers that share no state. One maps discovery counts to a localization key plus format
 * arguments. The other narrows BLE scan results to possible provisioning targets.
 */
using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.ViewModels;

internal static class DeviceDiscoveryPresentation
{
    /// <summary>
    /// The tab picks the branch. "usb" checks recognized printers before raw serial ports and never
    /// falls through to LAN. "provisioning" looks only at compatible BLE printers. Every other tab
    /// reports LAN. For example, "usb" with 0 recognized printers and 2 serial ports gives
    /// UsbUnidentified with no arguments. Only the Found keys carry their count as an argument.
    /// </summary>
    internal static (string Key, object?[] Args) CreateAddDeviceStatus(
        string selectedTab,
        int lanCandidateCount,
        int recognizedUsbPrinterCount,
        int rawSerialPortCount,
        int compatibleBlePrinterCount) =>
        (selectedTab, lanCandidateCount > 0, recognizedUsbPrinterCount > 0, rawSerialPortCount > 0, compatibleBlePrinterCount > 0) switch
        {
            ("usb", _, true, _, _) => ("AddDevice.UsbFound", [recognizedUsbPrinterCount]),
            ("usb", _, false, true, _) => ("AddDevice.UsbUnidentified", Array.Empty<object?>()),
            ("usb", _, false, false, _) => ("AddDevice.UsbNone", Array.Empty<object?>()),
            ("provisioning", _, _, _, true) => ("AddDevice.WifiFound", [compatibleBlePrinterCount]),
            ("provisioning", _, _, _, false) => ("AddDevice.WifiNone", Array.Empty<object?>()),
            (_, true, _, _, _) => ("AddDevice.LanFound", [lanCandidateCount]),
            _ => ("AddDevice.LanNone", Array.Empty<object?>())
        };

    /// <summary>
    /// Keeps only candidates flagged IsPotentialBrinelor, returned as a new array; a null sequence
    /// throws.
    /// </summary>
    internal static IReadOnlyList<BlePeripheralCandidate> FilterProvisioningCandidates(
        IEnumerable<BlePeripheralCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        return candidates.Where(candidate => candidate.IsPotentialBrinelor).ToArray();
    }
}
