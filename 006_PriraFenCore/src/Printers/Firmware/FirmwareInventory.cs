// ReSharper disable once CheckNamespace
namespace PriraFen.Core.Printers.Firmware;

/// <summary>Represents authenticated firmware inventory reported by a printer.</summary>
/// <param name="ReportedFamily">Vendor or printer supplied firmware family value.</param>
/// <param name="Device">Device model reported by the printer.</param>
/// <param name="MotorHardware">Motor firmware hardware identifier.</param>
/// <param name="MotorVersion">Motor firmware version.</param>
/// <param name="WifiHardware">Wi-Fi firmware hardware identifier.</param>
/// <param name="WifiVersion">Wi-Fi firmware version.</param>
/// <param name="UpdateProtocol">Vendor update protocol identifier.</param>
/// <param name="LastActivityUtc">Latest printer activity timestamp in UTC.</param>
public sealed record FirmwareInventory(
    string? ReportedFamily,
    string? Device,
    string? MotorHardware,
    string? MotorVersion,
    string? WifiHardware,
    string? WifiVersion,
    int UpdateProtocol,
    DateTimeOffset? LastActivityUtc)
{
}
