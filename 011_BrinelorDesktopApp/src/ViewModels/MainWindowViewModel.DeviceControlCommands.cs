using System.Collections.ObjectModel;
using System.ComponentModel;

using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using PriraFen.Core.Printers.Legacy.Belraren;
using System.Diagnostics;
using System.Net.Http;

namespace Brinelor.Desktop.App.ViewModels;

#pragma warning disable CS0419
/// <summary>
/// MainWindow 根状态模型。
/// Owns business state, command availability, service calls and presentation preparation.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{


    /// <summary>
    /// Shown only when device management is visible and the connected printer reports it can read
    /// device settings; NotifyDeviceManagementState raises its change notification.
    /// </summary>
    public bool IsDeviceAdvancedManagementCardVisible =>
        IsDeviceManagementVisible && _printerManagerCapabilities.CanReadDeviceSettings;


    /// <summary>
    /// True only for an available, confirmed, non-debug connection whose last reported state is
    /// Error; an unconfirmed printer never counts as faulted, even if its last state was Error.
    /// </summary>
    public bool IsDeviceRuntimeFaulted =>
        !IsDebugPresentationActive &&
        IsDeviceRuntimeAvailable &&
        IsPrinterConnectionConfirmed &&
        _lastDeviceRuntimeState is BelrarenPrinterState.Error;


    /// <summary>
    /// Runtime is reachable but the connection is not confirmed; this and IsDeviceRuntimeFaulted
    /// can never both be true, since one requires confirmation and the other its absence.
    /// </summary>
    public bool IsDeviceRuntimePassive =>
        !IsDebugPresentationActive &&
        IsDeviceRuntimeAvailable &&
        !IsPrinterConnectionConfirmed;


    /// <summary>
    /// Falls back to the unknown text only when there is no snapshot or all four readings are null;
    /// if even one is present, both the hotend and bed parts are formatted and each missing value
    /// renders as a dash through FormatTemperature.
    /// </summary>
    public string DeviceRuntimeTemperatureSummary =>
        _lastDeviceRuntimeSnapshot is null ||
        (_lastDeviceRuntimeSnapshot.HotendCurrent is null &&
         _lastDeviceRuntimeSnapshot.HotendTarget is null &&
         _lastDeviceRuntimeSnapshot.BedCurrent is null &&
         _lastDeviceRuntimeSnapshot.BedTarget is null)
            ? Texts["Device.Runtime.TemperatureUnknown"]
            : Texts.Format(
                "Device.Runtime.TemperatureSummary",
                FormatTemperature("Device.Temperature.Hotend", _lastDeviceRuntimeSnapshot.HotendCurrent, _lastDeviceRuntimeSnapshot.HotendTarget),
                FormatTemperature("Device.Temperature.Bed", _lastDeviceRuntimeSnapshot.BedCurrent, _lastDeviceRuntimeSnapshot.BedTarget));


    /// <summary>
    /// Resume is offered in Pausing as well as Paused, and is withheld while another runtime
    /// operation is busy.
    /// </summary>
    public bool CanResumePrinter =>
        !IsDebugPresentationActive && IsDeviceRuntimeAvailable && !IsDeviceRuntimeBusy &&
        _lastDeviceRuntimeState is BelrarenPrinterState.Paused or BelrarenPrinterState.Pausing;


    /// <summary>
    /// Upload needs the last runtime state to be Idle or Finished; before any snapshot the state is
    /// null, which IsIdleControlState rejects, so upload stays disabled.
    /// </summary>
    public bool CanUploadDeviceFile =>
        !IsDebugPresentationActive
        && !IsBusy
        && !IsDeviceFileOperationBusy
        && !IsDeviceControlLockedByFault
        && IsPrinterConnectionConfirmed
        && _printerManagerCapabilities.CanUploadFiles
        && IsIdleControlState(_lastDeviceRuntimeState);


    /// <summary>
    /// Unlike upload, starting a stored file does not check the runtime state here; it needs a
    /// current selected file whose IsSelected flag is still true.
    /// </summary>
    public bool CanStartSelectedDeviceFile =>
        !IsDebugPresentationActive
        && !IsBusy
        && !IsDeviceFileOperationBusy
        && !IsDeviceControlLockedByFault
        && IsPrinterConnectionConfirmed
        && _printerManagerCapabilities.CanStartStoredFile
        && SelectedDeviceFile?.IsSelected == true;


    /// <summary>
    /// SelectedDeviceFile is the first checked item, so this requires at least one checked file,
    /// the bulk delete permission, no fault lock and no delete dialog in progress.
    /// </summary>
    public bool CanDeleteSelectedDeviceFile =>
        !IsDeviceFileDeleteDialogBusy
        && CanDeleteSelectedDeviceFiles
        && !IsDeviceControlLockedByFault
        && SelectedDeviceFile?.IsSelected == true;


    public string DeviceFileCountText =>
        Texts.Format("Device.Files.Total", DeviceFiles.Count);


    public string DeviceFileSelectionText =>
        Texts.Format("Device.Files.SelectedCount", SelectedDeviceFileCount);


    public bool HasMoreDeviceFiles =>
        _hasMoreDeviceFiles;


    /// <summary>
    /// Adds connection, busy, debug and listing-capability checks on top of the paging flag, so the
    /// button hides both when no page remains and when a request cannot be sent.
    /// </summary>
    public bool CanLoadMoreDeviceFiles =>
        HasMoreDeviceFiles
        && !IsDebugPresentationActive
        && !IsBusy
        && !IsDeviceFileOperationBusy
        && IsPrinterConnectionConfirmed
        && _printerManagerCapabilities.CanListFiles;


    /// <summary>
    /// A printer bound to a cloud device id gets the unbind label; any other managed printer gets
    /// the delete label.
    /// </summary>
    public string RemoveManagedPrinterButtonText =>
        SelectedManagedPrinter?.CloudDeviceId is not null ? "解绑" : "删除";


    /// <summary>
    /// A target of 0 or below means the set command turns the hotend off, so the label switches to
    /// the stop text; when the temperature cannot be set, the normal label is kept regardless of
    /// the target.
    /// </summary>
    public string DeviceHotendHeatingText =>
        CanSetDeviceHotendTemperature && DeviceHotendTargetCelsius <= 0
            ? Texts["Device.Heating.HotendStop"]
            : Texts["Device.Heating.Hotend"];


    public string DeviceBedHeatingText =>
        CanSetDeviceBedTemperature && DeviceBedTargetCelsius <= 0
            ? Texts["Device.Heating.BedStop"]
            : Texts["Device.Heating.Bed"];



    /// <summary>
    /// Applies a status snapshot read for target; while debug presentation is active it returns at
    /// once so device data does not overwrite the debug view.
    /// </summary>
    private void ApplyDeviceRuntimeSnapshot(
        PrintDispatchTarget target,
        PrinterRuntimeSnapshot snapshot)
    {

        if (IsDebugPresentationActive)
        {
            return;
        }

        IsDeviceRuntimeAvailable = snapshot.IsOnline;
        // The previous state is captured before the field is overwritten so the transition test
        // below compares old against new.
        var previousState = _lastDeviceRuntimeState;
        _lastDeviceRuntimeSnapshot = snapshot;
        IsPrinterConnectionConfirmed = snapshot.IsOnline;
        _lastDeviceRuntimeState = snapshot.State;
        // The `or` patterns bind inside each `is`, so this fires on a move from any active job
        // state into Idle or Finished; for example Paused to Idle triggers the timelapse end,
        // while Idle to Idle or Printing to Error does not.
        if (previousState is BelrarenPrinterState.Printing or BelrarenPrinterState.Pausing or BelrarenPrinterState.Paused or BelrarenPrinterState.Cancelling &&
            snapshot.State is BelrarenPrinterState.Idle or BelrarenPrinterState.Finished)
        {
            OnPrintEndedForTimelapse();
        }

        ApplyDeviceDiagnostics(snapshot);
        // A null, NaN or infinite progress shows as 0, and finite values are clamped, so 104.2
        // becomes 100 and -3 becomes 0.
        DeviceRuntimeProgressPercent = snapshot.ProgressPercent is { } progress && double.IsFinite(progress)
            ? Math.Clamp(progress, 0, 100)
            : 0;
        // A numeric state not declared in the enum maps to "Unknown", so the text lookup uses
        // Printer.State.Unknown rather than a key built from a number.
        var state = Enum.IsDefined(snapshot.State) ? snapshot.State.ToString() : "Unknown";
        var connection = Texts[snapshot.IsOnline ? "Common.Online" : "Printer.State.Offline"];
        SetDeviceRuntimeStatus(DesktopDisplayMessage.Resource(
            "Device.Runtime.Summary",
            target.DisplayName,
            Texts[$"Printer.State.{state}"],
            connection,
            snapshot.Protocol));
        DeviceRuntimeFileName = snapshot.FileName;
        RefreshDeviceRuntimeMeasurements();
        // These notifications run after every field above is set, so each computed getter
        // re-evaluates against the new snapshot and not a half-updated one.
        NotifyDeviceControlState();
        NotifyDeviceFileState();
        NotifyPrinterFilamentState();
        NotifyPrinterCalibrationState();
        NotifyPrinterFirmwareState();
        RefreshPrinterParameterEditability();
        NotifyHomePrintPresentation();

    }


    /// <summary>
    /// Each request gets a fresh id from CreateControlRequestId, so two pauses sent in a row carry
    /// different ids.
    /// </summary>
    [RelayCommand]
    private Task PausePrinterAsync(CancellationToken cancellationToken) =>
        ExecuteDeviceControlAsync(new PrinterControlRequest(
            CreateControlRequestId("pause"),
            PrinterControlCommand.Pause), cancellationToken);


    [RelayCommand]
    private Task ResumePrinterAsync(CancellationToken cancellationToken) =>
        ExecuteDeviceControlAsync(new PrinterControlRequest(
            CreateControlRequestId("resume"),
            PrinterControlCommand.Resume), cancellationToken);


    /// <summary>
    /// Sends nothing to the printer; it only opens a ten-second confirmation window and starts a
    /// background timer that closes it.
    /// </summary>
    [RelayCommand]
    private Task StopPrinterAsync(CancellationToken cancellationToken)
    {
        _stopPrinterConfirmationExpiresAt = DateTimeOffset.UtcNow.AddSeconds(10);
        IsStopPrinterConfirmationPending = true;
        IsStopPrinterConfirmationOpen = true;
        SetDeviceControlStatus("Device.Control.StopWarning");
        // The timer is not awaited; it receives the expiry stamp so it can tell later whether a
        // newer stop request replaced this window.
        _ = ExpireStopPrinterConfirmationAsync(_stopPrinterConfirmationExpiresAt);
        return Task.CompletedTask;
    }


    /// <summary>
    /// Clearing the pending flag makes any later ConfirmStopPrinterAsync report the confirmation as
    /// expired instead of sending Cancel.
    /// </summary>
    [RelayCommand]
    private void CancelStopPrinterConfirmation()
    {
        IsStopPrinterConfirmationOpen = false;
        IsStopPrinterConfirmationPending = false;
        SetDeviceControlStatus("Device.Control.StopCancelled");
    }


    [RelayCommand]
    private async Task ConfirmStopPrinterAsync(CancellationToken cancellationToken)
    {
        if (IsDebugPresentationActive)
        {
            IsStopPrinterConfirmationOpen = false;
            IsStopPrinterConfirmationPending = false;
            SetDeviceControlStatus("Device.Control.DebugBlocked");
            return;
        }

        // The time check covers the gap before the timer's UI post runs; confirming eleven seconds
        // after StopPrinterAsync is rejected even if the flag is still set.
        if (!IsStopPrinterConfirmationPending || DateTimeOffset.UtcNow > _stopPrinterConfirmationExpiresAt)
        {
            IsStopPrinterConfirmationOpen = false;
            IsStopPrinterConfirmationPending = false;
            SetDeviceControlStatus("Device.Control.ConfirmationExpired");
            return;
        }

        // Flags are cleared before the await so the dialog closes at once and a second click
        // during the request finds nothing pending.
        IsStopPrinterConfirmationOpen = false;
        IsStopPrinterConfirmationPending = false;
        await ExecuteDeviceControlAsync(new PrinterControlRequest(
                CreateControlRequestId("cancel"),
                PrinterControlCommand.Cancel),
            cancellationToken);
    }


    private async Task ExpireStopPrinterConfirmationAsync(DateTimeOffset expectedExpiration)
    {
        // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
        // state change below is posted to the dispatcher.
        await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // If stop was pressed again, the field holds a newer expiry and this older timer
            // leaves the new window alone; if the user cancelled or confirmed, pending is already
            // false.
            if (IsStopPrinterConfirmationPending && _stopPrinterConfirmationExpiresAt == expectedExpiration)
            {
                IsStopPrinterConfirmationPending = false;
                IsStopPrinterConfirmationOpen = false;
                SetDeviceControlStatus("Device.Control.ConfirmationExpired");
            }
        });
    }


    [RelayCommand]
    private void SelectDeviceTemperaturePreset(string? preset)
    {
        // Presets look like "hotend:200" or "bed:60"; an unparseable string changes nothing. The
        // hotend is clamped to 0..250 and the bed to 0.._deviceBedMaximumCelsius, so "hotend:300"
        // sets 250.
        if (!TryParseDeviceTemperatureAction(preset, out var channel, out var temperature)) return;
        if (channel == "hotend") DeviceHotendTargetCelsius = Math.Clamp(temperature, 0, 250);
        else if (channel == "bed") DeviceBedTargetCelsius = Math.Clamp(temperature, 0, _deviceBedMaximumCelsius);
    }


    [RelayCommand]
    private Task SetDeviceHotendTemperatureAsync(CancellationToken cancellationToken) =>
        ExecuteDeviceControlAsync(new PrinterControlRequest(
            CreateControlRequestId("hotend"),
            PrinterControlCommand.SetHotendTemperature,
            TargetTemperatureCelsius: DeviceHotendTargetCelsius), cancellationToken);


    [RelayCommand]
    private Task SetDeviceBedTemperatureAsync(CancellationToken cancellationToken) =>
        ExecuteDeviceControlAsync(new PrinterControlRequest(
            CreateControlRequestId("bed"),
            PrinterControlCommand.SetBedTemperature,
            TargetTemperatureCelsius: DeviceBedTargetCelsius), cancellationToken);


    [RelayCommand]
    private async Task StopDeviceHeatingAsync(string? heater, CancellationToken cancellationToken)
    {
        if (heater == "hotend" && CanSetDeviceHotendTemperature)
        {
            DeviceHotendTargetCelsius = 0;
            await SetDeviceHotendTemperatureAsync(cancellationToken);
        }
        else if (heater == "bed" && CanSetDeviceBedTemperature)
        {
            DeviceBedTargetCelsius = 0;
            await SetDeviceBedTemperatureAsync(cancellationToken);
        }
    }


    [RelayCommand]
    private Task JogDeviceAsync(string? direction, CancellationToken cancellationToken)
    {
        // The step is clamped to 0.1..10 mm, so a step of 25 moves 10 mm and 0 moves 0.1 mm.
        var distance = Math.Clamp(DeviceJogStepMillimeters, 0.1, 10);
        // Direction is trimmed and upper-cased, so " x+ " means X+; null or any other text throws
        // ArgumentException rather than sending a request.
        var normalizedDirection = direction?.Trim().ToUpperInvariant();
        var (x, y, z) = normalizedDirection switch
        {
            "X+" => (distance, 0d, 0d),
            "X-" => (-distance, 0d, 0d),
            "Y+" => (0d, distance, 0d),
            "Y-" => (0d, -distance, 0d),
            "Z+" => (0d, 0d, distance),
            "Z-" => (0d, 0d, -distance),
            _ => throw new ArgumentException("Point movement direction must be X+/X-/Y+/Y-/Z+/Z-.", nameof(direction))
        };
        return ExecuteDeviceControlAsync(new PrinterControlRequest(
            CreateControlRequestId("jog"),
            PrinterControlCommand.Jog,
            XMillimeters: x,
            YMillimeters: y,
            ZMillimeters: z), cancellationToken);
    }


    [RelayCommand]
    private Task HomeDeviceAsync(CancellationToken cancellationToken) =>
        ExecuteDeviceControlAsync(new PrinterControlRequest(
            CreateControlRequestId("home"),
            PrinterControlCommand.Home,
            HomeAxes: ["x", "y", "z"]), cancellationToken);


    [RelayCommand]
    private Task DisableDeviceMotorsAsync(CancellationToken cancellationToken) =>
        ExecuteDeviceControlAsync(new PrinterControlRequest(
            CreateControlRequestId("motors-off"),
            PrinterControlCommand.DisableMotors), cancellationToken);


    /// <summary>
    /// Common path for every control request: each check below reports its own status key and
    /// returns without contacting the printer.
    /// </summary>
    private async Task ExecuteDeviceControlAsync(
        PrinterControlRequest request,
        CancellationToken cancellationToken)
    {
        if (IsDebugPresentationActive)
        {
            SetDeviceControlStatus("Device.Control.DebugBlocked");
            return;
        }

        // A busy runtime rejects the new command instead of queueing it.
        if (IsDeviceRuntimeBusy)
        {

            SetDeviceControlStatus("Device.Control.Busy");
            return;
        }

        // A request goes only to the locked target while its runtime is available, and only for a
        // command the connected printer supports.
        if (LockedPrintTarget is not { } target || !IsDeviceRuntimeAvailable)
        {
            SetDeviceControlStatus("Device.Control.TargetUnavailable");
            return;
        }

        // Capabilities come from the current printer manager, so an unsupported command is refused
        // locally.
        if (!_printerManagerCapabilities.Control.Supports(request.Command))
        {
            SetDeviceControlStatus("Device.Control.Unsupported");
            return;
        }

        // Running is shown before the await, so the user sees progress while the manager call is
        // in flight.
        SetDeviceControlStatus("Device.Control.Running");
        try
        {
            var result = await _printerManager
                .ExecuteControlAsync(request, cancellationToken);
            // Accepted with a snapshot in Idle or Finished gives AcceptedIdle, otherwise Accepted;
            // a rejection passes a null code to ResolveDeviceControlFailureKey, which then yields
            // Device.Control.Failed.
            SetDeviceControlStatus(result.Accepted
                ? result.Snapshot is { } stateAfter
                    ? IsIdleControlState(stateAfter.State)
                        ? "Device.Control.AcceptedIdle"
                        : "Device.Control.Accepted"
                    : "Device.Control.Accepted"
                : ResolveDeviceControlFailureKey(null, result.Message));
            // Status is read back after every completed request, accepted or not, so the panel
            // shows the printer's actual state.
            await TryRefreshDeviceStatusAfterRejectionAsync(target);
        }
        catch (OperationCanceledException)
        {
            // Cancellation only reports the cancelled key and skips the read-back.
            SetDeviceControlStatus("Device.Runtime.RefreshCancelled");
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or TimeoutException)
        {
            Trace.TraceWarning("设备控制失败：{0}", exception.Message);
            SetDeviceControlStatus("Device.Control.Failed");
            await TryRefreshDeviceStatusAfterRejectionAsync(target);

        }
    }


    /// <summary>
    /// Maps a printer error code to a text key; the guarded INVALID_STATE arm must come first, so
    /// "INVALID_STATE" with "axis not homed" gives Device.Jog.HomeFirst, other INVALID_STATE
    /// details give InvalidState, and a null or unknown code gives Device.Control.Failed.
    /// </summary>
    internal static string ResolveDeviceControlFailureKey(string? errorCode, string? errorDetail) =>
        errorCode switch
        {
            "INVALID_STATE" when errorDetail?.Contains("not homed", StringComparison.OrdinalIgnoreCase) == true ||
                errorDetail?.Contains("home axis first", StringComparison.OrdinalIgnoreCase) == true
                => "Device.Jog.HomeFirst",
            "INVALID_STATE" => "Device.Control.Failure.InvalidState",
            "BUSY" => "Device.Control.Failure.Busy",
            "PRINTER_ERROR" => "Device.Control.Failure.PrinterError",
            "CORE_OFFLINE" or "TRANSPORT_ERROR" => "Device.Control.Failure.CoreOffline",
            "INVALID_PARAM" => "Device.Control.Failure.InvalidParam",
            _ => "Device.Control.Failed"
        };


    private async Task TryRefreshDeviceStatusAfterRejectionAsync(PrintDispatchTarget target)
    {
        try
        {
            // CancellationToken.None lets the read-back run even after the command's own token is
            // cancelled.
            var snapshot = await _printerManager.ReadStatusAsync(CancellationToken.None);
            // The snapshot is applied only if the same target instance is still locked, so
            // switching printers during the await does not show another printer's state.
            if (ReferenceEquals(LockedPrintTarget, target))
            {
                ApplyDeviceRuntimeSnapshot(target, snapshot);
            }
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or TimeoutException or OperationCanceledException)
        {
            // Read-back failures are only traced; the control status already set is kept.
            Trace.TraceWarning("控制被拒绝后的状态回读失败：{0}", exception.Message);
        }
    }


    /// <summary>
    /// The computed control getters do not track their inputs, so any change to a field they read
    /// must be followed by this call or bound buttons keep stale values.
    /// </summary>
    private void NotifyDeviceControlState()
    {
        OnPropertyChanged(nameof(DeviceManagementAvailabilityText));
        OnPropertyChanged(nameof(DeviceHotendHeatingText));
        OnPropertyChanged(nameof(DeviceBedHeatingText));
        OnPropertyChanged(nameof(CanPausePrinter));
        OnPropertyChanged(nameof(CanResumePrinter));
        OnPropertyChanged(nameof(CanStopPrinter));
        OnPropertyChanged(nameof(CanSetDeviceHotendTemperature));
        OnPropertyChanged(nameof(CanSetDeviceBedTemperature));
        OnPropertyChanged(nameof(CanJogDevice));
        OnPropertyChanged(nameof(CanHomeDevice));
        OnPropertyChanged(nameof(CanDisableDeviceMotors));
        OnPropertyChanged(nameof(IsDeviceRuntimeBusy));
        OnPropertyChanged(nameof(IsDeviceJogHintVisible));
        NotifyDeviceRuntimePresentation();
    }


    private void NotifyDeviceRuntimePresentation()
    {
        NotifyDeviceDiagnostics();
        OnPropertyChanged(nameof(DeviceRuntimePresentationTitle));
        OnPropertyChanged(nameof(DeviceRuntimePresentationDescription));
        OnPropertyChanged(nameof(IsDeviceRuntimeJobActive));
        OnPropertyChanged(nameof(IsDeviceRuntimeReadyForNewJob));
        OnPropertyChanged(nameof(IsDeviceLastPrintFailedVisible));
        OnPropertyChanged(nameof(DeviceLastPrintFailedText));
        OnPropertyChanged(nameof(StructuredDeviceFaultReference));
        OnPropertyChanged(nameof(IsDeviceRuntimeFaulted));
        OnPropertyChanged(nameof(IsDeviceRuntimePassive));
        OnPropertyChanged(nameof(IsDeviceRuntimeConnectionPending));
        OnPropertyChanged(nameof(DeviceRuntimeTemperatureSummary));
    }


    /// <summary>
    /// Besides properties, the three generated commands are told to re-query CanExecute so buttons
    /// bound to them update.
    /// </summary>
    private void NotifyDeviceFileState()
    {
        OnPropertyChanged(nameof(CanRefreshDeviceFiles));
        OnPropertyChanged(nameof(CanUploadDeviceFile));
        OnPropertyChanged(nameof(CanStartDeviceFile));
        OnPropertyChanged(nameof(CanStartSelectedDeviceFile));
        OnPropertyChanged(nameof(CanDeleteSelectedDeviceFiles));
        OnPropertyChanged(nameof(CanDeleteSelectedDeviceFile));
        OnPropertyChanged(nameof(CanConfirmDeleteSelectedDeviceFiles));
        OnPropertyChanged(nameof(HasMoreDeviceFiles));
        OnPropertyChanged(nameof(CanLoadMoreDeviceFiles));
        DeleteSelectedDeviceFilesCommand.NotifyCanExecuteChanged();
        ConfirmDeleteSelectedDeviceFilesCommand.NotifyCanExecuteChanged();
        LoadMoreDeviceFilesCommand.NotifyCanExecuteChanged();
    }


    /// <summary>
    /// Rebuilds the list while keeping selection; with no selectedPaths, the paths of currently
    /// checked items are captured before ClearDeviceFileItems empties the list.
    /// </summary>
    private void ReplaceDeviceFiles(IEnumerable<PrinterFileEntry> entries, IEnumerable<string>? selectedPaths = null)
    {
        var selectedPathSet = new HashSet<string>(
            selectedPaths ?? DeviceFiles.Where(item => item.IsSelected).Select(item => item.Path),
            StringComparer.Ordinal);
        ClearDeviceFileItems();
        foreach (var entry in entries)
        {
            var item = new DeviceFileListItem(entry)
            {
                IsSelected = selectedPathSet.Contains(entry.Path) || selectedPathSet.Contains(entry.Name)
            };
            // Each new item is subscribed here and unsubscribed in ClearDeviceFileItems.
            item.PropertyChanged += DeviceFileItem_OnPropertyChanged;
            DeviceFiles.Add(item);
        }

        SelectedDeviceFile = DeviceFiles.FirstOrDefault(item => item.IsSelected);
        NotifyDeviceFileCollectionChanged();
    }


    /// <summary>
    /// Appends a further page: entries whose path is already listed, or repeated within the page,
    /// are skipped, new items start unchecked and SelectedDeviceFile is left as is.
    /// </summary>
    private void AppendDeviceFiles(IEnumerable<PrinterFileEntry> entries)
    {
        var known = new HashSet<string>(DeviceFiles.Select(item => item.Path), StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (!known.Add(entry.Path))
            {
                continue;
            }

            var item = new DeviceFileListItem(entry);
            item.PropertyChanged += DeviceFileItem_OnPropertyChanged;
            DeviceFiles.Add(item);
        }

        NotifyDeviceFileCollectionChanged();
    }


    private void ClearDeviceFileItems()
    {
        // Handlers are removed before clearing so discarded items no longer call into this view
        // model.
        foreach (var item in DeviceFiles)
        {
            UnsubscribeDeviceFileItem(item);
        }

        DeviceFiles.Clear();
        SelectedDeviceFile = null;
        NotifyDeviceFileCollectionChanged();
    }


    private void UnsubscribeDeviceFileItem(DeviceFileListItem item)
    {
        item.PropertyChanged -= DeviceFileItem_OnPropertyChanged;
    }


    private void DeviceFileItem_OnPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // Only IsSelected changes matter; other item property changes are ignored.
        if (eventArgs.PropertyName != nameof(DeviceFileListItem.IsSelected))
        {
            return;
        }

        // 删除确认期间禁止选择变化清空数据，只同步“当前选中”摘要；非删除流程保持原有强制重新确认行为。
        if (!IsDeviceFileDeleteDialogBusy)
        {
            CloseDeviceFileDeleteConfirmation();
        }

        // Recomputed on every check change, so unchecking the current first item moves the
        // selection to the next checked one, or to null.
        SelectedDeviceFile = DeviceFiles.FirstOrDefault(item => item.IsSelected);
        NotifyDeviceFileCollectionChanged();
    }


    /// <summary>
    /// Refreshes the count and selection texts and then the whole file-state group, since command
    /// availability depends on the count.
    /// </summary>
    private void NotifyDeviceFileCollectionChanged()
    {
        OnPropertyChanged(nameof(DeviceFileCountText));
        OnPropertyChanged(nameof(SelectedDeviceFileCount));
        OnPropertyChanged(nameof(DeviceFileSelectionText));
        OnPropertyChanged(nameof(AreAllDeviceFilesSelected));
        OnPropertyChanged(nameof(HasDeviceFiles));
        NotifyDeviceFileState();
    }


    /// <summary>
    /// Also triggers the firmware, parameter, timelapse and live camera notification groups, which
    /// depend on the same management visibility.
    /// </summary>
    private void NotifyDeviceManagementState()
    {
        OnPropertyChanged(nameof(IsDeviceManagementVisible));
        OnPropertyChanged(nameof(IsDeviceAdvancedManagementCardVisible));
        OnPropertyChanged(nameof(CanRefreshDeviceManagement));
        OnPropertyChanged(nameof(CanApplyDeviceManagementSettings));
        OnPropertyChanged(nameof(CanRefreshDeviceLogs));
        OnPropertyChanged(nameof(CanCaptureDeviceCamera));
        OnPropertyChanged(nameof(IsDeviceWorkLightSettingVisible));
        OnPropertyChanged(nameof(IsDeviceQuietPrintingSettingVisible));
        OnPropertyChanged(nameof(IsDeviceRunoutSettingVisible));
        OnPropertyChanged(nameof(IsDeviceZOffsetSettingVisible));
        NotifyPrinterFirmwareState();
        NotifyPrinterParameterState();
        NotifyTimelapseState();
        NotifyLiveCameraState();

    }


    private void NotifyManagedPrinterMutationState()
    {
        OnPropertyChanged(nameof(CanRenameManagedPrinter));
        OnPropertyChanged(nameof(CanRemoveManagedPrinter));
        OnPropertyChanged(nameof(RemoveManagedPrinterButtonText));
    }


    /// <summary>
    /// Only Idle and Finished count as idle; null, Paused, Printing or Error do not.
    /// </summary>
    private static bool IsIdleControlState(BelrarenPrinterState? state) =>
        state is BelrarenPrinterState.Idle or BelrarenPrinterState.Finished;


    /// <summary>
    /// Heater targets may be changed in Idle, Finished, Printing and Pausing, but not in Paused,
    /// Error or before any state is known.
    /// </summary>
    private static bool CanSetTemperatureInState(BelrarenPrinterState? state) =>
        IsIdleControlState(state)
        || state is BelrarenPrinterState.Printing or BelrarenPrinterState.Pausing;


    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so ids look like "jog-" followed by
    /// those digits.
    /// </summary>
    private static string CreateControlRequestId(string prefix) =>
        $"{prefix}-{Guid.NewGuid():N}";


    /// <summary>
    /// Groups are added in a fixed order and joined with " · ", e.g. a printer that can pause and
    /// home shows the job and motion texts; no capability gives the none text.
    /// </summary>
    private string BuildControlCapabilityList(PrinterControlCapabilities capabilities)
    {
        var groups = new List<string>();
        if (capabilities.CanPause || capabilities.CanResume || capabilities.CanCancel)
        {
            groups.Add(Texts["Device.Control.Capability.Job"]);
        }
        if (capabilities.CanSetHotendTemperature || capabilities.CanSetBedTemperature)
        {
            groups.Add(Texts["Device.Control.Capability.Temperature"]);
        }
        if (capabilities.CanJog || capabilities.CanHome || capabilities.CanDisableMotors)
        {
            groups.Add(Texts["Device.Control.Capability.Motion"]);
        }

        return groups.Count == 0
            ? Texts["Device.Control.Capability.None"]
            : string.Join(" · ", groups);
    }


    private string FormatTemperature(string nameKey, double? current, double? target)
    {
        // "0.#" keeps at most one decimal, so 205.0 shows "205 °C" and 61.44 shows "61.4 °C"; null
        // or non-finite values become a dash.
        var currentText = current is { } currentValue && double.IsFinite(currentValue) ? $"{currentValue:0.#} °C" : "—";
        var targetText = target is { } targetValue && double.IsFinite(targetValue) ? $"{targetValue:0.#} °C" : "—";
        return Texts.Format("Device.Runtime.Temperature", Texts[nameKey], currentText, targetText);
    }


    private static bool TryParseDeviceTemperatureAction(
        string? action,
        out string channel,
        out int value)
    {
        channel = string.Empty;
        value = 0;
        if (string.IsNullOrWhiteSpace(action))
        {
            return false;
        }

        // Splits at the first colon into at most two trimmed parts, so "bed : 60" gives channel
        // bed and value 60; the channel must be exactly "hotend" or "bed".
        var parts = action.Split(':', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2 ||
            parts[0] is not ("hotend" or "bed") ||
            !int.TryParse(parts[1], out value))
        {
            return false;
        }

        channel = parts[0];
        return true;
    }


    private string FormatRemainingTime(double? seconds)
    {
        // Null, NaN, infinite or negative input shows a dash.
        if (seconds is null || !double.IsFinite(seconds.Value) || seconds < 0) return "—";
        var duration = TimeSpan.FromSeconds(seconds.Value);
        // An hour or more shows whole hours and remaining minutes, so 3900 s gives 1 and 5, with
        // leftover seconds dropped.
        if (duration.TotalHours >= 1)
        {
            return Texts.Format("Device.Runtime.Duration.HoursMinutes", (int)duration.TotalHours, duration.Minutes);
        }

        // Under an hour, minutes round up with a minimum of 1, so 30 s and 60 s both show 1 and 61
        // s shows 2; only exactly 0 s shows 0.
        return duration.TotalMinutes > 0
            ? Texts.Format("Device.Runtime.Duration.Minutes", Math.Max(1, (int)Math.Ceiling(duration.TotalMinutes)))
            : Texts.Format("Device.Runtime.Duration.Minutes", 0);
    }


}
#pragma warning restore CS0419
