/*
 * Holds the timing defaults and an optional local bind address for one camera session; because it
 * is a record with init-only properties, callers change values through object initializers or
 * with-expressions.
 */
using System.Net;

namespace Brinelor.Desktop.Devices.Camera;

/// <summary>Timing and local network limits for an application-owned camera session.</summary>
public sealed record LanCameraLiveOptions
{
    public TimeSpan GatheringTimeout { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan FirstFrameTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan StallThreshold { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan VideoTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan MonitorInterval { get; init; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Defaults to null.
    /// </summary>
    public IPAddress? BindAddress { get; init; }
}
