/*
 * Lists cloud-registered printers, or renames or removes one by cloud device id, each change
 * returning a success flag.
 */
namespace Brinelor.Desktop.Devices;

public interface IPrinterCloudDeviceGateway
{
    Task<IReadOnlyList<CloudPrinterDevice>> GetDevicesAsync(CancellationToken cancellationToken = default);
    Task<bool> RenameDeviceAsync(string cloudDeviceId, string displayName, CancellationToken cancellationToken = default);
    Task<bool> RemoveDeviceAsync(string cloudDeviceId, CancellationToken cancellationToken = default);
}
