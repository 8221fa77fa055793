/*
 * Supplies the G-code preview legend, clip-plane and slice-status texts, the command-availability
 * flags, workspace startup and model loading for the main window view model. The legend text
 * properties read a minimum and maximum cached by UpdatePreviewLegendRange, so NotifyPreviewLegend
 * recomputes that range before raising change notifications for them. InitializeWorkspaceAsync
 * restores account, profile, parameter and recent-item state in a fixed sequence, then loads
 * content for whichever page is active. LoadModelsAsync and ImportModelsAsync both go through
 * LoadModelsCoreAsync, which prepares a candidate workspace, optionally checks file hashes and
 * then commits it; a failure before the commit restores the previous snapshot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Core;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia.HostContracts;
using TorviNia.Core;
using TorviNia.Geometry;
using TorviNia.Importing;
using PriraFen.Core;
using PriraFen.Modeling;
using SMath = System.Math;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    public bool IsPreviewLayerTimeColorMode => PreviewColorMode == GCodePreviewColorMode.LayerTime;
    public bool IsPreviewAccelerationColorMode => PreviewColorMode == GCodePreviewColorMode.Acceleration;
    public bool IsPreviewJerkColorMode => PreviewColorMode == GCodePreviewColorMode.Jerk;
    public bool IsPreviewPressureAdvanceColorMode => PreviewColorMode == GCodePreviewColorMode.PressureAdvance;
    /// <summary>
    /// Numeric modes are every mode except Feature and Tool; those two color by category, and
    /// UpdatePreviewLegendRange computes no range for them.
    /// </summary>
    public bool IsPreviewNumericColorMode => PreviewColorMode is not GCodePreviewColorMode.Feature and not GCodePreviewColorMode.Tool;
    /// <summary>
    /// Any enum value not listed here, including any added later, falls back to the generic
    /// category description.
    /// </summary>
    public string PreviewColorModeDescription => PreviewColorMode switch
    {
        GCodePreviewColorMode.Feature => Texts["Preview.Description.Feature"],
        GCodePreviewColorMode.Tool => Texts["Preview.Description.Tool"],
        GCodePreviewColorMode.Speed => Texts["Preview.Description.Speed"],
        GCodePreviewColorMode.Temperature => Texts["Preview.Description.Temperature"],
        GCodePreviewColorMode.Fan => Texts["Preview.Description.Fan"],
        GCodePreviewColorMode.VolumetricFlow => Texts["Preview.Description.VolumetricFlow"],
        GCodePreviewColorMode.LineWidth => Texts["Preview.Description.LineWidth"],
        GCodePreviewColorMode.LayerHeight => Texts["Preview.Description.LayerHeight"],
        GCodePreviewColorMode.LayerTime => Texts["Preview.Description.LayerTime"],
        GCodePreviewColorMode.Acceleration => Texts["Preview.Description.Acceleration"],
        GCodePreviewColorMode.Jerk => Texts["Preview.Description.Jerk"],
        GCodePreviewColorMode.PressureAdvance => Texts["Preview.Description.PressureAdvance"],
        _ => Texts["Preview.Description.Category"]
    };
    /// <summary>
    /// Feature and Tool take the default category title, and pressure advance gets no unit suffix;
    /// the other titles append their unit after a middle dot.
    /// </summary>
    public string PreviewLegendTitle => PreviewColorMode switch
    {
        GCodePreviewColorMode.Speed => Texts["ParameterGroup.Speed"] + " · mm/min",
        GCodePreviewColorMode.Temperature => Texts["Slice.Temperature"] + " · °C",
        GCodePreviewColorMode.Fan => Texts["Slice.Fan"] + " · %",
        GCodePreviewColorMode.VolumetricFlow => Texts["Slice.VolumetricFlow"] + " · mm³/s",
        GCodePreviewColorMode.LineWidth => Texts["Common.LineWidth"] + " · mm",
        GCodePreviewColorMode.LayerHeight => Texts["Common.LayerHeight"] + " · mm",
        GCodePreviewColorMode.LayerTime => Texts["Slice.LayerTime"] + " · s",
        GCodePreviewColorMode.Acceleration => Texts["Slice.Acceleration"] + " · mm/s²",
        GCodePreviewColorMode.Jerk => Texts["ParameterGroup.JerkXY"] + " · mm/s",
        GCodePreviewColorMode.PressureAdvance => Texts["Preview.PressureAdvance"],
        _ => Texts["Preview.Category"]
    };

    /// <summary>
    /// Until UpdatePreviewLegendRange has found at least one metric range, this and the other
    /// legend values show a dash instead of a number.
    /// </summary>
    public string PreviewLegendMinimumText => _previewLegendHasData
        ? FormatPreviewLegendValue(_previewLegendMinimum)
        : "—";

    /// <summary>
    /// The midpoint is the plain mean of the cached bounds, e.g. a speed range of 1200–6000 gives
    /// 3600, which formats as "3600".
    /// </summary>
    public string PreviewLegendMidpointText => _previewLegendHasData
        ? FormatPreviewLegendValue((_previewLegendMinimum + _previewLegendMaximum) / 2d)
        : "—";

    public string PreviewLegendMaximumText => _previewLegendHasData
        ? FormatPreviewLegendValue(_previewLegendMaximum)
        : "—";

    /// <summary>
    /// Only the numeric modes with a dedicated source string are listed; Speed, Temperature and Fan
    /// use the default source text whenever data exists.
    /// </summary>
    public string PreviewLegendSourceText => _previewLegendHasData
        ? PreviewColorMode switch
        {
            GCodePreviewColorMode.VolumetricFlow => Texts["Preview.Source.VolumetricFlow"],
            GCodePreviewColorMode.LineWidth => Texts["Preview.Source.LineWidth"],
            GCodePreviewColorMode.LayerHeight => Texts["Preview.Source.LayerHeight"],
            GCodePreviewColorMode.LayerTime => Texts["Preview.Source.LayerTime"],
            GCodePreviewColorMode.Acceleration => Texts["Preview.Source.Acceleration"],
            GCodePreviewColorMode.Jerk => Texts["Preview.Source.Jerk"],
            GCodePreviewColorMode.PressureAdvance => Texts["Preview.Source.PressureAdvance"],
            _ => Texts["Preview.Source.Default"]
        }
        : Texts["Preview.Source.NoData"];

    /// <summary>
    /// Rebuilds the cached legend range as the union of per-layer metric ranges over the visible
    /// layers chosen by GCodePreviewPlayback from SelectedLayerIndex and MinimumPreviewLayerIndex.
    /// </summary>
    private void UpdatePreviewLegendRange()
    {
        // The reset runs before the early return, so switching to a category mode or clearing the
        // document leaves no stale range from an earlier state.
        _previewLegendHasData = false;
        _previewLegendMinimum = 0d;
        _previewLegendMaximum = 0d;
        var document = PreviewDocument;
        if (document is null || document.Layers.Count == 0 || PreviewColorMode is GCodePreviewColorMode.Feature or GCodePreviewColorMode.Tool)
        {
            return;
        }

        var visibleRanges = GCodePreviewPlayback
            .SelectVisibleLayerRanges(document, SelectedLayerIndex, double.PositiveInfinity, MinimumPreviewLayerIndex)
            .Select(static range => range.Layer);
        foreach (var layer in visibleRanges)
        {
            // Per-layer statistics are looked up with the document's filament diameters per tool,
            // which the statistics take as an input alongside the layer.
            var metricRange = GCodePreviewLayerStatistics.Get(
                    layer,
                    document.FilamentDiameterByTool)
                .GetMetricRange(PreviewColorMode);
            // A layer with no range for this mode is skipped rather than treated as zero, so it
            // neither lowers the minimum nor sets the data flag.
            if (metricRange is not { } range)
            {
                continue;
            }

            // The first layer with data seeds both bounds, and later layers only widen them; e.g.
            // temperature ranges 200–210 and 195–205 give 195–210.
            _previewLegendMinimum = _previewLegendHasData
                ? SMath.Min(_previewLegendMinimum, range.Minimum)
                : range.Minimum;
            _previewLegendMaximum = _previewLegendHasData
                ? SMath.Max(_previewLegendMaximum, range.Maximum)
                : range.Maximum;
            _previewLegendHasData = true;
        }

        // Fan is pinned to 0–100 only when some layer had data; with no data the legend stays in
        // its no-data state.
        if (_previewLegendHasData && PreviewColorMode == GCodePreviewColorMode.Fan)
        {
            // 风扇百分比的语义固定为 0–100%，不能退化为当前可见层的样本范围。
            _previewLegendMinimum = 0d;
            _previewLegendMaximum = 100d;
        }
    }

    /// <summary>
    /// Non-finite bounds, such as infinity or NaN coming from a layer's range, show as a dash
    /// rather than as a number.
    /// </summary>
    private string FormatPreviewLegendValue(double value)
    {
        if (!double.IsFinite(value))
        {
            return "—";
        }

        // Precision depends on the mode: fan 37.24 gives "37.2%", temperature 215 gives "215°C",
        // speed 1234.6 gives "1235", and other modes keep up to three decimals, e.g. 0.4 gives
        // "0.4".
        return PreviewColorMode switch
        {
            GCodePreviewColorMode.Fan => $"{value:0.#}%",
            GCodePreviewColorMode.Temperature => $"{value:0.#}°C",
            GCodePreviewColorMode.Speed or GCodePreviewColorMode.Acceleration => $"{value:0}",
            _ => $"{value:0.###}"
        };
    }

    /// <summary>
    /// The range must be recomputed first, because the text properties notified below read the
    /// cached bounds and the data flag.
    /// </summary>
    private void NotifyPreviewLegend()
    {
        UpdatePreviewLegendRange();
        OnPropertyChanged(nameof(IsPreviewNumericColorMode));
        OnPropertyChanged(nameof(PreviewLegendTitle));
        OnPropertyChanged(nameof(PreviewLegendMinimumText));
        OnPropertyChanged(nameof(PreviewLegendMidpointText));
        OnPropertyChanged(nameof(PreviewLegendMaximumText));
        OnPropertyChanged(nameof(PreviewLegendSourceText));
        OnPropertyChanged(nameof(PreviewColorModeDescription));
    }

    /// <summary>
    /// Returns null when clipping is off; otherwise it returns whatever TryCreate puts in the out
    /// value without checking its result, and PreviewClipPlaneStatus reads a null plane as an
    /// invalid normal.
    /// </summary>
    public GCodePreviewClipPlane? PreviewClipPlane
    {
        get
        {
            if (!IsPreviewClipEnabled)
            {
                return null;
            }
            GCodePreviewClipPlane.TryCreate(
                PreviewClipNormalX, PreviewClipNormalY, PreviewClipNormalZ, PreviewClipOffset, out var plane);
            return plane;
        }
    }

    public string PreviewClipPlaneStatus
    {
        get
        {
            if (!IsPreviewClipEnabled)
            {
                return Texts["Preview.Clip.Disabled"];
            }
            var plane = PreviewClipPlane;
            return plane is not null
                ? Texts.Format("Preview.Clip.KeepSide", plane.Offset)
                : Texts["Preview.Clip.InvalidNormal"];
        }
    }

    /// <summary>
    /// Export needs a ready artifact that is not stale, has a manifest and matches the current
    /// inputs, with no export, pending numeric draft or G-code edit application in progress.
    /// </summary>
    public bool CanExportGCode => !IsGCodeExporting
        && !NumericEdits.HasPending
        && !IsGCodeEditApplying
        && IsArtifactReady
        && !IsArtifactStale
        && _lastSliceResult?.ArtifactManifest is not null
        && ReadyArtifactMatchesCurrentInputs();
    /// <summary>
    /// The slice-operation flag is an int read with Volatile.Read, so a value written on another
    /// thread is seen; a nonzero value blocks a new slice.
    /// </summary>
    public bool CanStartSlice => !IsBusy && !IsGCodeEditorOpen && Volatile.Read(ref _sliceOperationActive) == 0;
    /// <summary>
    /// Sending uses the same gate as export, so only a current, exportable artifact can be sent.
    /// </summary>
    public bool CanOpenSendDialog => CanExportGCode;
    /// <summary>
    /// Pending numeric drafts take priority over the current/stale verdict and list each pending
    /// description, joined by " · ".
    /// </summary>
    public string PreviewReviewStatusText => NumericEdits.HasPending
        ? Texts["Control.NumericDraftPending"] + " " + string.Join(" · ", NumericEdits.PendingDescriptions)
        : CanExportGCode ? Texts["Slice.ResultCurrent"] : Texts["Slice.ResultStale"];

    public bool IsSliceStatusNotificationExpanded => IsSliceStatusNotificationVisible && !IsSliceStatusNotificationMinimized;
    public string SliceStatusNotificationToggleText => IsSliceStatusNotificationMinimized ? "+" : "−";
    /// <summary>
    /// Title precedence is stale, then busy (showing the live status), then any failure title, then
    /// complete or information depending on whether an artifact is ready.
    /// </summary>
    public string SliceStatusNotificationTitle => IsArtifactStale
        ? Texts["Notification.RequiresReslice"]
        : IsBusy
            ? StatusText
            : string.IsNullOrWhiteSpace(SlicingFailureTitle)
                ? IsArtifactReady ? Texts["Notification.SlicingComplete"] : Texts["Notification.Information"]
                : SlicingFailureTitle;
    public bool HasSlicingFailureTechnicalDetails => !string.IsNullOrWhiteSpace(SlicingFailureTechnicalDetails);
    /// <summary>
    /// The failure flag passed to the notice state is true either when a failure title exists or
    /// when a status message was explicitly marked as a failure.
    /// </summary>
    public PpWorkbenchNoticeState SliceNoticeState => DesktopNoticePresentation.ResolveState(
        IsArtifactStale, IsBusy,
        !string.IsNullOrWhiteSpace(SlicingFailureTitle) || _isExplicitStatusFailure, IsArtifactReady);

    /// <summary>
    /// Progress stays visible while busy, and also for a partial percentage strictly between 0 and
    /// 100 after the busy flag clears.
    /// </summary>
    public bool IsSliceStatusProgressVisible => IsBusy || (ProgressPercent is > 0d and < 100d);
    /// <summary>
    /// Layer indexes are shown one-based against the total, e.g. Index 0 of 120 layers gives "1 /
    /// 120".
    /// </summary>
    public string PreviewCurrentLayerIndexValue => CurrentPreviewLayer is not null && PreviewDocument is not null
        ? $"{CurrentPreviewLayer.Index + 1} / {PreviewDocument.Layers.Count}"
        : "—";
    public string PreviewCurrentLayerZValue => CurrentPreviewLayer is not null
        ? $"{CurrentPreviewLayer.Z:0.###} mm"
        : "—";
    public string PreviewCurrentLayerSegmentCountValue => CurrentPreviewLayer is not null
        ? $"{CurrentPreviewLayer.MoveCount:N0}"
        : "—";
    /// <summary>
    /// CurrentLayerStatistics is non-null whenever CurrentPreviewLayer is, so the statistics
    /// properties here are dereferenced only behind that same check.
    /// </summary>
    public string PreviewCurrentLayerMoveBreakdownValue => CurrentPreviewLayer is not null
        ? $"{CurrentLayerStatistics.ExtrusionCount:N0} / {CurrentLayerStatistics.TravelCount:N0}"
        : "—";
    public string PreviewCurrentLayerPathLengthValue => CurrentPreviewLayer is not null
        ? $"{CurrentLayerStatistics.PathLengthMillimeters:0.##} mm"
        : "—";
    public string PreviewCurrentLayerRetractionCountValue => CurrentPreviewLayer is not null
        ? $"{CurrentLayerStatistics.RetractionCount:N0} / {CurrentLayerStatistics.UnretractionCount:N0}"
        : "—";
    /// <summary>
    /// Statistics are fetched through GCodePreviewLayerStatistics.Get on each read; a missing
    /// document passes null diameters instead of failing.
    /// </summary>
    private GCodePreviewLayerStatistics? CurrentLayerStatistics => CurrentPreviewLayer is { } layer
        ? GCodePreviewLayerStatistics.Get(
            layer,
            PreviewDocument?.FilamentDiameterByTool)
        : null;
    /// <summary>
    /// Compares the visible move count with the layer's total segment count, e.g. "1,250 / 4,000"
    /// with the current culture's N0 grouping.
    /// </summary>
    public string PreviewCurrentLayerVisibleCountValue => CurrentPreviewLayer is not null
        ? $"{PreviewVisibleMoveCount:N0} / {CurrentPreviewLayer.Segments.Count:N0}"
        : "—";
    public bool IsWorkspaceSpecialEditorOverlayVisible => IsWorkspaceArrayEditorOpen || IsCutPlaneEditorOpen;
    /// <summary>
    /// Batch slicing needs more than one plate, at least one plate with objects, and no busy state
    /// or running slice; the null-conditional count guards the later Plates access.
    /// </summary>
    public bool CanSliceAllPlates => (WorkspaceSnapshot?.Plates.Count ?? 0) > 1
        && WorkspaceSnapshot.Plates.Any(plate => plate.ObjectCount > 0)
        && !IsBusy
        && Volatile.Read(ref _sliceOperationActive) == 0;
    public bool HasPlateBatchSliceResults => PlateBatchSliceResults.Count > 0;
    /// <summary>
    /// A batch result can be opened only when it is ready and the batch inputs still match the
    /// current workspace.
    /// </summary>
    public bool CanOpenSelectedPlateBatchSliceResult => SelectedPlateBatchSliceResult?.IsReady == true
        && !IsBusy
        && PlateBatchInputsMatchCurrent();

    public bool CanPrepareModel => WorkspaceSnapshot?.Objects.Count > 0 && !IsBusy;

    public bool CanDiagnoseOrRepairMesh => WorkspaceSnapshot?.SelectedObjectIds.Count == 1 && !IsBusy;

    public bool CanEditCutPlane => WorkspaceSnapshot?.SelectedObjectIds.Count == 1 && !IsBusy;

    /// <summary>
    /// Applying a cut needs an open editor, a plane preview and at least one kept side, so a cut
    /// that would discard both halves cannot be applied.
    /// </summary>
    public bool CanApplyCutPlane => IsCutPlaneEditorOpen
        && WorkspaceCutPlanePreview is not null
        && (CutPlaneKeepNegativeSide || CutPlaneKeepPositiveSide)
        && !IsBusy;

    /// <summary>
    /// Kept sides are locked once any connector exists and in every non-planar mode.
    /// </summary>
    public bool CanChangeCutPlaneKeptSides => IsPlanarCutMode && WorkspaceCutConnectors.Count == 0 && !IsBusy;

    public bool CanAddCutConnector => IsCutPlaneEditorOpen
        && IsPlanarCutMode
        && WorkspaceCutPlanePreview is not null
        && !IsBusy;

    public bool CanAutoPlaceCutConnectors => CanAddCutConnector;

    public bool CanUpdateCutConnector => CanAddCutConnector && SelectedWorkspaceCutConnector is not null;

    public bool CanDeleteCutConnector => SelectedWorkspaceCutConnector is not null && !IsBusy;

    /// <summary>
    /// Dovetail mode describes the groove built from the editor values instead of counting
    /// connectors.
    /// </summary>
    public string CutConnectorCountText => IsDovetailCutMode
        ? FormatCutGroove(CreateCutGrooveFromEditor())
        : Texts.Format("Slice.Connector.Count", WorkspaceCutConnectors.Count);

    public bool IsPlanarCutMode => SelectedCutModeChoice.Value == WorkspaceCutMode.Planar;

    public bool IsDovetailCutMode => SelectedCutModeChoice.Value == WorkspaceCutMode.Dovetail;

    public bool IsSnapCutConnector => SelectedCutConnectorTypeChoice.Value == WorkspaceCutConnectorType.Snap;

    /// <summary>
    /// Only plug connectors expose a style choice, while every connector type except snap can
    /// change shape.
    /// </summary>
    public bool CanEditCutConnectorStyle => SelectedCutConnectorTypeChoice.Value == WorkspaceCutConnectorType.Plug;

    public bool CanEditCutConnectorShape => !IsSnapCutConnector;

    public bool CanDeletePlate => (WorkspaceSnapshot?.Plates.Count ?? 0) > 1 && !IsBusy;

    /// <summary>
    /// The workspace allows at most 32 plates; with no snapshot the count is taken as zero, so
    /// adding is allowed when not busy.
    /// </summary>
    public bool CanAddPlate => (WorkspaceSnapshot?.Plates.Count ?? 0) < 32 && !IsBusy;
    public bool CanUndoWorkspace => _workspaceService.CanUndo && !IsBusy;
    public bool CanRedoWorkspace => _workspaceService.CanRedo && !IsBusy;

    /// <summary>
    /// Startup sequence: account session and cloud cache, job ledger, content, parameter presets,
    /// user profiles, parameter archive, CAD editor and recent lists, then page-specific loading.
    /// </summary>
    public async Task InitializeWorkspaceAsync(CancellationToken cancellationToken = default)
    {
        if (_accountSession.Snapshot.IsAuthenticated)
        {
            await RestoreAccountCloudCacheAsync(cancellationToken);
            // A failed session refresh clears profile data but does not stop initialization; cloud
            // warmup starts only after a successful refresh.
            var result = await _accountService.EnsureFreshSessionAsync(cancellationToken);
            SetDesktopAccountOperationResult(result);
            RefreshDesktopAccountPresentation();
            InvalidateGalleryAccountState();
            if (result.Succeeded)
            {
                StartAccountCloudWarmup();
            }
            else
            {
                ClearProfileData();
            }
        }
        await RefreshJobLedgerAsync(cancellationToken);
        await RefreshDesktopContentAsync(cancellationToken);
        await RefreshParameterPresetsAsync(cancellationToken);
        // Only I/O, access, invalid-data and JSON errors are turned into a status message; any
        // other exception propagates out of initialization.
        try
        {
            _userProfileConfigurations = await _userProfileConfigurationStore.LoadAsync(cancellationToken);
            RefreshProfileOptions();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            SetLocalizedStatus("Notification.Failure.UserFilamentLoad", true, DesktopErrorPresentation.CreateMessage(exception));
        }
        finally
        {
            // The pending and restored material profile ids are cleared whether or not loading
            // succeeded, so they cannot apply to a later profile refresh.
            _pendingMaterialProfileSelectionId = null;
            _restoredMaterialProfileId = null;
        }
        await RestoreCurrentParameterArchiveAsync(cancellationToken);
        await CadEditor.InitializeAsync(cancellationToken);
        await RefreshRecentCadDesignsAsync(cancellationToken);
        await RefreshRecentSlicingProjectsAsync(cancellationToken);
        await RefreshRecentModelsAsync(cancellationToken);
        IsBusy = false;
        // The first-use demo is ensured only on the slicing page when no recent slicing project
        // was opened; on other pages the auto-open is not attempted.
        if (IsSlicingPage && !await TryAutoOpenRecentSlicingProjectAsync(cancellationToken))
        {
            await EnsureSlicingFirstUseDemoAsync(cancellationToken);
        }
        if (IsLibraryPage)
        {
            await RefreshGalleryAsync(cancellationToken);
        }
        if (IsProfilePage)
        {
            await RefreshProfileAsync(cancellationToken);
        }
    }

    public async Task LoadModelsAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
        => await LoadModelsCoreAsync(paths, replace: true, isBundledDemo: false, cancellationToken);

    /// <summary>
    /// Import replaces the workspace when it holds only the bundled demo or the active plate has no
    /// objects; otherwise the models are added to it.
    /// </summary>
    public async Task ImportModelsAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
        => await LoadModelsCoreAsync(paths, replace: _isBundledDemoWorkspace || !_workspaceService.HasActivePlateObjects, isBundledDemo: false, cancellationToken);

    /// <summary>
    /// Optional arguments serve callers that hand over files with known SHA-256 digests, keep the
    /// files' relative layout, name the objects, or skip recording recents.
    /// </summary>
    private async Task LoadModelsCoreAsync(
        IReadOnlyList<string> paths,
        bool replace,
        bool isBundledDemo,
        CancellationToken cancellationToken,
        bool recordRecent = true,
        IReadOnlyList<string>? expectedInputSha256 = null,
        bool keepRelativeLayout = false,
        IReadOnlyList<string>? objectNames = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (paths.Count == 0)
        {
            throw new ArgumentException("至少需要一个 STL 文件。", nameof(paths));
        }
        // Digests are matched to paths by position, so both lists must be the same length.
        if (expectedInputSha256 is not null && expectedInputSha256.Count != paths.Count)
        {
            throw new ArgumentException("交接哈希数量必须与文件数量一致。", nameof(expectedInputSha256));
        }

        // The returned generation is handed back to EndWorkspaceLoading in the finally block for
        // this load.
        var loadingGeneration = BeginWorkspaceLoading(
            DesktopDisplayMessage.Resource(isBundledDemo ? "Workspace.Loading.Title.FirstUse" : "Workspace.Loading.Title.Model"),
            paths.Count == 1
                ? DesktopDisplayMessage.Resource("Workspace.Loading.Stage.ReadFile", Path.GetFileName(paths[0]))
                : DesktopDisplayMessage.Resource("Workspace.Loading.Stage.ReadModels", paths.Count));
        // The caller's token is replaced by the linked load token, so every later await, including
        // hashing, also honors a cancel of the load itself.
        using var loadCancellation = CreateWorkspaceLoadCancellation(cancellationToken);
        cancellationToken = loadCancellation.Token;
        // The earlier snapshot is kept so any failure before the commit can restore it.
        var previousSnapshot = WorkspaceSnapshot;
        var committed = false;
        IsBusy = true;
        SetLocalizedStatus("Workspace.Status.LoadStl");
        try
        {
            // Awaiting an empty action at Render priority yields to the UI thread so the loading
            // overlay can render before the heavy work starts.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
            if (replace && !isBundledDemo)
            {
                // Replacing a real workspace autosaves it first; loading the bundled demo skips
                // this step.
                await EnsureWorkspaceAutoSavedBeforeReplacementAsync(cancellationToken);
            }
            var candidate = await _workspaceService.PrepareModelsAsync(paths, replace, CreateWorkspaceLoadProgress(cancellationToken), cancellationToken, keepRelativeLayout, objectNames);
            // Files are re-hashed after preparation; a mismatch throws before the commit, so the
            // previous snapshot is restored. Digests are compared as hex strings ignoring case.
            if (expectedInputSha256 is not null)
            {
                for (var index = 0; index < paths.Count; index++)
                {
                    await using var input = File.OpenRead(paths[index]);
                    var digest = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken)).ToLowerInvariant();
                    if (!string.Equals(digest, expectedInputSha256[index], StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("CAD 交接 STL 在准备期间改变，切片工作区保持原状。");
                    }
                }
            }
            ShowPrepare();
            await PresentWorkspaceCandidateAsync(candidate, cancellationToken);
            // From here on the catch filters no longer match, so later exceptions propagate
            // without rolling the snapshot back.
            committed = true;
            SetWorkspaceLoadingStage(DesktopDisplayMessage.Resource("Workspace.Loading.Stage.PrepareViewport"));
            _isBundledDemoWorkspace = isBundledDemo;
            // Replacing drops the CAD task name, project paths and CAD source; adding keeps them
            // and derives a task name from ModelName if none is set.
            if (replace)
            {
                _cadWorkspaceTaskName = null;
                WorkspaceProjectPath = null;
                _automaticWorkspaceProjectPath = null;
                SetCadSliceSource(null);
            }
            else if (_cadWorkspaceTaskName is null && !string.IsNullOrWhiteSpace(ModelName))
            {
                _cadWorkspaceTaskName = SliceOutputPathFactory.GetEffectiveTaskName(ModelName);
            }
            WorkspaceMeasurement = null;
            // ModelPath follows the first file only on replace or when it is still empty, so
            // adding models keeps the existing path.
            if (replace || string.IsNullOrWhiteSpace(ModelPath))
            {
                ModelPath = Path.GetFullPath(paths[0]);
            }
            RefreshWorkspaceSnapshot(candidate.Snapshot);
            // The object count comes from the refreshed snapshot and falls back to the number of
            // paths, e.g. adding 2 files to 3 objects reports 2 added and 5 in total.
            var objectCount = WorkspaceSnapshot?.Objects.Count ?? paths.Count;
            MarkArtifactStale(DesktopDisplayMessage.Resource(replace ? "Artifact.Stale.WorkspaceReplaced" : "Artifact.Stale.ModelsAdded"));
            ShowPrepare();
            SetLocalizedStatus(replace ? "Workspace.Load.ModelsLoaded" : "Workspace.Load.ModelsAdded", false, replace ? objectCount : paths.Count, objectCount);
            AppendHighDensityMeshNotice();
            // Recent models are recorded only for user files when recordRecent is set; both
            // operands of & are evaluated, but neither has side effects.
            if (!isBundledDemo & recordRecent)
            {
                await TryRecordRecentModelsAsync(paths);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested && !committed)
        {
            GpuRuntimeDiagnostics.Report("WORKSPACE_LOAD_CANCEL_RECEIVED|phase=model-candidate");
            WorkspaceSnapshot = previousSnapshot;
            SetLocalizedStatus("Workspace.Loading.Cancelled");
            throw;
        }
        catch (Exception exception) when (!committed)
        {
            WorkspaceSnapshot = previousSnapshot;
            SetStatusMessage(DesktopErrorPresentation.CreateMessage(exception), true);
            throw;
        }
        finally
        {
            // Busy and loading state are always cleared, and CanPrepareModel is re-raised because
            // it depends on IsBusy and the object count.
            IsBusy = false;
            EndWorkspaceLoading(loadingGeneration);
            OnPropertyChanged(nameof(CanPrepareModel));
        }
    }
}
