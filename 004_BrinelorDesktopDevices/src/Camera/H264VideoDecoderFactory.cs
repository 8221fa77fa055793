namespace Brinelor.Desktop.Devices.Camera;

/// <summary>
/// Creates the native H.264 decoder that the current operating system provides.
/// </summary>
public static class H264VideoDecoderFactory
{
    /// <summary>
    /// Native decoding ships for macOS (VideoToolbox) and Windows (Media
    /// Foundation); other systems have no decoder here and report no picture
    /// path rather than failing per frame.
    /// </summary>
    public static bool IsPlatformSupported => OperatingSystem.IsMacOS() || OperatingSystem.IsWindows();

    /// <summary>
    /// Creates the decoder for this operating system, or returns null where no
    /// system decoder exists.
    /// </summary>
    public static IH264VideoDecoder? Create(CameraFrameSink sink, Action<string>? note = null)
    {
        ArgumentNullException.ThrowIfNull(sink);

        // The macOS check comes first, but the two platform checks are mutually exclusive, so the
        // order only matters if more systems are added.
        if (OperatingSystem.IsMacOS())
        {
            return new VideoToolboxH264Decoder(sink, note);
        }

        if (OperatingSystem.IsWindows())
        {
            return new MediaFoundationH264Decoder(sink, note);
        }

        // Callers must treat null as "no picture path", matching IsPlatformSupported being false.
        return null;
    }
}
