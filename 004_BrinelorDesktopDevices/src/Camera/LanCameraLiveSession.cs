/*
 * Pairs a camera's signaling with its device address, and adapts a WPC-P client to the signaling
 * interface by forwarding each call to the matching client method, cancellation token included.
 */
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Net;

namespace Brinelor.Desktop.Devices.Camera;

#pragma warning disable CA1416
/// <summary>Connects a WPC-P camera signaling session to the PC's RTP endpoint.</summary>
public sealed record LanCameraLiveEndpoint(ILanCameraSignaling Signaling, IPAddress DeviceAddress);

/// <summary>Signals one camera WPC-P session over the LAN gateway.</summary>
public sealed class WpcpLanCameraSignaling(WpcpClient client) : ILanCameraSignaling
{
    /// <summary>
    /// A null client throws at construction, so the forwarding calls below never run against a null
    /// client.
    /// </summary>
    private readonly WpcpClient _client = client ?? throw new ArgumentNullException(nameof(client));

    public Task<WpcpCameraSession> CreateSessionAsync(CancellationToken cancellationToken)
        => _client.CreateCameraSessionAsync(cancellationToken);

    public Task SubmitAnswerAsync(string sessionId, string answerSdp, CancellationToken cancellationToken)
        => _client.SubmitCameraAnswerAsync(sessionId, answerSdp, cancellationToken);

    /// <summary>
    /// Like the answer and close calls, it passes the session identifier through to the client
    /// without checking it.
    /// </summary>
    public Task KeepAliveAsync(string sessionId, CancellationToken cancellationToken)
        => _client.KeepCameraSessionAliveAsync(sessionId, cancellationToken);

    public Task CloseAsync(string sessionId, CancellationToken cancellationToken)
        => _client.CloseCameraSessionAsync(sessionId, cancellationToken);
}
#pragma warning restore CA1416
