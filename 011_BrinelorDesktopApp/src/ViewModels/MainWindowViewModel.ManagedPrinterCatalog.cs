/*
 * Turns a printer catalog snapshot into the view model's bindable printer lists, selection,
 * connection preference and status texts, then decides whether to start an automatic connection.
 * ApplyManagedPrinterCatalog is the hub. It rebuilds the collections, raises change notifications,
 * passes the discovered printers on and schedules ConnectStartupPrinterAsync, which is throttled
 * to one attempt per printer every 20 seconds. The commands for adding a candidate or a manual
 * address, probing, switching the WPCP local access mode and reading runtime status each raise a
 * busy flag. They report outcomes through resource keys and clear the flag in finally. Printers
 * added by typed address get a synthetic discovery record, both when added and whenever the
 * catalog returns them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clipper2Lib;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using PriraFen.Core.Printers;
using PriraFen.Core.Printers.Legacy.Belraren;
using SkiaSharp;
using TorviNia.Geometry;
using TorviNia.Importing;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using System.Diagnostics;
using System.Text.Json;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;


namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Rebuilds every printer list and the selection from the snapshot, then refreshes discovery,
    /// sidebar and presentation state. The order matters: the collections are refilled before the
    /// selection is set, and notifications and automatic connection run only after the guard flags
    /// drop.
    /// </summary>
    private void ApplyManagedPrinterCatalog(PrinterDeviceCatalogSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // While the debug presentation shows a current printer, catalog updates are ignored
        // entirely so they cannot replace what is on screen.
        if (IsDebugPresentationActive && _debugCurrentManagedPrinter is not null)
            return;
        // A printer added by its address ("manual:<ip>") is found by no scan, so the catalog keeps no
        // discovery for it: its typed address is given back as one, so it stays connectable.
        snapshot = snapshot with
        {
            Devices = snapshot.Devices.Select(device => device.LocalDiscovery is null && device.LocalIpAddress is { } address
                    && device.StableId.StartsWith("manual:", StringComparison.Ordinal)
                ? device with { LocalDiscovery = CreateManualDiscovery(address), IsLocalReachable = true }
                : device).ToArray()
        };
        // Until the user overrides the startup choice or a print target is locked, the startup
        // printer id wins over the current selection. For example, with startup id A and selected
        // B, A is preferred. After a probe sets the override, B is kept.
        var preferredStableId = _startupPrinterSelectionOverridden || LockedPrintTarget is not null
            ? SelectedManagedPrinter?.StableId ?? snapshot.SelectedStableId
            : _startupPrinterStableId ?? SelectedManagedPrinter?.StableId ?? snapshot.SelectedStableId;
        // Falls back to the first device when the preferred id is absent, and to null when the
        // snapshot has no devices. Ids are compared case-insensitively.
        var selected = snapshot.Devices.FirstOrDefault(device => string.Equals(device.StableId, preferredStableId, StringComparison.OrdinalIgnoreCase)) ?? snapshot.Devices.FirstOrDefault();
        // The flag stays raised for the whole rebuild and is lowered in finally even if a
        // collection or property handler throws.
        _refreshingManagedPrinters = true;
        try
        {
            ManagedPrinters.Clear();
            foreach (var printer in snapshot.Devices)
                ManagedPrinters.Add(printer);
            // The sidebar is rebuilt before the selection changes. It excludes
            // CurrentManagedPrinter, not the selected one.
            RebuildSidebarPrinterList();
            SelectedManagedPrinter = selected;
            LocalDeviceCandidates.Clear();
            LanDeviceCandidates.Clear();
            // Every candidate goes into LocalDeviceCandidates, and only LAN-kind candidates also
            // go into LanDeviceCandidates.
            foreach (var candidate in snapshot.Candidates)
            {
                LocalDeviceCandidates.Add(candidate);
                if (candidate.ConnectionKind == PrinterLocalConnectionKind.Lan)
                    LanDeviceCandidates.Add(candidate);
            }
            // The candidate selection is reset to the first LAN candidate on each refresh, or null
            // when there is none.
            SelectedLocalDeviceCandidate = LanDeviceCandidates.FirstOrDefault();
            _updatingManagedConnectionPreference = true;
            try
            {
                // Maps Local to 1 and Remote to 2. Any other preference, including no selected
                // printer, maps to 0. The surrounding flag marks this as a programmatic assignment
                // rather than a user choice.
                ManagedConnectionPreferenceIndex = selected?.ConnectionPreference switch
                {
                    PrinterConnectionPreference.Local => 1,
                    PrinterConnectionPreference.Remote => 2,
                    _ => 0
                };
            }
            finally
            {
                _updatingManagedConnectionPreference = false;
            }
        }
        finally
        {
            _refreshingManagedPrinters = false;
        }

        OnPropertyChanged(nameof(HasLocalDeviceCandidates));
        OnPropertyChanged(nameof(HasNoManagedPrinters));
        OnPropertyChanged(nameof(CanAddSelectedLocalDevice));
        // Resetting the draft to the selected name also keeps CanRenameManagedPrinter false until
        // the user edits it, because the draft then equals DisplayName.
        ManagedPrinterNameDraft = selected?.DisplayName ?? string.Empty;
        SynchronizeManagedPrinterRemovalContext(selected);
        NotifyManagedPrinterMutationState();

        // Collects the non-null discoveries, including the synthetic ones created above for manual
        // addresses.
        var discovered = snapshot.Devices
            .Select(device => device.LocalDiscovery)
            .Where(device => device is not null)
            .Cast<DiscoveredPrinter>()
            .ToArray();
        ApplyDiscoveredPrinters(discovered, selected?.LocalDiscovery);
        ScheduleAutomaticPrinterConnection(snapshot, selected);
        RefreshDeviceDiscoveryPresentation(snapshot);
        OnPropertyChanged(nameof(ShellDeviceStatusText));
        OnPropertyChanged(nameof(CanProbeSelectedDevice));
        OnPropertyChanged(nameof(CanProbeSelectedLanDevice));
        NotifyManagedPrinterPresentation();
        RefreshDeviceScopedJobs();

    }

    private void RefreshDeviceDiscoveryPresentation(PrinterDeviceCatalogSnapshot snapshot)
    {
        // The local count counts reachable devices. The LAN count counts LAN candidates in the
        // snapshot, which matches LanDeviceCandidates right after a catalog apply. For example, 3
        // reachable devices give "Device.LocalOnlineCount" with 3, and 0 give
        // "Device.NoLocalOnline".
        var localCount = snapshot.Devices.Count(device => device.IsLocalReachable);
        var wifiCount = snapshot.Candidates.Count(candidate => candidate.ConnectionKind == PrinterLocalConnectionKind.Lan);
        if (localCount > 0)
            SetDeviceDiscoveryStatus("Device.LocalOnlineCount", localCount);
        else
            SetDeviceDiscoveryStatus("Device.NoLocalOnline");
        RefreshAddDeviceDiscoveryStatus();
        SetDeviceDiscoveryDiagnostics(
            "Device.Discovery.Diagnostics",
            snapshot.Devices.Count,
            localCount,
            LanDeviceCandidates.Count,
            wifiCount,
            SerialPorts.Count,
            ProvisioningBlePeripherals.Count,
            BlePeripherals.Count);
    }

    private void RefreshAddDeviceDiscoveryStatus()
    {
        // Uses the same LAN-kind filter that fills LanDeviceCandidates, so both counts agree after
        // a catalog apply. The tab decides which counts the message uses.
        var wpcpCount = LocalDeviceCandidates.Count(candidate => candidate.ConnectionKind == PrinterLocalConnectionKind.Lan);
        var (key, values) = DeviceDiscoveryPresentation.CreateAddDeviceStatus(SelectedAddDeviceTab, LanDeviceCandidates.Count, wpcpCount, SerialPorts.Count, ProvisioningBlePeripherals.Count);
        SetAddDeviceDiscoveryStatus(key, values);
    }

    private void RebuildSidebarPrinterList()
    {
        SidebarManagedPrinters.Clear();
        var currentStableId = CurrentManagedPrinter?.StableId;
        // In account mode with the cloud catalog chosen, only printers with a cloud id are listed.
        // Otherwise printers must be locally reachable or remembered.
        var availablePrinters = IsCloudDeviceCatalogSelected && IsAccountMode
            ? ManagedPrinters.Where(device => !string.IsNullOrWhiteSpace(device.CloudDeviceId))
            : ManagedPrinters.Where(device => device.IsLocalReachable || device.IsRemembered);
        // The current printer is left out of the sidebar, matched case-insensitively by stable id.
        foreach (var printer in availablePrinters.Where(device => !string.Equals(device.StableId, currentStableId, StringComparison.OrdinalIgnoreCase)))
            SidebarManagedPrinters.Add(printer);
    }

    private void ScheduleAutomaticPrinterConnection(PrinterDeviceCatalogSnapshot snapshot, ManagedPrinterDevice? selection)
    {
        // The locked target's device id is handed to the policy only while the connection is
        // confirmed.
        var candidate = PrinterStartupConnectionPolicy.Select(
            snapshot,
            _startupPrinterStableId,
            selection?.StableId,
            IsPrinterConnectionConfirmed ? LockedPrintTarget?.Selection.DeviceId : null);
        // Skips scheduling when disposing, when there is no candidate, or when a confirmed locked
        // target exists. It also skips when the user has overridden the startup choice, when busy
        // or already connecting, or while the previous automatic attempt is still running.
        if (_isDisposing || candidate is null || IsPrinterConnectionConfirmed && LockedPrintTarget is not null || _startupPrinterSelectionOverridden || IsBusy || IsPrinterConnecting || !_automaticPrinterConnectionTask.IsCompleted)
            return;

        var now = DateTimeOffset.UtcNow;
        // Throttles retries per printer. An attempt for A at time t sets the next allowed time to
        // t+20s, so a refresh for A at t+5s is skipped. A different printer proceeds at once.
        if (string.Equals(candidate.StableId, _lastAutomaticPrinterConnectionStableId, StringComparison.OrdinalIgnoreCase) &&
            now < _nextAutomaticPrinterConnectionAttemptUtc)
            return;

        _lastAutomaticPrinterConnectionStableId = candidate.StableId;
        _nextAutomaticPrinterConnectionAttemptUtc = now.AddSeconds(20);
        // Without a discovery cancellation source the attempt cannot be cancelled.
        var lifetime = _automaticDeviceDiscoveryCancellation?.Token ?? CancellationToken.None;
        _automaticPrinterConnectionTask = ConnectStartupPrinterAsync(candidate, lifetime);
    }

    /// <summary>
    /// Runs the scheduled automatic connection. Its busy indicator is set and cleared on the UI
    /// thread because the awaits below may resume elsewhere.
    /// </summary>
    private async Task ConnectStartupPrinterAsync(ManagedPrinterDevice candidate, CancellationToken cancellationToken)
    {
        await Dispatcher.UIThread.InvokeAsync(() => IsAutomaticPrinterConnecting = true);
        try
        {
            // Re-checks on the UI thread that the candidate is still selected, since the user may
            // pick another printer between scheduling and running. After ConfigureAwait(false) the
            // method no longer runs on the UI thread, which is why finally dispatches again.
            if (await Dispatcher.UIThread.InvokeAsync(() => string.Equals(SelectedManagedPrinter?.StableId, candidate.StableId, StringComparison.OrdinalIgnoreCase)))
                await ConnectPrinterAsync(candidate, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => IsAutomaticPrinterConnecting = false);
        }
    }

    /// <summary>
    /// Maps a print target back to a catalog printer. It returns null for a null target or when
    /// nothing matches.
    /// </summary>
    private ManagedPrinterDevice? FindManagedPrinterForTarget(PrintDispatchTarget? target)
    {
        if (target is null)
            return null;
        var deviceId = target.Selection.DeviceId;
        var endpoint = target.Selection.Endpoint;
        // The device id is matched against serial, stable id, cloud id and discovery id. The
        // endpoint is matched against local endpoint, IP, USB port name and cloud id. A blank
        // value disables its half of the test, and the first match in list order wins.
        return ManagedPrinters.FirstOrDefault(device =>
            !string.IsNullOrWhiteSpace(deviceId) &&
            (string.Equals(device.SerialNumber, deviceId, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(device.StableId, deviceId, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(device.CloudDeviceId, deviceId, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(device.LocalDiscovery?.Record.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)) ||
            !string.IsNullOrWhiteSpace(endpoint) &&
            (string.Equals(device.LocalEndpoint, endpoint, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(device.LocalIpAddress, endpoint, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(device.UsbPort?.PortName, endpoint, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(device.CloudDeviceId, endpoint, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Raises every property derived from the selected or current printer. The camera is stopped
    /// last, after the section visibility values have been re-announced.
    /// </summary>
    private void NotifyManagedPrinterPresentation()
    {
        OnPropertyChanged(nameof(DevicePageTitle));
        OnPropertyChanged(nameof(DevicePageSubtitle));
        OnPropertyChanged(nameof(HasSelectedManagedPrinter));
        OnPropertyChanged(nameof(SelectedSidebarManagedPrinter));
        OnPropertyChanged(nameof(CurrentManagedPrinter));
        OnPropertyChanged(nameof(HasCurrentManagedPrinter));
        OnPropertyChanged(nameof(IsSelectedManagedPrinterCurrent));
        OnPropertyChanged(nameof(IsSelectedManagedPrinterConnected));
        OnPropertyChanged(nameof(IsSelectedManagedPrinterConnectionInterrupted));
        OnPropertyChanged(nameof(IsCurrentDeviceWorkspaceVisible));
        OnPropertyChanged(nameof(IsUsbManagementNoticeVisible));
        OnPropertyChanged(nameof(UsbManagementNoticeText));
        OnPropertyChanged(nameof(IsManagedPrinterInformationVisible));
        OnPropertyChanged(nameof(IsReturnToCurrentDeviceVisible));
        OnPropertyChanged(nameof(IsManagedPrinterEmptyStateVisible));
        OnPropertyChanged(nameof(CurrentManagedPrinterName));
        OnPropertyChanged(nameof(CurrentManagedPrinterConnectionText));
        OnPropertyChanged(nameof(CurrentManagedPrinterSerialText));
        OnPropertyChanged(nameof(CurrentManagedPrinterStatusText));
        OnPropertyChanged(nameof(SelectedManagedPrinterStatusText));
        OnPropertyChanged(nameof(IsSelectedManagedPrinterLocallyAvailable));
        OnPropertyChanged(nameof(IsSelectedManagedPrinterRemoteOnly));
        OnPropertyChanged(nameof(IsSelectedManagedPrinterOffline));
        OnPropertyChanged(nameof(ManagedPrinterInformationModel));
        OnPropertyChanged(nameof(ManagedPrinterInformationCustomName));
        OnPropertyChanged(nameof(ManagedPrinterInformationSource));
        OnPropertyChanged(nameof(ManagedPrinterInformationConnection));
        OnPropertyChanged(nameof(ManagedPrinterInformationSerial));
        OnPropertyChanged(nameof(ManagedPrinterInformationLastSeen));
        OnPropertyChanged(nameof(ManagedPrinterConnectDescription));
        OnPropertyChanged(nameof(ManagedPrinterRemoveActionText));
        OnPropertyChanged(nameof(IsDeviceStatusSectionVisible));
        OnPropertyChanged(nameof(IsDeviceTasksSectionVisible));
        OnPropertyChanged(nameof(IsDeviceFilesSectionVisible));
        OnPropertyChanged(nameof(IsDeviceFilamentSectionVisible));
        OnPropertyChanged(nameof(IsDeviceManagementSectionVisible));
        OnPropertyChanged(nameof(IsPrinterParameterCardVisible));
        OnPropertyChanged(nameof(IsTimelapseCardVisible));
        OnPropertyChanged(nameof(IsDeviceRuntimeConnectionPending));
        StopDeviceLiveCameraWhenHidden();
    }

    /// <summary>
    /// Which reachability counts depends on the preference: Local needs IsLocalReachable, Remote
    /// needs IsRemoteOnline, and anything else needs IsOnline.
    /// </summary>
    public bool CanProbeSelectedDevice =>
        !IsPrinterConnecting && SelectedManagedPrinter is { } selected &&
        (selected.ConnectionPreference == PrinterConnectionPreference.Local ? selected.IsLocalReachable :
         selected.ConnectionPreference == PrinterConnectionPreference.Remote ? selected.IsRemoteOnline : selected.IsOnline) &&
        !IsDeviceOperationBusy && !IsDebugPresentationActive;

    public bool CanProbeSelectedLanDevice => !IsPrinterConnecting && SelectedDiscoveredPrinter is not null && !IsDeviceOperationBusy && !IsDebugPresentationActive;
    public bool IsSendLanPrinterSelectionLoading => IsLanDiscoveryBusy && DiscoveredPrinters.Count == 0;
    public bool HasSelectedManagedPrinter => SelectedManagedPrinter is not null;
    /// <summary>
    /// Only cloud-bound or remembered printers can be renamed. The trimmed draft must be 1 to 32
    /// characters and differ exactly from the current name, so "  Lab A " trims to "Lab A", which
    /// is 5 characters.
    /// </summary>
    public bool CanRenameManagedPrinter => SelectedManagedPrinter is { } selected &&
        (selected.CloudDeviceId is not null || selected.IsRemembered) &&
        !IsDeviceOperationBusy && !IsManagedPrinterMutationBusy &&
        ManagedPrinterNameDraft.Trim().Length is >= 1 and <= 32 &&
        !string.Equals(ManagedPrinterNameDraft.Trim(), selected.DisplayName, StringComparison.Ordinal);
    public bool CanRemoveManagedPrinter => SelectedManagedPrinter is { } selected &&
        (selected.CloudDeviceId is not null || selected.IsRemembered) &&
        !IsDeviceOperationBusy && !IsManagedPrinterMutationBusy;
    public bool HasSelectedManagedCloudDevice => SelectedManagedPrinter?.CloudDeviceId is not null;

    [RelayCommand]
    private async Task AddSelectedLocalDeviceAsync(CancellationToken cancellationToken)
    {
        var candidate = SelectedLocalDeviceCandidate;
        if (!CanAddSelectedLocalDevice || candidate is null)
            return;
        IsBusy = true;
        try
        {
            var added = await _printerManager.AddDeviceCandidateAsync(candidate.StableId, cancellationToken);
            ApplyManagedPrinterCatalog(_printerManager.DeviceCatalog.Snapshot);
            // A false result means the candidate was not added and is reported as expired.
            if (added)
                SetAddDeviceDiscoveryStatus("AddDevice.Added", candidate.SerialNumber, candidate.DisplayName);
            else
                SetAddDeviceDiscoveryStatus("AddDevice.CandidateExpired");
        }
        catch (OperationCanceledException)
        {
            SetAddDeviceDiscoveryStatus("AddDevice.AddCancelled");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SetAddDeviceDiscoveryStatus("AddDevice.AddFailed");
            Trace.TraceError("Adding printer failed: {0}", exception);
            SetDeviceDiscoveryDiagnostics("Device.Discovery.AddFailed");
        }
        finally
        {
            IsBusy = false;
            // Re-announced in finally because IsBusy is part of whether another add is possible.
            OnPropertyChanged(nameof(CanAddSelectedLocalDevice));
        }
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ProbeSelectedDeviceAsync(CancellationToken cancellationToken)
    {
        // In the quick-print printer step or the send dialog's connection chooser, the LAN
        // discovery selection is resolved to a managed printer. Everywhere else the managed
        // selection is used.
        var selected = IsQuickPrintPickPrinterStep || (IsSendDialogOpen && IsSendConnectionChooserVisible) ? ResolveSelectedLanDeviceForProbe() : SelectedManagedPrinter;
        if (selected is null || IsBusy || IsPrinterConnecting || IsDebugPresentationActive || _isDisposing)
            return;
        // Set before connecting, so even a failed or cancelled attempt turns off automatic startup
        // connection and makes catalog refreshes keep the user's selection.
        _startupPrinterSelectionOverridden = true;
        try
        {
            await ConnectPrinterAsync(selected, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private ManagedPrinterDevice? ResolveSelectedLanDeviceForProbe()
    {
        return DiscoveredPrinterSelectionPolicy.ResolveLocalProbeTarget(SelectedDiscoveredPrinter, ManagedPrinters);
    }

    [RelayCommand]
    private async Task SetWpcpLocalAccessModeAsync(string? mode, CancellationToken cancellationToken)
    {
        if (!CanChangeWpcpLocalAccess || SelectedDiscoveredPrinter is null)
        {
            SetWpcpLocalAccessStatus("Device.Access.ChangeDenied");
            return;
        }

        bool isPrivate;
        if (string.Equals(mode, "private", StringComparison.OrdinalIgnoreCase))
        {
            isPrivate = true;
        }
        else if (string.Equals(mode, "public", StringComparison.OrdinalIgnoreCase))
        {
            isPrivate = false;
        }
        else
        {
            return;
        }

        IsWpcpLocalAccessBusy = true;
        SetWpcpLocalAccessStatus(isPrivate ? "Device.Access.SwitchingPrivate" : "Device.Access.SwitchingPublic");
        try
        {
            var state = await _printerManager.SetLocalAccessPrivateAsync(isPrivate, cancellationToken);
            // A missing state, or a private state without an access code, is treated as
            // unconfirmed and nothing is applied. The busy flag is still cleared in finally.
            if (state is null || state.IsPrivate && string.IsNullOrWhiteSpace(state.AccessCode))
            {
                SetWpcpLocalAccessStatus("Device.Access.NotConfirmed");
                return;
            }

            ApplyWpcpAccessState(state);
            SetWpcpLocalAccessStatus(state.IsPrivate ? "Device.Access.PrivateApplied" : "Device.Access.PublicApplied");
        }
        catch (OperationCanceledException)
        {
            SetWpcpLocalAccessStatus("Device.Access.ChangeCancelled");
        }
        catch (Exception exception)
        {
            Trace.TraceError("WPCP 访问模式修改失败：{0}", exception);
            SetWpcpLocalAccessStatus("Device.Access.ChangeFailed");
        }
        finally
        {
            IsWpcpLocalAccessBusy = false;
        }
    }

    /// <summary>
    /// Applies only when the locked target uses WpcpV2. Otherwise neither the target nor
    /// IsWpcpPrivateMode changes.
    /// </summary>
    private void ApplyWpcpAccessState(PrinterLocalAccessState state)
    {
        if (LockedPrintTarget is not { Selection.Protocol: BelrarenProtocolKind.WpcpV2 })
            return;

        // Replaces the locked target with a copy holding the new mode string in its manifest, when
        // it has one, and the access code returned by the device.
        LockedPrintTarget = LockedPrintTarget with
        {
            Manifest = LockedPrintTarget.Manifest is not null
                ? LockedPrintTarget.Manifest with { LocalAccessMode = state.IsPrivate ? "private" : "public" }
                : null,
            AccessCode = state.AccessCode
        };
        IsWpcpPrivateMode = state.IsPrivate;
    }

    /// <summary>A manually typed address is used as the record's IP, its name and its id.</summary>
    private static DiscoveredPrinter CreateManualDiscovery(string address) => new(
        new BelrarenDiscoveryRecord(address, address, string.Empty, address, "手动地址"),
        address,
        DateTimeOffset.UtcNow);

    [RelayCommand]
    private async Task AddManualPrinterAsync(CancellationToken cancellationToken)
    {
        if (!CanAddManualPrinter)
        {
            SetProtocolStatus("Device.Protocol.InvalidIpv4");
            return;
        }

        var address = ManualPrinterIpAddress.Trim();
        var discovered = CreateManualDiscovery(address);
        // An existing discovery entry with the same IP is reused, so repeating the command adds no
        // duplicate.
        var existing = DiscoveredPrinters.FirstOrDefault(item => string.Equals(item.Record.IpAddress, address, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            DiscoveredPrinters.Add(discovered);
            existing = discovered;
        }

        // A catalog printer already at that IP is reused rather than creating a second entry.
        var device = ManagedPrinters.FirstOrDefault(item => string.Equals(item.LocalIpAddress, address, StringComparison.OrdinalIgnoreCase));
        if (device is null)
        {
            device = new ManagedPrinterDevice(
                $"manual:{address}",
                address,
                existing.Record.Name,
                string.Empty,
                address,
                null,
                IsLocalReachable: true,
                IsRemoteOnline: false,
                DateTimeOffset.UtcNow,
                PrinterConnectionPreference.Local,
                existing);
            ManagedPrinters.Add(device);
        }
        // The selection is set before probing because the probe reads SelectedManagedPrinter,
        // except in the quick-print or send-chooser flows.
        SelectedManagedPrinter = device;
        SetProtocolStatus("Device.Protocol.ManualProbe");
        await ProbeSelectedDeviceAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task RefreshDeviceStatusAsync(CancellationToken cancellationToken)
    {
        if (IsDeviceOperationBusy)
            return;

        // The target is captured before awaiting, so the snapshot is applied to the target that
        // was locked when the read started.
        var target = LockedPrintTarget;
        if (target is null)
        {
            SetDeviceRuntimeStatus(DesktopDisplayMessage.Resource("Device.Runtime.LockTargetFirst"));
            return;
        }

        IsBusy = true;
        SetDeviceRuntimeStatus(DesktopDisplayMessage.Resource("Device.Runtime.Reading", target.Selection.Protocol));
        try
        {
            var snapshot = await _printerManager.ReadStatusAsync(cancellationToken);
            ApplyDeviceRuntimeSnapshot(target, snapshot);
        }
        catch (OperationCanceledException)
        {
            SetDeviceRuntimeStatus(DesktopDisplayMessage.Resource("Device.Runtime.ReadCancelled"));
        }
        catch (Exception exception)
        {
            IsDeviceRuntimeAvailable = false;
            IsPrinterConnectionConfirmed = false;
            Trace.TraceError("设备状态读取失败：{0}", exception);
            SetDeviceRuntimeStatus(DesktopDisplayMessage.Resource("Device.Runtime.ReadFailed"));
        }
        finally
        {
            IsBusy = false;
        }
    }
}
