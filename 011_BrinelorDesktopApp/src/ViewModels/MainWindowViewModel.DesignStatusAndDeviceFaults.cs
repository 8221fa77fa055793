/*
 * Keeps the design hub's recent-design list and status texts, the modeling-task notice and its
 * debug preview, and the printer fault, storage-check and download diagnostics shown on the device
 * page. Most status setters store a resource key or DesktopDisplayMessage and raise a change
 * notification, and the matching properties format through Texts on read, so a language switch
 * only needs the stored values re-formatted and re-notified, which RefreshDeviceTextPresentation
 * does. Device snapshots enter through ApplyDeviceDiagnostics, which raises no notifications
 * itself; NotifyDeviceDiagnostics is what refreshes the fault bindings afterwards. Local "handled"
 * or "unresolved" marks are kept per fault event id in _deviceFaultResolutions.
 */
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telrabex.SharpEngine;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Workspace;
using System.IO;
using Avalonia.Platform.Storage;
using TorviNia.HostContracts;
using TorviNia.Importing;
using TorviNia.Geometry;
using PriraFen.Core.Printers.Wpcp;
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Modeling;
using Clipper2Lib;
using System.Threading.Tasks.Sources;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{

    /// <summary>
    /// The recent list is refreshed before the editor is closed, so the hub opens on the current
    /// list; if the refresh throws, IsDesignEditorOpen keeps its value.
    /// </summary>
    [RelayCommand]
    private async Task ShowDesignHubAsync(CancellationToken cancellationToken)
    {
        await RefreshRecentCadDesignsAsync(cancellationToken);
        IsDesignEditorOpen = false;
    }


    /// <summary>
    /// Records the path with the editor's current object count and project id. When migrationSource
    /// is given and differs from path, the old entry is removed, so a design saved under a new path
    /// leaves one entry. Only IO, access and invalid-data failures are caught; they leave
    /// RecentCadDesigns unchanged and set the UpdateFailed status, while cancellation and other
    /// exceptions reach the caller.
    /// </summary>
    private async Task TryRecordRecentCadDesignAsync(string path, CancellationToken cancellationToken, string? migrationSource = null)
    {
        try
        {
            IReadOnlyList<RecentCadDesignProject> projects = await _recentCadDesignStore.RecordAsync(
                path,
                CadEditor.Objects.Count,
                cancellationToken,
                CadEditor.ProjectId);
            // Paths compare case-insensitively on Windows, so "D:\Part.cad" and "d:\part.cad"
            // count as the same file there and the entry just recorded is not removed again.
            if (migrationSource is not null && !string.Equals(path, migrationSource, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                projects = await _recentCadDesignStore.RemoveAsync(migrationSource, cancellationToken);
            // When a removal ran, its returned list is the later state and replaces the one from
            // RecordAsync.
            ReplaceRecentDesigns(projects);
            SetRecentDesignStoreStatus();
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or InvalidDataException)
        {
            SetRecentDesignStatus(
                "Design.Recent.UpdateFailed",
                DesktopErrorPresentation.CreateMessage(exception));
        }
    }

    /// <summary>
    /// Refills the existing collection instead of assigning a new one, so views bound to
    /// RecentCadDesigns keep their instance; the derived hub properties are raised by hand because
    /// they read the collection.
    /// </summary>
    private void ReplaceRecentDesigns(IReadOnlyList<RecentCadDesignProject> projects)
    {
        RecentCadDesigns.Clear();
        foreach (var project in projects)
            RecentCadDesigns.Add(project);
        OnPropertyChanged(nameof(HasRecentDesigns));
        OnPropertyChanged(nameof(RecentDesignCards));
        OnPropertyChanged(nameof(HasNoRecentDesigns));
        OnPropertyChanged(nameof(DesignHubSummary));
        NotifyHomeProjectPresentation();
    }

    /// <summary>
    /// Called before a design is replaced. An active native draft or manual command blocks
    /// replacement even when discardUnsavedChanges is true; unsaved changes block it only when the
    /// caller has not confirmed the discard.
    /// </summary>
    private void EnsureCadReplacementAllowed(bool discardUnsavedChanges)
    {
        if (CadEditor.IsNativeDraftActive || CadEditor.IsManualCommandActive)
            throw new InvalidOperationException("请先应用或放弃原生建模草稿。");
        if (CadEditor.IsDirty && !discardUnsavedChanges)
            throw new InvalidOperationException("当前设计有未保存修改，请先保存或明确确认放弃。");
    }

    /// <summary>
    /// Formatted on every read from the stored message, so the text follows the current language.
    /// </summary>
    public string ModelingTaskStatus =>
        FormatDisplayMessage(_modelingTaskMessage);

    /// <summary>
    /// False while the debug preview is shown, so the notice's real actions cannot act on the faked
    /// task state.
    /// </summary>
    public bool CanUseModelingTaskActions =>
        !_isDebugModelingTaskPresentationActive;

    private void SetModelingTaskStatus(string key, params object[] arguments)
    {
        _modelingTaskMessage = DesktopDisplayMessage.Resource(key, arguments);
        OnPropertyChanged(nameof(ModelingTaskStatus));
    }

    private void ShowDebugModelingTaskPresentation()
    {
        // ??= captures the real state only on the first call; calling the preview again keeps that
        // snapshot instead of overwriting it with the preview's own faked values.
        _debugModelingTaskPresentationSnapshot ??= new(
            HasResumableModelingTask,
            IsModelingTaskNoticeDismissed,
            _modelingTaskMessage,
            IsDesignEditorOpen);
        _isDebugModelingTaskPresentationActive = true;
        OnPropertyChanged(nameof(CanUseModelingTaskActions));
        IsDesignEditorOpen = false;
        // The preview then forces the hub view on the design page with an undismissed notice and a
        // resumable task, whatever the real state was.
        ApplyNavigationState("design");
        IsModelingTaskNoticeDismissed = false;
        HasResumableModelingTask = true;
        SetModelingTaskStatus("Modeling.Status.ResumableFound");
    }

    private void RestoreDebugModelingTaskPresentation()
    {
        var snapshot = _debugModelingTaskPresentationSnapshot;
        // Without a snapshot the preview was never shown, so there is nothing to restore.
        if (snapshot is null) return;
        _isDebugModelingTaskPresentationActive = false;
        HasResumableModelingTask = snapshot.HasResumableTask;
        IsModelingTaskNoticeDismissed = snapshot.IsDismissed;
        // The message is restored into the field directly, so ModelingTaskStatus is raised by hand
        // below.
        _modelingTaskMessage = snapshot.Message;
        IsDesignEditorOpen = snapshot.IsDesignEditorOpen;
        // Clearing the snapshot lets the next preview capture fresh real state.
        _debugModelingTaskPresentationSnapshot = null;
        OnPropertyChanged(nameof(ModelingTaskStatus));
        OnPropertyChanged(nameof(CanUseModelingTaskActions));
    }

    public string RecentDesignStatus =>
        FormatDesignDisplayStatus(_recentDesignStatusKey, _recentDesignStatusArguments);

    public string DesignCatalogStatus =>
        _designCatalogStatusKey is null ? string.Empty : Texts[_designCatalogStatusKey];

    public string DesignStatus =>
        FormatDesignDisplayStatus(_designStatusKey, _designStatusArguments);

    /// <summary>
    /// Only the key and arguments are kept; formatting happens when RecentDesignStatus is read.
    /// </summary>
    private void SetRecentDesignStatus(string key, params object[] arguments)
    {
        _recentDesignStatusKey = key;
        _recentDesignStatusArguments = arguments;
        OnPropertyChanged(nameof(RecentDesignStatus));
    }

    private void SetRecentDesignStoreStatus()
    {
        // A ReadFailed status writes its detail to the trace and shows the generic IO message
        // instead; other codes pass the store's item count.
        var status = _recentCadDesignStore.Status;
        if (status.Code == RecentCadDesignStatusCode.ReadFailed)
            Trace.TraceWarning("Recent design index: {0}", status.Detail);
        SetRecentDesignStatus(
            "Design.Recent." + status.Code,
            status.Code == RecentCadDesignStatusCode.ReadFailed
                ? DesktopDisplayMessage.Resource("Error.Detail.Io")
                : status.Count);
    }

    private void SetDesignCatalogStatus(string key)
    {
        _designCatalogStatusKey = key;
        OnPropertyChanged(nameof(DesignCatalogStatus));
    }

    private void SetDesignStatus(string key, params object[] arguments)
    {
        _designStatusKey = key;
        _designStatusArguments = arguments;
        OnPropertyChanged(nameof(DesignStatus));
    }

    /// <summary>
    /// Arguments are converted at read time: a DesignTemplateDefinition becomes its localized
    /// template name, a DesktopDisplayMessage is formatted with Texts, and anything else passes
    /// through. A status set with a template therefore shows that template's name in whichever
    /// language is active when read. The key is asserted non-null.
    /// </summary>
    private string FormatDesignDisplayStatus(
        string? key,
        object[] arguments)
    {
        return Texts.Format(key!, arguments.Select(argument =>
            argument is DesignTemplateDefinition template
                ? DesignTemplateDisplayText.Name(template, Texts)
                : argument is DesktopDisplayMessage message ? message.Format(Texts) : argument).ToArray());
    }

    /// <summary>
    /// True only when structured fault data is available and active and the primary fault counts as
    /// user-visible.
    /// </summary>
    public bool HasStructuredDeviceFault
    {
        get
        {
            var faults = _deviceFaults;
            return faults?.StructuredAvailable == true
                && faults.Active
                && PrinterFaultPresentation.IsUserVisibleFault(_deviceFaults!.Primary);
        }
    }

    /// <summary>
    /// Same gate as HasStructuredDeviceFault, but true when the primary fault is classed as an
    /// internal diagnostic.
    /// </summary>
    public bool HasInternalDeviceDiagnostic
    {
        get
        {
            var faults = _deviceFaults;
            return faults?.StructuredAvailable == true
                && faults.Active
                && PrinterFaultPresentation.IsInternalDiagnostic(_deviceFaults!.Primary);
        }
    }

    /// <summary>
    /// Same gate again, for primary faults classed as internal communication diagnostics.
    /// </summary>
    public bool HasInternalCommunicationDiagnostic
    {
        get
        {
            var faults = _deviceFaults;
            return faults?.StructuredAvailable == true
                   && faults.Active
                   && PrinterFaultPresentation.IsInternalCommunicationDiagnostic(
                       _deviceFaults!.Primary);
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||: the card shows for a structured user-visible fault, or,
    /// when no structured data is available, when runtime data is available and the last runtime
    /// state is Error.
    /// </summary>
    public bool IsDeviceFaultCardVisible =>
        HasStructuredDeviceFault
        || _deviceFaults?.StructuredAvailable != true && IsDeviceRuntimeAvailable && _lastDeviceRuntimeState == BelrarenPrinterState.Error;

    /// <summary>
    /// Controls are locked only for a structured user-visible fault that RequiresProtection reports
    /// as needing protection.
    /// </summary>
    public bool IsDeviceControlLockedByFault =>
        HasStructuredDeviceFault
        && PrinterFaultPresentation.RequiresProtection(_deviceFaults?.Primary);

    public string StructuredDeviceFaultTitle =>
        ResolveLocalizedDeviceFault().Title;

    public string StructuredDeviceFaultAction =>
        ResolveLocalizedDeviceFault().Summary;

    /// <summary>
    /// Steps are numbered from one and put on separate lines, so steps "A" and "B" become "1. A"
    /// and "2. B".
    /// </summary>
    public string StructuredDeviceFaultSteps =>
        string.Join(Environment.NewLine, ResolveLocalizedDeviceFault().Steps.Select((step, index) =>
            $"{index + 1}. {step}"));

    public string StructuredDeviceFaultVerification =>
        ResolveLocalizedDeviceFault().Verification;

    public string StructuredDeviceFaultProhibitedAction =>
        ResolveLocalizedDeviceFault().ProhibitedAction;

    /// <summary>
    /// Joins every fault text on separate lines; each part resolves the localized fault help again
    /// on this read.
    /// </summary>
    public string StructuredDeviceFaultAutomationText =>
        string.Join(
            Environment.NewLine,
            StructuredDeviceFaultTitle,
            StructuredDeviceFaultAction,
            StructuredDeviceFaultReference,
            StructuredDeviceFaultSteps,
            StructuredDeviceFaultVerification,
            StructuredDeviceFaultProhibitedAction,
            StructuredDeviceFaultRepeatText);

    public string StructuredDeviceFaultRepeatText
    {
        get
        {
            // A count of one or less, including no fault, shows the first-record text; a count of
            // 3 formats the repeat text with 3.
            var count = PrinterFaultPresentation.RepeatCount(_deviceFaults?.Primary);
            return count <= 1
                ? Texts["Device.Fault.FirstRecord"]
                : Texts.Format("Device.Fault.Repeat", count);
        }
    }

    public string StructuredDeviceFaultResolutionText
    {
        get
        {
            // Three outcomes: no primary fault or no mark for its event id gives Unmarked;
            // HandledLocally gives Handled; any other stored state gives Unresolved.
            var primary = _deviceFaults?.Primary;
            return primary is not null
                && _deviceFaultResolutions.TryGetValue(primary.EventId, out var state)
                ? state is PrinterFaultResolutionState.HandledLocally
                    ? Texts["Device.Fault.Resolution.Handled"]
                    : Texts["Device.Fault.Resolution.Unresolved"]
                : Texts["Device.Fault.Resolution.Unmarked"];
        }
    }

    public string DeviceFaultDiagnosticText => _deviceFaultDiagnosticText;

    public bool IsDeviceFaultDiagnosticVisible =>
        !string.IsNullOrWhiteSpace(_deviceFaultDiagnosticText);

    public string DeviceFaultObservedHistoryText
    {
        get
        {
            // Shows only the last eight reducer entries, one per line as lifecycle, code and
            // journal cursor separated by " · ".
            var history = _deviceFaultReducer.History;
            return history.Count == 0
                ? Texts["Device.Fault.History.Empty"]
                : string.Join(
                    Environment.NewLine,
                    history
                        .TakeLast(8)
                        .Select(item =>
                            $"{item.Lifecycle} · {item.Code} · {item.JournalCursor}"));
        }
    }

    public string StructuredDeviceFaultReference
    {
        get
        {
            // Without a primary fault the reference falls back to the legacy code, or "UNKNOWN",
            // followed by " · " and the runtime error reason when that reason is non-empty; with a
            // primary fault it formats code, severity and help id.
            var fault = _deviceFaults?.Primary;
            return fault is null
                ? (_deviceFaults?.LegacyCode ?? "UNKNOWN")
                    + (_lastDeviceRuntimeSnapshot?.PrinterErrorReason is { Length: > 0 } code
                        ? " · " + code
                        : string.Empty)
                : Texts.Format(
                    "Device.Fault.Reference",
                    fault.Code,
                    fault.Severity,
                    fault.HelpId);
        }
    }

    /// <summary>
    /// Hidden when there is no storage check or its lifecycle is "idle" or "succeeded"; any other
    /// lifecycle, such as one still running or failed, shows it.
    /// </summary>
    public bool IsDeviceStorageOperationVisible =>
        _deviceStorageCheck is not null
        && _deviceStorageCheck.Lifecycle is not ("idle" or "succeeded");

    public string DeviceStorageOperationText
    {
        get
        {
            return _deviceStorageCheck is null
                ? string.Empty
                : Texts.Format(
                    "Device.Fault.StorageOperation",
                    _deviceStorageCheck.Lifecycle,
                    _deviceStorageCheck.Stage,
                    _deviceStorageCheck.Result,
                    _deviceStorageCheck.Owner);
        }
    }

    /// <summary>
    /// Only a "failed" lifecycle shows the download failure, though DeviceDownloadFailureText is
    /// built whenever a download record exists.
    /// </summary>
    public bool IsDeviceDownloadFailureVisible =>
        _deviceDownload?.Lifecycle == "failed";

    /// <summary>
    /// Retryable failures and blocked ones use different resources; a missing code shows as
    /// "UNKNOWN".
    /// </summary>
    public string DeviceDownloadFailureText =>
        _deviceDownload is null
            ? string.Empty
            : Texts.Format(
                _deviceDownload.Retryable
                    ? "Device.Fault.DownloadFailure.Retryable"
                    : "Device.Fault.DownloadFailure.Blocked",
                _deviceDownload.DownloadId,
                _deviceDownload.Stage,
                _deviceDownload.Code ?? "UNKNOWN");

    /// <summary>
    /// Replaces the fault, storage-check and download state with the snapshot's values, nulls
    /// included. Only user-visible primary faults reach the reducer, so internal diagnostics never
    /// appear in the observed history. No property notifications are raised here.
    /// </summary>
    private void ApplyDeviceDiagnostics(PrinterRuntimeSnapshot snapshot)
    {
        _deviceFaults = snapshot.Faults;
        if (snapshot.Faults?.Primary is { } primaryFault
            && PrinterFaultPresentation.IsUserVisibleFault(primaryFault))
        {
            _deviceFaultReducer.Apply(primaryFault);
        }
        _deviceStorageCheck = snapshot.StorageCheck;
        _deviceDownload = snapshot.Download;
    }

    /// <summary>
    /// Clears the current diagnostics and the generated bundle text, but leaves the reducer history
    /// and the per-event resolution marks in place.
    /// </summary>
    private void ResetDeviceDiagnostics()
    {
        _deviceFaults = null;
        _deviceStorageCheck = null;
        _deviceDownload = null;
        _deviceFaultDiagnosticText = string.Empty;
    }

    /// <summary>
    /// With no primary fault nothing is marked. Otherwise the mark replaces any earlier one for the
    /// same event id.
    /// </summary>
    [RelayCommand]
    private void MarkDeviceFaultHandled()
    {
        if (_deviceFaults?.Primary is not { } fault) return;
        _deviceFaultResolutions[fault.EventId] =
            PrinterFaultResolutionState.HandledLocally;
        OnPropertyChanged(nameof(StructuredDeviceFaultResolutionText));
    }

    /// <summary>
    /// Same as MarkDeviceFaultHandled, but stores StillUnresolved for the current event id.
    /// </summary>
    [RelayCommand]
    private void MarkDeviceFaultUnresolved()
    {
        if (_deviceFaults?.Primary is not { } fault) return;
        _deviceFaultResolutions[fault.EventId] =
            PrinterFaultResolutionState.StillUnresolved;
        OnPropertyChanged(nameof(StructuredDeviceFaultResolutionText));
    }

    [RelayCommand]
    private void GenerateDeviceFaultDiagnostics()
    {
        // With no primary fault no bundle is built and the previous text stays.
        if (_deviceFaults?.Primary is not { } fault) return;
        // When the event has no mark, resolution keeps its default value and that is what goes
        // into the bundle.
        _deviceFaultResolutions.TryGetValue(
            fault.EventId,
            out var resolution);
        // The bundle holds the fault, the assembly version (null if the assembly has none), and
        // the local resolution mark passed as printerState.
        _deviceFaultDiagnosticText = PrinterFaultDiagnosticBundle.BuildJson(
            fault,
            appVersion: typeof(MainWindowViewModel).Assembly
                .GetName().Version?.ToString(),
            printerState: resolution);
        SetLocalizedStatus("Device.Fault.DiagnosticsReady");
        OnPropertyChanged(nameof(DeviceFaultDiagnosticText));
        OnPropertyChanged(nameof(IsDeviceFaultDiagnosticVisible));
    }

    /// <summary>
    /// Raises every fault, storage and download property; needed after ApplyDeviceDiagnostics or
    /// ResetDeviceDiagnostics and after a language change, since those properties read fields
    /// directly.
    /// </summary>
    private void NotifyDeviceDiagnostics()
    {
        OnPropertyChanged(nameof(HasStructuredDeviceFault));
        OnPropertyChanged(nameof(HasInternalDeviceDiagnostic));
        OnPropertyChanged(nameof(HasInternalCommunicationDiagnostic));
        OnPropertyChanged(nameof(IsDeviceFaultCardVisible));
        OnPropertyChanged(nameof(IsDeviceControlLockedByFault));
        OnPropertyChanged(nameof(StructuredDeviceFaultTitle));
        OnPropertyChanged(nameof(StructuredDeviceFaultAction));
        OnPropertyChanged(nameof(StructuredDeviceFaultReference));
        OnPropertyChanged(nameof(StructuredDeviceFaultSteps));
        OnPropertyChanged(nameof(StructuredDeviceFaultVerification));
        OnPropertyChanged(nameof(StructuredDeviceFaultProhibitedAction));
        OnPropertyChanged(nameof(StructuredDeviceFaultAutomationText));
        OnPropertyChanged(nameof(StructuredDeviceFaultRepeatText));
        OnPropertyChanged(nameof(StructuredDeviceFaultResolutionText));
        OnPropertyChanged(nameof(DeviceFaultObservedHistoryText));
        OnPropertyChanged(nameof(DeviceFaultDiagnosticText));
        OnPropertyChanged(nameof(IsDeviceFaultDiagnosticVisible));
        OnPropertyChanged(nameof(IsDeviceStorageOperationVisible));
        OnPropertyChanged(nameof(DeviceStorageOperationText));
        OnPropertyChanged(nameof(IsDeviceDownloadFailureVisible));
        OnPropertyChanged(nameof(DeviceDownloadFailureText));
    }

    /// <summary>
    /// Resolves on each call from the current primary fault, the legacy code and the device-model
    /// flag, so every fault text property does its own lookup.
    /// </summary>
    private PrinterFaultDisplayText.LocalizedPrinterFaultHelp ResolveLocalizedDeviceFault() =>
        PrinterFaultDisplayText.Resolve(
            _deviceFaults?.Primary,
            Texts,
            _deviceFaults?.LegacyCode,
            IsDeviceKcSg2002);

    public string DeviceDiscoveryStatusText => Texts.Format(_deviceDiscoveryStatusKey, _deviceDiscoveryStatusArguments);
    public string DeviceQueueCountText => Texts.Format("Device.QueueCount", DeviceQueueJobs.Count);
    public string DeviceHistoryCountText => Texts.Format("Device.HistoryCount", DeviceHistoryJobs.Count);

    private void SetDeviceDiscoveryStatus(string key, params object[] arguments)
    {
        _deviceDiscoveryStatusKey = key;
        _deviceDiscoveryStatusArguments = arguments;
        OnPropertyChanged(nameof(DeviceDiscoveryStatusText));
    }

    /// <summary>
    /// The message is kept so RefreshDeviceTextPresentation can re-format it in a new language.
    /// </summary>
    private void SetDeviceRuntimeStatus(DesktopDisplayMessage message)
    {
        _deviceRuntimeStatusMessage = message;
        DeviceRuntimeStatusText = message.Format(Texts);
    }

    private void SetWpcpLocalAccessStatus(string key, params object[] arguments)
    {
        _wpcpLocalAccessStatusMessage = DesktopDisplayMessage.Resource(key, arguments);
        WpcpLocalAccessStatusText = _wpcpLocalAccessStatusMessage.Format(Texts);
    }

    /// <summary>
    /// Picks the upload status key from whether the uploaded file contains a layer pause. Only IO
    /// and access errors fall back to the plain key; cancellation still propagates.
    /// ConfigureAwait(false) is harmless here because only a string is returned and no view-model
    /// state is touched.
    /// </summary>
    internal static async Task<string> DeviceFileUploadedStatusKeyAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            return await PrintPreflightService.ContainsLayerPauseAsync(path, cancellationToken).ConfigureAwait(false)
                ? "Device.File.UploadedWithPause"
                : "Device.File.Uploaded";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The transfer completed; local gcode analysis is advisory and must never turn
            // a successful upload into a reported transfer failure.
            return "Device.File.Uploaded";
        }
    }

    private void SetDeviceFileStatus(string key, params object[] arguments)
    {
        _deviceFileStatusMessage = DesktopDisplayMessage.Resource(key, arguments);
        DeviceFileStatusText = _deviceFileStatusMessage.Format(Texts);
    }

    private void SetDeviceManagementStatus(string key, params object[] arguments)
    {
        _deviceManagementStatusMessage = DesktopDisplayMessage.Resource(key, arguments);
        DeviceManagementStatusText = _deviceManagementStatusMessage.Format(Texts);
    }

    private void SetDeviceControlStatus(string key, params object[] arguments)
    {
        _deviceControlStatusMessage = DesktopDisplayMessage.Resource(key, arguments);
        DeviceControlStatusText = _deviceControlStatusMessage.Format(Texts);
    }

    /// <summary>
    /// Each option's AutomationId maps to a text key; an id missing from this switch throws, so
    /// every new device option needs an entry here.
    /// </summary>
    private void RefreshLocalizedDeviceOptions()
    {
        foreach (var option in LocalDeviceCatalogOptions.Concat(AccountDeviceCatalogOptions)
                     .Concat(DeviceSectionOptions)
                     .Concat(DeviceTaskOptions)
                     .Concat(DeviceHistoryOnlyOption)
                     .Concat(DeviceQueueScopeOptions))
        {
            var key = option.AutomationId switch
            {
                "LocalDeviceCatalogTab" => "Device.LocalTab",
                "CloudDeviceCatalogTab" => "Device.CloudTab",
                "DeviceStatusTab" => "Device.StatusTab",
                "DeviceTasksTab" => "Device.TasksTab",
                "DeviceFilesTab" => "Device.FilesTab",
                "DeviceFilamentTab" => "Common.Filament",
                "DeviceManagementTab" => "Device.ManagementTab",
                "DevicePrintQueueSegment" => "Device.QueueTab",
                "DevicePrintHistorySegment" => "Device.HistoryTab",
                "DeviceQueueAllScope" => "Common.All",
                "DeviceQueueCurrentDeviceScope" => "Device.ThisPrinter",
                _ => throw new InvalidOperationException("Unknown device display option.")
            };
            option.RefreshDisplayName(Texts[key]);
        }
    }

    /// <summary>
    /// Stored messages are re-formatted with the current Texts and computed properties are
    /// re-raised; the file feedback text is rebuilt only while it is visible and a message exists.
    /// </summary>
    private void RefreshDeviceTextPresentation()
    {
        OnPropertyChanged(nameof(DevicePageTitle));
        DeviceRuntimeStatusText = _deviceRuntimeStatusMessage.Format(Texts);
        WpcpLocalAccessStatusText = _wpcpLocalAccessStatusMessage.Format(Texts);
        DeviceFileStatusText = _deviceFileStatusMessage.Format(Texts);
        DeviceManagementStatusText = _deviceManagementStatusMessage.Format(Texts);
        DeviceControlStatusText = _deviceControlStatusMessage.Format(Texts);
        if (IsDeviceFileFeedbackVisible && _deviceFileFeedbackMessage is not null)
            DeviceFileFeedbackText = _deviceFileFeedbackMessage.Format(Texts);
        OnPropertyChanged(nameof(DevicePageSubtitle));
        OnPropertyChanged(nameof(DeviceRuntimePresentationTitle));
        OnPropertyChanged(nameof(DeviceRuntimePresentationDescription));
        OnPropertyChanged(nameof(CurrentManagedPrinterName));
        OnPropertyChanged(nameof(CurrentManagedPrinterConnectionText));
        OnPropertyChanged(nameof(CurrentManagedPrinterStatusText));
        OnPropertyChanged(nameof(SelectedManagedPrinterStatusText));
        OnPropertyChanged(nameof(ManagedPrinterInformationCustomName));
        OnPropertyChanged(nameof(ManagedPrinterInformationSource));
        OnPropertyChanged(nameof(ManagedPrinterInformationConnection));
        OnPropertyChanged(nameof(ManagedPrinterConnectDescription));
        OnPropertyChanged(nameof(PrinterConnectActionText));
        OnPropertyChanged(nameof(SendLanConnectActionText));
        OnPropertyChanged(nameof(ManagedPrinterRemoveActionText));
        OnPropertyChanged(nameof(RemoveManagedPrinterButtonText));
        OnPropertyChanged(nameof(DeviceDiscoveryStatusText));
        OnPropertyChanged(nameof(DeviceQueueCountText));
        OnPropertyChanged(nameof(DeviceHistoryCountText));
        OnPropertyChanged(nameof(DeviceFileCountText));
        OnPropertyChanged(nameof(DeviceFileSelectionText));
        OnPropertyChanged(nameof(PrinterMotorFirmwareButtonText));
        OnPropertyChanged(nameof(PrinterWifiFirmwareButtonText));
        OnPropertyChanged(nameof(StopPrinterButtonText));
        RefreshDeviceRuntimeMeasurements();
        RefreshPrinterParameterLanguage();
        RefreshTimelapseLanguage();
        RefreshLiveCameraLanguage();
        OnPropertyChanged(nameof(DeviceLastPrintFailedText));
        NotifyDeviceDiagnostics();
    }

    /// <summary>
    /// With a runtime snapshot the temperatures and remaining time come from it; without one, null
    /// temperatures and a dash are shown.
    /// </summary>
    private void RefreshDeviceRuntimeMeasurements()
    {
        OnPropertyChanged(nameof(DeviceHotendHeatingText));
        OnPropertyChanged(nameof(DeviceBedHeatingText));
        OnPropertyChanged(nameof(DeviceManagementAvailabilityText));
        if (_lastDeviceRuntimeSnapshot is { } runtime)
        {
            DeviceHotendText = FormatTemperature(
                "Common.Nozzle",
                runtime.HotendCurrent,
                runtime.HotendTarget);
            DeviceBedText = FormatTemperature(
                "Common.Bed",
                runtime.BedCurrent,
                runtime.BedTarget);
            DeviceRemainingText = Texts.Format(
                "Device.Runtime.Remaining",
                FormatRemainingTime(runtime.RemainingTimeSeconds));
        }
        else
        {
            DeviceHotendText = FormatTemperature("Common.Nozzle", null, null);
            DeviceBedText = FormatTemperature("Common.Bed", null, null);
            DeviceRemainingText = Texts.Format("Device.Runtime.Remaining", "—");
        }
        // Endstops get a summary only once a snapshot has been read; otherwise the unread text
        // shows.
        DeviceEndstopSummary = _lastDeviceEndstopSnapshot is { } endstops
            ? BuildEndstopSummary(endstops)
            : Texts["Device.Runtime.EndstopsUnread"];
    }

    /// <summary>
    /// The first matching case wins: no locked target, an operation in progress, a fault lock, a
    /// busy runtime, neither heating nor homing supported, runtime unavailable or state Unknown,
    /// then Printing or Paused. An idle connected printer with a supported capability and a known
    /// state gets an empty string.
    /// </summary>
    public string DeviceManagementAvailabilityText => LockedPrintTarget is null
        ? Texts["Device.Manage.ConnectFirst"]
        : IsDeviceOperationBusy
            ? Texts["Device.Control.Working"]
            : IsDeviceControlLockedByFault
                ? Texts["Device.Control.Failure.PrinterError"]
            : IsDeviceRuntimeBusy
                ? Texts["Device.Control.Failure.Busy"]
            : !_deviceControlCapabilities.CanSetHotendTemperature && !_deviceControlCapabilities.CanHome
                ? Texts["Device.Manage.Unsupported"]
                : !IsDeviceRuntimeAvailable
                  || _lastDeviceRuntimeState == BelrarenPrinterState.Unknown
                    ? Texts["Device.Manage.ReadState"]
                    : _lastDeviceRuntimeState is BelrarenPrinterState.Printing or BelrarenPrinterState.Paused
                        ? Texts["Device.Manage.Printing"]
                        : string.Empty;

    /// <summary>
    /// Null, NaN and infinite targets show the unknown text, 0 shows heating off, and a value such
    /// as 210 is formatted into the target text with the current culture.
    /// </summary>
    private string FormatHeatingTarget(double? target) =>
        target is { } value && double.IsFinite(value)
            ? value == 0d
                ? Texts["Device.Heat.Off"]
                : string.Format(
                    CultureInfo.CurrentCulture,
                    Texts["Device.Heat.Target"],
                    value)
            : Texts["Device.Heat.Unknown"];

    /// <summary>
    /// Logs the failure detail under the SlicingFailed operation name.
    /// </summary>
    private async Task SaveEarlySlicingFailureAsync(string detail) =>
        await LogSlicingOperationAsync("SlicingFailed", detail);

    /// <summary>
    /// Writes an Information entry prefixed with the current diagnostic attempt, for example
    /// "attempt=3; " followed by the detail. CancellationToken.None is used so the entry does not
    /// depend on any caller's cancellation. IO and access errors are swallowed.
    /// </summary>
    private async Task LogSlicingOperationAsync(string name, string detail)
    {
        try
        {
            await _applicationLogService.WriteAsync(
                "Information",
                name,
                "attempt=" + _localDiagnosticAttempt + "; " + detail,
                CancellationToken.None);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Slicing progress is supplementary observability and must not regress the local workflow.
        }
    }
}
