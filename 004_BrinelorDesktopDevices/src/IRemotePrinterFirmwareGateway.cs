/*
 * Firmware operations routed by cloud device id: read inventory or a status baseline, submit a
 * request, and read its status. Inventory, submission and status may return null, unlike the local
 * transport. Inventory reads also take a fallback device name.
 */
using PriraFen.Core.Printers.Firmware;

namespace Brinelor.Desktop.Devices;

public interface IRemotePrinterFirmwareGateway
{
    Task<FirmwareInventory?> ReadInventoryAsync(
        string cloudDeviceId,
        string fallbackDeviceName,
        CancellationToken cancellationToken = default);
    Task<FirmwareStatusBaseline> ReadStatusBaselineAsync(
        string cloudDeviceId,
        CancellationToken cancellationToken = default);
    Task<FirmwareCommandResult?> SubmitAsync(
        string cloudDeviceId,
        FirmwareUpdateRequest request,
        CancellationToken cancellationToken = default);
    Task<FirmwareUpdateSnapshot?> ReadStatusAsync(
        string cloudDeviceId,
        FirmwareUpdateRequest request,
        CancellationToken cancellationToken = default);
}
