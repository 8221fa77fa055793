/*
 * Reacts to changes in the view model's generated observable properties: printer selection,
 * connection preference, the locked print target, device readouts and drafts, slice artifact
 * state, and G-code preview layers and clipping. Most handlers only raise change notifications for
 * computed properties that depend on the changed value. A few cascade. Picking a discovered
 * printer can select the matching managed printer, whose handler rewrites the preference index and
 * status texts. Replacing the locked print target rebinds the printer manager and resets every
 * device panel. Guard flags keep handlers inert while lists are rebuilt or the index is set in
 * code, and layer handlers correct an invalid value by writing it back and returning.
 */
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update;
using Brinelor.Desktop.Update.Core;
using PriraFen.Core.Printers.Legacy.Belraren;
using System.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{

    partial void OnSelectedDiscoveredPrinterChanged(DiscoveredPrinter? value)
    {
        OnPropertyChanged(nameof(CanProbeSelectedDevice));
        OnPropertyChanged(nameof(CanProbeSelectedLanDevice));

        // The probe flags above are still raised during a discovered-list refresh, but the rebuild
        // must not cancel a connection or change the managed selection.
        if (_refreshingDiscoveredPrinters)
            return;

        // A running connection is cancelled only when the new selection's DeviceId differs,
        // ignoring case, from the device being connected. A null selection yields a null id, so it
        // cancels unless the stored id is also null.
        if (IsPrinterConnecting
            && !string.Equals(_connectingPrinterStableId, value?.Record.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            _printerConnectionCancellation?.Cancel();
        }

        var managed = DiscoveredPrinterSelectionPolicy.ResolveManagedDevice(value, ManagedPrinters);
        // The managed printer is reassigned only when its StableId differs, so reselecting the
        // same device does not rerun the managed-selection handler. A null resolution leaves the
        // current managed selection untouched.
        if (managed is not null && !string.Equals(SelectedManagedPrinter?.StableId, managed.StableId, StringComparison.OrdinalIgnoreCase))
        {
            SelectedManagedPrinter = managed;
        }

        InvalidateLockedPrintTargetForSelection(value);
    }

    partial void OnSelectedManagedPrinterChanged(ManagedPrinterDevice? value)
    {
        // Presentation and device-scoped jobs refresh before the guard, so a managed-list rebuild
        // still updates views while leaving preference, name draft and removal context alone.
        NotifyManagedPrinterPresentation();
        RefreshDeviceScopedJobs();
        if (_refreshingManagedPrinters)
            return;

        ObserveExplicitPrinterSelection(value);
        // The flag makes OnManagedConnectionPreferenceIndexChanged return early, so mirroring the
        // record's preference into the index does not write a new record or persist it again. The
        // finally block clears the flag even if a setter throws.
        _updatingManagedConnectionPreference = true;
        try
        {
            // This is the inverse of the mapping in OnManagedConnectionPreferenceIndexChanged:
            // Local is 1, Remote is 2, and Automatic or no selection is 0.
            ManagedConnectionPreferenceIndex = value?.ConnectionPreference switch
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

        ManagedPrinterNameDraft = value?.DisplayName ?? string.Empty;
        SynchronizeManagedPrinterRemovalContext(value);
        OnPropertyChanged(nameof(HasSelectedManagedCloudDevice));
        NotifyManagedPrinterMutationState();

        // A null selection ends here after raising the same two notifications that a non-null
        // selection raises at the end.
        if (value is null)
        {
            SetSendTargetSummaryText("Send.Runtime.Device.NotSelected");
            SetProtocolStatus("Device.Protocol.SelectPrinter");
            // With no printer selected, the shell status and probe notifications are raised here
            // before returning.
            OnPropertyChanged(nameof(ShellDeviceStatusText));
            OnPropertyChanged(nameof(CanProbeSelectedDevice));
            return;
        }
        else
        {
            SetSendTargetSummaryText("Send.Runtime.Target.Selected", value.DisplayName);
            // The status comes from two facts. LAN discovery plus remote online gives
            // SelectedBoth, LAN only gives SelectedLan, remote only gives SelectedRemote, and
            // neither gives Offline.
            SetProtocolStatus(value.LocalDiscovery is not null
                ? value.IsRemoteOnline ? "Device.Protocol.SelectedBoth" : "Device.Protocol.SelectedLan"
                : value.IsRemoteOnline ? "Device.Protocol.SelectedRemote" : "Device.Protocol.Offline");
        }

        OnPropertyChanged(nameof(ShellDeviceStatusText));
        OnPropertyChanged(nameof(CanProbeSelectedDevice));
    }

    partial void OnSelectedLocalDeviceCandidateChanged(PrinterDeviceCandidate? value) =>
        OnPropertyChanged(nameof(CanAddSelectedLocalDevice));

    /// <summary>
    /// This handles user-driven changes only. It is ignored during a USB print, while the selection
    /// handler is mirroring the index, or with no managed printer selected.
    /// </summary>
    partial void OnManagedConnectionPreferenceIndexChanged(int value)
    {
        if (IsUsbPrintActive)
            return;
        if (_updatingManagedConnectionPreference || SelectedManagedPrinter is null)
            return;

        // Out-of-range indexes are clamped first, so 5 becomes 2 (Remote) and -1 becomes 0
        // (Automatic).
        var preference = Math.Clamp(value, 0, 2) switch
        {
            1 => PrinterConnectionPreference.Local,
            2 => PrinterConnectionPreference.Remote,
            _ => PrinterConnectionPreference.Automatic
        };

        // The `with` copy differs from the old record, so the setter re-enters
        // OnSelectedManagedPrinterChanged. That handler sets the index under
        // _updatingManagedConnectionPreference, so this handler does not recurse.
        SelectedManagedPrinter = SelectedManagedPrinter with { ConnectionPreference = preference };
        // Clearing the locked target runs OnLockedPrintTargetChanged with null, which resets the
        // send and device panels for the current printer.
        if (IsSelectedManagedPrinterCurrent)
            LockedPrintTarget = null;
        // Persistence is started with the StableId of the replaced record and is not awaited by
        // this handler.
        PersistManagedPrinterConnectionPreferenceAsync(SelectedManagedPrinter.StableId, preference);
        OnPropertyChanged(nameof(CanProbeSelectedDevice));
    }

    partial void OnManagedPrinterNameDraftChanged(string value) =>
        OnPropertyChanged(nameof(CanRenameManagedPrinter));

    partial void OnIsManagedPrinterMutationBusyChanged(bool value) =>
        NotifyManagedPrinterMutationState();

    /// <summary>
    /// Both the button caption and the removal availability depend on whether a removal is awaiting
    /// confirmation.
    /// </summary>
    partial void OnIsManagedPrinterRemoveConfirmationPendingChanged(bool value)
    {
        OnPropertyChanged(nameof(RemoveManagedPrinterButtonText));
        OnPropertyChanged(nameof(CanRemoveManagedPrinter));
    }

    partial void OnSelectedBlePeripheralChanged(BlePeripheralCandidate? value)
    {
        // Switching peripherals discards the Wi-Fi list, chosen network, success flag and cloud
        // serial gathered for the previous one. A null peripheral gets the "select candidate"
        // prompt.
        Tina2cWifiNetworks.Clear();
        SelectedTina2cWifiNetwork = null;
        IsTina2cProvisioningSucceeded = false;
        Tina2cCloudSerial = string.Empty;
        SetTina2cProvisioningStatus(value?.IsPotentialBrinelor == true
            ? "Tina2c.Status.CandidateSelected"
            : "Tina2c.Status.SelectCandidate");
        NotifyTina2cProvisioningState();
    }

    partial void OnLockedPrintTargetChanged(PrintDispatchTarget? value)
    {
        OnPropertyChanged(nameof(IsUsbManagementNoticeVisible));
        OnPropertyChanged(nameof(UsbManagementNoticeText));
        OnPropertyChanged(nameof(IsUsbPrintTarget));
        OnPropertyChanged(nameof(SendDialogSubtitle));
        OnPropertyChanged(nameof(SendDialogPresentationTitle));
        OnPropertyChanged(nameof(SendPrimaryActionText));
        // The version bump and CanStartPrint reset run before the debug early return, so starting
        // a print is disabled for every target change.
        _sendPreflightVersion++;
        CanStartPrint = false;
        // With a captured debug connection on screen, only the dialog presentation follows the new
        // target. The manager binding, the connection confirmation and the device panels keep
        // their current state.
        if (_debugConnectionCaptured && IsDebugPresentationActive)
        {
            UpdateSendDialogTargetPresentation(value);
            return;
        }

        // The confirmation is cleared before the manager is bound to the new target, which may be
        // null.
        IsPrinterConnectionConfirmed = false;
        _printerManager.Bind(value);
        UpdateSendDialogTargetPresentation(value);
        // Send-only is offered only when the protocol supports UploadOnly. If it was selected and
        // is no longer supported, the mode falls back to UploadAndStart.
        CanSelectSendOnly = value is not null
            && PrintSubmissionModePolicy.Supports(value.Selection.Protocol, PrintSubmissionMode.UploadOnly);
        if (!CanSelectSendOnly && SelectedPrintSubmissionMode == PrintSubmissionMode.UploadOnly)
        {
            SelectedPrintSubmissionMode = PrintSubmissionMode.UploadAndStart;
        }

        if (value is null)
        {
            CanStartPrint = false;
            IsSendPreflightPassed = false;
            HasSendBlockingChecks = false;
            HasSendWarningChecks = false;
            SendBlockingChecks.Clear();
            SendWarningChecks.Clear();
            // Preflight state is always cleared for a null target, but the dialog texts are
            // rewritten only while the dialog is open.
            if (IsSendDialogOpen)
            {
                SetSendPreflightSummaryText("Send.Runtime.Preflight.ChoosePrinter");
                SetDispatchStatusText("Send.Runtime.Dispatch.TargetUnconfirmed");
            }
        }
        OnPropertyChanged(nameof(CanRefreshDeviceStatus));

        // Local access controls show only for WpcpV2. Private mode means the manifest's
        // LocalAccessMode equals "private", ignoring case, and a null target gives LockHint.
        IsWpcpLocalAccessVisible = value?.Selection.Protocol == BelrarenProtocolKind.WpcpV2;
        IsWpcpPrivateMode = string.Equals(value?.Manifest?.LocalAccessMode, "private", StringComparison.OrdinalIgnoreCase);
        SetWpcpLocalAccessStatus(IsWpcpLocalAccessVisible
            ? IsWpcpPrivateMode ? "Device.Access.PrivateLocal" : "Device.Access.PublicLocal"
            : "Device.Access.LockHint");
        OnPropertyChanged(nameof(CanChangeWpcpLocalAccess));
        // Capabilities are read after Bind at the top of this path, so they describe the new
        // target. The file and management status texts below depend on them.
        _deviceControlCapabilities = _printerManager.GetCapabilities();
        _printerManagerCapabilities = _printerManager.GetManagerCapabilities();
        // DuxR1100 is fixed at 80. Otherwise the manifest maximum is used, or 120 when absent,
        // clamped to 0–120. For example, a manifest value of 150 gives 120, and a null target
        // gives 120.
        _deviceBedMaximumCelsius = value?.Selection.Protocol == BelrarenProtocolKind.DuxR1100
            ? 80
            : Math.Clamp(value?.Manifest?.BedTargetMaximumCelsius ?? 120, 0, 120);
        OnPropertyChanged(nameof(DeviceBedMaximumCelsius));
        OnPropertyChanged(nameof(IsDeviceKcSg2002));
        OnPropertyChanged(nameof(DeviceZOffsetStep));
        OnPropertyChanged(nameof(IsDeviceCameraRowVisible));
        OnPropertyChanged(nameof(IsDeviceEndstopRowVisible));
        OnPropertyChanged(nameof(IsDeviceFirmwareStatusRowVisible));
        OnPropertyChanged(nameof(IsDeviceFilamentScreenHintVisible));
        // This must follow the maximum. A default of 45, or the manifest default, is clamped to
        // it, so a DuxR1100 manifest default of 90 becomes 80.
        DeviceBedTargetCelsius = Math.Clamp(value?.Manifest?.BedDefaultCelsius ?? 45, 0, _deviceBedMaximumCelsius);
        // From here every per-device view is reset: runtime state, diagnostics, stop confirmation,
        // file paging back to page 0 with no further pages, settings and endstop snapshots, and
        // logs.
        _lastDeviceRuntimeState = BelrarenPrinterState.Unknown;
        ResetDeviceDiagnostics();
        IsStopPrinterConfirmationPending = false;
        ClearDeviceFileItems();
        _nextDeviceFilePage = 0;
        _hasMoreDeviceFiles = false;
        CloseDeviceFileDeleteConfirmation();
        SetDeviceFileStatus(value is null
            ? "Device.File.LockHint"
            : _printerManagerCapabilities.CanListFiles ? "Device.File.Ready" : "Device.File.Unsupported");
        _lastDeviceSettingsSnapshot = null;
        DeviceLogs.Clear();
        SelectedDeviceLog = null;
        _lastDeviceEndstopSnapshot = null;
        SetDeviceFirmwareUpdateStatus(DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Unread"));
        var cameraDescriptor = _printerManager.GetCameraDescriptor();
        // The camera status shows the stream's absolute URI as raw text when the descriptor has
        // one; otherwise it shows the Unavailable resource.
        SetDeviceCameraStatus(cameraDescriptor?.StreamUri is { } cameraUri
            ? DesktopDisplayMessage.Raw(cameraUri.AbsoluteUri)
            : DesktopDisplayMessage.Resource("Device.Camera.Unavailable"));
        SetDeviceManagementStatus(value is null
            ? "Device.Management.LockHint"
            : _printerManagerCapabilities.CanReadDeviceSettings ? "Device.Management.Ready" : "Device.Management.Unsupported");
        ResetPrinterFilamentState();
        ResetPrinterFirmwareState();
        ResetPrinterCalibrationState();
        ResetPrinterParameters();
        ResetTimelapseVideos();
        ResetDeviceLiveCamera();
        IsDeviceRuntimeAvailable = false;
        DeviceRuntimeProgressPercent = 0;
        DeviceRuntimeFileName = null;
        _lastDeviceRuntimeSnapshot = null;
        RefreshDeviceRuntimeMeasurements();
        // Runtime status rules: null gives LockHint, DuxR1100 gives Reading, CloudIot gives
        // CloudLocked, a KcSg2002 manifest gives ProtocolLockedRealtime, and anything else gives
        // ProtocolLocked. Each non-null case receives the protocol as its argument.
        SetDeviceRuntimeStatus(value is null
            ? DesktopDisplayMessage.Resource("Device.Runtime.LockHint")
            : value.Selection.Protocol == BelrarenProtocolKind.DuxR1100
                ? DesktopDisplayMessage.Resource("Device.Runtime.Reading", value.Selection.Protocol)
                : DesktopDisplayMessage.Resource(value.Selection.Protocol == BelrarenProtocolKind.CloudIot
                    ? "Device.Runtime.CloudLocked"
                    : value.Manifest?.IsKcSg2002 == true
                    ? "Device.Runtime.ProtocolLockedRealtime"
                    : "Device.Runtime.ProtocolLocked",
                value.Selection.Protocol));
        // A WpcpV2 target whose UsbManagementVersion is anything but 1 is reported as needing a
        // management update instead of ready.
        SetDeviceControlStatus(value is null
            ? "Device.Control.LockHint"
            : value.Selection.Protocol == BelrarenProtocolKind.WpcpV2 && value.UsbManagementVersion != 1
                ? "Device.Usb.ManagementUpdateRequired"
                : "Device.Control.Ready");
        // Notifications are raised only after all state above is reset, so bound views read one
        // consistent target.
        NotifyDeviceControlState();
        NotifyDeviceFileState();
        NotifyDeviceManagementState();
        NotifyPrinterFilamentState();
        NotifyPrinterCalibrationState();
        NotifyHomePrintPresentation();
        OnPropertyChanged(nameof(ShellDeviceStatusText));
        OnPropertyChanged(nameof(IsShellDeviceOnline));
        RebuildSidebarPrinterList();
        NotifyManagedPrinterPresentation();
    }

    partial void OnIsWpcpLocalAccessVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(CanChangeWpcpLocalAccess));
        OnPropertyChanged(nameof(IsDeviceWpcpSettingsVisible));
    }

    partial void OnIsWpcpPrivateModeChanged(bool value) => OnPropertyChanged(nameof(WpcpLocalAccessModeText));

    partial void OnIsWpcpLocalAccessBusyChanged(bool value) => OnPropertyChanged(nameof(CanChangeWpcpLocalAccess));

    partial void OnDeviceRuntimeStatusTextChanged(string value)
    {
        OnPropertyChanged(nameof(ShellDeviceStatusText));
        OnPropertyChanged(nameof(DevicePageSubtitle));
    }

    /// <summary>
    /// This starts as "--"; OnLockedPrintTargetChanged sets it to null when the target changes.
    /// </summary>
    [ObservableProperty]
    private string _deviceRuntimeFileName = "--";

    partial void OnDeviceRuntimeFileNameChanged(string value)
    {
        OnPropertyChanged(nameof(HomeCurrentTaskName));
        OnPropertyChanged(nameof(DeviceRuntimeFileText));
    }

    partial void OnDeviceHotendTextChanged(string value)
    {
        OnPropertyChanged(nameof(DeviceRuntimeTemperatureSummary));
        OnPropertyChanged(nameof(DeviceHotendCurrentText));
    }

    partial void OnDeviceBedTextChanged(string value)
    {
        OnPropertyChanged(nameof(DeviceRuntimeTemperatureSummary));
        OnPropertyChanged(nameof(DeviceBedCurrentText));
    }

    partial void OnDeviceRemainingTextChanged(string value) =>
        OnPropertyChanged(nameof(HomeCurrentTaskRemaining));

    /// <summary>
    /// Runtime availability drives the shell online indicator and the offline notice as well as the
    /// runtime and home panels.
    /// </summary>
    partial void OnIsDeviceRuntimeAvailableChanged(bool value)
    {
        OnPropertyChanged(nameof(ShellDeviceStatusText));
        OnPropertyChanged(nameof(IsShellDeviceOnline));
        OnPropertyChanged(nameof(IsDeviceStatusOfflineVisible));
        NotifyDeviceRuntimePresentation();
        NotifyHomePrintPresentation();
    }

    partial void OnIsPrinterConnectionConfirmedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShellDeviceStatusText));
        OnPropertyChanged(nameof(IsShellDeviceOnline));
        NotifyManagedPrinterPresentation();
        NotifyDeviceRuntimePresentation();
        NotifyDeviceFileState();
    }

    partial void OnIsAutomaticPrinterConnectingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShellDeviceStatusText));
        NotifyManagedPrinterPresentation();
        NotifyDeviceRuntimePresentation();
    }

    /// <summary>
    /// Each hotend preset flag compares the target against its own temperature, so all four must be
    /// re-read on any change.
    /// </summary>
    partial void OnDeviceHotendTargetCelsiusChanged(int value)
    {
        OnPropertyChanged(nameof(IsDeviceHotend180PresetSelected));
        OnPropertyChanged(nameof(IsDeviceHotend200PresetSelected));
        OnPropertyChanged(nameof(IsDeviceHotend210PresetSelected));
        OnPropertyChanged(nameof(IsDeviceHotend220PresetSelected));
    }

    partial void OnDeviceBedTargetCelsiusChanged(int value)
    {
        OnPropertyChanged(nameof(IsDeviceBed40PresetSelected));
        OnPropertyChanged(nameof(IsDeviceBed45PresetSelected));
        OnPropertyChanged(nameof(IsDeviceBed60PresetSelected));
        OnPropertyChanged(nameof(IsDeviceBed80PresetSelected));
    }

    /// <summary>
    /// The default jog step is 0.1 mm; SelectedDeviceJogStepSegment is derived from it.
    /// </summary>
    [ObservableProperty]
    private double _deviceJogStepMillimeters = 0.1d;

    partial void OnDeviceJogStepMillimetersChanged(double value) =>
        OnPropertyChanged(nameof(SelectedDeviceJogStepSegment));

    partial void OnSelectedDeviceFileChanged(DeviceFileListItem? value)
    {
        // A delete dialog that is busy stays open when the selection changes, so an ongoing delete
        // keeps its dialog.
        if (!IsDeviceFileDeleteDialogBusy)
            CloseDeviceFileDeleteConfirmation();
        NotifyDeviceFileState();
    }

    partial void OnIsDeviceFileOperationBusyChanged(bool value) =>
        NotifyDeviceFileState();

    partial void OnIsDeviceFileDeleteConfirmationOpenChanged(bool value) =>
        NotifyDeviceFileState();

    partial void OnIsDeviceFileDeleteDialogBusyChanged(bool value) =>
        NotifyDeviceFileState();

    partial void OnDeviceFileDeleteConfirmationHasErrorChanged(bool value) =>
        NotifyDeviceFileState();

    partial void OnIsDeviceFileDeleteConfirmationReadyChanged(bool value) =>
        NotifyDeviceFileState();

    partial void OnIsDeviceManagementBusyChanged(bool value) =>
        NotifyDeviceManagementState();

    partial void OnDeviceWorkLightDraftChanged(bool value) =>
        OnPropertyChanged(nameof(CanApplyDeviceManagementSettings));

    partial void OnDeviceQuietPrintingDraftChanged(bool value) =>
        OnPropertyChanged(nameof(CanApplyDeviceManagementSettings));

    partial void OnDeviceRunoutDetectionDraftChanged(bool value) =>
        OnPropertyChanged(nameof(CanApplyDeviceManagementSettings));

    partial void OnDeviceZOffsetDraftChanged(double value) =>
        OnPropertyChanged(nameof(CanApplyDeviceManagementSettings));

    partial void OnIsStopPrinterConfirmationPendingChanged(bool value)
    {
        OnPropertyChanged(nameof(StopPrinterButtonText));
        OnPropertyChanged(nameof(CanConfirmStopPrinter));
    }

    partial void OnIsArtifactReadyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEditGCode));
        OnPropertyChanged(nameof(SliceStatusNotificationTitle));
        OnPropertyChanged(nameof(SliceNoticeState));
        // Only a change to true shows the notification; a change to false only refreshes the
        // dependent properties.
        if (value)
            ShowSliceStatusNotification(true);
    }

    partial void OnIsArtifactStaleChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEditGCode));
        OnPropertyChanged(nameof(SliceStatusNotificationTitle));
        OnPropertyChanged(nameof(SliceNoticeState));
        if (value)
            ShowSliceStatusNotification(true);
    }

    partial void OnIsPreviewReviewedChanged(bool value)
    {
        // Review cannot be marked while G-code export is unavailable. Writing false re-enters this
        // handler, and that pass raises the notifications.
        if (value && !CanExportGCode)
        {
            IsPreviewReviewed = false;
            return;
        }

        OnPropertyChanged(nameof(CanOpenSendDialog));
        OnPropertyChanged(nameof(PreviewReviewStatusText));
        NotifyQuickPrintPresentation();
    }

    partial void OnSelectedPlateBatchSliceResultChanged(PlateBatchSliceItem? value) =>
        OnPropertyChanged(nameof(CanOpenSelectedPlateBatchSliceResult));

    partial void OnPreviewDocumentChanged(GCodePreviewDocument? value)
    {
        OnPropertyChanged(nameof(PreviewBedTemperatureSummary));
        // The last layer index is the layer count minus 1, never below 0. Ten layers give 9; an
        // empty or null document gives 0.
        var maximumLayer = Math.Max(0, (value?.Layers.Count ?? 1) - 1);
        // A non-finite index becomes 0. Otherwise it is rounded half away from zero and clamped:
        // 4.5 becomes 5, and 12 with ten layers becomes 9.
        var clampedLayer = double.IsFinite(SelectedLayerIndex)
            ? Math.Clamp(Math.Round(SelectedLayerIndex, MidpointRounding.AwayFromZero), 0d, maximumLayer)
            : 0d;
        // A changed value reaches SelectPreviewLayer through OnSelectedLayerIndexChanged. An equal
        // value raises no change, so the layer is selected directly to load it from the new
        // document.
        if (SelectedLayerIndex != clampedLayer)
            SelectedLayerIndex = clampedLayer;
        else
            SelectPreviewLayer(clampedLayer);
        // Non-cumulative preview shows only the selected layer; cumulative preview starts from
        // layer 0.
        MinimumPreviewLayerIndex = IsCumulativePreviewEnabled ? 0d : clampedLayer;
        // Any new document, including none, clears the review flag so the preview must be reviewed
        // again.
        IsPreviewReviewed = false;
        OnPropertyChanged(nameof(PreviewMaximumLayer));
        OnPropertyChanged(nameof(CanPlayPreview));
        OnPropertyChanged(nameof(PreviewVisibleLayerRangeText));
        OnPropertyChanged(nameof(PreviewObjectCountText));
        NotifyPreviewLegend();
        NotifyPreviewPauses();

        if (value is null)
            IsPreviewPlaybackRunning = false;
    }

    partial void OnPreviewDocumentChanged(GCodePreviewDocument? oldValue, GCodePreviewDocument? newValue)
    {
        // The external read-only reference is dropped as soon as a different document is shown.
        if (newValue != _externalReadOnlyPreview)
            _externalReadOnlyPreview = null;
        OnPropertyChanged(nameof(SliceWorkspaceTitle));
        if (oldValue is null || oldValue == newValue)
            return;

        // Disposal of the replaced document is posted to the UI dispatcher at Background priority
        // rather than run inline. It is skipped when there was no old document or the same
        // instance was reassigned.
        Dispatcher.UIThread.Post(oldValue.Dispose, DispatcherPriority.Background);
    }

    partial void OnCurrentPreviewLayerChanged(GCodePreviewLayer? value)
    {
        NotifyCurrentPreviewLayerQuantities();
        OnPropertyChanged(nameof(PreviewBedTemperatureText));
    }

    [ObservableProperty]
    private bool _isPreviewWireframeEnabled;

    /// <summary>
    /// Enabling clipping, or changing any normal component or the offset, rebuilds the clip plane
    /// from the current values.
    /// </summary>
    partial void OnIsPreviewClipEnabledChanged(bool value)
    {
        RefreshPreviewClipPlane();
    }

    partial void OnPreviewClipNormalXChanged(double value)
    {
        RefreshPreviewClipPlane();
    }

    partial void OnPreviewClipNormalYChanged(double value)
    {
        RefreshPreviewClipPlane();
    }

    partial void OnPreviewClipNormalZChanged(double value)
    {
        RefreshPreviewClipPlane();
    }

    partial void OnPreviewClipOffsetChanged(double value)
    {
        RefreshPreviewClipPlane();
    }

    partial void OnSelectedLayerIndexChanged(double value)
    {
        // When normalization changes the value, it is written back and this pass ends; the
        // re-entered handler then does the layer work with the valid value.
        var normalized = GCodePreviewPlayback.NormalizeLayerIndex(value, (int)PreviewMaximumLayer);
        if (!value.Equals(normalized))
        {
            SelectedLayerIndex = normalized;
            return;
        }

        SelectPreviewLayer(value);
        var normalizedLayer = Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 0d, PreviewMaximumLayer);
        // Without cumulative preview the minimum follows the selected layer. With it, the minimum
        // is only lowered: a minimum of 7 with layer 3 becomes 3, while a minimum of 2 with layer
        // 5 stays 2.
        if (!IsCumulativePreviewEnabled)
        {
            if (!MinimumPreviewLayerIndex.Equals(normalizedLayer))
                MinimumPreviewLayerIndex = normalizedLayer;
        }
        else if (MinimumPreviewLayerIndex > normalizedLayer)
        {
            MinimumPreviewLayerIndex = normalizedLayer;
        }
        OnPropertyChanged(nameof(PreviewVisibleLayerRangeText));
        NotifyPreviewLegend();
    }

    partial void OnMinimumPreviewLayerIndexChanged(double value)
    {
        // The minimum is rounded and clamped to 0 through the current layer when cumulative
        // preview is on and the value is finite; otherwise it equals the current layer. With
        // current layer 5, a value of 7.4 becomes 5.
        var currentLayer = Math.Clamp(Math.Round(SelectedLayerIndex, MidpointRounding.AwayFromZero), 0d, PreviewMaximumLayer);
        var normalized = IsCumulativePreviewEnabled && double.IsFinite(value)
            ? Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 0d, currentLayer)
            : currentLayer;
        // Any difference writes the corrected value back and returns; the re-entered call then
        // passes and refreshes the range text and legend.
        if (Math.Abs(value - normalized) > double.Epsilon)
        {
            MinimumPreviewLayerIndex = normalized;
            return;
        }

        OnPropertyChanged(nameof(PreviewVisibleLayerRangeText));
        NotifyPreviewLegend();
    }
}
