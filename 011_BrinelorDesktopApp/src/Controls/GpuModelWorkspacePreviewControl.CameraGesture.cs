// Camera gesture start/restore of the GPU workspace preview. The file is added: the control's
// pointer code calls them; they follow the software preview's BeginCameraGesture /
// RestoreCameraGestureStart with this control's camera (heading, attitude, distance, target).
using Avalonia;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    private void BeginCameraGesture(OrcaViewportCameraAction action, Point start)
    {
        _cameraInteraction.Begin(action, start);
        if (_camera is null) return;
        // Camera gestures apply their total delta to these start values.
        _cameraGestureStartHeading = _camera.Heading;
        _cameraGestureStartAttitude = _camera.Attitude;
        _cameraGestureStartDistance = _camera.Distance;
        _cameraGestureStartTarget = _camera.TargetPosition;
    }

    private void RestoreCameraGestureStart()
    {
        if (_camera is not null)
        {
            _isApplyingCameraPreset = true;
            try
            {
                _camera.Heading = _cameraGestureStartHeading;
                _camera.Attitude = _cameraGestureStartAttitude;
                _camera.Distance = _cameraGestureStartDistance;
                _camera.TargetPosition = _cameraGestureStartTarget;
            }
            finally
            {
                _isApplyingCameraPreset = false;
            }
        }
        _rightClickPending = false;
        _emptyLeftClickPending = false;
        _rightClickObjectId = null;
    }
}
