/*
 * Turns a parsed PNG header into an RGBA byte array of width × height × 4. Decode first sums the
 * filtered byte count of every pass. It asks Inflate to fill exactly that many bytes from the
 * joined IDAT data, checking Adler-32 and rejecting any surplus. It then walks each pass row by
 * row: Unfilter restores the row against the one above, Sample reads each channel value, and To8
 * scales it to 8 bits before the pixel is stored. Crc32 and its lookup table form a separate
 * checksum helper.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace TorviNia.Core.Templates;

/// <summary>
/// 只做“安全解码”这一件事：解压/滤波全程强制上界（防解压炸弹，
/// inflate 靠 <c>ZLibStream.Read</c> 截断到预期字节数达成）。
/// </summary>
public static class PhotoPlaquePngCodec
{
    /// <summary>
    /// Built once when the type loads; entry n is the CRC of the single byte n, so Crc32 handles
    /// one byte per table lookup.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// Each row is {x start, y start, x step, y step} for one Adam7 pass; a non-interlaced image
    /// uses the single pass {0, 0, 1, 1}.
    /// </summary>
    private static readonly int[][] Adam7 = new[]
    {
        new[] { 0, 0, 8, 8 }, new[] { 4, 0, 8, 8 }, new[] { 0, 4, 4, 8 }, new[] { 2, 0, 4, 4 },
        new[] { 0, 2, 2, 4 }, new[] { 1, 0, 2, 2 }, new[] { 0, 1, 1, 2 },
    };

    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        // Standard CRC-32 as used by PNG chunks: the register starts at all ones and the result is
        // inverted at the end.
        var c = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            c = CrcTable[(int)((c ^ b) & 0xFF)] ^ (c >> 8);
        }

        return c ^ 0xFFFFFFFFu;
    }

    /// <summary>
    /// Decodes a parsed PNG into R8G8B8A8 pixels: IDAT is inflated to exactly the size the header
    /// implies, each row unfiltered, and every sample scaled to 8 bits; palette and tRNS
    /// transparency apply, and Adam7 passes are scattered to their pixel positions.
    /// </summary>
    public static PhotoPlaqueDecodedImage Decode(PhotoPlaquePngHeader header, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(header);
        // A header already marked as rejected fails here with its reason code, and with its
        // explanation when one is present.
        if (header.Reject is { } reject) throw new PhotoPlaqueImageException(reject, header.Why ?? reject);
        long width = header.Width, height = header.Height;
        // max is the largest sample value for the bit depth, used both as a bit mask and as a
        // scaling divisor: 3 for 2-bit, 255 for 8-bit, 65535 for 16-bit.
        int bd = header.BitDepth, ch = header.Channels, max = (1 << Math.Min(bd, 16)) - 1;
        var passes = header.Interlace == 1 ? Adam7 : new[] { new[] { 0, 0, 1, 1 } };
        long expected = 0;
        foreach (var pass in passes)
        {
            long pw = PassSize(width, pass[0], pass[2]), ph = PassSize(height, pass[1], pass[3]);
            // Each row of a pass holds one filter-type byte plus its packed samples; for example
            // width 10, 8-bit RGB, non-interlaced gives 1 + 30 = 31 bytes per row. Empty passes
            // add nothing, matching the skip in the decode loop, so row offsets stay aligned.
            if (pw > 0 && ph > 0) expected += ph * (1 + Stride(pw, bd, ch));
        }
        var data = Inflate(header.ImageData, expected, out var length, cancellationToken);
        if (length < expected) throw new PhotoPlaqueImageException("corrupt", "图像数据不完整");
        var rgba = new byte[width * height * 4];
        var palette = header.Palette;
        var trns = header.Transparency;
        // For grey and truecolour images tRNS names one transparent sample value per channel.
        int[]? key = trns is null || header.ColorType is 3 or 4 or 6 ? null
            : Enumerable.Range(0, trns.Length / 2).Select(i => (trns[2 * i] << 8) | trns[2 * i + 1]).ToArray();
        // Distance back to the matching byte of the previous pixel when unfiltering, at least one
        // byte for sub-byte depths; 16-bit RGB gives 6.
        int bpp = Math.Max(1, bd * ch / 8);
        long offset = 0;
        foreach (var pass in passes)
        {
            long pw = PassSize(width, pass[0], pass[2]), ph = PassSize(height, pass[1], pass[3]);
            if (pw == 0 || ph == 0) continue;
            var stride = (int)Stride(pw, bd, ch);
            // prev starts zeroed for each pass because the first row of a pass is unfiltered
            // against an all-zero row; the swap at the end of each row reuses the two buffers.
            var prev = new byte[stride];
            var cur = new byte[stride];
            for (long y = 0; y < ph; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The first byte of each row is the filter type; Unfilter rejects any value above
                // 4.
                int ft = data[offset];
                Array.Copy(data, offset + 1, cur, 0, stride);
                offset += 1 + stride;
                Unfilter(ft, cur, prev, bpp);
                long py = pass[1] + y * pass[3];
                for (long x = 0; x < pw; x++)
                {
                    // Maps pass coordinates back onto the full image, e.g. in Adam7 pass 2 (start
                    // 4, step 8) column x = 1 lands at image column 12.
                    long o = ((py * width) + pass[0] + x * pass[2]) * 4;
                    int idx = (int)(x * ch);
                    byte r, g, b, a = 255;
                    switch (header.ColorType)
                    {
                        case 3:
                            var pi = Sample(cur, idx, bd, max);
                            // The index must reach a complete RGB triple inside the palette.
                            if (pi * 3 + 2 >= palette!.Length) throw new PhotoPlaqueImageException("corrupt", "调色板索引越界");
                            r = palette[pi * 3]; g = palette[pi * 3 + 1]; b = palette[pi * 3 + 2];
                            // Palette entries past the end of the tRNS list stay fully opaque.
                            if (trns is not null && pi < trns.Length) a = trns[pi];
                            break;
                        case 0:
                        case 4:
                            var v = Sample(cur, idx, bd, max);
                            r = g = b = To8(v, bd, max);
                            // For colour type 4 alpha is the next sample; for type 0 a raw sample
                            // equal to the tRNS grey key, compared before scaling, becomes fully
                            // transparent.
                            if (header.ColorType == 4) a = To8(Sample(cur, idx + 1, bd, max), bd, max);
                            else if (key is { Length: >= 1 } && v == key[0]) a = 0;
                            break;
                        default:
                            // Colour types 2 and 6 land here; the transparency key must match all
                            // three raw channel samples.
                            int sr = Sample(cur, idx, bd, max), sg = Sample(cur, idx + 1, bd, max), sb = Sample(cur, idx + 2, bd, max);
                            r = To8(sr, bd, max); g = To8(sg, bd, max); b = To8(sb, bd, max);
                            if (header.ColorType == 6) a = To8(Sample(cur, idx + 3, bd, max), bd, max);
                            else if (key is { Length: >= 3 } && sr == key[0] && sg == key[1] && sb == key[2]) a = 0;
                            break;
                    }
                    rgba[o] = r; rgba[o + 1] = g; rgba[o + 2] = b; rgba[o + 3] = a;
                }
                (prev, cur) = (cur, prev);
            }
        }
        var note = $"PNG 解码（{bd} 位，{(header.Interlace == 1 ? "Adam7 隔行" : "逐行")}，不做色彩管理，按编码值）";
        return new PhotoPlaqueDecodedImage((int)width, (int)height, rgba, header.Orientation, note);
    }

    /// <summary>
    /// Pixels covered by a pass along one axis: ceil((size - start) / step), or 0 when the image is
    /// too small to reach start; size 10, start 4, step 8 gives 1.
    /// </summary>
    private static long PassSize(long size, int start, int step)
        => size - start <= 0 ? 0 : (size - start + step - 1) / step;

    /// <summary>
    /// Bytes per packed row, rounded up to whole bytes: 10 pixels at 1 bit with one channel give 2.
    /// </summary>
    private static long Stride(long pw, int bd, int ch) => (pw * bd * ch + 7) / 8;

    private static void Unfilter(int ft, byte[] cur, byte[] prev, int bpp)
    {
        if (ft is < 0 or > 4)
        {
            throw new PhotoPlaqueImageException("corrupt", $"未知滤波 {ft}");
        }

        // Reverses the PNG filter in place: a is the already-restored byte bpp to the left, b the
        // byte above, c the byte above-left, and missing neighbours count as 0. Type 0 leaves
        // bytes unchanged, and sums are wrapped back into a byte.
        for (var i = 0; i < cur.Length; i++)
        {
            var a = i < bpp ? 0 : cur[i - bpp];
            var b = prev[i];
            var c = i < bpp ? 0 : prev[i - bpp];
            int x = cur[i];
            switch (ft)
            {
                case 1: x += a; break;
                case 2: x += b; break;
                case 3: x += (a + b) >> 1; break;
                case 4:
                {
                    var p = a + b - c;
                    var pa = Math.Abs(p - a);
                    var pb = Math.Abs(p - b);
                    var pc = Math.Abs(p - c);
                    // Paeth predictor: picks the neighbour closest to a + b - c, preferring a and
                    // then b on ties.
                    x += pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
                    break;
                }
            }

            cur[i] = (byte)(x & 0xFF);
        }
    }

    private static int Sample(byte[] cur, int idx, int bd, int max)
    {
        if (bd == 8)
        {
            return cur[idx];
        }

        if (bd == 16)
        {
            return (cur[idx * 2] << 8) | cur[idx * 2 + 1];
        }

        // Sub-byte depths pack samples from the most significant bit: for 2-bit idx 5, bit 10 lies
        // in byte 1, which is shifted right by 8 - 2 - 2 = 4 and masked with 3.
        var bit = idx * bd;
        return (cur[bit >> 3] >> (8 - bd - (bit & 7))) & max;
    }

    private static byte To8(int v, int bd, int max)
    {
        if (bd == 8)
        {
            return (byte)v;
        }

        // 四舍五入：Math.Floor(x + 0.5)
        var d = bd == 16 ? v * 255.0 / 65535 : v * 255.0 / max;
        // Example: the 2-bit value 2 becomes 2 × 255 / 3 = 170.
        return (byte)Math.Floor(d + 0.5);
    }

    private static byte[] Inflate(
        IReadOnlyList<ReadOnlyMemory<byte>> chunks, long expected,
        out long length, CancellationToken cancellationToken)
    {
        // All IDAT chunks form one continuous zlib stream, so they are joined into a single buffer
        // before decompressing.
        long total = 0;
        foreach (var c in chunks)
        {
            total += c.Length;
        }

        var compressed = new byte[total];
        var co = 0;
        foreach (var c in chunks)
        {
            c.Span.CopyTo(compressed.AsSpan(co));
            co += c.Length;
        }

        var result = new byte[expected];
        length = 0;
        uint s1 = 1, s2 = 0;
        try
        {
            using var input = new MemoryStream(compressed, writable: false);
            using var zs = new ZLibStream(input, CompressionMode.Decompress);
            var sink = new byte[64 * 1024];
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Inflation stops once expected bytes are filled, so an oversized stream never
                // grows the result array; any surplus is rejected below.
                if (length < expected)
                {
                    // Reads at most 1 MiB per call, so cancellation is checked between slices.
                    var need = (int)Math.Min(expected - length, 1u << 20);
                    var n = zs.Read(result, (int)length, need);
                    if (n == 0)
                    {
                        // A short stream leaves length below expected, which Decode rejects.
                        break;
                    }

                    // The checksum is updated only over the bytes just written.
                    Adler(result.AsSpan((int)length, n), ref s1, ref s2);
                    length += n;
                }
                else
                {
                    // 收满预期长度后若仍有数据即视为损坏，不再继续解压
                    var n = zs.Read(sink, 0, sink.Length);
                    if (n == 0)
                    {
                        break;
                    }

                    throw new PhotoPlaqueImageException(
                        "corrupt", "图像数据解压失败");
                }
            }
        }
        catch (InvalidDataException e)
        {
            // Malformed deflate data reported by ZLibStream becomes the same corrupt-image error.
            throw new PhotoPlaqueImageException(
                "corrupt", "图像数据解压失败", e);
        }

        // Adler-32 covers every decompressed byte and is compared
        // with the big-endian trailer in the last four bytes of the zlib stream.
        var adler = (uint)((s2 << 16) | s1);
        // Six bytes is the smallest possible stream: a two-byte header plus the four-byte trailer.
        if (compressed.Length < 6
            || (uint)PhotoPlaqueImageFormat.Be32(compressed, compressed.Length - 4) != adler)
        {
            throw new PhotoPlaqueImageException(
                "corrupt", "图像数据解压失败");
        }

        return result;
    }

    private static void Adler(ReadOnlySpan<byte> data, ref uint s1, ref uint s2)
    {
        // 5552 is the longest run of bytes whose sums cannot overflow 32 bits before reduction, so
        // the modulo runs once per block instead of once per byte.
        const int block = 5552;
        var o = 0;
        while (o < data.Length)
        {
            var end = Math.Min(block, data.Length - o);
            for (var e = o + end; o < e; o++)
            {
                s1 += data[o];
                s2 += s1;
            }

            // 65521, the largest prime below 65536, is the Adler-32 modulus.
            s1 %= 65521;
            s2 %= 65521;
        }
    }

    private static uint[] BuildCrcTable()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
            {
                // Uses the reflected polynomial 0xEDB88320, shifting one bit per step over eight
                // steps.
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }

            t[n] = c;
        }

        return t;
    }
}
