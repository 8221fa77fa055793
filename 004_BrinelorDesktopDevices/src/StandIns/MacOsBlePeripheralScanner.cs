// Plain stand-in: a BLE scan on macOS needs CoreBluetooth, which no part binds and which this
// host does not have. The scan reports the platform as unsupported with no peripherals, the same
// answer DesktopBlePeripheralScanner gives on other platforms.
namespace Brinelor.Desktop.Devices;

public sealed class MacOsBlePeripheralScanner : IBlePeripheralScanner
{
    public Task<BleScanResult> ScanAsync(TimeSpan scanWindow, CancellationToken cancellationToken = default)
        => Task.FromResult(new BleScanResult(false, false, [], "此构建未接入 macOS CoreBluetooth BLE 扫描。"));
}
