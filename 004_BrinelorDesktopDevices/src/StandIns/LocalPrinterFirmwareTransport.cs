// Plain stand-in: the local firmware protocol (inventory, update submission, status polling) is
// in no part of the program, and a printer is a device that is not rebuilt. The inventory read
// gets no answer (null), which PrinterFirmwareUpdateCoordinator.CheckAsync already turns into an
// Error context with "inventory_unavailable", so no release is offered and nothing is submitted.
// The members reached only after a submission report that the protocol is not supported here.
using PriraFen.Core.Printers.Firmware;

namespace Brinelor.Desktop.Devices;

public sealed class LocalPrinterFirmwareTransport : ILocalPrinterFirmwareTransport
{
    private const string Unsupported = "此构建不含打印机本地固件协议。";

    public LocalPrinterFirmwareTransport(HttpClient httpClient)
    {
    }

    public Task<FirmwareInventory> ReadInventoryAsync(PrintDispatchTarget target, CancellationToken cancellationToken = default)
        => Task.FromResult<FirmwareInventory>(null!);

    public Task<FirmwareCommandResult> SubmitAsync(
        PrintDispatchTarget target,
        FirmwareUpdateRequest request,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    public Task<FirmwareUpdateSnapshot> ReadStatusAsync(
        PrintDispatchTarget target,
        FirmwareUpdateRequest request,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);

    public Task<FirmwareStatusBaseline> ReadStatusBaselineAsync(
        PrintDispatchTarget target,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Unsupported);
}
