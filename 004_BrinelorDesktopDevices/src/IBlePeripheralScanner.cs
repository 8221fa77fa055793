/*
 * Runs one Bluetooth LE scan for the given window and returns the result.
 */
namespace Brinelor.Desktop.Devices;

public interface IBlePeripheralScanner
{
    Task<BleScanResult> ScanAsync(TimeSpan scanWindow, CancellationToken cancellationToken = default);
}
