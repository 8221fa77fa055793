/*
 * Part of the main window view model that moves values between the cut-connector and groove editor
 * fields and workspace cut records, and works out the usable cut-plane offset range from a mesh.
 * It also rebuilds the bound workspace collections and many derived properties whenever a
 * workspace snapshot is applied, and keeps the position, scale and size editors consistent with
 * one another. Several guard flags (_updatingCutConnectorEditor, _updatingCutPlaneEditor,
 * _refreshingWorkspaceSelection, _synchronizingModelScale, _synchronizingModelSize) are raised
 * while these methods write editor properties and are lowered afterwards. RefreshWorkspaceSnapshot
 * first stores the snapshot, then rebuilds the collections, then raises notifications, and only
 * then closes or updates the cut editor.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Input;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using Avalonia.Threading;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.Importing;
using PriraFen.Core;
using PriraFen.Modeling;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Localization;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Brinelor.Desktop.Workspace;
using Encoding = System.Text.Encoding;
using Rectangle = Avalonia.Controls.Shapes.Rectangle;
using SKColor = SkiaSharp.SKColor;
using SolidColorBrush = Avalonia.Media.SolidColorBrush;
using Color = Avalonia.Media.Color;
using Brush = Avalonia.Media.Brush;
using CheckBox = Avalonia.Controls.CheckBox;
using Control = Avalonia.Controls.Control;
using Path = System.IO.Path;
using Panel = Avalonia.Controls.Panel;
using Brinelor.Desktop.Update.Core;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Builds a connector from the editor's current values. The style choice is kept only for Dowel
    /// connectors; every other type is forced to Prism. Dovetail mode forces Triangle whatever
    /// shape is selected. For example, a non-dowel type with any style selected yields Prism.
    /// </summary>
    private WorkspaceCutConnector CreateCutConnectorFromEditor()
    {
        var type = SelectedCutConnectorTypeChoice.Value;
        var style = type != WorkspaceCutConnectorType.Dowel
            ? WorkspaceCutConnectorStyle.Prism
            : SelectedCutConnectorStyleChoice.Value;
        var shape = IsDovetailCutMode
            ? WorkspaceCutConnectorShape.Triangle
            : SelectedCutConnectorShapeChoice.Value;
        return new WorkspaceCutConnector(
            CutConnectorPlaneU,
            CutConnectorPlaneV,
            type,
            style,
            shape,
            CutConnectorSize,
            CutConnectorDepth,
            CutConnectorSizeTolerance,
            CutConnectorDepthTolerance,
            CutConnectorRotation,
            CutConnectorSnapSpaceProportion,
            CutConnectorSnapBulgeProportion);
    }

    /// <summary>
    /// The arguments follow the groove constructor's positional order, so reordering them would
    /// silently swap values such as width and depth.
    /// </summary>
    private WorkspaceCutGroove CreateCutGrooveFromEditor()
        => new(
            CutGrooveWidth,
            CutGrooveDepth,
            CutGrooveFlapAngle,
            CutGrooveRotation,
            CutGrooveWidthTolerance,
            CutGrooveDepthTolerance,
            CutGrooveCount,
            CutGrooveGap);

    /// <summary>
    /// Copies an existing connector into the editor fields with _updatingCutConnectorEditor raised
    /// for the whole load. The finally block clears the flag even if a lookup throws. Each First
    /// call throws when no choice matches the connector's type, style or shape.
    /// </summary>
    private void LoadCutConnectorEditor(WorkspaceCutConnector connector)
    {
        _updatingCutConnectorEditor = true;
        try
        {
            SelectedCutConnectorTypeChoice = CutConnectorTypeChoices.First(choice => choice.Value == connector.Type);
            SelectedCutConnectorStyleChoice = CutConnectorStyleChoices.First(choice => choice.Value == connector.Style);
            SelectedCutConnectorShapeChoice = CutConnectorShapeChoices.First(choice => choice.Value == connector.Shape);
            CutConnectorPlaneU = connector.PlaneU;
            CutConnectorPlaneV = connector.PlaneV;
            CutConnectorSize = connector.Size;
            CutConnectorDepth = connector.Depth;
            CutConnectorSizeTolerance = connector.SizeTolerance;
            CutConnectorDepthTolerance = connector.DepthTolerance;
            CutConnectorRotation = connector.RotationDegrees;
            CutConnectorSnapSpaceProportion = connector.SnapSpaceProportion;
            CutConnectorSnapBulgeProportion = connector.SnapBulgeProportion;
        }
        finally
        {
            _updatingCutConnectorEditor = false;
        }
    }

    /// <summary>
    /// Restores fixed defaults under the same guard flag. Type and style take the first choice in
    /// their lists, while shape takes the last one.
    /// </summary>
    private void ResetCutConnectorEditor()
    {
        _updatingCutConnectorEditor = true;
        try
        {
            SelectedCutConnectorTypeChoice = CutConnectorTypeChoices[0];
            SelectedCutConnectorStyleChoice = CutConnectorStyleChoices[0];
            SelectedCutConnectorShapeChoice = CutConnectorShapeChoices[^1];
            CutConnectorPlaneU = 0;
            CutConnectorPlaneV = 0;
            CutConnectorSize = 2.5;
            CutConnectorDepth = 3;
            CutConnectorSizeTolerance = 0;
            CutConnectorDepthTolerance = 0.1;
            CutConnectorRotation = 0;
            CutConnectorSnapSpaceProportion = 0.3;
            CutConnectorSnapBulgeProportion = 0.15;
        }
        finally
        {
            _updatingCutConnectorEditor = false;
        }
    }

    /// <summary>
    /// Forces both kept sides on while _updatingCutPlaneEditor is raised. The flag is cleared in
    /// finally.
    /// </summary>
    private void EnsureCutConnectorKeepsBothSides()
    {
        _updatingCutPlaneEditor = true;
        try
        {
            CutPlaneKeepNegativeSide = true;
            CutPlaneKeepPositiveSide = true;
        }
        finally
        {
            _updatingCutPlaneEditor = false;
        }
    }

    private DesktopDisplayMessage BuildCutPlaneStatusMessage(WorkspaceCutPlane plane)
    {
        // If both sides are kept, the message is Both. If only the negative side is kept, it is
        // Negative. Every other case reads Positive, including a plane that keeps neither side.
        var sideScope = plane.KeepNegativeSide && plane.KeepPositiveSide
            ? DesktopDisplayMessage.Resource("Cut.Side.Both")
            : plane.KeepNegativeSide
                ? DesktopDisplayMessage.Resource("Cut.Side.Negative")
                : DesktopDisplayMessage.Resource("Cut.Side.Positive");
        // The normal comes from the plane argument, but the offset is read from the editor's
        // CutPlaneOffset, and the count is the number of connectors currently listed.
        return DesktopDisplayMessage.Resource(
            "Cut.Status.Summary",
            plane.LocalNormal.X,
            plane.LocalNormal.Y,
            plane.LocalNormal.Z,
            CutPlaneOffset,
            sideScope,
            DesktopDisplayMessage.Resource("Slice.Connector.Count", WorkspaceCutConnectors.Count));
    }

    private void NotifyCutConnectorState()
    {
        OnPropertyChanged(nameof(CanChangeCutPlaneKeptSides));
        OnPropertyChanged(nameof(CanAddCutConnector));
        OnPropertyChanged(nameof(CanAutoPlaceCutConnectors));
        OnPropertyChanged(nameof(CanUpdateCutConnector));
        OnPropertyChanged(nameof(CanDeleteCutConnector));
        OnPropertyChanged(nameof(CutConnectorCountText));
        OnPropertyChanged(nameof(IsPlanarCutMode));
        OnPropertyChanged(nameof(IsDovetailCutMode));
    }

    private void NotifyWorkspaceArrayState()
    {
        OnPropertyChanged(nameof(CanOpenWorkspaceArray));
        OnPropertyChanged(nameof(CanApplyWorkspaceArray));
        OnPropertyChanged(nameof(IsLinearWorkspaceArray));
        OnPropertyChanged(nameof(IsCircularWorkspaceArray));
        OnPropertyChanged(nameof(IsGridWorkspaceArray));
        OnPropertyChanged(nameof(WorkspaceArrayProjectedCountText));
    }

    /// <summary>
    /// Each vertex's offset is its dot product with the normal after subtracting the centre, so the
    /// offsets are measured in multiples of the normal's length. The vertex extremes are then
    /// intersected with the span where the line centre + t·normal stays inside the source bounds
    /// box. For example, with the centre at the origin, a normal of (0,0,1), and vertex z and
    /// bounds z both running from -5 to 10, the range is -5..10.
    /// </summary>
    private void RecalculateCutPlaneOffsetLimits(
        WorkspaceRenderMesh renderMesh,
        Vector3 center,
        Vector3 normal)
    {
        var minimumOffset = double.PositiveInfinity;
        var maximumOffset = double.NegativeInfinity;
        foreach (var vertex in renderMesh.Mesh.Vertices)
        {
            var offset = (vertex.Position.X - center.X) * normal.X
                + (vertex.Position.Y - center.Y) * normal.Y
                + (vertex.Position.Z - center.Z) * normal.Z;
            minimumOffset = Math.Min(minimumOffset, offset);
            maximumOffset = Math.Max(maximumOffset, offset);
        }

        // The range starts unbounded so that axes skipped by UpdateCutPlaneRayRange leave it
        // unconstrained.
        var intersectedMinimumOffset = double.NegativeInfinity;
        var intersectedMaximumOffset = double.PositiveInfinity;
        UpdateCutPlaneRayRange(
            ref intersectedMinimumOffset,
            ref intersectedMaximumOffset,
            renderMesh.SourceBounds.MinX,
            renderMesh.SourceBounds.MaxX,
            center.X,
            normal.X);
        UpdateCutPlaneRayRange(
            ref intersectedMinimumOffset,
            ref intersectedMaximumOffset,
            renderMesh.SourceBounds.MinY,
            renderMesh.SourceBounds.MaxY,
            center.Y,
            normal.Y);
        UpdateCutPlaneRayRange(
            ref intersectedMinimumOffset,
            ref intersectedMaximumOffset,
            renderMesh.SourceBounds.MinZ,
            renderMesh.SourceBounds.MaxZ,
            center.Z,
            normal.Z);

        // Keeps only the overlap of the vertex extent and the box span.
        minimumOffset = Math.Max(minimumOffset, intersectedMinimumOffset);
        maximumOffset = Math.Min(maximumOffset, intersectedMaximumOffset);
        var offsetRange = maximumOffset - minimumOffset;
        // With no vertices, the minimum stays +∞ and the maximum stays −∞, so the range is not
        // finite and this throws. A degenerate or empty overlap also throws.
        if (!double.IsFinite(offsetRange) || offsetRange <= 0.000002)
        {
            throw new InvalidOperationException("当前方向没有可用的实体切割范围。");
        }

        // Pulls both ends inward so that the plane never sits exactly on an extreme vertex. In the
        // -5..10 example, the margin is max(1e-6, 15×0.001) = 0.015, which gives -4.985..9.985.
        var interiorMargin = Math.Max(0.000001, offsetRange * 0.001);
        minimumOffset += interiorMargin;
        maximumOffset -= interiorMargin;
        // The limits and the clamped offset are written under _updatingCutPlaneEditor. If the
        // current offset lies outside the new limits, it is moved to the nearer limit.
        _updatingCutPlaneEditor = true;
        try
        {
            CutPlaneMinimumOffset = minimumOffset;
            CutPlaneMaximumOffset = maximumOffset;
            CutPlaneOffset = Math.Clamp(CutPlaneOffset, minimumOffset, maximumOffset);
        }
        finally
        {
            _updatingCutPlaneEditor = false;
        }
    }

    /// <summary>
    /// Handles one axis of the box: it solves for the t values where centre + t·direction reaches
    /// the axis's min and max planes, then narrows the shared range to that interval. For example,
    /// min 0, max 10, centre 4 and direction -0.5 give t = 8 and t = -12, so the interval is [-12,
    /// 8].
    /// </summary>
    private static void UpdateCutPlaneRayRange(
        ref double minimumOffset,
        ref double maximumOffset,
        double minimumCoordinate,
        double maximumCoordinate,
        double centerCoordinate,
        double direction)
    {
        // A near-zero direction component never leaves the axis's slab, so that axis adds no limit
        // and the division is avoided.
        if (Math.Abs(direction) <= 0.0000001)
        {
            return;
        }

        var first = (minimumCoordinate - centerCoordinate) / direction;
        var second = (maximumCoordinate - centerCoordinate) / direction;
        minimumOffset = Math.Max(minimumOffset, Math.Min(first, second));
        maximumOffset = Math.Min(maximumOffset, Math.Max(first, second));
    }

    /// <summary>
    /// Rotates +Z by rotationX degrees about X, then by rotationY degrees about Y, since
    /// System.Numerics composes row-vector matrices left to right. For example, (0, 90) yields
    /// about (1,0,0), and (90, 0) yields about (0,-1,0). The final normalization removes float
    /// drift.
    /// </summary>
    private static Vector3 CreateCutPlaneNormal(double rotationX, double rotationY)
    {
        var rotation = Matrix4x4.CreateRotationX(
                (float)(rotationX * Math.PI / 180.0))
            * Matrix4x4.CreateRotationY(
                (float)(rotationY * Math.PI / 180.0));
        var rotatedNormal = Vector3.TransformNormal(Vector3.UnitZ, rotation);
        return Vector3.Normalize(rotatedNormal);
    }

    /// <summary>
    /// Clears the cut target, preview, connector list and connector selection, and resets the
    /// connector editor. It raises notifications before setting the hint, so bound Can* properties
    /// see the closed state.
    /// </summary>
    private void CloseCutPlaneEditor()
    {
        _cutPlaneObjectId = null;
        IsCutPlaneEditorOpen = false;
        WorkspaceCutPlanePreview = null;
        WorkspaceCutConnectors.Clear();
        SelectedWorkspaceCutConnector = null;
        ResetCutConnectorEditor();
        NotifyCutConnectorState();
        SetCutPlaneStatus("Cut.Status.Hint");
    }

    /// <summary>
    /// Records both the selected object id and the reference of its mesh.
    /// SynchronizeMeshRepairAnalysisContext compares against both values later.
    /// </summary>
    private void RememberMeshRepairAnalysisTarget()
    {
        _meshRepairAnalysisObjectId = WorkspaceSnapshot?.SelectedObjectId;
        _meshRepairAnalyzedMesh = WorkspaceSnapshot?.RenderMeshes.FirstOrDefault(
            item => item.ObjectId == _meshRepairAnalysisObjectId)?.Mesh;
    }

    /// <summary>
    /// Keeps the analysis only while the same object is selected and its mesh is the very same
    /// instance. A new mesh object counts as changed even if its content is equal, and so does a
    /// missing selection. In either case, the analysis state and the diagnosis result are
    /// discarded.
    /// </summary>
    private void SynchronizeMeshRepairAnalysisContext()
    {
        if (_meshRepairAnalysisObjectId is not { } objectId)
        {
            return;
        }

        var selectedMesh = WorkspaceSnapshot?.RenderMeshes.FirstOrDefault(
            item => item.ObjectId == WorkspaceSnapshot.SelectedObjectId);
        if (selectedMesh is not null
            && selectedMesh.ObjectId == objectId
            && ReferenceEquals(selectedMesh.Mesh, _meshRepairAnalyzedMesh))
        {
            return;
        }

        _meshRepairAnalysisObjectId = null;
        _meshRepairAnalyzedMesh = null;
        _meshRepairAnalysisTopology = null;
        SetMeshRepairAnalysis("Mesh.Repair.Analysis.Changed");
        InvalidateMeshDiagnosisResult();
    }

    private string FormatMeshTopology(WorkspaceMeshTopology topology)
        => Texts.Format(
            "Mesh.Topology.Summary",
            Texts[topology.IsWatertight
                ? "Mesh.Topology.Watertight"
                : "Mesh.Topology.NotWatertight"],
            topology.BoundaryEdgeCount,
            topology.NonManifoldEdgeCount,
            topology.InconsistentWindingEdgeCount,
            topology.ConnectedComponentCount,
            topology.TriangleCount,
            topology.SignedVolume);

    
    /// <summary>
    /// Stores the name for RefreshWorkspaceIdentity, which prefers it over every other source.
    /// </summary>
    private void RememberCadWorkspaceTaskName(string name)
    {
        _cadWorkspaceTaskName = name;
        ModelName = name;
    }

    /// <summary>
    /// Chooses the displayed model name. For an empty workspace, it uses the task name, then the
    /// name derived from the project path, then an empty string, and it clears the demo flag.
    /// Otherwise it uses the task name, then the project file name with its extension (also setting
    /// ModelPath), then the single object's name. With no other source, three objects produce
    /// "3-objects".
    /// </summary>
    private void RefreshWorkspaceIdentity()
    {
        if (WorkspaceSnapshot is not { Objects.Count: > 0 } snapshot)
        {
            ModelName = _cadWorkspaceTaskName
                ?? (WorkspaceProjectPath is null
                    ? string.Empty
                    : SliceOutputPathFactory.GetModelName(WorkspaceProjectPath));
            _isBundledDemoWorkspace = false;
            return;
        }

        if (_cadWorkspaceTaskName is { } taskName)
        {
            ModelName = taskName;
        }
        else if (!string.IsNullOrWhiteSpace(WorkspaceProjectPath))
        {
            ModelPath = WorkspaceProjectPath;
            ModelName = Path.GetFileName(WorkspaceProjectPath);
        }
        else
        {
            ModelName = snapshot.Objects.Count == 1
                ? snapshot.Objects[0].Name
                : $"{snapshot.Objects.Count}-objects";
        }
    }

    private void RefreshWorkspaceSnapshot()
    {
        // Applies whatever GetCurrentDisplaySnapshot returns, running the full refresh.
        RefreshWorkspaceSnapshot(GetCurrentDisplaySnapshot());
    }

    private void RefreshWorkspaceSnapshot(ModelWorkspaceSnapshot snapshot)
    {
        WorkspaceSnapshot = snapshot;
        NotifyHomeSlicingProjectPresentation();
        OnPropertyChanged(nameof(HasCadSliceSource));
        OnPropertyChanged(nameof(CadSliceSourceStatusText));
        // This flag and _refreshingWorkspacePlateSelection stay raised while the collections are
        // rebuilt and selections reassigned, and both are cleared together in finally.
        _refreshingWorkspaceSelection = true;
        try
        {
            // The id is captured before the modifier list is cleared, so the same modifier can be
            // reselected by id afterwards.
            var selectedModifierId = SelectedWorkspaceModifier?.Id;
            WorkspaceObjects.Clear();
            foreach (var item in WorkspaceSnapshot.Objects)
            {
                WorkspaceObjects.Add(item);
            }

            // Becomes null when the snapshot's selected id matches no object, which leads into the
            // scope fallbacks below.
            SelectedWorkspaceObject = WorkspaceObjects.FirstOrDefault(
                item => item.Id == WorkspaceSnapshot.SelectedObjectId);
            RefreshWorkspaceIdentity();
            if (SelectedWorkspaceObject is not null)
            {
                SyncTransformEditor(SelectedWorkspaceObject.Transform);
                SyncSeamAnchorEditor(SelectedWorkspaceObject);
            }
            else if (IsModifierSettingsScope)
            {
                IsObjectSettingsScope = false;
                IsModifierSettingsScope = false;
                IsGlobalSettingsScope = true;
                _invalidObjectSettingKeys.Clear();
                _invalidObjectSettingDrafts.Clear();
                _invalidModifierSettingKeys.Clear();
                _invalidModifierSettingDrafts.Clear();
                ApplySettingFilter();
                UpdateOverrideSummary();
            }
            else if (IsObjectSettingsScope)
            {
                _invalidObjectSettingKeys.Clear();
                _invalidObjectSettingDrafts.Clear();
                ApplySettingFilter();
                UpdateOverrideSummary();
            }

            _refreshingWorkspacePlateSelection = true;
            WorkspacePlates.Clear();
            foreach (var plate in WorkspaceSnapshot.Plates)
            {
                WorkspacePlates.Add(plate);
            }

            // First requires ActivePlateId to match one of the snapshot's plates; otherwise it
            // throws.
            SelectedWorkspacePlate = WorkspacePlates.First(item => item.Id == WorkspaceSnapshot.ActivePlateId);
            ActivePlateName = SelectedWorkspacePlate.Name;
            WorkspaceModifiers.Clear();
            foreach (var modifier in WorkspaceSnapshot.Modifiers)
            {
                WorkspaceModifiers.Add(modifier);
            }
            // Restores the previously selected modifier if it still exists, otherwise the first
            // modifier, and null if there are none.
            SelectedWorkspaceModifier = WorkspaceModifiers.FirstOrDefault(
                    item => item.Id == selectedModifierId)
                ?? WorkspaceModifiers.FirstOrDefault();
            SyncHeightRangeEditor(SelectedWorkspaceModifier);
            // Leaves modifier scope when the new snapshot no longer permits modifier settings,
            // discarding the modifier drafts.
            if (IsModifierSettingsScope && !CanUseModifierSettings)
            {
                IsModifierSettingsScope = false;
                IsGlobalSettingsScope = true;
                _invalidModifierSettingKeys.Clear();
                _invalidModifierSettingDrafts.Clear();
                ApplySettingFilter();
                UpdateOverrideSummary();
            }
            SynchronizeMeshRepairAnalysisContext();
        }
        finally
        {
            _refreshingWorkspacePlateSelection = false;
            _refreshingWorkspaceSelection = false;
        }

        // The notifications run after the guard flags are lowered, so they reflect the fully
        // rebuilt state.
        OnPropertyChanged(nameof(CanPrepareModel));
        OnPropertyChanged(nameof(CanDiagnoseOrRepairMesh));
        NotifyMeshGuidanceStateChanged();
        OnPropertyChanged(nameof(CanEditCutPlane));
        OnPropertyChanged(nameof(CanApplyCutPlane));
        NotifyCutConnectorState();
        OnPropertyChanged(nameof(CanOpenObjectPanel));
        OnPropertyChanged(nameof(CanUseObjectSettings));
        OnPropertyChanged(nameof(CanEditCurrentSettingsScope));
        OnPropertyChanged(nameof(CanUseModifierSettings));
        OnPropertyChanged(nameof(ObjectSettingsScopeHint));
        OnPropertyChanged(nameof(ModifierSettingsScopeHint));
        OnPropertyChanged(nameof(SettingsScopeHint));
        OnPropertyChanged(nameof(CanUseCuraPreparationTools));
        OnPropertyChanged(nameof(CanUseSupportPainting));
        OnPropertyChanged(nameof(CanUseMaterialPaint));
        OnPropertyChanged(nameof(PreparationCapabilityText));
        OnPropertyChanged(nameof(MaterialPaintMarkCount));
        RefreshColorParts();
        OnPropertyChanged(nameof(HasMultipleWorkspaceSelection));
        OnPropertyChanged(nameof(CanDeleteWorkspaceObjects));
        NotifyWorkspaceClipboardState();
        OnPropertyChanged(nameof(CanDuplicateWorkspaceObject));
        OnPropertyChanged(nameof(CanAutoArrangeWorkspace));
        OnPropertyChanged(nameof(IsWorkspaceInspectorVisible));
        OnPropertyChanged(nameof(SelectedWorkspaceInstanceCount));
        OnPropertyChanged(nameof(CanDecreaseWorkspaceInstance));
        OnPropertyChanged(nameof(WorkspaceSelectedObjectInfoText));
        OnPropertyChanged(nameof(CanGroupWorkspaceObjects));
        OnPropertyChanged(nameof(CanUngroupWorkspaceObjects));
        OnPropertyChanged(nameof(CanApplyWorkspaceBoolean));
        OnPropertyChanged(nameof(WorkspaceBooleanPrimaryText));
        NotifyWorkspaceArrayState();
        OnPropertyChanged(nameof(CanDeletePlate));
        OnPropertyChanged(nameof(CanAddPlate));
        OnPropertyChanged(nameof(CanSliceAllPlates));
        OnPropertyChanged(nameof(CanUndoWorkspace));
        OnPropertyChanged(nameof(CanRedoWorkspace));
        NotifyMeshOptimizationStateChanged();
        // An open cut editor stays open only while exactly one object, the one being cut, is
        // selected. Otherwise it closes; if that object is still selected, its preview is
        // recomputed against the new snapshot.
        if (IsCutPlaneEditorOpen)
        {
            if (WorkspaceSnapshot.SelectedObjectIds.Count != 1
                || WorkspaceSnapshot.SelectedObjectId != _cutPlaneObjectId)
            {
                CloseCutPlaneEditor();
            }
            else
            {
                UpdateCutPlanePreviewFromEditor(true);
            }
        }
        SchedulePrintPreparationCheck();
    }

    /// <summary>
    /// During gizmo dragging, the snapshot is derived from the drag's starting snapshot when one is
    /// stored, otherwise from the current one. Only the selection and transform editor are updated,
    /// not the full refresh. If there is no snapshot yet, it falls back to the full refresh.
    /// </summary>
    private void RefreshInteractiveWorkspaceSnapshot()
    {
        if (WorkspaceSnapshot is not { } currentSnapshot)
        {
            RefreshWorkspaceSnapshot();
            return;
        }

        WorkspaceSnapshot = _workspaceService.CreateInteractiveSnapshot(_gizmoStartSnapshot ?? currentSnapshot);
        var workspaceObject = WorkspaceSnapshot.SelectedObject;
        _refreshingWorkspaceSelection = true;
        try
        {
            SelectedWorkspaceObject = workspaceObject;
            if (workspaceObject is not null)
            {
                SyncTransformEditor(workspaceObject.Transform);
            }
        }
        finally
        {
            _refreshingWorkspaceSelection = false;
        }
    }

    /// <summary>
    /// With more than one object selected and selection bounds available, position shows the centre
    /// of those bounds. For example, X bounds of 10..30 show 20. Rotation and scale always come
    /// from the given transform.
    /// </summary>
    private void SyncTransformEditor(ModelTransformState transform)
    {
        if (WorkspaceSnapshot?.SelectedObjectIds.Count > 1
            && TryGetSelectedWorkspaceBounds(out var selectionBounds))
        {
            ModelPositionX = (selectionBounds.MinX + selectionBounds.MaxX) / 2.0;
            ModelPositionY = (selectionBounds.MinY + selectionBounds.MaxY) / 2.0;
            ModelPositionZ = (selectionBounds.MinZ + selectionBounds.MaxZ) / 2.0;
        }
        else
        {
            ModelPositionX = transform.PositionX;
            ModelPositionY = transform.PositionY;
            ModelPositionZ = transform.PositionZ;
        }
        ModelRotationX = transform.RotationX;
        ModelRotationY = transform.RotationY;
        ModelRotationZ = transform.RotationZ;
        // Writing the scales with this flag raised makes SynchronizeLockedModelScale return early,
        // so the three axes are not rescaled against one another. The sizes are then recomputed
        // once.
        _synchronizingModelScale = true;
        ModelScaleXPercent = transform.EffectiveScaleX * 100.0;
        ModelScaleYPercent = transform.EffectiveScaleY * 100.0;
        ModelScaleZPercent = transform.EffectiveScaleZ * 100.0;
        _synchronizingModelScale = false;
        SynchronizeModelSizeFromScale();
    }

    /// <summary>
    /// When the ratio is locked, the edited axis's percent is divided by that axis's applied
    /// percent, and the other axes receive their applied scale multiplied by that ratio. For
    /// example, with applied X = 1.0 and Y = 2.0, setting X to 150 gives a ratio of 1.5 and Y
    /// becomes 300. An unrecognized property name is treated as Z.
    /// </summary>
    private void SynchronizeLockedModelScale(double value, string sourceProperty)
    {
        if (_synchronizingModelScale
            || !IsModelScaleRatioLocked
            || !double.IsFinite(value)
            || WorkspaceSnapshot?.SelectedObject?.Transform is not { } transform)
        {
            return;
        }

        var sourceScale = sourceProperty switch
        {
            nameof(ModelScaleXPercent) => transform.EffectiveScaleX,
            nameof(ModelScaleYPercent) => transform.EffectiveScaleY,
            _ => transform.EffectiveScaleZ
        };
        // A non-positive applied scale would divide by zero or flip signs, so the change is
        // ignored.
        if (sourceScale <= 0)
        {
            return;
        }

        var ratio = value / (sourceScale * 100.0);
        // Raised so that the writes below do not re-enter this method for the other axes.
        _synchronizingModelScale = true;
        if (!string.Equals(
            sourceProperty,
            nameof(ModelScaleXPercent),
            StringComparison.Ordinal))
        {
            ModelScaleXPercent = transform.EffectiveScaleX * ratio * 100.0;
        }
        if (!string.Equals(
            sourceProperty,
            nameof(ModelScaleYPercent),
            StringComparison.Ordinal))
        {
            ModelScaleYPercent = transform.EffectiveScaleY * ratio * 100.0;
        }
        if (!string.Equals(
            sourceProperty,
            nameof(ModelScaleZPercent),
            StringComparison.Ordinal))
        {
            ModelScaleZPercent = transform.EffectiveScaleZ * ratio * 100.0;
        }
        _synchronizingModelScale = false;
        SynchronizeModelSizeFromScale();
    }

    /// <summary>
    /// Each displayed size is the bounds dimension scaled by the editor percent relative to the
    /// applied percent. X uses Width, Y uses Depth and Z uses Height. For example, a width of 40 at
    /// an applied 100% with the editor at 150% shows 60.
    /// </summary>
    private void SynchronizeModelSizeFromScale()
    {
        if (_synchronizingModelSize
            || WorkspaceSnapshot?.SelectedObject is not { } workspaceObject
            || !TryGetSelectedWorkspaceBounds(out var bounds))
        {
            return;
        }

        var baseScaleX = workspaceObject.Transform.EffectiveScaleX * 100.0;
        var baseScaleY = workspaceObject.Transform.EffectiveScaleY * 100.0;
        var baseScaleZ = workspaceObject.Transform.EffectiveScaleZ * 100.0;
        if (baseScaleX <= 0 || baseScaleY <= 0 || baseScaleZ <= 0)
        {
            return;
        }

        // Raised so that ApplyModelSize ignores these programmatic size writes.
        _synchronizingModelSize = true;
        try
        {
            ModelSizeX = bounds.Width * ModelScaleXPercent / baseScaleX;
            ModelSizeY = bounds.Depth * ModelScaleYPercent / baseScaleY;
            ModelSizeZ = bounds.Height * ModelScaleZPercent / baseScaleZ;
        }
        finally
        {
            _synchronizingModelSize = false;
        }
    }

    /// <summary>
    /// Turns a typed size into scale percents, clamped to 1..10000. For example, a width of 40 at
    /// an applied 100% with the editor at 150% shows 60. Entering 90 gives a ratio of 90/40 ×
    /// 100/150 = 1.5, so the editor becomes 225%, and the recomputed size is 40 × 225 / 100 = 90.
    /// </summary>
    private void ApplyModelSize(double value, WorkspaceTransformAxis axis)
    {
        if (_synchronizingModelSize
            || !double.IsFinite(value)
            || value <= 0
            || !TryGetSelectedWorkspaceBounds(out var bounds))
        {
            return;
        }

        var currentSize = axis switch
        {
            WorkspaceTransformAxis.X => bounds.Width,
            WorkspaceTransformAxis.Y => bounds.Depth,
            _ => bounds.Height
        };
        // Zero-size or non-finite bounds cannot yield a ratio, so the input is ignored.
        if (!double.IsFinite(currentSize) || currentSize <= 0.000001)
        {
            return;
        }

        var ratio = value / currentSize;
        // The bounds reflect the applied scale, while the editor percent may differ from it, so the
        // ratio is taken against the size the editor currently shows.
        if (WorkspaceSnapshot?.SelectedObject?.Transform is { } transform)
        {
            var (appliedPercent, editorPercent) = axis switch
            {
                WorkspaceTransformAxis.X => (transform.EffectiveScaleX * 100.0, ModelScaleXPercent),
                WorkspaceTransformAxis.Y => (transform.EffectiveScaleY * 100.0, ModelScaleYPercent),
                _ => (transform.EffectiveScaleZ * 100.0, ModelScaleZPercent)
            };
            // The correction is skipped when either percent is non-positive, and the raw bounds
            // ratio is used instead.
            if (appliedPercent > 0 && editorPercent > 0)
            {
                ratio *= appliedPercent / editorPercent;
            }
        }
        // Raised so that the locked-ratio handler does not rescale the other axes again on top of
        // the ratio applied here.
        _synchronizingModelScale = true;
        try
        {
            // When locked, all three axes are multiplied by the same ratio to keep proportions;
            // otherwise only the edited axis changes.
            if (IsModelScaleRatioLocked)
            {
                ModelScaleXPercent = Math.Clamp(ModelScaleXPercent * ratio, 1, 10000);
                ModelScaleYPercent = Math.Clamp(ModelScaleYPercent * ratio, 1, 10000);
                ModelScaleZPercent = Math.Clamp(ModelScaleZPercent * ratio, 1, 10000);
            }
            else
            {
                switch (axis)
                {
                    case WorkspaceTransformAxis.X:
                        ModelScaleXPercent = Math.Clamp(ModelScaleXPercent * ratio, 1, 10000);
                        break;
                    case WorkspaceTransformAxis.Y:
                        ModelScaleYPercent = Math.Clamp(ModelScaleYPercent * ratio, 1, 10000);
                        break;
                    default:
                        ModelScaleZPercent = Math.Clamp(ModelScaleZPercent * ratio, 1, 10000);
                        break;
                }
            }
        }
        finally
        {
            _synchronizingModelScale = false;
        }
        SynchronizeModelSizeFromScale();
    }
}
