// Added: the G-code preview's camera API that SlicingPage calls (view presets, view cube
// direction, fit, orientation read-back) and the camera-changed handler ConfigureCamera attaches;
// written in the form of GpuModelWorkspacePreviewControl's presets (same angles), a preset also
// returning the camera to the fitted distance and target.
using System;
using Avalonia.Controls;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuGCodePreviewControl : UserControl
{
    public float CameraHeading => _camera?.Heading ?? PreviewViewCubeMath.IsometricHeading;

    public float CameraAttitude => _camera?.Attitude ?? PreviewViewCubeMath.IsometricAttitude;

    public void ShowIsometricView() => SetCameraPreset(PreviewViewCubeMath.IsometricHeading, PreviewViewCubeMath.IsometricAttitude);

    public void ShowTopView() => SetCameraPreset(0, -89);

    public void ShowFrontView() => SetCameraPreset(0, 0);

    public void ShowRightView() => SetCameraPreset(PreviewViewCubeMath.RightHeading, 0);

    public void ShowLeftView() => SetCameraPreset(PreviewViewCubeMath.LeftHeading, 0);

    public void ShowBackView() => SetCameraPreset(180, 0);

    public void ShowBottomView() => SetCameraPreset(0, 89);

    public void ShowViewCubeDirection(PreviewViewDirection viewDirection)
    {
        ArgumentNullException.ThrowIfNull(viewDirection);
        SetCameraPreset(viewDirection.Heading, viewDirection.Attitude);
    }

    public void FitCamera() => ShowIsometricView();

    private void SetCameraPreset(float heading, float attitude)
    {
        if (_camera is null || !float.IsFinite(heading) || !float.IsFinite(attitude))
            return;
        _isApplyingCameraPreset = true;
        try
        {
            _camera.Heading = heading;
            _camera.Attitude = attitude;
            _camera.Distance = _fitDistance;
            _camera.TargetPosition = _fitTargetPosition;
        }
        finally
        {
            _isApplyingCameraPreset = false;
        }
        CameraOrientationChanged?.Invoke(this, EventArgs.Empty);
    }

    // A preset reports the orientation once itself, so its single camera changes are not reported.
    private void OnCameraChanged(object? sender, EventArgs eventArgs)
    {
        if (!_isApplyingCameraPreset)
            CameraOrientationChanged?.Invoke(this, EventArgs.Empty);
    }
}
