using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, System.IAsyncDisposable
{
/// <summary>
/// Generated properties raise change notifications so bound views update; firmware texts start as
/// "(unknown)" until a version is set.
/// </summary>
[ObservableProperty] private string _printerMotorFirmwareText = "(unknown)";
[ObservableProperty] private string _printerWifiFirmwareText = "(unknown)";

    [ObservableProperty] private bool _isGCodeEditorOpen;
    [ObservableProperty] private bool _isGCodeEditApplying;
    [ObservableProperty] private bool _isGCodeExporting;
    /// <summary>
    /// Export progress is a percentage, so views bind it as 0 to 100 rather than a fraction.
    /// </summary>
    [ObservableProperty] private double _gCodeExportProgressPercent;
    [ObservableProperty] private bool _isHeightColorChangeEnabled = true;
    [ObservableProperty] private bool _isNavigationCollapsed;
    [ObservableProperty] private double _slicingPreparePanelWidthDip;
    /// <summary>
    /// Latest still frame; null until a frame arrives, so bindings must tolerate no image.
    /// </summary>
    [ObservableProperty] private Bitmap? _deviceLiveCameraFrame;
    [ObservableProperty] private bool _isDeviceLiveCameraOpen;

    // When true, the Device Live Camera preview shows video; when false, the
    // still-frame image is shown.
        [ObservableProperty] private bool _isDeviceLiveCameraShowingVideo;

    // Status display for the Device Live Camera popup. Empty when there is
    // nothing worth surfacing.
    [ObservableProperty] private string _deviceLiveCameraStatusText = string.Empty;
    /// <summary>
    /// Paired with the status text; the kind stays Info by default even while the text is empty.
    /// </summary>
    [ObservableProperty] private PpNoticeKind _deviceLiveCameraStatusKind = PpNoticeKind.Info;
    [ObservableProperty] private bool _isMeshOptimizationOpen;
    [ObservableProperty] private bool _isMeshOptimizationRunning;
    /// <summary>
    /// Initial maximum error for mesh optimization is 1.0; the units are whatever the optimizer is
    /// given.
    /// </summary>
    [ObservableProperty] private double _meshOptimizationMaximumError = 1.0;
    /// <summary>
    /// Progress is held as a double; its scale is not fixed here.
    /// </summary>
    [ObservableProperty] private double _meshOptimizationProgress;
    [ObservableProperty] private string _meshOptimizationStage = string.Empty;
    [ObservableProperty] private string _meshOptimizationResultText = string.Empty;
    [ObservableProperty] private bool _hasMeshOptimizationError;
    [ObservableProperty] private string _meshOptimizationErrorText = string.Empty;
    /// <summary>
    /// True when the user has dismissed the guidance panel on the MeshOptimization window.
    /// </summary>
    [ObservableProperty] private bool _isMeshGuidanceDismissed;
    [ObservableProperty] private bool _isMeshDiagnosisRunning;
    /// <summary>
    /// Kept apart from the running flag so the view can show a cancel in progress.
    /// </summary>
    [ObservableProperty] private bool _isMeshDiagnosisCancelling;
    [ObservableProperty] private double _meshDiagnosisProgress;
    [ObservableProperty] private string _meshDiagnosisProgressText = string.Empty;
    [ObservableProperty] private string _meshDiagnosisElapsedText = string.Empty;
    [ObservableProperty] private string _meshDiagnosisObjectName = string.Empty;
    /// <summary>
    /// Shown before any diagnosis has run; HasMeshDiagnosisResult stays false until one does.
    /// </summary>
    [ObservableProperty] private string _meshDiagnosisSummaryText = "The selected object has not been evaluated yet.";
    [ObservableProperty] private bool _hasMeshDiagnosisResult;
    [ObservableProperty] private bool _hasMeshDiagnosisIssues;
}
