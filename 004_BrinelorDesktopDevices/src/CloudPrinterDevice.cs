/*
 * Models a printer as a cloud service reports it, paired with a gateway that reaches no cloud at
 * all: it lists no devices and answers every rename or removal with false.
 */
namespace Brinelor.Desktop.Devices;

public sealed record CloudPrinterDevice(
    string CloudDeviceId,
    string SerialNumber,
    string DisplayName,
    string MachineType,
    bool IsOnline,
    DateTimeOffset? LastActivityAtUtc = null);

public sealed class NullPrinterCloudDeviceGateway : IPrinterCloudDeviceGateway
{
    public Task<IReadOnlyList<CloudPrinterDevice>> GetDevicesAsync(CancellationToken cancellationToken = default)
    {
        // Hands back an already-finished task holding an empty array, so awaiting callers get zero
        // devices at once.
        return Task.FromResult<IReadOnlyList<CloudPrinterDevice>>(Array.Empty<CloudPrinterDevice>());
    }

    public Task<bool> RenameDeviceAsync(string cloudDeviceId, string displayName, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }

    public Task<bool> RemoveDeviceAsync(string cloudDeviceId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }
}
