/*
 * Computed read-only properties of the main window view model: enablement flags, visibility flags
 * and localized display strings. They are derived from printer-manager capabilities, busy and
 * debug state, the selected printer's slicer engine, the workspace snapshot's selection, and the
 * loaded G-code preview. None of them stores anything; each recomputes on every read from fields
 * and properties kept elsewhere in the class, so a bound view sees a new value only when a change
 * notification for that property name is raised. Text comes from the Texts lookup by key or from
 * Texts.Format. Preview clamping and layer-range selection are delegated to GCodePreviewPlayback.
 */
using System;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{

    /// <summary>
    /// The leading Any check makes this false when no file is selectable, because All over an empty
    /// sequence would return true; files that cannot be selected are ignored either way.
    /// </summary>
    public bool AreAllDeviceFilesSelected =>
        DeviceFiles.Any(item => item.CanSelect) &&
        DeviceFiles.Where(item => item.CanSelect).All(item => item.IsSelected);

    public bool HasDeviceFiles => DeviceFiles.Count > 0;
    /// <summary>
    /// The print flag is an int read with Volatile.Read so a value written on another thread is
    /// seen; any nonzero value blocks choosing a file.
    /// </summary>
    public bool CanChooseExternalGCodeForSend =>
        !IsDebugPresentationActive &&
        !IsBusy &&
        Volatile.Read(ref _printOperationActive) == 0;
    /// <summary>
    /// Refresh needs at least one of the settings, endstop or firmware-status read capabilities;
    /// logs and camera have their own commands below and do not enable this one.
    /// </summary>
    public bool CanRefreshDeviceManagement =>
        !IsDeviceOperationBusy &&
        !IsDeviceManagementBusy &&
        (_printerManagerCapabilities.CanReadDeviceSettings ||
         _printerManagerCapabilities.CanReadEndstops ||
         _printerManagerCapabilities.CanReadFirmwareUpdateStatus);
    /// <summary>
    /// The panel appears if any one of five capabilities is present; viewing the camera counts
    /// here, while capturing uses the separate CanCaptureCamera flag.
    /// </summary>
    public bool IsDeviceManagementVisible =>
        _printerManagerCapabilities.CanReadDeviceSettings ||
        _printerManagerCapabilities.CanReadEndstops ||
        _printerManagerCapabilities.CanReadDeviceLogs ||
        _printerManagerCapabilities.CanReadFirmwareUpdateStatus ||
        _printerManagerCapabilities.CanViewCamera;
    /// <summary>
    /// Writing settings requires a settings snapshot read earlier, the write capability, no fault
    /// lock and an idle runtime state, besides the busy and debug checks.
    /// </summary>
    public bool CanApplyDeviceManagementSettings =>
        !IsDeviceOperationBusy &&
        !IsDebugPresentationActive &&
        !IsDeviceManagementBusy &&
        _lastDeviceSettingsSnapshot is not null &&
        _printerManagerCapabilities.CanWriteDeviceSettings &&
        !IsDeviceControlLockedByFault &&
        IsIdleControlState(_lastDeviceRuntimeState);
    public bool IsDeviceWorkLightSettingVisible => _printerManagerCapabilities.CanManageWorkLight;
    public bool IsDeviceQuietPrintingSettingVisible => _printerManagerCapabilities.CanManageQuietPrinting;
    public bool IsDeviceRunoutSettingVisible => _printerManagerCapabilities.CanManageRunoutDetection;
    public bool IsDeviceZOffsetSettingVisible => _printerManagerCapabilities.CanManageZOffset;
    public bool CanRefreshDeviceLogs =>
        !IsDeviceOperationBusy &&
        !IsDeviceManagementBusy &&
        _printerManagerCapabilities.CanReadDeviceLogs;
    public bool CanCaptureDeviceCamera =>
        !IsDeviceOperationBusy &&
        !IsDebugPresentationActive &&
        !IsDeviceManagementBusy &&
        _printerManagerCapabilities.CanCaptureCamera;
    /// <summary>
    /// The stop button works in two steps, and its caption switches to the confirm text while a
    /// confirmation is pending.
    /// </summary>
    public string StopPrinterButtonText => IsStopPrinterConfirmationPending
        ? Texts["Device.Stop.ConfirmAction"]
        : Texts["Device.Stop.Action"];
    public bool CanRequeueSelectedHistoryJob => SelectedHistoryJob is not null && !IsBusy;

    /// <summary>
    /// The four counts come from cached counters: total settings, settings in the current scope,
    /// modified settings and invalid settings.
    /// </summary>
    public string SettingCountText => Texts.Format(
        "Slice.SettingCounts",
        Settings.Count,
        _settingScopeCount,
        _settingModifiedCount,
        _settingInvalidCount);
    /// <summary>
    /// The search text is trimmed first, so whitespace alone does not count as an active filter.
    /// </summary>
    public bool HasActiveSettingFilters => SettingSearch.Trim().Length > 0 || ShowModifiedSettingsOnly;
    public bool CanResetSettingOverrides => _settingModifiedCount > 0;
    /// <summary>
    /// A preset can be saved only with printer, material and quality selected, no invalid setting
    /// keys, and a trimmed name of 1 to 80 characters; "  ab " passes as length 2, while 81
    /// characters fail.
    /// </summary>
    public bool CanSaveParameterPreset =>
        !IsBusy &&
        !IsDebugPresentationActive &&
        IsGlobalSettingsScope &&
        SelectedPrinter is not null &&
        SelectedMaterial is not null &&
        SelectedQuality is not null &&
        _invalidSettingKeys.Count == 0 &&
        ParameterPresetName.Trim().Length is >= 1 and <= 80;
    public bool CanApplyParameterPreset =>
        !IsBusy &&
        !IsDebugPresentationActive &&
        IsGlobalSettingsScope &&
        SelectedParameterPresetOption is not null;
    /// <summary>
    /// Any entry in the generic, Orca printer or Orca filament override collections, or a
    /// simplified-setting change, counts as a current change.
    /// </summary>
    public bool HasCurrentParameterChanges =>
        _settingOverrides.Count > 0 ||
        _orcaPrinterOverrides.Count > 0 ||
        _orcaFilamentOverrides.Count > 0 ||
        HasSimplifiedSettingChanges();
    /// <summary>
    /// Uses local time formatted as yyyyMMdd-HHmm, so the suggestion changes from minute to minute;
    /// without a printer the localized current-printer text takes the printer name's place.
    /// </summary>
    public string CurrentParameterPresetSuggestedName => Texts.Format(
        "Preset.Runtime.SuggestedName",
        SelectedPrinter?.DisplayName ?? Texts["Device.CurrentPrinter"],
        DateTime.Now.ToString("yyyyMMdd-HHmm"));
    /// <summary>
    /// Comparing with true turns a null selection into false; only custom presets can be deleted or
    /// exported.
    /// </summary>
    public bool CanDeleteParameterPreset =>
        !IsBusy &&
        !IsDebugPresentationActive &&
        SelectedParameterPresetOption?.IsCustomPreset == true;
    public bool CanImportParameterPreset =>
        !IsBusy &&
        !IsDebugPresentationActive &&
        IsGlobalSettingsScope &&
        SelectedPrinter is not null;
    public bool CanExportParameterPreset =>
        !IsBusy &&
        !IsDebugPresentationActive &&
        SelectedParameterPresetOption?.IsCustomPreset == true;

    /// <summary>
    /// The property pattern fails on a null printer, so this needs the Cura engine with more than
    /// one extruder.
    /// </summary>
    public bool SupportsCuraDualExtrusion =>
        SelectedPrinter is { Engine: SlicerEngineKind.Cura, ExtruderCount: > 1 };
    public bool CanApplyCuraDualExtrusion =>
        SupportsCuraDualExtrusion &&
        IsGlobalSettingsScope &&
        !IsBusy;
    public bool SupportsObjectSettingsScope =>
        SelectedPrinter?.Engine is SlicerEngineKind.Cura or SlicerEngineKind.Orca;

    public bool CanOpenObjectPanel => SupportsObjectSettingsScope && !IsBusy;

    /// <summary>
    /// Object settings also need exactly one selected object id, so a multi-selection disables
    /// editing even though the engine supports the object scope.
    /// </summary>
    public bool CanUseObjectSettings =>
        SelectedPrinter?.Engine is SlicerEngineKind.Cura or SlicerEngineKind.Orca &&
        SelectedWorkspaceObject is not null &&
        WorkspaceSnapshot?.SelectedObjectIds.Count == 1;

    /// <summary>
    /// Each scope adds its own usability check; the global scope only needs the view model not to
    /// be busy.
    /// </summary>
    public bool CanEditCurrentSettingsScope =>
        !IsBusy &&
        (IsGlobalSettingsScope ||
         (IsObjectSettingsScope && CanUseObjectSettings) ||
         (IsModifierSettingsScope && CanUseModifierSettings));

    /// <summary>
    /// The modifier must have the ParameterModifier role and belong to the selected object; a
    /// modifier of another object fails the parent-id comparison.
    /// </summary>
    public bool CanUseModifierSettings =>
        CanUseObjectSettings &&
        SelectedWorkspaceModifier is { Role: WorkspaceMeshRole.ParameterModifier } modifier &&
        modifier.ParentObjectId == SelectedWorkspaceObject?.Id;

    /// <summary>
    /// With a null snapshot the lifted comparison yields null, which compares as false.
    /// </summary>
    public bool HasMultipleWorkspaceSelection => WorkspaceSnapshot?.SelectedObjectIds.Count > 1;
    public bool CanDeleteWorkspaceObjects => (WorkspaceSnapshot?.SelectedObjectIds.Count ?? 0) > 0 && !IsBusy;
    public bool CanDuplicateWorkspaceObject => WorkspaceSnapshot?.SelectedObjectIds.Count == 1 && !IsBusy;
    public bool CanAutoArrangeWorkspace => (WorkspaceSnapshot?.Objects.Count ?? 0) > 1 && !IsBusy;
    /// <summary>
    /// The debug paint presentation forces the inspector visible whatever is selected.
    /// </summary>
    public bool IsWorkspaceInspectorVisible =>
        _isDebugSlicingPaintPresentationActive ||
        (SelectedWorkspaceObject is not null && WorkspaceSnapshot?.SelectedObjectIds.Count > 0);

    /// <summary>
    /// Instances are counted as objects sharing the selected object's source file name (ignoring
    /// case) and triangle count; two copies of "part.stl" with 1200 triangles each give 2.
    /// </summary>
    public int SelectedWorkspaceInstanceCount =>
        SelectedWorkspaceObject is null
            ? 0
            : WorkspaceObjects.Count(item =>
                string.Equals(item.SourceFileName, SelectedWorkspaceObject.SourceFileName, StringComparison.OrdinalIgnoreCase) &&
                item.TriangleCount == SelectedWorkspaceObject.TriangleCount);

    /// <summary>
    /// Requires more than one matching instance, so the last copy cannot be removed this way.
    /// </summary>
    public bool CanDecreaseWorkspaceInstance =>
        WorkspaceSnapshot?.SelectedObjectIds.Count == 1 &&
        SelectedWorkspaceInstanceCount > 1 &&
        !IsBusy;

    /// <summary>
    /// Paint modes take their titles from the Slice.Paint keys; unknown modes fall back to the
    /// object title.
    /// </summary>
    public string WorkspaceInspectorTitle => WorkspaceGizmoMode switch
    {
        WorkspaceGizmoMode.Move => Texts["Workspace.Inspector.Title.Move"],
        WorkspaceGizmoMode.Rotate => Texts["Workspace.Inspector.Title.Rotate"],
        WorkspaceGizmoMode.Scale => Texts["Workspace.Inspector.Title.Scale"],
        WorkspaceGizmoMode.LayOnFace => Texts["Workspace.Inspector.Title.LayOnFace"],
        WorkspaceGizmoMode.SupportEnforcerPaint => Texts["Slice.Paint.Inspector.Enforcer"],
        WorkspaceGizmoMode.SupportBlockerPaint => Texts["Slice.Paint.Inspector.Blocker"],
        WorkspaceGizmoMode.MaterialPaint => Texts["Slice.Paint.Inspector.Material"],
        WorkspaceGizmoMode.ErasePaint => Texts["Slice.Paint.Inspector.Eraser"],
        _ => Texts["Workspace.Inspector.Title.Object"]
    };

    /// <summary>
    /// All four paint modes share the SurfacePaintInstruction text instead of a fixed key.
    /// </summary>
    public string WorkspaceInspectorDescription => WorkspaceGizmoMode switch
    {
        WorkspaceGizmoMode.Move => Texts["Workspace.Inspector.Description.Move"],
        WorkspaceGizmoMode.Rotate => Texts["Workspace.Inspector.Description.Rotate"],
        WorkspaceGizmoMode.Scale => Texts["Workspace.Inspector.Description.Scale"],
        WorkspaceGizmoMode.LayOnFace => Texts["Workspace.Inspector.Description.LayOnFace"],
        WorkspaceGizmoMode.SupportEnforcerPaint or
        WorkspaceGizmoMode.SupportBlockerPaint or
        WorkspaceGizmoMode.MaterialPaint or
        WorkspaceGizmoMode.ErasePaint => SurfacePaintInstruction,
        _ => Texts["Workspace.Inspector.Description.Object"]
    };

    /// <summary>
    /// During the debug paint presentation a fixed literal label replaces the size and
    /// triangle-count summary.
    /// </summary>
    public string WorkspaceSelectedObjectInfoText => _isDebugSlicingPaintPresentationActive
        ? "TINA3Pro"
        : SelectedWorkspaceObject is null
            ? Texts["Workspace.Selection.None"]
            : Texts.Format(
                "Workspace.Selection.ObjectInfo",
                SelectedWorkspaceObject.Bounds.SizeText,
                SelectedWorkspaceObject.TriangleCount);

    public bool CanGroupWorkspaceObjects
    {
        get
        {
            // The snapshot is read once into a local so every check uses the same instance.
            var snapshot = WorkspaceSnapshot;
            if (snapshot is null || snapshot.SelectedObjectIds.Count < 2 || IsBusy)
            {
                return false;
            }

            // Set equality ignores order, so a selection of {1,2} against a group {2,1} blocks
            // grouping, while {1,2,3} still allows it.
            var selectedIds = snapshot.SelectedObjectIds.ToHashSet();
            return !snapshot.Groups.Any(group => selectedIds.SetEquals(group.MemberObjectIds));
        }
    }

    public bool CanUngroupWorkspaceObjects
    {
        get
        {
            var snapshot = WorkspaceSnapshot;
            // Partial overlap is enough: ungrouping is offered once any selected id belongs to any
            // group.
            return snapshot is not null && !IsBusy && snapshot.Groups.Any(group =>
                group.MemberObjectIds.Any(snapshot.SelectedObjectIds.Contains));
        }
    }

    public bool CanApplyWorkspaceBoolean => WorkspaceSnapshot?.SelectedObjectIds.Count >= 2 && !IsBusy;
    public bool CanOpenWorkspaceArray => WorkspaceSnapshot?.SelectedObjectIds.Count > 0 && !IsBusy;
    /// <summary>
    /// Applying additionally requires the array editor to be open.
    /// </summary>
    public bool CanApplyWorkspaceArray => IsWorkspaceArrayEditorOpen && CanOpenWorkspaceArray;
    public bool IsLinearWorkspaceArray => SelectedWorkspaceArrayKindChoice.Value == WorkspaceArrayKind.Linear;
    public bool IsCircularWorkspaceArray => SelectedWorkspaceArrayKindChoice.Value == WorkspaceArrayKind.Circular;
    public bool IsGridWorkspaceArray => SelectedWorkspaceArrayKindChoice.Value == WorkspaceArrayKind.Grid;

    public string WorkspaceArrayProjectedCountText
    {
        get
        {
            // Projected total = objects on all plates + selected × (copies − 1); with 10 objects,
            // 2 selected and a 3×2 grid, copies are 6 and the total is 10 + 2×5 = 20.
            var selected = WorkspaceSnapshot?.SelectedObjectIds.Count ?? 0;
            // Each count is raised to at least 1, so copies − 1 is never negative.
            var copies = IsGridWorkspaceArray
                ? Math.Max(1, WorkspaceArrayCountX) * Math.Max(1, WorkspaceArrayCountY)
                : Math.Max(1, WorkspaceArrayCount);
            var projected = (WorkspaceSnapshot?.Plates.Sum(plate => plate.ObjectCount) ?? 0) +
                            selected * (copies - 1);
            return Texts.Format("Workspace.Array.ProjectedCount", selected, copies, projected);
        }
    }

    public string WorkspaceBooleanPrimaryText
    {
        get
        {
            var snapshot = WorkspaceSnapshot;
            // The hint is shown when fewer than two objects are selected or there is no primary
            // object.
            if (snapshot is null || snapshot.SelectedObjectIds.Count < 2 || SelectedWorkspaceObject is null)
            {
                return Texts["Workspace.Boolean.SelectHint"];
            }

            // The selected object is named as the primary, and the remaining selected objects are
            // counted as selection count minus one.
            return Texts.Format(
                "Workspace.Boolean.Primary",
                SelectedWorkspaceObject.Name,
                snapshot.SelectedObjectIds.Count - 1);
        }
    }

    /// <summary>
    /// The arms are tried in order: Cura or Orca with a selected object first, then the same
    /// engines without one; a null printer or another engine gets the unsupported text.
    /// </summary>
    public string ObjectSettingsScopeHint => SelectedPrinter?.Engine switch
    {
        SlicerEngineKind.Cura when SelectedWorkspaceObject is not null => HasMultipleWorkspaceSelection
            ? Texts["Workspace.Scope.Object.Multi"]
            : Texts.Format("Workspace.Scope.Object.Cura", SelectedWorkspaceObject.Name),
        SlicerEngineKind.Orca when SelectedWorkspaceObject is not null => HasMultipleWorkspaceSelection
            ? Texts["Workspace.Scope.Object.Multi"]
            : Texts.Format("Workspace.Scope.Object.Orca", SelectedWorkspaceObject.Name),
        SlicerEngineKind.Cura or SlicerEngineKind.Orca => Texts["Workspace.Scope.Object.None"],
        _ => Texts["Workspace.Scope.Object.Unsupported"]
    };

    /// <summary>
    /// Order matters here: a matching Cura parameter modifier first; any other modifier, whether it
    /// has the wrong role or belongs to another object, gets the wrong-role text; otherwise a
    /// create prompt. Orca gets its own unsupported text, and everything else is asked to select
    /// Cura.
    /// </summary>
    public string ModifierSettingsScopeHint => SelectedPrinter?.Engine switch
    {
        SlicerEngineKind.Cura when SelectedWorkspaceModifier is { Role: WorkspaceMeshRole.ParameterModifier } modifier &&
                                  modifier.ParentObjectId == SelectedWorkspaceObject?.Id =>
            Texts.Format("Workspace.Scope.Modifier.Selected", modifier.Name),
        SlicerEngineKind.Cura when SelectedWorkspaceModifier is not null =>
            Texts["Workspace.Scope.Modifier.WrongRole"],
        SlicerEngineKind.Cura =>
            Texts["Workspace.Scope.Modifier.Create"],
        SlicerEngineKind.Orca =>
            Texts["Workspace.Scope.Modifier.OrcaUnsupported"],
        _ => Texts["Workspace.Scope.Modifier.SelectCura"]
    };

    /// <summary>
    /// When both flags are set, the modifier scope is checked before the object scope.
    /// </summary>
    public string SettingsScopeHint => IsModifierSettingsScope
        ? ModifierSettingsScopeHint
        : IsObjectSettingsScope
            ? ObjectSettingsScopeHint
            : Texts["Workspace.Scope.Global"];
    /// <summary>
    /// The preparation tools are limited to Cura with exactly one object selected.
    /// </summary>
    public bool CanUseCuraPreparationTools =>
        SelectedPrinter?.Engine == SlicerEngineKind.Cura &&
        SelectedWorkspaceObject is not null &&
        WorkspaceSnapshot?.SelectedObjectIds.Count == 1 &&
        !IsBusy;
    public bool CanUseSupportPainting =>
        SelectedPrinter?.Engine is SlicerEngineKind.Cura or SlicerEngineKind.Orca &&
        SelectedWorkspaceObject is not null &&
        WorkspaceSnapshot?.SelectedObjectIds.Count == 1 &&
        !IsBusy;
    /// <summary>
    /// The engine pattern fails when SelectedPrinter is null, and &amp;&amp; short-circuits, so
    /// MaterialSlotCount is read only on a non-null printer.
    /// </summary>
    public bool CanUseMaterialPaint =>
        SelectedPrinter?.Engine is SlicerEngineKind.Cura or SlicerEngineKind.Orca &&
        SelectedPrinter.MaterialSlotCount > 1 &&
        SelectedWorkspaceObject is not null &&
        WorkspaceSnapshot?.SelectedObjectIds.Count == 1 &&
        !IsBusy;
    /// <summary>
    /// Only material-extruder paints with an extruder index above 0 are counted; index 0 marks are
    /// excluded.
    /// </summary>
    public int MaterialPaintMarkCount =>
        WorkspaceSnapshot?.FacePaints.Count(paint =>
            paint.Kind == WorkspaceFacePaintKind.MaterialExtruder && paint.ExtruderIndex > 0) ?? 0;
    /// <summary>
    /// The angle is formatted with "0.#" under the current culture, so 30.0 shows as "30" and 22.5
    /// as "22.5".
    /// </summary>
    public string FaceSelectionModeText => FaceSelectionMode switch
    {
        WorkspaceFaceSelectionMode.Brush => Texts["Slice.Paint.FaceMode.Brush"],
        WorkspaceFaceSelectionMode.SingleTriangle => Texts["Slice.Paint.FaceMode.Triangle"],
        WorkspaceFaceSelectionMode.Sphere => Texts["Slice.Paint.FaceMode.Sphere"],
        WorkspaceFaceSelectionMode.HeightRange => Texts["Slice.Paint.FaceMode.Height"],
        WorkspaceFaceSelectionMode.FillByAngle => Texts.Format(
            "Slice.Paint.FaceMode.Angle",
            FaceFillAngleDegrees.ToString("0.#")),
        WorkspaceFaceSelectionMode.FillConnected => Texts["Slice.Paint.FaceMode.Connected"],
        _ => Texts["Slice.Paint.FaceMode.Unknown"]
    };
    /// <summary>
    /// Arms are checked in order, dual Cura before single Cura; a single-slot Orca printer, a null
    /// printer and other engines all get the standard text.
    /// </summary>
    public string PreparationCapabilityText => SelectedPrinter switch
    {
        { Engine: SlicerEngineKind.Cura, ExtruderCount: > 1 } => Texts["Slice.Paint.Capability.CuraDual"],
        { Engine: SlicerEngineKind.Cura } => Texts["Slice.Paint.Capability.CuraSingle"],
        { Engine: SlicerEngineKind.Orca, MaterialSlotCount: > 1 } => Texts["Slice.Paint.Capability.OrcaMulti"],
        _ => Texts["Slice.Paint.Capability.OrcaStandard"]
    };

    /// <summary>
    /// Highest layer index is count − 1; a null document defaults the count to 1 and an empty one
    /// clamps −1 up, so both give 0.
    /// </summary>
    public double PreviewMaximumLayer => Math.Max(0, (PreviewDocument?.Layers.Count ?? 1) - 1);
    /// <summary>
    /// Display-mode index 1 selects the cumulative view.
    /// </summary>
    public bool IsCumulativePreviewEnabled => PreviewLayerDisplayModeIndex == 1;

    public string PreviewVisibleLayerRangeText
    {
        get
        {
            var document = PreviewDocument;
            // Without a document or layers, a dash is shown after the label.
            if (document is null || document.Layers.Count == 0)
            {
                return Texts["Slice.LayerRange"] + ": —";
            }

            if (!IsCumulativePreviewEnabled)
            {
                // In single-layer mode the slider value is rounded away from zero, clamped to a
                // valid index and shown 1-based; 2.5 rounds to index 3 and displays "4".
                var index = Math.Clamp(
                    (int)Math.Round(SelectedLayerIndex, MidpointRounding.AwayFromZero),
                    0,
                    document.Layers.Count - 1);
                return $"{Texts["Slice.CurrentLayer"]}: {index + 1}";
            }

            // In cumulative mode the visible ranges, starting from the minimum layer index and
            // with positive infinity as the third argument, decide the shown span; their first and
            // last layer indexes are displayed 1-based.
            var ranges = GCodePreviewPlayback.SelectVisibleLayerRanges(
                document,
                SelectedLayerIndex,
                double.PositiveInfinity,
                MinimumPreviewLayerIndex);
            var first = ranges[0].Layer.Index;
            var last = ranges[^1].Layer.Index;
            return $"{Texts["Slice.LayerRange"]}: {first + 1}–{last + 1}";
        }
    }

    /// <summary>
    /// The move slider's maximum is the current layer's segment count, and 0 when there is no
    /// current layer.
    /// </summary>
    public double PreviewMaximumMove => CurrentPreviewLayer?.Segments.Count ?? 0;
    public int PreviewVisibleMoveCount =>
        GCodePreviewPlayback.ClampVisibleSegmentCount(CurrentPreviewLayer, SelectedPreviewMoveIndex);
    /// <summary>
    /// Playback needs at least one layer with segments; a null document yields false through the
    /// comparison with true.
    /// </summary>
    public bool CanPlayPreview =>
        PreviewDocument?.Layers.Any(layer => layer.Segments.Count > 0) == true;
    public string PreviewPlaybackButtonText => IsPreviewPlaybackRunning
        ? Texts["Preview.Pause"]
        : Texts["Preview.Play"];
    /// <summary>
    /// Speed index 0 gives 250 segments per second, 2 gives 4000, and any other index, including 1,
    /// gives 1000.
    /// </summary>
    public int PreviewPlaybackSegmentsPerSecond => PreviewPlaybackSpeedIndex switch
    {
        0 => 250,
        2 => 4000,
        _ => 1000
    };

    public GCodePreviewBounds? PreviewBounds => PreviewDocument?.Bounds;

    /// <summary>
    /// With no document a dash is shown; when the document is truncated, the sampled suffix is
    /// appended to the object count.
    /// </summary>
    public string PreviewObjectCountText => PreviewDocument is null
        ? "—"
        : PreviewDocument.ObjectNames.Count > 0
            ? Texts.Format("Slice.ObjectCount", PreviewDocument.ObjectNames.Count) +
              (PreviewDocument.IsTruncated ? Texts["Slice.GCodeSampledSuffix"] : string.Empty)
            : Texts["Preview.NoObjectMarkers"];
    /// <summary>
    /// One flag per color mode, each true only while PreviewColorMode equals its mode.
    /// </summary>
    public bool IsPreviewFeatureColorMode => PreviewColorMode == GCodePreviewColorMode.Feature;
    public bool IsPreviewToolColorMode => PreviewColorMode == GCodePreviewColorMode.Tool;
    public bool IsPreviewSpeedColorMode => PreviewColorMode == GCodePreviewColorMode.Speed;
    public bool IsPreviewTemperatureColorMode => PreviewColorMode == GCodePreviewColorMode.Temperature;
    public bool IsPreviewFanColorMode => PreviewColorMode == GCodePreviewColorMode.Fan;
    public bool IsPreviewVolumetricFlowColorMode => PreviewColorMode == GCodePreviewColorMode.VolumetricFlow;
    public bool IsPreviewLineWidthColorMode => PreviewColorMode == GCodePreviewColorMode.LineWidth;
    public bool IsPreviewLayerHeightColorMode => PreviewColorMode == GCodePreviewColorMode.LayerHeight;
}
