/*
 * Helpers for 4-byte-per-pixel data: swapping red and blue channels, expanding 8-bit grayscale to
 * opaque BGRA, and checking formats and file extensions.
 */
using Telrabex.SharpEngine.Common;
using SkiaSharp;

internal static class PixelConverter
{
    /// <summary>
    /// Swaps the red and blue components of 4 bytes per pixel image data in place.
    /// </summary>
    /// <param name="data">Byte array whose length should be a multiplication of 4</param>
    public static void SwapRedBlueInPlace(byte[] data)
    {
        // Steps one pixel at a time and swaps bytes 0 and 2, leaving green and alpha in place and
        // modifying the array directly.
        for (int i = 0; i < data.Length; i += 4)
        {
            byte temp = data[i];
            data[i] = data[i + 2];
            data[i + 2] = temp;
        }
    }

    public static byte[] SwapRedBlue(RawImageData source)
    {
        ValidateBytesPerPixel(source.Format);

        var sourceData = source.Data;
        // The output has the source's full length, so row padding past Width * 4 bytes stays zero.
        // With Width 2 and Stride 12, bytes 8 to 11 of each row are 0.
        var data = new byte[sourceData.Length];

        for (int y = 0; y < source.Height; y++)
        {
            var startIndex = y * source.Stride;

            for (int x = 0; x < source.Width; x++)
            {
                data[startIndex] = sourceData[startIndex + 2];
                data[startIndex + 1] = sourceData[startIndex + 1];
                data[startIndex + 2] = sourceData[startIndex];
                data[startIndex + 3] = sourceData[startIndex + 3];        // A (alpha)

                startIndex += 4;
            }
        }

        return data;
    }

    public static byte[] ExpandGrayscaleToBgra(int width, int height, int stride, byte[] data)
    {
        // The result is tightly packed at width * 4 bytes per row even when the input stride is
        // larger. Width 3 with stride 4 gives 12-byte rows, and a gray value of 200 becomes 200,
        // 200, 200, 255.
        var result = new byte[width * height * 4];

        var resultIndex = 0;
        for (int y = 0; y < height; y++)
        {
            var startIndex = y * stride;

            for (int x = 0; x < width; x++)
            {
                var colorValue = data[startIndex + x];

                result[resultIndex] = colorValue;       // B
                result[resultIndex + 1] = colorValue;   // G
                result[resultIndex + 2] = colorValue;       // R
                result[resultIndex + 3] = 255;        // A (alpha)

                resultIndex += 4;
            }
        }

        return result;
    }

    internal static void ValidateBytesPerPixel(Telrabex.Vulkan.Format format)
    {
        if (RawImageData.GetBytesPerPixel(format) != 4)
            throw new FormatException($"Unsupported image format {format}. Only image formats with 4 bytes per pixel are supported");
    }

    internal static bool HasExtension(string fileExtension, string[] supportedFileExtensions)
    {
        if (fileExtension == null)
            throw new ArgumentNullException(nameof(fileExtension));

        // One leading dot is removed and the comparison ignores case, so ".PNG" matches "png".
        if (fileExtension.StartsWith('.'))
            fileExtension = fileExtension[1..];

        for (int i = 0; i < supportedFileExtensions.Length; i++)
        {
            if (fileExtension.Equals(supportedFileExtensions[i], StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
