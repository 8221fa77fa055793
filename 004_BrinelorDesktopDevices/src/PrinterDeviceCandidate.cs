/*
 * Holds one printer found locally, keeping the discovery record or serial port it came from.
 */
namespace Brinelor.Desktop.Devices;

public sealed record PrinterDeviceCandidate(
    string StableId,
    string SerialNumber,
    string DisplayName,
    string MachineType,
    PrinterLocalConnectionKind ConnectionKind,
    string Endpoint,
    DateTimeOffset LastSeenAtUtc,
    DiscoveredPrinter? LocalDiscovery = null,
    SerialPortCandidate? UsbPort = null)
{
    /// <summary>
    /// Only USB gets its own prefix; every other connection kind takes the network label.
    /// </summary>
    public string ConnectionSummary => ConnectionKind == PrinterLocalConnectionKind.Usb
        ? "USB · " + Endpoint
        : "局域网 · " + Endpoint;
}
