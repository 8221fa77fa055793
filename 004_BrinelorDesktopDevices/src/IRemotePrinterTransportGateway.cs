using PriraFen.Core.Printers.Filament;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// Reaches an account-bound printer through the cloud by its cloud device id. There is no local
/// file transfer on this path; the bool results tell whether the printer accepted the request.
/// </summary>
public interface IRemotePrinterTransportGateway
{
    Task<PrinterRuntimeSnapshot> GetRuntimeSnapshotAsync(string cloudDeviceId, CancellationToken cancellationToken = default);
    Task<PrinterFilePage> ListFilesAsync(string cloudDeviceId, int pageIndex, CancellationToken cancellationToken = default);
    Task<bool> DeleteFileAsync(string cloudDeviceId, string remotePath, CancellationToken cancellationToken = default);
    Task<bool> StartFileAsync(string cloudDeviceId, string remotePath, CancellationToken cancellationToken = default);
    Task<PrinterControlReceipt> ExecuteControlAsync(string cloudDeviceId, PrinterControlRequest request, CancellationToken cancellationToken = default);
    Task<bool> SendGCodeAsync(string cloudDeviceId, string gcode, CancellationToken cancellationToken = default);
    Task<bool> ExecuteFilamentOperationAsync(string cloudDeviceId, FilamentOperationKind operation, int targetTemperatureCelsius, CancellationToken cancellationToken = default);
    Task<bool> StopFilamentOperationAsync(string cloudDeviceId, CancellationToken cancellationToken = default);
}
