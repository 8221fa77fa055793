/*
 * Wi-Fi setup for a device: scan visible networks, read the current Wi-Fi status (null when
 * absent), or run a provisioning request.
 */
namespace Brinelor.Desktop.Devices;

public interface ITina2cProvisioningService
{
    Task<IReadOnlyList<Tina2cWifiNetwork>> ScanWifiAsync(string deviceId, CancellationToken cancellationToken = default);
    Task<Tina2cWifiStatus?> ReadWifiStatusAsync(string deviceId, CancellationToken cancellationToken = default);
    Task<Tina2cProvisioningResult> ProvisionAsync(Tina2cProvisioningRequest request, CancellationToken cancellationToken = default);
}
