/*
 * Resets slicer parameters to built-in defaults, builds localized workspace summary strings, and
 * drives the floating slicing-operation progress panel. A real operation runs through
 * BeginSlicingOperation, which creates a linked cancellation source, a stopwatch and a 250 ms
 * timer. The timer's ticks update the elapsed text, SetSlicingOperationStage swaps the stage text,
 * and EndSlicingOperation tears all three down. These methods and the debug preview share the
 * _slicingOperation* fields, so the stored messages can be re-formatted by
 * RefreshSlicingOperationTextPresentation whenever Texts changes. RefreshSlicingTextPresentation
 * re-formats choice labels and raises change notifications, so bindings re-read every computed
 * string.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Schema;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using TorviNia.Importing;
using PriraFen.Modeling;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Every printer's defaults are computed before any view-model state or flag changes, so a
    /// profile that fails to load leaves the current state untouched; only then is the store reset
    /// and the UI rebuilt.
    /// </summary>
    public async Task RestoreBuiltinSlicingDefaultsAsync(bool allPrinters)
    {
        // Refuses to run while another operation holds IsBusy or before an installation and
        // printer are available.
        if (IsBusy || _installation is null || SelectedPrinter is null)
        {
            throw new InvalidOperationException("切片忙碌或配置尚未就绪。");
        }

        var printer = SelectedPrinter;
        var printerOptions = _profileCatalog.LoadOrca(
            ResolvePrinterProfileDirectory(_installation.OrcaProfilesDirectory, printer),
            printer.Printer);
        // The selected printer keeps its configured material when the profile still has it;
        // otherwise the first non-user material is used, and First throws if there is none.
        var defaultMaterial = printerOptions.Materials.FirstOrDefault(m => m.Id == printer.Material)
            ?? printerOptions.Materials.First(m => !m.IsUserConfiguration);
        // Quality preference is any id containing "Normal" (case-insensitive), then the printer's
        // stored quality, then the first quality; First throws on an empty list.
        var defaultQuality = printerOptions.Qualities.FirstOrDefault(q => q.Id.Contains(
                "Normal",
                StringComparison.OrdinalIgnoreCase))
            ?? printerOptions.Qualities.FirstOrDefault(q => q.Id == printer.Quality)
            ?? printerOptions.Qualities.First();
        // Resolved settings for the selected printer's chosen defaults; they become
        // _resolvedSettings once the reset succeeds.
        var resolvedSettings = LoadResolvedSettings(printer, defaultMaterial.EffectiveProfileId, defaultQuality.Id);
        var defaults = new List<CurrentSlicerParameterState>();
        // ToArray takes a copy of Printers, so the loop iterates a fixed list of targets.
        var printersToReset = allPrinters ? Printers.ToArray() : [printer];
        foreach (var target in printersToReset)
        {
            var options = _profileCatalog.LoadOrca(
                ResolvePrinterProfileDirectory(_installation.OrcaProfilesDirectory, target),
                target.Printer);
            // Unlike the selected-printer path above, a target without a matching material falls
            // back to its first material of any kind.
            var material = options.Materials.FirstOrDefault(m => m.Id == target.Material)
                ?? options.Materials.First();
            var quality = options.Qualities.FirstOrDefault(q => q.Id.Contains(
                    "Normal",
                    StringComparison.OrdinalIgnoreCase))
                ?? options.Qualities.FirstOrDefault(q => q.Id == target.Quality)
                ?? options.Qualities.First();
            // Settings are keyed by NativeKey; ToDictionary throws ArgumentException if two
            // settings share a key.
            var settings = LoadResolvedSettings(target, material.EffectiveProfileId, quality.Id)
                .ToDictionary(
                    setting => setting.NativeKey,
                    setting => setting.Value);
            // The three items returned here become the simplified values of the stored state; the
            // (15d, false, false) tuple is passed alongside the settings dictionary.
            var simplified = ReadSimplifiedSettings(target.Engine, settings, (15d, false, false));
            // Each default state carries no overrides (three empty dictionaries) and is stamped
            // with the current UTC time.
            defaults.Add(new CurrentSlicerParameterState(
                target.Engine,
                target.ProfileDirectoryName,
                material.Id,
                quality.Id,
                simplified.Item1,
                simplified.Item2,
                simplified.Item3,
                new Dictionary<string, string>(),
                new Dictionary<string, string>(),
                new Dictionary<string, string>(),
                DateTimeOffset.UtcNow));
        }

        // Busy and restoring flags are set only here, after all profile loading above has
        // succeeded, and are cleared in the finally block.
        IsBusy = true;
        _restoringCurrentParameters = true;
        try
        {
            Task persistenceTail;
            // The current persistence tail is read under the lock but awaited outside it, since C#
            // forbids await inside lock; this waits for queued parameter writes to finish before
            // the store is reset.
            lock (_currentParameterPersistenceSync)
            {
                persistenceTail = _currentParameterPersistenceTail;
            }
            await persistenceTail;

            // Null engine and directory reset every printer's scope; otherwise only the selected
            // printer's scope is reset, and the default cancellation token is passed.
            await _currentParameterStore.ResetAsync(
                allPrinters ? null : printer.Engine,
                allPrinters ? null : printer.ProfileDirectoryName,
                default,
                defaults);
            // The cache is emptied or has only the selected printer's entry removed, then refilled
            // with the new defaults.
            if (allPrinters)
            {
                _currentParameterStateCache.Clear();
            }
            else
            {
                _currentParameterStateCache.Remove(CreateCurrentParameterScope(printer));
            }
            foreach (var state in defaults)
            {
                // Cache key is engine, a NUL character, then profile directory name, so the two
                // parts cannot run together.
                _currentParameterStateCache[$"{state.Engine}\0{state.PrinterProfileDirectoryName}"] = state;
            }

            // Pending numeric edits are cancelled before overrides are cleared below.
            _numericEdits?.CancelAll();
            // The guard flag wraps both selection changes and is reset in finally even when First
            // throws because a default id is missing from Materials or Qualities.
            _refreshingProfileSelection = true;
            try
            {
                SelectedMaterial = Materials.First(m => m.Id == defaultMaterial.Id);
                SelectedQuality = Qualities.First(q => q.Id == defaultQuality.Id);
            }
            finally { _refreshingProfileSelection = false; }
            // Every override collection and every invalid-key and invalid-draft collection at
            // project, object and modifier level is emptied.
            _settingOverrides.Clear();
            _orcaPrinterOverrides.Clear();
            _orcaFilamentOverrides.Clear();
            _invalidSettingKeys.Clear();
            _invalidSettingDrafts.Clear();
            _invalidObjectSettingKeys.Clear();
            _invalidObjectSettingDrafts.Clear();
            _invalidModifierSettingKeys.Clear();
            _invalidModifierSettingDrafts.Clear();
            // The V4 bed type returns to the literal "High Temp Plate" id.
            _v4BedTypeId = "High Temp Plate";
            _resolvedSettings = resolvedSettings;
            _brimTypeBeforeSimplifiedOff = null;
            // Simplified toggles are re-read from the now-empty overrides before bed types,
            // filament slots and the workspace snapshot are rebuilt.
            SynchronizeSimplifiedTogglesFromOverrides();
            RefreshOrcaBedTypes();
            RebuildFilamentSlots();
            _workspaceService.ClearProjectSlicingOverrides();
            RefreshWorkspaceSnapshot();
            ApplySettingFilter();
            UpdateOverrideSummary();
            // No parameter preset stays active after a reset.
            _activeParameterPresetKey = null;
            SelectedParameterPresetOption = null;
            RefreshParameterPresetOptions();
            RefreshDualExtrusionEditor();
            // Any existing slicing result is marked stale with the done message, and the status
            // line shows the same resource.
            MarkArtifactStale(DesktopDisplayMessage.Resource("Slice.Defaults.Done"), true);
            SetLocalizedStatus("Slice.Defaults.Done");
        }
        finally
        {
            // Runs on success and failure alike, so a thrown exception never leaves the view model
            // busy.
            _restoringCurrentParameters = false;
            IsBusy = false;
        }
        // The flush sits after the finally block, so it runs only when the reset completed without
        // throwing.
        await FlushCurrentParameterPersistenceAsync();
    }

    /// <summary>Returns the localized model name or workspace object count.</summary>
    public string LocalizedModelName
    {
        get
        {
            // With no workspace objects and either no path or no name, the no-model text is shown.
            if (WorkspaceSnapshot?.Objects is not { Count: > 0 }
                && (string.IsNullOrWhiteSpace(ModelPath) || string.IsNullOrWhiteSpace(ModelName)))
            {
                return Texts["Slice.NoModelLoaded"];
            }

            // A count replaces the name only for more than one object when there is no project
            // path and no CAD task name.
            if (string.IsNullOrWhiteSpace(WorkspaceProjectPath)
                && _cadWorkspaceTaskName is null
                && WorkspaceSnapshot is { Objects.Count: > 1 } workspace)
            {
                return Texts.Format("Slice.ObjectCount", workspace.Objects.Count);
            }

            return ModelName;
        }
    }

    /// <summary>Returns the plate, object and triangle count summary of the workspace.</summary>
    public string WorkspaceDisplaySummary
    {
        get
        {
            var snapshot = WorkspaceSnapshot;
            if (snapshot is null)
            {
                return string.Empty;
            }

            // One-based position of the active plate: with plates A, B, C and B active, TakeWhile
            // counts 1, giving 2; if the active id is absent the result is Count + 1.
            var currentIndex = snapshot.Plates.TakeWhile(item => item.Id != snapshot.ActivePlateId).Count() + 1;
            // Triangle count is summed over every object in the snapshot, not just the selected
            // ones.
            return Texts.Format("Slice.WorkspaceCounts", currentIndex, snapshot.Plates.Count, snapshot.Objects.Count,
                snapshot.Objects.Sum(item => item.TriangleCount));
        }
    }

    /// <summary>Returns the visible selection-only display string.</summary>
    public string WorkspaceDisplaySelection
    {
        get
        {
            var snapshot = WorkspaceSnapshot;
            if (snapshot is null) return string.Empty;
            // Empty selection gives the none-selected text.
            if (snapshot.SelectedObjectIds.Count == 0) return Texts["Slice.NoObjectSelected"];
            if (snapshot.SelectedObjectIds.Count == 1)
            {
                // A single selected object that belongs to a group is reported as its group name
                // and member count.
                var group = snapshot.Groups.FirstOrDefault(group => group.MemberObjectIds.Contains(snapshot.SelectedObjectIds[0]));
                if (group is not null)
                {
                    return Texts.Format("Slice.GroupObjectCount", group.Name, group.MemberObjectIds.Count);
                }
            }
            // Several selected objects, or one outside any group, give a plain selected count.
            return Texts.Format("Slice.SelectedObjectCount", snapshot.SelectedObjectIds.Count);
        }
    }


    /// <summary>Returns the build volume summary of the workspace.</summary>
    public string WorkspaceDisplayBuildVolume
    {
        get
        {
            var snapshot = WorkspaceSnapshot;
            return snapshot is null ? string.Empty : Texts.Format("Slice.BuildVolumeSummary",
                snapshot.BuildVolume.Width, snapshot.BuildVolume.Depth, snapshot.BuildVolume.Height);
        }
    }

    /// <summary>
    /// Only the first violating object is named, together with the build volume dimensions.
    /// </summary>
    public string WorkspaceBuildVolumeViolationMessage
    {
        get
        {
            var snapshot = WorkspaceSnapshot;
            return snapshot?.BuildVolumeViolations is not { Count: > 0 } ? string.Empty
                : Texts.Format("Slice.Workspace.BuildVolumeViolation",
                    snapshot.BuildVolumeViolations[0].ObjectName,
                    snapshot.BuildVolume.Width, snapshot.BuildVolume.Depth, snapshot.BuildVolume.Height);
        }
    }

    /// <summary>
    /// Empty when there are no overlaps; any overlap carrying a resource error replaces the list
    /// with the memory-unavailable text.
    /// </summary>
    public string WorkspaceObjectOverlapMessage
    {
        get
        {
            var snapshot = WorkspaceSnapshot;
            if (snapshot?.ObjectOverlaps is not { Count: > 0 })
            {
                return string.Empty;
            }

            if (snapshot.ObjectOverlaps.Any(overlap => overlap.ResourceError is not null))
            {
                return Texts["Slice.Workspace.CollisionMemoryUnavailable"];
            }
            // At most three pairs are listed, joined by "; ". With 5 overlaps, three pairs are
            // shown and the remaining text reports 2.
            var pairs = string.Join("; ", snapshot.ObjectOverlaps.Take(3).Select(item =>
                Texts.Format("Slice.Workspace.OverlapPair", item.FirstObjectName, item.SecondObjectName)));
            var remaining = snapshot.ObjectOverlaps.Count > 3
                ? Texts.Format("Slice.Workspace.OverlapRemaining", snapshot.ObjectOverlaps.Count - 3)
                : string.Empty;
            return Texts.Format("Slice.Workspace.Overlap", snapshot.ObjectOverlaps.Count, pairs, remaining);
        }
    }

    /// <summary>
    /// All six groove values go into the dovetail summary resource in this order.
    /// </summary>
    private string FormatCutGroove(WorkspaceCutGroove groove) => Texts.Format("Slice.Cut.DovetailSummary",
        groove.Count, groove.Width, groove.Depth, groove.FlapAngleDegrees,
        groove.WidthTolerance, groove.DepthTolerance);

    /// <summary>
    /// Labels and slot names are re-formatted first, then each computed string property is
    /// announced so bindings pull fresh text from Texts.
    /// </summary>
    private void RefreshSlicingTextPresentation()
    {
        RefreshWorkspaceChoiceTextPresentation();
        foreach (var slot in FilamentSlots)
        {
            slot.UpdateDisplayName(Texts.Format("Slice.FilamentSlot", slot.SlotNumber));
        }
        RefreshColorParts();
        NotifyHeightColorChangeAvailability();
        OnPropertyChanged(nameof(PreviewPauseSummary));
        OnPropertyChanged(nameof(PrimeTowerPreviewText));
        OnPropertyChanged(nameof(LocalizedModelName));
        OnPropertyChanged(nameof(SliceWorkspaceTitle));
        OnPropertyChanged(nameof(SettingCountText));
        OnPropertyChanged(nameof(ProfileSelectionSummary));
        OnPropertyChanged(nameof(WorkspaceDisplaySummary));
        OnPropertyChanged(nameof(WorkspaceDisplaySelection));
        OnPropertyChanged(nameof(WorkspaceDisplayBuildVolume));
        OnPropertyChanged(nameof(WorkspaceBuildVolumeViolationMessage));
        OnPropertyChanged(nameof(WorkspaceObjectOverlapMessage));
        OnPropertyChanged(nameof(WorkspaceMeasurementText));
        OnPropertyChanged(nameof(WorkspaceSelectedObjectInfoText));
        OnPropertyChanged(nameof(WorkspaceArrayProjectedCountText));
        OnPropertyChanged(nameof(WorkspaceBooleanPrimaryText));
        OnPropertyChanged(nameof(ObjectSettingsScopeHint));
        OnPropertyChanged(nameof(ModifierSettingsScopeHint));
        OnPropertyChanged(nameof(SettingsScopeHint));
        OnPropertyChanged(nameof(CutConnectorCountText));
        OnPropertyChanged(nameof(SelectedMaterialSlotText));
        OnPropertyChanged(nameof(FilamentPanelTitle));
        OnPropertyChanged(nameof(FilamentPanelHint));
        OnPropertyChanged(nameof(WorkspaceInspectorTitle));
        OnPropertyChanged(nameof(WorkspaceInspectorDescription));
        OnPropertyChanged(nameof(WorkspaceRotationGuideText));
        OnPropertyChanged(nameof(WorkspaceToolGestureHint));
        OnPropertyChanged(nameof(WorkspaceToolOperationGuide));
        OnPropertyChanged(nameof(WorkspaceToolModeText));
        OnPropertyChanged(nameof(FaceSelectionModeText));
        OnPropertyChanged(nameof(PreparationCapabilityText));
        OnPropertyChanged(nameof(SurfacePaintInstruction));
        OnPropertyChanged(nameof(PreviewColorModeOptions));
        OnPropertyChanged(nameof(PreviewLayerDisplayModes));
        OnPropertyChanged(nameof(PreviewVisibleLayerRangeText));
        OnPropertyChanged(nameof(PreviewPlaybackButtonText));
        OnPropertyChanged(nameof(PreviewObjectCountText));
        OnPropertyChanged(nameof(PreviewClipPlaneStatus));
        OnPropertyChanged(nameof(PreviewReviewStatusText));
        OnPropertyChanged(nameof(PreviewBedTemperatureSummary));
        OnPropertyChanged(nameof(PreviewBedTemperatureText));
        OnPropertyChanged(nameof(PreviewColorModeDescription));
        OnPropertyChanged(nameof(PreviewLegendTitle));
        OnPropertyChanged(nameof(PreviewLegendSourceText));
        // Preview statistics and the selected layer are rebuilt only when a preview document is
        // loaded.
        if (PreviewDocument is not null)
        {
            RefreshPreviewFeatureStatistics(PreviewDocument);
            SelectPreviewLayer(SelectedLayerIndex);
        }
        RefreshSlicingOperationTextPresentation();
    }

    private void RefreshWorkspaceChoiceTextPresentation()
    {
        foreach (var choice in CutModeChoices)
        {
            // Any cut mode other than Planar gets the dovetail label.
            choice.RefreshDisplayName(Texts[choice.Value == WorkspaceCutMode.Planar
                ? "Slice.Cut.Mode.Planar" : "Slice.Cut.Mode.Dovetail"]);
        }
        foreach (var choice in CutConnectorTypeChoices)
        {
            // Resource keys are built from each choice's value, so every value needs a matching
            // Texts entry.
            choice.RefreshDisplayName(Texts[$"Slice.Connector.Type.{choice.Value}"]);
        }
        foreach (var choice in CutConnectorStyleChoices)
        {
            choice.RefreshDisplayName(Texts[$"Slice.Connector.Style.{choice.Value}"]);
        }
        foreach (var choice in CutConnectorShapeChoices)
        {
            choice.RefreshDisplayName(Texts[$"Slice.Connector.Shape.{choice.Value}"]);
        }
        foreach (var choice in WorkspaceArrayKindChoices)
        {
            choice.RefreshDisplayName(Texts[$"Workspace.Array.{choice.Value}"]);
        }
        foreach (var choice in WorkspaceArrayAxisChoices)
        {
            choice.RefreshDisplayName(Texts[$"Workspace.Axis.{choice.Value}"]);
        }
    }

    /// <summary>
    /// Each printer re-localizes its own text before the quick-print summary is announced.
    /// </summary>
    private void RefreshPrinterProfileTextPresentation()
    {
        foreach (var printer in Printers)
        {
            printer.RefreshLocalizedText(Texts);
        }

        OnPropertyChanged(nameof(QuickPrintPrinterSummary));
    }

    /// <summary>Integer completion percentage shown beside the restrained progress bar.</summary>
    public string SlicingOperationProgressText =>
        $"{Math.Clamp(ProgressPercent, 0d, 100d):0}%";

    /// <summary>True while a slicing operation is running and not yet being cancelled.</summary>
    public bool CanCancelSlicingOperation => IsSlicingOperationRunning && !IsSlicingOperationCancelling;

    /// <summary>Starts the shared floating operation state around one real engine call.</summary>
    private CancellationToken BeginSlicingOperation(CancellationToken callerToken, bool isBatch)
    {
        // A fresh attempt id for each operation, as 32 hex digits without hyphens, is created
        // before the start log entry.
        _localDiagnosticAttempt = Guid.NewGuid().ToString("N");
        // The logging call's task is not awaited here.
        LogSlicingOperationAsync("SlicingStarted", $"batch={isBatch}");
        // The previous source is disposed before a new one is linked to the caller's token, so
        // cancelling either the caller token or this source cancels the returned token.
        _slicingOperationCancellation?.Dispose();
        _slicingOperationCancellation = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
        _slicingOperationStopwatch = Stopwatch.StartNew();
        _slicingOperationTitleMessage = SlicingOperationPresentation.Title(isBatch);
        // Item text uses the plate count (0 without a snapshot) and the file name part of
        // ModelPath.
        _slicingOperationItemMessage = SlicingOperationPresentation.Item(
            isBatch, WorkspaceSnapshot?.Plates.Count ?? 0, System.IO.Path.GetFileName(ModelPath));
        _slicingOperationSummaryMessage = SlicingOperationPresentation.Summary(isBatch);
        _slicingOperationStageMessage = SlicingOperationPresentation.Stage(SliceStage.Preparing);
        _slicingOperationElapsed = TimeSpan.Zero;
        RefreshSlicingOperationTextPresentation();
        ProgressPercent = 0;
        // Cancelling is cleared before Running is set, so CanCancelSlicingOperation reads true
        // once the panel appears.
        IsSlicingOperationCancelling = false;
        IsSlicingOperationRunning = true;
        // The timer refreshes the elapsed text four times a second until EndSlicingOperation stops
        // it.
        _slicingOperationElapsedTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _slicingOperationElapsedTimer.Tick += OnSlicingOperationElapsedTimerTick;
        _slicingOperationElapsedTimer.Start();
        return _slicingOperationCancellation.Token;
    }

    /// <summary>Completes the shared state after success, failure, or user cancellation.</summary>
    private void EndSlicingOperation()
    {
        // Logged before the cancelling flag is reset, so the entry records whether the user had
        // requested cancellation.
        LogSlicingOperationAsync("SlicingOperationEnded", $"cancelling={IsSlicingOperationCancelling}");
        if (_slicingOperationElapsedTimer is not null)
        {
            _slicingOperationElapsedTimer.Stop();
            // The handler is detached so the discarded timer no longer calls back into this view
            // model.
            _slicingOperationElapsedTimer.Tick -= OnSlicingOperationElapsedTimerTick;
            _slicingOperationElapsedTimer = null;
        }
        if (_slicingOperationStopwatch is not null)
        {
            _slicingOperationStopwatch.Stop();
            // The final elapsed time is frozen into the text, which stays visible after the
            // operation ends.
            _slicingOperationElapsed = _slicingOperationStopwatch.Elapsed;
            SlicingOperationElapsedText = SlicingOperationPresentation.Elapsed(_slicingOperationElapsed).Format(Texts);
            _slicingOperationStopwatch = null;
        }
        // Disposal comes after the timer and stopwatch are cleared; the null-conditional call
        // allows ending when no source exists.
        _slicingOperationCancellation?.Dispose();
        _slicingOperationCancellation = null;
        IsSlicingOperationRunning = false;
        IsSlicingOperationCancelling = false;
    }

    private void OnSlicingOperationElapsedTimerTick(object? sender, EventArgs e)
    {
        // Ticks after the stopwatch is cleared change nothing.
        if (_slicingOperationStopwatch is not null)
        {
            _slicingOperationElapsed = _slicingOperationStopwatch.Elapsed;
            SlicingOperationElapsedText = SlicingOperationPresentation.Elapsed(_slicingOperationElapsed)
                .Format(Texts);
        }
    }

    private void SetSlicingOperationStage(DesktopDisplayMessage message)
    {
        // A log entry is written only when the message key changes; a null key is logged as
        // "engine-status", and repeated null keys are not logged again.
        if (_slicingOperationStageMessage.Key != message.Key)
        {
            LogSlicingOperationAsync("SlicingStage", message.Key ?? "engine-status");
        }
        _slicingOperationStageMessage = message;
        SlicingOperationStageText = message.Format(Texts);
    }

    private void RefreshSlicingOperationTextPresentation()
    {
        // Every stored message is formatted with the current Texts, so a language change
        // re-renders the panel without new engine data.
        SlicingOperationTitle = _slicingOperationTitleMessage.Format(Texts);
        SlicingOperationItemName = _slicingOperationItemMessage.Format(Texts);
        SlicingOperationSummaryText = _slicingOperationSummaryMessage.Format(Texts);
        SlicingOperationStageText = _slicingOperationStageMessage.Format(Texts);
        SlicingOperationElapsedText = SlicingOperationPresentation.Elapsed(_slicingOperationElapsed).Format(Texts);
    }

    /// <summary>
    /// Visual-only review mode. It shows sample operation texts without starting a
    /// timer or creating a cancellation source.
    /// </summary>
    private void ShowDebugSlicingOperationPresentation(bool isBatch)
    {
        // Refuses while any real-operation resource exists, and creates none itself, so only
        // HideDebugSlicingOperationPresentation is needed to leave it.
        if (_slicingOperationCancellation is not null || _slicingOperationStopwatch is not null
            || _slicingOperationElapsedTimer is not null)
        {
            throw new InvalidOperationException("A real slicing operation is already active.");
        }

        ApplyNavigationState("slice");
        _slicingOperationTitleMessage = SlicingOperationPresentation.Title(isBatch);
        _slicingOperationItemMessage = SlicingOperationPresentation.Item(
            isBatch, 3, "hinge-bracket.stl");
        _slicingOperationSummaryMessage = SlicingOperationPresentation.Summary(isBatch);
        // Batch mode shows a fixed sample: plate 2 of 3 at 64 percent in the slicing stage; single
        // mode shows the slicing stage alone.
        _slicingOperationStageMessage = isBatch
            ? SlicingOperationPresentation.BatchStage(new PlateBatchSliceProgress(
                Guid.Empty,
                "Cable Clip",
                2,
                3,
                64,
                "Slicing with SlicingEngine V4...")
            {
                Code = PlateBatchSliceProgressCode.SliceStage,
                SliceStage = SliceStage.Slicing
            })
            : SlicingOperationPresentation.Stage(SliceStage.Slicing);
        // A fixed 67 seconds is shown as elapsed.
        _slicingOperationElapsed = TimeSpan.FromSeconds(67);
        ProgressPercent = isBatch ? 64 : 42;
        RefreshSlicingOperationTextPresentation();
        IsSlicingOperationCancelling = false;
        IsSlicingOperationRunning = true;
    }

    /// <summary>
    /// Only the flags and progress are reset; the sample messages stay in the fields until the next
    /// real operation overwrites them.
    /// </summary>
    private void HideDebugSlicingOperationPresentation()
    {
        IsSlicingOperationRunning = false;
        IsSlicingOperationCancelling = false;
        ProgressPercent = 0;
    }

    /// <summary>Reloads recent .brinelorslicing cards after first render or localization change.</summary>
    public async Task RefreshRecentSlicingProjectsAsync(CancellationToken cancellationToken = default)
        => ReplaceRecentSlicingProjects(await _recentSlicingProjectStore.LoadAsync(cancellationToken));
}
