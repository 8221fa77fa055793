/*
 * Drives five areas of the main window view model: Wi-Fi provisioning and cloud registration for a
 * TINA2C printer, rotation-guide text for the workspace gizmo, an update-activation lease tied to
 * an outside process, desktop update checks and upgrades, and the USB print stop flow.
 * Provisioning fills Tina2cCloudSerial, and RegisterTina2cCloudAsync then sends that serial to the
 * cloud. Status texts are kept as DesktopDisplayMessage values and formatted against Texts, so the
 * Refresh… methods can render them again in the current language. The busy flags (IsBusy,
 * IsDesktopUpdateBusy, IsTina2cProvisioningBusy) are raised before each awaited operation and
 * cleared in finally blocks.
 */
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Workspace;
using PriraFen.Core.Printers;
using PriraFen.Core.Printers.Legacy.Belraren;
using System.Threading;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
/// <summary>
/// Sends the entered Wi-Fi credentials to the selected BLE peripheral, then scans the network for
/// the printer that joined, using the device suffix the peripheral returned. Every exit path leaves
/// a status key. The finally block clears the typed password and the busy flag whether the run
/// succeeds, fails or is cancelled.
/// </summary>
[RelayCommand]
private async Task ProvisionSelectedTina2cAsync(CancellationToken cancellationToken)
{
    // A null selection gets the same "credentials required" status as a failed
    // CanStartTina2cProvisioning check.
    if (!CanStartTina2cProvisioning || SelectedBlePeripheral is null)
    {
        SetTina2cProvisioningStatus("Tina2c.Status.CredentialsRequired");
        return;
    }
    // Provisioning works only when the BLE scanner instance also implements
    // ITina2cProvisioningService. Otherwise the command stops with an "unsupported" status and
    // changes no other state.
    if (_blePeripheralScanner is not ITina2cProvisioningService provisioning)
    {
        SetTina2cProvisioningStatus("Tina2c.Status.ProvisionUnsupported"); return;
    }
    // The success flag and serial are reset before any await, so a failed run cannot leave an
    // earlier printer's serial for registration to use.
    IsTina2cProvisioningBusy = true; IsTina2cProvisioningSucceeded = false; Tina2cCloudSerial = string.Empty; SetTina2cProvisioningStatus("Tina2c.Status.Provisioning");
    try
    {
        // The SSID is trimmed. The password is sent exactly as typed.
        var result = await provisioning.ProvisionAsync(new Tina2cProvisioningRequest(
            SelectedBlePeripheral.DeviceId,
            Tina2cWifiSsid.Trim(),
            Tina2cWifiPassword), cancellationToken);
        // The device's rejection message only goes to the trace log. The user sees the localized
        // "rejected" text.
        if (!result.Succeeded) { Trace.TraceWarning("TINA2C provisioning rejected: {0}", result.Message); SetTina2cProvisioningStatus("Tina2c.Status.ProvisionRejected"); return; }
        SetTina2cProvisioningStatus("Tina2c.Status.ReadingIdentity");
        // The printer is found by a twelve-second network scan. IsMatchingTina2c then picks the
        // first candidate whose id ends in the suffix the provisioning result returned.
        var discovered = await _printerManager.ScanAsync(TimeSpan.FromSeconds(12), cancellationToken);
        var tina2c = discovered.FirstOrDefault(candidate => IsMatchingTina2c(candidate, result.DeviceSuffix));
        if (tina2c is null) { SetTina2cProvisioningStatus("Tina2c.Status.IdentityNotFound"); return; }
        // An entry with the same device id, compared without case, is reused. This keeps the list
        // free of duplicates and makes the selection point at the instance already shown.
        var existing = DiscoveredPrinters.FirstOrDefault(candidate =>
            string.Equals(candidate.Record.DeviceId, tina2c.Record.DeviceId, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            DiscoveredPrinters.Add(tina2c);
            existing = tina2c;
        }
        SelectedDiscoveredPrinter = existing;
        // The serial is passed as a format argument. The final status key depends on whether the
        // account is signed in, and tells the user either to register now or to sign in first.
        Tina2cCloudSerial = tina2c.Record.DeviceId; IsTina2cProvisioningSucceeded = true; SetTina2cProvisioningStatus(IsDesktopAccountAuthenticated ? "Tina2c.Status.ProvisionedCanRegister" : "Tina2c.Status.ProvisionedSignIn", Tina2cCloudSerial);
    }
    catch (OperationCanceledException) { SetTina2cProvisioningStatus("Tina2c.Status.ProvisionCancelled"); }
    catch (Exception exception) { Trace.TraceWarning("TINA2C provisioning failed: {0}", exception); SetTina2cProvisioningStatus("Tina2c.Status.ProvisionFailed"); }
    finally { Tina2cWifiPassword = string.Empty; IsTina2cProvisioningBusy = false; }
}

/// <summary>
/// Refreshes the account session before registering Tina2cCloudSerial, so an expired token is
/// caught before the cloud call.
/// </summary>
[RelayCommand]
private async Task RegisterTina2cCloudAsync(CancellationToken cancellationToken)
{
    if (!IsDesktopAccountAuthenticated) { SetTina2cProvisioningStatus("Tina2c.Status.SignInRequired"); return; }
    if (!CanRegisterTina2cCloud) { SetTina2cProvisioningStatus("Tina2c.Status.IdentityRequired"); return; }
    IsTina2cProvisioningBusy = true; SetTina2cProvisioningStatus("Tina2c.Status.RefreshingSession");
    try
    {
        // The presentation is refreshed whatever the outcome, so a session lost during the refresh
        // shows up in the account UI before the check below.
        DesktopAccountOperationResult refresh = await _accountService.EnsureFreshSessionAsync(cancellationToken);
        RefreshDesktopAccountPresentation();
        // Both the refresh result and the re-read authentication state must pass. Either failing
        // reports an expired session.
        if (!refresh.Succeeded || !IsDesktopAccountAuthenticated)
        {
            SetTina2cProvisioningStatus("Tina2c.Status.SessionExpired");
            return;
        }
        SetTina2cProvisioningStatus("Tina2c.Status.Registering");
        var result = await _printerAccessService.RegisterTina2cAsync(Tina2cCloudSerial, cancellationToken);
        Trace.TraceInformation("TINA2C cloud registration result: {0}", result.Message);
        // Success with AlreadyRegistered maps to "AlreadyRegistered", other successes to
        // "Registered", and any failure to "RegistrationRejected".
        SetTina2cProvisioningStatus(result.Succeeded
            ? result.AlreadyRegistered ? "Tina2c.Status.AlreadyRegistered" : "Tina2c.Status.Registered"
            : "Tina2c.Status.RegistrationRejected");
    }
    catch (OperationCanceledException) { SetTina2cProvisioningStatus("Tina2c.Status.RegistrationCancelled"); }
    catch (Exception exception) { Trace.TraceWarning("TINA2C cloud registration failed: {0}", exception); SetTina2cProvisioningStatus("Tina2c.Status.RegistrationFailed"); }
    finally { IsTina2cProvisioningBusy = false; }
}

/// <summary>
/// A candidate matches only when all three tests pass. First, its name is "TINA2C" or its machine
/// type is "TP17", both compared without case. Second, the trimmed id ends with the suffix. Third,
/// the id parses as a printer serial whose Serial part starts with "WJ". Trimming first keeps stray
/// whitespace from breaking the suffix test. An empty suffix passes the suffix test for any id.
/// </summary>
private static bool IsMatchingTina2c(DiscoveredPrinter candidate, string deviceSuffix)
{
    var id = candidate.Record.DeviceId.Trim();
    return (string.Equals(candidate.Record.Name, "TINA2C", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(candidate.Record.MachineType, "TP17", StringComparison.OrdinalIgnoreCase)) &&
           id.EndsWith(deviceSuffix, StringComparison.OrdinalIgnoreCase) &&
           PrinterSerialQrCodeParser.TryParse(id, out var parsed) &&
           parsed.Serial.StartsWith("WJ", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// These computed Can… properties raise no notifications of their own, so the code that changes
/// their inputs calls this to refresh bindings.
/// </summary>
private void NotifyTina2cProvisioningState()
{
    OnPropertyChanged(nameof(CanStartTina2cProvisioning));
    OnPropertyChanged(nameof(CanScanTina2cWifi));
    OnPropertyChanged(nameof(CanRegisterTina2cCloud));
}

/// <summary>
/// The unformatted message is kept so RefreshTina2cProvisioningTextPresentation can render it again
/// after a language change.
/// </summary>
private void SetTina2cProvisioningStatus(string key, params object?[] arguments)
{
    _tina2cProvisioningStatusMessage = DesktopDisplayMessage.Resource(key, arguments);
    Tina2cProvisioningStatus = _tina2cProvisioningStatusMessage.Format(Texts);
}

private void RefreshTina2cProvisioningTextPresentation() =>
    Tina2cProvisioningStatus = _tina2cProvisioningStatusMessage.Format(Texts);

/// <summary>
/// Move, Rotate and Scale each have their own guide text. Any other gizmo mode falls back to the
/// object inspector description.
/// </summary>
public string WorkspaceToolOperationGuide => Texts[WorkspaceGizmoMode switch
{
    WorkspaceGizmoMode.Move => "Workspace.Guide.Move.Description",
    WorkspaceGizmoMode.Rotate => "Workspace.Guide.Rotate.Description",
    WorkspaceGizmoMode.Scale => "Workspace.Guide.Scale.Description",
    _ => "Workspace.Inspector.Description.Object"
}];
public string WorkspaceRotationGuideText
{
    get
    {
        var guide = _workspaceRotationGuide;
        // Both the axis and the precision key are needed. If the guide is null or either part is
        // missing, the "ready" text is shown instead.
        if (guide?.Axis is not { } axis || guide.PrecisionResourceKey is not { } precisionKey)
            return Texts["Workspace.Guide.Rotate.Ready"];
        // The axis goes into the template as is, while the precision key is first resolved to its
        // localized text.
        return Texts.Format("Workspace.Guide.Rotate.Current", axis, Texts[precisionKey]);
    }
}
public string WorkspaceToolGestureHint => Texts[IsRotateGizmoActive
    ? "Workspace.Guide.Rotate.Finish"
    : "Workspace.Guide.Transform.Finish"];

/// <summary>
/// The guide is kept only while the Rotate mode is active. In any other mode it is cleared, so a
/// stale axis is not shown after switching modes.
/// </summary>
public void UpdateWorkspaceRotationGuide(WorkspaceRotationGuideEventArgs guide)
{
    _workspaceRotationGuide = WorkspaceGizmoMode == WorkspaceGizmoMode.Rotate ? guide : null;
    OnPropertyChanged(nameof(WorkspaceRotationGuideText));
}

/// <summary>
/// Grants the update-activation lease to a running process. It returns false when activation is not
/// allowed, a lease already exists, the id is null, zero or negative, or GetProcessById throws
/// ArgumentException because no such process exists. On success it marks the window busy and starts
/// a watcher that ends the lease when that process exits.
/// </summary>
public bool TryBeginUpdateActivation(int? ownerProcessId)
{
    if (!CanPrepareUpdateActivation || IsUpdateActivationPrepared ||
        !ownerProcessId.HasValue || ownerProcessId <= 0)
        return false;
    Process process;
    try { process = Process.GetProcessById(ownerProcessId.Value); }
    catch (ArgumentException) { return false; }
    // The owner is stored before the watcher starts, so the watcher's later
    // EndUpdateActivation(owner) call matches it.
    _updateActivationOwner = ownerProcessId;
    _updateActivationLease = new CancellationTokenSource();
    IsBusy = true;
    OnPropertyChanged(nameof(IsUpdateActivationPrepared));
    // The watcher task is discarded on purpose. Its result comes back only through
    // EndUpdateActivation.
    _ = WatchUpdateManagerAsync(process, ownerProcessId.Value, _updateActivationLease.Token);
    return true;
}

public bool EndUpdateActivation(int? ownerProcessId)
{
    // Only the same owner id can end the lease. A null id is refused even when no owner is stored,
    // although Equals(null, null) is true.
    if (!Equals(_updateActivationOwner, ownerProcessId) || !ownerProcessId.HasValue) return false;
    _updateActivationOwner = null;
    // Cancelling before disposing wakes the watcher's WaitForExitAsync. Its filtered catch then
    // returns without calling this method a second time.
    _updateActivationLease?.Cancel();
    _updateActivationLease?.Dispose();
    _updateActivationLease = null;
    IsBusy = false;
    OnPropertyChanged(nameof(IsUpdateActivationPrepared));
    return true;
}

/// <summary>
/// The using block disposes the Process object on every exit path. When the owner exits on its own,
/// the release is marshalled to the UI thread, because EndUpdateActivation raises bound property
/// changes.
/// </summary>
private async Task WatchUpdateManagerAsync(Process process, int owner, CancellationToken token)
{
    using (process)
    {
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        await Dispatcher.UIThread.InvokeAsync(() => EndUpdateActivation(owner));
    }
}

public bool IsDesktopOnlineUpdateAvailable => _desktopUpdateCoordinator is not null;
/// <summary>
/// While busy, progress of 100 or more shows the restarting text, and lower values fill the
/// progress template (for example 42 gives the 42 % text). When idle, the plain "update now" label
/// is shown.
/// </summary>
public string DesktopUpgradeActionText => IsDesktopUpdateBusy
    ? _desktopUpgradeProgress >= 100 ? Texts["Updates.Simple.Restarting"]
    : Texts.Format("Updates.Simple.Progress", _desktopUpgradeProgress)
    : Texts["Updates.Simple.Now"];

/// <summary>
/// Refused with a busy message while CanPrepareUpdateActivation is false. Progress and the failure
/// flag are reset first, so the notice goes back from the retry text to the normal "update found"
/// text.
/// </summary>
[RelayCommand(CanExecute = nameof(CanUpgradeDesktop))]
private async Task UpgradeDesktopAsync(CancellationToken cancellationToken)
{
    if (_desktopUpdateCoordinator is null) return;
    if (!CanPrepareUpdateActivation)
    {
        SetDesktopUpdateStatus(DesktopDisplayMessage.Resource("Updates.Simple.ApplicationBusy"));
        return;
    }
    _desktopUpgradeProgress = 0;
    _desktopUpgradeFailed = false;
    OnPropertyChanged(nameof(DesktopUpdateNotice));
    IsDesktopUpdateBusy = true;
    SetDesktopUpdateStatus(DesktopDisplayMessage.Resource("Updates.Simple.Working"));
    try
    {
        // Progress<T> posts each report to the synchronization context captured when it is
        // constructed, so the progress field and its notification are updated on the thread that
        // runs this command.
        var progress = new Progress<double>(value =>
        {
            _desktopUpgradeProgress = value;
            OnPropertyChanged(nameof(DesktopUpgradeActionText));
        });
        await _desktopUpdateCoordinator.UpgradeAsync(progress, cancellationToken);
    }
    catch (OperationCanceledException)
    {
        // Cancellation leaves _desktopUpgradeFailed false, so the notice does not switch to the
        // retry wording.
        SetDesktopUpdateStatus(DesktopDisplayMessage.Resource("Settings.Update.Status.Cancelled"));
    }
    catch (Exception exception)
    {
        _desktopUpgradeFailed = true;
        OnPropertyChanged(nameof(DesktopUpdateNotice));
        SetDesktopUpdateStatus(DesktopDisplayMessage.Resource("Updates.Simple.Failed"));
        ReportDesktopUpdateFailure(exception, "upgrade");
    }
    finally { IsDesktopUpdateBusy = false; }
}

/// <summary>
/// Shows the retry notice after a failed upgrade. The version falls back to an empty string before
/// any check has stored one.
/// </summary>
public string DesktopUpdateNotice => Texts.Format(_desktopUpgradeFailed
    ? "Updates.Simple.RetryNotice" : "Updates.Found", _availableDesktopUpdateVersion ?? string.Empty);

public void StartAutomaticUpdateChecks()
{
    // Starts the monitor at most once. Calls do nothing while the task field is set or when no
    // update coordinator exists.
    if (_automaticUpdateTask is not null || _desktopUpdateCoordinator is null) return;
    _automaticUpdateTask = new AutomaticUpdateMonitor().RunAsync(
        CheckDesktopUpdatesCoreAsync, _automaticUpdateCancellation.Token);
}

public void StopAutomaticUpdateChecks() => _automaticUpdateCancellation.Cancel();

/// <summary>
/// StopAutomaticUpdateChecks only signals cancellation. This version also awaits the monitor task,
/// so the caller resumes only after that task has finished.
/// </summary>
public async Task StopAutomaticUpdateChecksAsync()
{
    StopAutomaticUpdateChecks();
    if (_automaticUpdateTask is not null)
        await _automaticUpdateTask;
}

public string DesktopUpdateStatus => _desktopUpdateStatusMessage.Format(Texts);
/// <summary>
/// Falls back to the "stable" channel name when no coordinator exists.
/// </summary>
public string DesktopUpdateChannelText => Texts.Format("Settings.Update.Channel",
    _desktopUpdateCoordinator?.Channel ?? "stable");
public string DesktopUpdateCheckButtonText => IsDesktopUpdateBusy
    ? Texts["Settings.Update.CheckingAction"] : Texts["Settings.Update.CheckAction"];

/// <summary>
/// Shared by the automatic monitor as its check delegate. Returns true only when a check completes.
/// It returns false when skipped because of a busy state or debug presentation, and also when the
/// coordinator is missing or the check is cancelled or fails.
/// </summary>
private async Task<bool> CheckDesktopUpdatesCoreAsync(CancellationToken cancellationToken)
{
    if (IsDesktopUpdateBusy || IsDebugPresentationActive) return false;
    if (_desktopUpdateCoordinator is null)
    {
        SetDesktopUpdateStatus(DesktopDisplayMessage.Resource("Settings.Update.Status.ServiceUnavailable"));
        return false;
    }

    IsDesktopUpdateBusy = true;
    // Availability is cleared before the check, so a failed or cancelled check cannot leave an
    // earlier offer showing.
    HasDesktopUpdateAvailable = false;
    try
    {
        SetDesktopUpdateStatus(DesktopDisplayMessage.Resource("Settings.Update.Status.Checking",
            _desktopUpdateCoordinator.Channel));
        // The coordinator's check runs under a 45-second limit through UpdateOperationTimeout.
        var result = await UpdateOperationTimeout.RunAsync(
            _desktopUpdateCoordinator.CheckAsync, TimeSpan.FromSeconds(45), cancellationToken);
        // The key joins channel, release sequence and product version with colons. A dismissal
        // recorded for one release therefore does not hide another release that differs in any of
        // these.
        _availableDesktopUpdate = $"{result.Channel}:{result.ReleaseSequence}:{result.ProductVersion}";
        _availableDesktopUpdateVersion = result.ProductVersion;
        // A null IsUpdateAvailable counts as "no update". Downgrades and the dismissed release are
        // also excluded.
        HasDesktopUpdateAvailable = result.IsUpdateAvailable == true && !result.IsDowngrade &&
                                    _dismissedDesktopUpdate != _availableDesktopUpdate;
        OnPropertyChanged(nameof(DesktopUpdateNotice));
        SetDesktopUpdateResultStatus(result);
        return true;
    }
    catch (OperationCanceledException)
    {
        SetDesktopUpdateStatus(DesktopDisplayMessage.Resource("Settings.Update.Status.Cancelled"));
    }
    catch (Exception exception)
    {
        // A busy coordinator gets its own message. Other failures are turned into a check-failure
        // message by DesktopUpdateFailurePresentation.
        SetDesktopUpdateStatus(exception is UpdateOperationBusyException
            ? DesktopDisplayMessage.Resource("Updates.Busy")
            : DesktopUpdateFailurePresentation.CreateCheckFailure(exception));
        ReportDesktopUpdateFailure(exception, "manual-check");
    }
    finally { IsDesktopUpdateBusy = false; }
    return false;
}

[RelayCommand(CanExecute = nameof(CanUseDesktopUpdateActions))]
private async Task OpenDesktopUpdateManagerAsync(CancellationToken cancellationToken)
{
    if (_desktopUpdateCoordinator is null)
    {
        SetDesktopUpdateStatus(DesktopDisplayMessage.Resource("Settings.Update.Status.ManagerUnavailable"));
        return;
    }

    IsDesktopUpdateBusy = true;
    SetDesktopUpdateStatus(DesktopDisplayMessage.Resource("Settings.Update.Status.OpeningManager"));
    try
    {
        await _desktopUpdateCoordinator.OpenUpdateManagerAsync(cancellationToken);
        SetDesktopUpdateStatus(DesktopDisplayMessage.Resource("Settings.Update.Status.ManagerOpened"));
    }
    catch (OperationCanceledException)
    {
        SetDesktopUpdateStatus(DesktopDisplayMessage.Resource("Settings.Update.Status.ManagerCancelled"));
    }
    catch (Exception exception)
    {
        SetDesktopUpdateStatus(DesktopUpdateFailurePresentation.CreateManagerFailure(exception));
        ReportDesktopUpdateFailure(exception, "open-manager");
    }
    finally { IsDesktopUpdateBusy = false; }
}

/// <summary>
/// Clearing the stored result stops RefreshDesktopUpdateTextPresentation from overwriting this
/// message with text built from an older check result.
/// </summary>
private void SetDesktopUpdateStatus(DesktopDisplayMessage message)
{
    _lastDesktopUpdateCheckResult = null;
    _desktopUpdateStatusMessage = message;
    OnPropertyChanged(nameof(DesktopUpdateStatus));
}

/// <summary>
/// Keeps the result, so a language change can rebuild the localized status from it instead of
/// re-formatting stale text.
/// </summary>
private void SetDesktopUpdateResultStatus(DesktopUpdateCheckResult result)
{
    _lastDesktopUpdateCheckResult = result;
    _availableDesktopUpdateVersion = result.ProductVersion;
    OnPropertyChanged(nameof(DesktopUpdateNotice));
    _desktopUpdateStatusMessage = DesktopUpdateResultPresentation.Create(result, Texts);
    OnPropertyChanged(nameof(DesktopUpdateStatus));
}

/// <summary>
/// Raises change notifications for every update text that depends on the language. If a check
/// result is stored, the status message is rebuilt from it first.
/// </summary>
private void RefreshDesktopUpdateTextPresentation()
{
    OnPropertyChanged(nameof(DesktopUpgradeActionText));
    OnPropertyChanged(nameof(DesktopUpdateNotice));
    if (_lastDesktopUpdateCheckResult is not null)
        _desktopUpdateStatusMessage = DesktopUpdateResultPresentation.Create(_lastDesktopUpdateCheckResult, Texts);
    OnPropertyChanged(nameof(DesktopUpdateStatus));
    OnPropertyChanged(nameof(DesktopUpdateChannelText));
    OnPropertyChanged(nameof(DesktopUpdateCheckButtonText));
}

/// <summary>
/// Sends crash telemetry only for exceptions the failure presentation marks as reportable. The
/// channel tag falls back to "unknown" when no check result is stored.
/// </summary>
private void ReportDesktopUpdateFailure(Exception exception, string phase)
{
    if (!DesktopUpdateFailurePresentation.ShouldReportCrash(exception)) return;
    DesktopCrashTelemetryReporter.ReportBestEffort(_crashTelemetryService, "DesktopUpdate", exception,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["phase"] = phase,
            ["channel"] = _lastDesktopUpdateCheckResult?.Channel ?? "unknown"
        });
}

/// <summary>
/// The stage name is appended to a resource prefix, so the stage "Stopping" reads
/// "UsbPrint.Stage.Stopping".
/// </summary>
public string UsbPrintStatus => Texts["UsbPrint.Stage." + _usbPrintStage];
public string UsbPowerHint => Texts[OperatingSystem.IsWindows()
    ? "UsbPrint.KeepRunning" : "UsbPrint.BeforeStart"];
/// <summary>
/// A stop can be requested once, only during an active USB print that has a control object.
/// </summary>
public bool CanRequestUsbStop => IsUsbPrintActive && _usbPrintControl is not null && !_usbPrintControl.IsStopRequested;
public bool IsDeviceOperationBusy => IsBusy || IsUsbPrintActive;
/// <summary>
/// False when no print target is locked, because the null-conditional chain yields null.
/// </summary>
public bool IsUsbPrintTarget => LockedPrintTarget?.Selection.Protocol == BelrarenProtocolKind.LegacyRepRapUsb;

[RelayCommand]
private void ConfirmUsbStop()
{
    // CanRequestUsbStop has already checked _usbPrintControl for null, which the null-forgiving
    // operator below depends on.
    if (!IsUsbStopConfirmationOpen || !CanRequestUsbStop) return;
    _usbPrintControl!.RequestStop();
    IsUsbStopConfirmationOpen = false;
    SetUsbPrintStage("Stopping");
    // RequestStop sets IsStopRequested, so CanRequestUsbStop becomes false and bindings must be
    // told.
    OnPropertyChanged(nameof(CanRequestUsbStop));
}

/// <summary>
/// Stores the stage and refreshes the USB status, the shell device status and the home print
/// presentation that shows it.
/// </summary>
private void SetUsbPrintStage(string stage)
{
    _usbPrintStage = stage;
    OnPropertyChanged(nameof(UsbPrintStatus));
    OnPropertyChanged(nameof(ShellDeviceStatusText));
    NotifyHomePrintPresentation();
}

}
