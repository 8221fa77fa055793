/*
 * Reads PNG streams into unfiltered pixel bytes and writes 8-bit RGB or RGBA PNG files. FromStream
 * checks the signature and walks the chunks, verifying each CRC, and joins all IDAT data before
 * inflating it with zlib. It then builds the palette or the tRNS color key and reverses the row
 * filters, copying Adam7 passes into a full image. For 8-bit RGBA it also strips the filter bytes
 * and can premultiply. GetPixel decodes samples of any bit depth from that buffer, with the
 * RawPixels flag on the shared header choosing between row layouts. PngOutputImage collects pixels
 * in a flat buffer, and Save writes IHDR, one Sub-filtered IDAT and IEND, using the same Crc32
 * helper as the reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Telrabex.SharpEngine.Utilities;

// The PNG codec that PngBitmapIO reads and writes with: a decoder (PngImageData) for all PNG color types,
// bit depths and Adam7 interlacing, and an 8-bit RGB / RGBA encoder (PngOutputImage).

/// <summary>
/// Options for reading a PNG image.
/// </summary>
internal sealed class PngLoadOptions
{
    /// <summary>
    /// When true, 8-bit RGBA pixels and palette entries are multiplied by their alpha value while reading.
    /// </summary>
    public bool PremultiplyAlpha { get; set; } = true;
}

/// <summary>
/// One pixel of a PNG image (8 bits per channel).
/// </summary>
internal readonly struct PngColor
{
    public readonly byte R;
    public readonly byte G;
    public readonly byte B;
    public readonly byte A;
    /// <summary>
    /// Set true by the single-value constructor and by GetPixel for the two gray color types; R, G
    /// and B still each hold the gray value, so callers may ignore the flag.
    /// </summary>
    public readonly bool IsGrayscale;

    public PngColor(byte r, byte g, byte b, byte a, bool isGrayscale)
    {
        R = r;
        G = g;
        B = b;
        A = a;
        IsGrayscale = isGrayscale;
    }

    /// <summary>
    /// Builds an opaque color: alpha is fixed at 255 and the gray flag is false.
    /// </summary>
    public PngColor(byte r, byte g, byte b) : this(r, g, b, 255, false)
    {
    }

    public PngColor(byte grayscale) : this(grayscale, grayscale, grayscale, 255, true)
    {
    }
}

/// <summary>
/// Header values of a read PNG image (IHDR chunk) and the layout of <see cref="PngContent.PixelBytes"/>.
/// </summary>
internal sealed class PngImageHeader
{
    public int Width { get; init; }
    public int Height { get; init; }
    public byte BitDepth { get; init; }
    /// <summary>
    /// Holds the IHDR color-type byte cast directly to FileFlags; FromStream lets only the byte
    /// values 0, 2, 3, 4 and 6 reach this property.
    /// </summary>
    public FileFlags ColorType { get; init; }
    /// <summary>
    /// True only when the IHDR interlace byte is exactly 1; every other value is decoded as
    /// non-interlaced.
    /// </summary>
    public bool IsInterlaced { get; init; }

    /// <summary>
    /// Enabled when PixelBytes hold only pixels (no filter byte at the start of each row).
    /// </summary>
    public ToggleState RawPixels { get; internal set; }
}

/// <summary>
/// Palette of a PNG image: 4 bytes per entry in R, G, B, A order.
/// </summary>
internal sealed class PngPalette
{
    /// <summary>
    /// Entries are in R, G, B, A order despite the name; after FromStream with premultiplication
    /// and a transparent entry, the color bytes are already multiplied by alpha.
    /// </summary>
    public byte[] ARGB { get; }
    public bool HasTransparent { get; }

    public PngPalette(byte[] argb, bool hasTransparent)
    {
        ARGB = argb;
        HasTransparent = hasTransparent;
    }
}

/// <summary>
/// Decoded (unfiltered) pixel data of a PNG image.
/// Unless <see cref="PngImageHeader.RawPixels"/> is enabled, each row starts with its filter type byte.
/// </summary>
internal sealed class PngContent
{
    /// <summary>
    /// Replaced first by the output of Unfilter and then, for 8-bit RGBA only, by the raw copy made
    /// in ConvertToRawRgba.
    /// </summary>
    public byte[] PixelBytes { get; internal set; } = Array.Empty<byte>();
    public PngPalette? Palette { get; internal set; }
}

/// <summary>
/// A decoded PNG image.
/// </summary>
internal sealed class PngImageData
{
    /// <summary>
    /// Every stream must start with these eight bytes; FromStream compares them one by one before
    /// reading any chunk.
    /// </summary>
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>
    /// Set by FromStream after the palette is premultiplied and by ConvertToRawRgba; it is read
    /// back through IsRgbaPreMultiplied.
    /// </summary>
    private bool _isRgbaPreMultiplied;
    /// <summary>
    /// Samples per pixel from GetChannelsCount: 1 for gray and palette, 2 for gray with alpha, 3
    /// for RGB, 4 for RGBA.
    /// </summary>
    private readonly int _channels;
    /// <summary>
    /// Bytes in one unfiltered row without its filter byte, rounded up to whole bytes. Example:
    /// width 10, 1 channel, depth 2 gives (20 + 7) / 8 = 3.
    /// </summary>
    private readonly int _rowBytes;
    /// <summary>
    /// Holds one 16-bit value per channel; GetPixel reports alpha 0 only when every channel of a
    /// pixel equals these values exactly.
    /// </summary>
    private readonly int[]? _transparentColor; // from tRNS for gray / RGB images

    public PngImageHeader PngImage { get; }
    public PngContent Content { get; }
    public int Width => PngImage.Width;
    public int Height => PngImage.Height;

    /// <summary>
    /// Gets whether some pixel has an alpha value below 255 (set for 8-bit RGBA images).
    /// </summary>
    public bool HasTransparentPixels { get; private set; }

    /// <summary>
    /// Only FromStream builds instances, and it must do so before unfiltering because Unfilter
    /// relies on _channels and _rowBytes set here.
    /// </summary>
    private PngImageData(PngImageHeader header, PngContent content, int[]? transparentColor)
    {
        PngImage = header;
        Content = content;
        _transparentColor = transparentColor;
        _channels = GetChannelsCount(header.ColorType);
        // The product is taken as long so wide images do not overflow int before the rounding up
        // to whole bytes.
        _rowBytes = (int)(((long)header.Width * _channels * header.BitDepth + 7) / 8);
    }

    /// <summary>
    /// Returns true when the RGBA pixels (or the palette colors) were multiplied by their alpha values.
    /// </summary>
    public bool IsRgbaPreMultiplied() => _isRgbaPreMultiplied;

    /// <summary>
    /// The file stream is disposed on return; FromStream has read everything it needs by then.
    /// </summary>
    public static PngImageData FromFile(string fileName, PngLoadOptions? options = null)
    {
        using var stream = File.OpenRead(fileName);
        return FromStream(stream, options);
    }

    /// <summary>
    /// Reads chunks until IEND. Chunk order is not checked, so PLTE or tRNS chunks that arrive
    /// after IDAT still apply, and unknown chunk types are skipped once their CRC has been
    /// verified.
    /// </summary>
    public static PngImageData FromStream(Stream stream, PngLoadOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Null options fall back to the defaults, under which alpha is premultiplied.
        options ??= new PngLoadOptions();

        var signature = ReadExactly(stream, 8);
        for (int i = 0; i < 8; i++)
        {
            if (signature[i] != Signature[i])
                throw new IOException("The stream does not contain a PNG image (invalid signature).");
        }

        PngImageHeader? header = null;
        byte[]? paletteRgb = null;
        byte[]? transparency = null;
        var idat = new MemoryStream();

        while (true)
        {
            // Each chunk is a 4-byte big-endian length, then the type and data, then a CRC
            // computed over the type and data only.
            var lengthBytes = ReadExactly(stream, 4);
            int length = ReadInt32BigEndian(lengthBytes, 0);
            // A length field of 2^31 or more reads as negative and is rejected here instead of
            // being used for an allocation.
            if (length < 0)
                throw new IOException("Invalid PNG chunk length.");

            // Reading type and data into one array lets the CRC be computed over a single
            // contiguous range.
            var typeAndData = ReadExactly(stream, 4 + length);
            var crcBytes = ReadExactly(stream, 4);

            // The cast to uint compares the stored CRC against the unsigned value that Crc32
            // returns.
            if ((uint)ReadInt32BigEndian(crcBytes, 0) != Crc32.Compute(typeAndData, 0, typeAndData.Length))
                throw new IOException("Invalid CRC of a PNG chunk.");

            string type = System.Text.Encoding.ASCII.GetString(typeAndData, 0, 4);

            if (type == "IHDR")
            {
                // Offsets include the 4 type bytes at the front: width at 4, height at 8, bit
                // depth at 12, color type at 13 and interlace at 16.
                var colorType = typeAndData[13];
                if (colorType is not (0 or 2 or 3 or 4 or 6))
                    throw new IOException("Unsupported PNG color type: " + colorType);

                header = new PngImageHeader
                {
                    Width = ReadInt32BigEndian(typeAndData, 4),
                    Height = ReadInt32BigEndian(typeAndData, 8),
                    BitDepth = typeAndData[12],
                    ColorType = (FileFlags)colorType,
                    IsInterlaced = typeAndData[16] == 1
                };

                // Sizes of 2^31 or more read as negative and fail this check, as does zero.
                if (header.Width <= 0 || header.Height <= 0)
                    throw new IOException("Invalid PNG image size.");
            }
            else if (type == "PLTE")
            {
                // The palette is kept as raw RGB triples until all chunks are read, because the
                // tRNS alphas may come after it.
                paletteRgb = typeAndData.AsSpan(4, length).ToArray();
            }
            else if (type == "tRNS")
            {
                transparency = typeAndData.AsSpan(4, length).ToArray();
            }
            else if (type == "IDAT")
            {
                // IDAT payloads are appended in order because the zlib stream may be split across
                // several chunks.
                idat.Write(typeAndData, 4, length);
            }
            else if (type == "IEND")
            {
                break;
            }
        }

        if (header == null)
            throw new IOException("PNG image has no IHDR chunk.");

        byte[] inflated;
        // The accumulated IDAT buffer is rewound so inflation starts at its first byte.
        idat.Position = 0;
        using (var zlib = new ZLibStream(idat, CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            zlib.CopyTo(output);
            inflated = output.ToArray();
        }

        var content = new PngContent();
        int[]? transparentColor = null;

        if (header.ColorType.HasFlag(FileFlags.Palette))
        {
            if (paletteRgb == null)
                throw new IOException("PNG image with a palette has no PLTE chunk.");

            // A trailing incomplete triple is dropped by the integer division.
            int entries = paletteRgb.Length / 3;
            var argb = new byte[entries * 4];
            bool hasTransparent = false;

            for (int i = 0; i < entries; i++)
            {
                // Entries beyond the tRNS length stay opaque. Example: a 4-entry palette with a
                // 2-byte tRNS takes alpha from tRNS for entries 0 and 1 and uses 255 for entries 2
                // and 3.
                byte a = transparency != null && i < transparency.Length ? transparency[i] : (byte)255;
                argb[i * 4] = paletteRgb[i * 3];
                argb[i * 4 + 1] = paletteRgb[i * 3 + 1];
                argb[i * 4 + 2] = paletteRgb[i * 3 + 2];
                argb[i * 4 + 3] = a;

                if (a < 255)
                    hasTransparent = true;
            }

            content.Palette = new PngPalette(argb, hasTransparent);
        }
        else if (transparency != null && header.ColorType == FileFlags.None && transparency.Length >= 2)
        {
            transparentColor = new[] { (transparency[0] << 8) | transparency[1] };
        }
        else if (transparency != null && header.ColorType == FileFlags.RGB && transparency.Length >= 6)
        {
            transparentColor = new[] { (transparency[0] << 8) | transparency[1], (transparency[2] << 8) | transparency[3], (transparency[4] << 8) | transparency[5] };
        }

        // The instance is created before unfiltering because Unfilter is an instance method that
        // reads the channel count and row size.
        var image = new PngImageData(header, content, transparentColor);
        content.PixelBytes = image.Unfilter(inflated);

        // Premultiplication is applied once to the palette entries rather than to pixels, so
        // GetPixel returns premultiplied colors for every index; opaque palettes are never
        // changed.
        if (content.Palette != null && content.Palette.HasTransparent && options.PremultiplyAlpha)
        {
            var argb = content.Palette.ARGB;
            for (int i = 0; i < argb.Length; i += 4)
                PremultiplyPixel(argb, i);

            image._isRgbaPreMultiplied = true;
        }

        // Only 8-bit RGBA is converted to the raw layout; all other images keep one filter byte
        // per row, which GetPixel skips.
        if (header.ColorType == FileFlags.RGBA && header.BitDepth == 8)
            image.ConvertToRawRgba(options.PremultiplyAlpha);

        return image;
    }

    /// <summary>
    /// Gets the color of the pixel at x, y (not multiplied by alpha, except for 8-bit RGBA and palette images read with PremultiplyAlpha).
    /// </summary>
    public PngColor GetPixel(int x, int y)
    {
        var header = PngImage;
        var bytes = Content.PixelBytes;
        // Without RawPixels each row spans _rowBytes + 1 bytes and its data starts one byte in.
        // Example: _rowBytes 30 and y 2 give a row start of 2 * 31 + 1 = 63.
        int rowStart = header.RawPixels == ToggleState.Enabled ? y * _rowBytes : y * (_rowBytes + 1) + 1;
        int bitDepth = header.BitDepth;

        // Four slots cover the largest channel count; only the first _channels slots are filled.
        Span<int> samples = stackalloc int[4];
        for (int c = 0; c < _channels; c++)
            samples[c] = ReadSample(bytes, rowStart, x * _channels + c, bitDepth);

        if (header.ColorType.HasFlag(FileFlags.Palette))
        {
            var palette = Content.Palette!.ARGB;
            // The index times four addresses the R, G, B, A entry; an index beyond the palette
            // returns transparent black instead of throwing.
            int index = samples[0] * 4;
            if (index + 3 >= palette.Length)
                return new PngColor(0, 0, 0, 0, false);

            return new PngColor(palette[index], palette[index + 1], palette[index + 2], palette[index + 3], false);
        }

        int maxValue = (1 << bitDepth) - 1;
        // To8 scales a sample to 0..255: 16-bit keeps the high byte, 8-bit is unchanged, and lower
        // depths scale by 255 / maxValue. Example: the 2-bit value 2 gives 2 * 255 / 3 = 170.
        byte To8(int v) => bitDepth == 16 ? (byte)(v >> 8) : bitDepth == 8 ? (byte)v : (byte)(v * 255 / maxValue);

        switch (header.ColorType)
        {
            case FileFlags.None: // grayscale
            {
                // The tRNS key is compared with the unscaled sample, so the match happens at the
                // image's own bit depth.
                byte alpha = _transparentColor != null && samples[0] == _transparentColor[0] ? (byte)0 : (byte)255;
                var g = To8(samples[0]);
                return new PngColor(g, g, g, alpha, true);
            }

            case FileFlags.Alpha: // grayscale with alpha
            {
                var g = To8(samples[0]);
                return new PngColor(g, g, g, To8(samples[1]), true);
            }

            case FileFlags.RGB:
            {
                byte alpha = _transparentColor != null && samples[0] == _transparentColor[0] && samples[1] == _transparentColor[1] && samples[2] == _transparentColor[2] ? (byte)0 : (byte)255;
                return new PngColor(To8(samples[0]), To8(samples[1]), To8(samples[2]), alpha, false);
            }

            default: // RGBA
                return new PngColor(To8(samples[0]), To8(samples[1]), To8(samples[2]), To8(samples[3]), false);
        }
    }

    /// <summary>
    /// Any value other than RGB, RGBA or Alpha falls through to one channel.
    /// </summary>
    private static int GetChannelsCount(FileFlags colorType)
    {
        return colorType switch
        {
            FileFlags.RGB => 3,
            FileFlags.RGBA => 4,
            FileFlags.Alpha => 2,
            _ => 1 // gray or palette
        };
    }

    /// <summary>
    /// Samples below 8 bits are packed with the most significant bits first. Example: depth 4 and
    /// sampleIndex 3 give bitIndex 12, byte 1 and shift 8 - 4 - 4 = 0, so the low nibble of byte 1.
    /// </summary>
    private static int ReadSample(byte[] bytes, int rowStart, int sampleIndex, int bitDepth)
    {
        if (bitDepth == 8)
            return bytes[rowStart + sampleIndex];

        if (bitDepth == 16)
            return (bytes[rowStart + sampleIndex * 2] << 8) | bytes[rowStart + sampleIndex * 2 + 1];

        int bitIndex = sampleIndex * bitDepth;
        int shift = 8 - bitDepth - (bitIndex & 7);
        return (bytes[rowStart + (bitIndex >> 3)] >> shift) & ((1 << bitDepth) - 1);
    }

    // Reverses the row filters; the result has the filter byte (set to 0) at the start of each row.
    private byte[] Unfilter(byte[] data)
    {
        var header = PngImage;
        int bitsPerPixel = _channels * header.BitDepth;
        // The minimum of 1 makes sub-byte formats use the previous byte as their left neighbour
        // during unfiltering.
        int bytesPerPixel = Math.Max(1, bitsPerPixel / 8);

        // Non-interlaced data is unfiltered in place, and the same array is returned without a
        // copy.
        if (!header.IsInterlaced)
        {
            UnfilterPass(data, 0, _rowBytes, header.Height, bytesPerPixel);
            return data;
        }

        // Adam7: each pass is a small image of its own; its pixels are copied to the full image.
        int[] startX = { 0, 4, 0, 2, 0, 1, 0 };
        int[] startY = { 0, 0, 4, 0, 2, 0, 1 };
        int[] stepX = { 8, 8, 4, 4, 2, 2, 1 };
        int[] stepY = { 8, 8, 8, 4, 4, 2, 2 };

        // The de-interlaced image uses the same layout of one filter byte per row as the
        // non-interlaced path, so GetPixel reads both alike; its filter bytes stay zero from
        // allocation.
        var result = new byte[(long)(_rowBytes + 1) * header.Height];
        int offset = 0;

        for (int pass = 0; pass < 7; pass++)
        {
            // Pass sizes are rounded up. Example: width 10 in pass 1 (startX 4, step 8) gives (10
            // - 4 + 7) / 8 = 1 column; with a width of 4 or less the result is 0 and the pass is
            // skipped.
            int passWidth = (header.Width - startX[pass] + stepX[pass] - 1) / stepX[pass];
            int passHeight = (header.Height - startY[pass] + stepY[pass] - 1) / stepY[pass];
            if (passWidth <= 0 || passHeight <= 0)
                continue;

            int passRowBytes = (int)(((long)passWidth * bitsPerPixel + 7) / 8);
            if (offset + (long)(passRowBytes + 1) * passHeight > data.Length)
                throw new IOException("PNG pixel data is shorter than the image size.");

            // Each pass is unfiltered on its own because the filters only refer to earlier rows of
            // the same pass.
            UnfilterPass(data, offset, passRowBytes, passHeight, bytesPerPixel);

            for (int py = 0; py < passHeight; py++)
            {
                int sourceRow = offset + py * (passRowBytes + 1) + 1;
                // Target row y is startY + py * stepY in the full image; the + 1 skips that row's
                // filter byte.
                int targetRow = (startY[pass] + py * stepY[pass]) * (_rowBytes + 1) + 1;

                for (int px = 0; px < passWidth; px++)
                {
                    int x = startX[pass] + px * stepX[pass];
                    CopyPixelBits(data, sourceRow, px, result, targetRow, x, bitsPerPixel);
                }
            }

            // Passes lie back to back in the inflated data, and each of their rows carries its own
            // filter byte.
            offset += (passRowBytes + 1) * passHeight;
        }

        return result;
    }

    /// <summary>
    /// Byte-sized pixels are copied whole. Sub-byte pixels are extracted from their packed source
    /// position and merged into the target byte under a mask, so pixels that other passes already
    /// wrote into the same byte stay intact.
    /// </summary>
    private static void CopyPixelBits(byte[] source, int sourceRow, int sourceX, byte[] target, int targetRow, int targetX, int bitsPerPixel)
    {
        if (bitsPerPixel >= 8)
        {
            int bytesPerPixel = bitsPerPixel / 8;
            Array.Copy(source, sourceRow + sourceX * bytesPerPixel, target, targetRow + targetX * bytesPerPixel, bytesPerPixel);
            return;
        }

        int mask = (1 << bitsPerPixel) - 1;
        int sourceBit = sourceX * bitsPerPixel;
        int value = (source[sourceRow + (sourceBit >> 3)] >> (8 - bitsPerPixel - (sourceBit & 7))) & mask;

        int targetBit = targetX * bitsPerPixel;
        int shift = 8 - bitsPerPixel - (targetBit & 7);
        ref byte targetByte = ref target[targetRow + (targetBit >> 3)];
        targetByte = (byte)((targetByte & ~(mask << shift)) | (value << shift));
    }

    /// <summary>
    /// Restores rows top to bottom in place. Each row reads the previous row after that row has
    /// been restored, so the order of rows cannot change.
    /// </summary>
    private static void UnfilterPass(byte[] data, int offset, int rowBytes, int rows, int bytesPerPixel)
    {
        if (offset + (long)(rowBytes + 1) * rows > data.Length)
            throw new IOException("PNG pixel data is shorter than the image size.");

        for (int y = 0; y < rows; y++)
        {
            int rowStart = offset + y * (rowBytes + 1);
            int filter = data[rowStart];
            int current = rowStart + 1;
            // -1 marks the first row, for which the up and upLeft values are zero.
            int previous = y > 0 ? current - (rowBytes + 1) : -1;

            for (int i = 0; i < rowBytes; i++)
            {
                // Bytes before the first full pixel have no left neighbour and use zero.
                int left = i >= bytesPerPixel ? data[current + i - bytesPerPixel] : 0;
                int up = previous >= 0 ? data[previous + i] : 0;
                int upLeft = previous >= 0 && i >= bytesPerPixel ? data[previous + i - bytesPerPixel] : 0;

                // Average takes the floor of (left + up) / 2; any filter type above 4 aborts
                // decoding with an IOException.
                int predictor = filter switch
                {
                    0 => 0,
                    1 => left,
                    2 => up,
                    3 => (left + up) >> 1,
                    4 => Paeth(left, up, upLeft),
                    _ => throw new IOException("Invalid PNG filter type: " + filter)
                };

                // The byte cast makes the addition wrap modulo 256, undoing the subtraction done
                // by the encoder.
                data[current + i] = (byte)(data[current + i] + predictor);
            }

            data[rowStart] = 0;
        }
    }

    /// <summary>
    /// Returns whichever of left, up or upLeft is closest to left + up - upLeft, preferring left
    /// and then up on ties. Example: a = 10, b = 20, c = 15 give p = 15 and distances 5, 5 and 0,
    /// so c is returned.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a);
        int pb = Math.Abs(p - b);
        int pc = Math.Abs(p - c);

        if (pa <= pb && pa <= pc)
            return a;

        return pb <= pc ? b : c;
    }

    // 8-bit RGBA: keep only the pixels (R8G8B8A8 rows without filter bytes), optionally premultiplied.
    private void ConvertToRawRgba(bool premultiplyAlpha)
    {
        int width = Width;
        int height = Height;
        int dataWidth = width * 4;
        var source = Content.PixelBytes;
        var result = new byte[height * dataWidth];
        bool hasTransparentPixels = false;

        // Each source row is skipped past its filter byte, giving rows of exactly width * 4 bytes
        // with no padding.
        for (int y = 0; y < height; y++)
            Array.Copy(source, y * (dataWidth + 1) + 1, result, y * dataWidth, dataWidth);

        // Only pixels with alpha below 255 are premultiplied; premultiplying an opaque pixel would
        // leave it unchanged.
        for (int i = 0; i < result.Length; i += 4)
        {
            if (result[i + 3] < 255)
            {
                hasTransparentPixels = true;
                if (premultiplyAlpha)
                    PremultiplyPixel(result, i);
            }
        }

        Content.PixelBytes = result;
        // Setting RawPixels tells GetPixel to stop skipping filter bytes, so it must change
        // together with PixelBytes.
        PngImage.RawPixels = ToggleState.Enabled;
        HasTransparentPixels = hasTransparentPixels;
        _isRgbaPreMultiplied = premultiplyAlpha;
    }

    /// <summary>
    /// Adding 127 before dividing by 255 rounds to the nearest value. Example: a channel of 200
    /// with alpha 128 gives (25600 + 127) / 255 = 100.
    /// </summary>
    private static void PremultiplyPixel(byte[] rgba, int index)
    {
        int a = rgba[index + 3];
        rgba[index] = (byte)((rgba[index] * a + 127) / 255);
        rgba[index + 1] = (byte)((rgba[index + 1] * a + 127) / 255);
        rgba[index + 2] = (byte)((rgba[index + 2] * a + 127) / 255);
    }

    /// <summary>
    /// Wraps the end-of-stream failure in an IOException with a PNG-specific message for truncated
    /// input.
    /// </summary>
    private static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        try
        {
            stream.ReadExactly(buffer, 0, count);
        }
        catch (EndOfStreamException ex)
        {
            throw new IOException("Unexpected end of the PNG stream.", ex);
        }

        return buffer;
    }

    /// <summary>
    /// A top byte of 128 or more yields a negative int, which the callers reject for lengths and
    /// sizes.
    /// </summary>
    private static int ReadInt32BigEndian(byte[] bytes, int offset)
    {
        return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
    }
}

/// <summary>
/// A PNG image that is filled pixel by pixel and saved as an 8-bit RGB or RGBA PNG.
/// </summary>
internal sealed class PngOutputImage
{
    /// <summary>
    /// Tightly packed RGB or RGBA pixels, row after row, with no filter bytes.
    /// </summary>
    private readonly byte[] _pixels;
    private readonly int _bytesPerPixel;

    public int Width { get; }
    public int Height { get; }
    public bool HasAlphaChannel { get; }

    private PngOutputImage(int width, int height, bool hasAlphaChannel)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentException("PNG image size must be positive.");

        Width = width;
        Height = height;
        HasAlphaChannel = hasAlphaChannel;
        _bytesPerPixel = hasAlphaChannel ? 4 : 3;
        // The checked product throws OverflowException instead of allocating a wrong-sized buffer
        // for very large sizes.
        _pixels = new byte[checked(width * height * _bytesPerPixel)];
    }

    public static PngOutputImage Create(int width, int height, bool hasAlphaChannel) => new PngOutputImage(width, height, hasAlphaChannel);

    public void SetPixel(PngColor color, int x, int y)
    {
        // Only the array's own bounds are checked; without an alpha channel the color's A value is
        // dropped.
        int index = (y * Width + x) * _bytesPerPixel;
        _pixels[index] = color.R;
        _pixels[index + 1] = color.G;
        _pixels[index + 2] = color.B;

        if (HasAlphaChannel)
            _pixels[index + 3] = color.A;
    }

    /// <summary>
    /// Writes the image as PNG to the stream.
    /// </summary>
    /// <param name="outputStream">target stream</param>
    /// <param name="compressionLevel">zlib compression level (null: optimal)</param>
    public void Save(Stream outputStream, CompressionLevel? compressionLevel)
    {
        ArgumentNullException.ThrowIfNull(outputStream);

        // Writes the same eight signature bytes that the reader checks.
        outputStream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

        var ihdr = new byte[13];
        WriteInt32BigEndian(ihdr, 0, Width);
        WriteInt32BigEndian(ihdr, 4, Height);
        ihdr[8] = 8; // bit depth
        // The FileFlags value is written as the color-type byte; the compression, filter and
        // interlace bytes stay zero from allocation.
        ihdr[9] = (byte)(HasAlphaChannel ? FileFlags.RGBA : FileFlags.RGB);
        WriteChunk(outputStream, "IHDR", ihdr);

        int rowBytes = Width * _bytesPerPixel;
        using (var compressed = new MemoryStream())
        {
            // leaveOpen keeps the MemoryStream usable after the zlib stream is disposed, which
            // flushes the final block; the compressed bytes are read only after that.
            using (var zlib = new ZLibStream(compressed, compressionLevel ?? CompressionLevel.Optimal, leaveOpen: true))
            {
                // One row buffer, with room for the filter byte, is reused for every row.
                var row = new byte[rowBytes + 1];
                for (int y = 0; y < Height; y++)
                {
                    // filter type 1 (Sub): each byte is stored as the difference to the same byte of the previous pixel
                    row[0] = 1;
                    int rowStart = y * rowBytes;
                    for (int i = 0; i < rowBytes; i++)
                    {
                        int left = i >= _bytesPerPixel ? _pixels[rowStart + i - _bytesPerPixel] : 0;
                        // The byte cast wraps negative differences, which the reader's Sub filter
                        // undoes by wrapping addition.
                        row[i + 1] = (byte)(_pixels[rowStart + i] - left);
                    }

                    zlib.Write(row, 0, row.Length);
                }
            }

            // All rows go into a single IDAT chunk.
            WriteChunk(outputStream, "IDAT", compressed.ToArray());
        }

        WriteChunk(outputStream, "IEND", Array.Empty<byte>());
    }

    /// <summary>
    /// Lays out length, type, data and CRC in one buffer, so the CRC is computed over type and data
    /// in place from offset 4.
    /// </summary>
    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        var buffer = new byte[12 + data.Length];
        WriteInt32BigEndian(buffer, 0, data.Length);
        System.Text.Encoding.ASCII.GetBytes(type, 0, 4, buffer, 4);
        Array.Copy(data, 0, buffer, 8, data.Length);
        WriteInt32BigEndian(buffer, 8 + data.Length, (int)Crc32.Compute(buffer, 4, 4 + data.Length));
        stream.Write(buffer, 0, buffer.Length);
    }

    private static void WriteInt32BigEndian(byte[] bytes, int offset, int value)
    {
        bytes[offset] = (byte)(value >> 24);
        bytes[offset + 1] = (byte)(value >> 16);
        bytes[offset + 2] = (byte)(value >> 8);
        bytes[offset + 3] = (byte)value;
    }
}

/// <summary>
/// CRC-32 of PNG chunks (ISO 3309 polynomial).
/// </summary>
internal static class Crc32
{
    /// <summary>
    /// Built once, when the class is first used.
    /// </summary>
    private static readonly uint[] Table = CreateTable();

    /// <summary>
    /// Each entry is the register value after eight shift steps starting from that byte value.
    /// </summary>
    private static uint[] CreateTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;

            table[n] = c;
        }

        return table;
    }

    public static uint Compute(byte[] data, int offset, int count)
    {
        // The register starts with all bits set and is inverted at the end, so every call computes
        // an independent checksum.
        uint crc = 0xFFFFFFFFu;
        for (int i = offset; i < offset + count; i++)
            crc = Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);

        return crc ^ 0xFFFFFFFFu;
    }
}
