/*
 * Reacts to property changes on the CAD editor view model through the partial hooks that the
 * CommunityToolkit ObservableProperty generator calls after each setter. Most hooks only raise
 * dependent property notifications or mark state dirty. The B-rep hooks share state with the rest
 * of the class: the cancellation source, the input generation counter, cached results, and the
 * populating flags that mute hooks while lists are filled in code. When an edit invalidates B-rep
 * input, the hooks cancel running work, increment the generation and clear cached results, and
 * only then notify the view.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Services;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using LocalFile = System.IO.File;
using System.CodeDom.Compiler;
using LocalDirectory = System.IO.Directory;
using LocalDirectoryInfo = System.IO.DirectoryInfo;
using LocalFileInfo = System.IO.FileInfo;
using LocalPath = System.IO.Path;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The default comes from the editor profile. Any change discards the cached export inspection
    /// so it is not shown against a threshold it was not computed for.
    /// </summary>
    [ObservableProperty] private double brepExportDeviationThreshold = CadEditorProfile.Parameter("brep-export-inspection", "defaultThreshold");

    partial void OnBrepExportDeviationThresholdChanged(double value)
    {
        // The result and its baseline are cleared together, so the next notification finds neither
        // and cannot compare a fresh inspection with a stale one.
        _brepExportInspection = null;
        _brepExportInspectionBaseline = null;
        NotifyBrepExportInspection();
    }

    /// <summary>
    /// All three round-selection slots share one handler, so a change in any slot re-evaluates the
    /// whole selection.
    /// </summary>
    partial void OnSelectedBrepRoundFirstChanged(NativeChoice<DesktopCadBrepFaceReference>? value) => RoundSelectionChanged();

    partial void OnSelectedBrepRoundMiddleChanged(NativeChoice<DesktopCadBrepFaceReference>? value) => RoundSelectionChanged();

    partial void OnSelectedBrepRoundLastChanged(NativeChoice<DesktopCadBrepFaceReference>? value) => RoundSelectionChanged();

    partial void OnBrepFilletPropagateChanged(bool value) => FilletControlsChanged();

    partial void OnBrepLocalTrimAuthorizedChanged(bool value)
    {
        // Revoking authorization stops pending B-rep work and bumps the generation before clearing
        // the trim. That lets later code tell input from before the revoke apart from input after
        // it.
        if (!value)
        {
            _brepCancellation?.Cancel();
            _brepInputGeneration++;
            ClearBrepLocalTrim();
        }

        // This runs in both branches, so granting authorization also refreshes the trim-related
        // properties.
        NotifyBrepLocalTrim();
    }

    partial void OnSelectedBrepLoftSectionChanged(NativeChoice<string>? value)
    {
        // While the loft list is being filled in code, selection changes are ignored. This keeps
        // population from triggering copies and notifications for each intermediate item.
        if (!_brepPopulatingLoft)
        {
            PopulateBrepLoftCopy();
            NotifyBrepLoft();
        }
    }

    partial void OnBrepMirrorAxisIndexChanged(int value) => NotifyBrepToolParameters();
    partial void OnBrepMirrorOffsetChanged(double value) => NotifyBrepToolParameters();
    partial void OnBrepMirrorKeepOriginalChanged(bool value) => NotifyBrepToolParameters();

    partial void OnSelectedBrepPatternMemberChanged(NativeChoice<Guid>? value)
    {
        if (!_brepPopulatingPattern)
        {
            PopulatePatternTranslation();
            NotifyBrepPattern();
        }
    }

    partial void OnSelectedBrepProjectionRegionChanged(NativeChoice<string>? value)
    {
        // A null choice or a change made during population leaves the projection untouched.
        if (_brepPopulatingProjection || value is null) return;
        var operation = SelectedProjection;
        if (operation is null || _brepInput is null) return;
        // If the operation already keeps the chosen region, nothing changes. This skips the
        // generation bump and the edge clearing for a no-op reselect. The operation JSON must
        // carry a string at parameters.keep and at id.
        if (operation["parameters"]!["keep"]!.GetValue<string>() == value.Value) return;
        DesktopCadBrepProjection.SetRegion(_brepInput, operation["id"]!.GetValue<string>(), value.Value);
        // After the region is written into the input, the generation is bumped and running work is
        // cancelled. Cached edges are dropped so they cannot describe the old region, and both
        // apply commands re-query whether they can run.
        _brepInputGeneration++;
        _brepCancellation?.Cancel();
        ClearBrepEdges();
        ApplyBrepCommand.NotifyCanExecuteChanged();
        ApplyBrepToolCommand.NotifyCanExecuteChanged();
        // The edit-parameters status is set only when no other parameter edits are pending, so it
        // does not overwrite a status about those edits.
        if (!HasPendingBrepParameters)
            BrepStatus = CadTexts["Brep.Construction.EditParameters"];
    }

    partial void OnSelectedBrepSketchPointChanged(NativeChoice<int>? value) => PopulateBrepSketchPointFields();

    partial void OnSelectedBrepSketchConstraintChanged(NativeChoice<Guid>? value) =>
        PopulateBrepSketchConstraintFields();

    /// <summary>
    /// Reset to zero whenever the sketch kind changes, so a value typed for one kind does not carry
    /// over to another.
    /// </summary>
    private double _brepSketchAuthorValue;

    partial void OnSelectedBrepSketchKindChanged(NativeChoice<string>? value)
    {
        // The value is reset and the three shape flags are raised before the fields are
        // repopulated, so the fields are built for the new kind.
        _brepSketchAuthorValue = 0;
        OnPropertyChanged(nameof(BrepSketchAuthorHasSecond));
        OnPropertyChanged(nameof(BrepSketchAuthorIsTangent));
        OnPropertyChanged(nameof(BrepSketchAuthorHasAxis));
        PopulateBrepSketchAuthorFields();
    }

    partial void OnSelectedBrepSketchCornerChanged(NativeChoice<DesktopCadBrepSketchCornerChoice>? value) =>
        NotifyBrepSketchCorner();

    partial void OnSelectedBrepSewInputChanged(NativeChoice<string>? value)
    {
        if (!_brepPopulatingAssembly) NotifyBrepSurfaceAssembly();
    }

    partial void OnSelectedBrepSewCandidateChanged(NativeChoice<string>? value)
    {
        if (!_brepPopulatingAssembly) NotifyBrepSurfaceAssembly();
    }

    partial void OnSelectedBrepDiagnosticFaceChanged(NativeChoice<DesktopCadBrepFaceReference>? value) =>
        InvalidateBrepSurfaceDiagnostic();

    /// <summary>
    /// Toggling zebra display only re-reads the visual and its summary; no diagnostic is recomputed
    /// here.
    /// </summary>
    partial void OnShowBrepSurfaceZebraChanged(bool value)
    {
        OnPropertyChanged(nameof(BrepSurfaceDiagnosticVisual));
        OnPropertyChanged(nameof(BrepSurfaceDiagnosticSummary));
    }

    /// <summary>
    /// Unlike the other numeric edge and corner inputs, this one routes to the broader
    /// NotifyBrepTool.
    /// </summary>
    partial void OnBrepEdgeFirstChanged(double value) => NotifyBrepTool();

    /// <summary>
    /// Each numeric tool parameter below routes to the same parameter notification, so adding an
    /// input means adding one more line of this form.
    /// </summary>
    partial void OnBrepEdgeSecondDistanceChanged(double value) => NotifyBrepToolParameters();

    partial void OnBrepEdgeAngleChanged(double value) => NotifyBrepToolParameters();

    partial void OnBrepShellThicknessChanged(double value) => NotifyBrepToolParameters();

    partial void OnBrepFaceRoundRadiusChanged(double value) => NotifyBrepToolParameters();

    partial void OnBrepCornerRadiusChanged(double value) => NotifyBrepToolParameters();

    partial void OnBrepCornerEdgeRadius1Changed(double value) => NotifyBrepToolParameters();

    partial void OnBrepCornerEdgeRadius2Changed(double value) => NotifyBrepToolParameters();

    partial void OnBrepCornerEdgeRadius3Changed(double value) => NotifyBrepToolParameters();

    partial void OnBrepCornerDistance1Changed(double value) => NotifyBrepToolParameters();

    partial void OnBrepCornerDistance2Changed(double value) => NotifyBrepToolParameters();

    partial void OnBrepCornerDistance3Changed(double value) => NotifyBrepToolParameters();

    partial void OnBrepSketchCornerFirstChanged(double value) => NotifyBrepToolParameters();

    partial void OnBrepSketchCornerSecondChanged(double value) => NotifyBrepToolParameters();

    partial void OnBrepVariableRadius0Changed(double value) => NotifyBrepToolParameters();

    partial void OnBrepVariableRadius1Changed(double value) => NotifyBrepToolParameters();

    partial void OnBrepVariableRadius2Changed(double value) => NotifyBrepToolParameters();

    [ObservableProperty] private NativeChoice<DesktopCadBrepFaceReference>? selectedBrepVariableStart;

    partial void OnSelectedBrepVariableStartChanged(NativeChoice<DesktopCadBrepFaceReference>? value)
    {
        // Rebinding results depend on the start face. A user change while a rebinding exists
        // cancels work, bumps the generation and drops the replacement, its result and the rebind
        // snapshot. Changes made during population keep them.
        if (!_brepPopulatingVariable && HasBrepRebinding)
        {
            _brepCancellation?.Cancel();
            _brepInputGeneration++;
            _brepReplacement = null;
            _brepReplacementResult = null;
            _brepRebindResultSnapshot = null;
        }

        // Both notifications run whether or not the rebinding was reset, so the view always
        // reflects the new start choice.
        NotifyBrepVariableFillet();
        NotifyBrepRebinding();
    }

    [ObservableProperty] private NativeChoice<int>? selectedBrepVariableStation;

    partial void OnSelectedBrepVariableStationChanged(NativeChoice<int>? value) => NotifyBrepVariableFillet();

    [ObservableProperty]
    private bool isNativeCommandsCompact;

    partial void OnIsNativeCommandsCompactChanged(bool value)
    {
        // Compact mode collapses the object tree, and leaving compact mode expands it again.
        IsObjectTreeCollapsed = value;
    }

    [ObservableProperty]
    private CadObject? selectedObject;

    partial void OnSelectedObjectChanged(CadObject? value)
    {
        // While the selection is being refreshed in code, the inspector is not re-synced, so
        // fields being restored are not overwritten mid-refresh.
        if (_refreshingSelection)
            return;

        SyncInspector(value);
        NotifyStateProperties();
    }

    [ObservableProperty]
    private ModelWorkspaceSnapshot? previewSnapshot;

    /// <summary>
    /// The generator calls both overloads on every change. This one updates the viewport and edges,
    /// and the one below updates the group size text.
    /// </summary>
    partial void OnPreviewSnapshotChanged(ModelWorkspaceSnapshot? value)
    {
        OnPropertyChanged(nameof(TopologyViewportSnapshot));
        RefreshViewportDimensions();
        NotifyBrepEdges();
    }

    partial void OnPreviewSnapshotChanged(ModelWorkspaceSnapshot? oldValue, ModelWorkspaceSnapshot? newValue)
    {
        OnPropertyChanged(nameof(GroupResultSizeText));
    }

    [ObservableProperty]
    private WorkspaceGizmoMode gizmoMode = WorkspaceGizmoMode.Move;

    partial void OnGizmoModeChanged(WorkspaceGizmoMode value)
    {
        // The five tool-active flags are derived from the gizmo mode, so each is raised whenever
        // the mode changes.
        OnPropertyChanged(nameof(IsSelectToolActive));
        OnPropertyChanged(nameof(IsMoveToolActive));
        OnPropertyChanged(nameof(IsRotateToolActive));
        OnPropertyChanged(nameof(IsScaleToolActive));
        OnPropertyChanged(nameof(IsWorkplaneToolActive));
    }

    partial void OnIsRotationSnapEnabledChanged(bool value)
    {
        // Enabling snap sets a 5 degree step and disabling passes 0. The status message follows
        // the same flag.
        _session.SetRotationSnapDegrees(value ? 5 : 0);
        SetCadDisplayStatus(DesktopDisplayMessage.Resource(
            value ? "Cad.Status.RotationSnapOn" : "Cad.Status.RotationSnapOff"));
    }

    /// <summary>
    /// Every inspector field handler only marks the inspector dirty. Applying those edits is left
    /// to code that reads the dirty state.
    /// </summary>
    partial void OnIsSizeAspectLockedChanged(bool value) => MarkInspectorDirty();

    [ObservableProperty]
    private string objectName = "";

    partial void OnObjectNameChanged(string value) => MarkInspectorDirty();

    [ObservableProperty]
    private double positionX;

    partial void OnPositionXChanged(double value) => MarkInspectorDirty();

    [ObservableProperty]
    private double positionY;

    partial void OnPositionYChanged(double value) => MarkInspectorDirty();

    [ObservableProperty]
    private double positionZ;

    partial void OnPositionZChanged(double value) => MarkInspectorDirty();

    [ObservableProperty]
    private double rotationX;

    partial void OnRotationXChanged(double value) => MarkInspectorDirty();

    [ObservableProperty]
    private double rotationY;

    partial void OnRotationYChanged(double value) => MarkInspectorDirty();

    [ObservableProperty]
    private double rotationZ;

    partial void OnRotationZChanged(double value) => MarkInspectorDirty();

    partial void OnSizeXChanged(double value) => MarkInspectorDirty();

    partial void OnSizeYChanged(double value) => MarkInspectorDirty();

    partial void OnSizeZChanged(double value) => MarkInspectorDirty();

    [ObservableProperty]
    private bool isHoleRole;

    partial void OnIsHoleRoleChanged(bool value)
    {
        // The hole flag also drives the derived simple role, so that role is raised before the
        // inspector is marked dirty.
        OnPropertyChanged(nameof(SelectedSimpleRole));
        MarkInspectorDirty();
    }

    [ObservableProperty]
    private string colorHex = new CadAppearance().BaseColorHex;

    partial void OnColorHexChanged(string value) => MarkInspectorDirty();

    partial void OnOpacityPercentChanged(double value) => MarkInspectorDirty();

    partial void OnTextContentChanged(string value) => MarkInspectorDirty();

    [ObservableProperty]
    private CadTextFontFamily selectedFont = CadTextFontFamily.NotoSansMonoCjkScBold;

    /// <summary>
    /// The font change is marked dirty and also updates the two simple-font flags that depend on
    /// it.
    /// </summary>
    partial void OnSelectedFontChanged(CadTextFontFamily value)
    {
        MarkInspectorDirty();
        OnPropertyChanged(nameof(IsSimpleSansFont));
        OnPropertyChanged(nameof(IsSimpleSerifFont));
    }

    [ObservableProperty]
    private bool isBusy;

    partial void OnIsBusyChanged(bool value)
    {
        // Busy state is one of the inputs to the combined state properties, so all of them are
        // re-raised.
        NotifyStateProperties();
    }

    [ObservableProperty]
    private bool isTemplatePreviewStale;

    partial void OnIsTemplatePreviewStaleChanged(bool value)
    {
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
    }

    partial void OnSelectedTemplateInsertModeOptionChanged(CadTemplateInsertModeOption? value)
    {
        OnPropertyChanged(nameof(TemplatePreviewBannerText));
        OnPropertyChanged(nameof(CanChooseTemplateInsertMode));
    }

    partial void OnSelectedBooleanOperationOptionChanged(CadBooleanOperationOption? value)
    {
        OnPropertyChanged(nameof(BooleanOperationDescription));
        // A new boolean operation updates its description and invalidates the manual command input
        // built for the old one.
        InvalidateManualCommandInput();
    }

    partial void OnIsBooleanRunningChanged(bool value)
    {
        NotifyStateProperties();
    }

    partial void OnBooleanProgressChanged(double value)
    {
        OnPropertyChanged(nameof(BooleanProgressText));
    }

    /// <summary>
    /// Array defaults come from the editor profile, and each change only refreshes manual command
    /// state without rebuilding the input.
    /// </summary>
    [ObservableProperty] private double arrayCount = CadEditorProfile.Parameter("array", "defaultCount");
    partial void OnArrayCountChanged(double value) => NotifyManualCommandState();
    [ObservableProperty] private double arraySpacing = CadEditorProfile.Parameter("array", "defaultSpacing");

    partial void OnArraySpacingChanged(double value) => NotifyManualCommandState();

    [ObservableProperty] private double arrayCountX = CadEditorProfile.Parameter("array2d", "defaultCount");
    partial void OnArrayCountXChanged(double value) => NotifyManualCommandState();

    [ObservableProperty] private double arrayCountY = CadEditorProfile.Parameter("array2d", "defaultCount");
    partial void OnArrayCountYChanged(double value) => NotifyManualCommandState();

    [ObservableProperty] private double arraySpacingX = CadEditorProfile.Parameter("array2d", "defaultSpacing");
    partial void OnArraySpacingXChanged(double value) => NotifyManualCommandState();

    [ObservableProperty] private double arraySpacingY = CadEditorProfile.Parameter("array2d", "defaultSpacing");
    partial void OnArraySpacingYChanged(double value) => NotifyManualCommandState();

    [ObservableProperty] private double arrayCenterX = CadEditorProfile.Parameter("array", "defaultCenter");
    partial void OnArrayCenterXChanged(double value) => NotifyManualCommandState();

    [ObservableProperty] private double arrayCenterY = CadEditorProfile.Parameter("array", "defaultCenter");
    partial void OnArrayCenterYChanged(double value) => NotifyManualCommandState();

    [ObservableProperty] private double arrayCenterZ = CadEditorProfile.Parameter("array", "defaultCenter");
    partial void OnArrayCenterZChanged(double value) => NotifyManualCommandState();

    partial void OnAlignToPrimaryChanged(bool value) => InvalidateManualCommandInput();

    partial void OnSelectedSnapIncrementOptionChanged(CadSnapIncrementOption? value)
    {
        // The chosen increment goes straight to the session, and the status shows the option's
        // display name.
        _session.SetSnapIncrement(value!.Value);
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.GridSnap",
            DesktopDisplayMessage.Raw(value.Name)));
    }

    partial void OnSelectedCustomShapeChanged(CustomShapeSummary? value)
    {
        OnPropertyChanged(nameof(HasSelectedCustomShape));
    }

    [ObservableProperty]
    private bool useRecommendedPrintPose = CadEditorProfile.Switch("defaults", "useRecommendedPrintPose");
    partial void OnUseRecommendedPrintPoseChanged(bool value)
    {
        // The pose summary is refreshed whenever a document exists. A recheck starts only when
        // items are not being updated, the preview is open and a scope is set.
        if (_cadOutputItemDocument is not null)
        {
            RefreshRecommendedPoseSummary(_cadOutputItemDocument);
        }

        if (!_updatingCadOutputItems && IsCadOutputPreviewOpen && _cadOutputItemScope is not null)
            RecheckCadOutputAsync();
    }

    [ObservableProperty]
    private bool isPartsObservation = CadEditorProfile.Switch("defaults", "partsObservation");
    /// <summary>
    /// Passing true asks the preview refresh to treat this as a forced refresh.
    /// </summary>
    partial void OnIsPartsObservationChanged(bool value) => SchedulePreviewRefresh(true);

    partial void OnIsSoloSelectionChanged(bool value)
    {
        // Solo targets are captured when solo turns on. Selecting other objects later does not
        // change them until solo is toggled off and on, and turning it off empties the list.
        _soloItemIds = value ? SoloTargets().ToArray() : [];
        OnPropertyChanged(nameof(SoloButtonText));
        OnPropertyChanged(nameof(SoloSelectionText));
        OnPropertyChanged(nameof(CanSoloSelection));
        SchedulePreviewRefresh(true);
    }

    partial void OnIsObjectTreeCollapsedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanToggleObjectTree));
        OnPropertyChanged(nameof(ObjectTreeToggleText));
    }

    partial void OnDesignDslTextChanged(string value)
    {
        // Editing the DSL drops the preview and its change text, so Apply cannot use a preview
        // computed from older text.
        _dslPreview = null;
        DesignDslChanges = "";
        OnPropertyChanged(nameof(CanApplyDesignDsl));
    }

    partial void OnIsSimpleAutoDropEnabledChanged(bool value)
    {
        // Auto-drop affects manual input only while an inspector command is active.
        if (IsInspectorCommand)
            InvalidateManualCommandInput();
    }

    [ObservableProperty]
    private CadShapeOption? featureShape;

    partial void OnFeatureShapeChanged(CadShapeOption? value)
    {
        // A null shape and a change made while feature fields are being refreshed are ignored.
        // Otherwise the session builds a fresh operation for the definition, and only its
        // shape-related fields are copied into the current feature operation.
        if (value is null || _refreshingFeatureFields) return;
        var shape = _session.CreateShapeOperation(value.DefinitionId);
        ChangeFeatureOperation(operation => operation with
        {
            ShapeDefinitionId = shape.ShapeDefinitionId,
            ShapeKind = shape.ShapeKind,
            PrimitiveParameters = shape.PrimitiveParameters,
            Text = shape.Text,
            TextFontFamily = shape.TextFontFamily
        });
        // Setting FeatureText raises its own hook, which writes the text into the operation again
        // when it differs from the old field value.
        FeatureText = shape.Text ?? "";
    }

    partial void OnFeatureTextChanged(string value)
    {
        ChangeFeatureOperation(operation => operation with { Text = value });
    }

    [ObservableProperty]
    private CadBooleanOperationOption? featureBooleanOperation;

    partial void OnFeatureBooleanOperationChanged(CadBooleanOperationOption? value)
    {
        // Clearing the boolean choice leaves the operation's boolean setting as it was.
        if (value is not null)
        {
            ChangeFeatureOperation(operation => operation with { BooleanOperation = value.Operation });
        }
    }

    [ObservableProperty]
    private CadFeatureTargetOption? featureTargetA;

    partial void OnFeatureTargetAChanged(CadFeatureTargetOption? value)
    {
        // Refreshing the fields sets this choice in code, so the guard keeps that refresh from
        // rewriting the targets.
        if (value is null || _refreshingFeatureFields) return;
        ChangeFeatureOperation(operation =>
        {
            var refs = operation.TargetRefs.ToArray();
            // The chosen reference moves to slot 0 and the previous first target takes its old
            // slot. For example, [a,b,c] choosing c gives [c,b,a]. Choosing a, which is already
            // first, leaves [a,b,c], and a reference not in the list replaces a.
            var replaced = Array.IndexOf(refs, value.Reference);
            if (replaced > 0) refs[replaced] = refs[0];
            refs[0] = value.Reference;
            return operation with { TargetRefs = refs };
        });
        // The fields are rebuilt from the updated operation, so the other target choices show the
        // swapped order.
        RefreshFeatureOperationFields();
    }
}
