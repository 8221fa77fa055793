// Stand-in for the SIPSorcery WebRTC device/camera library (not served on NuGet here). It keeps the
// names and shapes that Brinelor.Desktop.Devices calls; a peer connection negotiates a plain SDP
// answer locally and never receives camera frames.
using System.Net;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Abstractions
{
    public enum VideoCodecsEnum { VP8, H264, Unknown }

    public sealed class VideoFormat(int formatID, string formatName, int clockRate, string? parameters = null)
    {
        public int FormatID { get; } = formatID;
        public string FormatName { get; } = formatName;
        public int ClockRate { get; } = clockRate;
        public string? Parameters { get; } = parameters;
        public VideoCodecsEnum Codec { get; } = Enum.TryParse<VideoCodecsEnum>(formatName, true, out var codec) ? codec : VideoCodecsEnum.Unknown;
    }
}

namespace SIPSorcery.Media
{
    /// <summary>Namespace marker: the stand-in has no media end points.</summary>
    internal static class MediaNamespace;
}

namespace SIPSorcery.Net
{
    public enum RTCSdpType { offer, answer }
    public enum SetDescriptionResultEnum { OK, Error }
    public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }
    public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }
    public enum RTCIceGatheringState { @new, gathering, complete }
    public enum PSFBFeedbackTypesEnum { PLI = 1 }

    public sealed class RTCIceServer
    {
        public string? urls { get; set; }
    }

    public sealed class RTCConfiguration
    {
        public List<RTCIceServer> iceServers { get; set; } = [];
        public bool X_UseRtpFeedbackProfile { get; set; }
        public bool X_ICEIncludeAllInterfaceAddresses { get; set; }
        public IPAddress? X_BindAddress { get; set; }
    }

    public sealed class RTCSessionDescriptionInit
    {
        public RTCSdpType type { get; set; }
        public string sdp { get; set; } = string.Empty;
    }

    public sealed class RTCAnswerOptions;

    public sealed class MediaStreamTrack(List<VideoFormat> formats, MediaStreamStatusEnum status)
    {
        public List<VideoFormat> Capabilities { get; } = formats;
        public MediaStreamStatusEnum StreamStatus { get; } = status;
        public uint Ssrc { get; set; } = (uint)Random.Shared.Next(1, int.MaxValue);
    }

    public sealed class RTCPFeedback(uint senderSsrc, uint mediaSsrc, PSFBFeedbackTypesEnum type)
    {
        public uint SenderSSRC { get; } = senderSsrc;
        public uint MediaSSRC { get; } = mediaSsrc;
        public PSFBFeedbackTypesEnum FeedbackType { get; } = type;
    }

    public sealed class VideoStream
    {
        /// <summary>
        /// The feedback is dropped here, while SIPSorcery's VideoStream sends it to the remote peer
        /// as an RTCP packet.
        /// </summary>
        public void SendRtcpFeedback(RTCPFeedback feedback) { }
    }

    public sealed class RTCPeerConnection(RTCConfiguration? configuration = null) : IDisposable
    {
        private string? _remoteSdp;

        public RTCConfiguration? Configuration { get; } = configuration;
        public RTCIceGatheringState iceGatheringState { get; private set; } = RTCIceGatheringState.@new;
        public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;
        public MediaStreamTrack? VideoLocalTrack { get; private set; }
        public MediaStreamTrack? VideoRemoteTrack => null;
        public VideoStream? VideoStream => null;

        public event Action<IPEndPoint, uint, byte[], VideoFormat>? OnVideoFrameReceived;
        public event Action<RTCPeerConnectionState>? onconnectionstatechange;
        public event Action<RTCIceGatheringState>? onicegatheringstatechange;

        public void addTrack(MediaStreamTrack track) => VideoLocalTrack = track;

        public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
        {
            // Only the leading v=0 is checked and the text is kept unparsed, while SIPSorcery
            // parses the whole SDP and matches its media against the local tracks.
            if (init is null || !init.sdp.StartsWith("v=0", StringComparison.Ordinal)) return SetDescriptionResultEnum.Error;
            _remoteSdp = init.sdp;
            return SetDescriptionResultEnum.OK;
        }

        public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions? options)
        {
            // The answer is the same fixed text whatever the offer, the options or the added track
            // are, while SIPSorcery builds it from the remote offer and the local tracks.
            var sdp = new StringBuilder()
                .Append("v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n")
                .Append("m=video 9 UDP/TLS/RTP/SAVPF 96\r\nc=IN IP4 0.0.0.0\r\na=recvonly\r\na=rtpmap:96 H264/90000\r\n")
                .ToString();
            return new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp };
        }

        public Task setLocalDescription(RTCSessionDescriptionInit init)
        {
            if (_remoteSdp is null) throw new InvalidOperationException("No remote description.");
            iceGatheringState = RTCIceGatheringState.complete;
            onicegatheringstatechange?.Invoke(iceGatheringState);
            return Task.CompletedTask;
        }

        public void Close(string reason)
        {
            if (connectionState == RTCPeerConnectionState.closed) return;
            connectionState = RTCPeerConnectionState.closed;
            onconnectionstatechange?.Invoke(connectionState);
        }

        public void Dispose()
        {
            OnVideoFrameReceived = null;
            onconnectionstatechange = null;
            onicegatheringstatechange = null;
        }
    }
}
