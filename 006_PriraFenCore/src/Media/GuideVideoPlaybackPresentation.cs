namespace PriraFen.Core.Media;

public sealed record GuideVideoPlaybackPresentation(
    string? StateResourceKey,
    bool ShowOverlay,
    bool ShowLoadingIndicator,
    bool MarkPlaybackStarted);

/// <summary>
/// Maps a player state to on-screen hints; hasStartedPlayback hides the loading overlay on later
/// Opening or Buffering states so a brief rebuffer does not cover the video.
/// </summary>
public static class GuideVideoPlaybackStatePolicy
{
    public static GuideVideoPlaybackPresentation Resolve(GuideVideoPlaybackState state, bool hasStartedPlayback)
    {
        return state switch
        {
            GuideVideoPlaybackState.Opening => new(
                StateResourceKey: "VIDEO_STATE_OPEN",
                ShowOverlay: !hasStartedPlayback,
                ShowLoadingIndicator: !hasStartedPlayback,
                MarkPlaybackStarted: false),
            GuideVideoPlaybackState.Buffering => new(
                StateResourceKey: "VIDEO_STATE_BUFFER",
                ShowOverlay: !hasStartedPlayback,
                ShowLoadingIndicator: !hasStartedPlayback,
                MarkPlaybackStarted: false),
            GuideVideoPlaybackState.Playing => new(
                StateResourceKey: "VIDEO_STATE_PLAY",
                ShowOverlay: false,
                ShowLoadingIndicator: false,
                MarkPlaybackStarted: true),
            GuideVideoPlaybackState.Paused => new(
                StateResourceKey: "VIDEO_STATE_PAUSE",
                ShowOverlay: false,
                ShowLoadingIndicator: false,
                MarkPlaybackStarted: false),
            GuideVideoPlaybackState.Stopped => new(
                StateResourceKey: "VIDEO_STATE_STOP",
                ShowOverlay: false,
                ShowLoadingIndicator: false,
                MarkPlaybackStarted: false),
            GuideVideoPlaybackState.Failed => new(
                StateResourceKey: "VIDEO_STATE_FAIL",
                ShowOverlay: true,
                ShowLoadingIndicator: false,
                MarkPlaybackStarted: false),
            _ => new(
                StateResourceKey: "VIDEO_STATE_STOP",
                ShowOverlay: false,
                ShowLoadingIndicator: false,
                MarkPlaybackStarted: false)
        };
    }
}
