/*
 * Holds records for serial ports offered for connection and for discovered printers, which pair a
 * discovery record with its remote address and sighting time.
 */
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Core.Printers.Settings;

namespace Brinelor.Desktop.Devices;

public sealed record SerialPortCandidate(
    string PortName,
    string DisplayName,
    string? SerialNumber = null,
    string? MachineType = null)
{
    /// <summary>
    /// Text formatting of a candidate yields only DisplayName instead of the record's generated
    /// member listing.
    /// </summary>
    public override string ToString() => DisplayName;
}

public sealed record DiscoveredPrinter(
    BelrarenDiscoveryRecord Record,
    string RemoteAddress,
    DateTimeOffset SeenAtUtc)
{
    /// <summary>
    /// Not cached: the record is resolved through the registry again on every access.
    /// </summary>
    public string ResolvedMachineType => BelrarenPrinterRegistry.Resolve(Record).CanonicalMachineType;
}
