namespace Brinelor.Desktop.Devices.Camera;

/// Receives one decoded picture in one immutable premultiplied BGRA byte layout.
public delegate void CameraFrameSink(int width, int height, int stride, ReadOnlySpan<byte> bgra);
