/*
 * Lifecycle states of a live LAN camera view, from connecting through live or stalled to ended.
 */
namespace Brinelor.Desktop.Devices.Camera;

public enum LanCameraLiveState
{
    Connecting,
    Live,
    Stalled,
    Ended
}
