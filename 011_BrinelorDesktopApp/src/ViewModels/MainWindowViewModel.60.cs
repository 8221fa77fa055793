using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.SceneNodes;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content.Catalog;
using Brinelor.Desktop.Content.Project;
using Brinelor.Desktop.Content.Sessions;
using Brinelor.Desktop.Content.Slicing;
using Brinelor.Desktop.Content.Storage;
using Brinelor.Desktop.Content.Workspace;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Jobs.Integration;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Workspace.Viewer;
using TorviNia.Core.Models;
using TorviNia.Core.Models.Materials;
using TorviNia.Core.Models.SharingModel;
using TorviNia.Core.Operations;
using TorviNia.Core.Sessions;
using TorviNia.Geometry;
using TorviNia.Importing;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// These cut connector settings raise change notifications only; no partial handler here
    /// refreshes a panel when they change.
    /// </summary>
    [ObservableProperty]
    private double _cutConnectorSizeTolerance = 1.35;

    [ObservableProperty]
    private double _cutConnectorDepthTolerance = 0.35;

    [ObservableProperty]
    private double _cutConnectorRotation;

    [ObservableProperty]
    private double _cutConnectorSnapSpaceProportion = 0.2;

    [ObservableProperty]
    private double _cutConnectorSnapBulgeProportion = 0.2;

    [ObservableProperty]
    private int _cutConnectorAutoCount;

    [ObservableProperty]
    private double _cutConnectorAutoEdgeMargin = 10;

    [ObservableProperty]
    private bool _isWorkspaceArrayEditorOpen;

    /// <summary>
    /// Opening the array editor forces the Transform editor mode and reloads the draft from the
    /// current selection before anything is published, so the array and object panels see the new
    /// draft. Closing skips the resync but still republishes both states.
    /// </summary>
    partial void OnIsWorkspaceArrayEditorOpenChanged(bool value)
    {
        if (value)
        {
            SelectedObjectEditorMode = ObjectEditorMode.Transform;
            SyncWorkspaceArrayDraftFromSelection();
        }

        PublishWorkspaceArrayState();
        PublishWorkspaceObjectState();
    }

    [ObservableProperty]
    private WorkspaceArrayChoice<WorkspaceArrayKind> _selectedWorkspaceArrayKindChoice;

    [ObservableProperty]
    private WorkspaceArrayChoice<TransformAxis> _selectedWorkspaceArrayAxisChoice;

    [ObservableProperty]
    private int _workspaceArrayCount = 2;

    /// <summary>
    /// Only the count properties of the array draft republish the array state; spacing, angle and
    /// center changes raise property notifications but do not call PublishWorkspaceArrayState here.
    /// </summary>
    partial void OnWorkspaceArrayCountChanged(int value) => PublishWorkspaceArrayState();

    [ObservableProperty]
    private double _workspaceArraySpacing = 20;

    [ObservableProperty]
    private double _workspaceArrayAngle;

    [ObservableProperty]
    private double _workspaceArrayCenterX;

    [ObservableProperty]
    private double _workspaceArrayCenterY;

    /// <summary>
    /// The default array center sits 10 units up on Z, while X and Y start at zero.
    /// </summary>
    [ObservableProperty]
    private double _workspaceArrayCenterZ = 10;

    [ObservableProperty]
    private int _workspaceArrayCountX = 3;

    partial void OnWorkspaceArrayCountXChanged(int value) => PublishWorkspaceArrayState();

    [ObservableProperty]
    private int _workspaceArrayCountY = 2;

    partial void OnWorkspaceArrayCountYChanged(int value) => PublishWorkspaceArrayState();

    [ObservableProperty]
    private double _workspaceArraySpacingX = 20;

    [ObservableProperty]
    private double _workspaceArraySpacingY = 20;

    [ObservableProperty]
    private double _surfaceBrushRadius = 12;

    partial void OnSurfaceBrushRadiusChanged(double value) => PublishMaterialPaintPanelState();

    [ObservableProperty]
    private double _surfaceHeightRange = 15;

    partial void OnSurfaceHeightRangeChanged(double value) => PublishMaterialPaintPanelState();

    [ObservableProperty]
    private WorkspaceFaceSelectionMode _faceSelectionMode = WorkspaceFaceSelectionMode.VisibleFaces;

    partial void OnFaceSelectionModeChanged(WorkspaceFaceSelectionMode value) => PublishMaterialPaintPanelState();

    [ObservableProperty]
    private double _faceFillAngleDegrees = 30;

    /// <summary>
    /// The fill angle publishes the angle fill state rather than the whole material paint panel
    /// state.
    /// </summary>
    partial void OnFaceFillAngleDegreesChanged(double value) => PublishAngleFillAngleState();

    /// <summary>
    /// Vertical faces only starts enabled and horizontal faces only starts disabled; nothing here
    /// prevents both flags from being set together.
    /// </summary>
    [ObservableProperty]
    private bool _materialPaintVerticalFacesOnly = true;

    partial void OnMaterialPaintVerticalFacesOnlyChanged(bool value) => PublishMaterialPaintPanelState();

    [ObservableProperty]
    private bool _materialPaintHorizontalFacesOnly;

    partial void OnMaterialPaintHorizontalFacesOnlyChanged(bool value) => PublishMaterialPaintPanelState();

    /// <summary>
    /// The section view starts at 100 percent.
    /// </summary>
    [ObservableProperty]
    private double _materialPaintSectionViewPercent = 100d;

    partial void OnMaterialPaintSectionViewPercentChanged(double value) => PublishMaterialPaintPanelState();

    // --- Repair Mesh panel ---
    [ObservableProperty]
    private bool _repairFillPlanarHoles = true;

    /// <summary>
    /// Each repair option change goes through the hole fill choice toggle, which keeps the panel
    /// consistent with all three repair settings.
    /// </summary>
    partial void OnRepairFillPlanarHolesChanged(bool value) => ToggleMeshHoleFillChoiceState();

    [ObservableProperty]
    private double _repairMaximumHoleDiameter = 30d;

    partial void OnRepairMaximumHoleDiameterChanged(double value) => ToggleMeshHoleFillChoiceState();

    [ObservableProperty]
    private bool _repairOrientClosedComponents = true;

    partial void OnRepairOrientClosedComponentsChanged(bool value) => ToggleMeshHoleFillChoiceState();

    [ObservableProperty]
    private string _meshRepairAnalysisText = string.Empty;

    /// <summary>
    /// The brief is derived from the analysis text before the panel is published, so the hole
    /// repair panel never shows a brief from older analysis text.
    /// </summary>
    partial void OnMeshRepairAnalysisTextChanged(string value)
    {
        MeshRepairAnalysisBrief = MeshRepairPanelState.ResolveBrief(value);
        PublishMeshHoleRepairPanelState();
    }

    [ObservableProperty]
    private double _seamAnchorX;

    [ObservableProperty]
    private double _seamAnchorY;
}
