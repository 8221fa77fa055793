/*
 * Immutable record of one discovered device's address, name, type, identifier and protocol
 * version.
 */
namespace PriraFen.Core.Printers.Legacy.Belraren;

public sealed record BelrarenDiscoveryRecord(
    string IpAddress,
    string Name,
    string MachineType,
    string DeviceId,
    string ProtocolVersion);
