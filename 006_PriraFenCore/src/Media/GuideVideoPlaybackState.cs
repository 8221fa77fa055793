/*
 * Playback states of a guide video, from opening and buffering to stopped or failed.
 */
namespace PriraFen.Core.Media;

public enum GuideVideoPlaybackState
{
  Opening = 0,
  Buffering = 1,
  Playing = 2,
  Paused = 3,
  Stopped = 4,
  Failed = 5,
}
