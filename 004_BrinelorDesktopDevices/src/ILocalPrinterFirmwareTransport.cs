/*
 * Firmware operations against a printer reached as a local dispatch target: read its inventory,
 * submit an update request, read that request's status, or read a status baseline. None of these
 * results is nullable, unlike the remote gateway.
 */
using PriraFen.Core.Printers.Firmware;

namespace Brinelor.Desktop.Devices;

public interface ILocalPrinterFirmwareTransport
{
    Task<FirmwareInventory> ReadInventoryAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default);
    Task<FirmwareCommandResult> SubmitAsync(
        PrintDispatchTarget target,
        FirmwareUpdateRequest request,
        CancellationToken cancellationToken = default);
    Task<FirmwareUpdateSnapshot> ReadStatusAsync(
        PrintDispatchTarget target,
        FirmwareUpdateRequest request,
        CancellationToken cancellationToken = default);
    Task<FirmwareStatusBaseline> ReadStatusBaselineAsync(
        PrintDispatchTarget target,
        CancellationToken cancellationToken = default);
}
