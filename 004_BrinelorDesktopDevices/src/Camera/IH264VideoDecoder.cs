namespace Brinelor.Desktop.Devices.Camera;

/// <summary>
/// Output is delivered through the sink passed when the decoder is created.
/// </summary>
public interface IH264VideoDecoder : IDisposable
{
    string Name { get; }
    /// <param name="annexB">One Access Unit in Annex-B form. Parameter sets precede or accompany its slice NALs.</param>
    void Decode(byte[] annexB, uint rtpTimestamp);
}
