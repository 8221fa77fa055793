using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, System.IAsyncDisposable
{
    /// <summary>
    /// Export progress is a percentage, so views bind it as 0 to 100 rather than a fraction.
    /// </summary>
    [ObservableProperty] private double _gCodeExportProgressPercent;
    [ObservableProperty] private bool _isHeightColorChangeEnabled = true;
    /// <summary>
    /// Latest still frame; null until a frame arrives, so bindings must tolerate no image.
    /// </summary>
    [ObservableProperty] private Bitmap? _deviceLiveCameraFrame;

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
    /// <summary>
    /// Initial maximum error for mesh optimization is 1.0; the units are whatever the optimizer is
    /// given.
    /// </summary>
    [ObservableProperty] private double _meshOptimizationMaximumError = 1.0;
    /// <summary>
    /// Progress is held as a double; its scale is not fixed here.
    /// </summary>
    [ObservableProperty] private double _meshOptimizationProgress;
    /// <summary>
    /// True when the user has dismissed the guidance panel on the MeshOptimization window.
    /// </summary>
    [ObservableProperty] private bool _isMeshGuidanceDismissed;
    /// <summary>
    /// Kept apart from the running flag so the view can show a cancel in progress.
    /// </summary>
    [ObservableProperty] private bool _isMeshDiagnosisCancelling;
    [ObservableProperty] private string _meshDiagnosisProgressText = string.Empty;
}
