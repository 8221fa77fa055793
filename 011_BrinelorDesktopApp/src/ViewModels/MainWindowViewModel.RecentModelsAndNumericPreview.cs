/*
 * Keeps the main window's localized text, recent-model list, numeric transform preview, debug
 * presentations and printer-parameter reads in step with the domain state. Status lines are stored
 * as DesktopDisplayMessage values and formatted against Texts only when read, so the
 * Refresh*TextPresentation methods can re-localize them on a language change without recomputing
 * anything. Numeric edits build a preview snapshot from the authoritative WorkspaceSnapshot, and
 * WorkspaceDisplaySnapshot shows that preview until it is cleared. The debug Show/Restore pairs
 * save the real state once, swap in fixed sample content, and put the saved state back.
 * Asynchronous printer reads compare a captured generation number before touching the UI.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.Json;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Cad.DesignTemplates;
using Brinelor.Desktop.Cad.DesignTemplates.Online;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Templates;
using PriraFen.Core;
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Modeling;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Coordinates authoritative domain state with the desktop shell.
/// </summary>
/// <remarks>
/// UI state and short commands remain here; demonstrated subsystems keep their own services and coordinators.
/// </remarks>
public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Re-formats every stored mesh message against the current Texts. Error text is rewritten only
    /// while its error flag is set, so a text left over from a cleared error keeps its old wording.
    /// </summary>
    private void RefreshMeshOptimizationTextPresentation()
    {
        MeshOptimizationStage = _meshOptimizationStageMessage.Format(Texts);
        MeshOptimizationResultText = _meshOptimizationResultMessage.Format(Texts);
        MeshDiagnosisElapsedText = _meshDiagnosisElapsedMessage.Format(Texts);
        MeshDiagnosisObjectName = _meshDiagnosisObjectNameMessage.Format(Texts);
        MeshDiagnosisSummaryText = _meshDiagnosisSummaryMessage.Format(Texts);
        MeshGuidanceStage = _meshGuidanceStageMessage.Format(Texts);
        MeshRepairStage = _meshRepairStageMessage.Format(Texts);
        MeshRepairAnalysisText = _meshRepairAnalysisMessage.Format(Texts);
        if (HasMeshOptimizationError) MeshOptimizationErrorText = Texts["Mesh.Optimization.Error.Generate"];
        if (HasMeshDiagnosisError) MeshDiagnosisErrorText = Texts["Mesh.Diagnosis.Error"];
        if (HasMeshRepairError) MeshRepairErrorText = Texts["Mesh.Repair.Error"];
        NotifyMeshOptimizationStateChanged();
    }
    /// <summary>
    /// Replaces the whole list with what the store returns; exceptions from the store are not
    /// caught here and reach the caller.
    /// </summary>
    public async Task RefreshRecentModelsAsync(CancellationToken cancellationToken = default)
    {
        ReplaceRecentModels(await _recentModelStore.LoadAsync(cancellationToken));
    }
    /// <summary>
    /// 将模型素材索引失败隔离为受限通知，不影响已经成功加载的模型状态。
    /// </summary>
    private async Task TryRecordRecentModelsAsync(IReadOnlyList<string> paths)
    {
        // Only I/O, access, data and argument failures become a status notification, and
        // RecentLoadedModels then keeps its previous contents; any other exception propagates.
        // Recording runs with CancellationToken.None and cannot be cancelled.
        try
        {
            ReplaceRecentModels(await _recentModelStore.RecordAsync(paths, CancellationToken.None));
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            SetLocalizedStatus("Notification.RecentModelIndexFailed", true, _statusMessage,
                Brinelor.Desktop.App.Services.DesktopErrorPresentation.CreateMessage(exception));
        }
    }
    /// <summary>
    /// Refills the existing collection instance in store order rather than assigning a new one,
    /// then rebuilds the home list from it.
    /// </summary>
    private void ReplaceRecentModels(IReadOnlyList<RecentModelFile> models)
    {
        RecentLoadedModels.Clear();
        foreach (var item in models) RecentLoadedModels.Add(item);
        RebuildHomeRecentModels();
    }
    /// <summary>
    /// Returns null while busy, or unless exactly one object is selected and that object resolves.
    /// Otherwise the restore point holds the snapshot current at capture time.
    /// </summary>
    public Brinelor.Desktop.App.Controls.INumericRestorePoint? CaptureWorkspaceNumericRestorePoint()
    {
        if (IsBusy) return null;
        var snapshot = WorkspaceSnapshot;
        if (snapshot?.SelectedObjectIds is not { Count: 1 } || snapshot.SelectedObject is null) return null;
        return new WorkspaceNumericRestorePoint(this, snapshot);
    }
    /// <summary>
    /// Created lazily on first access, so the Changed handler is attached only once. Each draft
    /// change re-raises the export, send and preview-status properties so their availability is
    /// re-evaluated.
    /// </summary>
    public Brinelor.Desktop.App.Controls.NumericDraftRegistry NumericEdits
    {
        get
        {
            if (_numericEdits is not null) return _numericEdits;
            _numericEdits = new Brinelor.Desktop.App.Controls.NumericDraftRegistry();
            _numericEdits.Changed += (_, _) =>
            {
                OnPropertyChanged(nameof(CanExportGCode));
                OnPropertyChanged(nameof(CanOpenSendDialog));
                OnPropertyChanged(nameof(PreviewReviewStatusText));
            };
            return _numericEdits;
        }
    }
    private bool CommitNumericDrafts()
    {
        // TryCommit runs first and short-circuits the check: if it fails, the settings are not
        // inspected. Success needs both committed drafts and a valid numeric selection on every
        // setting; otherwise the pending-draft status is shown and false is returned.
        if (NumericEdits.TryCommit() && Settings.All(setting => setting.HasValidNumericSelection)) return true;
        SetLocalizedStatus("Control.NumericDraftPending", false);
        return false;
    }
    /// <summary>
    /// The uncommitted numeric preview takes precedence over the real snapshot until
    /// ClearNumericWorkspacePreview sets it back to null.
    /// </summary>
    public ModelWorkspaceSnapshot? WorkspaceDisplaySnapshot => _numericTransformPreview ?? WorkspaceSnapshot;
    public void PreviewNumericWorkspaceTransform(string field, double value)
    {
        static double Delta(double current, double next) => next - current;
        // Busy state, NaN or infinite input, or no selected object leaves the current preview
        // unchanged.
        if (IsBusy || !double.IsFinite(value)) return;
        if (WorkspaceSnapshot?.SelectedObject is not { } selected) return;
        var current = selected.Transform;
        var next = current;
        var currentScaleX = current.EffectiveScaleX;
        var currentScaleY = current.EffectiveScaleY;
        var currentScaleZ = current.EffectiveScaleZ;
        if (field.StartsWith("ModelScale", StringComparison.Ordinal) || field.StartsWith("ModelSize", StringComparison.Ordinal))
        {
            // For ModelSize fields the axis is the last character. For ModelScale fields it is
            // index 10, the character right after the ten-letter prefix, so "ModelScaleXPercent"
            // gives 'X'. Any letter other than X or Y reads the Z value.
            var axis = field.StartsWith("ModelSize", StringComparison.Ordinal) ? field[^1] : field[10];
            var currentValue = field.StartsWith("ModelSize", StringComparison.Ordinal)
                ? axis == 'X' ? ModelSizeX : axis == 'Y' ? ModelSizeY : ModelSizeZ
                : axis == 'X' ? ModelScaleXPercent : axis == 'Y' ? ModelScaleYPercent : ModelScaleZPercent;
            // Zero or negative values are rejected, which prevents a division by zero and a sign
            // flip in the ratio.
            if (currentValue <= 0 || value <= 0) return;
            // Example: displayed size X is 50, the typed value is 75, so the ratio is 1.5 and an
            // effective X scale of 2 becomes 3. With the ratio lock on, Y and Z are also
            // multiplied by 1.5.
            var ratio = value / currentValue;
            if (IsModelScaleRatioLocked || axis == 'X') currentScaleX *= ratio;
            if (IsModelScaleRatioLocked || axis == 'Y') currentScaleY *= ratio;
            if (IsModelScaleRatioLocked || axis == 'Z') currentScaleZ *= ratio;
            // The effective per-axis scales become the axis scales with UniformScale set to 1, so
            // the whole scale is carried by the three axes.
            next = next with { UniformScale = 1, ScaleX = currentScaleX, ScaleY = currentScaleY, ScaleZ = currentScaleZ };
        }
        else
        {
            // Position fields add the difference between the typed value and the displayed value
            // to the transform's own position. Example: displayed X is 10, stored X is 110 and the
            // user types 15, so the preview X is 115. Rotations are set absolutely, and an unknown
            // field leaves the transform unchanged but still rebuilds the preview.
            next = field switch
            {
                "ModelPositionX" => next with { PositionX = current.PositionX + Delta(ModelPositionX, value) },
                "ModelPositionY" => next with { PositionY = current.PositionY + Delta(ModelPositionY, value) },
                "ModelPositionZ" => next with { PositionZ = current.PositionZ + Delta(ModelPositionZ, value) },
                "ModelRotationX" => next with { RotationX = value },
                "ModelRotationY" => next with { RotationY = value },
                "ModelRotationZ" => next with { RotationZ = value },
                _ => next,
            };
        }
        // The preview is always derived from WorkspaceSnapshot, not from the previous preview, so
        // repeated keystrokes do not compound.
        _numericTransformPreview = _workspaceService.CreateNumericTransformPreview(WorkspaceSnapshot, next);
        OnPropertyChanged(nameof(WorkspaceDisplaySnapshot));
    }
    public void ClearNumericWorkspacePreview()
    {
        _numericTransformPreview = null;
        OnPropertyChanged(nameof(WorkspaceDisplaySnapshot));
    }
    /// <summary>
    /// Formatted on every read so that a language change applies as soon as the property is
    /// re-raised.
    /// </summary>
    public string OnlineTemplateResourceStatus => _onlineTemplateResourceStatusMessage.Format(Texts);
    /// <summary>
    /// While the debug presentation is active, its fixed parameters replace the real template
    /// parameters.
    /// </summary>
    public IReadOnlyList<DesignTemplateParameterViewModel> OnlineTemplateEditorParameters => _isDebugOnlineTemplateRuntimePresentationActive
        ? _debugOnlineTemplateParameters
        : DesignTemplateParameters;
    private void SetOnlineTemplateResourceStatus(string key, params object[] arguments)
    {
        _onlineTemplateResourceStatusMessage = DesktopDisplayMessage.Resource(key, arguments);
        OnPropertyChanged(nameof(OnlineTemplateResourceStatus));
    }
    private void ClearOnlineTemplateResourceStatus()
    {
        _onlineTemplateResourceStatusMessage = DesktopDisplayMessage.Raw(string.Empty);
        OnPropertyChanged(nameof(OnlineTemplateResourceStatus));
    }
    /// <summary>
    /// Produces two steps: a family-specific first step and a shared review step. Unrecognized
    /// families get the generic configure step.
    /// </summary>
    private IReadOnlyList<string> CreateOnlineTemplateWizardSteps(string family) => [
        Texts[family switch
        {
            "TextEngrave" => "Design.Online.Runtime.Step.Text",
            "TextEngrave2" => "Design.Online.Runtime.Step.Source",
            "LocalPhotoEmboss" => "Design.Online.Runtime.Step.Photo",
            "QrCode" => "Design.Online.Runtime.Step.Qr",
            "Stamp" => "Design.Online.Runtime.Step.Stamp",
            "Cookie" => "Design.Online.Runtime.Step.Cookie",
            "ChristmasOrnaments" => "Design.Online.Runtime.Step.Ornament",
            "LinkPoints" => "Design.Online.Runtime.Step.LinkPoints",
            "SimpleAssembly" => "Design.Online.Runtime.Step.Assembly",
            _ => "Design.Online.Runtime.Step.Configure",
        }],
        Texts["Design.Online.Runtime.Step.Review"],
    ];
    private string FormatOnlineTemplatePreviewError(OnlineTemplatePreviewScene? scene)
    {
        // A null scene or a valid scene yields an empty string, and unknown error kinds map to the
        // generic invalid-preview text.
        if (scene is null || scene.IsValid) return string.Empty;
        var key = scene.ErrorKind switch
        {
            OnlineTemplatePreviewErrorKind.MissingTextLayout => "Design.Online.Runtime.Error.MissingTextLayout",
            OnlineTemplatePreviewErrorKind.TextRequired => "Design.Online.Runtime.Error.TextRequired",
            OnlineTemplatePreviewErrorKind.InvalidQrCode => "Design.Online.Runtime.Error.InvalidQrCode",
            OnlineTemplatePreviewErrorKind.LinkPathRequired => "Design.Online.Runtime.Error.LinkPathRequired",
            OnlineTemplatePreviewErrorKind.LinkPathPointCount => "Design.Online.Runtime.Error.LinkPathPointCount",
            OnlineTemplatePreviewErrorKind.LinkPathOutsideGrid => "Design.Online.Runtime.Error.LinkPathOutsideGrid",
            OnlineTemplatePreviewErrorKind.LinkPathNotAdjacent => "Design.Online.Runtime.Error.LinkPathNotAdjacent",
            OnlineTemplatePreviewErrorKind.LinkPointRepeated => "Design.Online.Runtime.Error.LinkPointRepeated",
            OnlineTemplatePreviewErrorKind.LinkPointsRemaining => "Design.Online.Runtime.Error.LinkPointsRemaining",
            OnlineTemplatePreviewErrorKind.OutlineRequired => "Design.Online.Runtime.Error.OutlineRequired",
            OnlineTemplatePreviewErrorKind.ImageRequired => "Design.Online.Runtime.Error.ImageRequired",
            OnlineTemplatePreviewErrorKind.ImageProcessingFailed => "Design.Online.Runtime.Error.ImageProcessingFailed",
            _ => "Design.Online.Runtime.Error.InvalidPreview",
        };
        // Only LinkPointsRemaining formats its text with the scene's ErrorValue; every other kind
        // uses the plain resource.
        return scene.ErrorKind == OnlineTemplatePreviewErrorKind.LinkPointsRemaining
            ? Texts.Format(key, scene.ErrorValue)
            : Texts[key];
    }
    private string CreateOnlineTemplateAssemblySummary()
    {
        // Selected resources are ordered by LayerOrder and joined with " · ". When nothing is
        // selected, the localized no-parts text is returned instead.
        var enabled = OnlineTemplateResourceOptions
            .Where(item => item.IsSelected)
            .OrderBy(item => item.Resource.LayerOrder)
            .Select(item => item.DisplayText)
            .ToArray();
        return enabled.Length == 0 ? Texts["Design.Online.Runtime.Summary.NoParts"] : string.Join(" · ", enabled);
    }
    private void RefreshOnlineTemplateTextPresentation()
    {
        foreach (var parameter in OnlineTemplateEditorParameters) parameter.RefreshLocalizedText(Texts);
        if (_isDebugOnlineTemplateRuntimePresentationActive)
        {
            // The debug name parameter was filled from Texts when it was created, so its value is
            // reset to the newly localized default.
            var name = _debugOnlineTemplateParameters.FirstOrDefault(parameter => parameter.Id == "modelName");
            if (name is not null) name.TextValue = Texts["Template.Name.NameTag"];
        }
        OnlineTemplateWizardSteps = CreateOnlineTemplateWizardSteps(_isDebugOnlineTemplateRuntimePresentationActive
            ? "TextEngrave" : GetOnlineExecutionFamily());
        // The preview summary is rebuilt only when a realtime scene exists.
        if (OnlineTemplateRealtimeScene is { } scene) OnlineTemplatePreviewSummary = CreateOnlineTemplatePreviewSummary(scene);
        OnPropertyChanged(nameof(OnlineTemplateResourceStatus));
        OnPropertyChanged(nameof(OnlineTemplatePreviewError));
        OnPropertyChanged(nameof(OnlineTemplateWizardBlockingReason));
        OnPropertyChanged(nameof(OnlineTemplateWizardNextText));
        OnPropertyChanged(nameof(SelectedDesignTemplateDisplayName));
    }
    private void ShowDebugOnlineTemplateRuntimePresentation()
    {
        // ??= captures the real state only on the first show, so calling show again does not
        // overwrite it with debug state.
        _debugOnlineTemplatePresentationSnapshot ??= new(IsDesignEditorOpen, IsOnlineTemplateWizardOpen,
            OnlineTemplateWizardSteps, OnlineTemplateWizardStep, IsOnlineTemplateResourceBusy,
            _hasOnlineTemplateResourceError, _onlineTemplateResourceStatusMessage,
            OnlineTemplateRealtimeScene, OnlineTemplatePreviewSummary);
        _isDebugOnlineTemplateRuntimePresentationActive = true;
        _debugOnlineTemplateParameters = CreateDebugOnlineTemplateParameters();
        OnPropertyChanged(nameof(OnlineTemplateEditorParameters));
        IsDesignEditorOpen = false;
        ApplyNavigationState("design");
        OnlineTemplateWizardSteps = CreateOnlineTemplateWizardSteps("TextEngrave");
        OnlineTemplateWizardStep = 0;
        IsOnlineTemplateResourceBusy = false;
        // The debug view deliberately presents the resource as failed with a debug-unavailable
        // status, next to a fixed TextEngrave sample scene.
        SetOnlineTemplateResourceError(true);
        SetOnlineTemplateResourceStatus("Design.Online.Runtime.Resource.DebugUnavailable");
        OnlineTemplateRealtimeScene = new OnlineTemplatePreviewScene("TextEngrave", null, "BRINELOR", string.Empty,
            [], 0, [], new OnlinePhotoPreviewAdjustments(0, 1, 1, false), "debug-localization", string.Empty);
        OnlineTemplatePreviewSummary = CreateOnlineTemplatePreviewSummary(OnlineTemplateRealtimeScene);
        IsOnlineTemplateWizardOpen = true;
        RefreshOnlineTemplateTextPresentation();
    }
    private void RestoreDebugOnlineTemplateRuntimePresentation()
    {
        // Without a saved snapshot, nothing has been replaced and the method returns.
        if (_debugOnlineTemplatePresentationSnapshot is not { } snapshot) return;
        // The wizard is closed before the saved state is swapped back in, and it is reopened only
        // at the end from the saved flag.
        IsOnlineTemplateWizardOpen = false;
        _isDebugOnlineTemplateRuntimePresentationActive = false;
        _debugOnlineTemplateParameters = [];
        OnPropertyChanged(nameof(OnlineTemplateEditorParameters));
        IsDesignEditorOpen = snapshot.IsDesignEditorOpen;
        OnlineTemplateWizardSteps = snapshot.Steps;
        OnlineTemplateWizardStep = snapshot.Step;
        IsOnlineTemplateResourceBusy = snapshot.IsResourceBusy;
        SetOnlineTemplateResourceError(snapshot.HasResourceError);
        // Assigned directly instead of through SetOnlineTemplateResourceStatus; the final
        // RefreshOnlineTemplateTextPresentation raises its change notification.
        _onlineTemplateResourceStatusMessage = snapshot.ResourceStatus;
        OnlineTemplateRealtimeScene = snapshot.Scene;
        OnlineTemplatePreviewSummary = snapshot.Summary;
        IsOnlineTemplateWizardOpen = snapshot.IsWizardOpen;
        // Clearing the snapshot lets the next debug show capture fresh real state.
        _debugOnlineTemplatePresentationSnapshot = null;
        RefreshOnlineTemplateTextPresentation();
    }
    /// <summary>
    /// Three fixed sample parameters. The model-name default comes from the current Texts, which is
    /// why the text refresh rewrites it.
    /// </summary>
    private IReadOnlyList<DesignTemplateParameterViewModel> CreateDebugOnlineTemplateParameters() =>
    [
        new("debug.v3.text-engrave", new TemplateParameterDescriptor("modelName", TemplateParameterKind.Text,
            "模型名称", "仅随已批准 HTTPS 任务提交", new TemplateTextValue(Texts["Template.Name.NameTag"]),
            MaxLength: 80, IsRequired: true)),
        new("debug.v3.text-engrave", new TemplateParameterDescriptor("text", TemplateParameterKind.Text,
            "文字", "提交到已批准 HTTPS 建模服务的文字", new TemplateTextValue("BRINELOR"),
            MaxLength: 64, IsRequired: true)),
        new("debug.v3.text-engrave", new TemplateParameterDescriptor("font", TemplateParameterKind.Enum,
            "字体", "服务端允许字体", new TemplateEnumValue("Noto Sans"),
            AllowedValues: ["Noto Sans"], IsRequired: true)),
    ];
    public string ParameterPresetStatus => _parameterPresetStatusMessage.Format(Texts);
    private void SetParameterPresetStatus(string key, params object[] arguments) => SetParameterPresetStatus(DesktopDisplayMessage.Resource(key, arguments));
    private void SetParameterPresetStatus(DesktopDisplayMessage message)
    {
        _parameterPresetStatusMessage = message;
        OnPropertyChanged(nameof(ParameterPresetStatus));
    }
    private void RefreshParameterPresetTextPresentation()
    {
        foreach (var preset in AvailableParameterPresets) preset.RefreshLocalizedText(Texts);
        OnPropertyChanged(nameof(ParameterPresetStatus));
        OnPropertyChanged(nameof(CurrentParameterPresetSuggestedName));
    }
    private void ShowDebugParameterPresetPresentation()
    {
        // As with the online template, the real status message is saved only if no earlier debug
        // show saved it.
        _debugParameterPresetStatusMessageSnapshot ??= _parameterPresetStatusMessage;
        SetParameterPresetStatus("Preset.Runtime.DebugReady");
        ApplyNavigationState("slice");
        NotifyParameterPresetState();
    }
    private void RestoreDebugParameterPresetPresentation()
    {
        // Returns early unless a debug show saved a message; otherwise the saved message is
        // restored and the snapshot is cleared.
        if (_debugParameterPresetStatusMessageSnapshot is null) return;
        SetParameterPresetStatus(_debugParameterPresetStatusMessageSnapshot);
        _debugParameterPresetStatusMessageSnapshot = null;
        NotifyParameterPresetState();
    }
    public string PrinterConnectActionText => Texts[IsPrinterConnecting ? "Device.Connecting" : "Device.Connect"];
    public string SendLanConnectActionText => Texts[IsPrinterConnecting ? "Device.Connecting" : "Send.ConfirmLan"];
    private void ObserveExplicitPrinterSelection(ManagedPrinterDevice? selected)
    {
        // Ignored while a connected printer is applied programmatically, during a debug
        // presentation, or before settings may be persisted.
        if (_applyingConnectedPrinterSelection || IsDebugPresentationActive || !_canPersistImmediateApplicationSettings) return;
        _startupPrinterSelectionOverridden = true;
        // An in-flight connection is cancelled when the new selection has a different stable ID,
        // compared case-insensitively. A null selection counts as different unless the connecting
        // ID is also null.
        if (_printerConnectionCancellation is not null
            && !string.Equals(_connectingPrinterStableId, selected?.StableId, StringComparison.OrdinalIgnoreCase))
            _printerConnectionCancellation.Cancel();
    }
    private void ApplyConnectedPrinterSelection(ManagedPrinterDevice selected)
    {
        // Holding the flag makes ObserveExplicitPrinterSelection return early if it is reached
        // during this assignment. The finally block clears the flag even if the setter throws.
        _applyingConnectedPrinterSelection = true;
        try { SelectedManagedPrinter = selected; }
        finally { _applyingConnectedPrinterSelection = false; }
    }
    /// <summary>
    /// A preflight result is current only if its version, queue choice, locked target and artifact
    /// reference all still match; null targets or artifacts count as equal to null.
    /// </summary>
    private bool IsCurrentSendPreflight(long version, PrintArtifactReference? artifact, PrintDispatchTarget? target, bool queue) =>
        version == _sendPreflightVersion
        && queue == IsSaveToQueueSelected
        && Equals(target, LockedPrintTarget)
        && Equals(artifact, CreateArtifactReference());
    private async Task RememberSuccessfulPrinterConnectionAsync(ManagedPrinterDevice device,
        BelrarenProtocolKind protocol, CancellationToken cancellationToken)
    {
        var catalog = _printerManager.DeviceCatalog;
        // Without a device catalog, nothing is remembered.
        if (catalog is null) return;
        // Only I/O, access and data failures are reported as a status plus a log entry that
        // records just the exception type name; cancellation and other exceptions propagate.
        try { await catalog.RememberSuccessfulConnectionAsync(device, protocol, cancellationToken); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SetLocalizedStatus("Device.SelectionSaveFailed", true);
            await TryWriteApplicationLogAsync("Warning",
                "PrinterConnectionRememberFailed", exception.GetType().Name);
        }
    }
    public bool IsPrinterParameterCardVisible => IsDeviceManagementSectionVisible
        && _printerManagerCapabilities.CanEditPrinterParameters;
    public bool CanRefreshPrinterParameters => !IsBusy && !IsDebugPresentationActive && !IsPrinterParameterBusy
        && _printerManagerCapabilities.CanEditPrinterParameters;
    /// <summary>
    /// Shown only when parameters have been loaded and the last known runtime state is Printing or
    /// Paused.
    /// </summary>
    public bool IsPrinterParameterPrintingHintVisible => PrinterParameterGroups.Count > 0 && _lastDeviceRuntimeState is
        BelrarenPrinterState.Printing or BelrarenPrinterState.Paused;
    [RelayCommand]
    private async Task RefreshPrinterParametersAsync(CancellationToken cancellationToken)
    {
        if (!CanRefreshPrinterParameters) return;
        // The generation is captured before the await. Results, status and clearing the busy flag
        // are applied only if no generation change happened meanwhile, so a stale read cannot
        // overwrite newer state.
        var generation = _printerParameterGeneration;
        IsPrinterParameterBusy = true;
        SetPrinterParameterStatus(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
            DesktopDisplayMessage.Resource("Device.Parameters.Reading"));
        try
        {
            var parameters = await _printerManager.ReadPrinterParametersAsync(cancellationToken);
            if (generation != _printerParameterGeneration) return;
            ApplyPrinterParameterList(parameters, false);
            _printerParametersLoaded = true;
            // Counts items across all groups; for example, groups with 4, 2 and 0 items give 6 and
            // the refreshed message reports 6, while a total of 0 shows the empty message.
            var count = PrinterParameterGroups.Sum(group => group.Items.Count);
            SetPrinterParameterStatus(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                count == 0 ? DesktopDisplayMessage.Resource("Device.Parameters.Empty")
                    : DesktopDisplayMessage.Resource("Device.Parameters.Refreshed", count));
        }
        catch (OperationCanceledException)
        {
            if (generation == _printerParameterGeneration) SetPrinterParameterStatus(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                DesktopDisplayMessage.Resource("Device.Parameters.Cancelled"));
        }
        catch (Exception exception) when (IsPrinterParameterFailure(exception))
        {
            // The failure is traced regardless of generation; only the user-visible status depends
            // on the generation still matching.
            Trace.TraceError("打印机参数清单读取失败：{0}", exception);
            if (generation == _printerParameterGeneration)
                SetPrinterParameterStatus(Brinelor.Desktop.App.Controls.PpNoticeKind.Danger,
                    DesktopDisplayMessage.Resource("Device.Parameters.ReadFailed"));
        }
        finally
        {
            if (generation == _printerParameterGeneration) IsPrinterParameterBusy = false;
        }
    }
}
