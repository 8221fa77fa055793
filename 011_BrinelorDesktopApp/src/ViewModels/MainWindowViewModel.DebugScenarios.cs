/*
 * Puts the main window view model into fixed debug presentations and supplies two static catalog
 * helpers used elsewhere. DebugShowScenarioAsync records the scenario name, marks the presentation
 * active and then dispatches on the scenario string. Each branch either sets view-model properties
 * directly or calls a helper that does. Both debug commands, and the printer-connection scenario
 * they can reach, check IsDebugTestFeatureEnabled before changing anything. The connection and
 * account scenarios copy the values they overwrite into snapshot fields, and
 * RestoreDebugPrinterConnection and RestoreDebugAccountRuntimeState put those values back and
 * clear the capture flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Accounts;
using DesktopCloudDevice = Brinelor.Desktop.Devices.ManagedPrinterDevice;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Core.Printers.Wpcp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Finds the material option an archived job should use. It first tries an exact,
    /// case-insensitive id match. Failing that, it falls back to the recorded base profile for
    /// "user:" ids. For example, materialProfile "user:abc" with baseMaterialProfile "base-1"
    /// returns the non-user option whose id is "base-1" when "user:abc" is no longer listed. It
    /// never returns null: every miss becomes an InvalidOperationException whose message starts
    /// with archiveLabel.
    /// </summary>
    internal static SlicerPresetOption ResolveArchivedMaterialProfile(
        IReadOnlyList<SlicerPresetOption> materials,
        string materialProfile,
        string? baseMaterialProfile,
        string archiveLabel)
    {
        // The three guards throw ArgumentNullException for null and ArgumentException for empty or
        // whitespace strings. baseMaterialProfile is not checked here because it may legitimately
        // be absent.
        ArgumentNullException.ThrowIfNull(materials);
        ArgumentException.ThrowIfNullOrWhiteSpace(materialProfile);
        ArgumentException.ThrowIfNullOrWhiteSpace(archiveLabel);

        // The direct match searches all options, user configurations included. A surviving user
        // profile therefore wins over any base lineage.
        var ownedMaterial = materials.FirstOrDefault(option =>
            string.Equals(option.Id, materialProfile, StringComparison.OrdinalIgnoreCase));
        if (ownedMaterial is not null)
        {
            return ownedMaterial;
        }
        // The fallback applies only when the id carries the "user:" prefix (in any case) and a
        // base id was recorded. A user id with a blank base skips this block and reaches the
        // generic "profile missing" exception below.
        if (materialProfile.StartsWith("user:", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(baseMaterialProfile))
        {
            // Only built-in options qualify as lineage. A user configuration whose id happens to
            // equal the base id is ignored.
            var builtInLineage = materials.FirstOrDefault(option =>
                !option.IsUserConfiguration &&
                string.Equals(option.Id, baseMaterialProfile, StringComparison.OrdinalIgnoreCase));
            if (builtInLineage is not null)
            {
                return builtInLineage;
            }
            // The user profile is gone and its recorded base is also missing or is itself a user
            // configuration. The message includes the base id that could not be resolved.
            throw new InvalidOperationException(
                $"{archiveLabel}引用的用户耗材配置已不存在，且记录的内置基线也不可用：{baseMaterialProfile}");
        }
        // Reached for any non-"user:" id that has no exact match, and for "user:" ids that have no
        // recorded base.
        throw new InvalidOperationException(
            $"{archiveLabel}引用的材料 Profile 已不存在：{materialProfile}");
    }

    /// <summary>
    /// Builds the printer profile catalog from a fixed list of twelve entries. It keeps only those
    /// that PrinterReleasePolicy allows for the given channel, or for
    /// PrinterReleasePolicy.BuildChannel when releaseChannel is null. The result is sorted by
    /// display name, ignoring case. An empty array is possible if the policy rejects every entry.
    /// </summary>
    internal static IReadOnlyList<PrinterProfileOption> CreatePrinterProfiles(string? releaseChannel = null)
    {
        // All entries use the same engine kind; the other positional values differ per entry.
        // Insertion order does not matter, because the OrderBy below fixes the final order.
        return new[]
        {
            new PrinterProfileOption("ME40", SlicerEngineKind.Orca, "ME40", null, "Generic PLA @ME40", "0.20mm Normal @ME40", "ME40", 1, true, null, 1, false, false),
            new PrinterProfileOption("TINA2S", SlicerEngineKind.Orca, "TINA2S", null, "Generic PLA @TINA2S", "0.20mm Normal @TINA2S", "TINA2S", 1, true, null, 1, false, true),
            new PrinterProfileOption("TINA2S V14", SlicerEngineKind.Orca, "TINA2SV14", null, "Official PLA @TINA2SV14", "process template @TINA2SV14 0.4 nozzle", "TINA2SV14 0.4 nozzle", 1, true, null, 1, false, true),
            new PrinterProfileOption("TINA2Plus", SlicerEngineKind.Orca, "TINA2Plus", null, "Generic PLA @TINA2Plus", "0.20mm Normal @TINA2Plus", "TINA2Plus", 1, true, null, 1, false, true),
            new PrinterProfileOption("TINA2PlusV4", SlicerEngineKind.Orca, "TINA2PlusV4", null, "Official PLA @TINA2PlusV4", "0.25mm Normal @TINA2PlusV4", "NANJIN Plus V4 0.4 nozzle", 1, true, null, 1, false, true),
            new PrinterProfileOption("TINA2C", SlicerEngineKind.Orca, "TINA2C", null, "Generic PLA @TINA2C", "0.20mm Normal @TINA2C", "TINA2C", 1, true, null, 1, false, false),
            new PrinterProfileOption("TINA2", SlicerEngineKind.Orca, "TINA2", null, "Generic PLA @TINA2", "0.20mm Normal @TINA2", "TINA2", 1, true, null, 1, false, false),
            new PrinterProfileOption("X40", SlicerEngineKind.Orca, "X40", null, "Generic PLA @X40", "0.20mm Normal @X40", "X40", 2, true, null, 2, false, true),
            new PrinterProfileOption("Starry Plus", SlicerEngineKind.Orca, "Starry Plus", null, "Generic PLA @Starry Plus", "0.20mm Normal @Starry Plus", "Starry Plus", 1, true, null, 1, false, true),
            new PrinterProfileOption("Starry Pro", SlicerEngineKind.Orca, "Starry Pro", null, "Generic PLA @Starry Pro", "0.20mm Normal @Starry Pro", "Starry Pro", 1, true, null, 1, false, true),
            new PrinterProfileOption("TINA3", SlicerEngineKind.Orca, "TINA3", null, "Generic PLA @TINA3", "0.20mm Standard @TINA3", "TINA3 0.4 nozzle", 1, true, null, 1, false, true),
            new PrinterProfileOption(
                "TINA3Pro",
                SlicerEngineKind.Orca,
                "TINA3Pro",
                null,
                "Generic PLA @TINA3Pro",
                "0.20mm Standard @TINA3Pro",
                "TINA3Pro 0.4 nozzle",
                1,
                true,
                null,
                4,
                true,
                true)
        }
        .Where(profile => PrinterReleasePolicy.IsAvailable(
            profile.ProfileDirectoryName,
            releaseChannel ?? PrinterReleasePolicy.BuildChannel))
        .OrderBy(profile => profile.DisplayName, StringComparer.OrdinalIgnoreCase)
        .ToArray();
    }

    /// <summary>
    /// Returns the absolute form of profileRoot. Path.GetFullPath resolves a relative root against
    /// the process's current directory and normalizes segments such as "..".
    /// </summary>
    private static string ResolvePrinterProfileDirectory(
        string profileRoot,
        PrinterProfileOption printer)
    {
        return Path.GetFullPath(profileRoot);
    }

    /// <summary>
    /// Stages a send-dialog preflight against an isolated loopback LAN target. A remote managed
    /// printer is also selected, and the method then checks that preflight still allows printing.
    /// The "loading" state stops early, after only showing the probing status. Any other state
    /// writes a temporary G-code artifact, locks the target, opens the compose dialog and awaits
    /// RefreshSendPreflightAsync. It throws if CanStartPrint comes back false.
    /// </summary>
    private async Task ShowDebugPrinterConnectionAsync(string state, CancellationToken cancellationToken)
    {
        // IsDebugPresentationActive is set by DebugShowScenarioAsync just before this call.
        // Calling the method outside a scenario therefore does nothing.
        if (!IsDebugTestFeatureEnabled || !IsDebugPresentationActive)
        {
            return;
        }

        // The capture happens before any property is overwritten, including on the "loading" path.
        // RestoreDebugPrinterConnection can then put back the original target and artifact in both
        // cases.
        _debugConnectionCaptured = true;
        _debugConnectionOriginalTarget = LockedPrintTarget;
        _debugConnectionOriginalArtifact = _externalArtifactReference;
        ShowDebugManagedPrinterInformationState();
        // The loading state only shows the probing spinner and status. No temp file is created, so
        // the artifact path stays as it was.
        if (state == "loading")
        {
            IsPrinterConnecting = true;
            SetProtocolStatus("Device.Protocol.Probing");
            return;
        }

        // The "N" format gives 32 hex digits without hyphens. Each run therefore gets a distinct
        // file under the temp directory, and the restore step deletes it later.
        _debugConnectionArtifactPath = Path.Combine(
            Path.GetTempPath(),
            $"brinelor-connection-{Guid.NewGuid():N}.gcode");
        await File.WriteAllTextAsync(
            _debugConnectionArtifactPath,
            "G90\nG1 X1 Y1\n",
            cancellationToken);
        // The hash is computed over the bytes read back from disk, so it matches the file exactly
        // as written. Convert.ToHexString produces uppercase hex.
        var artifactSha256 = Convert.ToHexString(SHA256.HashData(
            await File.ReadAllBytesAsync(_debugConnectionArtifactPath, cancellationToken)));
        // The artifact reference must be replaced before the locked target and the preflight
        // below, because the preflight runs against this artifact.
        _externalArtifactReference = new PrintArtifactReference(
            "connection-regression",
            _debugConnectionArtifactPath,
            artifactSha256,
            true,
            "TINA2C");
        // The target uses a loopback address with debug identifiers. The preflight therefore runs
        // against a local, non-printing endpoint.
        LockedPrintTarget = new PrintDispatchTarget(
            "LAN B",
            "TINA2C",
            new BelrarenProtocolSelection(
                BelrarenProtocolKind.LegacyOctoLikeHttp,
                "http://127.0.0.1/",
                "DEBUG-LAN-B",
                true,
                "Debug isolated target"),
            true,
            null,
            null,
            null,
            HighDensityMeshTriangleThreshold,
            5060,
            5050,
            true);
        // A remote device is selected on purpose while the LAN target is locked. The check after
        // the preflight then shows whether that sidebar selection leaks into the LAN decision.
        SelectedManagedPrinter = new DesktopCloudDevice(
            "DEBUG-REMOTE-A",
            "DEBUG-REMOTE-A",
            "Remote A",
            "TINA2C",
            null,
            "debug-cloud-a",
            false,
            true,
            DateTimeOffset.UtcNow);
        // These flags put the send dialog into direct compose mode for an existing artifact: no
        // queue flow, no queue save, no external-artifact flow, no connection chooser. The
        // submission mode is upload-only, and send-only is still selectable.
        IsQueueJobSendFlow = false;
        IsSaveToQueueSelected = false;
        IsExternalArtifactSendFlow = false;
        SelectedPrintSubmissionMode = PrintSubmissionMode.UploadOnly;
        CanSelectSendOnly = true;
        SendDialogPhase = SendDialogPhase.Compose;
        IsSendConnectionChooserVisible = false;
        IsSendDialogOpen = true;
        ApplyNavigationState("slice");
        // The preflight has to run after every property above is set, because it reads the locked
        // target, the artifact and the dialog mode.
        await RefreshSendPreflightAsync(cancellationToken);
        // Throwing here faults the task returned to the scenario command, so the regression shows
        // up as a failed command rather than a silently disabled button.
        if (!CanStartPrint)
        {
            throw new InvalidOperationException("局域网预检错误地受旧侧栏远程设备影响。");
        }
    }

    /// <summary>
    /// Undoes ShowDebugPrinterConnectionAsync. It does nothing unless a capture is pending, which
    /// makes repeated calls harmless.
    /// </summary>
    private void RestoreDebugPrinterConnection()
    {
        if (!_debugConnectionCaptured)
        {
            return;
        }
        LockedPrintTarget = _debugConnectionOriginalTarget;
        _debugConnectionCaptured = false;
        _externalArtifactReference = _debugConnectionOriginalArtifact;
        // Advancing the preflight version and forcing CanStartPrint to false leaves the send state
        // unconfirmed after the restore, instead of carrying over the debug preflight's result.
        _sendPreflightVersion++;
        CanStartPrint = false;
        IsPrinterConnecting = false;
        // The path is null after the "loading" state, so there is nothing to delete. File.Delete
        // does not throw when the file is already gone. Clearing the field keeps a second restore
        // from touching the same path.
        if (_debugConnectionArtifactPath is not null)
        {
            File.Delete(_debugConnectionArtifactPath);
            _debugConnectionArtifactPath = null;
        }
    }

    /// <summary>
    /// The ordinal prefix match covers all seven "send-dialog…" scenario names handled in
    /// DebugShowScenarioAsync.
    /// </summary>
    private bool IsDebugSendDialogPresentationActive =>
        IsDebugPresentationActive && DebugPresentationName.StartsWith("send-dialog",
            StringComparison.Ordinal);

    /// <summary>
    /// The default presenter ignores its bool argument and always returns a faulted task. Callers
    /// see an InvalidOperationException unless this internal setter installs a different delegate.
    /// </summary>
    internal Func<bool, Task> DebugGCodeExportPresenter { get; set; } =
        _ => Task.FromException(new InvalidOperationException(
            "Legacy G-code export is an isolated Debug regression adapter."));

    /// <summary>
    /// DebugOpenPageAsync, DebugShowScenarioAsync and ShowDebugPrinterConnectionAsync all check
    /// this flag first, so it is the single switch for the debug scenarios in this file.
    /// </summary>
    public bool IsDebugTestFeatureEnabled => false;

    /// <summary>
    /// Stop confirmation is offered only outside debug presentations. The "stop-confirmation"
    /// scenario sets the pending flag while the presentation is active, so its dialog shows but
    /// cannot confirm.
    /// </summary>
    public bool CanConfirmStopPrinter =>
        IsStopPrinterConfirmationPending && !IsDebugPresentationActive;

    /// <summary>
    /// The MVVM toolkit generates an async command for this method with the "Async" suffix dropped.
    /// Its string parameter is the page key, and the command's cancellation token is passed
    /// through.
    /// </summary>
    [RelayCommand]
    private Task DebugOpenPageAsync(
        string page,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before anything else, so a cancelled invocation changes no
        // state.
        cancellationToken.ThrowIfCancellationRequested();
        // Pages outside DebugPreviewPageKeys are ignored, as is every page when the debug flag is
        // off.
        if (!IsDebugTestFeatureEnabled ||
            !DebugPreviewPageKeys.Contains(page))
        {
            return Task.CompletedTask;
        }

        // The previous debug presentation is reset before navigating, so overlays from an earlier
        // scenario do not stay on the new page.
        ResetDebugPresentationState(false);
        // "cad-editor" is not a navigation target of its own. It opens the design editor and
        // navigates to "design".
        if (page == "cad-editor")
        {
            IsDesignEditorOpen = true;
            ApplyNavigationState("design");
            return Task.CompletedTask;
        }

        ApplyNavigationState(page);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Also exposed as a toolkit-generated async command that takes the scenario name. Only the two
    /// printer-connection scenarios return a real async task. Every other branch completes
    /// synchronously and returns Task.CompletedTask.
    /// </summary>
    [RelayCommand]
    private Task DebugShowScenarioAsync(
        string scenario,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsDebugTestFeatureEnabled)
        {
            return Task.CompletedTask;
        }

        // The state is reset before the name and active flag are set. IsDebugPresentationActive is
        // therefore true while each branch runs, which ShowDebugPrinterConnectionAsync requires.
        ResetDebugPresentationState(false);
        DebugPresentationName = scenario;
        IsDebugPresentationActive = true;
        // Unknown scenario names reach the default branch, which calls
        // ResetDebugPresentationState(true) after the name and active flag have already been set.
        switch (scenario)
        {
            // These two cases return the connection task directly, so its exceptions and its
            // awaiting reach the command instead of being dropped.
            case "printer-connection-loading":
                return ShowDebugPrinterConnectionAsync("loading", cancellationToken);
            case "printer-connection-preflight":
                return ShowDebugPrinterConnectionAsync("preflight", cancellationToken);
            case "mode-selection":
                IsModeSelectionVisible = true;
                break;
            case "login":
                IsLoginDialogOpen = true;
                break;
            case "account-runtime-invalid":
                ShowDebugAccountRuntimeState(DesktopAccountOperationCode.AuthenticationRejected);
                break;
            case "account-runtime-rejected":
                ShowDebugAccountRuntimeState(DesktopAccountOperationCode.CredentialsRejected);
                break;
            case "account-runtime-refresh":
                ShowDebugAccountRuntimeState(DesktopAccountOperationCode.SessionExpired);
                break;
            case "account-runtime-unavailable":
                ShowDebugAccountRuntimeState(DesktopAccountOperationCode.ServiceUnavailable);
                break;
            case "application-settings-ready":
                ShowDebugApplicationSettingsState("ready");
                break;
            case "application-settings-saved":
                ShowDebugApplicationSettingsState("saved");
                break;
            case "application-settings-reset":
                ShowDebugApplicationSettingsState("reset");
                break;
            case "application-settings-failure":
                ShowDebugApplicationSettingsState("failure");
                break;
            case "quick-print":
                // The wizard is started before NotifyQuickPrintPresentation, so the notification
                // reflects the wizard's new step.
                _quickPrintWizard.Start();
                NotifyQuickPrintPresentation();
                break;
            // Four audit scenarios share one setup: the first history job is marked failed and the
            // first queue job submitting. They then diverge only in the extra cancel step and the
            // final navigation.
            case "audit-third-device-history":
            case "audit-third-queue":
            case "audit-fourth-cancelled":
            case "audit-third-history":
                ShowDebugDeviceDocumentationState();
                // Records are copied with a `with` expression and written back by index. Indexing
                // [0] requires HistoryJobs and QueueJobs to each hold at least one entry at this
                // point.
                var failedDebugJob = HistoryJobs[0] with
                {
                    State = LocalPrintJobState.Failed,
                    MessageCode = "dispatch.timeout",
                    Message = "原始超时诊断，仅供技术详情查看"
                };
                HistoryJobs[0] = failedDebugJob;
                SelectedHistoryJob = failedDebugJob;
                var previewingDebugJob = QueueJobs[0] with
                {
                    State = LocalPrintJobState.Submitting,
                    MessageCode = "jobs.preflight",
                    Message = "正在执行发送前检查"
                };
                QueueJobs[0] = previewingDebugJob;
                SelectedQueueJob = previewingDebugJob;
                // Only the cancelled scenario overrides the submitting copy just stored.
                // SelectedQueueJob is re-read from the list so that it points at the entry
                // actually stored.
                if (scenario == "audit-fourth-cancelled")
                {
                    var cancelledDebugJob = QueueJobs[0] with
                    {
                        State = LocalPrintJobState.Cancelled,
                        MessageCode = "jobs.send_cancelled",
                        Message = "Stopped waiting for the send result"
                    };
                    QueueJobs[0] = cancelledDebugJob;
                    SelectedQueueJob = QueueJobs[0];
                }
                // The device-scoped job lists are refreshed after both collections change, so they
                // see the replaced entries.
                RefreshDeviceScopedJobs();
                // The device-history scenario opens the device page on its task section, segment
                // 1, and leaves the switch before the generic navigation below.
                if (scenario == "audit-third-device-history")
                {
                    ApplyNavigationState("device");
                    SelectedDeviceSection = "tasks";
                    SelectedDeviceTaskSegment = 1;
                    break;
                }
                // The queue and cancelled scenarios go to "queue". Of the four shared names, only
                // "audit-third-history" reaches "history".
                ApplyNavigationState(scenario is "audit-third-queue" or "audit-fourth-cancelled" ? "queue" : "history");
                break;
            case "audit-fourth-gallery-detail":
            case "audit-fourth-gallery":
                // The detail flag is true only for "audit-fourth-gallery-detail", the one name in
                // this pair ending with "-detail".
                ShowFourthAuditGallery(scenario.EndsWith("-detail", StringComparison.Ordinal));
                break;
            case "audit-fourth-modifier":
                ShowFourthAuditModifier();
                break;
            // Both scenarios show the management section with exactly one boot log entry, which
            // has empty detail text, and select that entry.
            case "audit-third-temperature":
            case "audit-third-empty-log":
                ShowDebugDeviceDocumentationState();
                SelectedDeviceSection = "management";
                DeviceLogs.Clear();
                DeviceLogs.Add(new PrinterDeviceLogEntry(
                    PrinterDeviceLogKind.Boot,
                    1,
                    "设备未提供日志内容",
                    "",
                    null,
                    "Local",
                    null));
                SelectedDeviceLog = DeviceLogs[0];
                break;
            case "audit-third-empty-workspace":
            case "audit-third-fit-workspace":
                // The current snapshot and the array editor's open state are kept in fields before
                // the workspace is replaced with a fresh empty snapshot.
                _thirdAuditOriginalSnapshot = WorkspaceSnapshot;
                _thirdAuditArrayEditorWasOpen = IsWorkspaceArrayEditorOpen;
                WorkspaceSnapshot = new ModelWorkspaceService().CreateSnapshot();
                if (scenario == "audit-third-fit-workspace")
                {
                    // The fit variant replaces the empty snapshot with a 100 × 120 × 150 build
                    // volume holding one object whose bounds run from 0 to 10 on each axis. This
                    // object easily fits.
                    var originalFitDebugSnapshot = WorkspaceSnapshot with
                    {
                        BuildVolume = new BuildVolume(100, 120, 150),
                        Objects =
                        [
                            new ModelWorkspaceObject(
                                Guid.NewGuid(),
                                "audit.stl",
                                "audit.stl",
                                GalleryPageSize,
                                ModelTransformState.Identity,
                                new ModelBounds(0, 0, 0, 10, 10, 10),
                                new Dictionary<string, string>(),
                                false,
                                null,
                                null,
                                true,
                                false)
                        ]
                    };
                    // A second `with` adds a validation result on top of the fitted snapshot,
                    // leaving the build volume and objects unchanged.
                    WorkspaceSnapshot = originalFitDebugSnapshot with
                    {
                        Validation = new WorkspaceValidation(true, "原始工作区校验说明")
                    };
                }
                ApplyNavigationState("slice");
                IsWorkspaceArrayEditorOpen = true;
                break;
            case "audit-third-warp":
            case "audit-third-clog":
                OpenFailureDiagnosis();
                // Only "audit-third-warp" selects "warp"; the other name in this pair selects
                // "clog".
                SelectFailureSymptom(scenario == "audit-third-warp" ? "warp" : "clog");
                break;
            // The wizard is advanced one step past start, to printer selected, before the
            // presentation is notified.
            case "localization-audit-recent":
                _quickPrintWizard.Start();
                _quickPrintWizard.PrinterSelected();
                NotifyQuickPrintPresentation();
                break;
            case "localization-audit-device":
                ShowDebugDeviceDocumentationState();
                DeviceLogs.Clear();
                // The structured fault is built with fixed identifiers and a JSON element
                // serialized from an anonymous object. It is attached to a single error log entry
                // that is then selected.
                var debugLogFault = new WpcpV2FaultEvent(
                    "audit/1",
                    "audit/1",
                    "cleared",
                    "critical",
                    "CORE.THERMAL.HOTEND.HEATING_FAILED",
                    "thermal",
                    "hotend",
                    "service_required",
                    "HELP.CORE.THERMAL.HOTEND.HEATING_FAILED",
                    "core",
                    1,
                    1,
                    global::System.Text.Json.JsonSerializer.SerializeToElement(new { fixture = 1 }),
                    "status_bar");
                DeviceLogs.Add(new PrinterDeviceLogEntry(
                    PrinterDeviceLogKind.Error,
                    1,
                    "CORE.THERMAL.HOTEND.HEATING_FAILED",
                    "{\"fixture\":true}",
                    Source: "Local",
                    FaultEvent: debugLogFault));
                SelectedDeviceLog = DeviceLogs[0];
                // The endstop summary comes from a fixed snapshot stamped with the current UTC
                // time, so the summary reflects only these hard-coded flags.
                DeviceEndstopSummary = BuildEndstopSummary(new PrinterEndstopSnapshot(
                    true,
                    false,
                    false,
                    false,
                    false,
                    false,
                    true,
                    false,
                    DateTimeOffset.UtcNow));
                break;
            case "quick-print-checks":
                ShowDebugQuickPrintChecks();
                break;
            // The wizard steps run in order (start, printer, model, slice completed), and each
            // preview text is set before NotifyQuickPrintPresentation so that one notification
            // covers the finished state.
            case "quick-print-preview":
                _quickPrintWizard.Start();
                _quickPrintWizard.PrinterSelected();
                _quickPrintWizard.ModelSelected();
                _quickPrintWizard.SliceCompleted("debug-preview-ready-id");
                PreviewLayerCountText = "128 层";
                PreviewTotalTimeText = "01:42:18";
                PreviewFilamentLengthText = "12.6 m";
                NotifyQuickPrintPresentation();
                break;
            // Each send-dialog scenario maps to one state string for ShowDebugSendDialog, and all
            // of them match IsDebugSendDialogPresentationActive.
            case "send-dialog":
                ShowDebugSendDialog("ready");
                break;
            case "send-dialog-queue":
                ShowDebugSendDialog("queue");
                break;
            case "send-dialog-warning":
                ShowDebugSendDialog("warning");
                break;
            case "send-dialog-blocked":
                ShowDebugSendDialog("blocked");
                break;
            case "send-dialog-progress":
                ShowDebugSendDialog("progress");
                break;
            case "send-dialog-success":
                ShowDebugSendDialog("success");
                break;
            case "send-dialog-failure":
                ShowDebugSendDialog("failure");
                break;
            case "failure-diagnosis":
                OpenFailureDiagnosis();
                break;
            // The confirmation expires five minutes from now. While the debug presentation stays
            // active, CanConfirmStopPrinter remains false even though the dialog is open and
            // pending.
            case "stop-confirmation":
                _stopPrinterConfirmationExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5);
                IsStopPrinterConfirmationPending = true;
                IsStopPrinterConfirmationOpen = true;
                break;
            case "workspace-loading":
                ApplyNavigationState("slice");
                WorkspaceLoadingTitle = "正在加载大型切片工程";
                WorkspaceLoadingStage = "Debug 展示：正在恢复模型、平台和切片参数";
                IsWorkspaceLoading = true;
                break;
            case "slice-progress":
                ApplyNavigationState("slice");
                SetLocalizedStatus("Notification.DebugSlicing");
                SetLocalizedResultSummary("Notification.PathPreparing");
                ProgressPercent = 42;
                IsBusy = true;
                ShowSliceStatusNotification(true);
                break;
            case "localization-audit-move":
                ApplyNavigationState("slice");
                SetLocalizedStatus("Workspace.Operation.Moved", false, 1, 2, 3);
                SetLocalizedResultSummary("Slice.Batch.Item.State.Failed");
                ShowSliceStatusNotification(true);
                break;
            // The numeric arguments are passed through to the localized status text as given,
            // including a negative value and a fractional one.
            case "audit-sixth-face":
                ApplyNavigationState("slice");
                SetLocalizedStatus("Workspace.Status.FacePlacedDetailed", false, -10.25, 0d, 179.5, 0.9999);
                ShowSliceStatusNotification(true);
                break;
            case "audit-sixth-auto":
                ApplyNavigationState("slice");
                SetLocalizedStatus("Workspace.Status.AutoOriented", false, -90d, 0d, 180d, 123.45);
                ShowSliceStatusNotification(true);
                break;
            case "audit-sixth-adhesion":
                OpenFailureDiagnosis();
                SelectFailureSymptom("adhesion");
                break;
            case "localization-audit-measure":
                ApplyNavigationState("slice");
                SetLocalizedStatus("Slice.Measurement.Result", false, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10);
                ShowSliceStatusNotification(true);
                break;
            case "localization-audit-array":
                ApplyNavigationState("slice");
                SetLocalizedStatus("Workspace.Status.ArrayCompleted", false, Texts["Workspace.Array.Grid"], 1, 4, 4);
                ShowSliceStatusNotification(true);
                break;
            // The failure case sets progress to 0 and fills the status, summary, failure message
            // and details before the notification is shown.
            case "slice-failed":
                ApplyNavigationState("slice");
                SetLocalizedStatus("Notification.SlicingFailed", isFailure: true);
                SetLocalizedResultSummary("Notification.OutOfBoundsSummary");
                SetSlicingFailureMessage(DesktopDisplayMessage.Resource("Notification.OutOfBoundsTitle"));
                SetSlicingFailureDetails(DesktopDisplayMessage.Resource("Notification.DebugErrorDetails"));
                ProgressPercent = 0;
                ShowSliceStatusNotification(true);
                break;
            case "slicing-operation-single":
                ShowDebugSlicingOperationPresentation(false);
                break;
            case "slicing-operation-batch":
                ShowDebugSlicingOperationPresentation(true);
                break;
            case "slicing-paint":
                ShowDebugSlicingPaintPresentation();
                break;
            case "print-preparation-checks":
                ShowDebugPrintPreparationChecks();
                break;
            case "parameter-preset-runtime":
                ShowDebugParameterPresetPresentation();
                break;
            case "online-template-runtime":
                ShowDebugOnlineTemplateRuntimePresentation();
                break;
            case "modeling-task-runtime":
                ShowDebugModelingTaskPresentation();
                break;
            case "cad-long-copy":
                IsDesignEditorOpen = true;
                ApplyNavigationState("design");
                CadEditor.PresentDynamicLocalizationFixture();
                break;
            case "software-update-ready":
                ShowDebugDesktopUpdateState("ready");
                break;
            case "software-update-checking":
                ShowDebugDesktopUpdateState("checking");
                break;
            case "software-update-result":
                ShowDebugDesktopUpdateState("result");
                break;
            case "software-update-failure":
                ShowDebugDesktopUpdateState("failure");
                break;
            // The four plain device states share one helper. Only the state, progress value and
            // label change; the non-idle states all use 38 as the progress value.
            case "device-idle":
                ShowDebugDeviceState(BelrarenPrinterState.Idle, 0, "空闲");
                break;
            case "device-printing":
                ShowDebugDeviceState(BelrarenPrinterState.Printing, 38, "打印中");
                break;
            case "device-paused":
                ShowDebugDeviceState(BelrarenPrinterState.Paused, 38, "已暂停");
                break;
            case "device-error":
                ShowDebugDeviceState(BelrarenPrinterState.Error, 38, "错误");
                break;
            // The four structured-fault scenarios each pass fixed fault fields to
            // ShowDebugStructuredDeviceFault, in the same argument order.
            case "device-fault-critical":
                ShowDebugStructuredDeviceFault(
                    "CORE.THERMAL.HOTEND.RUNAWAY",
                    "critical",
                    "thermal",
                    "hotend",
                    "service_required",
                    "fault.thermal.hotend.runaway",
                    "core-debug-thermal-001",
                    3);
                break;
            case "device-fault-error":
                ShowDebugStructuredDeviceFault(
                    "CORE.MOTION.HOMING.X_FAILED",
                    "error",
                    "motion",
                    "x_axis",
                    "user_action",
                    "fault.motion.homing.x_failed",
                    "core-debug-motion-001",
                    2);
                break;
            case "device-fault-warning":
                ShowDebugStructuredDeviceFault(
                    "FILAMENT.RUNOUT",
                    "warning",
                    "filament",
                    "extruder",
                    "user_action",
                    "fault.filament.runout",
                    "wifi-debug-filament-001",
                    1);
                break;
            case "device-fault-internal":
                ShowDebugStructuredDeviceFault(
                    "CORE.EEPROM.READ_FAILED",
                    "error",
                    "internal",
                    "eeprom",
                    "service_required",
                    "internal.core.eeprom.read_failed",
                    "core-debug-eeprom-001",
                    1);
                break;
            case "device-documentation":
                ShowDebugDeviceDocumentationState();
                break;
            case "device-file-delete-confirmation":
                ShowDebugDeviceFileDeleteState("confirmation");
                break;
            case "device-file-delete-progress":
                ShowDebugDeviceFileDeleteState("progress");
                break;
            case "device-file-delete-result":
                ShowDebugDeviceFileDeleteState("result");
                break;
            case "device-information":
                ShowDebugManagedPrinterInformationState();
                break;
            case "device-offline":
                SeedDebugManagedPrinterCatalog(true);
                ApplyNavigationState("device");
                SelectedDeviceSection = "status";
                // These two underscore fields are assigned directly, with no property
                // notification. NotifyDeviceControlState is called last, so the UI reads them
                // together with the four property values set here.
                _lastDeviceRuntimeState = BelrarenPrinterState.Offline;
                _deviceControlCapabilities = PrinterControlCapabilities.None;
                IsPrinterConnectionConfirmed = false;
                IsDeviceRuntimeAvailable = false;
                DeviceRuntimeStatusText = "Debug 展示 · 设备离线";
                DeviceControlStatusText = "展示状态不会开放任何设备写操作";
                NotifyDeviceControlState();
                break;
            default:
                ResetDebugPresentationState(true);
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows the login dialog with a failed account operation result for the given code. Only the
    /// first call since the last restore snapshots the current message, notice kind and busy flag.
    /// Switching between account scenarios therefore keeps the state from before the first one.
    /// </summary>
    private void ShowDebugAccountRuntimeState(DesktopAccountOperationCode code)
    {
        if (!_debugAccountRuntimeSnapshotCaptured)
        {
            _debugAccountRuntimeMessageSnapshot = _desktopLoginDisplayMessage;
            _debugAccountRuntimeNoticeSnapshot = _desktopLoginMessageNoticeKind;
            _debugAccountRuntimeBusySnapshot = IsDesktopAccountBusy;
            _debugAccountRuntimeSnapshotCaptured = true;
        }
        IsDesktopAccountBusy = false;
        // Only CredentialsRejected carries status 401; every other code passes a null status.
        SetDesktopAccountOperationResult(new DesktopAccountOperationResult(
            false,
            code,
            code == DesktopAccountOperationCode.CredentialsRejected ? 401 : null));
        IsLoginDialogOpen = true;
    }

    /// <summary>
    /// Undoes ShowDebugAccountRuntimeState and does nothing if no snapshot is held. The raw fields
    /// are written directly, so RefreshDesktopAccountTextPresentation is called at the end to
    /// update the visible text.
    /// </summary>
    private void RestoreDebugAccountRuntimeState()
    {
        if (!_debugAccountRuntimeSnapshotCaptured)
        {
            return;
        }
        _desktopLoginDisplayMessage = _debugAccountRuntimeMessageSnapshot;
        _desktopLoginMessageNoticeKind = _debugAccountRuntimeNoticeSnapshot;
        IsDesktopAccountBusy = _debugAccountRuntimeBusySnapshot;
        // Clearing the capture flag allows the next account scenario to take a fresh snapshot.
        _debugAccountRuntimeMessageSnapshot = null;
        _debugAccountRuntimeSnapshotCaptured = false;
        RefreshDesktopAccountTextPresentation();
    }
}
