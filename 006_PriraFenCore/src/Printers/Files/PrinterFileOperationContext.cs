/*
 * Bundles the session epoch, device id and IP, model, connection mode and location for one file
 * operation.
 */
namespace PriraFen.Core.Printers.Files;

public sealed record PrinterFileOperationContext(
    int SessionEpoch,
    string DeviceId,
    string DeviceIp,
    PrinterFileDeleteModel Model,
    PrinterFileConnectionMode Mode,
    string Location);
