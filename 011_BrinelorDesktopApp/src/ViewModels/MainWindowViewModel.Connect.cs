using System.Diagnostics;
using System.Net.Http;
using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Connects to a managed device: a USB device through its port (the USB identity probe), a LAN
    /// device by probing its discovery record. A confirmed LAN probe locks the target, selects and
    /// remembers the device; a failed or unanswered one leaves no target. Cancellation propagates to the caller.
    /// </summary>
    private async Task ConnectPrinterAsync(ManagedPrinterDevice device, CancellationToken cancellationToken)
    {
        if (device.LocalConnectionKind == PrinterLocalConnectionKind.Usb && device.UsbPort is { } port)
        {
            await ConnectUsbPrinterAsync(port, cancellationToken, device.SerialNumber, device.MachineType);
            return;
        }

        if (device.LocalDiscovery is not { } discovery)
        {
            SetProtocolStatus("Device.Protocol.Offline");
            return;
        }

        using var connectionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _printerConnectionCancellation = connectionCancellation;
        _connectingPrinterStableId = device.StableId;
        cancellationToken = connectionCancellation.Token;
        IsPrinterConnecting = true;
        LockedPrintTarget = null;
        IsPrinterConnectionConfirmed = false;
        SetProtocolStatus("Device.Protocol.Probing");
        try
        {
            var probe = await _printerManager.ProbeAsync(discovery.Record, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Nothing at the address answered a protocol the app speaks: no target is locked.
            if (!probe.Selection.IsLocked)
            {
                SetProtocolStatus("Device.Protocol.Offline");
                return;
            }
            LockedPrintTarget = new PrintDispatchTarget(
                device.DisplayName,
                probe.ResolvedMachineType,
                probe.Selection,
                true,
                probe.Manifest,
                LegacyProtocolVerified: probe.LegacyProtocolVerified);
            IsPrinterConnectionConfirmed = true;
            ApplyConnectedPrinterSelection(device);
            await RememberSuccessfulPrinterConnectionAsync(device, probe.Selection.Protocol, cancellationToken);
            SetProtocolStatus("Device.Protocol.SelectedLan");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException
            or InvalidOperationException or TimeoutException or UnauthorizedAccessException)
        {
            LockedPrintTarget = null;
            Trace.TraceWarning("Printer connection failed: {0}", exception);
            SetProtocolStatus("Device.Protocol.Offline");
        }
        finally
        {
            // Only the attempt that still owns the shared token source clears it.
            if (ReferenceEquals(_printerConnectionCancellation, connectionCancellation))
            {
                _printerConnectionCancellation = null;
                _connectingPrinterStableId = null;
            }

            IsPrinterConnecting = false;
        }
    }

    /// <summary>Saves the connection preference of a managed printer; a failed save is reported, not thrown.</summary>
    private async Task PersistManagedPrinterConnectionPreferenceAsync(string stableId, PrinterConnectionPreference preference)
    {
        try
        {
            await _printerManager.SetConnectionPreferenceAsync(stableId, preference).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Trace.TraceError("Printer connection preference persistence failed: {0}", exception);
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => SetLocalizedStatus("Device.SelectionSaveFailed", true));
        }
    }
}
