using System.Diagnostics;
using Avalonia.Threading;
using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    private static readonly TimeSpan AutomaticDeviceDiscoveryInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Repeats the automatic device scan on the UI thread until the discovery lifetime is
    /// cancelled; a scan still running is not doubled (StartAutomaticWifiScan skips it).
    /// </summary>
    private async Task RunAutomaticDeviceDiscoveryLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && !_isDisposing)
            {
                await Dispatcher.UIThread.InvokeAsync(StartAutomaticWifiScan);
                await Task.Delay(AutomaticDeviceDiscoveryInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Local discovery was switched off: the device catalog is refreshed from the account's cloud
    /// devices only, so devices found on the LAN are no longer offered. Not awaited by the caller.
    /// </summary>
    private async Task RefreshCatalogWithoutLocalDiscoveryAsync()
    {
        try
        {
            var snapshot = await _printerManager.RefreshDeviceCatalogAsync(
                TimeSpan.FromMilliseconds(1),
                new PrinterDeviceCatalogRefreshOptions(
                    IncludeLocalNetwork: false,
                    IncludeCloudDevices: IsAccountMode,
                    RememberNewLocalDevices: false),
                _automaticDeviceDiscoveryCancellation.Token);
            if (!_isDisposing)
            {
                ApplyManagedPrinterCatalog(snapshot);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or System.Net.Http.HttpRequestException)
        {
            Trace.TraceError("Device catalog refresh without local discovery failed: {0}", exception);
            SetDeviceDiscoveryStatus("Device.DiscoveryRetrying");
        }
    }
}
