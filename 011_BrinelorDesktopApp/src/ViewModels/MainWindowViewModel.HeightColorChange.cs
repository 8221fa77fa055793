/*
 * Exports the last sliced G-code and manages height-based filament-change stops on the main window
 * view model. ExportGCodeAsync first verifies the slice artifact and then copies it, mapping
 * copier progress onto a stage message and percent; unexpected failures go to crash telemetry.
 * Stops live in HeightColorChangeStops and are added by commands, by preview-layer clicks, from
 * CAD suggestions, or from received CAD pause heights. Each stop's PropertyChanged is routed to
 * OnHeightColorChangeEdited. Heights are kept relative to the object base Z, so preview lookups
 * add PreviewPauseBaseZ before mapping a height to a layer among the preview layer tops.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using PriraFen.Modeling;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    public async Task ExportGCodeAsync(string destinationPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        // Atomic gate that allows one export at a time. A second concurrent call throws here,
        // before the try, so it never runs the finally and cannot clear the flag or
        // IsGCodeExporting while the first export is still running.
        if (Interlocked.CompareExchange(ref _gCodeExportOperationActive, 1, 0) != 0)
            throw new InvalidOperationException("A G-code export is already in progress.");
        IsGCodeExporting = true;
        GCodeExportProgressPercent = 0;
        SetGCodeExportStage("Export.Progress.Verifying");
        try
        {
            // Both the manifest path and the parsed manifest are needed before verification can
            // run.
            if (_lastSliceResult?.ArtifactManifestPath is null || _lastSliceResult.ArtifactManifest is null)
                throw new InvalidOperationException("No exportable slice result is available.");

            var verification = await _artifactManifestService.VerifyGCodeAsync(_lastSliceResult.ArtifactManifestPath, _lastSliceResult.OutputPath, cancellationToken);
            if (!verification.CanSend)
            {
                // The artifact is marked stale before throwing. The exception then falls into the
                // general catch below, which sets the failed stage and reports telemetry.
                MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.VerificationFailed"), true);
                throw new InvalidOperationException($"G-code verification failed: {verification.State}.", new InvalidDataException(verification.Message));
            }
            GCodeExportProgressPercent = 5;
            var outputPath = Path.GetFullPath(destinationPath);
            await GCodeArtifactExportCopier.ExportAsync(
                _lastSliceResult.OutputPath,
                _lastSliceResult.ArtifactManifestPath,
                outputPath,
                progress =>
                {
                    // The first 5% covers verification, and the copier's percent is scaled into
                    // the remaining 95. For example, a copier percent of 50 gives 52.5, and 100
                    // gives 100.
                    GCodeExportProgressPercent = 5 + progress.Percent * 0.95;
                    SetGCodeExportStage(progress.StageKey, progress.Arguments);
                },
                cancellationToken);
            GCodeExportProgressPercent = 100;
            SetGCodeExportStage("Export.Progress.Complete");
            SetLocalizedStatus("Notification.GCodeExported");
            ResultSummary = outputPath;
        }
        catch (OperationCanceledException)
        {
            // Cancellation has its own branch so it is shown as cancelled rather than failed and
            // is never sent to telemetry. It is still rethrown to the caller.
            SetGCodeExportStage("Export.Progress.Cancelled");
            SetLocalizedStatus("Notification.GCodeExportCancelled");
            throw;
        }
        catch (Exception ex)
        {
            SetGCodeExportStage("Export.Progress.Failed");
            SetLocalizedStatus("Notification.GCodeExportFailed", isFailure: true);
            SetResultMessage(GCodeExportFailurePresentation.CreateDisplayMessage(ex));
            ReportGCodeExportFailure(ex, "save-to-disk");
            throw;
        }
        finally
        {
            IsGCodeExporting = false;
            // Cleared in finally so a failed or cancelled export does not block later exports.
            Volatile.Write(ref _gCodeExportOperationActive, 0);
        }
    }

    private void SetGCodeExportStage(string key, params object?[] arguments)
    {
        // The resolved message is stored and GCodeExportStage is raised so bindings re-read it.
        _gCodeExportStageMessage = DesktopDisplayMessage.Resource(key, arguments);
        OnPropertyChanged(nameof(GCodeExportStage));
    }

    internal void ReportGCodeExportFailure(Exception exception, string phase)
    {
        // Failures classed as expected by GCodeExportFailurePresentation are skipped. Others are
        // reported on a best-effort basis, tagged with the phase and whether the artifact was
        // ready.
        if (GCodeExportFailurePresentation.IsExpected(exception))
            return;

        DesktopCrashTelemetryReporter.ReportBestEffort(
            _crashTelemetryService,
            "GCodeExport",
            exception,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["phase"] = phase,
                ["artifact_ready"] = IsArtifactReady.ToString()
            });
    }

    public bool IsHeightColorChangeAvailable => HeightColorChangeCapabilities.AppliesTo(SelectedPrinter);

    /// <summary>
    /// In professional mode the editor shows only when no setting category is selected or the
    /// "process.other" category is.
    /// </summary>
    public bool IsHeightColorChangeInProfessionalView => IsHeightColorChangeAvailable && IsProfessionalMode
        && (_selectedSettingCategoryName is null || string.Equals(_selectedSettingCategoryName, "process.other", StringComparison.Ordinal));

    public bool CanEditHeightColorChange => HeightColorChangeCapabilities.For(SelectedPrinter) is not null && !IsBusy;

    /// <summary>
    /// Non-empty only when the feature applies to the printer but no capabilities are declared for
    /// it.
    /// </summary>
    public string HeightColorChangeUnavailableText =>
        !IsHeightColorChangeAvailable || HeightColorChangeCapabilities.For(SelectedPrinter) is not null
            ? string.Empty
            : Texts["Slice.HeightChange.Undeclared"];

    /// <summary>Raft, print-sequence and same-layer validation of the planned stops.</summary>
    public string HeightColorChangeConflictText
    {
        get
        {
            // Checks run in order and the first conflict found is returned. There is nothing to
            // validate when the feature is off, has no stops, or is not available.
            if (!IsHeightColorChangeEnabled || HeightColorChangeStops.Count == 0 || !IsHeightColorChangeAvailable)
                return string.Empty;
            // A null base Z means ObjectBaseZ threw a SliceLayerEventException, which is reported
            // as the raft conflict.
            if (PauseObjectBaseZ is null)
                return Texts["Slice.HeightChange.Conflict.Raft"];
            var sequence = GetEffectiveSettingValue("print_sequence");
            if (sequence is not null && !string.Equals(sequence, "by layer", StringComparison.Ordinal))
                return Texts["Slice.HeightChange.Conflict.ByObject"];
            var layer = GetEffectiveDouble("layer_height", 0);
            // The first layer height defaults to the layer height. With raft layers it becomes
            // raft_model_first_layer_height when that is positive, otherwise the plain layer
            // height.
            var first = GetEffectiveDouble("initial_layer_print_height", layer);
            if (OrcaLayerEvents.RaftLayers(GetEffectiveSettingValue) > 0)
            {
                var raft = GetEffectiveDouble("raft_model_first_layer_height", 0);
                first = raft > 0 ? raft : layer;
            }
            // Without positive layer heights no snapping is possible, so no same-layer conflict is
            // reported.
            if (layer <= 0 || first <= 0) return string.Empty;
            // Non-positive heights are dropped. The rest are sorted and snapped to layer numbers,
            // so two stops landing on one layer show up as neighbours with equal numbers, and the
            // first such pair is reported.
            var snapped = HeightColorChangeStops.Select(stop => stop.Height).Where(h => h > 0)
                .Order().Select(h => (Height: h, Layer: OrcaLayerEvents.Snap(h, first, layer).LayerNumber)).ToArray();
            for (var i = 1; i < snapped.Length; i++)
                if (snapped[i].Layer == snapped[i - 1].Layer)
                    return Texts.Format("Slice.HeightChange.Conflict.SameLayer", snapped[i - 1].Height, snapped[i].Height, snapped[i].Layer);
            return string.Empty;
        }
    }

    /// <summary>
    /// The note appears only when the base Z is known and above zero.
    /// </summary>
    public string HeightColorChangeRaftNote =>
        IsHeightColorChangeEnabled && IsHeightColorChangeAvailable && PauseObjectBaseZ is > 0
            ? Texts.Format("Slice.HeightChange.RaftOffset", PauseObjectBaseZ.Value) : string.Empty;

    private double? PauseObjectBaseZ
    {
        get
        {
            try
            {
                // Nozzle diameter comes from effective settings, falling back to the resolved unit
                // reference settings, and is parsed into a list of numbers for the base Z
                // calculation.
                var raw = GetEffectiveSettingValue("nozzle_diameter")
                    ?? _resolvedUnitReferenceSettings.FirstOrDefault(setting => setting.NativeKey == "nozzle_diameter")?.Value;
                return OrcaLayerEvents.ObjectBaseZ(GetEffectiveSettingValue, OrcaLayerEvents.ParseNumbers(raw));
            }
            catch (SliceLayerEventException) { return null; }
        }
    }

    /// <summary>
    /// When the base Z is unknown the preview uses no offset.
    /// </summary>
    private double PreviewPauseBaseZ => PauseObjectBaseZ ?? 0;

    public string HeightColorChangeSuggestionText
    {
        get
        {
            var hint = SelectedColorChangeHint();
            // The suggested height is shown when the hint has one. Otherwise the hint's reason key
            // is localized into a not-applicable message, and with no hint the text is empty.
            return hint is { Height: { } height } ? Texts.Format("Slice.HeightChange.Suggested", height)
                : hint?.Unavailable is { } key ? Texts.Format("Slice.HeightChange.NotApplicable", Texts[key])
                : string.Empty;
        }
    }

    public bool CanUseSuggestedHeightColorChange => CanEditHeightColorChange && SelectedColorChangeHint()?.Height is not null;

    /// <summary>
    /// Once stops have been edited since the last slice, pause layers are recomputed live from the
    /// stops plus base Z against the preview layer tops, and are empty if the feature is off.
    /// Otherwise the preview document's own sliced pause indices are used.
    /// </summary>
    public IReadOnlyList<int> PreviewPauseLayers =>
        _heightColorChangeEditedSinceSlice && PreviewDocument is { Layers.Count: > 0 } document
            ? !IsHeightColorChangeEnabled ? []
            : HeightColorChangeSettings.PlannedLayers(
                HeightColorChangeStops.Select(stop => stop.Height + PreviewPauseBaseZ),
                LayerTops(document))
            : PreviewDocument?.PauseLayerIndices ?? [];

    /// <summary>
    /// Layer colours are produced only when there is at least one pause layer. They use the first
    /// palette colour, or a fixed fallback, together with the template accent.
    /// </summary>
    public GCodePreviewLayerColors? PreviewLayerColors =>
        PreviewPauseLayers is { Count: > 0 } pauseLayers
            ? HeightColorChangeSettings.LayerColors(pauseLayers, FilamentColorPalette.FirstOrDefault() ?? "#18A999", CadEditor.TemplateAccent.ColorHex)
            : null;

    private HeightColorChangeState CurrentHeightColorChangeState =>
        new(IsHeightColorChangeEnabled, HeightColorChangeStops.Select(stop => stop.Height).ToArray());

    /// <summary>
    /// The summary always reflects the sliced document, not unsaved edits. Out-of-range indices are
    /// skipped and layer numbers are shown 1-based.
    /// </summary>
    public string PreviewPauseSummary =>
        PreviewDocument is { PauseLayerIndices.Count: > 0 } document
            ? Texts.Format("Slice.HeightChange.PreviewSummary", string.Join(
                Texts["Cad.Output.Item.NameSeparator"],
                document.PauseLayerIndices
                    .Where(index => index < document.Layers.Count)
                    .Select(index => Texts.Format("Slice.HeightChange.PreviewLayer", index + 1, document.Layers[index].Z))))
            : string.Empty;

    [RelayCommand]
    private void AddHeightColorChangeStop()
    {
        var suggested = SelectedColorChangeHint()?.Height;
        // The suggested height is used unless a stop already lies within 0.01 of it. Otherwise the
        // new stop goes 1 above the highest stop, rounded to 2 decimals, or at 1 when there are no
        // stops. For example, stops at 2.3 and 4.5 give 5.5.
        var height = suggested is not null
            && HeightColorChangeStops.All(stop => Math.Abs(stop.Height - suggested.Value) > 0.01)
            ? suggested.Value
            : Math.Round(HeightColorChangeStops.Count == 0 ? 1 : HeightColorChangeStops.Max(stop => stop.Height) + 1, 2);
        AddStop(new HeightColorChangeStop(height));
    }

    [RelayCommand]
    private void RemoveHeightColorChangeStop(HeightColorChangeStop? stop)
    {
        // If the stop is not in the collection nothing is unsubscribed and no edit is signalled.
        if (stop is null || !HeightColorChangeStops.Remove(stop)) return;
        stop.PropertyChanged -= OnHeightColorChangeStopChanged;
        OnHeightColorChangeEdited();
    }

    [RelayCommand]
    private void UseSuggestedHeightColorChange()
    {
        if (SelectedColorChangeHint() is not { Height: { } height }) return;
        // The feature is enabled even when an equal stop (within 0.01) already exists and nothing
        // is added.
        IsHeightColorChangeEnabled = true;
        if (HeightColorChangeStops.Any(stop => Math.Abs(stop.Height - height) <= 0.01)) return;
        AddStop(new HeightColorChangeStop(height));
    }

    /// <summary>Whether a filament change can be requested at this preview layer.</summary>
    public bool CanAddPauseAtPreviewLayer(int layerIndex)
    {
        if (!CanEditHeightColorChange || PreviewDocument is not { Layers.Count: > 0 } document)
            return false;
        // The top before the layer must sit above the base Z by more than 1e-6, so the stored
        // relative height stays positive.
        if (HeightColorChangeSettings
            .HeightBeforeLayer(layerIndex, LayerTops(document)) is not { } preLayerTop
            || preLayerTop - PreviewPauseBaseZ <= 1e-6)
            return false;
        return !HasPauseAtPreviewLayer(layerIndex);
    }

    /// <summary>Whether a pause lands on this preview layer.</summary>
    public bool HasPauseAtPreviewLayer(int layerIndex)
    {
        if (!IsHeightColorChangeEnabled || PreviewDocument is not { Layers.Count: > 0 } document)
            return false;
        // A layer counts as paused when any stop's absolute height plans to it.
        return HeightColorChangeStops.Any(stop =>
            HeightColorChangeSettings.PlannedLayer(stop.Height + PreviewPauseBaseZ, LayerTops(document)) == layerIndex);
    }

    /// <summary>
    /// Requests a pause before the chosen layer. The stop is stored relative to the object base,
    /// so its planned layer maps back to the chosen one.
    /// </summary>
    [RelayCommand]
    private void AddPauseAtPreviewLayer(int layerIndex)
    {
        if (!CanAddPauseAtPreviewLayer(layerIndex) || PreviewDocument is not { } document)
            return;
        var tops = LayerTops(document);
        if (HeightColorChangeSettings.HeightBeforeLayer(layerIndex, tops) is not { } preTop)
            return;
        // The base Z is read once so the duplicate check and the stored height use the same
        // offset.
        var baseZ = PreviewPauseBaseZ;
        IsHeightColorChangeEnabled = true;
        if (HeightColorChangeStops.Any(stop =>
                HeightColorChangeSettings.PlannedLayer(stop.Height + baseZ, tops) == layerIndex))
            return;
        // The relative height is the pre-layer top minus base Z, rounded to 4 decimals. For
        // example, a top of 2.4 and a base of 0.5 store 1.9, and 1.9 + 0.5 plans back to the
        // chosen layer.
        AddStop(new HeightColorChangeStop(Math.Round(preTop - baseZ, 4)));
    }

    /// <summary>Removes a pause planned at this preview layer, if any.</summary>
    [RelayCommand]
    private void RemovePauseAtPreviewLayer(int layerIndex)
    {
        if (!CanEditHeightColorChange || PreviewDocument is not { Layers.Count: > 0 } document)
            return;
        var tops = LayerTops(document);
        var baseZ = PreviewPauseBaseZ;
        // Matches are copied to an array first because the collection is modified in the loop.
        // Every stop planned to the layer is removed, not just one.
        var matches = HeightColorChangeStops
            .Where(stop => HeightColorChangeSettings.PlannedLayer(stop.Height + baseZ, tops) == layerIndex)
            .ToArray();
        if (matches.Length == 0) return;
        foreach (var stop in matches)
        {
            HeightColorChangeStops.Remove(stop);
            stop.PropertyChanged -= OnHeightColorChangeStopChanged;
        }
        OnHeightColorChangeEdited();
    }

    /// <summary>
    /// Events are built from the enabled flag, the current heights and the selected printer's
    /// declared capabilities.
    /// </summary>
    internal IReadOnlyList<SliceLayerEvent> CreateHeightColorChangeEvents() =>
        HeightColorChangeSettings.Events(
            CurrentHeightColorChangeState,
            HeightColorChangeCapabilities.For(SelectedPrinter));

    private void RecordCadColorChangeHints(IEnumerable<(Guid ObjectId, CadSliceColorChangeHint Hint)> hints)
    {
        // Each hint is stored with the object's transform and height as they are now. Hints for
        // objects not in the workspace are skipped, and a later hint for the same id replaces an
        // earlier one.
        var objects = _workspaceService.CreateSnapshot().Objects.ToDictionary(o => o.Id);
        foreach (var (id, hint) in hints)
        {
            if (!objects.TryGetValue(id, out var entry))
                continue;
            _cadColorChangeHints[id] = new CadColorChangeHintRecord(hint, entry.Transform, entry.Bounds.Height);
        }
        NotifyHeightColorChangeSuggestion();
    }

    /// <summary>
    /// Applies received CAD pause heights to the pending stops and enables the feature. Returns a user
    /// message when the request can not be applied.
    /// </summary>
    internal DesktopDisplayMessage? ApplyReceivedPauseHeights(
        bool requested,
        IEnumerable<Guid> objectIds,
        bool append)
    {
        // When no pause was requested, nothing changes and no message is returned.
        if (!requested)
            return null;
        if (IsBusy)
            return DesktopDisplayMessage.Resource("Layout.CadPause.Failed", DesktopDisplayMessage.Resource("Layout.CadPause.Reason.Busy"));
        if (!CanEditHeightColorChange)
            return DesktopDisplayMessage.Resource("Layout.CadPause.Failed", DesktopDisplayMessage.Resource("Layout.CadPause.Reason.Unsupported"));

        var objects = _workspaceService.CreateSnapshot().Objects.ToDictionary(o => o.Id);
        // Ids without a recorded hint are dropped. The workspace entry is null when the object is
        // no longer present.
        var resolved = objectIds
            .Where(_cadColorChangeHints.ContainsKey)
            .Select(id => (
                hint: _cadColorChangeHints[id],
                entry: objects.GetValueOrDefault(id)))
            .ToArray();
        var heights = CadSliceReceive.PauseHeights(
            requested, resolved, HeightColorChangeStops.Select(stop => stop.Height), append);
        if (heights is null)
        {
            // The user sees the first reason key any hint yields, or a generic no-height reason.
            var reason = resolved
                .Select(x => CadSliceReceive.EvaluateColorChangeHint(x.hint, x.entry)?.ReasonKey)
                .FirstOrDefault(key => key is not null)
                ?? "Layout.CadPause.Reason.NoHeight";
            return DesktopDisplayMessage.Resource("Layout.CadPause.Failed", DesktopDisplayMessage.Resource(reason));
        }
        // The flag is held while the stops are rebuilt and the feature enabled, and it is cleared
        // in finally so an exception cannot leave it set. OnHeightColorChangeEdited then runs once
        // for the whole change.
        _restoringHeightColorChange = true;
        try
        {
            // Clear does not detach handlers, so each stop is unsubscribed first.
            foreach (var stop in HeightColorChangeStops)
                stop.PropertyChanged -= OnHeightColorChangeStopChanged;
            HeightColorChangeStops.Clear();
            foreach (var height in heights)
            {
                var stop = new HeightColorChangeStop(height);
                stop.PropertyChanged += OnHeightColorChangeStopChanged;
                HeightColorChangeStops.Add(stop);
            }
            IsHeightColorChangeEnabled = true;
        }
        finally
        {
            _restoringHeightColorChange = false;
        }
        OnHeightColorChangeEdited();
        return null;
    }

    /// <summary>All models were replaced by a CAD return; prior hints refer to removed objects.</summary>
    private void ResetHeightColorChangeForReplacedModels()
    {
        // Hints are keyed by object id, so they are dropped along with the replaced models.
        _cadColorChangeHints.Clear();
        _restoringHeightColorChange = true;
        try
        {
            foreach (var stop in HeightColorChangeStops)
                stop.PropertyChanged -= OnHeightColorChangeStopChanged;
            HeightColorChangeStops.Clear();
            IsHeightColorChangeEnabled = false;
        }
        finally
        {
            _restoringHeightColorChange = false;
        }
        OnHeightColorChangeEdited(false);
        NotifyHeightColorChangeSuggestion();
    }

    private (double? Height, string? Unavailable)? SelectedColorChangeHint()
    {
        // No hint is available when nothing is selected or the selected object has no recorded
        // hint.
        if (WorkspaceSnapshot?.SelectedObject is not { } selected
            || !_cadColorChangeHints.TryGetValue(selected.Id, out var hint))
            return null;
        return CadSliceReceive.EvaluateColorChangeHint(hint, selected);
    }

    /// <summary>
    /// Layer tops are listed in document order, as the planning helpers expect.
    /// </summary>
    private static double[] LayerTops(GCodePreviewDocument document) =>
        document.Layers.Select(layer => layer.Z).ToArray();

    private void AddStop(HeightColorChangeStop stop)
    {
        // Subscribing means later height edits on this stop also call OnHeightColorChangeEdited.
        stop.PropertyChanged += OnHeightColorChangeStopChanged;
        HeightColorChangeStops.Add(stop);
        OnHeightColorChangeEdited();
    }

    private void OnHeightColorChangeStopChanged(object? sender, PropertyChangedEventArgs e) => OnHeightColorChangeEdited();
}
