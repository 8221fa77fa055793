/*
 * Holds observable settings for cut connector tolerances, workspace array editing, face selection,
 * material painting and mesh repair, plus two change hooks. The CommunityToolkit generators turn
 * each annotated field into a notifying property and call the partial hooks when properties
 * declared elsewhere in the class change.
 */
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.SceneNodes;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Geometry;
using TorviNia.Importing;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    [ObservableProperty]
    private double _cutConnectorSizeTolerance = 1.35;

    [ObservableProperty]
    private double _cutConnectorDepthTolerance = 0.35;

    /// <summary>
    /// Opening the editor first copies the current selection into the array draft, so the state
    /// notifications that follow report synced values; closing skips the copy but still notifies,
    /// which keeps the overlay visibility in step.
    /// </summary>
    partial void OnIsWorkspaceArrayEditorOpenChanged(bool value)
    {
        if (value)
        {
            SyncWorkspaceArrayDraftFromSelection();
        }

        NotifyWorkspaceArrayState();
        OnPropertyChanged(nameof(IsWorkspaceSpecialEditorOverlayVisible));
    }

    [ObservableProperty]
    private double _workspaceArrayCenterZ = 10;

    [ObservableProperty]
    private WorkspaceFaceSelectionMode _faceSelectionMode = WorkspaceFaceSelectionMode.Brush;

    [ObservableProperty]
    private bool _materialPaintVerticalFacesOnly = true;

    [ObservableProperty]
    private double _materialPaintSectionViewPercent = 100d;

    // --- Repair Mesh panel ---
    [ObservableProperty]
    private bool _repairFillPlanarHoles = true;

    /// <summary>
    /// Raising the guidance text's change here makes bindings read it again each time the analysis
    /// text changes.
    /// </summary>
    partial void OnMeshRepairAnalysisTextChanged(string value)
    {
        OnPropertyChanged(nameof(MeshGuidanceAutomationText));
    }
}
