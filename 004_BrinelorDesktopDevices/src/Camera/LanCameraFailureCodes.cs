namespace Brinelor.Desktop.Devices.Camera;

/// Stable machine identifiers consumed by MainViewModel for coherent Users copy.
/// The strings are diagnostic fields only; Users text never includes addresses, candidates,
/// frame sizes, SDP, or platform commands.
public static class LanCameraFailureCodes
{
    /// <summary>
    /// Consumers match on these values, so changing a string breaks the mapping to user-facing
    /// text.
    /// </summary>
    public const string Busy = "camera.busy";
    public const string Unavailable = "camera.unavailable";
    public const string UnsupportedPlatform = "camera.unsupported_platform";
    public const string SignalingFailed = "camera.signaling_failed";
    public const string SdpRejected = "camera.sdp_rejected";
    public const string NoCandidate = "camera.no_candidate";
    public const string ConnectionFailed = "camera.connection_failed";
    public const string NoVideo = "camera.no_video";
    public const string VideoTimeout = "camera.video_timeout";
    public const string SessionEnded = "camera.session_ended";
}
