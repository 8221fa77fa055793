/*
 * Signaling steps for one LAN camera session, each asynchronous and cancellable: create it, submit
 * the answer SDP, keep it alive, and close it by id.
 */
namespace Brinelor.Desktop.Devices.Camera;

public interface ILanCameraSignaling
{
    Task<WpcpCameraSession> CreateSessionAsync(CancellationToken cancellationToken);
    Task SubmitAnswerAsync(string sessionId, string answerSdp, CancellationToken cancellationToken);
    Task KeepAliveAsync(string sessionId, CancellationToken cancellationToken);
    Task CloseAsync(string sessionId, CancellationToken cancellationToken);
}
