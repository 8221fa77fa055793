/*
 * Handles three jobs on the main window view model: dragging the prime tower, applying Orca
 * filament profile configurations, and finding devices. A tower drag captures the old overrides
 * when it starts, writes the clamped position into the wipe_tower_x/y overrides as it moves, and
 * on completion either marks the slice artifact stale or reports no change. Cancelling restores
 * the captured overrides. Filament configurations either switch back to the built-in baseline or
 * insert a user material option; they set SelectedMaterial while _refreshingProfileSelection is
 * raised. Device scans share _automaticWifiScanTask and IsLanDiscoveryBusy. An observer applies
 * background catalog results on the UI thread, and ApplyDiscoveredPrinters merges printer lists in
 * place.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Text.Json;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Geometry;
using PriraFen.Core.Modeling;
using TorviNia.HostContracts;
using TorviNia.Importing;
using TorviNia.Geometry;
using Clipper2Lib;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Compiler handed to every LocalSlicingService built by CreateSlicingService.
    /// </summary>
    private readonly OrcaProfileCompiler _orcaCompiler;
    /// <summary>
    /// Printer-domain Orca overrides, keyed case-insensitively; used with the filament overrides to
    /// work out which bed types are available.
    /// </summary>
    private readonly Dictionary<string, string> _orcaPrinterOverrides =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filament-domain Orca overrides; ReplaceOverrides replaces their contents whenever a filament
    /// configuration is applied or reset.
    /// </summary>
    private readonly Dictionary<string, string> _orcaFilamentOverrides =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Drives one prime tower drag through its gesture phases. x and y use the same units as the
    /// preview's X, Y, Width and Depth and the build volume's Width and Depth.
    /// </summary>
    public void UpdatePrimeTowerPosition(
        WorkspaceGizmoGesturePhase phase,
        double x,
        double y)
    {
        // Cancel puts back the overrides captured at Started. The null-conditional covers a cancel
        // that arrives without a captured transaction.
        if (phase == WorkspaceGizmoGesturePhase.Cancelled)
        {
            _primeTowerMoveTransaction?.Restore(_settingOverrides);
            _primeTowerMoveTransaction = null;
            NotifyPrimeTowerPreviewChanged();
            SetLocalizedStatus("Slice.PrimeTower.MoveCancelled");
            return;
        }

        var preview = PrimeTowerPreview;
        // With no tower preview there is nothing to drag, so any half-finished transaction is
        // rolled back rather than left holding written coordinates.
        if (preview is null)
        {
            if (_primeTowerMoveTransaction is not null)
            {
                _primeTowerMoveTransaction.Restore(_settingOverrides);
                _primeTowerMoveTransaction = null;
                NotifyPrimeTowerPreviewChanged();
            }

            return;
        }

        // Started only records the prior state; no override is written until a later phase.
        if (phase == WorkspaceGizmoGesturePhase.Started)
        {
            _primeTowerMoveTransaction = PrimeTowerMoveTransaction.Capture(
                _settingOverrides,
                preview.X,
                preview.Y);
            return;
        }

        // Covers a Moved or Completed phase that arrives without a Started phase, using the
        // current preview position as the baseline.
        _primeTowerMoveTransaction ??= PrimeTowerMoveTransaction.Capture(
            _settingOverrides,
            preview.X,
            preview.Y);

        var build = WorkspaceSnapshot?.BuildVolume ?? BuildVolume.Default;
        // Keeps the whole tower footprint on the plate. For example, a width of 256 with a tower
        // 40 wide turns x = 250 into 216. Math.Max stops the upper bound falling below 0 when the
        // tower is wider than the plate, because Math.Clamp throws if max is less than min.
        var clampedX = Math.Clamp(x, 0, Math.Max(0, build.Width - preview.Width));
        var clampedY = Math.Clamp(y, 0, Math.Max(0, build.Depth - preview.Depth));
        // The invariant culture and the "0.###" format give, for example, 12.34567 → "12.346" and
        // 20 → "20", with a dot as the decimal separator whatever the UI culture.
        _settingOverrides["wipe_tower_x"] = clampedX.ToString(
            "0.###",
            System.Globalization.CultureInfo.InvariantCulture);
        _settingOverrides["wipe_tower_y"] = clampedY.ToString(
            "0.###",
            System.Globalization.CultureInfo.InvariantCulture);

        // Intermediate moves already updated the overrides above, so refreshing the preview is
        // enough to show the new position.
        if (phase != WorkspaceGizmoGesturePhase.Completed)
        {
            NotifyPrimeTowerPreviewChanged();
            return;
        }

        var transaction = _primeTowerMoveTransaction;
        // Complete's result, kept as changed, decides together with the true flag whether the
        // artifact policy invalidates the sliced output.
        var changed = transaction.Complete(
            _settingOverrides,
            clampedX,
            clampedY);
        _primeTowerMoveTransaction = null;
        NotifyPrimeTowerPreviewChanged();
        // When the policy does not invalidate, the move is treated as having changed nothing: the
        // status says so, and the filter, summary, preset and persistence steps below are skipped.
        if (!SlicingGestureArtifactPolicy.TryInvalidateArtifact(
                true,
                changed,
                "Artifact.Stale.PrimeTowerMoved",
                reason => MarkArtifactStale(
                    DesktopDisplayMessage.Resource(reason),
                    true)))
        {
            SetLocalizedStatus("Slice.PrimeTower.Unchanged");
            return;
        }

        // A real move refreshes the visible setting list, the override summary and the preset
        // state before persistence is queued, so the saved parameters include the new coordinates.
        ApplySettingFilter();
        UpdateOverrideSummary();
        NotifyParameterPresetState();
        SetLocalizedStatus("Slice.PrimeTower.Moved", false, clampedX, clampedY);
        QueueCurrentParameterPersistence();
    }

    /// <summary>
    /// Both the preview object and its text are raised so that bound views redraw the gizmo and its
    /// label together.
    /// </summary>
    private void NotifyPrimeTowerPreviewChanged()
    {
        OnPropertyChanged(nameof(PrimeTowerPreview));
        OnPropertyChanged(nameof(PrimeTowerPreviewText));
    }

    /// <summary>
    /// Filament with no configuration means switching back to the built-in baseline; filament with
    /// a configuration adds or replaces a user material option. Any other domain, or a filament
    /// configuration whose baseline is not in Materials, falls through to
    /// ApplyOrcaProfileOverrides.
    /// </summary>
    public void ApplyOrcaProfileConfiguration(
        OrcaSettingDomain domain,
        IReadOnlyDictionary<string, string> overrides,
        OrcaUserProfileConfiguration? configuration)
    {
        ArgumentNullException.ThrowIfNull(overrides);

        if (domain == OrcaSettingDomain.Filament && configuration is null)
        {
            // The baseline is the current material's effective profile id. If no built-in material
            // with that id remains, this throws InvalidOperationException rather than leaving the
            // selection half-changed.
            var baseProfileId = SelectedMaterial?.EffectiveProfileId;
            var builtIn = Materials.FirstOrDefault(item =>
                !item.IsUserConfiguration &&
                string.Equals(item.Id, baseProfileId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("当前耗材的内置基线已不存在，无法切回内置配置。");
            // Bed types are computed before the selection changes, from the built-in option, the
            // incoming filament overrides and the printer overrides, and are committed only after
            // the overrides are replaced.
            var availableBedTypes = CreateAvailableOrcaBedTypes(builtIn, overrides, _orcaPrinterOverrides);
            // The flag is true only while SelectedMaterial is assigned; the finally clears it even
            // if the setter or its handlers throw.
            _refreshingProfileSelection = true;
            try
            {
                SelectedMaterial = builtIn;
            }
            finally
            {
                _refreshingProfileSelection = false;
            }

            ReplaceOverrides(_orcaFilamentOverrides, overrides);
            CommitOrcaBedTypes(availableBedTypes);
            QueueSlicerSelectionPersistence();
            MarkArtifactStale(
                DesktopDisplayMessage.Resource("Artifact.Stale.OrcaFilamentReset"),
                true);
            SetLocalizedStatus("Slice.Orca.FilamentBuiltInRestored");
            QueueCurrentParameterPersistence();
            return;
        }

        if (domain == OrcaSettingDomain.Filament && configuration is not null)
        {
            // The with-expression copies the record and gives it its own ordinal, case-sensitive
            // copy of the overrides, unlike the case-insensitive override fields.
            var runtimeConfiguration = configuration with
            {
                Overrides = new Dictionary<string, string>(
                    overrides,
                    StringComparer.Ordinal)
            };
            var baseline = Materials.FirstOrDefault(item =>
                !item.IsUserConfiguration &&
                string.Equals(item.Id, runtimeConfiguration.BaseProfile, StringComparison.OrdinalIgnoreCase));
            if (baseline is not null)
            {
                var option = CreateUserMaterialOption(runtimeConfiguration, baseline);
                var available = CreateAvailableOrcaBedTypes(option, overrides, _orcaPrinterOverrides);
                // Any stored configuration with the same Id is dropped and the runtime copy is
                // appended at the end.
                _userProfileConfigurations = _userProfileConfigurations
                    .Where(item => item.Id != runtimeConfiguration.Id)
                    .Append(runtimeConfiguration)
                    .ToArray();
                // With no match, FirstOrDefault returns a default tuple whose Position is 0. That
                // is why the Any check below, not the index, decides between replacing and adding.
                var index = Materials
                    .Select((item, position) => (Item: item, Position: position))
                    .FirstOrDefault(pair => pair.Item.UserConfigurationId == runtimeConfiguration.Id)
                    .Position;
                if (Materials.Any(item => item.UserConfigurationId == runtimeConfiguration.Id))
                    Materials[index] = option;
                else
                    Materials.Add(option);
                _refreshingProfileSelection = true;
                try
                {
                    SelectedMaterial = option;
                }
                finally
                {
                    _refreshingProfileSelection = false;
                }

                ReplaceOverrides(_orcaFilamentOverrides, overrides);
                CommitOrcaBedTypes(available);
                QueueSlicerSelectionPersistence();
                MarkArtifactStale(
                    DesktopDisplayMessage.Resource("Artifact.Stale.OrcaFilamentChanged"),
                    true);
                SetLocalizedStatus("Slice.Orca.Overrides.FilamentApplied", false, overrides.Count);
                QueueCurrentParameterPersistence();
                return;
            }
        }

        ApplyOrcaProfileOverrides(domain, overrides);
    }

    /// <summary>
    /// The stored configurations are always replaced. Material options are rebuilt only when the
    /// selected printer uses the Orca engine.
    /// </summary>
    public void RefreshOrcaUserProfileConfigurations(
        IReadOnlyList<OrcaUserProfileConfiguration> configurations)
    {
        ArgumentNullException.ThrowIfNull(configurations);

        _userProfileConfigurations = configurations.ToArray();
        if (SelectedPrinter?.Engine != SlicerEngineKind.Orca)
        {
            return;
        }

        var selectedConfigurationId = SelectedMaterial?.UserConfigurationId;
        var selectedBaseProfileId = SelectedMaterial?.EffectiveProfileId;
        // Walking backwards means RemoveAt never shifts an item that has not yet been visited.
        for (var index = Materials.Count - 1; index >= 0; index--)
        {
            if (Materials[index].IsUserConfiguration)
            {
                Materials.RemoveAt(index);
            }
        }

        // Only filament configurations compatible with the selected printer are added, compared
        // case-insensitively and ordered by name in the current culture; ones whose baseline is
        // missing are skipped without a status.
        foreach (var configuration in _userProfileConfigurations
            .Where(item =>
                item.Domain == OrcaSettingDomain.Filament &&
                string.Equals(item.CompatiblePrinter, SelectedPrinter.Printer, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var baseline = Materials.FirstOrDefault(item =>
                !item.IsUserConfiguration &&
                string.Equals(item.Id, configuration.BaseProfile, StringComparison.OrdinalIgnoreCase));
            if (baseline is not null)
            {
                Materials.Add(CreateUserMaterialOption(configuration, baseline));
            }
        }

        // A previous built-in selection was never removed, so there is nothing to reselect.
        if (selectedConfigurationId is null)
        {
            return;
        }

        // Prefers the same user configuration again and falls back to its built-in base profile;
        // if neither exists, an error status is shown and the selection is not reassigned.
        var selected = Materials.FirstOrDefault(
            item => item.UserConfigurationId == selectedConfigurationId)
            ?? Materials.FirstOrDefault(item =>
                !item.IsUserConfiguration &&
                string.Equals(item.Id, selectedBaseProfileId, StringComparison.OrdinalIgnoreCase));
        if (selected is null)
        {
            SetLocalizedStatus("Slice.Status.UserFilamentBaselineMissing", true);
            return;
        }

        _refreshingProfileSelection = true;
        try
        {
            SelectedMaterial = selected;
        }
        finally
        {
            _refreshingProfileSelection = false;
        }
    }

    /// <summary>
    /// Every service built here shares this view model's compiler, process host, G-code inspector
    /// and artifact manifest service.
    /// </summary>
    private LocalSlicingService CreateSlicingService(LocalSlicerInstallation installation) =>
        new(
            installation,
            _orcaCompiler,
            _processHost,
            _gcodeInspector,
            artifactManifestService: _artifactManifestService);
    /// <summary>
    /// A null or whitespace value is replaced by the fallback before SafeFileStem makes it safe to
    /// use as a file name.
    /// </summary>
    private static string SanitizeFileName(string value, string fallback) =>
        DesktopMultiItemOutput.SafeFileStem(
            string.IsNullOrWhiteSpace(value) ? fallback : value);

    /// <summary>
    /// Manual scan: serial ports, the device catalog and BLE run together, and IsBusy stays set
    /// until everything finishes or fails.
    /// </summary>
    [RelayCommand]
    private async Task ScanDevicesAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        SetDeviceDiscoveryStatus("Device.RefreshingLocal");
        SetAddDeviceDiscoveryStatus("AddDevice.Searching");
        try
        {
            RefreshSerialPorts();
            // A running automatic scan is reused instead of starting a second one. In that case
            // its own timeout, options and token apply, not this command's 7 seconds or
            // cancellationToken.
            var catalogTask = _automaticWifiScanTask is { IsCompleted: false } scan
                ? scan
                : _printerManager.RefreshDeviceCatalogAsync(
                    TimeSpan.FromSeconds(7),
                    new PrinterDeviceCatalogRefreshOptions(
                        IncludeLocalNetwork: true,
                        IncludeCloudDevices: IsAccountMode,
                        RememberNewLocalDevices: false),
                    cancellationToken);
            var bleTask = _blePeripheralScanner.ScanAsync(
                TimeSpan.FromSeconds(5),
                cancellationToken);
            // If either task fails, await WhenAll rethrows and the handlers below run. Once it
            // succeeds, the two awaits that follow only read results that are already complete.
            await Task.WhenAll(catalogTask, bleTask);

            var catalog = await catalogTask;
            var ble = await bleTask;
            ApplyManagedPrinterCatalog(catalog);

            // BlePeripherals lists every candidate; ProvisioningBlePeripherals holds only the
            // subset the presentation filter accepts for Wi-Fi provisioning.
            BlePeripherals.Clear();
            foreach (var peripheral in ble.Candidates)
                BlePeripherals.Add(peripheral);

            ProvisioningBlePeripherals.Clear();
            foreach (var peripheral in DeviceDiscoveryPresentation
                .FilterProvisioningCandidates(ble.Candidates))
                ProvisioningBlePeripherals.Add(peripheral);
            // Keeps the current peripheral if it is still offered; otherwise selects the first
            // candidate, or null when the list is empty.
            if (SelectedBlePeripheral is null ||
                !ProvisioningBlePeripherals.Contains(SelectedBlePeripheral))
                SelectedBlePeripheral = ProvisioningBlePeripherals.FirstOrDefault();

            SetBleScanStatus(
                ProvisioningBlePeripherals.Count > 0
                    ? "AddDevice.WifiFound"
                    : "AddDevice.WifiNone",
                ProvisioningBlePeripherals.Count);

            RefreshDeviceDiscoveryPresentation(catalog);
        }
        catch (OperationCanceledException)
        {
            // Cancellation updates only the status texts, with no diagnostics, and leaves the
            // lists as they were.
            SetDeviceDiscoveryStatus("Device.RefreshCancelled");
            SetAddDeviceDiscoveryStatus("AddDevice.SearchCancelled");
        }
        catch (Exception exception)
        {
            // Any other failure is logged through Trace with the full exception and recorded as a
            // diagnostics entry.
            SetDeviceDiscoveryStatus("Device.RefreshFailed");
            SetAddDeviceDiscoveryStatus("AddDevice.SearchFailed");
            Trace.TraceError("Device scan failed: {0}", exception);
            SetDeviceDiscoveryDiagnostics("Device.Discovery.ScanFailed");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void StartAutomaticWifiScan()
    {
        // Runs at most one background scan at a time, and none during disposal.
        if (_isDisposing || _automaticWifiScanTask is { IsCompleted: false })
        {
            return;
        }

        var includeLocal = AutomaticLocalDeviceDiscoveryEnabled;
        var includeAccount = IsAccountMode;
        // With local discovery disabled and no account there is nothing to refresh, so
        // IsLanDiscoveryBusy is left untouched.
        if (!includeLocal && !includeAccount)
        {
            return;
        }

        IsLanDiscoveryBusy = true;
        if (includeLocal)
        {
            RefreshSerialPorts();
        }

        // Local discovery gets 4 seconds; when only cloud devices are requested, 1 ms is passed.
        // The token comes from the discovery loop's source, or is CancellationToken.None before
        // that source exists.
        var scan = _printerManager.RefreshDeviceCatalogAsync(
            includeLocal ? TimeSpan.FromSeconds(4) : TimeSpan.FromMilliseconds(1),
            new PrinterDeviceCatalogRefreshOptions(
                IncludeLocalNetwork: includeLocal,
                IncludeCloudDevices: includeAccount,
                RememberNewLocalDevices: false),
            _automaticDeviceDiscoveryCancellation?.Token ?? CancellationToken.None);
        _automaticWifiScanTask = scan;
        // The observer task applies the result and clears the busy state when the scan ends.
        _automaticWifiObserverTask = ObserveAutomaticWifiScanAsync(scan);
    }

    private async Task ObserveAutomaticWifiScanAsync(Task<PrinterDeviceCatalogSnapshot> scan)
    {
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
            // every later UI change goes through Dispatcher.UIThread.
            var snapshot = await scan.ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A result that arrives during disposal is dropped instead of being applied to a
                // view model that is shutting down.
                if (!_isDisposing)
                {
                    ApplyManagedPrinterCatalog(snapshot);
                }
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Cancellation is swallowed silently; any other failure shows a retrying status and is
            // logged.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                SetDeviceDiscoveryStatus("Device.DiscoveryRetrying");
                Trace.TraceError("LAN auto-discovery failed: {0}", exception);
                SetDeviceDiscoveryDiagnostics("Device.Discovery.LanAutoFailed");
            });
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Only the observer of the current scan clears it. An older scan finishing late
                // therefore cannot clear the busy flag of a newer one, the flag that both
                // ScanDevicesAsync and ScanLanPrintersAsync depend on.
                if (ReferenceEquals(_automaticWifiScanTask, scan))
                {
                    _automaticWifiScanTask = null;
                    IsLanDiscoveryBusy = false;
                }
            });
        }
    }
    /// <summary>
    /// Starts the loop only when the previous loop task has completed. The cancellation source is
    /// created once and reused, and its token also feeds StartAutomaticWifiScan.
    /// </summary>
    private void StartAutomaticDeviceDiscoveryLoop()
    {
        if (!_automaticDeviceDiscoveryTask.IsCompleted)
        {
            return;
        }

        _automaticDeviceDiscoveryCancellation ??= new CancellationTokenSource();
        _automaticDeviceDiscoveryTask =
            RunAutomaticDeviceDiscoveryLoopAsync(_automaticDeviceDiscoveryCancellation.Token);
    }

    [RelayCommand]
    private async Task ScanLanPrintersAsync(CancellationToken cancellationToken)
    {
        // Shares IsLanDiscoveryBusy with the automatic scan, so a manual LAN search is skipped
        // while either is running.
        if (IsLanDiscoveryBusy)
        {
            return;
        }

        IsLanDiscoveryBusy = true;
        SetDeviceDiscoveryStatus("Device.RefreshingLocal");
        SetAddDeviceDiscoveryStatus("AddDevice.LanSearching");
        try
        {
            var snapshot = await _printerManager.RefreshDeviceCatalogAsync(
                TimeSpan.FromSeconds(7),
                new PrinterDeviceCatalogRefreshOptions(
                    IncludeLocalNetwork: true,
                    IncludeCloudDevices: IsAccountMode,
                    RememberNewLocalDevices: false),
                cancellationToken);
            ApplyManagedPrinterCatalog(snapshot);
        }
        catch (OperationCanceledException)
        {
            SetAddDeviceDiscoveryStatus("AddDevice.LanSearchCancelled");
        }
        catch (Exception exception) when (
            exception is SocketException or IOException or InvalidOperationException)
        {
            // Only socket, I/O and invalid-operation failures are handled here; any other
            // exception propagates to the command after the finally clears the busy flag.
            SetDeviceDiscoveryStatus("Device.LanDiscoveryFailed");
            SetAddDeviceDiscoveryStatus("AddDevice.LanSearchFailed");
            Trace.TraceError("LAN search failed: {0}", exception);
            SetDeviceDiscoveryDiagnostics("Device.Discovery.LanSearchFailed");
        }
        finally
        {
            IsLanDiscoveryBusy = false;
        }
    }
    /// <summary>
    /// Merges a discovery result in three policy steps: keep devices that are briefly missing,
    /// using the miss counts; order the result against the current list; then choose a selection,
    /// favouring preferred.
    /// </summary>
    private void ApplyDiscoveredPrinters(
        IReadOnlyList<DiscoveredPrinter> devices,
        DiscoveredPrinter? preferred = null)
    {
        var retained = DiscoveredPrinterSelectionPolicy.RetainTransientlyMissing(
            DiscoveredPrinters,
            devices,
            _discoveredPrinterMissCounts);
        var stabilized = DiscoveredPrinterSelectionPolicy.Stabilize(
            DiscoveredPrinters,
            retained);
        var selected = DiscoveredPrinterSelectionPolicy.Select(
            SelectedDiscoveredPrinter,
            stabilized,
            preferred);
        // The flag covers both the collection edits and the selection change made while the list
        // is being rebuilt.
        _refreshingDiscoveredPrinters = true;
        try
        {
            // Slots are replaced only when the reference differs, then new items are appended and
            // extra tail items removed, so unchanged entries keep their identity in bound lists.
            for (var index = 0; index < stabilized.Count; index++)
            {
                var item = stabilized[index];
                if (index >= DiscoveredPrinters.Count)
                {
                    DiscoveredPrinters.Add(item);
                }
                else if (!ReferenceEquals(DiscoveredPrinters[index], item))
                {
                    DiscoveredPrinters[index] = item;
                }
            }

            while (DiscoveredPrinters.Count > stabilized.Count)
            {
                DiscoveredPrinters.RemoveAt(DiscoveredPrinters.Count - 1);
            }

            SelectedDiscoveredPrinter = selected;
        }
        finally
        {
            _refreshingDiscoveredPrinters = false;
        }

        // Runs after the flag is cleared, so the quick-print candidates and the dependent
        // properties see the final list and selection.
        RebuildQuickPrintPrinterCandidates();
        OnPropertyChanged(nameof(CanProbeSelectedLanDevice));
        OnPropertyChanged(nameof(IsSendLanPrinterSelectionLoading));
    }
}
