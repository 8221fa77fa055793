/*
 * Prepares per-plate batch slice requests, opens a finished batch result in the G-code preview,
 * and edits the Orca printer and filament override sets. PreparePlateSliceRequestAsync checks the
 * inputs still match the batch stamp, validates the plate snapshot against engine and extruder
 * limits, exports meshes into a fresh attempt directory, and builds a SliceRequest; the directory
 * is deleted if any step throws. ApplyPlateBatchSliceResultAsync loads the preview first,
 * re-checks the inputs and selects the plate, and restores the previous modes if that fails.
 * ApplyOrcaProfileOverrides replaces one override set wholesale, then marks the artifact stale and
 * queues persistence.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{

    /// <summary>
    /// The toolkit generates an async command from this method, and the command supplies the
    /// cancellation token.
    /// </summary>
    [RelayCommand]
    private async Task OpenSelectedPlateBatchSliceResultAsync(CancellationToken cancellationToken)
    {
        // A null selection fails the `!= true` test just like a result that is not ready; this
        // path sets a status message instead of throwing.
        if (SelectedPlateBatchSliceResult?.IsReady != true || IsBusy)
        {
            SetLocalizedStatus("Slice.Status.BatchSelectionRequired");
            return;
        }
        await ApplyPlateBatchSliceResultAsync(SelectedPlateBatchSliceResult, cancellationToken);
    }

    private async Task<SliceRequest> PreparePlateSliceRequestAsync(PlateSliceTarget target,
        PlateBatchSliceContext context, CancellationToken cancellationToken)
    {
        // The stamp was captured when the batch started, so a change to the model, profile,
        // parameters or runtime aborts this plate rather than slicing inputs the batch did not
        // plan for.
        if (!SliceInputsMatchCurrent(context.InputStamp, false))
            throw new InvalidOperationException("批量切片期间模型、Profile、参数或运行时发生变化。");
        var snapshot = _workspaceService.CreatePlateSnapshot(target.PlateId);
        // The target recorded the plate's object count when the batch was planned, and a different
        // count now means the plate was edited.
        if (snapshot.Objects.Count != target.ObjectCount)
            throw new InvalidOperationException($"Plate“{target.PlateName}”在批量切片期间发生变化。");
        if (!snapshot.Validation.Fits) snapshot.Validation.EnsureFits();
        // These object IDs let a material-extruder surface mark count as supported when its object
        // also has material face paint.
        var objectsWithMaterialFacePaint = snapshot.FacePaints
            .Where(paint => paint.Kind == WorkspaceFacePaintKind.MaterialExtruder)
            .Select(paint => paint.ParentObjectId).ToHashSet();
        // An Orca plate is rejected if it has any modifier, any seam anchor, any height-banded
        // face paint, or a material-extruder mark on an object with no material face paint; other
        // engines ignore this flag.
        var unsupportedByOrcaV4 = snapshot.Modifiers.Count > 0
            || snapshot.SeamAnchors.Count > 0
            || snapshot.SurfaceMarks.Any(mark => mark.Kind == WorkspaceSurfaceMarkKind.MaterialExtruder
                && !objectsWithMaterialFacePaint.Contains(mark.ParentObjectId))
            || snapshot.FacePaints.Any(paint => paint.HeightBand is not null);
        if (context.Printer.Engine == SlicerEngineKind.Orca && unsupportedByOrcaV4)
            throw new InvalidOperationException($"Plate“{target.PlateName}”包含 Orca Job 3MF 尚未适配的修改器或表面标记。");
        // This is the highest zero-based extruder index used by material marks or paints.
        // DefaultIfEmpty(0) makes an unpainted plate need only slot 0. For example, marks on index
        // 2 and paint on index 3 give 3, which needs four slots and is reported as T4.
        var requiredSlot = snapshot.SurfaceMarks
                .Where(mark => mark.Kind == WorkspaceSurfaceMarkKind.MaterialExtruder)
                .Select(mark => mark.ExtruderIndex)
            .Concat(snapshot.FacePaints
                .Where(paint => paint.Kind == WorkspaceFacePaintKind.MaterialExtruder)
                .Select(paint => paint.ExtruderIndex))
            .DefaultIfEmpty(0).Max();
        // Single-extruder multi-material printers are limited by material slots, and other
        // printers by physical extruders. A declared count of 0 is raised to 1, so slot 0 always
        // fits.
        var availableSlots = context.Printer.IsSingleExtruderMultiMaterial
            ? Math.Max(1, context.Printer.MaterialSlotCount)
            : Math.Max(1, context.Printer.ExtruderCount);
        if (requiredSlot >= availableSlots)
            throw new InvalidOperationException($"Plate“{target.PlateName}”需要 T{requiredSlot + 1}，" +
                $"但 {context.Printer.DisplayName} 仅声明 {availableSlots} 个可用耗材通道。");

        // The fallback string uses the D2 format, so plate 3 gives "Plate-03".
        var safePlateName = SanitizeFileName(target.PlateName, $"Plate-{target.PlateNumber:D2}");
        var modelSource = Path.GetFileNameWithoutExtension(context.ModelPath);
        // "N" formats the GUID as 32 hex digits with no hyphens. The first 8 keep file names apart
        // for plates that share a number and name.
        var plateIdentity = target.PlateId.ToString("N")[..8];
        // The directory is created before the try so that the catch can delete it on any failure,
        // including cancellation. On success it stays for the slicer to read.
        var preparedDirectory = _preparedModelStorage.CreateAttemptDirectory("batch");
        try
        {
        // The STL name joins the model name, the plate number, the plate name component (passed
        // with a limit of 48) and the identity, for example "bracket-P02-<name>-<8 hex>.stl". The
        // path is built for every engine but only written for non-Orca engines.
        var preparedModelTargetPath = Path.Combine(preparedDirectory,
            DesktopMultiItemOutput.SafeFileName(modelSource,
                $"-P{target.PlateNumber:D2}-{DesktopMultiItemOutput.SafeFileComponent(safePlateName, 48)}-{plateIdentity}.stl"));
        // Orca consumes the project directly. Legacy engines still receive the exact STL snapshot exported by WorkspaceService.
        if (context.Printer.Engine != SlicerEngineKind.Orca)
            await _workspaceService.ExportPlateSliceInputAsync(target.PlateId, preparedModelTargetPath, cancellationToken);
        // This stays null for non-Orca engines, so their request carries no per-object inputs.
        IReadOnlyList<SliceObjectInput>? objectInputs = null;
        if (context.Printer.Engine == SlicerEngineKind.Orca)
        {
            var preparedObjectRoot = Path.Combine(preparedDirectory, "objects");
            // Inside this branch both preserve flags evaluate to true.
            var snapshotInputs = await _workspaceService.ExportPlateSliceObjectsAsync(
                target.PlateId, preparedObjectRoot, cancellationToken,
                preserveSourceTopology: context.Printer.Engine == SlicerEngineKind.Orca,
                preserveMaterialFaceAnnotations: context.Printer.Engine == SlicerEngineKind.Orca);
            // In this branch the Model-role filter always applies, so meshes with any other role
            // are left out of the object list.
            var plateInputs = context.Printer.Engine != SlicerEngineKind.Orca
                ? snapshotInputs
                : snapshotInputs.Where(input => input.Role == WorkspaceMeshRole.Model);
            objectInputs = plateInputs.Select(input =>
                {
                    // The per-mesh settings are combined with this object's own slicing overrides
                    // into the engine override set.
                    var objectOverrides = _settingOverrideCompiler.Compile(context.PerMeshSettings, input.SlicingOverrides);
                    IReadOnlyList<SliceSupportFacet>? facets = null;
                    // SupportEnforcer paint becomes an Enforcer facet, and every other support
                    // paint kind becomes a Blocker.
                    if (context.Printer.Engine == SlicerEngineKind.Orca && input.SupportFacePaints is { } support)
                        facets = support.Select(paint => new SliceSupportFacet(paint.TriangleIndex, paint.Kind == WorkspaceFacePaintKind.SupportEnforcer
                            ? SliceSupportFacetKind.Enforcer : SliceSupportFacetKind.Blocker)).ToArray();
                    IReadOnlyList<SliceMaterialFacet>? materialFacets = null;
                    if (context.Printer.Engine == SlicerEngineKind.Orca
                        && input.MaterialFacePaints is { } material)
                        materialFacets = material.Select(paint => new SliceMaterialFacet(
                            paint.TriangleIndex, paint.ExtruderIndex, paint.SubdivisionPath,
                            ToSliceHeightBand(paint.HeightBand))).ToArray();
                    return new SliceObjectInput(input.ObjectId, input.ModelPath, objectOverrides, input.ExtruderIndex,
                        SupportFacets: facets, MaterialFacets: materialFacets);
                }).ToArray();
        }

        // The first object's mesh becomes the primary model path for Orca. First() throws on an
        // empty list, and the catch then removes the attempt directory.
        var sliceModelPath = context.Printer.Engine == SlicerEngineKind.Orca ? objectInputs!.First().ModelPath : preparedModelTargetPath;
        var outputPath = _sliceOutputPathFactory.Create(
            context.ModelDisplayName, context.Printer.DisplayName,
            $"P{target.PlateNumber:D2}-{safePlateName}",
            context.Material.DisplayName);
        var orcaPrinterProfileDirectory = context.Installation.OrcaProfilesDirectory;
        // The override dictionaries are copied with ordinal comparers, so later edits to the
        // context do not reach this request. Each plate gets a 10-minute timeout.
        return new SliceRequest(context.Printer.Engine, sliceModelPath, outputPath,
            ResolvePrinterProfileDirectory(orcaPrinterProfileDirectory, context.Printer), context.Material.EffectiveProfileId, context.Quality.Id,
            context.Printer.Printer, context.Printer.Mode,
            new Dictionary<string, string>(context.Overrides, StringComparer.Ordinal), TimeSpan.FromMinutes(10),
            objectInputs, new Dictionary<string, string>(context.PrinterOverrides, StringComparer.Ordinal),
            new Dictionary<string, string>(context.FilamentOverrides, StringComparer.Ordinal),
            context.FilamentProfiles,
            context.FilamentColors)
        {
            ModelDisplayName = $"{context.ModelDisplayName}-P{target.PlateNumber:D2}",
            LayerEvents = CreateHeightColorChangeEvents()
        };
        }
        catch
        {
            _preparedModelStorage.TryDeleteAttemptDirectory(preparedDirectory);
            throw;
        }
    }

    private async Task ApplyPlateBatchSliceResultAsync(PlateBatchSliceItem item,
        CancellationToken cancellationToken)
    {
        // Checking before the preview loads avoids parsing a result the workspace no longer
        // matches.
        if (!PlateBatchInputsMatchCurrent())
            throw new InvalidOperationException("批量切片后工作区或参数已经变化，不能打开旧切片结果。");
        // A result is usable only when it has a summary and an artifact manifest as well as being
        // ready.
        if (!item.IsReady || item.Result is not { } result || item.Result.Summary is not { } summary
            || item.Result.ArtifactManifest is not { } manifest)
            throw new InvalidOperationException("所选 Plate 没有有效切片结果。");
        // Parser options use the current UI overrides, or an empty ordinal set when no printer is
        // selected.
        var overrides = SelectedPrinter is not null ? CreateCurrentSlicingOverrides(SelectedPrinter) : new Dictionary<string, string>(StringComparer.Ordinal);
        var previewCandidate = await GCodePreviewLoadCandidate.CreateAsync(
            _previewParser, result.OutputPath, CreatePreviewParserOptions(overrides), cancellationToken: cancellationToken);
        // The candidate is disposed when the method exits, whether it was committed or an
        // exception was thrown.
        using var _ = previewCandidate;
        // The modes are captured before PresentGCodeCandidateAsync can switch them, so a failed
        // open can put them back.
        var wasPrepare = IsPrepareMode;
        var wasPreview = IsPreviewMode;
        await PresentGCodeCandidateAsync(previewCandidate, cancellationToken);
        // The second check is needed because the workspace may change during the awaited load.
        // SelectPlate also makes the plate the current one before the snapshot refresh.
        if (!PlateBatchInputsMatchCurrent() || !_workspaceService.SelectPlate(item.Target.PlateId))
        {
            RestoreGCodeFrame?.Invoke();
            IsPrepareMode = wasPrepare;
            IsPreviewMode = wasPreview;
            throw new InvalidOperationException("批量结果对应的 Plate 已不存在或输入已经变化。");
        }
        RefreshWorkspaceSnapshot();
        SelectedPlateBatchSliceResult = item;
        _lastSliceResult = result;
        _originalGCodeSliceResult = result;
        // The stamp is taken after the plate is selected, so later staleness checks compare
        // against the state this result is shown under.
        _readyArtifactInputStamp = CaptureCurrentSlicingInputStamp()
            ?? throw new InvalidOperationException("无法为批量切片结果建立输入指纹。");
        SetLocalizedArtifactStatus("Notification.ArtifactPlateReady", manifest.ArtifactId, item.Target.PlateName);
        IsArtifactReady = true;
        IsArtifactStale = false;
        PreviewDocument = previewCandidate.Commit();
        RefreshPreviewResultStatistics(summary, PreviewDocument);
        // The size is shown in KiB (2048 bytes gives 2.0), and a missing layer count is shown as
        // "?".
        SetLocalizedResultSummary("Slice.Result.Statistics",
            summary.FileSizeBytes / 1024d, summary.LayerCount?.ToString() ?? "?", result.OutputPath);
        OnPropertyChanged(nameof(PreviewMaximumLayer));
        OnPropertyChanged(nameof(PreviewBounds));
        // Starting at the top layer shows the whole print.
        SelectedLayerIndex = PreviewMaximumLayer;
        SelectPreviewLayer(SelectedLayerIndex);
        OnPropertyChanged(nameof(CanExportGCode));
        OnPropertyChanged(nameof(CanOpenSendDialog));
        OnPropertyChanged(nameof(PreviewReviewStatusText));
        SetLocalizedStatus("Slice.Status.BatchOpened", false, item.Target.PlateName);
        ActivatePreview();
    }

    /// <summary>
    /// Precedence runs from the simplified toggles, to the compiled setting overrides that replace
    /// matching keys, to a forced bed type. raft_layers is only added when no earlier layer set it.
    /// </summary>
    private Dictionary<string, string> CreateCurrentSlicingOverrides(PrinterProfileOption printer)
    {
        var overrides = new Dictionary<string, string>(
            SimplifiedSlicerOverrideMapper.Create(printer.Engine, InfillPercent, SupportEnabled, BrimEnabled),
            StringComparer.Ordinal);
        foreach (var (key, value) in _settingOverrideCompiler.Compile(_resolvedSettings, _settingOverrides))
            overrides[key] = value;
        if (OrcaFilamentBedTemperature.SupportsSelection(printer.Printer))
        {
            overrides["curr_bed_type"] = _v4BedTypeId;
            overrides.TryAdd("raft_layers", OrcaRaftDefaults.Resolve(printer.Printer, _v4BedTypeId, GetEffectiveSettingValue)["raft_layers"]);
        }
        return overrides;
    }
    public bool CanEditOrcaProfiles => SelectedPrinter?.Engine == SlicerEngineKind.Orca
        && _installation is not null && SelectedMaterial is not null;
    public bool IsOrcaPrinterSelected => SelectedPrinter?.Engine == SlicerEngineKind.Orca;
    public bool IsV4BuildPlateSelectionVisible => IsOrcaPrinterSelected
        && OrcaFilamentBedTemperature.SupportsSelection(SelectedPrinter?.Printer);
    public string SimpleRaftStatusText
    {
        get
        {
            // A missing value counts as 0 layers, which reports the raft as disabled.
            var layers = GetEffectiveDouble("raft_layers", 0);
            return layers > 0 ? Texts.Format("Slice.RaftEnabled", layers) : Texts["Slice.RaftDisabled"];
        }
    }

    /// <summary>
    /// Only the Printer and Filament domains open here. The returned values are copies, so the
    /// editor cannot change the live override sets until ApplyOrcaProfileOverrides is called.
    /// </summary>
    public (IReadOnlyList<EngineSettingDefinition> Settings, IReadOnlyDictionary<string, string> Values) CreateOrcaProfileEditSession(OrcaSettingDomain domain)
    {
        if (!CanEditOrcaProfiles || SelectedPrinter is null || SelectedMaterial is null || _installation is null)
            throw new InvalidOperationException("当前机型不是可编辑的 Orca Profile。");
        var printerDirectory = ResolvePrinterProfileDirectory(_installation.OrcaProfilesDirectory, SelectedPrinter);
        return domain switch
        {
            OrcaSettingDomain.Printer => (
                _settingCatalog.LoadOrcaPrinter(printerDirectory, SelectedPrinter.Printer,
                    SelectedQuality?.Id, SelectedMaterial?.EffectiveProfileId,
                    _settingOverrides, ObjectMotionOverrides),
                new Dictionary<string, string>(_orcaPrinterOverrides, StringComparer.Ordinal)),
            OrcaSettingDomain.Filament => (OrcaFilamentInheritanceResolver.Resolve(
                    _settingCatalog.LoadOrcaFilament(printerDirectory, SelectedMaterial.EffectiveProfileId),
                    _settingCatalog.LoadOrcaPrinter(printerDirectory, SelectedPrinter.Printer),
                    _resolvedSettings,
                    _orcaPrinterOverrides,
                    _settingOverrides),
                new Dictionary<string, string>(_orcaFilamentOverrides, StringComparer.Ordinal)),
            _ => throw new ArgumentOutOfRangeException(nameof(domain), "Process 参数应在切片侧栏编辑。")
        };
    }

    /// <summary>
    /// The editor uses the merged effective values to decide which settings apply.
    /// </summary>
    public IReadOnlyDictionary<string, string> CreateOrcaApplicabilityContext() => BuildEffectiveOrcaSettingValues();
    public void ApplyOrcaProfileOverrides(OrcaSettingDomain domain, IReadOnlyDictionary<string, string> overrides)
    {
        ArgumentNullException.ThrowIfNull(overrides);
        // Bed types are computed before the destination is overwritten, from the incoming
        // overrides for the edited domain plus the stored overrides of the other domain.
        var availableBedTypes = domain switch
        {
            OrcaSettingDomain.Printer => CreateAvailableOrcaBedTypes(SelectedMaterial, _orcaFilamentOverrides, overrides),
            OrcaSettingDomain.Filament => CreateAvailableOrcaBedTypes(SelectedMaterial, overrides, _orcaPrinterOverrides),
            _ => null
        };
        var destination = domain switch
        {
            OrcaSettingDomain.Printer => _orcaPrinterOverrides,
            OrcaSettingDomain.Filament => _orcaFilamentOverrides,
            _ => throw new ArgumentOutOfRangeException(nameof(domain))
        };
        // Clearing first means that keys missing from the new set are removed rather than kept.
        destination.Clear();
        foreach (var (key, value) in overrides) destination[key] = value;
        if (availableBedTypes is not null) CommitOrcaBedTypes(availableBedTypes);
        MarkArtifactStale(DesktopDisplayMessage.Resource(domain == OrcaSettingDomain.Printer
            ? "Artifact.Stale.OrcaPrinterChanged" : "Artifact.Stale.OrcaFilamentChanged"), true);
        SetLocalizedStatus(domain == OrcaSettingDomain.Printer
                ? "Slice.Orca.Overrides.PrinterApplied" : "Slice.Orca.Overrides.FilamentApplied",
            false, destination.Count);
        // Persistence is queued after the stale mark and status update, so the saved parameters
        // include the replaced set.
        QueueCurrentParameterPersistence();
        NotifyPrimeTowerPreviewChanged();
    }
}
