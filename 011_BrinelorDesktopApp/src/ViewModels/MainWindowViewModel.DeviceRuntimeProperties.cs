/*
 * Computed, read-only properties that turn the account session, the send dialog's phase and the
 * last-read device runtime state into localized text and enable flags for the main window. Each
 * getter derives its result fresh from other state of this class (`_lastDeviceRuntimeState`,
 * `_lastDeviceRuntimeSnapshot`, the capability records, busy flags, `LockedPrintTarget`) and
 * stores nothing. Text comes from `Texts` lookups by key, usually through nested conditionals
 * where the earlier condition wins. Device control flags share one pattern: no operation running,
 * the capability reported, no fault lock, runtime not busy, and a state check. Being computed,
 * these properties raise no change notification of their own.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Follows whether the options for the selected region are configured; they are fetched again
    /// on every read, so switching region changes the result at once.
    /// </summary>
    public bool IsDesktopAccountLoginAvailable => CurrentAccountOptions.IsConfigured;

    private DesktopDoorOptions CurrentAccountOptions => _accountService.GetOptions(SelectedAccountRegion);

    /// <summary>
    /// Any region other than China maps to the Global label.
    /// </summary>
    private string CurrentAccountRegionDisplayName => Texts[SelectedAccountRegion == DesktopAccountRegion.China
        ? "Settings.Region.China"
        : "Settings.Region.Global"];

    /// <summary>
    /// The email check is only a coarse shape test: trimmed length 3 to 254 and an '@' somewhere,
    /// so " a@b " trims to "a@b" (length 3) and passes. The password is not trimmed, so spaces
    /// count toward its 1 to 1024 range.
    /// </summary>
    public bool CanSignInDesktopAccount =>
        IsDesktopAccountLoginAvailable
        && !IsDesktopAccountBusy
        && DesktopLoginEmail.Trim().Length is >= 3 and <= 254
        && DesktopLoginEmail.Contains('@')
        && DesktopLoginPassword.Length is >= 1 and <= 1024;

    /// <summary>
    /// Unauthenticated users see the localized local-workspace label instead of an account name.
    /// </summary>
    public string DesktopAccountDisplayName =>
        IsDesktopAccountAuthenticated
            ? _accountSession.Snapshot.Account
            : Texts["Account.LocalWorkspace"];

    public string DesktopAccountInitial
    {
        get
        {
            // "PL" is shown when signed out and also when the chosen name source is blank.
            if (!IsDesktopAccountAuthenticated)
            {
                return "PL";
            }

            // Once a profile has loaded, its display name is preferred over the session's account
            // string.
            var source = _hasLoadedAccountProfile ? ProfileDisplayName : _accountSession.Snapshot.Account;
            // Takes the first UTF-16 character of the trimmed name and upper-cases it invariantly,
            // e.g. "  maria" gives "M".
            return string.IsNullOrWhiteSpace(source) ? "PL" : source.Trim()[..1].ToUpperInvariant();
        }
    }

    public bool HasDesktopAccountAvatar => DesktopAccountAvatar is not null;

    /// <summary>
    /// A null expiry shows the managed-expiry text; otherwise the instant is shifted to local time
    /// and printed with a fixed pattern.
    /// </summary>
    public string DesktopAccountExpiryText =>
        _accountSession.Snapshot.ExpiresAt is { } expiresAt
            ? Texts.Format("Account.Expiry.At", expiresAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))
            : Texts["Account.Expiry.Managed"];

    public string SendTechnicalDetailsToggleText =>
        Texts[IsSendTechnicalDetailsVisible ? "Send.Runtime.Toggle.HideTechnical" : "Send.Runtime.Toggle.ShowTechnical"];

    public string SendPreflightDetailsToggleText =>
        Texts[IsSendPreflightDetailsVisible ? "Send.Runtime.Toggle.HideChecks" : "Send.Runtime.Toggle.ShowChecks"];

    /// <summary>
    /// Blocking checks take precedence: the warning text appears only when no check is blocking,
    /// and the passed text only when neither kind exists.
    /// </summary>
    public string SendPreflightGuidanceText =>
        Texts[HasSendBlockingChecks
            ? "Send.Runtime.Guidance.Blocking"
            : HasSendWarningChecks
                ? "Send.Runtime.Guidance.Warning"
                : "Send.Runtime.Guidance.Passed"];

    /// <summary>
    /// With the phase holding one of these four values, exactly one of the four visibility flags is
    /// true.
    /// </summary>
    public bool IsSendComposeVisible => SendDialogPhase == SendDialogPhase.Compose;
    public bool IsSendProgressVisible => SendDialogPhase == SendDialogPhase.Sending;
    public bool IsSendSuccessVisible => SendDialogPhase == SendDialogPhase.Success;
    public bool IsSendFailureVisible => SendDialogPhase == SendDialogPhase.Failure;

    /// <summary>
    /// Compose, and any phase not listed, picks its subtitle in order: queue save, USB target,
    /// upload-only mode, then upload-and-start.
    /// </summary>
    public string SendDialogSubtitle =>
        SendDialogPhase switch
        {
            SendDialogPhase.Sending => Texts["Send.Runtime.Subtitle.Sending"],
            SendDialogPhase.Success => Texts["Send.Runtime.Subtitle.Success"],
            SendDialogPhase.Failure => Texts["Send.Runtime.Subtitle.Failure"],
            _ => IsSaveToQueueSelected
                ? Texts["Send.Runtime.Subtitle.Queue"]
                : IsUsbPrintTarget
                    ? Texts["UsbPrint.Title"]
                    : SelectedPrintSubmissionMode == PrintSubmissionMode.UploadOnly
                        ? Texts["Send.Runtime.Subtitle.UploadOnly"]
                        : Texts["Send.Runtime.Subtitle.UploadStart"]
        };

    /// <summary>
    /// The USB title applies only while composing. While sending, the title names
    /// `_sendDialogTargetName` unless it is blank. Every other combination falls back to
    /// `SendDialogTitle`.
    /// </summary>
    public string SendDialogPresentationTitle =>
        (SendDialogPhase, IsUsbPrintTarget) switch
        {
            (SendDialogPhase.Compose, true) => Texts["UsbPrint.Title"],
            (SendDialogPhase.Sending, _) => string.IsNullOrWhiteSpace(_sendDialogTargetName)
                ? Texts["Send.Runtime.Title.SendingFile"]
                : Texts.Format("Send.Runtime.Title.SendingTarget", _sendDialogTargetName),
            _ => SendDialogTitle
        };

    /// <summary>
    /// Arms are tried top to bottom, so in Compose a USB target without queue save wins over the
    /// queue and mode arms. Sending falls through to the queue and mode arms too. With queue save
    /// selected, the label switches to viewing the queue after the save completes.
    /// </summary>
    public string SendPrimaryActionText =>
        SendDialogPhase switch
        {
            SendDialogPhase.Compose when IsUsbPrintTarget && !IsSaveToQueueSelected => Texts["UsbPrint.Start"],
            SendDialogPhase.Success => Texts["Send.Runtime.Action.ViewStatus"],
            SendDialogPhase.Failure => Texts["Send.Runtime.Action.Retry"],
            _ when IsSaveToQueueSelected => Texts[IsQueueSaveCompleted ? "Send.Runtime.Action.ViewQueue" : "Send.Runtime.Action.SaveQueue"],
            _ when SelectedPrintSubmissionMode == PrintSubmissionMode.UploadOnly => Texts["Send.FileOnly"],
            _ => Texts["Send.SendAndPrint"]
        };

    public string SendSecondaryActionText =>
        SendDialogPhase switch
        {
            SendDialogPhase.Success => Texts["Common.Done"],
            SendDialogPhase.Failure => Texts["Common.Close"],
            _ => Texts["Common.Cancel"]
        };

    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`, so this reads: no USB print active, and either the
    /// dialog has finished (Success or Failure, for view-status or retry), or printing can start
    /// while no printer connection is in progress.
    /// </summary>
    public bool CanInvokeSendPrimaryAction =>
        !IsUsbPrintActive && (SendDialogPhase is SendDialogPhase.Success or SendDialogPhase.Failure
            || CanStartPrint && !IsPrinterConnecting);

    /// <summary>
    /// Both mode flags are false whenever queue save is selected, whatever the submission mode.
    /// </summary>
    public bool IsSendAndStartSelected => !IsSaveToQueueSelected && SelectedPrintSubmissionMode == PrintSubmissionMode.UploadAndStart;

    public bool IsSendOnlySelected => !IsSaveToQueueSelected && SelectedPrintSubmissionMode == PrintSubmissionMode.UploadOnly;

    public bool IsSendDeviceTargetVisible => !IsSaveToQueueSelected;

    public bool IsSendSubmissionModeSelectorVisible => ShouldShowSendSubmissionModeSelector(IsQueueJobSendFlow);

    /// <summary>
    /// The queue option is hidden in queue-job and external-artifact send flows, even when the
    /// print queue is enabled.
    /// </summary>
    public bool IsSaveToQueueOptionVisible => PrintQueueEnabled && !IsQueueJobSendFlow && !IsExternalArtifactSendFlow;

    public bool HasSendFailureTechnicalDetails => !string.IsNullOrWhiteSpace(SendFailureTechnicalDetails);

    public string CurrentEngineName => SelectedPrinter?.Engine.ToString() ?? Texts["Common.NotSelected"];

    /// <summary>
    /// A null snapshot makes the lifted comparison null &gt; 0, which is false.
    /// </summary>
    public bool HasWorkspaceProject => WorkspaceSnapshot?.Objects.Count > 0;

    public string ShellDeviceStatusText
    {
        get
        {
            // An active USB job overrides all connection text. The percent uses the "0" format, so
            // 42.6 shows as "43%".
            if (HasUsbPrintJob)
            {
                return $"{UsbPrintDeviceName} · {UsbPrintStatus} · {UsbPrintPercent:0}%";
            }

            // The debug printer name is used only while debug presentation is active and one is
            // set. Otherwise the order is locked target, selected managed printer, then the
            // generic device label.
            var deviceName = IsDebugPresentationActive && _debugCurrentManagedPrinter is not null
                ? _debugCurrentManagedPrinter.DisplayName
                : LockedPrintTarget?.DisplayName
                    ?? SelectedManagedPrinter?.DisplayName
                    ?? Texts["Navigation.Device"];
            // The connecting state is checked before confirmation, so it wins while both are true.
            if (IsAutomaticPrinterConnecting)
            {
                return Texts.Format("Shell.Device.Connecting", deviceName);
            }

            if (IsPrinterConnectionConfirmed)
            {
                // Confirmed but without runtime data yet, only "connected" is shown.
                if (!IsDeviceRuntimeAvailable)
                {
                    return Texts.Format("Shell.Device.Connected", deviceName);
                }

                // The state key is built from the enum member name. A value that is not a defined
                // member, including the default taken from a null state when that default is
                // undefined, uses the Unknown key.
                return HasInternalDeviceDiagnostic
                    ? Texts.Format("Shell.Device.Checking", deviceName)
                    : Texts.Format(
                        "Shell.Device.State",
                        deviceName,
                        Texts["Printer.State." + (Enum.IsDefined(_lastDeviceRuntimeState.GetValueOrDefault()) ? _lastDeviceRuntimeState.GetValueOrDefault().ToString() : "Unknown")]);
            }

            // Unconfirmed with a locked target reads as retrying; with no locked target it reads
            // as disconnected.
            return LockedPrintTarget is not null
                ? Texts.Format("Shell.Device.Retrying", deviceName)
                : Texts["Shell.Device.Disconnected"];
        }
    }

    public bool IsShellDeviceOnline => IsPrinterConnectionConfirmed;

    public bool CanRefreshDeviceStatus =>
        LockedPrintTarget is not null
        && !IsDeviceOperationBusy;

    /// <summary>
    /// Shown only on the device workspace when the locked target uses the legacy USB protocol.
    /// </summary>
    public bool IsUsbManagementNoticeVisible =>
        IsCurrentDeviceWorkspaceVisible
        && LockedPrintTarget?.Selection.Protocol == BelrarenProtocolKind.LegacyRepRapUsb;

    /// <summary>
    /// The files and filament sections get scope notices. Other sections show "ready" only when
    /// `UsbManagementVersion` equals 1; any other value, including null, asks for an update.
    /// </summary>
    public string UsbManagementNoticeText => Texts[SelectedDeviceSection switch
    {
        "files" => "Device.Usb.FilesScope",
        "filament" => "Device.Usb.FilamentScope",
        _ => LockedPrintTarget?.UsbManagementVersion == 1
            ? "Device.Usb.ManagementReady"
            : "Device.Usb.ManagementUpdateRequired"
    }];

    /// <summary>
    /// Precedence is communication diagnostic, then device diagnostic, then fault lock, then the
    /// stored state. A null or unlisted state falls back to connecting, USB with runtime data,
    /// locked-but-unread, and finally not connected.
    /// </summary>
    public string DeviceRuntimePresentationTitle =>
        HasInternalCommunicationDiagnostic
            ? Texts["Device.Runtime.Title.CommunicationRecovering"]
            : HasInternalDeviceDiagnostic
                ? Texts["Device.Runtime.Title.Checking"]
                : IsDeviceControlLockedByFault
                    ? StructuredDeviceFaultTitle
                    : _lastDeviceRuntimeState switch
                    {
                        BelrarenPrinterState.Idle => Texts["Printer.State.Idle"],
                        BelrarenPrinterState.Starting => Texts["Printer.State.Starting"],
                        BelrarenPrinterState.Printing => Texts["Printer.State.Printing"],
                        BelrarenPrinterState.Paused => Texts["Printer.State.Paused"],
                        BelrarenPrinterState.Cancelling => Texts["Printer.State.Cancelling"],
                        BelrarenPrinterState.Finished => Texts["Printer.State.Finished"],
                        BelrarenPrinterState.Error => Texts["Printer.State.Error"],
                        BelrarenPrinterState.Offline => Texts["Printer.State.Offline"],
                        _ => IsAutomaticPrinterConnecting
                            ? Texts["Device.Runtime.Title.Connecting"]
                            : IsDeviceRuntimeAvailable && LockedPrintTarget?.Selection.Protocol == BelrarenProtocolKind.LegacyRepRapUsb
                                ? Texts["Device.Runtime.UsbConnected"]
                                : LockedPrintTarget is not null
                                    ? Texts["Device.Runtime.Title.NotRead"]
                                    : Texts["Device.Runtime.Title.NotConnected"]
                    };

    /// <summary>
    /// Uses the same precedence as the title, but its fallback has no connecting case, so while
    /// connecting without a state it shows the USB, refresh or select-printer text.
    /// </summary>
    public string DeviceRuntimePresentationDescription =>
        HasInternalCommunicationDiagnostic
            ? Texts["Device.Runtime.Description.CommunicationRecovering"]
            : HasInternalDeviceDiagnostic
                ? Texts["Device.Runtime.Description.Checking"]
                : IsDeviceControlLockedByFault
                    ? StructuredDeviceFaultAction
                    : _lastDeviceRuntimeState switch
        {
            BelrarenPrinterState.Idle => Texts["Device.Runtime.Description.Idle"],
            BelrarenPrinterState.Starting => Texts["Device.Runtime.Description.Starting"],
            BelrarenPrinterState.Printing => Texts["Device.Runtime.Description.Printing"],
            BelrarenPrinterState.Paused => Texts["Device.Runtime.Description.Paused"],
            BelrarenPrinterState.Cancelling => Texts["Device.Runtime.Description.Cancelling"],
            BelrarenPrinterState.Finished => Texts["Device.Runtime.Description.Finished"],
            BelrarenPrinterState.Error => Texts["Device.Runtime.Description.Error"],
            BelrarenPrinterState.Offline => Texts["Device.Runtime.Description.Offline"],
            _ when IsDeviceRuntimeAvailable && LockedPrintTarget?.Selection.Protocol == BelrarenProtocolKind.LegacyRepRapUsb
                => Texts["Device.Runtime.UsbTemperatureOnly"],
            _ when LockedPrintTarget is not null => Texts["Device.Runtime.Description.Refresh"],
            _ => Texts["Device.Runtime.Description.SelectPrinter"]
        };

    /// <summary>
    /// Requires runtime data and no fault. Starting, Printing, Paused and Cancelling count as an
    /// active job.
    /// </summary>
    public bool IsDeviceRuntimeJobActive =>
        IsDeviceRuntimeAvailable
        && !IsDeviceRuntimeFaulted
        && _lastDeviceRuntimeState is BelrarenPrinterState.Starting
            or BelrarenPrinterState.Printing
            or BelrarenPrinterState.Paused
            or BelrarenPrinterState.Cancelling;

    /// <summary>
    /// Only Idle and Finished, with runtime data and no fault, accept a new job.
    /// </summary>
    public bool IsDeviceRuntimeReadyForNewJob =>
        IsDeviceRuntimeAvailable
        && !IsDeviceRuntimeFaulted
        && _lastDeviceRuntimeState is BelrarenPrinterState.Idle or BelrarenPrinterState.Finished;

    /// <summary>
    /// Pending means the workspace is visible and no runtime data has arrived. A USB job on a
    /// legacy USB target is exempt, so it never shows as pending.
    /// </summary>
    public bool IsDeviceRuntimeConnectionPending =>
        IsCurrentDeviceWorkspaceVisible
        && (!HasUsbPrintJob || LockedPrintTarget?.Selection.Protocol != BelrarenProtocolKind.LegacyRepRapUsb)
        && !IsDeviceRuntimeAvailable;

    /// <summary>
    /// A null snapshot passes null temperatures to the formatter.
    /// </summary>
    public string DeviceHotendCurrentText => DeviceTemperatureText.Format(_lastDeviceRuntimeSnapshot?.HotendCurrent);

    public string DeviceBedCurrentText => DeviceTemperatureText.Format(_lastDeviceRuntimeSnapshot?.BedCurrent);

    public int DeviceBedMaximumCelsius => _deviceBedMaximumCelsius;

    /// <summary>
    /// Presets compare by exact equality, so a custom target such as 205 selects no preset button.
    /// </summary>
    public bool IsDeviceHotend180PresetSelected => DeviceHotendTargetCelsius == 180;

    public bool IsDeviceHotend200PresetSelected => DeviceHotendTargetCelsius == 200;

    public bool IsDeviceHotend210PresetSelected => DeviceHotendTargetCelsius == 210;

    public bool IsDeviceHotend220PresetSelected => DeviceHotendTargetCelsius == 220;

    public bool IsDeviceBed40PresetSelected => DeviceBedTargetCelsius == 40;

    public bool IsDeviceBed45PresetSelected => DeviceBedTargetCelsius == 45;

    public bool IsDeviceBed60PresetSelected => DeviceBedTargetCelsius == 60;

    public bool IsDeviceBed80PresetSelected => DeviceBedTargetCelsius == 80;

    /// <summary>
    /// Needs a non-blank device id on the locked target besides sign-in, visibility and no busy
    /// flags; debug presentation always disables it.
    /// </summary>
    public bool CanChangeWpcpLocalAccess =>
        IsWpcpLocalAccessVisible
        && IsDesktopAccountAuthenticated
        && !IsDebugPresentationActive
        && !IsBusy
        && !IsWpcpLocalAccessBusy
        && !string.IsNullOrWhiteSpace(LockedPrintTarget?.Selection.DeviceId);

    public string WpcpLocalAccessModeText =>
        Texts[IsWpcpPrivateMode ? "Common.PrivateMode" : "Device.PublicMode"];

    /// <summary>
    /// Pausing is allowed only while Printing; stopping, below, also allows Paused.
    /// </summary>
    public bool CanPausePrinter =>
        !IsDeviceOperationBusy
        && _deviceControlCapabilities.CanPause
        && _lastDeviceRuntimeState == BelrarenPrinterState.Printing;

    public bool CanStopPrinter =>
        !IsDeviceOperationBusy
        && _deviceControlCapabilities.CanCancel
        && _lastDeviceRuntimeState is BelrarenPrinterState.Printing or BelrarenPrinterState.Paused;

    /// <summary>
    /// Both temperature setters share the same gating; the per-state rule is left to
    /// `CanSetTemperatureInState`.
    /// </summary>
    public bool CanSetDeviceHotendTemperature =>
        !IsDeviceOperationBusy
        && _deviceControlCapabilities.CanSetHotendTemperature
        && !IsDeviceControlLockedByFault
        && !IsDeviceRuntimeBusy
        && CanSetTemperatureInState(_lastDeviceRuntimeState);

    public bool CanSetDeviceBedTemperature =>
        !IsDeviceOperationBusy
        && _deviceControlCapabilities.CanSetBedTemperature
        && !IsDeviceControlLockedByFault
        && !IsDeviceRuntimeBusy
        && CanSetTemperatureInState(_lastDeviceRuntimeState);

    /// <summary>
    /// Jogging also needs the snapshot to report all axes homed as true; a null snapshot or null
    /// flag blocks it.
    /// </summary>
    public bool CanJogDevice =>
        !IsDeviceOperationBusy
        && _deviceControlCapabilities.CanJog
        && !IsDeviceControlLockedByFault
        && !IsDeviceRuntimeBusy
        && _lastDeviceRuntimeSnapshot?.AllAxesHomed == true
        && IsIdleControlState(_lastDeviceRuntimeState);

    public bool CanHomeDevice =>
        !IsDeviceOperationBusy
        && _deviceControlCapabilities.CanHome
        && !IsDeviceControlLockedByFault
        && !IsDeviceRuntimeBusy
        && IsIdleControlState(_lastDeviceRuntimeState);

    public bool CanDisableDeviceMotors =>
        !IsDeviceOperationBusy
        && _deviceControlCapabilities.CanDisableMotors
        && !IsDeviceControlLockedByFault
        && !IsDeviceRuntimeBusy
        && IsIdleControlState(_lastDeviceRuntimeState);

    /// <summary>
    /// The snapshot's busy flag is ignored when no runtime data is available, and a null snapshot
    /// counts as not busy.
    /// </summary>
    public bool IsDeviceRuntimeBusy =>
        IsDeviceRuntimeAvailable
        && (_lastDeviceRuntimeSnapshot?.Busy ?? false);

    /// <summary>
    /// A missing target or manifest counts as not this model.
    /// </summary>
    public bool IsDeviceKcSg2002 =>
        LockedPrintTarget?.Manifest?.IsKcSg2002 ?? false;

    /// <summary>
    /// The hint appears when capability and idle state would allow jogging but the device is busy
    /// or its axes are not reported homed. It explains why `CanJogDevice` is false in that case.
    /// </summary>
    public bool IsDeviceJogHintVisible =>
        IsDeviceRuntimeAvailable
        && _deviceControlCapabilities.CanJog
        && IsIdleControlState(_lastDeviceRuntimeState)
        && (IsDeviceRuntimeBusy || _lastDeviceRuntimeSnapshot?.AllAxesHomed != true);

    /// <summary>
    /// Needs a ready-for-new-job state plus an exact, case-sensitive "PRINTER_ERROR" code.
    /// </summary>
    public bool IsDeviceLastPrintFailedVisible =>
        IsDeviceRuntimeReadyForNewJob
        && string.Equals(_lastDeviceRuntimeSnapshot?.PrinterErrorCode, "PRINTER_ERROR", StringComparison.Ordinal);

    public string DeviceLastPrintFailedText
    {
        get
        {
            var snapshot = _lastDeviceRuntimeSnapshot;
            // Leading slashes are removed, e.g. "/models/cube.gcode" becomes "models/cube.gcode";
            // a null file becomes empty.
            var file = (snapshot?.PrinterErrorFile ?? string.Empty).TrimStart('/');
            // Only these two reasons map to specific messages; any other reason, or none, yields
            // null.
            var key = snapshot?.PrinterErrorReason switch
            {
                "PRINT_FAILED" => "Device.Runtime.LastPrintFailed.GcodeFailed",
                "START_FAILED" => "Device.Runtime.LastPrintFailed.StartFailed",
                _ => null
            };
            // The specific message needs both a known reason and a non-empty file name; otherwise
            // the generic failure text is used.
            return key is not null && file.Length > 0
                ? Texts.Format(key, file)
                : Texts["Device.Runtime.LastPrintFailed"];
        }
    }

    /// <summary>
    /// Z-offset steps are 0.01 for this model and 0.05 for all others.
    /// </summary>
    public double DeviceZOffsetStep => IsDeviceKcSg2002 ? 0.01 : 0.05;

    public bool IsDeviceCameraRowVisible => !IsDeviceKcSg2002;

    public bool IsDeviceEndstopRowVisible => !IsDeviceKcSg2002;

    /// <summary>
    /// `!= false` shows the row when the target, manifest or flag is null; only an explicit false
    /// hides it.
    /// </summary>
    public bool IsDeviceFirmwareStatusRowVisible =>
        LockedPrintTarget?.Manifest?.FirmwareUpdateSupported != false;

    public bool IsDeviceFilamentScreenHintVisible =>
        IsDeviceFilamentSectionVisible
        && IsDeviceKcSg2002
        && !IsPrinterFilamentManagementVisible;

    /// <summary>
    /// File operations require a confirmed connection and no debug presentation, plus the matching
    /// printer-manager capability.
    /// </summary>
    public bool CanRefreshDeviceFiles =>
        !IsDebugPresentationActive
        && !IsBusy
        && !IsDeviceFileOperationBusy
        && IsPrinterConnectionConfirmed
        && _printerManagerCapabilities.CanListFiles;

    /// <summary>
    /// Starting a stored file also requires no fault lock and an idle control state.
    /// </summary>
    public bool CanStartDeviceFile =>
        !IsDebugPresentationActive
        && !IsBusy
        && !IsDeviceFileOperationBusy
        && IsPrinterConnectionConfirmed
        && _printerManagerCapabilities.CanStartStoredFile
        && !IsDeviceControlLockedByFault
        && IsIdleControlState(_lastDeviceRuntimeState);

    /// <summary>
    /// The cheap count check comes first, though `SelectedDeviceFileCount` still enumerates the
    /// list on every read.
    /// </summary>
    public bool CanDeleteSelectedDeviceFiles =>
        SelectedDeviceFileCount > 0
        && !IsDebugPresentationActive
        && !IsBusy
        && !IsDeviceFileOperationBusy
        && IsPrinterConnectionConfirmed
        && _printerManagerCapabilities.CanDeleteFiles;

    /// <summary>
    /// Adds the dialog's own conditions: it is open and ready, not busy, and shows no error, on top
    /// of the usual delete gating.
    /// </summary>
    public bool CanConfirmDeleteSelectedDeviceFiles =>
        IsDeviceFileDeleteConfirmationOpen
        && !IsDeviceFileDeleteDialogBusy
        && !DeviceFileDeleteConfirmationHasError
        && IsDeviceFileDeleteConfirmationReady
        && SelectedDeviceFileCount > 0
        && !IsBusy
        && !IsDeviceFileOperationBusy
        && IsPrinterConnectionConfirmed
        && _printerManagerCapabilities.CanDeleteFiles;

    /// <summary>
    /// Recounts the selected items by walking `DeviceFiles` on every read; an empty list gives 0.
    /// </summary>
    public int SelectedDeviceFileCount => DeviceFiles.Count(item => item.IsSelected);
}
