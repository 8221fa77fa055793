/*
 * Converts an NV12 frame into tightly packed BGRA with alpha 255. The input is a full-resolution
 * luma plane followed, at chromaOffset, by interleaved U/V pairs at half resolution in both
 * directions, with both planes sharing one stride. The colour math is integer fixed point scaled
 * by 256.
 */
namespace Brinelor.Desktop.Devices.Camera;

public static class Nv12ToBgra
{
    public static void Convert(
        ReadOnlySpan<byte> source, int width, int height, int stride, int chromaOffset, Span<byte> destination)
    {
        // For example, width 640, height 480 and stride 640 need chromaOffset of at least 307200
        // and a source of at least chromaOffset + 640 × 240 bytes.
        if (width <= 0 || height <= 0 || stride < width ||
            source.Length < chromaOffset + stride * ((height + 1) / 2) ||
            chromaOffset < stride * height ||
            destination.Length < width * height * 4)
        {
            throw new ArgumentException("NV12 frame geometry is inconsistent.");
        }
        for (var row = 0; row < height; row++)
        {
            var yRow = source.Slice(row * stride, width);
            // Each chroma row serves two luma rows, and each U/V pair covers two columns.
            var uvRow = source.Slice(chromaOffset + (row / 2) * stride, (width + 1) & ~1);
            var bgraRow = destination.Slice(row * width * 4, width * 4);
            for (var column = 0; column < width; column++)
            {
                // For example, Y=235 with U=V=128 gives c=219, and (65262+128)>>8 is 255, so the
                // pixel is white; Y=16 gives 0, so it is black.
                var c = yRow[column] - 16;
                var d = uvRow[column & ~1] - 128;
                var e = uvRow[(column & ~1) + 1] - 128;
                var c298 = c * 298;
                bgraRow[column * 4] = Clamp((c298 + 516 * d + 128) >> 8);
                bgraRow[column * 4 + 1] = Clamp((c298 - 100 * d - 208 * e + 128) >> 8);
                bgraRow[column * 4 + 2] = Clamp((c298 + 409 * e + 128) >> 8);
                bgraRow[column * 4 + 3] = 255;
            }
        }
    }

    private static byte Clamp(int value)
    {
        return (byte)Math.Clamp(value, 0, 255);
    }
}
