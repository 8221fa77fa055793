namespace Brinelor.Desktop.Devices.Camera;

/// <summary>A point-in-time camera live-view state without coupling to the WPC-P transport lifetime.</summary>
public sealed record LanCameraLiveStatus(
    LanCameraLiveState State,
    string? FailureCode,
    int Width,
    int Height,
    int FramesPerSecond);
