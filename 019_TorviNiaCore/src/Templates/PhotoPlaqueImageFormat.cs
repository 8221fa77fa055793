/*
 * Reads the header structure of JPEG and PNG uploads without decoding pixels. Each Parse walks the
 * markers or chunks once and fills a fresh instance. It then runs ordered checks, and the first
 * one that fails sets Reject (a short code, sometimes with a Why text) and returns at once,
 * leaving Lossy and Notes empty. Files that pass get Lossy tags for features that will be dropped,
 * plus a clamped Orientation. Callers should test Reject first, because a rejected header may be
 * only partly filled.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

/// <summary>
/// JPEG 文件表头。游标按段定位，跳过填充字节 FF FF；
/// 遇到扫描数据就停下，后面不再检查。
/// </summary>
public sealed class PhotoPlaqueJpegHeader
{
    /// <summary>
    /// Tags such as icc, mpf or oriBad, added only after every rejection check has passed.
    /// </summary>
    private readonly List<string> _lossy = new();
    private readonly List<string> _notes = new();

    /// <summary>
    /// Effective orientation: the EXIF value when it lies in 1..8, otherwise 1.
    /// </summary>
    public int Orientation { get; private set; } = 1;

    private PhotoPlaqueJpegHeader() { }

    /// <summary>
    /// Marker byte of the last start-of-frame segment seen; null means no frame header was found,
    /// which ends in corrupt.
    /// </summary>
    public int? Sof { get; private set; }            // 帧头类型
    public int Precision { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public int Components { get; private set; }
    public bool Progressive { get; private set; }
    public bool HasIcc { get; private set; }
    public bool HasMpf { get; private set; }
    public int? AdobeTransform { get; private set; }
    public int? ExifOrientation { get; private set; }
    public bool HasScan { get; private set; }       // 找到扫描首块（FF DA）
    public IReadOnlyList<string> Lossy => _lossy;
    public IReadOnlyList<string> Notes => _notes;
    public string? Reject { get; private set; }
    public string? Why { get; private set; }

    public static PhotoPlaqueJpegHeader Parse(ReadOnlySpan<byte> u8)
    {
        var h = new PhotoPlaqueJpegHeader();
        // Starts at offset 2, past the start-of-image marker; the loop needs four bytes to read a
        // marker and its length.
        long p = 2;
        while (p + 4 <= u8.Length)
        {
            if (u8[(int)p] != 0xFF) { p++; continue; }
            int m = u8[(int)p + 1];
            // These markers have no length field. For a fill byte FF only one byte is skipped, so
            // the next FF is read again as a marker start: FF FF D8 advances 1, then 2.
            if (m == 0xD8 || (m >= 0xD0 && m <= 0xD7) || m == 0x01 || m == 0xFF) { p += m == 0xFF ? 1 : 2; continue; }
            if (m == 0xD9) break;
            // The length counts its own two bytes, so the segment ends at p+2+len and its body
            // starts at p+4.
            int len = PhotoPlaqueImageFormat.Be16(u8, p + 2);
            long bs = p + 4;
            if (p + 2 + len > u8.Length) { h.Reject = "corrupt"; h.Why = "段越过文件末尾"; return h; }
            // The body opens with Exif and two more bytes, so the data starts 6 bytes in and is
            // len-8 long: len 100 leaves 92 bytes.
            if (m == 0xE1 && PhotoPlaqueImageFormat.Ascii(u8, bs, "Exif")) h.ExifOrientation = PhotoPlaqueImageFormat.ExifOrientation(u8, bs + 6, len - 8);
            else if (m == 0xE2 && PhotoPlaqueImageFormat.Ascii(u8, bs, "ICC_PROFILE")) h.HasIcc = true;
            else if (m == 0xE2 && PhotoPlaqueImageFormat.Ascii(u8, bs, "MPF")) h.HasMpf = true;
            else if (m == 0xEE && PhotoPlaqueImageFormat.Ascii(u8, bs, "Adobe")) h.AdobeTransform = PhotoPlaqueImageFormat.At(u8, bs + 11);
            else if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
            {
                // C0–CF except C4, C8 and CC are frame headers, with a body of precision, height,
                // width and component count; a later frame header overwrites an earlier one.
                h.Sof = m; h.Precision = PhotoPlaqueImageFormat.At(u8, bs); h.Height = PhotoPlaqueImageFormat.Be16(u8, bs + 1); h.Width = PhotoPlaqueImageFormat.Be16(u8, bs + 3);
                h.Components = PhotoPlaqueImageFormat.At(u8, bs + 5); h.Progressive = m == 0xC2;
            }
            else if (m == 0xDA) { h.HasScan = true; break; }
            p += 2 + len;
        }
        // Running out of data, or reaching end-of-image before a scan marker, also lands here.
        if (h.Sof is null || !h.HasScan) { h.Reject = "corrupt"; h.Why = "缺少帧头或扫描数据"; return h; }
        // Only baseline, extended sequential and progressive Huffman frames pass.
        if (h.Sof is not (0xC0 or 0xC1 or 0xC2)) { h.Reject = "jpegKind"; return h; }   // 无损 / 层级 / 算术
        if (h.Precision != 8) { h.Reject = "jpeg12"; return h; }
        // Four components, or an Adobe transform flag of 2, is treated as CMYK.
        if (h.Components == 4 || h.AdobeTransform == 2) { h.Reject = "cmyk"; return h; }
        if (h.Width == 0 || h.Height == 0) { h.Reject = "zeroSize"; return h; }
        if (h.HasIcc) h._lossy.Add("icc");
        if (h.HasMpf) h._lossy.Add("mpf");
        // Missing EXIF gives 1; a value such as 0 or 9 is tagged oriBad and reset to 1.
        h.Orientation = h.ExifOrientation ?? 1;
        if (h.Orientation is < 1 or > 8) { h._lossy.Add("oriBad"); h.Orientation = 1; }
        h._notes.Add((h.Progressive ? "渐进式" : "基线") + " JPEG · " + h.Components + " 通道");
        return h;
    }
}

/// <summary>PNG / APNG 块表。</summary>
public sealed class PhotoPlaquePngHeader
{
    /// <summary>
    /// IDAT bodies kept as slices of the input memory in file order, so the caller's buffer must
    /// stay unchanged while they are used.
    /// </summary>
    private readonly List<ReadOnlyMemory<byte>> _data = new();
    private readonly List<string> _lossy = new();
    private readonly List<string> _notes = new();

    public int Orientation { get; private set; } = 1;

    private PhotoPlaquePngHeader() { }

    public bool HasHeader { get; private set; }
    public long Width { get; private set; }
    public long Height { get; private set; }
    public int BitDepth { get; private set; }
    public int ColorType { get; private set; }
    public int Interlace { get; private set; }
    public byte[]? Palette { get; private set; }
    public byte[]? Transparency { get; private set; }
    public IReadOnlyList<ReadOnlyMemory<byte>> ImageData => _data;
    public long? Frames { get; private set; }
    public string? IccName { get; private set; }
    public bool HasSrgb { get; private set; }
    public long? Gamma { get; private set; }
    public bool HasChromaticity { get; private set; }
    public int? ExifOrientation { get; private set; }
    public IReadOnlyList<string> Lossy => _lossy;
    public IReadOnlyList<string> Notes => _notes;
    public string? Reject { get; private set; }
    public string? Why { get; private set; }

    /// <summary>每个像素多少个通道。</summary>
    public int Channels => ColorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };

    public static PhotoPlaquePngHeader Parse(ReadOnlyMemory<byte> bytes)
    {
        var u8 = bytes.Span;
        var h = new PhotoPlaquePngHeader();
        // Skips the 8-byte signature; each chunk is length, type, data and CRC, which is 12 bytes
        // plus len.
        long p = 8;
        bool hasData = false, hasEnd = false;
        while (p + 8 <= u8.Length)
        {
            long len = PhotoPlaqueImageFormat.Be32(u8, p);
            string type = Encoding.Latin1.GetString(u8.Slice((int)p + 4, 4));
            if (p + 12 + len > u8.Length) { h.Reject = "corrupt"; h.Why = "块 " + type + " 越过文件末尾"; return h; }
            int bs = (int)p + 8, bl = (int)len;
            // The CRC covers the type and data, not the length field.
            if (PhotoPlaquePngCodec.Crc32(u8.Slice((int)p + 4, bl + 4)) != (uint)PhotoPlaqueImageFormat.Be32(u8, bs + len)) { h.Reject = "corrupt"; h.Why = "块 " + type + " 校验和不符"; return h; }
            switch (type)
            {
                case "IHDR":
                    if (bl != 13) { h.Reject = "corrupt"; h.Why = "块 IHDR 长度不符"; return h; }
                    h.HasHeader = true;
                    h.Width = PhotoPlaqueImageFormat.Be32(u8, bs); h.Height = PhotoPlaqueImageFormat.Be32(u8, bs + 4);
                    h.BitDepth = PhotoPlaqueImageFormat.At(u8, bs + 8); h.ColorType = PhotoPlaqueImageFormat.At(u8, bs + 9); h.Interlace = PhotoPlaqueImageFormat.At(u8, bs + 12);
                    // Compression and filter method bytes must both be 0.
                    if (PhotoPlaqueImageFormat.At(u8, bs + 10) != 0 || PhotoPlaqueImageFormat.At(u8, bs + 11) != 0) { h.Reject = "pngKind"; return h; }
                    break;
                case "PLTE": h.Palette = u8.Slice(bs, bl).ToArray(); break;
                case "tRNS": h.Transparency = u8.Slice(bs, bl).ToArray(); break;
                case "IDAT": h._data.Add(bytes.Slice(bs, bl)); hasData = true; break;
                case "acTL": h.Frames = PhotoPlaqueImageFormat.Be32(u8, bs); break;
                case "iCCP":
                    { int q = bs; while (q < bs + bl && u8[q] != 0) q++;
                      string name = Encoding.Latin1.GetString(u8.Slice(bs, q - bs));
                      h.IccName = name.Length > 60 ? name[..60] : name; break; }
                case "sRGB": h.HasSrgb = true; break;
                case "gAMA": h.Gamma = PhotoPlaqueImageFormat.Be32(u8, bs); break;
                case "cHRM": h.HasChromaticity = true; break;
                case "eXIf": h.ExifOrientation = PhotoPlaqueImageFormat.ExifOrientation(u8, bs, len); break;
                case "IEND": hasEnd = true; break;
            }
            if (hasEnd) break;
            p += 12 + len;
        }
        if (!h.HasHeader) { h.Reject = "corrupt"; h.Why = "缺少 IHDR"; return h; }
        if (!hasData || !hasEnd) { h.Reject = "corrupt"; h.Why = hasData ? "缺少 IEND（文件截断）" : "缺少图像数据"; return h; }
        int[]? depths = h.ColorType switch
        {
            0 => new[] { 1, 2, 4, 8, 16 },
            2 or 4 or 6 => new[] { 8, 16 },
            3 => new[] { 1, 2, 4, 8 },
            _ => null,
        };
        // Bit depth must be legal for the colour type, so 16 is refused for palette images;
        // interlace may only be 0 or 1.
        if (depths is null || Array.IndexOf(depths, h.BitDepth) < 0 || h.Interlace > 1) { h.Reject = "pngKind"; return h; }
        if (h.ColorType == 3 && h.Palette is null) { h.Reject = "corrupt"; h.Why = "调色板图像缺少 PLTE"; return h; }
        if (h.Width == 0 || h.Height == 0) { h.Reject = "zeroSize"; return h; }
        if (h.BitDepth == 16) h._lossy.Add("b16");
        if (h.Frames is > 1) { h._lossy.Add("apng"); h._notes.Add("动画 " + h.Frames + " 帧"); }
        if (h.IccName is not null) { h._lossy.Add("icc"); h._notes.Add("配置名：" + (h.IccName.Length > 0 ? h.IccName : "（无名）")); }
        // gAMA stores gamma times 100000; values near 1/2.2 (45000–46000) pass, others are tagged
        // unless an sRGB chunk is present.
        if (!h.HasSrgb && h.Gamma is { } g && (g < 45000 || g > 46000)) h._lossy.Add("gama");
        h.Orientation = h.ExifOrientation ?? 1;
        if (h.Orientation is < 1 or > 8) { h._lossy.Add("oriBad"); h.Orientation = 1; }
        return h;
    }
}
