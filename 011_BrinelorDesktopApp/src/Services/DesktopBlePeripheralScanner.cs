/*
 * Scans for BLE advertisements on macOS through MacOsBlePeripheralScanner and reports no support
 * on other platforms, while every Wi-Fi provisioning member declines on this type.
 */
using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.Services;

public sealed class DesktopBlePeripheralScanner : IBlePeripheralScanner, ITina2cProvisioningService
{
    public async Task<BleScanResult> ScanAsync(TimeSpan scanWindow, CancellationToken cancellationToken = default)
    {
        // The window must be in (0, 30 s]. Zero or 31 s throws, and exactly 30 s is accepted.
        if (scanWindow <= TimeSpan.Zero || scanWindow > TimeSpan.FromSeconds(30))
        {
            throw new ArgumentOutOfRangeException(nameof(scanWindow), "BLE 扫描窗口必须在 0 到 30 秒之间。");
        }

        if (OperatingSystem.IsMacOS())
        {
            return await new MacOsBlePeripheralScanner().ScanAsync(scanWindow, cancellationToken).ConfigureAwait(false);
        }

        // Other platforms get a result value instead of an exception, so callers can show its
        // message.
        return new BleScanResult(false, false, [], "当前桌面平台尚未接入 BLE 广播扫描实现。");
    }

    public async Task<IReadOnlyList<Tina2cWifiNetwork>> ScanWifiAsync(
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        // Because the method is async, the exception is delivered through the returned task rather
        // than at the call.
        await Task.CompletedTask;
        throw new PlatformNotSupportedException("BLUFI Wi-Fi 扫描当前仅在 Windows 平台开放。");
    }

    public async Task<Tina2cWifiStatus> ReadWifiStatusAsync(
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;
        throw new PlatformNotSupportedException("BLUFI Wi-Fi 状态读取当前仅在 Windows 平台开放。");
    }

    public async Task<Tina2cProvisioningResult> ProvisionAsync(
        Tina2cProvisioningRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        await Task.CompletedTask;
        // Provisioning reports failure with an empty third value instead of throwing.
        return new Tina2cProvisioningResult(
            false,
            "TINA2C GATT 配网当前仅在 Windows 平台开放",
            string.Empty);
    }
}
