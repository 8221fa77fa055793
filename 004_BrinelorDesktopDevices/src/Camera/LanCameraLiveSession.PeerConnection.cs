/*
 * Runs one live H.264 view from a LAN camera. StartAsync opens a signaling session and keeps only
 * the offer's UDP candidates on the device address. It then builds a receive-only peer and submits
 * an answer once ICE gathering finishes, and leaves MonitorAsync running in the background.
 * Received frames go to the decoder, and decoded pictures go to the sink; the first picture
 * publishes Live. MonitorAsync checks that a first picture arrives, sends keep-alives with an fps
 * figure and asks for key frames when pictures stall. End runs once: it publishes Ended, cancels
 * _stop and queues CleanupAsync on the _cleanup chain, which DisposeAsync awaits.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace Brinelor.Desktop.Devices.Camera;

public sealed class LanCameraLiveSession : IAsyncDisposable
{
    private const string CameraBusyCode = "CAMERA_BUSY";
    private const string CameraUnavailableCode = "CAMERA_UNAVAILABLE";
    private const string SessionNotFoundCode = "SESSION_NOT_FOUND";
    /// <summary>
    /// Counts consecutive keep-alive failures, because a success resets the counter; the third
    /// failure in a row ends the session with camera.connection_failed.
    /// </summary>
    private const int MaximumKeepAliveFailures = 3;
    /// <summary>
    /// The answer is measured in UTF-8 bytes. A larger answer throws InvalidDataException, which
    /// StartAsync reports as camera.signaling_failed.
    /// </summary>
    private const int MaximumAnswerBytes = 16384;

    private readonly LanCameraLiveEndpoint _endpoint;
    private readonly CameraFrameSink _sink;
    private readonly LanCameraLiveOptions _options;
    private readonly Func<CameraFrameSink, Action<string>?, IH264VideoDecoder> _decoderFactory;
    private readonly Action<string>? _diagnostic;
    /// <summary>
    /// End cancels this source, which stops both the startup token and MonitorAsync; DisposeAsync
    /// disposes it after cleanup.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Guards _status and also serialises the appends to _cleanup in StartCleanup.
    /// </summary>
    private readonly object _statusGate = new();
    private RTCPeerConnection? _peer;
    private IH264VideoDecoder? _decoder;
    private string? _sessionId;
    /// <summary>
    /// Each StartCleanup appends a CleanupAsync run to this chain, so the runs never overlap, and
    /// DisposeAsync awaits the whole chain.
    /// </summary>
    private Task _cleanup = Task.CompletedTask;
    private long _framesDecoded;
    /// <summary>
    /// Stopwatch ticks of the latest decoded picture; it stays 0 until the first picture arrives.
    /// </summary>
    private long _lastDecodedTimestamp;
    private long _lastKeyFrameRequestTimestamp;
    private int _width;
    private int _height;
    /// <summary>
    /// _started and _ended are 0/1 flags flipped with Interlocked.Exchange, so startup and ending
    /// each happen at most once.
    /// </summary>
    private int _started;
    private int _ended;
    private LanCameraLiveStatus _status = new(LanCameraLiveState.Connecting, null, 0, 0, 0);

    public LanCameraLiveSession(
        LanCameraLiveEndpoint endpoint,
        CameraFrameSink sink,
        LanCameraLiveOptions? options = null,
        Func<CameraFrameSink, Action<string>?, IH264VideoDecoder>? decoderFactory = null,
        Action<string>? diagnostic = null)
    {
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _options = options ?? new LanCameraLiveOptions();
        // A null decoder from the factory is handled in StartAsync as camera.unsupported_platform.
        _decoderFactory = decoderFactory ?? H264VideoDecoderFactory.Create;
        _diagnostic = diagnostic;
    }

    /// <summary>
    /// Raised outside _statusGate on whichever thread published the change.
    /// </summary>
    public event Action<LanCameraLiveStatus>? StatusChanged;

    public LanCameraLiveStatus Status
    {
        get
        {
            lock (_statusGate)
            {
                return _status;
            }
        }
    }

    /// <summary>
    /// Ends the session with a failure code instead of throwing for the exception types it catches;
    /// only a second call throws. It returns after the answer is submitted and monitoring has
    /// begun.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            throw new InvalidOperationException("实时画面会话只能启动一次。");
        }

        // Either the caller's token or End, through _stop, cancels the signaling calls below.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
        var token = linked.Token;
        Publish(LanCameraLiveState.Connecting, failureCode: null);
        try
        {
            // The decoder is created before any signaling, so a platform without a decoder fails
            // before a camera session exists on the server.
            _decoder = _decoderFactory(OnPicture, note => _diagnostic?.Invoke(note));
            if (_decoder is null)
            {
                End("camera.unsupported_platform");
                return;
            }

            var session = await _endpoint.Signaling.CreateSessionAsync(token).ConfigureAwait(false);
            _sessionId = session.SessionId;
            // End may have run during the await, and its cleanup would have seen no session id; a
            // second cleanup run closes the session that was just created.
            if (IsEnded)
            {
                StartCleanup();
                return;
            }

            var offer = FilterCandidates(session.OfferSdp, _endpoint.DeviceAddress);
            if (offer is null)
            {
                End("camera.no_candidate");
                return;
            }

            var peer = CreatePeer();
            _peer = peer;
            // The same reasoning applies to the peer: an earlier cleanup run would have found
            // _peer still null.
            if (IsEnded)
            {
                StartCleanup();
                return;
            }
            var remote = new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offer };
            if (peer.setRemoteDescription(remote) != SetDescriptionResultEnum.OK)
            {
                End("camera.sdp_rejected");
                return;
            }

            // The answer is submitted only once, so it is built after gathering so that it carries
            // the local candidates.
            var answer = await CreateCompleteAnswerAsync(peer, token).ConfigureAwait(false);
            await _endpoint.Signaling.SubmitAnswerAsync(session.SessionId, answer, token).ConfigureAwait(false);
            // Monitoring uses _stop rather than the linked token, because the linked source is
            // disposed when this method returns and the caller's token only covers startup.
            _ = MonitorAsync(session.KeepAliveInterval, _stop.Token);
        }
        catch (OperationCanceledException) when (IsEnded || cancellationToken.IsCancellationRequested)
        {
            End(null);
        }
        catch (WpcpRequestException error)
        {
            _diagnostic?.Invoke($"camera_signaling status={(int?)error.StatusCode} code={error.ErrorCode}");
            // For example, an error with code CAMERA_BUSY maps to camera.busy, a 404 with an
            // unknown code maps to camera.unavailable, and a 500 with an unknown code maps to
            // camera.signaling_failed.
            var failure = error.ErrorCode switch
            {
                CameraBusyCode => "camera.busy",
                CameraUnavailableCode => "camera.unavailable",
                _ when error.StatusCode == HttpStatusCode.NotFound => "camera.unavailable",
                _ => "camera.signaling_failed"
            };
            End(failure);
        }
        catch (Exception error) when (
            error is System.Net.Http.HttpRequestException or IOException
            or InvalidDataException or JsonException or TimeoutException or OperationCanceledException)
        {
            _diagnostic?.Invoke($"camera_signaling {error.GetType().Name}");
            End("camera.signaling_failed");
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or FormatException or SocketException)
        {
            _diagnostic?.Invoke($"camera_negotiation {error.GetType().Name}: {error.Message}");
            End("camera.sdp_rejected");
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or TypeInitializationException)
        {
            _diagnostic?.Invoke($"camera_decoder {error.GetType().Name}");
            End("camera.unsupported_platform");
        }
    }

    public static string? FilterCandidates(string sdp, IPAddress? deviceAddress)
    {
        ArgumentNullException.ThrowIfNull(sdp);
        // Both CRLF and bare LF input split the same way; the empty piece after a final newline is
        // dropped by the length check.
        var lines = sdp.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var output = new StringBuilder();
        var retainedUdp = 0;
        foreach (var raw in lines)
        {
            if (raw.StartsWith("a=candidate:", StringComparison.Ordinal))
            {
                var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 8 ||
                    !parts[2].Equals("udp", StringComparison.OrdinalIgnoreCase) ||
                    !IPAddress.TryParse(parts[4], out var candidateAddress) ||
                    (deviceAddress is not null && !Normalize(candidateAddress).Equals(Normalize(deviceAddress))))
                {
                    continue;
                }
                retainedUdp++;
            }
            if (raw.Length > 0)
            {
                output.Append(raw).Append("\r\n");
            }
        }
        return retainedUdp == 0 ? null : output.ToString();
    }

    /// <summary>
    /// End(null) does nothing if the session has already ended. _stop is disposed only after all
    /// queued cleanup has finished, and a later End swallows the ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        End(null);
        await _cleanup.ConfigureAwait(false);
        _stop.Dispose();
    }

    private bool IsEnded => Volatile.Read(ref _ended) != 0;

    /// <summary>
    /// With no ICE servers, the peer offers only local interface candidates. A closed or failed
    /// connection ends the session, but the close performed during cleanup finds IsEnded already
    /// set and does not end it again.
    /// </summary>
    private RTCPeerConnection CreatePeer()
    {
        var configuration = new RTCConfiguration
        {
            iceServers = [],
            X_UseRtpFeedbackProfile = true,
            X_ICEIncludeAllInterfaceAddresses = true
        };
        if (_options.BindAddress is not null)
        {
            configuration.X_BindAddress = _options.BindAddress;
        }
        var peer = new RTCPeerConnection(configuration);
        // The single receive-only track offers H264 as payload type 96 with a 90000 Hz clock.
        peer.addTrack(new MediaStreamTrack(
            [new VideoFormat(96, "H264", 90000, "packetization-mode=1;profile-level-id=42e01f;level-asymmetry-allowed=1")],
            MediaStreamStatusEnum.RecvOnly));
        peer.OnVideoFrameReceived += OnVideoFrame;
        peer.onconnectionstatechange += state =>
        {
            _diagnostic?.Invoke($"camera_connection {state}");
            if ((state == RTCPeerConnectionState.closed || state == RTCPeerConnectionState.failed) && !IsEnded)
            {
                End("camera.connection_failed");
            }
        };
        return peer;
    }

    private async Task<string> CreateCompleteAnswerAsync(RTCPeerConnection peer, CancellationToken token)
    {
        // Continuations run asynchronously so the awaiting code does not run inline inside the ICE
        // state callback.
        var gathered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before the first setLocalDescription so a completion raised
        // during it is caught; the state check afterwards covers a state that is already complete,
        // and TrySetResult makes a double completion harmless.
        peer.onicegatheringstatechange += state =>
        {
            if (state == RTCIceGatheringState.complete)
            {
                gathered.TrySetResult();
            }
        };
        await peer.setLocalDescription(peer.createAnswer(null)).ConfigureAwait(false);
        if (peer.iceGatheringState == RTCIceGatheringState.complete)
        {
            gathered.TrySetResult();
        }
        try
        {
            // A gathering timeout is only logged, and the answer goes out with whatever candidates
            // exist; cancellation still propagates.
            await gathered.Task.WaitAsync(_options.GatheringTimeout, token).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _diagnostic?.Invoke("camera_gathering_timeout");
        }
        // Creating the answer again after gathering yields SDP that includes the candidates
        // gathered since the first answer.
        var answer = peer.createAnswer(null);
        await peer.setLocalDescription(answer).ConfigureAwait(false);
        if (Encoding.UTF8.GetByteCount(answer.sdp) > MaximumAnswerBytes)
        {
            throw new InvalidDataException("Camera answer SDP is too large.");
        }
        return answer.sdp;
    }

    /// <summary>
    /// Frames after End or in another codec are ignored. Decode errors are logged and swallowed so
    /// one bad frame does not stop the stream, but OutOfMemoryException propagates.
    /// </summary>
    private void OnVideoFrame(IPEndPoint remote, uint timestamp, byte[] frame, VideoFormat format)
    {
        if (IsEnded || format.Codec != VideoCodecsEnum.H264)
        {
            return;
        }
        try
        {
            _decoder?.Decode(frame, timestamp);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _diagnostic?.Invoke($"camera_decode {error.GetType().Name}");
        }
    }

    /// <summary>
    /// Called by the decoder for each picture. The count makes only the first picture publish Live,
    /// and the timestamp feeds stall detection in MonitorAsync. The width and height are stored so
    /// Publish can include them.
    /// </summary>
    private void OnPicture(int width, int height, int stride, ReadOnlySpan<byte> bgra)
    {
        if (IsEnded)
        {
            return;
        }
        var first = Interlocked.Increment(ref _framesDecoded) == 1;
        Volatile.Write(ref _lastDecodedTimestamp, Stopwatch.GetTimestamp());
        _width = width;
        _height = height;
        _sink(width, height, stride, bgra);
        if (first)
        {
            Publish(LanCameraLiveState.Live, null);
        }
    }

    private async Task MonitorAsync(TimeSpan keepAliveInterval, CancellationToken token)
    {
        // A non-positive server interval falls back to 15 seconds.
        var interval = keepAliveInterval <= TimeSpan.Zero ? TimeSpan.FromSeconds(15) : keepAliveInterval;
        // If no picture arrives within FirstFrameTimeout, the session ends with camera.no_video.
        await Task.Delay(_options.FirstFrameTimeout, token).ConfigureAwait(false);
        if (Volatile.Read(ref _framesDecoded) == 0)
        {
            End("camera.no_video");
            return;
        }

        using var timer = new PeriodicTimer(interval);
        var failures = 0;
        var lastFrames = Interlocked.Read(ref _framesDecoded);
        while (!token.IsCancellationRequested && !IsEnded)
        {
            var since = Volatile.Read(ref _lastDecodedTimestamp);
            // When more than 3 seconds have passed since the last picture, a key frame is
            // requested, at most once a second.
            if (since != 0 && Stopwatch.GetElapsedTime(since) > TimeSpan.FromSeconds(3))
            {
                RequestKeyFrameIfDue(since);
            }
            try
            {
                await timer.WaitForNextTickAsync(token).ConfigureAwait(false);
                await _endpoint.Signaling.KeepAliveAsync(_sessionId!, token).ConfigureAwait(false);
                failures = 0;
                var frames = Interlocked.Read(ref _framesDecoded);
                // The fps uses the nominal interval rather than the measured time. For example,
                // 450 new pictures over a 15-second interval give 30, clamped to between 0 and
                // 1200.
                var elapsed = (double)interval.Ticks / TimeSpan.TicksPerSecond;
                var fps = elapsed <= 0 ? 0 : (int)Math.Clamp(Math.Round((frames - lastFrames) / elapsed), 0, 1200);
                lastFrames = frames;
                Publish(LanCameraLiveState.Live, null, fps);
            }
            catch (OperationCanceledException) when (IsEnded || token.IsCancellationRequested)
            {
                return;
            }
            catch (WpcpRequestException error) when (error.ErrorCode == SessionNotFoundCode)
            {
                End("camera.ended");
                return;
            }
            catch (Exception error) when (
                error is System.Net.Http.HttpRequestException or IOException or OperationCanceledException or WpcpRequestException)
            {
                failures++;
                _diagnostic?.Invoke($"camera_keepalive_failed {error.GetType().Name} failures={failures}");
                if (failures >= MaximumKeepAliveFailures)
                {
                    End("camera.connection_failed");
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Sends an RTCP picture loss indication to the remote video SSRC, no more than once a second.
    /// The initial timestamp of 0 makes the first request pass the check, and the local SSRC is 0
    /// when there is no local video track.
    /// </summary>
    private void RequestKeyFrameIfDue(long since)
    {
        if (Stopwatch.GetElapsedTime(since) < TimeSpan.FromSeconds(1))
        {
            return;
        }
        if (Stopwatch.GetElapsedTime(Volatile.Read(ref _lastKeyFrameRequestTimestamp)) < TimeSpan.FromSeconds(1))
        {
            return;
        }
        // The time is recorded before sending, so a failed send also waits a full second before
        // the next try.
        Volatile.Write(ref _lastKeyFrameRequestTimestamp, Stopwatch.GetTimestamp());
        try
        {
            if (_peer is { VideoStream: { } stream, VideoRemoteTrack: { } remoteTrack })
            {
                var localSsrc = _peer.VideoLocalTrack?.Ssrc ?? 0;
                stream.SendRtcpFeedback(new RTCPFeedback(localSsrc, remoteTrack.Ssrc, PSFBFeedbackTypesEnum.PLI));
            }
        }
        catch (Exception error) when (error is InvalidOperationException or SocketException)
        {
            _diagnostic?.Invoke($"camera_pli {error.GetType().Name}");
        }
    }

    /// <summary>
    /// Once Ended is stored, every later publish is dropped, and a status equal to the current one
    /// raises no event. The event is raised after the lock is released, so handlers can read
    /// Status.
    /// </summary>
    private void Publish(LanCameraLiveState state, string? failureCode, int fps = 0)
    {
        LanCameraLiveStatus next;
        lock (_statusGate)
        {
            if (_status.State == LanCameraLiveState.Ended)
            {
                return;
            }
            next = new LanCameraLiveStatus(state, failureCode, _width, _height, fps);
            if (next == _status)
            {
                return;
            }
            _status = next;
        }
        StatusChanged?.Invoke(next);
    }

    /// <summary>
    /// Only the first caller proceeds, so the first failure code is the one that gets published.
    /// Cancelling _stop halts startup and monitoring before cleanup is queued.
    /// </summary>
    private void End(string? failureCode)
    {
        if (Interlocked.Exchange(ref _ended, 1) != 0)
        {
            return;
        }
        Publish(LanCameraLiveState.Ended, failureCode);
        try
        {
            _stop.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        StartCleanup();
    }

    /// <summary>
    /// Appending under the lock keeps concurrent calls from losing a link.
    /// TaskContinuationOptions.None runs each cleanup even if the previous one faulted, and Unwrap
    /// makes _cleanup complete only when CleanupAsync itself completes.
    /// </summary>
    private void StartCleanup()
    {
        lock (_statusGate)
        {
        _cleanup = _cleanup.ContinueWith(
                _ => CleanupAsync(),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// Each resource is taken with Interlocked.Exchange, so a repeated run finds null and skips it.
    /// The peer is closed first and its frame handler detached so that no frame reaches the
    /// decoder, which is disposed last.
    /// </summary>
    private async Task CleanupAsync()
    {
        var peer = Interlocked.Exchange(ref _peer, null);
        if (peer is not null)
        {
            peer.OnVideoFrameReceived -= OnVideoFrame;
            try
            {
                peer.Close("viewer closed");
            }
            catch (Exception error) when (error is InvalidOperationException or SocketException)
            {
                _diagnostic?.Invoke($"camera_close {error.GetType().Name}");
            }
            peer.Dispose();
        }

        var session = Interlocked.Exchange(ref _sessionId, null);
        if (session is not null)
        {
            try
            {
                // The server close is bounded to 2 seconds, and its failures are only logged so
                // disposal still finishes.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _endpoint.Signaling.CloseAsync(session, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception error) when (error is System.Net.Http.HttpRequestException or IOException or OperationCanceledException or WpcpRequestException)
            {
                _diagnostic?.Invoke($"camera_session_close {error.GetType().Name}");
            }
        }

        Interlocked.Exchange(ref _decoder, null)?.Dispose();
    }

    private static IPAddress Normalize(IPAddress address)
    {
        return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }
}
